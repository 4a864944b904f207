/*
 * Main window code-behind that loads its XAML and sets the given ShellViewModel as the source for
 * all its bindings.
 */
using System.Windows;

using BarcodeReader.UI.ViewModels;

namespace BarcodeReader.UI.Views;

public partial class ShellWindow : Window
{
    public ShellWindow(ShellViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }
}
