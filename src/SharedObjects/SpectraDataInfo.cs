using System;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// A diagnostics measurement's spectrum and the local time it was taken.
    /// </summary>
    public class SpectraDataInfo : MeasurementDataInfo
    {
        public DateTime SampleTime { get; set; }
    }
}
