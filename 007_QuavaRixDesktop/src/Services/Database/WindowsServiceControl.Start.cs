/*
 * Asks Windows to start a named service and turns the outcome into a ServiceStartResult instead of
 * an exception: Disabled, Started, Missing, AccessDenied or Failed.
 */
using System.ServiceProcess;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Services.Database;

public sealed partial class WindowsServiceControl
{
    /// <summary>Asks Windows to start an installed service; it does not wait for it to be running.</summary>
    public ServiceStartResult TryStart(string service)
    {
        // Reading StartType or Status on a service that is not installed throws
        // InvalidOperationException, so those reads sit inside the try along with Start.
        try
        {
            using var controller = new ServiceController(service);
            if (controller.StartType == ServiceStartMode.Disabled) return ServiceStartResult.Disabled;
            // A service already running or starting counts as Started without calling Start, which
            // throws for a service that is already running.
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
                return ServiceStartResult.Started;
            controller.Start();
            return ServiceStartResult.Started;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
        {
            // 1060: the service is not installed.
            return ServiceStartResult.Missing;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 5 })
        {
            // 5: access denied; starting it needs an administrator.
            return ServiceStartResult.AccessDenied;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Any other failure, including a Win32Exception thrown directly, is logged with the
            // service name and reported as Failed.
            AppLog.Warn($"The database service {service} could not be started: {ex.Message}");
            return ServiceStartResult.Failed;
        }
    }
}
