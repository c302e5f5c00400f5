using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using System.Collections.Generic;

namespace Seldanix.GISquirrel
{
	[Guid("5A53C545-43BA-4B45-A9AE-8998E9A99526")]
	[ComVisible(true)]
	public class StartEditing : CommandBaseClass
	{
		#region Backing Fields

		private StartEditingWindow _selectLayerWindow;
		private StartEditingViewModel _selectLayerWindowViewModel;

		#endregion Backing Fields

		#region Methods

		#region Overridden Class Methods

		/// <summary>
		/// Occurs when this command is clicked.
		/// </summary>
		public override void OnClick()
		{
			try
			{
				if (_app != null)
				{
					this.ShowSelectLayerWindow();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		#endregion Overridden Class Methods

		/// <summary>
		/// Opens the layer picker as a modal window owned by the host. Errors from collecting
		/// layers are reported before it opens.
		/// </summary>
		private void ShowSelectLayerWindow()
		{
			if (_app != null)
			{
				try
				{
					_selectLayerWindow = new StartEditingWindow();
					_selectLayerWindowViewModel = new StartEditingViewModel(_app, LayerType.EditableGISquirrel);
					_selectLayerWindowViewModel.CloseSelectLayerWindowEvent += new StartEditingViewModel.CloseSelectLayerWindowEventEventHandler(this.CloseSelectLayerWindow);
					_selectLayerWindow.DataContext = _selectLayerWindowViewModel;

					// Set the window's parent to be the ArcMap Application
					WindowInteropHelper wih = new WindowInteropHelper(_selectLayerWindow);
					// Owning the window by the host's handle keeps it in front of the application
					// window.
					wih.Owner = new System.IntPtr(_app.hWnd);
					List<IGeoFeatureLayer> geoFeatureLayers = new List<IGeoFeatureLayer>(_selectLayerWindowViewModel.Layers);

					List<String> errorList = _selectLayerWindowViewModel.ErrorList;
					// Errors are shown only when some exist. With no editable layers a warning is
					// shown; with exactly one, the user is asked whether to edit it. Either way the
					// picker is not opened when there is nothing left to edit.
					if (errorList.Count > 0)
					{
						String error = String.Join(Environment.NewLine, errorList.ToArray());
						if (geoFeatureLayers.Count == 0)
						{
							MessageBox.Show("There are no editable layers." + "\n" + error, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
							return;
						}
						else if (geoFeatureLayers.Count == 1)
						{
							if (MessageBox.Show(error + String.Format("\n{0} is the only editable layer. Do you want to edit layer {0}?", geoFeatureLayers[0].Name), Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
							{
								geoFeatureLayers.RemoveAt(0);
								return;
							}
						}
					}

					// Blocks until the picker is closed, which happens in CloseSelectLayerWindow.
					_selectLayerWindow.ShowDialog();
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Handles the picker's close event. With a null list, editing is not started.
		/// </summary>
		private void CloseSelectLayerWindow(List<IGeoFeatureLayer> geoFeatureLayers, Boolean editSelectedRecords)
		{
			// Unsubscribe so the discarded view model holds no reference to this command.
			_selectLayerWindowViewModel.CloseSelectLayerWindowEvent -= this.CloseSelectLayerWindow;
			_selectLayerWindow.Close();
			if (geoFeatureLayers != null)
			{
				// The chosen layers go on the shared edit details before editing starts, since
				// StartEditingLayers is not passed them.
				GISquirrelExtension.EditDetailsInstance.OriginalLayers = geoFeatureLayers;
        GISquirrelExtension.ApiCall = false;
				List<String> errorList = new List<String>();
				GISquirrelExtension.StartEditingLayers(editSelectedRecords, ref errorList, true);
			}
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// Gets the message associated with the Tool.
		/// </summary>
		public override String Message
		{
			get
			{
				return "Start Editing";
			}
		}

		/// <summary>
		/// Gets the text that image for the Tool.
		/// </summary>
		public override String Caption
		{
			get
			{
				return "St&art Editing";
			}
		}

		/// <summary>
		/// Gets whether the tool should be enable or disabled.
		/// </summary>
		public override Boolean Enabled
		{
			get
			{
				Boolean enabled = false;

				EditDetails ed = EditDetails.Instance;

				if (_app != null)
				{
					// Check whether there workspaces are currently being edited
					if (_app.CountGISquirrelLayers() > 0 && ed.EditLayers.Count == 0)
					{
						return !Licence.Instance.EvaluationTimeElapsed;
					}
					enabled = false;
				}
				return enabled;
			}
		}

		#endregion Properties
	}
}
