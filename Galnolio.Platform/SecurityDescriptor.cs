using System.Runtime.InteropServices;

namespace Galnolio.Platform;

/// <summary>A native self-relative security descriptor built from SDDL, freed on dispose.</summary>
public sealed class SecurityDescriptor : IDisposable
{
    public SecurityDescriptor(string sddl)
    {
        // Revision 1 is the SDDL revision this conversion accepts. A failed conversion throws
        // before Pointer is set.
        Native.Check(Native.ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out var pointer, IntPtr.Zero));
        Pointer = pointer;
    }

    public IntPtr Pointer { get; private set; }

    /// <summary>
    /// Frees the buffer with LocalFree, which this conversion requires. Clearing the pointer makes
    /// a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        if (Pointer != IntPtr.Zero) Native.LocalFree(Pointer);
        Pointer = IntPtr.Zero;
    }
}
