using System;
using System.Runtime.InteropServices;
using System.Windows;
using ESRI.ArcGIS.Framework;
using System.Collections.Generic;

namespace Seldanix.GISquirrel
{
	[Guid("788749D3-B526-43A9-9579-3554415DC2F4")]
	[ComVisible(true)]
	public class StopEditing : CommandBaseClass
	{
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
					List<String> errorList = new List<String>();
					// Stops editing the layers of the current map.
					GISquirrelExtension.StopEditingLayers(true, _app.Map(), ref errorList, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		#endregion Overridden Class Methods

		#region Properties

		/// <summary>
		/// Gets the message associated with the Tool.
		/// </summary>
		public override String Message
		{
			get
			{
				return "Stop Editing";
			}
		}

		/// <summary>
		/// Gets the text that image for the Tool.
		/// </summary>
		public override String Caption
		{
			get
			{
				return "St&op Editing";
			}
		}

		/// <summary>
		/// Gets whether the tool should be enable or disabled.
		/// </summary>
		public override Boolean Enabled
		{
			// Enabled only while at least one layer is being edited, and never before the
			// application is set.
			get
			{
				Boolean enabled = false;

				if (_app != null)
				{
					// Check whether there workspaces are currently being edited
					if (GISquirrelExtension.EditDetailsInstance.EditLayers.Count == 0)
					{
						enabled = false;
					}
					else
					{
						enabled = true;
					}
				}
				return enabled;
			}
		}

		#endregion Properties
	}
}
