/*
 * Wraps the Windows service control manager for the one service named GalnolioRuntime. It covers
 * query, install, start, stop, reconfigure, disable and remove. Each public operation opens its
 * own manager and service handles with only the access it needs, and ServiceHandle closes them
 * when disposed. Start, stop, remove, configure and disable first call Query and then
 * RequireOwnService. That refuses when no service is installed, and otherwise hands the registered
 * binary path to ServiceLayout.RuntimeFromCommand for checking. Start, stop and remove poll the
 * service state every 150 ms until it settles.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Galnolio.Platform;

/// <summary>
/// A handle of zero or -1 counts as invalid, and disposing a valid one closes it through
/// CloseServiceHandle.
/// </summary>
public sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private ServiceHandle() : base(true) { }
    protected override bool ReleaseHandle() => Native.CloseServiceHandle(handle);
}

/// <summary>
/// Installed false with a null BinaryPath describes an absent service; StartType defaults to 3,
/// demand start.
/// </summary>
public sealed record ServiceSnapshot(
    bool Installed,
    uint State,
    uint ProcessId,
    string? BinaryPath,
    uint ExitCode = 0,
    uint StartType = 3)
{
    /// <summary>
    /// State 4 is SERVICE_RUNNING; the loops below also use 1 for stopped and 3 for stop pending.
    /// </summary>
    public bool Running => State == 4;
}

public static class ServiceControl
{
    public static ServiceSnapshot Query()
    {
        // Without the Windows service manager (the standalone preview elsewhere) no service is installed.
        if (!OperatingSystem.IsWindows()) return new ServiceSnapshot(false, 0, 0, null);
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        // The service is opened with SERVICE_QUERY_CONFIG (0x0001) and SERVICE_QUERY_STATUS
        // (0x0004).
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0001 | 0x0004);
        // Error 1060, ERROR_SERVICE_DOES_NOT_EXIST, means not installed; any other open failure
        // reaches CheckHandle.
        if (service.IsInvalid && Marshal.GetLastWin32Error() == 1060)
        {
            return new ServiceSnapshot(false, 0, 0, null);
        }
        Native.CheckHandle(service);
        var status = Status(service);

        // The first call, with no buffer, only reports the required size; a size of 0 or above
        // 65,536 is refused before allocating.
        Native.QueryServiceConfigW(service, IntPtr.Zero, 0, out var size);
        if (size is > 65_536 or 0) throw new IOException("서비스 구성의 크기가 올바르지 않습니다.");
        var buffer = Marshal.AllocHGlobal(checked((int)size));
        try
        {
            Native.Check(Native.QueryServiceConfigW(service, buffer, size, out _));
            // BinaryPath points inside the same buffer, so PtrToStringUni copies the string out
            // before the finally frees it.
            var config = Marshal.PtrToStructure<Native.ServiceConfig>(buffer);
            return new ServiceSnapshot(true, status.CurrentState, status.ProcessId,
                Marshal.PtrToStringUni(config.BinaryPath), status.Win32ExitCode, config.StartType);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public static void RequireOwnService(ServiceSnapshot snapshot)
    {
        if (!snapshot.Installed)
        {
            throw new IOException("등록된 서비스의 실행 경로가 Galnolio 설치 경로와 다릅니다. 변경하지 않았습니다.");
        }
        ServiceLayout.RuntimeFromCommand(snapshot.BinaryPath);
    }

    public static void Install(string? runtimePath = null)
    {
        using var manager = Native.OpenSCManagerW(null, null, 0x0001 | 0x0002);
        Native.CheckHandle(manager);
        // 0xF01FF is SERVICE_ALL_ACCESS, type 0x10 is own-process, start type 3 is demand start
        // and error control 1 is normal. The command line uses the given runtime path when one is
        // passed.
        using var service = Native.CreateServiceW(manager, "GalnolioRuntime", "Windows Bralazo.Runtime", 0xF01FF, 0x10,
            3, 1, runtimePath is null ? ServiceLayout.CommandLine : ServiceLayout.CommandFor(runtimePath), null, IntPtr.Zero, null, null, null);
        Native.CheckHandle(service);
        try
        {
            // The owner and group are Administrators, and the protected DACL gives full access to
            // SYSTEM and Administrators. Authenticated users get only query config, query status,
            // enumerate dependents, interrogate and read-control rights.
            using var descriptor = new SecurityDescriptor("O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLCSWLORC;;;AU)");
            Native.Check(Native.SetServiceObjectSecurity(service, 0x00000004, descriptor.Pointer));
            var description = new Native.Description { Text = "Galnolio 일정 계산·경고·선택형 정상 종료 서비스. 실제 종료는 부모 설정에서 별도로 켭니다." };
            Native.Check(Native.SetDescription(service, 1, ref description));
            ConfigureRecovery(service);
        }
        catch
        {
            // If any step after creation fails, the new service is marked for deletion and the
            // error rethrown.
            Native.DeleteService(service);
            throw;
        }
    }

    public static async Task StartAsync(CancellationToken token)
    {
        var snapshot = Query();
        RequireOwnService(snapshot);
        // Start type 4 is disabled, as DisableStart sets it, so it is first reset to demand start
        // before StartServiceW is called.
        if (snapshot.StartType == 4)
        {
            Configure(ServiceLayout.RuntimeFromCommand(snapshot.BinaryPath), false);
        }
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0010 | 0x0004);
        Native.CheckHandle(service);
        // Error 1056, ERROR_SERVICE_ALREADY_RUNNING, is accepted; any other failure is raised
        // through Check.
        if (!Native.StartServiceW(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056)
        {
            Native.Check(false);
        }
        while (Status(service).CurrentState != 4)
        {
            token.ThrowIfCancellationRequested();
            // Reaching stopped (1) while waiting for running means the service exited during
            // start.
            if (Status(service).CurrentState == 1)
            {
                throw new IOException("서비스가 시작 중 종료되었습니다. 서비스 기록을 확인해 주세요.");
            }
            await Task.Delay(150, token).ConfigureAwait(false);
        }
    }

    public static async Task RemoveAsync(CancellationToken token)
    {
        // No privileged Stop/Delete is sent without positive service attribution.
        RequireOwnService(Query());
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        // Access is query status, SERVICE_STOP (0x0020) and DELETE (0x10000).
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0004 | 0x0020 | 0x10000);
        Native.CheckHandle(service);
        var status = Status(service);
        // A stop control is sent only when the service is not already stopped (1) or stop pending
        // (3), and deletion waits until it reports stopped.
        if (status.CurrentState != 1 && status.CurrentState != 3)
        {
            Native.Check(Native.ControlService(service, 1, out _));
        }
        while (Status(service).CurrentState != 1)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(150, token).ConfigureAwait(false);
        }
        Native.Check(Native.DeleteService(service));
    }

    public static async Task StopAsync(CancellationToken token)
    {
        RequireOwnService(Query());
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0020 | 0x0004);
        Native.CheckHandle(service);
        var state = Status(service).CurrentState;
        // Same stop-and-wait sequence as RemoveAsync, without deleting the service.
        if (state != 1 && state != 3) Native.Check(Native.ControlService(service, 1, out _));
        while (Status(service).CurrentState != 1)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(150, token).ConfigureAwait(false);
        }
    }

    public static void Configure(string runtimePath, bool automatic)
    {
        RequireOwnService(Query());
        // The runtime path must pass ServiceLayout's command check, have no reparse point and pass
        // file protection before the service is changed.
        var commandPath = ServiceLayout.CommandFor(runtimePath);
        ServiceLayout.RejectReparsePoints(runtimePath);
        FileProtection.Validate(runtimePath, true, false);
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        // SERVICE_CHANGE_CONFIG | SERVICE_START | WRITE_DAC.
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0002 | 0x0010 | 0x00040000);
        Native.CheckHandle(service);
        // uint.MaxValue is SERVICE_NO_CHANGE for the type and error control. The start type
        // becomes 2 (automatic) or 3 (demand), and the binary path and display name are rewritten.
        Native.Check(Native.ChangeServiceConfigW(service, uint.MaxValue, automatic ? 2u : 3u, uint.MaxValue,
            commandPath, null, IntPtr.Zero, null, null, null, "Windows Bralazo.Runtime"));
        // Reapplies the same DACL that Install sets.
        using var descriptor = new SecurityDescriptor("O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLCSWLORC;;;AU)");
        Native.Check(Native.SetServiceObjectSecurity(service, 0x00000004, descriptor.Pointer));
        ConfigureRecovery(service);
    }

    public static void DisableStart()
    {
        RequireOwnService(Query());
        using var manager = Native.OpenSCManagerW(null, null, 0x0001);
        Native.CheckHandle(manager);
        using var service = Native.OpenServiceW(manager, "GalnolioRuntime", 0x0002);
        Native.CheckHandle(service);
        // Only the start type changes, to 4 (disabled); the null strings leave the other settings
        // as they are.
        Native.Check(Native.ChangeServiceConfigW(service, uint.MaxValue, 4u, uint.MaxValue,
            null, null, IntPtr.Zero, null, null, null, null));
    }

    private static void ConfigureRecovery(ServiceHandle service)
    {
        // Each configured delay becomes one restart action (type 1), followed by a zeroed entry of
        // type 0, so two delays give three actions.
        var actions = ServiceLayout.RecoveryDelaysMs.Select(delay => new Native.RecoveryAction { Type = 1, Delay = delay })
            .Append(default)
            .ToArray();
        // The actions are copied into one unmanaged block laid out as an array, which stays
        // allocated until both settings calls return.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<Native.RecoveryAction>() * actions.Length);
        try
        {
            for (var index = 0; index < actions.Length; index++)
            {
                Marshal.StructureToPtr(actions[index], pointer + index * Marshal.SizeOf<Native.RecoveryAction>(), false);
            }
            var failure = new Native.FailureActions
            {
                ResetPeriod = 86_400,
                ActionCount = (uint)actions.Length,
                Actions = pointer
            };
            // Level 2 sets the failure actions. Level 4, the failure-actions flag, also applies
            // them when the service stops with a non-zero exit code, not only when it crashes.
            Native.Check(Native.SetFailureActions(service, 2, ref failure));
            var flag = new Native.FailureFlag { Enabled = 1 };
            Native.Check(Native.SetFailureFlag(service, 4, ref flag));
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    private static Native.ServiceStatusProcess Status(ServiceHandle service)
    {
        // Level 0 asks for the process status form, which fills the state, process id and exit
        // code that Query and the polling loops read.
        Native.Check(Native.QueryServiceStatusEx(service, 0, out var status,
            Marshal.SizeOf<Native.ServiceStatusProcess>(), out _));
        return status;
    }
}
