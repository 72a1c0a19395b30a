/*
 * Shows a path shortened to fit the control's width. It keeps the last two segments and drops
 * directory segments from the end of the leading part, putting an ellipsis segment in their place.
 * The text is recomputed whenever Path changes and whenever the control resizes. Each candidate is
 * measured as FormattedText in the first typeface of the control's font and must be narrower than
 * the actual width minus a 15-unit margin.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Disc2Device.Controls
{
    /// <summary>
    /// A <see cref="TextBlock"/> that trims a path with ellipses.
    /// </summary>
    public class PathTrimmingTextBlock : TextBlock, INotifyPropertyChanged
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern bool PathCompactPathEx([Out] StringBuilder pszOut, string szPath, int cchMax, int dwFlags);

        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register(nameof(Path),
                typeof(string),
                typeof(PathTrimmingTextBlock),
                new UIPropertyMetadata(string.Empty, HandleTextPropertyChanged));

        public PathTrimmingTextBlock()
        {
            this.SizeChanged += PathTrimmingTextBlock_SizeChanged;
        }

        public string Path
        {
            get => (string)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        protected static void HandleTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Call the text property changed handler so we can calculate the trimmed output
            if (d is PathTrimmingTextBlock tb)
            {
                // Text is overwritten from Path, so a value set on Text directly lasts only until
                // the next Path change or resize.
                tb.Text = tb.GetTrimmedPath((string)e.NewValue);
            }
        }

        private void PathTrimmingTextBlock_SizeChanged(object sender, SizeChangedEventArgs e) => Text = GetTrimmedPath(Path);

        private string GetTrimmedPath(string path)
        {
            // Before the first layout ActualWidth is zero, so the text stays empty until the
            // SizeChanged handler computes it again.
            if (string.IsNullOrEmpty(path) || ActualWidth <= 0) return string.Empty;

            // Only needing to trim paths, so return the input path if it only contains 1 segment
            if (path.Where(o => o == System.IO.Path.DirectorySeparatorChar ||
                                o == System.IO.Path.AltDirectorySeparatorChar).Count() < 2)
            {
                // With fewer than two separators, as in C:\file.txt, there is no directory to
                // shorten.
                return path;
            }

            // Does the path already fit in the available space
            var ft = new FormattedText(path, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, FontFamily.GetTypefaces().First(), FontSize, Foreground);

            if (ft.Width < ActualWidth - 15)
            {
                return path;
            }

            // Split the path
            string fileName = System.IO.Path.GetFileName(path);
            string directory = System.IO.Path.GetDirectoryName(path);

            int segmentCount = 2;

            // The split is on backslash only, so a path that uses only forward slashes keeps the
            // GetFileName and GetDirectoryName values. Otherwise C:\a\b\c\d.txt gives the tail
            // c\d.txt and the head C:\a\b.
            string[] pathParts = path.Split('\\');
            if (pathParts.Count() >= 2)
            {
                fileName = pathParts[pathParts.Count() - 2] + '\\' + pathParts[pathParts.Count() - 1];
                directory = string.Join("\\", pathParts, 0, pathParts.Count() - segmentCount);
            }

            bool fits;
            do
            {
                // Each failed try drops the last segment of the head: C:\a\b\...\c\d.txt, then
                // C:\a\...\c\d.txt, then C:\...\c\d.txt.
                ft = new FormattedText($"{directory}\\...\\{fileName}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, FontFamily.GetTypefaces().First(), FontSize, Foreground);
                fits = ft.Width < ActualWidth - 15;

                if (!fits)
                {
                    int index = directory.LastIndexOf("\\");
                    directory = index >= 0 ? directory.Substring(0, index) : "";

                    // If directory has been shortened as much as possible, just return the filename
                    if (directory.Length == 0)
                    {
                        // Once no backslash is left the head becomes empty and only the
                        // two-segment tail is returned, even if the tail itself is too wide.
                        return fileName;
                    }
                }
            }
            while (!fits);

            return $"{directory}\\...\\{fileName}";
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

        #endregion

    }
}
