/*
 * Shows modal WPF dialogs for choosing a database type and then connecting to SQL Server or
 * PostgreSQL. Each Get method resets a static result, opens its dialog and returns whatever the
 * view model's close handler stored while ShowDialog was running. The close handlers unsubscribe,
 * close the window, store the result and reset the cursor set by the show method. All state is
 * static, so every call shares the same fields. Any exception while showing a dialog is swallowed,
 * leaving the reset value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal static class SelectDatabase
    {
        private static SelectDatabaseTypeWindow _selectDbTypeWindow;
        private static SelectDatabaseTypeViewModel _selectDbTypeViewModel;
        /// <summary>
        /// Written by CloseSelectDatabaseTypeWindow and read by GetDatabaseType after ShowDialog
        /// returns.
        /// </summary>
        private static DatabaseType _dbType;

        /// <summary>
        /// Written by either connection close handler.
        /// </summary>
        private static ConnectionFile _connFile;

        private static ConnectMssqlWindow _connectMssqlWin;
        private static ConnectMssqlViewModel _connectMssqlViewModel;

        private static ConnectPgsqlWindow _connectPgsqlWin;
        private static ConnectPgsqlViewModel _connectPgsqlViewModel;

        internal static DatabaseType GetDatabaseType(IApplication app, Window owningWindow, IntPtr owner)
        {
            // Reset so that unless the close handler runs, the caller gets Unknown.
            _dbType = DatabaseType.Unknown;

            ShowSelectDatabaseTypeWindow(app, owningWindow, owner);

            return _dbType;
        }

        /// <summary>
        /// Both SQL Server types use the same connection dialog; any other type returns null
        /// without showing one.
        /// </summary>
        internal static ConnectionFile GetDatabaseConnection(IApplication app, DatabaseType dbType, Window owningWindow, IntPtr owner)
        {
            _connFile = null;

            switch (dbType)
            {
                case DatabaseType.MssqlSpatial:
                case DatabaseType.MssqlNonSpatial:
                    ShowConnectMssqlWindow(app, owningWindow, owner);
                    break;
                case DatabaseType.PostGis:
                    ShowConnectPgsqlWindow(app, owningWindow, owner);
                    break;
                default:
                    return null;
            }

            // Holds whatever the close handler stored, or null if it never ran.
            return _connFile;
        }

        private static void ShowSelectDatabaseTypeWindow(IApplication app, Window owningWindow, IntPtr owner)
        {
            if (app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();

                    _selectDbTypeWindow = new SelectDatabaseTypeWindow();
                    _selectDbTypeViewModel = new SelectDatabaseTypeViewModel();
                    _selectDbTypeViewModel.CloseWindow += CloseSelectDatabaseTypeWindow;
                    _selectDbTypeWindow.DataContext = _selectDbTypeViewModel;
                    // The native owner is the given handle when non-zero, otherwise the
                    // application's window; a WPF owner window, when passed, is set as well.
                    var wndOwner = new System.Windows.Interop.WindowInteropHelper(_selectDbTypeWindow)
                                     {Owner = owner.Equals(IntPtr.Zero) ? new IntPtr(app.hWnd) : owner};
                    if (owningWindow != null)
                        _selectDbTypeWindow.Owner = owningWindow;
                    _selectDbTypeWindow.ShowDialog();
                }
                catch
                {
                    
                }
            }
        }

        /// <summary>
        /// Unsubscribes before closing, so the handler is not left attached to this view model.
        /// </summary>
        private static void CloseSelectDatabaseTypeWindow(DatabaseType dbType)
        {
            _selectDbTypeViewModel.CloseWindow -= CloseSelectDatabaseTypeWindow;
            _selectDbTypeWindow.Close();

            _dbType = dbType;

            // Restores the cursor that was set to waiting when the dialog opened.
            ArcObjectsUtilitiesClass.ShowDefaultCursor();
        }

        private static void ShowConnectMssqlWindow(IApplication app, Window owningWindow, IntPtr owner)
        {
            if (app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();

                    _connectMssqlWin = new ConnectMssqlWindow();
                    // Unlike the PostgreSQL view model, this one is given the application.
                    _connectMssqlViewModel = new ConnectMssqlViewModel(app);
                    _connectMssqlViewModel.CloseConnectMssqlWindowEvent += CloseConnectMssqlWindow;
                    _connectMssqlWin.DataContext = _connectMssqlViewModel;
                    var wndOwner = new System.Windows.Interop.WindowInteropHelper(_connectMssqlWin)
                    {
                        Owner = (owner != IntPtr.Zero ? owner : new IntPtr(app.hWnd))
                    };

                    if(owningWindow != null)
                        _connectMssqlWin.Owner = owningWindow;
                    _connectMssqlWin.ShowDialog();
                }
                catch
                {

                }
            }
        }

        private static void CloseConnectMssqlWindow(ConnectionFile connFile)
        {
            _connectMssqlViewModel.CloseConnectMssqlWindowEvent -= CloseConnectMssqlWindow;
            _connectMssqlWin.Close();
            // Cleared so the next call builds a new window and view model.
            _connectMssqlWin = null;
            _connectMssqlViewModel = null;

            _connFile = connFile;

            ArcObjectsUtilitiesClass.ShowDefaultCursor();
        }

        private static void ShowConnectPgsqlWindow(IApplication app, Window owningWindow, IntPtr owner)
        {
            if (app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();

                    _connectPgsqlWin = new ConnectPgsqlWindow();
                    _connectPgsqlViewModel = new ConnectPgsqlViewModel();
                    _connectPgsqlViewModel.CloseConnectPgsqlWindowEvent += CloseConnectPgsqlWindow;
                    _connectPgsqlWin.DataContext = _connectPgsqlViewModel;
                    var wndOwner = new System.Windows.Interop.WindowInteropHelper(_connectPgsqlWin)
                    {
                        Owner = (owner != IntPtr.Zero ? owner : new IntPtr(app.hWnd))
                    };
                    
                    if (owningWindow != null)
                        _connectPgsqlWin.Owner = owningWindow;
                    _connectPgsqlWin.ShowDialog();
                }
                catch
                {

                }
            }
        }

        private static void CloseConnectPgsqlWindow(ConnectionFile connFile)
        {
            _connectPgsqlViewModel.CloseConnectPgsqlWindowEvent -= CloseConnectPgsqlWindow;
            _connectPgsqlWin.Close();
            _connectPgsqlWin = null;
            _connectPgsqlViewModel = null;

            _connFile = connFile;

            IMouseCursor mc = new MouseCursorClass();
            // Resets the cursor through IMouseCursor directly, where the other close handlers use
            // ArcObjectsUtilitiesClass.
            mc.SetCursor(0);
        }
    }
}
