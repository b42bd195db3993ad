/*
 * Ties the base data storage controller to the shared ReadWriteModeDataStorageController. Both
 * constructors point the base at a DataStore folder under the common application data directory;
 * the parameterless one passes the single-shard count, the bool one passes the unit-test count of
 * four plus the folder path itself. Each registers handlers so framework initialization hands the
 * shared controller its DtoProcessor and framework cleanup runs the controller's Cleanup.
 */
using System;
using Framework;
using System.IO;

namespace ZENVANIX.DataStorage
{
    public class DataStorageController :DataStorageControllerCommon
    {
        private const int NUMBER_PC_DATABASE_SHARDS = 1;
        private const int NUMBER_PC_DATABASE_SHARDS_UNIT_TESTS = 4;

        public DataStorageController(bool test)
            : base(new SQLite.Net.Platform.Win32.SQLitePlatformWin32(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel\\NanoDropOne\\DataStore\\"+NUMBER_PC_DATABASE_SHARDS.ToString()), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel\\NanoDropOne\\DataStore\\"), NUMBER_PC_DATABASE_SHARDS_UNIT_TESTS, null)
        {
            var controller = ReadWriteModeDataStorageControllerSingleton.Instance.ReadWriteModeDataStorageController;
            InitializeHandler += InitializeReadWriteDataStorageController;
            CleanupHandler += controller.Cleanup;

        }

        public DataStorageController()
            : base(new SQLite.Net.Platform.Win32.SQLitePlatformWin32(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel\\NanoDropOne\\DataStore\\" + NUMBER_PC_DATABASE_SHARDS.ToString()), @"", NUMBER_PC_DATABASE_SHARDS, null)
        {
            var controller = ReadWriteModeDataStorageControllerSingleton.Instance.ReadWriteModeDataStorageController;
            InitializeHandler += InitializeReadWriteDataStorageController;
            CleanupHandler += controller.Cleanup;
        }

        /// <summary>
        /// Static so both constructors can register it; the singleton is fetched here rather than
        /// captured.
        /// </summary>
        private static void InitializeReadWriteDataStorageController(FrameworkImp framework)
        {
            var controller = ReadWriteModeDataStorageControllerSingleton.Instance.ReadWriteModeDataStorageController;
            controller.DtoProcessor = framework.GetDtoProcessor();
        }
    }
}
