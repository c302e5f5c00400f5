/*
 * Backs a layer-selection dialog. Layers lists candidate feature layers according to the LayerType
 * given at construction. The view stores the chosen layers in EditLayers and the choice between
 * selected and all records in EditSelectedRecords. OK or Cancel then raises
 * CloseSelectLayerWindowEvent so that the owner can close the window and act on the result. Cancel
 * always reports null layers and false.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class StartEditingViewModel : ViewModelBase
    {
        private IApplication _app;
        private LayerType _layerType;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        /// <summary>
        /// Defaults to true, so unless the view changes it, OK reports that only selected records
        /// are to be edited.
        /// </summary>
        private bool _editSelectedRecords = true;
        private List<IGeoFeatureLayer> _editLayers;
        /// <summary>
        /// Replaced on every read of Layers, and only the EditableGISquirrel case hands it to a
        /// utility that can fill it.
        /// </summary>
        private List<string> _errorList;

        internal delegate void CloseSelectLayerWindowEventEventHandler(
            List<IGeoFeatureLayer> layer, bool editSelectedRecords);
        /// <summary>
        /// With no subscriber, both OK and Cancel do nothing.
        /// </summary>
        internal event CloseSelectLayerWindowEventEventHandler CloseSelectLayerWindowEvent;

        public StartEditingViewModel(IApplication application, LayerType layerType)
        {
            _app = application;
            _layerType = layerType;
        }

        public override string WindowTitle
        {
            get { return "Select Layer"; }
        }

        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                // Created lazily once, so every binding reuses the same command instance.
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(OkCommandClick);
                }
                return _okCommand;
            }
        }

        private void OkCommandClick(object param)
        {
            if (CloseSelectLayerWindowEvent != null)
            {
                // _editLayers is still null here if the view never set EditLayers.
                CloseSelectLayerWindowEvent(_editLayers, _editSelectedRecords);
            }
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(CancelCommandClick);
                }
                return _cancelCommand;
            }
        }

        private void CancelCommandClick(object param)
        {
            if (CloseSelectLayerWindowEvent != null)
            {
                CloseSelectLayerWindowEvent(null, false);
            }
        }

        public List<IGeoFeatureLayer> EditLayers
        {
            get { return _editLayers; }
            set
            {
                // Null or the same list is ignored, so the last non-null selection is kept, and no
                // change notification is raised.
                if (value == null || value.Equals(_editLayers)) { return; }
                _editLayers = value;
            }
        }

        public List<IGeoFeatureLayer> Layers
        {
            get
            {
                // Reset before the switch, so ErrorList reflects only the most recent read of
                // Layers; read Layers before ErrorList.
                _errorList = new List<string>();
                switch (_layerType)
                {
                    case LayerType.All:
                        return GISquirrelUtilities.GetAllLayers();
                    case LayerType.GISquirrel:
                        return GISquirrelUtilities.GetGISquirrelLayers(null);
                    case LayerType.EditableGISquirrel:
                        // Passed by ref so the utility can add to or replace the list that
                        // ErrorList then exposes.
                        return GISquirrelUtilities.GetEditableGISquirrelLayers(ref _errorList);
                    default:
                        // An unhandled LayerType value yields an empty list rather than null.
                        return new List<IGeoFeatureLayer>();
                }
            }
        }

        public List<string> ErrorList { get { return _errorList; } }

        public bool EditSelectedRecords
        {
            get { return _editSelectedRecords; }
            set
            {
                if (_editSelectedRecords == value) { return; }
                _editSelectedRecords = value;
                OnPropertyChanged("EditSelectedRecords");
                // EditAllRecords is derived from this value, so both properties are notified and
                // bindings on either stay in step.
                OnPropertyChanged("EditAllRecords");
            }
        }

        public bool EditAllRecords
        {
            // Inverse of EditSelectedRecords; setting this to true stores false there and raises
            // both notifications.
            get { return !EditSelectedRecords; }
            set { EditSelectedRecords = !value; }
        }
    }
}
