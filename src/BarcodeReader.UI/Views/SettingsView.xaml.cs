/*
 * Code-behind for the settings view, which only loads its XAML content.
 */
using System.Windows.Controls;

namespace BarcodeReader.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => this.InitializeComponent();
}
