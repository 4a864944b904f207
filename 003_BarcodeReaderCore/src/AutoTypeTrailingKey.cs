namespace BarcodeReader.Core;

public enum AutoTypeTrailingKey
{
    None,
    /// <summary>
    /// Enter is the default trailing key for new auto-type settings.
    /// </summary>
    Enter,
    Tab,
    Custom
}
