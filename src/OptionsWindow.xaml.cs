/*
 * Code-behind for the options window that only loads its XAML layout; its behaviour comes from the
 * markup and the GISquirrelWindow base class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;

#region OptionsWindow - WPF window for the application options

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class OptionsWindow : GISquirrelWindow
    {
        #region Methods

        public OptionsWindow()
        {
            InitializeComponent();
        }

        #endregion
    }
}

#endregion
