/*
 * Stores and queries measurement, tag, group, group-data, experiment-setup and version rows in a
 * sharded SQLite store, driven by DTO messages. The constructor prepares the folders and
 * initializes the shared static DataStorage. Initialize must then run with an app context, because
 * the Framework property reads it to get the DTO processor before the listeners are subscribed and
 * the default dyes are seeded. Most handlers accept only ToBeProcessed messages and work on a JSON
 * clone. They choose a shard by hashing the experiment id, use shard 0 when there is no id or for
 * method, dye, protein and setup data, or scan every shard for searches, then mark the clone
 * Processed and publish it, often followed by a NewDataDto notification. The shared storage mode
 * object publishes the replies, and in its WriteOnlyDataStorage state the query handlers return
 * without answering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Framework;
using ZENVANIX.DataStorage_PCL;
using ZENVANIX.CommonUtilities;
using CommandInterfaces;
using DataStorage.Controller.Dtos;
using DataStorage.SharedObjects;
using DataStorage.SharedObjects_S;
using DataStorage.Schema;
using DataStorage.Controller;
using DTOProcessor;
using NServiceKit.Text;
using QuantInterfaces;
using Quant;

using SQLite.Net.Interop;

namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// Exposes the storage controller as a framework element through the Framework property, the
    /// cleanup and initialize hooks, and Initialize and Cleanup. The constructor is protected, so
    /// instances come only from derived types, which must supply a non-null SQLite platform.
    /// </summary>
    public class DataStorageControllerCommon : IElement<FrameworkImp>
    {
        #region Private Fields

        /// <summary>
        /// Main database file name. InitializeSql and GetFilename both combine it with the folder
        /// path, so the file opened at startup and the path reported to callers are the same.
        /// </summary>
        private const string Databasefilename = "zenvanix_data.db";
        /// <summary>
        /// Import database file name. When a temp folder is given, an existing file with this name
        /// is deleted where possible and a new importing database is created on every construction.
        /// </summary>
        private const string TempDatabaseFilename = "zenvanix_data_tmp.db";

        /// <summary>
        /// Folder passed to the constructor. It is created there if missing and returned unchanged
        /// by GetFolderPath.
        /// </summary>
        private readonly string _folderpath;

        /// <summary>
        /// Read from the singleton once, when the object is built. Most handlers publish through it
        /// and check its State, where WriteOnlyDataStorage makes the query handlers return without
        /// answering. The method-list and quant-file handlers read the singleton again instead.
        /// </summary>
        readonly DataStorageMode _dataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;

        /// <summary>
        /// Subscriptions made by SubscribeToEvents. It stays null until Initialize runs, which is
        /// why Cleanup tests it before calling Cleanup on it.
        /// </summary>
        private ActiveListeners _activeListeners;

        /// <summary>
        /// Set at the start of Initialize. The Framework getter reads the framework object from it,
        /// so anything that touches Framework before Initialize throws.
        /// </summary>
        private IAppContext _appContext;

        /// <summary>
        /// Turns an experiment id string into the shard index used for the per-shard operation
        /// arrays. It is built with the same shard count that InitializeSql passes to
        /// DataStorage.Initialize. Handlers that have no experiment id use shard 0 instead of
        /// calling it.
        /// </summary>
        private HashGenerator _hashGenerator = null;
        #endregion
        #region Constructors

        /// <summary>
        /// Order matters here. The platform is checked before any directory is created, then the
        /// folder path and hash generator are stored, and only then is the shared storage
        /// initialized. A null or empty tempfolderpath skips both the temp folder and the importing
        /// database.
        /// </summary>
        protected DataStorageControllerCommon(ISQLitePlatform platform, string folderpath, string tempfolderpath, int numberOfShards, ISizeEnforce sizeEnforcer)
        {
            if (platform == null)
            {
                throw new ArgumentNullException("platform");
            }

            // CreateDirectory also creates any missing parent folders, so a nested path with
            // several absent levels works.
            if (!Directory.Exists(folderpath))
            {
                Directory.CreateDirectory(folderpath);
            }

            // The temp folder is optional; without it no importing database is created in
            // InitializeSql.
            if (!string.IsNullOrEmpty(tempfolderpath))
            {
                if (!Directory.Exists(tempfolderpath))
                {
                    Directory.CreateDirectory(tempfolderpath);
                }
            }

            _folderpath = folderpath;
            // The shard count is kept here for hashing, and the same value goes to
            // DataStorage.Initialize through the next call, so hashing and the shard arrays use
            // one count.
            _hashGenerator = new HashGenerator(numberOfShards);

            InitializeSql(platform, folderpath, tempfolderpath, numberOfShards, sizeEnforcer);
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Static because it only touches the shared DataStorage. It opens the main database in
        /// folderpath with a new CustomOrmSerializer, the shard count and the size enforcer, then,
        /// when a temp folder is given, replaces the importing database there.
        /// </summary>
        private static void InitializeSql(ISQLitePlatform platform, string folderpath, string tempfolderpath, int NumberOfShards, ISizeEnforce sizeEnforcer)
        {
            string filepath = Path.Combine(folderpath, Databasefilename);

            DataStorage_PCL.DataStorage.Initialize(platform, filepath, new CustomOrmSerializer(), NumberOfShards, sizeEnforcer);

            if (!string.IsNullOrEmpty(tempfolderpath))
            {
                string tempfilepath = Path.Combine(tempfolderpath, TempDatabaseFilename);

                // A leftover temp database from an earlier run is removed first. Any exception
                // from the delete, such as a file still held open, is swallowed so startup
                // continues and CreateImportingTempDatabase runs on whatever remains.
                if (File.Exists(tempfilepath))
                {
                    try
                    {
                        File.Delete(tempfilepath);
                    }
                    catch (Exception )
                    {
                    }
                }
                // The importing database gets its own serializer instance and takes no shard
                // count, unlike the main database.
                DataStorage_PCL.DataStorage.CreateImportingTempDatabase(platform, tempfilepath, new CustomOrmSerializer());
            }

            Debug.WriteLine("DataStorage Controller Initialized.");

        }

        /// <summary>
        /// Delete Measurement Data from Database
        /// For the UI, DeleteMeasurement just deletes from Measurement and does not delete the tag.
        /// Thus if the same tag.id is used with a different measurement.id then it won't store the
        /// tag or do a unique check and the new tags will be ignored.
        /// </summary>
        /// <param name="measurementId"></param>
        /// <param name="dbindex"></param>
        /// <param name="deleteGroups"></param>
        /// <param name="deleteBlanks"></param>
        private void DeleteMeasurementFromDB(string measurementId, int dbindex, bool deleteGroups = false, bool deleteBlanks = false)
        {
            // We need to delete the Measurement table, the Tags table and the
            // Groups & GroupData table rows
            var rows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search("SELECT _id,BlankId FROM Measurement WHERE _id='" + measurementId + "'", new object[0]);
            // Each matching measurement row is deleted together with its tags and groups before
            // any blank handling. The blank id is kept in a local so the blank checks below can
            // still use it after the row is deleted.
            foreach (MeasurementTableRow row in rows)
            {
                var blankId = row.BlankId;
                DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Delete(row);
                DeleteMeasurementTagsAndGroups(measurementId, dbindex);

                // A measurement with no blank (Guid.Empty) stops here, so neither flag has any
                // effect for it.
                if (blankId == Guid.Empty)
                {
                    continue;
                }

                // With deleteGroups, once no Sample rows remain that use this blank, every other
                // row still pointing at the blank is deleted with its tags and groups. Example:
                // samples S1 and S2 share blank B. Deleting S1 leaves a count of 1 and nothing
                // else goes; deleting S2 later gives 0 and removes the remaining rows that
                // reference B.
                if (deleteGroups)
                {
                    var count = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].GetCount("SELECT COUNT(_id) FROM Measurement WHERE BlankId='" + blankId + "' AND MeasurementType='Sample'");
                    if (count == 0)
                    {
                        var brows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search("SELECT _id FROM Measurement WHERE BlankId='" + blankId + "'", new object[0]);
                        foreach (MeasurementTableRow brow in brows)
                        {
                            DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Delete(brow);
                            DeleteMeasurementTagsAndGroups(brow.Id.ToString(), dbindex);
                        }
                    }
                }

                // With deleteBlanks, the blank measurement itself (the row whose _id equals the
                // blank id) is removed once no row of any type references it. This check runs
                // after the deleteGroups branch, so with both flags set the rows removed there can
                // bring the count to zero here. Both branches only look in the shard given by
                // dbindex.
                if (deleteBlanks)
                {
                    int bcount = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].GetCount("SELECT COUNT(_id) FROM Measurement WHERE BlankId='" + blankId + "'");
                    if (bcount == 0)
                    {
                        var brows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search("SELECT _id FROM Measurement WHERE _id='" + blankId + "'", new object[0]);
                        foreach (MeasurementTableRow brow in brows)
                        {
                            DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Delete(brow);
                            DeleteMeasurementTagsAndGroups(brow.Id.ToString(), dbindex);
                        }
                    }
                }

           }
        }

        /// <summary>
        /// Delete only the tags and groups data
        /// </summary>
        /// <param name="measurementId"></param>
        /// <param name="dbindex"></param>
        private void DeleteMeasurementTagsAndGroups(string measurementId, int dbindex)
        {
            // Delete all tags
            var rows = DataStorage_PCL.DataStorage.TagInfoOperations[dbindex].Search("SELECT * FROM Tags WHERE MeasurementId='" + measurementId + "'", new object[0]);
            // Every tag row for the measurement is removed, not just the first.
            foreach (TagsTableRow row in rows)
            {
                DataStorage_PCL.DataStorage.TagInfoOperations[dbindex].Delete(row);
            }

            // First we need to get the Groups table row. This has one entry 
            // for each GroupData (dye,protein,replicate,stanadard etc). Note that 
            // measurement can itself be a dye,protein,replicate,stanadard etc. Such measurementd
            // will have some special information stored in the GroupsData table. 
            var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Search("SELECT * FROM Groups WHERE MeasurementId='" + measurementId + "'", new object[0]);
            // Each Groups row is deleted before the usage count below is taken, so the count
            // covers only the rows that remain without this one.
            foreach (GroupsTableRow row in grows)
            {
                var groupdataId = row.GroupDataId;

                DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Delete(row);
                // Groups rows with no GroupData need nothing more. An example is the REPLICATE
                // rows that GroupDtoListenerHandler writes with Guid.Empty.
                if (groupdataId == Guid.Empty)
                {
                    continue;
                }

                // If its a dye, protein, replicate then probably multiple measurements are linked to the
                // same GroupData row. Thus we only want to delete the GroupData if all the measurements are gone.
                var count = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].GetCount("SELECT COUNT(_id) FROM Groups WHERE GroupDataId='" + groupdataId + "'");
                // Example: a dye GroupData row is shared by three measurements. Deleting the first
                // two leaves counts of 2 and 1, and only deleting the third gives 0 and removes
                // the GroupData row.
                if (count == 0)
                {
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Search("SELECT * FROM GroupData WHERE _id='" + groupdataId + "'", new object[0]);
                    foreach (GroupDataTableRow groupDataRow in groupDataRows)
                    {
                        DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Delete(groupDataRow);
                    }
                }

            }
        }

        /// <summary>
        /// Changes the title stored inside the serialized data vector under the IDataVector blob
        /// key, then writes the row back to the given shard. The blob entry must be a string for
        /// the cast to succeed. Because rowin's blob is changed in place, later Update calls on the
        /// same row object keep the new title.
        /// </summary>
        private void RenameMeasurement(MeasurementTableRow rowin, string newname, int dbindex)
        {
            var temp = (string)rowin.Blob["IDataVector"];
            var vector = temp.DeserializeDVFromString();
            vector.Title = newname;
            temp = vector.SerializeDVToString();
            rowin.Blob["IDataVector"] = temp;
            DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Update(rowin);
        }
        #endregion
        #region IElement Methods

        /// <summary>
        /// Always read from the app context; the setter throws, so no second copy can be stored
        /// here. The getter throws when Initialize has not set the context, when the context has no
        /// Framework entry, or when that entry is not a FrameworkImp.
        /// </summary>
        public FrameworkImp Framework
        {
            set { throw new Exception("Framework should be stored in the AppContext"); }
            get
            {
                FrameworkImp frameworkImp = null;

                if (_appContext != null)
                {
                    // TryGetValue leaves frameworkObject null when the key is missing, so the
                    // as-cast gives null and the getter throws below.
                    _appContext.AppObjectList.TryGetValue("Framework", out object frameworkObject);

                    frameworkImp = frameworkObject as FrameworkImp;
                }

                return frameworkImp ?? throw new Exception("Framework object now found in AppContext");
            }
        }

        /// <summary>
        /// Called by Cleanup after the shared storage has been shut down.
        /// </summary>
        public CleanupHandler CleanupHandler { get; set; }

        /// <summary>
        /// Called by Initialize with the framework, after the listeners are subscribed and before
        /// the system dyes are seeded.
        /// </summary>
        public InitializeHandler InitializeHandler { get; set; }

        /// <summary>
        /// Created by Initialize only when the DTO processor's application name differs from one
        /// fixed service application name; otherwise it stays null and Cleanup skips it.
        /// </summary>
        private WriteOnlyDataStorageController WriteOnlyDataStorageController { get; set; }

        /// <summary>
        /// For isolation use only. Normally this method should only be called by Framework::CleanUp().
        /// </summary>
        public void Cleanup()
        {
            // Order: the shared storage is shut down first, then the caller's CleanupHandler runs,
            // then the write-only controller, and finally the listener subscriptions. Each
            // optional part is skipped when it was never set.
            Debug.WriteLine("DataStorage Controller Shutting down.");

            DataStorage_PCL.DataStorage.Shutdown();
            
            if (CleanupHandler != null)
            {
                CleanupHandler();
            }
            if (WriteOnlyDataStorageController != null)
            {
                WriteOnlyDataStorageController.Cleanup();
            }
            if(_activeListeners != null)
            {
                _activeListeners.Cleanup();
            }
        }

        /// <summary>
        /// This method get the filepath that is the folderpath for storing the database files
        /// </summary>
        public string GetFolderPath()
        {
            // Returns the folder given to the constructor; GetFilename adds the main database name
            // to it.
            return _folderpath;
        }

        /// <summary>
        /// This method get the filename for the filename of the database file
        /// </summary>
        public string GetFilename()
        {
            // Path.Combine inserts the platform separator between the folder and the constant file
            // name, giving the same path InitializeSql opened.
            return Path.Combine(_folderpath, Databasefilename);
        }

        /// <summary>
        /// This method Initializes Search the Plug-in.
        /// </summary>
        public void Initialize(IAppContext appContext)
        {
            // A null context is rejected before any state changes. The context is stored first
            // because every later step reaches the framework through the Framework getter.
            if (appContext == null) throw new ArgumentNullException("appContext");

            _appContext = appContext;
            
            // The DTO processor is attached to the storage mode before any handler or seeding step
            // can publish through it.
            _dataStorageMode.DtoProcessor = Framework.GetDtoProcessor();

            // Compared against one fixed application name. That application runs without a
            // WriteOnlyDataStorageController; every other application gets one that uses the same
            // DTO processor.
            if (DtoProcessorSingleton.Instance.ApplicationName != "ZENVANIX PC Service Application")
            {
                WriteOnlyDataStorageController = new WriteOnlyDataStorageController() { DtoProcessor = Framework.GetDtoProcessor() };
            }


            // Listeners must exist before AddSystemDyes publishes, because the GroupDto it sends
            // is stored by this controller's own GroupDtoListenerHandler.
            SubscribeToEvents();

            // Allow more inits to be done once the DtoProcessor is connected
            if (InitializeHandler != null)
            {
                InitializeHandler(Framework);
            }

            // Last step: seeds the default dyes into shard 0 only when none are stored yet.
            AddSystemDyes();
        }
        #endregion

        #region Event handling
        /// <summary>
        /// Binds each DTO type to one handler and keeps every subscription in _activeListeners so
        /// Cleanup can release them. ActiveListeners uses the framework's DTO processor, so this
        /// must run after Initialize has stored the app context.
        /// </summary>
        private void SubscribeToEvents()
        {
            _activeListeners = new ActiveListeners
            {
                DtoProcessor = Framework.GetDtoProcessor()
            };
            _activeListeners.Subscribe(new Listener<MeasurementDto>().Bind(MeasurementDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<MeasurementQueryDto>().Bind(MeasurementQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<TagQueryDto>().Bind(TagQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<GroupQueryDto>().Bind(GroupQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<ExperimentSetupDto>().Bind(ExperimentSetupDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<ExperimentSetupQueryDto>().Bind(ExperimentSetupQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<UpdateTagsDto>().Bind(UpdateTagsDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<UpdateExperimentNameDto>().Bind(UpdateExperimentNameDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<GroupDto>().Bind(GroupDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<StandardGroupIdRequestDto>().Bind(StandardGroupIdRequestDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<ReplicateGroupIdRequestDto>().Bind(ReplicateGroupIdRequestDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<DeleteExperimentDto>().Bind(DeleteExperimentDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<InternalDeleteExperimentDto>().Bind(InternalDeleteExperimentDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<GroupDataQueryDto>().Bind(GroupDataQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<VersionQueryDto>().Bind(VersionQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<RenameDataDto>().Bind(RenameDataDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<RunSqlScriptDto>().Bind(RunSqlScriptDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<ExportDto>().Bind(ExportDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<CustomMethodQueryDto>().Bind(GetCustomMethodList));
            _activeListeners.Subscribe(new Listener<ChemometricMethodQueryDto>().Bind(GetChemometricMethodList));
            _activeListeners.Subscribe(new Listener<ChemometricMethodDownloadDto>().Bind(DownloadChemometricQuantMethodAndroid));
            _activeListeners.Subscribe(new Listener<ChemometricMethodEncodeDto>().Bind(EncodeChemometricQuantMethodWindows));
            _activeListeners.Subscribe(new Listener<KineticsMethodQueryDto>().Bind(GetKineticsMethodList));
            _activeListeners.Subscribe(new Listener<ExperimentDetailsQueryDto>().Bind(ExperimentDetailsQueryDtoListenerHandler));
            _activeListeners.Subscribe(new Listener<QueryExperimentIdsInRangeDto>().Bind(QueryExperimentIdsInRangeDtoListenerHandler));
        }

        #region Data Fetching
        /// <summary>
        /// Stores or changes one measurement. A message with an empty MeasurementId or with
        /// AddNewRecord set inserts a new measurement row and tag row. Any other message updates
        /// the stored row, or deletes it when MeasurementType is deleted. Every message that
        /// reaches storage ends with a NewData notification.
        /// </summary>
        private void MeasurementDtoListenerHandler(MeasurementDto dto)
        {
            // Only ToBeProcessed messages are handled, so the Processed copies published below are
            // ignored if they reach this listener.
            if (dto.Mode != Mode.ToBeProcessed) return;
            // Work is done on a JSON clone so the incoming DTO is not changed; a failed clone ends
            // handling without a reply.
            var m = dto.CloneJson();
            if (m == null) return;

            // Do not save to sqlite if it is in PCMODE
            if (dto.Tags != null)
            {
                // The match is exact and case-sensitive. A match returns before any storage, so
                // neither a reply nor a notification is sent.
                if (dto.Tags.Equals("PcMode"))
                {
                    return;
                }
            }
            // Shard 0 is used when the message has no experiment id; otherwise the id's hash picks
            // the shard.
            int dbindex = 0;
            if (dto.ExperimentId != Guid.Empty)
                dbindex = _hashGenerator.CalculateHash(dto.ExperimentId.ToString());

            // Insert path. The id held by the new row is copied back into m.MeasurementId after
            // writing, so the reply carries the stored id even when the request had Guid.Empty.
            if (m.MeasurementId == Guid.Empty || m.AddNewRecord)
            {
                var measurementrow = new MeasurementTableRow(m.MeasurementId)
                {
                    DateTime = m.DateAndTime,
                    BlankId = m.BlankId,
                    ExperimentId = m.ExperimentId,
                    AppType = m.AppType,
                    AppTypeSearchable = m.AppTypeSearchable,
                    MeasurementType = m.MeasurementType,
                    WibStatus = ""
                };

                // Optional fields are added to the blob only when non-empty, so readers can treat
                // a missing key as no value. ExperimentName is set on a column rather than a blob
                // key.
                if (!string.IsNullOrEmpty(m.ExperimentName))
                {
                    measurementrow.ExperimentName = m.ExperimentName;
                }
                if (!string.IsNullOrEmpty(m.Quant))
                {
                    measurementrow.Blob["quant"] = m.Quant;
                }
                if (!string.IsNullOrEmpty(m.OligoSequence))
                {
                    measurementrow.Blob["oligosequence"] = m.OligoSequence;
                }
                if (!string.IsNullOrEmpty(m.Dye1))
                {
                    measurementrow.Blob["dye1"] = m.Dye1;
                }
                if (!string.IsNullOrEmpty(m.Dye2))
                {
                    measurementrow.Blob["dye2"] = m.Dye2;
                }
                // Workflow entries are copied only when the dictionary exists and has the key.
                // Stirspeed and heateron go to the blob, and serialnumber goes to the
                // BenchSerialNumber column.
                if (m.WorkflowArgs != null && m.WorkflowArgs.ContainsKey("stirspeed"))
                {
                    measurementrow.Blob["stirspeed"] = m.WorkflowArgs["stirspeed"];
                }
                if (!string.IsNullOrEmpty(m.HeaterTemp))
                {
                    measurementrow.Blob["heatertemp"] = m.HeaterTemp;
                }
                if (!string.IsNullOrEmpty(m.HeaterTarget))
                {
                    measurementrow.Blob["heatertarget"] = m.HeaterTarget;
                }

                if (!string.IsNullOrEmpty(m.PassFailStatus))
                {
                    measurementrow.Blob["DiagnosticsPassFailStatus"] = m.PassFailStatus;
                }

                // Only a positive pathlength is stored, converted with ToString in the current
                // culture; zero or negative values leave the key out.
                if (m.LongestPedestalPathlength > 0)
                {
                    measurementrow.Blob["LongestPedestalPathlength"] = m.LongestPedestalPathlength.ToString();
                }

                if (m.WorkflowArgs != null && m.WorkflowArgs.ContainsKey("heateron"))
                {
                    measurementrow.Blob["heateron"] = m.WorkflowArgs["heateron"];
                }

                if (m.WorkflowArgs != null && m.WorkflowArgs.ContainsKey("serialnumber"))
                {
                    measurementrow.BenchSerialNumber = m.WorkflowArgs["serialnumber"];
                }

                // IDataVector is set on every insert, even when DataVector is null.
                // RenameMeasurement later reads this key and casts it to a string.
                measurementrow.Blob["IDataVector"] = m.DataVector;


                // WorkflowArgs is stored only when present. For Chemometrics app types the nested
                // method parameters are re-serialized first.
                if (m.WorkflowArgs != null)
                {
                    // m.AppType must be non-null here, because Contains is called on it whenever
                    // WorkflowArgs exists.
                    if (m.AppType.Contains("Chemometrics"))
                    {
                        var workflowArgs = m.WorkflowArgs;
                        if (workflowArgs.ContainsKey("MethodParams"))
                        {
                            // MethodParams holds a JSON object whose ChemometricMethod_Params
                            // entry is itself a TypeSerializer string. That inner string is parsed
                            // into ChemometricMethodParametersInfo and written back with
                            // TypeSerializer. The outer object is then re-encoded as JSON into the
                            // clone's WorkflowArgs, so the stored blob carries the re-serialized
                            // form.
                            var methodParams = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(workflowArgs["MethodParams"]);
                            if (methodParams.ContainsKey("ChemometricMethod_Params"))
                            {
                                // The as-cast gives null when the entry is not a string, and that
                                // null is what TypeSerializer then receives.
                                var paramsString = methodParams["ChemometricMethod_Params"] as string;
                                var parametersInfo = TypeSerializer.DeserializeFromString<ChemometricMethodParametersInfo>(paramsString);
                                methodParams["ChemometricMethod_Params"] = TypeSerializer.SerializeToString(parametersInfo);
                                m.WorkflowArgs["MethodParams"] = JsonSerializer.SerializeToString(methodParams);
                            }
                        }
                    }

                    measurementrow.Blob["WorkflowArgs"] = m.WorkflowArgs;
                }

                // Only the first result of each kind is kept, under fixed blob keys. The queries
                // run over m.WibAnalysisResults, so that list must not be null; an empty list
                // simply adds none of these keys. Deconvolution is matched on AnalysisType alone,
                // the others on both component and type.
                var A260_230 = from r in m.WibAnalysisResults where r.ComponentName == "A260A230" && r.AnalysisType == "PurityRatio" select r;
                if (A260_230.Any()) measurementrow.Blob["WibAnalysisResults_Purity_260_230"] = A260_230.First();
                var A260_280 = from r in m.WibAnalysisResults where r.ComponentName == "A260A280" && r.AnalysisType == "PurityRatio" select r;
                if (A260_280.Any()) measurementrow.Blob["WibAnalysisResults_Purity_260_280"] = A260_280.First();
                var Bubble = from r in m.WibAnalysisResults where r.ComponentName == "Bubbles" && r.AnalysisType == "Bubbles" select r;
                if (Bubble.Any()) measurementrow.Blob["WibAnalysisResults_Bubbles"] = Bubble.First();
                var Deconvolution = from r in m.WibAnalysisResults where r.AnalysisType == "WibDeconvolutionResult" select r;
                if (Deconvolution.Any()) measurementrow.Blob["WibAnalysisResults_Deconvolution"] = Deconvolution.First();

                // One tag row per measurement holds the whole Tags string, linked by the new
                // measurement's id.
                var tagrow = new TagsTableRow
                {
                    MeasurementId = measurementrow.Id,
                    Tags = m.Tags
                };

                // The measurement row is written before its tag row, and both go to the same
                // shard, so later lookups by dbindex find them together.
                DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Write(measurementrow);

                DataStorage_PCL.DataStorage.TagInfoOperations[dbindex].Write(tagrow);

                m.Mode = Mode.Processed;
                m.MeasurementId = measurementrow.Id;
                // The Processed reply is sent only when the sender asked for one; the NewData
                // notification at the end is sent either way.
                if (dto.GenerateResponseDto)
                    _dataStorageMode.Publish(m);
            }
            else
            {
                // Update or delete path for an id that should already be stored.
                var id = m.MeasurementId;

                var measurementOps = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex];
                var measurementsrows = measurementOps.Search("SELECT * FROM Measurement WHERE _id='" + id + "'", new object[0]);
                // Without an experiment id only shard 0 was searched, so the remaining shards are
                // tried in order, and dbindex and measurementOps switch to the first shard holding
                // the row. With an experiment id, a miss in the hashed shard is not retried
                // elsewhere and measurementsrows stays empty.
                if (dto.ExperimentId == Guid.Empty && measurementsrows.Count == 0)
                {
                    // This is a hack to find the matching _id
                    for (int i = 1; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {
                        measurementOps = DataStorage_PCL.DataStorage.MeasurementInfoOperations[i];
                        measurementsrows = measurementOps.Search("SELECT * FROM Measurement WHERE _id='" + id + "'", new object[0]);
                        if (measurementsrows.Count > 0)
                        {
                            dbindex = i;
                            break;
                        }
                    }
                }

                // Deletion needs the row to be found first, but the delete itself then runs in
                // every shard with the caller's DeleteGroupData and AllowBlankDelete flags. Blank
                // and group cleanup therefore happens wherever matching rows exist. A
                // DeleteMeasurement notification follows with an empty experiment id.
                if (!string.IsNullOrEmpty(m.MeasurementType) && m.MeasurementType.Equals("deleted"))
                {
                    if (measurementsrows.Count > 0)
                    {

                        for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; i++)
                        {
                            DeleteMeasurementFromDB(id.ToString(), i, m.DeleteGroupData, m.AllowBlankDelete);
                        }
                        _dataStorageMode.Publish(new NewDataDto { ActionName = "DeleteMeasurement", ExperimentId = Guid.Empty, MeasurementId=m.MeasurementId });
                    }
                }
                else
                {
                    // Tags are read from dbindex after any shard scan above, so they come from the
                    // shard that holds the measurement.
                    var tagOps = DataStorage_PCL.DataStorage.TagInfoOperations[dbindex];
                    var tagsrows = tagOps.Search("SELECT * FROM Tags WHERE MeasurementId='" + id + "'", new object[0]);

                    // Each non-empty field or matching analysis result triggers its own Update, so
                    // one message can write the row several times. Every Update writes all changes
                    // made to measurerow so far. Example: a message with Quant and ExperimentName
                    // set produces two updates, and the second holds both values.
                    if (measurementsrows.Count > 0)
                    {
                        var measurerow = measurementsrows[0];
                        if (!string.IsNullOrEmpty(m.Quant))
                        {
                            measurerow.Blob["quant"] = m.Quant;
                            measurementOps.Update(measurerow);
                        }

                        if (!string.IsNullOrEmpty(m.Title))
                        {
                            // RenameMeasurement updates the row itself and changes measurerow's
                            // blob in place, so the updates after it keep the new title.
                            RenameMeasurement(measurerow, m.Title,dbindex);
                        }
                        if (!string.IsNullOrEmpty(m.ExperimentName))
                        {
                            measurerow.ExperimentName = m.ExperimentName;
                            measurementOps.Update(measurerow);
                        }

                        // Since the Overqualification results can change especially if the
                        // modelFt changes after the streaming is done we need to save it again.
                        var A260_230 = from r in m.WibAnalysisResults where r.ComponentName == "A260A230" && r.AnalysisType == "PurityRatio" select r;
                        if (A260_230.Any())
                        {
                            measurerow.Blob["WibAnalysisResults_Purity_260_230"] = A260_230.First();
                            measurementOps.Update(measurerow);
                        }
                        var A260_280 = from r in m.WibAnalysisResults where r.ComponentName == "A260A280" && r.AnalysisType == "PurityRatio" select r;
                        if (A260_280.Any())
                        {
                            measurerow.Blob["WibAnalysisResults_Purity_260_280"] = A260_280.First();
                            measurementOps.Update(measurerow);
                        }
                        var Bubble = from r in m.WibAnalysisResults where r.ComponentName == "Bubbles" && r.AnalysisType == "Bubbles" select r;
                        if (Bubble.Any())
                        {
                            measurerow.Blob["WibAnalysisResults_Bubbles"] = Bubble.First();
                            measurementOps.Update(measurerow);
                        }
                        // The bad-blank result is stored only on this update path; the insert path
                        // above does not look for it.
                        var BadBlank = from r in m.WibAnalysisResults where r.ComponentName == "Blank" && r.AnalysisType == "WIBBlank" select r;
                        if (BadBlank.Any())
                        {
                            measurerow.Blob["WibAnalysisResults_BadBlank"] = BadBlank.First();
                            measurementOps.Update(measurerow);
                        }
                        var Deconvolution = from r in m.WibAnalysisResults where r.AnalysisType == "WibDeconvolutionResult" select r;
                        if (Deconvolution.Any())
                        {
                            measurerow.Blob["WibAnalysisResults_Deconvolution"] = Deconvolution.First();
                            measurementOps.Update(measurerow);
                        }
                        if (!string.IsNullOrEmpty(m.OligoSequence))
                        {
                            measurerow.Blob["oligosequence"] = m.OligoSequence;
                            measurementOps.Update(measurerow);
                        }
                        if (!string.IsNullOrEmpty(m.PassFailStatus))
                        {
                            measurerow.Blob["DiagnosticsPassFailStatus"] = m.PassFailStatus;
                            measurementOps.Update(measurerow);
                        }
                        // Diagnostics image data is also saved only when updating a measurement
                        // that already exists.
                        if (!string.IsNullOrEmpty(m.DiagnosticsImageData))
                        {
                            measurerow.Blob["DiagnosticsImageData"] = m.DiagnosticsImageData;
                            measurementOps.Update(measurerow);
                        }
                    }

                    // Only the first tag row is updated, and its Tags are replaced even when the
                    // new value is null. When the measurement has no tag row, none is created
                    // here.
                    if (tagsrows != null && tagsrows.Count > 0)
                    {
                        var tagsrow = tagsrows[0];
                        tagsrow.Tags = m.Tags;
                        tagOps.Update(tagsrow);
                    }
                }

                m.Mode = Mode.Processed;

                // On this path the Processed reply is published whether or not GenerateResponseDto
                // is set, including after a delete or when no row was found.
                _dataStorageMode.Publish(m);
            }
            // Sent after the insert, update or delete, using the ids from the clone. After a
            // delete it follows the DeleteMeasurement notification.
            _dataStorageMode.Publish(new NewDataDto { ActionName = "NewData", ExperimentId = m.ExperimentId, MeasurementId = m.MeasurementId });
        }

        /// <summary>
        /// Answers measurement queries in one of three ways: a count from SqlString, the first
        /// Limit rows when SqlString is empty, or the rows SqlString selects. SqlString must be
        /// non-null unless GetCountOnly is set, because its Length is read. Nothing is published in
        /// write-only mode.
        /// </summary>
        private void MeasurementQueryDtoListenerHandler(MeasurementQueryDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage))
                return;
            var m = dto.CloneJson();
            if (m == null) return;

            // The experiment id's hash selects the shard. With no experiment id, only shard 0 is
            // counted, read or searched.
            int dbindex = 0;
            if (m.ExperimentId != Guid.Empty)
                dbindex = _hashGenerator.CalculateHash(m.ExperimentId.ToString());

            if (m.GetCountOnly)
            {
                m.Count = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].GetCount(m.SqlString);
                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if (m.SqlString.Length == 0)
            {
                // Read runs no query; Limit alone decides how many rows come back from this shard.
                m.ReturnedRows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Read(m.Limit);

                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else
            {
                // The WibAnalysisRequest name is the only case that searches every shard; rows are
                // concatenated in shard order, starting with shard 0.
                if (m.Name == "WibAnalysisRequest")
                {
                    List<MeasurementTableRow> allRows = new List<MeasurementTableRow>();
                    for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {
                        allRows.AddRange(DataStorage_PCL.DataStorage.MeasurementInfoOperations[i].Search(m.SqlString, new object[0]));
                    }
                    m.ReturnedRows = allRows;
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else
                {
                    m.ReturnedRows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search(m.SqlString, new object[0]);

                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
            }
        }

        /// <summary>
        /// This method handles the TagQueryDto which returns the measurements that matches the tag query.
        /// Note that the tags are stored as a string with the tags
        /// |seperated|so|that|we|can|search|for|subtags. So Searching for OD week gets all OD Week. Adding
        /// the seperators so seperate out week so we can search for OD will only return OD week.
        /// </summary>
        /// <param name="dto"></param>
        private void TagQueryDtoListenerHandler(TagQueryDto dto)
        {
            // Tag queries are skipped in write-only mode. Names containing SearchDialog go to the
            // per-shard handler before any cloning, and Name must be non-null because Contains is
            // called on it.
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage))
                return;
            if (dto.Name.Contains("SearchDialog"))
            {
                SearchDialogTagQueryDtoListenerHandler(dto);
                return;
            }

            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }

            // Results from all shards accumulate in one clone, which is published once after the
            // loop. Example: with three shards and an empty SqlString, ReturnedTags holds shard
            // 0's tags, then shard 1's, then shard 2's.
            for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
            {
                // An empty SqlString means a date-range read of tag strings. A failing shard is
                // logged and skipped, so the reply can hold partial results. Errors from the SQL
                // search path below are not caught here.
                if (string.IsNullOrEmpty(m.SqlString))
                {
                    if (m.ReturnedTags == null) m.ReturnedTags = new List<string>();
                    try
                    {
                        m.ReturnedTags.AddRange(DataStorage_PCL.DataStorage.TagInfoOperations[i].ReadTagsInRange(m.StartDate, m.EndDate));
                    }
                    catch (Exception err)
                    {
                        Debug.WriteLine(err.ToString());
                    }
                }
                else
                {
                    if (m.ReturnedRows == null)
                    {
                        m.ReturnedRows = new List<TagsTableRow>();
                    }

                    m.ReturnedRows.AddRange(DataStorage_PCL.DataStorage.TagInfoOperations[i].Search(m.SqlString, new object[0]));
                }
            }

            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        /// <summary>
        /// This method handles the TagQueryDto which returns the measurements that matches the tag query.
        /// Note that the tags are stored as a string with the tags
        /// |seperated|so|that|we|can|search|for|subtags. So Searching for OD week gets all OD Week. Adding
        /// the seperators so seperate out week so we can search for OD will only return OD week.
        /// </summary>
        /// <param name="dto"></param>
        private void SearchDialogTagQueryDtoListenerHandler(TagQueryDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) 
                return;

            // Unlike the general tag handler, each shard gets a fresh clone and its own Processed
            // message. Subscribers therefore receive one reply per shard, each holding only that
            // shard's results. A null clone skips that shard only.
            for(int i=0;i<DataStorage_PCL.DataStorage.ShardArraySize;++i)
            {
                var m = dto.CloneJson();
                if (m == null)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(m.SqlString))
                {
                    if (m.ReturnedTags == null) m.ReturnedTags = new List<string>();
                    try
                    {
                        m.ReturnedTags.AddRange(DataStorage_PCL.DataStorage.TagInfoOperations[i].ReadTagsInRange(m.StartDate, m.EndDate));
                    }
                    catch (Exception err)
                    {
                        Debug.WriteLine(err.ToString());
                    }
                }
                else
                {
                    if (m.ReturnedRows == null)
                    {
                        m.ReturnedRows = new List<TagsTableRow>();
                    }

                    m.ReturnedRows.AddRange(DataStorage_PCL.DataStorage.TagInfoOperations[i].Search(m.SqlString, new object[0]));
                }

                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }

        }

        /// <summary>
        /// Reports the software and firmware versions stored in the workflow arguments of an
        /// experiment's first Sample measurement. This handler also answers in write-only mode.
        /// </summary>
        private void ExperimentDetailsQueryDtoListenerHandler(ExperimentDetailsQueryDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed) return;

            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }
            // 0.0 stays when no Sample row is found or the first row has no WorkflowArgs. A found
            // row without a softwareversion entry reports 1.0 instead, and a missing
            // firmwareversion gets the fixed default below.
            m.SoftwareVersion = "0.0";


            var qry = "SELECT * FROM Measurement WHERE MeasurementType='Sample' AND ExperimentId='" + m.ExperimentId.ToString() + "'";
            int dbindex = 0;
            if (m.ExperimentId != Guid.Empty)
                dbindex = _hashGenerator.CalculateHash(m.ExperimentId.ToString());

            // Only the hashed shard is searched, and only the first returned Sample row is
            // inspected.
            var sampleRows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search(qry, new object[0]);
            if (sampleRows != null)
            {
                if (sampleRows.Count > 0)
                {
                    if(sampleRows[0].Blob.ContainsKey("WorkflowArgs"))
                    {
                        // The blob entry is cast to string and parsed by TypeSerializer as a
                        // string dictionary. When parsing gives null, both versions keep their
                        // current values.
                        var result = (string)sampleRows[0].Blob["WorkflowArgs"];
                        var args = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result);
                        if(args != null)
                        {
                            if(args.ContainsKey("softwareversion"))
                            {
                                m.SoftwareVersion = args["softwareversion"];
                            }
                            else
                            {
                                m.SoftwareVersion = "1.0";
                            }

                            if(args.ContainsKey("firmwareversion"))
                            {
                                m.FirmwareVersion = args["firmwareversion"];
                            }
                            else
                            {
                                m.FirmwareVersion = "144";
                            }
                        }
                    }
                }
            }

            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        /// <summary>
        /// Lists one ExperimentDetails entry per experiment matching the date range and the app and
        /// tag filters across all shards. Excluded ids are skipped, and every entry gets a unique
        /// name. StartDate and EndDate arrive as ticks and are turned into DateTime values for the
        /// SQL builder. ExcludedExperimentIds must be non-null, because Contains is called on it
        /// for every row.
        /// </summary>
        private void QueryExperimentIdsInRangeDtoListenerHandler(QueryExperimentIdsInRangeDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }

            string sql = GetSQLForExperimentQueryInRange(new DateTime(m.StartDate), new DateTime(m.EndDate), m.AppFilterList, m.TagFilterList);

            m.ReturnedExperiments = new List<ExperimentDetails>();
            // Names already handed out, across all shards; only the keys matter.
            Dictionary<string, int> expNameDict = new Dictionary<string, int>();

            for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
            {
                var rows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[i].Search(sql, new object[0]);
                foreach (var row in rows)
                {
                    if (m.ExcludedExperimentIds.Contains(row.ExperimentId) == false)
                    {
                        var experimentDetails = new ExperimentDetails();
                        experimentDetails.ExperimentId = row.ExperimentId;
                        experimentDetails.ExperimentName = row.ExperimentName;
                        // An experiment without a name gets one built from its searchable app
                        // type, an underscore, and its time in the current culture's short general
                        // date-time format.
                        if (string.IsNullOrEmpty(row.ExperimentName))
                        {
                            experimentDetails.ExperimentName = row.AppTypeSearchable + "_" + new DateTime(row.DateTime).ToString("g");
                        }

                        bool found = false;
                        int count = 1;
                        string tempName = experimentDetails.ExperimentName;
                        // Repeated names get a counter suffix. Example: three experiments named
                        // Run become Run, Run(1) and Run(2). The third tries Run, then Run(1),
                        // finds both taken, and settles on Run(2).
                        do
                        {
                            found = false;
                            if (expNameDict.ContainsKey(tempName))
                            {
                                found = true;
                                tempName = experimentDetails.ExperimentName + "(" + count.ToString(CultureInfo.InvariantCulture) + ")";
                                count++;
                            }

                        } while (found);
                        experimentDetails.ExperimentName = tempName;

                        // The loop above guarantees the name is new, so Add does not throw on a
                        // duplicate key.
                        expNameDict.Add(experimentDetails.ExperimentName, 1);

                        // An app type with a caret is split into a major type (before the caret)
                        // and a type (after it). Example: A^B gives major A and type B, and for
                        // A^B^C the part C is dropped. Without a caret the major type is left
                        // unset.
                        if (row.AppType != null && row.AppType.Contains("^"))
                        {
                            var appTypeParts = row.AppType.Split('^');
                            experimentDetails.ApplicationType = appTypeParts[1];
                            experimentDetails.ApplicationMajorType = appTypeParts[0];
                        }
                        else
                        {
                            experimentDetails.ApplicationType = row.AppType;
                        }

                        m.ReturnedExperiments.Add(experimentDetails);
                    }
                }
            }

            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }
        /// <summary>
        /// Builds the experiment range query used by QueryExperimentIdsInRangeDtoListenerHandler.
        /// StartRange equal to DateTime.MaxValue removes the date filter; otherwise both tick
        /// bounds are inclusive. The result keeps only Sample and Standard measurements and is
        /// grouped by experiment.
        /// </summary>
        public string GetSQLForExperimentQueryInRange(DateTime StartRange, DateTime EndRange, List<string> AppFilterList, List<string> TagFilterList)
        {
            var sqlString = new StringBuilder();

            if (StartRange == DateTime.MaxValue)
            {
                // WHERE 1 is always true, which lets the filter clauses below start with AND
                // whether or not a date range was added.
                sqlString.Append("SELECT ExperimentId,ExperimentName,AppType,AppTypeSearchable,DateTime FROM Measurement LEFT JOIN Tags ON Tags.MeasurementId=Measurement._id WHERE 1 ");
            }
            else
            {
                sqlString.Append("SELECT ExperimentId,ExperimentName,AppType,AppTypeSearchable,DateTime FROM Measurement LEFT JOIN Tags ON Tags.MeasurementId=Measurement._id WHERE DateTime >= "
                + StartRange.Ticks.ToString(CultureInfo.InvariantCulture) + " AND DateTime <= " + EndRange.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            // App filters are joined with OR, so any one may match. Each clause ends in ' OR ',
            // and the last four characters are cut before the bracket is closed. Example: filters
            // A and B give AND (AppTypeSearchable LIKE '%A%' OR AppTypeSearchable LIKE '%B%').
            if (AppFilterList != null && AppFilterList.Count > 0)
            {
                // When filtering by app make AND OR between hte various app types
                sqlString.Append(" AND (");
                foreach (var atype in AppFilterList)
                {
                    sqlString.Append("AppTypeSearchable LIKE '%" + EscapeSqlValue(atype) + "%' OR ");
                }
                sqlString.Remove(sqlString.Length - 4, 4);
                sqlString.Append(")");
            }
            // Tag filters are joined with AND, so every tag must appear in the measurement's tag
            // string; the trailing ' AND ' is five characters long. EscapeSqlValue doubles quotes
            // in the values so each one stays inside its literal.
            if (TagFilterList != null && TagFilterList.Count > 0)
            {
                // When filtering by tag make AND between hte various app types
                sqlString.Append(" AND (");
                foreach (var tag in TagFilterList)
                {
                    sqlString.Append("Tags LIKE '%" + EscapeSqlValue(tag) + "%' AND ");
                }
                sqlString.Remove(sqlString.Length - 5, 5);
                sqlString.Append(")");
            }
            // GROUP BY ExperimentId returns one row per experiment within a shard. For the
            // non-aggregated columns, SQLite chooses which measurement of the group supplies them.
            sqlString.Append(" AND (MeasurementType='Sample' OR MeasurementType='Standard') GROUP BY ExperimentId");
            return sqlString.ToString();
        }


        /// <summary>
        /// Fetch data based on query dtos
        /// </summary>
        private void GroupQueryDtoListenerHandler(GroupQueryDto dto)
        {
            // Dispatches on Name and on flags. The edit and delete branches also run in write-only
            // mode, while the load, list and count branches in the final else return without a
            // reply in that mode.
            if (dto.Mode != Mode.ToBeProcessed) return;

            // This check had to be added since the searchview also listens to this event as name begins with  SearchDialogSearchView
            //sThe SearchResultsView handles the processing for this event
            if (dto.Name != null)
            {
                // SearchDialog names are sent to the per-shard handler, except SearchDialogCount,
                // which falls through to the normal handling below.
                if (dto.Name.Contains("SearchDialog") && (!dto.Name.Contains("SearchDialogCount")))
                {
                    Debug.WriteLine("");
                    SearchDialogGroupQueryDtoListenerHandler(dto);
                    return;
                }
            }
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }
            // Default shard from the message's experiment id. Several branches override it with an
            // id from ExtraSettings, or use shard 0 or every shard.
            int dbindex = 0;
            if (m.ExperimentId != Guid.Empty)
                dbindex = _hashGenerator.CalculateHash(m.ExperimentId.ToString());

            // EditStandard has two independent parts, both on this shard. A ReplicateId changes
            // the concentration of every standard in that replicate group, and a StandardGroupId
            // replaces the stored curve data. Their companion keys, such as Concentration and
            // FitType, are read with the indexer and no ContainsKey check.
            if ((m.Name != null) && m.Name.Equals("EditStandard"))
            {
                if (m.ExtraSettings.ContainsKey("ReplicateId"))
                {
                    var replicateId = (string)m.ExtraSettings["ReplicateId"];
                    var newconcentration = m.ExtraSettings["Concentration"].ToString();
                    // The replicateId is the same as the groupId of the replicate
                    var replicategrowrows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Search("SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(replicateId) + "'", new object[0]);
                    // Each Groups row of the replicate names one measurement, and rows with an
                    // empty measurement id are skipped. For each measurement, its STANDARD group
                    // rows take the new concentration in ItemSpecificData, and its workflow
                    // arguments are updated to match.
                    foreach (GroupsTableRow grow in replicategrowrows)
                    {
                        var mid = grow.MeasurementId;
                        if (mid == Guid.Empty)
                        {
                            continue;
                        }

                        // The GroupKey is STANDARD for all standards
                        var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Search("SELECT * FROM Groups WHERE MeasurementId='" + mid + "' AND GroupKey LIKE '%STANDARD%'", new object[0]);

                        foreach (GroupsTableRow row in grows)
                        {
                            row.ItemSpecificData = newconcentration;
                            DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Update(row);
                            // For every measurement the workflow args store the concentration as well. So we need to update workflowargs.
                            // The measurement has the workflow arg containing replicate id . Since we know this measurement we can
                            // the query for the entire measurement that has this id and update its workflow args
                            UpdateWorkflowArgsConcentration(row.MeasurementId.ToString(), replicateId, newconcentration, dbindex);
                        }
                    }
                }
                if (m.ExtraSettings.ContainsKey("StandardGroupId"))
                {
                    // The groupid vs concentration is editable
                    var standardId = (string)m.ExtraSettings["StandardGroupId"];
                    var cType = m.ExtraSettings["FitType"].ToString();
                    var standardCurve = (string)m.ExtraSettings["StandardCurveDataVector"];
                    var pairs = (string)m.ExtraSettings["AbsConcPairsDataVector"];
                    var r2Value = m.ExtraSettings["R2Value"].ToString();

                    // Only the GroupData row of the first matching STANDARD group is changed. Its
                    // JSON blob keeps all other keys, and the four curve entries are overwritten
                    // with the new values.
                    var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindex].Search("SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(standardId) + "' AND GroupKey LIKE '%STANDARD%'", new object[0]);
                    if (grows.Count > 0)
                    {
                        var gdataid = grows[0].GroupDataId;
                        var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Search("SELECT * FROM GroupData WHERE _id='" + gdataid + "'", new object[0]);
                        foreach (var gdatarow in gdatarows)
                        {
                            var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                            temp["Curvetype"] = cType;
                            temp["StandardCurve"] = standardCurve;
                            temp["ConcentrationXYPairs"] = pairs;
                            temp["R2Value"] = r2Value;
                            gdatarow.BlobData = JsonSerializer.SerializeToString(temp);
                            DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Update(gdatarow);
                        }
                    }
                }

                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if ((m.Name != null) && m.Name.Equals("UpdateUVVisWavelengths"))
            {
                // The shard comes from the ExperimentId in ExtraSettings, which must be a string;
                // when that id is empty, the shard already chosen from the message stays.
                var experimentid = (string)m.ExtraSettings["ExperimentId"];
                if (!string.IsNullOrEmpty(experimentid))
                    dbindex = _hashGenerator.CalculateHash(experimentid);

                var wavelengthlist = (string)m.ExtraSettings["UVVisWavelengths"];
                if (!string.IsNullOrEmpty(wavelengthlist))
                {

                    // Only the first GroupData row joined to the experiment's measurements
                    // receives the new wavelength list.
                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id JOIN Measurement ON Measurement._id=Groups.measurementId WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        temp["UVVisWavelengths"] = wavelengthlist;
                        gdatarow.BlobData = JsonSerializer.SerializeToString(temp);
                        DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Update(gdatarow);
                    }

                    // Also find the measurements of type UVVis that were scanned and change the WorkflowArgs.uvvislist to the new list
                    query = "SELECT * FROM Measurement WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "'";
                    var measurementrows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Search(query, new object[0]);
                    if (measurementrows != null && measurementrows.Count > 0)
                    {
                        // Every measurement of the experiment that has WorkflowArgs is
                        // re-serialized and updated, whether or not it had a uvvislist entry; only
                        // existing entries are replaced.
                        foreach (var measurementrow in measurementrows)
                        {
                            if (measurementrow.Blob.ContainsKey("WorkflowArgs"))
                            {
                                var result = (string)measurementrow.Blob["WorkflowArgs"];
                                var args = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result);
                                if (args != null)
                                {
                                    if (args.ContainsKey("uvvislist"))
                                    {
                                        args["uvvislist"] = wavelengthlist;
                                    }
                                }
                                measurementrow.Blob["WorkflowArgs"] = TypeSerializer.SerializeToString(args);
                                DataStorage_PCL.DataStorage.MeasurementInfoOperations[dbindex].Update(measurementrow);
                            }
                        }
                    }
                }

                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if ((m.Name != null) && m.Name.Equals("EditKineticsMethod"))
            {
                // Kinetics methods live in shard 0. Every KINETICS group row with this id gets the
                // new name and description as a TypeSerializer dictionary in ItemSpecificData. The
                // GroupData of the first row gets its KineticsMethod_Params entry replaced by the
                // object from ExtraSettings.
                if (m.ExtraSettings.ContainsKey("GroupId"))
                {
                    var GroupId = (string)m.ExtraSettings["GroupId"];
                    var kdata = m.ExtraSettings["KineticsMethodData"];
                    // Need to update MethodName and description as well
                    var mname = m.ExtraSettings["MethodName"].ToString();
                    var mdescription = m.ExtraSettings["MethodDescription"].ToString();

                    var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[0].Search("SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(GroupId) + "' AND GroupKey LIKE '%KINETICS%'", new object[0]);
                    if (grows.Count > 0)
                    {
                        var mData = new Dictionary<string, string>();
                        mData["MethodName"] = mname;
                        mData["MethodDescription"] = mdescription;
                        foreach (var grow in grows)
                        {
                            grow.ItemSpecificData = TypeSerializer.SerializeToString(mData);
                            DataStorage_PCL.DataStorage.GroupsTableOperations[0].Update(grow);
                        }
                        var gdataid = grows[0].GroupDataId;
                        var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search("SELECT * FROM GroupData WHERE _id='" + gdataid + "'", new object[0]);
                        foreach (var gdatarow in gdatarows)
                        {
                            var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);

                            temp["KineticsMethod_Params"] = kdata;
                            gdatarow.BlobData = JsonSerializer.SerializeToString(temp);
                            DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Update(gdatarow);
                        }
                    }

                }

                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if ((m.Name != null) && m.Name.Equals("DeleteStandard"))
            {
                // The replicate's Groups rows are searched in every shard. Each row is deleted,
                // and its measurement is removed with DeleteMeasurementFromDB using the default
                // flags, so no blank cleanup happens.
                var replicateId = (string)m.ExtraSettings["ReplicateId"];
                // iterate over all shards
                for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                {
                    var qry = "SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(replicateId) + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[i].Search(qry, new object[0]);
                    foreach (var grow in grows)
                    {
                        var mid = grow.MeasurementId.ToString();
                        DataStorage_PCL.DataStorage.GroupsTableOperations[i].Delete(grow);
                        DeleteMeasurementFromDB(mid, i);
                    }
                }
                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
                Guid replicateIdGuid;
                // TryParse leaves Guid.Empty when the id is not a valid GUID, so the notification
                // then carries an empty MeasurementId.
                Guid.TryParse(replicateId, out replicateIdGuid);
                _dataStorageMode.Publish(new NewDataDto { ActionName = "DeleteStandard", ExperimentId = Guid.Empty, MeasurementId = replicateIdGuid });
            }
            else if ((m.Name != null) && m.Name.Equals("DeleteAllStandards"))
            {
                // Every shard is searched for the standard group. Each GroupData row that the
                // group's rows reference is deleted directly, then each measurement is removed
                // with DeleteMeasurementFromDB.
                var stdgroupId = (string)m.ExtraSettings["StandardGroupId"];
                for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                {
                    // Note that GroupData is not a unique row. Hence many measurements can have the same GroupDataRow. Thus the GroupDataRow
                    // should be only deleted if usage becomes 0.
                    var qry = "SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(stdgroupId) + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[i].Search(qry, new object[0]);
                    foreach (var grow in grows)
                    {
                        var gid = grow.GroupDataId;
                        qry = "SELECT * FROM GroupData WHERE _id='" + gid + "'";
                        var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[i].Search(qry, new object[0]);
                        foreach (var groupDataRow in groupDataRows)
                        {
                            DataStorage_PCL.DataStorage.GroupDataTableOperations[i].Delete(groupDataRow);
                        }
                        var mid = grow.MeasurementId.ToString();
                        DeleteMeasurementFromDB(mid, i);
                    }
                }
                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if ((m.Name != null) && m.Name.Equals("DeleteCustomMethod"))
            {
                // A missing MethodId leaves an empty id to search for. Custom methods are stored
                // in shard 0, and each matching group row is removed after the GroupData rows it
                // points to.
                var methodId = "";
                if (m.ExtraSettings.ContainsKey("MethodId"))
                    methodId = (string)m.ExtraSettings["MethodId"];
                var qry = "SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(methodId) + "'";
                var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[0].Search(qry, new object[0]);
                // Note that GroupData is not a unique row. Hence many measurements can have the same GroupDataRow. Thus the GroupDataRow
                // should be only deleted if usage becomes 0.
                foreach (var grow in grows)
                {
                    var gid = grow.GroupDataId;
                    qry = "SELECT * FROM GroupData WHERE _id='" + gid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search(qry, new object[0]);
                    foreach (var groupDataRow in groupDataRows)
                    {
                        DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Delete(groupDataRow);
                    }
                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Delete(grow);
                }
                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else if ((m.Name != null) && m.Name.Equals("DeleteKineticsMethod"))
            {
                // Same steps as DeleteCustomMethod, applied to kinetics methods in shard 0.
                var methodId = "";
                if (m.ExtraSettings.ContainsKey("MethodId"))
                    methodId = (string)m.ExtraSettings["MethodId"];
                var qry = "SELECT * FROM Groups WHERE GroupId='" + EscapeSqlValue(methodId) + "'";
                var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[0].Search(qry, new object[0]);
                // Note that GroupData is not a unique row. Hence many measurements can have the same GroupDataRow. Thus the GroupDataRow
                // should be only deleted if usage becomes 0.
                foreach (var grow in grows)
                {
                    var gid = grow.GroupDataId;
                    qry = "SELECT * FROM GroupData WHERE _id='" + gid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search(qry, new object[0]);
                    foreach (var groupDataRow in groupDataRows)
                    {
                        DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Delete(groupDataRow);
                    }
                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Delete(grow);
                }
                m.Mode = Mode.Processed;
                _dataStorageMode.Publish(m);
            }
            else
            {
                if (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)
                    return;

                // App type lists are gathered from every shard and appended in shard order. A
                // StartDate of -1 means no date filter; otherwise both bounds are exclusive. The
                // lists stay null when no shard returns any values.
                if (m.GetAppTypesOnly)
                {
                    string sqlString;
                    for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {
                        if (m.StartDate != -1)
                        {
                            sqlString = "SELECT group_concat(AppType,'|') FROM Measurement WHERE DateTime > " + m.StartDate + " AND DateTime < " + m.EndDate;
                        }
                        else
                        {
                            sqlString = "SELECT group_concat(AppType,'|') FROM Measurement";
                        }
                        var appTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetAppTypes(sqlString);

                        if (appTypes != null)
                        {
                            if (m.AppTypes == null)
                                m.AppTypes = new List<string>();
                            m.AppTypes.AddRange(appTypes);
                        }
                        var appMajorTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetAppMajorTypes(sqlString);
                        if (appMajorTypes != null)
                        {
                            if (m.AppMajorTypes == null)
                                m.AppMajorTypes = new List<string>();
                            m.AppMajorTypes.AddRange(appMajorTypes);
                        }
                    }
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadStandards"))
                {
                    // Reads the stored curve of the experiment's standards from the first joined
                    // GroupData row. Only keys present in its JSON blob are copied to the reply.
                    var experimentid = (string)m.ExtraSettings["ExperimentId"];
                    var shardIndex = 0;
                    if (!string.IsNullOrEmpty(experimentid))
                        shardIndex = _hashGenerator.CalculateHash(experimentid);

                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id JOIN Measurement ON Measurement._id=Groups.measurementId WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[shardIndex].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        if (temp.ContainsKey("StandardCurve"))
                        {
                            m.ReturnedStandardCurve = (string)temp["StandardCurve"];
                        }
                        if (temp.ContainsKey("ConcentrationXYPairs"))
                        {
                            m.ReturnedStandardXYPairs = (string)temp["ConcentrationXYPairs"];
                        }
                        if (temp.ContainsKey("R2Value"))
                        {
                            m.ReturnedR2Value = (string)temp["R2Value"];
                        }
                        if (temp.ContainsKey("Curvetype"))
                        {
                            m.ReturnedCurveType = (string)temp["Curvetype"];
                        }
                    }

                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadUVVisWavelengths"))
                {
                    var experimentid = (string)m.ExtraSettings["ExperimentId"];
                    var shardIndex = 0;
                    if (!string.IsNullOrEmpty(experimentid))
                        shardIndex = _hashGenerator.CalculateHash(experimentid);

                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id JOIN Measurement ON Measurement._id=Groups.measurementId WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[shardIndex].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        // The UVVisWavelengths key is read without a check, so a GroupData blob
                        // lacking it throws.
                        m.ReturnedUVVisWavelengths = (string)temp["UVVisWavelengths"];
                    }

                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if (m.GetSearchableAppTypesOnly)
                {
                    // Same as the app type branch above, but over AppTypeSearchable; the
                    // searchable types are still returned in AppTypes.
                    string sqlString;
                    for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {

                        if (m.StartDate != -1)
                        {
                            sqlString = "SELECT group_concat(AppTypeSearchable,'|') FROM Measurement WHERE DateTime > " + m.StartDate + " AND DateTime < " + m.EndDate;
                        }
                        else
                        {
                            sqlString = "SELECT group_concat(AppTypeSearchable,'|') FROM Measurement";
                        }
                        var appTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetSearchableAppTypes(sqlString);
                        if (appTypes != null)
                        {
                            if (m.AppTypes == null)
                                m.AppTypes = new List<string>();
                            m.AppTypes.AddRange(appTypes);
                        }
                        var appMajorTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetAppMajorTypes(sqlString);
                        if (appMajorTypes != null)
                        {
                            if (m.AppMajorTypes == null)
                                m.AppMajorTypes = new List<string>();
                            m.AppMajorTypes.AddRange(appMajorTypes);
                        }
                    }
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if (m.GetDyesOnly)
                {
                    // Dyes are read from shard 0, each taking its GroupData id as DyeId. When none
                    // are stored, the built-in list is returned and a GroupDto is published so
                    // that list gets stored.
                    var DyeList = DataStorage_PCL.DataStorage.GroupsTableOperations[0].GetDyes();
                    var returnedDyes = new List<DyeInfo>();
                    foreach (GroupJoined row in DyeList)
                    {
                        var info = JsonSerializer.DeserializeFromString<DyeInfo>(row.BlobData);
                        info.DyeId = row.GroupDataId;
                        returnedDyes.Add(info);
                    }
                    if (returnedDyes.Count == 0)
                    {
                        returnedDyes = GetSystemDyes();
                        _dataStorageMode.Publish(new GroupDto()
                        {
                            Mode = Mode.ToBeProcessed,
                            DyeList = returnedDyes,
                            TemporalProcessing = TemporalProcessing.RequestItemLaterOnly
                        });
                    }
                    // The first entry's name is replaced with the localized resource string for no
                    // dye. The list cannot be empty here, because the built-in list has entries.
                    returnedDyes[0].Name = ZENVANIX.Resources.ZENVANIXStrings.DyeNone;
                    m.ReturnedDyes = returnedDyes;
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if (m.GetProteinTypesOnly)
                {
                    // Proteins come from shard 0; unlike dyes, an empty list is returned as is,
                    // with no defaults.
                    var ProteinList = DataStorage_PCL.DataStorage.GroupsTableOperations[0].GetProteins();
                    var returnedproteins = new List<ProteinType>();
                    foreach (GroupJoined row in ProteinList)
                    {
                        var info = JsonSerializer.DeserializeFromString<ProteinType>(row.BlobData);
                        info.proteinTypeId = row.GroupDataId;
                        returnedproteins.Add(info);
                    }

                    m.ReturnedProteins = returnedproteins;
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadIntensityCheck"))
                {
                    // Intensity check and PV results come from the first GroupData row joined to
                    // the experiment, read from a fixed blob key with no ContainsKey check.
                    var experimentid = (string)m.ExtraSettings["ExperimentId"];
                    var shardIndex = 0;
                    if (!string.IsNullOrEmpty(experimentid))
                        shardIndex = _hashGenerator.CalculateHash(experimentid);

                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id JOIN Measurement ON Measurement._id=Groups.measurementId WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[shardIndex].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        m.IntensityCheck = (string)temp["Diagnostics_Intensity"];
                    }

                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadPV"))
                {
                    var experimentid = (string)m.ExtraSettings["ExperimentId"];
                    var num = 0;
                    if (!string.IsNullOrEmpty(experimentid))
                        num = _hashGenerator.CalculateHash(experimentid);

                    // Ordering by measurement time, newest first, makes row 0 the GroupData of the
                    // most recent measurement.
                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id JOIN Measurement ON Measurement._id=Groups.measurementId WHERE Measurement.experimentId='" + EscapeSqlValue(experimentid) + "' ORDER BY Measurement.DateTime DESC";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[num].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        m.PerformancVerification = (string)temp["Diagnostics_Pv"];
                    }

                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadCustomMethod") && m.ExtraSettings != null)
                {
                    // Method loads run only when ExtraSettings is present, and they read shard 0.
                    // A missing GroupId leaves an empty id to search for.
                    var methodId = "";
                    if (m.ExtraSettings.ContainsKey("GroupId"))
                        methodId = (string)m.ExtraSettings["GroupId"];
                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id WHERE Groups.GroupId ='" + EscapeSqlValue(methodId) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        m.CustomMethodParamsInfo = (string)temp["CustomMethod_Params"];
                    }
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadKineticsMethod") && m.ExtraSettings != null)
                {
                    var methodId = "";
                    if (m.ExtraSettings.ContainsKey("GroupId"))
                        methodId = (string)m.ExtraSettings["GroupId"];
                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id WHERE Groups.GroupId ='" + EscapeSqlValue(methodId) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        // Kinetics parameters are returned in the CustomMethodParamsInfo field.
                        m.CustomMethodParamsInfo = (string)temp["KineticsMethod_Params"];
                    }
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else if ((m.Name != null) && m.Name.Equals("LoadChemometricMethod") && m.ExtraSettings != null)
                {
                    var methodId = "";
                    if (m.ExtraSettings.ContainsKey("GroupId"))
                        methodId = (string)m.ExtraSettings["GroupId"];
                    var query = "SELECT * FROM GroupData JOIN Groups ON Groups.GroupDataId=GroupData._Id WHERE Groups.GroupId ='" + EscapeSqlValue(methodId) + "'";
                    var gdatarows = DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Search(query, new object[0]);
                    if (gdatarows != null && gdatarows.Count > 0)
                    {
                        var gdatarow = gdatarows[0];
                        var temp = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(gdatarow.BlobData);
                        m.ChemometricMethodParamsInfo = (string)temp["ChemometricMethod_Params"];
                    }
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }

                else if (m.GetCountOnly)
                {
                    // Counts distinct experiments per shard and adds the shard totals. A StartDate
                    // of -1 drops the exclusive date bounds, and a non-empty SqlString replaces
                    // the built query. Count is left as received when the total is zero.
                    string sqlString;
                    if (m.StartDate != -1)
                    {
                        sqlString = "SELECT COUNT(DISTINCT ExperimentId) FROM Measurement WHERE DateTime > " + m.StartDate.ToString(CultureInfo.InvariantCulture) + " AND DateTime < " + m.EndDate.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        sqlString = "SELECT COUNT(DISTINCT ExperimentId) FROM Measurement";
                    }
                    if (!string.IsNullOrEmpty(m.SqlString))
                    {
                        sqlString = m.SqlString;
                    }

                    var count = 0;
                    for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {
                        count += DataStorage_PCL.DataStorage.GroupTableOperations[i].GetCount(sqlString);
                    }
                    if (count > 0)
                        m.Count = count;
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
                else
                {
                    // Experinment List view requested data by Group_Operations GetExperimentListSql(DateRangeQueryDto)
                    string sqlString;
                    // Builds the experiment list query. With no start date, a positive Limit adds
                    // LIMIT and a non-negative Offset adds OFFSET; otherwise all experiments are
                    // listed. With a date range (exclusive bounds), a negative Limit lists all, a
                    // non-negative Offset uses LIMIT and OFFSET, and anything else uses LIMIT
                    // only. App or tag filters switch to GetSearchSQL only in the OFFSET cases,
                    // and only when both lists are non-null.
                    if (m.StartDate < 0)
                    {
                        if (m.Limit > 0)
                        {
                            // Example: StartDate -1, Limit 20 and Offset 40 with no filters end
                            // the query with ORDER BY DateTime DESC LIMIT 20 OFFSET 40.
                            sqlString = "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT " + m.Limit.ToString(CultureInfo.InvariantCulture);
                            if (m.Offset >= 0)
                            {
                                sqlString =
                                    "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT " +
                                    m.Limit.ToString(CultureInfo.InvariantCulture) + " OFFSET " + m.Offset.ToString(CultureInfo.InvariantCulture);

                                // If making a filter query then do not check for offset because it can be zero 
                                if ((m.AppFilterList != null) && (m.TagFilterList != null) && ((m.AppFilterList.Count > 0) || (m.TagFilterList.Count > 0)))
                                {
                                    sqlString = GetSearchSQL(m.Offset, m.Limit, m.StartDate, m.EndDate, m.AppFilterList, m.TagFilterList);
                                }
                            }
                        }
                        else
                        {
                            sqlString =
                                "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') GROUP BY ExperimentId ORDER BY DateTime DESC";
                        }
                    }
                    else
                    {
                        if (m.Limit < 0)
                        {
                            sqlString =
                                "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') AND DateTime > " +
                                m.StartDate.ToString(CultureInfo.InvariantCulture) + " AND DateTime < " + m.EndDate.ToString(CultureInfo.InvariantCulture) + " GROUP BY ExperimentId ORDER BY DateTime DESC";
                        }
                        else if (m.Offset >= 0)
                        {
                            sqlString =
                                "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE (MeasurementType='Sample' OR MeasurementType='Standard') AND DateTime > " +
                                 m.StartDate.ToString(CultureInfo.InvariantCulture) + " AND DateTime < " + m.EndDate.ToString(CultureInfo.InvariantCulture) + " GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT " + m.Limit.ToString(CultureInfo.InvariantCulture) + " OFFSET " + m.Offset.ToString(CultureInfo.InvariantCulture);

                            // If making a filter query then do not check for offset because it can be zero 
                            if ((m.AppFilterList != null) && (m.TagFilterList != null) && ((m.AppFilterList.Count > 0) || (m.TagFilterList.Count > 0)))
                            {
                                sqlString = GetSearchSQL(m.Offset, m.Limit,m.StartDate,m.EndDate, m.AppFilterList, m.TagFilterList);
                            }
                        }
                        else
                        {
                            sqlString =
                                "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement" +
                                "  WHERE (MeasurementType='Sample' OR MeasurementType='Standard') AND DateTime > " + m.StartDate.ToString(CultureInfo.InvariantCulture) +
                                " AND DateTime < " + m.EndDate.ToString(CultureInfo.InvariantCulture) + " GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT " + m.Limit.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    // A SqlString supplied by the caller overrides every query built above.
                    if (!string.IsNullOrEmpty(m.SqlString))
                    {
                        sqlString = m.SqlString;
                    }

                    // The same query runs on every shard, so LIMIT and OFFSET apply per shard and
                    // the merged list is not reordered; with four shards and LIMIT 20, up to 80
                    // rows can come back. GetRawRows returns Groups table rows instead of
                    // ExperimentDetails.
                    for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                    {
                        if (m.GetRawRows)
                        {
                            if (m.RawReturnedRows == null)
                                m.RawReturnedRows = new List<GroupsTableRow>();
                            m.RawReturnedRows.AddRange(DataStorage_PCL.DataStorage.GroupsTableOperations[i].Search(sqlString, new object[0]));
                        }
                        else
                        {
                            if (m.ReturnedRows == null)
                                m.ReturnedRows = new List<ExperimentDetails>();
                            m.ReturnedRows.AddRange(DataStorage_PCL.DataStorage.GroupTableOperations[i].Search(sqlString, new object[0]));
                        }
                    }
                    
                    m.Mode = Mode.Processed;
                    _dataStorageMode.Publish(m);
                }
            }
        }


        /// <summary>
        /// Publishes the searchable app types of every shard for the search dialog.
        /// </summary>
        private void SearchDialogGroupQueryDtoListenerHandler(GroupQueryDto m)
        {
            // Takes the original message rather than a clone, and clones it once per shard below.
            if (m == null)
            {
                return;
            }
            if (m.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage))
            {
                return;
            }

            // Only searchable app type requests are answered; any other SearchDialog group query
            // gets no reply.
            if (m.GetSearchableAppTypesOnly)
            {
                string sqlString;
                for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
                {
                    // Each shard's result goes out as its own Processed message holding only that
                    // shard's types.
                    var shardResult = m.CloneJson();
                    if (shardResult.StartDate != -1)
                    {
                        sqlString = "SELECT group_concat(AppTypeSearchable,'|') FROM Measurement WHERE DateTime > " + shardResult.StartDate + " AND DateTime < " + shardResult.EndDate;
                    }
                    else
                    {
                        sqlString = "SELECT group_concat(AppTypeSearchable,'|') FROM Measurement";
                    }
                    var appTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetSearchableAppTypes(sqlString);

                    if (appTypes != null)
                    {
                        if (shardResult.AppTypes == null)
                            shardResult.AppTypes = new List<string>();
                        shardResult.AppTypes.AddRange(appTypes);
                    }
                    var appMajorTypes = DataStorage_PCL.DataStorage.GroupTableOperations[i].GetAppMajorTypes(sqlString);
                    if (appMajorTypes != null)
                    {
                        if (shardResult.AppMajorTypes == null)
                            shardResult.AppMajorTypes = new List<string>();
                        shardResult.AppMajorTypes.AddRange(appMajorTypes);
                    }


                    shardResult.Mode = Mode.Processed;
                    _dataStorageMode.Publish(shardResult);
                }

            }
        }
        #region Helper Methods for Query Dtos
        /// <summary>
        /// Doubles single quotes so a value stays inside a quoted SQL literal; O'Neil becomes
        /// O''Neil. Null passes through, and concatenating null adds nothing, so the literal
        /// becomes empty.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Changes the concentration in the workflow arguments of one measurement in the given
        /// shard. Only measurements whose replicategroupid equals replicateId and that already have
        /// a concentration entry are rewritten; all others are left unchanged.
        /// </summary>
        private void UpdateWorkflowArgsConcentration(string MeasurementID, string replicateId, string newconcentration, int index)
        {
            // Note that the _id is measurement id
            var qry = "SELECT * from Measurement WHERE _id='" + MeasurementID + "'";
            var measurementrows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[index].Search(qry, new object[0]);
            foreach (var measurementrow in measurementrows)
            {
                if (measurementrow.Blob.ContainsKey("WorkflowArgs"))
                {
                    var workflowArgsString = (string)measurementrow.Blob["WorkflowArgs"];
                    var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workflowArgsString);
                    if (workflowArgs != null)
                    {
                        if (workflowArgs.ContainsKey("replicategroupid"))
                        {
                            if (workflowArgs["replicategroupid"] == replicateId)
                            {
                                if (workflowArgs.ContainsKey("concentration"))
                                {
                                    workflowArgs["concentration"] = newconcentration;
                                    measurementrow.Blob["WorkflowArgs"] = TypeSerializer.SerializeToString(workflowArgs);
                                    // Now update the measurement so that workflow args shows the correct concentration
                                    DataStorage_PCL.DataStorage.MeasurementInfoOperations[index].Update(measurementrow);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the filtered experiment list query for the paged list branch. It keeps Sample and
        /// Standard rows and applies an inclusive tick range only when StartDate is non-negative.
        /// It filters apps and tags the same way as GetSQLForExperimentQueryInRange, and ends with
        /// newest-first order, LIMIT and OFFSET.
        /// </summary>
        private string GetSearchSQL(int Offset, int Limit,long StartDate,long EndDate, List<string> AppFilterList, List<string> TagFilterList)
        {
            // Note that the app and tag are searched in the tags table. This table is joined to measurement
            // table and searched using the measurementId to get the ExperimentId
            var sqlString = new StringBuilder();
            if(StartDate < 0)
            {
                // _id is qualified as Measurement._id so it names the measurement's id in the join
                // with Tags.
                sqlString.Append("SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,Measurement._id,ExperimentName,BenchSerialNumber ");
                sqlString.Append("FROM Measurement LEFT JOIN Tags ON Tags.MeasurementId=Measurement._id WHERE (MeasurementType='Sample' OR MeasurementType='Standard')");
            } 
            else
            {
                sqlString.Append("SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,Measurement._id,ExperimentName,BenchSerialNumber ");
                sqlString.Append("FROM Measurement LEFT JOIN Tags ON Tags.MeasurementId=Measurement._id WHERE (MeasurementType='Sample' OR MeasurementType='Standard') ");
                sqlString.Append("AND DateTime >= "+StartDate + " AND DateTime <= " + EndDate);
            }
            if (AppFilterList != null && AppFilterList.Count > 0)
            {
                // When filtering by app make AND OR between hte various app types
                sqlString.Append(" AND (");
                foreach (var atype in AppFilterList)
                {
                    sqlString.Append("AppTypeSearchable LIKE '%" + EscapeSqlValue(atype) + "%' OR ");
                }
                sqlString.Remove(sqlString.Length - 4, 4);
                sqlString.Append(")");
            }
            if (TagFilterList != null && TagFilterList.Count > 0)
            {
                // When filtering by tag make AND between hte various app types
                sqlString.Append(" AND (");
                foreach (var tag in TagFilterList)
                {
                    sqlString.Append("Tags LIKE '%" + EscapeSqlValue(tag) + "%' AND ");
                }
                sqlString.Remove(sqlString.Length - 5, 5);
                sqlString.Append(")");
            }
            // Limit and Offset are appended as given. Callers reach this only with a non-negative
            // Offset and a non-negative Limit, and with a positive Limit when there is no start
            // date.
            sqlString.Append(" GROUP BY ExperimentId ORDER BY DateTime DESC LIMIT "+Limit.ToString() + " OFFSET " + Offset.ToString());
            return sqlString.ToString();
        }

        /// <summary>
        /// Builds the built-in dye list from parallel arrays, where entry i of each array belongs
        /// to names[i]. The loop runs names.Length (11) times, so every array needs at least that
        /// many entries; the unit array has one more, which is not read. Each dye is locked,
        /// visible and marked Add, so GroupDtoListenerHandler inserts it as a new row. The first
        /// entry is the None dye whose name GetDyesOnly replaces.
        /// </summary>
        private List<DyeInfo> GetSystemDyes()
        {
            // Dye name and wavelength for various dye types are hardcoded since they are not setup on UI
            string[] names = { "None", "Cy3", "Cy5", "Alexa Fluor 488", "Alexa Fluor 546", "Alexa Fluor 555", "Alexa Fluor 594", "Alexa Fluor 647", "Alexa Fluor 660", "Cy3.5", "Cy5.5" };
            string[] coefficient = { "0", "1.5E+5", "2.5E+5", "7.1E+4", "1.04E+5", "1.5E+5", "7.3E+4", "2.39E+5", "1.32E+5", "1.5E+5", "2.5E+5" };
            int[] wavelength = { 0, 550, 650, 495, 556, 555, 590, 650, 663, 581, 675 };
            double[] corrections260 = { 0, 0.04, 0, 0.3, 0.21, 0.04, 0.43, 0, 0, 0.08, 0.05 };
            double[] corrections280 = { 0, 0.05, 0.05, 0.11, 0.12, 0.08, 0.56, 0.03, 0.1, 0.24, 0.18 };
            string[] unit = { "µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" ,"µM" };
            var systemDyes = new List<DyeInfo>();
            for (int i = 0; i < names.Length; i++)
            {
                var newdye = new DyeInfo() { Name = names[i] };
                double d;
                // Coefficients are parsed with the invariant culture so the exponent form reads
                // the same in every locale; a failed parse leaves 0.
                double.TryParse(coefficient[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                newdye.Coefficient = d;
                newdye.Wavelength = wavelength[i];
                newdye.Correction260 = corrections260[i];
                newdye.Correction280 = corrections280[i];
                newdye.Locked = true;
                newdye.IsVisible = true;
                newdye.Unit = unit[i];
                newdye.DyeOperation = DyeOperationEnum.Add;
                systemDyes.Add(newdye);
            }
            return systemDyes;
        }
        #endregion
        /// <summary>
        /// Stores experiment settings in shard 0. Settings that carry a serialnumber go to a device
        /// row whose AppType column holds that serial number, updated if present and added
        /// otherwise. Settings without one go to the general row.
        /// </summary>
        private void ExperimentSetupDtoListenerHandler(ExperimentSetupDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed) return;
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }

            ExperimentSetupTableOps[] ops = DataStorage_PCL.DataStorage.ExperimentSetupTableOperations;
            if (m.Settings != null && m.Settings.ContainsKey("serialnumber"))//for differnt device store resepective device settings
            {
                var serialNo = m.Settings["serialnumber"].ToString();
                var rows = ops[0].Search("SELECT * FROM ExperimentSetup WHERE AppType='" + EscapeSqlValue(serialNo) + "'", new object[0]);
                if (rows != null && rows.Count > 0)
                {
                    rows[0].BlobData = m.Settings;
                    ops[0].Update(rows[0]);
                }
                else
                {
                    var dbrow = new ExperimentSetupTableRow
                    {
                        BlobData = m.Settings,
                        AppType=serialNo
                    };
                    ops[0].Write(dbrow);
                }

            }
            else
            {
                // We only store one row of the Experiment Setup with no devices since we are o.k with the general defaults.
                var oldrows = DataStorage_PCL.DataStorage.ExperimentSetupTableOperations[0].Read(1);

                // Only the first row returned by Read(1) is examined. It is overwritten only when
                // its AppType is null, meaning it is the general row; if that first row is a
                // device row, nothing is written. A new general row is added only when the table
                // is empty.
                if (oldrows != null && oldrows.Count > 0)
                {
                    // Overwrite the earlier values since we allow user to change them

                    if (oldrows[0].AppType == null)// this is for the general not device specific
                    {
                        oldrows[0].BlobData = m.Settings;
                        ops[0].Update(oldrows[0]);
                    }
                }
                else
                {
                    var dbrow = new ExperimentSetupTableRow
                    {
                        BlobData = m.Settings
                    };
                    ops[0].Write(dbrow);

                }
            }
            // The reply is published whichever branch ran, including when nothing was written.
            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        /// <summary>
        /// Returns the device settings for a serial number, falling back to the general row, or the
        /// general row when no serial number is given. The fallback reads only the first row, so
        /// Settings stays as received when that row is a device row or the table is empty.
        /// </summary>
        private void ExperimentSetupQueryDtoListenerHandler(ExperimentSetupQueryDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }
            // if the query sent has device name associated then it is device specific

            if (m.Settings != null && m.Settings.ContainsKey("serialnumber"))
            {
                var serialnumber = m.Settings["serialnumber"].ToString();
                var rows = DataStorage_PCL.DataStorage.ExperimentSetupTableOperations[0].Search(
                    "SELECT * FROM ExperimentSetup WHERE AppType='" + EscapeSqlValue(serialnumber) + "'"
                    , new object[0]);

                if (rows != null && rows.Count > 0)
                {
                    m.Settings = rows[0].BlobData;
                }
                else
                {
                    // if setup is not available for the above device return general setup saved for all device
                    rows = DataStorage_PCL.DataStorage.ExperimentSetupTableOperations[0].Read(1);
                    if (rows != null && rows.Count > 0)
                    {
                        if (rows[0].AppType == null)// this is for the general not device specific
                        {
                            m.Settings = rows[0].BlobData;
                        }
                    }
                }
            }
            else
            {
                var rows = DataStorage_PCL.DataStorage.ExperimentSetupTableOperations[0].Read(1);
                if (rows != null && rows.Count > 0)
                {
                    if (rows[0].AppType == null)// this is for the general not device specific
                    {
                        m.Settings = rows[0].BlobData;
                    }
                }
            }
            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        /// <summary>
        /// Update Tags from the ReviewResults Dialog
        /// </summary>
        /// <param name="dto"></param>
        private void UpdateTagsDtoListenerHandler(UpdateTagsDto dto)
        {
            // Replaces the tag string of every measurement in an experiment. With a null Tags list
            // nothing is stored, but the reply and the UpdateTags notification are still
            // published.
            if (dto.Mode != Mode.ToBeProcessed) return;
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }

            int dbindex = 0;
            if (temp.Tags != null)
            {
                // First we need to get the MeasurementId by searching the Measurement table with the experimentid
                var expid = temp.ExperimentId.ToString();
                // Guid.ToString never returns an empty string, so the hash is always computed
                // here, even for Guid.Empty.
                if (!string.IsNullOrEmpty(expid))
                    dbindex = _hashGenerator.CalculateHash(expid);

                MeasurementTableOps[] ops = DataStorage_PCL.DataStorage.MeasurementInfoOperations;
                var rows = ops[dbindex].Search("SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,_id,ExperimentName,BenchSerialNumber FROM Measurement WHERE ExperimentId='" + expid + "'", new object[0]);
                foreach (MeasurementTableRow row in rows)
                {

                    TagTableOps[] tagOps = DataStorage_PCL.DataStorage.TagInfoOperations;
                    var tagRows = tagOps[dbindex].Search("SELECT * FROM Tags WHERE MeasurementId='" + row.Id.ToString() + "'", new object[0]);


                    // Modify and write back the measurement
                    if (temp.Tags.Count != 0)
                    {
                        foreach (var tagRow in tagRows)
                        {
                            // Every tag row of the measurement gets the list joined with |, so OD
                            // and week become OD|week. An empty list stores null instead.
                            tagRow.Tags = string.Join("|", temp.Tags);
                            tagOps[dbindex].Update(tagRow);
                        }
                    }
                    else
                    {
                        foreach (var tagRow in tagRows)
                        {
                            tagRow.Tags = null;
                            tagOps[dbindex].Update(tagRow);
                        }
                    }

                }
            }

            temp.Mode = Mode.Processed;
            _dataStorageMode.Publish(temp);
            _dataStorageMode.Publish(new NewDataDto { ActionName = "UpdateTags", ExperimentId = temp.ExperimentId, MeasurementId = Guid.Empty });
        }

        /// <summary>
        /// Update ExperimentName from the ReviewResults Dialog
        /// </summary>
        private void UpdateExperimentNameDtoListenerHandler(UpdateExperimentNameDto dto)
        {
            // An empty new name ends handling with no reply or notification. Otherwise the rename
            // is passed to the hashed shard's UpdateExperimentName, then a reply and a
            // notification carrying the new name are published.
            if (dto.Mode != Mode.ToBeProcessed) return;
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(temp.NewExperimentName))
            {
                var expid = temp.ExperimentId.ToString();

                int dbindex = 0;
                if (!string.IsNullOrEmpty(expid))
                    dbindex = _hashGenerator.CalculateHash(expid);

                MeasurementTableOps[] ops = DataStorage_PCL.DataStorage.MeasurementInfoOperations;
                ops[dbindex].UpdateExperimentName(expid, temp.NewExperimentName);
                temp.Mode = Mode.Processed;
                _dataStorageMode.Publish(temp);
                _dataStorageMode.Publish(new NewDataDto { ActionName = "UpdateExperimentName", ExperimentName = temp.NewExperimentName, ExperimentId = temp.ExperimentId, MeasurementId = Guid.Empty });
            }
        }

        /// <summary>
        /// Stores group data. A non-empty dye list is handled first, otherwise a non-empty protein
        /// list, otherwise the GroupType decides. Dyes and proteins always use shard 0.
        /// </summary>
        private void GroupDtoListenerHandler(GroupDto dto)
        {
            if (dto.Mode != Mode.ToBeProcessed) return;
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }
            int dbindex = 0;
            if (temp.ExperimentId != Guid.Empty)
            {
                var expId = temp.ExperimentId.ToString();
                if (!string.IsNullOrEmpty(expId))
                    dbindex = _hashGenerator.CalculateHash(expId);
            }
            if (temp.DyeList != null && temp.DyeList.Count > 0)
            {
                foreach (DyeInfo DyeInfo in temp.DyeList)
                {
                    // Entries with a stored id and an operation other than Add are looked up by
                    // GroupData id. Update overwrites the JSON blob with the entry, and Delete
                    // removes the GroupData row and the first Groups row pointing at it.
                    if (DyeInfo.DyeOperation != DyeOperationEnum.Add && DyeInfo.DyeId != Guid.Empty)
                    {
                        var qry = "SELECT * FROM GroupData WHERE GroupData._id = '" + DyeInfo.DyeId.ToString() + "'";
                        GroupDataTableOps[] grpDataOps = DataStorage_PCL.DataStorage.GroupDataTableOperations;
                        var rows = grpDataOps[0].Search(qry, new object[0]);
                        if (rows != null && rows.Count > 0)
                        {
                            var dbRow = rows[0];
                            if (DyeInfo.DyeOperation == DyeOperationEnum.Update)
                            {
                                dbRow.BlobData = JsonSerializer.SerializeToString(DyeInfo);
                                grpDataOps[0].Update(dbRow);
                            }
                            if (DyeInfo.DyeOperation == DyeOperationEnum.Delete)
                            {
                                grpDataOps[0].Delete(dbRow);

                                qry = "SELECT * FROM Groups WHERE GroupDataId='" + DyeInfo.DyeId.ToString() + "'";
                                var groupRows = DataStorage_PCL.DataStorage.GroupsTableOperations[0].Search(qry, new object[0]);
                                if (groupRows != null && groupRows.Count > 0)
                                {
                                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Delete(groupRows[0]);
                                }
                            }
                        }
                    }

                    // Only Add entries go on to insertion.
                    if (DyeInfo.DyeOperation != DyeOperationEnum.Add)
                        continue;

                    var grpDataRow = new GroupDataTableRow();
                    // The operation is reset to None before serializing so the stored blob does
                    // not say Add. This changes the clone's entry, not the incoming message.
                    DyeInfo.DyeOperation = DyeOperationEnum.None;
                    grpDataRow.BlobData = JsonSerializer.SerializeToString(DyeInfo);
                    // The GroupData row is written first so its Id can be linked from the new
                    // Groups row, whose key is DYE/ plus the dye name.
                    DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Write(grpDataRow);

                    var gr = new GroupsTableRow
                    {
                        GroupDataId = grpDataRow.Id,
                        GroupKey = "DYE/" + DyeInfo.Name
                    };
                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Write(gr);
                }

                temp.Mode = Mode.Processed;
                _dataStorageMode.Publish(temp);
            }

            else if (temp.ProteinList != null && temp.ProteinList.Count > 0)
            {
                foreach (ProteinType ProteinType in temp.ProteinList)
                {
                    // Proteins follow the same update, delete and add steps as dyes, with PROTEIN/
                    // plus the protein name as the group key.
                    if (ProteinType.proteinOperation != ProteinOperationEnum.Add && ProteinType.proteinTypeId != Guid.Empty)
                    {
                        var proteinTypeId = ProteinType.proteinTypeId.ToString();
                        var qry = "SELECT * FROM GroupData WHERE GroupData._id = '" + proteinTypeId + "'";
                        GroupDataTableOps[] grpDataOps = DataStorage_PCL.DataStorage.GroupDataTableOperations;
                        var rows = grpDataOps[0].Search(qry, new object[0]);
                        if (rows != null && rows.Count > 0)
                        {
                            var dbRow = rows[0];
                            if (ProteinType.proteinOperation == ProteinOperationEnum.Update)
                            {
                                dbRow.BlobData = JsonSerializer.SerializeToString(ProteinType);
                                grpDataOps[0].Update(dbRow);
                            }
                            if (ProteinType.proteinOperation == ProteinOperationEnum.Delete)
                            {
                                grpDataOps[0].Delete(dbRow);

                                qry = "SELECT * FROM Groups WHERE GroupDataId='" + proteinTypeId + "'";
                                var groupRows = DataStorage_PCL.DataStorage.GroupsTableOperations[0].Search(qry, new object[0]);
                                if (groupRows != null && groupRows.Count > 0)
                                {
                                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Delete(groupRows[0]);
                                }
                            }
                        }
                    }

                    if ((ProteinType.proteinOperation != ProteinOperationEnum.Add))
                        continue;

                    var grpDataRow = new GroupDataTableRow();
                    ProteinType.proteinOperation = ProteinOperationEnum.None;
                    grpDataRow.BlobData = JsonSerializer.SerializeToString(ProteinType);
                    DataStorage_PCL.DataStorage.GroupDataTableOperations[0].Write(grpDataRow);

                    var gr = new GroupsTableRow
                    {
                        GroupDataId = grpDataRow.Id,
                        GroupKey = "PROTEIN/" + ProteinType.proteinName
                    };
                    DataStorage_PCL.DataStorage.GroupsTableOperations[0].Write(gr);
                }

                temp.Mode = Mode.Processed;
                _dataStorageMode.Publish(temp);
            }
            else
            {
                // Each GroupType is compared on its own, and only one can match. REPLICATE always
                // writes a new Groups row with no GroupData on the hashed shard, without checking
                // for an existing row.
                if (temp.GroupType == "REPLICATE")
                {
                    var dbindexreplicate = dbindex;
                    //  Replicate can be searched foor and used in local experiments. Thus we need to update the 
                    // group data as well as the all ids even when the 

                    GroupsTableOps[] groupOps = DataStorage_PCL.DataStorage.GroupsTableOperations;
                    var replicategrow = new GroupsTableRow
                    {
                        GroupDataId = Guid.Empty,
                        GroupId = temp.GroupIdGuid,
                        GroupKey = temp.GroupType,
                        MeasurementId = temp.MeasurementId
                    };
                    groupOps[dbindexreplicate].Write(replicategrow);

                }
                // STANDARD reuses the GroupData already joined to a STANDARD group with this id on
                // the hashed shard, or writes a new one. Passing null group rows makes
                // AddGroupDataAndGroup add a new Groups row on every call, so each standard
                // measurement links to the shared GroupData.
                if (temp.GroupType == "STANDARD")
                {
                    var dbindexstd = dbindex;
                    var qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='STANDARD' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexstd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(grows, null, temp, dbindexstd);
                }
                if (temp.GroupType == "CUSTOMMETHODWITHFORMULA")
                {
                    // A download-to-instrument message in read-write mode ends handling here with
                    // no reply. Otherwise the method is upserted in shard 0, with both the
                    // existing Groups row and the joined GroupData row looked up by group id.
                    if (temp.IsDownloadToInstrument && (_dataStorageMode.State == DataStorageMode.ModeState.ReadWriteDataStorage))
                        return;
                    var dbindexCustomMethd = 0;
                    var qry = "SELECT * FROM Groups WHERE Groups.GroupId='" + temp.GroupIdGuid + "'";
                    IReadOnlyList<GroupsTableRow> grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindexCustomMethd].Search(qry, new object[0]);
                    qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='CUSTOMMETHODWITHFORMULA' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexCustomMethd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(groupDataRows, grows, temp, dbindexCustomMethd);
                }
                if (temp.GroupType == "CUSTOMMETHODWITHSTANDARD")
                {
                    if (temp.IsDownloadToInstrument && (_dataStorageMode.State == DataStorageMode.ModeState.ReadWriteDataStorage))
                        return;
                    var dbindexCustomMethd = 0;
                    var qry = "SELECT * FROM Groups WHERE Groups.GroupId='" + temp.GroupIdGuid + "'";
                    IReadOnlyList<GroupsTableRow> grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindexCustomMethd].Search(qry, new object[0]);
                    qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='CUSTOMMETHODWITHSTANDARD' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexCustomMethd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(groupDataRows, grows, temp, dbindexCustomMethd);
                }
                if (temp.GroupType == "CHEMOMETRICMETHOD")
                {
                    if (temp.IsDownloadToInstrument && (_dataStorageMode.State == DataStorageMode.ModeState.ReadWriteDataStorage))
                        return;
                    var dbindexChemoMethd = 0;
                    var qry = "SELECT * FROM Groups WHERE Groups.GroupId='" + temp.GroupIdGuid + "'";
                    IReadOnlyList<GroupsTableRow> grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindexChemoMethd].Search(qry, new object[0]);
                    qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='CHEMOMETRICMETHOD' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexChemoMethd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(groupDataRows, grows, temp, dbindexChemoMethd);
                }

                else if (temp.GroupType == "DIAGNOSTICSPV")
                {
                    // Diagnostics and UVVIS groups use the hashed shard and, like STANDARD, always
                    // add a Groups row while sharing one GroupData row per group id.
                    var dbindexstd = dbindex;
                    var qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='DIAGNOSTICSPV' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexstd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(grows, null, temp, dbindexstd);
                }
                else if (temp.GroupType == "DIAGNOSTICSINTENSITY")
                {
                    var dbindexstd = dbindex;
                    var qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='DIAGNOSTICSINTENSITY' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexstd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(grows, null, temp, dbindexstd);
                }
                else if (temp.GroupType == "UVVIS")
                {
                    var dbindexstd = dbindex;
                    var qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='UVVIS' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexstd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(grows, null, temp, dbindexstd);
                }
                else if (temp.GroupType == "KINETICS")
                {
                    // Kinetics methods are upserted in shard 0 like the custom methods, but
                    // without the download-to-instrument check.
                    var dbindexKineticsMethd = 0;

                    var qry = "SELECT * FROM Groups WHERE Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var grows = DataStorage_PCL.DataStorage.GroupsTableOperations[dbindexKineticsMethd].Search(qry, new object[0]);

                    qry = "SELECT GroupData._id,GroupData.BlobData FROM GroupData JOIN Groups ON GroupData._id = Groups.GroupDataId AND Groups.GroupKey='KINETICS' AND Groups.GroupId='" + temp.GroupIdGuid + "'";
                    var groupDataRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindexKineticsMethd].Search(qry, new object[0]);
                    AddGroupDataAndGroup(groupDataRows, grows, temp, dbindexKineticsMethd);

                }
                // Reached by every GroupType path except the early returns above, so an unknown
                // type still gets a Processed reply.
                temp.Mode = Mode.Processed;
                _dataStorageMode.Publish(temp);
            }
        }

        /// <summary>
        /// This is a generic method that handles all group types.
        /// </summary>
        private void AddGroupDataAndGroup(IReadOnlyList<GroupDataTableRow> rows, IReadOnlyList<GroupsTableRow> grouprows, GroupDto queryDto, int index)
        {
            // Upserts one GroupData row and one Groups row on the given shard. An existing
            // GroupData row is reused and overwritten only when the DTO's GroupData is non-empty;
            // otherwise a new row holding the serialized GroupData is written, even if that data
            // is empty. queryDto.GroupData must be non-null when a row exists, because its Count
            // is read.
            GroupDataTableRow groupDataRow;
            if (rows != null && rows.Count > 0)
            {
                groupDataRow = rows[0];
                if (queryDto.GroupData.Count > 0)
                {

                    groupDataRow.BlobData = JsonSerializer.SerializeToString(queryDto.GroupData);
                    DataStorage_PCL.DataStorage.GroupDataTableOperations[index].Update(groupDataRow);
                }
            }
            else
            {
                groupDataRow = new GroupDataTableRow
                {
                    BlobData = JsonSerializer.SerializeToString(queryDto.GroupData)
                };
                DataStorage_PCL.DataStorage.GroupDataTableOperations[index].Write(groupDataRow);
            }

            // With existing group rows, only the first one's ItemSpecificData is updated and its
            // links stay as they were. Otherwise a new Groups row links the DTO's group id, type
            // and measurement to the GroupData row chosen above.
            if (grouprows != null && grouprows.Count > 0)
            {
                var row = grouprows[0];
                row.ItemSpecificData = queryDto.ItemSpecificData;
                DataStorage_PCL.DataStorage.GroupsTableOperations[index].Update(row);
            }
            else
            {
                var row = new GroupsTableRow
                {
                    GroupId = queryDto.GroupIdGuid,
                    GroupKey = queryDto.GroupType,
                    MeasurementId = queryDto.MeasurementId,
                    ItemSpecificData = queryDto.ItemSpecificData,
                    GroupDataId = groupDataRow.Id
                };
                DataStorage_PCL.DataStorage.GroupsTableOperations[index].Write(row);
            }
        }

        private void StandardGroupIdRequestDtoListenerHandler(StandardGroupIdRequestDto sgidDto)
        {
            // Answers with a newly generated standard group id in a fresh DTO, so nothing from the
            // request is echoed back. This request is skipped in write-only mode.
            if (sgidDto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;
            var newSgidDto = new StandardGroupIdRequestDto()
            {
                Mode = Mode.Processed,
                StandardGroupId = Guid.NewGuid()
            };
            _dataStorageMode.Publish(newSgidDto);
        }

        private void ReplicateGroupIdRequestDtoListenerHandler(ReplicateGroupIdRequestDto rgidDto)
        {
            // Same as the standard request but for replicate ids, and it also answers in
            // write-only mode.
            if (rgidDto.Mode != Mode.ToBeProcessed) return;
            var newRgidDto = new ReplicateGroupIdRequestDto()
            {
                Mode = Mode.Processed,
                ReplicateGroupId = Guid.NewGuid()
            };
            _dataStorageMode.Publish(newRgidDto);
        }

        private void DeleteExperimentDtoListenerHandler(DeleteExperimentDto dto)
        {
            // An empty ExperimentId means a filtered mass delete; otherwise one experiment is
            // deleted. Both paths end with a reply and a DeleteExperiment notification, which
            // carries an empty id after a mass delete.
            if (dto.Mode != Mode.ToBeProcessed) return;
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }
            if(temp.ExperimentId == Guid.Empty)
            {
                // Perform a mass delete
                MassExperimentDelete(temp);    
            }
            else
            {
                var expid = temp.ExperimentId.ToString();
                DeleteExperiment(expid);
            }

            temp.Mode = Mode.Processed;
            _dataStorageMode.Publish(temp);
            _dataStorageMode.Publish(new NewDataDto { ActionName = "DeleteExperiment", ExperimentId = temp.ExperimentId, MeasurementId = Guid.Empty });
        }
        /// <summary>
        /// Finds the experiments matching the date range and the app and tag filters across all
        /// shards, minus the excluded ids. It then deletes them inside transactions opened on every
        /// shard. Any exception rolls back every shard and is rethrown to the caller.
        /// </summary>
        private void MassExperimentDelete(DeleteExperimentDto dto)
        {
            // Ensure  the full Tick range is used
            if (dto.EndDate == DateTime.MaxValue.Ticks)
                dto.StartDate = 0;

            string sqlString;

                sqlString = "SELECT ExperimentId,BlankId,AppType,AppTypeSearchable,DateTime,MeasurementType,Measurement._id,ExperimentName,BenchSerialNumber ";
                sqlString += "FROM Measurement LEFT JOIN Tags ON Tags.MeasurementId=Measurement._id WHERE";

                // Both tick bounds are inclusive. When EndDate is the largest tick value,
                // StartDate has just been reset to 0, so the range covers all times.
                sqlString += " (DateTime >= " + dto.StartDate.ToString() + " AND DateTime <= " + dto.EndDate.ToString() + ")";

            if (dto.AppFilterList != null && dto.AppFilterList.Count > 0)
            {
                // When filtering by app make AND OR between hte various app types
                sqlString += " AND (";
                foreach (var atype in dto.AppFilterList)
                {
                    sqlString += "AppTypeSearchable LIKE '%" + EscapeSqlValue(atype) + "%' OR ";
                }
                sqlString = sqlString.Remove(sqlString.Length - 4, 4);
                sqlString += ")";
            }
            if (dto.TagFilterList != null && dto.TagFilterList.Count > 0)
            {
                // When filtering by tag make AND between hte various app types
                sqlString += " AND (";
                foreach (var tag in dto.TagFilterList)
                {
                    sqlString += "Tags LIKE '%" + EscapeSqlValue(tag) + "%' AND ";
                }
                sqlString = sqlString.Remove(sqlString.Length - 5, 5);
                sqlString += ")";
            }

            // Exclude the experiments, when deleting all deselect the choosen exp filter
            if (dto.ExcludedExperiments != null && dto.ExcludedExperiments.Count > 0)
            {
                sqlString += " AND (";
                foreach (var expid in dto.ExcludedExperiments)
                {
                    // Each excluded experiment adds a not-equal test joined with AND. Two ids a
                    // and b give AND (ExperimentId != 'a' AND ExperimentId != 'b') once the
                    // trailing five characters are cut.
                    sqlString += "ExperimentId != '" + expid.ToString() + "' AND ";
                }
                sqlString = sqlString.Remove(sqlString.Length - 5, 5);
                sqlString += ")";
            }

            // Grouping by experiment gives one row per experiment per shard, and rows with an
            // empty experiment id are skipped below.
            sqlString += " GROUP BY ExperimentId";

            var expIds = new List<Guid>();
            for (int i = 0; i < DataStorage_PCL.DataStorage.ShardArraySize; ++i)
            {
                var rows = DataStorage_PCL.DataStorage.MeasurementInfoOperations[i].Search(sqlString, new object[0]);
                foreach (var row in rows)
                {
                    if (row.ExperimentId != Guid.Empty)
                        expIds.Add(row.ExperimentId);
                }
            }

            if (expIds.Count > 0)
            {
                try
                {
                    // Transactions start on every shard, not only those holding matches, because
                    // each DeleteExperiment call writes to whichever shard its id hashes to.
                    for (int j = 0; j < DataStorage_PCL.DataStorage.ShardArraySize; ++j)
                    {
                        DataStorage_PCL.DataStorage.DbRepository[j].Db.BeginTransaction();
                    }

                    foreach (var expid in expIds)
                    {
                        DeleteExperiment(expid.ToString());
                    }

                    for (int j = 0; j < DataStorage_PCL.DataStorage.ShardArraySize; ++j)
                    {
                        DataStorage_PCL.DataStorage.DbRepository[j].Db.Commit();
                    }
                }
                catch (Exception)
                {
                    // Rollback runs on every shard and the exception is rethrown, so
                    // DeleteExperimentDtoListenerHandler publishes no reply or notification.
                    for (int j = 0; j < DataStorage_PCL.DataStorage.ShardArraySize; ++j)
                    {
                        DataStorage_PCL.DataStorage.DbRepository[j].Db.Rollback();
                    }
                    throw;
                }
            }

        }
        private void InternalDeleteExperimentDtoListenerHandler(InternalDeleteExperimentDto dto)
        {
            // Deletes one experiment without publishing a reply or notification.
            if (dto.Mode != Mode.ToBeProcessed) return;
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }
            var expid = temp.ExperimentId.ToString();
            DeleteExperiment(expid);
        }

        /// <summary>
        /// Removes an experiment's rows from its hashed shard with four DELETE statements run
        /// through Search. Tags, GroupData and Groups are deleted before Measurement because their
        /// subqueries find rows through the experiment's measurement ids. GroupData is deleted
        /// before Groups because it is found through the Groups rows, and every GroupData row
        /// linked from those Groups rows is removed.
        /// </summary>
        private void DeleteExperiment(string expid)
        {
            var hashId = _hashGenerator.CalculateHash(expid);
            var sqlString = "DELETE FROM Tags WHERE MeasurementId IN (SELECT _id FROM Measurement WHERE ExperimentId='" + expid + "')";
            DataStorage_PCL.DataStorage.TagInfoOperations[hashId].Search(sqlString, new object[0]);

            sqlString = "DELETE FROM GroupData WHERE _id IN (SELECT GroupDataId FROM Groups WHERE MeasurementId IN (SELECT _id FROM Measurement WHERE ExperimentId='" + expid + "'))";
            DataStorage_PCL.DataStorage.GroupDataTableOperations[hashId].Search(sqlString, new object[0]);

            sqlString = "DELETE FROM Groups WHERE MeasurementId IN (SELECT _id FROM Measurement WHERE ExperimentId='" + expid + "')";
            DataStorage_PCL.DataStorage.GroupsTableOperations[hashId].Search(sqlString, new object[0]);

            sqlString = "DELETE FROM Measurement WHERE _id IN (SELECT _id FROM Measurement WHERE ExperimentId='" + expid + "')";
            DataStorage_PCL.DataStorage.MeasurementInfoOperations[hashId].Search(sqlString, new object[0]);

        }

        private void GroupDataQueryDtoListenerHandler(GroupDataQueryDto dto)
        {
            // Runs the caller's SQL against shard 0's GroupData table. With no SQL, returnedRows
            // stays as received and the reply is still sent.
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }
            // There is no ExperimentId for this table
            int dbindex = 0;
            if (!string.IsNullOrEmpty(m.SQLString))
            {
                m.returnedRows = DataStorage_PCL.DataStorage.GroupDataTableOperations[dbindex].Search(m.SQLString, new object[0]);
            }
            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        private void VersionQueryDtoListenerHandler(VersionQueryDto dto)
        {
            // Runs the caller's SQL against the version table in shard 0. An empty string skips
            // the query, but a reply is still sent.
            if (dto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;
            var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(m.SQLString))
            {
                m.returnedRows = DataStorage_PCL.DataStorage.VersionTableOperations[0].Search(m.SQLString, new object[0]);
            }
            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
        }

        /// <summary>
        /// RenameData form the ReviewResults Dialog
        /// </summary>
        /// <param name="dto"></param>
        private void RenameDataDtoListenerHandler(RenameDataDto dto)
        {
            // Renames by id across every shard. In each shard, ItemId is first tried as a
            // measurement id; if no row matches there, it is tried as a group id and every
            // measurement in that group is renamed. A reply and a RenameData notification follow,
            // even when nothing matched.
            if (dto.Mode != Mode.ToBeProcessed) return;
             var m = dto.CloneJson();
            if (m == null)
            {
                return;
            }
            int dbindex = 0;
            // Search all shards
            for (dbindex = 0; dbindex < DataStorage_PCL.DataStorage.ShardArraySize; ++dbindex)
            {
                var measurementId = m.ItemId;
                MeasurementTableOps[] ops=DataStorage_PCL.DataStorage.MeasurementInfoOperations;
                var rows = ops[dbindex].Search("SELECT * FROM Measurement WHERE _id='" + measurementId.ToString() + "'", new object[0]);
              if (rows.Count > 0)
                {
                  foreach (var row in rows)
                    {
                        RenameMeasurement(row, m.NewName,dbindex);

                    }
                }
                else
                {
                    rows = ops[dbindex].Search("SELECT Measurement.*, Groups.MeasurementId,Groups.GroupId FROM Measurement JOIN Groups ON Groups.MeasurementId=Measurement._id WHERE Groups.GroupId='" + measurementId.ToString() + "'", new object[0]);
                    if(rows.Count > 0)
                    {
                        foreach (var row in rows)
                        {
                            RenameMeasurement(row, m.NewName, dbindex);
                        }
                    }
                }
            }
            m.Mode = Mode.Processed;
            _dataStorageMode.Publish(m);
            _dataStorageMode.Publish(new NewDataDto { ActionName = "RenameData", ExperimentId = Guid.Empty, MeasurementId = m.ItemId, MeasurementName=m.NewName });
        }

        private void RunSqlScriptDtoListenerHandler(RunSqlScriptDto runSqlScriptDto)
        {
            // Runs an SQL script file and is not gated by write-only mode. The mode is set to
            // Processed before reading, so the reply goes out on success and failure alike. The
            // file is read as UTF-8 and its comments are stripped, and RunScript's result becomes
            // ScriptStatus. On any exception an ExceptionDto is published first and ScriptStatus
            // is false.
            if (runSqlScriptDto.Mode != Mode.ToBeProcessed) return;
            var m = runSqlScriptDto.CloneJson();
            if (m == null)
            {
                return;
            }

            try
            {
                m.Mode = Mode.Processed;
                string sqlString = File.ReadAllText(m.ScriptFileToRun, System.Text.Encoding.UTF8);
                sqlString = DatabaseUtilities.StripComments(sqlString);
                m.ScriptStatus = DataStorage_PCL.DataStorage.RunScript(sqlString);

            }
            catch (Exception e)
            {
                _dataStorageMode.Publish(new ExceptionDto(e));
                m.Mode = Mode.Processed;
                m.ScriptStatus = false;
            }
            _dataStorageMode.Publish(m);

        }

        /// <summary>
        /// Runs the exporters on a clone of the request. ExportCustomMultiple repeats the export
        /// once per custom method id and merges the resulting SQL scripts.
        /// </summary>
        private void ExportDtoListenerHandler(ExportDto exportDto)
        {
            if (exportDto.Mode != Mode.ToBeProcessed || (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)) return;

            var temp = exportDto.CloneJson();
            if (temp == null)
            {
                return;
            }
            if (exportDto.Name == "ExportCustomMultiple")
            {
                List<string> allScripts = new List<string>();
                // The id list arrives in RequestParamaters as a TypeSerializer string of GUIDs.
                var guids = TypeSerializer.DeserializeFromString<IList<Guid>>(temp.RequestParamaters["CustomMethodIdList"].ToString());
                foreach (var id in guids)
                {
                    temp.RequestParamaters["CustomMethodId"] = id.ToString();
                    // Results are cleared before each run so scripts from the previous id are not
                    // collected again. The ExportCustomMethodSqlScript key is then read with the
                    // indexer, so the exporters must add it.
                    temp.ResultForEachExportType.Clear();

                    ExportController.CreateExporters(temp);
                    var scripts = temp.ResultForEachExportType["ExportCustomMethodSqlScript"];
                    if (scripts?.Count > 0)
                    {
                        foreach (var script in scripts)
                        {
                            allScripts.Add(script);
                        }
                    }
                }
                temp.ResultForEachExportType.Clear();
                // The final result holds only the merged script list, in id order.
                temp.ResultForEachExportType["ExportCustomMethodSqlScript"] = allScripts;
            }
            else
            {
                ExportController.CreateExporters(temp);
            }

            temp.Mode = Mode.Processed;
            _dataStorageMode.Publish(temp);


        }

        #region Custom methods

        /// <summary>
        /// Lists custom methods from shard 0. Each item's MethodDetails arrives as a TypeSerializer
        /// dictionary; the name is taken from it, and MethodDetails is replaced by the description
        /// or an empty string. IsValid is copied from the CustomMethod_Params entry of the
        /// parameters JSON when that entry parses.
        /// </summary>
        private void GetCustomMethodList(CustomMethodQueryDto dto)
        {
            // Reads the current singleton instead of using the field captured at construction.
            var DataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
            if (dto.Mode != Mode.ToBeProcessed || DataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage)

            {
                return;
            }
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }

            var list = DataStorage_PCL.DataStorage.GroupTableOperations[0].GetCustomMethods();
            foreach (var cmd in list)
            {
                var methodDataStringSplitDict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(cmd.MethodDetails);
                if (methodDataStringSplitDict.ContainsKey("MethodName")) cmd.MethodName = methodDataStringSplitDict["MethodName"];
                cmd.MethodDetails = methodDataStringSplitDict.ContainsKey("MethodDescription") ? methodDataStringSplitDict["MethodDescription"] : "";

                var methodDataDict = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(cmd.SerializedParametersInfo);
                if (methodDataDict.ContainsKey("CustomMethod_Params"))
                {
                    var serializedCustomParams = methodDataDict["CustomMethod_Params"] as string;
                    var cMethodParams = TypeSerializer.DeserializeFromString<CustomMethodParametersInfo>(serializedCustomParams);
                    if (cMethodParams != null)
                    {
                        cmd.IsValid = cMethodParams.IsValid;
                    }
                }
            }
            temp.CustomMethodList = list;
            temp.Mode = Mode.Processed;
            DataStorageMode.Publish(temp);
        }

        /// <summary>
        /// Runs only for chemometric methods. When no .qnt file named after the group id exists yet
        /// under the SD card's QuantMethods folder, it writes one using a quant method created by
        /// the framework's QuantFactory. Any exception is logged and otherwise ignored, so the
        /// listing continues.
        /// </summary>
        private void CreateChemoQuantMethods(CustomMethodDetails cmd)
        {
            if (cmd.MethodType.Contains("CHEMOMETRIC"))
            {
                var qntPath = Path.Combine(ZENVANIX.CommonUtilities.Utils.GetSDCardPath(), "Services", "backend", "QuantMethods", cmd.GroupId.ToString() + ".qnt");
                if (!File.Exists(qntPath))
                {
                    try
                    {
                        var methodDataDict = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(cmd.SerializedParametersInfo);
                        if (methodDataDict.ContainsKey("ChemometricMethod_Params"))
                        {
                            var serializedCustomParams = methodDataDict["ChemometricMethod_Params"] as string;
                            var cMethodParams = TypeSerializer.DeserializeFromString<ChemometricMethodParametersInfo>(serializedCustomParams);
                            var qMethod = Framework.QuantFactory.CreateMethod(QuantMethodEnum.TQAnalyst) as TQAnalystMethod;
                            var archiveFiles = new List<string>();
                            qMethod.WriteTQMethod(qMethod.QuantParameters, qntPath, ref archiveFiles);
                            System.Diagnostics.Debug.WriteLine("");
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Saves a Base64 quant file into a quantmethods folder under the common application data
        /// folder, creating the folder if needed. It acts only on Processed messages. A method id
        /// that resolves outside that folder ends handling with no file written. An existing file
        /// is deleted before decoding, and Convert.FromBase64String throws FormatException on
        /// invalid text outside the try; write errors are only logged.
        /// </summary>
        private void DownloadChemometricQuantMethodAndroid(ChemometricMethodDownloadDto dto)
        {
            var DataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
            if (dto.Mode != Mode.Processed) return;
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var appDataParentFolder = Path.Combine(appDataFolder, "Brimerel Scientific", "NanoDrop");
            var methodFolder = Path.Combine(appDataParentFolder, "quantmethods");
            if (!Directory.Exists(methodFolder))
            {
                Directory.CreateDirectory(methodFolder);
            }

            var qntPath = Path.Combine(methodFolder, dto.MethodID + ".qnt");
            if (!IsPathInsideFolder(methodFolder, qntPath))
            {
                return;
            }
            if (File.Exists(qntPath))
            {
                File.Delete(qntPath);
            }
            var fileData = System.Convert.FromBase64String(dto.Base64EncodedQuantFile);

            try
            {
                File.WriteAllBytes(qntPath, fileData);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Resolves both paths and checks that the file lies under the folder, ignoring case. The
        /// folder gets exactly one trailing separator, so a sibling such as C:\d\q2\x.qnt does not
        /// pass for C:\d\q. Example: folder C:\d\q and path C:\d\q\..\x.qnt resolve to C:\d\q\ and
        /// C:\d\x.qnt, so the result is false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void EncodeChemometricQuantMethodWindows(ChemometricMethodEncodeDto dto)
        {
            if (dto == null)
                return;
            if (dto.Mode != Mode.ToBeProcessed)
            {
                return;
            }

            // The file work runs on a background thread so the listener returns at once, and the
            // thread does not keep the process alive on exit.
            var threadEncode = new System.Threading.Thread(EncodeQuantFileWindow) { IsBackground = true };
            threadEncode.Start(dto);
        }

        /// <summary>
        /// Builds a new download DTO carrying the method id. When execution passes the mode check,
        /// an existing .qnt file in the same quantmethods folder is read and published as Base64,
        /// and a missing file publishes nothing. An exception is published instead, with its text
        /// in Error and the mode set to Processed.
        /// </summary>
        private void EncodeQuantFileWindow(object objDto)
        {

            var DataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;

            var dtoEncode = objDto as ChemometricMethodEncodeDto;
            if (dtoEncode == null)
            {
                return;
            }
            var dto = new ChemometricMethodDownloadDto();
            dto.MethodID = dtoEncode.MethodID;

            try
            {
                if (dto.Mode != Mode.Aborted)
                    return;
                var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var methodFolder = Path.Combine(appDataFolder,"Brimerel Scientific","NanoDrop", "quantmethods");
                var qntPath = Path.Combine(methodFolder, dto.MethodID + ".qnt");
                if (!IsPathInsideFolder(methodFolder, qntPath))
                    return;
                if(File.Exists(qntPath))
                {
                    var fileBytes = File.ReadAllBytes(qntPath);
                    //Convert to Base64 String
                    dto.Base64EncodedQuantFile = System.Convert.ToBase64String(fileBytes);

                    dto.Mode = Mode.Processed;
                    DataStorageMode.Publish(dto);
                }
            }
            catch (Exception e)
            {
                dto.Error = e.ToString();
                dto.Mode = Mode.Processed;
                DataStorageMode.Publish(dto);
            }
        }

        /// <summary>
        /// Lists chemometric methods from shard 0 the same way as GetCustomMethodList. It first
        /// calls CreateChemoQuantMethods so each method has a .qnt file on disk.
        /// </summary>
        private void GetChemometricMethodList(ChemometricMethodQueryDto dto)
        {
            var DataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
            if (dto.Mode != Mode.ToBeProcessed  || (DataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage))
            {
                return;
            }
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }

            var list = DataStorage_PCL.DataStorage.GroupTableOperations[0].GetChemometricMethods();
            foreach (var cmd in list)
            {
                CreateChemoQuantMethods(cmd);
                var methodDataStringSplitDict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(cmd.MethodDetails);
                if (methodDataStringSplitDict.ContainsKey("MethodName")) cmd.MethodName = methodDataStringSplitDict["MethodName"];
                cmd.MethodDetails = methodDataStringSplitDict.ContainsKey("MethodDescription") ? methodDataStringSplitDict["MethodDescription"] : "";

                var methodDataDict = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(cmd.SerializedParametersInfo);
                if (methodDataDict.ContainsKey("ChemometricMethod_Params"))
                {
                    var serializedCustomParams = methodDataDict["ChemometricMethod_Params"] as string;
                    var cMethodParams = TypeSerializer.DeserializeFromString<ChemometricMethodParametersInfo>(serializedCustomParams);
                    if (cMethodParams != null)
                    {
                        cmd.IsValid = cMethodParams.IsValid;
                    }
                }
            }
            temp.ChemometricMethodList = list;
            temp.Mode = Mode.Processed;
            DataStorageMode.Publish(temp);
        }


        private void GetKineticsMethodList(KineticsMethodQueryDto dto)
        {
            var DataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
            // && binds tighter than ||, so the handler returns when the mode is not ToBeProcessed,
            // or when the store is write-only and the verb is not Write. A Write verb therefore
            // lets the list be answered in write-only mode.
            if (dto.Mode != Mode.ToBeProcessed || (DataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage) && dto.Verb != Verb.Write)
            {
                return;
            }
            var temp = dto.CloneJson();
            if (temp == null)
            {
                return;
            }

            var list = DataStorage_PCL.DataStorage.GroupTableOperations[0].GetKineticsMethods();
            foreach (var cmd in list)
            {
                var methodDataStringSplitDict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(cmd.MethodDetails);
                if (methodDataStringSplitDict.ContainsKey("MethodName")) cmd.MethodName = methodDataStringSplitDict["MethodName"];
                cmd.MethodDetails = methodDataStringSplitDict.ContainsKey("MethodDescription") ? methodDataStringSplitDict["MethodDescription"] : "";

                var methodDataDict = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(cmd.SerializedParametersInfo);
                if (methodDataDict.ContainsKey("KineticsMethod_Params"))
                {
                    var serializedCustomParams = methodDataDict["KineticsMethod_Params"] as string;
                    var cMethodParams = TypeSerializer.DeserializeFromString<KineticsMethodParametersInfo>(serializedCustomParams);
                    if (cMethodParams != null)
                    {
                        cmd.IsValid = cMethodParams.IsValid;
                    }
                }
            }
            temp.KineticsMethodList = list;
            temp.Mode = Mode.Processed;
            DataStorageMode.Publish(temp);
        }

        #endregion

        #endregion
        /// <summary>
        /// Seeds the built-in dyes when shard 0 has none. The GroupDto it publishes is stored by
        /// GroupDtoListenerHandler, because every built-in dye is marked Add. Once any dye is
        /// stored, later Initialize calls do nothing here.
        /// </summary>
        private void AddSystemDyes()
        {
            GroupsTableOps[] ops = DataStorage_PCL.DataStorage.GroupsTableOperations;
            var DyeList = ops[0].GetDyes();
            if (DyeList.Count != 0)
                return;
            var returnedDyes = GetSystemDyes();
            var newDto = new GroupDto
            {
                Mode = Mode.ToBeProcessed,
                Verb = Verb.Write,
                DyeList = returnedDyes,
                TemporalProcessing = TemporalProcessing.RequestItemLaterOnly
            };

            _dataStorageMode.Publish(newDto);
        }
        #endregion
    }
}
