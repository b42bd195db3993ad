/*
 * Turns one measurement row into a tab-separated line of colorimetric results, and builds a
 * matching header whose protein units and absorbance label depend on the sample type given to the
 * constructor. ProcessBlob stores the row in Measurement, asks it for its colorimetric data and
 * hands that to BuildDataRow, which writes time, title, concentration, average absorbance,
 * baseline wavelength and baseline absorbance in that order. Header and rows share the separator
 * and the culture captured at construction. GetHeader needs no earlier ProcessBlob call.
 */
using System;
using System.Globalization;
using System.Text;

using ZENVANIX.Resources;
using DataStorage.Schema;
using DataStorage.SharedObjects;

using Quant;
using DataStorage.Controller;

namespace ZENVANIX.DataStorage
{
    //  -------------------------------------------------------------------------
    internal class ColorimetricsBlobExportProcessor : IExportBlobProcessor
    {
        #region Public
        //  -------------------------------------------------------------------------
        public ColorimetricsBlobExportProcessor(string applicationType)
        {
            // The culture is captured once, so dates and numbers in the header and in every row
            // keep this culture even if the thread culture changes later.
            ResourceCulture = CultureInfo.CurrentCulture;
            // The header and the data rows use this one value, which keeps columns aligned.
            Seperator = "\t";
            //  -------------------------------------------------------------------------
            _sampletype = applicationType;
            //  -------------------------------------------------------------------------
        }
        /// <summary>
        /// Only the constructor sets this, so the separator stays fixed for the life of the
        /// instance.
        /// </summary>
        public string Seperator { get; private set; }
        //  -------------------------------------------------------------------------
        public string ProcessBlob(MeasurementTableRow measurement)
        {
            // The row is checked before it is stored, so Measurement is never set to null here.
            if (measurement == null)
                throw new ArgumentNullException("measurement");
            //  -------------------------------------------------------------------------
            Measurement = measurement;
            // The row supplies its own colorimetric data; this instance keeps no copy of it beyond
            // this call.
            ColorimetricDataInfo dataItem = Measurement.GetColorimetricDataInfo(true);
            return BuildDataRow(dataItem);
        }

        //  -------------------------------------------------------------------------
        private string BuildDataRow(ColorimetricDataInfo dataInfo)
        {
            StringBuilder builder = new StringBuilder();
            // With no data vector the date field stays empty, but the separator below is still
            // written so later columns keep their positions; with null vector and concentration
            // 0.5 the row starts "\t\t0.500".
            if (dataInfo.DataVector != null)
            {
                // The stored time is converted to local time before it is formatted with the
                // captured culture.
                DateTime dateTime = dataInfo.DataVector.Time.ToLocalTime();
                builder.Append(dateTime.ToString(ResourceCulture));
            }
            builder.Append(Seperator);
            if (dataInfo.DataVector != null)
            {
                builder.Append(dataInfo.DataVector.Title);
            }
            // F3 rounds to three decimals, for example 1.23456 becomes "1.235", written with the
            // culture's decimal separator.
            builder.Append(Seperator 
                + dataInfo.Concentration.ToString("F3", ResourceCulture)
                + Seperator
                + dataInfo.AvgAbs.ToString("F3", ResourceCulture));
            // F0 gives a whole number, for example 340.4 becomes "340".
            builder.Append(Seperator
                + dataInfo.BaselineWavelength.ToString("F0")
                + Seperator
                + dataInfo.BaselineAbs.ToString("F3", ResourceCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Returns an empty string whatever the arguments; group data produces no text from this
        /// class.
        /// </summary>
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            return "";
        }

        //  -------------------------------------------------------------------------
        public string GetHeader()
        {
            // Percent is the default unit; only the Bradford and Pierce 660 types switch it to
            // ugPerML.
            string units = "(" + MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.Percent) + ")";
            StringBuilder builder = new StringBuilder();
            String wavelength;
            // Exact, case-sensitive matches; any other value, including null, falls through to
            // "A562" with percent units.
            if (_sampletype == "ProteinBradford")
            {                
                wavelength = "A595";
                units = "(" + MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.ugPerML) + ")";
            }  
            else if (_sampletype == "ProteinLowry")
            {
                wavelength = "A650";
            }
            else if (_sampletype == "ProteinPierce660nm")
            {
                wavelength = "A660";
                units = "(" + MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.ugPerML) + ")";
            }
            else  wavelength = "A562";

            // Column order follows BuildDataRow: date, sample name, protein with units, absorbance
            // label, baseline, baseline absorbance.
            builder.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture)
                + Seperator
                + ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture)
                + Seperator
                + ZENVANIXStrings.ResourceManager.GetString("csvProtein", ResourceCulture)
                + units + Seperator + wavelength
                + Seperator
                + ZENVANIXStrings.ResourceManager.GetString("csvBaseLine", ResourceCulture)
                + Seperator
                + ZENVANIXStrings.ResourceManager.GetString("csvBaseLineAbs", ResourceCulture)
                + Seperator);
            return builder.ToString();
        }

        #endregion
        #region Protected
        //  -------------------------------------------------------------------------
        protected readonly CultureInfo ResourceCulture;
        /// <summary>
        /// Holds the last row passed to ProcessBlob.
        /// </summary>
        protected MeasurementTableRow Measurement;
        #endregion
        #region Private
        //  -------------------------------------------------------------------------
        private readonly string _sampletype;
        #endregion
    }
}
