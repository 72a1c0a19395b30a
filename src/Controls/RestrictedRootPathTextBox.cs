/*
 * A rich text box that shows a fixed root prefix in its own brush, followed by an editable
 * remainder, and exposes the whole as a Text string. Property callbacks rebuild the first
 * paragraph as runs through SetInlineText. OnTextChanged reads that paragraph back into Text, and
 * two flags stop each path from setting off the other. Key-down handling refuses edits at or
 * inside the protected prefix. The prefix length is held in _restrictedLength and is zero unless
 * IsRestricted is true.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Disc2Device.Controls
{
    /// <summary>
    /// A rich text box with the ability to mark a beginning string untouchable.
    /// This is mainly used for the browse location boxes.
    /// </summary>
    public class RestrictedRootPathTextBox : System.Windows.Controls.RichTextBox, INotifyPropertyChanged
    {
        /// <summary>
        /// Two-way by default and updated on LostFocus, so a bound source receives the edited path
        /// only when focus leaves the box.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text),
                typeof(string),
                typeof(RestrictedRootPathTextBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                    TextHasChanged, // PropertyChangedCallback
                    null, // CoerceValueCallback
                    true, // .IsAnimationProhibited
                    UpdateSourceTrigger.LostFocus));

        public static readonly DependencyProperty RestrictedPathProperty =
            DependencyProperty.Register(nameof(RestrictedPath), typeof(string), typeof(RestrictedRootPathTextBox),
                new UIPropertyMetadata(string.Empty, RestrictedPathChanged));

        public static readonly DependencyProperty IsRestrictedProperty =
            DependencyProperty.Register(nameof(IsRestricted), typeof(bool), typeof(RestrictedRootPathTextBox),
                new UIPropertyMetadata(false, IsRestrictedChanged));

        public static readonly DependencyProperty RestrictedBrushProperty =
            DependencyProperty.Register(nameof(RestrictedBrush),
                typeof(System.Windows.Media.Brush), typeof(RestrictedRootPathTextBox),
                new UIPropertyMetadata(new SolidColorBrush(Colors.Black), RestrictedBrushChanged));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string RestrictedPath
        {
            get => (string)GetValue(RestrictedPathProperty);
            set => SetValue(RestrictedPathProperty, value);
        }

        public bool IsRestricted
        {
            get => (bool)GetValue(IsRestrictedProperty);
            set => SetValue(IsRestrictedProperty, value);
        }

        public System.Windows.Media.Brush RestrictedBrush
        {
            get => (System.Windows.Media.Brush)GetValue(RestrictedBrushProperty);
            set => SetValue(RestrictedBrushProperty, value);
        }

        /// <summary>
        /// Set while OnTextChanged writes Text, so TextHasChanged doesn't rebuild the runs and jump
        /// the caret to the end while the user is typing.
        /// </summary>
        private bool _ignoreTextHasChanged = false;

        /// <summary>
        /// Set while SetInlineText rebuilds the runs, so the intermediate document states are not
        /// written back into Text.
        /// </summary>
        private bool _ignoreOnTextChanged = false;

        /// <summary>
        /// The number of leading characters the key handler protects. It is 0 whenever the box is
        /// unrestricted.
        /// </summary>
        private int _restrictedLength = 0;

        #region PropertyChangedCallbacks

        private static void RestrictedPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RestrictedRootPathTextBox rrpt = (RestrictedRootPathTextBox)d;

            if (e.NewValue is string restrictedPath)
            {
                // A new prefix is protected only if IsRestricted is already true. Turning
                // IsRestricted on later recomputes this length.
                rrpt._restrictedLength = rrpt.IsRestricted ? restrictedPath.Length : 0;

                if (rrpt.IsRestricted)
                {
                    rrpt.SetInlineText(restrictedPath, rrpt.Text);
                }
            }
            else
            {
                rrpt._restrictedLength = 0;
            }
        }

        private static void IsRestrictedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RestrictedRootPathTextBox rrpt = (RestrictedRootPathTextBox)d;

            if ((bool)e.NewValue != (bool)e.OldValue)
            {
                // Nothing is protected unless the box is restricted.
                rrpt._restrictedLength = (bool)e.NewValue && rrpt.RestrictedPath != null ? rrpt.RestrictedPath.Length : 0;
                // Turning restriction off shows the whole Text, prefix included, as a single run
                // in the normal foreground. Turning it on puts the prefix in front of the rest of
                // the text.
                rrpt.SetInlineText(rrpt.RestrictedPath, rrpt.Text);
            }
        }

        private static void RestrictedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RestrictedRootPathTextBox rrpt = (RestrictedRootPathTextBox)d;
        }

        /// <summary>
        /// Handles a change from a Paragraph to an Inline collection.
        /// </summary>
        private static void TextHasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RestrictedRootPathTextBox rrpt)
            {
                if (!rrpt._ignoreTextHasChanged)
                {
                    // Text set from a binding or from code is split again: a leading copy of
                    // RestrictedPath is removed before the prefix run is added, so the prefix
                    // never shows twice.
                    rrpt.SetInlineText(rrpt.RestrictedPath, e.NewValue as string);
                }
            }
        }

        #endregion PropertyChangedCallbacks

        #region OnInput

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!_ignoreOnTextChanged)
            {
                _ignoreTextHasChanged = true;

                try
                {
                    // Text is read from the first paragraph, prefix run included. Trailing line
                    // breaks from the TextRange are trimmed, so C:\root\x followed by a line break
                    // becomes C:\root\x.
                    Paragraph p = Document.Blocks.FirstBlock as Paragraph;
                    TextRange fullText = new TextRange(p.ContentStart, p.ContentEnd);
                    Text = fullText.Text.TrimEnd('\n', '\r');
                }
                finally
                {
                    // Cleared in finally so that an exception can't leave the box ignoring Text
                    // changes from outside.
                    _ignoreTextHasChanged = false;
                }
            }
            base.OnTextChanged(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = false;

            //Check if the key pressed is a navigation key
            bool navigationKeyPressed = e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down ||
                                 e.Key == Key.Apps || e.Key == Key.Home || e.Key == Key.End || e.Key == Key.Tab ||
                                 e.Key == Key.Return || e.Key == Key.Escape;

            //Characters before the selection start; element tags are not counted
            int indexStart = new TextRange(Document.ContentStart, Selection.Start).Text.Length;

            // Backspace at the start of the editable part would delete the last fixed character.
            if (!navigationKeyPressed && (indexStart < _restrictedLength || (e.Key == Key.Back && indexStart == _restrictedLength && Selection.IsEmpty)))
            {
                // With the prefix C:\root\ (8 characters), a non-navigation key is marked handled
                // when the caret is at 5, or when it is Backspace at exactly 8 with no selection.
                // Delete at 8, Backspace over a selection that starts at 8, and arrow keys
                // anywhere all reach the base.
                e.Handled = true;
            }

            if (!e.Handled)
            {
                base.OnKeyDown(e);
            }
        }

        #endregion OnInput

        private void SetInlineText(string fixedPart, string variablePart)
        {
            try
            {
                _ignoreOnTextChanged = true;

                Paragraph p = Document.Blocks.FirstBlock as Paragraph;
                p.Inlines.Clear();

                // variablePart holds the full text. When the box is restricted, a leading
                // RestrictedPath is stripped so that only the fixed run shows the prefix.
                string text = string.Copy(variablePart ?? string.Empty);

                if (IsRestricted)
                {
                    if (!string.IsNullOrEmpty(RestrictedPath) && text.StartsWith(RestrictedPath))
                    {
                        text = text.Remove(0, RestrictedPath.Length);
                    }

                    // The fixed run shows fixedPart, which every caller here passes as
                    // RestrictedPath. RestrictedBrush is read only at this point, so a change of
                    // brush appears at the next rebuild.
                    Run fixRun = new Run(fixedPart);
                    fixRun.Foreground = RestrictedBrush;
                    p.Inlines.Add(fixRun);
                }

                Run varRun = new Run(text);
                varRun.Foreground = Foreground;
                p.Inlines.Add(varRun);

                // Every rebuild leaves the caret after the last character.
                Selection.Select(Document.ContentEnd, Document.ContentEnd);
            }
            finally
            {
                _ignoreOnTextChanged = false;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion INotifyPropertyChanged Members
    }
}
