/*
 * Classifies the current process's Windows account. It is Administrator if the token passes the
 * Administrators role check; otherwise the token's elevation type decides. It falls back to
 * Unknown when that query or the identity lookup fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace KidTimeGuard.Win.Services;

internal enum WindowsAccountKind { Unknown, Standard, Administrator, ElevatedProcess }

/// <summary>현재 Windows 계정이 관리 서비스를 멈출 수 있는 권한인지 알려 준다.</summary>
internal static class WindowsAccountContext
{
    public static WindowsAccountKind Current()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Under UAC, an unelevated administrator's token fails this check, so such accounts
            // fall through to the elevation query.
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return WindowsAccountKind.Administrator;
            // TokenElevationType 3 (limited): an administrator account running this app without elevation.
            return !GetTokenInformation(identity.Token, 18, out var type, sizeof(int), out _) ? WindowsAccountKind.Unknown
                : type == 3 ? WindowsAccountKind.ElevatedProcess : WindowsAccountKind.Standard;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or Win32Exception)
        {
            return WindowsAccountKind.Unknown;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);
}
