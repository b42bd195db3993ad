using System.Collections.Generic;

namespace DataStorage.SharedObjects_S
{
    /// <summary>
    /// A kinetics method's parameters, stored as "KineticsMethod_Params".
    /// </summary>
    public class KineticsMethodParametersInfo
    {
        public bool IsValid { get; set; }

        public TimeUnitsEnum TimeUnits { get; set; }

        public List<double> WavelengthsToMonitor { get; set; }
    }

    public enum TimeUnitsEnum
    {
        Seconds,
        Minutes
    }
}
