using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a custom method measurement and the method's parameters.
    /// </summary>
    public class CustomMethodDataInfo : MeasurementDataInfo
    {
        public double ResultValue { get; set; }

        public List<double> ResultsFormulaList { get; set; }

        public bool BaselineCorrection { get; set; }

        public double BaselineCorrectionAbs { get; set; }

        public double AnalysisWavelengthAbs { get; set; }

        public CustomMethodParametersInfo MethodParametersInfo { get; set; }
    }
}
