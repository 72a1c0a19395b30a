using System.Reflection;
using System.Windows;

namespace Disc2Device.Dialogs
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        /// <summary>
        /// The version shown is the program's assembly version, the one the usage statistics
        /// report.
        /// </summary>
        public AboutBox()
        {
            InitializeComponent();
            versionText.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
