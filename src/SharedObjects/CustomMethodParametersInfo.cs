using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// A custom method's parameters, stored as "CustomMethod_Params".
    /// </summary>
    public class CustomMethodParametersInfo
    {
        public bool IsValid { get; set; }

        public string ResultName { get; set; }

        public CustomMethodUnitsEnum ResultUnits { get; set; }

        public double AnalysisWavelength { get; set; }

        public EquationInfo AnalysisEquation { get; set; }

        public List<EquationInfo> FormulaList { get; set; }

        public double BaselineWavelength { get; set; }

        public AnalysisCorrectionEnum AnalysisCorrection { get; set; }

        public double AnalysisCorrectionWavelengthSingle { get; set; }

        public double AnalysisCorrectionWavelengthOne { get; set; }

        public double AnalysisCorrectionWavelengthTwo { get; set; }
    }

    /// <summary>
    /// A named formula of a custom method and the units of its result.
    /// </summary>
    public class EquationInfo
    {
        public string EquationName { get; set; }

        public string Units { get; set; }
    }

    public enum AnalysisCorrectionEnum
    {
        None,
        Single,
        Sloping
    }
}
