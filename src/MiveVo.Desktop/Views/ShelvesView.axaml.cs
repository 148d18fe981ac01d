/*
 * Code-behind that only loads the shelves view's XAML markup.
 */
using Avalonia.Controls;

namespace MiveVo.Desktop.Views;

public sealed partial class ShelvesView : UserControl
{
    public ShelvesView()
    {
        InitializeComponent();
    }
}
