/*
 * Adds an About command that, on each click, builds a fresh about window and view model, owns the
 * window by the host application's main window and shows it modally. The view model's close event
 * is what closes the window.
 */
using System;
using System.Windows.Interop;
using ESRI.ArcGIS.ADF.CATIDs;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel {

    /// <summary>
    /// Show the "about" window.
    /// </summary>
    [Guid("2EA45CE5-D5AD-44DA-8CE1-E1545F78B583")]
    [ComVisible(true)]
    public class About : CommandBaseClass {

        /// <summary>
        /// Reassigned on every click. Between clicks they hold the previous dialog and its view
        /// model.
        /// </summary>
        AboutWindow _aboutWindow = null;
        AboutViewModel _aboutWindowViewModel = null;

        public override void OnClick() {
            this.ShowAboutWindow();
        }

        /// <summary>
        /// Description of the command.
        /// </summary>
        public override string Message {
            get {
                return "About";
            }
        }

        /// <summary>
        /// Menu item label. (Starts with & to allow the A accelerator key) 
        /// </summary>
        public override string Caption {
            get {
                return "&About";
            }
        }

        /// <summary>
        /// Show the "about" dialog box.
        /// </summary>
        private void ShowAboutWindow() {

            // Without the host application object, no owner handle exists, so the click does
            // nothing.
            if (_app != null) {

                this._aboutWindow = new AboutWindow();
                this._aboutWindowViewModel = new AboutViewModel();
                this._aboutWindowViewModel.CloseAboutWindowEvent += new EventHandler(this.CloseAboutWindow);
                this._aboutWindow.DataContext = this._aboutWindowViewModel;

                var wih = new WindowInteropHelper(this._aboutWindow);
                // The owner handle keeps the modal dialog above the host window. ShowDialog then
                // blocks until the window closes.
                wih.Owner = new IntPtr(_app.hWnd);
                this._aboutWindow.ShowDialog();

            }
        }

        private void CloseAboutWindow(object sender, EventArgs e) {
            // Delegate equality compares the target and the method, so this removes the handler
            // that was attached in ShowAboutWindow.
            this._aboutWindowViewModel.CloseAboutWindowEvent -= new EventHandler(this.CloseAboutWindow);
            this._aboutWindow.Close();
        }

    }
}
