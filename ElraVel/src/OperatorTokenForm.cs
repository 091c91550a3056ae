/*
 * Collects an operator token, checks its shape with ConfigManager.TrySplitOperatorToken, and
 * stores it through ConfigManager.WriteOperatorToken only when that check passes. OK has no preset
 * DialogResult, so Ok_Click decides the outcome, while Cancel closes with Cancel and stores
 * nothing.
 */
using System.ComponentModel;
using ElraVel.Core;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Takes the operator token the dashboard issues, which lets this console list the computers and
/// connect to them. A token is stored only when it has the token's shape; OK then closes the window.
/// </summary>
public sealed class OperatorTokenForm : Form
{
    private IContainer? components = null;
    private Label _explanation;
    private TextBox _token;
    private Label _status;
    private FlowLayoutPanel _buttons;
    private Button _ok;
    private Button _cancel;

    public OperatorTokenForm()
    {
        InitializeComponent();
    }

    private void Ok_Click(object? sender, EventArgs e)
    {
        // Trimming drops spaces or line breaks picked up by pasting into the multiline box; the
        // trimmed text is both the text checked and the text stored.
        var token = _token.Text.Trim();
        if (!ConfigManager.TrySplitOperatorToken(token, out _, out _))
        {
            _status.Text = "That is not an operator token. It has 16 characters, a colon, then 64 characters.";
            _token.Focus();
            // Selecting the rejected text lets the next paste replace it, and the TextChanged
            // handler then clears the message.
            _token.SelectAll();
            return;
        }

        ConfigManager.WriteOperatorToken(token);
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _token.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _explanation = new Label();
        _token = new TextBox();
        _status = new Label();
        _buttons = new FlowLayoutPanel();
        _ok = new Button();
        _cancel = new Button();
        _buttons.SuspendLayout();
        SuspendLayout();

        _explanation.Dock = DockStyle.Top;
        _explanation.ForeColor = Color.FromArgb(11, 61, 32);
        _explanation.Name = "_explanation";
        _explanation.Size = new Size(424, 54);
        _explanation.TabIndex = 0;
        _explanation.Text = "Paste your operator token from the dashboard. It lets this console list the computers and connect to them.";

        // Two wrapped lines hold the whole token, so the box never scrolls sideways.
        _token.Dock = DockStyle.Top;
        _token.Font = new Font("Consolas", 9.75F);
        _token.Multiline = true;
        _token.Name = "_token";
        _token.Size = new Size(424, 40);
        _token.TabIndex = 1;
        _token.TextChanged += (_, _) => _status.Text = "";

        _status.Dock = DockStyle.Fill;
        _status.ForeColor = ModernUi.Danger;
        _status.Name = "_status";
        _status.Padding = new Padding(0, 6, 0, 0);
        _status.TabIndex = 2;

        _buttons.Controls.Add(_cancel);
        _buttons.Controls.Add(_ok);
        _buttons.Dock = DockStyle.Bottom;
        _buttons.FlowDirection = FlowDirection.RightToLeft;
        _buttons.Name = "_buttons";
        _buttons.Size = new Size(424, 40);
        _buttons.TabIndex = 3;
        _buttons.WrapContents = false;

        _ok.BackColor = Color.FromArgb(11, 61, 32);
        _ok.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _ok.FlatStyle = FlatStyle.Flat;
        _ok.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _ok.ForeColor = Color.White;
        _ok.Name = "_ok";
        _ok.Size = new Size(90, 30);
        _ok.TabIndex = 0;
        _ok.Text = "OK";
        _ok.UseVisualStyleBackColor = false;
        _ok.Click += Ok_Click;

        _cancel.BackColor = Color.White;
        _cancel.DialogResult = DialogResult.Cancel;
        _cancel.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _cancel.FlatStyle = FlatStyle.Flat;
        _cancel.ForeColor = Color.FromArgb(11, 61, 32);
        _cancel.Name = "_cancel";
        _cancel.Size = new Size(90, 30);
        _cancel.TabIndex = 1;
        _cancel.Text = "Cancel";
        _cancel.UseVisualStyleBackColor = false;

        AcceptButton = _ok;
        BackColor = ModernUi.Surface;
        CancelButton = _cancel;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(460, 206);
        Controls.Add(_status);
        Controls.Add(_token);
        Controls.Add(_explanation);
        Controls.Add(_buttons);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "OperatorTokenForm";
        Padding = new Padding(18);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Operator Token";
        _buttons.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
