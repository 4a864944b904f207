using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Ports;

/// <summary>
/// A running top-level application window offered as an AutoType target:
/// its process name and visible window title.
/// </summary>
public sealed record RunningAppInfo(string ProcessName, string WindowTitle);

/// <summary>
/// A typed result from an AutoType delivery attempt: success,
/// or a <b>reason</b>. <paramref name="FailureReason"/> is set when
/// <paramref name="Success"/> is <c>false</c> and names the actual cause.
/// </summary>
public sealed record AutoTypeDeliveryResult(bool Success, string? FailureReason = null)
{
    /// <summary>A successful delivery.</summary>
    public static AutoTypeDeliveryResult Ok() => new(true);

    /// <summary>A failed delivery, with its real cause.</summary>
    public static AutoTypeDeliveryResult Failed(string reason) => new(false, reason);
}

/// <summary>
/// Platform-neutral keystroke-injection contract, consumed by feature services
/// and never by native Win32 APIs directly. Enumerates running top-level
/// application windows and delivers a scan result's value into a chosen
/// target. Failures surface as a typed
/// <see cref="AutoTypeDeliveryResult"/>.
/// </summary>
public interface IKeyboardInjector
{
    /// <summary>
    /// Running top-level application windows offered as AutoType targets.
    /// </summary>
    IReadOnlyList<RunningAppInfo> GetRunningApplications();

    /// <summary>
    /// Types <paramref name="text"/> into the target window owned by
    /// <paramref name="processName"/> and finally presses
    /// <paramref name="trailingKey"/>.
    /// </summary>
    /// <param name="processName">The target window's owning process name, as chosen in
    /// <see cref="GetRunningApplications"/>.</param>
    /// <param name="windowTitleHint">Matches the window currently owned
    /// by <paramref name="processName"/> to disambiguate a process with
    /// multiple windows.</param>
    /// <param name="text">The text to deliver.</param>
    /// <param name="trailingKey">Key appended after the text.</param>
    Task<AutoTypeDeliveryResult> TypeIntoAsync(
        string processName,
        string? windowTitleHint,
        string text,
        AutoTypeTrailingKey trailingKey,
        CancellationToken cancellationToken = default);
}
