/*
 * Parses command-line arguments into startup flags and decides whether the public time window
 * opens. Parse walks the arguments once and accepts each flag at most once. --parent-settings and
 * --time-view exclude each other, and --data-dir and --run-for-seconds consume the following
 * argument. Any unknown, repeated or trailing value flag falls to the default case and throws the
 * usage text. After the loop, --stop must stand alone, and background mode cannot combine with an
 * explicit UI mode.
 */
using System;

namespace KidTimeGuard.Win.Core;

internal sealed record StartupOptions(bool Stop, bool Background, string? DataDirectory,
                                      TimeSpan? RunFor,
                                      bool ParentSettings = false,
                                      bool TimeView = false)
{
    internal const string CurrentVersion = "1.11.1";
    /// <summary>
    /// For example, no arguments with an installed service gives true, while adding --data-dir or
    /// --parent-settings gives false unless --time-view is set.
    /// </summary>
    internal bool OpensPublicTime(bool serviceProfile) =>
        !Stop && !Background && (TimeView || (serviceProfile && DataDirectory is null && !ParentSettings));

    public static StartupOptions Parse(string[] args)
    {
        bool stop = false, background = false, parentSettings = false, timeView = false;
        string? dataDirectory = null;
        TimeSpan? runFor = null;
        for (int index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--parent-settings" when !parentSettings && !timeView: parentSettings = true; break;
                case "--time-view" when !timeView && !parentSettings: timeView = true; break;
                case "--stop" when !stop: stop = true; break;
                case "--background" when !background: background = true; break;
                // When --data-dir is the last argument, the index guard fails and the usage
                // exception is thrown.
                case "--data-dir" when dataDirectory is null && index + 1 < args.Length:
                    dataDirectory = args[++index];
                    if (string.IsNullOrWhiteSpace(dataDirectory))
                        throw new ArgumentException("--data-dir requires a directory path.");
                    break;
                case "--run-for-seconds" when runFor is null && index + 1 < args.Length:
                    // For example, "90" gives 90 seconds, while "0", "3601" or a non-number
                    // throws.
                    if (!int.TryParse(args[++index], out int seconds) || seconds is < 1 or > 3600)
                        throw new ArgumentException("--run-for-seconds requires an integer from 1 to 3600.");
                    runFor = TimeSpan.FromSeconds(seconds);
                    break;
                default:
                    throw new ArgumentException("Usage: [--parent-settings | --time-view] [--background] [--data-dir PATH] [--run-for-seconds 1..3600] or --stop");
            }
        }
        // A repeated --stop is already rejected in the loop, so this catches --stop combined with
        // any other argument.
        if (stop && args.Length != 1)
            throw new ArgumentException("Use --stop by itself.");
        if (background && (parentSettings || timeView))
            throw new ArgumentException("Explicit UI modes cannot run in background mode.");
        return new StartupOptions(stop, background, dataDirectory, runFor, parentSettings, timeView);
    }
}
