using System.ComponentModel;
using System.Diagnostics;
using Serilog;
using ElraVel.Core;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// Turning this computer from one that can only be reached with somebody at it into one that
/// can be reached with nobody at it.
///
/// Unattended access is the service plus a password. The service lets a remote session type
/// into elevation prompts, the lock screen and the sign-in screen; the password lets somebody
/// connect without anyone here reading out a code or pressing Allow. Both are done here.
/// Setting the service up needs administrator rights, so the first button elevates; changing
/// the password needs them too.
/// </summary>
public sealed class UnattendedAccessForm : Form
{
    private IContainer? components = null;
    private FlowLayoutPanel _stack;
    private Label _machineHeading;
    private Label _serviceState;
    private Button _install;
    private Label _passwordHeading;
    private Label _passwordState;
    private Label _passwordCaption;
    private TextBox _password;
    private Label _confirmCaption;
    private TextBox _confirm;
    private FlowLayoutPanel _buttons;
    private Button _apply;
    private Button _clear;
    private Button _elevate;
    private Label _message;
    private Button _close;

    private readonly bool _elevated = MachineStore.IsWritable;

    public UnattendedAccessForm()
    {
        InitializeComponent();
        UpdateState();
    }

    private void Install_Click(object? sender, EventArgs e) => InstallService();

    private void Apply_Click(object? sender, EventArgs e) => Apply();

    private void Clear_Click(object? sender, EventArgs e) => ClearPassword();

    private void Elevate_Click(object? sender, EventArgs e) => Elevate();

    private void Close_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// The service as somebody deciding whether this is worth setting up would want to read
    /// it: what it is instead of the value's name.
    /// </summary>
    private static string Describe(ServiceState state) => state switch
    {
        ServiceState.NotInstalled => "not installed",
        ServiceState.StartPending => "starting",
        ServiceState.StopPending => "stopping",
        ServiceState.Unknown => "in an unknown state",
        _ => state.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Reads everything this form displays and writes nothing. Run at open, and again after
    /// every change, because the whole point of this window is telling somebody whether the
    /// last thing they did took effect.
    /// </summary>
    private void UpdateState()
    {
        var serviceState = ServiceControl.GetState();
        var running = serviceState == ServiceState.Running;
        var hasPassword = UnattendedAccess.IsEnabled;

        // Spells out what each of the two states actually means for a session, because
        // "the service is not installed" names the wrong thing: the practical consequence
        // for the person being connected to is that the keyboard stops working at exactly
        // the moments it matters - the elevation prompt, the lock screen, the sign-in
        // screen - and that is what somebody deciding whether to set this up needs to know.
        _serviceState.ForeColor = running ? Color.FromArgb(14, 92, 65) : Color.FromArgb(176, 42, 55);
        _serviceState.Text = running
            ? "The service is running. Support reaches elevation prompts, the lock screen " +
              "and the sign-in screen."
            : "The service is " + Describe(serviceState) + ". Until it runs, a remote " +
              "session cannot type into elevation prompts or the sign-in screen - the " +
              "keyboard simply stops working there.";
        _passwordState.ForeColor = hasPassword ? Color.FromArgb(14, 92, 65) : Color.FromArgb(176, 42, 55);
        _passwordState.Text = hasPassword
            ? "A standing password is set, so this computer can be reached with nobody in front of it."
            : "No standing password. This computer can only be reached by someone reading out the code on screen, or by pressing Allow - so nobody can connect to it unattended.";

        _password.Enabled = _elevated;
        _confirm.Enabled = _elevated;
        // Buttons that do nothing until somebody clicks them look like a defect, so this one
        // is drawn as what it is - not currently usable - rather than as though the next click
        // will work. "Run as administrator" is the way in.
        _apply.Enabled = _elevated;
        _apply.BackColor = _elevated ? ModernUi.Ink : ModernUi.Border;
        _apply.FlatAppearance.BorderColor = _apply.BackColor;
        _clear.Enabled = _elevated && hasPassword;
        _elevate.Visible = !_elevated;

        if (!_elevated)
        {
            Say("Changing this needs administrator rights, which this window does not have.", error: false);
        }
        else if (SecurityPolicy.RequireConsent && hasPassword)
        {
            // A password that still waits for somebody to press Allow does not deliver what
            // it promises, though it does deliver access, so this is said rather than failed
            // on.
            Say("Note: always-ask-before-allowing-a-session is switched on for this machine, " +
                "so every connection still waits for somebody to press Allow - including one " +
                "using this password. Turn that off if this machine is meant to be unattended.",
                error: true);
        }
    }

    private void Apply()
    {
        var password = _password.Text;
        if (password != _confirm.Text)
        {
            Say("The two passwords are not the same.", error: true);
            return;
        }
        if (!UnattendedAccess.MeetsPolicy(password, out var reason))
        {
            // Said with the reason, because "rejected" without the why is not something
            // the person who typed it can act on.
            Say(reason, error: true);
            return;
        }
        if (!UnattendedAccess.Set(password))
        {
            Say("The password could not be stored. Administrator rights are needed.", error: true);
            return;
        }

        _password.Clear();
        _confirm.Clear();
        PublishState();
        UpdateState();
        Say("The standing password is set.", error: false);
    }

    private void ClearPassword()
    {
        // Asks first, unlike Apply, because this is the one of the two that makes the
        // computer less reachable.
        var choice = MessageBox.Show(this,
            "Remove the standing password?" + Environment.NewLine + Environment.NewLine +
            "After this, nobody can connect to this computer unless somebody is here to read " +
            "out the code on screen or press Allow.",
            "Unattended access", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (choice != DialogResult.Yes)
        {
            return;
        }
        if (!UnattendedAccess.Clear())
        {
            Say("The password could not be removed. Administrator rights are needed.", error: true);
            return;
        }
        PublishState();
        UpdateState();
        Say("The standing password is removed.", error: false);
    }

    /// <summary>
    /// Tells the server what this machine is now able to do.
    ///
    /// Setting or clearing a password changes what a dashboard reader can rely on. Published
    /// from the background because this window is still open while somebody decides what to
    /// do next, and nothing here is worth blocking that on a network call.
    /// </summary>
    private static void PublishState()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var info = new SystemInfoCollector().Collect();
                await new ApiService().SyncHostInfoAsync(info).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The server answering nothing now is only logged; nothing here is
                // something a person can correct.
                Log.Debug(ex, "Could not publish the unattended access state.");
            }
        });
    }

    /// <summary>
    /// Runs the setup mode this executable already knows: the same file, asked with a
    /// different argument, elevated for that one run only.
    /// </summary>
    private void InstallService()
    {
        try
        {
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                Arguments = "--install-service",
                UseShellExecute = true,
                Verb = "runas",
            };
            using (var setup = Process.Start(startInfo)) setup?.WaitForExit(60_000);
            UpdateState();
        }
        catch (Win32Exception)
        {
            Log.Information("Service installation was not approved.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not launch the service installer.");
            Say("Could not set up the service: " + ex.Message, error: true);
        }
    }

    private async void Elevate()
    {
        try
        {
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                Arguments = "--unattended-setup",
                UseShellExecute = true,
                Verb = "runas",
            };
            using var elevated = Process.Start(startInfo);
            if (elevated != null) await Task.Run(() => elevated.WaitForExit());
            UpdateState();
        }
        catch (Win32Exception)
        {
            Log.Information("The elevation prompt was dismissed.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not relaunch for unattended setup.");
        }
    }

    private void Say(string message, bool error)
    {
        _message.ForeColor = error ? Color.FromArgb(176, 42, 55) : ModernUi.Ink;
        _message.Text = message;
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
        _stack = new FlowLayoutPanel();
        _machineHeading = new Label();
        _serviceState = new Label();
        _install = new Button();
        _passwordHeading = new Label();
        _passwordState = new Label();
        _passwordCaption = new Label();
        _password = new TextBox();
        _confirmCaption = new Label();
        _confirm = new TextBox();
        _buttons = new FlowLayoutPanel();
        _apply = new Button();
        _clear = new Button();
        _elevate = new Button();
        _message = new Label();
        _close = new Button();
        _stack.SuspendLayout();
        _buttons.SuspendLayout();
        SuspendLayout();

        _stack.AutoScroll = true;
        _stack.Controls.Add(_machineHeading);
        _stack.Controls.Add(_serviceState);
        _stack.Controls.Add(_install);
        _stack.Controls.Add(_passwordHeading);
        _stack.Controls.Add(_passwordState);
        _stack.Controls.Add(_passwordCaption);
        _stack.Controls.Add(_password);
        _stack.Controls.Add(_confirmCaption);
        _stack.Controls.Add(_confirm);
        _stack.Controls.Add(_buttons);
        _stack.Controls.Add(_message);
        _stack.Dock = DockStyle.Fill;
        _stack.FlowDirection = FlowDirection.TopDown;
        _stack.Location = new Point(20, 20);
        _stack.Name = "_stack";
        _stack.Size = new Size(420, 468);
        _stack.TabIndex = 0;
        _stack.WrapContents = false;

        _machineHeading.AutoSize = false;
        _machineHeading.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _machineHeading.ForeColor = Color.FromArgb(11, 61, 32);
        _machineHeading.Margin = new Padding(0, 10, 0, 2);
        _machineHeading.Name = "_machineHeading";
        _machineHeading.Size = new Size(400, 26);
        _machineHeading.TabIndex = 0;
        _machineHeading.Text = "This computer";

        _serviceState.AutoSize = false;
        _serviceState.Name = "_serviceState";
        _serviceState.Size = new Size(400, 56);
        _serviceState.TabIndex = 1;

        _install.BackColor = Color.FromArgb(11, 61, 32);
        _install.Cursor = Cursors.Hand;
        _install.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _install.FlatStyle = FlatStyle.Flat;
        _install.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _install.ForeColor = Color.White;
        _install.Name = "_install";
        _install.Size = new Size(180, 30);
        _install.TabIndex = 2;
        _install.Text = "Set up the service";
        _install.UseVisualStyleBackColor = false;
        _install.Click += Install_Click;

        _passwordHeading.AutoSize = false;
        _passwordHeading.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _passwordHeading.ForeColor = Color.FromArgb(11, 61, 32);
        _passwordHeading.Margin = new Padding(0, 10, 0, 2);
        _passwordHeading.Name = "_passwordHeading";
        _passwordHeading.Size = new Size(400, 26);
        _passwordHeading.TabIndex = 3;
        _passwordHeading.Text = "Standing password";

        _passwordState.AutoSize = false;
        _passwordState.Name = "_passwordState";
        _passwordState.Size = new Size(400, 56);
        _passwordState.TabIndex = 4;

        _passwordCaption.AutoSize = false;
        _passwordCaption.ForeColor = Color.FromArgb(84, 110, 96);
        _passwordCaption.Margin = new Padding(0, 6, 0, 0);
        _passwordCaption.Name = "_passwordCaption";
        _passwordCaption.Size = new Size(400, 18);
        _passwordCaption.TabIndex = 5;
        _passwordCaption.Text = "New password";

        _password.Name = "_password";
        _password.Size = new Size(400, 23);
        _password.TabIndex = 6;
        _password.UseSystemPasswordChar = true;

        _confirmCaption.AutoSize = false;
        _confirmCaption.ForeColor = Color.FromArgb(84, 110, 96);
        _confirmCaption.Margin = new Padding(0, 6, 0, 0);
        _confirmCaption.Name = "_confirmCaption";
        _confirmCaption.Size = new Size(400, 18);
        _confirmCaption.TabIndex = 7;
        _confirmCaption.Text = "Type it again";

        _confirm.Name = "_confirm";
        _confirm.Size = new Size(400, 23);
        _confirm.TabIndex = 8;
        _confirm.UseSystemPasswordChar = true;

        _buttons.Controls.Add(_apply);
        _buttons.Controls.Add(_clear);
        _buttons.Controls.Add(_elevate);
        _buttons.Margin = new Padding(0, 8, 0, 0);
        _buttons.Name = "_buttons";
        _buttons.Size = new Size(400, 38);
        _buttons.TabIndex = 9;
        _buttons.WrapContents = false;

        _apply.BackColor = Color.FromArgb(11, 61, 32);
        _apply.Cursor = Cursors.Hand;
        _apply.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        _apply.FlatStyle = FlatStyle.Flat;
        _apply.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _apply.ForeColor = Color.White;
        _apply.Name = "_apply";
        _apply.Size = new Size(110, 30);
        _apply.TabIndex = 0;
        _apply.Text = "Set password";
        _apply.UseVisualStyleBackColor = false;
        _apply.Click += Apply_Click;

        _clear.BackColor = Color.White;
        _clear.Cursor = Cursors.Hand;
        _clear.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _clear.FlatStyle = FlatStyle.Flat;
        _clear.ForeColor = Color.FromArgb(11, 61, 32);
        _clear.Name = "_clear";
        _clear.Size = new Size(130, 30);
        _clear.TabIndex = 1;
        _clear.Text = "Remove password";
        _clear.UseVisualStyleBackColor = false;
        _clear.Click += Clear_Click;

        _elevate.BackColor = Color.White;
        _elevate.Cursor = Cursors.Hand;
        _elevate.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _elevate.FlatStyle = FlatStyle.Flat;
        _elevate.ForeColor = Color.FromArgb(11, 61, 32);
        _elevate.Name = "_elevate";
        _elevate.Size = new Size(140, 30);
        _elevate.TabIndex = 2;
        _elevate.Text = "Run as administrator";
        _elevate.UseVisualStyleBackColor = false;
        _elevate.Click += Elevate_Click;

        _message.AutoSize = false;
        _message.Name = "_message";
        _message.Size = new Size(400, 64);
        _message.TabIndex = 10;

        _close.BackColor = Color.White;
        _close.Cursor = Cursors.Hand;
        _close.Dock = DockStyle.Bottom;
        _close.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _close.FlatStyle = FlatStyle.Flat;
        _close.ForeColor = Color.FromArgb(11, 61, 32);
        _close.Location = new Point(20, 488);
        _close.Name = "_close";
        _close.Size = new Size(420, 32);
        _close.TabIndex = 1;
        _close.Text = "Close";
        _close.UseVisualStyleBackColor = false;
        _close.Click += Close_Click;

        BackColor = Color.FromArgb(243, 248, 245);
        CancelButton = _close;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(460, 540);
        Controls.Add(_stack);
        Controls.Add(_close);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "UnattendedAccessForm";
        Padding = new Padding(20);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Unattended access";
        _stack.ResumeLayout(false);
        _stack.PerformLayout();
        _buttons.ResumeLayout(false);
        _buttons.PerformLayout();
        ResumeLayout(false);
    }
}
