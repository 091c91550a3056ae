namespace ElraVel.Core;

using System;
using System.IO;

/// <summary>
/// Organisation security options, kept in the [Security] section of the configuration.
/// </summary>
public static class SecurityPolicy
{
 private const string Section = "Security";

 /// <summary>
 /// Interactive connections wait for the computer's user to approve them.
 /// </summary>
 public static bool RequireConsent => ReadFlag("RequireConsent", false);

 /// <summary>Refuse signalling and relay endpoints that are not https:// or wss://.</summary>
 public static bool RequireHttps => ReadFlag("RequireHttps", false);

 /// <summary>Save a recording of every out-bound session the device starts.</summary>
 public static bool RecordSessions => ReadFlag("RecordSessions", false);

 /// <summary>
 /// Where out-bound recordings are written; by default a folder under the
 /// common application data folder.
 /// </summary>
 public static string RecordingFolder
 {
  get
  {
   string folder = ConfigManager.ReadValue(Section, "RecordingFolder", "").Trim();
   return folder.Length > 0
    ? folder
    : Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
     "Mellavo", "ElraVel", "Recordings");
  }
 }

 /// <summary>
 /// Wall-clock ceiling on one recording. Default one hour, at most a day.
 /// </summary>
 public static TimeSpan RecordingLimit
 {
  get
  {
   string raw = ConfigManager.ReadValue(Section, "RecordingMinutes", "").Trim();
   if (raw.Length == 0 || !int.TryParse(raw, out int minutes) || minutes <= 0)
   {
    return TimeSpan.FromMinutes(60);
   }

   return TimeSpan.FromMinutes(Math.Min(minutes, 1440));
  }
 }

 /// <summary>
 /// Byte ceiling on one recording part. Default 512 MB, at most 64 GB.
 /// </summary>
 public static long RecordingSizeLimit
 {
  get
  {
   string raw = ConfigManager.ReadValue(Section, "RecordingMegabytes", "").Trim();
   return raw.Length == 0 || !int.TryParse(raw, out int megabytes) || megabytes <= 0
    ? 512L * 1024 * 1024
    : Math.Min(megabytes, 65536) * 1024L * 1024;
  }
 }

 /// <summary>Replace the out-bound password when an interactive session ends, so a
 /// leaked one stops working again.</summary>
 public static bool RotatePasswordAfterSession => ReadFlag("RotatePasswordAfterSession", true);

 /// <summary>Show a notice when an interactive session ends.</summary>
 public static bool NotifyOnSessionEnd => ReadFlag("NotifyOnSessionEnd", true);

 /// <summary>How long an interactive session may sit idle
 /// (<see cref="Engine.IdleTimeout" />). Zero disables it.</summary>
 public static TimeSpan IdleSessionLimit
 {
  get
  {
   string raw = ConfigManager.ReadValue(Section, "IdleSessionMinutes", "").Trim();
   if (raw.Length == 0 || !int.TryParse(raw, out int minutes))
   {
    return Engine.IdleTimeout.DefaultLimit;
   }

   return minutes <= 0 ? TimeSpan.Zero : TimeSpan.FromMinutes(Math.Max(minutes, 1));
  }
 }

 /// <summary>
 /// Reads a true/false setting; unknown spellings fall back to the default.
 /// </summary>
 public static bool ReadFlag(string key, bool defaultValue)
 {
  string raw = ConfigManager.ReadValue(Section, key, "").Trim();
  if (raw.Length == 0)
  {
   return defaultValue;
  }

  return raw.ToLowerInvariant() switch
  {
   "true" or "yes" or "on" or "1" => true,
   "false" or "no" or "off" or "0" => false,
   _ => defaultValue,
  };
 }

 public static void WriteFlag(string key, bool value) =>
  ConfigManager.WriteValue(Section, key, value ? "1" : "0");
}
