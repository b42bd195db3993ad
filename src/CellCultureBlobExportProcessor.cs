/*
 * Turns one cell culture measurement into a single tab-separated text row, and supplies the
 * matching header row of localized column titles. ProcessBlob stores the measurement and asks
 * MeasurementTableRowProcessor for the derived cell culture values. It then hands them to
 * BuildDataRow, which formats them with the culture captured at construction. Header and row use
 * the same Seperator, so the date, sample name and six numeric cells line up under their titles.
 */
using System;
using System.Globalization;
using System.Text;
using DataStorage.SharedObjects;
using ZENVANIX.Resources;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    internal class CellCultureBlobExportProcessor : IExportBlobProcessor
    {
        public string Seperator { get; private set; }

        /// <summary>
        /// Captured once in the constructor, so numbers, dates and header titles follow the thread
        /// culture at construction time, not at export time. For example, in a culture with a comma
        /// decimal separator, 0.5 is written as 0,500 with F3.
        /// </summary>
        protected readonly CultureInfo ResourceCulture;
        protected Schema.MeasurementTableRow Measurement;

        public CellCultureBlobExportProcessor()
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";
        }

        public string ProcessBlob(Schema.MeasurementTableRow measurementin, Schema.GroupDataTableRow groupData)
        {
            return "";
        }

        public string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            // A null measurement is rejected with an exception rather than producing an empty row.
            if (measurement == null) throw new ArgumentNullException("measurement");
            Measurement = measurement;
            var dataInfo = MeasurementTableRowProcessor.GetCellCultureDataInfo(measurement, true);
            return BuildDataRow(dataInfo);
        }

        private string BuildDataRow(CellCultureDataInfo dataInfo)
        {
            var sb = new StringBuilder();

            // When the data vector is missing, the date and title cells are left empty but their
            // separators are still written, so the numeric values stay in columns three to eight.
            if (dataInfo.DataVector != null)
            {
                // The stored time is converted to local time before it is formatted with the
                // captured culture.
                var date = dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(date.ToString(ResourceCulture));
            }
            sb.Append(Seperator);
            if (dataInfo.DataVector != null)
            {
                sb.Append(dataInfo.DataVector.Title);
            }
            
            // Fixed formats give each column a set precision: F3 turns 0.12345 into 0.123, F0
            // turns 600.4 into 600, and F2 turns 2.5 into 2.50.
            sb.Append(
                Seperator +
                dataInfo.Abs600.ToString("F3", ResourceCulture) +
                Seperator +
                dataInfo.AbsCorr.ToString("F3", ResourceCulture) +
                Seperator +
                dataInfo.Nm.ToString("F0", ResourceCulture) +
                Seperator +
                dataInfo.AbsAtNm.ToString("F3", ResourceCulture) +
                Seperator +
                dataInfo.A600Factor.ToString("F2", ResourceCulture) +
                Seperator +
                dataInfo.NumberCellsML.ToString("F2", ResourceCulture));

            return sb.ToString();
        }

        public string GetHeader()
        {
            var sb = new StringBuilder();

            // Eight titles, matching the eight cells BuildDataRow writes, each looked up in the
            // captured culture and followed by Seperator.
            sb.Append(
                ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvA600", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvCorr", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvSelWavelenght", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvABS", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvOD600Factor", ResourceCulture) + Seperator +
                ZENVANIXStrings.ResourceManager.GetString("csvOD600NumCells", ResourceCulture) + Seperator);

            return sb.ToString();
        }
    }
}
