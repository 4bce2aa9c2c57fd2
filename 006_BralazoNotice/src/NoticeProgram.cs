using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galnolio.Platform;
using Galnolio.Shared;

namespace Bralazo.Notice;

/// <summary>같은 사용자의 경고 도우미: 실행부의 자녀 시간 상태를 읽어 종료가 가까우면 경고하고, 서비스가 넘긴 종료 티켓을 사용자 세션에서 실행한다.</summary>
public static class NoticeProgram
{
    [STAThread]
    public static int Main(string[] args)
    {
        RuntimeClient client;
        if (args is ["--service", ..]) client = ServicePipe.Client();
        else if (args is ["--data-dir", { Length: > 0 } root]) client = new RuntimeClient(root);
        else { Console.Error.WriteLine("usage: Bralazo.Notice --service [--shutdown-ticket TICKET [--force]] | --data-dir PATH"); return 64; }
        // 서비스가 이 프로세스에 발급한 일회용 티켓: 확인받은 뒤에만 Windows 종료를 요청한다.
        if (args is ["--service", "--shutdown-ticket", { } ticket, .. var rest]) return RedeemShutdown(client, ticket, rest is ["--force"]);
        string target = client.IsService ? "service" : Path.GetFullPath(client.Root);
        using var instance = new Mutex(true, @"Local\Bralazo.Notice." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant())))[..32], out bool first);
        if (!first) return 0;
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new NoticeWindow();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        bool busy = false;
        timer.Tick += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            try { window.Present((await client.SendAsync(new RuntimeRequest { Command = "time-info" }, 1500)).ChildTimeInfo, DateTimeOffset.UtcNow); }
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException) { window.Present(null, DateTimeOffset.UtcNow); }
            finally { busy = false; }
        };
        timer.Start();
        return app.Run();
    }

    private static int RedeemShutdown(RuntimeClient client, string ticket, bool force)
    {
        var reply = client.SendAsync(new RuntimeRequest { Command = "redeem-shutdown", ShutdownTicket = ticket }).GetAwaiter().GetResult();
        if (!reply.ShutdownApproved) return 1;
        using var shutdown = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), force ? "/s /hybrid /f /t 0" : "/s /hybrid /t 0") { UseShellExecute = false, CreateNoWindow = true });
        return 0;
    }
}

/// <summary>종료가 가까워지거나 시작되면 자녀에게 보이는 작은 최상위 경고 창.</summary>
internal sealed class NoticeWindow : Window
{
    private static readonly TimeSpan Near = TimeSpan.FromMinutes(5);
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(16) };

    public NoticeWindow()
    {
        Title = "Galnolio 사용 시간 안내";
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Width = 360; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.WorkArea.Right - Width - 16; Top = SystemParameters.WorkArea.Top + 16;
        Content = _message;
        Closing += (_, args) => { args.Cancel = true; Hide(); };
    }

    public void Present(ChildTimeInfo? info, DateTimeOffset now)
    {
        string? text = Warning(info, now);
        if (text is null) { Hide(); return; }
        _message.Text = text;
        if (!IsVisible) Show();
    }

    internal static string? Warning(ChildTimeInfo? info, DateTimeOffset now)
    {
        if (info is null) return null;
        bool come = info.State == "blocked" || info.ControlState?.StartsWith("shutdown", StringComparison.Ordinal) == true;
        bool near = info.NextBlockedAtUtc is { } end && end - now <= Near;
        bool holding = info.HoldRemainingSeconds > 0;
        if (!come && !near && !holding) return null;
        var text = new StringBuilder(info.ControlMessage ?? info.Message);
        if (info.NextBlockedAtUtc is not null && !string.IsNullOrEmpty(info.NextBlockedLabel)) text.Append("\n종료 예정: ").Append(info.NextBlockedLabel);
        if (info.HoldRemainingSeconds is > 0 and var hold) text.Append($"\n남은 시간: {hold / 60}분 {hold % 60}초");
        return text.ToString();
    }
}
