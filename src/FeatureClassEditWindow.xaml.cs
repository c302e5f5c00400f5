/*
 * Code-behind for a WPF window whose constructor only loads its markup-defined layout.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for FeatureClassEditWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class FeatureClassEditWindow
	{
		public FeatureClassEditWindow()
		{
			this.InitializeComponent();
		}
	}
}
