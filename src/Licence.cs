using System;
using System.Globalization;
using System.Windows;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Process-wide licence state. With no seats the product runs as an evaluation: imports stop
    /// after EvaluationLimitRecords records, and once the evaluation period has passed the
    /// administration, editing and the plug-in data source are switched off.
    /// </summary>
    internal class Licence
    {
        #region Constants

        private const string LicenceKeySetting = "LicenceKey";
        private const string LicenseeNameSetting = "LicenseeName";
        private const string EvaluationStartSetting = "EvaluationStartDate";
        private const string DateFormat = "yyyy-MM-dd";
        private const int EvaluationDays = 30;

        #endregion

        #region Fields

        /// <summary>
        /// Stays at DateTime.MinValue until LoadLicenceKey has run, so an unloaded licence counts
        /// as an elapsed evaluation.
        /// </summary>
        private DateTime _evaluationStart = DateTime.MinValue;

        #endregion

        #region Instance

        internal static readonly Licence Instance = new Licence();

        private Licence()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The number of licensed seats; 0 for an evaluation or an invalid key.
        /// </summary>
        internal short Seats { get; private set; }

        internal string LicenceKey { get; private set; }

        internal string LicenseeName { get; private set; }

        internal int EvaluationLimitRecords
        {
            get { return 100; }
        }

        internal int EvaluationDaysLeft
        {
            get { return Math.Max(0, EvaluationDays - (int)(DateTime.Today - _evaluationStart).TotalDays); }
        }

        internal bool EvaluationTimeElapsed
        {
            get { return Seats == 0 && (DateTime.Today - _evaluationStart).TotalDays > EvaluationDays; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the stored key and licensee from the shared settings file and decodes them. The
        /// first run stores today as the start of the evaluation.
        /// </summary>
        internal void LoadLicenceKey()
        {
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            string start = settings.GetSetting(EvaluationStartSetting);
            if (string.IsNullOrEmpty(start))
            {
                start = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
                settings.SaveSetting(EvaluationStartSetting, start);
            }
            _evaluationStart = DateTime.ParseExact(start, DateFormat, CultureInfo.InvariantCulture);

            string licenceKey = settings.GetSetting(LicenceKeySetting);
            DecodeLicenceKey(ref licenceKey, settings.GetSetting(LicenseeNameSetting));
        }

        /// <summary>
        /// Keeps the key and name as entered. No key format is known, so no key gives seats.
        /// </summary>
        internal void DecodeLicenceKey(ref string licenceKey, string licenseeName)
        {
            LicenceKey = licenceKey;
            LicenseeName = licenseeName;
            Seats = 0;
        }

        /// <summary>
        /// Tells an evaluation user how many days are left and how many records an import copies.
        /// </summary>
        internal void DisplayEvaluationDialog()
        {
            if (Seats > 0)
                return;
            MessageBox.Show(
                string.Format("This is an evaluation copy of {0}.\n\n{1} days of the evaluation are left, and each import stops after {2} records.",
                    Resources.ApplicationName, EvaluationDaysLeft, EvaluationLimitRecords),
                Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
    }
}
