/*
 * Creates, updates, starts, stops, kills and deletes Windows services, and reads or sets their
 * logon account. A WindowsService carries a name and a cached ServiceController. Most public
 * methods first call Refresh to replace that controller and then ThrowIfNotExists, so Exists
 * reflects the state at that moment. Start and stop use ServiceController with timeouts raced
 * against Task.Delay. Killing uses the process id found by a WMI query. Creation, configuration
 * changes and deletion call advapi32 directly, opening a manager handle, then a service handle,
 * and closing both in finally.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public static class WindowsServiceExtensions
{
    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms682450
    [DllImport("advapi32.dll", EntryPoint = "CreateService", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateService(
        nint hSCManager,
        string lpServiceName,
        string lpDisplayName,
        int dwDesiredAccess,
        int dwServiceType,
        int dwStartType,
        int dwErrorControl,
        string lpBinaryPathName,
        string lpLoadOrderGroup,
        nint lpdwTagId,
        string? lpDependencies,
        string? lpServiceStartName,
        string? lpPassword);

    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms681987
    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true)]
    private static extern bool ChangeServiceConfig(nint hService, int nServiceType, int nStartType, int nErrorControl, string? lpBinaryPathName,
        string? lpLoadOrderGroup, nint lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword, string? lpDisplayName);

    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms682562
    [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
    private static extern bool DeleteService(nint hService);

    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms684330
    [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
    private static extern nint OpenService(nint hScManager, string lpServiceName, int dwDesiredAccess);

    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms684323
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
    private static extern nint OpenSCManager(string? lpMachineName, string? lpDatabaseName, int dwDesiredAccess);

    //See: https://msdn.microsoft.com/en-us/library/windows/desktop/ms682028
    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint hSCObject);

    /// <summary>
    /// Passed for the type, start and error-control arguments of ChangeServiceConfig to leave them
    /// as they are. As an int, -1 carries the all-ones bit pattern the API expects.
    /// </summary>
    private const int SERVICE_NO_CHANGE            = -1;
    private const int SC_MANAGER_ALL_ACCESS        = 0xF003F;
    private const int SERVICE_ALL_ACCESS           = 0xF01FF;
    private const int SERVICE_WIN32_OWN_PROCESS    = 0x00000010;
    private const int SERVICE_AUTO_START           = 0x00000002;
    private const int SERVICE_ERROR_NORMAL         = 0x00000001;
    /// <summary>
    /// A narrower right, used in SetServiceUser and Update where only the configuration is changed.
    /// </summary>
    private const int SERVICE_CHANGE_CONFIG        = 0x00000002;
    /// <summary>
    /// The Win32 error DeleteService reports when the service is already marked for deletion;
    /// DeleteAsync treats it as done.
    /// </summary>
    private const int SERVICE_DELETE_PENDING_ERROR_CODE = 1072;

    /// <summary>
    /// Reads only the cached controller, so the answer is as fresh as the last Refresh. A
    /// WindowsService made by ToService reports false until it is refreshed.
    /// </summary>
    public static bool Exists(this WindowsService ws)
    {
        return ws.ServiceController != null;
    }

    public static void ThrowIfNotExists(this WindowsService ws)
    {
        if (!ws.Exists())
            throw new InvalidOperationException($"Unable to start service with name {ws.Name} because it does not exist");
    }

    /// <summary>
    /// Only the name is copied; CreateOrUpdateAsync passes DisplayName separately.
    /// </summary>
    public static WindowsService ToService(this WindowsServiceInfoDto infoDto)
    {
        return new WindowsService { Name = infoDto.Name };
    }

    /// <summary>
    /// Disposes the old controller before replacing it. GetService yields null for a missing
    /// service, which turns Exists false.
    /// </summary>
    public static void Refresh(this WindowsService ws)
    {
        ws.ServiceController?.Dispose();
        ws.ServiceController = GetService(ws.Name);
    }

    /// <summary>
    /// Stop and start each get the full timeout, so the wait can reach twice the timeout, and more
    /// when the kill fallback runs.
    /// </summary>
    public static async Task RestartWithWaitAsync(this WindowsService ws, TimeSpan timeout, bool killOnTimeout = false, CancellationToken cancellationToken = default)
    {
        ws.Refresh();
        ws.ThrowIfNotExists();
        await ws.StopWithWaitAsync(timeout, killOnTimeout, cancellationToken);
        await ws.StartWithWaitAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// A WindowsServiceException from the first wait, such as a stop timeout, triggers the kill
    /// path only when killOnTimeout is set. The process is then killed and the stop wait repeated
    /// with the same timeout. Exceptions of other types, such as one from ServiceController.Stop,
    /// pass straight through.
    /// </summary>
    public static async Task StopWithWaitAsync(this WindowsService ws, TimeSpan timeout, bool killOnTimeout = false, CancellationToken cancellationToken = default)
    {
        ws.Refresh();
        ws.ThrowIfNotExists();
        try
        {
            await ws.StopWithWaitInnerAsync(timeout, cancellationToken);
        }
        catch (WindowsServiceException)
        {
            if (!killOnTimeout)
                throw;
            ws.Kill();
            await ws.StopWithWaitInnerAsync(timeout, cancellationToken);
        }
    }

    /// <summary>
    /// Needs a non-null ServiceController, which the public callers ensure with ThrowIfNotExists. A
    /// service that is already stopping is not sent Stop again; the method only waits for it.
    /// </summary>
    private static async Task StopWithWaitInnerAsync(this WindowsService ws, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ws.ServiceController!.Refresh();
        if (ws.ServiceController.Status == ServiceControllerStatus.Stopped)
            return;
        if (ws.ServiceController.Status != ServiceControllerStatus.StopPending)
            ws.ServiceController.Stop();
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        // WaitForStatus blocks, so it runs on the thread pool with the same timeout and is raced
        // against Task.Delay. The token only stops the wait from being scheduled and does not end
        // a wait already running.
        var waitForStopTask = Task.Run(() => ws.ServiceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout), linkedCts.Token);
        await Task.WhenAny(waitForStopTask, Task.Delay(timeout, linkedCts.Token));
        // A caller's cancellation throws; the status is checked only when the timeout itself
        // expired.
        cancellationToken.ThrowIfCancellationRequested();
        // A wait that finished first leaves the timeout untouched and counts as stopped. After a
        // timeout the status is read once more, so a service that stopped at the deadline still
        // passes.
        if (!timeoutCts.IsCancellationRequested)
            return;
        ws.ServiceController.Refresh();
        if (ws.ServiceController.Status != ServiceControllerStatus.Stopped)
            throw new WindowsServiceException($"Failed to stop service {ws.Name} within {timeout}");
    }

    /// <summary>
    /// Refreshes on its own, finds the hosting process through WMI and kills it without waiting;
    /// callers such as StopWithWaitAsync wait afterwards. A stopped service returns at once, and a
    /// process that exits before Kill is ignored.
    /// </summary>
    public static void Kill(this WindowsService ws)
    {
        ws.Refresh();
        ws.ThrowIfNotExists();
        ws.ServiceController!.Refresh();

        if (ws.ServiceController.Status == ServiceControllerStatus.Stopped)
            return; //Already stopped

        var pid = GetProcessIdByServiceName(ws.ServiceController.ServiceName);
        // Both cases end here: no single matching service, or a process id of 0.
        if (!pid.HasValue)
            throw new WindowsServiceException($"Failed to kill service {ws.Name}, no process found");
        using var process = Process.GetProcessById(pid.Value);
        try
        {
            process.Kill();
        }
        catch (InvalidOperationException)
        {
            //Already stopped
        }
    }

    public static async Task StartWithWaitAsync(this WindowsService ws, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ws.Refresh();
        ws.ThrowIfNotExists();
        ws.ServiceController!.Refresh();
        if (ws.ServiceController.Status == ServiceControllerStatus.Running)
            return;
        // A Paused service is continued; Start is not sent to a ContinuePending service, the method
        // only waits for it to reach Running.
        if (ws.ServiceController.Status == ServiceControllerStatus.Paused)
            ws.ServiceController.Continue();
        else if (ws.ServiceController.Status != ServiceControllerStatus.ContinuePending)
            ws.ServiceController.Start();
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        var waitForRunningTask = Task.Run(() => ws.ServiceController.WaitForStatus(ServiceControllerStatus.Running, timeout), linkedCts.Token);
        await Task.WhenAny(waitForRunningTask, Task.Delay(timeout, linkedCts.Token));
        cancellationToken.ThrowIfCancellationRequested();
        // Unlike the stop path, an expired timeout throws without checking the status again.
        if (timeoutCts.IsCancellationRequested)
            throw new WindowsServiceException($"Failed to start service {ws.Name} within {timeout}");
    }

    /// <summary>
    /// An absent service returns quietly. Otherwise the service is stopped first, with a kill when
    /// forceStop is set, and then DeleteService is called on a handle with full access. Handles are
    /// closed in finally, the service handle before the manager handle.
    /// </summary>
    public static async Task DeleteAsync(this WindowsService ws, TimeSpan stopTimeout, bool forceStop = false, CancellationToken cancellationToken = default)
    {
        IntPtr scmHandle = IntPtr.Zero;
        IntPtr serviceHandle = IntPtr.Zero;

        try
        {
            ws.Refresh();
            if(!ws.Exists())
                return; //Service already deleted
            await ws.StopWithWaitAsync(stopTimeout, forceStop, cancellationToken);
            scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open Service Control Manager: {Marshal.GetLastWin32Error()}");
            serviceHandle = OpenService(scmHandle, ws.Name, SERVICE_ALL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open service {ws.Name}: {Marshal.GetLastWin32Error()}");
            if (!DeleteService(serviceHandle))
            {
                var lastWin32Error = Marshal.GetLastWin32Error();
                // A service already marked for deletion counts as success. Returning here skips
                // the closing Refresh, so the cached controller keeps its state from before
                // deletion.
                if (lastWin32Error == SERVICE_DELETE_PENDING_ERROR_CODE)
                    return;
                throw new WindowsServiceException($"Failed to delete service {ws.Name}: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            if (serviceHandle != IntPtr.Zero)
                CloseServiceHandle(serviceHandle);
            if (scmHandle != IntPtr.Zero)
                CloseServiceHandle(scmHandle);
        }
        
        // Reached only after a successful delete; it updates the cached controller for the caller.
        ws.Refresh();
    }

    /// <summary>
    /// The temporary WindowsService and its controller are not handed back.
    /// </summary>
    public static async Task DeleteAsync(this WindowsServiceInfoDto serviceInfo , TimeSpan stopTimeout, bool forceStop = false, CancellationToken cancellationToken = default)
    {
        WindowsService windowsService = serviceInfo.ToService();
        await windowsService.DeleteAsync(stopTimeout, forceStop, cancellationToken);
    }

    /// <summary>
    /// Runs a WQL query on Win32_Service for the process id. It returns null when the name matches
    /// zero or several services, or when the id is 0, as for a service with no running process.
    /// </summary>
    private static int? GetProcessIdByServiceName(string serviceName)
    {
        var query = $@"SELECT PROCESSID FROM WIN32_SERVICE WHERE NAME = '{EscapeWqlString(serviceName)}'";
        using var searcher = new ManagementObjectSearcher(query);
        using ManagementObjectCollection managementObjectCollection = searcher.Get();
        if (managementObjectCollection.Count != 1)
            return null;

        uint processId = 0;
        foreach (ManagementObject o in managementObjectCollection)
        {
            processId = (uint)o["PROCESSID"];
        }

        return processId == 0 ? null : (int?)processId;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; otherwise the backslash added in front of
    /// a quote would be doubled too. Example: a'b\c becomes a\'b\\c. Null stays null.
    /// </summary>
    private static string? EscapeWqlString(string? value)
    {
        return value?.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Returns the service object so the caller keeps its refreshed controller.
    /// </summary>
    public static async Task<WindowsService> CreateOrUpdateAsync(this WindowsServiceInfoDto serviceInfo, string executablePath , TimeSpan startTimeout, bool forceStop = false, CancellationToken cancellationToken = default)
    {
        var service = serviceInfo.ToService();
        await service.CreateOrUpdateAsync(serviceInfo.DisplayName, executablePath, startTimeout, forceStop, cancellationToken);
        return service;
    }

    /// <summary>
    /// A missing service is created as auto-start and left stopped. An existing one is stopped,
    /// with a fixed 10-second timeout rather than startTimeout, and then reconfigured. The finally
    /// block starts it again if it was Running or Paused before, even when stopping or updating
    /// threw, so a paused service comes back Running.
    /// </summary>
    public static async Task CreateOrUpdateAsync(this WindowsService ws, string displayName, string executablePath, TimeSpan startTimeout, bool forceStop = false, CancellationToken cancellationToken = default)
    {
        ws.Refresh();
        if (!ws.Exists())
        {
            ws.Create(displayName, executablePath);
            return;
        }
        var restart = ws.ServiceController!.Status == ServiceControllerStatus.Running || ws.ServiceController.Status == ServiceControllerStatus.Paused;
        try
        {
            if (ws.ServiceController.Status != ServiceControllerStatus.Stopped)
                await ws.StopWithWaitAsync(TimeSpan.FromSeconds(10), forceStop, cancellationToken);
            ws.Update(displayName, executablePath);
        }
        finally
        {
            if (restart)
                await ws.StartWithWaitAsync(startTimeout, cancellationToken);
        }
    }

    public static void SetServiceUser(this WindowsService ws, WindowsServiceCredentials credentials)
    {
        ws.Refresh();
        ws.ThrowIfNotExists();
        IntPtr scmHandle = IntPtr.Zero;
        nint serviceHandle = IntPtr.Zero;
        try
        {
            scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open Service Control Manager: {Marshal.GetLastWin32Error()}");

            serviceHandle = OpenService(scmHandle, ws.Name, SERVICE_CHANGE_CONFIG);
            if (serviceHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open service {ws.Name}: {Marshal.GetLastWin32Error()}");
            string user;
            string? password = null;
            if (credentials == null)
            {
                user = "LocalSystem";
            }
            else if (string.IsNullOrWhiteSpace(credentials.Domain))
            {
                user = $".\\{credentials.Username}";
                password = credentials.Password;
            }
            else
            {
                user = $"{credentials.Username}@{credentials.Domain}";
                password = credentials.Password;
            }
            if (!ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE , null, null, IntPtr.Zero, null, user, password, null))
                throw new WindowsServiceException($"Failed to set service user for service {ws.Name}, Win32 Error code: {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            if (serviceHandle != IntPtr.Zero)
                CloseServiceHandle(serviceHandle);
            if (scmHandle != IntPtr.Zero)
                CloseServiceHandle(scmHandle);
        }
    }
    
    public static (string? User, string? Domain) GetCurrentServiceUser(this WindowsService ws)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT StartName FROM Win32_Service WHERE Name = '{EscapeWqlString(ws.Name)}'");
            foreach (ManagementObject service in searcher.Get())
            {
                var startName = service["StartName"]?.ToString();
                if(string.IsNullOrWhiteSpace(startName))
                    continue;
                if (string.Equals(startName, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                    return (null, null);
                if (startName.Contains('\\'))
                {
                    var parts = startName.Split('\\');
                    if (parts.Length < 2)
                        return (null, null);
                    if (string.IsNullOrWhiteSpace(parts[0]) || string.Equals(parts[0], "."))
                        return (parts[1], null); // Lokaler Benutzer
                    return (parts[1], parts[0]);
                }
                if (startName.Contains('@'))
                {
                    var parts = startName.Split('@');
                    return (parts[0], parts[1]); // Benutzer@Domain
                }
            }
            return (null, null);
        }
        catch (Exception e)
        {
            throw new WindowsServiceException($"Failed to retrieve credentials for service '{ws.Name}': {e.Message}");
        }
    }

    /// <summary>
    /// Registers an own-process, auto-start service with normal error control, no dependencies and
    /// no logon account given. It then refreshes and checks that the controller can see the
    /// service. The service is not started.
    /// </summary>
    private static void Create(this WindowsService ws, string displayName, string executablePath)
    {
        IntPtr scmHandle = IntPtr.Zero;
        nint serviceHandle = IntPtr.Zero;
        try
        {
            scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open Service Control Manager: {Marshal.GetLastWin32Error()}");

            serviceHandle = CreateService(scmHandle, ws.Name, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, executablePath, null, IntPtr.Zero, null, null, null);
            if (serviceHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to create service {ws.Name}: {Marshal.GetLastWin32Error()}"); 
            ws.Refresh();
            if(!ws.Exists())
                throw new WindowsServiceException($"Failed to get service {ws.Name} after creation");
        }
        finally
        {
            if (serviceHandle != IntPtr.Zero)
                CloseServiceHandle(serviceHandle);
            if (scmHandle != IntPtr.Zero)
                CloseServiceHandle(scmHandle);
        }
    }

    /// <summary>
    /// Changes only the binary path and display name; every other setting is passed as NO_CHANGE or
    /// null.
    /// </summary>
    private static void Update(this WindowsService ws, string displayName, string executablePath)
    {
        IntPtr scmHandle = IntPtr.Zero;
        IntPtr serviceHandle = IntPtr.Zero;
        try
        {
            scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open Service Control Manager: {Marshal.GetLastWin32Error()}");

            serviceHandle = OpenService(scmHandle, ws.Name, SERVICE_CHANGE_CONFIG);
            if (serviceHandle == IntPtr.Zero)
                throw new WindowsServiceException($"Failed to open service {ws.Name}: {Marshal.GetLastWin32Error()}");

            if (!ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, executablePath, null, IntPtr.Zero, null, null, null, displayName))
                throw new WindowsServiceException($"Failed to update service {ws.Name}: {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            if (serviceHandle != IntPtr.Zero)
                CloseServiceHandle(serviceHandle);
            if (scmHandle != IntPtr.Zero)
                CloseServiceHandle(scmHandle);
        }
    }

    /// <summary>
    /// The constructor does not look the service up; reading DisplayName forces the lookup. A
    /// missing service throws InvalidOperationException here and yields null, as does an invalid
    /// name through ArgumentException.
    /// </summary>
    private static ServiceController? GetService(string serviceName)
    {
        try
        {
            var ctr = new ServiceController(serviceName);
            _ = ctr.DisplayName;
            return ctr;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
