/*
 * Dialog with three choice boxes; the caller reads the three selection properties after the user
 * accepts.
 */
using System.Windows;

namespace KidTimeGuard.Win.UI;

/// <summary>예약 변경과 기간 한도의 함께 적용을 한 요청에서 결정한다.</summary>
public partial class WebSetupChoicesWindow : Window {
    internal WebSetupChoicesWindow(Window owner, ThemeController theme) {
        InitializeComponent();
        Owner = owner;
        WindowViewport.Attach(this);
        SourceInitialized += (_, _) => theme.UpdateFrame(this);
    }

    /// <summary>
    /// IsChecked is nullable, so an unchecked or indeterminate box counts as not selected.
    /// </summary>
    internal bool WebScheduleSelected => ScheduleChoice.IsChecked == true;
    internal bool PeriodicSelected => PeriodicChoice.IsChecked == true;
    internal bool AutoUpdateSelected => UpdateChoice.IsChecked == true;

    private void OnAccept(object sender, RoutedEventArgs args) {
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
