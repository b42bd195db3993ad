/*
 * Holds a pedestal image check's results beside their limits.
 * MeasurementTableRowProcessor.GetPedestalImageResultInfo builds one only when the blob has
 * "DiagnosticsImageData", and fills each property from that map's members by name.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a pedestal image check and their acceptance limits.
    /// </summary>
    public class PedestalImageCheckResultInfo
    {
        public PedestalImageCheckResultInfo()
        {
            // A missing CompletionCode reads as "" rather than null.
            CompletionCode = "";
        }

        public string CompletionCode { get; set; }

        public double Sharpness { get; set; }

        public double SharpnessMin { get; set; }

        public double GrayscaleBackgroundAverage { get; set; }

        public double BackgroundExposureMin { get; set; }

        public double BackgroundExposureMax { get; set; }

        public double GrayscaleBackgroundStdDev { get; set; }

        public double BackgroundQualityMax { get; set; }

        public int NumberOfDetectedHorizontalEdges { get; set; }

        public int EdgeMin { get; set; }
    }
}
