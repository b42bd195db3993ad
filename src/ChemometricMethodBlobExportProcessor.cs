/*
 * Turns one chemometric method measurement into a tab-separated text row of date, sample name and
 * one value per quantified component, and builds a header from the same method's component list.
 * ProcessBlob replaces the stored _dataItem, and both BuildDataRow and GetHeader read that shared
 * state. The header therefore reflects the method of the most recently processed measurement. The
 * number and precision of the result columns depend on the method parameters rather than on a
 * fixed layout.
 */
using System.Globalization;
using System.Text;
using DataStorage.SharedObjects;
using ZENVANIX.Resources;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    public class ChemometricMethodBlobExportProcessor : IExportBlobProcessor
    {
        public string Seperator { get; private set; }

        /// <summary>
        /// Captured at construction; every number is formatted with it, so decimal separators
        /// follow that culture.
        /// </summary>
        protected readonly CultureInfo ResourceCulture;
        protected Schema.MeasurementTableRow Measurement;
        /// <summary>
        /// Shared state: ProcessBlob overwrites it, while BuildDataRow and GetHeader read it. The
        /// constructor seeds it so GetHeader can run before any measurement has been processed.
        /// </summary>
        private ChemometricMethodDataInfo _dataItem;

        public ChemometricMethodBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";
            _dataItem = new ChemometricMethodDataInfo();
        }

        public string ProcessBlob(Schema.MeasurementTableRow measurementin, Schema.GroupDataTableRow groupData)
        {
            return "";
        }

        public string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            // A null measurement yields an empty row and leaves the previous _dataItem in place.
            if (measurement == null) return "";
            Measurement = measurement;

            _dataItem = MeasurementTableRowProcessor.GetChemometricMethodDataInfo(measurement, true);

            return BuildDataRow();
        }

        /// <summary>
        /// Virtual, so a derived class can replace the row layout while reusing ProcessBlob.
        /// </summary>
        protected virtual string BuildDataRow()
        {
            var sb = new StringBuilder();

            if (_dataItem.DataVector != null)
            {
                var date = _dataItem.DataVector.Time.ToLocalTime();
                sb.Append(date.ToString(ResourceCulture));
            }
            sb.Append(Seperator);
            if (_dataItem.DataVector != null)
            {
                sb.Append(_dataItem.DataVector.Title);
            }
            sb.Append(Seperator);
            if (_dataItem.QuantComponentResultsList != null)
            {
                // The loop stops at the shorter of the results list and the component definitions,
                // so a result with no matching definition is skipped instead of indexing past the
                // list. Each value is followed by a separator, so the row ends with one, as the
                // header does.
                for (var i = 0; i < _dataItem.QuantComponentResultsList.Count && i < _dataItem.MethodParametersInfo.QuantComponentList.Count; i++)
                {
                    // Each component sets its own precision: DecimalPoints 2 gives format F2, so
                    // 1.2345 is written as 1.23.
                    var format = "F" + _dataItem.MethodParametersInfo.QuantComponentList[i].DecimalPoints;
                    sb.Append(_dataItem.QuantComponentResultsList[i].Result.ToString(format, ResourceCulture) + Seperator);
                }
            }
            return sb.ToString();
        }

        public string GetHeader()
        {
            // Without method parameters there are no component columns to name, so no header is
            // produced at all.
            if (_dataItem.MethodParametersInfo == null)
            {
                return "";
            }

            var sb = new StringBuilder();
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator);
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + Seperator);
            if (_dataItem.MethodParametersInfo?.QuantComponentList != null)
            {
                foreach (var component in _dataItem.MethodParametersInfo.QuantComponentList)
                {
                    var columnName = component.ComponentName;
                    // Units are appended in parentheses only when present; a component named X
                    // with units mg becomes the column X(mg).
                    if (!string.IsNullOrEmpty(component.Units)) columnName += "(" + component.Units + ")";

                    sb.Append(columnName + Seperator);
                }
            }

            return sb.ToString();
        }
    }
}
