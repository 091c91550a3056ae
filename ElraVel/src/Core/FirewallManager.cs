/*
 * Opens inbound TCP port 5600 in Windows Firewall for every network profile by running netsh
 * twice: first to delete the named rule, then to add it again. Deleting first keeps repeated calls
 * from piling up duplicate rules, and on a first run the failed delete is ignored. Both commands
 * need an elevated process to take effect. Failure reaches the catch only when starting netsh
 * throws, because netsh's own exit code is not read.
 */
using System;
using System.Diagnostics;
using Serilog;

namespace ElraVel.Core
{
    public static class FirewallManager
    {
        public static void EnsureFirewallRules()
        {
            try
            {
                string ruleName = "ElraVel Allow Port";
                int port = 5600;

                Log.Information("Configuring Firewall rules for port {Port}...", port);

                // 1. Delete existing rule to avoid duplicates or stale config
                RunNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"");

                // 2. Add new inbound rule for ALL profiles (Domain, Private, Public)
                // This ensures host is reachable from any network the PC is on.
                RunNetsh($"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port} profile=any");

                Log.Information("Firewall rule configured successfully.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to configure firewall rules. Make sure the application is running as Administrator.");
            }
        }

        private static void RunNetsh(string arguments)
        {
            // Output is redirected and no window is shown, so the user sees nothing while netsh
            // runs.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Waits at most 2 seconds per command and then returns, whether or not netsh has
            // finished. A null process from Process.Start is skipped.
            process?.WaitForExit(2000);
        }
    }
}
