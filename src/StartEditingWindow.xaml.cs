/*
 * Code-behind for a layer picker window that preselects the combo box's only item when the window
 * is activated.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for StartEditingWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class StartEditingWindow
	{
		public StartEditingWindow()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Runs on every activation, not just the first, and leaves the selection alone when the
		/// list holds zero or several layers.
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			if (this.ComboBoxLayer.Items.Count == 1)
			{
				this.ComboBoxLayer.SelectedIndex = 0;
			}
		}
	}
}
