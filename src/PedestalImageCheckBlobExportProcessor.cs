/*
 * Turns one pedestal image-check measurement row into a tab-separated text block with CRLF line
 * ends for export. ProcessBlob(measurement) first stores the sample time, serial number and
 * firmware and software versions in instance fields. It then calls BuildDataRow, which reads those
 * fields together with a PedestalImageCheckResultInfo taken from the blob. Because the fields
 * carry values from one call to the next, BuildDataRow depends on ProcessBlob having just filled
 * them. The two-argument ProcessBlob and GetHeader both return empty strings.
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
    internal class PedestalImageCheckBlobExportProcessor: IExportBlobProcessor
    {
        /// <summary>
        /// Captured once at construction, so a later change to the thread culture does not affect
        /// the labels or the date format of this instance.
        /// </summary>
        protected readonly CultureInfo ResourceCulture;
        public string Seperator { get; private set; }

        /// <summary>
        /// Per-measurement values set by ProcessBlob and read by BuildDataRow; each call overwrites
        /// them.
        /// </summary>
        private string _strSampleTime;
        private string _strSerialNumber;
        private string _strFirmwareVersion;
        private string _strSoftwareVersion;

        #region Constructors

        public PedestalImageCheckBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";
        }
        #endregion

        /// <summary>
        ///     This method just does not apply to this DataSet.
        /// </summary>
        /// <param name="measurementin"></param>
        /// <param name="groupData"></param>
        /// <returns></returns>
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            // Returns an empty string rather than null, so a caller that concatenates the results
            // adds nothing.
            return "";
        }

        public string ProcessBlob(MeasurementTableRow measurement)
        {
            if (measurement==null) throw new ArgumentNullException();

            //Get Sample Time, SerialNumber, Software and Firmware for this measurement
            object workflowArgsValue;
            // If the blob has no "WorkflowArgs" entry, workflowArgsValue stays null and the versions are
            // looked up in an empty dictionary.
            measurement.Blob.TryGetValue("WorkflowArgs", out workflowArgsValue);
            // If the entry holds a value that is not a string, this cast throws
            // InvalidCastException.
            var workflowArgs = (string) workflowArgsValue;
            // The ?? fallback covers a null result from the deserializer, so the version lookups
            // below run on an empty dictionary instead of throwing.
            var workingDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(workflowArgs) ?? new Dictionary<string, object>();

            // The stored value is used as ticks. A DateTime built from ticks has Kind Unspecified,
            // and ToLocalTime treats Unspecified as UTC, so the ticks are read as UTC and shifted
            // to local time.
            var dt = new DateTime(measurement.DateTime);
            var localDt = dt.ToLocalTime();
            _strSampleTime = localDt.ToString(ResourceCulture);
            _strSerialNumber = measurement.BenchSerialNumber;

            // TryGetValue sets version to null when the key is missing, so a missing version
            // becomes null and its row is left out of BuildDataRow.
            object version = null;
            workingDictionary.TryGetValue("firmwareversion", out version);
            _strFirmwareVersion = (string)version;

            workingDictionary.TryGetValue("softwareversion", out version);
            _strSoftwareVersion = (string)version;

            // The result values for the data rows come from the blob itself, separate from the
            // workflow arguments read above.
            var dataInfo = MeasurementTableRowProcessor.GetPedestalImageResultInfo(measurement.Blob);

            return BuildDataRow(dataInfo);
        }

        private string BuildDataRow(PedestalImageCheckResultInfo dataInfo)
        {
            // A null result gives null, not an empty string, so callers must handle both.
            if (dataInfo == null) return null;

            var sb = new StringBuilder();

            // The title row ends with a separator before its CRLF, leaving an empty second cell.
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("AppPedestalImageChek", ResourceCulture));
            sb.Append(Seperator);
            sb.Append("\r\n");

            // Sample Time Row
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strDateAndTime", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(_strSampleTime);
            sb.Append("\r\n");

            // Unlike the version rows, the serial-number row is always written, with an empty
            // value when the bench serial number is null.
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strSerialNumLabel", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(_strSerialNumber);
            sb.Append("\r\n");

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

            // The column header row begins with a separator, so the first cell is empty and Value
            // and Acceptance Limits sit above the value and limit columns of the rows below.
            sb.Append("\r\n");
            sb.Append(Seperator);
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strValue", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strAcceptanceLimits", ResourceCulture));
            sb.Append("\r\n\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strEmptyColumnDetection", ResourceCulture));
            sb.Append(Seperator);
            // The value cell depends on whether CompletionCode contains the substring, using an
            // ordinal, case-sensitive match; the limit cell is always the Pass string.
            sb.Append(dataInfo.CompletionCode.Contains("BrokenColumn") ? ZENVANIXStrings.ResourceManager.GetString("strPass", ResourceCulture) : ZENVANIXStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strPass", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strSharpness", ResourceCulture));
            sb.Append(Seperator);
            // F2 formats with the current thread culture at call time; for example 3.14159 becomes
            // "3.14".
            sb.Append(dataInfo.Sharpness.ToString("F2"));
            sb.Append(Seperator);
            sb.Append("> " + dataInfo.SharpnessMin);
            sb.Append("\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strBackgroundExp", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(dataInfo.GrayscaleBackgroundAverage);
            sb.Append(Seperator);
            // The limit cell is a range, for example a minimum of 40 and a maximum of 200 gives
            // "40 - 200".
            sb.Append(dataInfo.BackgroundExposureMin + " - " + dataInfo.BackgroundExposureMax);
            sb.Append("\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strBackgroundQlty", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(dataInfo.GrayscaleBackgroundStdDev.ToString("F2"));
            sb.Append(Seperator);
            // For example a maximum of 1.5 gives "< 1.50".
            sb.Append("< " + dataInfo.BackgroundQualityMax.ToString("F2"));
            sb.Append("\r\n");

            sb.Append(ZENVANIXStrings.ResourceManager.GetString("strEdgeDetection", ResourceCulture));
            sb.Append(Seperator);
            sb.Append(dataInfo.NumberOfDetectedHorizontalEdges);
            sb.Append(Seperator);
            // The edge row shows the detected count and then the minimum, with no comparison sign.
            sb.Append(dataInfo.EdgeMin);
            sb.Append("\r\n");

            
            // The block ends with the CRLF of the edge-detection row.
            return sb.ToString();
        }

        public string GetHeader()
        {
            return "";
        }
    }
}
