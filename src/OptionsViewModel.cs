/*
 * View model for the options dialog. Its properties read and write Properties.Settings.Default
 * directly, so edits take effect in memory at once. The private fields capture the four settings
 * when the view model is created. Ok writes the current values to disk and calls Close(true);
 * Cancel copies the captured values back and calls Close(false). Close is a plain delegate field
 * that the owning code assigns.
 */
using System.Windows.Input;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using System;

namespace Seldanix.GISquirrel
{
    public class OptionsViewModel : ViewModelBase
    {
        public override string WindowTitle {
            get { return _displayName; }
        }

        /// <summary>
        /// Fills the application name into the resource's format string to build the window title.
        /// </summary>
        private string _displayName = string.Format(Properties.Resources.OptionsWindowDisplayName, Properties.Resources.ApplicationName);
        /// <summary>
        /// These snapshots are taken at construction and never updated by the setters; they only
        /// serve to undo changes on Cancel.
        /// </summary>
        private bool _maintainOgcMetadata = Properties.Settings.Default.MaintainOgcMetadata;
        private bool _idColumnNameDefaultToDb = Properties.Settings.Default.IdColumnNameDefaultToDb;
        private bool _preserveIdentifierCase = Properties.Settings.Default.PreserveIdentifierCase;
        private int _commandTimeout = Properties.Settings.Default.CommandTimeout;

        public bool MaintainOgcMetadata {
            get {
                return Properties.Settings.Default.MaintainOgcMetadata;
            }
            set {
                Properties.Settings.Default.MaintainOgcMetadata = value;
            }
        }

        public bool IdColumnNameDefaultToDb
        {
            get
            {
                return Properties.Settings.Default.IdColumnNameDefaultToDb;
            }
            set
            {
                Properties.Settings.Default.IdColumnNameDefaultToDb = value;
            }
        }

        public bool PreserveIdentifierCase {
            get {
                return Properties.Settings.Default.PreserveIdentifierCase;
            }
            set {
                Properties.Settings.Default.PreserveIdentifierCase = value;
            }
        }

        public int CommandTimeout {
            get {
                return Properties.Settings.Default.CommandTimeout;
            }
            set {
                Properties.Settings.Default.CommandTimeout = value;
            }
        }

        private ICommand _okCommand;
 
        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(this.OkCommandClick);
                }
                return _okCommand;
            }

        }
        
        /// <summary>
        /// Settings.Save persists every current setting, including any changed elsewhere since the
        /// last save.
        /// </summary>
        private void OkCommandClick(object param)
        {
            // Save the settings
            Properties.Settings.Default.Save();

            // Tell the dialog to close
            if (Close != null) Close(true);
        }

        internal CloseDelegate Close;
        internal delegate void CloseDelegate(bool save);

       
        private  ICommand _cancelCommand;
 
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(this.CancelCommandClick);
                }
                return _cancelCommand;
            }

        }
        
        private void CancelCommandClick(object param)
        {
            // The snapshot is restored before closing, so no edit made in the dialog survives in
            // memory; nothing is written to disk.
            RestoreSettings();
            // Tell the dialog to close
            if (Close != null) Close(false);
        }

        /// <summary>
        /// Restores the settings to their saved values
        /// </summary>
        private void RestoreSettings()
        {
            Properties.Settings.Default.MaintainOgcMetadata = _maintainOgcMetadata;
            Properties.Settings.Default.IdColumnNameDefaultToDb = _idColumnNameDefaultToDb;
            Properties.Settings.Default.PreserveIdentifierCase = _preserveIdentifierCase;
            Properties.Settings.Default.CommandTimeout = _commandTimeout;
        }
    }
}
