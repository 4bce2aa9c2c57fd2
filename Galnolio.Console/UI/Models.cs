/*
 * Sealed value-equality records: a label paired with a typed value, plus two all-string rows.
 */
namespace KidTimeGuard.Win.UI;

public sealed record Choice<T>(string Label, T Value);
public sealed record LogRow(string Time, string Category, string Description);
public sealed record HistoryRow(string Revision, string Time, string Summary);
