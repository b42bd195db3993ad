/*
 * Turns one measurement row into a single tab-delimited text line, and builds the matching header
 * line, in one of two layouts chosen at construction: plain protein, or protein with labels.
 * ProcessBlob loads the measurement's data info into a field and, for the labels layout, refreshes
 * both dye entries; BuildDataRow then reads that shared state to write the columns. Numbers are
 * formatted with the culture captured in the constructor, and header text comes from localized
 * resource strings. GetHeader emits its columns in the same order that BuildDataRow writes values.
 */
using System;
using System.Text;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using System.Collections.Generic;
using ZENVANIX.CommonUtilities;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// This class is used to build a protein blob based on the Measurement table row and the Application tables.
    /// </summary>
    internal class ProteinBlobExportProcessor : IExportBlobProcessor
    {
        /// <summary>
        /// Recomputed on every BuildDataRow call; holds the display name of the subtype, or the raw
        /// subtype when the lookup gives null or empty.
        /// </summary>
        string _applicationSubType;
        /// <summary>
        /// Selects the layout: which loader fills _dataInfo, whether A260/280 or dye columns
        /// appear, and whether analysis or baseline correction columns are written.
        /// </summary>
        readonly bool _forProteinsLabels;
        private const string Dye1 = "dye1";
        private const string Dye2 = "dye2";
        /// <summary>
        /// Set by ProcessBlob and read by BuildDataRow and LoadDyeNameIntoExportResult, so
        /// ProcessBlob must run before either of them.
        /// </summary>
        ProteinDataInfo _dataInfo;
        /// <summary>
        /// Keyed by Dye1 and Dye2 only. Each measurement resets both entries to the localized
        /// "DyeNone" name before loading its own dyes.
        /// </summary>
        private Dictionary<string, DyeExportInfo> DyeExportResults { get; set;}
        /// <summary>
        /// Captured once, so later changes to the thread's current culture do not affect this
        /// instance's number, date or resource formatting.
        /// </summary>
        protected readonly System.Globalization.CultureInfo ResourceCulture;

        /// <summary>
        /// Both dye entries start at the localized DyeNone name, which OutputDyeResult treats as
        /// "no dye" and writes with blank concentration and absorbance.
        /// </summary>
        public ProteinBlobExportProcessor(bool forProteinsLabels)
        {
            _forProteinsLabels = forProteinsLabels;
            Seperator = "\t";
            ResourceCulture = System.Globalization.CultureInfo.CurrentCulture;
            DyeExportResults = new Dictionary<string, DyeExportInfo>
                                   {
                                       {Dye1, new DyeExportInfo 
                                          {Name = Resources.ZENVANIXStrings.ResourceManager.GetString("DyeNone", ResourceCulture) }},
                                       {Dye2, new DyeExportInfo 
                                          {Name = Resources.ZENVANIXStrings.ResourceManager.GetString("DyeNone", ResourceCulture) }}
                                   };
                                          
        }

        public string Seperator { get; private set; }

        /// <summary>
        /// Throws on a null row. In the labels layout, both dye entries are rebuilt for every
        /// measurement, so values from a previous measurement never carry into this row.
        /// </summary>
        public string ProcessBlob(MeasurementTableRow measurement)
        {
            if (measurement == null) throw new ArgumentNullException("measurement");
            if (_forProteinsLabels) _dataInfo = MeasurementTableRowProcessor.GetProteinsLabelsDataInfo(measurement, true);
            else _dataInfo = MeasurementTableRowProcessor.GetProteinDataInfo(measurement, true);
            if (_forProteinsLabels)
            {
                LoadDyeNameIntoExportResult(Dye1);
                LoadDyeNameIntoExportResult(Dye2);
            }
        
            return BuildDataRow();
        }

        /// <summary>
        /// This overload ignores both arguments and returns an empty string.
        /// </summary>
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            return "";
        }
        /// <summary>
        /// Copies one dye's results only when its name is non-null; a null name leaves the entry
        /// at "DyeNone".
        /// </summary>
        void LoadDyeNameIntoExportResult(string dyeNumber)
        {
            // A fresh object replaces the entry, so units, concentration and absorbance from an
            // earlier measurement are cleared even when this dye has no name.
            DyeExportResults[dyeNumber] = new DyeExportInfo { Name = Resources.ZENVANIXStrings.ResourceManager.GetString("DyeNone", ResourceCulture) };
            // If the loaded data info is not the labels type, the entry stays at DyeNone.
            var proteinsLabelsDataInfo = _dataInfo as ProteinsLabelsDataInfo;
            if (proteinsLabelsDataInfo != null)
            {
                if (dyeNumber == Dye1 && proteinsLabelsDataInfo.Dye1Name != null)
                {
                    DyeExportResults[Dye1].Name = proteinsLabelsDataInfo.Dye1Name;
                    // Units get their micro sign replaced with a plain "u". For example, "µM"
                    // becomes "uM".
                    DyeExportResults[Dye1].Units = proteinsLabelsDataInfo.Dye1Units.Replace("µ", "u");
                    DyeExportResults[Dye1].Conc = proteinsLabelsDataInfo.Dye1Conc;
                    DyeExportResults[Dye1].Abs = proteinsLabelsDataInfo.Dye1Abs;
                }
                
                if (dyeNumber == Dye2 && proteinsLabelsDataInfo.Dye2Name != null)
                {
                    DyeExportResults[Dye2].Name = proteinsLabelsDataInfo.Dye2Name;
                    DyeExportResults[Dye2].Units = proteinsLabelsDataInfo.Dye2Units.Replace("µ", "u");
                    DyeExportResults[Dye2].Conc = proteinsLabelsDataInfo.Dye2Conc;
                    DyeExportResults[Dye2].Abs = proteinsLabelsDataInfo.Dye2Abs;
                }

             }
        }

        /// <summary>
        /// Returns three columns, each preceded by the separator: the name, then "conc units", then
        /// abs. For example, Name "X", Conc 2.5, Units "µM" and Abs 0.1234 give "\tX\t2.500
        /// uM\t0.123" in a culture that uses a period as the decimal mark.
        /// </summary>
        string OutputDyeResult(DyeExportInfo dyeResult)
        {
            var dyeResultString = new StringBuilder();

            string units;
            string conc;
            string abs;

            // An entry still named DyeNone has empty parts, so its middle column holds only the
            // joining space: "\tDyeNone\t \t".
            if (dyeResult.Name == Resources.ZENVANIXStrings.ResourceManager.GetString("DyeNone", ResourceCulture))
            {
                units = "";
                conc = "";
                abs = "";
            }
            else
            {
                units = dyeResult.Units.Replace("µ", "u");
                // Conc and Abs use the export culture.
                conc = dyeResult.Conc.ToString("F3", ResourceCulture);
                abs = dyeResult.Abs.ToString("F3", ResourceCulture);
            }

            dyeResultString.Append(Seperator + dyeResult.Name.Replace("µ", "u") + Seperator + conc + " " + units + Seperator + abs);
            return dyeResultString.ToString();
        }

        /// <summary>
        /// Every column after the first is written with a leading separator, even when its value is
        /// blank, so each row keeps the same column count as the header.
        /// </summary>
        protected string BuildDataRow()
        {
            var sb = new StringBuilder();
            // Without a data vector, the date and sample-name columns are left empty, but the
            // separator between them is still appended.
            if (_dataInfo.DataVector != null)
            {
                // The time is converted to local time and written in the culture's default
                // date/time format.
                var modifiedTimeStamp = _dataInfo.DataVector.Time.ToLocalTime();
                sb.Append(modifiedTimeStamp.ToString(ResourceCulture));
            }
            sb.Append(Seperator);
            if (_dataInfo.DataVector != null) sb.Append(_dataInfo.DataVector.Title);

            // Falls back to the raw subtype when no display name is found.
            _applicationSubType = StringUtils.GetActualApplicationTypeName(_dataInfo.ApplicationSubType);
            if (string.IsNullOrEmpty(_applicationSubType)) _applicationSubType = _dataInfo.ApplicationSubType;

            sb.Append(Seperator + _dataInfo.AvgConc.ToString("F3", ResourceCulture) + Seperator +
                            _dataInfo.AvgA280.ToString("F3", ResourceCulture));

            // A260/280 appears only in the plain layout, matching the header's csv260280 column.
            if (!_forProteinsLabels) sb.Append(Seperator + _dataInfo.AvgA260280.ToString("F3", ResourceCulture));

            sb.Append(Seperator + _applicationSubType);

            // Molecular weight and E/1000 are written only for the "OtherProteinEmw" subtype.
            // Otherwise single-space placeholders fill both columns.
            if (_dataInfo.ProteinSubType == "OtherProteinEmw")
            {
                sb.Append(Seperator + _dataInfo.MolWeight.ToString("F2", ResourceCulture));
                sb.Append(Seperator + _dataInfo.ExtCoeff1000.ToString("F2", ResourceCulture));
            }
            else
            {
                sb.Append(Seperator + " ");
                sb.Append(Seperator + " ");
            }
            // The extinction coefficient is written only for "OtherProteinE1"; any other subtype
            // gets a placeholder.
            if (_dataInfo.ProteinSubType == "OtherProteinE1") sb.Append(Seperator + _dataInfo.ExtCoeff.ToString("F2", ResourceCulture));
            else sb.Append(Seperator + " ");


            var proteinsLabelsDataInfo = _dataInfo as ProteinsLabelsDataInfo;
            
            // The labels layout with labels data writes the analysis-correction wavelength and
            // absorbance. Every other case, including the labels layout with non-labels data,
            // writes baseline values.
            if (_forProteinsLabels && proteinsLabelsDataInfo != null)
            {
                if (proteinsLabelsDataInfo.AnalysisCorrection)
                {
                    // "F0" without a provider formats using the thread's current culture, not
                    // ResourceCulture.
                    sb.Append(Seperator + proteinsLabelsDataInfo.AnalysisCorrectionWavelength.ToString("F0"));
                    sb.Append(Seperator + proteinsLabelsDataInfo.AnalysisCorrectionWavelengthAbs.ToString("F3", ResourceCulture));
                }
                else
                {
                    sb.Append(Seperator + " ");
                    sb.Append(Seperator + " ");
                }
                    
            }
            else
            {
    
                if (_dataInfo.BaselineCorrection)
                {
                    sb.Append(Seperator + _dataInfo.BaselineWavelength.ToString("F0"));
                    sb.Append(Seperator + _dataInfo.BaselineAbs.ToString("F3", ResourceCulture));
                }
                else
                {
                    sb.Append(Seperator + " ");
                    sb.Append(Seperator + " ");
                }
            }
             // Adds the localized ON/OFF text for sloping dye correction, then both dye groups,
             // which ProcessBlob just refreshed.
             if (_forProteinsLabels && proteinsLabelsDataInfo != null)
            {
                string slopingResult = Resources.ZENVANIXStrings.ResourceManager.GetString("csvOFF", ResourceCulture);
                if  (proteinsLabelsDataInfo.SlopingDyeCorrection)
                {
                     slopingResult = Resources.ZENVANIXStrings.ResourceManager.GetString("csvON", ResourceCulture);
                }
                sb.Append(Seperator + slopingResult);

                sb.Append(OutputDyeResult(DyeExportResults[Dye1]));
                sb.Append(OutputDyeResult(DyeExportResults[Dye2]));
            }
             // Deconvolution columns are written only when the status is exactly
             // "WarningAboveLimit". The null-or-empty check runs first, so a missing status writes
             // nothing.
             if (!_forProteinsLabels)
             {
                 if (!string.IsNullOrEmpty(_dataInfo.DeconvolutionStatus) && _dataInfo.DeconvolutionStatus.Equals("WarningAboveLimit"))
                 {
                     sb.Append(Seperator + _dataInfo.DeconvolutionData.PureAvrConc.ToString("F3", ResourceCulture));
                     sb.Append(Seperator + _dataInfo.DeconvolutionData.PurityConfidenceLevel.ToString("F3", ResourceCulture));
                     var impurityInfoList = _dataInfo.DeconvolutionData.Impurities;

                     // Each impurity adds three columns: name, concentration and confidence level.
                     // The number of groups follows the list, while the header reserves three.
                     foreach (var deconImpurity in impurityInfoList)
                     {

                         sb.Append(Seperator + deconImpurity.ImpurityComponentName + Seperator + deconImpurity.ImpurityConcentration.ToString("F3", ResourceCulture) + Seperator + Utils.MakeInvariantFloatStringCultureSpecific(deconImpurity.ImpurityConfidenceLevel, null));
                     }
                 }
             }
            return sb.ToString();
        }

        public string GetHeader()
        {
            // Units text comes from the mgML enum entry and is appended in parentheses to the
            // protein and corrected-value headers.
            var units = "(" + MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(CustomMethodUnitsEnum.mgML) + ")";
            var sb = new StringBuilder();

            sb.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvProtein", ResourceCulture) + units.Replace("µ","u") + Seperator +
                Resources.ZENVANIXStrings.ResourceManager.GetString("csvA280", ResourceCulture) + Seperator);
            if (!_forProteinsLabels) sb.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csv260280", ResourceCulture) + Seperator);


            sb.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csvSampleType", ResourceCulture) + Seperator);

            // The extinction-coefficient header ends with a separator, so the baseline header that
            // follows starts without one.
            GetExtCoeffHeader(sb);

            GetBaselineHeader(sb);

            // Dye headers name the sloping column, then name, conc and abs for each of the two
            // dyes. This matches the sloping value and the two OutputDyeResult groups in
            // BuildDataRow.
            if (_forProteinsLabels)
            {
                sb.Append(Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDyeSlopingCorrection", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye1Name", ResourceCulture) +
                Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye1Conc", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye1Abs", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye2Name", ResourceCulture) +
                Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye2Conc", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvDye2Abs", ResourceCulture));
            }
            if(!_forProteinsLabels)
            {
                sb.Append(Seperator + " " + Resources.ZENVANIXStrings.ResourceManager.GetString("strCorrectedValue", ResourceCulture) + units.Replace("µ", "u"));
                sb.Append(Seperator + " " + Resources.ZENVANIXStrings.strCorrectedPctCV);
                // Runs for i = 1, 2 and 3, giving labels such as "<strImpurity> 1", "<strImpurity>
                // 1 A280" and "<strImpurity> 1 %CV".
                for (var i = 1; i < 4; i++)
                {
                    var impurityLabel = Resources.ZENVANIXStrings.ResourceManager.GetString("strImpurity", ResourceCulture) + " " + i.ToString();
                    sb.Append(Seperator + impurityLabel);
                    sb.Append(Seperator + impurityLabel + " A280");
                    sb.Append(Seperator + impurityLabel + " %CV");
                }

            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends three headers (molecular weight, the literal "E / 1000", and the extinction
        /// coefficient), each followed by a separator.
        /// </summary>
        void GetExtCoeffHeader(StringBuilder header)
        {
            header.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("ProteinMW", ResourceCulture) + Seperator + "E / 1000" + Seperator);
            header.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csvExtCoef", ResourceCulture) + Seperator);
        }

        /// <summary>
        /// Appends two headers with no trailing separator. The next header block starts with its
        /// own separator.
        /// </summary>
        protected void GetBaselineHeader(StringBuilder header)
        {
            if (_forProteinsLabels)
            {
                header.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csvAnalysisCorrection", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvAnalysisWaveAbs", ResourceCulture));
            }
            else
            {
                header.Append(Resources.ZENVANIXStrings.ResourceManager.GetString("csvBaseLine", ResourceCulture) + Seperator + Resources.ZENVANIXStrings.ResourceManager.GetString("csvBaseLineAbs", ResourceCulture));
            }
        }

    }
}
