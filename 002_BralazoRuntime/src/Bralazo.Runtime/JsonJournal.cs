using System.Text.Json;
using Galnolio.Platform;

namespace Bralazo.Runtime;

internal static class JsonJournal {
    internal static T? Read<T>(string file, T? fallback, long maximum = 2000000) {
        ServiceLayout.RejectReparsePoints(file);
        try {
            using var input = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var length = input.Length;
            if (length > maximum || length > int.MaxValue)
                throw new InvalidDataException("Journal exceeds its size limit.");
            var bytes = new byte[(int)length];
            input.ReadExactly(bytes);
            if (input.ReadByte() != -1)
                throw new IOException("Journal changed while it was being read.");
            return JsonSerializer.Deserialize<T>(bytes) ??
                throw new InvalidDataException("Journal is empty.");
        } catch (FileNotFoundException) {
            return fallback;
        } catch (DirectoryNotFoundException) {
            return fallback;
        }
    }

    internal static void Write<T>(string file, T value) {
        ServiceLayout.RejectReparsePoints(file);
        var staged = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(staged, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                JsonSerializer.Serialize(output, value);
                output.Flush(true);
            }
            AtomicJournalFile.Replace(staged, file);
        } finally {
            if (File.Exists(staged)) File.Delete(staged);
        }
    }
}
