using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Storage;
namespace Galnolio.Shared;
/// <summary>
/// Deserialization rejects any JSON property that has no matching member on this record, so unknown
/// fields make the payload fail instead of being dropped silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record WebSchedule(int Format,bool UseSchedule,string DayBoundary,ScheduleRule[] Schedules,DateException[] DateExceptions)
{
/// <summary>
/// Hash serializes with these options, so changing them changes every hash.
/// </summary>
public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,MaxDepth=16};
/// <summary>
/// A copy of Json with relaxed escaping, used only for the size limit in Apply.
/// </summary>
public static readonly JsonSerializerOptions TransportJson=new(Json){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]public bool DailyLimitEnabled {get;init;}[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]public int DailyLimitMinutes {get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public DailyAllowanceRule[]? DailyLimits {get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public WeeklyCarryoverOptions? WeeklyCarryover {get;init;}
/// <summary>
/// Format is 3 when weekly carryover is set, otherwise 1 without per-day limits and 2 with them.
/// Minutes are written as 0 when the daily limit is off, which is the value Apply requires.
/// </summary>
public static WebSchedule From(SettingsDraft draft)=>new(draft.WeeklyCarryover!=null?3:draft.DailyLimits==null?1:2,draft.UseSchedule,draft.DayBoundary,draft.Schedules.ToArray(),draft.DateExceptions.ToArray()){DailyLimitEnabled=draft.DailyLimitEnabled,DailyLimitMinutes=draft.DailyLimitEnabled?draft.DailyLimitMinutes:0,DailyLimits=draft.DailyLimits?.ToArray(),WeeklyCarryover=draft.WeeklyCarryover};
/// <summary>
/// The hash is lowercase hex SHA-256 of the camel-case JSON bytes, so equal profiles give the same
/// string.
/// </summary>
public string Hash()=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this,Json))).ToLowerInvariant();
/// <summary>
/// Format 1 needs DailyLimits null and Format 2 needs them set, both without carryover. Format 3
/// needs carryover. The transport JSON must stay at or under 48000 bytes.
/// </summary>
public SettingsDraft Apply(SettingsDraft current)
{if(Format is not (1 or 2 or 3)||(Format<3&&(Format==1!=(DailyLimits==null)||WeeklyCarryover!=null))||(Format==3&&WeeklyCarryover==null)||Schedules==null||DateExceptions==null||JsonSerializer.SerializeToUtf8Bytes(this,TransportJson).Length>48000)throw new InvalidDataException("웹 시간표 형식이나 크기가 올바르지 않습니다.");
// A JSON round trip copies current, so the caller's draft is never modified.
var next=JsonSerializer.Deserialize<SettingsDraft>(JsonSerializer.Serialize(current))!;next.UseSchedule=UseSchedule;next.DayBoundary=DayBoundary;
// An enabled limit must be 1 to 1440 minutes, and a disabled one must be exactly 0.
if(DailyLimitEnabled&&(DailyLimitMinutes<1||DailyLimitMinutes>1440)||!DailyLimitEnabled&&DailyLimitMinutes!=0)throw new InvalidDataException("하루 사용 한도 형식이 올바르지 않습니다.");
next.DailyLimitEnabled=DailyLimitEnabled;if(DailyLimitEnabled)next.DailyLimitMinutes=DailyLimitMinutes;next.DailyLimits=DailyLimits==null?null:new(DailyLimits);
// Without carryover in the profile, the copied draft keeps its own value.
if(WeeklyCarryover!=null)next.WeeklyCarryover=WeeklyCarryover;
next.SchemaVersion=SettingsFeaturePolicy.ForSave(next,0);next.Schedules=new(Schedules);next.DateExceptions=new(DateExceptions);
// A non-null result from Validate is an error message and rejects the whole draft.
if(DraftStore.Validate(next) is {} error)throw new InvalidDataException(error);return next;}
/// <summary>
/// The key joins the normalized absolute server URL and the device ID with "|", then hashes the
/// result.
/// </summary>
public static string ConnectionKey(ServerConnection connection)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ServerConnector.ValidateAddress(connection.ServerUrl).AbsoluteUri+"|"+connection.DeviceId))).ToLowerInvariant();}
public sealed record WebParentCredential(string Salt,int Iterations,string Proof,string CredentialId,bool AllowEmpty);
public sealed record WebCredentialAuthorization(string PreviousCredentialId,string PreviousProof);
public sealed record RemoteSchedule(long Version,long BaseRevision,string BaseHash,WebSchedule Profile,string? ParentCredentialId=null);
