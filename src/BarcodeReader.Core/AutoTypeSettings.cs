/*
 * Immutable record of auto-typing options, disabled by default with empty target strings.
 */
namespace BarcodeReader.Core;

public sealed record AutoTypeSettings
{
    public bool IsEnabled { get; init; } = false;
    public string TargetProcessName { get; init; } = string.Empty;
    public string TargetWindowTitleHint { get; init; } = string.Empty;
    /// <summary>
    /// Enter unless another trailing key is set.
    /// </summary>
    public AutoTypeTrailingKey TrailingKey { get; init; } = AutoTypeTrailingKey.Enter;
}
