using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Galnolio.Platform;

internal static class Native
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern ServiceHandle OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern ServiceHandle OpenServiceW(ServiceHandle manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern ServiceHandle CreateServiceW(ServiceHandle manager, string name, string display,
        uint access, uint type, uint start, uint error, string path, string? group, IntPtr tag,
        string? dependencies, string? user, string? password);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool DeleteService(ServiceHandle service);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool SetServiceObjectSecurity(ServiceHandle service, uint information, IntPtr descriptor);
    // ChangeServiceConfig2W takes a pointer to a wrapper structure, not a bare string.
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    internal static extern bool SetDescription(ServiceHandle service, uint level, ref Description description);
    /// <summary>
    /// Same entry point as SetDescription. Each overload passes the one structure its info level
    /// expects.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    internal static extern bool SetFailureActions(ServiceHandle service, uint level, ref FailureActions actions);
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    internal static extern bool SetFailureFlag(ServiceHandle service, uint level, ref FailureFlag flag);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool QueryServiceStatusEx(ServiceHandle service, uint level, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool QueryServiceConfigW(ServiceHandle service, IntPtr config, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool StartServiceW(ServiceHandle service, uint count, IntPtr arguments);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool ControlService(ServiceHandle service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool ChangeServiceConfigW(ServiceHandle service, uint type, uint start, uint error,
        string? binary, string? group, IntPtr tag, string? dependencies, string? account, string? password, string? display);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision, out IntPtr descriptor, IntPtr size);
    [DllImport("kernel32.dll")]
    internal static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool SetKernelObjectSecurity(IntPtr handle, uint information, IntPtr descriptor);
    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint processId);

    /// <summary>
    /// Must run right after the P/Invoke, since the last error holds only the most recent
    /// SetLastError call.
    /// </summary>
    internal static void Check(bool value) { if (!value) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
    /// <summary>
    /// An invalid handle becomes a Win32Exception carrying the last error.
    /// </summary>
    internal static void CheckHandle(SafeHandle value) { if (value.IsInvalid) Check(false); }

    /// <summary>
    /// Marshals as a single pointer to a UTF-16 string, the wrapper ChangeServiceConfig2W reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Description
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Text;
    }

    /// <summary>
    /// Field order and pointer-sized fields follow the native layout on 32- and 64-bit. Actions
    /// points to ActionCount RecoveryAction entries.
    /// </summary>
    internal struct FailureActions
    {
        public uint ResetPeriod;
        public IntPtr RebootMessage;
        public IntPtr Command;
        public uint ActionCount;
        public IntPtr Actions;
    }
    internal struct RecoveryAction { public uint Type; public uint Delay; }
    /// <summary>
    /// int matches the 4-byte native BOOL.
    /// </summary>
    internal struct FailureFlag { public int Enabled; }

    /// <summary>
    /// Read straight from unmanaged memory, so the strings stay pointers and are valid only while
    /// their buffer lives.
    /// </summary>
    internal struct ServiceConfig
    {
        public uint Type;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPath;
        public IntPtr Group;
        public uint Tag;
        public IntPtr Dependencies;
        public IntPtr StartName;
        public IntPtr DisplayName;
    }

    internal struct ServiceStatus
    { public uint Type, CurrentState, Accepted, Win32ExitCode, ServiceExitCode, Checkpoint, WaitHint; }
    /// <summary>
    /// Extends ServiceStatus with ProcessId and Flags. The size passed to QueryServiceStatusEx must
    /// be this struct's size.
    /// </summary>
    internal struct ServiceStatusProcess
    { public uint Type, CurrentState, Accepted, Win32ExitCode, ServiceExitCode, Checkpoint, WaitHint, ProcessId, Flags; }
}
