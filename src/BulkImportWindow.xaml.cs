/*
 * Code-behind for a window whose data grid lists datasets to import. It gives the grid
 * single-click editing and check boxes that toggle on a click or the space bar. Row headers show
 * an asterisk on the new-item row and a pencil while a row is being edited. The two header
 * templates are looked up once in the constructor and reused by the row events: BeginningEdit sets
 * the pencil, RowEditEnding clears it, and LoadingRow sets the asterisk. A flag is set when a
 * button cell is pressed and cleared when the next data row loads.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Seldanix.GISquirrel
{
	/// <summary>
    /// Interaction logic for BulkImportWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class BulkImportWindow : GISquirrelWindow
	{
        /// <summary>
        /// Header for the new-item placeholder row; it stays null if the resource is missing or is
        /// not a DataTemplate.
        /// </summary>
        private DataTemplate _asteriskTemplate;
        private DataTemplate _pencilTemplate;

        /// <summary>
        /// Set when a button cell is pressed and reset by LoadingRow on the next row that is not
        /// the placeholder.
        /// </summary>
        private bool _browsingDatasets = false;
		public BulkImportWindow()
		{
            this.InitializeComponent();
            object tryResource = TryFindResource("AsteriskTemplate");
            if (tryResource != null)
            {
                _asteriskTemplate = tryResource as DataTemplate;
            }
            tryResource = TryFindResource("PencilTemplate");
            if (tryResource != null)
            {
                _pencilTemplate = tryResource as DataTemplate;
            }
        }

        /// <summary>
        /// Turns one click into editing, because the preview event arrives before the grid handles
        /// the click. Cells that are read-only or already editing are left alone. Other cells are
        /// focused and selected, then BeginEdit is called, except that in full-row selection
        /// editing starts only when the click selects a row that was not already selected.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
            {
                if (!cell.IsFocused)
                {
                    // Focus makes this cell the grid's current cell, which is the cell BeginEdit
                    // opens.
                    cell.Focus();
                }
                DataGrid dataGrid = WpfHelpers.GetVisualParent<DataGrid>(cell);
                if (dataGrid != null)
                {
                    if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (!cell.IsSelected)
                        {
                            cell.IsSelected = true;
                        }
                        dataGrid.BeginEdit();
                    }
                    else
                    {
                        DataGridRow row = WpfHelpers.GetVisualParent<DataGridRow>(cell);
                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                            dataGrid.BeginEdit();
                        }
                    }
                }
            }
        }

        private void DataGridButtonCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _browsingDatasets = true;
        }

        /// <summary>
        /// The space bar released with a check box as the source flips it; keys that only move the
        /// focus leave it. A null IsChecked stays null, since negating a null bool? gives null.
        /// </summary>
        private void DataGridImportDatasets_KeyUp(object sender, KeyEventArgs e)
        {
            CheckBox checkBox = e.OriginalSource as CheckBox;
            if (checkBox != null && e.Key == Key.Space)
            {
                checkBox.IsChecked = !checkBox.IsChecked;
            }
        }

        /// <summary>
        /// Any mouse button released on a check box flips it; a null IsChecked stays null.
        /// </summary>
        private void DataGridImportDatasets_MouseUp(object sender, MouseButtonEventArgs e)
        {
            CheckBox checkBox = e.OriginalSource as CheckBox;
            if (checkBox != null)
            {
                checkBox.IsChecked = !checkBox.IsChecked;
            }
        }

        // The next 5 event handlers are for handling the pencil icon in the upper-left corner of the data grid.
        private void DataGridImportDatasets_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            try
            {
                DataGrid dgd = sender as DataGrid;
                System.ComponentModel.IDataErrorInfo rowSource = dgd.DataContext as System.ComponentModel.IDataErrorInfo;
                // Only when the bound source reports an error and there are rows does the grid
                // scroll to the last item and then back to the first, ending at the top. Any
                // exception, such as one from a null sender or data context, is discarded.
                if (dgd.Items.Count > 0 &&
                    rowSource != null && !string.IsNullOrEmpty(rowSource.Error))
                {

                    dgd.ScrollIntoView(dgd.Items[dgd.Items.Count - 1]);
                    dgd.ScrollIntoView(dgd.Items[0]);
                }
            }
            catch
            { }
        }

        private void DataGridImportDatasets_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // UpdateLayout makes the new header draw at once rather than on the next layout pass.
            e.Row.HeaderTemplate = _pencilTemplate;
            e.Row.UpdateLayout();
        }

        private void DataGridImportDatasets_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // The placeholder is the empty row the grid shows for adding a new item.
            if (e.Row.Item == CollectionView.NewItemPlaceholder)
            {
                e.Row.HeaderTemplate = _asteriskTemplate;
                e.Row.UpdateLayout();
            }
            else
            {
                if (_browsingDatasets)
                {
                    _browsingDatasets = false;
                }
            }
        }

        private void DataGridImportDatasets_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Runs whether the edit is committed or cancelled, so the pencil is removed in both
            // cases.
            e.Row.HeaderTemplate = null;
        }

        /// <summary>
        /// Enter on a row that is not in edit mode starts editing the grid's current cell; other
        /// keys are ignored here.
        /// </summary>
        private void DataGridImportDatasets_Row_KeyDown(object sender, KeyEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            switch (e.Key)
            {
                case Key.Enter:
                    if (row != null && !row.IsEditing)
                    {
                        this.DataGridImportDatasets.BeginEdit();
                    }
                    break;
            }
        }
        
	}
}
