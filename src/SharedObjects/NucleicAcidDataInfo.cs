/*
 * Holds a nucleic acid measurement's results. MeasurementTableRowProcessor.GetNucleicAcidDataInfo
 * fills each property from the blob value of the same name, ignoring case.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a nucleic acid measurement.
    /// </summary>
    public class NucleicAcidDataInfo : MeasurementDataInfo
    {
        public double AvgConc { get; set; }

        public double AvgA260280 { get; set; }

        public double AvgA260230 { get; set; }

        public double AvgA260 { get; set; }

        public double AvgA280 { get; set; }

        public double Factor { get; set; }

        public bool BaselineCorrection { get; set; }

        public double BaselineWavelength { get; set; }

        public double BaselineAbs { get; set; }

        public string OligoSequence { get; set; }

        public string DeconvolutionStatus { get; set; }

        /// <summary>
        /// Read from its value's text as a DeconvolutionResultInfo. If reading throws, it stays
        /// null.
        /// </summary>
        public DeconvolutionResultInfo DeconvolutionData { get; set; }
    }
}
