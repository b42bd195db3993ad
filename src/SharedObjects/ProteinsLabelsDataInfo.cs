namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a proteins and labels measurement: the protein and up to two dyes.
    /// </summary>
    public class ProteinsLabelsDataInfo : ProteinDataInfo
    {
        public string Dye1Name { get; set; }

        public string Dye1Units { get; set; }

        public double Dye1Conc { get; set; }

        public double Dye1Abs { get; set; }

        public string Dye2Name { get; set; }

        public string Dye2Units { get; set; }

        public double Dye2Conc { get; set; }

        public double Dye2Abs { get; set; }

        public bool AnalysisCorrection { get; set; }

        public double AnalysisCorrectionWavelength { get; set; }

        public double AnalysisCorrectionWavelengthAbs { get; set; }

        public bool SlopingDyeCorrection { get; set; }
    }
}
