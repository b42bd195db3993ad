/*
 * Holds one ReadWriteModeDataStorageController for the process, created on first access to
 * Instance; Lazy<T> in its default mode runs that creation only once even when threads race.
 */
using System;

namespace ZENVANIX.DataStorage
{
    public sealed class ReadWriteModeDataStorageControllerSingleton
    {
        private static readonly Lazy<ReadWriteModeDataStorageControllerSingleton> Lazy =
            new Lazy<ReadWriteModeDataStorageControllerSingleton>(() => new ReadWriteModeDataStorageControllerSingleton());

        public static ReadWriteModeDataStorageControllerSingleton Instance
        {
            get { return Lazy.Value; }
        }
        public ReadWriteModeDataStorageController ReadWriteModeDataStorageController { get; private set; }

        private ReadWriteModeDataStorageControllerSingleton()
        {
            ReadWriteModeDataStorageController = new ReadWriteModeDataStorageController();
        }
    }
}
