/*
 * Toolbar command that opens the options dialog modally, owned by the host application window.
 * Each click builds a new window and a new view model. The view model's Close event saves the
 * settings and then closes the window. Message is the caption with its ampersand access-key marker
 * removed.
 */
namespace Seldanix.GISquirrel
{
    using ESRI.ArcGIS.Framework;
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;

    [Guid("8F91647C-77CA-4C0D-8451-3195CF8B7203"), ComVisible(true)]
    public class Options : CommandBaseClass
    {
	private string _message = Seldanix.GISquirrel.Properties.Resources.CommandCaptionOptions.Replace("&", string.Empty);
	private OptionsViewModel _optionsViewModel;
	private OptionsWindow _optionsWindow;

	public override void OnClick()
	{
	    this.ShowOptionsWindow();
	}

	private void ShowOptionsWindow()
	{
	    // While _app is null, a click opens nothing.
	    if (_app != null)
	    {
		try
                {
		    ArcObjectsUtilitiesClass.ShowWaitCursor();
		    _optionsWindow = new OptionsWindow();
		    _optionsViewModel = new OptionsViewModel();
		    // The handler saves the application settings whatever value the save argument has,
		    // then closes the window.
		    _optionsViewModel.Close += delegate (bool save) {
                        Seldanix.GISquirrel.Properties.Settings.Default.Save();
                        _optionsWindow.Close();
                    };
                    _optionsWindow.DataContext = _optionsViewModel;
                    // Makes the WPF dialog owned by the host's native window handle, so it stays
                    // in front of the host while it is modal.
                    WindowInteropHelper helper = new WindowInteropHelper(_optionsWindow);
                    helper.Owner = new IntPtr(_app.hWnd);
                    _optionsWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    // Any failure while building or showing the dialog is reported in a message
                    // box instead of propagating to the host.
                    MessageBox.Show(ex.Message, Seldanix.GISquirrel.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

	public override string Caption
	{
	    get
	    {
		return Seldanix.GISquirrel.Properties.Resources.CommandCaptionOptions;
	    }
	}

	public override string Message
	{
	    get
	    {
		return this._message;
	    }
	}
    }
}
