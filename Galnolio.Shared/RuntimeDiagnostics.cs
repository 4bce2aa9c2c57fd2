/*
 * Handles an optional host-verification command before normal startup. TryRun returns false when
 * the first argument is not the flag, so the caller carries on. Otherwise it returns true and
 * reports the result through the out parameter. Runtime and process details are gathered into an
 * anonymous object and written as indented JSON. If anything throws, an error object is written to
 * the same path instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Galnolio.Shared;

/// <summary>
/// Host verification entry point. When invoked with --verify-host and an
/// output path, writes one JSON object describing the runtime host and sets
/// the exit code: 0 on success, 1 on failure, 64 on bad usage.
/// </summary>
public static class RuntimeDiagnostics
{
    public static bool TryRun(string[] args, out int exitCode,
        Func<string?>? desktopProbe = null)
    {
        // Zero is also the success result when no exception is thrown below.
        exitCode = 0;
        if (args.Length == 0 || args[0] != "--verify-host") return false;
        // A missing path or extra arguments are checked only after the flag matches, so this
        // returns true with 64.
        if (args.Length != 2) { exitCode = 64; return true; }

        try
        {
            // The desktop root comes only from the optional probe. Without one, that field
            // serializes as null.
            string? desktop = desktopProbe?.Invoke();
            using var process = Process.GetCurrentProcess();
            var result = new
            {
                app = ProductInfo.Version,
                requestedStorage = "app-private",
                executableDirectory = Path.Combine(AppContext.BaseDirectory, "dotnet"),
                runtimeVersion = Environment.Version.ToString(),
                runtimeDirectory = System.Runtime.InteropServices.RuntimeEnvironment
                    .GetRuntimeDirectory(),
                apartment = Thread.CurrentThread
                    .GetApartmentState().ToString(),
                processPath = Environment.ProcessPath,
                baseDirectory = AppContext.BaseDirectory,
                dotnetWindowsDesktopRoot = desktop,
                sharedWinForms = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "System.Windows.Forms")?.Location,
                nativeHost = process.Modules.Cast<ProcessModule>()
                    .Where(m => m.ModuleName is "coreclr.dll" or "hostfxr.dll"
                        or "hostpolicy.dll")
                    .Select(m => m.FileName)
                    .ToArray(),
            };
            string path = Path.GetFullPath(args[1]);
            // CreateNew throws if the file already exists, which sends control to the catch and
            // yields exit code 1.
            using var output = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(output, result,
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception error)
        {
            exitCode = 1;
            try
            {
                string path = Path.GetFullPath(args[1]);
                using var failed = new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(failed, new { error = error.ToString() });
            }
            catch
            {
                // The original failure code is the testable contract;
                // diagnostic file creation failure cannot mask it.
            }
        }
        // Reached on both the success and failure paths, so any call with the flag counts as
        // handled.
        return true;
    }
}
