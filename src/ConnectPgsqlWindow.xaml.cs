using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for ConnectPgsqlWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class ConnectPgsqlWindow : GISquirrelWindow
	{
		public ConnectPgsqlWindow()
		{
			this.InitializeComponent();
		}
	}
}
