/*
 * Holds the results of an intensity check.
 * MeasurementTableRowProcessor.GetIntensityCheckResultsInfo fills each property from the
 * diagnostics map member of the same name, ignoring case. A member that is missing or does not
 * read as the property's type leaves the default.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of an intensity check (statuses are "pass" or another value).
    /// </summary>
    public class IntensityCheckResultsInfo
    {
        public bool UseCuvette { get; set; }

        public string UvStatus { get; set; }

        public string VisStatus { get; set; }

        public string BiasStatus { get; set; }

        /// <summary>
        /// The times are text, so the map's value is taken as it is, with no parsing.
        /// </summary>
        public string StrUvTime { get; set; }

        public string StrVisTime { get; set; }

        public double ValBias { get; set; }

        public double ValShift { get; set; }

        public double ValOffset { get; set; }

        public double ValWave1 { get; set; }

        public double ValWave2 { get; set; }

        public double ValWave3 { get; set; }

        public double ValWave4 { get; set; }

        public double ValWave5 { get; set; }
    }
}
