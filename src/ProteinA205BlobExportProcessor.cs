/*
 * Produces one tab-separated export line for each protein A205 measurement, plus a matching header
 * line. ProcessBlob(measurement) gets a ProteinA205DataInfo from MeasurementTableRowProcessor.
 * BuildDataRow then writes date, sample name, average concentration, A205 and A280, method,
 * extinction coefficient and two baseline cells. GetHeader lists the same nine columns in the same
 * order, so a column change must be made in both. The two-argument ProcessBlob does not apply and
 * returns an empty string.
 */
using System;
using System.Globalization;
using System.Text;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using ZENVANIX.Resources;

namespace ZENVANIX.DataStorage
{
    internal class ProteinA205BlobExportProcessor: IExportBlobProcessor
    {
        protected readonly CultureInfo ResourceCulture;
        public string Seperator { get; private set; }
        public ProteinA205BlobExportProcessor()
        {
            Seperator = "\t";
            ResourceCulture = CultureInfo.CurrentCulture;            
        }

        public string ProcessBlob(MeasurementTableRow measurement)
        {
            if (measurement==null) throw new ArgumentNullException("measurement");

            // The second argument is passed as true.
            var dataInfo = MeasurementTableRowProcessor.GetProteinA205DataInfo(measurement, true);

            return BuildDataRow(dataInfo);
        }

        /// <summary>
        ///     This method just does not apply to this DataSet.
        /// </summary>
        /// <param name="measurementin"></param>
        /// <param name="groupData"></param>
        /// <returns></returns>
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            // Returns an empty string so callers that concatenate the results add nothing.
            return "";
        }

        private string BuildDataRow(ProteinA205DataInfo dataInfo)
        {
            var sb = new StringBuilder();
            // Without a DataVector the date and name cells are empty, but the separator between
            // them is still written, so the columns stay aligned.
            if (dataInfo.DataVector != null)
            {
                // ToLocalTime leaves a Local value unchanged and treats an Unspecified value as
                // UTC.
                var localDateTime = dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(localDateTime.ToString(ResourceCulture));
            }
            sb.Append(Seperator);
            if (dataInfo.DataVector != null)
            {
                sb.Append(dataInfo.DataVector.Title);
            }
            // F3 keeps three decimal places, for example 43.8244 becomes "43.824".
            string strExtCoeff = dataInfo.ExtCoeff.ToString("F3");
            string strMethod = StringUtils.GetActualApplicationTypeName(dataInfo.ApplicationSubType);

            // The coefficient is shown only for the "ProteinA205MethodOther" subtype; every other
            // subtype gets a single space so the cell is still present.
            if (dataInfo.ApplicationSubType != "ProteinA205MethodOther")
            {
                strExtCoeff = " ";
            }

            // These F3 values use the thread culture at call time, while the baseline absorbance
            // below uses ResourceCulture, which was captured at construction.
            sb.Append(Seperator + dataInfo.AvgConc.ToString("F3") +
                  Seperator + dataInfo.AvgA205.ToString("F3") +
                  Seperator + dataInfo.AvgA280.ToString("F3") +
                  Seperator + strMethod +
                  Seperator + strExtCoeff);

            // With baseline correction the wavelength is written with no decimals (340.0 becomes
            // "340") and the absorbance with three. Without it, two space cells keep the column
            // count at nine.
            if (dataInfo.BaselineCorrection) {
                sb.Append(Seperator + dataInfo.BaselineWavelength.ToString("F0"));
                sb.Append(Seperator + dataInfo.BaselineAbs.ToString("F3", ResourceCulture));
            }
            else {
                sb.Append(Seperator + " ");
                sb.Append(Seperator + " ");
            }

            return sb.ToString();
        }

        public string GetHeader()
        {
            var sb = new StringBuilder();
            // The unit string is put in parentheses and appended directly to the protein heading.
            var proteinFormatString = "(" + MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.MgPerMl) + ")";
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csvProtein", ResourceCulture) + proteinFormatString +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csv205", ResourceCulture) +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csvA280", ResourceCulture) +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csvMethod", ResourceCulture) +
                  Seperator +
                  ZENVANIXStrings.ResourceManager.GetString("csvExtCoef", ResourceCulture));
            // The two baseline headings match the two cells that BuildDataRow always writes.
            sb.Append(Seperator + ZENVANIXStrings.ResourceManager.GetString("csvBaseLine", ResourceCulture) +
                  Seperator + ZENVANIXStrings.ResourceManager.GetString("csvBaseLineAbs", ResourceCulture));
            return sb.ToString();
        }

    }
}
