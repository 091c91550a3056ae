/*
 * Runs the main window of a remote-control tool. It checks whether the API can be reached, shows
 * one card per known host, and opens viewer windows for remote sessions, while a tray icon keeps
 * the application alive when the window is hidden. When constructed as an agent, OnLoad also
 * starts syncing, event-log polling, an access-request watcher and a session listener; otherwise
 * the window acts only as a console. CheckVpnStatus switches between online and offline: online
 * starts the 10-second host refresh and stops the 15-second reconnect probe, and offline does the
 * reverse. Open viewers are tracked by IP address, so a second request for the same address reuses
 * the open window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using ElraVel.Core;
using ElraVel.Core.Interfaces;
using ElraVel.Services;
using ElraVel.UI;

namespace ElraVel
{
    public class MainForm : Form
    {
        // --- STATE AND CONFIGURATION ---
        private readonly ApiService _api = new ApiService();
        /// <summary>
        /// Created and started only for agents in OnLoad, and set to null once HandOverToTheService
        /// stops it; UpdateTrayState pushes the support-request flag into it while it is non-null.
        /// </summary>
        private SyncService? _syncService;
        private WindowsLogMonitor? _winLogMonitor;
        /// <summary>
        /// Fires every 60 seconds to poll the event log; HandOverToTheService stops it but leaves
        /// the monitor in place.
        /// </summary>
        private System.Windows.Forms.Timer? _winLogTimer;
        /// <summary>
        /// Keyed by the target IP address rather than the hostname, so two hosts recorded with the
        /// same IP share one viewer. An entry is removed when its viewer closes, or when
        /// StartRemoteSessionAsync finds the viewer already disposed.
        /// </summary>
        private Dictionary<string, RemoteViewerForm> _activeViewers = new Dictionary<string, RemoteViewerForm>();
        /// <summary>
        /// Read by ConfigureForm to start minimised without a taskbar entry, and by OnShown to hide
        /// the window.
        /// </summary>
        private bool _startHidden = false;
        /// <summary>
        /// Fixed at construction; every agent-only service started in OnLoad is gated on it.
        /// </summary>
        private readonly bool _isAgent;                           // false = Mode::RemoteControl (no syncing)
        private SessionHost? _sessionHost;      // serves incoming sessions on the agent side
        private AccessRequestWatcher? _accessRequests;
        private string? _lastChatIp;                             // clicking the balloon reopens this chat
        private NotifyIcon? _trayIcon;
        private ContextMenuStrip? _trayMenu;
        /// <summary>
        /// Kept so UpdateTrayState can relabel it between requesting and cancelling.
        /// </summary>
        private ToolStripMenuItem? _requestSupportItem;
        /// <summary>
        /// Only QuitApp sets this; until then a user close just hides the window, and the
        /// background services are released only in a close where it is true.
        /// </summary>
        private bool _allowClose = false;
        /// <summary>
        /// Mirrors the local host's IsRequestingHelp as last loaded; RequestSupport reads it to
        /// decide whether to offer a request or a cancellation.
        /// </summary>
        private bool _isSupportRequested = false;
        /// <summary>
        /// Holds the sorted result of the last successful load, with the local machine first.
        /// </summary>
        private List<HostInfo> _availableHosts = new List<HostInfo>();
        private System.Windows.Forms.Timer? _refreshTimer;
        private System.Windows.Forms.Timer? _reconnectTimer;
        /// <summary>
        /// Result of the last test in CheckVpnStatus; LoadHostsAsync does nothing, and
        /// SilentReconnectAsync probes only, while this is false.
        /// </summary>
        private bool _isOnline = false;

        private System.ComponentModel.IContainer? components = null;
        /// <summary>
        /// Left unset until OnLoad assigns it, so no handler that uses it may run before the form
        /// loads.
        /// </summary>
        private VpnDetector _vpnDetector = null!;
        /// <summary>
        /// Replaced with a fresh instance after the operator token changes; a reference captured
        /// earlier keeps the old instance.
        /// </summary>
        private IHostRepository _hostRepository = null!;

        // --- UI CONTROLS ---
        private Panel _topBar;
        private Label _vpnStatusIndicator;
        private Panel _contentPanel;
        private Panel _vpnWarningPanel;
        private Label _vpnWarningLabel;
        private Button _openFortiClientButton;
        private Button _retryVpnButton;
        private FlowLayoutPanel _hostListPanel;
        private Label _statusLabel;
        private MenuStrip _mainMenu;
        private ToolStripMenuItem _menuFile;
        private ToolStripMenuItem _menuFileMinimizeToTray;
        private ToolStripMenuItem _menuActions;
        private ToolStripMenuItem _menuActionsRefresh;
        private ToolStripMenuItem _menuActionsSupport;
        private ToolStripMenuItem _menuHelp;
        private ToolStripMenuItem _menuView;
        private ToolStripMenuItem _menuViewLogs;
        private ToolStripMenuItem _menuViewSoftware;
        private ToolStripMenuItem _menuHelpAbout;
        private ToolStripMenuItem _menuHelpUpdate;
        private PictureBox pictureBox1;

        // --- UI COLORS ---
        private readonly Color _primaryColor = ModernUi.Ink;
        /// <summary>
        /// Used for the OFFLINE indicator text.
        /// </summary>
        private readonly Color _errorColor   = Color.FromArgb(0xD1, 0x34, 0x38);   // Offline red
        private readonly Color _successColor = ModernUi.Success;   // Online success green
        private readonly Color _backgroundColor = ModernUi.Surface;
        private readonly Color _surfaceColor    = Color.White;
        private readonly Color _textColor       = ModernUi.Ink;

        /// <summary>
        /// startHidden starts the application in the tray; isAgent decides whether OnLoad starts
        /// the background services and the session listener.
        /// </summary>
        public MainForm(bool startHidden = false, bool isAgent = true)
        {
            this.DoubleBuffered = true;
            _startHidden = startHidden;
            // Set before the window exists: Mono recreates a live window for ShowInTaskbar, loading it twice, and hangs doing so while it is minimised.
            ShowInTaskbar = !startHidden;
            _isAgent = isAgent;
            // Must run before WireMenuEvents, which attaches to menu items this call creates.
            InitializeComponent();
            WireMenuEvents();
        }
        
        /// <summary>
        /// Attaches the main menu items to their actions; the refresh and update items run
        /// asynchronous work without blocking the UI thread.
        /// </summary>
        private void WireMenuEvents()
        {
            _menuFileMinimizeToTray.Click += (s, e) => Hide();
            _menuActionsRefresh.Click += async (s, e) => await LoadHostsAsync();
            _menuActionsSupport.Click += (s, e) => OpenRemoteSupport();
            _menuHelpAbout.Click += (s, e) => ShowAbout();
            _menuHelpUpdate.Click += async (s, e) => await CheckForUpdatesAsync();
            _menuViewLogs.Click += (s, e) => ShowLogs();
            _menuViewSoftware.Click += (s, e) => ShowSoftwareInventory();
        }

        /// <summary>
        /// Hands the check to UpdateChecker, with IsSessionInProgress as the busy test and
        /// ConfirmUpdate as the prompt, then maps the outcome to a status line. With announceResult
        /// false, as in the startup check, nothing is shown for any outcome, including a failed
        /// verification.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool announceResult = true)
        {
            if (announceResult)
            {
                _statusLabel.Text = "Checking for updates...";
            }

            var outcome = await UpdateChecker.CheckAndPerformUpdateAsync(
                _api,
                isBusy: IsSessionInProgress,
                confirm: ConfirmUpdate);

            // A background check that found nothing should stay silent rather
            // than interrupt someone who only asked to peek at a support session.
            if (!announceResult)
            {
                return;
            }

            // Any outcome not listed falls through to the generic message.
            _statusLabel.Text = outcome switch
            {
                UpdateChecker.UpdateOutcome.UpToDate => "You are on the latest version.",
                UpdateChecker.UpdateOutcome.NotConfigured => "Updates are not configured for this build.",
                UpdateChecker.UpdateOutcome.CheckFailed => "Could not reach the update server.",
                UpdateChecker.UpdateOutcome.Deferred => "Update ready; it will install after the current session.",
                UpdateChecker.UpdateOutcome.DeclinedByUser => "Update postponed.",
                UpdateChecker.UpdateOutcome.VerificationFailed => "Update rejected: the installer failed verification.",
                _ => "Update check complete."
            };

            // Only a verification failure raises a dialog on top of the status line.
            if (outcome == UpdateChecker.UpdateOutcome.VerificationFailed)
            {
                MessageBox.Show(
                    "An update was offered but its signature or checksum did not match, " +
                    "so it was not installed.\n\nPlease report this: it can mean the update " +
                    "server has been tampered with.",
                    "Mellavo ElraVel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reports whether an update should wait: true while the session host has an active
        /// incoming session or any tracked viewer window is not yet disposed.
        /// </summary>
        private bool IsSessionInProgress()
        {
            // The update check asks from a pool thread; the viewers are kept on this one.
            if (InvokeRequired) return (bool)Invoke(new Func<bool>(IsSessionInProgress));
            // Read once into a local so the null check and the property read see the same
            // instance, even if HandOverToTheService clears the field.
            var host = _sessionHost;
            if (host != null && host.HasActiveSession)
            {
                return true;
            }

            // Viewers that are already disposed do not count as a session.
            return _activeViewers.Values.Any(v => !v.IsDisposed);
        }

        /// <summary>
        /// Blank notes are left out; other notes are trimmed and set off by a blank line. Returns
        /// true only when the user answers Yes.
        /// </summary>
        private bool ConfirmUpdate(UpdateManifest manifest)
        {
            var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes.Trim();
            var answer = MessageBox.Show(
                $"Version {manifest.Version} is available and has been verified.{notes}\n\n" +
                "Install it now? The application will close and restart.",
                "Mellavo ElraVel",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            return answer == DialogResult.Yes;
        }

        /// <summary>
        /// Hides the window after its first showing when the application was started hidden.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // The form must exist before it can be hidden: the tray is the whole
            // product when the agent runs unattended.
            if (_startHidden)
            {
                Hide();
            }
        }

        /// <summary>
        /// Builds the detector, repository and timers, starts the agent-only services, checks
        /// connectivity and shows the tray icon. The refresh and reconnect timers are only created
        /// here; CheckVpnStatus starts them. The log timer starts at once.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Stops here in the designer, so no service, timer or network call starts.
            if (DesignMode)
            {
                return;
            }

            Serilog.Log.Information("MainForm Loading...");

            // Initialize Service & Repository
            _vpnDetector = new VpnDetector();
            _hostRepository = new HostRepository();

            // Reloads the hosts every 10 seconds while online.
            _refreshTimer = new System.Windows.Forms.Timer();
            _refreshTimer.Interval = 10000;
            _refreshTimer.Tick += async (s, ev) => await LoadHostsAsync();

            // Probes the API every 15 seconds while offline.
            _reconnectTimer = new System.Windows.Forms.Timer();
            _reconnectTimer.Interval = 15000;
            _reconnectTimer.Tick += async (s, ev) => await SilentReconnectAsync();

            if (_isAgent)
            {
                _syncService = new SyncService();
                _syncService.Start();
            }

            // CheckVpnStatus is async void, so the lines after it run while its connectivity test
            // is still pending; the timers it starts already exist by this point.
            ConfigureForm();
            CheckVpnStatus();
            // The firewall check runs on a pool thread, and loading carries on without waiting for
            // it.
            CheckAndAddFirewallRule();

            // Until this runs, ShowBalloon and UpdateTrayState find the tray fields null and skip
            // the tray.
            InitializeTrayIcon();

            // An update check that blocks the window is worse than no check at
            // all, so it runs in the background after the form is up.
            Task.Run(async () =>
            {
                // This runs on a pool thread, which is why IsSessionInProgress has to marshal back
                // to the UI thread.
                await Task.Delay(TimeSpan.FromSeconds(3));
                await CheckForUpdatesAsync(announceResult: false);
            });

            // Initialize and Run Windows Log Monitor
            if (_isAgent)
            {
                // Polls once straight away without waiting for the result, then every 60 seconds
                // on the timer.
                _winLogMonitor = new WindowsLogMonitor();
                _winLogTimer = new System.Windows.Forms.Timer();
                _winLogTimer.Interval = 60000;
                _winLogTimer.Tick += async (s, ev) => await _winLogMonitor.PollLogsAsync();
                _winLogTimer.Start();
                _winLogMonitor.PollLogsAsync();
            }

            if (_isAgent)
            {
                // Started only for agents; disposed on hand-over or on quit.
                _accessRequests = new AccessRequestWatcher(_hostRepository);
                _accessRequests.Start();
            }

            // The agent takes direct connections (Mode::IncomingSession).
            if (_isAgent)
            {
                // The session host gets ShowBalloon for notifications and this form as its owner.
                // Each chat message records the sender's IP, so a later balloon click can reopen
                // that chat.
                _sessionHost = new SessionHost(ShowBalloon, this);
                _sessionHost.ChatMessageReceived += (ip, _) => _lastChatIp = ip;
                // If Start fails, the error is shown but the host object is kept, so code that
                // checks _sessionHost for null still sees it.
                if (!_sessionHost.Start())
                {
                    MessageBox.Show(
                        $"Could not start the remote session listener on port {SessionServer.DefaultPort}." +
                        $"{Environment.NewLine}{Environment.NewLine}Another program is using it, " +
                        "so this computer cannot be reached.",
                        "Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Serilog.Log.Information(
                    "The unattended-access service is the agent here; this window is a console.");
            }

            // CheckVpnStatus, still pending, hides the list again if the test fails.
            _hostListPanel.Visible = true;
        }

        /// <summary>
        /// Shows a three-second tray notification. It does nothing before the tray icon exists, and
        /// any failure is only logged, so callers such as the session host are not interrupted.
        /// </summary>
        private void ShowBalloon(string title, string message)
        {
            try
            {
                _trayIcon?.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Could not show a balloon.");
            }
        }
        
        private void BtnOpenConnectForm_Click(object? sender, EventArgs e)
        {
            OpenRemoteSupport();
        }
        
        private void MenuActionsSupport_Click(object? sender, EventArgs e)
        {
            OpenRemoteSupport();
        }
        
        /// <summary>
        /// Opens the ID/password support dialog modally, passing the listener's server, or null
        /// when no session host runs (console mode or after a hand-over).
        /// </summary>
        private void OpenRemoteSupport()
        {
            using var f = new RemoteSupportForm(_sessionHost?.Server);
            f.ShowDialog(this);
        }

        /// <summary>
        /// Runs on each reconnect tick. Only a successful probe acts, by calling CheckVpnStatus,
        /// which tests again, updates the window and stops this timer. A failed probe is logged at
        /// debug level so the retries stay quiet.
        /// </summary>
        private async Task SilentReconnectAsync()
        {
            if (_isOnline)
            {
                return;
            }
            try
            {
                bool ok = await _api.TestConnectionAsync();
                if (ok)
                {
                    // Connection restored; re-evaluate and load. CheckVpnStatus does the switch.
                    CheckVpnStatus();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Reconnect probe failed; will retry.");
            }
        }

        /// <summary>
        /// Builds the tray menu and icon; each "-" entry becomes a separator.
        /// </summary>
        private void InitializeTrayIcon()
        {
            _trayMenu = new ContextMenuStrip();
            
            _trayMenu.Items.Add("Open", null, (s, e) => RestoreWindow());
            _trayMenu.Items.Add("-");
            _requestSupportItem = new ToolStripMenuItem("Request Support", null, (s, e) => RequestSupport());
            _trayMenu.Items.Add(_requestSupportItem);
            _trayMenu.Items.Add("Settings", null, (s, e) => OpenSettings());
            _trayMenu.Items.Add("Operator Token...", null, (s, e) => OpenOperatorToken());
            _trayMenu.Items.Add("Unattended Access...", null, (s, e) => ShowServiceStatus());
            _trayMenu.Items.Add("-");
            _trayMenu.Items.Add("About", null, (s, e) => ShowAbout());
            _trayMenu.Items.Add("-");
            _trayMenu.Items.Add("Quit", null, (s, e) => QuitApp());

            _trayIcon = new NotifyIcon();
            _trayIcon.Text = "Mellavo ElraVel";
            
            // Try to load custom icon, otherwise fallback to system icon
            try {
                // Uses the executable's own icon and falls back to the generic application icon if
                // extraction throws.
                _trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch {
                _trayIcon.Icon = SystemIcons.Application;
            }
            
            _trayIcon.ContextMenuStrip = _trayMenu;
            _trayIcon.Visible = true;
            
            _trayIcon.DoubleClick += (s, e) => RestoreWindow();
            // With no chat recorded, or no session host, a click only restores the window.
            _trayIcon.BalloonTipClicked += (s, e) =>
            {
                // Reopen the chat for whichever support session is waiting.
                if (!string.IsNullOrEmpty(_lastChatIp) && _sessionHost != null)
                {
                    _sessionHost.OpenChat(_lastChatIp!, null);
                    return;
                }
                RestoreWindow();
            };
        }

        /// <summary>
        /// Shows the window maximised and brings it to the front, then rechecks connectivity so the
        /// host list is current on return.
        /// </summary>
        private void RestoreWindow()
        {
            WindowState = FormWindowState.Maximized;
            Show();
            Activate();
            CheckVpnStatus();
        }

        /// <summary>
        /// Toggles the local machine's support request from the tray. It refuses when the
        /// configured host name differs from the machine name, because the request is stored under
        /// the machine name. The current state comes from _isSupportRequested as last loaded, and
        /// the host list reloads even if the user declines the prompt.
        /// </summary>
        private async void RequestSupport()
        {
            try
            {
                string machineName = Environment.MachineName;
                // A missing setting falls back to an empty string, which never equals the machine
                // name, so it is reported as a mismatch.
                string configHostname = ConfigManager.ReadValue("Host", "Name", "");

                if (!machineName.Equals(configHostname, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show($"Configuration Error: Machine Name mismatch.\nCurrent: {machineName}\nConfigured: {configHostname}\n\nPlease run Settings to fix this.", "Support Request Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!_isSupportRequested)
                {
                    if (MessageBox.Show("Do you want to request IT support?\nYour status will be visible to IT staff.", "Request Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        await _hostRepository.SetSupportStatusAsync(machineName, true);
                        _trayIcon?.ShowBalloonTip(3000, "Mellavo", "Support Requested. IT Department has been notified.", ToolTipIcon.None);
                    }
                }
                else
                {
                    if (MessageBox.Show("Do you want to cancel your support request?", "Cancel Request", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        await _hostRepository.SetSupportStatusAsync(machineName, false);
                        _trayIcon?.ShowBalloonTip(3000, "Mellavo", "Support request cancelled.", ToolTipIcon.None);
                    }
                }
                // The tray label changes only through UpdateTrayState during this reload, not
                // directly after the write.
                await LoadHostsAsync();
            }
            catch (Exception ex)
            {
                // This method is async void, so every exception has to be caught here, or it would
                // escape to the UI thread.
                MessageBox.Show("Failed to update status: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Shows the unattended-access dialog; afterwards, if the service is running and this
        /// window still hosts sessions, the window steps aside.
        /// </summary>
        private void ShowServiceStatus()
        {
            using var form = new UnattendedAccessForm();
            form.ShowDialog(this);

            // Once the unattended-access service is running, it takes over this machine.
            if (_sessionHost != null && AgentRole.ServiceIsRunning)
            {
                HandOverToTheService();
            }
        }

        /// <summary>
        /// Releases the listener and background work so the unattended-access
        /// service can take over.
        /// </summary>
        private void HandOverToTheService()
        {
            Serilog.Log.Information("Handing this machine over to the unattended-access service.");

            // Each step is wrapped on its own so one failing release does not stop the rest. The
            // fields are set to null so later checks in ShowServiceStatus, OpenRemoteSupport and
            // OnFormClosing find nothing to release.
            try { _accessRequests?.Dispose(); } catch { }
            _accessRequests = null;

            try { _sessionHost?.Dispose(); } catch { }
            _sessionHost = null;

            try { _syncService?.Stop(); } catch { }
            _syncService = null;

            // The log timer is only stopped: polling ends, but the monitor object stays.
            try { _winLogTimer?.Stop(); } catch { }
        }

        private void ShowAbout()
        {
            using var aboutForm = new AboutForm();
            aboutForm.ShowDialog(this);
        }

        /// <summary>
        /// Opens a non-modal log window and passes hostname through: the View menu passes none, and
        /// a host card passes its own.
        /// </summary>
        private void ShowLogs(string? hostname = null)
        {
            try
            {
                var logsForm = new HostLogsForm(hostname);
                logsForm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open logs: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the log window for the card's hostname.
        /// </summary>
        private void HostCard_ViewLogsRequested(object? s, HostInfo h) => ShowLogs(h.Hostname);

        /// <summary>
        /// Collects this machine's data afresh and shows it in the host-details window as an online
        /// host, without going through the repository.
        /// </summary>
        private void ShowSoftwareInventory()
        {
            try
            {
                var collector = new SystemInfoCollector();
                var info = collector.Collect();
                var host = new HostInfo
                {
                    Hostname = info.Hostname,
                    OSName = info.OSName,
                    OSArchitecture = info.OSArchitecture,
                    CPUName = info.CPUName,
                    CPUCores = info.CPUCores,
                    RAMTotalGB = info.RAMTotalGB,
                    RAMFreeGB = info.RAMFreeGB,
                    DiskSystemTotalGB = info.DiskSystemTotalGB,
                    DiskSystemFreeGB = info.DiskSystemFreeGB,
                    IPAddress = info.IPAddress,
                    MacAddress = info.MacAddress,
                    AgentVersion = info.AgentVersion,
                    Status = "online",
                    LastSeen = DateTime.Now
                };
                var hostDetailsForm = new HostDetailsForm(host);
                hostDetailsForm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open software inventory: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rechecks connectivity only when the settings dialog closes with OK.
        /// </summary>
        private void OpenSettings()
        {
            using var form = new SetupForm();
            if (form.ShowDialog() == DialogResult.OK)
            {
                CheckVpnStatus();
            }
        }

        /// <summary>
        /// After a new token is saved, the API client reloads its configuration and the repository
        /// is rebuilt before connectivity is rechecked.
        /// </summary>
        private void OpenOperatorToken()
        {
            using var form = new OperatorTokenForm();
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                _api.UpdateConfig();
                _hostRepository = new HostRepository();
                CheckVpnStatus();
            }
        }

        /// <summary>
        /// This is the only place that sets _allowClose, so the closing that Application.Exit
        /// triggers goes through instead of just hiding the window.
        /// </summary>
        private void QuitApp()
        {
            if (MessageBox.Show("Are you sure you want to quit?", "Quit Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _allowClose = true;
                Application.Exit();
            }
        }

        /// <summary>
        /// A user close without _allowClose is cancelled and the window is hidden. Other close
        /// reasons pass through but skip the release block below.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            // Releases the watcher, listener and sync service, and disposes the tray icon so it
            // does not stay in the notification area after exit.
            if (_allowClose)
            {
                _accessRequests?.Dispose();
                _sessionHost?.Dispose();
                _syncService?.Stop();
                _trayIcon?.Dispose();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Applies the theme colours, title and icon at load time, replacing the designer values.
        /// </summary>
        private void ConfigureForm()
        {
            BackColor = _backgroundColor;
            ForeColor = _textColor;
            Text = "Mellavo ElraVel - Enterprise Remote Control";
            try {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch {
                Icon = SystemIcons.Application;
            }
            
            // Starting minimised without a taskbar entry keeps the window out of sight until
            // OnShown hides it.
            if (_startHidden)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Draws a one-pixel line along the bottom edge of the top bar.
        /// </summary>
        private void TopBar_Paint(object? sender, PaintEventArgs e)
        {
            if (_topBar is not null)
                using (var pen = new Pen(ModernUi.Border)) e.Graphics.DrawLine(pen, 0, _topBar.Height - 1, _topBar.Width, _topBar.Height - 1);
        }

        /// <summary>
        /// Outlines the warning panel's client area.
        /// </summary>
        private void VpnWarningPanel_Paint(object? sender, PaintEventArgs e)
        {
            if (_vpnWarningPanel is not null)
                ControlPaint.DrawBorder(e.Graphics, _vpnWarningPanel.ClientRectangle, ModernUi.Border, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Asks the VPN detector to open the VPN client.
        /// </summary>
        private void OpenFortiClient_Click(object? sender, EventArgs e)
        {
            _vpnDetector.OpenFortiClient();
        }

        private void RetryVpn_Click(object? sender, EventArgs e)
        {
            CheckVpnStatus();
        }

        /// <summary>
        /// Despite its name, this tests whether the API can be reached, then switches the window
        /// between its online and offline states. It is async void, so callers carry on before it
        /// finishes.
        /// </summary>
        private async void CheckVpnStatus()
        {
            _statusLabel.Text = "Checking connectivity...";
            _vpnStatusIndicator.Text = "CHECKING...";

            // The half-second pause keeps the checking text on screen before the result replaces
            // it.
            await Task.Delay(500);
            // The API client refreshes its configuration before each test.
            _api.UpdateConfig();
            _isOnline = await _api.TestConnectionAsync();

            if (_isOnline)
            {
                _vpnStatusIndicator.Text = "ONLINE";
                _vpnStatusIndicator.ForeColor = _successColor;
                _vpnWarningPanel.Visible = false;
                _hostListPanel.Visible = true;
                _refreshTimer?.Start();
                _reconnectTimer?.Stop();
                
                // Sync our own system information
                _ = Task.Run(async () => await SyncSystemInfo());

                // Loads at once rather than waiting ten seconds for the first refresh tick; the
                // system-info sync started above runs alongside it on a pool thread.
                await LoadHostsAsync();
            }
            else
            {
                _vpnStatusIndicator.Text = "OFFLINE";
                _vpnStatusIndicator.ForeColor = _errorColor;
                _vpnWarningPanel.Visible = true;
                _hostListPanel.Visible = false;
                _refreshTimer?.Stop();
                // Hides the list and arms the reconnect probe; stopping the refresh timer keeps
                // LoadHostsAsync from being called while offline.
                _reconnectTimer?.Start();
                _statusLabel.Text = "Disconnected. Retrying...";
            }
        }

        /// <summary>
        /// Fetches the hosts and updates the card panel in place. Cards are matched by hostname,
        /// ignoring case, and are updated or created; cards for missing hosts are removed and
        /// disposed, and the rest are reordered to match the sorted list. Reusing existing cards
        /// avoids rebuilding the panel on every tick. Returns at once when offline.
        /// </summary>
        private async Task LoadHostsAsync()
        {
            if (!_isOnline) return;

            try
            {
                var hosts = await _hostRepository.GetAvailableHostsAsync();
                // The local machine sorts first, because true comes before false in descending
                // order, and the rest follow by hostname. For example, on machine PC2 with hosts
                // PC3, pc2 and PC1, the order is pc2, PC1, PC3.
                _availableHosts = hosts.OrderByDescending(h => string.Equals(h.Hostname, Environment.MachineName, StringComparison.OrdinalIgnoreCase)).ThenBy(h => h.Hostname).ToList();
                
                _hostListPanel.SuspendLayout();
                
                // This snapshot is taken before any card is added, so new cards are never treated
                // as stale.
                var existingCards = _hostListPanel.Controls.OfType<HostCardControl>().ToList();
                // Holds the names of the hosts in this load; any card whose name is absent is
                // removed below.
                var processedHostnames = new HashSet<string>();

                bool localFound = false;
                foreach (var host in _availableHosts)
                {
                    processedHostnames.Add(host.Hostname);
                    var card = existingCards.FirstOrDefault(c => string.Equals(c.Host.Hostname, host.Hostname, StringComparison.OrdinalIgnoreCase));
                    if (card != null)
                    {
                        card.UpdateHost(host);
                    }
                    else
                    {
                        var newCard = new HostCardControl(host);
                        newCard.ConnectRequested += Host_ConnectRequested;
                        newCard.ChatRequested += Host_ChatRequested;
                        newCard.SupportRequested += Host_SupportRequested;
                        newCard.ViewLogsRequested += HostCard_ViewLogsRequested;
                        newCard.Margin = new Padding(10);
                        _hostListPanel.Controls.Add(newCard);
                    }
                    
                    // Only the local machine's entry drives the tray menu state.
                    if (string.Equals(host.Hostname, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateTrayState(host.IsRequestingHelp);
                        localFound = true;
                    }
                }

                // Cards for hosts that were not returned are detached from this form's handlers
                // and disposed.
                var toRemove = existingCards.Where(c => !processedHostnames.Contains(c.Host.Hostname)).ToList();
                foreach (var card in toRemove)
                {
                    card.ConnectRequested -= Host_ConnectRequested;
                    card.ChatRequested -= Host_ChatRequested;
                    card.SupportRequested -= Host_SupportRequested;
                    _hostListPanel.Controls.Remove(card);
                    card.Dispose();
                }

                // SetChildIndex is called only where a card is out of place; for example, a new
                // card added at the end moves to its sorted index.
                int index = 0;
                foreach (var host in _availableHosts)
                {
                    var card = _hostListPanel.Controls.OfType<HostCardControl>().FirstOrDefault(c => string.Equals(c.Host.Hostname, host.Hostname, StringComparison.OrdinalIgnoreCase));
                    if (card != null && _hostListPanel.Controls.GetChildIndex(card) != index)
                    {
                        _hostListPanel.Controls.SetChildIndex(card, index);
                    }
                    index++;
                }

                // If this machine is not in the list, the tray item reverts to Request Support.
                if (!localFound) UpdateTrayState(false);

                _hostListPanel.ResumeLayout();
                
                _statusLabel.Text = $"Hosts loaded. Found {_availableHosts.Count} computers.";
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error updating hosts list.");
                _statusLabel.Text = "Error updating hosts.";
            }
        }

        /// <summary>
        /// Records the local help-request flag, passes it to the sync service when one is running,
        /// and relabels the tray item between requesting and cancelling.
        /// </summary>
        private void UpdateTrayState(bool isRequesting)
        {
            _isSupportRequested = isRequesting;
            if (_syncService != null)
            {
                _syncService.IsSupportRequested = isRequesting;
            }
            
            if (_trayIcon != null && _requestSupportItem != null)
            {
                if (_isSupportRequested)
                {
                    _requestSupportItem.Text = "⏳ Cancel Support Request";
                }
                else
                {
                    _requestSupportItem.Text = "Request Support";
                }
            }
        }

        /// <summary>
        /// Handles a card's support toggle: it writes the new status, reloads the list, and shows a
        /// balloon only when the card is this machine. Failures go to a message box because this
        /// handler is async void.
        /// </summary>
        private async void Host_SupportRequested(object? sender, (HostInfo Host, bool Requesting) e)
        {
            try
            {
                await _hostRepository.SetSupportStatusAsync(e.Host.Hostname, e.Requesting);
                await LoadHostsAsync();
                
                if (string.Equals(e.Host.Hostname, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    string msg = e.Requesting ? "Support Requested. IT Manager notified." : "Support request cancelled.";
                    _trayIcon?.ShowBalloonTip(2000, "Mellavo", msg, ToolTipIcon.None);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update support status: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Hosts with unattended access use a password dialog and the host's published thumbprint.
        /// Other hosts go through ConnectDialog, which yields a session token and may supply its
        /// own thumbprint; that thumbprint wins over the host's when it is not blank. Cancelling
        /// either dialog starts nothing.
        /// </summary>
        private async void Host_ConnectRequested(object? sender, HostInfo host)
        {
            if (host.UnattendedEnabled)
            {
                using var unattended = new UnattendedConnectDialog(host.Hostname);
                if (unattended.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                await StartRemoteSessionAsync(
                    host,
                    certThumbprint: host.CertThumbprint,
                    supportPassword: unattended.Password);
                return;
            }

            using var dialog = new ConnectDialog(host.Hostname, _hostRepository);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await StartRemoteSessionAsync(
                    host,
                    sessionToken: dialog.SessionToken,
                    certThumbprint: Pick(dialog.CertThumbprint, host.CertThumbprint));
            }
        }

        /// <summary>
        /// Returns preferred unless it is null, empty or whitespace; otherwise returns fallback, or
        /// an empty string when fallback is null too. For example, Pick("  ", "AB") gives "AB", and
        /// Pick("", null) gives "".
        /// </summary>
        private static string Pick(string preferred, string? fallback)
            => string.IsNullOrWhiteSpace(preferred) ? fallback ?? string.Empty : preferred;

        /// <summary>
        /// Opens a chat-only viewer with its chat shown; an open viewer for the same IP is reused
        /// without being upgraded to a full session.
        /// </summary>
        private async void Host_ChatRequested(object? sender, HostInfo host)
        {
            await StartRemoteSessionAsync(host, autoChat: true, chatOnly: true,
                certThumbprint: host.CertThumbprint);
        }

        /// <summary>
        /// Opens or reuses the viewer for a host's recorded IP. An open viewer is upgraded to a
        /// full session unless the request is chat-only, brought to the front, and has its chat
        /// opened when autoChat is set. A disposed viewer is dropped and replaced. A new viewer
        /// gets the token, password, expected thumbprint and support ID before it is shown, and
        /// targets SessionServer.DefaultPort.
        /// </summary>
        private async Task StartRemoteSessionAsync(HostInfo host, bool autoChat = false, bool chatOnly = false, string sessionToken = "", string certThumbprint = "", string supportPassword = "")
        {
            string targetAddress = host.IPAddress;

            // Without a recorded IP there is nothing to connect to, so the user is told and
            // nothing is tracked.
            if (string.IsNullOrWhiteSpace(targetAddress))
            {
                Serilog.Log.Warning("Connection failed: no IP address recorded for {Hostname}.", host.Hostname);
                MessageBox.Show(
                    $"No IP address is recorded for {host.Hostname}.\n\n" +
                    "Make sure the target machine is online and has synchronized.",
                    "Connection Blocked",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_activeViewers.ContainsKey(targetAddress))
            {
                var existing = _activeViewers[targetAddress];
                if (!existing.IsDisposed)
                {
                    if (!chatOnly)
                    {
                        existing.UpgradeToFullSession();
                    }
                    existing.BringToFront();
                    existing.Activate();
                    if (autoChat)
                    {
                        existing.OpenChatForm(null);
                    }
                    return;
                }
                else
                {
                    // Dropping the disposed entry frees the key for the new viewer below.
                    _activeViewers.Remove(targetAddress);
                }
            }

            Serilog.Log.Information("Launching Viewer for {Hostname} using Strict IP: {IP}. ChatOnly: {ChatOnly}", host.Hostname, targetAddress, chatOnly);
            _statusLabel.Text = $"Launching Viewer for {host.Hostname} ({targetAddress})...";

            try
            {
                var viewer = new RemoteViewerForm(targetAddress, SessionServer.DefaultPort, autoChat, chatOnly);
                viewer.SetSessionToken(sessionToken);
                viewer.SetSupportPassword(supportPassword);
                viewer.SetExpectedCertThumbprint(certThumbprint);
                viewer.SetPartnerSupportId(host.SupportID);
                // A viewer is still created and shown without a thumbprint; the gap is only
                // logged.
                if (string.IsNullOrWhiteSpace(certThumbprint))
                {
                    Serilog.Log.Warning(
                        "No certificate thumbprint is published for {Hostname}; the " +
                        "session cannot be pinned. It will be once that agent has sent " +
                        "one inventory update.", host.Hostname);
                }
                // Registered before Show, so a second request for the same IP finds this viewer.
                _activeViewers[targetAddress] = viewer;

                // On close, the entry is removed and the host's request and support flag are
                // cleared in the repository; then the list reloads and the status line reports the
                // end of the session.
                viewer.FormClosed += async (s, e) =>
                {
                    if (_activeViewers.ContainsKey(targetAddress))
                    {
                        _activeViewers.Remove(targetAddress);
                    }
                    await _hostRepository.ClearRequestAsync(host.Hostname);
                    await _hostRepository.SetSupportStatusAsync(host.Hostname, false);
                    await LoadHostsAsync();
                    _statusLabel.Text = "Session ended.";
                };

                viewer.Show();
                Serilog.Log.Information("Viewer form instance created and shown.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to launch RemoteViewerForm");
                MessageBox.Show("Failed to launch viewer: " + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _statusLabel.Text = "Launch failed.";
            }
            
            // There is no other await in this method, so everything above runs synchronously on
            // the calling thread before the returned task completes.
            await Task.CompletedTask;
        }

        /// <summary>
        /// On a pool thread, asks netsh whether an inbound rule with this name exists. If the name
        /// is absent from the output, it starts an elevated netsh that allows TCP on the session
        /// port for all profiles. The process handle is disposed without waiting, so the add's
        /// result is not checked; every failure is logged.
        /// </summary>
        private async Task CheckAndAddFirewallRule()
        {
            await Task.Run(() =>
            {
                try
                {
                    string ruleName = "ElraVel Access";
                    var psi = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = $"advfirewall firewall show rule name=\"{ruleName}\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    
                    using var p = Process.Start(psi);
                    // Process.Start returns null when no process was started.
                    if (p == null) return;
                    
                    // Reading all output before WaitForExit keeps a full output pipe from stalling
                    // the child process.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();

                    // Detection is a plain substring test for the rule name in netsh's output.
                    if (!output.Contains(ruleName))
                    {
                        var addRulePsi = new ProcessStartInfo
                        {
                            FileName = "netsh",
                            Arguments = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={SessionServer.DefaultPort} profile=any",
                            Verb = "runas",
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

                        // Elevation with the runas verb needs UseShellExecute, and declining the
                        // elevation prompt surfaces as a Win32Exception.
                        try
                        {
                            Process.Start(addRulePsi)?.Dispose();
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            Serilog.Log.Warning("User cancelled Firewall extraction or Admin rights missing.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to check/add firewall rule.");
                }
            });
        }

        /// <summary>
        /// Collects this machine's data and sends it to the API; CheckVpnStatus runs it after every
        /// successful connectivity test. Errors are logged, never shown.
        /// </summary>
        private async Task SyncSystemInfo()
        {
            try
            {
                var collector = new SystemInfoCollector();
                var info = collector.Collect();
                await _api.SyncHostInfoAsync(info);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to sync system info on startup.");
            }
        }

        /// <summary>
        /// Disposes the designer components; the services and tray icon are released in
        /// OnFormClosing instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the layout: the menu on top, then the top bar with the logo and status indicator,
        /// the status line at the bottom, and the content panel filling the rest with the host list
        /// and the offline warning panel. The warning panel starts hidden, and CheckVpnStatus shows
        /// it when offline.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            _topBar = new Panel();
            pictureBox1 = new PictureBox();
            _vpnStatusIndicator = new Label();
            _contentPanel = new Panel();
            _hostListPanel = new FlowLayoutPanel();
            _vpnWarningPanel = new Panel();
            _retryVpnButton = new Button();
            _openFortiClientButton = new Button();
            _vpnWarningLabel = new Label();
            _statusLabel = new Label();
            _mainMenu = new MenuStrip();
            _menuFile = new ToolStripMenuItem();
            _menuFileMinimizeToTray = new ToolStripMenuItem();
            _menuView = new ToolStripMenuItem();
            _menuViewLogs = new ToolStripMenuItem();
            _menuViewSoftware = new ToolStripMenuItem();
            _menuActions = new ToolStripMenuItem();
            _menuActionsRefresh = new ToolStripMenuItem();
            _menuActionsSupport = new ToolStripMenuItem();
            _menuHelp = new ToolStripMenuItem();
            _menuHelpAbout = new ToolStripMenuItem();
            _menuHelpUpdate = new ToolStripMenuItem();
            _topBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            _contentPanel.SuspendLayout();
            _vpnWarningPanel.SuspendLayout();
            _mainMenu.SuspendLayout();
            SuspendLayout();
            // 
            // _topBar
            // 
            _topBar.BackColor = Color.White;
            _topBar.Controls.Add(pictureBox1);
            _topBar.Controls.Add(_vpnStatusIndicator);
            _topBar.Dock = DockStyle.Top;
            _topBar.Location = new Point(0, 65);
            _topBar.Margin = new Padding(6);
            _topBar.Name = "_topBar";
            _topBar.Padding = new Padding(37, 0, 37, 2);
            _topBar.Size = new Size(1578, 128);
            _topBar.TabIndex = 2;
            _topBar.Paint += TopBar_Paint;
            // 
            // pictureBox1
            // 
            pictureBox1.Image = (Image)(resources.GetObject("pictureBox1.Image"));
            pictureBox1.Location = new Point(37, 29);
            pictureBox1.Margin = new Padding(6);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(300, 70);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 2;
            pictureBox1.TabStop = false;
            // 
            // _vpnStatusIndicator
            // 
            _vpnStatusIndicator.Dock = DockStyle.Right;
            _vpnStatusIndicator.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _vpnStatusIndicator.ForeColor = Color.FromArgb(84, 110, 96);
            _vpnStatusIndicator.Location = new Point(1391, 0);
            _vpnStatusIndicator.Margin = new Padding(6, 0, 6, 0);
            _vpnStatusIndicator.Name = "_vpnStatusIndicator";
            _vpnStatusIndicator.Size = new Size(150, 126);
            _vpnStatusIndicator.TabIndex = 1;
            _vpnStatusIndicator.Text = "Checking...";
            _vpnStatusIndicator.TextAlign = ContentAlignment.MiddleRight;
            // 
            // _contentPanel
            // 
            _contentPanel.BackColor = Color.FromArgb(243, 248, 245);
            _contentPanel.Controls.Add(_hostListPanel);
            _contentPanel.Controls.Add(_vpnWarningPanel);
            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.Location = new Point(0, 193);
            _contentPanel.Margin = new Padding(6);
            _contentPanel.Name = "_contentPanel";
            _contentPanel.Padding = new Padding(10);
            _contentPanel.Size = new Size(1578, 764);
            _contentPanel.TabIndex = 0;
            // 
            // _hostListPanel
            // 
            _hostListPanel.AutoScroll = true;
            _hostListPanel.Dock = DockStyle.Fill;
            _hostListPanel.Location = new Point(10, 10);
            _hostListPanel.Margin = new Padding(6);
            _hostListPanel.Name = "_hostListPanel";
            _hostListPanel.Size = new Size(1558, 744);
            _hostListPanel.TabIndex = 1;
            // 
            // _vpnWarningPanel
            // 
            _vpnWarningPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _vpnWarningPanel.BackColor = Color.White;
            _vpnWarningPanel.Controls.Add(_retryVpnButton);
            _vpnWarningPanel.Controls.Add(_openFortiClientButton);
            _vpnWarningPanel.Controls.Add(_vpnWarningLabel);
            _vpnWarningPanel.Location = new Point(119, 121);
            _vpnWarningPanel.Margin = new Padding(6);
            _vpnWarningPanel.Name = "_vpnWarningPanel";
            _vpnWarningPanel.Size = new Size(2597, 1289);
            _vpnWarningPanel.TabIndex = 0;
            _vpnWarningPanel.Visible = false;
            _vpnWarningPanel.Paint += VpnWarningPanel_Paint;
            // 
            // _retryVpnButton
            // 
            _retryVpnButton.BackColor = Color.White;
            _retryVpnButton.Cursor = Cursors.Hand;
            _retryVpnButton.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
            _retryVpnButton.FlatStyle = FlatStyle.Flat;
            _retryVpnButton.Font = new Font("Segoe UI", 10F);
            _retryVpnButton.ForeColor = Color.FromArgb(11, 61, 32);
            _retryVpnButton.Location = new Point(371, 384);
            _retryVpnButton.Margin = new Padding(6);
            _retryVpnButton.Name = "_retryVpnButton";
            _retryVpnButton.Size = new Size(371, 96);
            _retryVpnButton.TabIndex = 0;
            _retryVpnButton.Text = "Retry Connection";
            _retryVpnButton.UseVisualStyleBackColor = false;
            _retryVpnButton.Click += RetryVpn_Click;
            // 
            // _openFortiClientButton
            // 
            _openFortiClientButton.BackColor = Color.FromArgb(11, 61, 32);
            _openFortiClientButton.Cursor = Cursors.Hand;
            _openFortiClientButton.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
            _openFortiClientButton.FlatStyle = FlatStyle.Flat;
            _openFortiClientButton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _openFortiClientButton.ForeColor = Color.White;
            _openFortiClientButton.Location = new Point(371, 256);
            _openFortiClientButton.Margin = new Padding(6);
            _openFortiClientButton.Name = "_openFortiClientButton";
            _openFortiClientButton.Size = new Size(371, 96);
            _openFortiClientButton.TabIndex = 1;
            _openFortiClientButton.Text = "Open FortiClient";
            _openFortiClientButton.UseVisualStyleBackColor = false;
            _openFortiClientButton.Click += OpenFortiClient_Click;
            // 
            // _vpnWarningLabel
            // 
            _vpnWarningLabel.Dock = DockStyle.Top;
            _vpnWarningLabel.Font = new Font("Segoe UI", 12F);
            _vpnWarningLabel.ForeColor = Color.FromArgb(209, 52, 56);
            _vpnWarningLabel.Location = new Point(0, 0);
            _vpnWarningLabel.Margin = new Padding(6, 0, 6, 0);
            _vpnWarningLabel.Name = "_vpnWarningLabel";
            _vpnWarningLabel.Size = new Size(2597, 213);
            _vpnWarningLabel.TabIndex = 2;
            _vpnWarningLabel.Text = "VPN Not Connected\n\nPlease connect to FortiClient VPN to access internal resources.";
            _vpnWarningLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // _statusLabel
            // 
            _statusLabel.BackColor = Color.White;
            _statusLabel.Dock = DockStyle.Bottom;
            _statusLabel.Font = new Font("Segoe UI", 9F);
            _statusLabel.ForeColor = Color.FromArgb(84, 110, 96);
            _statusLabel.Location = new Point(0, 957);
            _statusLabel.Margin = new Padding(6, 0, 6, 0);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Padding = new Padding(19, 0, 0, 0);
            _statusLabel.Size = new Size(1578, 64);
            _statusLabel.TabIndex = 1;
            _statusLabel.Text = "Ready";
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _mainMenu
            // 
            _mainMenu.BackColor = Color.White;
            _mainMenu.ForeColor = Color.FromArgb(11, 61, 32);
            _mainMenu.Font = new Font("Segoe UI", 10F);
            _mainMenu.ImageScalingSize = new Size(32, 32);
            _mainMenu.Items.AddRange(new ToolStripItem[] { _menuFile, _menuView, _menuActions, _menuHelp });
            _mainMenu.Location = new Point(0, 0);
            _mainMenu.Name = "_mainMenu";
            _mainMenu.Padding = new Padding(12, 12, 0, 12);
            _mainMenu.Size = new Size(1578, 65);
            _mainMenu.TabIndex = 3;
            // 
            // _menuFile
            // 
            _menuFile.DropDownItems.AddRange(new ToolStripItem[] { _menuFileMinimizeToTray });
            _menuFile.Name = "_menuFile";
            _menuFile.Size = new Size(78, 41);
            _menuFile.Text = "File";
            // 
            // _menuFileMinimizeToTray
            // 
            _menuFileMinimizeToTray.Name = "_menuFileMinimizeToTray";
            _menuFileMinimizeToTray.Size = new Size(359, 46);
            _menuFileMinimizeToTray.Text = "Minimize to Tray";
            // 
            // _menuView
            // 
            _menuView.DropDownItems.AddRange(new ToolStripItem[] { _menuViewLogs, _menuViewSoftware });
            _menuView.Name = "_menuView";
            _menuView.Size = new Size(95, 41);
            _menuView.Text = "View";
            // 
            // _menuViewLogs
            // 
            _menuViewLogs.Name = "_menuViewLogs";
            _menuViewLogs.Size = new Size(375, 46);
            _menuViewLogs.Text = "Connection Logs";
            // 
            // _menuViewSoftware
            // 
            _menuViewSoftware.Name = "_menuViewSoftware";
            _menuViewSoftware.Size = new Size(375, 46);
            _menuViewSoftware.Text = "Software Inventory";
            // 
            // _menuActions
            // 
            _menuActions.DropDownItems.AddRange(new ToolStripItem[] { _menuActionsRefresh, _menuActionsSupport });
            _menuActions.Name = "_menuActions";
            _menuActions.Size = new Size(124, 41);
            _menuActions.Text = "Actions";
            // 
            // _menuActionsRefresh
            // 
            _menuActionsRefresh.Name = "_menuActionsRefresh";
            _menuActionsRefresh.Size = new Size(517, 46);
            _menuActionsRefresh.Text = "Refresh Hosts";
            // 
            // _menuActionsSupport
            // 
            _menuActionsSupport.Name = "_menuActionsSupport";
            _menuActionsSupport.Size = new Size(517, 46);
            _menuActionsSupport.Text = "Remote Support (ID/Password)";
            // 
            // _menuHelp
            // 
            _menuHelp.DropDownItems.AddRange(new ToolStripItem[] { _menuHelpAbout, _menuHelpUpdate });
            _menuHelp.Name = "_menuHelp";
            _menuHelp.Size = new Size(93, 41);
            _menuHelp.Text = "Help";
            // 
            // _menuHelpAbout
            // 
            _menuHelpAbout.Name = "_menuHelpAbout";
            _menuHelpAbout.Size = new Size(370, 46);
            _menuHelpAbout.Text = "About";
            // 
            // _menuHelpUpdate
            // 
            _menuHelpUpdate.Name = "_menuHelpUpdate";
            _menuHelpUpdate.Size = new Size(370, 46);
            _menuHelpUpdate.Text = "Check for Updates";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(13F, 32F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(243, 248, 245);
            ClientSize = new Size(1578, 1021);
            Controls.Add(_contentPanel);
            Controls.Add(_statusLabel);
            Controls.Add(_topBar);
            Controls.Add(_mainMenu);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = _mainMenu;
            Margin = new Padding(6);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Mellavo ElraVel";
            _topBar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            _contentPanel.ResumeLayout(false);
            _vpnWarningPanel.ResumeLayout(false);
            _mainMenu.ResumeLayout(false);
            _mainMenu.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
