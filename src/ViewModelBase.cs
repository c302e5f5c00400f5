using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Base of every view model: property change notification, the window title and the window
    /// that the view hands in, which child dialogs use as their owner.
    /// </summary>
    [ComVisible(false)]
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// The system DPI, read by reflection because WPF keeps it internal.
        /// </summary>
        protected static PropertyInfo _dpiProp = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);

        protected Window _window;

        protected IntPtr _hWnd;

        #endregion

        #region Properties

        /// <summary>
        /// The handle of the view's window; the same handle as _hWnd.
        /// </summary>
        protected IntPtr WindowHandle
        {
            get { return _hWnd; }
        }

        public virtual string DisplayName { get; protected set; }

        public virtual string WindowTitle
        {
            get { return DisplayName ?? Resources.ApplicationName; }
        }

        #endregion

        #region View events

        /// <summary>
        /// The view reports its window and handle here, and names a property when the user does
        /// something the view model must react to.
        /// </summary>
        public virtual void ViewEvents(Window window, IntPtr windowHandle, string propertyName, object propertyValue)
        {
            if (window != null)
                _window = window;
            if (windowHandle != IntPtr.Zero)
                _hWnd = windowHandle;
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
