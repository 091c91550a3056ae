namespace ElraVel.Core;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Serilog;

/// <summary>
/// The FortiClient VPN console the main window offers when the server cannot be reached.
/// </summary>
public class VpnDetector
{
 private const string AppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\FortiClient.exe";

 /// <summary>Starts the FortiClient console, or says that it is not installed here.</summary>
 public void OpenFortiClient()
 {
  string? console = Candidates().FirstOrDefault(File.Exists);
  if (console is null)
  {
   Log.Warning("FortiClient is not installed on this computer.");
   MessageBox.Show("FortiClient is not installed on this computer.", "FortiClient",
    MessageBoxButtons.OK, MessageBoxIcon.Information);
   return;
  }

  try
  {
   Process.Start(new ProcessStartInfo(console) { UseShellExecute = true });
  }
  catch (Exception ex)
  {
   Log.Error(ex, "Could not start FortiClient from {Path}.", console);
   MessageBox.Show("Could not start FortiClient: " + ex.Message, "FortiClient",
    MessageBoxButtons.OK, MessageBoxIcon.Error);
  }
 }

 /// <summary>Where Windows registered FortiClient.exe, then its usual install folders.</summary>
 private static string[] Candidates()
 {
  string registered = "";
  try
  {
   using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
   using var key = root.OpenSubKey(AppPathKey);
   registered = key?.GetValue("")?.ToString()?.Trim('"', ' ') ?? "";
  }
  catch (Exception ex)
  {
   Log.Debug(ex, "Could not read the App Paths entry of FortiClient.");
  }

  return new[]
   {
    registered,
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Fortinet\FortiClient\FortiClient.exe"),
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Fortinet\FortiClient\FortiClient.exe"),
   }
   .Where(path => path.Length > 0)
   .ToArray();
 }
}
