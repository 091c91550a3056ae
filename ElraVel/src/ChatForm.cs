using System.ComponentModel;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Text chat between the supporter and the person at the remote computer; the same window on both
/// sides. What is typed goes out through <see cref="OnSendMessage"/>; the owner adds it to the
/// transcript with its delivery state, and hands arriving lines to <see cref="IncomingMessage"/>.
/// </summary>
public sealed class ChatForm : Form
{
    private IContainer? components = null;
    private Panel _header;
    private FormGlyph _glyph;
    private Label _title;
    private TextBox _transcript;
    private Panel _compose;
    private TextBox _message;
    private Button _send;

    /// <summary>Who is at the other end, as the transcript names them.</summary>
    private readonly string _partner;

    /// <summary>Raised with the text the person here typed and sent.</summary>
    public event Action<string>? OnSendMessage;

    /// <param name="title">The window's caption, naming the other side.</param>
    /// <param name="isSupporter">True in the viewer (the other side is the remote user), false on the
    /// helped computer (the other side is the supporter).</param>
    public ChatForm(string title, bool isSupporter)
    {
        InitializeComponent();
        Text = title;
        _title.Text = title;
        _partner = isSupporter ? "Remote user" : "Support";
    }

    /// <summary>Adds a line to the transcript; <paramref name="status"/> (such as "Sent") follows it when given.</summary>
    public void AddMessage(string text, bool fromMe, string status)
    {
        var line = $"[{DateTime.Now:HH:mm}] {(fromMe ? "You" : _partner)}: {text}";
        if (!string.IsNullOrEmpty(status)) line += $"  ({status})";
        _transcript.AppendText((_transcript.TextLength > 0 ? Environment.NewLine : "") + line);
    }

    /// <summary>A line from the other side: shown, with the window restored if it was minimised.</summary>
    public void IncomingMessage(string text)
    {
        AddMessage(text, false, "");
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    }

    private void Send_Click(object? sender, EventArgs e)
    {
        var text = _message.Text.Trim();
        if (text.Length == 0) return;
        _message.Clear();
        OnSendMessage?.Invoke(text);
        _message.Focus();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _message.Focus();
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
        _transcript = new TextBox();
        _compose = new Panel();
        _message = new TextBox();
        _send = new Button();
        _header.SuspendLayout();
        _compose.SuspendLayout();
        SuspendLayout();

        _header.BackColor = Color.White;
        _header.Controls.Add(_glyph);
        _header.Controls.Add(_title);
        _header.Dock = DockStyle.Top;
        _header.Name = "_header";
        _header.Size = new Size(400, 52);

        _glyph.Glyph = "Chat";
        _glyph.Location = new Point(14, 10);
        _glyph.Name = "_glyph";
        _glyph.Size = new Size(32, 32);

        _title.AutoSize = true;
        _title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(11, 61, 32);
        _title.Location = new Point(54, 14);
        _title.Name = "_title";
        _title.Text = "Chat";

        _transcript.BackColor = Color.White;
        _transcript.BorderStyle = BorderStyle.None;
        _transcript.Dock = DockStyle.Fill;
        _transcript.ForeColor = Color.FromArgb(11, 61, 32);
        _transcript.Multiline = true;
        _transcript.Name = "_transcript";
        _transcript.ReadOnly = true;
        _transcript.ScrollBars = ScrollBars.Vertical;
        _transcript.TabIndex = 1;
        _transcript.TabStop = false;

        _compose.Controls.Add(_message);
        _compose.Controls.Add(_send);
        _compose.Dock = DockStyle.Bottom;
        _compose.Name = "_compose";
        _compose.Padding = new Padding(10);
        _compose.Size = new Size(400, 50);

        _message.Dock = DockStyle.Fill;
        _message.Name = "_message";
        _message.TabIndex = 0;

        _send.BackColor = Color.FromArgb(11, 61, 32);
        _send.Dock = DockStyle.Right;
        _send.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _send.FlatStyle = FlatStyle.Flat;
        _send.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _send.ForeColor = Color.White;
        _send.Name = "_send";
        _send.Size = new Size(80, 30);
        _send.TabIndex = 1;
        _send.Text = "Send";
        _send.UseVisualStyleBackColor = false;
        _send.Click += Send_Click;

        AcceptButton = _send;
        BackColor = ModernUi.Surface;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(400, 420);
        Controls.Add(_transcript);
        Controls.Add(_compose);
        Controls.Add(_header);
        Font = new Font("Segoe UI", 9F);
        MinimumSize = new Size(300, 260);
        Name = "ChatForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Chat";
        _header.ResumeLayout(false);
        _header.PerformLayout();
        _compose.ResumeLayout(false);
        _compose.PerformLayout();
        ResumeLayout(false);
    }
}
