using System;
using System.Windows;

using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel {
  /// <summary>
  /// This command is responsible for showing a registration window
  /// that will allow users to save their GISquirrel licence
  /// </summary>
  [System.Runtime.InteropServices.Guid("01BE0166-705D-4F66-AF23-56A10478921D")]
  [System.Runtime.InteropServices.ComVisible(true)]
  public class LicenceCommand : CommandBaseClass {
    
    private RegistrationWindow _licenceWindow;
    private RegistrationViewModel _licenceWindowViewModel;

    public override void OnClick() {
      // show registration window
      ShowLicenceWindow();
    }

    public override string Message {
      get { return "Registration"; }
    }

    public override string Caption {
      get { return "&Registration"; }
    }

    public override bool Enabled {
      get { return true; }
    }

    /// <summary>
    /// Shows the licence window dialog
    /// </summary>
    private void ShowLicenceWindow() {
      // Nothing is shown when the command has no application reference, since the window's owner
      // handle comes from it.
      if (_app != null) {

        try {
          ArcObjectsUtilitiesClass.ShowWaitCursor();

          _licenceWindow = new RegistrationWindow();
          _licenceWindowViewModel = new RegistrationViewModel();
          
          // The handler is detached in CloseLicenceWindow. Otherwise each click would stack
          // another subscription on a new view model.
          _licenceWindowViewModel.CloseLicenceWindowEvent += 
              CloseLicenceWindow;

          _licenceWindow.DataContext = _licenceWindowViewModel; 

          System.Windows.Interop.WindowInteropHelper winInter =
            new System.Windows.Interop.WindowInteropHelper(_licenceWindow);
          // Setting the owner to the main window's handle keeps the modal dialog above that
          // window.
          winInter.Owner = new IntPtr(_app.hWnd);

          _licenceWindow.ShowDialog();
        } catch (Exception ex) {
          MessageBox.Show(
            ex.Message, Properties.Resources.ApplicationName, 
            MessageBoxButton.OK, MessageBoxImage.Error
          );
        }
      }
    }

    /// <summary>
    /// Option to save the licence to the apprpriate location if the 
    /// save button was pressed, otherwise the licence data is reverted
    /// to what ever was loaded in licence class at the start of 
    /// the application
    /// </summary>
    /// <param name="saveLicence">whether the licence should be saved
    /// to defined location</param>
    private void CloseLicenceWindow(bool saveLicence) {

      AppSettings settings = AppSettings.Instance(
          AppSettings.Config.SharedFile);

      // The handler is removed before the window closes, so the event cannot call back into this
      // command again.
      _licenceWindowViewModel.CloseLicenceWindowEvent -=
          CloseLicenceWindow;
      _licenceWindow.Close();

      if (saveLicence) {
        settings.SaveSetting(
          "LicenceKey", Licence.Instance.LicenceKey
        );
        settings.SaveSetting(
          "LicenseeName", Licence.Instance.LicenseeName
        );
      } else {
        // On cancel, the stored key is reloaded, so edits made in the window do not stay on the
        // shared Licence instance.
        Licence.Instance.LoadLicenceKey();
      }
    }
  }

}
