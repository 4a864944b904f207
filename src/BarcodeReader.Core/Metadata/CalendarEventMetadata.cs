/*
 * Immutable calendar event details; every omitted field defaults to null.
 */
namespace BarcodeReader.Core.Metadata;

public sealed record CalendarEventMetadata(
    string? Title = null,
    DateTime? StartUtc = null,
    DateTime? EndUtc = null,
    string? Location = null);
