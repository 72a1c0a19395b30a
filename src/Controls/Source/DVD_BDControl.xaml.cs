/*
 * Drives a WPF view of disc source items: a header grid with three columns (title, duration,
 * languages), a list whose selected row keeps keyboard focus, an inline title editor that opens in
 * a popup, and a video player kept at a fixed aspect ratio. Column widths flow both ways between
 * HeaderGrid and the view model's VideoColumnsSettings: they are read on Loaded and written back
 * after splitter drags, double-click fits and widening resizes. The DataContext is expected to be
 * a Disc2DeviceVM, and many handlers cast it and read its Settings, SourceItems or
 * PlaybackController. Renaming is a two-stage path: a single click or F2 on a selected row's title
 * starts a 500 ms timer, then the TextBlock is hidden and its sibling Popup's TextBox opens;
 * leaving that box copies the text back and restores the TextBlock. Sorting replaces the list's
 * ItemsSource with a new list that keeps the view model itself as the first row.
 */
using Disc2Device.Controls.Destination;
using Disc2Device.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Disc2Device.Controls.Source
{
    #region Controls
    /// <summary>
    /// Interaction logic for DVD_BDControl.xaml
    /// </summary>
    public partial class DVD_BDControl : UserControl, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// The click count of the title TextBlock.
        /// </summary>
        private int _clickCount = 0;
        /// <summary>
        /// The dpi number in x of the VideoPlayer.
        /// </summary>
        private float dpiX = 96.0F;
        /// <summary>
        /// The dpi number in y of the VideoPlayer.
        /// </summary>
        private float dpiY = 96.0F;
        /// <summary>
        /// Indicate whether it is necessary to initiate dipX and dipY.
        /// </summary>
        private bool isNeedInitDPI = true;
        /// <summary>
        /// The minimal size of each player for the preview mode.
        /// </summary>
        private const double minPlayerWidth = 243; // equal to width of ApplicationButton
        /// <summary>
        /// Together with minPlayerWidth this fixes the player aspect ratio at 243/182, about 1.335,
        /// which PlayerContainer_SizeChanged uses to fit the player box.
        /// </summary>
        private const double minPlayerHeight = 182;
        #endregion
        #region Constructors
        /// <summary>
        /// Constructor of DVD_BDControl
        /// </summary>
        public DVD_BDControl()
        {
            // InitializeComponent creates the named elements such as listViewControl and
            // HeaderGrid that the handlers reach, so it must run before the subscriptions below.
            InitializeComponent();
            // In the designer no handlers are attached, so the design surface never runs code that
            // casts DataContext to Disc2DeviceVM.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Loaded applies the saved column widths once the control is in the tree.
            this.Loaded += DVD_BDControl_Loaded;
            this.SizeChanged += DVD_BDControl_SizeChanged;
            // Containers for the rows are not available right after the items change, so focus is
            // moved to the selected row from the generator's status event instead.
            this.listViewControl.ItemContainerGenerator.StatusChanged += new EventHandler(ItemContainerGenerator_StatusChanged);
        }

        #endregion
        #region Events

        /// <summary>
        /// listViewControl ItemContainerGenerator_StatusChanged event, the listViewControl need Focus for shortcut commands.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            // ContainerFromIndex only yields containers once the status reaches
            // ContainersGenerated; earlier statuses are ignored.
            if (this.listViewControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                int selectedIndex = this.listViewControl.SelectedIndex;
                if (selectedIndex >= 0)
                {
                    // ContainerFromIndex can return null when no container exists for that index,
                    // hence the check.
                    ListBoxItem listBoxItem = this.listViewControl.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
                    if (listBoxItem != null)
                    {
                        // Both logical and keyboard focus are set, so keys pressed next bubble
                        // through this row to listViewControl_KeyDown.
                        listBoxItem.Focus();
                        Keyboard.Focus(listBoxItem);
                    }
                }
            }
        }
        /// <summary>
        /// FlyoutButton_Click event, open the flyout menu in video page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FlyoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Only Button senders are handled; any other sender leaves the menu closed.
            Button btn = sender as Button;
            if (btn != null)
            {
                // The menu is placed relative to the clicked button because PlacementTarget is set
                // before it opens.
                // The languages are built anew on each read, so the menu reads them again.
                (btn.DataContext as Disc2DeviceVM).ReportPropertyChanged("AvailableLanguages");
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Title_PreviewTextInput event of the Title TextBox. It will allow only characters that are valid for Mac and Windows file system names.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Title_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text is blocked when it is not a valid file-system name, while empty text
            // always passes because the second condition is false for it. Example: a character
            // rejected by CheckValidFileSystemName sets Handled to true and the TextBox never
            // receives it.
            e.Handled = !Disc2Device.Helper.Utils.CheckValidFileSystemName(e.Text) && !String.IsNullOrEmpty(e.Text);
        }

        /// <summary>
        /// GridSplitter_MouseDoubleClick event, will optimize the target column width.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SourceItems being null means there is nothing to measure, so the column is left as
            // it is.
            var context = DataContext as Disc2DeviceVM;
            if (context.SourceItems == null)
                return;

            // largerStr ends up as the widest cell text of the column; the ?? fallback keeps it
            // empty when there are no AggregateSourceItemVM items.
            string largerStr = "";
            FormattedText ft1 = null, ft2 = null;
            double newWidth = 0;
            // The splitter's Name picks which column is fitted; any other name falls through the
            // switch and changes nothing.
            GridSplitter splt = sender as GridSplitter;

            switch (splt.Name)
            {
                case "SplitterTitle":
                    // Items are ranked by rendered width in this control's font rather than by
                    // character count, so a short string of wide glyphs can win.
                    largerStr = context.SourceItems.Where(o => o is AggregateSourceItemVM).OrderByDescending(o =>
                    {
                        FormattedText ft = new FormattedText((o as AggregateSourceItemVM).Title,
                                            CultureInfo.CurrentUICulture,
                                            FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            FontSize,
                                            Foreground);
                        return ft.WidthIncludingTrailingWhitespace;
                    }).Select(o => (o as AggregateSourceItemVM).Title).FirstOrDefault() ?? string.Empty;

                    // ft1 measures the widest item title in the regular weight.
                    ft1 = new FormattedText(largerStr,
                                        CultureInfo.CurrentUICulture,
                                        FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                        FontSize,
                                        Foreground);
                    // ft2 measures the root name in bold, so its width can exceed the same text in
                    // regular weight.
                    ft2 = new FormattedText(context.RootItemName.ToString(),
                                        CultureInfo.CurrentUICulture,
                                        FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretches.Normal),
                                        FontSize,
                                        Foreground);
                    // The column must fit whichever is wider: the widest item title plus 63, or
                    // the bold root name plus 38. Example: a 200 px title gives 263 and a 210 px
                    // root name gives 248, so newWidth is 263.
                    if (38 + ft2.WidthIncludingTrailingWhitespace < 63 + ft1.WidthIncludingTrailingWhitespace)
                        newWidth = 63 + System.Math.Ceiling(ft1.WidthIncludingTrailingWhitespace);
                    else
                        newWidth = 38 + System.Math.Ceiling(ft2.WidthIncludingTrailingWhitespace);

                    // Skips the resize when the column is already wider than needed by 3 px or
                    // less. Example: newWidth 260 and actual 262 returns here. A column that is too
                    // narrow, or more than 3 px too wide, is set to newWidth.
                    if (newWidth < HeaderGrid.ColumnDefinitions[0].ActualWidth && HeaderGrid.ColumnDefinitions[0].ActualWidth - newWidth <= 3)
                        return;
                    // After AdjustColumnWidth sets column 0 to newWidth, the widths of columns 0
                    // and 1 are both saved, the same pair the title splitter's drag saves.
                    HeaderColumnResizing.AdjustColumnWidth(HeaderGrid.ColumnDefinitions, 0, newWidth);

                    context.Settings.VideoColumnsSettings.TitleColumnWidth = HeaderGrid.ColumnDefinitions[0].Width.Value;
                    context.Settings.VideoColumnsSettings.DurationColumnWidth = HeaderGrid.ColumnDefinitions[1].Width.Value;
                    break;
                // The duration fit mirrors the title case but pads both the item text and the
                // total with a flat 20 px, and saves columns 1 and 2.
                case "SplitterDuration":
                    largerStr = context.SourceItems.Where(o => o is AggregateSourceItemVM).OrderByDescending(o =>
                    {
                        // Durations are compared by their ToString text as drawn, so the format of
                        // Duration decides the width.
                        FormattedText ft = new FormattedText((o as AggregateSourceItemVM).Duration.ToString(),
                                            CultureInfo.CurrentUICulture,
                                            FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            FontSize,
                                            Foreground);
                        return ft.WidthIncludingTrailingWhitespace;
                    }).Select(o => (o as AggregateSourceItemVM).Duration.ToString()).FirstOrDefault() ?? string.Empty;

                    ft1 = new FormattedText(largerStr,
                                        CultureInfo.CurrentUICulture,
                                        FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                        FontSize,
                                        Foreground);
                    // context.Duration is measured in bold, like the root name in the title case.
                    ft2 = new FormattedText(context.Duration.ToString(),
                                        CultureInfo.CurrentUICulture,
                                        FlowDirection.LeftToRight,
                                        new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretches.Normal),
                                        FontSize,
                                        Foreground);
                    // Example: a widest item text of 70 px and a total of 75 px give 20 + 75 = 95.
                    if (ft2.WidthIncludingTrailingWhitespace < ft1.WidthIncludingTrailingWhitespace)
                        newWidth = 20 + System.Math.Ceiling(ft1.WidthIncludingTrailingWhitespace);
                    else
                        newWidth = 20 + System.Math.Ceiling(ft2.WidthIncludingTrailingWhitespace);

                    // The same 3 px tolerance as the title column avoids resizing a column that is
                    // only slightly too wide.
                    if (newWidth < HeaderGrid.ColumnDefinitions[1].ActualWidth && HeaderGrid.ColumnDefinitions[1].ActualWidth - newWidth <= 3)
                        return;
                    HeaderColumnResizing.AdjustColumnWidth(HeaderGrid.ColumnDefinitions, 1, newWidth);

                    context.Settings.VideoColumnsSettings.DurationColumnWidth = HeaderGrid.ColumnDefinitions[1].Width.Value;
                    context.Settings.VideoColumnsSettings.LanguagesColumnWidth = HeaderGrid.ColumnDefinitions[2].Width.Value;
                    break;
            }
        }

        /// <summary>
        /// GridSplitter_DragDelta event, refresh the source item list column width.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Each splitter saves the two columns on either side of it, rounded up to whole units.
            // Example: a width of 180.2 is stored as 181.
            var context = this.DataContext as Disc2DeviceVM;
            GridSplitter splt = sender as GridSplitter;
            switch (splt.Name)
            {
                case "SplitterTitle":
                    context.Settings.VideoColumnsSettings.TitleColumnWidth = System.Math.Ceiling(HeaderGrid.ColumnDefinitions[0].Width.Value);
                    context.Settings.VideoColumnsSettings.DurationColumnWidth = System.Math.Ceiling(HeaderGrid.ColumnDefinitions[1].Width.Value);
                    break;
                case "SplitterDuration":
                    context.Settings.VideoColumnsSettings.DurationColumnWidth = System.Math.Ceiling(HeaderGrid.ColumnDefinitions[1].Width.Value);
                    context.Settings.VideoColumnsSettings.LanguagesColumnWidth = System.Math.Ceiling(HeaderGrid.ColumnDefinitions[2].Width.Value);
                    break;
            }
        }

        /// <summary>
        /// KeyDownEvent event of the Title TextBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KeyDownEvent(object sender, KeyEventArgs e)
        {
            // Return commits the edit: focus is cleared and TitleBox_LostFocus copies the TextBox
            // text into the TextBlock and closes the popup.
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                TitleBox_LostFocus(sender, e);
            }
            // Escape first rolls back the TextBox's last undo unit, then follows the same close
            // path, so the TextBlock receives the restored text.
            if (e.Key == Key.Escape)
            {
                (sender as TextBox).Undo();
                Keyboard.ClearFocus();
                TitleBox_LostFocus(sender, e);
            }

        }
        /// <summary>
        /// When doing the pasting, only allow the text that is valid in a Windows/Mac file system names.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void textBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only Paste is filtered; other commands such as Cut or Undo pass through.
            if (e.Command == ApplicationCommands.Paste)
            {
                // The clipboard text is checked as a whole, so one invalid character drops the
                // entire paste; empty clipboard text is let through.
                e.Handled = !Disc2Device.Helper.Utils.CheckValidFileSystemName(Clipboard.GetText(TextDataFormat.Text)) && !String.IsNullOrEmpty(Clipboard.GetText(TextDataFormat.Text));
            }
        }

        /// <summary>
        /// TitleTextBlock_MouseLeftButtonDown event of the title TextBlock.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null event marks a call from listViewControl_KeyDown for F2, which is treated as a
            // single click so the editor opens after the same delay.
            if (e == null)
            {
                _clickCount = 1;
            }
            else
            {
                // The stored count is what the background task below reads; the second press of a
                // double click overwrites it with 2.
                Interlocked.Exchange(ref _clickCount, e.ClickCount);
            }


            // A double click stops here, and the task started by its first press then finds a
            // count other than 1 and does nothing.
            if (_clickCount > 1)
            {
                return;
            }

            TextBlock tb = sender as TextBlock;

            if (tb == null)
            {
                return;
            }

            // Rows that are not selected never open the editor.
            ListBoxItem item = Disc2Device.Helper.Extensions.FindAncestor<ListBoxItem>(tb);
            if (item == null || !item.IsSelected)
            {
                return;
            }

            // The task waits 500 ms off the UI thread, so a following click can still cancel the
            // edit.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(500);
                // Exchange reads and resets the count in one step, so one click sequence opens the
                // editor at most once.
                if (Interlocked.Exchange(ref _clickCount, 0) == 1)
                {
                    // UI elements may only be touched on the dispatcher thread, so the popup work
                    // is marshalled back with BeginInvoke.
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        // The template is expected to hold the TextBlock and the Popup as the
                        // first two children of the same Grid, with the editing TextBox as the
                        // Popup's Child.
                        Popup p = ((Grid)tb.Parent).Children[1] as Popup;
                        tb.Visibility = Visibility.Collapsed;
                        FormattedText ft = new FormattedText(tb.Text,
                                            CultureInfo.CurrentUICulture,
                                            FlowDirection.LeftToRight,
                                            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
                                            tb.FontSize,
                                            tb.Foreground);
                        // StaysOpen keeps the popup from closing on outside clicks; it is closed
                        // from TitleBox_LostFocus instead.
                        p.IsOpen = true;
                        p.StaysOpen = true;
                        // Focusing the TextBox and selecting all of its text lets typing replace
                        // the whole title at once.
                        p.Child.Focus();
                        Keyboard.Focus(p.Child);
                        (p.Child as TextBox).SelectionStart = 0;
                        (p.Child as TextBox).SelectionLength = (p.Child as TextBox).Text.Length;
                    }));
                }
            });
        }

        /// <summary>
        /// LostFocus event of the title TextBox.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The work is queued on the dispatcher, so it runs after the current key or focus
            // event has finished.
            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // Walks from the TextBox to its Popup and then to the Grid, taking the TextBlock
                // at index 0, the reverse of the path used when the editor opens.
                TextBlock tb = ((Grid)((Popup)((TextBox)sender).Parent).Parent).Children[0] as TextBlock;
                tb.Text = (sender as TextBox).Text;
                //force to refresh the Title
                (DataContext as Disc2DeviceVM).PlaybackController.OnPropertyChanged("CurrentTitle");

                ((Popup)((TextBox)sender).Parent).IsOpen = false;
                // The TextBlock hidden when editing started is shown again with the new text.
                tb.Visibility = Visibility.Visible;
            }));
        }

        /// <summary>
        /// SourceItemList_Loaded event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SourceItemList_Loaded(object sender, RoutedEventArgs e)
        {
            // If the selected row's container already exists, it takes focus on load so keyboard
            // shortcuts work without a first click.
            ListBoxItem selectedContainer = listViewControl.ItemContainerGenerator.ContainerFromItem(listViewControl.SelectedItem) as ListBoxItem;
            if (selectedContainer != null)
            {
                selectedContainer.Focus();
            }
        }

        /// <summary>
        /// SourceItemList_PreviewMouseLeftButtonDown event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SourceItemList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement maps the clicked element, for example a TextBlock inside a row,
            // to its ListBoxItem; clicks outside any row give null and are ignored.
            ListBoxItem item = ItemsControl.ContainerFromElement(listViewControl,
                               e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                item.Focus();
                Keyboard.Focus(item);
                // Focus and selection are both applied to the row from the preview phase of the
                // click.
                listViewControl.SelectedItem = listViewControl.ItemContainerGenerator.ItemFromContainer(item);
            }
        }

        /// <summary>
        /// Grid_MouseLeftButtonDown event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double click to play
            if (e.ClickCount == 2)
            {
                // A double click plays the view model's CurrentSourceItem; without a Disc2DeviceVM
                // DataContext nothing happens.
                var context = DataContext as Disc2DeviceVM;
                if (context != null)
                    context.PlaybackController.Play(context.CurrentSourceItem);
            }
        }

        /// <summary>
        /// listViewControl_KeyDown event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listViewControl_KeyDown(object sender, KeyEventArgs e)
        {
            // F2 opens the title editor of the selected row by routing into the click handler with
            // a null event.
            if (e.Key == Key.F2 && this.listViewControl.SelectedItem != null)
            {
                ListBoxItem lbi = this.listViewControl.ItemContainerGenerator.ContainerFromItem(this.listViewControl.SelectedItem) as ListBoxItem;
                if (lbi != null)
                {
                    // FindChild looks up the TextBlock named TitleBlock inside the row, and the
                    // click handler then applies the same 500 ms delay.
                    TextBlock_MouseLeftButtonDown(lbi.FindChild<TextBlock>("TitleBlock"), null);
                }
            }
            else if (e.Key == Key.Return && this.listViewControl.SelectedItem != null)
            {
                // Return plays the current item, like a double click on a row.
                var context = this.DataContext as Disc2DeviceVM;
                if (context != null)
                    context.PlaybackController.Play(context.CurrentSourceItem);
            }
        }
        /// <summary>
        /// TitleBox_Closed event
        /// Resume focus on listViewControl.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitleBox_Closed(object sender, EventArgs e)
        {
            // When the title popup closes, focus goes back to the selected row so arrow keys and
            // shortcuts keep working.
            ListBoxItem lbi = this.listViewControl.ItemContainerGenerator.ContainerFromItem(this.listViewControl.SelectedItem) as ListBoxItem;
            if (lbi != null)
            {
                lbi.Focus();
            }
        }

        /// <summary>
        /// Init the DPI of the screen.
        /// </summary>
        private void InitDPI()
        {
            // Graphics.FromHwnd with IntPtr.Zero gives a desktop GDI+ graphics object whose DpiX
            // and DpiY report the screen DPI; it is disposed right after reading.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiX = graphics.DpiX;
                dpiY = graphics.DpiY;
            }
        }

        /// <summary>
        /// DVD_BDControl_Loaded event, to set the column width.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DVD_BDControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Saved widths are applied as star values, so they act as proportions among the three
            // columns rather than fixed pixels, and only once the settings report IsLoaded.
            var viewModel = this.DataContext as Disc2DeviceVM;
            if (viewModel.Settings.VideoColumnsSettings.IsLoaded)
            {
                HeaderGrid.ColumnDefinitions[0].Width = new GridLength(viewModel.Settings.VideoColumnsSettings.TitleColumnWidth, GridUnitType.Star);
                HeaderGrid.ColumnDefinitions[1].Width = new GridLength(viewModel.Settings.VideoColumnsSettings.DurationColumnWidth, GridUnitType.Star);
                HeaderGrid.ColumnDefinitions[2].Width = new GridLength(viewModel.Settings.VideoColumnsSettings.LanguagesColumnWidth, GridUnitType.Star);
            }
        }

        /// <summary>
        /// PlayerContainer_SizeChanged event, refresh the disply area size of mplayer. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlayerContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The DPI is read once, on the first resize of the player container, and kept for
            // later resizes.
            if (this.isNeedInitDPI)
            {
                this.isNeedInitDPI = false;
                this.InitDPI();
            }

            // A container wider than 243:182 is fitted by height, otherwise by width. Example:
            // 800×400 has ratio 2.0, so the border becomes 400 high and about 534 wide.
            double defaultVideoRatio = minPlayerWidth / minPlayerHeight;
            if (e.NewSize.Width / e.NewSize.Height > defaultVideoRatio)
            {
                VideoPlayer.OuterBorder.Height = e.NewSize.Height;
                VideoPlayer.OuterBorder.Width = e.NewSize.Height * defaultVideoRatio;
            }
            else
            {
                VideoPlayer.OuterBorder.Width = e.NewSize.Width;
                VideoPlayer.OuterBorder.Height = e.NewSize.Width / defaultVideoRatio;
            }

            // Reposition runs after the border size is set, so it works with the new size.
            VideoPlayer.Reposition();

            Disc2DeviceVM videoVM = DataContext as Disc2DeviceVM;
            if (videoVM != null)
            {
                // SetDisplayArea receives device pixels: the host's size in device-independent
                // units is scaled by DPI/96. Example: at 144 DPI a host 400 units wide becomes 600
                // pixels.
                videoVM.PlaybackController.SetDisplayArea((int)(VideoPlayer.PlayerHost.ActualWidth * this.dpiX / 96), (int)(VideoPlayer.PlayerHost.ActualHeight *this.dpiY / 96));
            }
        }

        /// <summary>
        /// SizeChanged event of the control, shrinks the bottom row and widens the title column.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DVD_BDControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // heightPressure is how far MainGrid overflows its parent once row 1 has shrunk to its
            // MinHeight. Example: MainGrid 700, parent 650, row 1 at 220 with MinHeight 200 gives
            // 700 − 650 − 20 = 30, so row 3 loses 30.
            RowDefinition sourceListRow = MainGrid.RowDefinitions[1];
            double heightPressure = MainGrid.ActualHeight - (MainGrid.Parent as FrameworkElement).ActualHeight - (sourceListRow.ActualHeight - sourceListRow.MinHeight);
            if (heightPressure > 0)
            {
                double height = MainGrid.RowDefinitions[3].Height.Value - heightPressure;
                // Row 3 is only changed when the result stays positive; otherwise it keeps its
                // height.
                if (height > 0)
                    MainGrid.RowDefinitions[3].Height = new GridLength(height);
            }

            double gapWidth = e.NewSize.Width - e.PreviousSize.Width;
            // The first layout reports a previous width of 0, and growing from nothing is not
            // treated as a widening.
            if (e.PreviousSize.Width <= 0)
                return;

            if (gapWidth > 0)
            {
                // Only growth is handled: the title column's star value grows by the ratio of the
                // added pixels to its current pixel width. Example: star 2 at 300 px with 60 px
                // added gives 2 × 60 / 300 + 2 = 2.4.
                var newTitleWidth = HeaderGrid.ColumnDefinitions[0].Width.Value * gapWidth / HeaderGrid.ColumnDefinitions[0].ActualWidth + HeaderGrid.ColumnDefinitions[0].Width.Value;
                HeaderGrid.ColumnDefinitions[0].Width = new GridLength(newTitleWidth, GridUnitType.Star);

                (this.DataContext as Disc2DeviceVM).Settings.VideoColumnsSettings.TitleColumnWidth = newTitleWidth;
            }
        }

        /// <summary>
        /// Enables the TextBlock's tooltip only when its full text is wider than the width it got,
        /// so a text that does not fit can still be read.
        /// </summary>
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TextBlock textBlock = sender as TextBlock;

            if (textBlock == null) { return; }

            Typeface typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            FormattedText formattedText = new FormattedText(textBlock.Text, System.Globalization.CultureInfo.CurrentCulture, textBlock.FlowDirection, typeface, textBlock.FontSize, textBlock.Foreground);
            double w = formattedText.Width;
            // Rounding mirrors layout rounding, so a text that fits exactly is not counted as too
            // wide.
            if (textBlock.UseLayoutRounding) w = Math.Round(w);
            // The 0.0001 margin absorbs floating-point noise in the comparison.
            if (w - textBlock.ActualWidth > 0.0001d)
            {
                textBlock.SetValue(ToolTipService.IsEnabledProperty, true);
            }
            else
            {
                textBlock.SetValue(ToolTipService.IsEnabledProperty, false);
            }
        }
        /// <summary>
        /// Sort state shared by col_Click and sortColumns: the current sort key and whether the
        /// next sort on that key is descending.
        /// </summary>
        private bool sortedByDescending = false;
        private string sortProperty = string.Empty;

        #region 排序
        /// <summary>
        /// Each header Grid holds a plain Button at index 0 and a ToggleButton at index 1; clicking
        /// the Button unchecks and hides any other visible toggle and shows its Button again, then
        /// swaps this header to its ToggleButton and sorts.
        /// </summary>
        private void col_Click(object sender, RoutedEventArgs e)
        {

            foreach (var item in (((Grid)((System.Windows.Controls.Button)sender).Parent).Parent as Grid).Children)
            {
                if (item is Grid)
                {
                    if(((System.Windows.Controls.Primitives.ToggleButton)((Grid)item).Children[1]).Visibility==Visibility.Visible)
                    {
                        ((System.Windows.Controls.Primitives.ToggleButton)((Grid)item).Children[1]).IsChecked=false;
                        ((System.Windows.Controls.Primitives.ToggleButton)((Grid)item).Children[1]).Visibility =Visibility.Hidden;
                        ((System.Windows.Controls.Button)((Grid)item).Children[0]).Visibility =Visibility.Visible;
                    }
                }
            }
            ((System.Windows.Controls.Button)sender).Visibility = Visibility.Hidden;
            ((System.Windows.Controls.Primitives.ToggleButton)((Grid)((System.Windows.Controls.Button)sender).Parent).Children[1]).Visibility = Visibility.Visible;

            sortColumns(((Grid)((System.Windows.Controls.Button)sender).Parent).Children[1] as System.Windows.Controls.Primitives.ToggleButton, e);

        }

        private void sortColumns(object sender, RoutedEventArgs e)
        {
            // A new key resets the direction, so the first sort on a column is ascending and
            // repeated calls on the same key alternate.
            if (sortProperty != (sender as System.Windows.Controls.Primitives.ToggleButton).Tag.ToString())
            {
                sortedByDescending = false;
                sortProperty = (sender as System.Windows.Controls.Primitives.ToggleButton).Tag.ToString();
            }
            List<object> sortedList = null;
            if (sortedByDescending)
            {
                switch (sortProperty)
                {
                    case "Title":
                        // Only SourceItemVM entries are kept and cast to AggregateSourceItemVM for
                        // the key; every other entry is dropped from the sorted part.
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderByDescending(o => (o as AggregateSourceItemVM).Title).Select(o => o).ToList();
                        break;
                    case "Duration":
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderByDescending(o => (o as AggregateSourceItemVM).Duration).Select(o => o).ToList();
                        break;
                    case "SelectedLanguages":
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderByDescending(o => (o as AggregateSourceItemVM).Languages).Select(o => o).ToList();
                        break;
                }
                // The flag flips after each sort, so the next call on the same key sorts the other
                // way.
                sortedByDescending = false;
            }
            else
            {
                switch (sortProperty)
                {
                    case "Title":
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderBy(o => (o as AggregateSourceItemVM).Title).Select(o => o).ToList();
                        break;
                    case "Duration":
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderBy(o => (o as AggregateSourceItemVM).Duration).Select(o => o).ToList();
                        break;
                    case "SelectedLanguages":
                        sortedList = (this.DataContext as Disc2DeviceVM).SourceItemsWithRoot.Where(i => i is SourceItemVM).OrderBy(o => (o as AggregateSourceItemVM).Languages).Select(o => o).ToList();
                        break;
                }
                sortedByDescending = true;
            }
            // The Disc2DeviceVM itself is inserted as row 0, so it stays first whatever the sort
            // direction.
            sortedList.Insert(0, (this.DataContext as Disc2DeviceVM));
            // Assigning a fresh list rebuilds the row containers, which raises the generator
            // status change handled above.
            listViewControl.ItemsSource = sortedList;
           

        }
        #endregion
        #endregion


        #region INotifyPropertyChanged
        /// <summary>
        /// Starting with an empty delegate keeps PropertyChanged non-null, so OnPropertyChanged can
        /// raise it without a check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public void OnPropertyChanged(string info)
        {
             PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        #endregion

       

       
    }
    #endregion
}
