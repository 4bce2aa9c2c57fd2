/*
 * Loads, saves and deletes one serialized ServerConnection at a fixed path under root. For the
 * protected service, the JSON bytes pass through machine-scope DPAPI with fixed entropy. Save
 * writes a uniquely named staged file and swaps it in, so the stored file is replaced whole.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Galnolio.Platform;
using Galnolio.Shared;

namespace Bralazo.Runtime;

/// <summary>
/// Keeps this PC's web connection in server-connection.bin. The protected service encrypts it
/// for this machine with Windows DPAPI; the standalone preview keeps it in its own data folder.
/// Failures surface as IOException or InvalidDataException.
/// </summary>
public sealed class ServerConnectionStore(string root, bool protectedService)
{
    /// <summary>
    /// Caps what Load reads at 64 KiB, which also keeps the length cast to int in range.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Must be the same for protect and unprotect; data protected with other entropy fails to
    /// unprotect, and Load reports InvalidDataException.
    /// </summary>
    private static readonly byte[] Entropy = "Galnolio.ServerConnection.v1"u8.ToArray();
    private readonly string _file = Path.Combine(root, "server-connection.bin");

    public ServerConnection? Load()
    {
        // RejectReparsePoints runs before each read, write and delete of the file.
        ServiceLayout.RejectReparsePoints(_file);
        byte[] bytes;
        // A missing file or folder counts as nothing saved and yields null rather than an error.
        try
        {
            using var input = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length > MaximumBytes) throw new InvalidDataException("웹 연결 정보 파일이 너무 큽니다.");
            bytes = new byte[(int)input.Length];
            input.ReadExactly(bytes);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        try
        {
            // A JSON null literal deserializes to null and is rejected; DPAPI and JSON errors are
            // rewrapped below as InvalidDataException.
            return JsonSerializer.Deserialize<ServerConnection>(protectedService ? Dpapi(bytes, false) : bytes)
                ?? throw new InvalidDataException("웹 연결 정보가 비어 있습니다.");
        }
        catch (Exception error) when (error is JsonException or Win32Exception)
        {
            throw new InvalidDataException("웹 연결 정보를 읽지 못했습니다.", error);
        }
    }

    public void Save(ServerConnection connection)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(connection);
        try { if (protectedService) bytes = Dpapi(bytes, true); }
        catch (Win32Exception error) { throw new IOException("웹 연결 정보를 보호 저장하지 못했습니다.", error); }
        ServiceLayout.RejectReparsePoints(_file);
        // A random name per save keeps staged files from colliding, since CreateNew refuses an
        // existing file.
        var staged = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally deletes the staged file whenever Replace did not consume it, for instance
        // after a failed write.
        try
        {
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough))
            {
                output.Write(bytes);
                // Flush(true) pushes the bytes to disk before the replace, so the swapped-in file
                // is complete.
                output.Flush(true);
            }
            KidTimeGuard.Win.Storage.AtomicJournalFile.Replace(staged, _file);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    public void Forget()
    {
        ServiceLayout.RejectReparsePoints(_file);
        // File.Delete does not throw when the file itself no longer exists.
        File.Delete(_file);
    }

    // Machine-scope DPAPI: only this PC's LocalSystem service and administrators can read the token.
    private static byte[] Dpapi(byte[] data, bool protect)
    {
        // Both arrays are pinned so their addresses stay fixed while the native calls read them
        // through the Blob pointers.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropy = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            Blob source = new(data.Length, input.AddrOfPinnedObject()), salt = new(Entropy.Length, entropy.AddrOfPinnedObject());
            if (!(protect
                    ? CryptProtectData(ref source, null, ref salt, 0, 0, UiForbidden | LocalMachine, out var output)
                    : CryptUnprotectData(ref source, 0, ref salt, 0, 0, UiForbidden, out output)))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The output buffer is allocated by DPAPI and must go back through LocalFree once
            // copied.
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { input.Free(); entropy.Free(); }
    }

    private const int UiForbidden = 1, LocalMachine = 4;
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob(int length, nint data) { public int Length = length; public nint Data = data; }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob data, string? description, ref Blob entropy, nint reserved,
        nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob data, nint description, ref Blob entropy, nint reserved,
        nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}
