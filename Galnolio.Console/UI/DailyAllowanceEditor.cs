/*
 * Backs the form that edits one daily allowance rule. It holds the text and flag inputs, raises
 * change notifications for binding, and tracks whether the user has edited since the last Load.
 * Build turns the inputs into a DailyAllowanceRule. Load and SelectDays write under the _loading
 * flag, so programmatic changes do not count as edits, while Set and each day toggle go through
 * MarkEdited.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public sealed class DailyAllowanceEditor : INotifyPropertyChanged
{
    private string _name = "";
    private string _minutes = "120";
    private bool _enabled = true;
    private bool _cutoffEnabled;
    private string _cutoff = "22:00";
    private string _message = "";
    private string _boundary = "00:00";
    /// <summary>
    /// Set during Load and SelectDays so MarkEdited ignores the day-toggle events they cause.
    /// </summary>
    private bool _loading;

    public DailyAllowanceEditor()
    {
        // Toggling any day counts as an edit; Days is never replaced, so these handlers stay
        // attached.
        foreach (var day in Days) day.PropertyChanged += (_, _) => MarkEdited();
    }

    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public string MinutesInput { get => _minutes; set => Set(ref _minutes, value ?? ""); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public bool CutoffEnabled { get => _cutoffEnabled; set => Set(ref _cutoffEnabled, value); }
    public string CutoffTime { get => _cutoff; set => Set(ref _cutoff, value ?? ""); }
    /// <summary>
    /// Refreshes only CutoffHint; changing the boundary is not an edit.
    /// </summary>
    public string DayBoundary { get => _boundary; set { _boundary = value; Changed(nameof(CutoffHint)); } }
    public string CutoffHint => $"마감부터 다음 하루 시작 {DayBoundary}까지 차단합니다. 마감은 시간대 제한을 켜고 저장해야 적용됩니다. 날짜 전체 허용 예외가 마감보다 우선하며 하루 한도는 계속 적용됩니다.";
    public DayChoice[] Days { get; } =
    [
        new("월", ScheduleDays.Monday), new("화", ScheduleDays.Tuesday), new("수", ScheduleDays.Wednesday),
        new("목", ScheduleDays.Thursday), new("금", ScheduleDays.Friday), new("토", ScheduleDays.Saturday), new("일", ScheduleDays.Sunday)
    ];
    public string Message { get => _message; set { _message = value; Changed(nameof(Message)); } }
    public DailyAllowanceRule Build()
    {
        if (HasMinutesError) throw new InvalidOperationException("하루 사용 한도는 1~1,440분으로 입력해 주세요.");
        // Selected days are OR-ed into one flag value: Monday and Friday give Monday|Friday, and
        // none selected gives None.
        var days = Days.Where(day => day.Selected).Aggregate(ScheduleDays.None, (result, day) => result | day.Day);
        // int.Parse cannot fail here because HasMinutesError already accepted the text; a disabled
        // cutoff is stored as null.
        return new() { Id = EditingId ?? Guid.NewGuid(), Name = string.IsNullOrWhiteSpace(Name) ? $"{ScheduleRule.FormatDays(days)} 하루 한도" : Name.Trim(), Days = days, Minutes = int.Parse(MinutesInput, System.Globalization.CultureInfo.InvariantCulture), Enabled = Enabled, CutoffTime = CutoffEnabled ? CutoffTime.Trim() : null };
    }
    /// <summary>
    /// Writes fields directly instead of through the setters, then clears HasChanges and refreshes
    /// every property. A legacy minutes string is kept as typed so any error in it shows; a null
    /// rule gives a blank new rule of 120 minutes.
    /// </summary>
    public void Load(DailyAllowanceRule? rule, bool legacy = false, string? legacyMinutesInput = null) { _loading = true; EditingId = rule?.Id; EditingLegacy = legacy; _name = rule?.Name ?? ""; _minutes = legacyMinutesInput ?? (rule?.Minutes ?? 120).ToString(System.Globalization.CultureInfo.InvariantCulture); _enabled = rule?.Enabled ?? true; _cutoffEnabled = rule?.CutoffTime is not null; _cutoff = rule?.CutoffTime ?? "22:00"; foreach (var day in Days) day.Selected = rule?.Days.HasFlag(day.Day) == true; _message = ""; HasChanges = false; _loading = false; Changed(null); }
    public void SelectDays(ScheduleDays days) { _loading = true; foreach (var day in Days) day.Selected = days.HasFlag(day.Day); _loading = false; MarkEdited(); }
    /// <summary>
    /// Dropping the id makes Build issue a new Guid.
    /// </summary>
    internal void UseLegacyIdentity() { EditingId = null; EditingLegacy = true; Changed(null); }
    public Guid? EditingId { get; private set; }
    public bool EditingLegacy { get; private set; }
    public bool HasChanges { get; private set; }
    public string Title => EditingLegacy ? "기존 매일 한도를 요일별 일정으로 수정" : EditingId is null ? "새 하루 한도 일정" : "하루 한도 일정 수정";
    public string CommitLabel => EditingId is null && !EditingLegacy ? "한도 일정을 목록에 넣기" : "한도 일정 목록 수정";
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and group separators: "90" passes, while "-5", " 90"
    /// and "1,000" fail.
    /// </summary>
    public bool HasMinutesError => !int.TryParse(MinutesInput, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value is < 1 or > 1440;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; MarkEdited(); Changed(name); }
    /// <summary>
    /// Clears the message and refreshes all bindings, because HasChanges, Message and the labels
    /// can change together.
    /// </summary>
    private void MarkEdited() { if (_loading) return; HasChanges = true; _message = ""; Changed(null); }
    private void Changed(string? name) => PropertyChanged?.Invoke(this, new(name));
}
