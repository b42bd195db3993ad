using System;

namespace DataStorage.Schema
{
    /// <summary>
    /// A stored method (custom, chemometric or kinetics): its group, its kind (the GroupKey), its
    /// details (name and description) and its serialized parameters.
    /// </summary>
    public class CustomMethodDetails
    {
        public Guid GroupId { get; set; }

        public string MethodType { get; set; }

        public string MethodName { get; set; }

        public string MethodDetails { get; set; }

        public string SerializedParametersInfo { get; set; }

        public bool IsValid { get; set; }
    }
}
