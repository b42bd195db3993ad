/*
 * Exports custom-method measurements as tab-separated rows whose columns depend on the method: one
 * column per formula result, an optional baseline, an analysis absorbance or equation column, and
 * zero, one or two correction absorbances. The constructor starts with an empty
 * CustomMethodDataInfo. ProcessBlob replaces it with the measurement's own data and then formats
 * it through BuildDataRow. GetHeader reads the same _dataItem, so it describes whichever method
 * was processed last, or returns empty when no method parameters are present. The baseline,
 * analysis and correction columns use the same tests in the header and in the row, so values fall
 * under their labels.
 */
using System;
using System.Globalization;
using System.Text;

using ZENVANIX.Resources;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DataVectorOperations;

using Quant;
using DataStorage.Controller;

namespace ZENVANIX.DataStorage
{
    //  -------------------------------------------------------------------------
    internal class CustomMethodBlobExportProcessor : IExportBlobProcessor
    {
        #region Public
        //  -------------------------------------------------------------------------
        public CustomMethodBlobExportProcessor()
        {
            // The culture is captured once and used for every date, number and resource string
            // this instance writes.
            ResourceCulture = CultureInfo.CurrentCulture;
            // The header and the rows share this separator, so columns line up.
            Seperator = "\t";
            // Gives GetHeader a non-null _dataItem if it runs before any ProcessBlob; whether
            // MethodParametersInfo is null at that point depends on CustomMethodDataInfo.
            _dataItem = new CustomMethodDataInfo();
        }
        public string Seperator { get; private set; }
        //  -------------------------------------------------------------------------
        public string ProcessBlob(MeasurementTableRow measurementin, GroupDataTableRow groupData)
        {
            // Returns an empty string whatever the arguments; group data produces no text from
            // this class.
            return "";
        }
        //  -------------------------------------------------------------------------
        public string ProcessBlob(MeasurementTableRow measurement)
        {
            // The row is checked before _dataItem is replaced, so a null argument leaves the
            // previous data in place.
            if (measurement == null)
                throw new ArgumentNullException("measurement");
            //  -------------------------------------------------------------------------
            Measurement = measurement;
            // Overwrites the shared _dataItem, so a later GetHeader reflects this measurement's
            // method; rows from different methods change the header layout.
            _dataItem = Measurement.GetCustomMethodDataInfo(true);
            return BuildDataRow();
        }
        //  -------------------------------------------------------------------------
        protected virtual string BuildDataRow()
        {
            StringBuilder builder = new StringBuilder();
            // With no data vector the date and title stay empty, but their separator is still
            // written, so later columns keep their positions.
            if (_dataItem.DataVector != null)
            {
                DateTime dateTime = _dataItem.DataVector.Time.ToLocalTime();
                builder.Append(dateTime.ToString(ResourceCulture));
            }
            builder.Append(Seperator);
            if (_dataItem.DataVector != null)
            {
                builder.Append(_dataItem.DataVector.Title);
            }
            // A NaN result becomes the localized out-of-range text, so the column is kept. Both
            // branches add a separator on each side, for example 2.5 gives "\t2.500\t". From here
            // on, each column writes its value followed by a separator.
            if (Double.IsNaN(_dataItem.ResultValue))
                builder.Append(Seperator +
                               ZENVANIXStrings.ResourceManager.GetString("strOutOfRange", ResourceCulture) +
                               Seperator);
            else
                builder.Append(Seperator + _dataItem.ResultValue.ToString("F3", ResourceCulture) + Seperator);

            // Adds one column per formula result, in list order; a null list adds none.
            if (_dataItem.ResultsFormulaList != null)
            {
                foreach (double formulaResult in _dataItem.ResultsFormulaList)
                {
                    builder.Append(formulaResult.ToString("F3", ResourceCulture) + Seperator);
                }
            }

            // Same test as the header, so the baseline absorbance appears only when its label
            // does.
            if (_dataItem.BaselineCorrection)
            {
                builder.Append(_dataItem.BaselineCorrectionAbs.ToString("F3", ResourceCulture) + Seperator);  
            }
            // As in the header, no analysis absorbance without an equation below 190 nm.
            if (_dataItem.MethodParametersInfo.AnalysisEquation != null || _dataItem.MethodParametersInfo.AnalysisWavelength >= 190)
                builder.Append(_dataItem.AnalysisWavelengthAbs.ToString("F3", ResourceCulture) + Seperator);

            // A ref argument must be definitely assigned, so all three start at zero before
            // ExtractElement is called.
            double slopingStartAbs = 0, slopingEndAbs = 0, singleAbs = 0;
            // Single adds one column and Sloping adds two, start then end, matching the header's
            // switch; None and any other value add nothing.
            switch (_dataItem.MethodParametersInfo.AnalysisCorrection)
            {
                case AnalysisCorrectionEnum.None: break;
                case AnalysisCorrectionEnum.Single:                    
                    // Reads the value at the single correction wavelength from the measurement's
                    // data vector.
                    VectorTools.ExtractElement(_dataItem.DataVector, _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthSingle, ref singleAbs);                    
                    builder.Append(singleAbs.ToString("F3", ResourceCulture) + Seperator);
                    break;
                case AnalysisCorrectionEnum.Sloping:                    
                    // Start is read before end, so the values match the header's start/end label
                    // order.
                    VectorTools.ExtractElement(_dataItem.DataVector, _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthOne, ref slopingStartAbs);
                    VectorTools.ExtractElement(_dataItem.DataVector, _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthTwo, ref slopingEndAbs);
                    builder.Append(slopingStartAbs.ToString("F3", ResourceCulture) + Seperator);
                    builder.Append(slopingEndAbs.ToString("F3", ResourceCulture) + Seperator);
                    break;
                default:                    
                    break;
            }
            
            return builder.ToString();
        }

        //  -------------------------------------------------------------------------
        public string GetHeader()
        {
            // With no method parameters there is nothing to label, so the header is empty rather
            // than a partial one.
            if (_dataItem.MethodParametersInfo == null)
            {
                return "";
            }           
            StringBuilder builder = new StringBuilder();
            string resultUnits = MeasurementTableRowProcessor.GetCustomMethodUnitsEnumString(_dataItem.MethodParametersInfo.ResultUnits);
            // The micro sign is replaced by "u" in the unit text, for example "µg/mL" becomes
            // "ug/mL".
            resultUnits = resultUnits.Replace("µ", "u");

            builder.Append(ZENVANIXStrings.ResourceManager.GetString("csvDate", ResourceCulture) + Seperator);
            builder.Append(ZENVANIXStrings.ResourceManager.GetString("csvSampleName", ResourceCulture) + Seperator);
            // The result column is the result name, a space, then the units.
            builder.Append(_dataItem.MethodParametersInfo.ResultName + " " + resultUnits + Seperator);
            if (_dataItem.MethodParametersInfo.FormulaList != null)
            {
                foreach (EquationInfo equationInfo in _dataItem.MethodParametersInfo.FormulaList)
                {
                    string unitsResult = "";
                    // Units that are null become an empty string, leaving the column as the name
                    // followed by a trailing space.
                    if (equationInfo.Units != null)
                    {
                        unitsResult = equationInfo.Units.Replace("µ", "u");
                    }
                    // Each formula produces one column from its name and units, in FormulaList
                    // order.
                    string column = String.Format("{0} {1}", equationInfo.EquationName, unitsResult);
                    builder.Append(column + Seperator);
                }
            }
            if (_dataItem.BaselineCorrection)
            {
                // The baseline label carries its wavelength as a whole number, for example 260.0
                // becomes "260 nm".
                builder.Append(
                    ZENVANIXStrings.ResourceManager.GetString("csvBaseLineAbs", ResourceCulture)
                    + " "
                    + _dataItem.MethodParametersInfo.BaselineWavelength.ToString("F0")
                    + " nm"
                    + Seperator);
            }
            // An analysis equation takes precedence and is labelled with its name and units.
            // Without one, a wavelength of 190 or more gets an absorbance column. A wavelength of
            // 180 with no equation gets no column at all.
            if (_dataItem.MethodParametersInfo.AnalysisEquation == null)
            {
                if (_dataItem.MethodParametersInfo.AnalysisWavelength >= 190)
                {
                    builder.Append(
                    ZENVANIXStrings.ResourceManager.GetString("csvAnalysisAbs", ResourceCulture)
                    + " "
                    + _dataItem.MethodParametersInfo.AnalysisWavelength.ToString("F0")
                    + " nm"
                    + Seperator);
                }               
            }
            else  builder.Append(_dataItem.MethodParametersInfo.AnalysisEquation.EquationName + " (" + _dataItem.MethodParametersInfo.AnalysisEquation.Units + ") " + Seperator);
            // Single adds one label and Sloping adds two, start then end, each with its wavelength
            // in nm.
            switch (_dataItem.MethodParametersInfo.AnalysisCorrection)
            {
                case AnalysisCorrectionEnum.None:
                    break;
                case AnalysisCorrectionEnum.Single:
                   
                    builder.Append(
                        ZENVANIXStrings.ResourceManager.GetString("csvSingleAbs", ResourceCulture)
                        + " "
                        + _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthSingle.ToString("F0")
                        + " nm"
                        + Seperator);
                    break;
                case AnalysisCorrectionEnum.Sloping:
                    
                    builder.Append(
                        ZENVANIXStrings.ResourceManager.GetString("csvSlopingStartAbs", ResourceCulture)
                        + " "
                        + _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthOne.ToString("F0")
                        + " nm"
                        + Seperator);
                    builder.Append(
                        ZENVANIXStrings.ResourceManager.GetString("csvSlopingEndAbs", ResourceCulture)
                        + " "
                        + _dataItem.MethodParametersInfo.AnalysisCorrectionWavelengthTwo.ToString("F0")
                        + " nm"
                        + Seperator);
                    break;
                default:
                    break;
            }
            // Every column appended above ends with a separator, so a non-empty header also ends
            // with one.
            return builder.ToString();          
            
        }

        #endregion
        #region Protected
        //  -------------------------------------------------------------------------
        protected readonly CultureInfo ResourceCulture;
        protected MeasurementTableRow Measurement;
        private CustomMethodDataInfo _dataItem;
        #endregion
    }
}
