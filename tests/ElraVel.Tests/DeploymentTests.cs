/*
 * Exercises the two server deployment services against real local processes: an sshd on a free
 * loopback port with a freshly generated key, the php command-line interpreter and built-in web
 * server, and a MariaDB server. The SSH test drives LinuxSshDeployService through refused,
 * accepted and changed host keys. Each attempt uses a failed login, which comes after the host-key
 * decision has already shown. The PHP test writes the generated settings files and reads them back
 * in PHP. Reflection reaches the private SanitizeFolder and ShouldSkip helpers, so both services
 * are held to the same cases.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

/// <summary>
/// The server deployment wizard's services: host-key trust against a local sshd with a fresh key,
/// the PHP settings files they write, how they name and fill the server folder, and a Windows share
/// deployment through the mpr stand-in.
/// </summary>
public class DeploymentTests : RegistryFixture
{
    private static string Run(string file, string arguments)
    {
        // Standard output is read to the end before WaitForExit, so a child that fills the pipe
        // cannot block both sides. The exit code is not checked, so a failing command just yields
        // its trimmed output.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Each call makes a new folder whose name carries a 32-hex-digit GUID, so runs do not share
    /// folders.
    /// </summary>
    private static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elravel-deploy-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task AHostKeyIsAskedUntilTrustedThenRememberedAndAChangeRefused()
    {
        var dir = TempFolder();
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/key");
        // ssh-keygen -l prints the key size, the SHA256 fingerprint, a comment and the type,
        // separated by spaces; field 1 is the fingerprint the service should report.
        var fingerprint = Run("ssh-keygen", $"-lf {dir}/key.pub").Split(' ')[1];
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so sshd
        // can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // sshd expects its privilege-separation directory to exist before it starts.
        Directory.CreateDirectory("/run/sshd");
        // -f /dev/null leaves sshd with only these options, -D keeps it in the foreground and -e
        // sends its log to standard error, which the next step reads.
        using var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd",
            $"-D -e -f /dev/null -h {dir}/key -p {port} -o ListenAddress=127.0.0.1 -o PidFile=none")
            { RedirectStandardError = true, UseShellExecute = false })!;
        try
        {
            // Blocking on the first log line waits until sshd is listening, so the first
            // connection does not race its start-up.
            Assert.StartsWith("Server listening", sshd.StandardError.ReadLine());

            var asked = new List<string>();
            var answer = false;
            // A new service is built for each attempt. The made-up user and wrong password make
            // every attempt that gets past the host-key check fail at authentication.
            async Task<string> DeployAsync()
            {
                var service = new LinuxSshDeployService { OnUnknownHostKey = (host, presented) => { asked.Add(presented); return answer; } };
                var request = new LinuxSshDeployService.DeployRequest { ServerIp = "127.0.0.1", Port = port, SshUser = "nobody-" + port, SshPassword = "wrong" };
                return (await service.DeployAsync(request)).Message;
            }

            // With answer false the prompt refuses the key, so nothing is stored for this host and
            // port.
            Assert.Equal("The identity of 127.0.0.1 was not confirmed.", await DeployAsync());
            Assert.Equal("", KnownSshHosts.Remembered("127.0.0.1", port));
            answer = true;
            // Once the prompt accepts, the key's fingerprint is stored and the login goes on far
            // enough to fail on the password.
            Assert.Equal("Authentication failed (wrong SSH user/password).", await DeployAsync());
            Assert.Equal(fingerprint, KnownSshHosts.Remembered("127.0.0.1", port));
            // The third attempt finds the stored fingerprint and skips the prompt, which is why
            // asked holds only the two earlier answers.
            Assert.Equal("Authentication failed (wrong SSH user/password).", await DeployAsync());
            Assert.Equal(new[] { fingerprint, fingerprint }, asked);

            // Replacing the stored fingerprint makes the presented key look changed. The service
            // returns the change explanation without prompting, so asked stays at two.
            KnownSshHosts.Remember("127.0.0.1", port, "SHA256:before");
            Assert.Equal(KnownSshHosts.ExplainChange("127.0.0.1", "SHA256:before", fingerprint), await DeployAsync());
            Assert.Equal(2, asked.Count);

            // With sshd gone the connection itself fails. The message starts with the host, the
            // port and a dash, followed by the error detail.
            sshd.Kill();
            sshd.WaitForExit();
            Assert.StartsWith($"Cannot connect to 127.0.0.1:{port} — ", await DeployAsync());
        }
        finally
        {
            // Kills sshd only if an assertion failed before the kill above.
            if (!sshd.HasExited) sshd.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TheWrittenSettingsReadBackInPhp()
    {
        // Verbatim string holding a single quote, double quotes, a $ variable, a backslash
        // followed by n, and a trailing backslash: characters that PHP string literals treat
        // specially.
        const string odd = @"o'brien ""$x"" \n\";
        var dir = TempFolder();
        File.WriteAllText(Path.Combine(dir, "db.php"), WindowsShareDeployService.BuildDbConfigPhp("127.0.0.1", 9, odd + "u", odd + "p", odd + "d"));
        File.WriteAllText(Path.Combine(dir, "agent_secret.php"), WindowsShareDeployService.BuildAgentSecretPhp(odd + "s"));
        File.WriteAllText(Path.Combine(dir, "install_token.php"), WindowsShareDeployService.BuildInstallTokenPhp(odd + "t"));
        // db.php is required inside a catch for PDOException, so one thrown while it runs does not
        // stop the echo. The seven values are printed one per line.
        File.WriteAllText(Path.Combine(dir, "read.php"),
            "<?php try { require 'db.php'; } catch (PDOException $e) {} require 'agent_secret.php'; require 'install_token.php';\n" +
            "echo implode(\"\\n\", [$host, $port, $user, $pass, $db, AGENT_API_SECRET, DA_INSTALL_TOKEN]);");

        // The odd text contains a backslash and an n, not a newline, so splitting the output on
        // newlines still gives seven values.
        Assert.Equal(new[] { "127.0.0.1", "9", odd + "u", odd + "p", odd + "d", odd + "s", odd + "t" },
            Run("php", $"{dir}/read.php").Split('\n'));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AWindowsShareDeployCopiesTheServerAndWritesItsSettings()
    {
        // A server of the mpr stand-in: its drive C: with DesktopServer, and its administrator.
        const string ip = "127.0.0.9";
        var state = TempFolder();
        // The previous value is kept so the finally block can restore it, including null for an
        // unset variable.
        var saved = Environment.GetEnvironmentVariable("ELRAVEL_WIN32_STATE");
        Environment.SetEnvironmentVariable("ELRAVEL_WIN32_STATE", state);
        // Creating DesktopServer/www under the c$ share and taking its parent yields the
        // DesktopServer folder. The empty manager executable and the admins line (user, tab,
        // password) describe a Windows server inside the state folder the environment variable
        // points at.
        var desktopServer = Directory.CreateDirectory(Path.Combine(state, "shares", ip, "c$", "DesktopServer", "www")).Parent!.FullName;
        File.WriteAllText(Path.Combine(desktopServer, "DesktopServerManager.exe"), "");
        File.WriteAllText(Path.Combine(state, "shares", ip, "admins"), "Administrator\tadmin-pw1\n");
        // Its web server (install.php is called at http://<ip>/) and a MySQL user with a password.
        const string db = "elravel_deploy_test";
        // Starts MariaDB only when its status check fails. The mysql user shares the database name
        // and gets all rights on that database.
        Run("sh", "-c \"service mariadb status >/dev/null || service mariadb start >/dev/null\"");
        Run("mysql", $"-e \"CREATE OR REPLACE USER {db}@localhost IDENTIFIED BY 'db-pw1'; GRANT ALL ON {db}.* TO {db}@localhost\"");
        using var php = Process.Start(new ProcessStartInfo("php", $"-S {ip}:80 -t {desktopServer}/www") { RedirectStandardError = true, UseShellExecute = false })!;
        try
        {
            // The built-in server's first stderr line ends in started once it is listening.
            Assert.EndsWith("started", php.StandardError.ReadLine());
            var request = new WindowsShareDeployService.DeployRequest
                { ServerIp = ip, AdminPassword = "admin-pw1", MysqlUser = db, MysqlPassword = "db-pw1", DatabaseName = db, FirstAdminPassword = "admin-pw1" };
            var result = await new WindowsShareDeployService().DeployAsync(request);

            var site = Path.Combine(desktopServer, "www", "elravel");
            var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PHP_Server");
            // The site goes in www/elravel, so the API URL is the server address followed by
            // /elravel.
            Assert.Equal((true, "Server deployed successfully.", $"http://{ip}/elravel"), (result.Success, result.Message, result.ApiUrl));
            // Every file of the bundled PHP_Server folder, at any depth, must appear at the same
            // relative path under the site.
            Assert.All(Directory.GetFiles(bundled, "*", SearchOption.AllDirectories), file => Assert.True(File.Exists(site + file.Substring(bundled.Length))));
            // The secret file must match exactly what the builder makes from the secret the deploy
            // reports. db.php must point at localhost on port 3306 with the requested credentials.
            Assert.Equal(WindowsShareDeployService.BuildAgentSecretPhp(result.ApiSecret!), File.ReadAllText(Path.Combine(site, "api", "agent_secret.php")));
            Assert.Equal(WindowsShareDeployService.BuildDbConfigPhp("localhost", 3306, db, "db-pw1", db), File.ReadAllText(Path.Combine(site, "api", "db.php")));
            // The install step ran against MySQL and left a first administrator named admin in the
            // new database.
            Assert.Equal("admin", Run("mysql", $"-N -e \"SELECT username FROM {db}.admins\""));
            // No folder named after the server address may be left at the file-system root; the
            // finally block removes one anyway.
            Assert.False(Directory.Exists("/" + ip));
        }
        finally
        {
            if (!php.HasExited) php.Kill();
            // Drops the database and user even when the deploy failed, then restores the
            // environment variable and deletes the state folder.
            Run("mysql", $"-e \"DROP DATABASE IF EXISTS {db}; DROP USER {db}@localhost\"");
            Environment.SetEnvironmentVariable("ELRAVEL_WIN32_STATE", saved);
            Run("rm", $"-rf /{ip} {state}");
        }
    }

    /// <summary>
    /// Invokes a private static method by name; a missing method throws here rather than failing an
    /// assertion.
    /// </summary>
    private static object? Call(Type service, string method, params object?[] arguments) =>
        service.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

    /// <summary>
    /// Both deploy services are checked against the same cases.
    /// </summary>
    private static readonly Type[] Services = { typeof(LinuxSshDeployService), typeof(WindowsShareDeployService) };

    /// <summary>
    /// Spaces and slashes are dropped, the .. parts and backslashes leave only etc, and input with
    /// no allowed character, or null, falls back to the name passed as the second argument.
    /// </summary>
    [Theory]
    [InlineData(" /My Site/ ", "MySite")]
    [InlineData(@"..\..\etc", "etc")]
    [InlineData("/", "elravel")]
    [InlineData(null, "elravel")]
    public void TheServerFolderNameKeepsLettersDigitsDashesAndUnderscores(string? typed, string expected)
    {
        foreach (var service in Services)
            Assert.Equal(expected, Call(service, "SanitizeFolder", typed, "elravel"));
    }

    /// <summary>
    /// The .git and .vs folders are skipped regardless of letter case and with either slash, as .VS
    /// shows, and so is the snapshots folder. A file merely named snapshots.php is uploaded.
    /// </summary>
    [Theory]
    [InlineData(".git/config", true)]
    [InlineData(@".VS\settings.json", true)]
    [InlineData("snapshots/screen.png", true)]
    [InlineData("api/snapshots.php", false)]
    [InlineData("install.php", false)]
    public void DevelopmentFoldersAndSnapshotsAreNotUploaded(string file, bool skipped)
    {
        foreach (var service in Services)
            Assert.Equal(skipped, Call(service, "ShouldSkip", file));
    }
}
