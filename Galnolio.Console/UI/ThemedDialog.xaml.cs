/*
 * Provides a modal message window that uses the app's theme, in four forms. `ConfirmSave` offers
 * three choices, `ConfirmAction` offers two, and `ShowInfo` and `ShowError` show a single OK
 * button. Each static helper builds a private instance, shows it modally, and reads back the
 * recorded answer.
 */
using System.Windows;
using System.Windows.Controls;

namespace KidTimeGuard.Win.UI;

public partial class ThemedDialog : Window
{
    /// <summary>
    /// Stays Cancel unless `OnAccept` or `OnDiscard` runs, so closing the window any other way
    /// reports Cancel.
    /// </summary>
    private MessageBoxResult _answer = MessageBoxResult.Cancel;

    private ThemedDialog(
        Window owner, ThemeController theme, bool confirm, string message)
    {
        InitializeComponent();
        Owner = owner;
        WindowViewport.Attach(this);
        Heading.Text = confirm ? "변경한 초안을 저장할까요?" : "안내";
        Body.Text = message;
        AcceptButton.Content = confirm ? "저장 후 닫기" : "확인";
        if (!confirm)
        {
            DiscardButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
        }
        // The title bar can only be styled once a native handle exists, so framing is deferred to
        // `SourceInitialized` rather than done here.
        SourceInitialized += (_, _) => theme.UpdateFrame(this);
    }

    internal static MessageBoxResult ConfirmSave(
        Window owner, ThemeController theme, string? message = null)
    {
        var dialog = new ThemedDialog(
            owner, theme, true,
            message ?? "저장하지 않은 변경 사항이 있습니다. 이 PC에 설정을 저장한 뒤 앱을 닫을 수 있습니다.");
        dialog.ShowDialog();
        return dialog._answer;
    }

    internal static void ShowInfo(Window owner, ThemeController theme, string message) =>
        new ThemedDialog(owner, theme, false, message).ShowDialog();

    internal static void ShowError(
        Window owner, ThemeController theme, string heading, string message)
    {
        // The object initializer runs after the constructor, so the heading passed here replaces
        // the default one.
        new ThemedDialog(owner, theme, false, message) { Heading = { Text = heading } }.ShowDialog();
    }

    internal static bool ConfirmAction(
        Window owner, ThemeController theme, string heading, string message, string accept)
    {
        var dialog = new ThemedDialog(owner, theme, true, message)
        {
            Heading = { Text = heading }
        };
        dialog.AcceptButton.Content = accept;
        // Leaves only accept and cancel. Any answer other than accept, including closing the
        // window, returns false.
        dialog.DiscardButton.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
        return dialog._answer == MessageBoxResult.Yes;
    }

    private void OnAccept(object sender, RoutedEventArgs args)
    {
        _answer = MessageBoxResult.Yes;
        DialogResult = true;
    }

    private void OnDiscard(object sender, RoutedEventArgs args)
    {
        _answer = MessageBoxResult.No;
        DialogResult = true;
    }
}
