/*
 * A navigation entry holding a label, a glyph and the view model type it targets, each required at
 * init.
 */
namespace BarcodeReader.UI.ViewModels;

public sealed class NavItemViewModel
{
    public required string Label { get; init; }
    public required string Glyph { get; init; }
    public required Type ViewModelType { get; init; }
}
