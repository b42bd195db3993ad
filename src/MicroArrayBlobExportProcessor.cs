/*
 * Writes one tab-separated row per microarray measurement and builds a matching, data-independent
 * header. ProcessBlob fetches the measurement's data item and hands it to BuildDataRow.
 * BuildDataRow writes fixed date, name, concentration and ratio cells, then the oligo and
 * correction cells, then up to two dye groups through the two helper methods. Blank cells are
 * written as a single space so that optional columns keep their place. The two-argument
 * ProcessBlob returns an empty string.
 */
using System;
using System.Globalization;
using System.Text;
using ZENVANIX.Resources;
using SharedObj = DataStorage.SharedObjects;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// MicroArray blob to Tab-Delimited/csv processor
    /// </summary>
    public class MicroArrayBlobExportProcessor : IExportBlobProcessor
    {
        protected readonly CultureInfo ResourceCulture;
        protected Schema.MeasurementTableRow Measurement;

        /// <summary>
        /// Written between every cell. The constructor sets it to a tab.
        /// </summary>
        public string Seperator { get; private set; }

        public MicroArrayBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";  //Windows and Mac ENU, DEU, FRA all accept \t
        }

        /// <summary>
        /// Process MicroArray blob data
        /// </summary>
        /// <param name="measurement">Measurement Tablerow</param>
        /// <returns>MicroArray data.</returns>
        public string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            // A null measurement throws. Otherwise the measurement is stored and its data item is
            // fetched.
            if (measurement == null) throw new ArgumentNullException("measurement");

            //Deserialize and get MicroArrayDataInfo
            Measurement = measurement;
            var dataItem = SharedObj.MeasurementTableRowProcessor.GetMicroArrayDataInfo(measurement, true);

            return BuildDataRow(dataItem);
        }

        /// <summary>
        /// Build a tab delimited or CSV data string for a single MicroArray Data
        /// </summary>
        /// <param name="dataInfo">MicroArray data.</param>
        /// <returns></returns>
        protected string BuildDataRow(SharedObj.MicroArrayDataInfo dataInfo)
        {
            var sb = new StringBuilder();
            if (dataInfo.DataVector != null)
            {
                var localTime = dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(localTime.ToString(ResourceCulture));
            }
            // The separator is written even when there is no DataVector, so the date and name
            // cells stay blank but keep their columns.
            sb.Append(Seperator);

            if (dataInfo.DataVector != null)
            {
                sb.Append(dataInfo.DataVector.Title);
            }

            // Writes five numeric cells, with the factor at two decimals and the others at three.
            // For example, an AvgConc of 12.3456 becomes "12.346" in en-US or "12,346" in de-DE.
            sb.Append(Seperator +
                dataInfo.AvgConc.ToString("F3", ResourceCulture) + Seperator +
                dataInfo.AvgA260280.ToString("F3", ResourceCulture) + Seperator +
                dataInfo.AvgA260.ToString("F3", ResourceCulture) + Seperator +
                dataInfo.AvgA280.ToString("F3", ResourceCulture) + Seperator +
                dataInfo.Factor.ToString("F2", ResourceCulture));

            // An empty or null oligo sequence is written as a single space so that the column is
            // kept.
            if (!string.IsNullOrEmpty(dataInfo.OligoSequence))
                sb.Append(Seperator + dataInfo.OligoSequence);
            else
                sb.Append(Seperator + " ");

            // With correction on, the wavelength is written to whole units and its absorbance to
            // three decimals. With correction off, two space cells keep both columns.
            if (dataInfo.AnalysisCorrection)
            {
                sb.Append(Seperator + dataInfo.AnalysisCorrectionWavelength.ToString("F0", ResourceCulture));
                sb.Append(Seperator + dataInfo.AnalysisCorrectionWavelengthAbs.ToString("F3", ResourceCulture));
            }
            else
            {
                sb.Append(Seperator + " ");
                sb.Append(Seperator + " ");
            }
            // Each dye helper returns either nothing or three cells: name, concentration with
            // units, and absorbance.
            sb.Append(OutputDye1Result(dataInfo));
            sb.Append(OutputDye2Result(dataInfo));
            return sb.ToString();
        }

        /// <summary>
        /// Output Dye1 member if it has name and units notation
        /// </summary>
        /// <param name="dataInfo">dataInfo</param>
        /// <returns></returns>
        private string OutputDye1Result(SharedObj.MicroArrayDataInfo dataInfo)
        {
            // Both the name and the units must be non-null. If either is null, no cells are added
            // and the row ends shorter than the header.
            if (dataInfo.Dye1Name == null || dataInfo.Dye1Units == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            // "µ" is replaced with "u" in the name and units, so "µM" becomes "uM". The
            // concentration and its units share one cell, such as "1.234 uM".
            sb.Append(Seperator + dataInfo.Dye1Name.Replace("µ","u") +
                        Seperator + dataInfo.Dye1Conc.ToString("F3", ResourceCulture) + " " + dataInfo.Dye1Units.Replace("µ", "u") +
                        Seperator + dataInfo.Dye1Abs.ToString("F3", ResourceCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Output Dye2 member if it has name and units notation
        /// </summary>
        /// <param name="dataInfo">dataInfo</param>
        /// <returns></returns>
        private string OutputDye2Result(SharedObj.MicroArrayDataInfo dataInfo)
        {
            // Uses the same rule as for dye 1: without both a name and units, the dye 2 columns
            // are omitted.
            if (dataInfo.Dye2Name == null || dataInfo.Dye2Units == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            sb.Append(Seperator + dataInfo.Dye2Name.Replace("µ", "u") +
                        Seperator + dataInfo.Dye2Conc.ToString("F3", ResourceCulture) + " " + dataInfo.Dye2Units.Replace("µ", "u") +
                        Seperator + dataInfo.Dye2Abs.ToString("F3", ResourceCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Get Header string
        /// </summary>
        /// <returns></returns>
        public string GetHeader()
        {
            // The unit text is wrapped in parentheses, and any "µ" in it becomes "u" before it is
            // appended to the concentration label.
            var units = "(" + SharedObj.MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(SharedObj.CustomMethodUnitsEnum.ug_per_mL) + ")";
            var sb = new StringBuilder();
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csvNA", ResourceCulture) + units.Replace("µ", "u") + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csv260280", ResourceCulture) + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csvA260", ResourceCulture) + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csvA280", ResourceCulture) + Seperator +
                      ZENVANIXStrings.ResourceManager.GetString("csvNAFactor", ResourceCulture));

            // The header columns follow the same order as BuildDataRow: oligo, then correction
            // wavelength and absorbance.
            sb.Append(Seperator + ZENVANIXStrings.ResourceManager.GetString("csvOSeq", ResourceCulture));
            sb.Append(Seperator + ZENVANIXStrings.ResourceManager.GetString("csvAnalysisCorrection", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvAnalysisWaveAbs", ResourceCulture));
            // Both dye groups are always in the header, whatever the processed data contains.
            sb.Append(Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye1Name", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye1Conc", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye1Abs", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye2Name", ResourceCulture) +
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye2Conc", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvDye2Abs", ResourceCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string. This processor produces rows only through the one-argument
        /// overload.
        /// </summary>
        public string ProcessBlob(Schema.MeasurementTableRow measurementin, Schema.GroupDataTableRow groupData)
        {
            return "";
        }
    }
}
