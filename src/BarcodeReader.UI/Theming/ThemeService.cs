using System.Windows;
using BarcodeReader.Core;
using Microsoft.Win32;

namespace BarcodeReader.UI.Theming;

/// <summary>
/// Keeps exactly one theme dictionary (Theming/Light.xaml or Theming/Dark.xaml) among the
/// application's merged resources.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public void ApplyTheme(AppTheme theme)
    {
        var dark = theme == AppTheme.Dark || (theme == AppTheme.System && !SystemUsesLightTheme());
        var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("/Theming/") == true);
        if (current is not null)
            dictionaries.Remove(current);
        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/BarcodeReader.UI;component/Theming/{(dark ? "Dark" : "Light")}.xaml"),
        });
    }

    /// <summary>
    /// Windows keeps AppsUseLightTheme at 0 for dark apps; a missing value means light.
    /// </summary>
    private static bool SystemUsesLightTheme() =>
        Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is not int value || value != 0;
}
