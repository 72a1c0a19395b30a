using System.Windows;
using Ellemex.Framework.UXLibrary.Dialogs;

namespace Disc2Device.Dialogs
{
    /// <summary>
    /// Interaction logic for ChangesLostWindow.xaml
    /// </summary>
    public partial class ChangesLostWindow : Window
    {
        public ChangesLostWindow()
        {
            InitializeComponent();
            DialogResultPredefined = PredefinedButtonId.CancelButton;
        }

        /// <summary>
        /// The button the window was closed with; CancelButton when it was closed another way.
        /// </summary>
        public PredefinedButtonId DialogResultPredefined { get; private set; }

        private void btn_Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResultPredefined = PredefinedButtonId.YesButton;
            DialogResult = true;
        }

        private void btn_No_Click(object sender, RoutedEventArgs e)
        {
            DialogResultPredefined = PredefinedButtonId.NoButton;
            DialogResult = false;
        }
    }
}
