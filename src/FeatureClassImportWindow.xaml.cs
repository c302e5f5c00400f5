/*
 * Code-behind for a feature class import window. When the window is activated and the layer list
 * holds exactly one layer, that layer is selected. Each change of layer unlocks the spatial
 * reference combo box and its browse button if nothing or the first entry is chosen there, and
 * locks both otherwise.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for FeatureClassImportWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class FeatureClassImportWindow : GISquirrelWindow
	{
		public FeatureClassImportWindow()
		{
			this.InitializeComponent();
		}
		protected override void OnActivated(System.EventArgs e)
		{
			base.OnActivated(e);
			if (ComboBoxLayerImport.Items.Count == 1)
			{
				ComboBoxLayerImport.SelectedIndex = 0;
			}
		}

		private void ComboBoxLayerImport_SelectionChanged(
			object sender,
			SelectionChangedEventArgs e)
		{
			if (ComboBoxSpatialReferenceImport.SelectedValue == null ||
                ComboBoxSpatialReferenceImport.SelectedIndex == 0)
			{
				ComboBoxSpatialReferenceImport.IsEnabled = true;
                ButtonBrowseSpatialReference.IsEnabled = true;
                if (ComboBoxSpatialReferenceImport.Items.Count > 0)
                {
                    ComboBoxSpatialReferenceImport.SelectedItem = ComboBoxSpatialReferenceImport.Items[0];
                }
			}
			else
			{
				ComboBoxSpatialReferenceImport.IsEnabled = false;
                ButtonBrowseSpatialReference.IsEnabled = false;
			}
		}
	}
}
