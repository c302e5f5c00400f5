/*
 * ArcMap command that shows a modal help window. Each click creates a new window and view model,
 * makes ArcMap's main window the owner and blocks in ShowDialog until the view model raises its
 * close event. The handler then unsubscribes and closes the window. Exceptions from showing the
 * window appear as a warning message.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [ComVisible(true)]
    [Guid("0E9DC345-9D7E-494E-8D01-73DBD7629751")]
    public class Help : CommandBaseClass
    {
        private HelpWindow _helpWindow;
        private HelpViewModel _helpWindowViewModel;

        public override void OnClick()
        {
            try
            {
                ShowHelpWindow();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public override string Message { get { return "Help"; } }
        public override string Caption { get { return "&Help"; } }

        private void ShowHelpWindow()
        {
            if (_app != null)
            {
                _helpWindow = new HelpWindow();
                _helpWindowViewModel = new HelpViewModel();
                _helpWindowViewModel.CloseHelpWindowEvent += CloseHelpWindow;
                _helpWindow.DataContext = _helpWindowViewModel;
                WindowInteropHelper wih = new WindowInteropHelper(_helpWindow);
                // The owner is set through WindowInteropHelper because ArcMap's window is a Win32
                // handle, not a WPF Window.
                wih.Owner = new IntPtr(_app.hWnd);
                _helpWindow.ShowDialog();
            }
        }

        private void CloseHelpWindow(object sender, EventArgs e)
        {
            _helpWindowViewModel.CloseHelpWindowEvent -= CloseHelpWindow;
            _helpWindow.Close();
        }

    }
}
