using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;
using ElraVel.Engine;
using ElraVel.Core;
using ElraVel.Services;
using ElraVel.UI;
using InputSimulator = ElraVel.Engine.Input.InputSimulator;

namespace ElraVel
{
    public class RemoteViewerForm : Form
    {
        private TcpClient? _client;
        private Stream? _stream;
        private bool _isConnected;
        private ChatForm? _chatForm;
        private string _targetIp;
        private int _port;
        private bool _autoChat;
        private bool _chatOnly;
        
        // Authentication
        private string _supportPassword = string.Empty;
        private string _sessionToken = string.Empty;

        /// <summary>
        /// Set by Connection Manager
        /// </summary>
        public void SetSupportPassword(string password)
        {
            _supportPassword = password;
        }

        /// <summary>
        /// Set by Connection Manager. Sent in the handshake; empty for password logins.
        /// </summary>
        public void SetSessionToken(string token)
        {
            _sessionToken = token ?? string.Empty;
        }

        // The host's self-signed certificate is pinned by this fingerprint, which is what
        // lets it travel through an untrusted relay. Empty when there is no pin to check against.
        private string _expectedThumbprint = string.Empty;

        /// <summary>
        /// Set by Connection Manager, from the same id lookup that asked the relay for a
        /// grant. Without it the relayed stream cannot be told apart from the host itself,
        /// and the viewer declines rather than trust the link.
        /// </summary>
        public void SetExpectedCertThumbprint(string thumbprint)
        {
            _expectedThumbprint = thumbprint ?? string.Empty;
        }

        // The id being reached through the relay. The relay is addressed by id rather than
        // by the partner's own address, since that is the only thing it can route on.
        private string _partnerSupportId = string.Empty;

        /// <summary>
        /// Set by Connection Manager. Without it the partner cannot be reached through the relay.
        /// </summary>
        public void SetPartnerSupportId(string supportId)
        {
            _partnerSupportId = supportId ?? string.Empty;
        }
        
        // State for File Transfer
        private string _uploadFolder = ""; 
        
        // Fetch-a-remote-file state. One transfer at a time, reassembled the same way an
        // upload is - one write stream, chunks appended as they arrive.
        private FileStream? _incomingFetch;
        private string _incomingFetchPath = "";
        private long _incomingFetchExpected;
        private long _incomingFetchReceived;
        private long _incomingFetchResumedAt;
        
        // Monitor Management
        private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
        private int _currentMonitor;
        private ToolStripMenuItem? _menuMonitors;

        // State
        private bool _hostSupportsRichInput;
        private bool _hostSupportsMonitors;
        private bool _hostSupportsFileBrowser;
        private RemoteFilesForm? _filesForm;
        private bool _hostSupportsFileManager;
        private CancellationTokenSource? _transferCancel;
        // Resolution scaling: 100 sends the frame untouched; anything lower is downscaled
        // at the host before it is compressed, which is where the saving comes from.
        private int _scalePercent = 100;
        // Why the attempt just made was refused, so the give-up screen can say so rather
        // than repeating a generic message. Empty when there is nothing specific to add.
        private string _lastFailure = "";
        private ToolStrip? _toolBar;
        private ToolStripDropDownButton? _toolMonitors;
        private ToolStripButton? _toolBlockInput;
        private ToolStripButton? _toolBlankScreen;
        
        // Control State
        private readonly object _writeLock = new object(); // Serializes output-stream writes across threads
        private bool _controlEnabled = true;
        private readonly HashSet<Keys> _keysDown = new(); // keys the viewer pressed, for release on focus loss
        private ConnectionOverlay? _overlay;              // shown over the screen while connecting or on failure
        private ToolStripMenuItem? _menuFileCancelSend;
        private ToolStripMenuItem? _menuActionBlockInput;
        private ToolStripMenuItem? _menuActionBlankScreen;
        private ToolStripMenuItem? _menuViewScale;
        private FormWindowState _previousWindowState;
        private FormBorderStyle _previousBorderStyle;
        private bool _isFullScreen = false;
        private string _lastClipboardText = "";

        public event Action<string>? OnChatMessageReceived;
        

        private int _remoteWidth;
        private int _remoteHeight;
        private long _framesApplied;

        // Bytes per file-transfer chunk. Sixty-four kilobytes keeps progress visible on any
        // sized file without one huge blocking write holding the connection.
        private const int TransferChunkBytes = 65536;

        private const string NewParagraph = "\n\n";

        public RemoteViewerForm(string ip, int port = SessionServer.DefaultPort, bool autoChat = false, bool chatOnly = false)
        {
            _targetIp = ip;
            _port = port;
            _autoChat = autoChat;
            _chatOnly = chatOnly;
            Log.Information("Initializing Viewer for Target: {Target}:{Port}", _targetIp, _port);
            
            if (!chatOnly) WindowState = FormWindowState.Maximized;
            else 
            {
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = false;
                Opacity = 0; // Hidden during connection
            }
            
            InitializeComponent();
            ApplyChromeColours();
            SetQuality(90, sendToHost: false); // Sync UI only, not to host
            
            // Icon
            try {
                var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
                if (File.Exists(icoPath)) this.Icon = new Icon(icoPath);
            } catch { }
        }
        
        // Overload: accept an already connected TCP client
        public RemoteViewerForm(TcpClient existingClient)
        {
            _client = existingClient;
            _targetIp = ((System.Net.IPEndPoint?)_client.Client.RemoteEndPoint)?.Address.ToString() ?? "Unknown";
            _port = ((System.Net.IPEndPoint?)_client.Client.RemoteEndPoint)?.Port ?? 0;
            _isConnected = true;
            
            Log.Information("Initializing Viewer with Existing Client: {Target}:{Port}", _targetIp, _port);
            
            InitializeComponent();
            ApplyChromeColours();
            
            // Icon
            try {
                var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
                if (File.Exists(icoPath)) this.Icon = new Icon(icoPath);
            } catch { }
        }
        
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Ensure network resources are released when form closes
            try { _stream?.Dispose(); } catch { }
            try { _client?.Close(); } catch { }
            base.OnFormClosed(e);
        }


        /// <summary>
        /// Internal UI setup called once the form is shown
        /// </summary>
        private void InitUI()
        {
            WindowState = FormWindowState.Maximized;
            BackColor = Color.Black; 
            
            // For ChatOnly mode the viewer itself stays hidden; only the chat window shows
            if (_chatOnly)
            {
                Opacity = 0;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
            }

            // Menu
            var chatItem = new ToolStripMenuItem("Chat");
            chatItem.Click += (s,e) => OpenChatForm();
            _menuActions.DropDownItems.Add(chatItem);

            _menuFileCancelSend = new ToolStripMenuItem("Cancel File Transfer") { Enabled = false };
            _menuFileCancelSend.Click += (_, _) => _transferCancel?.Cancel();
            _menuFile.DropDownItems.Insert(1, _menuFileCancelSend);
            
            var sasItem = new ToolStripMenuItem("Send Ctrl+Alt+Del");
            sasItem.Click += (s,e) => SendSAS();
            _menuActions.DropDownItems.Add(sasItem);

            var scaleMenu = new ToolStripMenuItem("Resolution");
            foreach (var percent in FrameScaler.AllowedPercentages)
            {
                var item = new ToolStripMenuItem(percent == 100 ? "100% (native)" : percent + "%")
                {
                    Checked = percent == _scalePercent
                };
                item.Click += (_, _) => SetScale(percent);
                scaleMenu.DropDownItems.Add(item);
            }
            _menuViewScale = scaleMenu;
            _menuView.DropDownItems.Add(new ToolStripSeparator());
            _menuView.DropDownItems.Add(scaleMenu);

            // Bring the Fit/Stretch checks in line with the canvas.
            UpdateViewMenuState();

            OnChatMessageReceived += (msg) => 
            {
                Invoke(new MethodInvoker(() => OpenChatForm(msg)));
            };
            
            // PictureBox interactions
            KeyPreview = true; 
            _screenBox.MouseWheel += ScreenBox_MouseWheel;

            _menuActionBlockInput = new ToolStripMenuItem("Block Host Input") { CheckOnClick = true };
            _menuActionBlockInput.CheckedChanged += (_, _) => SendOption(1, // block input
                _menuActionBlockInput.Checked);
            _menuActions.DropDownItems.Add(_menuActionBlockInput);

            _menuActionBlankScreen = new ToolStripMenuItem("Blank Host Screen") { CheckOnClick = true };
            _menuActionBlankScreen.CheckedChanged += (_, _) => SendOption(2, // blank screen
                _menuActionBlankScreen.Checked);
            _menuActions.DropDownItems.Add(_menuActionBlankScreen);

            BuildToolBar();
        }

        /// <summary>
        /// The same choices as the menus, as one-click buttons with the function spelled out.
        /// A support technician keeps it on screen all session, so what is reached for
        /// constantly earns a button and the rest stays behind the menus.
        /// </summary>
        private void BuildToolBar()
        {
            ToolStripButton Button(string text, string tip, EventHandler onClick)
            {
                var button = new ToolStripButton(text)
                {
                    DisplayStyle = ToolStripItemDisplayStyle.Text,
                    ToolTipText = tip,
                    AutoToolTip = true
                };
                button.Click += onClick;
                return button;
            }

            if (_toolBar != null || _chatOnly) return;

            _toolBar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = MonochromeToolStripColors.CreateRenderer(),
                BackColor = ModernUi.Surface,
                ForeColor = ModernUi.Ink,
                Dock = DockStyle.Top,
                ImageScalingSize = new Size(16, 16)
            };

            _toolBar.Items.Add(Button("Full screen", "Fill this screen (Esc to leave)",
                (_, _) => MenuViewFullScreen_Click(this, EventArgs.Empty)));

            _toolBar.Items.Add(Button("Ctrl+Alt+Del", "Send the secure attention sequence",
                (_, _) => SendSAS()));

            _toolBar.Items.Add(new ToolStripSeparator());

            _toolBar.Items.Add(Button("Files", "Browse the remote computer and copy files back",
                (_, _) => OpenFileBrowser()));

            _toolBar.Items.Add(Button("Send files", "Send files to the remote desktop",
                (_, _) => MenuFileSendFiles_Click(this, EventArgs.Empty)));

            _toolBar.Items.Add(Button("Chat", "Talk to the person at the remote computer", (_, _) => OpenChatForm()));

            _toolBar.Items.Add(new ToolStripSeparator());

            var quality = new ToolStripDropDownButton("Quality") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            foreach (var (label, value) in new[] { ("High", 90), ("Medium", 60), ("Low", 30) })
            {
                quality.DropDownItems.Add(new ToolStripMenuItem(label, null,
                    (_, _) => SetQuality(value, sendToHost: true)));
            }
            _toolBar.Items.Add(quality);

            var size = new ToolStripDropDownButton("Size") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            foreach (int percent in FrameScaler.AllowedPercentages)
            {
                size.DropDownItems.Add(new ToolStripMenuItem(
                    percent == 100 ? "100% (native)" : percent + "%", null,
                    (_, _) => SetScale(percent)));
            }
            _toolBar.Items.Add(size);

            _toolMonitors = new ToolStripDropDownButton("Monitor") { DisplayStyle = ToolStripItemDisplayStyle.Text, Visible = false };
            _toolBar.Items.Add(_toolMonitors);

            _toolBar.Items.Add(new ToolStripSeparator());

            _toolBlockInput = new ToolStripButton("Block input")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                CheckOnClick = true,
                ToolTipText = "Stop the keyboard and mouse at the remote computer"
            };
            _toolBlockInput.CheckedChanged += (_, _) =>
            {
                if (_menuActionBlockInput != null) _menuActionBlockInput.Checked = _toolBlockInput.Checked;
            };
            _toolBar.Items.Add(_toolBlockInput);

            _toolBlankScreen = new ToolStripButton("Blank screen")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                CheckOnClick = true,
                ToolTipText = "Switch off the monitor at the remote computer"
            };
            _toolBlankScreen.CheckedChanged += (_, _) =>
            {
                if (_menuActionBlankScreen != null) _menuActionBlankScreen.Checked = _toolBlankScreen.Checked;
            };
            _toolBar.Items.Add(_toolBlankScreen);

            var disconnect = Button("Disconnect", "End this session", (_, _) => Close());
            disconnect.Alignment = ToolStripItemAlignment.Right;
            disconnect.ForeColor = ModernUi.Danger;
            _toolBar.Items.Add(disconnect);

            Controls.Add(_toolBar);
            ArrangeChrome();
            PerformLayout();

            // The toolbar arrives after the first layout, so the picture has to be placed
            // again once it is there and how tall it turned out to be is known.
            _toolBar.SizeChanged += (_, _) => AdjustScreenBoxLayout();
            AdjustScreenBoxLayout();
        }

        /// <summary>Paints the menu strips in the application's palette and font.</summary>
        private void ApplyChromeColours()
        {
            _menuStrip.Renderer = MonochromeToolStripColors.CreateRenderer();
        }

        /// <summary>
        /// Orders the docked chrome: the menu strip on top, the toolbar under it, and the
        /// connection overlay above the screen.
        /// </summary>
        private void ArrangeChrome()
        {
            _toolBar?.SendToBack();
            _menuStrip.SendToBack();   // topmost of the docked chrome
            _overlay?.BringToFront();  // above the screen, so text stays readable over a bright desktop
        }

        /// <summary>
        /// Keeps the screen centred when it does not fill its host. Called both on resize and
        /// after each layout decision.
        /// </summary>
        private void CenterScreenBox()
        {
            if (_screenBox.Anchor != AnchorStyles.None) return; // anchored, so the layout places it
            if (_screenBox.Dock != DockStyle.None) return;      // docked, so the layout places it

            _screenBox.Left = (ClientSize.Width - _screenBox.Width) / 2;
            _screenBox.Top = (ClientSize.Height - _screenBox.Height) / 2;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_menuViewFit.Checked)
                AdjustScreenBoxLayout();
            else
                CenterScreenBox();
        }

        /// <summary>Height of the bars stacked above the screen, so the size adjustment can look it up.</summary>
        private int TopChromeHeight =>
            (_menuStrip?.Visible == true ? _menuStrip.Height : 0)
            + (_toolBar?.Visible == true ? _toolBar.Height : 0);

        private void AdjustScreenBoxLayout()
        {
            if (_screenBox == null) return;

            int topOffset = TopChromeHeight;

            if (_remoteWidth <= 0 || _remoteHeight <= 0)
            {
                _screenBox.SetBounds(0, topOffset, ClientSize.Width, Math.Max(0, ClientSize.Height - topOffset));
                return;
            }

            int padding = 20;
            int availableWidth = ClientSize.Width;
            int availableHeight = ClientSize.Height - topOffset;

            int cw = availableWidth - (padding * 2);
            int ch = availableHeight - (padding * 2);

            if (cw <= 50 || ch <= 50) return;

            float remoteAspect = (float)_remoteWidth / _remoteHeight;
            float clientAspect = (float)cw / ch;

            int newW, newH;

            if (clientAspect > remoteAspect)
            {
                newH = ch;
                newW = (int)(newH * remoteAspect);
            }
            else
            {
                newW = cw;
                newH = (int)(newW / remoteAspect);
            }

            if (newW < 50) newW = 50;
            if (newH < 50) newH = 50;

            _screenBox.Size = new Size(newW, newH);
            int x = (availableWidth - newW) / 2;
            int y = topOffset + ((availableHeight - newH) / 2);
            _screenBox.Location = new Point(x, y);
        }

        public void UpgradeToFullSession()
        {
            if (_chatOnly)
            {
                _chatOnly = false;
                Opacity = 1;
                ShowInTaskbar = true;
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Maximized;
                Show();
                BringToFront();
            }
        }

        private void MenuFileBrowse_Click(object sender, EventArgs e)
        {
            OpenFileBrowser();
        }

        /// <summary>
        /// Opens (or raises) the remote file browser. The window is kept per connection.
        /// </summary>
        private void OpenFileBrowser()
        {
            if (!CanBrowseHost)
            {
                MessageBox.Show("This machine is running a version that can only receive files, not be browsed.\n\n" +
                    "Update the agent on it to copy files back.",
                    "Not available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_filesForm is { IsDisposed: false })
            {
                _filesForm.Activate();
                return;
            }
            _filesForm = new RemoteFilesForm(this);
            _filesForm.FormClosed += (_, _) => _filesForm = null;
            _filesForm.Show(this);
        }
        private async void MenuFileSendFiles_Click(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog { Multiselect = true };
            dialog.Title = "Select files to send to the remote desktop";

            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            await SendFilesAsync(dialog.FileNames);
        }

        private void MenuFileSettings_Click(object sender, EventArgs e)
        {
            // Determine current quality
            int currentQ = 60;
            if (_menuQualityHigh.Checked) currentQ = 90;
            if (_menuQualityLow.Checked) currentQ = 30;

            using (var options = new ViewerOptionsForm(currentQ, _screenBox.Fit))
            {
                if (options.ShowDialog(this) == DialogResult.OK)
                {
                    _screenBox.Fit = options.SelectedFit;
                    SetQuality(options.SelectedQuality, sendToHost: true);
                    UpdateViewMenuState();
                }
            }
        }

        private void MenuFileClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MenuViewFit_Click(object sender, EventArgs e)
        {
            _screenBox.Fit = FrameFit.Fit;
            UpdateViewMenuState();
            AdjustScreenBoxLayout();
        }

        private void MenuViewStretch_Click(object sender, EventArgs e)
        {
            _screenBox.Fit = FrameFit.Stretch;
            UpdateViewMenuState();
            _screenBox.Invalidate(); // Change fitting only, no reconnect
        }

        private void MenuViewFullScreen_Click(object sender, EventArgs e)
        {
            if (!_isFullScreen)
            {
                _previousWindowState = WindowState;
                _previousBorderStyle = FormBorderStyle;

                SuspendLayout();

                _menuStrip.Visible = false;
                if (_toolBar != null) _toolBar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;

                _btnExitFullScreen.Visible = true;
                _btnExitFullScreen.BringToFront();

                _screenBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                _screenBox.Location = new Point(0, 0);
                _screenBox.Size = ClientSize;

                _isFullScreen = true;
                ResumeLayout();
            }
        }

        private void BtnExitFullScreen_Click(object sender, EventArgs e)
        {
            if (_isFullScreen)
            {
                SuspendLayout();

                _btnExitFullScreen.Visible = false;
                FormBorderStyle = _previousBorderStyle;
                WindowState = _previousWindowState;

                _menuStrip.Visible = true;
                if (_toolBar != null) _toolBar.Visible = true;

                _screenBox.Anchor = AnchorStyles.None;

                _isFullScreen = false;
                ResumeLayout();

                // The full-screen position is stale: fit the picture again, or centre it.
                if (_menuViewFit.Checked)
                    AdjustScreenBoxLayout();
                else
                    CenterScreenBox();
            }
        }

        /// <summary>
        /// Keeps the Fit and Stretch items in step with the canvas. Both read one state, so
        /// checking one unchecks the other.
        /// </summary>
        private void UpdateViewMenuState()
        {
            _menuViewFit.Checked = _screenBox.Fit == FrameFit.Fit;
            _menuViewStretch.Checked = _screenBox.Fit == FrameFit.Stretch;
        }

        private void MenuQualityHigh_Click(object sender, EventArgs e)
        {
            SetQuality(90, sendToHost: true);
        }

        private void MenuQualityMed_Click(object sender, EventArgs e)
        {
            SetQuality(60, sendToHost: true);
        }

        private void MenuQualityLow_Click(object sender, EventArgs e)
        {
            SetQuality(30, sendToHost: true);
        }

        /// <summary>
        /// Checks the matching quality item and, optionally, tells the host to use it.
        /// </summary>
        private void SetQuality(int q, bool sendToHost = true)
        {
            _menuQualityHigh.Checked = q == 90;
            _menuQualityMed.Checked = q == 60;
            _menuQualityLow.Checked = q == 30;
            if (sendToHost) SendQualityUpdate(q);
        }

        private void MenuActionControl_Click(object sender, EventArgs e)
        {
            _controlEnabled = _menuActionControl.Checked;
        }

        /// <summary>
        /// Sets the resolution scale, checks the matching menu item and tells the host.
        /// </summary>
        private void SetScale(int percent)
        {
            _scalePercent = percent;
            if (_menuViewScale != null)
                foreach (ToolStripItem entry in _menuViewScale.DropDownItems)
                    if (entry is ToolStripMenuItem item)
                        item.Checked = item.Text != null && item.Text.StartsWith(percent.ToString());
            SendConfig(2, percent); // scale
        }

        private void SendQualityUpdate(int quality)
        {
            SendConfig(1, quality); // quality
        }

        /// <summary>
        /// Sends a one-byte option toggle (block input / blank screen). Skipped on a
        /// host too old to understand it.
        /// </summary>
        private void SendOption(byte option, bool enabled)
        {
            if (!_hostSupportsRichInput)
            {
                Log.Information("This host is too old to accept session options.");
                return;
            }
            var packet = new byte[2 + sizeof(int)];
            packet[0] = 13; // CMD_OPTION
            packet[1] = option;
            BitConverter.GetBytes(enabled ? 1 : 0).CopyTo(packet, 2);
            WritePacket(packet);
        }
        private void SendConfig(byte subType, int value)
        {
            if (!_isConnected || _stream == null) return;
            try
            {
                byte[] packet = new byte[2 + sizeof(int)];
                packet[0] = 3; // CMD_CONFIG
                packet[1] = subType;
                BitConverter.GetBytes(value).CopyTo(packet, 2);
                WritePacket(packet);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Viewer: failed to send config {SubType}={Value}.", subType, value);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Log.Information("Viewer: Form OnShown called. WindowState: {State}, Visible: {Visible}, Opacity: {Opacity}, Handle: {Handle}",
                WindowState, Visible, Opacity, Handle);
            
            InitUI();
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Log.Information("Viewer: Form OnLoad called. targetIp: {Target}, chatOnly: {ChatOnly}",
                _targetIp, _chatOnly);

            if (_screenBox != null) _screenBox.AllowDrop = true;
            // The overlay arrives after the layout has been built, so the chrome's z-order is
            // settled again rather than assumed.
            _overlay = new ConnectionOverlay();
            _overlay.RetryRequested += (_, _) => _retryRequested = true;
            Controls.Add(_overlay);
            ArrangeChrome();

            // Connecting does not happen here, on the UI thread. The connection runs on its
            // own thread and reports in through the overlay.
            StartSessionThread();

            if (_autoChat)
            {
                OpenChatForm();
            }
        }
        
        public void OpenChatForm(string? incomingMsg = null)
        {
            if (_chatForm == null || _chatForm.IsDisposed)
            {
                string title = "Chat with " + _targetIp;
                if (Tag is string remoteId && !string.IsNullOrEmpty(remoteId))
                {
                    title = "Chat with " + remoteId;
                }
                
                _chatForm = new ChatForm(title, true);
                _chatForm.OnSendMessage += (txt) => 
                {
                    bool sent = SendChat(txt);
                    _chatForm.AddMessage(txt, true, sent ? "Sent" : "Pending");
                };

                // In chat-only mode the viewer window is hidden, so ending the chat ends
                // the session it opened.
                if (_chatOnly)
                    _chatForm.FormClosed += (_, _) => Close();

                _chatForm.Show();
            }
            else
            {
                // Ensure it's visible if it was hidden
                if (!_chatForm.Visible) _chatForm.Show();
                
                _chatForm.BringToFront();
            }

            if (incomingMsg != null)
            {
                _chatForm.IncomingMessage(incomingMsg);

                // The audible cue only when neither the chat nor the viewer window has focus.
                bool chatHasFocus = _chatForm.Visible
                    && (_chatForm.Focused || _chatForm.ContainsFocus);
                bool viewerHasFocus = Visible && (Focused || ContainsFocus);
                if (!chatHasFocus && !viewerHasFocus)
                    System.Media.SystemSounds.Exclamation.Play();
            }
        }

        private Thread? _sessionThread;
        private volatile bool _closing;
        private volatile bool _retryRequested;

        /// <summary>
        /// Where the session lives: it connects, reads until the link drops, and then
        /// tries again. Off the UI thread; everything that has to happen on the window
        /// goes through <see cref="RunOnUi"/> or the overlay.
        /// </summary>
        private void StartSessionThread()
        {
            if (_sessionThread != null) return;

            _sessionThread = new Thread(SessionLoop)
            {
                IsBackground = true,
                Name = "ElraVel session",
            };
            _sessionThread.Start();
        }

        /// <summary>
        /// How many failed attempts in a row before asking the person: more once a session
        /// has been established, few on the first connection, which should fail fast.
        /// </summary>
        private const int ReconnectAttempts = 12;
        private const int FirstConnectAttempts = 2;

        /// <summary>
        /// Keeps a session alive across dropped connections. Each pass opens a new transport
        /// - straight first, the relay only when that fails - performs a fresh handshake over
        /// it, and reads the screen until the link fails; then it waits a little longer each
        /// time and tries again. The viewer window stays open while this runs.
        /// </summary>
        private void SessionLoop()
        {
            bool everConnected = false;
            int attempt = 0;

            while (!_closing)
            {
                ShowConnecting(everConnected, attempt);

                var result = TryOpenSession();
                if (_closing) return;

                if (result == AttemptResult.Connected)
                {
                    everConnected = true;
                    attempt = 0;

                    // A fresh handshake starts from the host's defaults, so put back what
                    // was chosen here.
                    ResumeSessionSettings();

                    _overlay?.HideOverlay();
                    ReceiveLoop(); // blocks until this connection dies

                    CloseTransport();

                    // Keys held when the link dropped are gone with it.
                    _keysDown.Clear();

                    if (_closing) return;

                    // The session token is not sent again on a reconnect.
                    _sessionToken = string.Empty;
                    continue;
                }

                CloseTransport();

                if (result == AttemptResult.Refused || result == AttemptResult.NotWorthRetrying)
                {
                    // A refusal or a rejected certificate does not get better by itself,
                    // so ask the person before trying again.
                    ShowGaveUp(result);
                    if (!WaitForRetry()) return;
                    attempt = 0;
                    everConnected = false;
                    continue;
                }

                attempt++;
                int limit = everConnected ? ReconnectAttempts : FirstConnectAttempts;

                if (attempt >= limit)
                {
                    ShowGaveUp(result);
                    if (!WaitForRetry()) return;
                    attempt = 0;
                    continue;
                }

                if (!WaitBeforeRetrying(attempt)) return;
            }
        }

        /// <summary>
        /// Puts the tunable session state back in place after a reconnect: the display scale
        /// and the frame quality. A fresh handshake starts from the host's defaults.
        /// </summary>
        private void ResumeSessionSettings()
        {
            try
            {
                if (_scalePercent != 100) SendConfig(2, _scalePercent);

                int quality = _menuQualityLow.Checked ? 30 : _menuQualityMed.Checked ? 60 : 90;
                if (quality != 90) SendConfig(1, quality);

                // Start the screen over on a blank canvas at the remote size.
                if (_screenBox is { IsDisposed: false } && _remoteWidth > 0 && _remoteHeight > 0)
                    RunOnUi(() => _screenBox.Reset(new Size(_remoteWidth, _remoteHeight)));
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not re-apply the session settings after reconnecting.");
            }
        }

        /// <summary>Counts down before the next attempt, telling the person how soon.</summary>
        private bool WaitBeforeRetrying(int attempt)
        {
            // 1, 2, 4, 8, 15 seconds - backs off quickly, then settles.
            int seconds = Math.Min(15, 1 << Math.Min(attempt - 1, 4));

            for (int s = seconds; s > 0 && !_closing; s--)
            {
                var overlay = _overlay; // captured, so a window closing mid-wait cannot throw
                if (overlay != null)
                {
                    string subtitle = $"Trying again in {s} second{(s == 1 ? "" : "s")}.";
                    overlay.ShowWorking("Connection lost", subtitle);
                }

                for (int i = 0; i < 10 && !_closing; i++) Thread.Sleep(100);
            }
            return !_closing; // false when the window is closing
        }

        /// <summary>
        /// Waits for someone to ask for another attempt. Continues when they press Retry;
        /// the form closing is the only other way out, and is checked on every pass.
        /// </summary>
        private bool WaitForRetry()
        {
            _retryRequested = false;
            while (!_closing && !_retryRequested)
                Thread.Sleep(100);
            _retryRequested = false;
            return !_closing;
        }

        private void ShowConnecting(bool everConnected, int attempt)
        {
            string verb = everConnected ? "Reconnecting" : "Connecting";
            string subtitle = attempt > 0
                ? $"{_targetIp} - attempt {attempt + 1}"
                : _targetIp;
            _overlay?.ShowWorking(verb + "...", subtitle);
        }

        private void ShowGaveUp(AttemptResult result)
        {
            // Says which case it is, because they are answered differently.
            string heading;
            string detail;
            bool retry;
            switch (result)
            {
                case AttemptResult.Refused:
                    heading = "Session refused";
                    detail = _lastFailure;
                    retry = true;
                    break;
                case AttemptResult.NotWorthRetrying:
                    heading = "Cannot connect safely";
                    detail = _lastFailure;
                    retry = false; // it will fail the same way again
                    break;
                default:
                    heading = "Cannot reach that computer";
                    detail = ConfigManager.ResolveRelaySettings().IsConfigured
                        ? $"{_targetIp} did not answer, and the relay could not reach it either.\nIt may be switched off, or its agent may not be running."
                        : $"{_targetIp} did not answer.\nIf that machine is on another network, configure a relay in Settings - without one, a session can only be opened on the local network.";
                    retry = true;
                    break;
            }
            _overlay?.ShowFailure(heading, detail, retry);
        }

        private void CloseTransport()
        {
            _isConnected = false;
            try { _stream?.Dispose(); } catch { }
            _stream = null;
            try { _client?.Close(); } catch { }
            _client = null;
            try { _incomingFetch?.Dispose(); } catch { } // the .part file stays, as the resume point
            _incomingFetch = null;
        }

        /// <summary>
        /// One pass at getting a working, authenticated session. Returns rather than
        /// throwing, because the caller distinguishes "try again" from "ask the person".
        /// </summary>
        private AttemptResult TryOpenSession()
        {
            bool haveTransport = _client is { Connected: true } && _stream == null;
            if (!haveTransport)
            {
                // Straight first; the relay only when that fails.
                if (!TryConnectDirectly() && !TryConnectThroughRelay())
                    return AttemptResult.Unreachable;
            }

            return TryHandshake();
        }

        /// <summary>
        /// Bounds every direct attempt, so a dead address fails fast and the relay can be tried.
        /// </summary>
        private static readonly TimeSpan DirectConnectTimeout = TimeSpan.FromSeconds(3);

        private bool TryConnectDirectly()
        {
            if (string.IsNullOrWhiteSpace(_targetIp)) return false;

            var candidate = new TcpClient();
            try
            {
                var pending = candidate.ConnectAsync(_targetIp, _port);
                if (!pending.Wait(DirectConnectTimeout))
                {
                    Log.Information("Viewer: {Target}:{Port} did not answer within {Timeout}.",
                        _targetIp, _port, DirectConnectTimeout);
                    candidate.Dispose();
                    return false;
                }
                _client = candidate;
                _viaRelay = false;
                Log.Information("Viewer: connected directly to {Target}:{Port}.", _targetIp, _port);
                return true;
            }
            catch (Exception ex)
            {
                Log.Information("Viewer: direct connection to {Target} failed ({Message}).",
                    _targetIp, ex.InnerException?.Message ?? ex.Message);
                try { candidate.Dispose(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reaches a machine through the relay when there is no route to it directly.
        /// Needs a configured relay and the partner's support id.
        /// </summary>
        private bool TryConnectThroughRelay()
        {
            var relay = ConfigManager.ResolveRelaySettings();
            if (!relay.IsConfigured || string.IsNullOrWhiteSpace(_partnerSupportId)) return false;

            Log.Information("Viewer: asking the relay at {Host}:{Port} for {Partner}.",
                relay.Host, relay.Port, _partnerSupportId);

            string grantToken = new ApiService()
                .GetRelayGrantAsync("viewer", _partnerSupportId)
                .GetAwaiter().GetResult();

            var relayResult = RelayClient.ConnectAsViewerAsync(
                relay, _partnerSupportId, grantToken, default).GetAwaiter().GetResult();

            if (!relayResult.Success)
            {
                Log.Warning("Viewer: the relay could not connect us: {Message}", relayResult.Message);
                return false;
            }

            _client = relayResult.Connection;
            _viaRelay = true;
            return true;
        }

        // Whether the TLS stream came out of the relay rather than directly off the host.
        private bool _viaRelay;

        // How the last certificate was judged, so a failed handshake can be explained to
        // the person instead of surfacing as an opaque TLS error.
        private CertificateVerdict _certificateVerdict = CertificateVerdict.Accepted;

        /// <summary>
        /// TLS, the hello exchange, and the response that decides whether screen-sharing
        /// starts. Tells a transport failure (try again) apart from a refusal (explain it)
        /// apart from success.
        /// </summary>
        private AttemptResult TryHandshake()
        {
            try
            {
                if (_client is not { Connected: true })
                    return AttemptResult.Unreachable;

                // Long, because the person at the host may have to accept first.
                _client.ReceiveTimeout = 90000;

                var ssl = new SslStream(
                    _client.GetStream(),
                    leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: (sender, cert, chain, errors) =>
                    {
                        _certificateVerdict = CertificatePinning.Decide(
                            _expectedThumbprint,
                            cert?.GetCertHashString(),
                            cert?.Subject,
                            cert?.Issuer,
                            _viaRelay,
                            errors == SslPolicyErrors.None);

                        switch (_certificateVerdict)
                        {
                            case CertificateVerdict.Accepted:
                                Log.Information("Viewer: host certificate accepted for {Target}.", _targetIp);
                                break;
                            case CertificateVerdict.TrustedByName:
                                Log.Warning("Viewer: no pinned thumbprint for {Target}; accepting the self-signed certificate on its name alone.", _targetIp);
                                break;
                            case CertificateVerdict.Mismatch:
                                Log.Error("Viewer: REFUSING {Target} — certificate thumbprint {Actual} does not match the {Expected} published by the server. Treat this as an interception attempt.",
                                    _targetIp, cert?.GetCertHashString(), _expectedThumbprint);
                                break;
                            case CertificateVerdict.UnverifiableRelayedHost:
                                Log.Error("Viewer: REFUSING the relayed session to {Target} — the server published no certificate thumbprint, so a relay in the middle could not be told apart from the host itself.",
                                    _targetIp);
                                break;
                            default:
                                Log.Warning("Viewer: certificate rejected for {Target}: {Errors}", _targetIp, errors);
                                break;
                        }

                        return CertificatePinning.IsAccepted(_certificateVerdict);
                    });

                try
                {
                    ssl.AuthenticateAsClient("ElraVel-SelfSigned");
                    Log.Information("Viewer: SSL Authentication Successful");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Viewer: SSL Handshake Failed");

                    // A refused certificate is a definite answer - the same check fails
                    // every time, so retrying would only repeat it.
                    string reason = CertificatePinning.Explain(_certificateVerdict, _targetIp);
                    bool definite = reason.Length > 0;
                    _lastFailure = definite
                        ? reason
                        : "Secure connection failed: " + ex.Message;

                    return definite ? AttemptResult.NotWorthRetrying : AttemptResult.Unreachable;
                }
                _stream = ssl;

                string currentUser = Environment.UserName;
                byte[] userBytes = Encoding.UTF8.GetBytes(currentUser);
                _stream.Write(BitConverter.GetBytes(userBytes.Length), 0, 4);
                _stream.Write(userBytes, 0, userBytes.Length);

                // One mode-and-version byte: chat (1) or control (0).
                var encodedMode = RemoteProtocol.EncodeMode((byte)(_chatOnly ? 1 : 0), RemoteProtocol.Version);
                _stream.WriteByte(encodedMode);

                // Send Password
                byte[] passBytes = Encoding.UTF8.GetBytes(_supportPassword);
                _stream.Write(BitConverter.GetBytes(passBytes.Length), 0, 4);
                _stream.Write(passBytes, 0, passBytes.Length);

                // Send session token (empty for password logins).
                byte[] tokenBytes = Encoding.UTF8.GetBytes(_sessionToken);
                _stream.Write(BitConverter.GetBytes(tokenBytes.Length), 0, 4);
                if (tokenBytes.Length > 0) _stream.Write(tokenBytes, 0, tokenBytes.Length);

                Log.Information("Viewer: Sending Handshake - User: {User}, Mode: {Mode}, Token: {Token}", currentUser, _chatOnly ? "Chat" : "Control", tokenBytes.Length > 0 ? "yes" : "no");
                _stream.Flush();

                // Wait for Handshake Response
                int accessResult = _stream.ReadByte();
                Log.Information("Viewer: Handshake Response = {AccessResult}", accessResult);

                if (accessResult != 1)
                {
                    Log.Warning("Viewer: {Target} refused the session (response {Result}).",
                        _targetIp, accessResult);
                    if (accessResult < 0)
                    {
                        _lastFailure =
                            _targetIp + " closed the connection during the handshake." + NewParagraph +
                            "It may have too many connections in flight, or the agent may have stopped.";
                        return AttemptResult.Unreachable;
                    }
                    _lastFailure =
                        _targetIp + " refused the session." + NewParagraph +
                        "Either the support password was wrong, the server rejected the session token, or " +
                        "the person at that computer declined - or did not answer in time.";
                    return AttemptResult.Refused;
                }

                // Read Remote Host Name
                byte[] intBuffer = new byte[4];
                _stream.ReadExactly(intBuffer, 0, 4);
                int hostLen = ProtocolReader.CheckLength(BitConverter.ToInt32(intBuffer, 0), 256, "host name");
                byte[] hostBuff = new byte[hostLen];
                _stream.ReadExactly(hostBuff, 0, hostLen);
                string remoteHost = Encoding.UTF8.GetString(hostBuff);

                // Read Remote Host User
                _stream.ReadExactly(intBuffer, 0, 4);
                int userLen = ProtocolReader.CheckLength(BitConverter.ToInt32(intBuffer, 0), 256, "host user name");
                byte[] userBuff = new byte[userLen];
                _stream.ReadExactly(userBuff, 0, userLen);
                string remoteUser = Encoding.UTF8.GetString(userBuff);

                // Read Host Version (4 bytes). Old hosts cannot accept the richer input
                // commands, so the window falls back to the simple ones.
                _stream.ReadExactly(intBuffer, 0, 4);
                int hostVersion = BitConverter.ToInt32(intBuffer, 0);
                _hostSupportsRichInput = RemoteProtocol.SupportsRichInput(hostVersion);
                _hostSupportsMonitors = RemoteProtocol.SupportsMonitors(hostVersion);
                _hostSupportsFileBrowser = RemoteProtocol.SupportsFileBrowser(hostVersion);
                _hostSupportsFileManager = RemoteProtocol.SupportsFileManager(hostVersion);
            
                Log.Information("Viewer: Connected to {Host}/{User}, host protocol v{Version}",
                    remoteHost, remoteUser, hostVersion);
                if (!_hostSupportsRichInput)
                    Log.Warning("This host predates protocol {Version}: no scroll wheel, and text it cannot " +
                        "reach through its own keyboard layout cannot be typed.",
                        5);

                // Update Title with Host User
                Invoke(new MethodInvoker(() => {
                    Tag = remoteHost + "/" + remoteUser; // Store full ID
                }));

                Log.Information("Viewer: Access Granted.");

                // Read Real Size
                byte[] sizeBuff = new byte[8];
                _stream.ReadExactly(sizeBuff, 0, 8);
                _remoteWidth = BitConverter.ToInt32(sizeBuff, 0);
                _remoteHeight = BitConverter.ToInt32(sizeBuff, 4);
                if (!ProtocolReader.IsPlausibleScreen(_remoteWidth, _remoteHeight))
                    throw new InvalidDataException($"The host reported a {_remoteWidth}x{_remoteHeight} screen.");

                // Handshake done. From here reads run as long as the screen does.
                _client.ReceiveTimeout = 0;

                _isConnected = true;

                RunOnUi(() =>
                {
                    Text = $"Connected to {_targetIp} ({_remoteWidth}x{_remoteHeight})"
                        + (_viaRelay ? "  (via relay)" : "");
                    AdjustScreenBoxLayout();
                });

                return AttemptResult.Connected;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Handshake/Connection Error");
                _lastFailure = "The handshake did not complete: " + ex.Message;
                return AttemptResult.Unreachable;
            }
        }

        /// <summary>
        /// Runs a window update only once the handle exists, and never after the form is
        /// gone. Failures are logged, since the window may close while a session update is
        /// still on its way.
        /// </summary>
        private void RunOnUi(Action action)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;

                if (InvokeRequired)
                    BeginInvoke(new MethodInvoker(action));   // never waits for the UI thread
                else
                    action();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "The window closed before a session update could be applied.");
            }
        }
        
        // Unified Packet Processing Loop
        private void ReceiveLoop()
        {
            if (_stream == null) return;
            
            using (var reader = new BinaryReader(_stream))
            {
                while (_isConnected)
                {
                    try
                    {
                        // Read Command Type
                        byte cmd = reader.ReadByte();
                        
                        if (cmd == 0 || cmd == 10) // full frame / delta frame
                        {
                            // Read Region
                            var (rect, blob) = FrameProtocol.ReadSingle(
                                reader, cmd == 10, new Size(_remoteWidth, _remoteHeight));

                            if (blob.Length > 0)
                                ApplyFrame(new[] { (rect, blob) });
                        }
                        else if (cmd == 12) // tiled frame
                        {
                            ApplyFrame(FrameProtocol.ReadTiled(reader));
                        }
                        else if (cmd == 21) // video frame
                        {
                            var payload = FrameProtocol.ReadVideo(reader);
                            if (_screenBox is { IsDisposed: false })
                            {
                                _screenBox.ApplyVideo(payload);
                                _framesApplied++;
                            }
                        }
                        else if (cmd == 16) // directory listing
                        {
                            var listing = FrameProtocol.ReadDirectory(reader);
                            _filesForm?.ShowListing(listing);
                        }
                        else if (cmd == 17) // fetched file begins
                        {
                            // Name, size, and - from hosts that can resume - the offset it starts at.
                            string name = ProtocolReader.ReadText(reader, FrameProtocol.MaxNameBytes, "incoming file name");
                            long size = reader.ReadInt64();
                            long resumed = _hostSupportsFileManager ? reader.ReadInt64() : 0;
                            BeginIncomingFetch(name, size, resumed);
                        }
                        else if (cmd == 20) // file action result
                        {
                            var result = FrameProtocol.ReadFileActionResult(reader);
                            _filesForm?.ShowActionResult(result);
                        }
                        else if (cmd == 18) // fetched file chunk
                        {
                            byte[] chunk = ProtocolReader.ReadBlob(
                                reader,
                                1048576,
                                "incoming file chunk");
                            WriteIncomingFetch(chunk);
                        }
                        else if (cmd == 19) // fetched file ends
                        {
                            bool ok = reader.ReadBoolean();
                            string message = ProtocolReader.ReadText(
                                reader, FrameProtocol.MaxMessageBytes, "file end message");
                            FinishIncomingFetch(ok, message);
                        }
                        else if (cmd == 15) // monitor list
                        {
                            var (monitors, current) = FrameProtocol.ReadMonitors(reader);
                            ApplyMonitorList(monitors, current);
                        }
                        else if (cmd == 14) // host clipboard
                        {
                            string text = ProtocolReader.ReadText(
                                reader, 1048576, "host clipboard");
                            ApplyHostClipboard(text);
                        }
                        else if (cmd == 13) // cursor
                        {
                            var cursor = FrameProtocol.ReadCursor(reader);
                            _screenBox?.ApplyCursor(cursor.Position, cursor.Visible, cursor.ShapePng, cursor.Hotspot);
                        }
                        else if (cmd == 11) // resize
                        {
                            // The host's screen changed size. Width and height are checked
                            // before they are trusted for anything.
                            int newWidth = reader.ReadInt32();
                            int newHeight = reader.ReadInt32();
                            if (ProtocolReader.IsPlausibleScreen(newWidth, newHeight))
                            {
                                Log.Information("Viewer: remote frame size is now {W}x{H}", newWidth, newHeight);
                                ApplyRemoteSize(newWidth, newHeight);
                            }
                        }
                        else if (cmd == 1) // CMD_CHAT_PUBLIC
                        {
                            string msg = ProtocolReader.ReadText(reader, 8192, "host chat");
                            Log.Information("Viewer received chat ({Length} chars)", msg.Length);
                            Invoke(new MethodInvoker(() => OnChatMessageReceived?.Invoke(msg)));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Distinguish expected disconnection from real errors
                        if (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                        {
                            Log.Information("Viewer: Connection terminated (Expected: {Message})", ex.Message);
                        }
                        else
                        {
                            Log.Error(ex, "Viewer: Error in ReceiveLoop");
                        }
                        _isConnected = false; // Stop loop
                        return; 
                    }
                }
            }
        }
        
        private void ApplyFrame(IReadOnlyList<(Rectangle rect, byte[] jpegBlob)> tiles)
        {
            // The receive loop outlives the window, so a disposed canvas is skipped.
            if (_screenBox is null || _screenBox.IsDisposed) return;

            // Hand the whole batch over in one go.
            _screenBox.ApplyTiles(tiles);
            _framesApplied++;
        }

        /// <summary>
        /// Handles a resolution change at the host: resets the canvas to the new size and
        /// updates the viewer layout.
        /// </summary>
        private void ApplyRemoteSize(int width, int height)
        {
            if (_screenBox is null || _screenBox.IsDisposed) return;  // receive loop can outlive the window

            _remoteWidth = width;
            _remoteHeight = height;

            _screenBox.Reset(new Size(width, height));

            try
            {
                _screenBox.BeginInvoke(new MethodInvoker(() =>
                {
                    if (_screenBox.IsDisposed) return;

                    if (_menuViewFit.Checked)
                        AdjustScreenBoxLayout();
                    else
                        CenterScreenBox();

                    Text = $"Connected to {_targetIp} ({width}x{height})";
                }));
            }
            catch (InvalidOperationException)
            {
                // The window closed between the check above and the invoke. Nothing
                // to update any more, and the receive loop exits on its own.
            }
        }

        // Streaming Packet Writing

        /// <summary>Keys that are sent as key events rather than as text.</summary>
        private static bool IsCommandKey(Keys key) => ElraVel.Engine.Input.KeyClassifier.IsCommandKey((int)key);

        /// <summary>Keys that carry the extended flag (the navigation cluster).</summary>
        private static bool IsExtendedKey(Keys key) => ElraVel.Engine.Input.KeyClassifier.IsExtendedKey((int)key);

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Let Esc leave full screen rather than being sent to the machine being viewed.
            if (keyData == Keys.Escape && _isFullScreen)
            {
                BtnExitFullScreen_Click(this, EventArgs.Empty);
                return true;
            }
            // Tab would otherwise move the viewer's own focus instead of reaching the host.
            if (_isConnected && _controlEnabled && (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)))
            {
                bool down = msg.Msg == 0x100 || msg.Msg == 0x104; // WM_KEYDOWN / WM_SYSKEYDOWN
                SendKey(Keys.Tab, up: !down);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!_isConnected || !_controlEnabled) return;
            if (e.KeyCode == Keys.Tab) return; // sent by ProcessCmdKey

            // A key pressed with Ctrl or Alt goes to the host as a key, and its character
            // is not sent a second time through KeyPress.
            bool modified = e.Control || e.Alt;

            if (IsCommandKey(e.KeyCode) || modified)
            {
                SendKey(e.KeyCode, up: false);
                e.Handled = true;
                e.SuppressKeyPress = modified;
            }
            // Plain printables are left to KeyPress.
            else
            {
                e.Handled = true;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (!_isConnected || !_controlEnabled) return;

            // Paired with OnKeyDown (ProcessCmdKey for Tab): a key that went down there must come up here.
            if (_keysDown.Contains(e.KeyCode))
                SendKey(e.KeyCode, up: true);

            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!_isConnected || !_controlEnabled) return;

            // Control characters (Enter, Backspace) are already sent as keydowns
            // Sending them again via text causes duplicates
            if (!char.IsControl(e.KeyChar))
            {
                SendText(e.KeyChar.ToString());
            }

            e.Handled = true;
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Every key belongs to the remote machine, including the navigation keys.
            e.IsInputKey = true;
        }

        /// <summary>
        /// Sends a key down or up, so the host can press and release it as it does locally.
        /// </summary>
        private void SendKey(Keys key, bool up)
        {
            if (up) _keysDown.Remove(key); else _keysDown.Add(key);

            // Extended flag only for a genuine member of the navigation cluster.
            RemoteProtocol.KeyFlags flags = RemoteProtocol.KeyFlags.None;
            if (up) flags |= RemoteProtocol.KeyFlags.Up;
            if (IsExtendedKey(key)) flags |= RemoteProtocol.KeyFlags.Extended;

            if (_hostSupportsRichInput)
            {
                var packet = new byte[1 + 2 + 2 + 1];
                packet[0] = 11; // CMD_KEY_SPECIAL
                BitConverter.GetBytes((ushort)key).CopyTo(packet, 1);
                BitConverter.GetBytes((ushort)0).CopyTo(packet, 3);
                packet[5] = (byte)flags;
                WriteInput(packet);
            }
            else
            {
                // Old packet: 1 type + 1 key + 1 reserved + 4 flags.
                var packet = new byte[1 + 1 + 1 + 4];
                packet[0] = 4; // CMD_KEY
                packet[1] = (byte)key;
                packet[2] = 0; // Reserved
                BitConverter.GetBytes((uint)(up ? 2 : 0)).CopyTo(packet, 3);
                WriteInput(packet);
            }
        }

        // Unicode Text Input (for IME characters that can't be sent via PostMessage)
        private void SendText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            if (!_hostSupportsRichInput)
            {
                // The old host has no Unicode path, so each character is sent as the key
                // of the same code, pressed and released.
                foreach (char c in text)
                {
                    char upper = char.ToUpperInvariant(c);
                    if (upper > 0xFF) continue;
                    SendKey((Keys)upper, up: false);
                    SendKey((Keys)upper, up: true);
                }
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length > 4096) return;

            // [type byte][length:4][utf-8 bytes]
            var packet = new byte[1 + 4 + bytes.Length];
            packet[0] = 12; // CMD_TEXT_INPUT
            BitConverter.GetBytes(bytes.Length).CopyTo(packet, 1);
            Array.Copy(bytes, 0, packet, 5, bytes.Length);
            WriteInput(packet);
        }

        /// <summary>
        /// Releases every key still held, so none stays pressed at the host.
        /// </summary>
        private void ReleaseHeldKeys()
        {
            foreach (var key in _keysDown.ToArray())
                SendKey(key, up: true);
            _keysDown.Clear();
        }
        
        private void WritePacket(byte[] packet)
        {
            // Capture the stream once: the receive thread sets it back to null when the
            // connection drops.
            var stream = _stream;
            if (!_isConnected || stream == null) return;
            lock (_writeLock)
            {
                stream.Write(packet, 0, packet.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Writes a key, text or mouse packet. A connection that has just dropped is left to the receive
        /// loop to notice, rather than thrown out of the input handler (Mono's SslStream wraps the
        /// failure in an AggregateException).
        /// </summary>
        private void WriteInput(byte[] packet)
        {
            try { WritePacket(packet); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or AggregateException) { }
        }
        
        /// <summary>
        /// Writes text from the host onto the local clipboard.
        /// </summary>
        private void ApplyHostClipboard(string text)
        {
            if (string.IsNullOrEmpty(text) || IsDisposed) return;

            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (IsDisposed) return;
                    try
                    {
                        _lastClipboardText = text; // so the local watcher does not echo it straight back
                        Clipboard.SetText(text);
                        Log.Debug("Viewer: took {Length} chars of clipboard from the host.", text.Length);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "Viewer: could not set the local clipboard.");
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // The window closed between the check and the invoke.
            }
        }

        /// <summary>
        /// Clipboard Synchronization (Viewer -> Host)
        /// Runs every second, sends clipboard if changed
        /// </summary>
        private void ClipboardCheck_Tick(object? sender, EventArgs e)
        {
            if (!_isConnected || !_controlEnabled) return;
            
            try
            {
                if (Clipboard.ContainsText())
                {
                    string currentText = Clipboard.GetText();
                    if (currentText != _lastClipboardText && !string.IsNullOrEmpty(currentText))
                    {
                        _lastClipboardText = currentText;
                        SendClipboard(currentText);
                    }
                }
            }
            catch { } // Clipboard access might fail occasionally, ignore
        }
        
        private void SendClipboard(string text)
        {
            if (!_isConnected || _stream == null) return;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);

                var packet = new byte[1 + 4 + bytes.Length];
                packet[0] = 5; // CMD_CLIPBOARD
                BitConverter.GetBytes(bytes.Length).CopyTo(packet, 1);
                Array.Copy(bytes, 0, packet, 5, bytes.Length);
                
                WritePacket(packet);
            }
            catch { }
        }

        private void ScreenBox_DragEnter(object? sender, DragEventArgs e)
        {
            if (e.Data is not null && e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }
        
        private void SendSAS()
        {
            if (!_isConnected || _stream == null) return;
            try {
                // Byte 8 = Ctrl+Alt+Del
                WritePacket(new byte[] { 8 });
                Log.Information("Sent SAS (Ctrl+Alt+Del) command.");
            } catch (Exception ex) {
                Log.Error(ex, "Failed to send SAS");
            }
        }
        
        private async void ScreenBox_DragDrop(object? sender, DragEventArgs e)
        {
            if (!_isConnected || _stream == null || e.Data is null) return;

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
                return;

            await SendFilesAsync(files);
        }

        /// <summary>
        /// Sends a set of files to the host, one after another.
        /// </summary>
        internal void SendFiles(IReadOnlyList<string> paths)
        {
            if (paths == null || paths.Count == 0) return;
            _ = SendFilesAsync(paths);
        }

        private async Task SendFilesAsync(IReadOnlyList<string> paths)
        {
            if (_transferCancel != null)
            {
                MessageBox.Show(this, "A transfer is already running.", "Send Files",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var cancellation = new CancellationTokenSource();
            _transferCancel = cancellation;
            if (_menuFileCancelSend != null) _menuFileCancelSend.Enabled = true;
            string baseTitle = Text;
            int sent = 0;
            string? failure = null;

            try
            {
                foreach (string path in paths)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(path);

                    // Off the UI thread, since a large file takes minutes. Progress is
                    // posted back rather than read from a worker.
                    await Task.Run(() => SendOneFile(path, cancellation.Token,
                        progress => ReportProgress($"{baseTitle} — sending {name} {progress}%")),
                        cancellation.Token).ConfigureAwait(true);
                    sent++;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Information("Viewer: file transfer cancelled after {Sent} file(s).", sent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Viewer: file transfer failed.");
                failure = ex.Message;
            }
            finally
            {
                _transferCancel = null;
                if (_menuFileCancelSend != null) _menuFileCancelSend.Enabled = false;
                ReportProgress(baseTitle);
            }

            if (failure != null)
                MessageBox.Show(this, $"Transfer failed after {sent} file(s): {failure}",
                    "Send Files", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else if (sent > 0)
                Log.Information("Viewer: sent {Count} file(s) to the remote desktop.", sent);
        }

        private void ReportProgress(string title)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (!IsDisposed) Text = title;
                }));
            }
            catch (InvalidOperationException) { } // window closed mid-transfer
        }

        /// <summary>
        /// Streams one file to the host as a begin frame, chunks and a final flush.
        /// Nothing is buffered whole, so a large file does not mean a large allocation.
        /// </summary>
        private void SendOneFile(string path, CancellationToken cancellationToken, Action<int> onProgress)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;

            if (info.Length > 2147483648L)
                throw new IOException($"{info.Name} is larger than the 2 GB limit.");

            byte[] nameBytes = Encoding.UTF8.GetBytes(info.Name);
            if (nameBytes.Length > FrameProtocol.MaxNameBytes)
                throw new IOException($"The name of {info.Name} is too long to send.");

            // Only a host with the file manager is told which folder to put the file in.
            byte[] uploadFolder = _hostSupportsFileManager
                ? Encoding.UTF8.GetBytes(_uploadFolder)
                : Array.Empty<byte>();

            // [type][nameLen:4][name][size:8]                              - old hosts
            // [type][nameLen:4][name][size:8][folderLen:4][folder]         - hosts with the file manager
            var begin = new byte[1 + sizeof(int) + nameBytes.Length + sizeof(long)
                + (_hostSupportsFileManager ? sizeof(int) + uploadFolder.Length : 0)];
            begin[0] = 6; // CMD_FILE_BEGIN
            BitConverter.GetBytes(nameBytes.Length).CopyTo(begin, 1);
            Array.Copy(nameBytes, 0, begin, 1 + sizeof(int), nameBytes.Length);
            BitConverter.GetBytes(info.Length).CopyTo(begin, 1 + sizeof(int) + nameBytes.Length);
            if (_hostSupportsFileManager)
            {
                int folderAt = 1 + sizeof(int) + nameBytes.Length + sizeof(long);
                BitConverter.GetBytes(uploadFolder.Length).CopyTo(begin, folderAt);
                Array.Copy(uploadFolder, 0, begin, folderAt + sizeof(int), uploadFolder.Length);
            }
            WritePacket(begin);

            using var source = info.OpenRead();
            // [type][length:4][data]
            var chunk = new byte[5 + TransferChunkBytes];
            chunk[0] = 7; // CMD_FILE_CHUNK
            long sent = 0;
            int lastPercent = -1;

            int read;
            while ((read = source.Read(chunk, 5, TransferChunkBytes)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Overwrite the four-byte length in place rather than allocating a new
                // packet per chunk.
                BitConverter.GetBytes(read).CopyTo(chunk, 1);

                // Own lock per chunk rather than one around the whole file: user input
                // shares _writeLock and must not queue behind a multi-minute transfer.
                // The stream is read once, since a reconnect can replace it.
                var stream = _stream;
                if (!_isConnected || stream == null) throw new IOException("The session closed during the transfer.");
                lock (_writeLock)
                {
                    stream.Write(chunk, 0, 5 + read);
                }

                sent += read;
                int percent = info.Length == 0
                    ? 100
                    : (int)(sent * 100 / info.Length);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    onProgress(percent);
                }
            }

            // Locked again for the final flush, and the stream re-read, since a reconnect
            // may have replaced it while the chunks above were going out.
            lock (_writeLock)
            {
                var stream = _stream;
                if (stream == null) return;
                stream.Flush();
            }
        }
        // Input Sink

        /// <summary>
        /// A mouse event: where it is, what it did, and any scroll.
        /// <paramref name="absolute"/> absent means the position is unchanged.
        /// </summary>
        private void SendMouse(Point? absolute, InputSimulator.MouseAction action, int wheel, int horizontalWheel)
        {
            if (!_isConnected || !_controlEnabled || _stream == null) return;

            if (absolute.HasValue)
                action |= InputSimulator.MouseAction.HasPosition;

            if (_hostSupportsRichInput)
            {
                // [type][x:4][y:4][action:4][wheel:4][hwheel:4]. A host with monitor support
                // reads the position against the frame it sent.
                var rich = new byte[1 + sizeof(int) * 5];
                rich[0] = _hostSupportsMonitors ? (byte)15 : (byte)10;
                BitConverter.GetBytes(absolute?.X ?? 0).CopyTo(rich, 1);
                BitConverter.GetBytes(absolute?.Y ?? 0).CopyTo(rich, 1 + sizeof(int));
                BitConverter.GetBytes((int)action).CopyTo(rich, 9);
                BitConverter.GetBytes(wheel).CopyTo(rich, 13);
                BitConverter.GetBytes(horizontalWheel).CopyTo(rich, 17);
                WriteInput(rich);
                return;
            }

            // Old protocol: the position and the button are separate events.
            if (absolute.HasValue)
            {
                var moveFrame = new byte[1 + sizeof(int) * 2];
                moveFrame[0] = 1; // CMD_MOUSE_MOVE
                BitConverter.GetBytes(absolute.Value.X).CopyTo(moveFrame, 1);
                BitConverter.GetBytes(absolute.Value.Y).CopyTo(moveFrame, 1 + sizeof(int));
                WriteInput(moveFrame);
            }

            int legacyButtons = LegacyMouseFlags(action);
            if (legacyButtons != 0)
            {
                var clickFrame = new byte[1 + sizeof(int)];
                clickFrame[0] = 2; // CMD_MOUSE_BUTTON
                BitConverter.GetBytes(legacyButtons).CopyTo(clickFrame, 1);
                WriteInput(clickFrame);
            }
        }

        /// <summary>
        /// Maps the bit-set action onto the old button flags.
        /// </summary>
        private static int LegacyMouseFlags(InputSimulator.MouseAction action)
        {
            int flags = 0;
            if (action.HasFlag(InputSimulator.MouseAction.LeftDown)) flags |= 2;
            if (action.HasFlag(InputSimulator.MouseAction.LeftUp)) flags |= 4;
            if (action.HasFlag(InputSimulator.MouseAction.RightDown)) flags |= 8;
            if (action.HasFlag(InputSimulator.MouseAction.RightUp)) flags |= 16;
            if (action.HasFlag(InputSimulator.MouseAction.MiddleDown)) flags |= 32;
            if (action.HasFlag(InputSimulator.MouseAction.MiddleUp)) flags |= 64;
            return flags;
        }

        private static InputSimulator.MouseAction ButtonAction(MouseButtons button, bool down)
        {
            return button switch
            {
                MouseButtons.Left => down ? InputSimulator.MouseAction.LeftDown : InputSimulator.MouseAction.LeftUp,
                MouseButtons.Right => down ? InputSimulator.MouseAction.RightDown : InputSimulator.MouseAction.RightUp,
                MouseButtons.Middle => down ? InputSimulator.MouseAction.MiddleDown : InputSimulator.MouseAction.MiddleUp,
                MouseButtons.XButton1 => down ? InputSimulator.MouseAction.X1Down : InputSimulator.MouseAction.X1Up,
                MouseButtons.XButton2 => down ? InputSimulator.MouseAction.X2Down : InputSimulator.MouseAction.X2Up,
                _ => InputSimulator.MouseAction.None
            };
        }


        public bool SendChat(string message)
        {
            if (!_isConnected || _stream == null) return false;
            try
            {
                string fullMsg = "[" + Environment.UserName + "]: " + message;
                Log.Debug("Viewer sending chat ({Length} chars)", fullMsg.Length);
                
                byte[] msgBytes = Encoding.UTF8.GetBytes(fullMsg);
                if (msgBytes.Length > 8192) return false; // too long to send
                byte[] packet = new byte[1 + 4 + msgBytes.Length];
                packet[0] = 9; // CMD_CHAT
                BitConverter.GetBytes(msgBytes.Length).CopyTo(packet, 1);
                Array.Copy(msgBytes, 0, packet, 5, msgBytes.Length);
                WritePacket(packet);
                
                Log.Information("Viewer: chat sent ({Length} chars)", fullMsg.Length);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Viewer: Failed to send chat message.");
                return false;
            }
        }

        #region Remote files

        /// <summary>Asks the host for a folder listing.</summary>
        internal void RequestDirectory(string path)
        {
            if (!_isConnected || !_controlEnabled || !_hostSupportsFileBrowser) return;
            byte[] pathBytes = Encoding.UTF8.GetBytes(path ?? "");

            // [type][length:4][path]
            var packet = new byte[1 + sizeof(int) + pathBytes.Length];
            packet[0] = 16; // CMD_DIR_LIST_REQUEST
            BitConverter.GetBytes(pathBytes.Length).CopyTo(packet, 1);
            pathBytes.CopyTo(packet, 1 + sizeof(int));
            WritePacket(packet);
        }

        /// <summary>
        /// Asks for a remote file and opens the local destination for writing. Only
        /// one fetch can be in flight.
        /// </summary>
        internal bool RequestFile(string remotePath, string saveAs, bool resume = false)
        {
            if (!_isConnected || !_controlEnabled || !_hostSupportsFileBrowser) return false;

            // Written as .part and renamed only on success (FinishIncomingFetch), so
            // a cancelled or dropped transfer never leaves a half file where the
            // person expects a complete one. The length of the .part file is the resume point.
            long resumeAt = 0;
            try
            {
                _incomingFetch?.Dispose();
                _incomingFetchPath = saveAs;
                string partial = saveAs + ".part";

                if (resume && _hostSupportsFileManager && File.Exists(partial))
                    resumeAt = new FileInfo(partial).Length;

                // Append from where the host will seek to, or start fresh.
                _incomingFetch = resumeAt > 0
                    ? new FileStream(partial, FileMode.Append, FileAccess.Write)
                    : new FileStream(partial, FileMode.Create, FileAccess.Write);
                _incomingFetchResumedAt = resumeAt;
                _incomingFetchReceived = resumeAt;
                _incomingFetchExpected = 0;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cannot write to {Path}.", saveAs);
                MessageBox.Show("Cannot write to that location:\n\n" + ex.Message,
                    "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            byte[] pathBytes = Encoding.UTF8.GetBytes(remotePath);
            // [type][length:4][path], followed by the 8-byte resume point for a host with
            // the file manager.
            var packet = new byte[1 + sizeof(int) + pathBytes.Length
                                  + (_hostSupportsFileManager ? sizeof(long) : 0)];
            packet[0] = 17; // CMD_FILE_FETCH_REQUEST
            BitConverter.GetBytes(pathBytes.Length).CopyTo(packet, 1);
            pathBytes.CopyTo(packet, 1 + sizeof(int));
            if (_hostSupportsFileManager)
                BitConverter.GetBytes(resumeAt).CopyTo(packet, 1 + sizeof(int) + pathBytes.Length);
            WritePacket(packet);
            return true;
        }

        /// <summary>
        /// Asks the host to change something in its file system. True when the request went
        /// out; only sent to a host with the file manager.
        /// </summary>
        internal bool RequestFileAction(FileAction action, string path, string argument)
        {
            if (!CanManageHostFiles) return false;

            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
                FrameProtocol.WriteFileAction(writer, action, path, argument);
            WritePacket(buffer.ToArray());
            return true;
        }

        internal bool CanManageHostFiles =>
            _isConnected && _controlEnabled && _hostSupportsFileBrowser && _hostSupportsFileManager;

        internal void SetUploadFolder(string folder) { _uploadFolder = folder ?? ""; }
        internal void CancelFile()
        {
            if (!_isConnected) return;
            WritePacket(new byte[] { 18 }); // CMD_FILE_CANCEL
        }

        internal bool CanBrowseHost => _isConnected && _controlEnabled && _hostSupportsFileBrowser;

        private void BeginIncomingFetch(string name, long expectedSize, long resumedAt)
        {
            // The host says where it starts; if that is not where the local file ends,
            // start again at the host's point so the two cannot disagree.
            if (resumedAt != _incomingFetchResumedAt)
                RestartIncomingFetch(resumedAt);

            _incomingFetchExpected = expectedSize;
            _incomingFetchReceived = resumedAt;
            _filesForm?.ShowTransferStarted(name, expectedSize);
        }

        /// <summary>
        /// Cuts the partial file back to the given point (or starts it over) and writes
        /// from there.
        /// </summary>
        private void RestartIncomingFetch(long offset)
        {
            try
            {
                _incomingFetch?.Dispose();
                string partial = _incomingFetchPath + ".part";

                _incomingFetch = offset > 0
                    ? new FileStream(partial, FileMode.Open, FileAccess.Write)
                    : new FileStream(partial, FileMode.Create, FileAccess.Write);

                if (offset > 0) _incomingFetch.SetLength(offset);   // cut off what did not agree
                _incomingFetch.Seek(0, SeekOrigin.End);   // and write from the agreed point
                _incomingFetchResumedAt = offset;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not restart the incoming file at {Offset}.", offset);
                CancelFile();
            }
        }

        private void WriteIncomingFetch(byte[] chunk)
        {
            if (_incomingFetch == null) return;
            try
            {
                _incomingFetch.Write(chunk, 0, chunk.Length);
                _incomingFetchReceived += chunk.Length;
                _filesForm?.ShowTransferProgress(_incomingFetchReceived, _incomingFetchExpected);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not write the incoming file.");
                CancelFile();
            }
        }

        private void FinishIncomingFetch(bool ok, string message)
        {
            string destination = _incomingFetchPath;
            long received = _incomingFetchReceived;
            try { _incomingFetch?.Dispose(); } catch { }
            _incomingFetch = null;

            string partial = destination + ".part";
            try
            {
                if (ok)
                {
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(partial, destination);
                }
                else if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not finish writing {Path}.", destination);
                ok = false;
                message = ex.Message;
            }

            _filesForm?.ShowTransferFinished(ok, ok ? destination : message, received);
        }

        #endregion

        private void ApplyMonitorList(IReadOnlyList<MonitorInfo> monitors, int currentIndex)
        {
            if (IsDisposed || !IsHandleCreated) return;
            Invoke(new MethodInvoker(() =>
            {
                _monitors = monitors;
                _currentMonitor = currentIndex;

                if (_menuMonitors == null)
                {
                    _menuMonitors = new ToolStripMenuItem("Monitor");
                    _menuStrip.Items.Insert(Math.Min(2, _menuStrip.Items.Count), _menuMonitors);
                }

                _menuMonitors.DropDownItems.Clear();
                foreach (var monitor in monitors)
                {
                    int index = monitor.Index;
                    var item = new ToolStripMenuItem(monitor.Name)
                    {
                        Checked = index == currentIndex,
                        CheckOnClick = false
                    };
                    item.Click += (_, _) => SelectMonitor(index);
                    _menuMonitors.DropDownItems.Add(item);
                }

                // One monitor has nothing to choose between, so the menu
                // stays out of the way rather than listing a single entry.
                _menuMonitors.Visible = monitors.Count > 1;

                // The toolbar mirrors the menu rather than sharing it, because the two
                // controls cannot hold the same item.
                if (_toolMonitors != null)
                {
                    _toolMonitors.DropDownItems.Clear();
                    foreach (var monitor in monitors)
                    {
                        int index = monitor.Index;
                        var item = new ToolStripMenuItem(monitor.Name) { Checked = index == currentIndex };
                        item.Click += (_, _) => SelectMonitor(index);
                        _toolMonitors.DropDownItems.Add(item);
                    }

                    _toolMonitors.Visible = monitors.Count > 1;
                    _toolMonitors.Text = monitors.Count > 1
                        ? "Monitor " + (currentIndex + 1) + " of " + monitors.Count
                        : "Monitor";
                }

                Log.Information("Viewer: host has {Count} monitor(s); watching {Current}.",
                    monitors.Count, currentIndex);
            }));
        }

        /// <summary>
        /// Asks the host to show another of its monitors.
        /// </summary>
        private void SelectMonitor(int index)
        {
            if (!_isConnected || !_controlEnabled || !_hostSupportsMonitors) return;
            var packet = new byte[1 + sizeof(int)];
            packet[0] = 14; // CMD_SELECT_MONITOR
            BitConverter.GetBytes(index).CopyTo(packet, 1);
            WritePacket(packet);
            Log.Information("Viewer: asked for monitor {Index}.", index);
        }

        /// <summary>
        /// Maps a point on the canvas to the remote picture: into the frame the host sent
        /// when it supports monitors, otherwise to absolute coordinates. Null when the point
        /// is not on the picture or nothing has been drawn yet.
        /// </summary>
        private Point? GetNormalizedCoordinates(int clientX, int clientY)
        {
            if (_screenBox == null || !_screenBox.HasContent) return null;
            if (_hostSupportsMonitors)
            {
                return _screenBox.TryMapToFrame(new Point(clientX, clientY), out var pos) ? pos : null;
            }
            return _screenBox.TryMapToAbsolute(new Point(clientX, clientY), out var p) ? p : null;
        }

        private void ScreenBox_MouseMove(object? sender, MouseEventArgs e)
        {
            SendMouse(GetNormalizedCoordinates(e.X, e.Y), InputSimulator.MouseAction.None, 0, 0);
        }

        private void ScreenBox_MouseDown(object? sender, MouseEventArgs e)
        {
            var position = GetNormalizedCoordinates(e.X, e.Y);
            if (!position.HasValue) return;

            _screenBox.Focus();
            SendMouse(position, ButtonAction(e.Button, true), 0, 0);
        }

        private void ScreenBox_MouseUp(object? sender, MouseEventArgs e)
        {
            SendMouse(GetNormalizedCoordinates(e.X, e.Y), ButtonAction(e.Button, false), 0, 0);
        }

        private void ScreenBox_MouseWheel(object? sender, MouseEventArgs e)
        {
            SendMouse(GetNormalizedCoordinates(e.X, e.Y), InputSimulator.MouseAction.None, e.Delta, 0);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x20E && _isConnected && _controlEnabled) // WM_MOUSEHWHEEL
            {
                int wheel = (short)((long)m.WParam >> 16);
                Point screenPos = new Point((int)(short)(long)m.LParam, (int)(short)((long)m.LParam >> 16));
                var clientPos = _screenBox.PointToClient(screenPos);

                var normalized = GetNormalizedCoordinates(clientPos.X, clientPos.Y);
                SendMouse(normalized, InputSimulator.MouseAction.None, 0, wheel);
                
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Log.Information("Viewer: Form Closing. Reason: {Reason}", e.CloseReason);

            _closing = true; // stop the session thread from reconnecting
            try { ReleaseHeldKeys(); } catch { }
            _isConnected = false;
            _client?.Close();
            base.OnFormClosing(e);
        }

        private void RemoteViewerForm_Load(object? sender, EventArgs e)
        {
            // Intentionally empty. The connection is opened by the session thread that
            // OnLoad starts.
        }

        private enum AttemptResult
        {
            Connected = 0,
            Unreachable = 1,
            Refused = 2,
            NotWorthRetrying = 3,
        }

        #region Designer generated code
        private System.ComponentModel.IContainer components;
        private MenuStrip _menuStrip;
        private ToolStripMenuItem _menuFile;
        private ToolStripMenuItem _menuFileSendFiles;
        private ToolStripMenuItem _menuFileBrowse;
        private ToolStripMenuItem _menuFileSettings;
        private ToolStripMenuItem _menuFileClose;
        private ToolStripMenuItem _menuView;
        private ToolStripMenuItem _menuViewFit;
        private ToolStripMenuItem _menuViewStretch;
        private ToolStripMenuItem _menuViewFullScreen;
        private ToolStripSeparator _separator1;
        private ToolStripMenuItem _menuQualityHigh;
        private ToolStripMenuItem _menuQualityMed;
        private ToolStripMenuItem _menuQualityLow;
        private ToolStripMenuItem _menuActions;
        private ToolStripMenuItem _menuActionControl;
        private FrameCanvas _screenBox;
        private System.Windows.Forms.Timer _clipTimer;
        private ToolStripSeparator toolStripMenuItem1;
        private Button _btnExitFullScreen;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteViewerForm));
            _menuStrip = new MenuStrip();
            _menuFile = new ToolStripMenuItem();
            _menuFileSendFiles = new ToolStripMenuItem();
            _menuFileBrowse = new ToolStripMenuItem();
            _menuFileSettings = new ToolStripMenuItem();
            toolStripMenuItem1 = new ToolStripSeparator();
            _menuFileClose = new ToolStripMenuItem();
            _menuView = new ToolStripMenuItem();
            _menuViewFit = new ToolStripMenuItem();
            _menuViewStretch = new ToolStripMenuItem();
            _menuViewFullScreen = new ToolStripMenuItem();
            _separator1 = new ToolStripSeparator();
            _menuQualityHigh = new ToolStripMenuItem();
            _menuQualityMed = new ToolStripMenuItem();
            _menuQualityLow = new ToolStripMenuItem();
            _menuActions = new ToolStripMenuItem();
            _menuActionControl = new ToolStripMenuItem();
            _screenBox = new FrameCanvas();
            _clipTimer = new System.Windows.Forms.Timer(components);
            _btnExitFullScreen = new Button();
            _menuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // _menuStrip
            // 
            _menuStrip.BackColor = Color.FromArgb(243, 248, 245);
            _menuStrip.ForeColor = Color.FromArgb(11, 61, 32);
            _menuStrip.ImageScalingSize = new Size(32, 32);
            _menuStrip.Items.AddRange(new ToolStripItem[] { _menuFile, _menuView, _menuActions });
            _menuStrip.Location = new Point(0, 0);
            _menuStrip.Name = "_menuStrip";
            _menuStrip.Padding = new Padding(11, 4, 0, 4);
            _menuStrip.Size = new Size(1658, 44);
            _menuStrip.TabIndex = 0;
            _menuStrip.Text = "menuStrip1";
            // 
            // _menuFile
            // 
            _menuFile.DropDownItems.AddRange(new ToolStripItem[] { _menuFileSendFiles, _menuFileBrowse, _menuFileSettings, toolStripMenuItem1, _menuFileClose });
            _menuFile.Name = "_menuFile";
            _menuFile.Size = new Size(71, 36);
            _menuFile.Text = "File";
            // 
            // _menuFileSendFiles
            // 
            _menuFileSendFiles.Name = "_menuFileSendFiles";
            _menuFileSendFiles.Size = new Size(270, 44);
            _menuFileSendFiles.Text = "Send Files...";
            _menuFileSendFiles.Click += MenuFileSendFiles_Click;
            // 
            // _menuFileBrowse
            // 
            _menuFileBrowse.Name = "_menuFileBrowse";
            _menuFileBrowse.Size = new Size(325, 44);
            _menuFileBrowse.Text = "Browse Remote Files...";
            _menuFileBrowse.Click += MenuFileBrowse_Click;
            // 
            // _menuFileSettings
            // 
            _menuFileSettings.Name = "_menuFileSettings";
            _menuFileSettings.Size = new Size(270, 44);
            _menuFileSettings.Text = "Settings...";
            _menuFileSettings.Click += MenuFileSettings_Click;
            // 
            // toolStripMenuItem1
            // 
            toolStripMenuItem1.Name = "toolStripMenuItem1";
            toolStripMenuItem1.Size = new Size(267, 6);
            // 
            // _menuFileClose
            // 
            _menuFileClose.Name = "_menuFileClose";
            _menuFileClose.Size = new Size(270, 44);
            _menuFileClose.Text = "Close";
            _menuFileClose.Click += MenuFileClose_Click;
            // 
            // _menuView
            // 
            _menuView.DropDownItems.AddRange(new ToolStripItem[] { _menuViewFit, _menuViewStretch, _menuViewFullScreen, _separator1, _menuQualityHigh, _menuQualityMed, _menuQualityLow });
            _menuView.Name = "_menuView";
            _menuView.Size = new Size(85, 36);
            _menuView.Text = "View";
            // 
            // _menuViewFit
            // 
            _menuViewFit.Name = "_menuViewFit";
            _menuViewFit.Size = new Size(325, 44);
            _menuViewFit.Text = "Fit to Window";
            _menuViewFit.Click += MenuViewFit_Click;
            // 
            // _menuViewStretch
            // 
            _menuViewStretch.Name = "_menuViewStretch";
            _menuViewStretch.Size = new Size(325, 44);
            _menuViewStretch.Text = "Stretch to Fill";
            _menuViewStretch.Click += MenuViewStretch_Click;
            // 
            // _menuViewFullScreen
            // 
            _menuViewFullScreen.Name = "_menuViewFullScreen";
            _menuViewFullScreen.Size = new Size(325, 44);
            _menuViewFullScreen.Text = "Full Screen";
            _menuViewFullScreen.Click += MenuViewFullScreen_Click;
            // 
            // _separator1
            // 
            _separator1.Name = "_separator1";
            _separator1.Size = new Size(322, 6);
            // 
            // _menuQualityHigh
            // 
            _menuQualityHigh.Name = "_menuQualityHigh";
            _menuQualityHigh.Size = new Size(325, 44);
            _menuQualityHigh.Text = "Quality: High";
            _menuQualityHigh.Click += MenuQualityHigh_Click;
            // 
            // _menuQualityMed
            // 
            _menuQualityMed.Name = "_menuQualityMed";
            _menuQualityMed.Size = new Size(325, 44);
            _menuQualityMed.Text = "Quality: Medium";
            _menuQualityMed.Click += MenuQualityMed_Click;
            // 
            // _menuQualityLow
            // 
            _menuQualityLow.Name = "_menuQualityLow";
            _menuQualityLow.Size = new Size(325, 44);
            _menuQualityLow.Text = "Quality: Low";
            _menuQualityLow.Click += MenuQualityLow_Click;
            // 
            // _menuActions
            // 
            _menuActions.DropDownItems.AddRange(new ToolStripItem[] { _menuActionControl });
            _menuActions.Name = "_menuActions";
            _menuActions.Size = new Size(112, 36);
            _menuActions.Text = "Actions";
            // 
            // _menuActionControl
            // 
            _menuActionControl.Checked = true;
            _menuActionControl.CheckOnClick = true;
            _menuActionControl.CheckState = CheckState.Checked;
            _menuActionControl.Name = "_menuActionControl";
            _menuActionControl.Size = new Size(393, 44);
            _menuActionControl.Text = "Enable Remote Control";
            _menuActionControl.Click += MenuActionControl_Click;
            // 
            // _screenBox
            // 
            _screenBox.AllowDrop = true;
            _screenBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _screenBox.BackColor = Color.Black;
            _screenBox.Location = new Point(22, 79);
            _screenBox.Margin = new Padding(6, 6, 6, 6);
            _screenBox.Name = "_screenBox";
            _screenBox.Size = new Size(1614, 973);
            _screenBox.Fit = FrameFit.Fit;
            _screenBox.TabIndex = 1;
            _screenBox.TabStop = false;
            _screenBox.DragDrop += ScreenBox_DragDrop;
            _screenBox.DragEnter += ScreenBox_DragEnter;
            _screenBox.MouseDown += ScreenBox_MouseDown;
            _screenBox.MouseMove += ScreenBox_MouseMove;
            _screenBox.MouseUp += ScreenBox_MouseUp;
            // 
            // _clipTimer
            // 
            _clipTimer.Enabled = true;
            _clipTimer.Interval = 1000;
            _clipTimer.Tick += ClipboardCheck_Tick;
            // 
            // _btnExitFullScreen
            // 
            _btnExitFullScreen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnExitFullScreen.BackColor = Color.FromArgb(11, 61, 32);
            _btnExitFullScreen.FlatAppearance.BorderColor = Color.FromArgb(84, 110, 96);
            _btnExitFullScreen.FlatStyle = FlatStyle.Flat;
            _btnExitFullScreen.ForeColor = Color.White;
            _btnExitFullScreen.Location = new Point(1480, 10);
            _btnExitFullScreen.Name = "_btnExitFullScreen";
            _btnExitFullScreen.Size = new Size(160, 44);
            _btnExitFullScreen.TabIndex = 2;
            _btnExitFullScreen.Text = "Exit Full Screen";
            _btnExitFullScreen.UseVisualStyleBackColor = false;
            _btnExitFullScreen.Visible = false;
            _btnExitFullScreen.Click += BtnExitFullScreen_Click;
            // 
            // RemoteViewerForm
            // 
            AutoScaleDimensions = new SizeF(13F, 32F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            ClientSize = new Size(1658, 1077);
            Controls.Add(_btnExitFullScreen);
            Controls.Add(_screenBox);
            Controls.Add(_menuStrip);
            Icon = (Icon)resources.GetObject("$this.Icon");
            KeyPreview = true;
            MainMenuStrip = _menuStrip;
            Margin = new Padding(6, 6, 6, 6);
            Name = "RemoteViewerForm";
            Text = "Remote Viewer";
            Load += RemoteViewerForm_Load;
            _menuStrip.ResumeLayout(false);
            _menuStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
