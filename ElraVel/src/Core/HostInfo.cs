/*
 * Holds what the dashboard knows about one remote host: identity, logged-in user, agent state,
 * hardware, OS and disk figures. Only LoggedUserDisplay and ToString compute anything.
 */
using System;

namespace ElraVel.Core
{
    public class HostInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Hostname { get; set; } = string.Empty; // Display only
        public string Type { get; set; } = string.Empty; // Desktop / Server
        public string Description { get; set; } = string.Empty;

        public string LoggedInUser { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Starts as "offline" rather than empty, so a host with no reported status shows as
        /// offline.
        /// </summary>
        public string Status { get; set; } = "offline";
        public bool IsRequestingHelp { get; set; }
        /// <summary>
        /// Left at DateTime's default until set.
        /// </summary>
        public DateTime LastSeen { get; set; }

        public string AgentVersion { get; set; } = string.Empty;
        public bool UnattendedEnabled { get; set; }
        public string SupportID { get; set; } = string.Empty;
        public string CertThumbprint { get; set; } = string.Empty;

        public int CPUCores { get; set; }
        public string CPUName { get; set; } = string.Empty;
        public double RAMTotalGB { get; set; }
        public double RAMFreeGB { get; set; }

        public string OSName { get; set; } = string.Empty;
        public string OSVersion { get; set; } = string.Empty;
        public string OSArchitecture { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;

        public double DiskSystemTotalGB { get; set; }
        public double DiskSystemFreeGB { get; set; }

        /// <summary>
        /// An empty or null LoggedInUser shows as "No User".
        /// </summary>
        public string LoggedUserDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(LoggedInUser)) return LoggedInUser;
                return "No User";
            }
        }

        public override string ToString()
        {
            // Falls back to Hostname when Name is empty. For example, Name "", Hostname "PC1" and
            // no user give "PC1 (No User)".
            return $"{(string.IsNullOrEmpty(Name) ? Hostname : Name)} ({LoggedUserDisplay})";
        }
    }
}
