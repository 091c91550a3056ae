/*
 * Serves both sides of ID-and-password support. For this computer it opens AgentCredentialsForm,
 * unless no SessionServer was given. For a partner, Connect_Click sends the typed ID and password
 * through ApiService.ConnectAsync and, on success, opens a RemoteViewerForm set up with the
 * session token, certificate thumbprint and partner ID. The viewer is shown without an owner and
 * this window then closes, so the viewer's closing is what ends the session on the gateway.
 */
using System.ComponentModel;
using ElraVel.Core;
using ElraVel.Services;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Remote support by ID and password, both ways: this computer's own ID and password for someone
/// to reach it, and a partner's ID and password to reach theirs. The gateway checks the partner's
/// pair and answers with where to connect; its refusal is shown as it words it.
/// </summary>
public sealed class RemoteSupportForm : Form
{
    private readonly ApiService _api = new();

    private IContainer? components = null;
    private Panel _header;
    private FormGlyph _glyph;
    private Label _title;
    private Label _thisCaption;
    private Label _thisExplanation;
    private Button _showCredentials;
    private Label _partnerCaption;
    private Label _partnerIdCaption;
    private TextBox _partnerId;
    private Label _passwordCaption;
    private TextBox _password;
    private Label _status;
    private Button _connect;
    private Button _close;

    /// <param name="server">The session listener of this process; null when this process takes no
    /// sessions (the service does, or the listener could not start), so its ID and password would
    /// not let anyone in.</param>
    public RemoteSupportForm(SessionServer? server)
    {
        InitializeComponent();
        if (server == null)
        {
            _thisExplanation.Text = "This window does not take remote sessions on this computer, so it has no ID and password to give.";
            _showCredentials.Enabled = false;
        }
    }

    private void ShowCredentials_Click(object? sender, EventArgs e)
    {
        // The credentials window receives SupportIdentity.RotatePassword as a delegate to call; it
        // is modal to this window and disposed when it returns.
        using var credentials = new AgentCredentialsForm(SupportIdentity.RotatePassword);
        credentials.ShowDialog(this);
    }

    private async void Connect_Click(object? sender, EventArgs e)
    {
        // Spaces are removed anywhere in the ID, so "123 456 789" becomes "123456789", while the
        // password loses only its outer whitespace.
        var id = _partnerId.Text.Replace(" ", "").Trim();
        var password = _password.Text.Trim();
        // With either field empty the click does nothing and shows no message.
        if (id.Length == 0 || password.Length == 0) return;

        _connect.Enabled = false;
        ShowStatus("Connecting...", false);
        var result = await _api.ConnectAsync(id, password);
        // If the window was closed during the request, there is nothing left to update or open.
        if (IsDisposed) return;
        _connect.Enabled = true;
        if (!result.Success)
        {
            ShowStatus(result.Message, true);
            return;
        }

        // Tag gets the ID as SupportIdentity.FormatId writes it, while SetPartnerSupportId gets
        // the space-free form typed.
        var viewer = new RemoteViewerForm(result.TargetIp) { Tag = SupportIdentity.FormatId(id) };
        viewer.SetSessionToken(result.SessionToken);
        viewer.SetExpectedCertThumbprint(result.CertThumbprint);
        viewer.SetPartnerSupportId(id);
        // SessionId is captured from this result, so ending the session follows the viewer's
        // lifetime rather than this window's.
        viewer.FormClosed += async (_, _) => await _api.EndSessionAsync(result.SessionId);
        viewer.Show();

        DialogResult = DialogResult.OK;
        Close();
    }

    private void ShowStatus(string message, bool isError)
    {
        _status.ForeColor = isError ? ModernUi.Danger : ModernUi.Muted;
        _status.Text = message;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private static void Caption(Label label, string name, string text, int y)
    {
        label.AutoSize = true;
        label.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        label.ForeColor = Color.FromArgb(11, 61, 32);
        label.Location = new Point(18, y);
        label.Name = name;
        label.Text = text;
    }

    /// <summary>
    /// The caption sits 3 pixels below its box to line up with the box text: Field(..., 208) puts
    /// the box at (120, 208) and the caption at (18, 211).
    /// </summary>
    private static void Field(Label caption, TextBox box, string name, string text, int y)
    {
        caption.AutoSize = true;
        caption.ForeColor = Color.FromArgb(84, 110, 96);
        caption.Location = new Point(18, y + 3);
        caption.Name = name + "Caption";
        caption.Text = text;
        box.Location = new Point(120, y);
        box.Name = name;
        box.Size = new Size(200, 23);
    }

    private void InitializeComponent()
    {
        _header = new Panel();
        _glyph = new FormGlyph();
        _title = new Label();
        _thisCaption = new Label();
        _thisExplanation = new Label();
        _showCredentials = new Button();
        _partnerCaption = new Label();
        _partnerIdCaption = new Label();
        _partnerId = new TextBox();
        _passwordCaption = new Label();
        _password = new TextBox();
        _status = new Label();
        _connect = new Button();
        _close = new Button();
        _header.SuspendLayout();
        SuspendLayout();

        _header.BackColor = Color.White;
        _header.Controls.Add(_glyph);
        _header.Controls.Add(_title);
        _header.Dock = DockStyle.Top;
        _header.Name = "_header";
        _header.Size = new Size(440, 52);

        _glyph.Glyph = "Monitor";
        _glyph.Location = new Point(14, 10);
        _glyph.Name = "_glyph";
        _glyph.Size = new Size(32, 32);

        _title.AutoSize = true;
        _title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(11, 61, 32);
        _title.Location = new Point(54, 14);
        _title.Name = "_title";
        _title.Text = "Remote Support";

        Caption(_thisCaption, "_thisCaption", "This computer", 66);

        _thisExplanation.ForeColor = Color.FromArgb(84, 110, 96);
        _thisExplanation.Location = new Point(18, 90);
        _thisExplanation.Name = "_thisExplanation";
        _thisExplanation.Size = new Size(404, 36);
        _thisExplanation.Text = "To be helped, give your ID and password to the person helping you.";

        _showCredentials.BackColor = Color.White;
        _showCredentials.Cursor = Cursors.Hand;
        _showCredentials.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _showCredentials.FlatStyle = FlatStyle.Flat;
        _showCredentials.ForeColor = Color.FromArgb(11, 61, 32);
        _showCredentials.Location = new Point(18, 130);
        _showCredentials.Name = "_showCredentials";
        _showCredentials.Size = new Size(200, 30);
        _showCredentials.TabIndex = 0;
        _showCredentials.Text = "Show my ID and password";
        _showCredentials.UseVisualStyleBackColor = false;
        _showCredentials.Click += ShowCredentials_Click;

        Caption(_partnerCaption, "_partnerCaption", "Connect to a partner", 180);
        Field(_partnerIdCaption, _partnerId, "_partnerId", "Partner ID", 208);
        _partnerId.TabIndex = 1;
        Field(_passwordCaption, _password, "_password", "Password", 240);
        _password.TabIndex = 2;
        _password.UseSystemPasswordChar = true;

        _status.Location = new Point(18, 272);
        _status.Name = "_status";
        _status.Size = new Size(404, 36);

        _connect.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _connect.BackColor = Color.FromArgb(11, 61, 32);
        _connect.Cursor = Cursors.Hand;
        _connect.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _connect.FlatStyle = FlatStyle.Flat;
        _connect.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _connect.ForeColor = Color.White;
        _connect.Location = new Point(226, 316);
        _connect.Name = "_connect";
        _connect.Size = new Size(100, 30);
        _connect.TabIndex = 3;
        _connect.Text = "Connect";
        _connect.UseVisualStyleBackColor = false;
        _connect.Click += Connect_Click;

        _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _close.BackColor = Color.White;
        _close.Cursor = Cursors.Hand;
        _close.DialogResult = DialogResult.Cancel;
        _close.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _close.FlatStyle = FlatStyle.Flat;
        _close.ForeColor = Color.FromArgb(11, 61, 32);
        _close.Location = new Point(332, 316);
        _close.Name = "_close";
        _close.Size = new Size(90, 30);
        _close.TabIndex = 4;
        _close.Text = "Close";
        _close.UseVisualStyleBackColor = false;

        AcceptButton = _connect;
        BackColor = ModernUi.Surface;
        CancelButton = _close;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(440, 362);
        Controls.AddRange(new Control[] { _header, _thisCaption, _thisExplanation, _showCredentials, _partnerCaption,
            _partnerIdCaption, _partnerId, _passwordCaption, _password, _status, _connect, _close });
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "RemoteSupportForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Remote Support";
        _header.ResumeLayout(false);
        _header.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
