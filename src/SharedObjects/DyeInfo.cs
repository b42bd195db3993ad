using System;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// A dye as stored in the group data, and the change asked for it.
    /// </summary>
    public class DyeInfo
    {
        public Guid DyeId { get; set; }

        public string Name { get; set; }

        public double Coefficient { get; set; }

        public int Wavelength { get; set; }

        public double Correction260 { get; set; }

        public double Correction280 { get; set; }

        public bool Locked { get; set; }

        public bool IsVisible { get; set; }

        public string Unit { get; set; }

        public DyeOperationEnum DyeOperation { get; set; }
    }

    public enum DyeOperationEnum
    {
        None,
        Add,
        Update,
        Delete
    }
}
