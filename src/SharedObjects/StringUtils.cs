using System.Text.RegularExpressions;

namespace DataStorage.SharedObjects
{
    public static class StringUtils
    {
        /// <summary>
        /// The readable name of an application subtype: without the A205 method prefix, words
        /// split, e.g. "ProteinA205MethodOther" gives "Other", "OtherProteinEmw" "Other Protein Emw".
        /// </summary>
        public static string GetActualApplicationTypeName(string applicationSubType)
        {
            if (string.IsNullOrEmpty(applicationSubType)) return applicationSubType;
            return Regex.Replace(applicationSubType.Replace("ProteinA205Method", ""), "(?<=[a-z]{2})(?=[A-Z0-9])", " ");
        }
    }
}
