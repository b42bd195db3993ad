/*
 * Keeps a dictionary of Connection objects, one per pair of a local listening location and the
 * remote location it takes control of. The dictionary is kept in step with a connection list read
 * from a data store, plus a special tethered link. Setting DtoProcessor wires the message
 * handlers, publishes a query for instrument connections and starts the tether check. Each query
 * response is merged in; then entries missing from the list, and entries on local addresses that
 * no longer exist, are removed. Network address changes re-run the tether check, which either adds
 * the tethered connection once or restarts the last tethered adapter through WMI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using DataStorage.Controller.Dtos;
using DataStorage.SharedObjects_S;
using DTOProcessor;
using ZENVANIX.Resources;
using NServiceKit.Text;

namespace ZENVANIX.DataStorage
{
    public class ReadWriteModeDataStorageController
    {
        /// <summary>
        /// Signature of AddConnectionThatListensOnDel, which MergeDbConnectionsWithLocalConnections
        /// calls for each connection it adds.
        /// </summary>
        public delegate void AddConnectionThatListensOnDelegate(ConnectionInfo con);

        public bool LoggingEnabled { get; set; }

        /// <summary>
        /// Setting this wires everything up, so it must be set once, before any connection is
        /// added; the network-change handler is subscribed once, and Cleanup removes it.
        /// </summary>
        public IDtoProcessor DtoProcessor
        {
            private get { return _dtoProcessor; }

            set
            {
                _dtoProcessor = value;
                // A new ActiveListeners is built on each set. The four subscriptions below route
                // remote data store responses, query responses, setup requests and send errors to
                // this controller's handlers.
                _activeListeners = new ActiveListeners
                {
                    DtoProcessor = _dtoProcessor
                };

                _activeListeners.Subscribe(new Listener<RemoteDataStoreDto>().Bind(RemoteDataStoreHandler));           
                _activeListeners.Subscribe(new Listener<ExperimentSetupQueryDto>().Bind(ExperimentSetupQueryHandler));
                _activeListeners.Subscribe(new Listener<ExperimentSetupDto>().Bind(ExperimentSetupHandler));                
                _activeListeners.Subscribe(new Listener<RemoteRegistration.Controller.Dtos.SendErrorsDto>().Bind(SendErrorOccured));

                // Removing before adding keeps a single subscription even if the property is set
                // more than once.
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

                // Lets the shared variability settings ask for the current list of remote
                // locations this controller controls.
                VariabilityInjectionSingleton.Instance.Variabilities.GetWifiBackendLocation = UpdateDataStorageServiceInterfaceWithBackendLocations;
                // The query is published before the tether check; its response arrives later
                // through ExperimentSetupQueryHandler.
                QueryDataStoreForConnections();

                ////This causes the check for tethered connection to happen right away.
                _sendErrorHasHappened = true;
                CheckIfShouldBeMasterDataStorage();
            }
        }

        /// <summary>
        /// Re-arms the tether check, so the next network address change runs
        /// CheckIfShouldBeMasterDataStorage in full.
        /// </summary>
        private void SendErrorOccured(RemoteRegistration.Controller.Dtos.SendErrorsDto dto)
        {
            _sendErrorHasHappened = true;
        }

        /// <summary>
        /// Snapshot of the machine's network interfaces, replaced on each tether check.
        /// </summary>
        private List<NetworkInterface> Adapters { get; set; }

        /// <summary>
        /// Keyed by LocalLocationListeningOn followed directly by LocationTakingControlOf, with no
        /// separator. Every lookup in this class rebuilds the key by the same concatenation.
        /// </summary>
        public readonly Dictionary<string, Connection> Connections;

        /// <summary>
        /// Holds each local IPv4 address as a listening location; it is rebuilt by
        /// GetLocalListeningOnAddresses and stays null until the first query response has been
        /// merged.
        /// </summary>
        public List<string> LocalListeningOnAddresses;

        private ActiveListeners _activeListeners;
        private IDtoProcessor _dtoProcessor;
        /// <summary>
        /// Gate for CheckIfShouldBeMasterDataStorage. It is set true after a send error or after
        /// DtoProcessor is set, and false once the tethered connection has been added.
        /// </summary>
        private bool _sendErrorHasHappened;
        public ReadWriteModeDataStorageController()
        {
            Connections = new Dictionary<string, Connection>();
            Adapters = new List<NetworkInterface>();

            // This is the default handler. Replacing the public delegate changes what happens to
            // connections added by the merge, and setting it to null leaves them as bare
            // connections.
            AddConnectionThatListensOnDel = AddConnectionThatListensOn;
        }

        public AddConnectionThatListensOnDelegate AddConnectionThatListensOnDel;

        /// <summary>
        /// Builds a fully wired Connection and sends its request to become the remote data store.
        /// Assigning through the indexer replaces any entry already stored under the same key,
        /// instead of throwing as Add would.
        /// </summary>
        private void AddConnectionThatListensOn(ConnectionInfo connectionInfo)
        {
            if (DtoProcessor == null) throw new InvalidOperationException("DtoProcessor not set.");            

            var connection = new Connection(connectionInfo) { DtoProcessor = DtoProcessor, LoggingEnabled = LoggingEnabled };

            Connections[connection.LocalLocationListeningOn + connection.LocationTakingControlOf] = connection;
            
            connection.SendRequestToBecomeRemoteDataStore();
        }


        /// <summary>
        /// Once set, later tether checks that find the tether return without adding another
        /// connection.
        /// </summary>
        private bool _tetherCreated;
        private void AddConnectionForTetherThatListensOn(ConnectionInfo connectionInfo)
        {
            if (DtoProcessor == null) throw new InvalidOperationException("DtoProcessor not set.");

            var connection = new Connection(connectionInfo) { DtoProcessor = DtoProcessor, LoggingEnabled = LoggingEnabled };

            // Clearing the flag makes further network changes skip the tether check until another
            // send error arrives.
            _sendErrorHasHappened = false;

            Connections[connection.LocalLocationListeningOn + connection.LocationTakingControlOf] = connection;

            connection.SendRequestToBecomeRemoteDataStore();
        }


        /// <summary>
        /// A null key throws and an unknown key is ignored. The connection is cleaned up before it
        /// leaves the dictionary.
        /// </summary>
        private void RemoveConnection(string connectionKey)
        {
            if (connectionKey == null) throw new ArgumentNullException("connectionKey");
            if (!Connections.ContainsKey(connectionKey)) return;

            var connection = Connections[connectionKey];
            connection.Cleanup();

            Connections.Remove(connectionKey);
        }


        /// <summary>
        /// Only responses are handled. The tethered connection is updated first, using the fixed
        /// tether listening location. Then the connection for each local listening location paired
        /// with the same controlled location is updated.
        /// </summary>
        private void RemoteDataStoreHandler(RemoteDataStoreDto dto)
        {
            if (dto.Mode != Mode.Response) return;

            if (Connections.ContainsKey("http://169.254.153.2:40527" + dto.LocationTakingControlOf))
            {
                Connection connection = Connections["http://169.254.153.2:40527" + dto.LocationTakingControlOf];
                connection.UpdateState(dto);                
            }

            // LocalListeningOnAddresses is filled by MergeDbConnectionsWithLocalConnections; a
            // response that arrives first has no listening connections to update.
            if (LocalListeningOnAddresses == null) return;
            foreach (string localListeningOnAddress in LocalListeningOnAddresses)
            {
                if (!Connections.ContainsKey(localListeningOnAddress + dto.LocationTakingControlOf)) continue;

                var connection = Connections[localListeningOnAddress + dto.LocationTakingControlOf];
                connection.UpdateState(dto);
            }           
        }
        
        /// <summary>
        /// Runs on the thread that raises the event and blocks it for four seconds before
        /// rechecking the tether.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            System.Threading.Thread.Sleep(4000);
            CheckIfShouldBeMasterDataStorage();                        
        }

        /// <summary>
        /// Nothing happens until the gate flag is set. If no tethered adapter is found, the last
        /// adapter recorded as tethered is restarted by a method chosen from the Windows version.
        /// If one is found, the tethered connection is added on the first pass only.
        /// </summary>
        private void CheckIfShouldBeMasterDataStorage()
        {
            if (!_sendErrorHasHappened) return;
            GetAllNetworkInterfaces();
            if (!IsTetherConnected())
            {
                if (IsOpSysGreaterThanWindows7())
                {
                    ResetAdapter();
                }
                else
                {
                    ResetAdapterWin7();
                }
                
            }

            else
            {
                if (_tetherCreated) return;
                Log("Tethered connection being created.");
                AddConnectionForTetherThatListensOn(TetheredConnection);
                _tetherCreated = true;
            }
        }

        /// <summary>
        /// True from Windows NT 6.2 onward: version 6.1 gives false and takes the Windows 7 path,
        /// while 6.2 or 10.0 gives true.
        /// </summary>
        private static bool IsOpSysGreaterThanWindows7()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT || os.Version.Major < 6 || (os.Version.Major == 6 && os.Version.Minor < 2)) return false;

            return true;
        }

        /// <summary>
        /// Finds the tethered adapter among the WMI Win32_NetworkAdapter instances by MAC address,
        /// disables it, waits one second and enables it again. Any exception is published as an
        /// ExceptionDto.
        /// </summary>
        private void ResetAdapterWin7()
        {
            if (_currentTetheredAdapter == null) return;
            try
            {
                // PhysicalAddress.ToString gives hex digits without separators, while WMI reports
                // MacAddress with colons. The colons are therefore stripped below, and this side
                // is upper-cased before the comparison.
                var physicalId = _currentTetheredAdapter.GetPhysicalAddress().ToString().ToUpper();
                using ManagementClass nicClass = new ManagementClass("Win32_NetworkAdapter");

                using ManagementObjectCollection nicCollection = nicClass.GetInstances();

                foreach (var instance in nicCollection)
                {
                    if (_currentTetheredAdapter == null)
                    {
                        break;
                    }

                    var nic = (ManagementObject)instance;
                    var macAddress = nic["MacAddress"];

                    if (macAddress != null)
                    {
                        var wmiPhysicalId = macAddress.ToString().Replace(":", "");

                        if (wmiPhysicalId == physicalId)
                        {

                            Log("NIC Restarted (windows7): " + wmiPhysicalId);
                            // Clearing the field before the restart makes the loop stop on its
                            // next pass, so one adapter is reset per call.
                            _currentTetheredAdapter = null;
                            var methodArgs = new object[1];
                            nic.InvokeMethod("Disable", methodArgs);
                            System.Threading.Thread.Sleep(1000);
                            nic.InvokeMethod("Enable", methodArgs);
                        }
                    }
                    // Each WMI object is disposed, whether it matched or not.
                    nic.Dispose();
                }
            }
            catch (Exception e)
            {
                DtoProcessor.Publish(new ExceptionDto(e));
            }
        }

        /// <summary>
        /// Restarts a network interface that is determined by the Network of the NIC.
        /// Since the tether manages wifi, the tethered connection is inoperable at times.
        /// </summary>
        private void ResetAdapter()
        {
            if (_currentTetheredAdapter == null) return;
            try
            {                
                // The interface Id is compared as a string with the InterfaceGuid of each
                // MSFT_NetAdapter instance in the StandardCimv2 namespace.
                var netId = _currentTetheredAdapter.Id;

                var scope = new ManagementScope(@"\\.\ROOT\StandardCimv2");
                var query = new ObjectQuery("SELECT * FROM MSFT_NetAdapter");
                using var searcher = new ManagementObjectSearcher(scope, query);

                using ManagementObjectCollection nicCollection = searcher.Get();
                foreach (var instance in nicCollection)
                {
                    if (_currentTetheredAdapter == null)
                    {
                        break;
                    }
                    var nic = (ManagementObject)instance;
                    var interfaceGuid = nic["InterfaceGuid"];

                    if (interfaceGuid != null)
                    {
                        if (netId == interfaceGuid.ToString())
                        {
                            Log("NIC Restarted : " + netId);
                            // As in the Windows 7 path, clearing the field stops the loop after
                            // the matching adapter is restarted.
                            _currentTetheredAdapter = null;
                            var methodArgs = new object[1];
                            nic.InvokeMethod("Restart", methodArgs);                                                             
                        }
                    }
                    nic.Dispose();
                }
            }
            catch (Exception e)
            {
                DtoProcessor.Publish(new ExceptionDto(e));
            }
            
        }

        private void GetAllNetworkInterfaces()
        {
            Adapters = NetworkInterface.GetAllNetworkInterfaces().ToList();
        }

        private NetworkInterface _currentTetheredAdapter;
        /// <summary>
        /// An adapter counts as tethered only when its DHCP server is the tether gateway address
        /// and it also holds the tethered local address. The first such adapter is recorded for a
        /// later reset, and true is returned at once.
        /// </summary>
        private bool IsTetherConnected()
        {
            IEnumerable<NetworkInterface> tetheredAdapters =
                from e in
                    Adapters.Select(adapter => new { adapter, properties = adapter.GetIPProperties() })
                where e.properties.DhcpServerAddresses.Any(gateway => gateway.ToString() == "169.254.153.1")
                      where e.properties.UnicastAddresses.Any(unicastAddress => unicastAddress.Address.ToString() == "169.254.153.2") //This is the Tethered address.
                select e.adapter;
            foreach (NetworkInterface networkInterface in tetheredAdapters)
            {
                _currentTetheredAdapter = networkInterface;
                Log("Tethered Interface was found.");
                return true;
            }
            Log("Tethered Interface was not found.");
            return false;
        }

        /// <summary>
        /// Publishes a query carrying the machine name as the serial number, falling back to PC
        /// when the name is empty. The answer comes back through ExperimentSetupQueryHandler.
        /// </summary>
        private void QueryDataStoreForConnections()
        {
            //First Datastore when started queries for all instruments.
            var settings = new Dictionary<string, object>();
            var machineName = Environment.MachineName;
            if (string.IsNullOrEmpty(machineName)) machineName = "PC";

            settings["serialnumber"] = machineName;

            DtoProcessor.Publish(
                new ExperimentSetupQueryDto
                {
                    Mode = Mode.Request,
                    Verb = Verb.Get,
                    Settings = settings
                });          
        }

        /// <summary>
        /// Only responses with an InstrumentConnections entry are used, and that entry must be a
        /// string, which TypeSerializer turns into the connection list. Merging runs first because
        /// it refreshes LocalListeningOnAddresses, which RemoveConnectionsWithOldIpAddresses then
        /// relies on.
        /// </summary>
        private void ExperimentSetupQueryHandler(ExperimentSetupQueryDto dto)
        {
            if (dto.Mode != Mode.Response) return;            

            var settings = dto.Settings;
            if (settings == null || !settings.ContainsKey("InstrumentConnections")) return;

            var instrumentConnections = TypeSerializer.DeserializeFromString<List<InstrumentConnectionInfo>>((string)settings["InstrumentConnections"]);
            MergeDbConnectionsWithLocalConnections(instrumentConnections);

            RemoveConnectionsDeletedFromDb(instrumentConnections);                


            RemoveConnectionsWithOldIpAddresses(); 
        }

        /// <summary>
        /// Pairs every instrument in the list with every local listening location, so two local
        /// addresses and three enabled instruments give up to six connections. A missing pair for
        /// an enabled instrument is added as a bare Connection and then passed to the delegate. An
        /// existing pair for a disabled instrument is cleaned up and removed.
        /// </summary>
        public void MergeDbConnectionsWithLocalConnections(IEnumerable<InstrumentConnectionInfo> instrumentConnections)
        {
            GetLocalListeningOnAddresses();
            var pcName = string.Empty;
            foreach (var connection in instrumentConnections)
            {
                foreach (var localListeningOnAddress in LocalListeningOnAddresses) //This gets complicated because we only know the instruments ip addresses from the db and not the LocalLocationListeningOn
                {
                    if (!Connections.ContainsKey(localListeningOnAddress + connection.StrFormattedIpAddress) && connection.Enabled)
                    {
                        var newConnectionInfo = new ConnectionInfo
                        {
                            LocationListeningOn = localListeningOnAddress, 
                            LocationTakingControlOf = connection.StrFormattedIpAddress, 
                            Name = connection.PcDescription
                        };
                        Connections.Add(newConnectionInfo.LocationListeningOn + newConnectionInfo.LocationTakingControlOf, new Connection(newConnectionInfo) { LoggingEnabled = LoggingEnabled});

                        // The delegate is read into a local, so a change to the field cannot swap
                        // it between the null check and the call.
                        var del = AddConnectionThatListensOnDel;

                        if (del == null) continue;

                        del(new ConnectionInfo
                                {
                                    LocationTakingControlOf = Connections[localListeningOnAddress + newConnectionInfo.LocationTakingControlOf].LocationTakingControlOf,
                                    LocationListeningOn = Connections[localListeningOnAddress + newConnectionInfo.LocationTakingControlOf].LocalLocationListeningOn,
                                    Name = Connections[localListeningOnAddress + newConnectionInfo.LocationTakingControlOf].Name
                                });
                    }
                    else if (Connections.ContainsKey(localListeningOnAddress + connection.StrFormattedIpAddress) && !connection.Enabled)
                    {
                        var connectionToRemove = Connections[localListeningOnAddress + connection.StrFormattedIpAddress];
                        connectionToRemove.CleanupFunction?.Invoke();
                        Connections.Remove(localListeningOnAddress + connection.StrFormattedIpAddress);
                    }
                }

                // After the loop this holds the last instrument's PcDescription. With descriptions
                // A then B, every non-tethered connection ends up named B.
                pcName = connection.PcDescription;
            }
           
            if (!string.IsNullOrEmpty(pcName))
            {
                UpdateConnectionsPcNames(pcName);
            }
        }

        private void UpdateConnectionsPcNames(string pcName)
        {
            foreach (var connection in Connections)
            {
                // The tethered connection keeps its own name.
                if (connection.Value.Name == ZENVANIXStrings.strTetheredPC) continue;

                connection.Value.Name = pcName;
            }
        }

        /// <summary>
        /// Returns a copied list of the controlled locations, so callers do not enumerate the live
        /// dictionary.
        /// </summary>
        private IEnumerable<string> UpdateDataStorageServiceInterfaceWithBackendLocations()
        {
            return Connections.Select(connection => connection.Value.LocationTakingControlOf)
                .ToList();
        }

        /// <summary>
        /// Removes each connection whose controlled location is absent from the list, except the
        /// tethered connection key. Keys are collected into a list first because the dictionary
        /// cannot change while it is being enumerated.
        /// </summary>
        public void RemoveConnectionsDeletedFromDb(IEnumerable<InstrumentConnectionInfo> instrumentConnections)
        {
            var connectionKeysToRemove =
                Connections.Where(
                    connection =>
                        !instrumentConnections.Any(
                            con =>
                                (con.StrFormattedIpAddress == connection.Value.LocationTakingControlOf)))
                    .Select(
                        connection =>
                            connection.Value.LocalLocationListeningOn + connection.Value.LocationTakingControlOf).ToList();

            foreach (var connectionKey in connectionKeysToRemove)
            {
                if (connectionKey == "http://169.254.153.2:40527http://169.254.153.1:1337")
                {
                    continue;
                }
                Connections[connectionKey].CleanupFunction?.Invoke();
                Connections.Remove(connectionKey);
            }
        }

        /// <summary>
        /// Drops connections whose listening location is no longer among the local addresses,
        /// skipping the tethered connection. Nothing is removed while the address list is null or
        /// empty. The array copy allows removal during the loop.
        /// </summary>
        private void RemoveConnectionsWithOldIpAddresses()
        {
            if (LocalListeningOnAddresses.IsNullOrEmpty()) return;
            var connections = Connections.ToArray();
            foreach (var connection in connections)
            {
                //Don't delete the connection for the tethered to the Datastore.
                if (connection.Value.LocationTakingControlOf == "http://169.254.153.1:1337")
                {
                    continue;
                }
                if (LocalListeningOnAddresses.Contains(connection.Value.LocalLocationListeningOn)) 
                {
                    continue;
                }
                var connectionToRemove = Connections[connection.Value.LocalLocationListeningOn + connection.Value.LocationTakingControlOf];                

                connectionToRemove.CleanupFunction?.Invoke();
                Connections.Remove(connection.Value.LocalLocationListeningOn + connection.Value.LocationTakingControlOf);

            }
        }

        /// <summary>
        /// A setup request from elsewhere triggers a fresh query for connections.
        /// </summary>
        private void ExperimentSetupHandler(ExperimentSetupDto dto)
        {
            if (dto.Mode != Mode.Request) return;

            QueryDataStoreForConnections();
        }

        /// <summary>
        /// Produces one readable line per connection, with its controlled location, name and state.
        /// </summary>
        public List<string> DumpConnections()
        {
            return Connections.Select(connectionPair => connectionPair.Value).Select(
                    connection =>
                        "Location =" + connection.LocationTakingControlOf + " Name=" + connection.Name + " State =" +
                        connection.State.ToString()).ToList();
        }

        private void GetLocalListeningOnAddresses()
        {
            LocalListeningOnAddresses = new List<string>();
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (ip.ToString().Equals("169.254.153.2")) continue;
                    LocalListeningOnAddresses.Add("http://" + ip + ":40527");
                }
            }
        }

        /// <summary>
        ///     Dumps a msg to the listeners if logging is on.
        ///     Only the host will see these msgs.
        /// </summary>
        /// <param name="msg"></param>
        public void Log(string msg)
        {
            // Uses the field directly, so DtoProcessor must have been set whenever logging is
            // enabled.
            if (!LoggingEnabled) return;
            _dtoProcessor.Publish(
            new LogDto
                {
                    Message = msg
                });
        }

        /// <summary>
        /// Stops the message listeners and the network-change handler, then cleans up and removes
        /// every connection. The values are copied to an array because RemoveConnection changes the
        /// dictionary.
        /// </summary>
        public void Cleanup()
        {
            _activeListeners?.Cleanup(); //For remote libraries and apps   
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

            var connections = Connections.Values.ToArray();
            foreach (var connection in connections)                      
            {
                RemoveConnection(connection.LocalLocationListeningOn + connection.LocationTakingControlOf);
            }
        }

        /// <summary>
        /// The tether connection listens on the tethered address, so its key is the tether key the
        /// handlers look up.
        /// </summary>
        public ConnectionInfo TetheredConnection = new ConnectionInfo
        {
            LocationTakingControlOf = "http://169.254.153.1:1337",
            Name = ZENVANIXStrings.strTetheredPC,
            LocationListeningOn =  "http://169.254.153.2:40527"
        };
    }
}
