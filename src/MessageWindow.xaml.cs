/*
 * Declares the message and help windows, which both derive from GISquirrelWindow and only load
 * their XAML in their constructors.
 */
namespace Seldanix.GISquirrel {
    using System.Windows;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public partial class MessageWindow : GISquirrelWindow {
        public MessageWindow() {
            InitializeComponent();
        }
    }

    [ComVisible(false)]
    public partial class HelpWindow : GISquirrelWindow {
        public HelpWindow() {
            InitializeComponent();
        }
    }
}
