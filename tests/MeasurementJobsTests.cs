/*
 * Tests for the storage controller's measurement and experiment jobs. Each DTO goes through a
 * TestHost via Send, which returns that job's answers, and the host's Published list records
 * outgoing messages. The helpers store samples built from StartTests.Sample with a chosen app
 * type, tags, measurement type, blank and time offset. They read results back through SQL-string
 * queries on the Measurement and Tags tables. The ids A, B and C are fixed so the tests know which
 * shard each lands in. That lets them check sharded behaviour: counts scoped to one shard, one
 * answer per shard for search-dialog queries, and listings that merge every shard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.Controller.Dtos;
using DataStorage.Schema;
using Xunit;
using ZENVANIX.DataStorage;
using ZENVANIX.DataStorage_PCL;

namespace DataStorage.Tests
{
    public class MeasurementJobsTests
    {
        // Fixed ids whose shards (FNV-1a of the text, 4 shards) are 2, 3 and 0.
        private static readonly Guid A = new Guid("aaaaaaaa-0000-0000-0000-000000000001");
        private static readonly Guid B = new Guid("aaaaaaaa-0000-0000-0000-000000000002");
        private static readonly Guid C = new Guid("aaaaaaaa-0000-0000-0000-000000000003");
        private const long Max = 3155378975999999999; // DateTime.MaxValue.Ticks

        /// <summary>
        /// Stores one sample and returns the id from the single answer. AppType is stored as
        /// "Major^" + app, which the experiment list later splits into major type "Major" and type
        /// app. The extra ResultLines element is placed just before the closing DataVector tag, so
        /// the update test can check that result lines survive an update.
        /// </summary>
        private static Guid Store(TestHost host, Guid exp, string name, string app = "dsDNA", string tags = "|week1|", string type = "Sample", Guid blank = default(Guid), int minutes = 0)
        {
            var dto = StartTests.Sample(exp, name);
            dto.AppTypeSearchable = app; dto.AppType = "Major^" + app; dto.Tags = tags; dto.MeasurementType = type; dto.BlankId = blank;
            // A minutes offset moves the sample later in time; for example, 60 minutes adds
            // 36,000,000,000 ticks. Range queries starting at the base time plus one tick use this
            // to leave the unshifted samples out.
            dto.DateAndTime += TimeSpan.FromMinutes(minutes).Ticks;
            dto.DataVector = dto.DataVector.Replace("</DataVector>", "<ResultLines><Line>A260 0.5</Line></ResultLines></DataVector>");
            return host.Send(dto).Single().MeasurementId;
        }

        private static List<MeasurementTableRow> Rows(TestHost host, Guid exp)
        {
            // The SqlString is what selects rows. A query with ExperimentId but no SqlString and
            // no Limit returns no rows, as MeasurementQueryCountsInShardAndWibRequestReadsAll
            // shows.
            return host.Send(new MeasurementQueryDto { ExperimentId = exp, SqlString = "SELECT * FROM Measurement WHERE ExperimentId='" + exp + "'" }).Single().ReturnedRows;
        }

        private static string TagsOf(TestHost host, Guid measurement)
        {
            // Expects exactly one Tags row for the measurement, so Single throws if there are none
            // or several. The Tags value itself can be null once an experiment's tags are cleared.
            return host.Send(new TagQueryDto { SqlString = "SELECT * FROM Tags WHERE MeasurementId='" + measurement + "'" }).Single().ReturnedRows.Single().Tags;
        }

        private static List<Guid> Listed(TestHost host, GroupQueryDto query)
        {
            // Sorts the experiment ids so that comparisons against arrays such as { A, B } do not
            // depend on which shard answers first. A < B < C because the ids differ only in their
            // last byte.
            return host.Send(query).Single().ReturnedRows.Select(r => r.ExperimentId).OrderBy(g => g).ToList();
        }

        [Fact]
        public void UpdateRenamesVectorKeepingDataAndReplacesResults()
        {
            using (var host = new TestHost())
            {
                var id = Store(host, A, "Plasmid prep");
                var update = new MeasurementDto { ExperimentId = A, MeasurementId = id, Title = "Renamed", Quant = "{\"AvgConc\":60.5}", ExperimentName = "Plasmids", Tags = "|week2|", OligoSequence = "ACGT", PassFailStatus = "Pass" };
                update.WibAnalysisResults.Add(new WibAnalysisResult { ComponentName = "Bubbles", AnalysisType = "Bubbles", Status = "Bad" });
                // The update answers with the same measurement id, and the experiment still has a
                // single row afterwards, so the existing row was changed rather than a new one
                // added.
                Assert.Equal(id, host.Send(update).Single().MeasurementId);

                var row = Rows(host, A).Single();
                // The new title must appear while the data attributes from the sample and the
                // result line added by Store stay in the stored vector.
                foreach (var part in new[] { "<Title>Renamed</Title>", "Data=\"260 280\"", "Data=\"0.5 0.25\"", "<Line>A260 0.5</Line>" })
                    Assert.Contains(part, (string)row.Blob["IDataVector"]);
                Assert.Equal(new[] { "{\"AvgConc\":60.5}", "ACGT", "Pass", "Plasmids" }, new[] { row.Blob["quant"], row.Blob["oligosequence"], row.Blob["DiagnosticsPassFailStatus"], row.ExperimentName }.Cast<string>());
                // Each WIB result is stored under a blob key built from "WibAnalysisResults_" plus
                // its ComponentName.
                Assert.Contains("Bad", (string)row.Blob["WibAnalysisResults_Bubbles"]);
                Assert.Equal("|week2|", TagsOf(host, id));
            }
        }

        [Fact]
        public void UpdateWithoutExperimentIdFindsTheMeasurementInItsShard()
        {
            using (var host = new TestHost())
            {
                var id = Store(host, A, "E");
                // No ExperimentId is given, so the controller has to find the measurement by its
                // id alone; the row is still read back under experiment A.
                host.Send(new MeasurementDto { MeasurementId = id, Title = "T2", Tags = "|moved|" });
                Assert.Contains("<Title>T2</Title>", (string)Rows(host, A).Single().Blob["IDataVector"]);
                Assert.Equal("|moved|", TagsOf(host, id));
            }
        }

        [Fact]
        public void DeleteMeasurementRemovesBlankOnceNoSampleUsesIt()
        {
            using (var host = new TestHost())
            {
                var blank = Store(host, A, "E", type: "Blank");
                var s1 = Store(host, A, "E", blank: blank);
                var s2 = Store(host, A, "E", blank: blank);
                var kept = Store(host, B, "F", type: "Blank");
                var s3 = Store(host, B, "F", blank: kept);

                // s1 is deleted while s2 still refers to the blank, so the blank is expected to
                // stay and the experiment to keep exactly { blank, s2 }.
                host.Send(new MeasurementDto { ExperimentId = A, MeasurementId = s1, MeasurementType = "deleted", DeleteGroupData = true, AllowBlankDelete = true });
                Assert.Equal(new[] { blank, s2 }.OrderBy(g => g), Rows(host, A).Select(r => r.Id).OrderBy(g => g));
                // The delete is announced as a NewDataDto with ActionName "DeleteMeasurement"
                // carrying the deleted measurement's id.
                Assert.Contains(host.Published.OfType<NewDataDto>(), n => n.ActionName == "DeleteMeasurement" && n.MeasurementId == s1);

                // s2 was the last sample using the blank, so this delete takes the blank with it
                // and leaves experiment A empty.
                host.Send(new MeasurementDto { ExperimentId = A, MeasurementId = s2, MeasurementType = "deleted", DeleteGroupData = true, AllowBlankDelete = true });
                Assert.Empty(Rows(host, A));

                // Without DeleteGroupData and AllowBlankDelete, deleting the only sample leaves
                // its blank in place.
                host.Send(new MeasurementDto { ExperimentId = B, MeasurementId = s3, MeasurementType = "deleted" });
                Assert.Equal(kept, Rows(host, B).Single().Id);
            }
        }

        [Fact]
        public void MeasurementQueryCountsInShardAndWibRequestReadsAll()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "E");
                Store(host, A, "E");
                Store(host, B, "F");
                // A sample tagged "PcMode" gets no answer and is not counted: the count that
                // follows is still 2, matching the two samples stored for A.
                var pc = StartTests.Sample(A);
                pc.Tags = "PcMode";
                Assert.Empty(host.Send(pc));
                // COUNT(*) has no WHERE clause, yet the result is 2, not 3. The count therefore
                // runs only in A's shard (2), and B's sample in shard 3 is not included.
                Assert.Equal(2, host.Send(new MeasurementQueryDto { ExperimentId = A, GetCountOnly = true, SqlString = "SELECT COUNT(*) FROM Measurement" }).Single().Count);
                // With no SqlString, a Limit alone still returns rows, here exactly one.
                Assert.Single(host.Send(new MeasurementQueryDto { ExperimentId = A, Limit = 1 }).Single().ReturnedRows);
                Assert.Empty(host.Send(new MeasurementQueryDto { ExperimentId = A }).Single().ReturnedRows);
                // A query named "WibAnalysisRequest" reads every shard and returns all three
                // stored samples.
                Assert.Equal(3, host.Send(new MeasurementQueryDto { Name = "WibAnalysisRequest", SqlString = "SELECT * FROM Measurement" }).Single().ReturnedRows.Count);
            }
        }

        [Fact]
        public void TagQueryReadsRangeAndSearchDialogPerShard()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "E", tags: "|week1|OD|");
                Store(host, B, "F", tags: "|week2|OD|", minutes: 60);
                var start = StartTests.Sample(A).DateAndTime;
                // The range 0..Max covers both samples. The tags come from both shards, with OD
                // reported by each, hence the Distinct.
                Assert.Equal(new[] { "OD", "week1", "week2" }, host.Send(new TagQueryDto { StartDate = 0, EndDate = Max }).Single().ReturnedTags.Distinct().OrderBy(t => t));
                // A range of exactly the base time matches only A's sample, because B's was stored
                // 60 minutes later; week2 is therefore absent.
                Assert.Equal(new[] { "OD", "week1" }, host.Send(new TagQueryDto { StartDate = start, EndDate = start }).Single().ReturnedTags.OrderBy(t => t));

                // "SearchDialogTags" answers once per shard: four answers. Only shards 2 and 3,
                // which hold A and B, contain OD.
                var perShard = host.Send(new TagQueryDto { Name = "SearchDialogTags", StartDate = 0, EndDate = Max });
                Assert.Equal(4, perShard.Count);
                Assert.Equal(2, perShard.Count(a => a.ReturnedTags.Contains("OD")));
            }
        }

        [Fact]
        public void ExperimentListCoversEveryShard()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "E", "dsDNA");
                Store(host, A, "E", "dsDNA");
                Store(host, B, "F", "Protein A280");
                Store(host, C, "G", "Protein A280", type: "Blank");
                // StartDate -1 is used wherever every experiment is wanted; a default
                // GroupQueryDto lists none and counts 0.
                var all = new GroupQueryDto { StartDate = -1, Limit = 10, Offset = 0 };
                // C holds only a Blank measurement and is not listed; A and B are.
                Assert.Equal(new[] { A, B }, Listed(host, all));
                var row = host.Send(all).Single().ReturnedRows.Single(r => r.ExperimentId == B);
                // B's row splits the stored "Major^Protein A280" into major type "Major" and
                // application type "Protein A280".
                Assert.Equal(new[] { "F", "Major", "Protein A280" }, new[] { row.ExperimentName, row.ApplicationMajorType, row.ApplicationType });
                Assert.Equal(2, host.Send(new GroupQueryDto { StartDate = -1, Limit = 10, Offset = 0, GetRawRows = true }).Single().RawReturnedRows.Count);

                // The count answer is 3 even though the listing holds two experiments.
                Assert.Equal(3, host.Send(new GroupQueryDto { StartDate = -1, GetCountOnly = true }).Single().Count);
                var types = host.Send(new GroupQueryDto { StartDate = -1, GetAppTypesOnly = true }).Single();
                Assert.Equal(new[] { "dsDNA", "Protein A280" }, types.AppTypes.Distinct().OrderBy(t => t));
                Assert.Equal("Major", types.AppMajorTypes.Distinct().Single());
                Assert.Equal(new[] { "dsDNA", "Protein A280" }, host.Send(new GroupQueryDto { StartDate = -1, GetSearchableAppTypesOnly = true }).Single().AppTypes.Distinct().OrderBy(t => t));

                // "SearchDialogSearchView" answers once per shard. Three shards hold one app type
                // each (C in 0, A in 2, B in 3), and the fourth has none.
                var perShard = host.Send(new GroupQueryDto { Name = "SearchDialogSearchView", StartDate = -1, GetSearchableAppTypesOnly = true });
                Assert.Equal(4, perShard.Count);
                Assert.Equal(3, perShard.Count(a => a.AppTypes != null && a.AppTypes.Count == 1));
            }
        }

        [Fact]
        public void ExperimentListJoinsTagsWithAndAppsWithOr()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "E", "dsDNA", "|week1|OD|");
                Store(host, B, "F", "Protein A280", "|week1|");
                Store(host, C, "G", "RNA", "|OD|", minutes: 60);
                Store(host, C, "G", "RNA", "|OD|", minutes: 70);
                // Runs the experiment list over the full time range with the given app and tag
                // filters, and returns the sorted experiment ids.
                Func<string[], string[], List<Guid>> filter = (apps, tags) => Listed(host, new GroupQueryDto { StartDate = 0, EndDate = Max, Limit = 10, Offset = 0, AppFilterList = apps.ToList(), TagFilterList = tags.ToList() });
                // App filters combine with OR. "Protein" selects B, whose app type is "Protein
                // A280", so an app filter also matches longer app types.
                Assert.Equal(new[] { A, B }, filter(new[] { "dsDNA", "Protein" }, new string[0]));
                // Tag filters combine with AND: only A has both week1 and OD, while B has only
                // week1.
                Assert.Equal(new[] { A }, filter(new string[0], new[] { "week1", "OD" }));
                // The apps select A and C, and the OD tag keeps both, since each has it.
                Assert.Equal(new[] { A, C }, filter(new[] { "RNA", "dsDNA" }, new[] { "OD" }));

                var start = StartTests.Sample(A).DateAndTime;
                // Starting one tick after the base time leaves only C's two samples, which are 60
                // and 70 minutes later. Limit -1 returns every match.
                Assert.Equal(new[] { C }, Listed(host, new GroupQueryDto { StartDate = start + 1, EndDate = Max, Limit = -1 }));
                // C's two measurements make a single experiment row, so Offset 1 skips past it and
                // the page is empty.
                Assert.Empty(Listed(host, new GroupQueryDto { StartDate = start + 1, EndDate = Max, Limit = 1, Offset = 1 }));
                Assert.Empty(Listed(host, new GroupQueryDto()));
                Assert.Equal(0, host.Send(new GroupQueryDto { GetCountOnly = true }).Single().Count);
            }
        }

        [Fact]
        public void ExperimentsInRangeUniqueNamesLessExcluded()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "Same");
                Store(host, B, "Same");
                Store(host, C, null);
                var dto = new QueryExperimentIdsInRangeDto { StartDate = 0, EndDate = Max, TagFilterList = new List<string> { "week1" } };
                // Ordinal sorting puts uppercase before lowercase, so "Same" < "Same(1)" <
                // "dsDNA_…". The third entry is the null-named experiment.
                var names = host.Send(dto).Single().ReturnedExperiments.Select(e => e.ExperimentName).OrderBy(n => n, StringComparer.Ordinal).ToList();
                // Two experiments with the same name come back distinguished: the second gets
                // "(1)" appended.
                Assert.Equal(new[] { "Same", "Same(1)" }, names.Take(2));
                // An experiment stored with a null name is reported with a name beginning with its
                // app type and "_".
                Assert.StartsWith("dsDNA_", names[2]);

                // Excluding A and C leaves only B in the same range and tag filter.
                dto.ExcludedExperimentIds = new List<Guid> { A, C };
                Assert.Equal(B, host.Send(dto).Single().ReturnedExperiments.Single().ExperimentId);
            }
        }

        [Fact]
        public void ExperimentDetailsReadVersionsOfTheFirstSample()
        {
            using (var host = new TestHost())
            {
                Store(host, A, "E");
                var dto = StartTests.Sample(B);
                dto.WorkflowArgs = new Dictionary<string, string> { { "serialnumber", "AZ1" } };
                host.Send(dto);
                Func<Guid, string> versions = e => { var d = host.Send(new ExperimentDetailsQueryDto { ExperimentId = e }).Single(); return d.SoftwareVersion + "/" + d.FirmwareVersion; };
                // A is stored through Store, and B directly with a serialnumber workflow argument;
                // the two report different software versions. C has no sample at all and yields
                // "0.0/" with an empty firmware version.
                Assert.Equal(new[] { "2.1/144", "1.0/144", "0.0/" }, new[] { A, B, C }.Select(versions));
            }
        }

        [Fact]
        public void UpdateTagsRenameExperimentAndRenameData()
        {
            using (var host = new TestHost())
            {
                var m1 = Store(host, A, "E");
                var m2 = Store(host, A, "E");
                var group = Guid.NewGuid();
                // Puts m2 in a replicate group so that RenameData can later be given the group id
                // instead of a measurement id.
                host.Send(new GroupDto { ExperimentId = A, MeasurementId = m2, GroupType = "REPLICATE", GroupIdGuid = group });

                // One UpdateTags answer covers the whole experiment. The list { "x", "y" } is
                // stored as "x|y", without the leading and trailing bars that Store's tags carry.
                Assert.Single(host.Send(new UpdateTagsDto { ExperimentId = A, Tags = new List<string> { "x", "y" } }));
                Assert.Equal("x|y", TagsOf(host, m1));
                host.Send(new UpdateTagsDto { ExperimentId = A, Tags = new List<string>() });
                // An empty tag list leaves the measurement's Tags value null.
                Assert.Null(TagsOf(host, m2));

                Assert.Single(host.Send(new UpdateExperimentNameDto { ExperimentId = A, NewExperimentName = "Renamed" }));
                host.Send(new RenameDataDto { ItemId = m1, NewName = "One" });
                // Renaming by the group id retitles m2, the group's measurement.
                host.Send(new RenameDataDto { ItemId = group, NewName = "Two" });
                var rows = Rows(host, A);
                Assert.All(rows, r => Assert.Equal("Renamed", r.ExperimentName));
                Assert.Contains("<Title>One</Title>", (string)rows.Single(r => r.Id == m1).Blob["IDataVector"]);
                Assert.Contains("<Title>Two</Title>", (string)rows.Single(r => r.Id == m2).Blob["IDataVector"]);
                // Every rename and tag change is announced once and in order. The "NewData"
                // notices from the initial stores are filtered out.
                Assert.Equal(new[] { "UpdateTags", "UpdateTags", "UpdateExperimentName", "RenameData", "RenameData" },
                    host.Published.OfType<NewDataDto>().Select(n => n.ActionName).Where(n => n != "NewData"));
            }
        }

        [Fact]
        public void DeleteExperimentRemovesItsRowsAndGroupData()
        {
            using (var host = new TestHost())
            {
                var m = Store(host, C, "E");
                Store(host, B, "F");
                // Gives C's measurement a STANDARD group with group data containing "Linear", so
                // the delete can be checked against the GroupData and Groups tables too.
                host.Send(new GroupDto { ExperimentId = C, MeasurementId = m, GroupType = "STANDARD", GroupIdGuid = Guid.NewGuid(), GroupData = new Dictionary<string, object> { { "Curvetype", "Linear" } } });
                var groupData = new GroupDataQueryDto { SQLString = "SELECT * FROM GroupData WHERE BlobData LIKE '%Linear%'" };
                Assert.Single(host.Send(groupData).Single().returnedRows);

                // Deleting experiment C must clear its measurement rows and its GroupData, Groups
                // and Tags rows. B's row in another shard must stay.
                Assert.Single(host.Send(new DeleteExperimentDto { ExperimentId = C }));
                Assert.Empty(Rows(host, C));
                Assert.Empty(host.Send(groupData).Single().returnedRows);
                Assert.Empty(host.Send(new GroupQueryDto { StartDate = -1, GetRawRows = true, SqlString = "SELECT * FROM Groups WHERE MeasurementId='" + m + "'" }).Single().RawReturnedRows);
                Assert.Empty(host.Send(new TagQueryDto { SqlString = "SELECT * FROM Tags WHERE MeasurementId='" + m + "'" }).Single().ReturnedRows);
                Assert.Single(Rows(host, B));

                // The internal delete sends no answer but still removes B's rows.
                Assert.Empty(host.Send(new InternalDeleteExperimentDto { ExperimentId = B }));
                Assert.Empty(Rows(host, B));
            }
        }

        [Fact]
        public void MassDeleteFiltersExcludesAndLastsOverRestart()
        {
            using (var host = new TestHost())
            {
                // Confirms the shards named for A, B and C with four shards. The extra experiment
                // d has a random id, so its shard varies.
                Assert.Equal(new[] { 2, 3, 0 }, new[] { A, B, C }.Select(g => new HashGenerator(4).CalculateHash(g.ToString())));
                var d = Guid.NewGuid();
                Store(host, A, "E", tags: "|week1|OD|");
                Store(host, B, "F", tags: "|week1|OD|");
                Store(host, C, "G", tags: "|week1|OD|");
                Store(host, d, "H", tags: "|week1|");
                // Deletes every experiment in the full range tagged both week1 and OD, except C. A
                // and B match; d lacks OD and is kept.
                host.Send(new DeleteExperimentDto { StartDate = 0, EndDate = Max, TagFilterList = new List<string> { "week1", "OD" }, ExcludedExperiments = new List<Guid> { C } });

                // The first controller is shut down and a second one started on the same app
                // context. The counts are read after that restart, so only a deletion that
                // persisted passes: A and B end with 0 rows, C and d with 1.
                host.Controller.Cleanup();
                var again = new DataStorageController(true);
                again.Initialize(host.Framework.AppContext);
                Assert.Equal(new[] { 0, 0, 1, 1 }, new[] { A, B, C, d }.Select(e => Rows(host, e).Count));
                again.Cleanup();
            }
        }

        [Fact]
        public void MassDeleteThatFailsKeepsEverythingAndIsNotAnswered()
        {
            using (var host = new TestHost())
            {
                Store(host, C, "G");
                // Renames the Groups table through a raw SQL string so that the mass delete fails
                // partway.
                host.Send(new GroupDataQueryDto { SQLString = "ALTER TABLE Groups RENAME TO GroupsAside" });
                // The failure surfaces as an exception from Send. No "DeleteExperiment" notice is
                // published, and C's row is still there.
                Assert.ThrowsAny<Exception>(() => host.Send(new DeleteExperimentDto { StartDate = 0, EndDate = Max }));
                Assert.DoesNotContain(host.Published.OfType<NewDataDto>(), n => n.ActionName == "DeleteExperiment");
                Assert.Single(Rows(host, C));
            }
        }
    }
}
