/*
 * Builds a snapshot of this host as a HostSystemInfo and a list of installed-software rows. Almost
 * every fact is read inside Fill, so a failed read is logged at debug level and leaves its field
 * at its default while the rest still run. Machine facts come through MachineValue and
 * MachineText, which open the 64-bit view of HKEY_LOCAL_MACHINE, while software rows come from
 * ReadUninstallKey over each machine view and each loaded user hive. Nothing is cached, so every
 * call to Collect or CollectInstalledSoftware reads everything again.
 */
namespace ElraVel.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Serilog;

/// <summary>
/// Reads what this host reports about itself, and its installed software, from the BCL and
/// from where Windows keeps a fact in the registry. Every fact is best-effort: one that
/// cannot be read stays empty.
/// </summary>
public class SystemInfoCollector
{
 private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
 private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
 private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

 public HostSystemInfo Collect()
 {
  var info = new HostSystemInfo();

  Fill("host name", () => info.Hostname = ConfigManager.ThisHostName());
  Fill("description", () => info.FriendlyName = ConfigManager.ReadValue("Host", "Description", ""));
  Fill("manufacturer", () => info.Manufacturer = MachineText(BiosKey, "SystemManufacturer"));
  Fill("model", () => info.Model = MachineText(BiosKey, "SystemProductName"));
  // The stored value is wrapped in braces, which are stripped, so "{ABC-123}" is stored as
  // "ABC-123".
  Fill("UUID", () => info.UUID = MachineText(@"SYSTEM\HardwareConfig", "LastConfig").Trim('{', '}'));

  Fill("OS version", () =>
  {
   // Windows reports 6.2 to a process without a compatibility manifest; the registry does not.
   object? major = MachineValue(CurrentVersionKey, "CurrentMajorVersionNumber");
   // Without CurrentMajorVersionNumber the process-reported version is used. Otherwise the string
   // is major.minor.build.UBR: for example 10, 0, "22631" and 3007 give "10.0.22631.3007". A
   // missing UBR prints as 0.
   info.OSVersion = major is null
    ? Environment.OSVersion.Version.ToString()
    : $"{major}.{MachineValue(CurrentVersionKey, "CurrentMinorVersionNumber")}."
     + $"{MachineText(CurrentVersionKey, "CurrentBuildNumber")}.{MachineValue(CurrentVersionKey, "UBR") ?? 0}";
  });
  Fill("OS name", () =>
  {
   // Windows 11 still says "Windows 10" in ProductName; build 22000 is where 11 starts.
   string name = MachineText(CurrentVersionKey, "ProductName");
   // An unreadable or missing build number leaves eleven false, so the name is kept as stored.
   // Build 22631 turns "Windows 10 Pro" into "Windows 11 Pro".
   bool eleven = int.TryParse(MachineText(CurrentVersionKey, "CurrentBuildNumber"), out int build) && build >= 22000;
   info.OSName = eleven ? name.Replace("Windows 10", "Windows 11") : name;
  });
  Fill("OS architecture", () => info.OSArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
  Fill("OS install date", () =>
  {
   // A REG_DWORD comes back as int, so seconds past int.MaxValue arrive negative. The cast to uint
   // restores the unsigned count before it is converted to a date.
   if (MachineValue(CurrentVersionKey, "InstallDate") is int seconds)
   {
    info.OSInstallDate = DateTimeOffset.FromUnixTimeSeconds((uint)seconds).LocalDateTime;
   }
  });

  Fill("CPU", () => info.CPUName = MachineText(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
  Fill("CPU cores", () => info.CPUCores = Environment.ProcessorCount);
  Fill("memory", () =>
  {
   var computer = new ComputerInfo();
   // Both totals are byte counts, divided down to gigabytes by Gigabytes.
   info.RAMTotalGB = Gigabytes(computer.TotalPhysicalMemory);
   info.RAMFreeGB = Gigabytes(computer.AvailablePhysicalMemory);
  });
  Fill("system disk", () =>
  {
   // Mono outside Windows has no system directory; its system disk is the root.
   string system = Environment.SystemDirectory;
   // A system directory of "C:\Windows\system32" gives the drive root "C:\".
   var drive = new DriveInfo(system.Length > 0 ? Path.GetPathRoot(system) : "/");
   info.DiskSystemTotalGB = Gigabytes(drive.TotalSize);
   info.DiskSystemFreeGB = Gigabytes(drive.TotalFreeSpace);
  });

  // Only adapters that are up, are neither loopback nor tunnel, and hold an IPv4 address qualify.
  // Sorting on a bool puts adapters with an IPv4 gateway first, and because OrderByDescending is
  // stable, ties keep the order the system lists them in.
  Fill("network", () =>
  {
   // The adapter with a default gateway is the one others reach this host through.
   var nic = NetworkInterface.GetAllNetworkInterfaces()
    .Where(n => n.OperationalStatus == OperationalStatus.Up
     && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
     && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
    .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
    .FirstOrDefault();
   // When no adapter qualifies, the IP, MAC and gateway fields keep their defaults.
   if (nic is null)
   {
    return;
   }

   var properties = nic.GetIPProperties();
   // First cannot come up empty here, because the filter already required an IPv4 unicast address.
   info.IPAddress = properties.UnicastAddresses
    .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
   // Each byte becomes two upper-case hex digits joined by colons, for example
   // "00:1A:2B:3C:4D:5E". An adapter with no physical address gives "".
   info.MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
   // An adapter without an IPv4 gateway reports an empty gateway.
   info.GatewayIP = properties.GatewayAddresses
    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "";
  });
  Fill("domain", () => info.DomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName);

  Fill("support identity", () =>
  {
   info.SupportID = SupportIdentity.Id;
   info.SupportPassword = SupportIdentity.Password;
   info.SupportPasswordNonce = SupportIdentity.PasswordNonce;
  });
  // Viewers pin the agent's own session certificate by this thumbprint.
  Fill("certificate", () => info.CertThumbprint = AgentCertificate.Current.Thumbprint);
  // This is the account the process runs as, which need not be the person at the screen.
  Fill("current user", () => info.CurrentUser = Environment.UserDomainName + "\\" + Environment.UserName);
  info.AgentVersion = AppConstants.AppVersion;
  Fill("unattended access", () => info.UnattendedEnabled = UnattendedAccess.IsEnabled);

  return info;
 }

 /// <summary>
 /// One row per uninstall entry with a display name: the machine's 64- and 32-bit views, then
 /// the hive of each account loaded under HKEY_USERS.
 /// </summary>
 public List<SoftwareInfo> CollectInstalledSoftware()
 {
  var software = new List<SoftwareInfo>();
  // A 64-bit system is read twice, once through each registry view, so 32-bit programs are tagged
  // x86 and native ones x64. A 32-bit system has only the 32-bit view.
  var views = Environment.Is64BitOperatingSystem
   ? new[] { (RegistryView.Registry64, "x64"), (RegistryView.Registry32, "x86") }
   : new[] { (RegistryView.Registry32, "x86") };

  foreach (var (view, architecture) in views)
  {
   // Each view gets its own Fill, so a failure in one view still lets the other be read.
   Fill("machine software (" + architecture + ")", () =>
   {
    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
    ReadUninstallKey(root, UninstallKey, "System", architecture, "", software);
   });
  }

  Fill("user software", () =>
  {
   // Only the upper-cased copy of a name goes to IsRealUserHive. The SID as returned is the one
   // used for the key path and the account lookup.
   using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
   // Windows spells SIDs upper-case; Mono's emulated registry hands them back lower-case.
   foreach (string sid in users.GetSubKeyNames().Where(name => SoftwareCatalog.IsRealUserHive(name.ToUpperInvariant())))
   {
    // Rows from user hives are tagged "Neutral" and attributed to the hive's account name.
    ReadUninstallKey(users, sid + "\\" + UninstallKey, "User", "Neutral", AccountName(sid), software);
   }
  });

  return software;
 }

 private static void ReadUninstallKey(RegistryKey root, string path, string scope, string architecture,
  string installedBy, List<SoftwareInfo> software)
 {
  using var uninstall = root.OpenSubKey(path);
  // A missing uninstall key adds nothing.
  if (uninstall is null)
  {
   return;
  }

  foreach (string name in uninstall.GetSubKeyNames())
  {
   // Each entry is read inside its own try, so one unreadable subkey is logged and skipped while
   // the loop goes on.
   try
   {
    using var entry = uninstall.OpenSubKey(name);
    string displayName = Text(entry, "DisplayName");
    // Text already tolerates a null entry, so the null check can come after it. Rows without a
    // display name are dropped.
    if (entry is null || displayName.Length == 0)
    {
     continue;
    }

    // Only a DWORD equal to 1 counts as a system component. Any other value or type counts as not
    // one.
    bool systemComponent = entry.GetValue("SystemComponent") is int flag && flag == 1;
    // ProductCode is the subkey name only when it parses as a GUID, as MSI entries do. InstallDate
    // accepts only yyyyMMdd and is otherwise null. EstimatedSize is in kilobytes, so 2048 gives
    // 2,097,152 bytes; the uint cast reads a negative DWORD as unsigned.
    software.Add(new SoftwareInfo
    {
     SoftwareName = displayName,
     Publisher = Text(entry, "Publisher"),
     Version = Text(entry, "DisplayVersion"),
     Architecture = architecture,
     InstallPath = Text(entry, "InstallLocation"),
     InstallSource = Text(entry, "InstallSource"),
     InstalledBy = installedBy,
     UninstallCommand = Text(entry, "UninstallString"),
     SilentUninstallCommand = Text(entry, "QuietUninstallString"),
     ProductCode = Guid.TryParse(name, out _) ? name : "",
     InstallScope = scope,
     Category = SoftwareCatalog.Name(SoftwareCatalog.Classify(displayName, systemComponent,
      Text(entry, "ParentKeyName"), Text(entry, "ReleaseType"))),
     InstallDate = DateTime.TryParseExact(Text(entry, "InstallDate"), "yyyyMMdd",
      System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
      ? date : null,
     InstallSize = entry.GetValue("EstimatedSize") is int kilobytes ? (uint)kilobytes * 1024L : 0,
    });
   }
   catch (Exception ex)
   {
    Log.Debug(ex, "Could not read the uninstall entry {Path}\\{Name}.", path, name);
   }
  }
 }

 /// <summary>The account a user hive belongs to, or its SID when the name cannot be found.</summary>
 private static string AccountName(string sid)
 {
  try
  {
   // An unmappable SID throws, for example for an account that was deleted, and the SID itself is
   // returned instead.
   return new System.Security.Principal.SecurityIdentifier(sid)
    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
  }
  catch (Exception ex)
  {
   Log.Debug(ex, "Could not name the account {Sid}.", sid);
   return sid;
  }
 }

 /// <summary>
 /// A null key, a missing value and a blank value all give "". Any other value is turned into text
 /// and trimmed.
 /// </summary>
 private static string Text(RegistryKey? key, string name) => key?.GetValue(name)?.ToString()?.Trim() ?? "";

 private static object? MachineValue(string path, string name)
 {
  // The 64-bit view lets a 32-bit process read the native values. On a 32-bit system .NET falls
  // back to the 32-bit view.
  using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
  using var key = root.OpenSubKey(path);
  return key?.GetValue(name);
 }

 private static string MachineText(string path, string name) => MachineValue(path, name)?.ToString()?.Trim() ?? "";

 /// <summary>
 /// Values are rounded to two places: 17,179,869,184 bytes gives 16.0, and 1.5 GiB gives 1.5.
 /// </summary>
 private static double Gigabytes(double bytes) => Math.Round(bytes / (1024d * 1024 * 1024), 2);

 /// <summary>
 /// Every exception is swallowed, so a field whose read fails keeps whatever it held before.
 /// </summary>
 private static void Fill(string fact, Action read)
 {
  try
  {
   read();
  }
  catch (Exception ex)
  {
   Log.Debug(ex, "Could not read the {Fact} of this machine.", fact);
  }
 }
}
