/*
 * Code-behind that only loads this view's XAML markup.
 */
using Avalonia.Controls;

namespace MiveVo.Desktop.Views;

public sealed partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
    }
}
