#pragma warning disable CA1416
using Microsoft.Win32;

namespace Galnolio.Platform;

/// <summary>The Start menu shortcut and the sign-in notice entry of the installed package.</summary>
public static class DesktopRegistration
{
    /// <summary>
    /// The notice entry is under the machine-wide Run key, so it starts at every user's sign-in.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string NoticeValue = "GalnolioNotice";
    private static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Windows Galnolio.lnk");

    /// <summary>Points the all-users Start menu shortcut at the package's console.</summary>
    public static void Register(string packageDir)
    {
        var package = Path.GetFullPath(packageDir);
        var console = Path.Combine(package, "Galnolio.Console.exe");
        ServiceLayout.RejectReparsePoints(console);
        // Both checks come before the shortcut is written. A failure throws and leaves any
        // existing shortcut as it was.
        if (!ServiceLayout.IsTrustedRuntimePath(Path.Combine(package, "Bralazo.Runtime.exe")) || !File.Exists(console))
            throw new IOException("바로가기를 만들 설치 폴더가 올바르지 않습니다.");
        ServiceLayout.RejectReparsePoints(Shortcut);
        // The true argument makes GetTypeFromProgID throw when the WScript.Shell ProgID is not
        // registered.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        var link = shell.CreateShortcut(Shortcut);
        link.TargetPath = console;
        link.WorkingDirectory = package;
        link.Description = "Windows Galnolio";
        link.Save();
    }

    /// <summary>Service start type automatic/manual, and the sign-in notice of the service's own package with it.</summary>
    public static void SetAutoStart(bool automatic)
    {
        var service = ServiceControl.Query();
        ServiceControl.RequireOwnService(service);
        // The notice path is taken from the registered service's binary path, not from this
        // process's location.
        var runtime = ServiceLayout.RuntimeFromCommand(service.BinaryPath);
        ServiceControl.Configure(runtime, automatic);
        using var key = Registry.LocalMachine.CreateSubKey(RunKey, true);
        if (automatic)
            key.SetValue(NoticeValue, "\"" + Path.Combine(Path.GetDirectoryName(runtime)!, "Bralazo.Notice.exe") + "\" --service", RegistryValueKind.String);
        else key.DeleteValue(NoticeValue, false);
    }

    /// <summary>Removes the shortcut and the sign-in notice.</summary>
    public static void Unregister()
    {
        // OpenSubKey returns null when the Run key is missing, and ?. then skips the delete.
        using (var key = Registry.LocalMachine.OpenSubKey(RunKey, true)) key?.DeleteValue(NoticeValue, false);
        ServiceLayout.RejectReparsePoints(Shortcut);
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
    }

    /// <summary>A parent's normal stop stays a stop: no sign-in notice, and the service manager does not start it again.</summary>
    public static void DisableForNormalStop()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(RunKey, true)) key?.DeleteValue(NoticeValue, false);
        ServiceControl.DisableStart();
    }
}
