/*
 * A tool window owned by the application's main window that displays a Gracenote view model passed
 * in by the caller. Its title is built from a resource format string filled with the application
 * name, and OK closes it with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using Disc2Device.ViewModels;
using Disc2Device.Helper;
using Ellemex.Framework.UXLibrary.Controls;

namespace Disc2Device
{
    /// <summary>
    /// Interaction logic for GraceNoteWindow.xaml
    /// </summary>
    public partial class GraceNoteWindow : ToolWindow
    {
        public GraceNoteWindow(GracenoteVM viewModel)
        {
            InitializeComponent();

            // Ties the window to the main window so it stays above it.
            Owner = Application.Current.MainWindow;

            DataContext = viewModel;

            this.Title = string.Format(StringLoader.LoadString("idsGNCDInfoHeader"), StringLoader.LoadString("idsAppName"));
        }

        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is only allowed when the window was opened with ShowDialog. The
            // true value is what ShowDialog returns to the caller.
            this.DialogResult = true;
            Close();
        }
    }
}
