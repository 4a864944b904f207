using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.Application.Services;

/// <summary>
/// AutoType feature facade: enumerates
/// running target windows and sends explicit test values.
/// </summary>
public interface IAutoTypeService
{
    /// <summary>
    /// Candidate target windows the user picks from for AutoType.
    /// </summary>
    IReadOnlyList<RunningAppInfo> GetRunningApplications();

    /// <summary>An explicit test value / test delivery, surfaced the same way as a real delivery.</summary>
    Task<AutoTypeDeliveryResult> SendTestValueAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised with each attempt's typed result; a SendTestValueAsync result is surfaced the same
    /// way as a real delivery.
    /// </summary>
    event EventHandler<AutoTypeDeliveryResult>? DeliveryAttempted;
}
