using System;
using System.Collections.Generic;
using System.Windows;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Editor;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Intercepts ArcMap command invocations while an editing session is open. Creating an instance
	/// disables the close button and Alt+F4.
	/// </summary>
	public class EditorCustomizationFilter : ICustomizationFilter
	{
		private IApplication _app;
		private bool _showMsg = true;

		public EditorCustomizationFilter(IApplication app, bool showMsg)
		{
			_app = app;
			_showMsg = showMsg;

			// Toggle the close button and disable Alt+F4 in editing sessions
			// This is to prevent the user accidentally closing ArcMap
			// and leaving a pending editing session with no clear way to progress
			WinApi.ToggleWindowCloseButtonState(new IntPtr(_app.hWnd), true);
			WinApi.DisableAltF4();
		}

		/// <summary>
		/// Runs only when the garbage collector finalizes the instance, so call Unlock directly to
		/// restore closing at a known time.
		/// </summary>
		~EditorCustomizationFilter()
		{
			Unlock();
		}

		public void Unlock()
		{
			// Restore the close button and enable Alt+F4 when there's
			// no editing session (EditorCustomizationFilter out of scope)
			WinApi.ToggleWindowCloseButtonState(new IntPtr(_app.hWnd), false);
			WinApi.EnableAltF4();
			GC.SuppressFinalize(this);
		}

		#region ICustomizationFilter Members

		public bool OnCustomizationEvent(esriCustomizationEvent custEventType, object eventCtx)
		{
			try
			{
				// Returning false lets any other event or command proceed unchanged.
				if (custEventType != esriCustomizationEvent.esriCEInvokeCommand || eventCtx == null)
					return false;

				ICommandItem commandItem = eventCtx as ICommandItem;

				if (commandItem == null)
					return false;

				switch (commandItem.ID.Value.ToString())
				{
					// For these two command IDs, the add-in's own stop-editing runs instead, and
					// returning true suppresses the standard command.
					case "{59D2AFD1-9EA2-11D1-9165-0080C718DF97}":
					case "{C0A4FA87-FE3D-4647-BE3E-DD91A48F67B1}":
						if (_app != null)
						{
							GISquirrelExtension.StopEdit = true;

							List<String> errorList = new List<String>();

							GISquirrelExtension.StopEditingLayers(true, ArcObjectsUtilitiesClass.Map(_app), ref errorList, !GISquirrelExtension.ApiCall);

							return true; // prevents the standard command from running
						}

						if (_showMsg)
							MessageBox.Show("Please use Stop Editing on the Editing menu of the GISquirrel toolbar to stop the editing session.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);

						return true;

					// Here the layers are stopped first and false is returned, so the standard
					// command still runs. It is blocked only when there is no application.
					case "{119591DB-0255-11D2-8D20-080009EE4E51}":
						if (_app != null)
						{
							List<String> errorList = new List<String>();
							GISquirrelExtension.StopEditingLayers(true, ArcObjectsUtilitiesClass.Map(_app), ref errorList, !GISquirrelExtension.ApiCall);
						}
						else if (_showMsg)
						{
							MessageBox.Show("Please end the pending GISquirrel editing session using Stop Editing on the Editing menu of the GISquirrel toolbar before closing ArcMap.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
							return true;
						}
						break;

					default:
						break;
				}
			}
			catch (Exception)
			{
				throw;
			}

			return false;
		}
		#endregion
	}
}
