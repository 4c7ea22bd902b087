/*
 * Makes one column of a ListView's GridView fill the width the other columns leave, and recomputes
 * it on every size change of the ListView. The column is the last one when no predicate is given,
 * otherwise the first column the predicate accepts. Its width never drops below a minimum fixed in
 * the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace norveRio
{
    public class wListViewColumnResizer
    {
        private ListView listView;
        private double resizableColumnMinWidth;
        private Func<GridViewColumn, bool> isResizableColumn;
        private GridViewColumn lastColumn;

        /// <param name="resizableColumnMinWidth">(double.NaN, take the actual width as the min width), (-1, no width limit)</param>
        public wListViewColumnResizer(ListView listView, double resizableColumnMinWidth = double.NaN, Func<GridViewColumn, bool> isResizableColumn = null)
        {
            this.listView = listView;
            this.isResizableColumn = isResizableColumn;
            var columns = ((listView.View as GridView)?.Columns);
            if (isResizableColumn == null) { if (columns?.Count > 0) lastColumn = columns[columns.Count - 1]; }
            if (double.IsNaN(resizableColumnMinWidth))
            {
                var first = findResizableColumn();
                // With NaN, the chosen column's current Width becomes the minimum; an auto-sized
                // GridViewColumn has Width NaN, which the next check turns into 0.
                if (first != null) resizableColumnMinWidth = first.Width;
            }
            // Written as !(x >= 0) so that NaN as well as negatives such as -1 become 0, meaning
            // no limit.
            if (!(resizableColumnMinWidth >= 0)) resizableColumnMinWidth = 0;
            this.resizableColumnMinWidth = resizableColumnMinWidth;
            resize();
            listView.SizeChanged += resize;
        }

        public void resize(object sender = null, SizeChangedEventArgs e = null)
        {
            if (listView.ActualWidth <= 0) return; // * solve the problem when showing(created)
            var column = findResizableColumn();
            if (column == null) return;
            // A fixed 30 is reserved besides the other columns' actual widths. With a 500-wide
            // ListView and other columns of 100 and 120, the column gets 250, or the minimum if
            // that is larger.
            var w = (double)30;
            var columns = (listView.View as GridView)?.Columns;
            if (columns != null) for (int i = 0; i < columns.Count; i++) if (columns[i] != column) w += columns[i].ActualWidth;
            var t = listView.ActualWidth - w;
            if (t < resizableColumnMinWidth) t = resizableColumnMinWidth; // * limit column min-width
            column.Width = t;
        }

        private GridViewColumn findResizableColumn()
        {
            var columns = (listView.View as GridView)?.Columns;
            if (columns != null)
            {
                if (isResizableColumn == null)
                {
                    // The last column is cached on first use, so columns added later do not change
                    // which one is resized.
                    if (lastColumn == null && columns.Count > 0) lastColumn = columns[columns.Count - 1];
                    return lastColumn;
                }
                else foreach (var i in columns) if (isResizableColumn(i)) return i;
            }
            return null;
        }
    }
}
