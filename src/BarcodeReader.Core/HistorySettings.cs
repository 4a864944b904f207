/*
 * Immutable record holding an optional retention period in days.
 */
namespace BarcodeReader.Core;

public sealed record HistorySettings
{
    /// <summary>
    /// Null unless set, since no default is given.
    /// </summary>
    public int? RetentionDays { get; init; }
}
