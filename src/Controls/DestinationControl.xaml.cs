/*
 * Code-behind for a control that only loads its XAML layout; it defines no handlers or state of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using Disc2Device.Helper;
using System.Windows.Media.Animation;
using System.Media;
using System.Windows.Threading;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for DestinationControl.xaml
    /// </summary>
    public partial class DestinationControl : UserControl
    {
        public DestinationControl()
        {
            InitializeComponent();
        }
    }
}
