// One-click server deployment — uploads PHP backend + initializes database
// to Windows (DesktopServer / IIS / any web root) or Linux (SSH/SFTP).

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElraVel.Core;

namespace ElraVel
{
    /// <summary>
    /// Dialog that collects target, server, MySQL and first-admin settings, hands them to either
    /// the Windows share or the Linux SSH deploy service, and on success leaves the resulting API
    /// URL and secret in its public properties before closing with DialogResult.OK.
    /// </summary>
    public class ServerDeploymentForm : Form
    {
        private UI.FormGlyph      _glyph;
        private Panel              _panelHeader;
        private Label              _lblTitle, _lblSubtitle;

        private GroupBox           _grpTarget;
        private Label              _lblTargetType;
        /// <summary>
        /// Its SelectedIndex maps straight onto TargetKind (0 Windows DesktopServer, 1 Windows
        /// custom folder, 2 Linux SSH), so the item order set in InitializeComponent must match the
        /// enum values.
        /// </summary>
        private ComboBox           _cmbTargetType;  // Windows / Linux
        private GroupBox           _grpServer;
        private Label              _lblServerIp;
        private TextBox            _txtServerIp;
        private Label              _lblWebFolder;
        private TextBox            _txtWebFolder;

        // Windows-only
        private Label              _lblAdminUser;
        private TextBox            _txtAdminUser;
        private Label              _lblAdminPass;
        private TextBox            _txtAdminPass;
        private Label              _lblWebRoot;
        private TextBox            _txtWebRoot;

        // Linux-only
        private Label              _lblSshUser;
        private TextBox            _txtSshUser;
        private Label              _lblSshPass;
        private TextBox            _txtSshPass;
        private Label              _lblSshPort;
        private NumericUpDown      _numSshPort;
        private Label              _lblLinuxRoot;
        private TextBox            _txtLinuxRoot;
        private Label              _lblLinuxOwner;
        private TextBox            _txtLinuxOwner;
        private CheckBox           _chkSudo;

        private GroupBox           _grpDb;
        private Label              _lblMysqlHost;
        private TextBox            _txtMysqlHost;
        private Label              _lblMysqlPort;
        private NumericUpDown      _numMysqlPort;
        private Label              _lblMysqlUser;
        private TextBox            _txtMysqlUser;
        private Label              _lblMysqlPass;
        private TextBox            _txtMysqlPass;
        private Label              _lblDbName;
        private TextBox            _txtDbName;
        private CheckBox           _chkImportDb;

        private GroupBox           _grpAdmin;
        private Label              _lblFirstAdminUser;
        private TextBox            _txtFirstAdminUser;
        private Label              _lblFirstAdminPass;
        private TextBox            _txtFirstAdminPass;
        private CheckBox           _chkAutoSecret;

        private Label              _lblStatus;
        private ProgressBar        _progressBar;
        private Button             _btnStartDeploy, _btnCancel;

        /// <summary>
        /// Set only after a successful deploy, just before the form closes with OK; otherwise they
        /// stay null.
        /// </summary>
        public string DeployedApiUrl    { get; private set; }
        public string DeployedApiSecret { get; private set; }

        /// <summary>
        /// Both services exist for the form's lifetime, so the event handlers wired in the
        /// constructor are attached once, whichever target is picked.
        /// </summary>
        private readonly WindowsShareDeployService _windows = new WindowsShareDeployService();
        private readonly LinuxSshDeployService     _ssh     = new LinuxSshDeployService();
        /// <summary>
        /// Non-null only while a deploy is running; BtnCancel_Click relies on this to choose
        /// between stopping the deploy and closing the dialog.
        /// </summary>
        private CancellationTokenSource            _cts;

        public ServerDeploymentForm()
        {
            InitializeComponent();
            try
            {
                // The icon is optional: if the file is absent it is skipped, and any load error is
                // swallowed so the form still opens.
                var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
                if (File.Exists(ico)) this.Icon = new Icon(ico);
            }
            catch { }
            // The services may raise these events off the UI thread, so they go through SetStatus
            // and SetProgress, which marshal to the UI thread themselves.
            _windows.OnStatusChanged   += s => SetStatus(s);
            _windows.OnProgressChanged += p => SetProgress(p);
            _ssh.OnStatusChanged       += s => SetStatus(s);
            _ssh.OnProgressChanged     += p => SetProgress(p);
            // Assigned with = rather than +=, so this form's prompt replaces any earlier handler
            // as the single decider for unknown SSH host keys.
            _ssh.OnUnknownHostKey       = ConfirmHostKey;
            UpdateTargetVisibility();
        }

        /// <summary>Pre-fill the server IP from a URL like "http://192.168.1.50/myapp/api.php".</summary>
        public void PrefillFromApiUrl(string apiUrl)
        {
            // Blank input leaves the fields untouched, and any parse failure is swallowed, so a
            // bad URL never blocks opening the dialog.
            if (string.IsNullOrWhiteSpace(apiUrl)) return;
            try
            {
                var trimmed = apiUrl.Trim();
                if (!trimmed.Contains("://")) trimmed = "http://" + trimmed;
                var uri = new Uri(trimmed);
                if (!string.IsNullOrEmpty(uri.Host)) _txtServerIp.Text = uri.Host;
                var segs = uri.AbsolutePath.Trim('/');
                var slash = segs.IndexOf('/');
                var first = slash > 0 ? segs.Substring(0, slash) : segs;
                if (!string.IsNullOrWhiteSpace(first) &&
                    !first.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                    _txtWebFolder.Text = first;
            }
            catch { }
        }

        // ═════════════════════════════════════════════════════════════
        //  Host key trust
        // ═════════════════════════════════════════════════════════════

        /// <summary>
        /// Asks whether to trust a host we have never connected to before. Called from the
        /// background deploy task, hence the marshalling.
        /// </summary>
        private bool ConfirmHostKey(string host, string fingerprint)
        {
            try
            {
                // When called from the deploy task, Invoke runs the prompt on the UI thread and
                // blocks the caller until the user answers, so the SSH connection waits on the
                // decision.
                return InvokeRequired
                    ? (bool)Invoke(new Func<bool>(() => AskTrustHost(host, fingerprint)))
                    : AskTrustHost(host, fingerprint);
            }
            catch (Exception ex)
            {
                // If the question cannot be asked, for example because the form is gone, the key
                // is refused rather than trusted.
                Serilog.Log.Error(ex, "Could not ask about the SSH host key; refusing it.");
                return false;
            }
        }

        private bool AskTrustHost(string host, string fingerprint)
        {
            var msg = host + " has not been connected to before." + Environment.NewLine + Environment.NewLine
                    + "Fingerprint  " + fingerprint + Environment.NewLine + Environment.NewLine
                    + "Check it matches the server. On the server itself:" + Environment.NewLine
                    + "    ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub" + Environment.NewLine + Environment.NewLine
                    + "Continuing sends this server your SSH and MySQL passwords.";

            // Button2 makes No the default, so pressing Enter does not accept an unverified key;
            // only an explicit Yes returns true.
            return MessageBox.Show(this, msg, "Is this the right server?",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                       MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        // ═════════════════════════════════════════════════════════════
        //  Field visibility depending on target type
        // ═════════════════════════════════════════════════════════════

        private enum TargetKind { WindowsDesktopServer = 0, WindowsCustom = 1, LinuxSsh = 2 }

        /// <summary>
        /// Math.Max turns a SelectedIndex of -1 (no selection) into 0, so an empty combo behaves as
        /// the DesktopServer target.
        /// </summary>
        private TargetKind CurrentTarget
            => (TargetKind)Math.Max(0, _cmbTargetType.SelectedIndex);

        private void CmbTargetType_SelectedIndexChanged(object sender, EventArgs e)
            => UpdateTargetVisibility();

        /// <summary>
        /// Windows and Linux fields share the same rows (y 100, 135, 170), so exactly one set must
        /// be visible to avoid overlapping controls. The constructor calls this once because
        /// SelectedIndex is set before the change handler is attached.
        /// </summary>
        private void UpdateTargetVisibility()
        {
            var isWindows = CurrentTarget == TargetKind.WindowsDesktopServer ||
                            CurrentTarget == TargetKind.WindowsCustom;
            var isCustom  = CurrentTarget == TargetKind.WindowsCustom;
            var isLinux   = CurrentTarget == TargetKind.LinuxSsh;

            // Chained assignment sets the label and its input together, so they never drift out of
            // step.
            _lblAdminUser.Visible = _txtAdminUser.Visible = isWindows;
            _lblAdminPass.Visible = _txtAdminPass.Visible = isWindows;

            // The web root box only applies to the custom Windows target; DesktopServer leaves the
            // root to the service.
            _lblWebRoot.Visible = _txtWebRoot.Visible = isCustom;

            _lblSshUser.Visible   = _txtSshUser.Visible   = isLinux;
            _lblSshPass.Visible   = _txtSshPass.Visible   = isLinux;
            _lblSshPort.Visible   = _numSshPort.Visible   = isLinux;
            _lblLinuxRoot.Visible = _txtLinuxRoot.Visible = isLinux;
            _lblLinuxOwner.Visible= _txtLinuxOwner.Visible= isLinux;
            _chkSudo.Visible      = isLinux;

            // The group title names the transport in use; the non-Linux text covers both Windows
            // targets.
            _grpServer.Text = isLinux
                ? "Server connection (SSH/SFTP)"
                : "Server connection (Windows admin share)";
        }

        // ═════════════════════════════════════════════════════════════
        //  Deploy button
        // ═════════════════════════════════════════════════════════════

        private async void BtnStartDeploy_Click(object sender, EventArgs e)
        {
            // Validation runs before anything is locked or created, so a rejected form needs no
            // cleanup.
            if (!ValidateInputs(out var error))
            {
                MessageBox.Show(this, error, "Missing information",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The UI is locked before the token source exists; the finally block undoes both in
            // reverse.
            SetBusy(true);
            // A fresh source per run; Cancel/Stop reads this field to cancel the current deploy.
            _cts = new CancellationTokenSource();

            try
            {
                bool success;
                string apiUrl = null, apiSecret = null, dashboardUrl = null, message = null;

                if (CurrentTarget == TargetKind.LinuxSsh)
                {
                    // Passwords are passed untrimmed, since spaces may be part of them, while
                    // names and paths are trimmed. A blank owner falls back to www-data.
                    var req = new LinuxSshDeployService.DeployRequest
                    {
                        ServerIp           = _txtServerIp.Text.Trim(),
                        Port               = (int)_numSshPort.Value,
                        SshUser            = _txtSshUser.Text.Trim(),
                        SshPassword        = _txtSshPass.Text,
                        WebRoot            = _txtLinuxRoot.Text.Trim(),
                        WebOwner           = string.IsNullOrWhiteSpace(_txtLinuxOwner.Text)
                                                ? "www-data" : _txtLinuxOwner.Text.Trim(),
                        WebSubFolder       = _txtWebFolder.Text.Trim(),
                        UseSudo            = _chkSudo.Checked,
                        MysqlHost          = _txtMysqlHost.Text.Trim(),
                        MysqlPort          = (int)_numMysqlPort.Value,
                        MysqlUser          = _txtMysqlUser.Text.Trim(),
                        MysqlPassword      = _txtMysqlPass.Text,
                        ImportDatabase     = _chkImportDb.Checked,
                        DatabaseName       = SafeDbName(_txtDbName.Text),
                        FirstAdminUser     = _txtFirstAdminUser.Text.Trim(),
                        FirstAdminPassword = _txtFirstAdminPass.Text,
                        GenerateApiSecret  = _chkAutoSecret.Checked,
                    };
                    // ConfigureAwait(true) resumes on the UI thread, so the code after it can
                    // touch controls and show message boxes directly.
                    var r = await _ssh.DeployAsync(req, _cts.Token).ConfigureAwait(true);
                    success      = r.Success;
                    apiUrl       = r.ApiUrl;
                    apiSecret    = r.ApiSecret;
                    dashboardUrl = r.DashboardUrl;
                    message      = r.Message;
                }
                else
                {
                    var req = new WindowsShareDeployService.DeployRequest
                    {
                        ServerIp           = _txtServerIp.Text.Trim(),
                        AdminUser          = _txtAdminUser.Text.Trim(),
                        AdminPassword      = _txtAdminPass.Text,
                        WebSubFolder       = _txtWebFolder.Text.Trim(),
                        CustomWebRoot      = CurrentTarget == TargetKind.WindowsCustom
                                                ? _txtWebRoot.Text.Trim() : null,
                        MysqlHost          = _txtMysqlHost.Text.Trim(),
                        MysqlPort          = (int)_numMysqlPort.Value,
                        MysqlUser          = _txtMysqlUser.Text.Trim(),
                        MysqlPassword      = _txtMysqlPass.Text,
                        ImportDatabase     = _chkImportDb.Checked,
                        DatabaseName       = SafeDbName(_txtDbName.Text),
                        FirstAdminUser     = _txtFirstAdminUser.Text.Trim(),
                        FirstAdminPassword = _txtFirstAdminPass.Text,
                        GenerateApiSecret  = _chkAutoSecret.Checked,
                    };
                    var r = await _windows.DeployAsync(req, _cts.Token).ConfigureAwait(true);
                    success      = r.Success;
                    apiUrl       = r.ApiUrl;
                    apiSecret    = r.ApiSecret;
                    dashboardUrl = r.DashboardUrl;
                    message      = r.Message;
                }

                // Both branches copy their result into the same locals, so the reporting below is
                // shared by both targets.
                if (success)
                {
                    DeployedApiUrl    = apiUrl;
                    DeployedApiSecret = apiSecret;

                    var msg = "Server deployed successfully.\n\n"
                            + $"Dashboard:   {dashboardUrl}\n"
                            + $"Login:       {_txtFirstAdminUser.Text}\n"
                            + $"API URL:     {apiUrl}\n"
                            + $"API Secret:  {apiSecret}\n\n"
                            + "These values have been filled into Setup automatically.";

                    MessageBox.Show(this, msg, "Success",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // Setting DialogResult lets the caller that opened the dialog see OK and then
                    // read DeployedApiUrl and DeployedApiSecret.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show(this, "Deployment failed:\n\n" + (message ?? "Unknown error"),
                        "Deployment failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled deploy is shown only in the status line, with no dialog; the finally
                // block still restores the UI.
                _lblStatus.Text = "Status: Cancelled";
            }
            catch (Exception ex)
            {
                // Any other exception is shown as a message and the form stays open, so the user
                // can correct the inputs and retry.
                MessageBox.Show(this, ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including success after Close; _cts is nulled so a later
                // Cancel click closes the dialog instead of cancelling a disposed source.
                SetBusy(false);
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // While a deploy runs the button reads Stop and only requests cancellation; the dialog
            // closes only when idle.
            if (_cts != null) _cts.Cancel();
            else { DialogResult = DialogResult.Cancel; Close(); }
        }

        /// <summary>
        /// Checks run in order and the first failure wins, so the user sees one message at a time.
        /// Usernames must be non-blank, but passwords only need to be non-empty, so an all-space
        /// password passes.
        /// </summary>
        private bool ValidateInputs(out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(_txtServerIp.Text))
            { error = "Please enter the server IP or hostname."; return false; }

            if (CurrentTarget == TargetKind.LinuxSsh)
            {
                if (string.IsNullOrWhiteSpace(_txtSshUser.Text))
                { error = "SSH username is required."; return false; }
                // Only the fields for the selected target are checked; hidden fields of the other
                // target are ignored.
                if (string.IsNullOrEmpty(_txtSshPass.Text))
                { error = "SSH password is required."; return false; }
                if (string.IsNullOrWhiteSpace(_txtLinuxRoot.Text))
                { error = "Linux web root is required."; return false; }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_txtAdminUser.Text))
                { error = "Windows admin username is required."; return false; }
                if (string.IsNullOrEmpty(_txtAdminPass.Text))
                { error = "Windows admin password is required."; return false; }
                if (CurrentTarget == TargetKind.WindowsCustom &&
                    string.IsNullOrWhiteSpace(_txtWebRoot.Text))
                { error = "Web root path is required for the custom Windows target."; return false; }
            }

            // MySQL and first-admin fields are required only when import is ticked; otherwise they
            // may be empty.
            if (_chkImportDb.Checked)
            {
                if (string.IsNullOrWhiteSpace(_txtMysqlUser.Text))
                { error = "MySQL user is required when auto-import is enabled."; return false; }
                if (string.IsNullOrWhiteSpace(_txtMysqlHost.Text))
                { error = "MySQL host is required (use 'localhost' if MySQL is on the same machine)."; return false; }
                if (string.IsNullOrWhiteSpace(_txtFirstAdminUser.Text))
                { error = "Please choose a username for the first dashboard admin."; return false; }
                // Length counts every character, spaces included, so "      " (six spaces) passes.
                if (_txtFirstAdminPass.Text.Length < 6)
                { error = "First-admin password must be at least 6 characters."; return false; }
            }
            return true;
        }

        /// <summary>
        /// Keeps only letters, digits and underscores. "my-db 2" becomes "mydb2", while blank input
        /// or input such as "---" that strips to nothing falls back to "elravel_db".
        /// </summary>
        private static string SafeDbName(string raw)
        {
            var s = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(s)) return "elravel_db";
            var sb = new System.Text.StringBuilder(s.Length);
            // char.IsLetterOrDigit accepts Unicode letters and digits too, not just ASCII.
            foreach (var c in s) if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "elravel_db";
        }

        /// <summary>
        /// Disabling the four groups blocks edits mid-deploy, but Cancel stays enabled and is
        /// relabelled Stop so a run can be cancelled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _btnStartDeploy.Enabled = !busy;
            _grpTarget.Enabled = _grpServer.Enabled = _grpDb.Enabled = _grpAdmin.Enabled = !busy;
            _btnCancel.Text = busy ? "Stop" : "Cancel";
            this.Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            // The bar is reset only when leaving busy mode, so the last progress stays visible
            // during a run.
            if (!busy) _progressBar.Value = 0;
        }

        private void SetStatus(string s)
        {
            // Events can arrive after the form has closed; this check avoids touching a disposed
            // form.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(new Action(() => _lblStatus.Text = "Status: " + s));
            else _lblStatus.Text = "Status: " + s;
        }

        private void SetProgress(int p)
        {
            if (IsDisposed) return;
            // ProgressBar.Value throws outside its 0–100 default range, so values are clamped: 130
            // shows as 100, -5 as 0.
            var v = Math.Max(0, Math.Min(100, p));
            if (InvokeRequired) BeginInvoke(new Action(() => _progressBar.Value = v));
            else _progressBar.Value = v;
        }

        // ═════════════════════════════════════════════════════════════
        //  UI build
        // ═════════════════════════════════════════════════════════════

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container, if any, before the base class disposes the form
            // and its controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds and positions every control. SelectedIndex is set to 0 before the change handler
        /// is attached, so no event fires during construction and the constructor sets the first
        /// visibility itself.
        /// </summary>
        private void InitializeComponent()
        {
            _panelHeader = new Panel();
            _glyph = new ElraVel.UI.FormGlyph();
            _lblTitle    = new Label();
            _lblSubtitle = new Label();

            // ---- Target type
            _grpTarget = new GroupBox(); _lblTargetType = new Label(); _cmbTargetType = new ComboBox();

            // ---- Server connection
            _grpServer = new GroupBox();
            _lblServerIp     = new Label(); _txtServerIp     = new TextBox();
            _lblWebFolder    = new Label(); _txtWebFolder    = new TextBox();
            _lblAdminUser    = new Label(); _txtAdminUser    = new TextBox();
            _lblAdminPass    = new Label(); _txtAdminPass    = new TextBox();
            _lblWebRoot      = new Label(); _txtWebRoot      = new TextBox();
            _lblSshUser      = new Label(); _txtSshUser      = new TextBox();
            _lblSshPass      = new Label(); _txtSshPass      = new TextBox();
            _lblSshPort      = new Label(); _numSshPort      = new NumericUpDown();
            _lblLinuxRoot    = new Label(); _txtLinuxRoot    = new TextBox();
            _lblLinuxOwner   = new Label(); _txtLinuxOwner   = new TextBox();
            _chkSudo         = new CheckBox();

            // ---- Database
            _grpDb = new GroupBox();
            _lblMysqlHost = new Label(); _txtMysqlHost = new TextBox();
            _lblMysqlPort = new Label(); _numMysqlPort = new NumericUpDown();
            _lblMysqlUser = new Label(); _txtMysqlUser = new TextBox();
            _lblMysqlPass = new Label(); _txtMysqlPass = new TextBox();
            _lblDbName    = new Label(); _txtDbName    = new TextBox();
            _chkImportDb  = new CheckBox();

            // ---- First admin
            _grpAdmin = new GroupBox();
            _lblFirstAdminUser = new Label(); _txtFirstAdminUser = new TextBox();
            _lblFirstAdminPass = new Label(); _txtFirstAdminPass = new TextBox();
            _chkAutoSecret     = new CheckBox();

            // ---- Footer
            _lblStatus   = new Label();
            _progressBar = new ProgressBar();
            _btnStartDeploy = new Button();
            _btnCancel      = new Button();

            SuspendLayout();

            // ===== Header panel =====
            _panelHeader.BackColor = Color.FromArgb(243, 248, 245);
            _panelHeader.Dock      = DockStyle.Top;
            _panelHeader.Height    = 80;

            _lblTitle.AutoSize  = true;
            _lblTitle.ForeColor = Color.FromArgb(11, 61, 32);
            _lblTitle.Font      = new Font("Segoe UI", 12F, FontStyle.Bold);
            _lblTitle.Location  = new Point(64, 16);
            _lblTitle.Text      = "Deploy to Server";

            // NoPrefix: the subtitle mentions "PHP backend & initialize" — without this
            // the "&" is read as a mnemonic and shown as "backend initialize".
            _lblSubtitle.AutoSize    = true;
            _lblSubtitle.ForeColor   = Color.FromArgb(84, 110, 96);
            _lblSubtitle.Font        = new Font("Segoe UI", 9F);
            _lblSubtitle.Location    = new Point(65, 44);
            _lblSubtitle.UseMnemonic = false;
            _lblSubtitle.Text        = "Upload PHP backend & initialize database in one click — DesktopServer, custom Windows or Linux SSH.";

            _glyph.Glyph   = "Package";
            _glyph.Location = new Point(20, 24);
            _glyph.Name    = "_glyph";
            _glyph.Size    = new Size(32, 32);
            _glyph.TabStop = false;

            _panelHeader.Controls.Add(_glyph);
            _panelHeader.Controls.Add(_lblTitle);
            _panelHeader.Controls.Add(_lblSubtitle);

            // ===== Target group =====
            _grpTarget.Text      = "Target type";
            _grpTarget.Location  = new Point(20, 92);
            _grpTarget.Size      = new Size(495, 58);
            _grpTarget.Font      = new Font("Segoe UI", 9F, FontStyle.Bold);
            _grpTarget.BackColor = Color.White;
            _grpTarget.ForeColor = Color.FromArgb(11, 61, 32);

            _lblTargetType.Text = "Server type";
            _lblTargetType.Font = new Font("Segoe UI", 9F);
            _lblTargetType.Location = new Point(15, 30);
            _lblTargetType.Size = new Size(160, 22);

            _cmbTargetType.Location = new Point(180, 27);
            _cmbTargetType.Font = new Font("Segoe UI", 9F);
            _cmbTargetType.Size = new Size(300, 25);
            _cmbTargetType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbTargetType.Items.AddRange(new object[] {
                "Windows + DesktopServer (auto-detect)",
                "Windows + custom folder",
                "Linux (SSH/SFTP)"
            });
            _cmbTargetType.SelectedIndex = 0;
            _cmbTargetType.SelectedIndexChanged += CmbTargetType_SelectedIndexChanged;

            _grpTarget.Controls.Add(_lblTargetType);
            _grpTarget.Controls.Add(_cmbTargetType);

            // ===== Server group =====
            _grpServer.Text      = "Server connection";
            _grpServer.Location  = new Point(20, 158);
            _grpServer.Size      = new Size(495, 268);
            _grpServer.Font      = new Font("Segoe UI", 9F, FontStyle.Bold);
            _grpServer.BackColor = Color.White;
            _grpServer.ForeColor = Color.FromArgb(11, 61, 32);

            // Server IP
            _lblServerIp.Text = "Server IP / Hostname";
            _lblServerIp.Font = new Font("Segoe UI", 9F);
            _lblServerIp.Location = new Point(15, 34);
            _lblServerIp.Size     = new Size(160, 20);
            _txtServerIp.Location = new Point(180, 30);
            _txtServerIp.Size     = new Size(300, 23);
            _txtServerIp.Font     = new Font("Segoe UI", 10F);

            // Web sub-folder
            _lblWebFolder.Text = "Web sub-folder";
            _lblWebFolder.Font = new Font("Segoe UI", 9F);
            _lblWebFolder.Location = new Point(15, 69);
            _lblWebFolder.Size     = new Size(160, 20);
            _txtWebFolder.Location = new Point(180, 65);
            _txtWebFolder.Size     = new Size(300, 23);
            _txtWebFolder.Font     = new Font("Segoe UI", 10F);
            _txtWebFolder.Text     = "elravel";

            // Windows-only: admin user
            _lblAdminUser.Text = "Admin Username";
            _lblAdminUser.Font = new Font("Segoe UI", 9F);
            _lblAdminUser.Location = new Point(15, 104);
            _lblAdminUser.Size     = new Size(160, 20);
            _txtAdminUser.Location = new Point(180, 100);
            _txtAdminUser.Size     = new Size(300, 23);
            _txtAdminUser.Font     = new Font("Segoe UI", 10F);
            _txtAdminUser.Text     = "Administrator";

            // Windows-only: admin password
            _lblAdminPass.Text = "Admin Password";
            _lblAdminPass.Font = new Font("Segoe UI", 9F);
            _lblAdminPass.Location = new Point(15, 139);
            _lblAdminPass.Size     = new Size(160, 20);
            _txtAdminPass.Location = new Point(180, 135);
            _txtAdminPass.Size     = new Size(300, 23);
            _txtAdminPass.Font     = new Font("Segoe UI", 10F);
            _txtAdminPass.UseSystemPasswordChar = true;

            // Windows-only: web root
            _lblWebRoot.Text = "Web root (Windows)";
            _lblWebRoot.Font = new Font("Segoe UI", 9F);
            _lblWebRoot.Location = new Point(15, 174);
            _lblWebRoot.Size     = new Size(160, 20);
            _txtWebRoot.Location = new Point(180, 170);
            _txtWebRoot.Size     = new Size(300, 23);
            _txtWebRoot.Font     = new Font("Segoe UI", 10F);
            _txtWebRoot.Text     = @"C:\inetpub\wwwroot";
            new ToolTip().SetToolTip(_txtWebRoot, @"e.g. C:\inetpub\wwwroot or D:\webroot");

            // Linux-only: SSH user
            _lblSshUser.Text = "SSH Username";
            _lblSshUser.Font = new Font("Segoe UI", 9F);
            _lblSshUser.Location = new Point(15, 104);
            _lblSshUser.Size     = new Size(160, 20);
            _txtSshUser.Location = new Point(180, 100);
            _txtSshUser.Size     = new Size(300, 23);
            _txtSshUser.Font     = new Font("Segoe UI", 10F);
            _txtSshUser.Text     = "root";

            // Linux-only: SSH password
            _lblSshPass.Text = "SSH Password";
            _lblSshPass.Font = new Font("Segoe UI", 9F);
            _lblSshPass.Location = new Point(15, 139);
            _lblSshPass.Size     = new Size(160, 20);
            _txtSshPass.Location = new Point(180, 135);
            _txtSshPass.Size     = new Size(300, 23);
            _txtSshPass.Font     = new Font("Segoe UI", 10F);
            _txtSshPass.UseSystemPasswordChar = true;

            // Linux-only: SSH port
            _lblSshPort.Text = "SSH Port";
            _lblSshPort.Font = new Font("Segoe UI", 9F);
            _lblSshPort.Location = new Point(15, 174);
            _lblSshPort.Size     = new Size(160, 20);
            _numSshPort.Location = new Point(180, 170);
            _numSshPort.Font     = new Font("Segoe UI", 9F);
            _numSshPort.Size     = new Size(68, 23);
            _numSshPort.Minimum  = 1;
            _numSshPort.Maximum  = 65535;
            _numSshPort.Value    = 22;

            // Linux-only: owner (chown)
            _lblLinuxOwner.Text = "Web user (chown)";
            _lblLinuxOwner.Font = new Font("Segoe UI", 9F);
            _lblLinuxOwner.Location = new Point(258, 174);
            _lblLinuxOwner.Size     = new Size(104, 20);
            _txtLinuxOwner.Location = new Point(366, 170);
            _txtLinuxOwner.Size     = new Size(114, 23);
            _txtLinuxOwner.Font     = new Font("Segoe UI", 10F);
            _txtLinuxOwner.Text     = "www-data";

            // Linux-only: web root
            _lblLinuxRoot.Text = "Web root (Linux)";
            _lblLinuxRoot.Font = new Font("Segoe UI", 9F);
            _lblLinuxRoot.Location = new Point(15, 209);
            _lblLinuxRoot.Size     = new Size(160, 20);
            _txtLinuxRoot.Location = new Point(180, 205);
            _txtLinuxRoot.Size     = new Size(300, 23);
            _txtLinuxRoot.Font     = new Font("Segoe UI", 10F);
            _txtLinuxRoot.Text     = "/var/www/html";

            // Linux-only: sudo toggle
            _chkSudo.Text = "Use sudo for permission fixes (recommended)";
            _chkSudo.Font = new Font("Segoe UI", 9F);
            _chkSudo.Location = new Point(180, 240);
            _chkSudo.Size = new Size(300, 22);
            _chkSudo.Checked = true;

            _grpServer.Controls.Add(_lblServerIp);
            _grpServer.Controls.Add(_txtServerIp);
            _grpServer.Controls.Add(_lblWebFolder);
            _grpServer.Controls.Add(_txtWebFolder);
            _grpServer.Controls.Add(_lblAdminUser);
            _grpServer.Controls.Add(_txtAdminUser);
            _grpServer.Controls.Add(_lblAdminPass);
            _grpServer.Controls.Add(_txtAdminPass);
            _grpServer.Controls.Add(_lblWebRoot);
            _grpServer.Controls.Add(_txtWebRoot);
            _grpServer.Controls.Add(_lblSshUser);
            _grpServer.Controls.Add(_txtSshUser);
            _grpServer.Controls.Add(_lblSshPass);
            _grpServer.Controls.Add(_txtSshPass);
            _grpServer.Controls.Add(_lblSshPort);
            _grpServer.Controls.Add(_numSshPort);
            _grpServer.Controls.Add(_lblLinuxOwner);
            _grpServer.Controls.Add(_txtLinuxOwner);
            _grpServer.Controls.Add(_lblLinuxRoot);
            _grpServer.Controls.Add(_txtLinuxRoot);
            _grpServer.Controls.Add(_chkSudo);

            // ===== Database group =====
            _grpDb.Text      = "Database (DesktopServer MySQL or remote MySQL)";
            _grpDb.Location  = new Point(527, 92);
            _grpDb.Size      = new Size(495, 200);
            _grpDb.Font      = new Font("Segoe UI", 9F, FontStyle.Bold);
            _grpDb.BackColor = Color.White;
            _grpDb.ForeColor = Color.FromArgb(11, 61, 32);

            _lblMysqlHost.Text = "MySQL Host";
            _lblMysqlHost.Font = new Font("Segoe UI", 9F);
            _lblMysqlHost.Location = new Point(15, 34);
            _lblMysqlHost.Size     = new Size(160, 20);
            _txtMysqlHost.Location = new Point(180, 30);
            _txtMysqlHost.Size     = new Size(190, 23);
            _txtMysqlHost.Font     = new Font("Segoe UI", 10F);
            _txtMysqlHost.Text     = "localhost";

            _lblMysqlPort.Text = "Port";
            _lblMysqlPort.Font = new Font("Segoe UI", 9F);
            _lblMysqlPort.Location = new Point(378, 34);
            _lblMysqlPort.Size     = new Size(32, 20);
            _numMysqlPort.Location = new Point(412, 30);
            _numMysqlPort.Font     = new Font("Segoe UI", 9F);
            _numMysqlPort.Size     = new Size(68, 23);
            _numMysqlPort.Minimum  = 1;
            _numMysqlPort.Maximum  = 65535;
            _numMysqlPort.Value    = 3306;

            _lblMysqlUser.Text = "MySQL User";
            _lblMysqlUser.Font = new Font("Segoe UI", 9F);
            _lblMysqlUser.Location = new Point(15, 69);
            _lblMysqlUser.Size     = new Size(160, 20);
            _txtMysqlUser.Location = new Point(180, 65);
            _txtMysqlUser.Size     = new Size(300, 23);
            _txtMysqlUser.Font     = new Font("Segoe UI", 10F);
            _txtMysqlUser.Text     = "root";

            _lblMysqlPass.Text = "MySQL Password";
            _lblMysqlPass.Font = new Font("Segoe UI", 9F);
            _lblMysqlPass.Location = new Point(15, 104);
            _lblMysqlPass.Size     = new Size(160, 20);
            _txtMysqlPass.Location = new Point(180, 100);
            _txtMysqlPass.Size     = new Size(300, 23);
            _txtMysqlPass.Font     = new Font("Segoe UI", 10F);
            _txtMysqlPass.UseSystemPasswordChar = true;

            _lblDbName.Text = "Database Name";
            _lblDbName.Font = new Font("Segoe UI", 9F);
            _lblDbName.Location = new Point(15, 139);
            _lblDbName.Size     = new Size(160, 20);
            _txtDbName.Location = new Point(180, 135);
            _txtDbName.Size     = new Size(300, 23);
            _txtDbName.Font     = new Font("Segoe UI", 10F);
            _txtDbName.Text     = "elravel_db";

            _chkImportDb.Text = "Auto-import setup.sql (create tables)";
            _chkImportDb.Font = new Font("Segoe UI", 9F);
            _chkImportDb.Location = new Point(180, 167);
            _chkImportDb.Size     = new Size(300, 22);
            _chkImportDb.Checked  = true;

            _grpDb.Controls.Add(_lblMysqlHost);
            _grpDb.Controls.Add(_txtMysqlHost);
            _grpDb.Controls.Add(_lblMysqlPort);
            _grpDb.Controls.Add(_numMysqlPort);
            _grpDb.Controls.Add(_lblMysqlUser);
            _grpDb.Controls.Add(_txtMysqlUser);
            _grpDb.Controls.Add(_lblMysqlPass);
            _grpDb.Controls.Add(_txtMysqlPass);
            _grpDb.Controls.Add(_lblDbName);
            _grpDb.Controls.Add(_txtDbName);
            _grpDb.Controls.Add(_chkImportDb);

            // ===== Admin group =====
            _grpAdmin.Text      = "First admin account (Dashboard)";
            _grpAdmin.Location  = new Point(527, 300);
            _grpAdmin.Size      = new Size(495, 130);
            _grpAdmin.Font      = new Font("Segoe UI", 9F, FontStyle.Bold);
            _grpAdmin.BackColor = Color.White;
            _grpAdmin.ForeColor = Color.FromArgb(11, 61, 32);

            _lblFirstAdminUser.Text = "Username";
            _lblFirstAdminUser.Font = new Font("Segoe UI", 9F);
            _lblFirstAdminUser.Location = new Point(15, 34);
            _lblFirstAdminUser.Size     = new Size(160, 20);
            _txtFirstAdminUser.Location = new Point(180, 30);
            _txtFirstAdminUser.Size     = new Size(300, 23);
            _txtFirstAdminUser.Font     = new Font("Segoe UI", 10F);
            _txtFirstAdminUser.Text     = "admin";

            _lblFirstAdminPass.Text = "Password";
            _lblFirstAdminPass.Font = new Font("Segoe UI", 9F);
            _lblFirstAdminPass.Location = new Point(15, 69);
            _lblFirstAdminPass.Size     = new Size(160, 20);
            _txtFirstAdminPass.Location = new Point(180, 65);
            _txtFirstAdminPass.Size     = new Size(300, 23);
            _txtFirstAdminPass.Font     = new Font("Segoe UI", 10F);
            _txtFirstAdminPass.UseSystemPasswordChar = true;

            _chkAutoSecret.Text = "Generate API secret automatically";
            _chkAutoSecret.Font = new Font("Segoe UI", 9F);
            _chkAutoSecret.Location = new Point(180, 97);
            _chkAutoSecret.Size     = new Size(300, 22);
            _chkAutoSecret.Checked  = true;

            _grpAdmin.Controls.Add(_lblFirstAdminUser);
            _grpAdmin.Controls.Add(_txtFirstAdminUser);
            _grpAdmin.Controls.Add(_lblFirstAdminPass);
            _grpAdmin.Controls.Add(_txtFirstAdminPass);
            _grpAdmin.Controls.Add(_chkAutoSecret);

            // ===== Status + progress + buttons =====
            _lblStatus.Location = new Point(24, 434);
            _lblStatus.Size     = new Size(700, 22);
            _lblStatus.ForeColor = Color.FromArgb(84, 110, 96);
            _lblStatus.Font      = new Font("Segoe UI", 9F);
            _lblStatus.Text      = "Status: Ready";

            _progressBar.Location = new Point(24, 460);
            _progressBar.Size     = new Size(998, 14);

            _btnStartDeploy.Text       = "Deploy";
            _btnStartDeploy.Location   = new Point(802, 480);
            _btnStartDeploy.Size       = new Size(110, 36);
            _btnStartDeploy.BackColor  = Color.FromArgb(11, 61, 32);
            _btnStartDeploy.ForeColor  = Color.White;
            _btnStartDeploy.FlatStyle  = FlatStyle.Flat;
            _btnStartDeploy.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
            _btnStartDeploy.Font       = new Font("Segoe UI", 10F, FontStyle.Bold);
            _btnStartDeploy.UseVisualStyleBackColor = false;
            _btnStartDeploy.Click      += BtnStartDeploy_Click;

            _btnCancel.Text       = "Cancel";
            _btnCancel.Location   = new Point(922, 480);
            _btnCancel.Size       = new Size(95, 36);
            _btnCancel.BackColor  = Color.White;
            _btnCancel.ForeColor  = Color.FromArgb(11, 61, 32);
            _btnCancel.FlatStyle  = FlatStyle.Flat;
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
            _btnCancel.Font       = new Font("Segoe UI", 10F);
            _btnCancel.UseVisualStyleBackColor = false;
            _btnCancel.Click      += BtnCancel_Click;

            // ===== Form =====
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode       = AutoScaleMode.Font;
            BackColor           = Color.FromArgb(243, 248, 245);
            ClientSize          = new Size(1042, 530);
            Controls.Add(_panelHeader);
            Controls.Add(_grpTarget);
            Controls.Add(_grpServer);
            Controls.Add(_grpDb);
            Controls.Add(_grpAdmin);
            Controls.Add(_lblStatus);
            Controls.Add(_progressBar);
            Controls.Add(_btnStartDeploy);
            Controls.Add(_btnCancel);
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            MaximizeBox      = false;
            MinimizeBox      = false;
            Name             = "ServerDeploymentForm";
            StartPosition    = FormStartPosition.CenterParent;
            Text             = "Deploy to Server";

            AutoScroll       = true;
            ResumeLayout(false);
            PerformLayout();
        }

    }
}
