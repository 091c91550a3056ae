/*
 * Builds a fixed-size consent dialog from the requester's name and an optional reason. It does no
 * work of its own: the caller shows it modally and reads the answer from DialogResult, which Enter
 * and Escape also set through AcceptButton and CancelButton.
 */
using System.ComponentModel;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Asks the person at this computer whether a supporter may connect: who asks and why.
/// Allow closes with OK, Deny with Cancel.
/// </summary>
public sealed class IncomingRequestForm : Form
{
    private IContainer? components = null;
    private Panel _header;
    private FormGlyph _glyph;
    private Label _title;
    private Label _requester;
    private Label _reason;
    private FlowLayoutPanel _buttons;
    private Button _allow;
    private Button _deny;

    public IncomingRequestForm(string requester, string? reason)
    {
        InitializeComponent();
        _requester.Text = requester + " asks to connect to this computer.";
        // A null, empty or whitespace-only reason gets a fixed sentence instead.
        _reason.Text = string.IsNullOrWhiteSpace(reason) ? "No reason was given." : "Reason: " + reason;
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
        _header = new Panel();
        _glyph = new FormGlyph();
        _title = new Label();
        _requester = new Label();
        _reason = new Label();
        _buttons = new FlowLayoutPanel();
        _allow = new Button();
        _deny = new Button();
        _header.SuspendLayout();
        _buttons.SuspendLayout();
        SuspendLayout();

        _header.BackColor = Color.White;
        _header.Controls.Add(_glyph);
        _header.Controls.Add(_title);
        _header.Dock = DockStyle.Top;
        _header.Name = "_header";
        _header.Size = new Size(420, 52);

        _glyph.Glyph = "Shield";
        _glyph.Location = new Point(14, 10);
        _glyph.Name = "_glyph";
        _glyph.Size = new Size(32, 32);

        _title.AutoSize = true;
        _title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(11, 61, 32);
        _title.Location = new Point(54, 14);
        _title.Name = "_title";
        _title.Text = "Remote access request";

        _requester.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _requester.ForeColor = Color.FromArgb(11, 61, 32);
        _requester.Location = new Point(18, 66);
        _requester.Name = "_requester";
        _requester.Size = new Size(384, 24);
        _requester.TabIndex = 0;

        _reason.ForeColor = Color.FromArgb(84, 110, 96);
        _reason.Location = new Point(18, 94);
        _reason.Name = "_reason";
        _reason.Size = new Size(384, 54);
        _reason.TabIndex = 1;

        _buttons.Controls.Add(_allow);
        _buttons.Controls.Add(_deny);
        _buttons.Dock = DockStyle.Bottom;
        _buttons.FlowDirection = FlowDirection.RightToLeft;
        _buttons.Name = "_buttons";
        _buttons.Padding = new Padding(0, 0, 12, 10);
        _buttons.Size = new Size(420, 48);
        _buttons.TabIndex = 2;
        _buttons.WrapContents = false;

        _allow.BackColor = Color.FromArgb(11, 61, 32);
        _allow.DialogResult = DialogResult.OK;
        _allow.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _allow.FlatStyle = FlatStyle.Flat;
        _allow.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _allow.ForeColor = Color.White;
        _allow.Name = "_allow";
        _allow.Size = new Size(100, 30);
        _allow.TabIndex = 0;
        _allow.Text = "Allow";
        _allow.UseVisualStyleBackColor = false;

        _deny.BackColor = Color.White;
        _deny.DialogResult = DialogResult.Cancel;
        _deny.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _deny.FlatStyle = FlatStyle.Flat;
        _deny.ForeColor = Color.FromArgb(11, 61, 32);
        _deny.Name = "_deny";
        _deny.Size = new Size(100, 30);
        _deny.TabIndex = 1;
        _deny.Text = "Deny";
        _deny.UseVisualStyleBackColor = false;

        AcceptButton = _allow;
        BackColor = ModernUi.Surface;
        CancelButton = _deny;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(420, 200);
        Controls.Add(_reason);
        Controls.Add(_requester);
        Controls.Add(_buttons);
        Controls.Add(_header);
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "IncomingRequestForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Mellavo ElraVel";
        _header.ResumeLayout(false);
        _header.PerformLayout();
        _buttons.ResumeLayout(false);
        ResumeLayout(false);
    }
}
