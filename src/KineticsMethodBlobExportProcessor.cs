/*
 * Writes kinetics measurements as tab-separated rows, one per ProcessBlob call, and builds a
 * header to match. Each call fetches the measurement's data item, builds a row from it, and then
 * keeps it as the previous item. The next row can then show the change in each wavelength's
 * absorbance since the prior call. GetHeader reads the most recently stored item, so its
 * wavelength columns follow whatever was processed last. The two-argument ProcessBlob returns an
 * empty string and leaves the stored items alone.
 */
using System;
using System.Globalization;
using System.Text;
using DataStorage.SharedObjects_S;
using ZENVANIX.Resources;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// Kinetics method blob to Tab-Delimited/csv processor
    /// </summary>
    public class KineticsMethodBlobExportProcessor : IExportBlobProcessor
    {
        protected readonly CultureInfo ResourceCulture;
        protected Schema.MeasurementTableRow Measurement;

        public string Seperator { get; private set; }
        /// <summary>
        /// Holds the item from the prior ProcessBlob call. It is null until the first row has been
        /// built, which makes every delta in the first row "0.000".
        /// </summary>
        private KineticsMethodDataInfo _previousDataItem = null;
        private KineticsMethodDataInfo _dataItem = null;


        public KineticsMethodBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";   //Windows and Mac ENU, DEU, FRA all accept \t
            // Starting with a non-null item lets GetHeader and BuildDataRow dereference _dataItem
            // before any measurement has been processed.
            _dataItem = new KineticsMethodDataInfo();
        }       

        /// <summary>
        /// Process Kinetic blob data
        /// </summary>
        /// <returns></returns>
        public string ProcessBlob(Schema.MeasurementTableRow measurementin, Schema.GroupDataTableRow groupData)
        {
            // Returns an empty string and changes neither the current nor the previous item.
            return "";
        }

        /// <summary>
        ///  Process Kinetic blob data
        /// </summary>
        /// <param name="measurement">Measurement Tablerow</param>
        /// <returns>Kinetics data string.</returns>
        public string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            if (measurement == null) throw new ArgumentNullException("measurement");

            //Deserialize and get KineticsMethodBlobInfo
            Measurement = measurement;
            _dataItem = global::DataStorage.SharedObjects.MeasurementTableRowProcessor.GetKineticsMethodDataInfo(measurement, true);

            var row = BuildDataRow();

            // This is assigned after the row is built, so each row compares against the item from
            // the previous call. Reusing one instance across unrelated measurements carries the
            // last item over into the next.
            _previousDataItem = _dataItem;
            return row;
        }

        /// <summary>
        /// Build a tab delimited or CSV data string for a single KineticsMethodBlob
        /// </summary>
        /// <returns>Kinetics data string.</returns>
        protected virtual string BuildDataRow()
        {
            var sb = new StringBuilder();
            if (_dataItem.DataVector != null)
            {
                var localTime = _dataItem.DataVector.Time.ToLocalTime();
                sb.Append(localTime.ToString(ResourceCulture));
            }
            // The separator is written even when there is no DataVector, so the date cell stays
            // blank and the columns stay aligned.
            sb.Append(Seperator);

            sb.Append(_dataItem.StageNumber.ToString("F0"));
            sb.Append(Seperator);

            // Vector time is shown to two decimals. GetHeader labels this column in minutes or
            // seconds depending on TimeUnits.
            sb.Append(_dataItem.VectorTime.ToString("F2", ResourceCulture));

            if (_dataItem.WavelengthAbsorbanceList != null)
            {
                // Each wavelength adds two cells, absorbance and delta, matching the pair of
                // header columns per monitored wavelength.
                for (var i = 0; i < _dataItem.WavelengthAbsorbanceList.Count; i++)
                {
                    var abs = _dataItem.WavelengthAbsorbanceList[i];
                    sb.Append(Seperator);
                    sb.Append(abs.ToString("F3", ResourceCulture));
                    
                    if (_previousDataItem == null)
                    {
                        sb.Append(Seperator);
                        sb.Append("0.000");
                    }
                    else
                    {
                        sb.Append(Seperator);
                        // The delta uses the same index in the previous item's list, so that list
                        // must be at least as long as the current one. For example, 0.512 now and
                        // 0.500 before give "0.0120" in F4.
                        var delta = abs - _previousDataItem.WavelengthAbsorbanceList[i];
                        sb.Append(delta.ToString("F4", ResourceCulture));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get Header string
        /// </summary>
        /// <returns></returns>
        public string GetHeader()
        {
            // Returns an empty header when the current item has no method parameters.
            if (_dataItem.MethodParametersInfo == null)
            {
                return "";
            }

            var sb = new StringBuilder();
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator);
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvStage", ResourceCulture) + Seperator);
            if (_dataItem.MethodParametersInfo.TimeUnits == TimeUnitsEnum.Minutes)
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvTimeInMinute", ResourceCulture) + Seperator);
            else
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvTimeInSecond", ResourceCulture) + Seperator);

            if (_dataItem.MethodParametersInfo.WavelengthsToMonitor != null)
            {
                foreach (var wl in _dataItem.MethodParametersInfo.WavelengthsToMonitor)
                {
                    // "F0" rounds the wavelength, so 260.4 gives "A260". The paired column adds
                    // the delta string in parentheses, and the header ends with a trailing
                    // separator.
                    sb.Append("A" + wl.ToString("F0") + Seperator);
                    sb.Append("A" + wl.ToString("F0") + "("+ZENVANIXStrings.strDelta+")" + Seperator);
                }
            }

            return sb.ToString();
        }

    }
}
