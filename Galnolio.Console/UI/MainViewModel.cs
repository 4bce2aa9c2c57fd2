/*
 * Keeps an editable copy of the parental time settings apart from the last copy that was loaded or
 * saved, and locks all editing until settings are read. ReloadSaved loads through the settings
 * store and moves the read state from Reading to Ready or Unavailable. Editing also needs
 * SetSettingsInteractionAllowed(true). Three sub-editors (time rule, date exception, daily
 * allowance) stage one entry at a time. The Commit methods validate that entry and move it into
 * the Draft collections, and Draft change events mark the draft dirty. Save stores a validated
 * copy and records it as the verified settings. Current-state labels and previews are computed
 * from the saved plan, not the draft, so edits show there only after a save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;

namespace KidTimeGuard.Win.UI;

/// <summary>
/// Most derived properties have no backing field, so state changes usually raise Changed(null),
/// which tells bindings that every property may have changed.
/// </summary>
internal sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Which editor is visible. EditAllowance and EditRule write it directly to skip the setter's
    /// guards.
    /// </summary>
    ScheduleEntryKind _scheduleEntryKind;
    /// <summary>
    /// The DailyLimits collection instance currently subscribed to. It is kept so the handler can
    /// be detached when Draft.DailyLimits is replaced; otherwise an orphaned list would still mark
    /// the draft dirty.
    /// </summary>
    ObservableCollection<DailyAllowanceRule>? _observedAllowances;
    readonly ISettingsStore _store;
    readonly PathProvider _paths;
    readonly LogManager _log;
    /// <summary>
    /// Only Ready allows editing; see CanEdit.
    /// </summary>
    SettingsReadState _readState;
    /// <summary>
    /// Becomes true after the first successful load, save or connection merge. No code in this
    /// class sets it back to false.
    /// </summary>
    bool _hasVerifiedSettings;
    /// <summary>
    /// Deep copy of the settings last loaded or saved. Carryover-reset detection, preview limits
    /// and ApplyConnectionSettings compare against it.
    /// </summary>
    SettingsDraft? _verifiedSettings;
    /// <summary>
    /// Set from outside through SetSettingsInteractionAllowed. Together with a Ready read state it
    /// forms CanEditSettings.
    /// </summary>
    bool _settingsInteractionAllowed;
    /// <summary>
    /// Set by MarkDraftChanged on any Draft mutation. Cleared only after settings are applied from
    /// the store or saved.
    /// </summary>
    bool _dirty;
    bool _savedDailyLimitEnabled;
    /// <summary>
    /// Fallback for Save when the draft's day boundary is incomplete but nothing needs it.
    /// </summary>
    string _savedDayBoundary;
    string _status;
    /// <summary>
    /// Plan built from saved settings. RefreshCurrentTime, CalculatePreview and SavedScheduleReady
    /// evaluate this plan, never the draft.
    /// </summary>
    WeeklySchedulePlan _savedPlan;
    string _previewDate;
    string _previewTime;
    /// <summary>
    /// Raw text typed for the legacy single daily limit. It may be invalid; Draft.DailyLimitMinutes
    /// changes only when the text parses into 1..1440.
    /// </summary>
    string _dailyLimitMinutesInput;
    /// <summary>
    /// Time context pushed by the management service. When set, it replaces the Windows clock text
    /// in the time labels.
    /// </summary>
    ControlTimeContext? _serviceTimeContext;
    /// <summary>
    /// Service-applied schedule day, already reformatted to yyyy.MM.dd, or null when unknown or
    /// unparsable.
    /// </summary>
    string? _appliedLogicalDay;
    /// <summary>
    /// The event subscriptions are attached before ReloadSaved. That is why ApplySavedSettings must
    /// clear _dirty after copying, because the copy itself fires the change handlers.
    /// </summary>
    public MainViewModel(PathProvider paths, LogManager log, ISettingsStore store)
    {
        _paths = paths; _log = log; _store = store;
        _status = ""; LogStatus = ""; _savedDayBoundary = "00:00";
        _previewDate = DateTime.Now.ToString("yyyy-MM-dd"); _previewTime = DateTime.Now.ToString("HH:mm");
        Draft = new SettingsDraft();
        _dailyLimitMinutesInput = Draft.DailyLimitMinutes.ToString(CultureInfo.InvariantCulture);
        _savedPlan = WeeklySchedulePlan.Create(Draft);
        Editor = new ScheduleEditor { DayBoundary = Draft.DayBoundary };
        ExceptionEditor = new DateExceptionEditor(CurrentScheduleDateText);
        AllowanceEditor = new DailyAllowanceEditor();
        Logs = [];
        HistoryRows = [];
        ScheduleEntryKinds = [new("허용 시간대", ScheduleEntryKind.Allow), new("차단 시간대", ScheduleEntryKind.Blacklist), new("요일별 하루 한도", ScheduleEntryKind.DailyLimit)];
        ScheduleModes = [new("이 시간에만 허용", ScheduleMode.Allow), new("이 시간에는 차단", ScheduleMode.Blacklist)];
        ExceptionModes = [new("이 날짜 전체 허용", true), new("이 날짜 전체 차단", false)];
        BootGraceChoices = [new("15초", 15), new("30초", 30), new("1분", 60), new("5분", 300)];
        WarningChoices = [new("알림 없음", 0), new("10초 전", 10), new("30초 전", 30), new("1분 전", 60)];
        ShortcutChoices = ["F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "Insert", "Delete"];
        FailureChoices = [3, 5, 10, 20];
        LockoutChoices = [1, 5, 15, 30, 60];
        EditingGraceChoices = [0, 1, 3, 5, 10];
        // Select's index gives the values 0..6 in label order, with the first label (Monday) as 0.
        // This is the range the WeeklyCarryoverResetWeekday setter accepts.
        WeeklyCarryoverResetChoices = new[] { "월요일", "화요일", "수요일", "목요일", "금요일", "토요일", "일요일" }
            .Select((label, day) => new Choice<int>(label, day)).ToArray();
        Draft.PropertyChanged += DraftPropertyChanged;
        Draft.Schedules.CollectionChanged += SchedulesChanged;
        Draft.DateExceptions.CollectionChanged += DateExceptionsChanged;
        Editor.PropertyChanged += ScheduleEditorChanged;
        ExceptionEditor.PropertyChanged += ExceptionEditorChanged;
        InitializeAllowanceEditor();
        // ReloadSaved has already set the Unavailable state and message before rethrowing these
        // exception types. Construction therefore finishes in the locked state. Any other
        // exception type escapes the constructor.
        try { ReloadSaved(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }
    }
    /// <summary>
    /// The legacy single limit counts as one more entry while DailyLimitEnabled is true. For
    /// example, two per-day rules plus an enabled legacy limit give a count of 3.
    /// </summary>
    public static string ScheduleSummary(SettingsDraft draft) =>
        $"시간대 일정 {draft.Schedules.Count}개 · 하루 한도 {(draft.DailyLimits?.Count ?? 0) + (draft.DailyLimitEnabled != false ? 1 : 0)}개 · 날짜 예외 {draft.DateExceptions.Count}개";
    public DailyAllowanceEditor AllowanceEditor { get; }
    public Choice<ScheduleEntryKind>[] ScheduleEntryKinds { get; }
    /// <summary>
    /// Every refused change re-raises Changed so a bound selector snaps back to the stored kind
    /// instead of showing the rejected value.
    /// </summary>
    public ScheduleEntryKind SelectedScheduleKind
    {
        get => _scheduleEntryKind;
        set
        {
            if (_scheduleEntryKind == value) return;
            if (!CanEditSettings)
            {
                Changed(nameof(SelectedScheduleKind));
                return;
            }
            // && binds tighter than ||. The test is (switching to DailyLimit while editing an
            // existing time rule) or (leaving the allowance editor while it holds an existing or
            // legacy rule).
            if (value == ScheduleEntryKind.DailyLimit && Editor.EditingId is not null
                || (ShowingAllowanceEditor && (AllowanceEditor.EditingId is not null || AllowanceEditor.EditingLegacy)))
            {
                Status = "현재 일정의 수정을 끝내거나 입력을 취소한 뒤 다른 방식의 새 일정을 등록해 주세요.";
                Changed(nameof(SelectedScheduleKind));
                return;
            }
            // Unsaved typing in the editor being hidden blocks the switch. The message goes to
            // whichever editor is visible.
            if ((ShowingAllowanceEditor && AllowanceEditor.HasChanges)
                || (value == ScheduleEntryKind.DailyLimit && Editor.HasChanges))
            {
                Status = "작성 중인 일정을 먼저 목록에 넣거나 입력을 취소한 뒤 방식을 바꿔 주세요.";
                if (ShowingAllowanceEditor) AllowanceEditor.Message = Status;
                else Editor.Message = Status;
                Changed(nameof(SelectedScheduleKind));
                return;
            }
            _scheduleEntryKind = value;
            // An idle time editor is reset to the new mode. One holding input or an existing rule
            // keeps its fields and only flips Allow/Blacklist.
            if (value != ScheduleEntryKind.DailyLimit && !Editor.HasChanges && Editor.EditingId is null)
                Editor.Reset(value == ScheduleEntryKind.Allow ? ScheduleMode.Allow : ScheduleMode.Blacklist);
            else if (value != ScheduleEntryKind.DailyLimit)
                Editor.Mode = value == ScheduleEntryKind.Allow ? ScheduleMode.Allow : ScheduleMode.Blacklist;
            Changed(nameof(SelectedScheduleKind));
            Changed(nameof(ShowingAllowanceEditor));
            Changed(nameof(ShowingTimeEditor));
        }
    }
    public bool ShowingAllowanceEditor => SelectedScheduleKind == ScheduleEntryKind.DailyLimit;
    public bool ShowingTimeEditor => !ShowingAllowanceEditor;
    /// <summary>
    /// Legacy mode means there is no per-day list while the single daily limit is enabled in the
    /// draft or was enabled when last saved.
    /// </summary>
    public bool HasLegacyAllowance => Draft.DailyLimits is null && (Draft.DailyLimitEnabled || _savedDailyLimitEnabled);
    public bool HasNoListedSchedule => Draft.Schedules.Count == 0 && (Draft.DailyLimits?.Count ?? 0) == 0
        && !Draft.DailyLimitEnabled;
    public IEnumerable<DailyAllowanceRule> AllowanceRows => Draft.DailyLimits ?? Enumerable.Empty<DailyAllowanceRule>();
    /// <summary>
    /// Cutoff times in enabled per-day rules only take effect while the schedule is in use. This
    /// flags the case where they are configured but the schedule is off.
    /// </summary>
    public bool HasAllowanceCutoffWhilePaused => !Draft.UseSchedule && Draft.DailyLimits is { } rules
        && rules.Any(rule => rule.Enabled && rule.CutoffTime is not null);
    public string AllowanceCutoffNote => HasAllowanceCutoffWhilePaused
        ? "하루 사용 한도는 적용하지만 마감 시각은 대기 중입니다. 마감도 적용하려면 허용·차단 시간대 제한을 켜고 저장하세요. 보관 중인 켜진 시간대 일정과 날짜 예외도 함께 적용됩니다."
        : "";
    /// <summary>
    /// The lambda subscription can't be removed, which is fine because AllowanceEditor lives as
    /// long as this view model.
    /// </summary>
    void InitializeAllowanceEditor()
    {
        AllowanceEditor.DayBoundary = Draft.DayBoundary;
        AllowanceEditor.PropertyChanged += (_, _) => OnEditorChanged();
        AttachAllowanceCollection();
    }
    /// <summary>
    /// Must run after every assignment to Draft.DailyLimits. Without it, edits to the new list
    /// would not mark the draft dirty.
    /// </summary>
    void AttachAllowanceCollection()
    {
        if (_observedAllowances is not null) _observedAllowances.CollectionChanged -= AllowancesChanged;
        _observedAllowances = Draft.DailyLimits;
        if (_observedAllowances is not null) _observedAllowances.CollectionChanged += AllowancesChanged;
    }
    void AllowancesChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        MarkDraftChanged();
    }
    /// <summary>
    /// Any kind other than Blacklist, including DailyLimit, resets the time editor to Allow mode.
    /// </summary>
    public void CancelScheduleEditor()
    {
        Editor.Reset(SelectedScheduleKind == ScheduleEntryKind.Blacklist ? ScheduleMode.Blacklist : ScheduleMode.Allow);
    }
    /// <summary>
    /// Works on a JSON deep copy so a validation failure leaves Draft untouched. Adding the first
    /// per-day rule while the legacy limit is on first inserts an every-day rule carrying the
    /// legacy minutes, so that limit survives the migration. For example, legacy 120 minutes plus a
    /// new 60-minute weekday rule become [every day 120, weekday 60], with DailyLimitEnabled false.
    /// When the editor holds the legacy entry itself, no extra copy is added.
    /// </summary>
    public bool CommitAllowance()
    {
        if (!CanEditSettings) return false;
        if (AllowanceEditor.HasMinutesError) return AllowanceError("하루 사용 한도는 1~1,440분으로 입력해 주세요.");
        var changed = AllowanceEditor.Build();
        var candidate = CopySettings(Draft);
        var list = candidate.DailyLimits?.ToList() ?? [];
        if (AllowanceEditor.EditingId is { } id)
        {
            int index = list.FindIndex(item => item.Id == id);
            // The rule being edited was deleted or replaced after it was loaded into the editor.
            if (index < 0) return AllowanceError("수정할 한도 일정이 없습니다. 입력을 취소한 뒤 현재 목록에서 다시 선택해 주세요.");
            list[index] = changed;
        }
        else
        {
            if (candidate.DailyLimitEnabled && !AllowanceEditor.EditingLegacy)
                list.Add(new DailyAllowanceRule { Name = "기존 매일 하루 한도", Days = ScheduleDays.Sunday | ScheduleDays.Monday | ScheduleDays.Tuesday | ScheduleDays.Wednesday | ScheduleDays.Thursday | ScheduleDays.Friday | ScheduleDays.Saturday, Minutes = candidate.DailyLimitMinutes });
            list.Add(changed);
        }
        candidate.DailyLimitEnabled = false;
        candidate.DailyLimits = new ObservableCollection<DailyAllowanceRule>(list);
        // The schema version is only ever raised, to whatever the new feature set needs.
        candidate.SchemaVersion = Math.Max(candidate.SchemaVersion, SettingsFeaturePolicy.RequiredSchema(candidate));
        var validation = DraftStore.Validate(candidate);
        if (validation is not null) return AllowanceError(validation);
        // Only these three fields go back to Draft. The candidate is then dropped; its list
        // instance becomes Draft's and must be re-subscribed.
        Draft.DailyLimitEnabled = false;
        Draft.SchemaVersion = candidate.SchemaVersion;
        Draft.DailyLimits = candidate.DailyLimits;
        AttachAllowanceCollection();
        AllowanceEditor.Load(null, false);
        MarkDraftChanged();
        Status = "하루 한도 일정을 목록에 반영했습니다. 부모 인증으로 설정을 저장하면 적용되며 오늘 사용량은 유지됩니다." + (HasAllowanceCutoffWhilePaused ? " 마감 시각은 시간대 제한을 켜야 적용됩니다." : "");
        return true;
    }
    /// <summary>
    /// Returns false so callers can write return AllowanceError(...).
    /// </summary>
    bool AllowanceError(string message)
    {
        AllowanceEditor.Message = message;
        Status = message;
        return false;
    }
    /// <summary>
    /// Rejects a rule whose Id is no longer in the list without any message. Setting the kind field
    /// directly skips the setter's switching guards, which were already checked here.
    /// </summary>
    public bool EditAllowance(DailyAllowanceRule rule)
    {
        if (!CanEditSettings) return false;
        if (Editor.HasChanges || AllowanceEditor.HasChanges)
            return AllowanceError("작성 중인 일정을 먼저 목록에 반영하거나 입력을 취소해 주세요.");
        if (Draft.DailyLimits?.Any(item => item.Id == rule.Id) != true) return false;
        _scheduleEntryKind = ScheduleEntryKind.DailyLimit;
        AllowanceEditor.Load(rule, false);
        Changed(null);
        return true;
    }
    /// <summary>
    /// Only valid in legacy mode (enabled single limit, no per-day list). The raw minutes text is
    /// passed along so invalid input stays visible in the editor.
    /// </summary>
    public bool EditLegacyAllowance()
    {
        if (!CanEditSettings || !Draft.DailyLimitEnabled || Draft.DailyLimits is not null) return false;
        if (Editor.HasChanges || AllowanceEditor.HasChanges)
            return AllowanceError("작성 중인 일정을 먼저 목록에 반영하거나 입력을 취소해 주세요.");
        _scheduleEntryKind = ScheduleEntryKind.DailyLimit;
        AllowanceEditor.Load(new DailyAllowanceRule
        {
            Name = "매일 하루 한도",
            Days = ScheduleDays.Sunday | ScheduleDays.Monday | ScheduleDays.Tuesday | ScheduleDays.Wednesday | ScheduleDays.Thursday | ScheduleDays.Friday | ScheduleDays.Saturday,
            Minutes = Draft.DailyLimitMinutes
        }, true, DailyLimitMinutesInput);
        AllowanceEditor.UseLegacyIdentity();
        Changed(null);
        return true;
    }
    /// <summary>
    /// Remove matches by record equality and removes the first equal item. The collection event
    /// then marks the draft dirty through AllowancesChanged.
    /// </summary>
    public void DeleteAllowance(DailyAllowanceRule rule)
    {
        if (!CanEditSettings || Draft.DailyLimits is null) return;
        if (AllowanceEditor.EditingId == rule.Id) AllowanceEditor.Load(null, false);
        Draft.DailyLimits.Remove(rule);
    }
    /// <summary>
    /// Rules are immutable records, so the toggled copy replaces the old one at the same index.
    /// That Replace event marks the draft dirty.
    /// </summary>
    public void ToggleAllowance(DailyAllowanceRule rule)
    {
        if (!CanEditSettings || Draft.DailyLimits is null) return;
        if (AllowanceEditor.EditingId == rule.Id && AllowanceEditor.HasChanges)
        {
            AllowanceError("수정 중인 한도 일정을 먼저 반영해 주세요.");
            return;
        }
        int index = Draft.DailyLimits.IndexOf(rule);
        if (index < 0) return;
        var changed = rule with { Enabled = !rule.Enabled };
        Draft.DailyLimits[index] = changed;
        // Keeps the editor pointing at the current version so a later commit finds the rule by Id
        // with the right Enabled flag.
        if (AllowanceEditor.EditingId == rule.Id) AllowanceEditor.Load(changed, false);
    }
    public Choice<int>[] WeeklyCarryoverResetChoices { get; }
    /// <summary>
    /// A missing options record is created as (disabled, weekday 0) before the flag is applied.
    /// </summary>
    public bool WeeklyCarryoverEnabled
    {
        get => Draft.WeeklyCarryover?.Enabled ?? false;
        set
        {
            if (WeeklyCarryoverEnabled == value) return;
            if (!CanEditSettings)
            {
                Changed(nameof(WeeklyCarryoverEnabled));
                return;
            }
            Draft.WeeklyCarryover = (Draft.WeeklyCarryover ?? new WeeklyCarryoverOptions(false, 0)) with { Enabled = value };
            Draft.SchemaVersion = Math.Max(Draft.SchemaVersion, SettingsFeaturePolicy.RequiredSchema(Draft));
            MarkDraftChanged();
        }
    }
    /// <summary>
    /// Values outside 0..6 are refused and the binding is told to revert.
    /// </summary>
    public int WeeklyCarryoverResetWeekday
    {
        get => Draft.WeeklyCarryover?.ResetWeekday ?? 0;
        set
        {
            if (WeeklyCarryoverResetWeekday == value) return;
            if (!CanEditSettings || value is < 0 or > 6)
            {
                Changed(nameof(WeeklyCarryoverResetWeekday));
                return;
            }
            Draft.WeeklyCarryover = (Draft.WeeklyCarryover ?? new WeeklyCarryoverOptions(false, 0)) with { ResetWeekday = value };
            Draft.SchemaVersion = Math.Max(Draft.SchemaVersion, SettingsFeaturePolicy.RequiredSchema(Draft));
            MarkDraftChanged();
        }
    }
    /// <summary>
    /// Uses CanEdit, not CanEditSettings, so the summary stays readable while editing is only
    /// blocked by authorization.
    /// </summary>
    public string WeeklyCarryoverSummary
    {
        get
        {
            if (!CanEdit) return "저장된 주간 이월 설정을 확인하지 못했습니다.";
            if (!WeeklyCarryoverEnabled)
                return "주간 이월 사용 안 함 · 매일 남은 한도를 다음 날로 넘기지 않습니다.";
            var day = WeeklyCarryoverResetChoices.FirstOrDefault(choice => choice.Value == WeeklyCarryoverResetWeekday)?.Label;
            // Shows the boundary only when it parses as a time; otherwise a placeholder replaces
            // it.
            string time = ScheduleRule.TryTime(Draft.DayBoundary, out _) ? Draft.DayBoundary : "하루 시작 시각 확인 필요";
            return $"매주 {day} {time}에 적립 잔액을 0으로 시작합니다. 변경 사항은 설정 저장 후 적용됩니다.";
        }
    }
    /// <summary>
    /// True when carryover is on in either the saved copy or the draft and the accounting signature
    /// differs between them, meaning a save will restart the carried balance.
    /// </summary>
    public bool HasCarryoverResetPending => CanEdit && _verifiedSettings is not null
        && ((_verifiedSettings.WeeklyCarryover?.Enabled ?? false) || WeeklyCarryoverEnabled)
        && DailyAllowancePolicy.AccountingSignature(_verifiedSettings) != DailyAllowancePolicy.AccountingSignature(Draft);
    public string CarryoverResetPendingNote => HasCarryoverResetPending
        ? "저장 시 이월 잔액을 0으로 시작합니다. 측정한 사용 기록은 유지하며, 하루 시작을 바꾸면 새 날짜 기준으로 사용량을 다시 계산합니다."
        : "";
    public int[] EditingGraceChoices { get; }
    public SettingsDraft Draft { get; }
    public ScheduleEditor Editor { get; }
    public DateExceptionEditor ExceptionEditor { get; }
    public Choice<bool>[] ExceptionModes { get; }
    public ObservableCollection<HistoryRow> HistoryRows { get; }
    /// <summary>
    /// An unparsable day boundary counts as pending input even when no editor has changes.
    /// </summary>
    public bool HasPendingScheduleInput => Editor.HasChanges || AllowanceEditor.HasChanges || ExceptionEditor.HasChanges
                                           || !ScheduleRule.TryTime(Draft.DayBoundary, out _);

    public bool HasUnsavedChanges => _dirty || HasPendingScheduleInput;

    /// <summary>
    /// Staged time-rule and exception input only enables Save while the schedule is in use, because
    /// PrepareScheduleInputForSave commits it only in that case. Allowance input is always
    /// committed.
    /// </summary>
    public bool CanSave => (_dirty || AllowanceEditor.HasChanges || (Draft.UseSchedule && HasPendingScheduleInput))
                           && CanEditSettings
                           && !HasDailyLimitInputError
                           && !HasDayBoundaryInputError;
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and group separators. "90" is accepted, while " 90"
    /// or "1,440" are kept as text but leave the limit unchanged. The draft is marked dirty either
    /// way. If Draft raises PropertyChanged for the new minutes, DraftPropertyChanged rewrites this
    /// text from the parsed number.
    /// </summary>
    public string DailyLimitMinutesInput
    {
        get => _dailyLimitMinutesInput;
        set
        {
            if (_dailyLimitMinutesInput == value) return;
            _dailyLimitMinutesInput = value;
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) && parsed is >= 1 and <= 1440)
                Draft.DailyLimitMinutes = parsed;
            MarkDraftChanged();
        }
    }
    /// <summary>
    /// The legacy text is checked only when the legacy entry isn't being reworked in the allowance
    /// editor. Staged allowance input is checked through the editor's own minutes error. Grouped as
    /// (A &amp;&amp; B &amp;&amp; C) || D.
    /// </summary>
    public bool HasDailyLimitInputError => Draft.DailyLimitEnabled
        && (!AllowanceEditor.EditingLegacy || !AllowanceEditor.HasChanges)
        && (!int.TryParse(_dailyLimitMinutesInput, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) || parsed is < 1 or > 1440)
        || (AllowanceEditor.HasChanges && AllowanceEditor.HasMinutesError);
    public string DailyLimitInputError
    {
        get => HasDailyLimitInputError
            ? "하루 사용 한도에 1~1,440 사이의 숫자를 입력해 주세요. 수정하기 전에는 저장할 수 없습니다."
            : "";
    }

    /// <summary>
    /// The day boundary matters only when the schedule is on, a limit is configured, or carryover
    /// is enabled.
    /// </summary>
    static bool RequiresValidDayBoundary(SettingsDraft draft) =>
        draft.UseSchedule || DailyAllowancePolicy.HasConfiguredLimit(draft) || (draft.WeeklyCarryover?.Enabled ?? false);
    /// <summary>
    /// Staged allowance input also needs a valid boundary, even if none of the saved features
    /// would.
    /// </summary>
    public bool HasDayBoundaryInputError => (RequiresValidDayBoundary(Draft) || AllowanceEditor.HasChanges)
                                            && !ScheduleRule.TryTime(Draft.DayBoundary, out _);
    public string DayBoundaryInputError
    {
        get => HasDayBoundaryInputError
            ? "하루 시작 시각의 숫자 네 자리를 모두 입력해 주세요. 범위: 00:00~23:59"
            : "";
    }
    public bool SavedUseSchedule { get; private set; }
    /// <summary>
    /// Ready when a saved limit exists or the saved plan currently evaluates to a definite Allowed
    /// or Blocked state.
    /// </summary>
    public bool SavedScheduleReady => CanEdit &&
                                      (_savedDailyLimitEnabled || _savedPlan.Evaluate(DateTime.Now).State is
                                       KidTimeGuard.Win.Core.Scheduling.ScheduleState.Allowed or KidTimeGuard.Win.Core.Scheduling.ScheduleState.Blocked);
    public bool SavedDailyLimitEnabled => _savedDailyLimitEnabled;
    public bool HasNoActiveSchedule => CanEdit && Draft.UseSchedule && !Draft.Schedules.Any(rule => rule.Enabled)
        && !Draft.DateExceptions.Any(item => item.Enabled)
        && (Draft.DailyLimits?.Any(item => item.Enabled) != true);
    /// <summary>
    /// Needs an entirely empty time-rule list, not merely disabled rules, plus no enabled exception
    /// or limit and no staged input. Only then does saving offer to turn the schedule off.
    /// </summary>
    public bool RequiresEmptyScheduleConfirmation => Draft.UseSchedule && Draft.Schedules.Count == 0
        && !Draft.DateExceptions.Any(item => item.Enabled) && Draft.DailyLimits?.Any(item => item.Enabled) != true
        && !HasPendingScheduleInput;
    public string NoActiveScheduleWarning => HasNoActiveSchedule
        ? !HasUnsavedChanges
            ? "저장된 시간표에 켜진 주간 일정이 없습니다. 하루 사용 한도와 관리 서비스의 현재 제한 상태는 PC 상태에서 확인하세요."
            : "편집 중인 초안에 켜진 주간 일정이 없습니다. "
              + (SavedUseSchedule ? "저장 전에는 기존에 저장된 시간표가 계속 적용됩니다." : "저장 전에는 기존의 시간표 사용 안 함 상태를 유지합니다.")
              + (RequiresEmptyScheduleConfirmation
                  ? " 모두 삭제한 내용을 저장하면 시간표 사용을 끌지 확인합니다."
                  : " 일정을 등록하거나 켠 뒤 저장해 주세요.")
        : "";
    public SettingsReadState ReadState => _readState;
    public bool CanEdit => _readState == SettingsReadState.Ready;
    public bool CanEditSettings => CanEdit && _settingsInteractionAllowed;
    public bool HasVerifiedSettings => _hasVerifiedSettings;
    public bool CanReloadSettings => _readState != SettingsReadState.Reading;
    public bool NeedsSettingsReload => _readState != SettingsReadState.Ready;
    /// <summary>
    /// Read state decides whether editing is locked. The note explains whether the values shown are
    /// retained input or nothing has been verified.
    /// </summary>
    public string SettingsReadSummary => _readState switch
    {
        SettingsReadState.Reading => "PC 설정을 읽는 중입니다. 저장된 시간표·한도·세부 설정은 확인 전이며 편집과 저장은 잠겨 있습니다."
                                    + RetainedInputNote,
        SettingsReadState.Unavailable => "PC 설정 확인 필요 · 저장된 시간표·한도·세부 설정을 읽지 못해 편집과 저장을 잠갔습니다. ‘PC 적용본 다시 읽기’를 눌러 주세요."
                                        + RetainedInputNote,
        _ => _settingsInteractionAllowed ? "" : "부모 인증이나 관리 서비스 연결을 다시 확인해 주세요. 마지막으로 읽은 입력은 보관하며 편집과 저장을 잠갔습니다."
    };
    /// <summary>
    /// Which note is appended depends on whether any settings were ever verified in this window.
    /// </summary>
    string RetainedInputNote => _hasVerifiedSettings
        ? " 아래의 값은 이 창에서 보관 중인 이전 입력이며 현재 적용 상태가 아닙니다. 읽기에 성공하면 최신 PC 설정으로 바뀝니다."
        : " 확인하지 못한 기본값은 표시하지 않습니다. 현재 제한은 PC 상태의 관리 서비스 정보를 확인하세요.";
    public string WebOptionsSummary => _readState switch
    {
        SettingsReadState.Reading => "웹 관리 옵션을 읽는 중입니다. 완료 전에는 옵션의 저장 상태를 확인할 수 없습니다.",
        SettingsReadState.Unavailable => "웹 관리 옵션 확인 필요 · PC 설정을 읽지 못했습니다. 기존 설정과 현재 입력은 보관합니다. ‘PC 적용본 다시 읽기’로 다시 확인해 주세요.",
        _ => "현재 선택: 웹 시간표 " + (Draft.WebScheduleEnabled ? "허용" : "꺼짐")
            + ", 주기 확인 " + (Draft.PeriodicSync ? "켜짐" : "꺼짐")
            + ", 자동 업데이트 " + (Draft.AutoUpdateEnabled ? "허용" : "꺼짐")
            + (HasUnsavedChanges ? " · 변경한 선택은 설정 저장 후 적용됩니다." : " · 저장된 선택입니다.")
    };
    public string Status
    {
        get => _status;
        private set { _status = value; Changed(nameof(Status)); }
    }
    /// <summary>
    /// Uses the same count as ScheduleSummary, including one for an enabled legacy limit.
    /// </summary>
    public string ScheduleCountLabel => CanEdit
        ? $"시간대 {Draft.Schedules.Count}개 · 하루 한도 {(Draft.DailyLimits?.Count ?? 0) + (Draft.DailyLimitEnabled != false ? 1 : 0)}개"
        : "이전 입력 · 현재 PC 설정 확인 필요";
    public string RetainedScheduleLabel => _hasVerifiedSettings
        ? (CanEdit ? "보관 중 · " : "이전 입력 보관 · ") + $"시간대 일정 {Draft.Schedules.Count}개 · 날짜 예외 {Draft.DateExceptions.Count}개"
        + (CanEdit ? "" : " · 현재 PC 설정 확인 필요")
        : "저장된 일정 수 확인 필요";
    public string ShortcutSummary => CanEdit ? "Ctrl + Shift + Alt + " + Draft.ShortcutKey : "설정 단축키 확인 필요";
    public string ChildTimeShortcutSummary => "아이용 시간 보기: Ctrl + Alt + F9 · 부모 인증 없이 확인";
    public string EmergencyShortcutSummary => "긴급 보류: Ctrl + Alt + F10 · 부모 인증 대기";
    public string ScheduleState => CanEdit
        ? (!Draft.UseSchedule
            ? "저장하면 허용·차단 일정, 마감과 날짜 예외를 멈춥니다. 하루 한도는 계속 적용됩니다."
            : "허용·차단 일정, 마감과 날짜 예외를 적용합니다. 하루 한도는 별도로 적용됩니다.")
        : "저장된 시간표 사용 여부를 확인하지 못했습니다.";
    public string ScheduleApplyState => CanEdit
        ? (SavedUseSchedule != Draft.UseSchedule
            ? "아직 적용 전 · " + (SavedUseSchedule ? "저장 전에는 기존 시간표가 계속 적용됩니다." : "저장해야 시간표를 사용합니다.")
            : SavedUseSchedule ? "저장된 상태: 시간표 사용 중 · 일정 변경은 저장 후 반영됩니다." : "저장된 상태: 시간표 사용 안 함")
        : "저장된 상태 확인 필요 · PC 적용본 다시 읽기에 성공한 뒤 확인할 수 있습니다.";
    public string PausedScheduleNote => HasPendingScheduleInput
        ? "하루 한도 입력은 시간대 제한과 관계없이 ‘설정 저장’으로 반영합니다. 꺼 둔 허용·차단 시간대와 날짜 예외의 미등록 입력은 저장 대상에서 제외됩니다. 창을 닫으면 저장하지 않은 입력은 사라집니다."
        : "등록한 시간대 일정·날짜 예외·알림 설정은 보관합니다. 하루 한도와 주간 이월은 시간대 제한과 관계없이 적용됩니다.";
    /// <summary>
    /// Messages are checked in priority order: a locked read state, an invalid boundary, staged
    /// allowance input, staged input kept while the schedule is off, other unsaved changes, then
    /// the saved state.
    /// </summary>
    public string DraftState => !CanEdit
        ? _hasVerifiedSettings ? "이전 입력 보관 중 · 현재 PC 설정 확인 필요" : "PC 설정 확인 필요"
        : HasDayBoundaryInputError ? "하루 시작 시각 확인 필요" :
        AllowanceEditor.HasChanges ? "하루 한도 작성 중 · 설정 저장 후 적용" :
        (!Draft.UseSchedule && (Editor.HasChanges || ExceptionEditor.HasChanges))
            ? "꺼 둔 시간대·날짜 예외의 미등록 입력 보관 중"
        : HasUnsavedChanges ? "저장하지 않은 변경 사항" : "저장된 설정 기준";
    public string LogStatus { get; private set; }
    public ObservableCollection<LogRow> Logs { get; }
    public Choice<int>[] BootGraceChoices { get; }
    public Choice<int>[] WarningChoices { get; }
    public string[] ShortcutChoices { get; }
    public int[] FailureChoices { get; }
    public int[] LockoutChoices { get; }
    public Choice<ScheduleMode>[] ScheduleModes { get; }
    public string CurrentStateLabel { get; private set; }
    public bool CurrentBlocked { get; private set; }
    public string CurrentTimeLabel { get; private set; }
    public string NextChangeLabel { get; private set; }
    public string WarningLabel { get; private set; }
    public string PreviewDate
    {
        get => _previewDate;
        set { _previewDate = value; Changed(nameof(PreviewDate)); }
    }
    public string PreviewTime
    {
        get => _previewTime;
        set { _previewTime = value; Changed(nameof(PreviewTime)); }
    }
    public string PreviewResult { get; private set; }
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Staged editor input isn't in Draft yet, so it only refreshes the derived save and warning
    /// properties and leaves _dirty alone.
    /// </summary>
    void OnEditorChanged()
    {
        Changed(nameof(HasUnsavedChanges));
        Changed(nameof(CanSave));
        Changed(nameof(DraftState));
        Changed(nameof(HasPendingScheduleInput));
        Changed(nameof(PausedScheduleNote));
        Changed(nameof(RequiresEmptyScheduleConfirmation));
        Changed(nameof(NoActiveScheduleWarning));
    }
    /// <summary>
    /// Enters Reading first so editing is locked during the load. On failure the draft is not
    /// touched, so earlier input is retained, and the exception is rethrown for the caller to
    /// handle.
    /// </summary>
    public void ReloadSaved()
    {
        SetReadState(SettingsReadState.Reading, "PC에 저장된 설정을 읽고 있습니다. 읽기가 완료될 때까지 현재 입력을 보관합니다.");
        SettingsDraft saved;
        try { saved = _store.Load(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            SetReadState(SettingsReadState.Unavailable, ReadFailureMessage);
            throw;
        }
        ApplySavedSettings(saved);
        // The success message depends on whether the store is the local file store.
        SetReadState(SettingsReadState.Ready,
            _store is DraftStore ? "이 PC에 저장된 설정을 불러왔습니다. 편집할 수 있습니다." : "관리 서비스에 저장된 최신 설정을 불러왔습니다. 편집할 수 있습니다.");
        CalculatePreview();
    }

    const string ReadFailureMessage = "설정을 읽지 못해 편집과 저장을 잠갔습니다. 현재 입력과 기존 파일은 보관합니다. 관리 서비스 연결과 부모 인증을 확인한 뒤 ‘PC 적용본 다시 읽기’를 눌러 주세요.";

    /// <summary>
    /// Deep copy through a JSON round trip. Only properties the serializer writes and reads survive
    /// the copy.
    /// </summary>
    static SettingsDraft CopySettings(SettingsDraft value)
        => System.Text.Json.JsonSerializer.Deserialize<SettingsDraft>(System.Text.Json.JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Everything that represents "what is saved" is refreshed together from one settings value, so
    /// the plan, flags and verified copy can't disagree.
    /// </summary>
    void RememberSavedSettings(SettingsDraft value)
    {
        _verifiedSettings = CopySettings(value);
        _savedPlan = WeeklySchedulePlan.Create(value);
        SavedUseSchedule = value.UseSchedule;
        _savedDailyLimitEnabled = DailyAllowancePolicy.HasConfiguredLimit(value);
        _savedDayBoundary = value.DayBoundary;
        _hasVerifiedSettings = true;
    }
    /// <summary>
    /// Editors are cleared first so input staged against the old settings can't be committed into
    /// the new ones. Writable scalar properties are copied by reflection. The Schedules and
    /// DateExceptions items go into the existing collections so their subscriptions stay attached.
    /// DailyLimits is replaced and then re-subscribed.
    /// </summary>
    void ApplySavedSettings(SettingsDraft value)
    {
        CancelScheduleEditor();
        AllowanceEditor.Load(null, false);
        ExceptionEditor.Load(null);
        foreach (var property in typeof(SettingsDraft).GetProperties().Where(p => p.CanWrite && p.Name is not ("Schedules" or "DateExceptions" or "DailyLimits")))
            property.SetValue(Draft, property.GetValue(value));
        Draft.Schedules.Clear();
        foreach (var rule in value.Schedules) Draft.Schedules.Add(rule);
        Draft.DateExceptions.Clear();
        foreach (var exception in value.DateExceptions) Draft.DateExceptions.Add(exception);
        Draft.DailyLimits = value.DailyLimits is null ? null : new ObservableCollection<DailyAllowanceRule>(value.DailyLimits);
        AttachAllowanceCollection();
        RememberSavedSettings(value);
        // The copy above fired DraftPropertyChanged and collection handlers, which set _dirty.
        // Freshly applied settings are clean.
        _dirty = false;
        _dailyLimitMinutesInput = value.DailyLimitMinutes.ToString(CultureInfo.InvariantCulture);
        RefreshCurrentTime();
    }

    /// <summary>
    /// Merges a settings value that changed because of the PC's web connection. With no unsaved
    /// input it is applied wholesale. Otherwise the merge keeps the user's input only when the
    /// incoming value either equals the verified copy apart from revision and history, or is
    /// exactly one revision newer and equals the verified copy with the web connection cleared. Any
    /// other difference refuses the merge and asks for a reload.
    /// </summary>
    internal bool ApplyConnectionSettings(SettingsDraft value, bool connectionRemoved = false)
    {
        if (value is null || !CanEdit || _verifiedSettings is null)
        {
            SetReadState(SettingsReadState.Unavailable, ReadFailureMessage);
            return false;
        }
        if (!HasUnsavedChanges)
        {
            ApplySavedSettings(value);
            Status = "PC 연결 변경과 최신 설정을 확인했습니다.";
            CalculatePreview();
            Changed(null);
            return true;
        }
        var saved = _verifiedSettings;
        bool unchanged = value.Revision == saved.Revision && SameSavedSettings(saved, value);
        var savedWithoutConnection = CopySettings(saved);
        savedWithoutConnection.WebScheduleEnabled = false;
        savedWithoutConnection.WebAppliedVersion = 0;
        savedWithoutConnection.WebAppliedConnection = null;
        savedWithoutConnection.WebAppliedHash = null;
        // Example: verified revision 7 has the web schedule on, and the incoming revision 8
        // matches it except that the web fields are false, 0, null and null. That is accepted as a
        // connection-only change.
        bool unrelatedConnectionRevision = (saved.WebScheduleEnabled || saved.WebAppliedVersion != 0 || saved.WebAppliedConnection is not null)
            && saved.Revision < long.MaxValue && value.Revision == saved.Revision + 1
            && SameSavedSettings(savedWithoutConnection, value);
        if (!unchanged && !unrelatedConnectionRevision)
        {
            Status = "연결은 변경됐지만 그동안 PC 설정도 변경되었습니다. 저장하지 않은 입력은 보관했습니다. 입력을 비교·보관한 뒤 ‘PC 적용본 다시 읽기’로 최신 설정을 확인해 주세요.";
            Changed(null);
            return false;
        }
        // The web-field assignments below fire MarkDraftChanged and set _dirty. Restoring it keeps
        // a draft whose only pending work is staged editor input from turning dirty.
        bool dirty = _dirty;
        if (unrelatedConnectionRevision || connectionRemoved)
        {
            Draft.WebScheduleEnabled = value.WebScheduleEnabled;
            Draft.WebAppliedVersion = value.WebAppliedVersion;
            Draft.WebAppliedConnection = value.WebAppliedConnection;
            Draft.WebAppliedHash = value.WebAppliedHash;
        }
        // Revision and history are always adopted so the next save builds on the latest stored
        // revision.
        Draft.Revision = value.Revision;
        Draft.ChangeHistory = value.ChangeHistory.ToList();
        RememberSavedSettings(value);
        _dirty = dirty;
        Status = "PC 연결 변경을 반영하고 저장하지 않은 입력을 보관했습니다. 웹 관리 옵션을 확인한 뒤 설정을 저장해 주세요.";
        RefreshCurrentTime();
        CalculatePreview();
        Changed(null);
        return true;
    }

    /// <summary>
    /// Compares the serialized forms after zeroing Revision and emptying ChangeHistory, so only the
    /// settings content decides equality.
    /// </summary>
    static bool SameSavedSettings(SettingsDraft left, SettingsDraft right)
    {
        var normalizedLeft = CopySettings(left);
        var normalizedRight = CopySettings(right);
        normalizedLeft.Revision = normalizedRight.Revision = 0;
        normalizedLeft.ChangeHistory = [];
        normalizedRight.ChangeHistory = [];
        return System.Text.Json.JsonSerializer.Serialize(normalizedLeft) == System.Text.Json.JsonSerializer.Serialize(normalizedRight);
    }

    /// <summary>
    /// Read state affects nearly every property, so all bindings are refreshed.
    /// </summary>
    void SetReadState(SettingsReadState state, string message)
    {
        _readState = state;
        Status = message;
        RefreshCurrentTime();
        Changed(null);
    }

    internal void SetSettingsInteractionAllowed(bool allowed)
    {
        if (_settingsInteractionAllowed == allowed) return;
        _settingsInteractionAllowed = allowed;
        Changed(null);
    }

    /// <summary>
    /// Staged input is committed before the empty-schedule question so the question reflects the
    /// final list. Confirmation is asked before authorization. Save re-runs preparation and refuses
    /// if confirmation was requested but no longer applies, for example if the state changed while
    /// a dialog was open.
    /// </summary>
    public bool TrySaveSettings(Func<bool> confirmEmptySchedule, Func<bool> authorizeSave)
    {
        if (!PrepareScheduleInputForSave())
            return false;
        bool turnOff = RequiresEmptyScheduleConfirmation;
        if (turnOff && !confirmEmptySchedule()) return false;
        if (!authorizeSave()) return false;
        return Save(turnOff);
    }

    /// <summary>
    /// Staged time-rule and exception input is committed only while the schedule is in use.
    /// Otherwise it stays staged and is not part of the save. Allowance input is always committed.
    /// </summary>
    bool PrepareScheduleInputForSave()
    {
        if (!CanEditSettings)
            return false;
        if (HasDailyLimitInputError)
        {
            Status = DailyLimitInputError;
            return false;
        }
        if (HasDayBoundaryInputError)
        {
            Status = DayBoundaryInputError;
            return false;
        }
        if (AllowanceEditor.HasChanges && !CommitAllowance()) return false;
        if (Draft.UseSchedule && Editor.HasChanges && !CommitEditor()) return false;
        if (Draft.UseSchedule && ExceptionEditor.HasChanges && !CommitException()) return false;
        return true;
    }
    /// <summary>
    /// Builds the stored value from a JSON copy of Draft, so turning the schedule off or
    /// substituting the boundary touches only the copy until the store accepts it.
    /// </summary>
    public bool Save(bool turnOffEmptySchedule = false)
    {
        if (!PrepareScheduleInputForSave()) return false;
        if (turnOffEmptySchedule && !RequiresEmptyScheduleConfirmation)
        {
            Status = "편집 내용이 변경되었습니다. 확인 후 다시 저장해 주세요.";
            return false;
        }
        var save = System.Text.Json.JsonSerializer.Deserialize<SettingsDraft>(System.Text.Json.JsonSerializer.Serialize(Draft))!;
        if (turnOffEmptySchedule)
            save.UseSchedule = false;
        // When nothing needs the day boundary, an incomplete boundary is swapped for the last
        // saved one so it cannot block an unrelated save. Draft keeps the incomplete text.
        if (!RequiresValidDayBoundary(save) && !ScheduleRule.TryTime(save.DayBoundary, out _))
            save.DayBoundary = _savedDayBoundary;
        string? validation = DraftStore.Validate(save);
        if (validation is not null) { Status = validation; return false; }
        try
        {
            _store.Save(save);
            // Copies these fields back from the stored copy so Draft matches what was saved. The
            // _dirty reset comes after them because each assignment can fire MarkDraftChanged.
            Draft.UseSchedule = save.UseSchedule;
            Draft.Revision = save.Revision;
            Draft.ChangeHistory = save.ChangeHistory;
            Draft.SchemaVersion = save.SchemaVersion;
            Draft.AccountingEpoch = save.AccountingEpoch;
            _dirty = false;
            RememberSavedSettings(save);
            RefreshCurrentTime();
            CalculatePreview();
            Status = save.UseSchedule || DailyAllowancePolicy.HasConfiguredLimit(save)
                ? "사용 시간 설정을 저장했습니다. 기존 실제 종료 상태를 유지합니다. PC 상태에서 현재 상태를 확인하세요."
                : "시간표 사용 안 함으로 저장했습니다. 등록된 일정은 보관하며 시간표에 따른 종료 판단을 중지합니다.";
            // A notice from a store that reports save feedback replaces the default status text.
            if (_store is ISettingsSaveFeedback feedback && feedback.SaveNotice is { } attention)
                Status = attention + " PC 상태에서 현재 제한과 저장 상태를 확인하세요.";
            Changed(null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status = _store is DraftStore
                ? "초안을 저장하지 못했습니다. 저장 폴더의 권한과 여유 공간을 확인해 주세요."
                : error.Message;
            return false;
        }
        // Logging happens only for the local store. A logging failure changes the status but not
        // the result, because the settings are already stored.
        try { if (_store is DraftStore) _log.Info("config", "draft.saved", "Local settings draft saved; no policy was applied."); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status = "초안은 저장했지만 활동 기록을 쓰지 못했습니다.";
        }
        return true;
    }
    /// <summary>
    /// The whole list is validated with the built rule in place of any rule that has the same Id,
    /// so an edit is not checked against its own old version.
    /// </summary>
    public bool CommitEditor()
    {
        if (!CanEditSettings) return false;
        var rule = Editor.BuildRule();
        string? validation = ScheduleValidator.Validate(Draft.Schedules.Where(item => item.Id != rule.Id).Append(rule).ToArray());
        if (validation is not null) { Editor.Message = validation; Status = validation; return false; }
        if (Editor.EditingId is { } id)
        {
            var existing = Draft.Schedules.FirstOrDefault(item => item.Id == id);
            // The rule being edited was removed from the list after it was loaded.
            if (existing is null) { Editor.Message = "수정할 일정이 없습니다. 입력을 취소하고 다시 등록해 주세요."; return false; }
            Draft.Schedules[Draft.Schedules.IndexOf(existing)] = rule;
        }
        else Draft.Schedules.Add(rule);
        CancelScheduleEditor();
        Status = "일정 목록에 반영했습니다. 초안을 저장하면 계산에 사용됩니다.";
        return true;
    }
    /// <summary>
    /// Same replace-by-Id validation as CommitEditor. A vanished entry returns false and sets no
    /// message.
    /// </summary>
    public bool CommitException()
    {
        if (!CanEditSettings) return false;
        var entry = ExceptionEditor.Build();
        string? validation = DateException.Validate(Draft.DateExceptions.Where(item => item.Id != entry.Id).Append(entry));
        if (validation is not null) { ExceptionEditor.Message = validation; Status = validation; return false; }
        if (ExceptionEditor.EditingId is { } id)
        {
            var index = Draft.DateExceptions.ToList().FindIndex(item => item.Id == id);
            if (index < 0) return false;
            Draft.DateExceptions[index] = entry;
        }
        else Draft.DateExceptions.Add(entry);
        ExceptionEditor.Load(null);
        Status = "날짜 예외를 목록에 반영했습니다. 초안을 저장하면 적용됩니다.";
        return true;
    }
    /// <summary>
    /// Only pending exception input blocks loading another exception. The other editors are not
    /// checked here.
    /// </summary>
    public void EditException(DateException entry)
    {
        if (!CanEditSettings) return;
        if (ExceptionEditor.HasChanges) { ExceptionEditor.Message = "작성 중인 날짜 예외를 먼저 반영하거나 취소해 주세요."; return; }
        ExceptionEditor.Load(entry);
    }
    public void DeleteException(DateException entry)
    {
        if (!CanEditSettings) return;
        if (ExceptionEditor.EditingId == entry.Id) ExceptionEditor.Load(null);
        Draft.DateExceptions.Remove(entry);
    }
    /// <summary>
    /// Copies only schedule, limit, timing, shortcut and shutdown fields. Revision, history and web
    /// options in Draft stay as they were. All staged editor input is discarded first.
    /// </summary>
    public void StageImported(SettingsDraft value)
    {
        if (!CanEditSettings) return;
        CancelScheduleEditor();
        AllowanceEditor.Load(null, false);
        ExceptionEditor.Load(null);
        Draft.UseSchedule = value.UseSchedule;
        Draft.DayBoundary = value.DayBoundary;
        Draft.Schedules.Clear(); foreach (var rule in value.Schedules) Draft.Schedules.Add(rule);
        Draft.DateExceptions.Clear(); foreach (var entry in value.DateExceptions) Draft.DateExceptions.Add(entry);
        Draft.WarningSeconds = value.WarningSeconds;
        Draft.BootGraceSeconds = value.BootGraceSeconds;
        Draft.ActivationGraceSeconds = value.ActivationGraceSeconds;
        Draft.ShortcutKey = value.ShortcutKey;
        Draft.DailyLimitEnabled = value.DailyLimitEnabled;
        Draft.DailyLimitMinutes = value.DailyLimitMinutes;
        Draft.DailyLimits = value.DailyLimits is null ? null : new ObservableCollection<DailyAllowanceRule>(value.DailyLimits);
        Draft.SchemaVersion = value.SchemaVersion;
        // DailyLimits was replaced two lines above, so the new list must be subscribed.
        AttachAllowanceCollection();
        Draft.WeeklyCarryover = value.WeeklyCarryover;
        Draft.ForceShutdown = value.ForceShutdown;
        MarkDraftChanged();
        Status = "가져온 설정을 초안에 표시했습니다. 확인 후 저장해 주세요. 부모 비밀번호와 실행 상태는 변경하지 않았습니다.";
    }
    /// <summary>
    /// Sets the kind field directly so the editor's mode and the visible editor match the loaded
    /// rule without going through the setter's guards.
    /// </summary>
    public bool EditRule(ScheduleRule rule)
    {
        if (!CanEditSettings) return false;
        if (AllowanceEditor.HasChanges)
        {
            AllowanceEditor.Message = "작성 중인 한도 일정을 먼저 목록에 반영하거나 취소해 주세요.";
            Status = AllowanceEditor.Message;
            return false;
        }
        if (Editor.HasChanges) { Editor.Message = "작성 중인 일정을 먼저 등록하거나 입력을 취소해 주세요."; return false; }
        Editor.Load(rule);
        _scheduleEntryKind = rule.Mode == ScheduleMode.Allow ? ScheduleEntryKind.Allow : ScheduleEntryKind.Blacklist;
        Changed(nameof(SelectedScheduleKind));
        Changed(nameof(ShowingAllowanceEditor));
        Changed(nameof(ShowingTimeEditor));
        return true;
    }
    public void DeleteRule(ScheduleRule rule)
    {
        if (!CanEditSettings) return;
        if (Editor.EditingId == rule.Id) CancelScheduleEditor();
        Draft.Schedules.Remove(rule);
    }
    /// <summary>
    /// A rule being edited with pending changes can't be toggled, because the commit would
    /// overwrite the toggle. An unchanged editor is reloaded with the toggled copy.
    /// </summary>
    public void ToggleRule(ScheduleRule rule)
    {
        if (!CanEditSettings) return;
        if (Editor.EditingId == rule.Id && Editor.HasChanges) { Editor.Message = "수정 중인 일정을 먼저 반영해 주세요."; return; }
        int index = Draft.Schedules.IndexOf(rule); if (index < 0) return;
        var changed = rule with { Enabled = !rule.Enabled };
        Draft.Schedules[index] = changed;
        if (Editor.EditingId == rule.Id) Editor.Load(changed);
    }
    /// <summary>
    /// Times before the boundary belong to the previous schedule day. With a 05:00 boundary, 03:30
    /// maps to the previous calendar date, while 05:00 or later maps to the same date. An
    /// unparsable boundary falls back to the calendar date.
    /// </summary>
    internal static DateTime ScheduleDateAt(DateTime now, string boundary)
    {
        if (!ScheduleRule.TryTime(boundary, out var start)) return now.Date;
        return TimeOnly.FromDateTime(now) < start ? now.Date.AddDays(-1) : now.Date;
    }
    public string ExceptionDateContext => ExceptionDateContextAt(DateTime.Now);
    internal string ExceptionDateContextAt(DateTime now)
    {
        if (!ScheduleRule.TryTime(Draft.DayBoundary, out _))
            return "하루 시작 시각을 완성한 뒤 PC 시각 기준 날짜를 선택해 주세요.";
        return "Windows 달력의 오늘: " + now.ToString("yyyy.MM.dd")
            + " · Windows 시각과 편집 중인 하루 시작 " + Draft.DayBoundary + "의 현재 시간표 날짜 계산: "
            + ScheduleDateAt(now, Draft.DayBoundary).ToString("yyyy.MM.dd")
            + " · 서비스 적용본의 현재 날짜는 PC 상태에서 확인하세요. 날짜 예외는 선택한 날짜의 하루 시작부터 다음 하루 시작까지 적용됩니다.";
    }
    /// <summary>
    /// Fills the exception editor's date with the schedule day computed from the draft's boundary.
    /// This can differ from the service's applied day.
    /// </summary>
    internal void SelectCurrentScheduleDate(DateTime now)
    {
        if (!CanEditSettings) return;
        if (!ScheduleRule.TryTime(Draft.DayBoundary, out _))
        {
            ExceptionEditor.Message = "하루 시작 시각을 먼저 완성해 주세요.";
            return;
        }
        ExceptionEditor.Date = ScheduleDateAt(now, Draft.DayBoundary).ToString("yyyy-MM-dd");
        ExceptionEditor.Message = $"Windows 시각과 편집 중인 하루 시작 기준 {Draft.DayBoundary}으로 날짜를 계산했습니다. 서비스의 현재 적용 날짜와 다를 수 있으니 확인한 뒤 설정을 저장하세요.";
    }
    /// <summary>
    /// When settings aren't Ready, every label shows a placeholder and no schedule is evaluated.
    /// Otherwise the labels come from the saved plan, and the service time context, when present,
    /// replaces the Windows clock text.
    /// </summary>
    public void RefreshCurrentTime()
    {
        if (!CanEdit)
        {
            CurrentTimeLabel = _serviceTimeContext is null
                ? "Windows 표시 시각: " + DateTime.Now.ToString("MM월 dd일 HH:mm:ss")
                : ServiceTimePresentation.Current(_serviceTimeContext);
            CurrentStateLabel = "저장된 시간표 확인 필요";
            CurrentBlocked = false;
            NextChangeLabel = "PC 설정 확인 후 계산할 수 있습니다.";
            WarningLabel = "알림 설정 확인 필요";
            PreviewResult = "PC 적용본 다시 읽기에 성공한 뒤 저장된 시간표를 계산할 수 있습니다.";
            Changed(nameof(CurrentTimeLabel));
            Changed(nameof(CurrentStateLabel));
            Changed(nameof(CurrentBlocked));
            Changed(nameof(NextChangeLabel));
            Changed(nameof(WarningLabel));
            Changed(nameof(PreviewResult));
            return;
        }
        var evaluation = _savedPlan.Evaluate(DateTime.Now);
        CurrentTimeLabel = _serviceTimeContext is null
            ? "Windows 표시 시각: " + evaluation.LocalTime.ToString("MM월 dd일 HH:mm:ss")
              + " · 저장한 시간표의 날짜 계산 " + evaluation.ScheduleDate.ToString("MM.dd dddd", CultureInfo.GetCultureInfo("ko-KR"))
              + " · 실제 제한은 위의 관리 서비스 상태를 따릅니다."
            : ServiceTimePresentation.Current(_serviceTimeContext);
        // A null context passes this test, so the applied day is shown unless the service
        // explicitly reports its calendar as not ready.
        if (_appliedLogicalDay is not null && _serviceTimeContext?.CalendarReady != false)
            CurrentTimeLabel += " · 서비스에 적용된 시간표 날짜: " + _appliedLogicalDay;
        CurrentStateLabel = StateLabel(evaluation);
        CurrentBlocked = evaluation.State == KidTimeGuard.Win.Core.Scheduling.ScheduleState.Blocked;
        NextChangeLabel = evaluation.NextChange is { } next
            ? next.ToString("MM.dd HH:mm") + (evaluation.AllowedAfterChange == true ? " 사용 허용" : " 사용 차단")
            : "예정 없음";
        WarningLabel = evaluation.WarningStartsAt is { } warning
            ? evaluation.InWarningWindow ? "현재 종료 전 알림 구간" : warning.ToString("MM.dd HH:mm:ss") + " 알림 시작"
            : "알림 예정 없음";
        Changed(nameof(ExceptionDateContext));
        Changed(nameof(CurrentTimeLabel)); Changed(nameof(CurrentStateLabel)); Changed(nameof(CurrentBlocked));
        Changed(nameof(NextChangeLabel)); Changed(nameof(WarningLabel));
    }
    internal void PresentControlTime(ControlTimeContext context)
    {
        _serviceTimeContext = context;
        RefreshCurrentTime();
    }
    internal void PresentAppliedLogicalDay(string day)
    {
        // Accepts only yyyy-MM-dd. Anything else clears the stored day instead of showing bad
        // text.
        _appliedLogicalDay = DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date)
            ? date.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture)
            : null;
        RefreshCurrentTime();
    }
    /// <summary>
    /// Accepts times with or without seconds and refuses years outside 1900..9998. The state comes
    /// from the saved plan. The limit comes from the verified copy, so both reflect saved settings
    /// rather than the draft.
    /// </summary>
    public void CalculatePreview()
    {
        if (!CanEdit)
        {
            PreviewResult = "PC 적용본 다시 읽기에 성공한 뒤 저장된 시간표를 계산할 수 있습니다.";
            Changed(nameof(PreviewResult));
            return;
        }
        if (!DateTime.TryParseExact(PreviewDate + " " + PreviewTime, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) || time.Year is < 1900 or > 9998)
            PreviewResult = "날짜는 YYYY-MM-DD, 시각은 HH:MM 또는 HH:MM:SS로 입력해 주세요.";
        else
        {
            var result = _savedPlan.Evaluate(time);
            PreviewResult = time.ToString("yyyy.MM.dd HH:mm:ss") + " → " + StateLabel(result)
                + "\n시간표 기준 날짜: " + result.ScheduleDate.ToString("yyyy.MM.dd dddd", CultureInfo.GetCultureInfo("ko-KR"));
            if (_verifiedSettings is { } verified)
            {
                var effectiveLimit = DailyAllowancePolicy.Resolve(verified, result.ScheduleDate);
                if (effectiveLimit.Enabled)
                    PreviewResult += "\n이 날짜의 하루 한도: " + effectiveLimit.Minutes + "분 · 사용량을 반영한 남은 시간은 PC 상태에서 확인하세요.";
            }
            if (result.NextChange is { } nextChange)
                PreviewResult += "\n다음 전환: " + nextChange.ToString("MM.dd HH:mm") + (result.AllowedAfterChange == true ? " 허용" : " 차단");
            if (result.InWarningWindow) PreviewResult += "\n종료 전 알림 구간입니다. 실제 알림·종료는 실행하지 않습니다.";
        }
        Changed(nameof(PreviewResult));
    }
    /// <summary>
    /// Fills the preview fields with the current time, including seconds, then evaluates it.
    /// </summary>
    public void PreviewNow()
    {
        var now = DateTime.Now;
        PreviewDate = now.ToString("yyyy-MM-dd");
        PreviewTime = now.ToString("HH:mm:ss");
        CalculatePreview();
    }
    /// <summary>
    /// Every draft mutation funnels here. The status prompt only appears when editing is possible,
    /// and Changed(null) refreshes all derived properties.
    /// </summary>
    void MarkDraftChanged() { _dirty = true; if (CanEdit) Status = "변경한 초안은 아직 계산에 반영되지 않았습니다. 저장해 주세요."; Changed(null); }
    /// <summary>
    /// Any state not listed shows the plan's error text.
    /// </summary>
    static string StateLabel(ScheduleEvaluation result) => result.State switch
    {
        KidTimeGuard.Win.Core.Scheduling.ScheduleState.Allowed => "사용 가능 (계산)",
        KidTimeGuard.Win.Core.Scheduling.ScheduleState.Blocked => "사용 차단 (계산)",
        KidTimeGuard.Win.Core.Scheduling.ScheduleState.Disabled => "시간표 꺼짐",
        KidTimeGuard.Win.Core.Scheduling.ScheduleState.Empty => "켜진 일정이 필요합니다.",
        _ => "계산 불가: " + result.Error
    };
    /// <summary>
    /// Both lists are cleared first, so a read failure leaves them empty or partly filled. History
    /// is read from the store when it supports that and otherwise from the draft. It is limited to
    /// entries from the last 30 days by UTC time, newest revision first.
    /// </summary>
    public void RefreshLogs()
    {
        Logs.Clear();
        HistoryRows.Clear();
        try
        {
            var rows = _store is IHistoryStore historyStore ? historyStore.ReadHistory() : Draft.ChangeHistory;
            foreach (var row in rows.Where(item => item.OccurredAt >= DateTimeOffset.UtcNow.AddDays(-30)).OrderByDescending(item => item.Revision))
                HistoryRows.Add(new("#" + row.Revision, ServiceTimePresentation.Format(row.OccurredAt, _serviceTimeContext, "MM.dd HH:mm:ss"), row.Summary));
            var events = _store is IActivityStore activityStore ? activityStore.ReadLogs() : _log.ReadRecent();
            foreach (var item in events)
            {
                string eventName = item.EventName;
                string localized = DescribeActivity(eventName);
                Logs.Add(new(
                    ServiceTimePresentation.Format(item.OccurredAt, _serviceTimeContext, "MM.dd  HH:mm:ss"),
                    ActivityPresentation.Category(eventName), localized));
            }
            LogStatus = "최근 30일의 앱 활동 · 최대 200건 · " + (string.IsNullOrEmpty(_serviceTimeContext?.TimeZoneId) ? "Windows 표시 시간대" : "관리 서비스의 시간대");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LogStatus = "기록을 읽지 못했습니다. 관리 서비스 연결과 부모 인증 상태를 확인해 주세요.";
        }
        Changed(nameof(LogStatus));
    }
    internal static string DescribeActivity(string eventName) => ActivityPresentation.Describe(eventName);
    /// <summary>
    /// A null name tells WPF-style bindings that every property changed.
    /// </summary>
    void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    bool IsSelectedResetWeekday(Choice<int> choice) => choice.Value == WeeklyCarryoverResetWeekday;
    /// <summary>
    /// Passed to the exception editor as a delegate, so the day is computed when it is called, from
    /// the draft's boundary at that moment.
    /// </summary>
    string CurrentScheduleDateText() => ScheduleDateAt(DateTime.Now, Draft.DayBoundary).ToString("yyyy-MM-dd");
    /// <summary>
    /// Any Draft property change pushes the day boundary to both editors and marks the draft dirty.
    /// The minutes text is resynchronized only when the minutes themselves changed.
    /// </summary>
    void DraftPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SettingsDraft.DailyLimitMinutes))
            _dailyLimitMinutesInput = Draft.DailyLimitMinutes.ToString(CultureInfo.InvariantCulture);
        Editor.DayBoundary = Draft.DayBoundary;
        AllowanceEditor.DayBoundary = Draft.DayBoundary;
        MarkDraftChanged();
    }
    void SchedulesChanged(object sender, NotifyCollectionChangedEventArgs args) => MarkDraftChanged();
    void DateExceptionsChanged(object sender, NotifyCollectionChangedEventArgs args) => MarkDraftChanged();
    void ScheduleEditorChanged(object sender, PropertyChangedEventArgs args) => OnEditorChanged();
    void ExceptionEditorChanged(object sender, PropertyChangedEventArgs args) => OnEditorChanged();
}
