/*
 * Stores a settings draft as one size-capped JSON file through LastApprovedFile. Load reads the
 * file, moves schema 1 and 2 drafts up to 3, and validates the result. Save checks the draft,
 * reloads whatever is on disk to learn the previous revision and schema, and builds a separate
 * candidate with a new revision, pruned history and an accounting epoch. It then commits the
 * candidate under an upgrade barrier and copies the stamped fields back into the caller's draft.
 * Load and Commit share per-instance state: the migration flag, the source bytes and schema, and a
 * schema floor that only rises.
 */
using System.IO;
using System.Text.Json;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Storage;

/// <summary>
/// When upgradeBarrier is null, Commit uses SettingsUpgradeBarrier.Acquire instead. A null
/// compatibilityFloor counts as 0 wherever a minimum schema is computed.
/// </summary>
public sealed class DraftStore(
    PathProvider paths,
    TimeProvider? clock = null,
    Func<int, int, IDisposable>? upgradeBarrier = null,
    Func<int>? compatibilityFloor = null
) : ISettingsStore
{
    private PathProvider _paths = paths;
    private TimeProvider _clock = clock ?? TimeProvider.System;
    private Func<int, int, IDisposable>? _upgradeBarrier = upgradeBarrier;
    private Func<int>? _compatibilityFloor = compatibilityFloor;
    /// <summary>
    /// The 65,536-byte cap limits both the reads passed to LastApprovedFile and the indented
    /// serialized size checked in Validate and PrepareCandidate.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Load records the schema and raw bytes of the file it read, so that Commit can back up a
    /// migrated original under its old version number.
    /// </summary>
    private int _sourceSchema;
    /// <summary>
    /// Holds the highest schema this instance has loaded or written. It is only ever raised through
    /// Math.Max, so a later save or repair cannot pick an older floor.
    /// </summary>
    private int _trustedSchemaFloor;
    private byte[]? _sourceBytes;

    private string FilePath => Path.Combine(_paths.Root, "ui-draft.json");

    public bool WasMigrated { get; private set; }
    public string? LoadNotice { get; private set; }
    public bool Recovered { get; private set; }

    public SettingsDraft Load()
    {
        // These fields are reset first so migration flags or bytes from an earlier Load cannot
        // leak into this one, including when it returns a default draft or throws.
        WasMigrated = false;
        LoadNotice = null;
        _sourceSchema = 0;
        _sourceBytes = null;
        // IsReadable is passed in as the acceptance check. The out values supply the Recovered
        // flag and the raw bytes kept for a migration backup.
        var loaded = LastApprovedFile.Read<SettingsDraft>(FilePath, MaximumBytes, IsReadable, out var recovered, out _sourceBytes);
        Recovered = recovered;
        // With nothing readable, a fresh default draft is returned and the schema floor is left
        // unchanged.
        if (loaded is null) return new SettingsDraft();
        if (recovered) LoadNotice = "저장 정보 변경·손상을 감지하여 검증된 설정을 불러왔습니다.";
        _sourceSchema = loaded.SchemaVersion;
        // The order matters. MigrateLegacy sets version 3, so a schema 1 draft skips the version 2
        // step. A version 2 draft is only renumbered, since its schedules already use the newer
        // shape.
        if (loaded.SchemaVersion == 1) MigrateLegacy(loaded);
        if (loaded.SchemaVersion == 2)
        {
            loaded.SchemaVersion = 3;
            WasMigrated = true;
            LoadNotice = "이전 시간표를 불러왔습니다. 저장 시 원본을 백업하고 날짜 예외 지원 형식으로 전환합니다.";
        }
        // After migration only 3, 4 and 5 remain valid. A file claiming 0 or 6, for example, stops
        // the load here.
        if (loaded.SchemaVersion is not (3 or 4 or 5)) throw new InvalidDataException("지원하지 않는 설정 초안 버전입니다.");
        // A blank server URL is filled with the default before validation, so the https check
        // below has a value to test.
        if (string.IsNullOrWhiteSpace(loaded.ServerUrl)) loaded.ServerUrl = "https://schedule.example";
        var invalid = Validate(loaded, true);
        if (invalid is not null) throw new InvalidDataException(invalid);
        _trustedSchemaFloor = Math.Max(_trustedSchemaFloor, loaded.SchemaVersion);
        return loaded;
    }

    public void Save(SettingsDraft draft)
    {
        var invalid = Validate(draft);
        if (invalid is not null) throw new InvalidDataException(invalid);
        // Load runs when any of the main, approved or configured files exists. Besides returning
        // the previous draft, it refills WasMigrated and _sourceBytes for Commit. If Load throws,
        // the save is aborted.
        var previous = File.Exists(FilePath) || File.Exists($"{FilePath}.approved") || File.Exists($"{FilePath}.configured") ? Load() : null;
        // The floor is the largest of the previous schema, the trusted floor and the runtime
        // floor. For example, previous 4, trusted 3 and runtime 5 give 5.
        var enforcedFloor = Math.Max(previous?.SchemaVersion ?? 0, Math.Max(_trustedSchemaFloor, _compatibilityFloor?.Invoke() ?? 0));
        var candidate = PrepareCandidate(draft, previous, _clock.GetUtcNow(), enforcedFloor);
        Commit(draft, candidate, enforcedFloor);
    }

    private static SettingsDraft PrepareCandidate(SettingsDraft draft, SettingsDraft? previous, DateTimeOffset now, int minimumSchema)
    {
        // A serialize and deserialize round trip makes a deep copy, so the caller's draft is
        // untouched until Commit succeeds.
        var candidate = JsonSerializer.Deserialize<SettingsDraft>(JsonSerializer.Serialize(draft))!;
        candidate.SchemaVersion = SettingsFeaturePolicy.ForSave(candidate, minimumSchema);
        // An epoch is needed if carryover is set now or was set before, or if the schema is at
        // least 5. An existing epoch is kept only while the accounting signatures of the old and
        // new drafts match. Otherwise a new GUID is issued, and when no epoch is needed it is
        // cleared.
        var needsAccountingEpoch = candidate.WeeklyCarryover is not null || previous?.WeeklyCarryover is not null
            || candidate.SchemaVersion >= 5;
        candidate.AccountingEpoch = needsAccountingEpoch
            ? previous?.AccountingEpoch is { } existing
              && DailyAllowancePolicy.AccountingSignature(previous)
                 == DailyAllowancePolicy.AccountingSignature(candidate)
                ? existing
                : Guid.NewGuid().ToString("D")
            : null;
        // Because the addition is checked, a revision at int.MaxValue throws OverflowException
        // instead of wrapping to a negative number.
        candidate.Revision = checked((previous?.Revision ?? 0) + 1);
        // Keeps only entries from the last 30 days and at most the newest 99 of them. With the new
        // entry added, there are at most 100, which is the limit Validate enforces.
        candidate.ChangeHistory = (previous?.ChangeHistory ?? [])
            .Where(item => item.OccurredAt >= now.AddDays(-30)).TakeLast(99).ToList();
        candidate.ChangeHistory.Add(new SettingsChange(candidate.Revision, now, DescribeChange(previous, candidate)));
        // Drops the oldest entries until the indented JSON fits in 64 KiB, but always keeps the
        // new entry. If the draft is still too large, the strict Validate below rejects it.
        while (candidate.ChangeHistory.Count > 1 && SerializedSize(candidate) > MaximumBytes)
            candidate.ChangeHistory.RemoveAt(0);
        var invalid = Validate(candidate, true);
        if (invalid is not null) throw new InvalidDataException(invalid);
        return candidate;
    }

    private void Commit(SettingsDraft draft, SettingsDraft candidate, int previousSchema, bool repairing = false)
    {
        // The barrier is acquired before any file is touched and is held until Commit returns. It
        // receives the enforced floor and the target schema.
        using var _ = _upgradeBarrier is not null
            ? _upgradeBarrier(previousSchema, candidate.SchemaVersion)
            : SettingsUpgradeBarrier.Acquire(_paths.Root, previousSchema, candidate.SchemaVersion);
        // A repair backs up the current file and discards migration state, so no versioned backup
        // of a source is written.
        if (repairing)
        {
            LastApprovedFile.BackupForRepair(FilePath);
            WasMigrated = false;
            _sourceSchema = 0;
            _sourceBytes = null;
        }
        // After a migrating load, the original bytes go to a name such as ui-draft.json.v2.bak
        // before the new content replaces them. Missing bytes abort the save.
        if (WasMigrated)
            LastApprovedFile.PreserveMigrationOriginal(
                $"{FilePath}.v{_sourceSchema}.bak",
                _sourceBytes ?? throw new InvalidDataException("이전 설정 원본을 확인할 수 없어 저장을 중단했습니다."));
        LastApprovedFile.Write(FilePath, candidate);
        _trustedSchemaFloor = Math.Max(_trustedSchemaFloor, candidate.SchemaVersion);
        WasMigrated = false;
        _sourceBytes = null;
        // Stamped fields are copied back only after Write returns, so a failed write leaves the
        // caller's draft as it was.
        draft.SchemaVersion = candidate.SchemaVersion;
        draft.Revision = candidate.Revision;
        draft.ChangeHistory = candidate.ChangeHistory;
        draft.AccountingEpoch = candidate.AccountingEpoch;
    }

    public void Repair(SettingsDraft draft)
    {
        var invalid = Validate(draft);
        if (invalid is not null) throw new InvalidDataException(invalid);
        var previousSchema = TrustedRepairSchema();
        // Passing null as the previous draft restarts the revision at 1, leaves the history with
        // only the first-save entry, and issues a new epoch whenever one is needed.
        var candidate = PrepareCandidate(draft, null, _clock.GetUtcNow(), previousSchema);
        Commit(draft, candidate, previousSchema, repairing: true);
    }

    /// <summary>
    /// Finds the schema floor for a repair without going through Load, so the floor still comes out
    /// when the current file is rejected.
    /// </summary>
    private int TrustedRepairSchema()
    {
        var fromRuntime = Math.Max(_trustedSchemaFloor, _compatibilityFloor?.Invoke() ?? 0);
        try
        {
            var approved = $"{FilePath}.approved";
            // The approved file is preferred. The main file is used only when no configured file
            // exists, and with neither, only the runtime floor applies.
            var path = File.Exists(approved) ? approved : !File.Exists($"{FilePath}.configured") && File.Exists(FilePath) ? FilePath : null;
            if (path is null) return fromRuntime;
            var bytes = LastApprovedFile.ReadRecoveryBytes(path);
            if (bytes.Length > MaximumBytes) return fromRuntime;
            var trusted = JsonSerializer.Deserialize<SettingsDraft>(bytes);
            // A stored schema raises the floor only if that file would itself pass IsReadable.
            // Otherwise the runtime floor is used alone.
            return trusted?.SchemaVersion is { } schema && IsReadable(trusted)
                ? Math.Max(fromRuntime, schema)
                : fromRuntime;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            return fromRuntime;
        }
    }

    /// <summary>
    /// This public form is lenient. It skips the schema 5 epoch check and ignores oversize that
    /// comes only from change history.
    /// </summary>
    public static string? Validate(SettingsDraft draft) => Validate(draft, false);

    private static string? Validate(SettingsDraft draft, bool includeHistorySize)
    {
        if (draft.DailyLimitMinutes is < 1 or > 1_440) return "하루 사용 한도는 1~1,440분으로 입력해 주세요.";
        if (draft.EditingGraceMinutes is not (0 or 1 or 3 or 5 or 10)) return "설정 중 유예시간은 0·1·3·5·10분 중 선택해 주세요.";
        if (draft.SchemaVersion is not (3 or 4 or 5)) return "지원하지 않는 설정 버전입니다.";
        if (includeHistorySize && draft.SchemaVersion >= 5 && draft.AccountingEpoch is null)
            return "이월 시간 정책의 승인 기록이 없습니다. 검증된 설정을 다시 불러오거나 부모 승인으로 복구해 주세요.";
        if (WeeklyCarryoverPolicy.Validate(draft) is { } carryover)
            return carryover;
        if (DailyAllowancePolicy.Validate(draft) is { } dailyLimit)
            return dailyLimit;
        // 9,007,199,254,740,991 is 2^53−1, the largest integer a JavaScript number represents
        // exactly. The connection and hash values must each be null or exactly 64 characters.
        if (!(draft.WebAppliedVersion is >= 0 and <= 9_007_199_254_740_991
              && draft.WebAppliedConnection is null or { Length: 64 }
              && draft.WebAppliedHash is null or { Length: 64 }))
            return "웹 시간표 적용 정보가 올바르지 않습니다.";
        if (!ScheduleRule.TryTime(draft.DayBoundary, out _)) return "하루 시작 기준의 숫자 네 자리를 모두 채워 주세요. 범위: 00:00~23:59";
        var scheduleError = ScheduleValidator.Validate(draft.Schedules);
        if (scheduleError is not null) return scheduleError;
        var dateExceptionError = DateException.Validate(draft.DateExceptions);
        if (dateExceptionError is not null) return dateExceptionError;
        // History entries need a revision of at least 1 and a summary of 1 to 240 characters, and
        // the list itself must be non-null with at most 100 entries.
        if (draft.Revision < 0 || draft.ChangeHistory is null || draft.ChangeHistory.Count > 100 || draft.ChangeHistory.Any(item => item is null || item.Revision < 1 || string.IsNullOrEmpty(item.Summary) || item.Summary.Length > 240)) return "설정 변경 이력이 올바르지 않습니다.";
        if (string.IsNullOrWhiteSpace(draft.DeviceName) || draft.DeviceName.Length > 80) return "서버 연결 화면에서 PC 이름을 1~80자로 입력해 주세요.";
        if (draft.BootGraceSeconds is not (15 or 30 or 60 or 300)) return "부팅 후 유예 시간을 목록에서 선택해 주세요.";
        if (draft.ActivationGraceSeconds is not (15 or 30 or 60 or 300)) return "실제 종료 켜기 후 준비 시간을 목록에서 선택해 주세요.";
        if (draft.WarningSeconds is not (0 or 10 or 30 or 60)) return "종료 전 알림을 목록에서 선택해 주세요.";
        if (!new[] { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "Insert", "Delete" }
                .Contains(draft.ShortcutKey)) return "사용 가능한 단축키를 선택해 주세요. F12는 Windows 예약 키입니다.";
        if (draft.FailedAttempts is < 1 or > 20 || draft.LockoutMinutes is < 1 or > 60)
            return "인증 실패 횟수는 1~20회, 잠금 시간은 1~60분으로 입력해 주세요.";
        if (draft.ServerUrl?.Length > 2_048) return "서버 주소는 2,048자 이내로 입력해 주세요.";
        // The URL must be absolute https with a host and no user info, query or fragment. An empty
        // URL skips this check.
        if (!string.IsNullOrEmpty(draft.ServerUrl) && (!Uri.TryCreate(draft.ServerUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host)
                || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0))
            return "서버 주소는 https://로 시작하고 계정 정보·쿼리·#을 포함하지 않아야 합니다.";
        // When oversized, the size is measured again with an empty history. For example, a
        // 70,000-byte draft that shrinks to 60,000 without history passes lenient validation,
        // since PrepareCandidate will trim it, but strict mode rejects it.
        if (SerializedSize(draft) > MaximumBytes)
        {
            var trimmedHistory = JsonSerializer.Deserialize<SettingsDraft>(JsonSerializer.Serialize(draft))!;
            trimmedHistory.ChangeHistory = [];
            return includeHistorySize || SerializedSize(trimmedHistory) > MaximumBytes
                ? "설정 크기가 저장 한도를 넘었습니다. 일정·날짜 예외의 개수나 긴 입력 내용을 줄여 주세요."
                : null;
        }
        return null;
    }

    /// <summary>
    /// Indented output counts more bytes than compact JSON, so the cap is applied to the larger
    /// form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static int SerializedSize(SettingsDraft draft) => JsonSerializer.SerializeToUtf8Bytes(draft, JsonOptions).Length;

    /// <summary>
    /// A legacy draft must have an empty, non-null schedule list. From MorningAllow to each cutoff
    /// it adds a Monday to Thursday whitelist rule and a Friday to Sunday one, skipping any rule
    /// whose time fails to parse or whose start equals its end. Scheduling is then switched off
    /// until the user reviews the rules and saves.
    /// </summary>
    private void MigrateLegacy(SettingsDraft draft)
    {
        if (draft.Schedules is null || draft.Schedules.Count > 0) throw new InvalidDataException("이전 형식의 일정 목록이 올바르지 않습니다.");
        foreach (var (cutoff, days, name) in new[] {
            (draft.WeekdayCutoff, ScheduleDays.Monday | ScheduleDays.Tuesday | ScheduleDays.Wednesday | ScheduleDays.Thursday, "기존 월~목 일정"),
            (draft.WeekendCutoff, ScheduleDays.Friday | ScheduleDays.Saturday | ScheduleDays.Sunday, "기존 금~일 일정") })
            if (ScheduleRule.TryTime(draft.MorningAllow, out var start)
                && ScheduleRule.TryTime(cutoff, out var end) && start != end)
                draft.Schedules.Add(new ScheduleRule
                {
                    Name = name,
                    Days = days,
                    StartTime = draft.MorningAllow,
                    EndTime = cutoff,
                    Mode = ScheduleMode.Whitelist,
                });
        draft.SchemaVersion = 3;
        draft.UseSchedule = false;
        WasMigrated = true;
        LoadNotice = draft.Schedules.Count > 0
            ? "이전 시간을 화이트리스트 일정으로 옮겼습니다. 내용을 확인한 뒤 시간표 사용을 켜고 저장해 주세요."
            : "이전 초안을 불러왔습니다. 시작·종료 시각이 완성되지 않아 새 일정을 직접 등록해야 합니다.";
    }

    /// <summary>
    /// Rejects fields newer than the claimed schema: daily limits below 4, and carryover or epoch
    /// below 5. It then repeats the migration and the URL default on a copy, without touching
    /// instance state, and runs strict validation.
    /// </summary>
    private static bool IsReadable(SettingsDraft item)
    {
        if (item.SchemaVersion < 4 && item.DailyLimits is not null) return false;
        if (item.SchemaVersion < 5 && (item.WeeklyCarryover is not null || item.AccountingEpoch is not null))
            return false;
        var candidate = JsonSerializer.Deserialize<SettingsDraft>(JsonSerializer.Serialize(item))!;
        if (candidate.SchemaVersion == 1)
        {
            if (candidate.Schedules is null || candidate.Schedules.Count > 0) return false;
            foreach (var (cutoff, days) in new[] {
                (candidate.WeekdayCutoff, ScheduleDays.Monday | ScheduleDays.Tuesday | ScheduleDays.Wednesday | ScheduleDays.Thursday),
                (candidate.WeekendCutoff, ScheduleDays.Friday | ScheduleDays.Saturday | ScheduleDays.Sunday) })
                if (ScheduleRule.TryTime(candidate.MorningAllow, out var start)
                    && ScheduleRule.TryTime(cutoff, out var end) && start != end)
                    candidate.Schedules.Add(new ScheduleRule
                {
                    Name = "이전 일정",
                    Days = days,
                    StartTime = candidate.MorningAllow,
                    EndTime = cutoff,
                });
            candidate.UseSchedule = false;
            candidate.SchemaVersion = 3;
        }
        if (candidate.SchemaVersion == 2) candidate.SchemaVersion = 3;
        if (string.IsNullOrWhiteSpace(candidate.ServerUrl)) candidate.ServerUrl = "https://schedule.example";
        return Validate(candidate, true) is null;
    }

    /// <summary>
    /// Builds the history summary from the areas whose values differ. Lists and nested objects are
    /// compared through their JSON text. For example, a changed shortcut key and device name give
    /// "단축키 · PC·연결 정보 변경", and with no differences the summary is "설정 다시 저장".
    /// </summary>
    private static string DescribeChange(SettingsDraft? previous, SettingsDraft next)
    {
        if (previous is null) return "첫 설정 저장";
        var areas = new List<string>();
        if (previous.AutoUpdateEnabled != next.AutoUpdateEnabled) areas.Add("자동 업데이트");
        if (previous.ForceShutdown != next.ForceShutdown) areas.Add("강제 종료 정책");
        if (previous.WeeklyCarryover != next.WeeklyCarryover) areas.Add("주간 남은 시간 이월");
        if (previous.DailyLimitEnabled != next.DailyLimitEnabled || previous.DailyLimitMinutes != next.DailyLimitMinutes
            || JsonSerializer.Serialize(previous.DailyLimits) != JsonSerializer.Serialize(next.DailyLimits))
            areas.Add("하루 사용 한도");
        if (previous.PeriodicSync != next.PeriodicSync) areas.Add("서버 확인 방식");
        if (previous.UploadLogs != next.UploadLogs || previous.VerboseLogs != next.VerboseLogs) areas.Add("활동 기록 정책");
        if (previous.EditingGraceMinutes != next.EditingGraceMinutes) areas.Add("부모 설정 유예");
        if (previous.WebScheduleEnabled != next.WebScheduleEnabled) areas.Add("웹 시간표 동기화");
        if (previous.WebAppliedVersion != next.WebAppliedVersion) areas.Add("웹 시간표 적용");
        if (previous.UseSchedule != next.UseSchedule || previous.DayBoundary != next.DayBoundary
            || JsonSerializer.Serialize(previous.Schedules) != JsonSerializer.Serialize(next.Schedules))
            areas.Add("주간 시간표");
        if (JsonSerializer.Serialize(previous.DateExceptions) != JsonSerializer.Serialize(next.DateExceptions))
            areas.Add("날짜 예외");
        if (previous.WarningSeconds != next.WarningSeconds
            || previous.BootGraceSeconds != next.BootGraceSeconds
            || previous.ActivationGraceSeconds != next.ActivationGraceSeconds) areas.Add("알림·유예 시간");
        if (previous.ShortcutKey != next.ShortcutKey) areas.Add("단축키");
        if (previous.FailedAttempts != next.FailedAttempts || previous.LockoutMinutes != next.LockoutMinutes)
            areas.Add("인증 잠금 정책");
        if (previous.DeviceName != next.DeviceName || previous.ServerUrl != next.ServerUrl) areas.Add("PC·연결 정보");
        return areas.Count == 0 ? "설정 다시 저장" : $"{string.Join(" · ", areas)} 변경";
    }
}
