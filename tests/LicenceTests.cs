/*
 * Tests the Licence singleton. Decoding an arbitrary key grants no seats but still records the key
 * and licensee, and the evaluation period is measured from the EvaluationStartDate setting in the
 * shared file.
 */
using System;
using System.Globalization;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void AnyKeyGivesNoSeats()
        {
            string key = "ABCDE12345FGHIJ67890KLMNO";
            Licence.Instance.DecodeLicenceKey(ref key, "Somebody");

            Assert.Equal(0, Licence.Instance.Seats);
            Assert.Equal("ABCDE12345FGHIJ67890KLMNO", Licence.Instance.LicenceKey);
            Assert.Equal("Somebody", Licence.Instance.LicenseeName);
        }

        [Fact]
        public void EvaluationElapsesAfterThirtyDays()
        {
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            string stored = settings.GetSetting("EvaluationStartDate");
            try
            {
                // Dates are written as invariant yyyy-MM-dd. Thirty days ago is still within the
                // evaluation period, and thirty-one days ago is past it.
                settings.SaveSetting("EvaluationStartDate", DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // The licence is read again only when LoadLicenceKey runs, so it must follow every
                // change to the setting.
                Licence.Instance.LoadLicenceKey();
                Assert.False(Licence.Instance.EvaluationTimeElapsed);

                settings.SaveSetting("EvaluationStartDate", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Licence.Instance.LoadLicenceKey();
                Assert.True(Licence.Instance.EvaluationTimeElapsed);
            }
            finally
            {
                // This restores the earlier start date, or an empty string if none was stored. The
                // licence is then reloaded so later tests see the original state.
                settings.SaveSetting("EvaluationStartDate", stored ?? string.Empty);
                Licence.Instance.LoadLicenceKey();
            }
        }
    }
}
