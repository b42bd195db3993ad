/*
 * Holds a microarray measurement's results. MeasurementTableRowProcessor.GetMicroArrayDataInfo
 * fills each property from the blob value of the same name, ignoring case, and a "quant" value
 * wins over others.
 */
namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a microarray measurement: nucleic acid and up to two dyes.
    /// </summary>
    public class MicroArrayDataInfo : MeasurementDataInfo
    {
        public double AvgConc { get; set; }

        public double AvgA260280 { get; set; }

        public double AvgA260 { get; set; }

        public double AvgA280 { get; set; }

        public double Factor { get; set; }

        public string OligoSequence { get; set; }

        public bool AnalysisCorrection { get; set; }

        public double AnalysisCorrectionWavelength { get; set; }

        public double AnalysisCorrectionWavelengthAbs { get; set; }

        /// <summary>
        /// From a "dye1" entry, plain text becomes dye1Name and a map's members become "dye1" plus
        /// their key. Its "Unit" also fills Dye1Units.
        /// </summary>
        public string Dye1Name { get; set; }

        public string Dye1Units { get; set; }

        public double Dye1Conc { get; set; }

        public double Dye1Abs { get; set; }

        public string Dye2Name { get; set; }

        public string Dye2Units { get; set; }

        public double Dye2Conc { get; set; }

        public double Dye2Abs { get; set; }
    }
}
