/*
 * Code-behind for the review screen that turns key presses into view-model commands and moves
 * focus into overlay text boxes when they open. A bubbling key handler on the whole view picks the
 * action from the key, the overlay state and whether a text box has focus. The view model is
 * re-subscribed on every DataContext change so overlay-open notifications can focus the matching
 * box.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MiveVo.Desktop.ViewModels;
namespace MiveVo.Desktop.Views;
public sealed partial class ReviewView:UserControl
{
 /// <summary>
 /// Kept so the handler can be removed from the previous view model when DataContext changes.
 /// </summary>
 private ReviewViewModel? viewModel;
 public ReviewView()
 {
  InitializeComponent();
  // Bubble routing lets the view see keys that child controls did not mark handled.
  AddHandler(InputElement.KeyDownEvent,OnViewKeyDown,RoutingStrategies.Bubble);
  DataContextChanged+=(_,_)=>AttachViewModel();
 }
 private void AttachViewModel()
 {
  // Detaching first stops an old view model from still moving focus in this view.
  if(viewModel is not null)viewModel.PropertyChanged-=OnViewModelPropertyChanged;
  viewModel=DataContext as ReviewViewModel;
  if(viewModel is not null)viewModel.PropertyChanged+=OnViewModelPropertyChanged;
 }
 private void OnViewModelPropertyChanged(object? sender,PropertyChangedEventArgs e)
 {
  // Focus is posted to the UI dispatcher so it runs after the current property-change handling
  // finishes.
  if(e.PropertyName=="IsSearchOpen"&&viewModel?.IsSearchOpen==true)Dispatcher.UIThread.Post(()=>SearchBox.Focus());
  if(e.PropertyName=="IsNewProductOpen"&&viewModel?.IsNewProductOpen==true)Dispatcher.UIThread.Post(()=>NewNameBox.Focus());
 }
 private void OnViewKeyDown(object? sender,KeyEventArgs e)
 {
  if(DataContext is not ReviewViewModel vm)return;
  TopLevel? top=TopLevel.GetTopLevel(this);
  Control? focus=top?.FocusManager?.GetFocusedElement() as Control;
  // The true argument includes the focused control itself, so a focused TextBox counts as typing.
  bool typing=focus?.FindAncestorOfType<TextBox>(true)is not null;
  switch(e.Key)
  {
   // Case order matters: Enter submits the new-product overlay first, then picks a search result,
   // and otherwise confirms, even while typing.
   case Key.Enter when vm.IsNewProductOpen:vm.SubmitNewProductCommand.Execute(null);e.Handled=true;break;
   case Key.Enter when vm.IsSearchOpen:vm.PickFirstSearchResult();e.Handled=true;break;
   case Key.Enter:vm.ConfirmCommand.Execute(null);e.Handled=true;break;
   case Key.Escape:vm.CloseOverlaysCommand.Execute(null);e.Handled=true;break;
   // Delete and letter shortcuts are skipped while typing so those keys reach the text box.
   case Key.Delete when!typing:vm.IgnoreCommand.Execute(null);e.Handled=true;break;
   case Key.E when!typing:QuantityBox.Focus();e.Handled=true;break;
   case Key.S when!typing:vm.OpenSearchCommand.Execute(null);e.Handled=true;break;
   case Key.N when!typing:vm.OpenNewProductCommand.Execute(null);e.Handled=true;break;
  }
 }
}
