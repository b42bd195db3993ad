/*
 * Keeps a fixed set of SQLite databases, the shards, each created with the same six tables and
 * reached through per-shard table-operation objects at the same index in parallel arrays.
 * Initialize closes whatever was open and then opens every shard. An importing database can be
 * created after that; calling it before does not work, because Initialize's Shutdown closes it.
 * RunScript runs SQL in the importing database when there is one, otherwise in shard 0, and
 * MoveImportedRows then copies the imported rows into the shards picked by hashing each row's
 * experiment id. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataStorage.Schema;
using SQLite.Net;
using SQLite.Net.Interop;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// The store: one SQLite database per shard, each with its table operations. Shard 0 is the
    /// file given to Initialize, shard i the same name with "_i" before the extension.
    /// </summary>
    public static class DataStorage
    {
        /// <summary>
        /// The schema version written into every new database's Version table.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Kept for OpenDatabase, so every shard opens with the platform and serializer that
        /// Initialize was given.
        /// </summary>
        private static ISQLitePlatform _platform;
        private static IBlobSerializer _serializer;
        /// <summary>
        /// Non-null only between CreateImportingTempDatabase and the next Shutdown or Initialize;
        /// while it is set, RunScript goes through it.
        /// </summary>
        private static SQLiteConnection _importDb;

        /// <summary>
        /// Zero until Initialize finishes; Shutdown and the shard loops bound themselves by this
        /// value rather than by the array lengths.
        /// </summary>
        public static int ShardArraySize { get; private set; }

        /// <summary>
        /// Index i of this array and of each operations array below refers to the same database
        /// connection.
        /// </summary>
        public static ShardDatabase[] DbRepository { get; private set; }

        public static MeasurementTableOps[] MeasurementInfoOperations { get; private set; }

        public static TagTableOps[] TagInfoOperations { get; private set; }

        public static GroupTableOps[] GroupTableOperations { get; private set; }

        public static GroupsTableOps[] GroupsTableOperations { get; private set; }

        public static GroupDataTableOps[] GroupDataTableOperations { get; private set; }

        public static ExperimentSetupTableOps[] ExperimentSetupTableOperations { get; private set; }

        public static VersionTableOps[] VersionTableOperations { get; private set; }

        /// <summary>
        /// Opens (creating when missing) every shard; databases opened before are closed first.
        /// The size enforcer may be null.
        /// </summary>
        public static void Initialize(ISQLitePlatform platform, string filepath, IBlobSerializer serializer, int numberOfShards, ISizeEnforce sizeEnforcer)
        {
            // Closes the shards and importing database left by any earlier Initialize, so a second
            // call does not leave files open.
            Shutdown();
            _platform = platform;
            _serializer = serializer;
            DbRepository = new ShardDatabase[numberOfShards];
            MeasurementInfoOperations = new MeasurementTableOps[numberOfShards];
            TagInfoOperations = new TagTableOps[numberOfShards];
            GroupTableOperations = new GroupTableOps[numberOfShards];
            GroupsTableOperations = new GroupsTableOps[numberOfShards];
            GroupDataTableOperations = new GroupDataTableOps[numberOfShards];
            ExperimentSetupTableOperations = new ExperimentSetupTableOps[numberOfShards];
            VersionTableOperations = new VersionTableOps[numberOfShards];
            for (int i = 0; i < numberOfShards; i++)
            {
                // For "data/store.db", shard 0 is that file and shard 2 is "data/store_2.db"; a
                // path with no extension gives "data/store_2".
                var path = i == 0 ? filepath : Path.ChangeExtension(filepath, null) + "_" + i + Path.GetExtension(filepath);
                var db = OpenDatabase(path);
                DbRepository[i] = new ShardDatabase(db);
                // All table operations of one shard share that shard's single connection;
                // GroupTableOps and VersionTableOps get no size enforcer.
                MeasurementInfoOperations[i] = new MeasurementTableOps(db, sizeEnforcer);
                TagInfoOperations[i] = new TagTableOps(db, sizeEnforcer);
                GroupTableOperations[i] = new GroupTableOps(db);
                GroupsTableOperations[i] = new GroupsTableOps(db, sizeEnforcer);
                GroupDataTableOperations[i] = new GroupDataTableOps(db, sizeEnforcer);
                ExperimentSetupTableOperations[i] = new ExperimentSetupTableOps(db, sizeEnforcer);
                VersionTableOperations[i] = new VersionTableOps(db);
            }
            ShardArraySize = numberOfShards;
        }

        /// <summary>
        /// The database that scripts are run in before their rows go to the shards.
        /// </summary>
        public static void CreateImportingTempDatabase(ISQLitePlatform platform, string filepath, IBlobSerializer serializer)
        {
            // A second call replaces the importing database, closing the earlier connection first.
            if (_importDb != null)
            {
                _importDb.Close();
            }
            _importDb = new SQLiteConnection(platform, filepath, serializer);
            // Gives the importing database the same tables as a shard, including the Version row
            // when the file is new.
            CreateTables(_importDb);
        }

        public static void Shutdown()
        {
            // Walks only ShardArraySize entries, so before the first Initialize, while the arrays
            // are still null, nothing is touched here.
            for (int i = 0; i < ShardArraySize; i++)
            {
                DbRepository[i].Db.Close();
            }
            ShardArraySize = 0;
            if (_importDb != null)
            {
                _importDb.Close();
                // Cleared so that a later RunScript goes to shard 0 again.
                _importDb = null;
            }
        }

        /// <summary>
        /// Runs the whole script in one transaction: true when it ran, false (and nothing kept)
        /// when a statement failed. With an importing database the script runs there and its rows
        /// then go to the shard of their experiment (shard 0 for rows with none).
        /// </summary>
        public static bool RunScript(string sql)
        {
            // Needs either an importing database or an initialized shard 0; with neither,
            // DbRepository is null here.
            var db = _importDb ?? DbRepository[0].Db;
            db.BeginTransaction();
            try
            {
                if (_importDb != null)
                {
                    // Empties the five data tables first, so only this script's rows are moved
                    // into the shards; the Version table is kept.
                    db.Execute("DELETE FROM Measurement; DELETE FROM Tags; DELETE FROM Groups; DELETE FROM GroupData; DELETE FROM ExperimentSetup;");
                }
                db.Execute(sql);
                db.Commit();
            }
            catch (Exception)
            {
                // Undoes everything in the transaction, including the clearing of the importing
                // tables.
                db.Rollback();
                return false;
            }
            // Without an importing database the commit above is the whole result. With one, the
            // result is whether the move into the shards succeeded, and the importing tables keep
            // the script's rows either way until the next run clears them.
            return _importDb == null || MoveImportedRows();
        }

        /// <summary>
        /// Creates a database file with the store's tables, on the platform and serializer of the
        /// store.
        /// </summary>
        internal static SQLiteConnection OpenDatabase(string path)
        {
            var db = new SQLiteConnection(_platform, path, _serializer);
            // CreateTable leaves an existing table in place, so reopening a file keeps its rows.
            CreateTables(db);
            return db;
        }

        private static void CreateTables(SQLiteConnection db)
        {
            db.CreateTable<MeasurementTableRow>();
            db.CreateTable<TagsTableRow>();
            db.CreateTable<GroupsTableRow>();
            db.CreateTable<GroupDataTableRow>();
            db.CreateTable<ExperimentSetupTableRow>();
            db.CreateTable<VersionTableRow>();
            // The Version row is written only into an empty Version table, so reopening an
            // existing database keeps the version it already holds.
            if (Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(*) FROM Version")) == 0)
            {
                db.InsertOrReplace(new VersionTableRow { Version = SchemaVersion });
            }
        }

        /// <summary>
        /// Tags and groups follow their measurement, group data the groups that use it.
        /// </summary>
        private static bool MoveImportedRows()
        {
            // Built with the shard count; CalculateHash turns an experiment id's string into an
            // index into DbRepository.
            var hash = new HashGenerator(ShardArraySize);
            Func<Guid, SQLiteConnection> shardOf = experimentId => DbRepository[hash.CalculateHash(experimentId.ToString())].Db;
            // Maps measurement id to experiment id; the measurement pass fills it and the tag and
            // group passes read it.
            var measurementExperiments = new Dictionary<Guid, Guid>();
            // Maps group data id to experiment id through the groups that reference it; when
            // several groups share one group data id, the last group read decides.
            var groupDataExperiments = new Dictionary<Guid, Guid>();
            // Opens a transaction on every shard, so all moved rows are committed together or
            // rolled back together.
            for (int i = 0; i < ShardArraySize; i++)
            {
                DbRepository[i].Db.BeginTransaction();
            }
            try
            {
                // Measurements go first, because tags and groups find their experiment through the
                // measurement ids gathered here.
                foreach (var row in _importDb.Query<MeasurementTableRow>("SELECT * FROM Measurement"))
                {
                    measurementExperiments[row.Id] = row.ExperimentId;
                    // InsertOrReplace overwrites a shard row with the same primary key, so
                    // importing the same rows twice does not duplicate them.
                    shardOf(row.ExperimentId).InsertOrReplace(row);
                }
                foreach (var row in _importDb.Query<TagsTableRow>("SELECT * FROM Tags"))
                {
                    // A tag whose measurement was not in this import gets Guid.Empty and goes to
                    // whichever shard that id hashes to.
                    shardOf(Lookup(measurementExperiments, row.MeasurementId)).InsertOrReplace(row);
                }
                foreach (var row in _importDb.Query<GroupsTableRow>("SELECT * FROM Groups"))
                {
                    var experimentId = Lookup(measurementExperiments, row.MeasurementId);
                    groupDataExperiments[row.GroupDataId] = experimentId;
                    shardOf(experimentId).InsertOrReplace(row);
                }
                // Group data comes after the groups, which have already filled
                // groupDataExperiments.
                foreach (var row in _importDb.Query<GroupDataTableRow>("SELECT * FROM GroupData"))
                {
                    shardOf(Lookup(groupDataExperiments, row.Id)).InsertOrReplace(row);
                }
                foreach (var row in _importDb.Query<ExperimentSetupTableRow>("SELECT * FROM ExperimentSetup"))
                {
                    // Experiment setup rows are not placed by experiment; they all go to shard 0.
                    DbRepository[0].Db.InsertOrReplace(row);
                }
                for (int i = 0; i < ShardArraySize; i++)
                {
                    DbRepository[i].Db.Commit();
                }
            }
            catch (Exception)
            {
                // Any failure in a pass undoes the writes on every shard and reports false.
                for (int i = 0; i < ShardArraySize; i++)
                {
                    DbRepository[i].Db.Rollback();
                }
                return false;
            }
            return true;
        }

        private static Guid Lookup(Dictionary<Guid, Guid> experiments, Guid id)
        {
            Guid experimentId;
            // An id that is not found maps to Guid.Empty instead of throwing.
            return experiments.TryGetValue(id, out experimentId) ? experimentId : Guid.Empty;
        }
    }
}
