/*
 * Installs, reconfigures, starts, stops and removes the DeskInfo service through direct calls into
 * the Windows service control manager. Each public method opens its own manager handle through
 * Manager, whose Dispose closes it. Any service handle a method opens is closed in a finally block
 * or before it throws. Native failures surface as Win32Exception carrying the last Win32 error,
 * except for a few codes that a method treats as already done, such as a service that already
 * runs. Start and Stop block in WaitFor until the target state is reached or the timeout passes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DeskInfo.Service.Setup;

/// <summary>
/// Managing <c>DeskInfo</c> service via the service control manager (Advapi32 interop).
/// </summary>
internal static class ServiceManager
{
    /// <summary>Installs the service or updates path and parameters.</summary>
    /// <returns><c>true</c> when the service was newly installed.</returns>
    public static bool InstallOrUpdate(string exePath)
    {
        using var scm = Manager.Open();
        // The path is quoted so that a path containing spaces is read as one binary path and not
        // as an exe followed by arguments.
        var command = "\"" + exePath + "\"";

        var created = false;
        var service = ScmNative.OpenService(scm.Handle, ServiceNames.ServiceName, ScmNative.SERVICE_ALL_ACCESS);
        if (service == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Only a missing service leads to creation; any other open failure, such as access
            // denied, is raised.
            if (error is not ScmNative.ERROR_SERVICE_DOES_NOT_EXIST)
            {
                throw new Win32Exception(error);
            }
            service = ScmNative.CreateService(
                scm.Handle, ServiceNames.ServiceName, ServiceNames.DisplayName, ScmNative.SERVICE_ALL_ACCESS,
                ScmNative.SERVICE_WIN32_OWN_PROCESS, ScmNative.SERVICE_AUTO_START, ScmNative.SERVICE_ERROR_NORMAL,
                command, null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            created = true;
        }
        else if (!ScmNative.ChangeServiceConfig(
                     service, ScmNative.SERVICE_WIN32_OWN_PROCESS, ScmNative.SERVICE_AUTO_START,
                     ScmNative.SERVICE_ERROR_NORMAL, command, null, IntPtr.Zero, null, "LocalSystem",
                     string.Empty, ServiceNames.DisplayName))
        {
            var error = Marshal.GetLastWin32Error();
            // The handle is closed here by hand because the try/finally below has not been entered
            // yet.
            ScmNative.CloseServiceHandle(service);
            throw new Win32Exception(error);
        }

        // Description, delayed start and failure actions are applied to both new and updated
        // services. Turning delayed auto start off lets the service start with the regular
        // automatic services.
        try
        {
            var description = new ScmNative.SERVICE_DESCRIPTION { lpDescription = ServiceNames.Description };
            ScmNative.ChangeServiceConfig2(
                service, ScmNative.SERVICE_CONFIG_DESCRIPTION, ref description);

            var delayed = new ScmNative.SERVICE_DELAYED_AUTO_START_INFO { fDelayedAutostart = false };
            ScmNative.ChangeServiceConfig2(
                service, ScmNative.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref delayed);

            SetFailureActions(service);
        }
        finally
        {
            ScmNative.CloseServiceHandle(service);
        }

        return created;
    }

    /// <summary>Restart after 5 s, 5 s and 30 s on an unexpected exit; the count resets after a day.</summary>
    private static void SetFailureActions(IntPtr service)
    {
        // Restart delays are given in milliseconds, while the reset period below is given in
        // seconds, so 86_400 means one day.
        var actions = new ScmNative.SC_ACTION[]
        {
            new() { Type = ScmNative.SC_ACTION_RESTART, Delay = 5_000 },
            new() { Type = ScmNative.SC_ACTION_RESTART, Delay = 5_000 },
            new() { Type = ScmNative.SC_ACTION_RESTART, Delay = 30_000 }
        };

        // The actions are copied one after another into a single unmanaged block of three times
        // the struct size, which the native struct references through lpsaActions. The block is
        // freed only after both configuration calls have returned.
        var size = Marshal.SizeOf<ScmNative.SC_ACTION>();
        var buffer = Marshal.AllocHGlobal(size * actions.Length);
        try
        {
            for (var i = 0; i < actions.Length; i++)
            {
                Marshal.StructureToPtr(actions[i], buffer + (i * size), false);
            }

            var failure = new ScmNative.SERVICE_FAILURE_ACTIONS
            {
                dwResetPeriod = 86_400,
                cActions = actions.Length,
                lpsaActions = buffer
            };
            ScmNative.ChangeServiceConfig2(service, ScmNative.SERVICE_CONFIG_FAILURE_ACTIONS, ref failure);

            // Failure actions also on non crash exits (termination with exit code).
            var flag = new ScmNative.SERVICE_FAILURE_ACTIONS_FLAG
            {
                fFailureActionsOnNonCrashFailures = true
            };
            ScmNative.ChangeServiceConfig2(service, ScmNative.SERVICE_CONFIG_FAILURE_ACTIONS_FLAG, ref flag);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Start and wait until it runs.</summary>
    public static void Start(TimeSpan wait)
    {
        using var scm = Manager.Open();
        var service = OpenExisting(scm);
        try
        {
            // A service that is already running counts as success, so Start can be called
            // repeatedly and still waits for the running state.
            if (!ScmNative.StartService(service, 0, null)
                && Marshal.GetLastWin32Error() is var error and not ScmNative.ERROR_SERVICE_ALREADY_RUNNING)
            {
                throw new Win32Exception(error);
            }
            WaitFor(service, ScmNative.SERVICE_RUNNING, wait);
        }
        finally
        {
            ScmNative.CloseServiceHandle(service);
        }
    }

    /// <summary>Stops the service and waits. Returns false, if it is not installed.</summary>
    public static bool Stop(TimeSpan wait)
    {
        using var scm = Manager.Open();
        // Any open failure, not only a missing service, makes Stop return false.
        var service = ScmNative.OpenService(scm.Handle, ServiceNames.ServiceName, ScmNative.SERVICE_ALL_ACCESS);
        if (service == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var status = new ScmNative.SERVICE_STATUS();
            // A service that is not active is tolerated, and WaitFor then simply confirms the
            // stopped state.
            if (!ScmNative.ControlService(service, ScmNative.SERVICE_CONTROL_STOP, ref status)
                && Marshal.GetLastWin32Error() is var error and not ScmNative.ERROR_SERVICE_NOT_ACTIVE)
            {
                throw new Win32Exception(error);
            }
            WaitFor(service, ScmNative.SERVICE_STOPPED, wait);
            return true;
        }
        finally
        {
            ScmNative.CloseServiceHandle(service);
        }
    }

    /// <summary>Remove the service (does not stop agents).</summary>
    public static bool Delete()
    {
        using var scm = Manager.Open();
        var service = ScmNative.OpenService(scm.Handle, ServiceNames.ServiceName, ScmNative.SERVICE_ALL_ACCESS);
        if (service == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // A service already marked for deletion counts as removed; the service manager
            // completes the deletion once all handles to the service are closed.
            if (!ScmNative.DeleteService(service)
                && Marshal.GetLastWin32Error() is var error and not ScmNative.ERROR_SERVICE_MARKED_FOR_DELETE)
            {
                throw new Win32Exception(error);
            }
            return true;
        }
        finally
        {
            ScmNative.CloseServiceHandle(service);
        }
    }

    /// <summary>Whether the service is installed.</summary>
    public static bool Exists()
    {
        using var scm = Manager.Open();
        var service = ScmNative.OpenService(scm.Handle, ServiceNames.ServiceName, ScmNative.SERVICE_ALL_ACCESS);
        if (service == IntPtr.Zero)
        {
            return false;
        }
        ScmNative.CloseServiceHandle(service);
        return true;
    }

    private static IntPtr OpenExisting(Manager scm)
    {
        var service = ScmNative.OpenService(scm.Handle, ServiceNames.ServiceName, ScmNative.SERVICE_ALL_ACCESS);
        if (service == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return service;
    }

    /// <summary>Polls <c>QueryServiceStatus</c> until <paramref name="state"/> is reached.</summary>
    private static void WaitFor(IntPtr service, int state, TimeSpan wait)
    {
        // Polls every 250 ms, and the deadline is checked only while the state still differs, so a
        // 30 s wait allows about 120 queries before a TimeoutException. The loop also ends without
        // an exception when QueryServiceStatus returns false.
        var deadline = DateTime.UtcNow + wait;
        var status = new ScmNative.SERVICE_STATUS();
        while (ScmNative.QueryServiceStatus(service, ref status) && status.dwCurrentState != state)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException(
                    $"The service did not reach state {state} within {wait.TotalSeconds:0} s.");
            }
            Thread.Sleep(250);
        }
    }

    /// <summary>Handle of the service control manager with guaranteed release.</summary>
    private sealed class Manager : IDisposable
    {
        private Manager(IntPtr handle) => Handle = handle;

        public IntPtr Handle { get; }

        public static Manager Open()
        {
            // Asks for full access to the service manager, which needs administrator rights;
            // CommandLine.Run checks those rights before any action.
            var handle = ScmNative.OpenSCManager(null, null, ScmNative.SC_MANAGER_ALL_ACCESS);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new Manager(handle);
        }

        public void Dispose() => ScmNative.CloseServiceHandle(Handle);
    }
}
