namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Results of a cell culture (OD600) measurement.
    /// </summary>
    public class CellCultureDataInfo : MeasurementDataInfo
    {
        public double Abs600 { get; set; }

        public double AbsCorr { get; set; }

        public double Nm { get; set; }

        public double AbsAtNm { get; set; }

        public double A600Factor { get; set; }

        public double NumberCellsML { get; set; }
    }
}
