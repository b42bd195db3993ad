/*
 * Builds a tab-separated performance-verification export from a group's blob data and adds the
 * sample time of a measurement. ProcessBlob(measurement) only stores the measurement and returns
 * an empty string. ProcessBlob(measurement, groupData) parses the group's Diagnostics_Pv entry
 * into a result list and identity strings, reads the sample time from the stored measurement, and
 * calls BuildDataRow. The sample time therefore appears only if the one-argument overload ran
 * earlier on the same instance. BuildDataRow writes identity lines, a status summary taken from
 * the last result, a path-length header, and one row per result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using ZENVANIX.Resources;
using NServiceKit.Text;

namespace ZENVANIX.DataStorage
{
    internal class PerformanceVerificationBlobExportProcessor : IExportBlobProcessor
    {
        #region Properties

        protected readonly CultureInfo ResourceCulture;
        public string Seperator { get; private set; }
        /// <summary>
        /// Holds the group row from the most recent two-argument ProcessBlob call.
        /// </summary>
        protected GroupDataTableRow GroupData;

        #endregion

        #region Private Variables

        /// <summary>
        /// Starts empty so BuildDataRow still works when a group has no Diagnostics_Pv entry; in
        /// that case the list from an earlier call on the same instance is kept.
        /// </summary>
        private List<PvResultsInfo> _pvData = new List<PvResultsInfo>();
        private string _strSampleTime;
        private string _strSerialNumber;
        private string _strFirmwareVersion;
        private string _strSoftwareVersion;
        /// <summary>
        /// Set by the one-argument ProcessBlob and read by the two-argument one; it stays set for
        /// later calls.
        /// </summary>
        private MeasurementTableRow _measurement;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor.
        /// </summary>
        public PerformanceVerificationBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";
        }
        #endregion


        public string ProcessBlob(MeasurementTableRow measurementin)
        {
            _measurement = measurementin;
            // Produces no text itself; the export comes from the two-argument overload that reads
            // the stored measurement.
            return "";
        }
        /// <summary>
        ///     Method is part of implementation of the interface in order to be able
        ///     to build a standard export function for any data blob.
        /// </summary>
        /// <param name="measurementin"></param>
        /// <param name="groupData"></param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <returns></returns>
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            // The measurement is not checked here because the sample time comes from _measurement
            // instead.
            if (groupData==null) throw new ArgumentNullException("groupData");
            GroupData = groupData;


            var blobData = JsonSerializer.DeserializeFromString<Dictionary<string, string>>(GroupData.BlobData);
            if (blobData.ContainsKey("Diagnostics_Pv"))
            {
                var diagnosticsJson = blobData["Diagnostics_Pv"];
                _pvData = MeasurementTableRowProcessor.GetPvResultListWithoutPassFaillMessage(diagnosticsJson);

                // The same JSON is parsed again as a flat string dictionary to read the three
                // identity values. A missing key gives null, which hides that row in BuildDataRow.
                var diagnosticsData = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(diagnosticsJson);
                _strSerialNumber = diagnosticsData.ContainsKey("serialnumber") ? diagnosticsData["serialnumber"] : null;
                _strFirmwareVersion = diagnosticsData.ContainsKey("firmwareversion") ? diagnosticsData["firmwareversion"] : null;
                _strSoftwareVersion = diagnosticsData.ContainsKey("softwareversion") ? diagnosticsData["softwareversion"] : null;
            }

            // With no stored measurement, _strSampleTime keeps its earlier value, or null on the
            // first call, and the sample time cell is empty.
            if (_measurement != null)
            {
                var dataInfo = MeasurementTableRowProcessor.GetPvSpectraDataInfoWithoutMessage(_measurement);
                if (dataInfo != null && dataInfo.SampleTime != null)  _strSampleTime = dataInfo.SampleTime.ToString(ResourceCulture);
            }
                
            return BuildDataRow();
        }

        #region Private Methods

        /// <summary>
        ///     Build the export text from the performance
        ///     verification results.
        /// </summary>
        /// <returns></returns>
        private string BuildDataRow()
        {
            var sb = new StringBuilder();

            // Title line: application title, separator, pedestal label.
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("AppPerformanceVerification", ResourceCulture) + Seperator + ZENVANIXStrings.ResourceManager.GetString("strPedestal", ResourceCulture) + "\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strSampleTime", ResourceCulture));
            sb.Append(Seperator);
            // The sample time row is always written, even when the time is null.
            sb.Append(_strSampleTime);
            sb.Append("\r\n");

            if (!string.IsNullOrEmpty(_strSerialNumber))
            {
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("strSerialNumLabel", ResourceCulture));
                sb.Append(Seperator);
                sb.Append(_strSerialNumber);
                sb.Append("\r\n");
            }

            if (!string.IsNullOrEmpty(_strFirmwareVersion))
            {
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("strFirmwareVersion", ResourceCulture));
                sb.Append(Seperator);
                sb.Append(_strFirmwareVersion);
                sb.Append("\r\n");
            }

            if (!string.IsNullOrEmpty(_strSoftwareVersion))
            {
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("strSoftwareVersion", ResourceCulture));
                sb.Append(Seperator);
                sb.Append(_strSoftwareVersion);
                sb.Append("\r\n");
            }

            // The last entry in the list is taken as the end run; an empty list gives null and
            // leaves out the count and status lines.
            var endRun = _pvData.Count > 0 ? _pvData[_pvData.Count - 1] : null;
            if (endRun != null)
            {
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("strNumMeasurementsComplete", ResourceCulture) +
                    Seperator + endRun.NumMeasurementsComplete.ToString("F0") + "\r\n");
                sb.Append(ZENVANIXStrings.ResourceManager.GetString("strStatus", ResourceCulture) + Seperator);

                // Ordinal matching: "narrowfailure" shows the narrow-pass message, "widefailure"
                // or "grossfailure" shows the fail message, and any other value, including null,
                // shows the pass message.
                if (endRun.PassFailStatus == "narrowfailure") sb.Append(ZENVANIXStrings.ResourceManager.GetString("strPvNarrowPassMessage", ResourceCulture));
                else if ((endRun.PassFailStatus == "widefailure") || (endRun.PassFailStatus == "grossfailure")) sb.Append(ZENVANIXStrings.ResourceManager.GetString("strPvFailMessage", ResourceCulture));
                else sb.Append(ZENVANIXStrings.ResourceManager.GetString("strPvPassMessage", ResourceCulture));
                // The status block ends with a line that holds only a space, then a blank line.
                sb.Append("\r\n \r\n");
            }

            // The header is followed by one row per result, so its cells line up when each
            // DataList holds the values in path-length order.
            sb.Append(GetPvHeader());
            sb.Append("\r\n");

            foreach (var data in _pvData)
            {
                // A null entry still produces an empty line because the CRLF sits outside this
                // check.
                if (data != null)
                {
                    sb.Append(data.ResultName);
                    sb.Append(Seperator);

                    foreach (var val in data.DataList)
                    {
                        // Values use the resource culture, so in a culture that writes a decimal
                        // comma 0.5 appears as "0,5". Each value is followed by a separator, so
                        // every row ends with a trailing tab.
                        sb.Append(val.ToString(ResourceCulture));
                        sb.Append(Seperator);
                    }
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        private string GetPvHeader()
        {
            // Five fixed path lengths label the data columns. For example 0.05 formats as "0.05
            // mm" in an English culture and as "0,05 mm" in one that writes a decimal comma.
            string postfix = " mm";
            double pathLength1 = 1.0;
            double pathLength2 = 0.2;
            double pathLength3 = 0.1;
            double pathLength4 = 0.05;
            double pathLength5 = 0.03;

            var pvPl1 = pathLength1.ToString(ResourceCulture) + postfix;
            var pvPl2 = pathLength2.ToString(ResourceCulture) + postfix;
            var pvPl3 = pathLength3.ToString(ResourceCulture) + postfix;
            var pvPl4 = pathLength4.ToString(ResourceCulture) + postfix;
            var pvPl5 = pathLength5.ToString(ResourceCulture) + postfix;

            var pvSb = new StringBuilder();
            // The first cell is a single space above the result-name column, and every cell,
            // including the last, ends with a separator.
            pvSb.Append(" " + Seperator +
                        pvPl1 + Seperator +
                        pvPl2 + Seperator +
                        pvPl3 + Seperator +
                        pvPl4 + Seperator +
                        pvPl5 + Seperator);
            return pvSb.ToString();
        }
        #endregion

        public string GetHeader()
        {
            // Returns an empty string; the header lines are written inside BuildDataRow.
            return "";
        }
    }
}
