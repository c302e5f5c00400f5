/*
 * Code-behind for the About window; it only loads the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class AboutWindow : GISquirrelWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
