/*
 * Writes one tab-separated row per nucleic acid measurement, together with a matching header. The
 * application type is given at construction and decides the extra columns. "oDNA" and "oRNA" add
 * an oligo sequence column, "dsDNA" and "RNA" add deconvolution columns, and any other value adds
 * neither. ProcessBlob fetches the data item and BuildDataRow writes the cells. GetHeader writes
 * the fixed labels, then calls GetBaselineHeader for the baseline pair, then adds the
 * type-specific labels. These members are virtual, so a derived class can change the row or the
 * header.
 */
using System;
using System.Globalization;
using System.Text;
using DataStorage.SharedObjects;
using ZENVANIX.CommonUtilities;
using ZENVANIX.Resources;
using Schema = DataStorage.Schema;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// Nucleic Acid blob to Tab-Delimited/csv processor
    /// </summary>
    public class NucleicAcidBlobExportProcessor : IExportBlobProcessor
    {
        protected readonly CultureInfo ResourceCulture;
        protected Schema.MeasurementTableRow Measurement;
        /// <summary>
        /// Compared with exact, case-sensitive strings in both BuildDataRow and GetHeader, so the
        /// row and the header always choose the same extra columns.
        /// </summary>
        protected readonly string ApplicationType;

        public string Seperator { get; private set; }

        public NucleicAcidBlobExportProcessor(string applicationType)
        {
            ResourceCulture = CultureInfo.CurrentCulture;
            Seperator = "\t";  //Windows and Mac ENU, DEU, FRA all accept \t
            ApplicationType = applicationType;
        }

        /// <summary>
        /// Process Nucleic Acid blob data
        /// </summary>
        /// <param name="measurement">Measurement Tablerow</param>
        /// <returns>Nucleic Acid data.</returns>
        public virtual string ProcessBlob(Schema.MeasurementTableRow measurement)
        {
            // A null measurement throws. Otherwise the measurement is stored and its data item is
            // fetched.
            if (measurement == null) throw new ArgumentNullException("measurement");

            //Deserialize and get NucleicAcidDataInfo
            Measurement = measurement;
            var dataItem = global::DataStorage.SharedObjects.MeasurementTableRowProcessor.GetNucleicAcidDataInfo(measurement, true);

            return BuildDataRow(dataItem);
        }

        /// <summary>
        /// Build a tab delimited or CSV data string for a single Nucleic Acid Data
        /// </summary>
        /// <param name="dataInfo">Nucleic Acid data.</param>
        /// <returns></returns>
        protected virtual string BuildDataRow(NucleicAcidDataInfo dataInfo)
        {
            var sb = new StringBuilder();
            if (dataInfo.DataVector != null)
            {
                var localTime = dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(localTime.ToString(ResourceCulture));
            }
            // The separator is written even when there is no DataVector, so the date and title
            // cells stay blank but keep their columns.
            sb.Append(Seperator);

            if (dataInfo.DataVector != null)
            {
                sb.Append(dataInfo.DataVector.Title);
            }

            // Writes six numeric cells, with the factor at two decimals and the rest at three, all
            // formatted with the captured culture.
            sb.Append(Seperator + 
                dataInfo.AvgConc.ToString("F3", ResourceCulture) + Seperator + 
                dataInfo.AvgA260280.ToString("F3", ResourceCulture) + Seperator + 
                dataInfo.AvgA260230.ToString("F3", ResourceCulture) + Seperator +
                dataInfo.AvgA260.ToString("F3", ResourceCulture) + Seperator + 
                dataInfo.AvgA280.ToString("F3", ResourceCulture) + Seperator + 
                dataInfo.Factor.ToString("F2", ResourceCulture));

            // With baseline correction, the wavelength is written to whole units and its
            // absorbance to three decimals. Without it, two space cells keep the pair of columns.
            if (dataInfo.BaselineCorrection)
            {
               sb.Append(Seperator + dataInfo.BaselineWavelength.ToString("F0"));
               sb.Append(Seperator + dataInfo.BaselineAbs.ToString("F3",ResourceCulture));
            }
            else
            {
                sb.Append(Seperator + " ");
                sb.Append(Seperator + " ");
            }

            // A null oligo sequence concatenated onto the separator leaves that cell empty.
            if (ApplicationType == "oDNA" || ApplicationType == "oRNA")
                sb.Append(Seperator + dataInfo.OligoSequence);

            if (ApplicationType == "dsDNA" || ApplicationType == "RNA")
            {
                // Deconvolution cells are written only when the status is exactly
                // "WarningAboveLimit". Otherwise the row stops here, while the header still lists
                // the corrected-value and impurity columns.
                if (!string.IsNullOrEmpty(dataInfo.DeconvolutionStatus) && dataInfo.DeconvolutionStatus.Equals("WarningAboveLimit"))
                {
                    sb.Append(Seperator + dataInfo.DeconvolutionData.PureAvrConc.ToString("F3",ResourceCulture));
                    sb.Append(Seperator + dataInfo.DeconvolutionData.PurityConfidenceLevel.ToString("F3", ResourceCulture));
                    // Each impurity adds four cells: its name followed by three values, lining up
                    // with the header's label, A260, %CV and mM columns.
                    foreach (var impurity in dataInfo.DeconvolutionData.Impurities)
                    {
                        sb.Append(Seperator + impurity.ImpurityComponentName);
                        // Names containing either resource string are matched with Contains. Their
                        // first value cell is blank, the confidence level goes under %CV, and the
                        // concentration goes under mM.
                        if (impurity.ImpurityComponentName.Contains(ZENVANIXStrings.deconImpurityGUHCL) || impurity.ImpurityComponentName.Contains(ZENVANIXStrings.deconImpurityGUITC))
                        {
                            sb.Append(Seperator + " ");
                            sb.Append(Seperator + Utils.MakeInvariantFloatStringCultureSpecific(impurity.ImpurityConfidenceLevel));
                            sb.Append(Seperator + impurity.ImpurityConcentration.ToString("F3",ResourceCulture));
                        }
                        else
                        {
                            // For all other impurities, the concentration goes under A260, the
                            // confidence level under %CV, and the mM cell is a single space.
                            sb.Append(Seperator + impurity.ImpurityConcentration.ToString("F3", ResourceCulture));
                            sb.Append(Seperator + Utils.MakeInvariantFloatStringCultureSpecific(impurity.ImpurityConfidenceLevel));
                            sb.Append(Seperator + " ");
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get Header string
        /// </summary>
        /// <returns></returns>
        public virtual string GetHeader()
        {
            // The unit text is wrapped in parentheses, and any "µ" in it becomes "u" before it is
            // appended to the concentration label.
            var units = "(" + 
                MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.ug_per_mL) + 
                ")";
            var sb = new StringBuilder();
            // The fixed labels end with a separator, so the columns from GetBaselineHeader follow
            // directly.
            sb.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvNA", ResourceCulture) + 
                units.Replace("µ","u") + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csv260280", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csv260230", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvA260", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvA280", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvNAFactor", ResourceCulture) + 
                Seperator);
            // The default adds the baseline wavelength and absorbance labels, matching the pair of
            // cells BuildDataRow writes.
            GetBaselineHeader(sb);

            if (ApplicationType == "oDNA" || ApplicationType == "oRNA")
                sb.Append(Seperator + ZENVANIXStrings.ResourceManager.GetString("csvOSeq", ResourceCulture));

            if (ApplicationType == "dsDNA" || ApplicationType == "RNA")
            {
                // The corrected-value label carries a literal "(ng/uL)" suffix rather than the
                // resource units used for the main concentration column.
                sb.Append(Seperator + " " + ZENVANIXStrings.ResourceManager.GetString("strCorrectedValue", ResourceCulture) + " (ng/uL)");
                sb.Append(Seperator + " " + ZENVANIXStrings.strCorrectedPctCV);

                // Runs for i = 1 to 3, giving three fixed impurity groups of four columns each,
                // such as the label plus "1", then "1 A260", "1 %CV" and "1 mM".
                for (var i = 1; i < 4; i++)
                {
                    var impurityLabel = ZENVANIXStrings.ResourceManager.GetString("strImpurity", ResourceCulture) + " " + i;
                    sb.Append(Seperator + impurityLabel);
                    sb.Append(Seperator + impurityLabel + " A260");
                    sb.Append(Seperator + impurityLabel + " %CV");
                    sb.Append(Seperator + impurityLabel + " mM");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets additional data for exporting baseline header info
        /// </summary>
        /// <param name="header">StringBuilder to build additional data into</param>
        protected virtual void GetBaselineHeader(StringBuilder header)
        {
            // A derived class can override this to change the baseline columns without rewriting
            // GetHeader.
            header.Append(ZENVANIXStrings.ResourceManager.GetString("csvBaseLine", ResourceCulture) + 
                Seperator + ZENVANIXStrings.ResourceManager.GetString("csvBaseLineAbs",ResourceCulture));

        }

        /// <summary>
        /// Returns an empty string. Rows come only from the one-argument overload.
        /// </summary>
        public string ProcessBlob(Schema.MeasurementTableRow measurementin, Schema.GroupDataTableRow groupData)
        {
            return "";
        }
    }
}
