using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DTOProcessor;
using Framework;
using Xunit;
using ZENVANIX.DataStorage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStorage.Tests
{
    /// <summary>
    /// Joins DataStorageController to the framework stand-in as the host does, on a fresh 4-shard store
    /// (the test constructor), and records every DTO published on the bus.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public const string PcApplicationName = "ZENVANIX PC Service Application";

        public static readonly string StoreFolder = StoreFolderOfTestConstructor();

        public readonly FrameworkImp Framework = new FrameworkImp();
        public readonly List<IDataTransferObject> Published = new List<IDataTransferObject>();
        public readonly DataStorageController Controller;

        public TestHost(string applicationName = "Instrument")
        {
            if (Directory.Exists(StoreFolder)) Directory.Delete(StoreFolder, true);
            DataStorageModeSingleton.Instance.DataStorageMode.State = DataStorageMode.ModeState.ReadWriteDataStorage;
            Framework.AppContext.ApplicationName = applicationName;
            Bus.Published += dto => { lock (Published) Published.Add(dto); };
            Controller = new DataStorageController(true);
            Controller.Initialize(Framework.AppContext);
        }

        private static string StoreFolderOfTestConstructor()
        {
            var probe = new DataStorageController(true);
            probe.Cleanup();
            return probe.GetFolderPath();
        }

        public IDtoProcessor Bus
        {
            get { return Framework.GetDtoProcessor(); }
        }

        /// <summary>
        /// Publishes dto (Mode ToBeProcessed unless set) and gives the answers: DTOs of its type published after it with Mode Processed.
        /// </summary>
        public List<T> Send<T>(T dto) where T : DataTransferObject
        {
            if (dto.Mode == Mode.Aborted) dto.Mode = Mode.ToBeProcessed;
            int start;
            lock (Published) start = Published.Count;
            Bus.Publish(dto);
            lock (Published) return Published.Skip(start).OfType<T>().Where(d => d.Mode == Mode.Processed).ToList();
        }

        public void Dispose()
        {
            Controller.Cleanup();
            DataStorageModeSingleton.Instance.DataStorageMode.State = DataStorageMode.ModeState.ReadWriteDataStorage;
        }
    }
}
