namespace ElraVel.Core;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Decides what kind of entry an uninstall-registry row is, and makes per-user
/// hives addressable.
/// </summary>
public static class SoftwareCatalog
{
 /// <summary>Names of updates, hotfixes and patches.</summary>
 private static readonly Regex UpdateName = new(
  @"^(security\s+)?(update|hotfix|patch)\b.*\bfor\b|\(KB\d{6,}\)\s*$",
  RegexOptions.IgnoreCase | RegexOptions.Compiled);

 /// <summary>Names of driver packages.</summary>
 private static readonly Regex DriverName = new(
  @"^windows\s+driver\s+package\b|\bdriver\s+package\b",
  RegexOptions.IgnoreCase | RegexOptions.Compiled);

 /// <summary>Shared redistributables and SDKs are infrastructure, not user applications.</summary>
 private static readonly Regex ComponentName = new(
  @"\bredistributable\b|\bshared\s+framework\b|\btargeting\s+pack\b|"
  + @"\bhost\s+fx\s+resolver\b|\b(runtime|sdk)\s*(-|\()|\bwebview2\s+runtime\b"
  + @"|^microsoft\s+\.net\b.*\bruntime\b",
  RegexOptions.IgnoreCase | RegexOptions.Compiled);

 /// <summary>
 /// Classification order matters:
 /// an explicit ParentKeyName means a servicing patch, an explicit ReleaseType is
 /// authoritative, and name patterns only run when the registry was not explicit.
 /// </summary>
 public static SoftwareCategory Classify(string? displayName, bool systemComponent,
  string? parentKeyName, string? releaseType)
 {
  string name = (displayName ?? "").Trim();
  string release = (releaseType ?? "").Trim();
  if (!string.IsNullOrWhiteSpace(parentKeyName))
  {
   return SoftwareCategory.Update;
  }

  if (release.Length > 0)
  {
   return release.Equals("Driver", StringComparison.OrdinalIgnoreCase)
    ? SoftwareCategory.Driver : SoftwareCategory.Update;
  }

  if (UpdateName.IsMatch(name))
  {
   return SoftwareCategory.Update;
  }

  if (DriverName.IsMatch(name))
  {
   return SoftwareCategory.Driver;
  }

  if (systemComponent)
  {
   return SoftwareCategory.Component;
  }

  return ComponentName.IsMatch(name) ? SoftwareCategory.Component : SoftwareCategory.Application;
 }

 /// <summary>Lower-case token for a category.</summary>
 public static string Name(SoftwareCategory category) => category switch
 {
  SoftwareCategory.Update => "update",
  SoftwareCategory.Driver => "driver",
  SoftwareCategory.Component => "component",
  _ => "application",
 };

 /// <summary>
 /// True for HKEY_USERS subkeys that belong to an account, as opposed to
 /// .DEFAULT, the *_Classes companions and the built-in service SIDs.
 /// </summary>
 public static bool IsRealUserHive(string? subKeyName)
 {
  if (string.IsNullOrWhiteSpace(subKeyName))
  {
   return false;
  }

  if (subKeyName.Equals(".DEFAULT", StringComparison.OrdinalIgnoreCase))
  {
   return false;
  }

  if (subKeyName.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
  {
   return false;
  }

  if (!subKeyName.StartsWith("S-1-5-", StringComparison.OrdinalIgnoreCase))
  {
   return false;
  }

  // S-1-5-18 = SYSTEM, S-1-5-19/20 = LocalService/NetworkService.
  return subKeyName is not ("S-1-5-18" or "S-1-5-19" or "S-1-5-20");
 }
}
