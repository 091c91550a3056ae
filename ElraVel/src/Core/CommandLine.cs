/*
 * Turns the process arguments into one run mode, a show-window flag and named option values, and
 * supplies the help text listing the switches. Parse and ShowWindow share Has, which compares
 * arguments with leading dashes removed and case ignored, so "service", "-Service" and "--service"
 * all select the same switch. Option strips dashes the same way and also accepts a value joined by
 * "=" or given as the following argument. Usage builds its text from the same switch constants the
 * parser checks, so the two cannot drift apart.
 */
using System;
using System.Linq;

namespace ElraVel.Core
{
    /// <summary>
    /// What the executable is being asked to do.
    ///
    /// No arguments starts the tray application. The switches below select
    /// system actions instead of starting the user-interface stack.
    /// </summary>
    public static class CommandLine
    {
        public const string Service = "--service";
        public const string SessionHelper = "--session-helper";
        public const string InstallService = "--install-service";
        public const string UninstallService = "--uninstall-service";
        public const string ServiceStatus = "--service-status";
        public const string UnattendedSetup = "--unattended-setup";
        public const string Configure = "--configure";
        /// <summary>Modifier for the tray start: show the window at once (manual launch).</summary>
        public const string Show = "--show";

        /// <summary>
        /// Checks run in a fixed order and the first switch present wins, so "--install-service
        /// --service" still yields Service; Show is not checked here and only affects ShowWindow.
        /// </summary>
        public static RunMode Parse(string[] args)
        {
            if (Has(args, Service)) return RunMode.Service;
            if (Has(args, SessionHelper)) return RunMode.SessionHelper;
            if (Has(args, InstallService)) return RunMode.InstallService;
            if (Has(args, UninstallService)) return RunMode.UninstallService;
            if (Has(args, ServiceStatus)) return RunMode.ServiceStatus;
            if (Has(args, UnattendedSetup)) return RunMode.UnattendedSetup;
            if (Has(args, Configure)) return RunMode.Configure;
            return RunMode.Application;
        }

        /// <summary>
        /// Whether the main window should be shown at startup, otherwise the
        /// app rests in the tray.
        /// </summary>
        public static bool ShowWindow(string[] args) => Has(args, Show);

        /// <summary>A named option's value: "--name value" or "--name=value".</summary>
        public static string? Option(string[] args, string name)
        {
            if (args == null) return null;
            var bare = name.TrimStart('-');
            for (int i = 0; i < args.Length; i++)
            {
                var arg = (args[i] ?? "").TrimStart('-');
                // Splits at the first "=", so "--relay-port=5000" gives "5000" and any later "="
                // stays in the value; eq > 0 keeps an argument that starts with "=" from matching.
                var eq = arg.IndexOf('=');
                if (eq > 0 && string.Equals(arg[..eq], bare, StringComparison.OrdinalIgnoreCase))
                    return arg[(eq + 1)..];
                // Without "=", the next argument is returned as it stands; a matching name in last
                // position has no value, so the loop ends and null is returned.
                if (string.Equals(arg, bare, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];
            }
            return null;
        }

        private static bool Has(string[] args, string flag)
        {
            if (args == null) return false;
            var bare = flag.TrimStart('-');
            return args.Any(arg => string.Equals(arg.TrimStart('-'), bare, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each switch is padded to 23 characters, so after the two-space indent and one separating
        /// space every description starts in the same column as the one after "(no arguments)".
        /// </summary>
        public static string Usage => $@"{AppConstants.AppName}

  (no arguments)          Start in the system tray.
  {Show,-23} Start with the main window visible.

  {InstallService,-23} Register the Windows service (needs administrator).
  {UninstallService,-23} Remove the Windows service (needs administrator).
  {ServiceStatus,-23} Report whether the service is installed and running.
  {UnattendedSetup,-23} Set the standing password for unattended access (needs administrator).
  {Configure,-23} Write machine settings and exit (needs administrator). Options:
                          --join-code (from the dashboard's Add a computer page),
                          or --api-url and --api-secret; --relay-host, --relay-port

The service exists so support works at the sign-in screen, at the lock screen and
through elevation prompts. Without it the agent runs as the signed-in user, and
Windows will not let it type into any window running with higher privileges.";
    }
}
