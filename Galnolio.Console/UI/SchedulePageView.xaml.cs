/*
 * Code-behind for the schedule page that sends clicks to the MainViewModel held in DataContext. It
 * covers schedule rules, daily allowance rules, date exceptions, previews and the day boundary.
 * Row handlers take the clicked element's DataContext as the rule or exception to act on. Editing
 * handlers scroll the matching editor card into view after the view model takes the edit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public partial class SchedulePageView : UserControl
{
    /// <summary>
    /// A DataContext that is not a MainViewModel makes this cast throw. A null DataContext makes
    /// the first member access throw.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    public SchedulePageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Focus goes to the allowance minutes box only when the allowance editor has unsaved changes
    /// and a minutes error. Otherwise it goes to the daily limit box. SelectAll lets typing replace
    /// the current value.
    /// </summary>
    internal void FocusDailyLimitInput()
    {
        if (ViewModel.AllowanceEditor.HasChanges && ViewModel.AllowanceEditor.HasMinutesError)
        {
            AllowanceEditorCard.BringIntoView();
            AllowanceMinutesBox.Focus();
            AllowanceMinutesBox.SelectAll();
            return;
        }
        DailyLimitCard.BringIntoView();
        DailyLimitMinutesBox.Focus();
        DailyLimitMinutesBox.SelectAll();
    }

    private void OnOpenHelp(object sender, RoutedEventArgs args)
    {
        // When the page is not hosted in a MainWindow, the click does nothing.
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.OpenHelp();
        }
    }

    private void OnCommitEditor(object sender, RoutedEventArgs args)
    {
        ViewModel.CommitEditor();
    }

    private void OnCancelEditor(object sender, RoutedEventArgs args)
    {
        // While settings are read-only, cancel leaves the editor as it is.
        if (ViewModel.CanEditSettings)
        {
            ViewModel.CancelScheduleEditor();
        }
    }

    private void OnCommitAllowance(object sender, RoutedEventArgs args)
    {
        ViewModel.CommitAllowance();
    }

    private void OnCancelAllowance(object sender, RoutedEventArgs args)
    {
        if (ViewModel.CanEditSettings)
        {
            // Cancel reloads the allowance editor with null and false instead of reverting each
            // field.
            ViewModel.AllowanceEditor.Load(null, false);
        }
    }

    private void OnEditLegacyAllowance(object sender, RoutedEventArgs args)
    {
        if (ViewModel.EditLegacyAllowance())
        {
            AllowanceEditorCard.BringIntoView();
        }
    }

    private void OnEditAllowance(object sender, RoutedEventArgs args)
    {
        // The clicked button's DataContext is the row's rule. The card is scrolled into view only
        // when EditAllowance returns true.
        if (((FrameworkElement)sender).DataContext is DailyAllowanceRule rule && ViewModel.EditAllowance(rule))
        {
            AllowanceEditorCard.BringIntoView();
        }
    }

    private void OnDeleteAllowance(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is DailyAllowanceRule rule)
        {
            ViewModel.DeleteAllowance(rule);
        }
    }

    private void OnToggleAllowance(object sender, RoutedEventArgs args)
    {
        if (sender is CheckBox { DataContext: DailyAllowanceRule rule } toggle)
        {
            ViewModel.ToggleAllowance(rule);
            // Makes the checkbox re-read IsChecked from its binding, so it shows the view model's
            // state after the toggle, even if that differs from the click.
            toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }
    }

    private void OnSelectAllowanceDays(object sender, RoutedEventArgs args)
    {
        if (!ViewModel.CanEditSettings)
        {
            return;
        }
        // Maps the button Tag to a day set, so Tag "weekend" selects ScheduleDays.Weekend. A
        // missing or unknown tag selects ScheduleDays.None.
        ViewModel.AllowanceEditor.SelectDays((((FrameworkElement)sender).Tag as string) switch
        {
            "all" => ScheduleDays.All,
            "weekdays" => ScheduleDays.Weekdays,
            "weekend" => ScheduleDays.Weekend,
            _ => ScheduleDays.None
        });
    }

    private void OnCommitException(object sender, RoutedEventArgs args)
    {
        ViewModel.CommitException();
    }

    private void OnCancelException(object sender, RoutedEventArgs args)
    {
        if (ViewModel.CanEditSettings)
        {
            ViewModel.ExceptionEditor.Load(null);
        }
    }

    private void OnExceptionToday(object sender, RoutedEventArgs args)
    {
        if (!ViewModel.CanEditSettings)
        {
            return;
        }
        // The date comes from the local Windows clock, and the message warns that it can differ
        // from the service's date.
        ViewModel.ExceptionEditor.Date = DateTime.Today.ToString("yyyy-MM-dd");
        ViewModel.ExceptionEditor.Message = "Windows 달력의 오늘 날짜를 선택했습니다. 서비스 적용본의 날짜와 다를 수 있습니다. 적용 시작은 선택한 날짜의 하루 시작 시각입니다.";
    }

    private void OnExceptionCurrentDay(object sender, RoutedEventArgs args)
    {
        // Unlike the Today button, this passes the current local time to the view model to choose
        // the date.
        ViewModel.SelectCurrentScheduleDate(DateTime.Now);
    }

    private void OnEditException(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is DateException exception)
        {
            ViewModel.EditException(exception);
            // The exception card is scrolled into view after every edit request, with no result
            // check.
            ExceptionCard.BringIntoView();
        }
    }

    private void OnDeleteException(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is DateException exception)
        {
            ViewModel.DeleteException(exception);
        }
    }

    private void OnCalculate(object sender, RoutedEventArgs args)
    {
        ViewModel.CalculatePreview();
    }

    private void OnPreviewNow(object sender, RoutedEventArgs args)
    {
        ViewModel.PreviewNow();
    }

    private void OnSetDayBoundary(object sender, RoutedEventArgs args)
    {
        if (ViewModel.CanEditSettings)
        {
            // The button's Tag string is stored as is as the day boundary. A Tag that is not a
            // string makes the cast throw.
            ViewModel.Draft.DayBoundary = (string)((FrameworkElement)sender).Tag;
        }
    }

    private void OnSelectDays(object sender, RoutedEventArgs args)
    {
        if (!ViewModel.CanEditSettings)
        {
            return;
        }
        // Uses the same tag-to-days mapping as the allowance buttons, applied to the schedule rule
        // editor.
        ViewModel.Editor.SelectDays((((FrameworkElement)sender).Tag as string) switch
        {
            "all" => ScheduleDays.All,
            "weekdays" => ScheduleDays.Weekdays,
            "weekend" => ScheduleDays.Weekend,
            _ => ScheduleDays.None
        });
    }

    private void OnEditRule(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is ScheduleRule rule && ViewModel.EditRule(rule))
        {
            EditorCard.BringIntoView();
        }
    }

    private void OnDeleteRule(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is ScheduleRule rule)
        {
            ViewModel.DeleteRule(rule);
        }
    }

    private void OnToggleRule(object sender, RoutedEventArgs args)
    {
        if (sender is CheckBox { DataContext: ScheduleRule rule } toggle)
        {
            ViewModel.ToggleRule(rule);
            // Re-reads the bound IsChecked state so the checkbox matches the rule after
            // ToggleRule.
            toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }
    }

}
