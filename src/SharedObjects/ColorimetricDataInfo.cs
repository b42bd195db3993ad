namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a colorimetric protein assay measurement.
    /// </summary>
    public class ColorimetricDataInfo : MeasurementDataInfo
    {
        public double Concentration { get; set; }

        public double AvgAbs { get; set; }

        public double BaselineWavelength { get; set; }

        public double BaselineAbs { get; set; }
    }
}
