/*
 * A mutable settings model whose field-backed properties go through the shared Set helper, so a
 * PropertyChanged notification is raised only when a value actually changes. Auto-properties such
 * as SchemaVersion, Revision, the collections, the Web-applied values and ChangeHistory raise no
 * notification when assigned. Several optional members are left out of JSON output when null. The
 * nested WeeklyCarryoverOptions record is stricter: it rejects unknown JSON members and requires
 * both of its fields.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace KidTimeGuard.Win.Models;

public sealed class SettingsDraft : INotifyPropertyChanged
{
    public const string DefaultServerUrl = "https://time.example";

    /// <summary>
    /// Read from the machine name when the instance is constructed, so a new draft starts named
    /// after the current computer.
    /// </summary>
    private string _deviceName = Environment.MachineName;
    private bool _useSchedule;
    /// <summary>
    /// Kept as text in hours:minutes form; nothing in this class parses or checks it.
    /// </summary>
    private string _dayBoundary = "00:00";
    private string? _weekdayCutoff;
    private string? _weekendCutoff;
    private string? _morningAllow;
    private int _bootGraceSeconds = 60;
    private int _activationGraceSeconds = 60;
    private int _warningSeconds = 30;
    private string _shortcutKey = "F9";
    private int _failedAttempts = 5;
    private int _lockoutMinutes = 5;
    private bool _webScheduleEnabled;
    private string _serverUrl = DefaultServerUrl;
    private bool _autoUpdateEnabled;
    private bool _periodicSync;
    private bool _uploadLogs = true;
    private bool _verboseLogs;
    private int _editingGraceMinutes = 10;
    private bool _forceShutdown;
    private bool _dailyLimitEnabled;
    private int _dailyLimitMinutes = 120;

    public bool ForceShutdown
    {
        get => _forceShutdown;
        set => Set(ref _forceShutdown, value);
    }

    public bool DailyLimitEnabled
    {
        get => _dailyLimitEnabled;
        set => Set(ref _dailyLimitEnabled, value);
    }

    public int DailyLimitMinutes
    {
        get => _dailyLimitMinutes;
        set => Set(ref _dailyLimitMinutes, value);
    }

    public bool AutoUpdateEnabled
    {
        get => _autoUpdateEnabled;
        set => Set(ref _autoUpdateEnabled, value);
    }

    public bool PeriodicSync
    {
        get => _periodicSync;
        set => Set(ref _periodicSync, value);
    }

    public bool UploadLogs
    {
        get => _uploadLogs;
        set => Set(ref _uploadLogs, value);
    }

    public bool VerboseLogs
    {
        get => _verboseLogs;
        set => Set(ref _verboseLogs, value);
    }

    public int EditingGraceMinutes
    {
        get => _editingGraceMinutes;
        set => Set(ref _editingGraceMinutes, value);
    }

    /// <summary>
    /// Defaults to 3 for new instances. Assigning it raises no PropertyChanged.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;

    /// <summary>
    /// When this is null it is omitted on serialization. A JSON payload that lacks it leaves it
    /// null, so callers must handle null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ObservableCollection<DailyAllowanceRule>? DailyLimits { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WeeklyCarryoverOptions? WeeklyCarryover { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccountingEpoch { get; set; }
    /// <summary>
    /// A plain counter with no change notification. Callers must raise any refresh themselves after
    /// updating it.
    /// </summary>
    public long Revision { get; set; }

    /// <summary>
    /// Both collections start empty, so they are non-null after construction. Replacing the whole
    /// collection raises no PropertyChanged, though the ObservableCollection still reports its own
    /// item changes.
    /// </summary>
    public ObservableCollection<ScheduleRule> Schedules { get; set; } = [];
    public ObservableCollection<DateException> DateExceptions { get; set; } = [];

    public bool WebScheduleEnabled
    {
        get => _webScheduleEnabled;
        set => Set(ref _webScheduleEnabled, value);
    }

    /// <summary>
    /// These three values are plain auto-properties without notification, unlike WebScheduleEnabled
    /// above them.
    /// </summary>
    public string? WebAppliedConnection { get; set; }
    public long WebAppliedVersion { get; set; }
    public string? WebAppliedHash { get; set; }

    public string DeviceName
    {
        get => _deviceName;
        set => Set(ref _deviceName, value);
    }

    public bool UseSchedule
    {
        get => _useSchedule;
        set => Set(ref _useSchedule, value);
    }

    public string DayBoundary
    {
        get => _dayBoundary;
        set => Set(ref _dayBoundary, value);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WeekdayCutoff
    {
        get => _weekdayCutoff;
        set => Set(ref _weekdayCutoff, value);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WeekendCutoff
    {
        get => _weekendCutoff;
        set => Set(ref _weekendCutoff, value);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MorningAllow
    {
        get => _morningAllow;
        set => Set(ref _morningAllow, value);
    }

    public int BootGraceSeconds
    {
        get => _bootGraceSeconds;
        set => Set(ref _bootGraceSeconds, value);
    }

    public int ActivationGraceSeconds
    {
        get => _activationGraceSeconds;
        set => Set(ref _activationGraceSeconds, value);
    }

    public int WarningSeconds
    {
        get => _warningSeconds;
        set => Set(ref _warningSeconds, value);
    }

    public string ShortcutKey
    {
        get => _shortcutKey;
        set => Set(ref _shortcutKey, value);
    }

    public int FailedAttempts
    {
        get => _failedAttempts;
        set => Set(ref _failedAttempts, value);
    }

    public int LockoutMinutes
    {
        get => _lockoutMinutes;
        set => Set(ref _lockoutMinutes, value);
    }

    public string ServerUrl
    {
        get => _serverUrl;
        set => Set(ref _serverUrl, value);
    }

    /// <summary>
    /// A List rather than an ObservableCollection, so adding entries notifies no listener.
    /// </summary>
    public List<SettingsChange> ChangeHistory { get; set; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The default equality comparer returns early when the value is unchanged. For example,
    /// setting WarningSeconds to 30 while it is already 30 raises no event, and strings compare by
    /// value. CallerMemberName fills in the calling property's name for the event.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Deserialization fails when the JSON has an unknown member. JsonRequired also makes it fail when
/// Enabled or ResetWeekday is absent, so the false and 0 defaults apply only when the record is
/// constructed in code.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WeeklyCarryoverOptions(
    [property: JsonRequired] bool Enabled = false,
    [property: JsonRequired] int ResetWeekday = 0);
