/*
 * Integration tests that drive a TestHost with DTOs and check the stored results for device
 * setups, dyes and proteins, standard and replicate groups, UV-Vis and diagnostics groups, method
 * lists, and quant files. Each test opens its own host, seeds data by sending GroupDto or sample
 * DTOs, then reads it back through query DTOs, raw SQL row counts, or the measurement's serialized
 * WorkflowArgs. The private helpers wrap these round trips, and most of them take the one reply
 * with Single(), so a send that yields no reply or several replies fails the test there. Tests
 * that touch the disk set or locate a folder first and remove what they wrote in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataStorage.Controller.Dtos;
using DataStorage.SharedObjects;
using DataStorage.SharedObjects_S;
using DTOProcessor;
using NServiceKit.Text;
using Xunit;

namespace DataStorage.Tests
{
    public class GroupJobsTests
    {
        /// <summary>
        /// Builds a dictionary from alternating key and value arguments: Map("a", "1", "b", "2")
        /// gives {a:1, b:2}. No arguments give an empty map, a repeated key keeps its last value,
        /// and an odd count throws IndexOutOfRangeException when kv[i + 1] is read.
        /// </summary>
        private static Dictionary<string, object> Map(params string[] kv)
        {
            var map = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) map[kv[i]] = kv[i + 1];
            return map;
        }

        /// <summary>A named group query; an experiment's id goes in as the DTO's and as ExtraSettings["ExperimentId"].</summary>
        private static GroupQueryDto Query(TestHost host, string name, Guid experimentId, params string[] extra)
        {
            var query = new GroupQueryDto { Name = name, ExperimentId = experimentId, ExtraSettings = Map(extra) };
            // With Guid.Empty the key is left out of ExtraSettings, and only the DTO field carries
            // the id; the delete and method queries below rely on this.
            if (experimentId != Guid.Empty) query.ExtraSettings["ExperimentId"] = experimentId.ToString();
            return host.Send(query).Single();
        }

        /// <summary>
        /// Writes one group row and asserts that exactly one reply comes back; data is turned into
        /// GroupData by Map.
        /// </summary>
        private static void Group(TestHost host, string type, Guid groupId, Guid experimentId, Guid measurementId, string item, params string[] data)
        {
            Assert.Single(host.Send(new GroupDto { GroupType = type, GroupIdGuid = groupId, ExperimentId = experimentId, MeasurementId = measurementId, ItemSpecificData = item, GroupData = Map(data) }));
        }

        /// <summary>
        /// Stores a method as a group with no measurement, and its ItemSpecificData holds the
        /// serialized name and description.
        /// </summary>
        private static void Method(TestHost host, string type, Guid groupId, string name, string paramsKey, string parameters, Guid experimentId = default(Guid))
        {
            // The description is always the name plus " text", which is why the list assertions
            // expect strings such as "Custom 1:Custom 1 text:True".
            var item = TypeSerializer.SerializeToString(new Dictionary<string, string> { { "MethodName", name }, { "MethodDescription", name + " text" } });
            Group(host, type, groupId, experimentId, Guid.Empty, item, paramsKey, parameters);
        }

        private static Dictionary<string, object> SetupOf(TestHost host, string serialNumber)
        {
            // A null serial number sends null Settings, which asks for the general setup rather
            // than a per-device one.
            return host.Send(new ExperimentSetupQueryDto { Settings = serialNumber == null ? null : Map("serialnumber", serialNumber) }).Single().Settings;
        }

        private static List<DyeInfo> Dyes(TestHost host)
        {
            return host.Send(new GroupQueryDto { GetDyesOnly = true }).Single().ReturnedDyes;
        }

        private static int GroupRows(TestHost host, string where)
        {
            // The where text is appended to the SQL as given, and only the number of raw rows is
            // returned.
            return host.Send(new GroupQueryDto { GetRawRows = true, SqlString = "SELECT * FROM Groups WHERE " + where }).Single().RawReturnedRows.Count;
        }

        private static Dictionary<string, string> WorkflowArgs(TestHost host, Guid experimentId, Guid measurementId)
        {
            var rows = host.Send(new MeasurementQueryDto { ExperimentId = experimentId, SqlString = "SELECT * FROM Measurement WHERE _id='" + measurementId + "'" }).Single().ReturnedRows;
            // Returns null when the measurement row is gone, so tests can assert that a
            // measurement was deleted; otherwise it deserializes the row's WorkflowArgs blob into
            // a string map.
            return rows.Count == 0 ? null : TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)rows[0].Blob["WorkflowArgs"]);
        }

        [Fact]
        public void SetupIsSavedPerDeviceAndADeviceWithoutOneGetsTheGeneralOne()
        {
            using (var host = new TestHost())
            {
                // Saved with a serial number, so it becomes AZ100's own setup; the next two saves
                // have none and update the general setup.
                Assert.Single(host.Send(new ExperimentSetupDto { Settings = Map("serialnumber", "AZ100", "Pathlength", "1") }));
                host.Send(new ExperimentSetupDto { Settings = Map("Pathlength", "10") });
                host.Send(new ExperimentSetupDto { Settings = Map("Pathlength", "5") });

                Assert.Equal("1", SetupOf(host, "AZ100")["Pathlength"].ToString());
                // AZ200 has no setup of its own, so it gets the general one, and that holds the
                // later value 5 rather than 10.
                Assert.Equal("5", SetupOf(host, "AZ200")["Pathlength"].ToString());
                Assert.Equal("5", SetupOf(host, null)["Pathlength"].ToString());
            }
        }

        [Fact]
        public void DyeIsAddedUpdatedAndDeletedWithItsGroupRowAndProteinsAreListed()
        {
            using (var host = new TestHost())
            {
                // A dye is changed through the DyeOperation flag on each DyeInfo in DyeList, and
                // the same object is reused below for Update and Delete.
                host.Send(new GroupDto { DyeList = new List<DyeInfo> { new DyeInfo { Name = "Dye X", Wavelength = 500, DyeOperation = DyeOperationEnum.Add } } });
                var dye = Dyes(host).Single(d => d.Name == "Dye X");
                dye.Wavelength = 510;
                dye.DyeOperation = DyeOperationEnum.Update;
                host.Send(new GroupDto { DyeList = new List<DyeInfo> { dye } });
                Assert.Equal(510, Dyes(host).Single(d => d.Name == "Dye X").Wavelength);
                dye.DyeOperation = DyeOperationEnum.Delete;
                host.Send(new GroupDto { DyeList = new List<DyeInfo> { dye } });
                Assert.DoesNotContain(Dyes(host), d => d.Name == "Dye X");
                // Deleting the dye must also remove its group row, keyed "DYE/" plus the dye name.
                Assert.Equal(0, GroupRows(host, "GroupKey='DYE/Dye X'"));

                host.Send(new GroupDto { ProteinList = new List<ProteinType> { new ProteinType { proteinName = "BSA", proteinOperation = ProteinOperationEnum.Add } } });
                Assert.Equal("BSA", host.Send(new GroupQueryDto { GetProteinTypesOnly = true }).Single().ReturnedProteins.Single().proteinName);
            }
        }

        [Fact]
        public void SystemDyesAreAnsweredAndStoredAgainWhenNoneAreStored()
        {
            using (var host = new TestHost())
            {
                var all = Dyes(host);
                all.ForEach(d => d.DyeOperation = DyeOperationEnum.Delete);
                // Deletes every dye currently listed, so that none are stored.
                host.Send(new GroupDto { DyeList = all });

                var answered = Dyes(host);
                // With none stored, the query still answers 11 system dyes, and "None" comes
                // first.
                Assert.Equal(11, answered.Count);
                Assert.Equal("None", answered[0].Name);
                // A second query must return dyes that all have real ids, showing the answered set
                // was stored again.
                Assert.DoesNotContain(Dyes(host), d => d.DyeId == Guid.Empty);
            }
        }

        [Fact]
        public void StandardGroupIsWrittenUpdatedEditedAndLoaded()
        {
            using (var host = new TestHost())
            {
                var experimentId = Guid.NewGuid();
                var measurementId = host.Send(StartTests.Sample(experimentId)).Single().MeasurementId;
                // Both id requests must hand out non-empty group ids.
                var standardId = host.Send(new StandardGroupIdRequestDto()).Single().StandardGroupId;
                Assert.NotEqual(Guid.Empty, standardId);
                Assert.NotEqual(Guid.Empty, host.Send(new ReplicateGroupIdRequestDto()).Single().ReplicateGroupId);

                Group(host, "STANDARD", standardId, experimentId, measurementId, "12.5", "StandardCurve", "c1", "Curvetype", "Linear");
                // A second write to the same standard group replaces the first, so the load
                // returns c2 and its R2 value.
                Group(host, "STANDARD", standardId, experimentId, measurementId, "12.5", "StandardCurve", "c2", "R2Value", "0.99");
                var loaded = Query(host, "LoadStandards", experimentId);
                Assert.Equal("c2", loaded.ReturnedStandardCurve);
                Assert.Equal("0.99", loaded.ReturnedR2Value);

                // EditStandard finds the group by StandardGroupId and takes its new curve, fit
                // type, pairs and R2 from ExtraSettings.
                Query(host, "EditStandard", experimentId, "StandardGroupId", standardId.ToString(), "FitType", "Quadratic", "StandardCurveDataVector", "c3", "AbsConcPairsDataVector", "p3", "R2Value", "0.5");
                loaded = Query(host, "LoadStandards", experimentId);
                // FitType "Quadratic" comes back as ReturnedCurveType, and the pairs vector comes
                // back as ReturnedStandardXYPairs.
                Assert.Equal(new[] { "c3", "Quadratic", "p3" }, new[] { loaded.ReturnedStandardCurve, loaded.ReturnedCurveType, loaded.ReturnedStandardXYPairs });
            }
        }

        [Fact]
        public void ReplicateConcentrationIsEditedAndStandardsAreDeleted()
        {
            using (var host = new TestHost())
            {
                Guid experimentId = Guid.NewGuid(), replicateId = Guid.NewGuid(), standardId = Guid.NewGuid();
                var sample = StartTests.Sample(experimentId);
                // The replicate group id and concentration go into the first sample's
                // WorkflowArgs, and the second sample has neither.
                sample.WorkflowArgs["replicategroupid"] = replicateId.ToString();
                sample.WorkflowArgs["concentration"] = "10";
                var measurementId = host.Send(sample).Single().MeasurementId;
                var second = host.Send(StartTests.Sample(experimentId)).Single().MeasurementId;
                Group(host, "REPLICATE", replicateId, experimentId, measurementId, null);
                // Both measurements get a row in the same standard group, with concentrations 10
                // and 20 as ItemSpecificData.
                Group(host, "STANDARD", standardId, experimentId, measurementId, "10", "StandardCurve", "c1");
                Group(host, "STANDARD", standardId, experimentId, second, "20", "StandardCurve", "c1");

                // Editing by ReplicateId changes the concentration in two places: the
                // measurement's WorkflowArgs and a STANDARD row's ItemSpecificData.
                Query(host, "EditStandard", experimentId, "ReplicateId", replicateId.ToString(), "Concentration", "15");
                Assert.Equal("15", WorkflowArgs(host, experimentId, measurementId)["concentration"]);
                Assert.Equal(1, GroupRows(host, "GroupKey='STANDARD' AND ItemSpecificData='15'"));

                // Sent with Guid.Empty, so no ExperimentId goes into ExtraSettings. Deleting by
                // replicate removes its measurement and one STANDARD row, leaving the other.
                Query(host, "DeleteStandard", Guid.Empty, "ReplicateId", replicateId.ToString());
                Assert.Null(WorkflowArgs(host, experimentId, measurementId));
                Assert.Equal(1, GroupRows(host, "GroupKey='STANDARD'"));
                // Deleting by StandardGroupId removes the remaining row, after which loading finds
                // no curve.
                Query(host, "DeleteAllStandards", Guid.Empty, "StandardGroupId", standardId.ToString());
                Assert.Equal(0, GroupRows(host, "GroupKey='STANDARD'"));
                Assert.Null(Query(host, "LoadStandards", experimentId).ReturnedStandardCurve);
            }
        }

        [Fact]
        public void UVVisWavelengthsAndDiagnosticsAreLoadedAndWavelengthsUpdated()
        {
            using (var host = new TestHost())
            {
                // Three separate experiments, one per group type, each with its own measurement.
                Guid uvvis = Guid.NewGuid(), intensity = Guid.NewGuid(), pv = Guid.NewGuid();
                var sample = StartTests.Sample(uvvis);
                sample.WorkflowArgs["uvvislist"] = "[260,280]";
                var measurementId = host.Send(sample).Single().MeasurementId;
                Group(host, "UVVIS", Guid.NewGuid(), uvvis, measurementId, null, "UVVisWavelengths", "[260,280]");
                Group(host, "DIAGNOSTICSINTENSITY", Guid.NewGuid(), intensity, host.Send(StartTests.Sample(intensity)).Single().MeasurementId, null, "Diagnostics_Intensity", "intensity ok");
                Group(host, "DIAGNOSTICSPV", Guid.NewGuid(), pv, host.Send(StartTests.Sample(pv)).Single().MeasurementId, null, "Diagnostics_Pv", "pv ok");

                Assert.Equal("[260,280]", Query(host, "LoadUVVisWavelengths", uvvis).ReturnedUVVisWavelengths);
                // Updating the wavelengths must reach both the UVVIS group and the measurement's
                // "uvvislist" workflow argument, as the next two asserts check.
                Query(host, "UpdateUVVisWavelengths", uvvis, "UVVisWavelengths", "[230]");
                Assert.Equal("[230]", Query(host, "LoadUVVisWavelengths", uvvis).ReturnedUVVisWavelengths);
                Assert.Equal("[230]", WorkflowArgs(host, uvvis, measurementId)["uvvislist"]);
                Assert.Equal("intensity ok", Query(host, "LoadIntensityCheck", intensity).IntensityCheck);
                // The diagnostics loads answer in IntensityCheck and PerformancVerification, the
                // DTO's own field names.
                Assert.Equal("pv ok", Query(host, "LoadPV", pv).PerformancVerification);
            }
        }

        [Fact]
        public void MethodListsReadIsValidFromTheParametersAndMethodsAreLoadedEditedAndDeleted()
        {
            // A fresh temp folder used as EXTERNAL_STORAGE, so the method files written in this
            // test land in a folder that is deleted afterwards.
            var sdCard = Path.Combine(Path.GetTempPath(), "gjt-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", sdCard);
            try
            {
                using (var host = new TestHost())
                {
                    Guid custom = Guid.NewGuid(), chemo = Guid.NewGuid(), kinetics = Guid.NewGuid();
                    var customParams = TypeSerializer.SerializeToString(new CustomMethodParametersInfo { IsValid = true, ResultName = "R" });
                    Method(host, "CUSTOMMETHODWITHFORMULA", custom, "Custom 1", "CustomMethod_Params", customParams);
                    // Default parameters leave IsValid false, so Custom 2 is listed as invalid.
                    Method(host, "CUSTOMMETHODWITHSTANDARD", Guid.NewGuid(), "Custom 2", "CustomMethod_Params", TypeSerializer.SerializeToString(new CustomMethodParametersInfo()));
                    Method(host, "CHEMOMETRICMETHOD", chemo, "Chemo", "ChemometricMethod_Params", TypeSerializer.SerializeToString(new ChemometricMethodParametersInfo { IsValid = true }));
                    var kineticsParams = TypeSerializer.SerializeToString(new KineticsMethodParametersInfo { IsValid = true, WavelengthsToMonitor = new List<double> { 340 } });
                    // an experiment whose shard is 1: a kinetics method still goes to shard 0
                    Method(host, "KINETICS", kinetics, "Kin", "KineticsMethod_Params", kineticsParams, new Guid("11111111-2222-3333-4444-555555555555"));

                    var customs = host.Send(new CustomMethodQueryDto()).Single().CustomMethodList;
                    // The list must come back in this order, and IsValid is read from each
                    // method's stored parameters.
                    Assert.Equal(new[] { "Custom 1:Custom 1 text:True", "Custom 2:Custom 2 text:False" }, customs.Select(c => c.MethodName + ":" + c.MethodDetails + ":" + c.IsValid));
                    Assert.True(host.Send(new ChemometricMethodQueryDto()).Single().ChemometricMethodList.Single().IsValid);
                    // Storing a chemometric method also writes its quant file under
                    // Services/backend/QuantMethods in the external storage folder.
                    Assert.True(File.Exists(Path.Combine(sdCard, "Services", "backend", "QuantMethods", chemo + ".qnt")));
                    var kin = host.Send(new KineticsMethodQueryDto()).Single().KineticsMethodList.Single();
                    Assert.Equal("Kin:Kin text:True", kin.MethodName + ":" + kin.MethodDetails + ":" + kin.IsValid);

                    Assert.Equal(customParams, Query(host, "LoadCustomMethod", Guid.Empty, "GroupId", custom.ToString()).CustomMethodParamsInfo);
                    // Only a substring is checked here, while the custom and kinetics loads must
                    // return the stored parameter string exactly.
                    Assert.Contains("IsValid:True", Query(host, "LoadChemometricMethod", Guid.Empty, "GroupId", chemo.ToString()).ChemometricMethodParamsInfo);
                    // The kinetics load answers in the CustomMethodParamsInfo field.
                    Assert.Equal(kineticsParams, Query(host, "LoadKineticsMethod", Guid.Empty, "GroupId", kinetics.ToString()).CustomMethodParamsInfo);
                    var newParams = TypeSerializer.SerializeToString(new KineticsMethodParametersInfo());
                    // The edit replaces the parameters, name and description together, and the
                    // default parameters make the method invalid.
                    Query(host, "EditKineticsMethod", Guid.Empty, "GroupId", kinetics.ToString(), "KineticsMethodData", newParams, "MethodName", "Kin 2", "MethodDescription", "slope");
                    kin = host.Send(new KineticsMethodQueryDto()).Single().KineticsMethodList.Single();
                    Assert.Equal("Kin 2:slope:False", kin.MethodName + ":" + kin.MethodDetails + ":" + kin.IsValid);

                    // Deletes use the key "MethodId", while the loads above use "GroupId".
                    Query(host, "DeleteCustomMethod", Guid.Empty, "MethodId", custom.ToString());
                    Query(host, "DeleteKineticsMethod", Guid.Empty, "MethodId", kinetics.ToString());
                    Assert.Equal("Custom 2", host.Send(new CustomMethodQueryDto()).Single().CustomMethodList.Single().MethodName);
                    Assert.Empty(host.Send(new KineticsMethodQueryDto()).Single().KineticsMethodList);
                }
            }
            finally
            {
                // Cleared even when an assert fails, so later tests do not inherit the temp
                // folder.
                Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", null);
                if (Directory.Exists(sdCard)) Directory.Delete(sdCard, true);
            }
        }

        [Fact]
        public void QuantFileIsEncodedAndWrittenBackAndADownloadLeavingItsFolderIsRefused()
        {
            using (var host = new TestHost())
            {
                var id = Guid.NewGuid().ToString();
                // A processed download writes the quant file for this method id.
                host.Send(new ChemometricMethodDownloadDto { Mode = Mode.Processed, MethodID = id, Base64EncodedQuantFile = "cT0x" });
                // The download's folder, found by the file it wrote.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The file sits two folder levels below CommonApplicationData in a "quantmethods"
                // folder. Single(File.Exists) fails unless exactly one candidate path exists.
                var path = Directory.GetDirectories(appData).SelectMany(Directory.GetDirectories).Select(d => Path.Combine(d, "quantmethods", id + ".qnt")).Single(File.Exists);
                var folder = Path.GetDirectoryName(path);
                try
                {
                    Assert.Equal("q=1", File.ReadAllText(path));
                    host.Send(new ChemometricMethodEncodeDto { MethodID = id });
                    ChemometricMethodDownloadDto answer = null;
                    // The encode reply is published asynchronously, so the list is polled up to
                    // 100 times at 20 ms, about two seconds. If nothing arrives, answer stays null
                    // and the next line throws.
                    for (int i = 0; i < 100 && answer == null; i++)
                    {
                        Thread.Sleep(20);
                        // Skip(1) passes over the first published download for this id and waits
                        // for a second one. The list is read under a lock on itself.
                        lock (host.Published) answer = host.Published.OfType<ChemometricMethodDownloadDto>().Where(d => d.MethodID == id).Skip(1).FirstOrDefault();
                    }
                    Assert.Equal("cT0x", answer.Base64EncodedQuantFile);

                    host.Send(new ChemometricMethodDownloadDto { Mode = Mode.Processed, MethodID = id, Base64EncodedQuantFile = "QUI=" });
                    // A second download for the same id overwrites the file.
                    Assert.Equal("AB", File.ReadAllText(path));
                    host.Send(new ChemometricMethodDownloadDto { Mode = Mode.Processed, MethodID = "../" + id, Base64EncodedQuantFile = "QUI=" });
                    // The id starting with "../" must not produce a file in the parent of the
                    // quant folder.
                    Assert.False(File.Exists(Path.Combine(folder, "..", id + ".qnt")));
                }
                finally
                {
                    // Only the written quant file is removed, and its folder is left in place.
                    File.Delete(path);
                }
            }
        }
    }
}
