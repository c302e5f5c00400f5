using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.Carto;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
  /// <summary>
  /// COM-registered command that imports one map layer into a new database table.
  /// </summary>
  [Guid( "6A1E2F3B-8C4D-4E5F-9A7B-1C2D3E4F5A6B" )]
  [ComVisible( true )]
  public class ImportLayer : CommandBaseClass
  {
    private FeatureClassImportWindow _featureClassImportWindow;
    private FeatureClassEditViewModel _featureClassImportViewModel;
    private ImportWindow _importWindow;
    private ImportViewModel _importViewModel;

    public override void OnClick()
    {
      ShowFeatureClassImportWindow();
    }

    #region Properties

    public override string Message
    {
      get { return "Import Layer"; }
    }

    public override string Caption
    {
      get { return "&Import Layer"; }
    }

    public override bool Enabled
    {
      // Needs a feature layer in the map, and stays disabled once the evaluation period has elapsed.
      get { return ArcObjectsUtilitiesClass.CountGeoFeatureLayers( _app ) > 0 && !Licence.Instance.EvaluationTimeElapsed; }
    }

    #endregion Properties

    /// <summary>
    /// Opens the window that picks the layer and describes the new feature class, modal over the
    /// host's window.
    /// </summary>
    private void ShowFeatureClassImportWindow()
    {
      if( _app != null )
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();

          _featureClassImportWindow = new FeatureClassImportWindow();
          _featureClassImportViewModel = new FeatureClassEditViewModel( _app, WindowType.ImportLayer );
          _featureClassImportViewModel.CloseFeatureClassWindowEvent += CloseFeatureClassImportWindow;
          _featureClassImportWindow.DataContext = _featureClassImportViewModel;
          WindowInteropHelper helper = new WindowInteropHelper( _featureClassImportWindow );
          helper.Owner = new IntPtr( _app.hWnd );
          _featureClassImportWindow.ShowDialog();
        }
        catch( Exception ex )
        {
          MessageBox.Show( ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error );
        }
      }
    }

    /// <summary>
    /// Closes the feature class window; on OK (a feature class is given) the import runs while the
    /// import window, shown without blocking, reports its progress.
    /// </summary>
    private void CloseFeatureClassImportWindow( DbFeatureClass dbFClass, string originalName, IGeoFeatureLayer layer, bool addLayerToMap, ImportMethodEnum importMethod )
    {
      _featureClassImportViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassImportWindow;
      _featureClassImportWindow.Close();

      if( dbFClass != null )
      {
        try
        {
          _importWindow = new ImportWindow();
          _importViewModel = new ImportViewModel( _app, dbFClass, layer, addLayerToMap );
          _importViewModel.CloseImportWindowEvent += CloseImportWindow;
          _importWindow.DataContext = _importViewModel;
          WindowInteropHelper helper = new WindowInteropHelper( _importWindow );
          helper.Owner = new IntPtr( _app.hWnd );
          _importWindow.Show();
          _importViewModel.ImportLayer( _app, dbFClass, layer, addLayerToMap, importMethod );
        }
        catch( Exception ex )
        {
          MessageBox.Show( ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error );
        }
      }
    }

    private void CloseImportWindow()
    {
      _importViewModel.CloseImportWindowEvent -= CloseImportWindow;
      _importWindow.Close();
    }
  }
}
