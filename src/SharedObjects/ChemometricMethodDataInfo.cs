using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a chemometric method measurement, one per component of the method.
    /// </summary>
    public class ChemometricMethodDataInfo : MeasurementDataInfo
    {
        public List<QuantComponentResultInfo> QuantComponentResultsList { get; set; }

        public ChemometricMethodParametersInfo MethodParametersInfo { get; set; }
    }

    public class QuantComponentResultInfo
    {
        public double Result { get; set; }
    }
}
