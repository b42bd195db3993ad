/*
 * Holds a protein A280 measurement's results. GetProteinDataInfo fills them from the blob values
 * of the same names, ignoring case, and ProteinsLabelsDataInfo inherits these properties.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a protein A280 measurement.
    /// </summary>
    public class ProteinDataInfo : MeasurementDataInfo
    {
        public string ApplicationSubType { get; set; }

        public string ProteinSubType { get; set; }

        public double AvgConc { get; set; }

        public double AvgA280 { get; set; }

        public double AvgA260280 { get; set; }

        public double MolWeight { get; set; }

        public double ExtCoeff1000 { get; set; }

        public double ExtCoeff { get; set; }

        public bool BaselineCorrection { get; set; }

        public double BaselineWavelength { get; set; }

        public double BaselineAbs { get; set; }

        public string DeconvolutionStatus { get; set; }

        /// <summary>
        /// Read from its value's text as a DeconvolutionResultInfo. If reading throws, it stays
        /// null.
        /// </summary>
        public DeconvolutionResultInfo DeconvolutionData { get; set; }
    }
}
