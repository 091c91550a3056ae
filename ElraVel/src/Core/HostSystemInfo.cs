/*
 * Holds a flat snapshot of this host's identity, operating system, hardware, network and
 * support-session details as settable properties, with no behaviour of its own.
 */
namespace ElraVel.Core;

using System;

/// <summary>
/// System information this host reports about itself.
/// </summary>
public class HostSystemInfo
{
 /// <summary>
 /// Every string property starts as an empty string rather than null, so readers can test Length or
 /// compare without a null check, and an unset value shows as empty.
 /// </summary>
 public string Hostname { get; set; } = string.Empty;
 public string FriendlyName { get; set; } = string.Empty;
 public string Manufacturer { get; set; } = string.Empty;
 public string Model { get; set; } = string.Empty;
 public string SerialNumber { get; set; } = string.Empty;
 public string UUID { get; set; } = string.Empty;

 public string OSName { get; set; } = string.Empty;
 public string OSVersion { get; set; } = string.Empty;
 public string OSArchitecture { get; set; } = string.Empty;
 /// <summary>
 /// The DateTime properties have no initializer, so until assigned they hold DateTime.MinValue.
 /// </summary>
 public DateTime OSInstallDate { get; set; }
 public DateTime LastBootTime { get; set; }

 public string CPUName { get; set; } = string.Empty;
 public int CPUCores { get; set; }
 /// <summary>
 /// Sizes are plain doubles in gigabytes; nothing here rounds them or keeps the free amount below
 /// the total.
 /// </summary>
 public double RAMTotalGB { get; set; }
 public double RAMFreeGB { get; set; }
 public double DiskSystemTotalGB { get; set; }
 public double DiskSystemFreeGB { get; set; }

 public string IPAddress { get; set; } = string.Empty;
 public string MacAddress { get; set; } = string.Empty;
 public string GatewayIP { get; set; } = string.Empty;
 public string DomainName { get; set; } = string.Empty;

 public string SupportID { get; set; } = string.Empty;
 public string SupportPassword { get; set; } = string.Empty;
 public string SupportPasswordNonce { get; set; } = string.Empty;
 public string CertThumbprint { get; set; } = string.Empty;
 public string PublicIP { get; set; } = string.Empty;
 public string CurrentUser { get; set; } = string.Empty;
 public string AgentVersion { get; set; } = string.Empty;
 public bool UnattendedEnabled { get; set; }
}
