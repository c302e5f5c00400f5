/*
 * Opens a modal bulk-import window when the command is clicked. When that window's view model
 * raises its close event with the chosen datasets, the handler closes the window and imports each
 * dataset through a single ImportViewModel. The import happens in the close handler, not in
 * ShowBulkImportWindow, so the subscription made before ShowDialog is what links the two steps.
 * Errors gathered across all imports are shown together in one message window; if there are none,
 * a completion box appears.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    [Guid("93CA79C6-D1EF-4078-AC6B-DA0E7C1EF6CE")]
    [ComVisible(true)]
    public class BulkImport : CommandBaseClass
    {
        /// <summary>
        /// Kept as fields so the close handler can unsubscribe from and close the same instances
        /// that ShowBulkImportWindow created.
        /// </summary>
        private BulkImportWindow _bulkImportWindow;
        private BulkImportViewModel _bulkImportViewModel;
        private ImportViewModel _importWindowViewModel;

        public override void OnClick()
        {
            ShowBulkImportWindow();
        }

        public override string Message
        {
            get
            {
                return Enabled ? "Bulk Import" : "Bulk Import (a licence is required for this command to be enabled)";
            }
        }

        public override string Caption
        {
            get { return "&Bulk Import"; }
        }

        public override bool Enabled
        {
            get
            {
                // The command is enabled only while the licence reports at least one seat, and
                // Message picks its text from the same test.
                return Licence.Instance.Seats > 0;
            }
        }

        private void ShowBulkImportWindow()
        {
            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    
                    _bulkImportWindow = new BulkImportWindow();
                    _bulkImportViewModel = new BulkImportViewModel(_app);
                    // Subscribed before ShowDialog, which does not return until the window closes;
                    // this handler is the only path to the import.
                    _bulkImportViewModel.CloseBulkImportWindowEvent += CloseBulkImportWindow;
                    _bulkImportWindow.DataContext = _bulkImportViewModel;
                    // Gives the WPF dialog the host application's window handle as its native
                    // owner.
                    var owner = new WindowInteropHelper(_bulkImportWindow) {Owner = new IntPtr(_app.hWnd)};
                    _bulkImportWindow.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    // Exceptions whose Source is PresentationFramework are dropped without a
                    // message; any other is shown as an error box.
                    if (ex.Source != "PresentationFramework")
                        MessageBox.Show(ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CloseBulkImportWindow(List<BulkImportViewModel.ImportDataset> importLayers)
        {
            // Unsubscribed first so this view model cannot call the handler again.
            if (_bulkImportViewModel != null)
                _bulkImportViewModel.CloseBulkImportWindowEvent -= CloseBulkImportWindow;

            if (_bulkImportWindow != null)
                _bulkImportWindow.Close();

            // A null or empty list means there is nothing to import, so the window is only closed.
            if (importLayers != null && importLayers.Any())
            {
                try
                {
                    // Only the first dataset is used to construct the view model; every dataset,
                    // the first included, is still imported by the ForEach below.
                    _importWindowViewModel = new ImportViewModel(_app, importLayers.First().FeatureClass,
                                                                 importLayers.First().Layer,
                                                                 importLayers.First().AddToMap);

                    // Reset so only errors from this run are reported.
                    _importWindowViewModel.ErrorList = new List<string>();
                    importLayers.ForEach(il => _importWindowViewModel.ImportLayer(_app, il.FeatureClass, il.Layer, il.AddToMap, il.ImportMethod, true, true));

                    if(_importWindowViewModel.ErrorList != null && _importWindowViewModel.ErrorList.Any())
                        ShowMessageWindow.RaiseMessageWindow(String.Join("\n", _importWindowViewModel.ErrorList.ToArray()), Properties.Resources.ApplicationName, _app, null);
                    else
                        MessageBox.Show("Import complete.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (System.Exception ex)
                {
                    // An exception thrown by ImportLayer stops ForEach, so later datasets are
                    // skipped and the errors collected so far are not shown.
                    MessageBox.Show(ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
