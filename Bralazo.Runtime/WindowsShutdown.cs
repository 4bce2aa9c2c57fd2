/*
 * Carries out a service shutdown request by launching a helper in the active console user's
 * session and waiting up to 10 seconds for it to redeem a one-time ticket. WindowsShutdown issues
 * the ticket and starts the process. HybridShutdown holds the single outstanding ticket, and its
 * Redeem wakes the WaitRedeemed call that Request blocks in.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Bralazo.Runtime;

/// <summary>
/// The service's shutdown action. Session 0 cannot end the child's session politely, so it hands a hybrid
/// shutdown to the child's session: it starts Bralazo.Notice.exe in the active console session with a one-time
/// ticket on its command line (<c>--service --shutdown-ticket T [--force]</c>), bound to that process id before
/// the process runs; the helper redeems it over the service pipe (<c>redeem-shutdown</c>) and only then asks
/// Windows to shut down. A ticket nobody redeems in time is revoked and the request reported as failed.
/// </summary>
internal sealed class WindowsShutdown : IConfigurableShutdownAction
{
    /// <summary>
    /// Read once per Request to decide whether --force goes on the command line.
    /// </summary>
    private volatile bool _force;
    public HybridShutdown Hybrid { get; } = new();
    public void SetForceShutdown(bool force) => _force = force;

    public ShutdownResult Request()
    {
        try
        {
            // 32 random bytes become a 64-character hex ticket, new for every request.
            string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            string helper = Path.Combine(AppContext.BaseDirectory, "Bralazo.Notice.exe");
            // The callback registers the ticket with the new process id before the helper's thread
            // is resumed, so the helper can redeem at once.
            StartInUserSession(helper, $"\"{helper}\" --service --shutdown-ticket {ticket}" + (_force ? " --force" : ""),
                processId => Hybrid.Expect(ticket, processId));
            // Succeeds only if the helper redeemed within 10 seconds; otherwise WaitRedeemed has
            // already revoked the ticket and the request fails.
            return Hybrid.WaitRedeemed(ticket, TimeSpan.FromSeconds(10)) ? new(true, null) : new(false, 1460);
        }
        catch (Win32Exception error) { return new(false, error.NativeErrorCode); }
    }

    private static void StartInUserSession(string path, string commandLine, Action<uint> created)
    {
        uint session = WTSGetActiveConsoleSessionId();
        // With no session attached to the console there is no user to run the helper for, so the
        // request fails.
        if (session == uint.MaxValue) throw new Win32Exception(1312);
        if (!WTSQueryUserToken(session, out nint token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        nint environment = 0;
        try
        {
            // The helper gets the signed-in user's environment block rather than the service's.
            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // CreateProcessW may write into the command-line buffer, which is why a mutable
            // StringBuilder is passed.
            if (!CreateProcessAsUserW(token, path, new StringBuilder(commandLine), 0, 0, false, 0x404, environment,
                    Path.GetDirectoryName(path), ref startup, out ProcessInformation process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                created(process.ProcessId);
                // Only ResumeThread lets the helper run. If binding the ticket or resuming fails,
                // the catch kills the process, so no helper runs without a bound ticket.
                if (ResumeThread(process.Thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch
            {
                TerminateProcess(process.Process, 1);
                throw;
            }
            finally { CloseHandle(process.Thread); CloseHandle(process.Process); }
        }
        finally
        {
            if (environment != 0) DestroyEnvironmentBlock(environment);
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2; public nint Reserved3, StdInput, StdOutput, StdError;
    }
    private struct ProcessInformation { public nint Process, Thread; public uint ProcessId, ThreadId; }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string application, StringBuilder commandLine, nint processAttributes,
        nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref StartupInfo startup, out ProcessInformation process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(nint process, uint exitCode);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}

/// <summary>One outstanding shutdown ticket: it redeems once, only for the process it was issued to, within a minute.</summary>
internal sealed class HybridShutdown(TimeProvider? clock = null)
{
    /// <summary>
    /// Any TimeProvider can drive expiry and waiting; null means the system clock.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _gate = new();
    private string? _ticket;
    private uint _processId;
    private DateTimeOffset _expires;
    private bool _redeemed;

    public void Expect(string ticket, uint processId)
    {
        // Replaces any earlier ticket outright, so only the latest request can be redeemed, for
        // one minute from now.
        lock (_gate) { _ticket = ticket; _processId = processId; _expires = _clock.GetUtcNow().AddMinutes(1); _redeemed = false; }
    }

    public bool Redeem(string? ticket, uint clientProcessId)
    {
        lock (_gate)
        {
            // Fails when no ticket is outstanding, no ticket is given, the process id differs, the
            // ticket has expired or the text differs. FixedTimeEquals compares the bytes without
            // stopping at the first difference.
            if (_ticket is null || ticket is null || clientProcessId != _processId || _clock.GetUtcNow() >= _expires ||
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ticket), Encoding.ASCII.GetBytes(_ticket)))
                return false;
            // Clearing the ticket makes it single-use; PulseAll wakes WaitRedeemed so it sees
            // _redeemed.
            _ticket = null; _redeemed = true;
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    public bool WaitRedeemed(string ticket, TimeSpan timeout)
    {
        lock (_gate)
        {
            var until = _clock.GetUtcNow() + timeout;
            // Monitor.Wait releases the lock so Redeem can enter. The loop rechecks after each
            // wake and stops early if a newer Expect replaced the ticket. Example: with a 10 s
            // timeout and a redeem at 3 s, the pulse wakes it and it returns true.
            for (var left = timeout; !_redeemed && _ticket == ticket && left > TimeSpan.Zero; left = until - _clock.GetUtcNow())
                Monitor.Wait(_gate, left);
            // Revokes the ticket if it is still unredeemed, so a late helper can no longer use it.
            if (_ticket == ticket) _ticket = null;
            return _redeemed;
        }
    }
}
