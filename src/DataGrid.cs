/*
 * Chooses the DataTemplate for the dataset and spatial reference browse cells of the bulk import
 * grid, and sets the header of the row that holds the cell as a side effect. A row whose item is a
 * BulkImportViewModel.ImportDataset gets the browse button template, with a pencil header while
 * editing and no header otherwise. Any other item, null included, gets the new-row template and an
 * asterisk header.
 */
namespace Seldanix.GISquirrel {
    using System.Windows;

    using System.Windows.Controls;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public class DataGridBrowseDatasetButtonTemplateSelector : System.Windows.Controls.DataTemplateSelector {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            var feContainer = container as FrameworkElement;
            // The containing row comes from GetVisualParent on the cell container and can be null,
            // so each header assignment checks it first.
            var dataGridRow = feContainer.GetVisualParent<DataGridRow>();

            if (item != null && item is BulkImportViewModel.ImportDataset) {
                if (dataGridRow != null)
                    dataGridRow.HeaderTemplate = dataGridRow.IsEditing ? dataGridRow.TryFindResource("PencilTemplate") as DataTemplate : null;            

                // The template is looked up from the cell container, so the resource must be
                // reachable from the cell's place in the element tree.
                return feContainer.TryFindResource("BrowseDatasetButtonTemplate") as DataTemplate;
            }

            if (dataGridRow != null)
                dataGridRow.HeaderTemplate = feContainer.TryFindResource("AsteriskTemplate") as DataTemplate;

            return feContainer.TryFindResource("NewRowBrowseDatasetButtonTemplate") as DataTemplate;
        }
    }

    [ComVisible(false)]
    public class DataGridBrowseSpatialReferenceButtonTemplateSelector : System.Windows.Controls.DataTemplateSelector {
        /// <summary>
        /// Uses the same row and header rules as the dataset selector above, and returns the
        /// spatial reference button templates instead.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            FrameworkElement feContainer = container as FrameworkElement;
            DataGridRow dataGridRow = feContainer.GetVisualParent<DataGridRow>();
            if(item != null && item is BulkImportViewModel.ImportDataset) {
                if (dataGridRow != null) {
                    dataGridRow.HeaderTemplate = dataGridRow.IsEditing ? dataGridRow.TryFindResource("PencilTemplate") as DataTemplate : null;
                }             
                return feContainer.TryFindResource("BrowseSpatialReferenceButtonTemplate") as DataTemplate;
            }
            if (dataGridRow != null)
                dataGridRow.HeaderTemplate = feContainer.TryFindResource("AsteriskTemplate") as DataTemplate;

            return feContainer.TryFindResource("NewRowBrowseSpatialReferenceButtonTemplate") as DataTemplate;
        }
    }
}
