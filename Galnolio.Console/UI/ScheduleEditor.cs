/*
 * Holds the editable state of one schedule rule for data binding and turns it back into a rule.
 * Load and Reset fill the fields and day choices with change tracking switched off. Later edits
 * through the setters or the day toggles set HasChanges, clear the message, and refresh every
 * bound property. BuildRule folds the selected days and trimmed fields into a rule that keeps the
 * edited id or gets a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public sealed class DayChoice : INotifyPropertyChanged
{
    public DayChoice(string label, ScheduleDays day) { Label = label; Day = day; }
    public string Label { get; }
    public ScheduleDays Day { get; }
    private bool _selected;
    public bool Selected
    {
        get => _selected;
        // The event is raised only on a real change, so setting the same value again does not mark
        // the editor as edited.
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class ScheduleEditor : INotifyPropertyChanged
{
    private string _name = "", _start = "", _end = "", _message = "", _dayBoundary = "00:00";
    private ScheduleMode _mode;
    private bool _enabled = true, _loading;
    public DayChoice[] Days { get; } =
    [
        new("월", ScheduleDays.Mon), new("화", ScheduleDays.Tue), new("수", ScheduleDays.Wed),
        new("목", ScheduleDays.Thu), new("금", ScheduleDays.Fri), new("토", ScheduleDays.Sat), new("일", ScheduleDays.Sun)
    ];

    public ScheduleEditor()
    {
        // Each day toggle reaches MarkEdited, which is why loading code sets _loading around day
        // updates.
        foreach (DayChoice day in Days) day.PropertyChanged += (_, _) => MarkEdited();
    }

    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public string StartTime { get => _start; set => Set(ref _start, value ?? ""); }
    public string EndTime { get => _end; set => Set(ref _end, value ?? ""); }
    public ScheduleMode Mode { get => _mode; set => Set(ref _mode, value); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public Guid? EditingId { get; private set; }
    public bool HasChanges { get; private set; }
    public string Title => EditingId is null ? "새 일정 등록" : "일정 수정";
    public string CommitLabel => EditingId is null ? "일정 목록에 넣기" : "목록 수정";
    /// <summary>
    /// Message and DayBoundary change without marking the editor edited, and DayBoundary refreshes
    /// only TimeHint, which depends on it.
    /// </summary>
    public string Message { get => _message; set { _message = value; Changed(nameof(Message)); } }
    public string DayBoundary { get => _dayBoundary; set { _dayBoundary = value; Changed(nameof(TimeHint)); } }
    /// <summary>
    /// The rule description appears only when both times parse; otherwise a fixed explanatory text
    /// is shown.
    /// </summary>
    public string TimeHint =>
        TimeOnly.TryParse(StartTime, out _) && TimeOnly.TryParse(EndTime, out _)
        ? "선택한 요일 기준: " + ScheduleRule.DescribeTime(StartTime, EndTime, DayBoundary)
        : "시작은 포함하고 종료 시각부터는 이 일정이 끝납니다. 하루 시작 기준보다 이른 시각은 다음날입니다.";
    public event PropertyChangedEventHandler? PropertyChanged;

    public ScheduleRule BuildRule()
    {
        // The selected flags are ORed together, e.g. Mon and Wed give Mon | Wed, and no selection
        // gives None.
        ScheduleDays days = Days.Where(day => day.Selected).Aggregate(ScheduleDays.None, (result, item) => result | item.Day);
        return new ScheduleRule
        {
            Id = EditingId ?? Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(Name) ? ScheduleRule.FormatDays(days) + (Mode == ScheduleMode.Allow ? " 허용" : " 차단") : Name.Trim(),
            Days = days, StartTime = StartTime.Trim(), EndTime = EndTime.Trim(), Mode = Mode, Enabled = Enabled
        };
    }

    public void Load(ScheduleRule? rule) => LoadCore(rule, ScheduleMode.Allow);
    internal void Reset(ScheduleMode defaultMode) => LoadCore(null, defaultMode);

    private void LoadCore(ScheduleRule? rule, ScheduleMode defaultMode)
    {
        _loading = true;
        // Fields are written directly rather than through setters, so loading neither raises
        // per-field events nor sets HasChanges. A null rule clears every field and uses the
        // default mode.
        EditingId = rule?.Id; _name = rule?.Name ?? ""; _start = rule?.StartTime ?? ""; _end = rule?.EndTime ?? "";
        _mode = rule?.Mode ?? defaultMode; _enabled = rule?.Enabled ?? true;
        foreach (DayChoice day in Days) day.Selected = rule is not null && rule.Days.HasFlag(day.Day);
        // A null property name refreshes all bindings, including Title and CommitLabel, which
        // follow EditingId.
        _message = ""; HasChanges = false; _loading = false; Changed(null);
    }

    public void SelectDays(ScheduleDays days)
    {
        _loading = true;
        foreach (DayChoice day in Days) day.Selected = days.HasFlag(day.Day);
        _loading = false;
        // One MarkEdited call after the loop stands in for the per-day calls that the loop
        // suppressed.
        MarkEdited();
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; MarkEdited(); Changed(name);
    }

    private void MarkEdited()
    {
        if (_loading) return;
        HasChanges = true; _message = ""; Changed(null);
    }

    private void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
