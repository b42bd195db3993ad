namespace DataStorage.SharedObjects_S
{
    /// <summary>
    /// An instrument the PC service connects to, as listed in the "InstrumentConnections" setting.
    /// </summary>
    public class InstrumentConnectionInfo
    {
        /// <summary>
        /// The instrument's address, e.g. "http://192.168.1.20:8080".
        /// </summary>
        public string StrFormattedIpAddress { get; set; }

        public bool Enabled { get; set; }

        public string PcDescription { get; set; }
    }
}
