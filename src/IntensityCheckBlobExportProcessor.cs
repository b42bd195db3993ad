/*
 * Formats one intensity check result as a block of localized label and value rows. Each row holds
 * a label, a tab and a value, and ends with CRLF. Calls must come in order: the one-argument
 * ProcessBlob stores the measurement, then the two-argument overload parses the group's JSON blob.
 * That overload reads the "Diagnostics_Intensity" entry for the typed results and for the serial
 * and version strings, and takes the sample time from the stored measurement. BuildDataRow then
 * writes a fixed sequence of sections from those instance fields. GetHeader returns an empty
 * string, so every label is inside the block itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DataStorage.SharedObjects;
using NServiceKit.Text;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// Intensity Check blob to Tab-Delimited/csv processor
    /// </summary>
    internal class IntensityCheckBlobExportProcessor : IExportBlobProcessor
    {
        /// <summary>
        /// Captured once in the constructor and used both for resource lookups and for number
        /// formatting, so labels and decimal marks follow the same culture.
        /// </summary>
        protected readonly CultureInfo ResourceCulture;
        protected Schema.GroupDataTableRow GroupData;
        /// <summary>
        /// These four strings are set by ProcessBlob and read by BuildDataRow. They live on the
        /// instance, so each one keeps its value across calls until it is overwritten.
        /// </summary>
        private string _strSampleTime;
        private string _strSerialNumber;
        private string _strFirmwareVersion;
        private string _strSoftwareVersion;
        /// <summary>
        /// Set only by the one-argument ProcessBlob. The two-argument overload reads it to fill the
        /// sample time, so the one-argument call has to come first for a given measurement.
        /// </summary>
        private Schema.MeasurementTableRow _measurement = null;

        /// <summary>
        /// Written between each label and its value. The constructor sets it to a tab and nothing
        /// else changes it.
        /// </summary>
        public string Seperator { get; private set; }

        /// <summary>
        /// Intensity Check Blob Export Processor
        /// </summary>
        public IntensityCheckBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";   //Windows and Mac ENU, DEU, FRA all accept \t
        }

        /// <summary>
        /// Only records the measurement for the next two-argument call and returns an empty string,
        /// so this call adds no output.
        /// </summary>
        public string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            _measurement = measurement;
            return "";
        }

        /// <summary>
        /// Process IC blob data
        /// </summary>
        /// <param name="groupData">Group Tablerow</param>
        /// <returns></returns>
        public string ProcessBlob(Schema.MeasurementTableRow measurement, Schema.GroupDataTableRow groupData)
        {
            // Only groupData is checked here. The sample time comes from the field set by the
            // one-argument overload.
            if (groupData == null) throw new ArgumentNullException("groupData");

            //Deserialize and get IntensityCheckResultsInfo
            GroupData = groupData;
            var dataItem = (IntensityCheckResultsInfo)null;
            // The group blob is a flat JSON object of string to string. Its
            // "Diagnostics_Intensity" value is itself a serialized string, which is parsed twice
            // below.
            var blobData = JsonSerializer.DeserializeFromString<Dictionary<string, string>>(GroupData.BlobData);

            // Without this key, dataItem stays null and BuildDataRow returns null. The serial and
            // version fields are then left holding whatever they held before.
            if (blobData.ContainsKey("Diagnostics_Intensity"))
            {
                var json = blobData["Diagnostics_Intensity"];

                // This typed result drives the status, timing and numeric rows. The plain
                // dictionary parsed next is used only for the loose serial and version keys.
                dataItem = MeasurementTableRowProcessor.GetIntensityCheckResultsInfo(json);
                // The nested string is parsed again as a flat dictionary, so the lookups below are
                // by exact, lowercase key.
                var diagnosticsData = TypeSerializer.DeserializeFromString<Dictionary<string,string>>(json);
                // Keys that are absent leave the field empty, not holding an earlier call's value.
                _strSerialNumber = diagnosticsData.ContainsKey("serialnumber") ? diagnosticsData["serialnumber"] : null;
                _strFirmwareVersion = diagnosticsData.ContainsKey("firmwareversion") ? diagnosticsData["firmwareversion"] : null;
                _strSoftwareVersion = diagnosticsData.ContainsKey("softwareversion") ? diagnosticsData["softwareversion"] : null;
            }

            // With no stored measurement, _strSampleTime keeps its previous value. On a fresh
            // instance that value is null, which appends nothing.
            if(_measurement != null)
            {
                var spectraDataInfo = MeasurementTableRowProcessor.GetIntensityCheckSpectraDataInfo(_measurement);
                // The sample time is formatted with the captured culture, so its layout follows
                // the user's regional settings.
                _strSampleTime = spectraDataInfo.SampleTime.ToString(ResourceCulture);
            }

            return BuildDataRow(dataItem);
        }

        /// <summary>
        /// Build a tab delimited or CSV data string for a single IntensityCheckResultsInfo
        /// </summary>
        /// <param name="dataInfo">IntensityCheckResultsInfo data.</param>
        /// <returns></returns>
        string BuildDataRow(IntensityCheckResultsInfo dataInfo)
        {
            // A null result tells the caller that no diagnostics entry was found in the blob.
            if (dataInfo == null) return null;
            var sb = new StringBuilder();

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("AppIntensityCheck", ResourceCulture));
            sb.Append(Seperator);

            // The first row pairs the application label with either the cuvette or the pedestal
            // string, chosen by UseCuvette. Every row ends with a literal CRLF.
            sb.Append(dataInfo.UseCuvette ? ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strCuvette", ResourceCulture) : ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strPedestal", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strSampleTime", ResourceCulture));
            sb.Append(Seperator);

            // A null string appended to a StringBuilder adds nothing, so a missing sample time
            // still produces the label and tab.
            sb.Append(_strSampleTime);
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strSerialNumLabel", ResourceCulture));
            sb.Append(Seperator);

            // The serial number row is always written, even when it is empty. The firmware and
            // software rows below are skipped when their values are null or empty.
            sb.Append(_strSerialNumber);
            sb.Append("\r\n");

            if (!string.IsNullOrEmpty(_strFirmwareVersion))
            {
                sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strFirmwareVersion", ResourceCulture));
                sb.Append(Seperator);

                sb.Append(_strFirmwareVersion);
                sb.Append("\r\n");
            }

            if (!string.IsNullOrEmpty(_strSoftwareVersion))
            {
                sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strSoftwareVersion", ResourceCulture));
                sb.Append(Seperator);

                sb.Append(_strSoftwareVersion);
                sb.Append("\r\n");
            }

            // A blank line separates the identification rows from the pass/fail section.
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.strUVStatus);
            sb.Append(Seperator);

            // The check is an exact, case-sensitive match against "pass". Any other value,
            // including null or "Pass", prints the localized Fail string.
            sb.Append(dataInfo.UvStatus == "pass" ? ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strPass", ResourceCulture) : ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.strVisStatus);
            sb.Append(Seperator);

            sb.Append(dataInfo.VisStatus == "pass" ? ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strPass", ResourceCulture) : ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.strBiasStatus);
            sb.Append(Seperator);

            sb.Append(dataInfo.BiasStatus == "pass" ? ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strPass", ResourceCulture) : ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            // general info
            sb.Append("\r\n");
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strGeneralInfo", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strUvTimeLabel", ResourceCulture));
            sb.Append(Seperator);

            sb.Append(dataInfo.StrUvTime);
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strVisTimeLabel", ResourceCulture));
            sb.Append(Seperator);

            sb.Append(dataInfo.StrVisTime);
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strBiasLabel", ResourceCulture));
            sb.Append(Seperator);

            // Bias and shift use "F3" without an explicit culture, so they follow the thread's
            // current culture. For example, 0.5 becomes "0.500".
            sb.Append(dataInfo.ValBias.ToString("F3"));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strShiftLabel", ResourceCulture));
            sb.Append(Seperator);

            sb.Append(dataInfo.ValShift.ToString("F3"));
            sb.Append("\r\n");

            sb.Append("\r\n");
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strWaveAcc", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strOffsetLabel", ResourceCulture));
            sb.Append(Seperator);

            sb.Append(dataInfo.ValOffset.ToString("F3"));
            sb.Append("\r\n");

            // Five fixed peak labels are built from constants, formatted with the captured culture
            // and given the " nm" suffix. For example, 362.41 under a comma-decimal culture
            // becomes "362,41 nm".
            var strUnit = " nm";
            var w1 = 260.7;
            var w2 = 362.41;
            var w3 = 484.43;
            var w4 = 529.2;
            var w5 = 823.16;
            var strWaveLength1 = w1.ToString(ResourceCulture) + strUnit;
            var strWaveLength2 = w2.ToString(ResourceCulture) + strUnit;
            var strWaveLength3 = w3.ToString(ResourceCulture) + strUnit;
            var strWaveLength4 = w4.ToString(ResourceCulture) + strUnit;
            var strWaveLength5 = w5.ToString(ResourceCulture) + strUnit;

            sb.Append("\r\n");
            sb.Append(ZENVANIX.Resources.ZENVANIXStrings.ResourceManager.GetString("strPeaksLabel", ResourceCulture));
            sb.Append("\r\n");

            // Each peak row pairs a fixed label with ValWave1 through ValWave5 in order, and each
            // value is shown to three decimals.
            sb.Append(strWaveLength1);
            sb.Append(Seperator);
            sb.Append(dataInfo.ValWave1.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(strWaveLength2);
            sb.Append(Seperator);
            sb.Append(dataInfo.ValWave2.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(strWaveLength3);
            sb.Append(Seperator);
            sb.Append(dataInfo.ValWave3.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(strWaveLength4);
            sb.Append(Seperator);
            sb.Append(dataInfo.ValWave4.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(strWaveLength5);
            sb.Append(Seperator);
            sb.Append(dataInfo.ValWave5.ToString("F3", ResourceCulture));
            sb.Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Get Header string
        /// </summary>
        /// <returns></returns>
        public string GetHeader()
        {
            // No column header exists for this export, because every label is written inside the
            // row block.
            return "";
        }
    }
}
