/*
 * Starts the settings console. Diagnostics and setup commands are handled first. After that, the
 * startup options give a data root, and ConsoleInstancePrefix turns it into the base name for a
 * mutex and two named events. A stop request only signals a running instance; otherwise the mutex
 * allows one instance per prefix, and a later launch signals Show instead. Failures become exit
 * codes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Controls;
using KidTimeGuard.Win.Core;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
using KidTimeGuard.Win.UI;
using System.Windows.Shapes;

namespace KidTimeGuard.Win;

public partial class App : Application
{
}

internal static class Program
{
    /// <summary>
    /// Normalizes the root, then hashes it, so different spellings of one folder share a name:
    /// "c:\data\" and "C:\Data" both become "C:\DATA" before SHA-256, and the first 24 hex
    /// characters are kept. The SERVICE| prefix keeps the installed-service profile apart from a
    /// plain launch on the same folder.
    /// </summary>
    internal static string ConsoleInstancePrefix(string root, bool serviceProfile)
    {
        string key = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root)).ToUpperInvariant();
        if (serviceProfile) key = "SERVICE|" + key;
        return "Local\\Galnolio.Console." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (Galnolio.Shared.RuntimeDiagnostics.TryRun(args, out var diagnosticExit, ProbeDesktop)) return diagnosticExit;
        LogManager? launchLog = null;
        try
        {
        if (args is { Length: 1 } && args[0] == "--setup-wizard") return InstallerWizard.Run(null);
        if (args is { Length: 3 } && args[0] == "--setup-wizard" && args[1] == "--source-data") return InstallerWizard.Run(args[2]);
        if (ServiceSetup.IsSetupCommand(args)) return ServiceSetup.Run(args);
        if (args.Length == 0 && ServiceSetup.ShouldRunFirstInstall(args, Galnolio.Platform.ServiceControl.Query().Installed)) return ServiceSetup.RunFirstInstall();
        if (args.Length == 0 && ServiceSetup.NeedsMaintenance()) return ServiceSetup.Run(["--maintenance"]);
        var options = StartupOptions.Parse(args);
        var paths = new PathProvider(options.DataDirectory);
        // This counts as the public service profile only when no data directory was given and the
        // service is installed.
        bool publicService = options.DataDirectory is null && Galnolio.Platform.ServiceControl.Query().Installed;
        string prefix = ConsoleInstancePrefix(paths.Root, publicService);
        // The time view gets its own suffix, so its mutex and events are separate from those of
        // the settings window.
        if (options.OpensPublicTime(publicService)) prefix += ".TimeView";
        if (options.Stop) return RequestStop(prefix + ".Stop");
        using var mutex = new Mutex(false, prefix + ".Instance");
        bool owner;
        try
        {
            owner = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this thread, so an owner that crashed
            // earlier doesn't block new launches.
            owner = true;
        }
        if (!owner)
        {
            // Background launches exit quietly; other launches ask the running instance to show
            // itself, then exit with 2.
            if (!options.Background) SignalExisting(prefix + ".Show");
            return 2;
        }
        try
        {
        using var stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Stop");
        // Clears any Stop signal left on an event that already existed, so this instance doesn't
        // close right after starting.
        stopEvent.Reset();
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Show");
        launchLog = new LogManager(paths, false);
        if (options.DataDirectory is null && !options.OpensPublicTime(publicService)) Galnolio.Shared.LegacyImport.TryImport(paths, AppContext.BaseDirectory);
        using var context = new AgentApplicationContext(stopEvent, showEvent, options, paths, launchLog);
        launchLog.Info("system", "console.started", "Galnolio settings opened.");
        int result = context.Run();
        launchLog.Info("system", "console.stopped", "Settings closed: " + context.StopReason);
        return result;
        }
        finally { mutex.ReleaseMutex(); }
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 64;
        }
        catch (Exception ex)
        {
            string message = "Agent failed (" + ex.GetType().Name + ").";
            launchLog?.TryError("system", "agent.failed", message);
            Console.Error.WriteLine(message);
            // A dialog appears only for a launch with no arguments or a setup-wizard launch. IO
            // and invalid-operation failures get the maintenance text.
            if (args.Length == 0 || (args.Length > 0 && args[0] == "--setup-wizard"))
                MessageBox.Show(ex is System.IO.IOException or InvalidOperationException ? MaintenancePresentation.FailureMessage(ex) : "앱을 열지 못했습니다. 최신 Windows Galnolio 실행 파일과 저장 폴더의 권한을 확인한 뒤 다시 실행해 주세요.\n\n오류 종류: " + ex.GetType().Name, "Windows Galnolio", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// Serves as the desktop probe for diagnostics: measuring a TextBlock exercises WPF text
    /// layout, and the result is the path of the assembly that defines Application.
    /// </summary>
    private static string ProbeDesktop()
    {
        var text = new TextBlock { Text = "Windows Galnolio" };
        text.Measure(new Size(320, 100));
        return typeof(Application).Assembly.Location;
    }

    /// <summary>
    /// Works without owning the mutex. Returns 0 once a running instance's Stop event is set, or 3
    /// when no instance has created it.
    /// </summary>
    private static int RequestStop(string eventName)
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(eventName);
            handle.Set();
            return 0;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return 3;
        }
    }

    private static void SignalExisting(string eventName)
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(eventName);
            handle.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }
}
