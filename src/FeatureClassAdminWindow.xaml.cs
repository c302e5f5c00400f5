/*
 * Code-behind for the feature class list. Clicking a column header sorts the ListView by that
 * column's bound property, flips the direction on repeated clicks and shows an arrow template on
 * the active header. The last header and direction are kept in fields so the same sort is applied
 * again whenever the bound data is updated. Selection changes are passed to the
 * FeatureClassAdminViewModel through its ViewEvents method.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for FeatureClassAdminWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class FeatureClassAdminWindow : GISquirrelWindow
    {
        /// <summary>
        /// Null until the first sort. Together with _lastDirection it defines the sort applied
        /// again on data updates and the header that shows the arrow.
        /// </summary>
        GridViewColumnHeader _lastHeaderClicked = null;
        ListSortDirection _lastDirection = ListSortDirection.Ascending;

        public FeatureClassAdminWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sort the list view based on selected column
        /// </summary>
        private void ListViewFeatureClasses_Click(object sender, RoutedEventArgs e)
        {
            // Click events bubble up from inside the list, so any source other than a column
            // header is ignored.
            if (!(e.OriginalSource is GridViewColumnHeader))
                return;

            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            ListSortDirection direction = System.ComponentModel.ListSortDirection.Ascending;

            // The padding header fills the space to the right of the last column and has no
            // binding to sort by.
            if (headerClicked != null && !headerClicked.Role.Equals(GridViewColumnHeaderRole.Padding))
            {
                // Clicking the same header flips the direction; a different header always starts
                // ascending.
                if (headerClicked.Equals(_lastHeaderClicked))
                {
                    direction = (_lastDirection.Equals(System.ComponentModel.ListSortDirection.Ascending)) ?
                        System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
                }
                else
                {
                    direction = System.ComponentModel.ListSortDirection.Ascending;
                }

                // The sort key is the path of the column's DisplayMemberBinding, so every sortable
                // column must use a Binding there. For example, the path Name sorts by each item's
                // Name property.
                string sortBy = ((Binding)headerClicked.Column.DisplayMemberBinding).Path.Path;
                Sort(sortBy, direction);

                 if (direction.Equals(System.ComponentModel.ListSortDirection.Ascending))
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Reset header template.
                if (_lastHeaderClicked != null && !_lastHeaderClicked.Equals(headerClicked))
                {
                    // Only the previous header loses its arrow; the current one was just given its
                    // template above.
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }

        }

        /// <summary>
        /// Applies the stored sort again after the bound items change; nothing happens before the
        /// first header click.
        /// </summary>
        private void ListViewFeatureClasses_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (_lastHeaderClicked != null)
            {
                Sort(((Binding)_lastHeaderClicked.Column.DisplayMemberBinding).Path.Path, _lastDirection);
            }

        }

        /// <summary>
        /// Sorts the default collection view shared by everything bound to the same ItemsSource.
        /// Existing sort descriptions are cleared first, so only one key is ever active.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(ListViewFeatureClasses.ItemsSource);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        /// <summary>
        /// Make the data avilable to the data model
        /// </summary>
        private void ListViewFeatureClasses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView me = sender as ListView;
            // The view model receives the collection of selected items itself, or null when
            // nothing is selected.
            if (me.SelectedItems != null && me.SelectedItems.Count > 0)
            {
                ((FeatureClassAdminViewModel)this.DataContext).ViewEvents(this, _windowHandle, "SelectedFeatureClasses", me.SelectedItems);
            }
            else
            {
                ((FeatureClassAdminViewModel)this.DataContext).ViewEvents(this, _windowHandle, "SelectedFeatureClasses", null);
            }
        }
    }
}
