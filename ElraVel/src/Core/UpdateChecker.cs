using System.Net.Http;
using System.Windows.Forms;
using ElraVel.Core.Interfaces;
using Serilog;

namespace ElraVel.Core;

/// <summary>
/// Checks the server for a newer release and, only when it passes <see cref="UpdateVerifier"/>,
/// downloads and hands off to the installer. The installer is SHA-256 checked against a
/// signed manifest, and no script is ever generated or executed.
/// </summary>
public static class UpdateChecker
{
    /// <summary>Refuse installers larger than this, whatever the manifest says.</summary>
    private const long MaxInstallerBytes = 300L * 1024 * 1024;
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>What a check concluded — always logged, and the caller may act on it.</summary>
    public enum UpdateOutcome { UpToDate, NotConfigured, CheckFailed, Deferred, DeclinedByUser, VerificationFailed, Launched }

    /// <param name="confirm">
    /// Optional UI hook shown with the server's notes after the payload is verified.
    /// Returning <c>false</c> aborts without launching the installer.
    /// When <c>null</c> the install begins as soon as the payload is verified.
    /// </param>
    public static async Task<UpdateOutcome> CheckAndPerformUpdateAsync(
        IApiClient api,
        Func<bool>? isBusy = null,
        Func<UpdateManifest, bool>? confirm = null)
    {
        if (!UpdateVerifier.IsSigningConfigured)
        {
            // Without a pinned key there is nothing to verify against the manifest, so an
            // unsigned update cannot be distinguished from an injected one. Refuse rather
            // than silently trusting the transport.
            Log.Warning("Update check skipped: no release signing key is embedded in this build. " +
                        "Run Tools/New-UpdateKey.ps1 and set UpdateVerifier.ReleasePublicKeyBase64.");
            return UpdateOutcome.NotConfigured;
        }

        UpdateManifest? manifest;
        try { manifest = await api.GetUpdateManifestAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check could not reach the server.");
            return UpdateOutcome.CheckFailed;
        }

        // Nothing offered, or offered but not an upgrade. A manifest without a version is
        // treated as "no update" — we never guess a version number.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
        {
            Log.Debug("Update check: the server published no manifest.");
            return UpdateOutcome.UpToDate;
        }

        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                    ?? new Version(1, 0, 0, 0);
        if (!UpdateVerifier.IsNewerThan(manifest, current))
        {
            Log.Information("Update check: {Current} is current (server offers {Offered}).", current, manifest.Version);
            return UpdateOutcome.UpToDate;
        }

        var installer = await DownloadAndVerifyAsync(manifest).ConfigureAwait(false);
        if (installer is null) return UpdateOutcome.VerificationFailed;

        try
        {
            if (isBusy?.Invoke() == true)
            {
                // The caller is expected to retry once the session is idle.
                Log.Information("Update {Version} is ready but a remote session is active; deferring.", manifest.Version);
                TryDeleteParent(installer);
                return UpdateOutcome.Deferred;
            }

            if (confirm is not null && !confirm(manifest))
            {
                Log.Information("User postponed update {Version}.", manifest.Version);
                TryDeleteParent(installer);
                return UpdateOutcome.DeclinedByUser;
            }

            Log.Information("Launching verified installer for {Version}.", manifest.Version);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer)
            {
                UseShellExecute = true   // lets the installer request elevation itself
            });

            // Exit only once the installer process exists; until then we own showing an error.
            Application.Exit();
            return UpdateOutcome.Launched;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to launch the installer.");
            TryDeleteParent(installer);
            return UpdateOutcome.CheckFailed;
        }
    }

    /// <summary>
    /// Verifies the manifest signature, downloads to a randomly-named directory under
    /// <c>%TEMP%</c>, hashes the result, and rejects on ANY mismatch by deleting what was
    /// written. Returns the verified installer path.
    /// </summary>
    private static async Task<string?> DownloadAndVerifyAsync(UpdateManifest manifest)
    {
        Uri uri;
        // The manifest's URL must be a well-formed absolute http(s) address at minimum —
        // but it is NOT trusted on its own: a URL that points at different bytes fails
        // the hash check below.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out uri!)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Log.Warning("Update rejected: manifest URL is not a usable http(s) address.");
            return null;
        }

        // Do this BEFORE downloading anything. A download that is then discarded is
        // wasted bandwidth on the client's link; a signature check is not.
        if (!UpdateVerifier.SignatureIsValid(manifest, expectedUrl: ""))
        {
            Log.Error("Update REJECTED for {Version}: the manifest is not signed by the release key. " +
                      "Either the server was tampered with, or the build was published without signing.",
                      manifest.Version);
            return null;
        }

        // A fresh, unpredictable directory closes the classic DLL/EXE-planting race on a
        // shared %TEMP%: no other account can pre-create or swap the file name we use.
        var workDir = Path.Combine(Path.GetTempPath(), "ElraVelUpdate_" + Guid.NewGuid().ToString("N"));
        var installer = Path.Combine(workDir, "ElraVelSetup.exe");

        try
        {
            Directory.CreateDirectory(workDir);

            using (var http = new HttpClient { Timeout = DownloadTimeout })
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                if (response.Content.Headers.ContentLength is > MaxInstallerBytes)
                {
                    Log.Warning("Update rejected: installer declares {Size} bytes, over the {Max} limit.",
                                response.Content.Headers.ContentLength, MaxInstallerBytes);
                    TryDeleteDirectory(workDir);
                    return null;
                }

                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var target = File.Create(installer);
                await CopyWithLimitAsync(source, target, MaxInstallerBytes).ConfigureAwait(false);
            }

            var actual = UpdateVerifier.ComputeSha256(installer);
            if (!UpdateVerifier.HashMatches(manifest.Sha256, actual))
            {
                Log.Error("Update REJECTED for {Version}: SHA-256 mismatch (expected {Expected}, got {Actual}).",
                          manifest.Version, manifest.Sha256, actual);
                TryDeleteDirectory(workDir);
                return null;
            }

            Log.Information("Update {Version} verified: hash and release signature both match.", manifest.Version);
            return installer;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update download failed for {Version}.", manifest.Version);
            TryDeleteDirectory(workDir);
            return null;
        }
    }

    private static async Task CopyWithLimitAsync(Stream source, Stream target, long limit)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > limit) throw new InvalidDataException($"Installer exceeded {limit} bytes.");
            await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
        }
    }

    private static void TryDeleteParent(string filePath)
    {
        try { TryDeleteDirectory(Path.GetDirectoryName(filePath)); } catch { /* ignore */ }
    }

    /// <summary>Best-effort: a locked file must never mask the real outcome.</summary>
    private static void TryDeleteDirectory(string? directory)
    {
        try { if (directory is not null && Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) { Log.Debug(ex, "Could not clean up the update directory {Directory}.", directory); }
    }
}
