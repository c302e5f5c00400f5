/*
 * Code-behind for a WPF user control that only loads its markup-defined content when constructed.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class ConnectionFileUserControl : UserControl
    {
        public ConnectionFileUserControl()
        {
            InitializeComponent();
        }
    }
}
