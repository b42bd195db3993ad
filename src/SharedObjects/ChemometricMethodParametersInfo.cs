using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// A chemometric method's parameters, stored as "ChemometricMethod_Params".
    /// </summary>
    public class ChemometricMethodParametersInfo
    {
        public bool IsValid { get; set; }

        public List<QuantComponentInfo> QuantComponentList { get; set; }
    }

    /// <summary>
    /// A component the method quantifies: its name, units and the decimals shown.
    /// </summary>
    public class QuantComponentInfo
    {
        public string ComponentName { get; set; }

        public string Units { get; set; }

        public int DecimalPoints { get; set; }
    }
}
