/*
 * Code-behind for a WPF window that passes user actions to the ConnectMssqlViewModel in
 * DataContext: opening the database drop-down raises a view-model event, and each password edit is
 * copied into the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ArcMapUI;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Interaction logic for ConnectMssqlWindow.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class ConnectMssqlWindow : GISquirrelWindow
    {

        public ConnectMssqlWindow()
        {
            // Builds the elements declared in the XAML, including TextBoxPassword, which the
            // password handler reads.
            InitializeComponent();
        }

        private void ComboBoxDatabase_DropDownOpened(object sender, EventArgs e)
        {
            // The SelectedItem binding's path tells the view model which bound property the opened
            // list serves; with no binding, null is sent instead.
            System.Windows.Data.Binding binding = System.Windows.Data.BindingOperations.GetBinding(sender as ComboBox, Selector.SelectedItemProperty);
            if (binding != null)
                ((ConnectMssqlViewModel)DataContext).ViewEvents(this, _windowHandle, binding.Path.Path, null);
            else
                ((ConnectMssqlViewModel)DataContext).ViewEvents(this, _windowHandle, null, null);
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so each change is handed to the view model here.
        /// </summary>
        private void TextBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((ConnectMssqlViewModel)DataContext).Password = TextBoxPassword.Password;
        }
    }
}
