/*
 * Code-behind for a WPF user control that lists audio CD tracks in listViewControl under a header
 * grid (HeaderGrid) whose columns 0 to 3 hold number, title, artist and length. Column widths are
 * star values kept in sync with the view model's AudioColumnsSettings: they are restored on
 * Loaded, and written back on splitter drag, on splitter double-click auto-fit, and when the
 * control widens. A track title is renamed in place: a delayed single click on a selected item's
 * TextBlock, or F2, opens a Popup holding a TextBox, and Return, Escape or focus loss copies the
 * text back and closes it. Header buttons sort the tracks into a new ItemsSource, and a
 * double-click or Return plays the view model's current item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Disc2Device.Helper;

namespace Disc2Device.Controls.Source
{
    /// <summary>
    /// Interaction logic for AudioCDControl.xaml
    /// </summary>
    public partial class AudioCDControl : UserControl, INotifyPropertyChanged
    {
        #region Constructor and Fields
        /// <summary>
        /// Click count of the last mouse-down on a title TextBlock. It is shared between the UI
        /// thread and the delayed rename task through Interlocked. The task resets it to 0, so a
        /// second click inside the delay raises it to 2 and cancels the rename.
        /// </summary>
        private int _clickCount = 0;
        /// <summary>
        /// Tag of the toggle last used for sorting. It is empty until the first sort, and a
        /// different Tag resets the sort direction.
        /// </summary>
        private String sortProperty = String.Empty;
        /// <summary>
        /// Direction of the next sort. It flips after each sort, so repeated clicks on one column
        /// alternate, starting with ascending.
        /// </summary>
        private bool sortedByDescending = false;

        public AudioCDControl()
        {
            InitializeComponent();

            // In the designer no handlers are attached, so none of the code that casts DataContext
            // to Disc2DeviceVM runs there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Loaded += new RoutedEventHandler(AudioCDControl_Loaded);
            SizeChanged += new SizeChangedEventHandler(AudioCDControl_SizeChanged);
            // Containers are regenerated whenever ItemsSource changes, for example after
            // sortColumns, and this handler then gives focus back to the selected item.
            listViewControl.ItemContainerGenerator.StatusChanged += new EventHandler(ItemContainerGenerator_StatusChanged);
        }
        #endregion

        #region Notification
        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged raise the event without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public void OnPropertyChanged(string info)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        #endregion

        #region Events Handling
        /// <summary>
        /// Fires on every generator status change but acts only once containers exist, because
        /// ContainerFromIndex returns null before that point. Both Focus and Keyboard.Focus are
        /// called, so the item gets logical focus and keyboard focus.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (listViewControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                var index = listViewControl.SelectedIndex;

                if (index >= 0)
                {
                    // The container can still be null when none was generated for that index, and
                    // then focus is left unchanged.
                    var lbi = listViewControl.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;

                    if (lbi != null)
                    {
                        lbi.Focus();
                        Keyboard.Focus(lbi);
                    }

                }
            }
        }

        /// <summary>
        /// An empty Text leaves Handled false, so input events that carry no text are never
        /// blocked.
        /// </summary>
        private void Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A keystroke is blocked when the typed text is not valid in a file system name, as a
            // paste is blocked for the pasted text.
            e.Handled = !Utils.CheckValidFileSystemName(e.Text) && !String.IsNullOrEmpty(e.Text);
        }

        /// <summary>
        /// A paste is all or nothing: clipboard text that fails the name check cancels the whole
        /// paste and inserts nothing.
        /// </summary>
        private void textBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
                e.Handled = !Utils.CheckValidFileSystemName(Clipboard.GetText(TextDataFormat.Text)) && !String.IsNullOrEmpty(Clipboard.GetText(TextDataFormat.Text));

        }

        /// <summary>
        /// A double-click on a splitter fits the column to its left to the widest content. It then
        /// reads back and stores the widths of that column and of its right neighbour, taken from
        /// the grid after the adjustment.
        /// </summary>
        private void GridSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var source = this.DataContext as Disc2DeviceVM;

            // With no items loaded nothing is measured, and the widths stay as they are.
            if (source.SourceItems == null) return;

            FormattedText formattedText = null;
            double newWidth = 0;

            switch ((sender as GridSplitter).Name)
            {
                case "SplitterNo":
                    // The widest entry is picked by measured pixel width, not character count, and
                    // then measured again to get its width. An empty list measures an empty
                    // text.
                    formattedText = new FormattedText(
                                        source.SourceItems.Where(o => o is AudioCDSourceItemVM).
                                        OrderByDescending(o => new FormattedText((o as AudioCDSourceItemVM).ItemNo.ToString(),
                                            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            FontSize, Foreground).WidthIncludingTrailingWhitespace).
                                        Select(o => (o as AudioCDSourceItemVM).ItemNo.ToString()).
                                        FirstOrDefault() ?? string.Empty,
                                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                        FontSize, Foreground);

                    // 65 pixels of padding are added to the rounded-up text width. Example: the
                    // widest number measures 14.2 px, so the new width is 65 + 15 = 80.
                    newWidth = 65 + Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace);

                    // A column that is at most 3 px wider than needed is left alone. A wider
                    // column shrinks to fit, and a narrower one grows. Example: a need of 80
                    // returns here at 82 but shrinks a column of 90.
                    if (newWidth < HeaderGrid.ColumnDefinitions[0].ActualWidth && HeaderGrid.ColumnDefinitions[0].ActualWidth - newWidth <= 3) return;

                    HeaderColumnResizing.AdjustColumnWidth(HeaderGrid.ColumnDefinitions, 0, newWidth);
                    // Settings are read back from ColumnDefinitions after the adjustment, so the
                    // stored values match what the grid actually holds.
                    source.Settings.AudioColumnsSettings.NoColumnWidth = HeaderGrid.ColumnDefinitions[0].Width.Value;
                    source.Settings.AudioColumnsSettings.TitleColumnWidth = HeaderGrid.ColumnDefinitions[1].Width.Value;
                    break;

                case "SplitterTitle":
                    // The title column must fit both the widest track title and the bold root item
                    // name. The root name is measured against the number column's width.
                    formattedText = new FormattedText(
                                        source.SourceItems.Where(o => o is AudioCDSourceItemVM).
                                        OrderByDescending(o => new FormattedText((o as AudioCDSourceItemVM).Title,
                                            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            FontSize, Foreground).WidthIncludingTrailingWhitespace).
                                        Select(o => (o as AudioCDSourceItemVM).Title).
                                        FirstOrDefault() ?? string.Empty,
                                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                        FontSize, Foreground);

                    var rootItemName = new FormattedText(source.RootItemName,
                                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretches.Normal), FontSize,
                                        Foreground);

                    // The larger of two candidates wins: widest title + 15, or root name width −
                    // number column width + 40. Example: root name 200, number column 60 and
                    // widest title 150 give 180 against 165, so the width becomes 180.
                    if (rootItemName.WidthIncludingTrailingWhitespace -
                            HeaderGrid.ColumnDefinitions[0].ActualWidth + 40 < 15 + formattedText.WidthIncludingTrailingWhitespace)
                        newWidth = Math.Ceiling(15 + formattedText.WidthIncludingTrailingWhitespace);
                    else
                        newWidth = Math.Ceiling(rootItemName.WidthIncludingTrailingWhitespace -
                            HeaderGrid.ColumnDefinitions[0].ActualWidth + 40);

                    // The same 3 px tolerance as for the number column keeps a near-fitting column
                    // unchanged.
                    if (newWidth < HeaderGrid.ColumnDefinitions[1].ActualWidth && HeaderGrid.ColumnDefinitions[1].ActualWidth - newWidth <= 3) return;

                    HeaderColumnResizing.AdjustColumnWidth(HeaderGrid.ColumnDefinitions, 1, newWidth);
                    source.Settings.AudioColumnsSettings.TitleColumnWidth = HeaderGrid.ColumnDefinitions[1].Width.Value;
                    source.Settings.AudioColumnsSettings.ArtistColumnWidth = HeaderGrid.ColumnDefinitions[2].Width.Value;
                    break;

                case "SplitterArtist":
                    // The artist column fits the wider of the widest track artist and the bold
                    // album artist, plus 20.
                    formattedText = new FormattedText(
                                        source.SourceItems.Where(o => o is AudioCDSourceItemVM).
                                        OrderByDescending(o => new FormattedText((o as AudioCDSourceItemVM).Artist,
                                            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            FontSize, Foreground).WidthIncludingTrailingWhitespace).
                                        Select(o => (o as AudioCDSourceItemVM).Artist).
                                        FirstOrDefault() ?? string.Empty,
                                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                        FontSize, Foreground);

                    var albumArtist = new FormattedText(source.AlbumArtist,
                                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretches.Normal), FontSize,
                                        Foreground);

                    // Example: a widest artist of 110.3 and an album artist of 95 give 20 + 111 =
                    // 131.
                    if (albumArtist.WidthIncludingTrailingWhitespace < formattedText.WidthIncludingTrailingWhitespace)
                        newWidth = 20 + Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace);
                    else
                        newWidth = 20 + Math.Ceiling(albumArtist.WidthIncludingTrailingWhitespace);

                    if (newWidth < HeaderGrid.ColumnDefinitions[2].ActualWidth && HeaderGrid.ColumnDefinitions[2].ActualWidth - newWidth <= 3) return;

                    HeaderColumnResizing.AdjustColumnWidth(HeaderGrid.ColumnDefinitions, 2, newWidth);
                    source.Settings.AudioColumnsSettings.ArtistColumnWidth = HeaderGrid.ColumnDefinitions[2].Width.Value;
                    source.Settings.AudioColumnsSettings.LengthColumnWidth = HeaderGrid.ColumnDefinitions[3].Width.Value;
                    break;
            }
        }

        /// <summary>
        /// While a splitter is dragged, the rounded-up star widths of the two columns beside it are
        /// copied into settings. This keeps the stored layout current without waiting for the drag
        /// to end.
        /// </summary>
        private void GridSplitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var source = this.DataContext as Disc2DeviceVM;

            switch ((sender as GridSplitter).Name)
            {
                case "SplitterNo":
                    source.Settings.AudioColumnsSettings.NoColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[0].Width.Value);
                    source.Settings.AudioColumnsSettings.TitleColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[1].Width.Value);
                    break;

                case "SplitterTitle":
                    source.Settings.AudioColumnsSettings.TitleColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[1].Width.Value);
                    source.Settings.AudioColumnsSettings.ArtistColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[2].Width.Value);
                    break;

                case "SplitterArtist":
                    source.Settings.AudioColumnsSettings.ArtistColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[2].Width.Value);
                    source.Settings.AudioColumnsSettings.LengthColumnWidth = Math.Ceiling(HeaderGrid.ColumnDefinitions[3].Width.Value);
                    break;
            }
        }

        /// <summary>
        /// Return commits the edit. Escape calls Undo on the TextBox and then commits through the
        /// same path. Both clear keyboard focus first.
        /// </summary>
        private void KeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                // The handler is also called directly, so the popup closes even if no LostFocus
                // event follows. Its work is queued on the Dispatcher and only repeats the same
                // assignments if it runs twice.
                TitleBox_LostFocus(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                (sender as TextBox).Undo();
                Keyboard.ClearFocus();
                TitleBox_LostFocus(sender, e);
            }
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null argument comes from the F2 key path and counts as a single click.
            if (e == null)
                _clickCount = 1;
            else
                Interlocked.Exchange(ref _clickCount, e.ClickCount);

            // do nothing if we just want to start the rename box if its a double click action
            if (_clickCount > 1) return;

            var tb = sender as TextBlock;
            if (tb == null) return;

            // Only a click on the title of an already selected item starts a rename. A first click
            // on an item just selects it.
            var li = tb.FindAncestor<ListBoxItem>();
            if (li == null || !li.IsSelected)
                return;

            // A thread-pool task waits 500 ms so that a second click can raise _clickCount to 2.
            // Exchange then reads and resets the count in one step, so each click sequence is
            // handled once.
            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(500);

                // for rename box only if its really a single click, otherwise we do nothing especially with double clicks
                if (Interlocked.Exchange(ref _clickCount, 0) == 1)
                {
                    // The popup work is marshalled back to the UI thread through the Dispatcher,
                    // because the controls belong to that thread.
                    this.Dispatcher.BeginInvoke((ThreadStart)delegate
                    {
                        // The TextBlock's parent Grid is expected to hold the Popup as its second
                        // child. TitleBox_LostFocus relies on the TextBlock being its first.
                        var popup = (Popup)(tb.Parent as Grid).Children[1];

                        tb.Visibility = System.Windows.Visibility.Collapsed;

                        var formattedText = new FormattedText(tb.Text,
                                            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal), tb.FontSize,
                                            tb.Foreground);

                        popup.IsOpen = true;
                        // StaysOpen keeps the popup open when the user clicks elsewhere. Closing
                        // is left to TitleBox_LostFocus.
                        popup.StaysOpen = true;
                        // The editing TextBox is focused and all its text selected, so typing
                        // replaces the whole title.
                        popup.Child.Focus();
                        Keyboard.Focus(popup.Child);
                        (popup.Child as TextBox).SelectionStart = 0;
                        (popup.Child as TextBox).SelectionLength = (popup.Child as TextBox).Text.Length;
                    });
                }
            });
        }

        /// <summary>
        /// Turns the tooltip on only when the text is wider than the space the TextBlock was given,
        /// which means the text is cut off.
        /// </summary>
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var tb = sender as TextBlock;
            if (tb == null) return;

            var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
            var formattedText = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentCulture, tb.FlowDirection, typeface, tb.FontSize, tb.Foreground);

            // Example: text measuring 120.4 px with layout rounding becomes 120. Against an actual
            // width of 100 this enables the tooltip, while an actual width of 120 disables it. The
            // 0.0001 margin absorbs floating-point noise.
            var textWidth = formattedText.Width;
            if (tb.UseLayoutRounding)
                textWidth = Math.Round(textWidth);

            if ((textWidth - tb.ActualWidth) > 0.0001)
                tb.SetValue(ToolTipService.IsEnabledProperty, true);
            else
                tb.SetValue(ToolTipService.IsEnabledProperty, false);
        }

        /// <summary>
        /// The commit is queued on the Dispatcher. It copies the TextBox text into the sibling
        /// TextBlock, closes the Popup that is the TextBox's parent, and shows the TextBlock again.
        /// </summary>
        private void TitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                var popup = ((sender as TextBox).Parent as Popup);
                var tb = (((popup.Parent as Grid)).Children[0] as TextBlock);
                tb.Text = (sender as TextBox).Text;
                (sender as TextBox).Parent.SetValue(Popup.IsOpenProperty, false);
                tb.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// When the list loads, the selected item's container gets focus, so arrow keys work at
        /// once.
        /// </summary>
        private void AudioSourceItemList_Loaded(object sender, RoutedEventArgs e)
        {
            var lbi = listViewControl.ItemContainerGenerator.ContainerFromItem(listViewControl.SelectedItem) as ListBoxItem;
            if (lbi != null)
                lbi.Focus();
        }

        /// <summary>
        /// Runs before the ListBox handles the click. ContainerFromElement walks up from the
        /// clicked element to its ListBoxItem, which is then focused and selected. A click outside
        /// every item changes nothing.
        /// </summary>
        private void SourceItemList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = ItemsControl.ContainerFromElement(listViewControl, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                item.Focus();
                Keyboard.Focus(item);
                listViewControl.SelectedItem = listViewControl.ItemContainerGenerator.ItemFromContainer(item);
            }
        }

        /// <summary>
        /// A double-click plays the view model's CurrentSourceItem.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                var dataContext = this.DataContext as Disc2DeviceVM;

                if (dataContext != null)
                    dataContext.PlaybackController.Play(dataContext.CurrentSourceItem);
            }
        }

        /// <summary>
        /// F2 reuses the click path with a null argument on the item's TitleBlock. The item is
        /// selected, so the rename popup opens after the usual delay. Return plays the current
        /// item.
        /// </summary>
        private void listViewControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2 && listViewControl.SelectedItem != null)
            {
                var lbi = listViewControl.ItemContainerGenerator.ContainerFromItem(listViewControl.SelectedItem) as ListBoxItem;
                if (lbi != null)
                {
                    TextBlock_MouseLeftButtonDown(lbi.FindChild<TextBlock>("TitleBlock"), null);
                }
            }
            else if (e.Key == Key.Return && listViewControl.SelectedItem != null)
            {
                var dataContext = this.DataContext as Disc2DeviceVM;

                if (dataContext != null)
                    dataContext.PlaybackController.Play(dataContext.CurrentSourceItem);
            }
        }

        /// <summary>
        /// After the rename popup closes, focus returns to the selected item so keyboard navigation
        /// carries on.
        /// </summary>
        private void TitleBox_Closed(object sender, EventArgs e)
        {
            var lbi = listViewControl.ItemContainerGenerator.ContainerFromItem(listViewControl.SelectedItem) as ListBoxItem;
            if (lbi != null)
                lbi.Focus();
        }

        /// <summary>
        /// Saved star widths replace the grid's defaults only when the settings report being
        /// loaded.
        /// </summary>
        private void AudioCDControl_Loaded(object sender, RoutedEventArgs e)
        {
            var source = this.DataContext as Disc2DeviceVM;

            if (source.Settings.AudioColumnsSettings.IsLoaded)
            {
                HeaderGrid.ColumnDefinitions[0].Width = new GridLength(source.Settings.AudioColumnsSettings.NoColumnWidth, GridUnitType.Star);
                HeaderGrid.ColumnDefinitions[1].Width = new GridLength(source.Settings.AudioColumnsSettings.TitleColumnWidth, GridUnitType.Star);
                HeaderGrid.ColumnDefinitions[2].Width = new GridLength(source.Settings.AudioColumnsSettings.ArtistColumnWidth, GridUnitType.Star);
                HeaderGrid.ColumnDefinitions[3].Width = new GridLength(source.Settings.AudioColumnsSettings.LengthColumnWidth, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Only growth is handled. The added pixels are turned into title stars using the title
        /// column's current stars-per-pixel ratio. When the control shrinks, the star values stay
        /// as they are.
        /// </summary>
        private void AudioCDControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var change = e.NewSize.Width - e.PreviousSize.Width;

            // The first layout pass has a previous width of 0, so it is not counted as growth.
            if (e.PreviousSize.Width <= 0) return;

            if (change > 0)
            {
                // Example: a title column of 2 stars at 200 px, with the control 50 px wider,
                // gains 2 × 50 / 200 = 0.5 stars and becomes 2.5.
                var titleStarGrowth = HeaderGrid.ColumnDefinitions[1].Width.Value * change / HeaderGrid.ColumnDefinitions[1].ActualWidth;
                var newTitleWidth = titleStarGrowth + HeaderGrid.ColumnDefinitions[1].Width.Value;
                HeaderGrid.ColumnDefinitions[1].Width = new GridLength(newTitleWidth, GridUnitType.Star);

                (this.DataContext as Disc2DeviceVM).Settings.AudioColumnsSettings.TitleColumnWidth = newTitleWidth;
            }
        }

        /// <summary>
        /// Each header Grid holds a Button as child 0 and a ToggleButton as child 1. Any header
        /// showing its toggle is reset to show its button. The clicked header then switches to its
        /// toggle and sorts.
        /// </summary>
        private void col_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in (((Grid)((sender as Button).Parent)).Parent as Grid).Children)
            {
                if (item is Grid && (((item as Grid).Children[1] as ToggleButton).Visibility == System.Windows.Visibility.Visible))
                {
                    ((item as Grid).Children[1] as ToggleButton).IsChecked = false;
                    ((item as Grid).Children[1] as ToggleButton).Visibility = System.Windows.Visibility.Collapsed;
                    ((item as Grid).Children[0] as Button).Visibility = System.Windows.Visibility.Visible;
                }
            }

            (sender as Button).Visibility = System.Windows.Visibility.Collapsed;
            (((Grid)((sender as Button).Parent)).Children[1] as ToggleButton).Visibility = System.Windows.Visibility.Visible;
            // The toggle is passed as the sender, so sortColumns reads the property name from its
            // Tag.
            sortColumns((((Grid)((sender as Button).Parent)).Children[1] as ToggleButton), e);
        }

        /// <summary>
        /// Builds a new sorted list and makes it the list's ItemsSource. The toggle's Tag selects
        /// the key, and sortedByDescending selects the direction.
        /// </summary>
        private void sortColumns(object sender, RoutedEventArgs e)
        {
            // Choosing a different column always starts with an ascending sort.
            if (sortProperty != (sender as ToggleButton).Tag.ToString())
            {
                sortedByDescending = false;
                sortProperty = (sender as ToggleButton).Tag.ToString();
            }

            List<object> sortedList = null;

            if (sortedByDescending)
            {
                switch (sortProperty)
                {
                    case "ItemNo":
                        // Entries that are not SourceItemVM are dropped before sorting. The rest
                        // are cast to AudioCDSourceItemVM to read the key.
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderByDescending(o => (o as AudioCDSourceItemVM).ItemNo).
                                                Select(o => o)).ToList();
                        break;

                    case "Title":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderByDescending(o => (o as AudioCDSourceItemVM).Title).
                                                Select(o => o)).ToList();
                        break;

                    case "Artist":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderByDescending(o => (o as AudioCDSourceItemVM).Artist).
                                                Select(o => o)).ToList();
                        break;

                    case "Duration":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderByDescending(o => (o as AudioCDSourceItemVM).Duration).
                                                Select(o => o)).ToList();
                        break;
                }

                // The next click on this column sorts ascending.
                sortedByDescending = false;
            }
            else
            {
                switch (sortProperty)
                {
                    case "ItemNo":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderBy(o => (o as AudioCDSourceItemVM).ItemNo).
                                                Select(o => o)).ToList();
                        break;

                    case "Title":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderBy(o => (o as AudioCDSourceItemVM).Title).
                                                Select(o => o)).ToList();
                        break;

                    case "Artist":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderBy(o => (o as AudioCDSourceItemVM).Artist).
                                                Select(o => o)).ToList();
                        break;

                    case "Duration":
                        sortedList = ((this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.
                                                Where(i => i is SourceItemVM).
                                                OrderBy(o => (o as AudioCDSourceItemVM).Duration).
                                                Select(o => o)).ToList();
                        break;
                }

                // The next click on this column sorts descending.
                sortedByDescending = true;
            }
            
            // The view model itself is put at index 0, so it stays first whatever the order. The
            // new list makes containers regenerate, which refocuses the selected item.
            sortedList.Insert(0, (this.DataContext as Disc2DeviceVM));
            listViewControl.ItemsSource = sortedList;
        }

        #endregion
    }
}
