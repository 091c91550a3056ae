using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Serilog;
using ElraVel.Core;
using ElraVel.Engine;

namespace ElraVel.Services;

/// <summary>
/// The agent side of remote sessions: takes the connections <see cref="SessionServer"/> hands over,
/// secures them with this agent's certificate, decides who gets in, and runs each admitted
/// <see cref="IncomingSession"/> with its windows here (indicator, chat, the consent prompt and
/// the closing summary), which live on the UI thread the host is given (the tray application's), or
/// else on one of its own (the service). As a session ends the password is rotated, before the
/// viewer could reconnect with it; then its audit goes to the gateway with a snapshot of the screen.
/// </summary>
public sealed class SessionHost : IDisposable
{
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    // Shorter than the viewer waits (90 s), so an unanswered prompt is refused rather than dropped.
    private static readonly TimeSpan ConsentTimeout = TimeSpan.FromSeconds(60);

    private readonly Action<string, string> _balloon;
    private readonly int _port;
    private readonly Func<string, string, bool> _askConsent;
    private readonly TimeSpan? _idleLimit;
    private readonly Control? _uiThread;
    private readonly List<IncomingSession> _sessions = new();
    private X509Certificate2? _certificate;

    // Touched on the UI thread only.
    private Control? _ui;
    private System.Windows.Forms.Timer? _clipboard;
    private Form? _prompt;
    private readonly Dictionary<IncomingSession, SessionIndicatorForm> _indicators = new();
    private readonly Dictionary<IncomingSession, ChatForm> _chats = new();
    private string _lastClipboard = "";

    /// <param name="uiThread">A control of the UI thread the session windows are to share; null gives them a thread of their own.</param>
    public SessionHost(Action<string, string> balloon, Control? uiThread = null) : this(balloon, SessionServer.DefaultPort, null, null, uiThread) { }

    /// <param name="askConsent">Asks the person here whether (requester, reason) may come in; the Allow/Deny window when null.</param>
    /// <param name="idleLimit">How long a session may go unused; <see cref="SecurityPolicy.IdleSessionLimit"/> when null.</param>
    public SessionHost(Action<string, string> balloon, int port, Func<string, string, bool>? askConsent, TimeSpan? idleLimit, Control? uiThread = null)
    {
        _balloon = balloon;
        _port = port;
        _askConsent = askConsent ?? AskThePersonHere;
        _idleLimit = idleLimit;
        _uiThread = uiThread;
    }

    public SessionServer? Server { get; private set; }

    public bool HasActiveSession
    {
        get { lock (_sessions) return _sessions.Count > 0; }
    }

    /// <summary>A chat line arrived: the viewer's address (for <see cref="OpenChat"/>) and the text.</summary>
    public event Action<string, string>? ChatMessageReceived;

    /// <summary>
    /// False when this computer cannot take sessions: the port is taken (the server then waits for
    /// it), or there is no certificate.
    /// </summary>
    public bool Start()
    {
        try
        {
            _certificate = AgentCertificate.Current;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "There is no certificate to secure incoming sessions with.");
            return false;
        }
        if (_uiThread == null) StartUiThread();
        else _uiThread.Invoke(new Action(StartUi));
        Server = new SessionServer(_port, Serve);
        return Server.Start();
    }

    /// <summary>Opens the chat with the viewer at <paramref name="address"/>, showing <paramref name="message"/> as theirs when given.</summary>
    public void OpenChat(string address, string? message)
    {
        OnUi(() =>
        {
            IncomingSession? session;
            lock (_sessions) session = _sessions.LastOrDefault(s => s.Audit.ViewerAddress == address);
            if (session != null) ShowChat(session, message);
        });
    }

    private void StartUiThread()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            StartUi();
            ready.Set();
            Application.Run();
        })
        {
            IsBackground = true,
            Name = "ElraVel session windows",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>On the session windows' thread: the control they are reached through, and the clipboard timer.</summary>
    private void StartUi()
    {
        _ui = new Control();
        _ = _ui.Handle;
        _clipboard = new System.Windows.Forms.Timer { Interval = 1000 };
        _clipboard.Tick += (_, _) => OfferClipboard();
        _clipboard.Start();
    }

    private void OnUi(Action action)
    {
        try
        {
            _ui?.BeginInvoke(action);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            Log.Debug(ex, "The session windows are gone.");
        }
    }

    private void Serve(TcpClient client, bool viaRelay)
    {
        using (client)
        {
            string address = ((IPEndPoint)client.Client.RemoteEndPoint).Address + (viaRelay ? " (via relay)" : "");
            IncomingSession? session;
            try
            {
                session = Admit(client, address);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The handshake with {Address} did not complete.", address);
                return;
            }
            if (session != null) Run(session);
        }
    }

    /// <summary>
    /// TLS, then the viewer's hello: user name, mode-and-version byte, password, session token.
    /// The answer is 1 with this host's name, user, protocol version and screen size, or the
    /// refusal byte and nothing more. Null when refused.
    /// </summary>
    private IncomingSession? Admit(TcpClient client, string address)
    {
        client.ReceiveTimeout = (int)HandshakeTimeout.TotalMilliseconds;
        var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);

        var reader = new BinaryReader(ssl, Encoding.UTF8);
        string user = ProtocolReader.ReadText(reader, 256, "viewer user name");
        bool chatOnly = RemoteProtocol.DecodeMode(reader.ReadByte()).Mode == 1;
        string password = ProtocolReader.ReadText(reader, 256, "password");
        string token = ProtocolReader.ReadText(reader, 4096, "session token");

        // A chat-only hello without credentials (a host card's Chat) is always put to the person here.
        bool askedChat = chatOnly && password.Length == 0 && token.Length == 0;
        string? viewer = askedChat ? user : Authenticate(user, password, token);
        if (viewer != null && (SecurityPolicy.RequireConsent || askedChat)
            && !_askConsent(viewer, chatOnly ? "Chat" : "See and control this computer"))
        {
            Log.Information("The person here did not allow {Viewer} in.", viewer);
            viewer = null;
        }
        if (viewer == null)
        {
            Log.Warning("Refused a session from {Address} ({User}).", address, user);
            ssl.WriteByte(0);
            ssl.Flush();
            ssl.Dispose();
            return null;
        }

        var screen = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).Bounds.Size;
        using var answer = new MemoryStream();
        using (var writer = new BinaryWriter(answer, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)1);
            IncomingSession.WriteText(writer, ConfigManager.ThisHostName());
            IncomingSession.WriteText(writer, Environment.UserName);
            writer.Write(RemoteProtocol.Version);
            writer.Write(screen.Width);
            writer.Write(screen.Height);
        }
        ssl.Write(answer.ToArray(), 0, (int)answer.Length);
        ssl.Flush();
        client.ReceiveTimeout = 0;

        Log.Information("{Viewer} from {Address} is connected ({Mode}).", viewer, address, chatOnly ? "chat" : "control");
        var audit = new SessionAudit { ViewerName = viewer, ViewerAddress = address, ControlAllowed = !chatOnly };
        return new IncomingSession(ssl, audit, chatOnly, _idleLimit ?? SecurityPolicy.IdleSessionLimit);
    }

    /// <summary>
    /// Who gets in: a session token the gateway confirms for this host (named as the gateway names
    /// its holder), the current support password, or the standing unattended password. Null otherwise.
    /// </summary>
    private static string? Authenticate(string user, string password, string token)
    {
        if (token.Length > 0)
        {
            var check = new ApiService().VerifySessionTokenAsync(token, ConfigManager.ThisHostName()).GetAwaiter().GetResult();
            if (check.Valid) return check.Requester.Length > 0 ? check.Requester : user;
        }
        bool supportPassword = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(SupportIdentity.Password));
        return password.Length > 0 && (supportPassword || UnattendedAccess.Verify(password)) ? user : null;
    }

    private bool AskThePersonHere(string requester, string reason)
    {
        return (bool)_ui!.Invoke(new Func<bool>(() =>
        {
            using var prompt = _prompt = new IncomingRequestForm(requester, reason) { TopMost = true };
            using var timeout = new System.Windows.Forms.Timer { Interval = (int)ConsentTimeout.TotalMilliseconds };
            timeout.Tick += (_, _) => prompt.Close();
            timeout.Start();
            return prompt.ShowDialog() == DialogResult.OK;
        }));
    }

    private void Run(IncomingSession session)
    {
        var audit = session.Audit;
        session.ChatReceived += text =>
        {
            ChatMessageReceived?.Invoke(audit.ViewerAddress, text);
            OnUi(() => _balloon("Message from " + audit.ViewerName, text));
            OnUi(() => ShowChat(session, text));
        };
        session.ClipboardReceived += text => OnUi(() =>
        {
            _lastClipboard = text; // so it is not offered straight back
            try { Clipboard.SetText(text); } catch (Exception ex) { Log.Debug(ex, "Could not set the clipboard."); }
        });
        session.Ending += () =>
        {
            if (SecurityPolicy.RotatePasswordAfterSession) SupportIdentity.RotatePassword();
        };
        lock (_sessions) _sessions.Add(session);
        if (Server == null) session.End(SessionEndReason.Disconnected); // admitted while the host was disposed
        OnUi(() => ShowSession(session));
        OnUi(() => _balloon("Mellavo", session.ChatOnly
            ? audit.ViewerName + " opened a chat with you."
            : audit.ViewerName + " is connected to this computer."));

        session.Run();

        OnUi(() => CloseSession(session));
        Log.Information("The session with {Viewer} ended ({Reason}).", audit.ViewerName, audit.EndReason);
        SessionSummaryForm.ShowFor(audit, _ui!);
        var api = new ApiService();
        string host = ConfigManager.ThisHostName();
        api.ReportSessionAuditAsync(host, audit).GetAwaiter().GetResult();
        if (!session.ChatOnly)
            api.UploadSnapshotAsync(0, host, ScreenSnapshot.CaptureJpeg()).GetAwaiter().GetResult();
        lock (_sessions) _sessions.Remove(session);
    }

    /// <summary>The indicator for a control session; a chat-only session opens straight into its chat.</summary>
    private void ShowSession(IncomingSession session)
    {
        if (_ui!.IsDisposed) return; // the session windows were closed before this came in
        if (session.ChatOnly)
        {
            ShowChat(session, null);
            return;
        }
        var indicator = new SessionIndicatorForm(session.Audit.ViewerName);
        indicator.DisconnectRequested += (_, _) => session.End(SessionEndReason.EndedByUser);
        indicator.ChatRequested += (_, _) => ShowChat(session, null);
        _indicators[session] = indicator;
        indicator.Show();
    }

    private void CloseSession(IncomingSession session)
    {
        if (_indicators.TryGetValue(session, out var indicator)) indicator.Close();
        if (_chats.TryGetValue(session, out var chat)) chat.Close();
        _indicators.Remove(session);
        _chats.Remove(session);
    }

    private void ShowChat(IncomingSession session, string? incoming)
    {
        if (!_chats.TryGetValue(session, out var chat) || chat.IsDisposed)
        {
            chat = new ChatForm("Chat with " + session.Audit.ViewerName, false);
            chat.OnSendMessage += text => chat.AddMessage(text, true, session.SendChat(text) ? "Sent" : "Not sent");
            _chats[session] = chat;
        }
        chat.Show();
        chat.BringToFront();
        if (incoming != null) chat.IncomingMessage(incoming);
    }

    /// <summary>Every second: clipboard text copied here goes to the control sessions.</summary>
    private void OfferClipboard()
    {
        IncomingSession[] control;
        lock (_sessions) control = _sessions.Where(s => !s.ChatOnly).ToArray();
        if (control.Length == 0) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            string text = Clipboard.GetText();
            if (text == _lastClipboard) return;
            _lastClipboard = text;
            foreach (var session in control) session.SendClipboard(text);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read the clipboard.");
        }
    }

    /// <summary>
    /// Stops listening and ends the sessions, waiting a little for their audits to go out, then closes
    /// the session windows, and those alone when they share the application's thread. A thread of
    /// their own is left to end with the process: under Mono, ending its message loop ends the
    /// application's own.
    /// </summary>
    public void Dispose()
    {
        Server?.Dispose();
        Server = null;
        for (int i = 0; i < 50 && HasActiveSession; i++)
        {
            // Again each time, for a session admitted while the server was stopping.
            IncomingSession[] open;
            lock (_sessions) open = _sessions.ToArray();
            foreach (var session in open) session.End(SessionEndReason.Disconnected);
            Thread.Sleep(100);
        }
        OnUi(() =>
        {
            _clipboard!.Dispose();
            Application.OpenForms.Cast<Form>().Where(form => !form.InvokeRequired && (form is SessionIndicatorForm
                or SessionSummaryForm || form == _prompt || _chats.Values.Contains(form))).ToList().ForEach(form => form.Close());
            _ui!.Dispose();
        });
    }
}
