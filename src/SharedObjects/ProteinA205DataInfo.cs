/*
 * Holds a protein A205 measurement's results. MeasurementTableRowProcessor.GetProteinA205DataInfo
 * fills them from the blob values of the same names.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a protein A205 measurement.
    /// </summary>
    public class ProteinA205DataInfo : MeasurementDataInfo
    {
        public string ApplicationSubType { get; set; }

        public double ExtCoeff { get; set; }

        public double AvgConc { get; set; }

        public double AvgA205 { get; set; }

        public double AvgA280 { get; set; }

        /// <summary>
        /// A stored value that does not read as bool leaves this false.
        /// </summary>
        public bool BaselineCorrection { get; set; }

        public double BaselineWavelength { get; set; }

        public double BaselineAbs { get; set; }
    }
}
