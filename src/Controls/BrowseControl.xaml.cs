/*
 * Code-behind for a control where the user edits a destination folder path by hand or opens a
 * browse dialog on the selected target device. Folder_KeyDown commits or reverts typed text. The
 * Browse command handlers act only when the DataContext is a Disc2DeviceVM. The CanExecute handler
 * enables the command from the source type and device. The Executed handler calls the device's
 * Browse with the active window as owner. It then announces both path properties so bound views
 * reread them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Disc2Device.Helper;
using D2DCOM;
using Elnolin.ShadowWindow;
using System.Windows.Controls.Primitives;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for BrowseControl.xaml
    /// </summary>
    public partial class BrowseControl : UserControl
    {
        public BrowseControl()
        {
            InitializeComponent();
        }

        private void Folder_KeyDown(object sender, KeyEventArgs e)
        {
            // Return takes the typed path and drops focus; Escape first undoes the edit and then drops focus.
            if (e.Key == Key.Return)
            {
                // The sender may be a plain TextBox or a RestrictedRootPathTextBox, and the Text
                // property of the matching class is needed to find its binding.
                DependencyProperty textProperty = sender is TextBox ? TextBox.TextProperty : RestrictedRootPathTextBox.TextProperty;
                // Pushes the typed text to the source at once; with no binding on that property
                // nothing happens.
                BindingOperations.GetBindingExpression((DependencyObject)sender, textProperty)?.UpdateSource();
                Keyboard.ClearFocus();
            }
            else if (e.Key == Key.Escape)
            {
                TextBoxBase tb = (sender as TextBoxBase);
                tb.Undo();                
                Keyboard.ClearFocus();
            }
        }

        private void Browse_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is Disc2DeviceVM)
            {
                Disc2DeviceVM vm = DataContext as Disc2DeviceVM;

                // The active window's handle is passed to the device as the owner of the dialog it
                // shows.
                Window wnd = Application.Current.FindActiveWindow();
                BrowseOptions opts = new BrowseOptionsClass();
                ((ID2DTarget)vm.SelectedTargetDevice).Browse(wnd.GetHandle().ToInt32(), opts);

                // Browse returns nothing here, so both path properties are raised by hand for
                // bindings to pick up any new path.
                vm.ReportPropertyChanged("SelectedTargetDisplayPath");
                vm.ReportPropertyChanged("SelectedTargetParsingPath");
            }
        }

        private void Browse_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (DataContext is Disc2DeviceVM)
            {
                Disc2DeviceVM vm = DataContext as Disc2DeviceVM;
                // With another DataContext, CanExecute keeps its default of false and the command
                // stays disabled.
                e.CanExecute = TargetDeviceUtils.CheckDeviceIsEnabled(vm.SourceType, vm.SelectedTargetDevice);
            }
        }
    }
}
