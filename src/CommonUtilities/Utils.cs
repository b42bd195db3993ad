using System;
using System.Globalization;

namespace ZENVANIX.CommonUtilities
{
    public static class Utils
    {
        /// <summary>
        /// The storage card the back end keeps its service files on: the external storage folder that the
        /// platform names in EXTERNAL_STORAGE (the instrument's SD card), else this user's local application data
        /// folder.
        /// </summary>
        public static string GetSDCardPath()
        {
            var externalStorage = Environment.GetEnvironmentVariable("EXTERNAL_STORAGE");
            if (!string.IsNullOrEmpty(externalStorage)) return externalStorage;
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        }

        /// <summary>
        /// Rewrites a number written in the invariant culture (e.g. "12.5") in the given culture, or the current
        /// culture when none is given. Text that is not a number comes back unchanged.
        /// </summary>
        public static string MakeInvariantFloatStringCultureSpecific(string invariantNumber, IFormatProvider culture = null)
        {
            double number;
            if (!double.TryParse(invariantNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return invariantNumber;
            return number.ToString(culture ?? CultureInfo.CurrentCulture);
        }
    }
}
