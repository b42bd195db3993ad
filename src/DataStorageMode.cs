/*
 * A single process-wide DataStorageMode is created on first access to
 * DataStorageModeSingleton.Instance. It starts in ReadWriteDataStorage with a freshly generated
 * Guid identifier. Publish forwards a DTO to the attached DtoProcessor only while State is not
 * WriteOnlyDataStorage, so code that changes State on the shared instance decides whether
 * publishing reaches the processor. DtoProcessor must be assigned before Publish is called.
 */
using System;
using System.Diagnostics;
using DTOProcessor;

namespace ZENVANIX.DataStorage
{
    public sealed class DataStorageModeSingleton
    {
        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory is thread-safe by default, so the private
        /// constructor runs once even if several threads read Instance together.
        /// </summary>
        private static readonly Lazy<DataStorageModeSingleton> Lazy = new Lazy<DataStorageModeSingleton>(() => new DataStorageModeSingleton());

        public static DataStorageModeSingleton Instance
        {
            get
            {
                return Lazy.Value;
            }
        }

        public DataStorageMode DataStorageMode { get; private set; }

        private DataStorageModeSingleton()
        {
            DataStorageMode = new DataStorageMode();
        }
    }

    public class DataStorageMode
    {
        public enum ModeState
        {
            ReadWriteDataStorage,
            WriteOnlyDataStorage
        }

        public IDtoProcessor DtoProcessor { get; set; }
        public Guid Identifier { get; set; }
        public ModeState State { get; set; }

        public DataStorageMode()
        {
            // Compared against incoming remote store ids to tell this instance's own id apart from
            // a foreign one.
            Identifier = Guid.NewGuid();
            State = ModeState.ReadWriteDataStorage;
            Debug.WriteLine("DataStorageMode() Server State = ReadWriteDataStorage");
        }

        public void Publish(IDataTransferObject dto)
        {
            // The dto is checked before the processor, so a null dto reports ArgumentNullException
            // even when no processor is set.
            if (dto == null) throw new ArgumentNullException("dto");
            if (DtoProcessor == null) throw new InvalidOperationException("DtoProcessor not initialized.");

            // In write-only state the dto is dropped silently, with no exception and no return
            // value to signal it.
            if (State != ModeState.WriteOnlyDataStorage)
            {
                DtoProcessor.Publish(dto);
            }
        }
    }
}
