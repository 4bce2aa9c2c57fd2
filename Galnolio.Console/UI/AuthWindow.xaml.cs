/*
 * Runs a modal parent-password dialog that switches between registering, logging in, changing the
 * password and policy, recovering with a recovery code, and approving one named action. The mode
 * string is set by the constructor or by RequestActionAuthentication, and UpdateMode shows and
 * labels the panels for that mode, while OnRecover toggles between login and recover. OnSubmit
 * sends the matching request through the shared runtime client, then shows the server message,
 * shows a returned code, or closes with a true DialogResult. The busy flag links OnSubmit to
 * OnClosing so the window cannot close while a request is running.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using KidTimeGuard.Win.Models;
namespace KidTimeGuard.Win.UI;

public partial class AuthWindow : Window
{
    private readonly Galnolio.Shared.RuntimeClient _client;
    private readonly Galnolio.Shared.RuntimeReply _status;
    /// <summary>
    /// One of "register", "login", "change-password", "recover" or "authorize-action"; UpdateMode
    /// and OnSubmit branch on it.
    /// </summary>
    private string _mode;
    /// <summary>
    /// Command awaiting approval; once set it also blocks switching to recover mode.
    /// </summary>
    private string? _action;
    /// <summary>
    /// True while a request is in flight; blocks repeat submits and closing.
    /// </summary>
    private bool _busy;

    internal AuthWindow(Galnolio.Shared.RuntimeClient client, Galnolio.Shared.RuntimeReply status, ThemeController theme, Window? owner = null, bool change = false)
    {
        _client = client; _status = status;
        // Setup outranks the change flag: a status that needs setup opens in register mode even
        // when change is true.
        _mode = status.RequiresSetup ? "register" : change ? "change-password" : "login";
        InitializeComponent();
        if (owner is not null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        WindowViewport.Attach(this);
        SourceInitialized += (_,_) => theme.UpdateFrame(this);
        AllowEmpty.IsChecked = status.AllowEmptyPassword;
        UseRecovery.IsChecked = status.RecoveryEnabled;
        UpdateMode();
    }

    internal void RequestStopAuthentication() => RequestActionAuthentication("stop-runtime");
    /// <summary>
    /// Replaces whatever mode the constructor picked, so the dialog now only approves this one
    /// command.
    /// </summary>
    internal void RequestActionAuthentication(string command)
    { _action = command; _mode = "authorize-action"; UpdateMode(); }

    private void UpdateMode()
    {
        bool auth = _mode is "login" or "authorize-action";
        bool recover = _mode == "recover";
        Heading.Text = _mode switch { "register" => "부모 비밀번호 등록", "change-password" => "비밀번호·정책 변경", "recover" => "비밀번호 재설정", _ => "부모 인증" };
        Description.Text = _mode == "register"
            ? "처음 한 번 부모 비밀번호를 등록합니다. 길이·문자 조합은 자유롭게 정할 수 있습니다."
            : _mode == "change-password"
                ? "현재 비밀번호를 확인한 뒤 새 비밀번호와 정책을 저장합니다. 비밀번호를 유지하려면 새 비밀번호 칸에도 같은 값을 입력하세요."
                : recover ? "등록할 때 보관한 복구 코드로 새 비밀번호를 설정합니다." : "설정에 들어가려면 부모 비밀번호로 인증해 주세요.";
        // The current-password box is the only password field in login and action modes, and the
        // old-password field when changing.
        CurrentPanel.Visibility = auth || _mode == "change-password" ? Visibility.Visible : Visibility.Collapsed;
        CurrentLabel.Text = auth ? "부모 비밀번호" : "현재 비밀번호";
        NewPanel.Visibility = auth ? Visibility.Collapsed : Visibility.Visible;
        PolicyPanel.Visibility = auth || recover ? Visibility.Collapsed : Visibility.Visible;
        RecoveryInputPanel.Visibility = recover ? Visibility.Visible : Visibility.Collapsed;
        // In authorize-action the block below hides this button again, so recovery is offered only
        // from plain login.
        RecoverButton.Visibility = (auth && _status.RecoveryEnabled) || recover ? Visibility.Visible : Visibility.Collapsed;
        RecoverButton.IsEnabled = recover || _status.RecoveryEnabled;
        RecoverButton.Content = recover ? 
            "비밀번호로 인증하기" : _status.RecoveryEnabled ? "비밀번호를 잊었어요 · 복구 코드 사용" : "복구 코드 사용이 꺼져 있습니다";
        SubmitButton.Content = auth ? "인증하고 열기" : "저장";
        if (_mode == "authorize-action")
        {
            Heading.Text = _action == "stop-runtime" ? "관리 서비스 종료 전 부모 인증" : "변경 전 부모 인증";
            Description.Text = Galnolio.Shared.ParentActions.Label(_action)
                + " 작업을 승인합니다. 이 승인은 해당 작업에 한 번만 사용할 수 있습니다. 비밀번호를 잊었다면 부모 인증 화면에서 복구해 주세요.";
            RecoverButton.Visibility = Visibility.Collapsed;
            SubmitButton.Content = "인증하고 계속";
        }
        // A lock time overwrites any error text on every mode change, so it stays visible after
        // toggling modes.
        if (_status.LockedUntil is { } lockedUntil) ErrorText.Text = $"인증 잠금 해제 예정: {ServiceTimePresentation.Format(lockedUntil, _status.TimeContext, "MM.dd HH:mm:ss")}";
    }

    private void OnRecover(object sender, RoutedEventArgs args)
    {
        // Action approval has no recover path; the click is ignored.
        if (_action is not null) return;
        _mode = _mode == "recover" ? "login" : "recover";
        // Inputs are cleared so a typed password never carries over into the other mode's fields.
        CurrentPassword.Clear(); NewPassword.Clear(); Confirmation.Clear(); RecoveryInput.Clear(); ErrorText.Text = "";
        UpdateMode();
    }
    private async void OnSubmit(object sender, RoutedEventArgs args)
    {
        // The handler is async void, so this flag is the only thing stopping a second click from
        // starting another request.
        if (_busy) return;
        ErrorText.Text = ""; _busy = true;
        Galnolio.Shared.RuntimeReply reply;
        try {
            if (_mode == "authorize-action")
            {
                reply = await _client.SendAsync(new Galnolio.Shared.RuntimeRequest { Command = "authorize-action", Password = CurrentPassword.Password, Action = _action });
                // On success the reply token, when present, replaces the client's token, and the
                // one-time approval is recorded for the action; a missing approval is passed as an
                // empty string.
                if (reply.Ok) { if (reply.Token is { } token) _client.Token = token; _client.ApproveAction(_action!, reply.ActionApproval ?? ""); }
            }
            else if (_mode == "login") reply = await _client.LoginAsync(CurrentPassword.Password);
            else if (_mode == "recover")
            {
                // A mismatched confirmation is thrown and shown by the catch below, with no
                // request sent; the same check guards register and change-password, where register
                // sends no current password.
                if (NewPassword.Password != Confirmation.Password) throw new InvalidOperationException("새 비밀번호 확인이 일치하지 않습니다.");
                reply = await _client.RecoverPasswordAsync(RecoveryInput.Text, NewPassword.Password);
            }
            else { if (NewPassword.Password != Confirmation.Password) throw new InvalidOperationException("새 비밀번호 확인이 일치하지 않습니다."); reply = await _client.UpdateAuthAsync(_mode == "register" ? null : CurrentPassword.Password, NewPassword.Password, AllowEmpty.IsChecked == true, UseRecovery.IsChecked == true); }
        } catch (Exception error) { ErrorText.Text = error.Message; return; } finally { _busy = false; }
        // Failure clears every field so a rejected password must be retyped; _busy was already
        // reset by the finally.
        if (!reply.Ok) { ErrorText.Text = reply.Message; CurrentPassword.Clear(); NewPassword.Clear(); Confirmation.Clear(); RecoveryInput.Clear(); return; }
        // A non-empty message on success is shown as an issued code: inputs are cleared and the
        // submit and recover buttons hidden, so OnDone becomes the way to close with a true
        // result.
        if (!string.IsNullOrEmpty(reply.Message)) { IssuedCode.Text = reply.Message; CurrentPassword.Clear(); NewPassword.Clear(); Confirmation.Clear(); RecoveryInput.Clear(); RecoveryResult.Visibility = Visibility.Visible; RecoverButton.Visibility = Visibility.Collapsed; SubmitButton.Visibility = Visibility.Collapsed; return; }
        DialogResult = true;
    }
    private void OnDone(object sender, RoutedEventArgs args) => DialogResult = true;
    /// <summary>
    /// Refuses to close during a request; otherwise wipes all secret inputs, including the shown
    /// code.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs args)
    { if (_busy) { args.Cancel = true; return; } CurrentPassword.Clear(); NewPassword.Clear(); Confirmation.Clear(); RecoveryInput.Clear(); IssuedCode.Clear(); }
}
