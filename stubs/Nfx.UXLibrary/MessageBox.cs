// Stand-in for the maker's UX library message box (Ellemex.Framework.UXLibrary[.Dialogs]); see README.
// A plain modal window: the message above a row of the caller's buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Ellemex.Framework.UXLibrary.Dialogs;

namespace Ellemex.Framework.UXLibrary.Dialogs
{
    public enum PredefinedButtonId
    {
        OkayButton,
        CancelButton,
        YesButton,
        NoButton
    }
}

namespace Ellemex.Framework.UXLibrary
{
    public class MessageBox : Window
    {
        private readonly StackPanel _buttonPanel;
        private ButtonBase[] _userButtons = new ButtonBase[0];
        // Closing the box without a button counts as Cancel.
        private PredefinedButtonId _result = PredefinedButtonId.CancelButton;

        public MessageBox(string message, string title)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;

            _buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 0, 12, 12)
            };
            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480,
                Margin = new Thickness(12)
            };
            var panel = new DockPanel();
            DockPanel.SetDock(_buttonPanel, Dock.Bottom);
            panel.Children.Add(_buttonPanel);
            panel.Children.Add(text);
            Content = panel;
        }

        // Each button's Tag is the PredefinedButtonId that Show returns when it is clicked.
        public ButtonBase[] UserButtons
        {
            get { return _userButtons; }
            set
            {
                _userButtons = value;
                _buttonPanel.Children.Clear();
                foreach (ButtonBase button in value)
                {
                    button.MinWidth = 75;
                    button.Margin = new Thickness(8, 0, 0, 0);
                    button.Click += (sender, e) =>
                    {
                        _result = (PredefinedButtonId)((ButtonBase)sender).Tag;
                        DialogResult = true;
                    };
                    _buttonPanel.Children.Add(button);
                }
            }
        }

        public new PredefinedButtonId Show()
        {
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ShowDialog();
            return _result;
        }
    }
}
