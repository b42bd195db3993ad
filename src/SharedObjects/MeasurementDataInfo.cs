using DataVectorInterfaces;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// What every measurement's result object carries: its data vector (null when not loaded).
    /// </summary>
    public class MeasurementDataInfo
    {
        public IDataVector DataVector { get; set; }
    }
}
