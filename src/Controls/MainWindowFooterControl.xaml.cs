using System.Windows.Controls;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Logika interakcji dla klasy MainWindowFooterControl.xaml
    /// </summary>
    public partial class MainWindowFooterControl : UserControl
    {
        /// <summary>
        /// Behaviour lives entirely in the XAML; the constructor only loads it.
        /// </summary>
        public MainWindowFooterControl()
        {
            InitializeComponent();
        }
    }
}
