using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace ElraVel.Core;

/// <summary>
/// Installs the ElraVel API on a Windows Server running DesktopServer / Apache via
/// the standard Windows administrative share (<c>\\&lt;server&gt;\C$</c>). The actual
/// server does not need WinRM/PSExec — only its <c>C$</c> share must be reachable and
/// the chosen username/password is a local administrator on it.
///
/// What gets written on the remote host:
///   • <c>&lt;DriveLetter&gt;:\DesktopServer\www\&lt;folder&gt;\</c> — full copy of
///     PHP_Server/ (structure intact, so the API URLs keep working).
///   • <c>...\api\db.php</c>           — mysqli credentials.
///   • <c>...\api\agent_secret.php</c> — the shared secret the .exe agents must use.
/// </summary>
public class WindowsShareDeployService
{
    private const int RESOURCETYPE_DISK = 0x00000001;
    private const int CONNECT_TEMPORARY = 0x00000004;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(
        [In] NETRESOURCE netResource,
        [In, MarshalAs(UnmanagedType.LPWStr)] string? password,
        [In, MarshalAs(UnmanagedType.LPWStr)] string? username,
        [In] int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(
        [In, MarshalAs(UnmanagedType.LPWStr)] string? name,
        [In] int flags,
        [In, MarshalAs(UnmanagedType.Bool)] bool force);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class NETRESOURCE
    {
        public int dwScope;            // DWORD
        public int dwType;             // DWORD
        public int dwDisplayType;      // DWORD
        public int dwUsage;            // DWORD
        public string lpLocalName;     // LPTSTR
        public string lpRemoteName;    // LPTSTR
        public string lpComment;       // LPTSTR
        public string lpProvider;      // LPTSTR
    }

    public event Action<string>? OnStatusChanged;
    public event Action<int>? OnProgressChanged;   // 0..100

    /// <summary>
    /// Runs the full deployment, reporting progress through <see cref="OnStatusChanged"/>
    /// and <see cref="OnProgressChanged"/>.
    /// </summary>
    public async Task<DeployResult> DeployAsync(DeployRequest req, CancellationToken ct = default)
    {
        var result = new DeployResult();
        try
        {
            if (string.IsNullOrWhiteSpace(req.ServerIp))
                return Fail(result, "Server IP is required.");

            var localSrc = ResolveLocalPhpServerPath(req.LocalPhpServerPath);
            if (!Directory.Exists(localSrc))
                return Fail(result, $"Local PHP_Server folder not found: {localSrc}");

            var webSub = SanitizeFolder(req.WebSubFolder, "elravel");

            // Decide which API secret to install.
            var apiSecret = req.GenerateApiSecret || string.IsNullOrEmpty(req.ManualApiSecret)
                ? GenerateRandomSecret(48)
                : req.ManualApiSecret!;

            var remoteShare = $@"\\{req.ServerIp}\c$";
            Status($"Connecting to admin share {remoteShare} ...");
            // Explicit credentials authenticate as the typed account; passing "" would fall
            // back to the connecting (domain-joined) user instead of the entered credentials.
            ConnectShare(remoteShare, req.AdminUser, req.AdminPassword);

            try
            {
                // DesktopServer root. Anything from req.CustomWebRoot wins; otherwise we
                // probe C/D/E for a DesktopServer install.
                string desktopServerRoot;
                if (!string.IsNullOrWhiteSpace(req.CustomWebRoot))
                {
                    var unc = ConvertLocalPathToUnc(req.CustomWebRoot!, req.ServerIp);
                    Status($"Using custom web root: {unc}");
                    desktopServerRoot = Path.Combine(unc, webSub);
                }
                else
                {
                    Status("Looking for DesktopServer installation ...");
                    var detected = DetectDesktopServerRoot(req.ServerIp);
                    if (detected is null)
                        return Fail(result, "Cannot find DesktopServer on the server. Make sure DesktopServer is installed on C:\\DesktopServer, D:\\DesktopServer or E:\\DesktopServer, or use \"Windows + custom folder\" target type and specify the web root manually.");
                    Status($"Found DesktopServer at: {detected}");
                    desktopServerRoot = Path.Combine(detected, "www", webSub);
                }

                Directory.CreateDirectory(desktopServerRoot);

                Status("Copying PHP files ...");
                CopyDirectory(localSrc, desktopServerRoot, ct);

                // Create empty snapshot store so recording never fails on first use.
                Status("Preparing data folders (snapshots) ...");
                Directory.CreateDirectory(Path.Combine(desktopServerRoot, "snapshots"));

                Status("Writing database connection (api/db.php) ...");
                WriteDbConfig(desktopServerRoot, req.MysqlHost, req.MysqlPort, req.MysqlUser, req.MysqlPassword, req.DatabaseName);

                Status("Writing agent shared secret (api/agent_secret.php) ...");
                WriteAgentSecret(desktopServerRoot, apiSecret);

                // The token that gates install.php. Generate it here and place it on the
                // web server BEFORE calling the endpoint.
                var installToken = NewInstallToken();
                WriteInstallToken(desktopServerRoot, installToken);
                OnProgressChanged?.Invoke(85);

                var baseUrl = $"http://{req.ServerIp}/{webSub}";

                if (req.ImportDatabase)
                {
                    Status("Running install.php (initialize MySQL & first admin) ...");
                    var installResult = await CallInstallerAsync(baseUrl, req, installToken, ct).ConfigureAwait(false);
                    if (!installResult.ok)
                        return Fail(result, $"Installer failed: {installResult.message}");
                    Status("Database initialized successfully.");
                }
                else
                {
                    Status("Skipped database import (per user choice).");
                }

                OnProgressChanged?.Invoke(100);
                Status("Deployment complete.");

                result.Success      = true;
                result.ApiUrl       = baseUrl;
                result.ApiSecret    = apiSecret;
                result.DashboardUrl = $"{baseUrl}/admin.php";
                result.Message      = "Server deployed successfully.";
                return result;
            }
            finally
            {
                try { WNetCancelConnection2(remoteShare, 0, force: true); } catch { }
            }
        }
        catch (OperationCanceledException) { return Fail(result, "Deployment cancelled."); }
        catch (Exception ex)
        {
            Log.Error(ex, "Server deployment failed");
            return Fail(result, ex.Message);
        }
    }

    /// <summary>
    /// Connects <paramref name="user"/> to the remote admin share with Win32
    /// WNetAddConnection2 so the credentials authenticate as THAT account (Administrator).
    /// </summary>
    private void ConnectShare(string remoteName, string user, string password)
    {
        // Drop any stale/incompatible existing connection first — otherwise WNetAddConnection2
        // fails with 1219 ("multiple connections not allowed") or keeps the wrong identity.
        try { WNetCancelConnection2(remoteName, 0, force: true); } catch { }

        var nr = new NETRESOURCE
        {
            dwType       = RESOURCETYPE_DISK,
            lpRemoteName = remoteName
        };

        // Qualify a bare account name with the server/domain the connection targets.
        var qualifiedUser = user.Contains('\\') || user.Contains('@')
            ? user
            : ExtractHost(remoteName) + "\\" + user;

        int rc = WNetAddConnection2(nr, password, qualifiedUser, CONNECT_TEMPORARY);
        if (rc != 0)
            throw new InvalidOperationException(BuildShareErrorMessage(rc, remoteName));
    }

    private static string ExtractHost(string unc)
    {
        var trimmed = unc.TrimStart('\\');
        var idx = trimmed.IndexOf('\\');
        return idx > 0 ? trimmed[..idx] : trimmed;
    }

    private static string BuildShareErrorMessage(int rc, string remoteName) => rc switch
    {
        5    => $"Access denied to {remoteName}. The username/password is wrong, or the user is not a local administrator on the server.",
        53   => $"Network path not found: {remoteName}. Check the IP and that the server is online.",
        67   => $"Network name cannot be found: {remoteName}.",
        86   => $"Wrong password for {remoteName}.",
        1219 => $"Multiple connections to {remoteName} not allowed. Sign out other shares to this server, then retry.",
        1326 => "Logon failure. Wrong username or password (or admin share C$ is disabled on the server).",
        1331 => "The account is currently disabled on the server.",
        _    => $"Cannot mount {remoteName} (Win32 error {rc}). Make sure File & Printer Sharing is enabled and the user is a local admin."
    };

    private static string? DetectDesktopServerRoot(string serverIp)
    {
        var drives = new[] { 'c', 'd', 'e' };
        foreach (var d in drives)
        {
            var candidate = $@"\\{serverIp}\{d}$\DesktopServer";
            try
            {
                if (Directory.Exists(Path.Combine(candidate, "www")) &&
                    File.Exists(Path.Combine(candidate, "DesktopServerManager.exe")))
                    return candidate;
            }
            catch { /* share may be offline; try next drive */ }
        }
        return null;
    }

    private void CopyDirectory(string source, string destination, CancellationToken ct)
    {
        var allFiles = new List<string>(Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories));
        int total = allFiles.Count;
        if (total == 0) return;

        int copied = 0;
        foreach (var file in allFiles)
        {
            ct.ThrowIfCancellationRequested();

            var rel = Path.GetRelativePath(source, file);
            if (ShouldSkip(rel)) { copied++; continue; }

            var dest = Path.Combine(destination, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
            File.Copy(file, dest, overwrite: true);
            copied++;

            int pct = (int)((double)copied / total * 80);   // 0..80% during copy
            OnProgressChanged?.Invoke(pct);
            if (copied % 5 == 0 || copied == total)
                Status($"Copied {copied}/{total}: {rel}");
        }
    }

    private static bool ShouldSkip(string relativePath)
    {
        // Skip VCS folders and the snapshot dir (server creates it lazily, and writing
        // to it from the source machine could overwrite whatever was already there).
        var norm = relativePath.Replace('\\', '/').ToLowerInvariant();
        if (norm.StartsWith(".git/")) return true;
        if (norm.StartsWith(".vs/"))  return true;
        if (norm.StartsWith("snapshots/")) return true;  // captured screenshots stay on the server
        return false;
    }

    /// <summary>
    /// Builds the file that <c>api/db.php</c> expects on the server.
    /// </summary>
    public static string BuildDbConfigPhp(string host, int port, string user, string password, string dbName)
    {
        return "<?php\n" +
               "// Auto-generated by ElraVel deployer. Do not edit unless you know what you are doing.\n" +
               $"$host = '{PhpEscape(host)}';\n" +
               $"$port = {port};\n" +
               $"$db   = '{PhpEscape(dbName)}';\n" +
               $"$user = '{PhpEscape(user)}';\n" +
               $"$pass = '{PhpEscape(password)}';\n" +
               "$charset = 'utf8mb4';\n" +
               "\n" +
               "$dsn = \"mysql:host=$host;port=$port;dbname=$db;charset=$charset\";\n" +
               "$options = [\n" +
               "    PDO::ATTR_ERRMODE            => PDO::ERRMODE_EXCEPTION,\n" +
               "    PDO::ATTR_DEFAULT_FETCH_MODE => PDO::FETCH_ASSOC,\n" +
               "    PDO::ATTR_EMULATE_PREPARES   => false,\n" +
               "];\n" +
               "\n" +
               "try {\n" +
               "     $pdo = new PDO($dsn, $user, $pass, $options);\n" +
               "} catch (\\PDOException $e) {\n" +
               "     throw new \\PDOException($e->getMessage(), (int)$e->getCode());\n" +
               "}\n";
    }

    public static string BuildAgentSecretPhp(string secret)
    {
        return "<?php\n" +
               "// Auto-generated by ElraVel deployer.\n" +
               "// MUST match the value stored in Setup -> API Secret on each Windows agent.\n" +
               "if (!defined('AGENT_API_SECRET')) {\n" +
               $"    define('AGENT_API_SECRET', '{PhpEscape(secret)}');\n" +
               "}\n";
    }

    private static void WriteDbConfig(string targetDir, string host, int port, string user, string password, string dbName)
    {
        var apiDir = Path.Combine(targetDir, "api");
        Directory.CreateDirectory(apiDir);
        var content = BuildDbConfigPhp(host, port, user, password, dbName);
        File.WriteAllText(Path.Combine(apiDir, "db.php"), content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private static void WriteAgentSecret(string targetDir, string secret)
    {
        var apiDir = Path.Combine(targetDir, "api");
        Directory.CreateDirectory(apiDir);
        var content = BuildAgentSecretPhp(secret);
        File.WriteAllText(Path.Combine(apiDir, "agent_secret.php"), content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// 32 random bytes, hex-encoded (64 chars) — sent to install.php and written to
    /// <c>api/install_token.php</c> just before the request.
    /// </summary>
    public static string NewInstallToken()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                  .ToLowerInvariant();

    public static string BuildInstallTokenPhp(string token)
    {
        return "<?php\n" +
               "// Written by the deployer immediately before calling install.php, and deleted by it.\n" +
               "// Its presence is what says an installation is expected right now.\n" +
               $"const DA_INSTALL_TOKEN = '{PhpEscape(token)}';\n";
    }

    private static void WriteInstallToken(string targetDir, string token)
    {
        var apiDir = Path.Combine(targetDir, "api");
        Directory.CreateDirectory(apiDir);
        var content = BuildInstallTokenPhp(token);
        File.WriteAllText(Path.Combine(apiDir, "install_token.php"), content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Escapes a string for embedding inside a single-quoted PHP literal. Backslashes
    /// and single quotes are the only characters that need escaping inside ' '.
    /// </summary>
    public static string PhpEscape(string? s)
        => (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// "C:\xxx" or "E:\DesktopServer" → "\\server\c$\xxx". If the path is already UNC,
    /// it's returned as-is.
    /// </summary>
    private static string ConvertLocalPathToUnc(string localPath, string serverIp)
    {
        var normalized = (localPath ?? "").Trim().Replace('/', '\\');
        if (normalized.StartsWith(@"\\")) return normalized;          // already UNC
        if (normalized.Length >= 2 && normalized[1] == ':')
        {
            var drive = char.ToLowerInvariant(normalized[0]);
            var rest  = normalized.Length > 2 ? normalized[2..].TrimStart('\\') : "";
            return string.IsNullOrEmpty(rest)
                ? $@"\\{serverIp}\{drive}$"
                : $@"\\{serverIp}\{drive}$\{rest}";
        }
        // Fallback: assume it's a path relative to C:\
        return @"\\" + serverIp + @"\c$\" + normalized.TrimStart('\\');
    }

    private async Task<(bool ok, string message)> CallInstallerAsync(string baseUrl, DeployRequest req, string installToken, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            installToken,  // matches the api/install_token.php the deployer just placed
            host         = req.MysqlHost,
            port         = req.MysqlPort,
            user         = req.MysqlUser,
            pass         = req.MysqlPassword,
            db           = req.DatabaseName,
            admin_user   = req.FirstAdminUser,
            admin_pass   = req.FirstAdminPassword,
        });
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        string body;
        try
        {
            resp = await http.PostAsync($"{baseUrl.TrimEnd('/')}/install.php", content, ct).ConfigureAwait(false);
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (false, $"Cannot reach {baseUrl}/install.php — make sure Apache is running. ({ex.Message})");
        }

        if (!resp.IsSuccessStatusCode)
            return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body, 300)}");

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var ok  = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            var msg = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
            return (ok, msg ?? body);
        }
        catch
        {
            return (false, "Unexpected installer response: " + Truncate(body, 300));
        }
    }

    private static string Truncate(string? s, int n)
        => string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n] + "...";

    private static string ResolveLocalPhpServerPath(string? overridePath)
    {
        // Check explicit override first
        if (!string.IsNullOrWhiteSpace(overridePath) && Directory.Exists(overridePath))
            return overridePath;

        // Published app: PHP_Server is copied next to the .exe
        var publishDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PHP_Server");
        if (Directory.Exists(publishDir)) return publishDir;

        // Dev: look for PHP_Server a few levels above the build output
        try
        {
            var devRoot = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName;
            if (devRoot != null)
            {
                var candidate = Path.Combine(devRoot, "PHP_Server");
                if (Directory.Exists(candidate)) return candidate;
            }
        }
        catch { /* ignore */ }

        return publishDir;  // return even if missing — caller will report the error
    }

    private static string SanitizeFolder(string? folder, string fallback)
    {
        if (string.IsNullOrWhiteSpace(folder)) return fallback;
        var sb = new StringBuilder(folder.Length);
        foreach (var c in folder.Trim().Trim('/').Trim('\\'))
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
        }
        return sb.Length > 0 ? sb.ToString() : fallback;
    }

    private static string GenerateRandomSecret(int byteLen)
        => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(byteLen))
            .Replace("+", "").Replace("/", "").Replace("=", "")
            .Substring(0, Math.Min(byteLen, 64));

    private void Status(string s) { Log.Information("[Deploy] {Status}", s); OnStatusChanged?.Invoke(s); }
    private static DeployResult Fail(DeployResult r, string msg) { r.Success = false; r.Message = msg; Log.Warning("[Deploy] FAILED: {Msg}", msg); return r; }

    public class DeployRequest
    {
        public string ServerIp                 { get; set; } = "";
        public string AdminUser                { get; set; } = "Administrator";
        public string AdminPassword            { get; set; } = "";

        /// <summary>Optional explicit web root, e.g. "E:\DesktopServer". Empty = auto-detect.</summary>
        public string? CustomWebRoot           { get; set; }

        /// <summary>Where to copy PHP files inside the web root.</summary>
        public string WebSubFolder             { get; set; } = "elravel";

        public string MysqlHost                { get; set; } = "localhost";
        public int    MysqlPort                { get; set; } = 3306;
        public string MysqlUser                { get; set; } = "root";
        public string MysqlPassword            { get; set; } = "";

        public bool   ImportDatabase           { get; set; } = true;
        public string DatabaseName             { get; set; } = "elravel_db";
        public string FirstAdminUser           { get; set; } = "admin";
        public string FirstAdminPassword       { get; set; } = "";

        public bool   GenerateApiSecret        { get; set; } = true;
        public string? ManualApiSecret         { get; set; }

        /// <summary>Optional override of the source PHP_Server folder.</summary>
        public string? LocalPhpServerPath      { get; set; }
    }

    public class DeployResult
    {
        public bool    Success      { get; set; }
        public string? Message      { get; set; }
        public string? ApiUrl       { get; set; }
        public string? ApiSecret    { get; set; }
        public string? DashboardUrl { get; set; }
    }
}
