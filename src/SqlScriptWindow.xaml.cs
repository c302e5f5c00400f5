using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for SqlScriptWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class SqlScriptWindow : GISquirrelWindow
	{
		public SqlScriptWindow()
		{
			this.InitializeComponent();
		}
	}
}
