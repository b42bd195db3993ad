/*
 * A plain data holder for a name, Abs and Conc numbers, and a units string.
 */
namespace ZENVANIX.DataStorage
{
    public class DyeExportInfo
    {
        public string Name { get; set; }
        public double Abs { get; set; }
        public double Conc { get; set; }
        public string Units { get; set; }
    }
}
