/*
 * Two immutable records: a boot journal whose every field has a default, and a marker holding a
 * boot's id, start time and kind.
 */
namespace Bralazo.Runtime;
public sealed record BootJournal(int Version=1,string? Id=null,DateTimeOffset? GraceUntilUtc=null,
    bool Bypassed=false,DateTimeOffset? FirstObservedUtc=null,
    DateTimeOffset? StartupGraceUntilUtc=null,long? ObservedTimestamp=null,
    long? TimestampFrequency=null,bool PreparationConsumed=false);
public sealed record BootMarker(string Id,DateTimeOffset StartedAtUtc,string Kind);
