/*
 * Resizes star-sized Grid columns by moving star weight between them. Pixel amounts are turned
 * into star units using each column's ratio of Width.Value to ActualWidth. AdjustColumnWidth
 * handles two cases: a column that shrinks hands its freed weight to its right neighbour, and a
 * column that grows takes the missing pixels from the other column with the most room above its
 * MinWidth. recalculateWidthOfOtherColumns takes from one such donor. If that donor reaches its
 * MinWidth, it recurses to the next donor until the amount is covered or no donor is left.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Disc2Device.Helper
{
    public static class HeaderColumnResizing
    {
        /// <summary>
        /// width is the pixel amount to take from column columnNo and give to adjustedColumnNo.
        /// Example: a donor at 2* rendered as 400 px with width 100 gives widthToRemove = 100*2/400
        /// = 0.5 star.
        /// </summary>
        public static void recalculateWidthOfOtherColumns(ColumnDefinitionCollection collection, double width, int adjustedColumnNo, int columnNo)
        {
            double widthToRemove = (width * collection[columnNo].Width.Value / collection[columnNo].ActualWidth);

            // When the donor can give the whole amount and still stay above its MinWidth, the
            // transfer is a straight move of widthToRemove star.
            if (width < collection[columnNo].ActualWidth - collection[columnNo].MinWidth)
            {
                collection[columnNo].Width = new GridLength(collection[columnNo].Width.Value - widthToRemove, GridUnitType.Star);
                collection[adjustedColumnNo].Width = new GridLength(collection[adjustedColumnNo].Width.Value + widthToRemove, GridUnitType.Star);
            }
            else
            {
                // Otherwise the donor is set to the star value that matches its MinWidth, and the
                // recipient gains exactly the star weight the donor lost, so the total star weight
                // stays the same. Example: a 2* donor at 400 px with MinWidth 100 becomes
                // 100*2/400 = 0.5*, and the recipient gains 1.5*.
                double oldStarWidth = collection[columnNo].Width.Value;
                collection[columnNo].Width = new GridLength(collection[columnNo].MinWidth * collection[columnNo].Width.Value / collection[columnNo].ActualWidth, GridUnitType.Star);
                collection[adjustedColumnNo].Width = new GridLength(collection[adjustedColumnNo].Width.Value + oldStarWidth - collection[columnNo].Width.Value, GridUnitType.Star);

                try
                {
                    // ActualWidth only changes on the next layout pass, so it still holds the
                    // widths from before this call, and columnNo, just cut to MinWidth, is left out.
                    // First throws InvalidOperationException when no column has slack, and the
                    // catch below ends the recursion.
                    ColumnDefinition column = collection.Where(col => col != collection[adjustedColumnNo] && col != collection[columnNo] && col.ActualWidth - col.MinWidth > 0).OrderByDescending(col => col.ActualWidth - col.MinWidth).Select(col => col).First();
                    // Asks the next donor for the remainder, which is width minus the pixels this
                    // donor could give. Example: with width 350 and a donor that had 300 px above
                    // its MinWidth, 50 px is requested next.
                    if (column != null)
                        recalculateWidthOfOtherColumns(collection, width - (collection[columnNo].ActualWidth - collection[columnNo].MinWidth), adjustedColumnNo, collection.IndexOf(column));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        public static void AdjustColumnWidth(ColumnDefinitionCollection collection, int columnNo, double adjustedWidth)
        {
            // When shrinking, the new star value is adjustedWidth scaled by the column's
            // star-per-pixel ratio, and the difference goes to columnNo + 1. That index must
            // therefore exist.
            if (adjustedWidth < collection[columnNo].ActualWidth)
            {
                double width = (adjustedWidth * collection[columnNo].Width.Value / collection[columnNo].ActualWidth);

                collection[columnNo + 1].Width = new GridLength(collection[columnNo + 1].Width.Value + (collection[columnNo].Width.Value - width), GridUnitType.Star);
                collection[columnNo].Width = new GridLength(width, GridUnitType.Star);
            }
            else
            {
                try
                {
                    // When growing, the donor is the column other than columnNo with the most room
                    // above its MinWidth, and the pixels needed are adjustedWidth minus the
                    // current ActualWidth. If no column has room, First throws and the catch
                    // leaves all widths unchanged.
                    ColumnDefinition column = collection.Where(col => col != collection[columnNo] && col.ActualWidth - col.MinWidth > 0).OrderByDescending(col => col.ActualWidth - col.MinWidth).Select(col => col).First();
                    if(column != null)
                       recalculateWidthOfOtherColumns(collection, adjustedWidth - collection[columnNo].ActualWidth, columnNo, collection.IndexOf(column));
                }
                catch(InvalidOperationException)
                {
                    return;
                }
            }
        }
    }
}
