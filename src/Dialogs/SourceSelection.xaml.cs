using System.Windows;
using System.Windows.Input;
using Disc2Device.ViewModels;

namespace Disc2Device.Dialogs
{
    /// <summary>
    /// Interaction logic for SourceSelection.xaml
    /// </summary>
    public partial class SourceSelection : Window
    {
        public SourceSelection(OpticalDriveVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// The drive picked in the list; null when none is.
        /// </summary>
        public DriveInformation SelectedDrive
        {
            get { return driveList.SelectedItem as DriveInformation; }
        }

        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Without a pick the dialog stays open; Cancel or closing it answers false.
            if (SelectedDrive != null)
                DialogResult = true;
        }

        private void driveList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedDrive != null)
                DialogResult = true;
        }
    }
}
