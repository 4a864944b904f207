namespace BarcodeReader.Application.Services;

/// <summary>Transport-agnostic result used by bridge outbound use cases.</summary>
public sealed record BridgeOperationResult(bool Success, string? Reason = null)
{
    /// <summary>Returns a successful bridge operation result.</summary>
    public static BridgeOperationResult Ok() => new(true);

    /// <summary>Returns a failed bridge operation result with an application reason.</summary>
    public static BridgeOperationResult Fail(string reason) => new(false, reason);
}
