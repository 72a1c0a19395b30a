using System.Windows;
using System.Windows.Controls;
using Disc2Device.Helper;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl
    {
        /// <summary>
        /// Only creates the markup; the header has no code behind.
        /// </summary>
        public Header()
        {
            InitializeComponent();
        }
    }
}
