using System;
using System.Collections.Generic;

namespace DataStorage.SharedObjects_S
{
    /// <summary>
    /// Holds the providers that other parts of the application set and read at run time.
    /// </summary>
    public class VariabilityInjectionSingleton
    {
        private static readonly VariabilityInjectionSingleton _instance = new VariabilityInjectionSingleton();

        private VariabilityInjectionSingleton()
        {
            Variabilities = new Variabilities();
        }

        public static VariabilityInjectionSingleton Instance
        {
            get { return _instance; }
        }

        public Variabilities Variabilities { get; private set; }
    }

    public class Variabilities
    {
        /// <summary>
        /// Gives the addresses of the back ends reached over Wi-Fi.
        /// </summary>
        public Func<IEnumerable<string>> GetWifiBackendLocation { get; set; }
    }
}
