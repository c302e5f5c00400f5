/*
 * Code-behind for a XAML window derived from GISquirrelWindow that only loads its markup.
 */
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public partial class FeatureClassReportWindow : GISquirrelWindow
    {
        public FeatureClassReportWindow()
        {
            InitializeComponent();
        }
    }
}
