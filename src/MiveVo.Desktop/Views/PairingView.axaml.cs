/*
 * Lets Enter in the code box run the view model's connect command, and focuses the code box once
 * the view is shown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using MiveVo.Desktop.ViewModels;

namespace MiveVo.Desktop.Views;

public sealed partial class PairingView : UserControl
{
    public PairingView()
    {
        InitializeComponent();

        CodeBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is PairingViewModel vm && vm.ConnectCommand.CanExecute(null))
            {
                vm.ConnectCommand.Execute(null);
                // Enter is marked handled only when the command actually ran.
                e.Handled = true;
            }
        };

        AttachedToVisualTree += (_, _) => CodeBox.Focus();
    }
}
