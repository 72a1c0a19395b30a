/*
 * Code-behind for a waiting panel whose XAML binds to the control's own properties, because it
 * sets itself as DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Disc2Device.Controls
{
    /// <summary>
    /// Interaction logic for WaitForSource.xaml
    /// </summary>
    public partial class WaitForSource : UserControl
    {
        public WaitForSource()
        {
            InitializeComponent();
            DataContext = this;
        }
    }
}
