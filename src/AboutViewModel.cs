using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// View model for the about window
    /// </summary>
    [ComVisible(false)]
    public class AboutViewModel : ViewModelBase
    {
        #region Events

        /// <summary>
        /// Raised by Ok with no data; with no subscriber attached, the OK button does nothing.
        /// </summary>
        internal event System.EventHandler CloseAboutWindowEvent;

        #endregion

        private RelayCommand _okCommand;

        #region OkCommand

        /// <summary>
        /// Created on first read and then reused, so every binding gets the same command instance.
        /// </summary>
        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    Action<object> okCommandClick = new Action<object>(this.Ok);

                    _okCommand = new RelayCommand(okCommandClick);
                }
                return _okCommand;
            }
        }

        private void Ok(object param)
        {
            if (CloseAboutWindowEvent != null)
                CloseAboutWindowEvent(this, System.EventArgs.Empty);
        }
        #endregion

        #region overrides WindowTitle property

        public override string WindowTitle
        {
            get
            {
                // Built again on each read from the resource string, so a name of X gives "About
                // X".
                return string.Format("About {0}", Properties.Resources.ApplicationName);
            }
        }
        #endregion


        #region ProductName property

        /// <summary>
        /// Filled lazily by GetAssemblyAttribute and kept for the rest of the process; Version
        /// reads the assembly directly instead of using it.
        /// </summary>
        private static Assembly _execAssembly;

        /// <summary>
        /// Takes the first attribute of type T defined on the assembly and reads the named property
        /// from it through reflection, public or not, as a string. Inherited attributes are not
        /// searched. Returns null when the attribute is absent or has no such property, so a bound
        /// field shows empty.
        /// </summary>
        internal static string GetAssemblyAttribute<T>(string propertyName) where T : System.Attribute
        {
            if (_execAssembly == null)
                _execAssembly = Assembly.GetExecutingAssembly();

            if (_execAssembly.IsDefined(typeof(T), false))
            {
                T attrib = (T)(_execAssembly.GetCustomAttributes(typeof(T), false)[0]);
                System.Reflection.PropertyInfo prop = typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (prop != null)
                    return prop.GetValue(attrib, null).ToString();
            }
            return null;
        }

        public string ProductName
        {
            get
            {
                return GetAssemblyAttribute<System.Reflection.AssemblyTitleAttribute>("Title");
            }
        }
        #endregion

        #region Version property

        public string Version
        {
            get
            {
                return string.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
            }
        }
        #endregion


        #region Copyright property

        public string Copyright
        {
            get
            {
                return GetAssemblyAttribute<System.Reflection.AssemblyCopyrightAttribute>("Copyright");
            }
        }
        #endregion


        #region CompanyName property

        public string CompanyName
        {
            get
            {
                return GetAssemblyAttribute<System.Reflection.AssemblyCompanyAttribute>("Company");
            }
        }
        #endregion


        #region Description property

        public string Description
        {
            get
            {
                StringBuilder description = new StringBuilder();
                string AssemblyDescription = GetAssemblyAttribute<System.Reflection.AssemblyDescriptionAttribute>("Description");
                if (!string.IsNullOrEmpty(AssemblyDescription))
                {
                    // AppendLine plus the extra NewLine leaves a blank line between the assembly
                    // description and the licence text.
                    description.AppendLine(AssemblyDescription);
                    description.Append(Environment.NewLine);
                }
                Licence l = Licence.Instance;
                // Zero seats is treated as unlicensed; any other count shows the licensee and the
                // seat count.
                if (l.Seats == 0)
                {
                    description.Append("EVALUATION ONLY.");
                    description.Append(Environment.NewLine);
                    description.Append("Purchase at www.loader-store.example");
                }
                else
                {
                    description.Append("Licensed to: ");
                    description.Append(l.LicenseeName);
                    description.Append(".");
                    description.Append(Environment.NewLine);
                    description.Append("Licensed seats: ");
                    description.Append(l.Seats);
                }
                return description.ToString();
            }
            // Assignments are ignored, because the text is rebuilt from the assembly and the
            // licence on every read.
            set { }
        }
        #endregion
    }
}
