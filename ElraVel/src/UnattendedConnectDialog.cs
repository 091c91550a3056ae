using System.ComponentModel;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// The connect prompt for a computer that has no one at it to ask.
///
/// A machine that has opted into unattended access answers a different question than one that
/// has not: here the viewer has to say who it is before anything happens, and the secret it
/// says so with is a standing password on the machine rather than a code somebody reads off a
/// screen.
/// </summary>
public sealed class UnattendedConnectDialog : Form
{
    private IContainer? components = null;
    private Label _explanation;
    private TextBox _password;
    private FlowLayoutPanel _buttons;
    private Button _connect;
    private Button _cancel;

    /// <summary>What was typed.</summary>
    public string Password => _password.Text;

    public UnattendedConnectDialog(string hostname)
    {
        InitializeComponent();
        Text = "Connect to " + hostname;
        _explanation.Text =
            hostname + " is set up for unattended access, so it will not ask anybody for permission. " +
            "Enter its standing password.";
    }

    private void Connect_Click(object? sender, EventArgs e)
    {
        // An empty password cannot be right - no configured one is empty - so the dialog
        // simply stays open until something is typed.
        if (_password.Text.Length == 0)
        {
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Straight into the field, since an empty box with the focus elsewhere reads as a
        // dead control rather than as something waiting to be typed into.
        _password.Focus();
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
        _password = new TextBox();
        _buttons = new FlowLayoutPanel();
        _connect = new Button();
        _cancel = new Button();
        _buttons.SuspendLayout();
        SuspendLayout();

        _explanation.Dock = DockStyle.Top;
        _explanation.ForeColor = Color.FromArgb(11, 61, 32);
        _explanation.Location = new Point(18, 18);
        _explanation.Name = "_explanation";
        _explanation.Size = new Size(364, 54);
        _explanation.TabIndex = 0;
        _explanation.Text = "This computer is set up for unattended access, so it will not ask anybody for permission. Enter its standing password.";

        _password.Dock = DockStyle.Top;
        _password.Location = new Point(18, 72);
        _password.Name = "_password";
        _password.Size = new Size(364, 23);
        _password.TabIndex = 1;
        _password.UseSystemPasswordChar = true;

        _buttons.Controls.Add(_cancel);
        _buttons.Controls.Add(_connect);
        _buttons.Dock = DockStyle.Bottom;
        _buttons.FlowDirection = FlowDirection.RightToLeft;
        _buttons.Location = new Point(18, 118);
        _buttons.Name = "_buttons";
        _buttons.Size = new Size(364, 40);
        _buttons.TabIndex = 2;
        _buttons.WrapContents = false;

        _connect.BackColor = Color.FromArgb(11, 61, 32);
        _connect.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _connect.FlatStyle = FlatStyle.Flat;
        _connect.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _connect.ForeColor = Color.White;
        _connect.Name = "_connect";
        _connect.Size = new Size(110, 30);
        _connect.TabIndex = 0;
        _connect.Text = "Connect";
        _connect.UseVisualStyleBackColor = false;
        _connect.Click += Connect_Click;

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

        AcceptButton = _connect;
        BackColor = Color.FromArgb(243, 248, 245);
        CancelButton = _cancel;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(400, 176);
        Controls.Add(_password);
        Controls.Add(_explanation);
        Controls.Add(_buttons);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "UnattendedConnectDialog";
        Padding = new Padding(18);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Connect";
        _buttons.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
