/*
 * A COM-visible command that, when clicked, opens a modal feature class admin window over the host
 * application's window. Before opening, it reuses the last used connection file from settings only
 * if the file exists and its database passes the metadata table check; otherwise the view model is
 * given null. The view model's OK event is wired to a handler that unsubscribes itself and closes
 * the window. The command is disabled once the licence evaluation time has elapsed.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.IO;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
  [Guid( "4F9AC834-3D25-4AAB-9ABB-D545926C0CB1" )]
  [ComVisible( true )]
  public class FeatureClassAdmin : CommandBaseClass
  {
    private FeatureClassAdminWindow _featureClassesAdminWindow;
    private FeatureClassAdminViewModel _featureClassesAdminViewModel;

    /// <summary>
    /// Message is the caption with every ampersand removed, e.g. "Feature &amp;Class Admin" becomes
    /// "Feature Class Admin".
    /// </summary>
    private string _message = Resources.CommandCaptionFeatureClassAdmin.Replace( "&", string.Empty );

    public override void OnClick()
    {
      ShowFeatureClassesAdminWindow();
    }

    #region Properties

    public override string Message
    {
      get { return _message; }
    }

    public override string Caption
    {
      get { return Resources.CommandCaptionFeatureClassAdmin; }
    }

    public override bool Enabled
    {
      get { return !Licence.Instance.EvaluationTimeElapsed; }
    }

    #endregion Properties

    private void ShowFeatureClassesAdminWindow()
    {
      // When _app is null, clicking does nothing.
      if( _app != null )
      {
        try
        {
          ArcObjectsUtilitiesClass.ShowWaitCursor();

          // connection file
          ConnectionFile connectionFile = null;
          if( !string.IsNullOrEmpty( Settings.Default.LastUsedConnectionFile ) &&
            File.Exists( Settings.Default.LastUsedConnectionFile ) )
          {
            connectionFile = new ConnectionFile( Settings.Default.LastUsedConnectionFile );
            // make sure this file has the metadata table... if not we'll invalidate it so
            // the user is prompted to select a valid file.
            var db = DbFactory.CreateDb( connectionFile );
            try
            {
              // make sure Metadata table exists
              if( !GISquirrelUtilities.CheckMetadataTable( db, true ) )
              {
                // A failed metadata check drops the connection file, but the window still opens
                // with no connection.
                connectionFile = null;
              }
            }
            catch( Exception ex )
            {
              // something bad happened
              connectionFile = null;
              // Any error in the check is reported and the connection is dropped; the window still
              // opens afterwards.
              MessageBox.Show( ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error );
            }
          }

          _featureClassesAdminWindow = new FeatureClassAdminWindow();
          _featureClassesAdminViewModel = new FeatureClassAdminViewModel( _app, connectionFile );
          _featureClassesAdminViewModel.OkFeatureClassesAdminWindowEvent +=
            new FeatureClassAdminViewModel.OkFeatureClassesAdminWindowEventEventHandler( CloseFeatureClassesAdminWindow );
          _featureClassesAdminWindow.DataContext = _featureClassesAdminViewModel;
          WindowInteropHelper helper = new WindowInteropHelper( _featureClassesAdminWindow );
          // Setting the native owner to the host's window handle keeps the dialog above the host
          // application.
          helper.Owner = new System.IntPtr( _app.hWnd );
          // ShowDialog blocks until the window closes, either by the user or through
          // CloseFeatureClassesAdminWindow.
          _featureClassesAdminWindow.ShowDialog();
        }
        catch( Exception ex )
        {
          MessageBox.Show( ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error );
        }
      }
    }

    private void CloseFeatureClassesAdminWindow()
    {
      // A new delegate for the same target and method compares equal, so this removes the handler
      // added when the window was opened.
      _featureClassesAdminViewModel.OkFeatureClassesAdminWindowEvent -=
        new FeatureClassAdminViewModel.OkFeatureClassesAdminWindowEventEventHandler( CloseFeatureClassesAdminWindow );
      _featureClassesAdminWindow.Close();
    }

  }
}
