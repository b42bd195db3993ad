/*
 * Turns UV-Vis measurement rows into tab-separated text for export. ProcessBlob stores the row and
 * builds a data line from its decoded UvVisDataInfo; GetHeader builds the matching header from the
 * last stored row and, from its WorkflowArgs, sets the wavelength list that later rows use for
 * absorbance columns. ProcessBlob must therefore run before GetHeader returns anything, and rows
 * built before GetHeader have no wavelength columns. Both outputs end with a trailing separator.
 */
namespace ZENVANIX.DataStorage_S {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using global::DataStorage.Schema;
    using global::DataStorage.SharedObjects;
    using ZENVANIX.Resources;
    using NServiceKit.Text;
    using DataVectorOperations;
    using ZENVANIX.DataStorage;

    public class UVVisBlobExportProcessor : IExportBlobProcessor {
        /// <summary>
        /// Captured once at construction; dates and most resource lookups use it, while the F0 and
        /// F2 number formats use the thread's culture at call time.
        /// </summary>
        protected readonly CultureInfo ResourceCulture;
        protected MeasurementTableRow Measurement;
        /// <summary>
        /// Filled only by GetHeader; empty until then.
        /// </summary>
        private List<int> wavelengths;

        #region Properties
        public string Seperator { get; private set; }
        #endregion

        public UVVisBlobExportProcessor() {
            Seperator = "\t";
            ResourceCulture = CultureInfo.CurrentCulture;
            Measurement = null;
            wavelengths = new List<int>();
        }

        public string ProcessBlob(MeasurementTableRow measurement) {
            if (measurement == null) throw new ArgumentNullException("measurement");

            // Stored so GetHeader can read this row's WorkflowArgs.
            Measurement = measurement;
            UvVisDataInfo rawData = MeasurementTableRowProcessor.GetUvVisDataInfo(measurement, true);
            return BuildDataRow(rawData);
        }

        /// <summary>
        /// Columns in order: local time, sample title, automated pathlength on or off, analytical
        /// wavelength or off, baseline text, then one F2 absorbance per wavelength. An empty date
        /// or title still gets its separator, so columns stay aligned with the header.
        /// </summary>
        protected string BuildDataRow(UvVisDataInfo dataInfo) {

            StringBuilder sb = new StringBuilder();

            if (dataInfo.DataVector != null)
            {
                DateTime time = dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(time.ToString(ResourceCulture));
            }
            sb.Append(Seperator);

            if (dataInfo.DataVector != null)
            {
                sb.Append(dataInfo.DataVector.Title);
            }
            sb.Append(Seperator);

            if (dataInfo.AutoPathlength) {
                sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvON",ResourceCulture) + Seperator);
            } else {
                sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvOFF",ResourceCulture) + Seperator);
            }

            if (dataInfo.UseAnalyticalWavelength) {
                sb.Append(dataInfo.AnalyticalWavelength.ToString("F0") +
                          ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strNm",ResourceCulture) + Seperator);
            } else {
                sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvOFF",ResourceCulture) + Seperator);
            }

            // Looked up without ResourceCulture. With baseline correction, example: BaselineAbs
            // 0.0512 at wavelength 340 gives "0.05 ", the strAbs text, " @ 340.00" and the strNm
            // text.
            string baselineText = ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("DyeNone");
            if (dataInfo.BaselineCorrection) {
                baselineText = dataInfo.BaselineAbs.ToString("F2") + " " +
                    ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strAbs",ResourceCulture) +
                    " @ " + dataInfo.BaselineWavelength.ToString("F2") +
                    ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strNm",ResourceCulture);
            }
            sb.Append(baselineText + Seperator);

            double absorbance;

            // Uses the list from the last GetHeader call, even if this row's own WorkflowArgs list
            // differs.
            foreach(int wavelength in wavelengths) {
                VectorTools.ExtractElement(dataInfo.DataVector, wavelength, out absorbance);
                sb.Append(absorbance.ToString("F2"));
                sb.Append(Seperator);
            }

            return sb.ToString();
        }

        public string ProcessBlob(MeasurementTableRow measurementin,GroupDataTableRow groupData){
            return "";
        }

        /// <summary>
        /// Returns an empty string until ProcessBlob has stored a row. The five fixed labels match
        /// the first five data columns; wavelength labels follow only when WorkflowArgs holds a
        /// uvvislist entry, for example 260 and 280 give "260 " and "280 " each with the strNm text
        /// and a tab.
        /// </summary>
        public string GetHeader() {
            if (Measurement == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvDate",ResourceCulture) + Seperator +
                      ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvSampleName",ResourceCulture) + Seperator);
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvAutomatedPathlength",ResourceCulture) +
                      Seperator);
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvAnalyticalWavelength",ResourceCulture) +
                      Seperator);
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("csvBaseLine",ResourceCulture) + Seperator);

            if (Measurement.Blob.ContainsKey("WorkflowArgs")) {
                string args = (string)Measurement.Blob["WorkflowArgs"];
                // WorkflowArgs is a serialized string dictionary, and its uvvislist value is
                // itself a serialized integer list.
                Dictionary<string, string> workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(args);
                if (workflowArgs != null) {
                    if (workflowArgs.ContainsKey("uvvislist")) {
                        List<int> uvvislist =  TypeSerializer.DeserializeFromString<List<int>>(workflowArgs["uvvislist"]);
                        // If the list fails to deserialize, the data rows get no wavelength columns.
                        wavelengths = uvvislist ?? new List<int>();
                        if (uvvislist != null) {
                            foreach (int wavelength in uvvislist) {
                                sb.Append(wavelength.ToString(CultureInfo.CurrentCulture) + " " + ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strNm"));
                                sb.Append(Seperator);
                            }
                        }
                    }
                }
            }

            return sb.ToString();
        }
    }
}
