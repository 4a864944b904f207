/*
 * Immutable record holding the theme choice, defaulting to the system theme.
 */
namespace BarcodeReader.Core;

public sealed record AppearanceSettings
{
    public AppTheme Theme { get; init; } = AppTheme.System;
}
