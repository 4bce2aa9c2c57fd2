/*
 * Enumerates Terminal Services sessions to see whether one is in state 0 with a user token, and
 * reads the unbiased interrupt time as a clock that skips sleep.
 */
using System.Runtime.InteropServices;

namespace Bralazo.Runtime;

/// <summary>What the service counts as the child using the PC: a signed-in active session, measured in awake time.</summary>
internal static class UserSessionUsage
{
    public static bool HasLoggedInSession()
    {
        // If sessions cannot be enumerated, no session is counted and the answer is false.
        if (!WTSEnumerateSessionsW(0, 0, 1, out nint list, out int count)) return false;
        try
        {
            int size = Marshal.SizeOf<SessionInfo>();
            for (int i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<SessionInfo>(list + i * size);
                // The token is obtained only to prove that a user is signed in, and it is closed
                // at once.
                if (session.State != 0 || !WTSQueryUserToken(session.Id, out nint token)) continue;
                CloseHandle(token);
                return true;
            }
            return false;
        }
        finally { WTSFreeMemory(list); }
    }

    /// <summary>100 ns ticks since boot, without the time spent asleep or hibernated.</summary>
    public static long AwakeTicks() => QueryUnbiasedInterruptTime(out ulong ticks)
        ? (long)ticks : throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

    /// <summary>
    /// Field order and sizes must mirror the native session record, since entry i is read at offset
    /// i * size.
    /// </summary>
    private readonly record struct SessionInfo(uint Id, nint Station, int State);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool QueryUnbiasedInterruptTime(out ulong ticks);
}
