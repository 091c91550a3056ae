/*
 * Copies a local PHP_Server folder to a Linux host over SFTP, writes its database, agent-secret
 * and install-token PHP files, and can then call the uploaded install.php through an SSH port
 * forward. DeployAsync runs the steps in a fixed order: validate input, resolve paths, connect SSH
 * and SFTP clients that share one host-key check, create directories, upload, reset ownership and
 * modes through Sudo, then call the installer. Each step reports through Status and
 * OnProgressChanged. Failures end as a DeployResult built by Fail instead of as an exception.
 * LogBuffer is a separate bounded queue of LogEntry items that senders drain and put back when a
 * send fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Serilog;

namespace ElraVel.Core {
    // ============================================================================
    /// <summary>
    /// Deploys the bundled PHP API to a Linux web server over SSH/SFTP.
    /// Pure managed code (SSH.NET): it uploads files, writes config files,
    /// and runs the installer over HTTP through the SSH connection. No Windows service involved.
    /// </summary>
    public class LinuxSshDeployService {
        /// <summary>
        /// Input for one deployment. UseSudo controls both the sudo mkdir fallback and the
        /// ownership and mode passes. WebOwner receives the tree at the end. ManualApiSecret is
        /// used only when GenerateApiSecret is false and the value is non-empty. LocalPhpServerPath
        /// is used only if that directory exists.
        /// </summary>
        public class DeployRequest {
            public string ServerIp { get; set; } = "";
            public int    Port { get; set; } = 22;
            public string SshUser { get; set; } = "";
            public string SshPassword { get; set; } = "";

            public string   WebRoot { get; set; } = "/var/www/html";
            public string   WebSubFolder { get; set; } = "elravel";
            public bool     UseSudo { get; set; } = true;
            public string   WebOwner { get; set; } = "www-data";

            public string MysqlHost { get; set; } = "localhost";
            public int    MysqlPort { get; set; } = 3306;
            public string MysqlUser { get; set; } = "root";
            public string MysqlPassword { get; set; } = "";
            public bool   ImportDatabase { get; set; } = true;
            public string DatabaseName { get; set; } = "elravel_db";

            public string FirstAdminUser { get; set; } = "admin";
            public string FirstAdminPassword { get; set; } = "";

            public bool GenerateApiSecret { get; set; } = true;
            public string? ManualApiSecret { get; set; }
            public string? LocalPhpServerPath { get; set; }
        }

        /// <summary>
        /// On failure Fail sets only Success and Message. ApiUrl, ApiSecret and DashboardUrl are
        /// filled only on the success path.
        /// </summary>
        public class DeployResult {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string ApiUrl { get; set; }
            public string ApiSecret { get; set; }
            public string DashboardUrl { get; set; }
        }

        /// <summary>Status / phase text.</summary>
        public event Action<string>? OnStatusChanged;
        /// <summary>Progress 0-100 for the progress bar.</summary>
        public event Action<int>? OnProgressChanged;

        /// <summary>
        /// Asked when the server's host key was never seen before. Receives the address and the
        /// host key's fingerprint; return true once it has been verified out of band.
        /// </summary>
        public Func<string, string, bool>? OnUnknownHostKey { get; set; }

        /// <summary>
        /// The outer catches turn cancellation and any other exception into a failed result.
        /// Returns from inside the inner try still pass through the finally that disconnects both
        /// clients.
        /// </summary>
        public async Task<DeployResult> DeployAsync(DeployRequest req, CancellationToken ct = default) {
            var result = new DeployResult();
            try {
                if (string.IsNullOrWhiteSpace(req.ServerIp)) { return Fail(result, "Server IP is required."); }
                if (string.IsNullOrWhiteSpace(req.SshUser)) { return Fail(result, "SSH user is required."); }
                if (string.IsNullOrEmpty(req.SshPassword)) { return Fail(result, "SSH password is required."); }

                // Source = the local PHP_Server folder.
                string localRoot = ResolveLocalPhpServerPath(req.LocalPhpServerPath);
                if (!Directory.Exists(localRoot)) { return Fail(result, "Local PHP_Server folder not found: " + localRoot); }

                // Keeps only letters, digits, '_' and '-', so the folder becomes one path segment
                // for both the remote path and apiUrl. For example, " /my app!/ " becomes "myapp".
                // Input with none of those characters falls back to "elravel".
                string subFolder = SanitizeFolder(req.WebSubFolder, "elravel");
                string remoteRoot = JoinUnix(req.WebRoot, subFolder);

                // Uses a generated 48-character secret unless the caller turned generation off and
                // supplied a non-empty manual value.
                string apiSecret = req.GenerateApiSecret || string.IsNullOrEmpty(req.ManualApiSecret)
                    ? GenerateRandomSecret(48)
                    : req.ManualApiSecret;

                var authMethod = new PasswordAuthenticationMethod(req.SshUser, req.SshPassword);
                // Both clients share this ConnectionInfo, so they log in with the same password
                // and the same 15-second connect timeout.
                var connInfo = new ConnectionInfo(req.ServerIp, req.Port, req.SshUser, authMethod) {
                    Timeout = TimeSpan.FromSeconds(15)
                };

                Status($"Connecting to ssh://{req.SshUser}@{req.ServerIp}:{req.Port} ...");

                using var ssh = new SshClient(connInfo);
                using var sftp = new SftpClient(connInfo);

                // Host-key verification: trust on first use, remembered per host and port.
                string? hostKeyProblem = null;
                // Attached to both clients, so it runs for each connection. It stores the reason
                // for refusing a key in hostKeyProblem. The catch filters below read that value so
                // the user sees the host-key reason instead of a generic authentication or socket
                // error.
                void handleHostKey(object? s, Renci.SshNet.Common.HostKeyEventArgs e) {
                    var presented = KnownSshHosts.Fingerprint(e.HostKey);
                    var remembered = KnownSshHosts.Remembered(req.ServerIp, req.Port);
                    switch (KnownSshHosts.Check(remembered, presented)) {
                        case KnownSshHosts.Verdict.Known:
                            e.CanTrust = true;
                            return;
                        case KnownSshHosts.Verdict.Changed:
                            // The remembered fingerprint differs from the presented one, so the
                            // key is refused and the explanation is kept for the result message.
                            hostKeyProblem = KnownSshHosts.ExplainChange(req.ServerIp, remembered!, presented);
                            e.CanTrust = false;
                            return;
                        default:
                            // For an unknown host with no callback attached, the answer is false
                            // and the key is refused. Only an accepted fingerprint is stored for
                            // this address and port.
                            bool accepted = OnUnknownHostKey?.Invoke(req.ServerIp, presented) ?? false;
                            if (accepted) { KnownSshHosts.Remember(req.ServerIp, req.Port, presented); }
                            else hostKeyProblem = $"The identity of {req.ServerIp} was not confirmed.";
                            e.CanTrust = accepted;
                            return;
           }
                }

                ssh.HostKeyReceived += handleHostKey;  sftp.HostKeyReceived += handleHostKey;
                // Connect is synchronous, so it runs on a pool thread. SSH connects before SFTP,
                // and a key refused by the handler makes the connect attempt fail.
                try { await Task.Run(() => { ssh.Connect(); sftp.Connect(); }).ConfigureAwait(false); }
                catch (Renci.SshNet.Common.SshAuthenticationException) when (hostKeyProblem == null) { return Fail(result, "Authentication failed (wrong SSH user/password)."); }
                catch (SocketException e) when (hostKeyProblem == null)          { return Fail(result, $"Cannot connect to {req.ServerIp}:{req.Port} — {e.Message}"); }
                catch (Exception e)          { return Fail(result, hostKeyProblem ?? "SSH connect failed: " + e.Message); }
                // Fails if a host-key problem was recorded even though both connects returned.
                if (hostKeyProblem != null) { return Fail(result, hostKeyProblem); }
                Status("Connected.");

                try {
                    // 1) Prepare remote directories (with sudo since /var/www/html is root-owned).
                    Status("Preparing remote directory ...");
                    // Both the deployment folder and its snapshots folder are created before
                    // upload, because ShouldSkip never uploads anything under snapshots/.
                    EnsureDir(ssh, sftp, req, remoteRoot);
                    EnsureDir(ssh, sftp, req, JoinUnix(remoteRoot, "snapshots"));
                    if (req.UseSudo) {
                        // Gives the tree to the SSH user first, so the SFTP session, which writes
                        // as that user, can create and overwrite files under a root-owned web
                        // root. Ownership moves to WebOwner after the upload.
                        Sudo(ssh, req, $"chown -R '{ShellEscape(req.SshUser)}' '{ShellEscape(remoteRoot)}'");
                    }

                    // 2) Upload all files (recursive SFTP upload).
                    Status("Uploading PHP files ...");
                    UploadDirectory(sftp, localRoot, remoteRoot, ct);
                    // The upload covers 0–80 of the progress bar, and the later steps mark 82, 90
                    // and 100.
                    OnProgressChanged?.Invoke(82);

                    // 3) Write api/db.php and api/agent_secret.php.
                    Status("Writing api/db.php and api/agent_secret.php ...");
                    string remoteApi = JoinUnix(remoteRoot, "api");
                    EnsureDir(ssh, sftp, req, remoteApi);

                    // Reuses the builders in WindowsShareDeployService for db.php,
                    // agent_secret.php and install_token.php.
                    string dbPhp = WindowsShareDeployService.BuildDbConfigPhp(
                        req.MysqlHost, req.MysqlPort, req.MysqlUser, req.MysqlPassword, req.DatabaseName);
                    UploadString(sftp, JoinUnix(remoteApi, "db.php"), dbPhp);

                    string agentPhp = WindowsShareDeployService.BuildAgentSecretPhp(apiSecret);
                    UploadString(sftp, JoinUnix(remoteApi, "agent_secret.php"), agentPhp);

                    // The same token is written to install_token.php here and sent in the
                    // installer request body.
                    string installToken = WindowsShareDeployService.NewInstallToken();
                    UploadString(sftp, JoinUnix(remoteApi, "install_token.php"),
                        WindowsShareDeployService.BuildInstallTokenPhp(installToken));

                    // 4) Re-assert ownership/permissions over everything we uploaded.
                    Status("Fixing permissions ...");
                    if (req.UseSudo) {
                        string owner = ShellEscape(req.WebOwner);
                        string dir = ShellEscape(remoteRoot);
                        // Runs after every upload and config write, so files created by the SFTP
                        // user end up owned by WebOwner, with directories at 755 and files at 644.
                        Sudo(ssh, req, $"chown -R '{owner}':'{owner}' '{dir}'");
                        Sudo(ssh, req, $"find '{dir}' -type d -exec chmod 755 {{}} +");
                        Sudo(ssh, req, $"find '{dir}' -type f -exec chmod 644 {{}} +");
                        // Runs after the 755 pass, so snapshots and everything under it stay
                        // group-writable.
                        Sudo(ssh, req, $"chmod -R 775 '{dir}/snapshots'");
                    }

                    OnProgressChanged?.Invoke(90);
                    // The public URL uses plain http and the server address with no port. The
                    // installer call below goes through the tunnel instead.
                    string apiUrl = $"http://{req.ServerIp}/{subFolder}";

                    // 5) Initialize DB via the installer.
                    if (req.ImportDatabase) {
                        Status("Running install.php (initialize MySQL & first admin) ...");
                        using var tunnel = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", 80);
                        ssh.AddForwardedPort(tunnel);
                        tunnel.Start();
                        var installResult = await CallInstallerAsync($"http://127.0.0.1:{tunnel.BoundPort}/{subFolder}", req, installToken, ct).ConfigureAwait(false);
                        // Returning here still runs the finally below, which disconnects both
                        // clients.
                        if (!installResult.ok) {
                            return Fail(result, "Installer failed: " + installResult.message);
                        }
                        Status("Database initialized successfully.");
                    } else {
                        Status("Skipped database import (per user choice).");
                    }

                    OnProgressChanged?.Invoke(100);
                    Status("Deployment complete.");

                    result.Success = true;
                    result.ApiUrl = apiUrl;
                    result.ApiSecret = apiSecret;
                    result.DashboardUrl = apiUrl + "/admin.php";
                    result.Message = "Server deployed successfully via SSH/SFTP.";
                    return result;
                }
                finally {
                    // Disconnect errors are swallowed so they cannot replace the result being
                    // returned.
                    try { sftp.Disconnect(); } catch { }
                    try { ssh.Disconnect(); } catch { }
                }
            }
            catch (OperationCanceledException) { return Fail(result, "Deployment cancelled."); }
            catch (Exception ex) {
                // Any other exception, including the InvalidOperationException that Sudo throws,
                // becomes a failed result carrying its message.
                Log.Error(ex, "SSH deployment failed");
                return Fail(result, ex.Message);
            }
        }

        // ------------------------------------------------------------------ helpers

        private void UploadDirectory(SftpClient sftp, string localRoot, string remoteRoot, CancellationToken ct) {
            // Creates the target root first, so an empty source still leaves the folder in place.
            // With no files, no progress events are raised.
            EnsureSftpDir(sftp, remoteRoot);

            // Lists the whole tree before uploading so the total is known for the percentage.
            var allFiles = new List<string>(Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories));
            int total = allFiles.Count;
            if (total == 0) { return; }
            int done = 0;
            foreach (var local in allFiles) {
                ct.ThrowIfCancellationRequested();
                // Relative paths use '/' so they can be joined onto the Unix remote root; for
                // example, api\db.php becomes api/db.php.
                string rel = Path.GetRelativePath(localRoot, local).Replace('\\', '/');

                // Skip git/dev artifacts that have no place on a server.
                if (ShouldSkip(rel)) { done++; continue; }

                string remote = JoinUnix(remoteRoot, rel);
                string remoteDir = ParentUnix(remote);
                EnsureSftpDir(sftp, remoteDir);

                using (var fs = File.OpenRead(local)) {
                    // The true argument overwrites an existing remote file, so a redeploy replaces
                    // earlier uploads.
                    sftp.UploadFile(fs, remote, true);
                }

                done++;
                // Skipped files also count toward done, so progress still reaches 80 at the end.
                // Example with 10 files: after the fifth, 5/10×80 = 40.
                int pct = (int)((double)done / total * 80);
                OnProgressChanged?.Invoke(pct);
                // Sends status text for every fifth file and for the last one, which limits event
                // and log volume.
                if (done % 5 == 0 || done == total) { Status($"Uploaded {done}/{total}: {rel}"); }
            }
        }

        private static void UploadString(SftpClient sftp, string remotePath, string content) {
            string dir = ParentUnix(remotePath);
            EnsureSftpDir(sftp, dir);
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
            sftp.UploadFile(ms, remotePath, true);
        }

        private static void EnsureSftpDir(SftpClient sftp, string remotePath) {
            // Recursion stops at the root or an empty path, since ParentUnix returns "/" for
            // top-level paths.
            if (string.IsNullOrEmpty(remotePath) || remotePath == "/") { return; }
            if (sftp.Exists(remotePath)) { return; }

            // Create parents first, then this dir. Ignore races (already exists / permission denied for deep dirs).
            string parent = ParentUnix(remotePath);
            if (!string.IsNullOrEmpty(parent) && parent != "/") {
                // Recurses before creating this directory, so parents are created from the top
                // down.
                if (!sftp.Exists(parent)) { EnsureSftpDir(sftp, parent); }
            }
            // Creation failures are swallowed here. Callers that need to know must check Exists
            // afterwards, as EnsureDir does.
            try { sftp.CreateDirectory(remotePath); }
            // Swallow "already exists" (race) and permission errors on dirs we can't create directly —
            // we'll chmod/chown the whole tree with sudo at the end anyway.
            catch (Renci.SshNet.Common.SftpPermissionDeniedException) { }
            catch (Renci.SshNet.Common.SshException) { }
        }

        private void EnsureDir(SshClient ssh, SftpClient sftp, DeployRequest req, string remotePath) {
            // Tries SFTP first. If the directory still does not exist, or the check threw, it
            // falls back to sudo mkdir -p when UseSudo is set. Without sudo, a failure is not
            // reported here.
            try { EnsureSftpDir(sftp, remotePath); if (sftp.Exists(remotePath)) { return; } }
            catch { }
            if (req.UseSudo) { Sudo(ssh, req, $"mkdir -p '{ShellEscape(remotePath)}'"); }
        }

        private void Sudo(SshClient ssh, DeployRequest req, string command) {
            // Pipes the password to sudo -S, and -p '' blanks the prompt so it does not mix into
            // the output. The command is escaped again for the outer single quotes of bash -lc, so
            // values inside it must already be escaped once, as callers do with ShellEscape.
            string full = $"echo '{ShellEscape(req.SshPassword)}' | sudo -S -p '' bash -lc '{ShellEscape(command)}'";
            using var cmd = ssh.CreateCommand(full);
            cmd.CommandTimeout = TimeSpan.FromMinutes(2);
            string output = cmd.Execute();
            // A non-zero exit throws with stderr, or with stdout when stderr is empty, cut to 300
            // characters. DeployAsync's outer catch turns that into the failure message.
            if (cmd.ExitStatus != 0) {
                string err = string.IsNullOrEmpty(cmd.Error) ? output : cmd.Error;
                throw new InvalidOperationException("sudo failed: " + Truncate(err, 300));
            }
        }

        private async Task<(bool ok, string message)> CallInstallerAsync(string baseUrl, DeployRequest req, string installToken, CancellationToken ct) {
            // Sets a two-minute limit for the whole request. Hitting it cancels the request
            // without cancelling ct, so the filter below reports it as an unreachable server.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // Serialized with these snake_case property names as the JSON keys.
            var body = new {
                install_token = installToken,
                mysql_host = req.MysqlHost,
                mysql_port = req.MysqlPort,
                mysql_user = req.MysqlUser,
                mysql_password = req.MysqlPassword,
                database_name = req.DatabaseName,
                first_admin_user = req.FirstAdminUser,
                first_admin_password = req.FirstAdminPassword
            };
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            try {
                var resp = await http.PostAsync(baseUrl.TrimEnd('/') + "/install.php", content, ct).ConfigureAwait(false);
                string respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A non-success status returns its code and the start of the body without trying
                // to parse it.
                if (!resp.IsSuccessStatusCode) {
                    return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(respBody, 300)}");
                }
                try {
                    using var doc = JsonDocument.Parse(respBody);
                    // ok is true only when the property exists and holds JSON true. A non-boolean
                    // value makes GetBoolean throw, which lands in the catch below as an
                    // unexpected response. The message falls back to the raw body.
                    bool ok = doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
                    string? msg = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
                    return (ok, msg ?? respBody);
                } catch {
                    return (false, "Unexpected installer response: " + Truncate(respBody, 300));
                }
            } catch (Exception ex) when (!ct.IsCancellationRequested) {
                // When ct was cancelled, the filter lets the exception propagate, so DeployAsync
                // reports cancellation instead of an unreachable server.
                return (false, $"Cannot reach {baseUrl}/install.php — make sure Apache/Nginx is running. ({ex.Message})");
            }
        }

        /// <summary>
        /// Paths are lower-cased, so .GIT/ and .Vs/ match as well. Matching is by prefix of the
        /// relative path, so only top-level folders with these names are skipped.
        /// </summary>
        private static bool ShouldSkip(string relativePath) {
            string p = relativePath.Replace('\\', '/').ToLowerInvariant();
            if (p.StartsWith(".git/")) { return true; }
            if (p.StartsWith(".vs/")) { return true; }
            if (p.StartsWith("snapshots/")) { return true; } // server recreates its own writable folder
            return false;
        }

        /// <summary>
        /// Trims slashes at the join so exactly one separates the parts: "/var/www/html/" and
        /// "/elravel" give "/var/www/html/elravel". An empty left part gives "/elravel".
        /// </summary>
        private static string JoinUnix(string a, string b) {
            string left = (a ?? "").TrimEnd('/');
            string right = (b ?? "").TrimStart('/');
            return string.IsNullOrEmpty(left) ? "/" + right : left + "/" + right;
        }

        /// <summary>
        /// Returns everything before the last slash: "/var/www" gives "/var", while "/var" and a
        /// path without any slash both give "/".
        /// </summary>
        private static string ParentUnix(string path) {
            int i = path.LastIndexOf('/');
            return i <= 0 ? "/" : path.Substring(0, i);
        }

        /// <summary>
        /// Each single quote becomes '\'' which closes the quoted string, adds an escaped quote and
        /// reopens it. The result is meant to be placed between single quotes.
        /// </summary>
        private static string ShellEscape(string s) => (s ?? "").Replace("'", "'\\''");
        /// <summary>
        /// Adds "..." only when the text was cut, so the result can be n + 3 characters long. Null
        /// or empty input gives "".
        /// </summary>
        private static string Truncate(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n) + "...");

        /// <summary>
        /// Checks, in order, a caller path that exists, then PHP_Server beside the executable, then
        /// PHP_Server a few parent directories above the base directory. When none exists it
        /// returns the path beside the executable, so DeployAsync's error message names that
        /// location.
        /// </summary>
        private static string ResolveLocalPhpServerPath(string? overridePath) {
            if (!string.IsNullOrWhiteSpace(overridePath) && Directory.Exists(overridePath)) {
                return overridePath;
            }
            // Default: PHP_Server folder next to the exe.
            string publishDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PHP_Server");
            if (Directory.Exists(publishDir)) { return publishDir; }
            // Dev fallback.
            try {
                string? ancestor = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName;
                if (ancestor != null) {
                    string cand = Path.Combine(ancestor, "PHP_Server");
                    if (Directory.Exists(cand)) return cand;
                }
            } catch {}
            return publishDir;
        }

        private static string SanitizeFolder(string folder, string fallback) {
            if (string.IsNullOrWhiteSpace(folder)) { return fallback; }
            var sb = new StringBuilder(folder.Length);
            string f = folder.Trim().Trim('/').Trim('\\');
            foreach (char c in f) {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') { sb.Append(c); }
            }
            string result = sb.ToString();
            return result.Length > 0 ? result : fallback;
        }

        private static string GenerateRandomSecret(int byteLen) {
            // 48 random bytes encode to 64 Base64 characters with no '=' padding, since 48 is a
            // multiple of 3. Removing '+' and '/' leaves letters and digits, and Math.Min(48, 64)
            // keeps the first 48.
            byte[] b = System.Security.Cryptography.RandomNumberGenerator.GetBytes(byteLen);
            return Convert.ToBase64String(b).Replace("+", "").Replace("/", "").Replace("=", "")
                .Substring(0, Math.Min(byteLen, 64));
        }

        /// <summary>
        /// Sends every phase message to the log and to OnStatusChanged, on whichever thread is
        /// running that step.
        /// </summary>
        private void Status(string s) {
            Log.Information("[SshDeploy] {Status}", s);
            OnStatusChanged?.Invoke(s);
        }

        /// <summary>
        /// Changes and returns the caller's result object, so each failure path can be a single
        /// return statement.
        /// </summary>
        private static DeployResult Fail(DeployResult r, string msg) {
            r.Success = false;
            r.Message = msg;
            Log.Warning("[SshDeploy] FAILED: {Msg}", msg);
            return r;
        }
    }

    // ============================================================================
    // Local outbound-log buffer. Process-wide and thread-safe.
    // ============================================================================
    public static class LogBuffer {
        /// <summary>
        /// Upper bound on buffered entries. Once it is reached, each new entry pushes out the
        /// oldest ones.
        /// </summary>
        public const int MaxBufferSize = 5000;
        private static readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> Queue =
            new System.Collections.Concurrent.ConcurrentQueue<LogEntry>();

        public static void Enqueue(LogEntry log) {
            // Drops entries before adding, so the new entry is kept and the oldest entries are
            // lost first.
            while (Queue.Count >= MaxBufferSize) { Queue.TryDequeue(out _); } // drop oldest
            Queue.Enqueue(log);
        }

        public static List<LogEntry> DequeueAll() {
            var result = new List<LogEntry>();
            // Drains until the queue reports empty, so entries added at the same time may or may
            // not be included.
            while (Queue.TryDequeue(out var l)) { result.Add(l); }
            return result;
        }

        /// <summary>Put logs back in the queue when a send attempt failed.</summary>
        public static void Requeue(List<LogEntry> logs) {
            // Goes through Enqueue, so returned entries land behind anything logged in the
            // meantime and may push out older entries when the buffer is full.
            foreach (var l in logs) { Enqueue(l); }
        }

        public static int Count => Queue.Count;
    }
}
