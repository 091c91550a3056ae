using ElraVel.Core;
using ElraVel.Engine;
using ElraVel.UI;
using Serilog;
using System.Drawing;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ElraVel;

public partial class SetupForm : Form
{
    private readonly ApiService _api = new();

    public SetupForm()
    {
        InitializeComponent();
        // Centred on screen and shown in the taskbar as an ordinary window.
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        LoadAppIcon();
    }

    private void LoadAppIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        }
        catch (Exception ex) { Log.Debug(ex, "Could not load the setup window icon."); }
    }

    // ---------------------------------------------------------------- load

    private void SetupForm_Load(object? sender, EventArgs e)
    {
        LoadDefaults();
    }

    private void LoadDefaults()
    {
        _txtApiUrl.Text = ConfigManager.ReadValue("Setup", "ApiUrl", "");
        _txtApiSecret.Text = ConfigManager.ReadApiSecret();

        var relay = ConfigManager.ResolveRelaySettings();
        _txtRelayHost.Text = relay.Host;
        _txtRelayPort.Text = relay.Port > 0 ? relay.Port.ToString() : "";

        _txtHostName.Text = Environment.MachineName;
        _txtHostDesc.Text = ConfigManager.ReadValue("Host", "Description", "");

        // Pre-fill an empty description from the machine model - a human-readable label
        // a helper needs to recognise the PC at a glance.
        if (string.IsNullOrWhiteSpace(_txtHostDesc.Text))
        {
            try
            {
                var suggested = new SystemInfoCollector().Collect().Model;
                if (!string.IsNullOrEmpty(suggested)) _txtHostDesc.Text = suggested;
            }
            catch (Exception ex) { Log.Debug(ex, "Could not pre-fill the host description from system info."); }
        }
    }

    // ---------------------------------------------------------------- test

    private async void BtnTestConnection_Click(object? sender, EventArgs e)
    {
        var url = _txtApiUrl.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("Enter the server URL first.", true);
            return;
        }

        _btnTestConnection.Enabled = false;
        Cursor = Cursors.WaitCursor;
        SetStatus("Contacting the server...", false);

        try
        {
            // Write straight into the config so the ApiService picks it up.
            ConfigManager.WriteValue("Setup", "ApiUrl", url);
            ConfigManager.WriteApiSecret(_txtApiSecret.Text);
            _api.UpdateConfig();

            var ok = await _api.TestConnectionAsync();
            SetStatus(ok ? "Connection successful." : "Could not reach the server, or the API secret is wrong.",
                      !ok);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Setup connection test failed");
            SetStatus("Connection failed: " + ex.Message, true);
        }
        finally
        {
            _btnTestConnection.Enabled = true;
            Cursor = Cursors.Default;
        }
    }

    // ---------------------------------------------------------------- deploy server

    // Runs the server deployment wizard and, on completion, copies its Server URL and
    // API secret into the form so Save commits them.
    private void BtnDeployServer_Click(object? sender, EventArgs e)
    {
        using var wizard = new ServerDeploymentForm();
        wizard.PrefillFromApiUrl(_txtApiUrl.Text);
        if (wizard.ShowDialog(this) != DialogResult.OK) return;

        if (!string.IsNullOrWhiteSpace(wizard.DeployedApiUrl))
            _txtApiUrl.Text = wizard.DeployedApiUrl;
        if (!string.IsNullOrWhiteSpace(wizard.DeployedApiSecret))
            _txtApiSecret.Text = wizard.DeployedApiSecret;

        SetStatus("Server deployed. Save the configuration to finish.", false);
    }

    // ---------------------------------------------------------------- save

    private void BtnSave_Click(object? sender, EventArgs e)
    {
        if (!Save(confirmPlainHttp: true)) return;

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Applies a join code: takes the server URL and API secret from it, but keeps the
    /// relay and description this machine already has, reloaded from its configuration.
    /// </summary>
    public bool SaveJoinCode(JoinCode code, out string problem)
    {
        LoadDefaults();
        _txtApiUrl.Text = code.ServerUrl;
        _txtApiSecret.Text = code.Secret;
        var saved = Save(confirmPlainHttp: false);
        problem = saved ? "" : _lblStatus.Text;
        return saved;
    }

    private bool Save(bool confirmPlainHttp)
    {
        var url = _txtApiUrl.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("Server URL is required.", true);
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            SetStatus("Server URL must start with http:// or https://", true);
            return false;
        }

        if (confirmPlainHttp && !ConfirmPlainHttpIfNeeded(parsed)) return false;

        // Before the certificate is trusted anywhere, look at it and TELL the technician what
        // it is - so accepting it is a decision made with a fingerprint in front of them, not
        // something that happens because their PC insisted.
        if (!ConfirmServerCertificateIfNeeded(parsed, out var certThumbprint)) return false;

        // Validate and normalise the relay BEFORE persisting anything, so a malformed
        // entry is rejected instead of being stored.
        if (!TryReadRelay(out var relayHost, out var relayPort)) return false;

        try
        {
            ConfigManager.WriteValue("Setup", "ApiUrl", url);
            // Store the certificate the technician just confirmed (empty when there is none).
            ConfigManager.SetApiCertThumbprint(certThumbprint);
            ConfigManager.WriteApiSecret(_txtApiSecret.Text);
            ConfigManager.WriteRelaySettings(relayHost, relayPort);
            ConfigManager.WriteValue("Host", "Name", Environment.MachineName);
            ConfigManager.WriteValue("Host", "Description", _txtHostDesc.Text.Trim());

            Log.Information("Setup saved. Server: {Url}", url);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save setup configuration");
            MessageBox.Show("Error saving configuration: " + ex.Message, "Mellavo ElraVel",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("Error saving configuration: " + ex.Message, true);
            return false;
        }
    }

    // ---------------------------------------------------------------- certificate trust

    // Trust in the server's certificate is decided here, and the decision is explained
    // instead of silently forced. GatewayTls.Decide does the judging; this looks at the
    // certificate and puts the result in front of the technician.
    private bool ConfirmServerCertificateIfNeeded(Uri url, out string thumbprint)
    {
        thumbprint = "";
        if (url.Scheme != Uri.UriSchemeHttps) return true;

        var (presented, subject, issuer, trusted, error) = LookAtServer(url);
        // A server that cannot be reached right now does not block saving; nothing is
        // accepted from a machine that was never able to say what it is, and the certificate
        // already confirmed stays.
        if (error.Length > 0)
        {
            Log.Warning("Could not read {Host}'s certificate while saving setup: {Error}", url.Host, error);
            thumbprint = ConfigManager.ApiCertThumbprint;
            return true;
        }

        var already = ConfigManager.ApiCertThumbprint;
        switch (GatewayTls.Decide(already, presented, trusted))
        {
            case GatewayVerdict.Accept:
                thumbprint = already;
                return true;
            case GatewayVerdict.ConfirmFirstUse:
                return AskAboutCertificate(url, presented, subject, issuer, "", out thumbprint);
            case GatewayVerdict.RefuseMismatch:
                return AskAboutCertificate(url, presented, subject, issuer, already, out thumbprint);
            default:
                SetStatus(url.Host + " offered no certificate.", true);
                return false;
        }
    }

    private bool AskAboutCertificate(Uri url, string presented, string subject, string issuer,
        string replacing, out string thumbprint)
    {
        thumbprint = "";
        var heading = replacing.Length > 0
            ? url.Host + " is presenting a DIFFERENT certificate from the one this computer was told to expect."
            : url.Host + " is using a certificate this computer does not already trust.";

        var text =
            heading + "\n\n" +
            "Fingerprint (SHA-1):\n" +
            "  " + GatewayTls.Fingerprint(presented) + "\n\n" +
            "Issued to:  " + subject + "\n" +
            "Issued by:  " + issuer + "\n\n" +
            (replacing.Length > 0
                ? "Previously expected:\n  " + GatewayTls.Fingerprint(replacing) + "\n\n" +
                  "If the server's certificate was renewed or replaced, this is expected. If it was not, " +
                  "somebody is intercepting the connection and accepting this hands them everything this " +
                  "machine reports.\n\n"
                : "This is normal for a server inside a company, which issues its own certificate. Check " +
                  "the fingerprint against the server before accepting it - it is the only thing that tells " +
                  "the real server from somebody standing in the middle of the connection.\n\n") +
            "Trust this certificate?";

        Log.Warning("Setup is asking about {Host}'s certificate {Fingerprint} (replacing {Previous}).",
            url.Host, GatewayTls.Fingerprint(presented),
            replacing.Length > 0 ? GatewayTls.Fingerprint(replacing) : "nothing");

        var answer = MessageBox.Show(text, "Mellavo ElraVel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes)
        {
            SetStatus("The server's certificate was not accepted, so nothing was saved.", true);
            return false;
        }

        thumbprint = presented;
        return true;
    }

    // Reads the certificate without validating the chain (so a self-signed corporate CA does
    // not just fail) and notes whether it would validate anyway.
    private static (string thumbprint, string subject, string issuer, bool trusted, string error) LookAtServer(Uri url)
    {
        var thumbprint = "";
        var subject = "";
        var issuer = "";
        var trusted = false;

        try
        {
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(url.Host, url.Port).Wait(TimeSpan.FromSeconds(8)))
                return ("", "", "", false, "the server did not answer in time");

            using var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                (_, certificate, _, errors) =>
                {
                    if (certificate is X509Certificate2 cert)
                    {
                        thumbprint = cert.Thumbprint ?? "";
                        subject = cert.GetNameInfo(X509NameType.SimpleName, false);
                        issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
                    }
                    trusted = errors == SslPolicyErrors.None;
                    return true;
                });

            tls.AuthenticateAsClient(url.Host);
            return thumbprint.Length > 0
                ? (thumbprint, subject, issuer, trusted, "")
                : ("", "", "", false, "the server presented no certificate");
        }
        catch (Exception ex)
        {
            return ("", "", "", false, ex.GetBaseException().Message);
        }
    }

    private bool TryReadRelay(out string host, out int port)
    {
        var ok = RelaySettings.TryParse(_txtRelayHost.Text, _txtRelayPort.Text, "", out var relay, out var problem);
        host = relay.Host;
        port = relay.Port;
        if (!ok) SetStatus(problem, true);
        return ok;
    }

    private bool ConfirmPlainHttpIfNeeded(Uri url)
    {
        if (url.Scheme != Uri.UriSchemeHttp) return true;
        if (url.IsLoopback) return true; // local development

        // Requests stay signed, but over plain HTTP their contents are readable to anyone
        // able to watch this network, so the technician decides whether that is acceptable.
        Log.Warning("Server URL {Url} is plain HTTP; request contents are not confidential.", url);

        var answer = MessageBox.Show(
            url.Host + " will be contacted over plain HTTP.\n\n" +
            "Requests are signed, so they cannot be forged or " +
            "replayed — but they are not encrypted. Anyone able to watch this network can read " +
            "the inventory this machine reports and the support password it publishes.\n\n" +
            "This is usually acceptable on a closed office network. Use https:// if the server " +
            "is reachable from anywhere else.\n\n" +
            "Save this configuration anyway?",
            "Mellavo ElraVel",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        return answer == DialogResult.Yes;
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void SetStatus(string message, bool isError)
    {
        _lblStatus.ForeColor = isError ? ModernUi.Danger : ModernUi.Success;
        _lblStatus.Text = message;
    }
}
