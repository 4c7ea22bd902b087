/*
 * Sorts a ListView's items by rebuilding its SortDescriptions on each call. A fixed list of Sort
 * entries supplies the base order, a click on a column header sorts by that header's string Tag,
 * and refresh reapplies the last tag or a new one. Descriptions come in this order: high-priority
 * entries, then the tag's properties, then the remaining entries the tag does not name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace norveRio
{
    public class wListViewColumnSorter
    {
        private ListSortDirection defaultDirection;
        private string lastTag;
        private ListView listView;
        private Sort[] sorts;

        public wListViewColumnSorter(ListView listView, ListSortDirection defaultDirection, ListSortDirection propertyDirection, params string[] propertyNames)
        {
            this.listView = listView;
            this.defaultDirection = defaultDirection;
            sorts = propertyNames.Select(i => new Sort(i, propertyDirection)).ToArray();
            initialize();
        }

        public wListViewColumnSorter(ListView listView, ListSortDirection defaultDirection, params Sort[] sorts)
        {
            this.listView = listView;
            this.defaultDirection = defaultDirection;
            this.sorts = sorts;
            initialize();
        }

        private void initialize()
        {
            var columns = (listView.View as GridView)?.Columns;
            // Only headers that are GridViewColumnHeader objects get the click handler; the
            // default order is applied at once.
            if (columns != null) foreach (var i in columns) (i.Header as GridViewColumnHeader)?.AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(columnHeaderClick));
            sort();
        }

        private void columnHeaderClick(object sender, RoutedEventArgs e)
        {
            var tag = (sender as GridViewColumnHeader)?.Tag as string;
            // A header without a string Tag yields null, which restores the order built from sorts
            // alone.
            sort(lastTag = tag);
        }

        public void refresh()
        {
            sort(lastTag);
        }

        public void refresh(string tag)
        {
            sort(lastTag = tag);
        }

        private void sort(string tag = null /* property name, or multiple property names separated with '/'. For descending direction, add a '-' prefix. For example, "-A/B/-C" */)
        {
            // Example: with sorts *Group ascending, Name ascending and Size descending,
            // defaultDirection ascending and tag "-Size/Date", the result is Group asc, Size desc,
            // Date asc, Name asc; Size is left out of the final pass because the tag names it.
            listView.Items.SortDescriptions.Clear();

            // sorts that have higher priority
            foreach (var i in sorts) if (i.isHighPriority) listView.Items.SortDescriptions.Add(new SortDescription(i.propertyName.Substring(1), i.direction));

            // sorts based on parameter tag
            string[] sortedTags = null;
            if (tag != null)
            {
                sortedTags = tag.Split('/');
                foreach (var tagName in sortedTags)
                {
                    // A leading '-' asks for descending order. Otherwise a tag property listed in
                    // sorts uses that sort's direction; any other uses defaultDirection.
                    var propertyName = tagName.TrimStart('-');
                    // Tag names are matched against Sort entries by exact, case-sensitive
                    // comparison.
                    var i = sorts.FirstOrDefault(i2 => i2.propertyName == propertyName);
                    if (propertyName != tagName) listView.Items.SortDescriptions.Add(new SortDescription(propertyName, ListSortDirection.Descending));
                    else if (i != null) listView.Items.SortDescriptions.Add(new SortDescription(i.propertyName, i.direction));
                    else listView.Items.SortDescriptions.Add(new SortDescription(propertyName, defaultDirection));
                }
            }

            // sorts that are not in parameter tag
            foreach (var i in sorts) if (!i.isHighPriority) if (sortedTags == null || sortedTags.FirstOrDefault(i2 => i2.TrimStart('-') == i.propertyName) == null) listView.Items.SortDescriptions.Add(new SortDescription(i.propertyName, i.direction));
        }

        public class Sort
        {
            public string propertyName;
            public ListSortDirection direction;

            public Sort(string propertyName, ListSortDirection direction)
            {
                this.direction = direction;
                this.propertyName = propertyName;
            }

            /// <summary>
            /// A null name counts as not high priority.
            /// </summary>
            public bool isHighPriority { get { return propertyName?.StartsWith("*") ?? false; } }

            public override string ToString()
            {
                // Formats an entry as, for example, "[Name] Ascending".
                return string.Format("[{0}] {1}", propertyName, direction);
            }
        }
    }
}
