// Stand-in for the maker's UX library tool window (Ellemex.Framework.UXLibrary.Controls); see README.
using System.Windows;

namespace Ellemex.Framework.UXLibrary.Controls
{
    public class ToolWindow : Window
    {
        public ToolWindow()
        {
            WindowStyle = WindowStyle.ToolWindow;
        }
    }
}
