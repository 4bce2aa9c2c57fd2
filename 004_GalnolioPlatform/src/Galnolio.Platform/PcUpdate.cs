using System.Security.Cryptography;
using System.Text.Json;

namespace Galnolio.Platform;

public sealed record PcUpdateFile(string Name, long Length, string Sha256);
