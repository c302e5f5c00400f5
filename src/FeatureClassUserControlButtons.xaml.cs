/*
 * Code-behind for a WPF user control whose visual content is declared in XAML; the constructor
 * only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for FeatureClassUserControlButtons.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class FeatureClassUserControlButtons : UserControl
	{
		#region Constructors

		public FeatureClassUserControlButtons()
		{
			InitializeComponent();
		}

		#endregion
	}
}
