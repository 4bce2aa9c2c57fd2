/*
 * Runs a per-user helper that reaches the runtime through a RuntimeClient, which is chosen by the
 * first argument. With a shutdown ticket, it redeems the ticket once, starts shutdown.exe only if
 * the runtime approves, and exits. Otherwise a mutex keyed on the target keeps one helper per
 * target. A hidden NoticeWindow receives the hotkeys through a message hook. A two-second timer
 * polls "time-info" to show or hide warnings and to move the parent-settings hotkey whenever the
 * runtime reports a different key.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Galnolio.Platform;
using Galnolio.Shared;

namespace Bralazo.Notice;

/// <summary>같은 사용자의 경고 도우미: 실행부의 자녀 시간 상태를 읽어 종료가 가까우면 경고하고, 서비스가 넘긴 종료 티켓을 사용자 세션에서 실행한다.</summary>
public static class NoticeProgram
{
    /// <summary>
    /// WM_HOTKEY is 0x0312. The three ids are passed to RegisterHotKey and then matched against the
    /// id that the hook receives.
    /// </summary>
    private const int WmHotkey = 0x0312, TimeView = 1, EmergencyPause = 2, ParentSettings = 3;
    /// <summary>
    /// Modifier flags for RegisterHotKey. ModNoRepeat stops keyboard auto-repeat from sending the
    /// hotkey message again while the keys are held.
    /// </summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;

    /// <summary>
    /// WPF needs a single-threaded apartment for the Application and its window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Argument order matters: "--service" must come first, and "--data-dir" needs a non-empty
        // path. Anything else prints usage and returns 64.
        RuntimeClient client;
        if (args is ["--service", ..]) client = ServicePipe.Client();
        else if (args is ["--data-dir", { Length: > 0 } root]) client = new RuntimeClient(root);
        else { Console.Error.WriteLine("usage: Bralazo.Notice --service [--shutdown-ticket TICKET [--force]] | --data-dir PATH"); return 64; }
        // 서비스가 이 프로세스에 발급한 일회용 티켓: 확인받은 뒤에만 Windows 종료를 요청한다.
        if (args is ["--service", "--shutdown-ticket", { } ticket, .. var rest]) return RedeemShutdown(client, ticket, rest is ["--force"]);
        // Service mode shares one target name, while each data folder is first made absolute so
        // relative and absolute spellings of one folder match.
        string target = client.IsService ? "service" : Path.GetFullPath(client.Root);
        // Example: the full folder path is upper-cased and hashed with SHA-256, and the first 32
        // of the 64 hex characters name the Local\ mutex, so paths differing only in case share
        // one lock.
        using var instance = new Mutex(true, @"Local\Bralazo.Notice." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant())))[..32], out bool first);
        // A second helper for the same target exits with 0 and shows nothing.
        if (!first) return 0;
        // Hiding or closing the window does not end the process; app.Run only returns on an
        // explicit Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The window is not shown here. Its handle is created ahead of showing so the hotkeys and
        // the message hook can attach while it stays hidden.
        var window = new NoticeWindow();
        // 자녀 시간 보기(Ctrl+Alt+F9), 긴급 보류(Ctrl+Alt+F10), 부모 설정(Ctrl+Shift+Alt+부모가 고른 키).
        nint handle = new WindowInteropHelper(window).EnsureHandle();
        RegisterHotKey(handle, TimeView, ModControl | ModAlt | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(Key.F9));
        RegisterHotKey(handle, EmergencyPause, ModControl | ModAlt | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(Key.F10));
        // The parent-settings key currently registered. It stays null until a time-info reply
        // names a key that parses as a WPF Key.
        string? shortcut = null;
        HwndSource.FromHwnd(handle).AddHook((nint _, int message, nint id, nint _, ref bool handled) =>
        {
            // Other messages return 0 with handled left false, so WPF keeps processing them
            // normally.
            if (message != WmHotkey) return 0;
            handled = true;
            if (id == TimeView) OpenConsole(client, window, "--time-view");
            else if (id == ParentSettings) OpenConsole(client, window, "--parent-settings");
            else if (id == EmergencyPause) _ = RequestEmergencyPauseAsync(client, window);
            return 0;
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Ticks run on the UI thread, so this flag needs no lock. A reply that is still pending
        // makes later ticks return at once instead of stacking requests.
        bool busy = false;
        timer.Tick += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            try
            {
                var reply = await client.SendAsync(new RuntimeRequest { Command = "time-info" }, 1500);
                window.Present(reply.ChildTimeInfo, DateTimeOffset.UtcNow);
                // Re-registers only when the key differs and parses. A null or unparseable key
                // leaves the old registration and the stored shortcut unchanged, so the comparison
                // repeats on each tick.
                if (reply.ShortcutKey != shortcut && Enum.TryParse<Key>(reply.ShortcutKey, out var key))
                {
                    // Unregistering first drops the old combination, so only the newly reported
                    // key opens parent settings.
                    UnregisterHotKey(handle, ParentSettings);
                    RegisterHotKey(handle, ParentSettings, ModControl | ModShift | ModAlt | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key));
                    shortcut = reply.ShortcutKey;
                }
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException
                or InvalidDataException or System.Text.Json.JsonException) { window.Present(null, DateTimeOffset.UtcNow); }
            finally { busy = false; }
        };
        timer.Start();
        return app.Run();
    }

    /// <summary>
    /// Blocks on the reply because no dispatcher runs in this mode. Returns 1 when the runtime
    /// refuses. Returns 0 once shutdown.exe has started, without waiting for that process to end.
    /// </summary>
    private static int RedeemShutdown(RuntimeClient client, string ticket, bool force)
    {
        var reply = client.SendAsync(new RuntimeRequest { Command = "redeem-shutdown", ShutdownTicket = ticket }).GetAwaiter().GetResult();
        if (!reply.ShutdownApproved) return 1;
        // The full System32 path avoids a PATH lookup. "/f" is added only for --force, and "/t 0"
        // starts shutdown at once.
        using var shutdown = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), force ? "/s /hybrid /f /t 0" : "/s /hybrid /t 0") { UseShellExecute = false, CreateNoWindow = true });
        return 0;
    }

    /// <summary>콘솔을 이 도우미의 폴더에서 같은 실행부 대상으로 연다.</summary>
    private static void OpenConsole(RuntimeClient client, NoticeWindow window, string mode)
    {
        // The console is expected next to this helper's own executable.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Galnolio.Console.exe")) { UseShellExecute = false };
        info.ArgumentList.Add(mode);
        // In data-dir mode the same folder is passed on, so the console talks to the same runtime.
        // Service mode needs no folder.
        if (!client.IsService) { info.ArgumentList.Add("--data-dir"); info.ArgumentList.Add(client.Root); }
        // Disposing only releases this process handle; the console keeps running.
        try { using var process = Process.Start(info); }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception) { window.Announce("Galnolio 화면을 열지 못했어요."); }
    }

    private static async Task RequestEmergencyPauseAsync(RuntimeClient client, NoticeWindow window)
    {
        try { window.Announce(EmergencyText(await client.SendAsync(new RuntimeRequest { Command = "emergency-pause" }, 1500))); }
        catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException) { window.Announce("실행부에 연결하지 못해 긴급 보류를 요청하지 못했어요."); }
    }

    /// <summary>
    /// Maps the emergency-pause state to a message. Example: "holding" with 125 seconds appends "2분
    /// 5초". A null EmergencyPause or an unknown state falls back to the reply's Error or a generic
    /// text.
    /// </summary>
    internal static string EmergencyText(RuntimeReply reply) => reply.EmergencyPause switch
    {
        { State: "holding", HoldRemainingSeconds: var hold } => "긴급 보류 중이에요." + NoticeWindow.Remaining(hold),
        { State: "service-required" } => "긴급 보류는 설치된 관리 서비스에서만 사용할 수 있어요.",
        { State: "boot-unknown" } => "이번 부팅을 확인하지 못해 긴급 보류를 사용할 수 없어요.",
        { State: "storage-unavailable" } => "종료 제어 기록을 확인할 수 없어 긴급 보류를 사용할 수 없어요.",
        { State: "already-requested" } => "이미 종료를 요청해 긴급 보류를 사용할 수 없어요.",
        { State: "used" } => "이번 부팅에서 긴급 보류를 이미 사용했어요.",
        _ => reply.Error ?? "긴급 보류를 시작하지 못했어요."
    };

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
}

/// <summary>종료가 가까워지거나 시작되면 자녀에게 보이는 작은 최상위 경고 창.</summary>
internal sealed class NoticeWindow : Window
{
    /// <summary>
    /// A warning starts once the next block is at most five minutes away.
    /// </summary>
    private static readonly TimeSpan Near = TimeSpan.FromMinutes(5);
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(16) };
    /// <summary>
    /// Until an announcement arrives, this is the default minimum value, so Present can hide the
    /// window right away.
    /// </summary>
    private DateTimeOffset _keepUntil;

    public NoticeWindow()
    {
        Title = "Galnolio 사용 시간 안내";
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Width = 360; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.WorkArea.Right - Width - 16; Top = SystemParameters.WorkArea.Top + 16;
        Content = _message;
        // Closing is cancelled and the window is only hidden, so the same window can be shown
        // again on later polls.
        Closing += (_, args) => { args.Cancel = true; Hide(); };
    }

    public void Present(ChildTimeInfo? info, DateTimeOffset now)
    {
        string? text = Warning(info, now);
        // With no warning, the window hides only after an announcement's ten-second hold has
        // passed.
        if (text is null) { if (now >= _keepUntil) Hide(); return; }
        _message.Text = text;
        if (!IsVisible) Show();
    }

    /// <summary>단축키에 대한 답을 다음 상태 확인 뒤에도 잠시 보여 준다.</summary>
    public void Announce(string text)
    {
        // The hold lets the answer outlive the next two-second poll, which would otherwise hide
        // it.
        _keepUntil = DateTimeOffset.UtcNow.AddSeconds(10);
        _message.Text = text;
        if (!IsVisible) Show();
    }

    internal static string? Warning(ChildTimeInfo? info, DateTimeOffset now)
    {
        if (info is null) return null;
        // ControlState is compared with an ordinal prefix; a null ControlState counts as not shut
        // down.
        bool blockedOrShutdown = info.State == "blocked" || info.ControlState?.StartsWith("shutdown", StringComparison.Ordinal) == true;
        // Example: the next block at 10:04 with now at 10:00 leaves 4 minutes, which is at most 5,
        // so the block is near. A block time already past also counts as near.
        bool near = info.NextBlockedAtUtc is { } end && end - now <= Near;
        bool holding = info.HoldRemainingSeconds > 0;
        if (!blockedOrShutdown && !near && !holding) return null;
        // The control message, when present, replaces the general message.
        var text = new StringBuilder(info.ControlMessage ?? info.Message);
        if (info.NextBlockedAtUtc is not null && !string.IsNullOrEmpty(info.NextBlockedLabel)) text.Append("\n종료 예정: ").Append(info.NextBlockedLabel);
        if (info.HoldRemainingSeconds is > 0 and var hold) text.Append(Remaining(hold));
        return text.ToString();
    }

    /// <summary>
    /// Integer division splits seconds into minutes and remainder: 125 gives 2분 5초.
    /// </summary>
    internal static string Remaining(long seconds) => $"\n남은 시간: {seconds / 60}분 {seconds % 60}초";
}
