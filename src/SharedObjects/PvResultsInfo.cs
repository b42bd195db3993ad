using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// One line of a performance verification: a value per pathlength (1.0, 0.2, 0.1, 0.05, 0.03 mm).
    /// </summary>
    public class PvResultsInfo
    {
        public string ResultName { get; set; }

        public List<double> DataList { get; set; }

        public int NumMeasurementsComplete { get; set; }

        public string PassFailStatus { get; set; }
    }
}
