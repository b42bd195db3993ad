/*
 * Holds a UV-Vis measurement's settings and results. MeasurementTableRowProcessor.GetUvVisDataInfo
 * fills each property from the blob value of the same name, ignoring case.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Settings and results of a UV-Vis measurement.
    /// </summary>
    public class UvVisDataInfo : MeasurementDataInfo
    {
        public bool AutoPathlength { get; set; }

        public bool UseAnalyticalWavelength { get; set; }

        public double AnalyticalWavelength { get; set; }

        public bool BaselineCorrection { get; set; }

        public double BaselineAbs { get; set; }

        public double BaselineWavelength { get; set; }
    }
}
