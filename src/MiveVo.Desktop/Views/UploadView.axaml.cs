/*
 * Avalonia user control code-behind whose constructor only builds its layout from the paired
 * markup.
 */
using Avalonia.Controls;

namespace MiveVo.Desktop.Views;

public sealed partial class UploadView : UserControl
{
    public UploadView()
    {
        InitializeComponent();
    }
}
