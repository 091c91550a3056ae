/*
 * Carries one installed-software record as settable properties, with string defaults for unknown
 * or typical values and nullable dates for times that may be absent.
 */
namespace ElraVel.Core;

using System;

/// <summary>
/// One entry from a machine's uninstall registry, kept as pure data.
/// </summary>
public class SoftwareInfo
{
 public string SoftwareName { get; set; } = string.Empty;
 public string Publisher { get; set; } = string.Empty;
 public string Version { get; set; } = string.Empty;

 /// <summary>
 /// Unlike the empty-string properties, Architecture, InstallScope, ComplianceStatus and
 /// InstallStatus start with fixed text, so an unset record reads as Neutral, System scope, Unknown
 /// compliance and installed.
 /// </summary>
 public string Architecture { get; set; } = "Neutral";

 public string InstallPath { get; set; } = string.Empty;

 /// <summary>The installer's own source-path hint.</summary>
 public string InstallSource { get; set; } = string.Empty;

 public string InstalledBy { get; set; } = string.Empty;

 public string UninstallCommand { get; set; } = string.Empty;
 public string SilentUninstallCommand { get; set; } = string.Empty;
 public string ProductCode { get; set; } = string.Empty;

 public string InstallScope { get; set; } = "System";

 /// <summary>application, update, driver or component.</summary>
 public string Category { get; set; } = string.Empty;

 /// <summary>
 /// InstallDate, LastUsed, FirstSeen and LastSeen stay null until assigned, keeping "no date known"
 /// apart from a real value.
 /// </summary>
 public DateTime? InstallDate { get; set; }
 public long InstallSize { get; set; }

 public DateTime? LastUsed { get; set; }

 public string ComplianceStatus { get; set; } = "Unknown";
 public string ScanBatchId { get; set; } = string.Empty;
 public string RecordHash { get; set; } = string.Empty;
 public bool AutoUpdate { get; set; }
 public string InstallStatus { get; set; } = "installed";

 public DateTime? FirstSeen { get; set; }

 public DateTime? LastSeen { get; set; }
}
