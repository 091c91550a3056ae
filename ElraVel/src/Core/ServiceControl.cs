/*
 * Wraps the Windows Service Control Manager through advapi32 P/Invoke to report, create, delete
 * and start the one auto-start service named by ServiceName. Each public method opens the manager,
 * then the service with only the access rights it needs, and closes both handles in nested finally
 * blocks, service first. Install, Uninstall and Start return a bool plus a user-facing message;
 * failures are worded by Explain, and outcomes that already match the goal (already installed, not
 * installed, already running) count as success.
 */
namespace ElraVel.Core;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Installs, removes, starts and queries the Windows service through the SCM API directly.
/// </summary>
public static class ServiceControl
{
 /// <summary>
 /// ServiceName is the key every open, create and delete uses; DisplayName is only what the
 /// Services console shows.
 /// </summary>
 public const string ServiceName = "ElraVelAgent";
 public const string DisplayName = "Mellavo ElraVel Agent";
 private const string Description = "Keeps the ElraVel agent running in the signed-in "
  + "session, so remote support works at the sign-in screen, at the lock screen and "
  + "through elevation prompts.";

 private const uint SC_MANAGER_CONNECT = 0x0001;
 private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
 private const uint SERVICE_QUERY_STATUS = 0x0004;
 private const uint SERVICE_START = 0x0010;
 private const uint SERVICE_STOP = 0x0020;
 private const uint DELETE = 0x00010000;
 private const uint SERVICE_ALL_ACCESS = 0xF01FF;

 private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
 private const uint SERVICE_AUTO_START = 0x00000002;
 private const uint SERVICE_ERROR_NORMAL = 0x00000001;
 private const int SERVICE_CONTROL_STOP = 0x00000001;
 private const int SERVICE_STOPPED = 0x00000001;
 private const int SERVICE_START_PENDING = 0x00000002;
 private const int SERVICE_STOP_PENDING = 0x00000003;
 private const int SERVICE_RUNNING = 0x00000004;

 private const int SERVICE_CONFIG_DESCRIPTION = 0x00000001;
 private const int SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002;
 private const int SC_ACTION_RESTART = 0x00000001;

 /// <summary>
 /// These codes are read back with Marshal.GetLastWin32Error, which returns them only because each
 /// import sets SetLastError = true.
 /// </summary>
 private const int ERROR_ACCESS_DENIED = 5;
 private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
 private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
 private const int ERROR_SERVICE_EXISTS = 1073;
 private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

 [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

 [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

 [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName,
  uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPath,
  string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password);

 [DllImport("advapi32.dll", SetLastError = true)]
 private static extern bool DeleteService(IntPtr service);

 [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 private static extern bool StartService(IntPtr service, int argumentCount, string[]? arguments);

 [DllImport("advapi32.dll", SetLastError = true)]
 private static extern bool ControlService(IntPtr service, int control, ref SERVICE_STATUS status);

 [DllImport("advapi32.dll", SetLastError = true)]
 private static extern bool QueryServiceStatus(IntPtr service, ref SERVICE_STATUS status);

 [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, IntPtr info);

 [DllImport("advapi32.dll", SetLastError = true)]
 private static extern bool CloseServiceHandle(IntPtr handle);

 public static ServiceState GetState()
 {
  // Connect-only access is enough to open a service for status; failing to reach the manager
  // reports Unknown rather than NotInstalled.
  IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
  if (manager == IntPtr.Zero)
  {
   return ServiceState.Unknown;
  }

  try
  {
   IntPtr service = OpenService(manager, ServiceName, SERVICE_QUERY_STATUS);
   if (service == IntPtr.Zero)
   {
    int error = Marshal.GetLastWin32Error();
    // Only the does-not-exist error means the service is absent; access denied or any other error
    // stays Unknown.
    return error == ERROR_SERVICE_DOES_NOT_EXIST ? ServiceState.NotInstalled : ServiceState.Unknown;
   }

   try
   {
    SERVICE_STATUS status = default;
    if (!QueryServiceStatus(service, ref status))
    {
     return ServiceState.Unknown;
    }

    // States other than the four mapped here, such as paused, fall to Unknown.
    return status.dwCurrentState switch
    {
     SERVICE_STOPPED => ServiceState.Stopped,
     SERVICE_START_PENDING => ServiceState.StartPending,
     SERVICE_STOP_PENDING => ServiceState.StopPending,
     SERVICE_RUNNING => ServiceState.Running,
     _ => ServiceState.Unknown
    };
   }
   finally
   {
    CloseServiceHandle(service);
   }
  }
  finally
  {
   CloseServiceHandle(manager);
  }
 }

 /// <param name="executablePath">The host executable, registered with the --service switch.</param>
 public static bool Install(string executablePath, out string message)
 {
  IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
  if (manager == IntPtr.Zero)
  {
   message = Explain(Marshal.GetLastWin32Error(), "open the service control manager");
   return false;
  }

  try
  {
   // Quoting the path keeps a path with spaces from being split when the service is launched, and
   // --service sits outside the quotes as a separate argument.
   string binaryPath = "\"" + executablePath + "\" --service";
   // A null account name makes the SCM run the service as LocalSystem, and AUTO_START starts it at
   // boot.
   IntPtr service = CreateService(manager, ServiceName, DisplayName, SERVICE_ALL_ACCESS,
    SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binaryPath,
    null, IntPtr.Zero, null, null, null);
   if (service == IntPtr.Zero)
   {
    int error = Marshal.GetLastWin32Error();
    message = error == ERROR_SERVICE_EXISTS
     ? "The service is already installed."
     : Explain(error, "create the service");
    // An existing service counts as success, but SetDescription and SetRecoveryActions are then
    // skipped, so that service's description and recovery settings stay as they were.
    return error == ERROR_SERVICE_EXISTS;
   }

   try
   {
    SetDescription(service);
    SetRecoveryActions(service);
   }
   finally
   {
    CloseServiceHandle(service);
   }

   // Success depends only on CreateService; the description and recovery calls do not change the
   // result.
   message = "Service installed.";
   return true;
  }
  finally
  {
   CloseServiceHandle(manager);
  }
 }

 public static bool Uninstall(out string message)
 {
  IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
  if (manager == IntPtr.Zero)
  {
   message = Explain(Marshal.GetLastWin32Error(), "open the service control manager");
   return false;
  }

  try
  {
   // DELETE, STOP and QUERY_STATUS are requested together so one handle can both stop and delete
   // the service.
   IntPtr service = OpenService(manager, ServiceName, DELETE | SERVICE_STOP | SERVICE_QUERY_STATUS);
   if (service == IntPtr.Zero)
   {
    int error = Marshal.GetLastWin32Error();
    message = error == ERROR_SERVICE_DOES_NOT_EXIST
     ? "The service is not installed."
     : Explain(error, "open the service");
    return error == ERROR_SERVICE_DOES_NOT_EXIST;
   }

   try
   {
    SERVICE_STATUS status = default;
    // The stop request's outcome is not read, so deletion is attempted whether or not the stop
    // took effect. DeleteService only marks the service for deletion; the SCM removes it after it
    // stops and its handles close, and until then a new CreateService fails with the
    // marked-for-delete error that Explain words.
    ControlService(service, SERVICE_CONTROL_STOP, ref status);
    if (!DeleteService(service))
    {
     message = Explain(Marshal.GetLastWin32Error(), "delete the service");
     return false;
    }
   }
   finally
   {
    CloseServiceHandle(service);
   }

   message = "Service removed.";
   return true;
  }
  finally
  {
   CloseServiceHandle(manager);
  }
 }

 public static bool Start(out string message)
 {
  IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
  if (manager == IntPtr.Zero)
  {
   message = Explain(Marshal.GetLastWin32Error(), "open the service control manager");
   return false;
  }

  try
  {
   IntPtr service = OpenService(manager, ServiceName, SERVICE_START);
   if (service == IntPtr.Zero)
   {
    message = Explain(Marshal.GetLastWin32Error(), "open the service");
    return false;
   }

   try
   {
    // StartService does not wait for the service to reach Running, so GetState may still report
    // StartPending right after a successful start.
    if (!StartService(service, 0, null))
    {
     int error = Marshal.GetLastWin32Error();
     message = error == ERROR_SERVICE_ALREADY_RUNNING
      ? "The service is already running."
      : Explain(error, "start the service");
     return error == ERROR_SERVICE_ALREADY_RUNNING;
    }
   }
   finally
   {
    CloseServiceHandle(service);
   }

   message = "Service started.";
   return true;
  }
  finally
  {
   CloseServiceHandle(manager);
  }
 }

 /// <summary>
 /// Maps a Win32 error to a sentence; 'what' names the failed step and appears only in the
 /// access-denied and fallback texts, e.g. error 2 while starting gives "Cannot start the service
 /// (Win32 error 2)."
 /// </summary>
 private static string Explain(int error, string what) => error switch
 {
  ERROR_ACCESS_DENIED => $"Cannot {what}: administrator rights are required. "
   + "Run this from an elevated command prompt.",
  ERROR_SERVICE_EXISTS => "The service is already installed.",
  ERROR_SERVICE_DOES_NOT_EXIST => "The service is not installed.",
  ERROR_SERVICE_MARKED_FOR_DELETE => "The service is still being removed; close the "
   + "Services window and try again.",
  _ => $"Cannot {what} (Win32 error {error}).",
 };

 /// <summary>
 /// Copied with StructureToPtr into the buffer passed to ChangeServiceConfig2, with the description
 /// marshalled as a wide-string pointer.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 private struct SERVICE_DESCRIPTION
 {
  [MarshalAs(UnmanagedType.LPWStr)]
  public string? lpDescription;
 }

 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 private struct SERVICE_FAILURE_ACTIONS
 {
  /// <summary>
  /// Field order mirrors the native failure-actions struct: dwResetPeriod is in seconds, and
  /// lpsaActions points at cActions action entries.
  /// </summary>
  public int dwResetPeriod;
  [MarshalAs(UnmanagedType.LPWStr)]
  public string? lpRebootMsg;
  [MarshalAs(UnmanagedType.LPWStr)]
  public string? lpCommand;
  public int cActions;
  public IntPtr lpsaActions;
 }

 private static void SetDescription(IntPtr service)
 {
  SERVICE_DESCRIPTION description = new()
  {
   lpDescription = Description,
  };

  IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf<SERVICE_DESCRIPTION>());
  try
  {
   Marshal.StructureToPtr(description, buffer, false);
   ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, buffer);
  }
  finally
  {
   Marshal.FreeHGlobal(buffer);
  }
 }

 /// <summary>Restart after 5 s, 10 s and 60 s when the service fails; the failure
 /// count resets after a day.</summary>
 private static void SetRecoveryActions(IntPtr service)
 {
  // Pairs of (action type, delay in milliseconds) laid out like native SC_ACTION entries: restart
  // after 5000, 10000 and 60000 ms for the first, second and later failures.
  int[] actions = [SC_ACTION_RESTART, 5000, SC_ACTION_RESTART, 10000, SC_ACTION_RESTART, 60000];
  IntPtr actionsBuffer = Marshal.AllocHGlobal(sizeof(int) * actions.Length);
  IntPtr infoBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<SERVICE_FAILURE_ACTIONS>());
  try
  {
   Marshal.Copy(actions, 0, actionsBuffer, actions.Length);
   // cActions is 6 / 2 = 3 entries, and dwResetPeriod of 86400 s means one day without failures
   // before the failure count returns to zero.
   SERVICE_FAILURE_ACTIONS failure = new()
   {
    dwResetPeriod = 86400,
    lpRebootMsg = null,
    lpCommand = null,
    cActions = actions.Length / 2,
    lpsaActions = actionsBuffer,
   };
   Marshal.StructureToPtr(failure, infoBuffer, false);
   ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, infoBuffer);
  }
  finally
  {
   // Both buffers are freed only after ChangeServiceConfig2 returns, since lpsaActions points into
   // actionsBuffer during that call.
   Marshal.FreeHGlobal(infoBuffer);
   Marshal.FreeHGlobal(actionsBuffer);
  }
 }

 /// <summary>
 /// No StructLayout attribute is needed because C# structs default to sequential layout; the seven
 /// ints match the native SERVICE_STATUS that QueryServiceStatus and ControlService fill.
 /// </summary>
 private struct SERVICE_STATUS
 {
  public int dwServiceType;
  public int dwCurrentState;
  public int dwControlsAccepted;
  public int dwWin32ExitCode;
  public int dwServiceSpecificExitCode;
  public int dwCheckPoint;
  public int dwWaitHint;
 }
}
