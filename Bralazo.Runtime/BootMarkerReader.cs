using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Bralazo.Runtime;

/// <summary>
/// Identifies the current Windows boot by the kernel's boot counter, which only administrators can write and
/// which a clock change cannot move; null when Windows doesn't report it.
/// </summary>
internal sealed class BootMarkerReader
{
    public BootMarker? Read()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        // A missing key or a non-integer value yields null rather than a guessed boot.
        if (key?.GetValue("BootId") is not int counter) return null;
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Galnolio.Boot|" + counter)));
        // The start time is now minus uptime, so it follows the wall clock. Only the id is stable
        // across a clock change.
        return new(id, DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64), "windows");
    }
}
