// Stand-in for the spectral-data library's results collection: replacement written for this project.
using DataVectorInterfaces;

namespace DataContainers
{
    public static class ResultsCollection
    {
        /// <summary>
        /// Hands back the wavelength-calibration and quant lines the vector carries; true when there are any.
        /// </summary>
        public static bool GetWLCalibAndQuant(IDataVector vector, ref string[] lines)
        {
            lines = vector.ResultLines;
            return lines != null && lines.Length > 0;
        }
    }
}
