/*
 * Backs the licence entry window. Five key parts and a licensee name are edited through bound
 * properties. Every edit joins the parts, decodes them with the name through the shared Licence
 * instance and republishes the resulting seat count. The seat count drives validation: zero seats
 * sets Error, which disables Save through CanSave. Save and Cancel only raise
 * CloseLicenceWindowEvent with true or false, leaving storing the licence and closing the window
 * to the subscriber.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Seldanix.GISquirrel
{
    #region RegistrationViewModel

    [ComVisible(false)]
    public class RegistrationViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        #region Members

        #region Events

        internal delegate void CloseLicenceWindowEventEventHandler(bool saveLicence);
        /// <summary>
        /// The argument tells the subscriber whether to keep the licence: Save passes true and
        /// Cancel passes false.
        /// </summary>
        internal event CloseLicenceWindowEventEventHandler CloseLicenceWindowEvent;

        #endregion

        private RelayCommand _cancelCommand;
        private RelayCommand _saveCommand;
        private string _licenseeName;
        private short _seats;
        /// <summary>
        /// Holds the key as five slots of five characters each; a slot stays null until it is
        /// loaded or typed.
        /// </summary>
        private string[] _licenceKey = new string[5];

        #endregion

        #region Contructors / Deconstructors
        public RegistrationViewModel()
        {
            string key = null;
            key = Licence.Instance.LicenceKey;
            // Only a stored key of exactly 25 characters is split; any other length leaves all
            // five slots null, so the boxes start empty.
            if ((key != null) && (key.Length == 25))
            {
                _licenceKey[0] = key.Substring(0, 5);
                _licenceKey[1] = key.Substring(5, 5);
                _licenceKey[2] = key.Substring(10, 5);
                _licenceKey[3] = key.Substring(15, 5);
                _licenceKey[4] = key.Substring(20, 5);
            }
            _licenseeName = Licence.Instance.LicenseeName;
            // Seats are copied from the stored licence without decoding, so an existing licence
            // with seats starts with Save enabled.
            _seats = Licence.Instance.Seats;
        }
        #endregion

        #region Load Licence Details

        /// <summary>
        /// Null slots join as empty text, so a partly typed key is decoded as a shorter string.
        /// Seats are read back from the same shared Licence instance after decoding, and the Seats
        /// change notice makes the view re-read the count and its validation.
        /// </summary>
        private void LoadLicenceDetails()
        {
            Licence licenceClass = Licence.Instance;
            string licKey = string.Join(string.Empty, _licenceKey);
            licenceClass.DecodeLicenceKey(ref licKey, _licenseeName);
            _seats = licenceClass.Seats;
            this.OnPropertyChanged("Seats");
        }

        #endregion

        #region overrides WindowTitle property

        public override string WindowTitle
        {
            get
            {
                return "Licence";
            }
        }

        #endregion


        #region SaveCommand

        public System.Windows.Input.ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    Action<object> saveCommandClick = new Action<object>(this.SaveCommandClick);
                    // Save is enabled only while CanSave holds; WPF asks again whenever a requery
                    // is suggested, which the validation indexer triggers.
                    _saveCommand = new RelayCommand(saveCommandClick, param => this.CanSave);
                }
                return _saveCommand;
            }
        }

        #endregion

        #region SaveCommandClick method

        private void SaveCommandClick(object param)
        {
            if (CloseLicenceWindowEvent != null)
                CloseLicenceWindowEvent(true);
        }

        #endregion

        #region CanSave property

        private bool CanSave
        {
            get
            {
                // Depends on Error alone, so per-field messages from the indexer show in the view
                // but block Save only when seats are zero.
                return string.IsNullOrEmpty(this.Error);
            }
        }

        #endregion


        #region CancelCommand

        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    Action<object> cancelCommandClick = new Action<object>(this.CancelCommandClick);
                    _cancelCommand = new RelayCommand(cancelCommandClick);
                }
                return _cancelCommand;
            }
        }
        #endregion

        #region CancelCommandClick method

        private void CancelCommandClick(object param)
        {
            if (CloseLicenceWindowEvent != null)
                CloseLicenceWindowEvent(false);
        }

        #endregion

        #region LicencenKey properties

        public string LicenceKey0
        {
            get
            {
                return _licenceKey[0];
            }
            set
            {
                _licenceKey[0] = value;
                // Every change to a key part or to the name re-decodes the whole key straight
                // away.
                LoadLicenceDetails();
            }
        }

        public string LicenceKey1
        {
            get
            {
                return _licenceKey[1];
            }
            set
            {
                _licenceKey[1] = value;
                LoadLicenceDetails();
            }
        }

        public string LicenceKey2
        {
            get
            {
                return _licenceKey[2];
            }
            set
            {
                _licenceKey[2] = value;
                LoadLicenceDetails();
            }
        }

        public string LicenceKey3
        {
            get
            {
                return _licenceKey[3];
            }
            set
            {
                _licenceKey[3] = value;
                LoadLicenceDetails();
            }
        }

        public string LicenceKey4
        {
            get
            {
                return _licenceKey[4];
            }
            set
            {
                _licenceKey[4] = value;
                LoadLicenceDetails();
            }
        }

        #endregion

        #region LicenseeName property

        public string LicenseeName
        {
            get
            {
                return _licenseeName;
            }
            set
            {
                _licenseeName = value;
                LoadLicenceDetails();
            }
        }
        #endregion


        #region Seats property

        /// <summary>
        /// Text form of the decoded seat count; the empty setter means assignments from the view
        /// have no effect.
        /// </summary>
        public string Seats
        {
            get
            {
                return _seats.ToString();
            }
            set { }
        }

        #endregion

        #region Implementation of IDataErrorInfo

        /// <summary>
        /// Object-level error: only a zero seat count is reported here.
        /// </summary>
        public string Error
        {
            get
            {
                if (_seats == 0)
                    return "Error in licence";
                return null;
            }
        }

        /// <summary>
        /// Returns the validation error for the given property, or null if it is valid
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string error = null;
                // Property names that are not listed return null and count as valid.
                switch (columnName)
                {
                    case "LicenceKey0":
                        error = ValidateLicenceKeyPart(_licenceKey[0]);
                        break;
                    case "LicenceKey1":
                        error = ValidateLicenceKeyPart(_licenceKey[1]);
                        break;
                    case "LicenceKey2":
                        error = ValidateLicenceKeyPart(_licenceKey[2]);
                        break;
                    case "LicenceKey3":
                        error = ValidateLicenceKeyPart(_licenceKey[3]);
                        break;
                    case "LicenceKey4":
                        error = ValidateLicenceKeyPart(_licenceKey[4]);
                        break;
                    case "LicenseeName":
                        if (string.IsNullOrEmpty(_licenseeName))
                            error = "Licensee name required";
                        break;
                    case "Seats":
                        if (_seats == 0)
                            error = "Invalid licence key";
                        break;
                }
                // Asks WPF to re-query command states on each validation, so Save's enabled state
                // follows the latest decode.
                CommandManager.InvalidateRequerySuggested();
                return error;
            }
        }

        #endregion

        #region ValidateLicenceKeyPart

        /// <summary>
        /// A part is valid only with exactly five characters; null and empty parts fail too.
        /// </summary>
        private string ValidateLicenceKeyPart(string licenceKeyPart)
        {
            if (string.IsNullOrEmpty(licenceKeyPart))
                return "Invalid licence key";
            else if (licenceKeyPart.Length != 5)
                return "Invalid licence key";
            else
                return null;
        }

        #endregion
    }

    #endregion
}
