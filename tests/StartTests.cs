/*
 * Drives the storage controller end to end through TestHost, which gives each test a freshly
 * deleted and re-created store. Each test publishes DTOs on the bus and checks the processed
 * answers of the same type. Sample builds the measurement that the query test stores and reads
 * back.
 */
using System;
using System.IO;
using System.Linq;
using DataStorage.Controller.Dtos;
using DTOProcessor;
using Xunit;

namespace DataStorage.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The WorkflowArgs serial number "AZ100" and the Quant JSON are the values the query test
        /// expects to find again in the stored row. The date is fixed, so the stored time does not
        /// depend on the clock.
        /// </summary>
        internal static MeasurementDto Sample(Guid experimentId, string name = "Plasmid prep")
        {
            return new MeasurementDto
            {
                ExperimentId = experimentId,
                DateAndTime = new DateTime(2024, 5, 1, 10, 0, 0).Ticks,
                AppType = "NucleicAcid^dsDNA",
                AppTypeSearchable = "dsDNA",
                MeasurementType = "Sample",
                ExperimentName = name,
                Tags = "|week1|",
                Quant = "{\"AvgConc\":52.1,\"AvgA260280\":1.85}",
                WorkflowArgs = new System.Collections.Generic.Dictionary<string, string> { { "serialnumber", "AZ100" }, { "softwareversion", "2.1" } },
                DataVector = "<DataVector><Title>S1</Title><Time>2024-05-01T10:00:00Z</Time><XAxis AxisUnitTextLong=\"Wavelength (nm)\" Data=\"260 280\" /><YAxis AxisUnitTextLong=\"Absorbance (10 mm)\" Data=\"0.5 0.25\" /></DataVector>",
                GenerateResponseDto = true
            };
        }

        [Fact]
        public void StartCreatesShardsStoresSystemDyesAndAnswers()
        {
            using (var host = new TestHost())
            {
                // The main database file must sit directly in the controller's folder under this
                // exact name.
                Assert.Equal(Path.Combine(host.Controller.GetFolderPath(), "zenvanix_data.db"), host.Controller.GetFilename());
                Assert.True(File.Exists(host.Controller.GetFilename()));
                // Besides the main file, the numbered shard file "_3" must also exist after
                // Initialize.
                Assert.True(File.Exists(Path.Combine(host.Controller.GetFolderPath(), "zenvanix_data_3.db")));

                // Single() requires exactly one processed GroupQueryDto answer. The first dye must
                // be "None", and every dye must carry a real id.
                var dyes = host.Send(new GroupQueryDto { GetDyesOnly = true }).Single().ReturnedDyes;
                Assert.True(dyes.Count > 1);
                Assert.Equal("None", dyes[0].Name);
                Assert.All(dyes, d => Assert.NotEqual(Guid.Empty, d.DyeId));

                var version = host.Send(new VersionQueryDto { SQLString = "SELECT * FROM Version" }).Single();
                // The Version table's single row must hold the same schema version as the library
                // constant.
                Assert.Equal(ZENVANIX.DataStorage_PCL.DataStorage.SchemaVersion, version.returnedRows.Single().Version);
            }
        }

        [Fact]
        public void StoredMeasurementComesBackFromQuery()
        {
            using (var host = new TestHost())
            {
                var experimentId = Guid.NewGuid();
                var stored = host.Send(Sample(experimentId)).Single();
                Assert.NotEqual(Guid.Empty, stored.MeasurementId);
                // Storing also publishes a separate NewDataDto that carries the new id.
                Assert.Contains(host.Published.OfType<NewDataDto>(), n => n.ActionName == "NewData" && n.MeasurementId == stored.MeasurementId);

                // The Guid is concatenated in its default hyphenated form, so the SQL matches the
                // ExperimentId column text.
                var query = host.Send(new MeasurementQueryDto { ExperimentId = experimentId, SqlString = "SELECT * FROM Measurement WHERE ExperimentId='" + experimentId + "'" }).Single();
                var row = query.ReturnedRows.Single();
                Assert.Equal(stored.MeasurementId, row.Id);
                Assert.Equal("AZ100", row.BenchSerialNumber);
                // The Blob entry "quant" must return the Quant string unchanged.
                Assert.Equal("{\"AvgConc\":52.1,\"AvgA260280\":1.85}", (string)row.Blob["quant"]);
            }
        }
    }
}
