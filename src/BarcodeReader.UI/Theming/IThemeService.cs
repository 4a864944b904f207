using BarcodeReader.Core;

namespace BarcodeReader.UI.Theming;

public interface IThemeService
{
    /// <summary>
    /// Swaps in the Light or Dark brushes; System follows the Windows app theme setting.
    /// </summary>
    void ApplyTheme(AppTheme theme);
}
