using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Base of every window: it keeps the window's own handle, hands the window and handle to its
    /// view model, takes its title from the view model, and makes F1 open the window's help page.
    /// </summary>
    [ComVisible(false)]
    public class GISquirrelWindow : Window
    {
        protected IntPtr _windowHandle;

        static GISquirrelWindow()
        {
            // HelpProvider's static constructor registers the F1 command binding.
            RuntimeHelpers.RunClassConstructor(typeof(HelpProvider).TypeHandle);
        }

        public GISquirrelWindow()
        {
            SetBinding(TitleProperty, new Binding("WindowTitle"));
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _windowHandle = new WindowInteropHelper(this).Handle;
            ViewModelBase viewModel = DataContext as ViewModelBase;
            if (viewModel != null)
                viewModel.ViewEvents(this, _windowHandle, null, null);
        }
    }
}
