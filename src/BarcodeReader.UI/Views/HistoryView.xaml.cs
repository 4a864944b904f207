/*
 * WPF user control code-behind; the constructor does nothing beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using BarcodeReader.UI.ViewModels;

namespace BarcodeReader.UI.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
