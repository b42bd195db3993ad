/*
 * Tests that export requests sent to a TestHost give the expected lines for each export type.
 * Store builds a sample from StartTests.Sample, widens its data vector, merges extra workflow
 * arguments and sends it. Export and Excel send an ExportDto. Cell reads an Excel result by header
 * column from its last line. SQL scripts are written to temp files by WriteScript and replayed
 * through RunSqlScriptDto, usually into a second host, and their re-export is compared with the
 * first. Each check uses a new experiment id, so samples stored by earlier checks do not appear in
 * its export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Controller.Dtos;
using Xunit;

namespace DataStorage.Tests
{
    public class ExportJobsTests
    {
        private const string Dye1 = "{\"Name\":\"Cy3\",\"Unit\":\"pmol/µL\",\"Coefficient\":150000,\"Wavelength\":550}";
        /// <summary>
        /// K1 and K2 are two kinetics stages: the Kinetics check expects A260(Delta) 0.512 − 0.498
        /// = 0.0140 and A340(Delta) 0.12 − 0.1 = 0.0200 on the stage 2 line.
        /// </summary>
        private const string K1 = "{\"StageNumber\":1,\"VectorTime\":0.5,\"WavelengthAbsorbanceList\":[0.498,0.1]}";
        private const string K2 = "{\"StageNumber\":2,\"VectorTime\":1.0,\"WavelengthAbsorbanceList\":[0.512,0.12]}";
        private const string CustomQuant = "{\"ResultValue\":3.21,\"ResultsFormulaList\":[4.56],\"BaselineCorrection\":true,\"BaselineCorrectionAbs\":0.015,\"AnalysisWavelengthAbs\":0.654}";
        /// <summary>
        /// Analysis at 280 nm, baseline at 340 nm and single-point correction at 260 nm. The
        /// correction column expects 0.500, which is the widened data vector's value at 260. The
        /// baseline and analysis columns expect the quant's 0.015 and 0.654.
        /// </summary>
        private static readonly string CustomParams = Params("CustomMethod", "{\"IsValid\":true,\"ResultName\":\"Conc\",\"ResultUnits\":\"MgPerMl\",\"AnalysisWavelength\":280,\"FormulaList\":[{\"EquationName\":\"F1\",\"Units\":\"µM\"}],\"BaselineWavelength\":340,\"AnalysisCorrection\":\"Single\",\"AnalysisCorrectionWavelengthSingle\":260}");

        /// <summary>
        /// Gives the string as a quoted, escaped JSON literal, so that text can be nested as a
        /// string value inside other JSON.
        /// </summary>
        private static string Json(string s) { return System.Text.Json.JsonSerializer.Serialize(s); }

        /// <summary>WorkflowArgs "MethodParams" as sent: {"X_Params": "the parameters as text"}.</summary>
        private static string Params(string name, string parameters) { return "MethodParams={\"" + name + "_Params\":" + Json(parameters) + "}"; }

        /// <summary>Stores one sample (args "key=value;..." join the WorkflowArgs) and gives its id.</summary>
        private static Guid Store(TestHost host, Guid experimentId, string appType, string title, string quant, string args = "", string dye1 = null, string dye2 = null, string oligo = null, WibAnalysisResult wib = null)
        {
            var m = StartTests.Sample(experimentId, "X");
            m.AppType = appType;
            // Keeps the part after the last '^', e.g. "NucleicAcid^dsDNA" gives "dsDNA".
            m.AppTypeSearchable = appType.Split('^').Last();
            m.Quant = quant;
            m.Dye1 = dye1;
            m.Dye2 = dye2;
            m.OligoSequence = oligo;
            // Replace leaves the text as it is when a pattern is absent, so these expectations
            // hold only if the sample's vector has title "S1", x values "260 280" and y values
            // "0.5 0.25". Afterwards it has values 0.5, 0.25, 0.1 and 0.3 at 260, 280, 340 and 600
            // nm, which the UV-Vis and raw-scan expectations read back.
            m.DataVector = m.DataVector.Replace("S1", title).Replace("\"260 280\"", "\"260 280 340 600\"").Replace("\"0.5 0.25\"", "\"0.5 0.25 0.1 0.3\"");
            // The later expectations of "150" (diagnostics, cloud export) come from this argument.
            m.WorkflowArgs["firmwareversion"] = "150";
            // Each pair is split at its first '=', so a value may itself contain '='. "uvvislist="
            // gives an empty value. A pair without '=' would use the whole pair as both key and
            // value.
            foreach (var pair in args.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) m.WorkflowArgs[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            if (wib != null) m.WibAnalysisResults.Add(wib);
            // Single fails the test unless the host answers with exactly one reply.
            return host.Send(m).Single().MeasurementId;
        }

        /// <summary>Export types, and request parameters written "name=value".</summary>
        private static Dictionary<string, List<string>> Export(TestHost host, Guid experimentId, params string[] typesAndParameters)
        {
            var dto = new ExportDto();
            // An empty id leaves ExperimentId out, which lets later tests check the "No
            // ExperimentId in Dto." failure.
            if (experimentId != Guid.Empty) dto.RequestParamaters["ExperimentId"] = experimentId.ToString();
            foreach (var t in typesAndParameters)
            {
                // Items with '=' become request parameters, split at the first '='; a list such as
                // "MeasurementIdList=[id]" is passed as that text. All other items are export
                // types.
                if (t.Contains("=")) dto.RequestParamaters[t.Split('=')[0]] = t.Substring(t.IndexOf('=') + 1);
                else dto.ExportTypes.Add(t);
            }
            return host.Send(dto).Single().ResultForEachExportType;
        }

        private static List<string> Excel(TestHost host, Guid experimentId, string major, string type, params string[] more)
        {
            return Export(host, experimentId, new[] { "ExportAsExcel", "ApplicationMajorType=" + major, "ApplicationType=" + type }.Concat(more).ToArray())["ExportAsExcel"];
        }

        /// <summary>The last line's cell under the header's column.</summary>
        private static string Cell(List<string> lines, string column)
        {
            // Header cells are trimmed but data cells are not, so padding in a value stays in the
            // returned cell.
            var header = lines[0].Split('\t').Select(c => c.Trim()).ToList();
            Assert.Contains(column, header);
            // The last line is read, so with several samples the cell comes from the last line of
            // the export.
            return lines.Last().Split('\t')[header.IndexOf(column)];
        }

        private static string WriteScript(IEnumerable<string> lines)
        {
            var file = Path.GetTempFileName();
            // The lines are concatenated as they are, because each script line already ends with
            // "\n". Encoding.UTF8 writes a byte-order mark, so each replay starts on one.
            File.WriteAllText(file, string.Concat(lines), System.Text.Encoding.UTF8);
            return file;
        }

        [Fact]
        public void ExcelLinesCarryStoredValuesUnderTheirColumnsForEveryApplicationType()
        {
            // Expected back as "Corrected Value (ng/uL)=48.200", "Impurity 1 A260=0.321" and
            // "Impurity 1 %CV=1.5".
            var decon = new WibAnalysisResult { AnalysisType = "WibDeconvolutionResult", ComponentName = "Decon", Status = "WarningAboveLimit",
                Data = "{\"PureAvrConc\":48.2,\"PurityConfidenceLevel\":2.5,\"Impurities\":[{\"ImpurityComponentName\":\"Protein\",\"ImpurityConcentration\":0.321,\"ImpurityConfidenceLevel\":\"1.5\"}]}" };
            var kinetics = Params("KineticsMethod", "{\"IsValid\":true,\"TimeUnits\":\"Minutes\",\"WavelengthsToMonitor\":[260,340]}");
            using (var host = new TestHost())
            {
                // Stores samples in a new experiment, exports it as that type and reads "column=cell|..." on the last line.
                Action<string, string, Action<Guid>, string> check = (major, type, store, expected) =>
                {
                    var experimentId = Guid.NewGuid();
                    store(experimentId);
                    var lines = Excel(host, experimentId, major, type);
                    // One header line and one sample line, except Kinetics, whose check stores two
                    // stages and so gets three lines.
                    Assert.Equal(major == "Kinetics" ? 3 : 2, lines.Count);
                    // Each cell is prefixed with "major: column=", so a failing comparison shows
                    // which application type and column differ.
                    var cells = expected.Split('|').Select(c => c.Split('=')[0]).Select(column => major + ": " + column + "=" + Cell(lines, column));
                    Assert.Equal(expected.Split('|').Select(c => major + ": " + c), cells);
                };
                // The number formats are fixed by the export, e.g. AvgConc 52.1 becomes "52.100"
                // and Factor 50 becomes "50.00". The baseline column shows the wavelength 340 from
                // the arguments.
                check("NucleicAcid", "dsDNA", e => Store(host, e, "NucleicAcid^dsDNA", "NA", "{\"AvgConc\":52.1,\"AvgA260230\":2.01,\"AvgA280\":0.563,\"BaselineAbs\":0.012}", "Factor=50;BaselineCorrection=True;BaselineWavelength=340", wib: decon),
                    "Sample Name=NA|Nucleic Acid(ug/mL)=52.100|260/230=2.010|A280=0.563|Factor=50.00|Baseline Correction (nm)=340|Baseline Abs=0.012|Corrected Value (ng/uL)=48.200|Impurity 1 A260=0.321|Impurity 1 %CV=1.5");
                // The dye unit is stored as "pmol/µL" but expected as "pmol/uL". The second dye is
                // the first with its name changed to Cy5.
                check("MicroArray", "ssDNA", e => Store(host, e, "MicroArray^ssDNA", "MA", "{\"AvgConc\":40.5,\"AnalysisCorrectionWavelengthAbs\":0.004,\"Dye1Conc\":1.25,\"Dye2Conc\":2.5}", "AnalysisCorrection=True;AnalysisCorrectionWavelength=750", Dye1, Dye1.Replace("Cy3", "Cy5"), "ACGT"),
                    "Oligo Sequence=ACGT|Analysis Correction Abs=0.004|Dye 1=Cy3|Dye 1 Conc.=1.250 pmol/uL|Dye 2=Cy5|Dye 2 Conc.=2.500 pmol/uL");
                check("ProteinA280", "OtherProteinEmw", e => Store(host, e, "ProteinA280^OtherProteinEmw", "P1", "{\"AvgConc\":1.234,\"AvgA260280\":0.57,\"MolWeight\":66.4,\"ExtCoeff1000\":43.8}", "ApplicationSubType=OtherProteinEmw;ProteinSubType=OtherProteinEmw"),
                    "Protein(mg/mL)=1.234|260/280=0.570|MW (kDa)=66.40|E / 1000=43.80");
                check("ProteinA205", "ProteinA205MethodOther", e => Store(host, e, "ProteinA205^ProteinA205MethodOther", "P2", "{\"AvgConc\":2.5,\"AvgA205\":0.77,\"ExtCoeff\":31.5}", "ApplicationSubType=ProteinA205MethodOther"),
                    "Protein(mg/mL)=2.500|A205=0.770|Method=Other|Ext. Coefficient=31.500");
                // The argument SlopingDyeCorrection=True is expected as "On".
                check("ProteinsAndLabels", "IgG", e => Store(host, e, "ProteinsAndLabels^IgG", "PL", "{\"AvgConc\":0.8,\"Dye1Abs\":0.19}", "ApplicationSubType=IgG;SlopingDyeCorrection=True", Dye1),
                    "Protein(mg/mL)=0.800|Sample Type=IgG|Sloping Dye Correction=On|Dye 1=Cy3|Dye 1 Abs=0.190");
                // Unlike the dye units, this header keeps "µ".
                check("Colorimetrics", "ProteinBradford", e => Store(host, e, "Colorimetrics^ProteinBradford", "C1", "{\"Concentration\":125.5,\"AvgAbs\":0.456,\"BaselineAbs\":0.005}"),
                    "Protein(µg/mL)=125.500|A595=0.456|Baseline Abs=0.005");
                check("Od600", "Od600", e => Store(host, e, "Od600^Od600", "OD", "{\"Abs600\":0.75,\"AbsAtNm\":0.76,\"NumberCellsML\":1200000}"),
                    "A600=0.750|Abs=0.760|Cells/mL=1200000.00");
                check("Customs", "Mine", e => Store(host, e, "Customs^Mine", "CU", CustomQuant, CustomParams),
                    "Conc mg/mL=3.210|F1 uM=4.560|Baseline Abs 340 nm=0.015|Analysis Abs 280 nm=0.654|Single Point Correction Abs 260 nm=0.500");
                // Below 190 nm the analysis absorbance has no column, in the line as in the header.
                check("Customs", "Mine", e => Store(host, e, "Customs^Mine", "CU", CustomQuant, CustomParams.Replace(":280", ":180")),
                    "Baseline Abs 340 nm=0.015|Single Point Correction Abs 260 nm=0.500");
                // Results match components by position and are rounded to each component's
                // DecimalPoints: 1.234 gives 1.23 and 5.6789 gives 5.679. Fructose has no Units
                // and so no parentheses.
                check("Chemometrics", "Sugars", e => Store(host, e, "Chemometrics^Sugars", "CH", "{\"QuantComponentResultsList\":[{\"Result\":1.234},{\"Result\":5.6789}]}",
                    Params("ChemometricMethod", "{\"IsValid\":true,\"QuantComponentList\":[{\"ComponentName\":\"Glucose\",\"Units\":\"mg/mL\",\"DecimalPoints\":2},{\"ComponentName\":\"Fructose\",\"DecimalPoints\":3}]}")),
                    "Glucose(mg/mL)=1.23|Fructose=5.679");
                // uvvislist [260,600] yields one column per wavelength, read from the widened data
                // vector: 0.5 and 0.3.
                check("UVVis", "UVVis", e => Store(host, e, "UVVis^UVVis", "UV", "{\"BaselineAbs\":0.05}", "uvvislist=[260,600];AutoPathlength=True;UseAnalyticalWavelength=True;AnalyticalWavelength=280;BaselineCorrection=True;BaselineWavelength=340"),
                    "Auto Pathlength=On|Analytical Wavelength=280nm|Baseline Correction (nm)=0.05 Abs @ 340.00nm|260 nm=0.50|600 nm=0.30");
                check("Kinetics", "K", e => { Store(host, e, "Kinetics^K", "K1", K1, kinetics); Store(host, e, "Kinetics^K", "K2", K2, kinetics); },
                    "Stage=2|Time (min)=1.00|A260=0.512|A260(Delta)=0.0140|A340(Delta)=0.0200");

                // MeasurementIdList: only the listed sample, under the header the experiment gives.
                var kineticsId = Guid.NewGuid();
                var first = Store(host, kineticsId, "Kinetics^K", "K1", K1, kinetics);
                Store(host, kineticsId, "Kinetics^K", "K2", K2, kinetics);
                // With the list, only K1's line follows the header, so A260 is K1's 0.498 rather
                // than K2's 0.512.
                var listed = Excel(host, kineticsId, "Kinetics", "K", "MeasurementIdList=[" + first + "]");
                Assert.Equal(2, listed.Count);
                Assert.Equal("0.498", Cell(listed, "A260"));

                // A labels sample without a second dye after one with it; UV-Vis samples whose wavelength list is empty.
                var labelsId = Guid.NewGuid();
                // PL1 has a second dye and PL2 does not. PL2 is stored last, so Cell reads its
                // line: Dye 2 "None" and an empty Dye 2 Abs, though the header still has both
                // columns.
                Store(host, labelsId, "ProteinsAndLabels^IgG", "PL1", "{\"Dye2Abs\":0.33}", "ApplicationSubType=IgG", Dye1, Dye1.Replace("Cy3", "Cy5"));
                Store(host, labelsId, "ProteinsAndLabels^IgG", "PL2", "{}", "ApplicationSubType=IgG", Dye1);
                var labels = Excel(host, labelsId, "ProteinsAndLabels", "IgG");
                Assert.Equal("None|", Cell(labels, "Dye 2") + "|" + Cell(labels, "Dye 2 Abs"));
                var uvVisId = Guid.NewGuid();
                Store(host, uvVisId, "UVVis^UVVis", "UV1", null, "uvvislist=");
                Store(host, uvVisId, "UVVis^UVVis", "UV2", null, "uvvislist=");
                // Null quant and empty wavelength lists still give the header plus one line per
                // sample.
                Assert.Equal(3, Excel(host, uvVisId, "UVVis", "UVVis").Count);
            }
        }

        [Fact]
        public void DiagnosticsExcelReportsCarryStoredResults()
        {
            using (var host = new TestHost())
            {
                // Intensity and PV results are stored as group data under "Diagnostics_Intensity"
                // or "Diagnostics_Pv". Any other type (the camera check) sends its data as
                // DiagnosticsImageData on a MeasurementDto.
                Func<string, string, string, string[], string> report = (type, group, data, lines) =>
                {
                    var experimentId = Guid.NewGuid();
                    var id = Store(host, experimentId, "Diagnostics^" + type, type, null);
                    if (group != null) host.Send(new GroupDto { ExperimentId = experimentId, MeasurementId = id, GroupType = group, GroupIdGuid = Guid.NewGuid(), GroupData = { { group == "DIAGNOSTICSPV" ? "Diagnostics_Pv" : "Diagnostics_Intensity", data } } });
                    else host.Send(new MeasurementDto { ExperimentId = experimentId, MeasurementId = id, DiagnosticsImageData = data });
                    // A diagnostics export is one text. Each expected line must be followed by
                    // "\r\n" in it, so it cannot match only the start of a longer line.
                    var text = Excel(host, experimentId, "Diagnostics", type).Single();
                    foreach (var line in lines) Assert.Contains(line + "\r\n", text);
                    return text;
                };
                // Lower-case statuses are expected capitalized, and ValWave4 529.21 is expected
                // under "529.2 nm" as 529.210.
                report("DiagnosticsIntensityCheck", "DIAGNOSTICSINTENSITY", "{\"UseCuvette\":false,\"UvStatus\":\"pass\",\"BiasStatus\":\"fail\",\"StrUvTime\":\"12 ms\",\"ValBias\":0.012,\"ValWave4\":529.21,\"serialnumber\":\"AZ100\",\"firmwareversion\":\"150\"}",
                    new[] { "Serial Number\tAZ100", "Firmware Version\t150", "UV Status\tPass", "Bias Status\tFail", "UV Time\t12 ms", "Bias\t0.012", "529.2 nm\t529.210" });
                // PvResults is itself JSON text nested as a string. DataList values are expected
                // tab-separated with a trailing tab.
                var pv = report("DiagnosticsPV", "DIAGNOSTICSPV", "{\"PvResults\":" + Json("[{\"ResultName\":\"A260\",\"DataList\":[1.01,0.21,0.11,0.051,0.031],\"NumMeasurementsComplete\":5,\"PassFailStatus\":\"widefailure\"}]") + ",\"serialnumber\":\"AZ100\"}",
                    new[] { "Serial Number\tAZ100", "Measurements Completed\t5", "A260\t1.01\t0.21\t0.11\t0.051\t0.031\t" });
                // The "widefailure" status must not be reported with the word "passed".
                Assert.DoesNotContain("passed", pv);
                // Sharpness 12.345 is expected as 12.35 against "> 5" built from SharpnessMin. The
                // exposure is expected against the range "80 - 160".
                report("DiagnosticsCamera", null, "{\"CompletionCode\":\"BrokenColumnDetected\",\"Sharpness\":12.345,\"SharpnessMin\":5,\"GrayscaleBackgroundAverage\":101.5,\"BackgroundExposureMin\":80,\"BackgroundExposureMax\":160,\"NumberOfDetectedHorizontalEdges\":2,\"EdgeMin\":2}",
                    new[] { "Software Version\t2.1", "Empty Column Detection\tPass\tPass", "Sharpness\t12.35\t> 5", "Background Exposure\t101.5\t80 - 160", "Edge Detection\t2\t2" });

                // A camera check stored without workflow arguments.
                var camera = StartTests.Sample(Guid.NewGuid());
                camera.AppType = "Diagnostics^DiagnosticsCamera";
                // Checks that export still works for a sample without workflow arguments.
                camera.WorkflowArgs = null;
                var cameraId = host.Send(camera).Single().MeasurementId;
                host.Send(new MeasurementDto { ExperimentId = camera.ExperimentId, MeasurementId = cameraId, DiagnosticsImageData = "{\"CompletionCode\":\"Success\",\"Sharpness\":12.345}" });
                Assert.Contains("Sharpness\t12.35", Excel(host, camera.ExperimentId, "Diagnostics", "DiagnosticsCamera").Single());
            }
        }

        [Fact]
        public void SqlScriptOfAnExperimentReplaysIntoAnEmptyStoreAndFailedScriptsKeepNothing()
        {
            var experimentId = Guid.NewGuid();
            List<string> script, excel;
            using (var host = new TestHost())
            {
                // The apostrophe in this title must survive script quoting; otherwise the replayed
                // Excel export at the end would differ.
                var m1 = Store(host, experimentId, "Customs^Mine", "O'Brien", CustomQuant, CustomParams);
                Store(host, experimentId, "Customs^Mine", "CU2", CustomQuant.Replace("3.21", "7.5"), CustomParams);
                host.Send(new GroupDto { ExperimentId = experimentId, MeasurementId = m1, GroupType = "REPLICATE", GroupIdGuid = Guid.NewGuid() });
                // Only this STANDARD group carries group data, hence the single GroupData line
                // expected below.
                host.Send(new GroupDto { ExperimentId = experimentId, MeasurementId = m1, GroupType = "STANDARD", GroupIdGuid = Guid.NewGuid(), GroupData = { { "Standard", "{\"Conc\":1.5}" } }, ItemSpecificData = "std" });
                script = Export(host, experimentId, "ExportAsSqlScript")["ExportAsSqlScript"];
                excel = Excel(host, experimentId, "Customs", "Mine");
            }
            // The table name is the fifth word of "INSERT OR REPLACE INTO X" and the third of
            // "INSERT INTO X", so the script's statements must come in this table order.
            Assert.Equal(new[] { "Measurement", "Measurement", "Tags", "Tags", "Groups", "Groups", "GroupData", "Version" },
                script.Select(l => l.Split(' ')[l.StartsWith("INSERT OR REPLACE INTO ") ? 4 : 2]));
            // The last statement inserts NULL into Version only when the stored version is not 1.
            // The otherVersion case below expects that insert to fail the script.
            Assert.Equal("INSERT INTO Version (Version) SELECT NULL WHERE (SELECT Version FROM Version) <> 1;\n", script.Last());
            // Header plus the two Custom samples.
            Assert.Equal(3, excel.Count);

            using (var host = new TestHost())
            {
                // A script of another schema version, a bad statement after good ones, a missing file: nothing kept.
                var otherVersion = script.Take(script.Count - 1).Concat(new[] { script.Last().Replace("<> 1", "<> 0") });
                // The second script fails on its third statement after two good ones. The test
                // expects none of the three inputs to leave data behind.
                foreach (var bad in new[] { WriteScript(otherVersion), WriteScript(script.Take(2).Concat(new[] { "INSERT INTO Nowhere VALUES (1);" })), "/nonexistent/script.sql" })
                    Assert.False(host.Send(new RunSqlScriptDto { ScriptFileToRun = bad }).Single().ScriptStatus);
                // Only one line comes back, against eight before.
                Assert.Single(Export(host, experimentId, "ExportAsSqlScript")["ExportAsSqlScript"]);

                var file = WriteScript(new[] { "-- exported experiment\n/* version 1 */\n" }.Concat(script));
                Assert.True(host.Send(new RunSqlScriptDto { ScriptFileToRun = file }).Single().ScriptStatus);
                // The replayed store must give the same script and the same Excel lines as the
                // original store.
                Assert.Equal(script, Export(host, experimentId, "ExportAsSqlScript")["ExportAsSqlScript"]);
                Assert.Equal(excel, Excel(host, experimentId, "Customs", "Mine"));

                // A concentration goes into the script with a decimal point in any culture.
                var ticks = "','" + new DateTime(2024, 5, 1, 10, 0, 0).Ticks + "','";
                Assert.True(host.Send(new RunSqlScriptDto { ScriptFileToRun = WriteScript(new[] { script[0].Replace("','0" + ticks, "','1.5" + ticks) }) }).Single().ScriptStatus);
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                // German culture uses a decimal comma. The export must still write "1.5", and the
                // finally block restores the culture for other tests.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    Assert.Contains("','1.5" + ticks, string.Concat(Export(host, experimentId, "ExportAsSqlScript")["ExportAsSqlScript"]));
                }
                finally
                {
                    System.Globalization.CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void CustomMethodScriptsExportOneOrManyAndReplay()
        {
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            List<string> many;
            using (var host = new TestHost())
            {
                // These groups have no experiment id. ItemSpecificData gives the method names that
                // the replayed query reads back at the end.
                for (var i = 0; i < 2; i++)
                    host.Send(new GroupDto { GroupType = "CUSTOMMETHODWITHFORMULA", GroupIdGuid = ids[i], GroupData = { { "CustomMethod_Params", "{\"IsValid\":true,\"ResultName\":\"R" + i + "\"}" } }, ItemSpecificData = "{MethodName:Method" + i + ",MethodDescription:d}" });

                var one = Export(host, Guid.Empty, "ExportCustomMethodSqlScript", "CustomMethodId=" + ids[1])["ExportCustomMethodSqlScript"];
                // Both lines start with "INSERT OR REPLACE INTO", so the fifth word is the table.
                Assert.Equal(new[] { "Groups", "GroupData" }, one.Select(l => l.Split(' ')[4]));
                Assert.Contains("R1", one[1]);

                var dto = new ExportDto { Name = "ExportCustomMultiple", ExportTypes = { "ExportCustomMethodSqlScript" } };
                // Here the parameter is a real list of Guids, not text.
                dto.RequestParamaters["CustomMethodIdList"] = ids.ToList();
                many = host.Send(dto).Single().ResultForEachExportType["ExportCustomMethodSqlScript"];
                Assert.Equal(4, many.Count);
                // The four lines are two per method in list order, so the last two equal the
                // single export of ids[1].
                Assert.Equal(one, many.Skip(2));

                // Without a method id the result is this message as the only line.
                Assert.Equal(new[] { "ExportCustomMethodsSqlScript failed - No Custom Method GroupId in Dto." }, Export(host, Guid.Empty, "ExportCustomMethodSqlScript")["ExportCustomMethodSqlScript"]);
            }
            using (var host = new TestHost())
            {
                Assert.True(host.Send(new RunSqlScriptDto { ScriptFileToRun = WriteScript(many) }).Single().ScriptStatus);
                // The names must come back as Method0 then Method1, each valid.
                var methods = host.Send(new CustomMethodQueryDto()).Single().CustomMethodList;
                Assert.Equal(new[] { "Method0", "Method1" }, methods.Select(m => m.MethodName));
                Assert.All(methods, m => Assert.True(m.IsValid));
            }
        }

        [Fact]
        public void RawScanXmlCloudAndDbExportsSkipUnknownTypes()
        {
            using (var host = new TestHost())
            {
                var experimentId = Guid.NewGuid();
                var sample = Store(host, experimentId, "NucleicAcid^dsDNA", "S1", "{\"AvgConc\":52.1}");
                var blank = StartTests.Sample(experimentId);
                blank.MeasurementType = "Blank";
                host.Send(blank);

                // ExportAsPdf gets no result, and ExportAsRawScanTable appears without being
                // requested.
                var results = Export(host, experimentId, "ExportAsRawScan", "ExportAsXml", "ExportAsCloud", "ExportAsDb", "ExportAsPdf");
                Assert.Equal(new[] { "ExportAsCloud", "ExportAsDb", "ExportAsRawScan", "ExportAsRawScanTable", "ExportAsXml" }, results.Keys.OrderBy(k => k, StringComparer.Ordinal));

                // The blank is left out of both listings.
                Assert.Equal(new[] { "S1", "Wavelength (nm)\tAbsorbance (10 mm)", "260.0\t0.500", "280.0\t0.250", "340.0\t0.100", "600.0\t0.300", "\r\n" }, results["ExportAsRawScan"].Where((l, i) => i != 1));
                // The header lines give application and serial number; the last line holds S1 and
                // its four absorbances. Four lines in all.
                var table = results["ExportAsRawScanTable"];
                Assert.Equal(new[] { "Application:\tdsDNA", "Serial Number:\tAZ100" }, table.Take(2));
                Assert.EndsWith("\tS1\t \t0.500\t0.250\t0.100\t0.300", table.Last());
                Assert.Equal(4, table.Count);

                Assert.StartsWith("<DataVector><Title>S1</Title>", results["ExportAsXml"][0]);
                Assert.Equal(2, results["ExportAsXml"].Count);

                using (var cloud = System.Text.Json.JsonDocument.Parse(results["ExportAsCloud"].Single()))
                {
                    var root = cloud.RootElement;
                    // "2.1" is the software version, as in the camera report. "150" is the
                    // firmware argument set in Store.
                    Assert.Equal(experimentId + "|2.1|150", root.GetProperty("ExperimentId").GetString() + "|" + root.GetProperty("SoftwareVersion").GetString() + "|" + root.GetProperty("FirmwareVersion").GetString());
                    // Both stored measurements, the sample and the blank, are expected here.
                    Assert.Equal(2, root.GetProperty("MeasurementCollection").GetArrayLength());
                }

                var db = results["ExportAsDb"].Single();
                Assert.Equal(Path.Combine(Path.GetTempPath(), experimentId + ".db"), db);
                // Pooling is off so the file is released before File.Delete below.
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + db + ";Pooling=False"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    // One Measurement row with the sample's id plus the Tags rows must total 3,
                    // i.e. two tag rows.
                    command.CommandText = "SELECT (SELECT COUNT(*) FROM Measurement WHERE _id='" + sample + "') + (SELECT COUNT(*) FROM Tags)";
                    Assert.Equal(3L, command.ExecuteScalar());
                }
                File.Delete(db);

                Assert.Single(Export(host, experimentId, "ExportAsXml", "MeasurementIdList=[" + sample + "]")["ExportAsXml"]);

                var failed = Export(host, Guid.Empty, "ExportAsSqlScript", "ExportAsExcel", "ExportAsRawScan", "ExportAsXml", "ExportAsDb");
                // Without ExperimentId, each of these types must give "<type> failed - No
                // ExperimentId in Dto." as its only line. The raw-scan table is left out of this
                // check.
                Assert.All(failed.Where(r => r.Key != "ExportAsRawScanTable"), r => Assert.Equal(r.Key + " failed - No ExperimentId in Dto.", r.Value.Single()));
            }
        }
    }
}
