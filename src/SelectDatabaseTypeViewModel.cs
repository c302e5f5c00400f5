using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// View model of the database type picker. OK raises CloseWindow with the chosen type, Cancel
    /// with DatabaseType.Unknown.
    /// </summary>
    [ComVisible(false)]
    internal class SelectDatabaseTypeViewModel : ViewModelBase
    {
        #region Fields

        internal delegate void CloseWindowEventHandler(DatabaseType dbType);
        internal event CloseWindowEventHandler CloseWindow;

        /// <summary>
        /// The types that have a connection dialog.
        /// </summary>
        private static readonly DatabaseType[] _databaseTypes = { DatabaseType.MssqlSpatial, DatabaseType.MssqlNonSpatial, DatabaseType.PostGis };
        private DatabaseType _selectedDatabaseType = DatabaseType.Unknown;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Preselects the last used database type when it is one of the listed types.
        /// </summary>
        public SelectDatabaseTypeViewModel()
        {
            DatabaseType lastUsed;
            if (Enum.TryParse(Settings.Default.LastUsedDatabaseType, out lastUsed) && _databaseTypes.Contains(lastUsed))
                _selectedDatabaseType = lastUsed;
        }

        #endregion Constructor

        #region Properties

        public override string WindowTitle
        {
            get { return "Select Database Type"; }
        }

        /// <summary>
        /// The selectable types; the view shows their full names through DatabaseTypeConverter.
        /// </summary>
        public DatabaseType[] DatabaseTypes
        {
            get { return _databaseTypes; }
        }

        public DatabaseType SelectedDatabaseType
        {
            get { return _selectedDatabaseType; }
            set
            {
                _selectedDatabaseType = value;
                OnPropertyChanged("SelectedDatabaseType");
            }
        }

        #endregion Properties

        #region Commands

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                    _okCommand = new RelayCommand(param => Close(_selectedDatabaseType), param => _selectedDatabaseType != DatabaseType.Unknown);
                return _okCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new RelayCommand(param => Close(DatabaseType.Unknown));
                return _cancelCommand;
            }
        }

        private void Close(DatabaseType dbType)
        {
            if (CloseWindow != null)
                CloseWindow(dbType);
        }

        #endregion Commands
    }
}
