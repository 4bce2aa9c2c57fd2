/*
 * Immutable pair of UTC start and end instants with display labels.
 */
namespace Galnolio.Shared;

public sealed record ChildTimeWindow(DateTimeOffset StartUtc, DateTimeOffset EndUtc, string StartLabel, string EndLabel);
