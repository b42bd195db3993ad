using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataStorage.Schema;
using DataStorage.SharedObjects_S;
using NServiceKit.Text;
using ZENVANIX.CommonUtilities;
using Json = System.Text.Json;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Builds the result objects of a stored measurement from its blob. Every builder goes through
    /// one routine: the blob entries are gathered into one table of values keyed by property name
    /// (the maps "WorkflowArgs", "quant", "DiagnosticsImageData" give their keys, "dye1"/"dye2"
    /// and "WibAnalysisResults_*" give theirs behind the entry's prefix, plain entries such as
    /// "oligosequence" give themselves), and each writable property takes the value of its name.
    /// </summary>
    public static class MeasurementTableRowProcessor
    {
        private const string WibPrefix = "WibAnalysisResults_";
        private static readonly MethodInfo _readText = typeof(TypeSerializer).GetMethod("DeserializeFromString", new[] { typeof(string) });

        public static CellCultureDataInfo GetCellCultureDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<CellCultureDataInfo>(row, loadDataVector);
        }

        public static ChemometricMethodDataInfo GetChemometricMethodDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<ChemometricMethodDataInfo>(row, loadDataVector);
        }

        public static ColorimetricDataInfo GetColorimetricDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<ColorimetricDataInfo>(row, loadDataVector);
        }

        public static CustomMethodDataInfo GetCustomMethodDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<CustomMethodDataInfo>(row, loadDataVector);
        }

        public static KineticsMethodDataInfo GetKineticsMethodDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<KineticsMethodDataInfo>(row, loadDataVector);
        }

        public static MicroArrayDataInfo GetMicroArrayDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<MicroArrayDataInfo>(row, loadDataVector);
        }

        public static NucleicAcidDataInfo GetNucleicAcidDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<NucleicAcidDataInfo>(row, loadDataVector);
        }

        public static ProteinA205DataInfo GetProteinA205DataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<ProteinA205DataInfo>(row, loadDataVector);
        }

        public static ProteinDataInfo GetProteinDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<ProteinDataInfo>(row, loadDataVector);
        }

        public static ProteinsLabelsDataInfo GetProteinsLabelsDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<ProteinsLabelsDataInfo>(row, loadDataVector);
        }

        public static UvVisDataInfo GetUvVisDataInfo(this MeasurementTableRow row, bool loadDataVector)
        {
            return Build<UvVisDataInfo>(row, loadDataVector);
        }

        public static SpectraDataInfo GetIntensityCheckSpectraDataInfo(this MeasurementTableRow row)
        {
            return GetSpectraDataInfo(row);
        }

        public static SpectraDataInfo GetPvSpectraDataInfoWithoutMessage(this MeasurementTableRow row)
        {
            return GetSpectraDataInfo(row);
        }

        /// <summary>
        /// Reads the group blob's "Diagnostics_Intensity" map (results keyed by property name).
        /// </summary>
        public static IntensityCheckResultsInfo GetIntensityCheckResultsInfo(string diagnostics)
        {
            return Fill(new IntensityCheckResultsInfo(), ParseMap(diagnostics) ?? new Dictionary<string, string>());
        }

        /// <summary>
        /// Reads the results list kept under "PvResults" in the group blob's "Diagnostics_Pv" map.
        /// </summary>
        public static List<PvResultsInfo> GetPvResultListWithoutPassFaillMessage(string diagnostics)
        {
            string results;
            var values = ParseMap(diagnostics);
            if (values == null || !values.TryGetValue("PvResults", out results)) return new List<PvResultsInfo>();
            return (List<PvResultsInfo>)ReadText(results, typeof(List<PvResultsInfo>)) ?? new List<PvResultsInfo>();
        }

        /// <summary>
        /// Null when the measurement carries no "DiagnosticsImageData".
        /// </summary>
        public static PedestalImageCheckResultInfo GetPedestalImageResultInfo(IDictionary<string, object> blob)
        {
            if (!blob.ContainsKey("DiagnosticsImageData")) return null;
            return Fill(new PedestalImageCheckResultInfo(), Values(blob));
        }

        public static string GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum units)
        {
            switch (units)
            {
                case CustomMethodUnitsEnum.Percent: return "%";
                case CustomMethodUnitsEnum.ugPerML: return "µg/mL";
                case CustomMethodUnitsEnum.MgPerMl: return "mg/mL";
                default: return units.ToString();
            }
        }

        private static T Build<T>(MeasurementTableRow row, bool loadDataVector) where T : MeasurementDataInfo, new()
        {
            var info = Fill(new T(), Values(row.Blob));
            object vector;
            if (loadDataVector && row.Blob.TryGetValue("IDataVector", out vector)) info.DataVector = Text(vector).DeserializeDVFromString();
            return info;
        }

        private static SpectraDataInfo GetSpectraDataInfo(MeasurementTableRow row)
        {
            var info = Build<SpectraDataInfo>(row, true);
            info.SampleTime = (info.DataVector != null ? info.DataVector.Time : new DateTime(row.DateTime, DateTimeKind.Utc)).ToLocalTime();
            return info;
        }

        /// <summary>
        /// The blob's values by property name. Results ("quant") are taken last, so they win over
        /// settings of the same name; a dye's "Unit" fills its "Units".
        /// </summary>
        private static Dictionary<string, string> Values(IDictionary<string, object> blob)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in blob.OrderBy(e => e.Key == "quant"))
            {
                var text = Text(entry.Value);
                var prefix = entry.Key.StartsWith(WibPrefix) ? entry.Key.Substring(WibPrefix.Length) : entry.Key.StartsWith("dye") ? entry.Key : "";
                var map = ParseMap(text);
                if (map == null)
                {
                    values[prefix.Length > 0 ? prefix + "Name" : entry.Key] = text;
                    continue;
                }
                foreach (var pair in map.Where(p => p.Value != null))
                {
                    values[prefix + pair.Key] = pair.Value;
                    if (pair.Key == "Unit") values[prefix + "Units"] = pair.Value;
                }
            }
            string methodParams;
            if (values.TryGetValue("MethodParams", out methodParams))
            {
                foreach (var pair in ParseMap(methodParams) ?? new Dictionary<string, string>())
                {
                    if (pair.Key.EndsWith("_Params")) values["MethodParametersInfo"] = pair.Value;
                }
            }
            return values;
        }

        private static T Fill<T>(T info, Dictionary<string, string> values)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                string text;
                if (!property.CanWrite || !values.TryGetValue(property.Name, out text)) continue;
                try
                {
                    property.SetValue(info, ReadText(text, property.PropertyType));
                }
                catch (Exception)
                {
                    // A value that does not read as the property's type leaves the property as it was.
                }
            }
            return info;
        }

        private static object ReadText(string text, Type type)
        {
            return type == typeof(string) ? text : _readText.MakeGenericMethod(type).Invoke(null, new object[] { text });
        }

        /// <summary>
        /// Blob values come back from the database as text; values not yet stored are objects.
        /// </summary>
        private static string Text(object value)
        {
            return value as string ?? (value == null ? null : JsonSerializer.SerializeToString(value));
        }

        /// <summary>
        /// A JSON or JSV object as its members' text (raw JSON for nested values); null for other text.
        /// </summary>
        private static Dictionary<string, string> ParseMap(string text)
        {
            if (text == null || !text.TrimStart().StartsWith("{")) return null;
            try
            {
                return JsonSerializer.DeserializeFromString<Dictionary<string, object>>(text).ToDictionary(p => p.Key, p => (string)p.Value);
            }
            catch (Json.JsonException)
            {
                return TypeSerializer.DeserializeFromString<Dictionary<string, string>>(text);
            }
        }
    }
}
