/*
 * A card control showing one fleet computer from a HostInfo. It recolours and relabels itself
 * through UpdateHost and turns its four buttons into events carrying the host, leaving the actual
 * work to whoever subscribes.
 */
using ElraVel.Core;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// One computer of the fleet in the main window: its name, who is signed in, whether it is online
/// and whether it asks for help, with a button for each thing a supporter does with it.
/// </summary>
public sealed class HostCardControl : UserControl
{
    private Label _name;
    private Label _user;
    private Label _status;
    private Label _help;
    private Button _connect;
    private Button _chat;
    private Button _support;
    private Button _logs;

    /// <summary>
    /// The click handlers read this property when the click happens, so after UpdateHost they
    /// report the newest HostInfo.
    /// </summary>
    public HostInfo Host { get; private set; }

    public event EventHandler<HostInfo>? ConnectRequested;
    public event EventHandler<HostInfo>? ChatRequested;
    /// <summary>Raised with the help flag the card asks for: set when clear, cleared when set.</summary>
    public event EventHandler<(HostInfo Host, bool Requesting)>? SupportRequested;
    public event EventHandler<HostInfo>? ViewLogsRequested;

    public HostCardControl(HostInfo host)
    {
        InitializeComponent();
        UpdateHost(host);
    }

    /// <summary>Shows what the server now says about this computer.</summary>
    public void UpdateHost(HostInfo host)
    {
        Host = host;
        // Any status other than "online", in any letter case, shows as Offline, including an empty
        // one.
        bool online = string.Equals(host.Status, "online", StringComparison.OrdinalIgnoreCase);
        _name.Text = host.Hostname;
        _user.Text = host.LoggedUserDisplay;
        _status.Text = online ? "Online" : "Offline";
        _status.ForeColor = online ? ModernUi.Success : ModernUi.Muted;
        _help.Visible = host.IsRequestingHelp;
        // The label names the opposite of the current flag, matching the value SupportRequested
        // sends.
        _support.Text = host.IsRequestingHelp ? "Cancel Help" : "Request Help";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is drawn after the base paint so it sits on top of the background.
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ModernUi.Border, ButtonBorderStyle.Solid);
    }

    /// <summary>
    /// Every button shares the row at y 92, 28 pixels high. Callers pass x and width so the buttons
    /// sit side by side.
    /// </summary>
    private static Button CardButton(string name, string text, bool primary, int x, int width)
    {
        var button = new Button
        {
            BackColor = primary ? ModernUi.Ink : ModernUi.Card,
            Cursor = Cursors.Hand,
            FlatStyle = FlatStyle.Flat,
            ForeColor = primary ? Color.White : ModernUi.Ink,
            Location = new Point(x, 92),
            Name = name,
            Size = new Size(width, 28),
            Text = text,
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderColor = primary ? ModernUi.Ink : ModernUi.Border;
        return button;
    }

    private void InitializeComponent()
    {
        _name = new Label();
        _user = new Label();
        _status = new Label();
        _help = new Label();
        _connect = CardButton("_connect", "Connect", true, 12, 76);
        _chat = CardButton("_chat", "Chat", false, 94, 56);
        _support = CardButton("_support", "Request Help", false, 156, 104);
        _logs = CardButton("_logs", "Logs", false, 266, 56);
        SuspendLayout();

        _name.AutoEllipsis = true;
        _name.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _name.ForeColor = ModernUi.Ink;
        _name.Location = new Point(12, 10);
        _name.Name = "_name";
        _name.Size = new Size(240, 24);

        _status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _status.Location = new Point(252, 12);
        _status.Name = "_status";
        _status.Size = new Size(76, 20);
        _status.TextAlign = ContentAlignment.MiddleRight;

        _user.AutoEllipsis = true;
        _user.ForeColor = ModernUi.Muted;
        _user.Location = new Point(12, 38);
        _user.Name = "_user";
        _user.Size = new Size(316, 20);

        _help.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _help.ForeColor = ModernUi.Danger;
        _help.Location = new Point(12, 62);
        _help.Name = "_help";
        _help.Size = new Size(316, 20);
        _help.Text = "Asks for help";

        _connect.Click += (_, _) => ConnectRequested?.Invoke(this, Host);
        _chat.Click += (_, _) => ChatRequested?.Invoke(this, Host);
        _support.Click += (_, _) => SupportRequested?.Invoke(this, (Host, !Host.IsRequestingHelp));
        _logs.Click += (_, _) => ViewLogsRequested?.Invoke(this, Host);

        BackColor = ModernUi.Card;
        Controls.Add(_name);
        Controls.Add(_status);
        Controls.Add(_user);
        Controls.Add(_help);
        Controls.AddRange(new Control[] { _connect, _chat, _support, _logs });
        Font = new Font("Segoe UI", 9F);
        Name = "HostCardControl";
        Size = new Size(340, 134);
        ResumeLayout(false);
    }
}
