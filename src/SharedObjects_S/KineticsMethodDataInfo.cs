using System.Collections.Generic;
using DataStorage.SharedObjects;

namespace DataStorage.SharedObjects_S
{
    /// <summary>
    /// One reading of a kinetics run: its stage, its time in the run and the absorbance at each
    /// monitored wavelength.
    /// </summary>
    public class KineticsMethodDataInfo : MeasurementDataInfo
    {
        public int StageNumber { get; set; }

        public double VectorTime { get; set; }

        public List<double> WavelengthAbsorbanceList { get; set; }

        public KineticsMethodParametersInfo MethodParametersInfo { get; set; }
    }
}
