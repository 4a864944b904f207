/*
 * Code-behind; the constructor just builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace BarcodeReader.UI.Views;

public partial class ConnectedDevicesView : UserControl
{
    public ConnectedDevicesView()
    {
        InitializeComponent();
    }
}
