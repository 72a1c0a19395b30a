using System.Windows;

namespace Disc2Device.Dialogs
{
    /// <summary>
    /// Interaction logic for DamagedSourceItemMB.xaml
    /// </summary>
    public partial class DamagedSourceItemMB : Window
    {
        /// <summary>
        /// A null parent leaves the box without an owner.
        /// </summary>
        public DamagedSourceItemMB(string message, Window parent)
        {
            InitializeComponent();
            Owner = parent;
            messageText.Text = message;
        }

        public void AddDamagedItem(string item)
        {
            damagedItemList.Items.Add(item);
        }
    }
}
