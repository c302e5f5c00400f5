/*
 * Code-behind for a WPF window derived from GISquirrelWindow; its constructor only loads the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
	[ComVisible(false)]

	public partial class ImportWindow : GISquirrelWindow
	{
		#region Constructors

		public ImportWindow()
		{
			// InitializeComponent builds the element tree declared in the XAML, so without it the
			// window has no content.
			InitializeComponent();
		}

		#endregion
	}
}
