/*
 * Manages one link that asks an instrument at LocationTakingControlOf to use this PC, at
 * LocalLocationListeningOn, as its read-write data store. SendRequestToBecomeRemoteDataStore
 * starts a background loop that checks the instrument's metadata endpoint, renews a subscription
 * and posts a RemoteDataStoreDto request on a timer. UpdateState takes an incoming
 * RemoteDataStoreDto and moves the connection between pending and granted, setting up or removing
 * DTO redirection in both directions. Cleanup undoes that redirection, cancels the loop and, if
 * the store is still held, posts a request with an empty store id. DtoProcessor must be assigned
 * before logging, the loop or a state change publish anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZENVANIX.Resources;
using DataStorage.Controller.Dtos;
using DataStorage.Controller.ServiceInterfaces;
using DTOProcessor;
using Framework;
using RemoteRegistration.Controller.Dtos;

namespace ZENVANIX.DataStorage
{
    public class Connection {

        /// <summary>
        /// Pending until UpdateState accepts a matching grant; ReadWriteDataStorage while this PC
        /// holds the store. A revoke in UpdateState returns to Pending.
        /// </summary>
        public enum ModeState
        {
            PendingReadWriteDataStorage,
            ReadWriteDataStorage
        }

        public delegate void CleanupDelegate();
        /// <summary>
        /// Milliseconds between loop passes once granted; while pending the loop waits 10000 ms
        /// instead.
        /// </summary>
        public const int SendRequestToBecomeRemoteDataStoreTime = 2000;
        /// <summary>
        /// Listeners subscribed on the instrument that send its data storage DTOs here; null when
        /// no redirection is active, which makes removal post nothing.
        /// </summary>
        private List<RemoteListener> _registeredInstrumentRemoteListeners;
        /// <summary>
        /// Listeners published locally that forward this PC's data storage DTOs to the instrument;
        /// set on each grant.
        /// </summary>
        private List<RemoteListener> _forwardingListenrs;
        /// <summary>
        /// Replaced by each SendRequestToBecomeRemoteDataStore call; the loop waits on its token
        /// and StopSendingRequestToBecomeRemoteDataStore cancels it.
        /// </summary>
        private CancellationTokenSource _threadControl;
        private CancellationToken _cancellationToken;

        public bool LoggingEnabled { get; set; }
        /// <summary>
        /// Running request loops keyed by a per-start Guid; each loop removes its own entry on
        /// exit, and every access locks the dictionary because loops run on pool threads.
        /// </summary>
        private readonly Dictionary<Guid, Task> _sendRequestToBecomeRemoteDataStoreTasks;

        public string LocationTakingControlOf { get; private set; }
        public string LocalLocationListeningOn { get; private set; }

        public string Name { get; set; }
        public ModeState State { get; private set; }
        private bool LinkIsUp { get; set; }
        /// <summary>
        /// Setter only, and used without a null check by Log, the loop and state changes, so it
        /// must be assigned before any of them runs.
        /// </summary>
        public IDtoProcessor DtoProcessor { private get; set; }
        /// <summary>
        /// Defaults to Cleanup, so callers can run the teardown through this delegate.
        /// </summary>
        public CleanupDelegate CleanupFunction { get; set; }

        public Connection(ConnectionInfo connection)
        {
            _sendRequestToBecomeRemoteDataStoreTasks = new Dictionary<Guid, Task>();
            LocationTakingControlOf = connection.LocationTakingControlOf;
            LocalLocationListeningOn = connection.LocationListeningOn;
            Name = connection.Name;
            State = ModeState.PendingReadWriteDataStorage;
            CleanupFunction = Cleanup;
            // State is still Pending here, so this check only does the host lookup and cannot
            // publish before DtoProcessor is assigned.
            VerifyLocalLocationListeningOnStillExists();
        }

        /// <summary>
        /// Asks the instrument to send its data storage DTOs to this PC by posting a subscribe
        /// whose listeners point at LocalLocationListeningOn.
        /// </summary>
        private void RedirectRemoteDataStorageDtosFromInstrument() {
            _registeredInstrumentRemoteListeners = RemoteUtilities.GenerateDataStorageRemoteListenerList(LocalLocationListeningOn, "");

            // LocationToSend is kept per thread. It must be set on the posting thread before each
            // post so the post reaches this instrument.
            Utilities.LocationToSend = LocationTakingControlOf;
            var dto = new SubscribeRemoteListenersDto {
                EndpointsToAdd = _registeredInstrumentRemoteListeners
            };
            // Every post in this class records the local address in
            // RemoteRegistrationsThatHaveRedirectedThis.
            dto.RemoteRegistrationsThatHaveRedirectedThis.Add(LocalLocationListeningOn);

            Utilities.PostToBusController(dto,"/RemoteRegistration/Subscribe");
        }

        /// <summary>
        /// The listener list is rebuilt from the same arguments used to subscribe, and the field is
        /// cleared afterwards, so a later call, for example from Cleanup after a revoke, posts
        /// nothing.
        /// </summary>
        private void RemoveRemoteRedirectionOfDataStorageDtosFromInstrument()
        {
            if (_registeredInstrumentRemoteListeners == null) return;
            _registeredInstrumentRemoteListeners = RemoteUtilities.GenerateDataStorageRemoteListenerList(LocalLocationListeningOn, "");

            Utilities.LocationToSend = LocationTakingControlOf;

            var dto = new UnsubscribeRemoteListenersDto()
            {
                EndpointsToRemove = _registeredInstrumentRemoteListeners
            };

            dto.RemoteRegistrationsThatHaveRedirectedThis.Add(LocalLocationListeningOn);

            Utilities.PostToBusController(dto, "/RemoteRegistration/Unsubscribe");

            _registeredInstrumentRemoteListeners = null;
        }

        /// <summary>
        /// Cancels only the token source from the most recent start; the loop notices it at its
        /// next wait.
        /// </summary>
        private void StopSendingRequestToBecomeRemoteDataStore() {
            if (_threadControl != null) {
                _threadControl.Cancel();
            }
        }

        /// <summary>
        /// Example: a dto carrying this PC's Identifier and LocalLocationListeningOn while Pending
        /// switches to ReadWriteDataStorage; the same dto again changes nothing; a dto naming
        /// another store id while granted switches back to Pending and removes both redirections. A
        /// null dto throws ArgumentNullException.
        /// </summary>
        public void UpdateState(RemoteDataStoreDto dto) {
            if (dto == null) throw new ArgumentNullException("dto");
            DataStorageMode dataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
            Log("dataStorageMode.Identifier = " + dataStorageMode.Identifier + "    LocalLocationListeningOn = " + LocalLocationListeningOn + "      State = " + State);
            Log("dto.RemoteDataStoreId = " + dto.RemoteDataStoreId + "    dto.LocationOfRemoteDataStore = " + dto.LocationOfRemoteDataStore + "      " + dto.UniqueId);

            // A new grant only counts when this PC's identifier and this connection's address both
            // match and the connection is still pending. A repeated grant does not subscribe a
            // second time. Any other grant revokes this connection if it holds the store.
            if (dto.RemoteDataStoreId == dataStorageMode.Identifier && dto.LocationOfRemoteDataStore == LocalLocationListeningOn && State == ModeState.PendingReadWriteDataStorage) {
                // State changes first; the loop reads it to choose its next wait interval.
                State = ModeState.ReadWriteDataStorage;
                Log("DataStorageMode.ModeState.ReadWriteDataStorage is now set");
                // Both directions are set up: instrument DTOs come here, and local DTOs go to the
                // instrument.
                RedirectRemoteDataStorageDtosFromInstrument();
                ForwardAllDataStorageDtosToInstrument();
            } else if ((dto.RemoteDataStoreId != dataStorageMode.Identifier
                        ||dto.LocationOfRemoteDataStore != LocalLocationListeningOn)
                       && State == ModeState.ReadWriteDataStorage) {
                Log("DataStorageMode.ModeState.PendingReadWriteDataStorage is now set");
                State = ModeState.PendingReadWriteDataStorage;
                RemoveRemoteRedirectionOfDataStorageDtosFromInstrument();
                RemoveForwardingOfAllDataStorageDtosToInstrument();
            }
        }

        /// <summary>
        /// Publishes locally, as a RESPONSE, a subscribe whose listeners point at the instrument,
        /// so this PC's data storage DTOs are sent there.
        /// </summary>
        private void ForwardAllDataStorageDtosToInstrument() {
            _forwardingListenrs = RemoteUtilities.GenerateDataStorageRemoteListenerList(LocationTakingControlOf, "");

            DtoProcessor.Publish(new SubscribeRemoteListenersDto {
                EndpointsToAdd = _forwardingListenrs,
                Verb = Verb.RESPONSE
            });
        }

        /// <summary>
        /// Does nothing before the first grant; otherwise unsubscribes the listeners stored by the
        /// last forward.
        /// </summary>
        private void RemoveForwardingOfAllDataStorageDtosToInstrument() {
            if (_forwardingListenrs == null) return;
            DtoProcessor.Publish(new UnsubscribeRemoteListenersDto() {
                EndpointsToRemove = _forwardingListenrs,
                Verb = Verb.RESPONSE
            });
        }

        /// <summary>
        /// Subscribes on the instrument so RemoteDataStoreDto CREATE messages there are also sent
        /// to this PC's /DataStorageController/RemoteDataStore route; runs on every tethered loop
        /// pass before the request is posted.
        /// </summary>
        private void RemoteRegistrationWhilePending()
        {
            Utilities.LocationToSend = LocationTakingControlOf;
            var dto = new SubscribeRemoteListenersDto {
                EndpointsToAdd = GenerateDataStorageRemoteListenerList(LocalLocationListeningOn)
            };
            dto.RemoteRegistrationsThatHaveRedirectedThis.Add(LocalLocationListeningOn);

            string result = Utilities.PostToBusController(dto,"/RemoteRegistration/Subscribe");
            // The link counts as down only when the returned text contains the
            // HttpRequestException type name; any other result, including an empty one, counts as
            // up.
            LinkIsUp = !result.Contains("System.Net.Http.HttpRequestException:");
        }

        /// <summary>
        /// Builds a single listener routing RemoteDataStoreDto CREATE to the given location; a null
        /// location throws.
        /// </summary>
        private static List<RemoteListener> GenerateDataStorageRemoteListenerList(string remoteLocation)
        {
            if (remoteLocation == null) throw new ArgumentNullException("remoteLocation");
            var returnValues = new List<RemoteListener>();
            returnValues.Add(new RemoteListener {
                DtoType = typeof(RemoteDataStoreDto),
                Verb = Verb.CREATE,
                RemoteEndpointRoute = "/DataStorageController/RemoteDataStore",
                LocationToSend = remoteLocation
            });
            return returnValues;
        }

        /// <summary>
        /// State is not changed here, so the final check still reflects whether this PC held the
        /// store when cleanup began.
        /// </summary>
        public void Cleanup() {
            Log("Connection is being Cleaned up: " + Name);
            RemoveRemoteRedirectionOfDataStorageDtosFromInstrument();
            RemoveForwardingOfAllDataStorageDtosToInstrument();
            StopSendingRequestToBecomeRemoteDataStore();

            if (State == ModeState.ReadWriteDataStorage)
                DisconnectFromLocal();
        }

        /// <summary>
        /// Each call makes a new token source and queues a loop on the thread pool; the Guid lets
        /// that loop remove its own dictionary entry.
        /// </summary>
        public void SendRequestToBecomeRemoteDataStore() {
            _threadControl = new CancellationTokenSource();
            _cancellationToken = _threadControl.Token;
            var taskId = Guid.NewGuid();
            lock (_sendRequestToBecomeRemoteDataStoreTasks) _sendRequestToBecomeRemoteDataStoreTasks.Add(taskId, Task.Run(() => SendRequestToBecomeRemoteDataStoreCommand(taskId), _cancellationToken));
        }

        private void SendRequestToBecomeRemoteDataStoreCommand(Guid taskId)
        {
            // Initial 30 s delay; cancellation ends it early and the while condition then exits
            // without a pass.
            _cancellationToken.WaitHandle.WaitOne(30000);
            int failedTetherChecks = 0;
            int sendTime = SendRequestToBecomeRemoteDataStoreTime;

            // Example timing: after the 30 s start the first pass waits 2000 ms, later passes wait
            // 10000 ms while Pending and 2000 ms once granted.
            while (!_cancellationToken.IsCancellationRequested)
            {
                if (_cancellationToken.WaitHandle.WaitOne(sendTime)) {
                    break;
                }
                sendTime = (State == ModeState.PendingReadWriteDataStorage) ? 10000 :
                                                            SendRequestToBecomeRemoteDataStoreTime;
                VerifyLocalLocationListeningOnStillExists();
                // With a reachable instrument the failure count resets, the subscription is
                // renewed and a fresh request is posted, carrying the same Identifier and address
                // pair that UpdateState checks in a grant.
                if (IsInstrumentTethered()) {
                    failedTetherChecks = 0;
                    RemoteRegistrationWhilePending();

                    var dataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
                    var dto = new RemoteDataStoreDto() {
                        Verb = Verb.CREATE,
                        Mode = Mode.LIVE,
                        Creator = "ZENVANIX PC Service Application",
                        TemporalProcessing = TemporalProcessing.DISCARD_UNHANDLED,
                        LocationTakingControlOf = LocationTakingControlOf,
                        LocationOfRemoteDataStore = LocalLocationListeningOn,
                        RemoteDataStoreId = dataStorageMode.Identifier,
                        RemoteDataStoreUserDefinedName = Name
                    };
                    dto.RemoteRegistrationsThatHaveRedirectedThis.Add(LocalLocationListeningOn);
                    Utilities.LocationToSend = LocationTakingControlOf;
                    string result = Utilities.PostToBusController(dto,"/DataStorageController/RemoteDataStore");
                    Log("Pulsing: Dto.UniqueId = " + dto.UniqueId + " result = " + result);
                } else {
                    // Trace: failures one to fifteen raise the count to 15, so the sixteenth
                    // consecutive failure publishes the failure response once; the count then
                    // passes 15 and nothing more is sent until a success resets it.
                    if (failedTetherChecks == 15) {
                        // Published locally with an empty store id and REPLAY mode;
                        // LocationOfRemoteDataStore carries marker text instead of an address.
                        DtoProcessor.Publish(new RemoteDataStoreDto() {
                            RemoteDataStoreId = Guid.Empty,
                            Mode = Mode.REPLAY,
                            Verb = Verb.RESPONSE,
                            TemporalProcessing = TemporalProcessing.DISCARD_UNHANDLED,
                            LocationTakingControlOf = LocationTakingControlOf,
                            LocationOfRemoteDataStore = "<Connection Failed Metadata>"
                        });
                        Log("Pulsing: Sent Internal Response <Connection Failed Metadata>");
                    }
                    ++failedTetherChecks;
                }
            }

            // Reached when the loop exits through cancellation.
            lock (_sendRequestToBecomeRemoteDataStoreTasks) _sendRequestToBecomeRemoteDataStoreTasks.Remove(taskId);
        }

        /// <summary>
        /// Builds http URLs on port 40527 from this host's IPv4 addresses, leaving out the fixed
        /// address that also returns early at the top, and checks LocalLocationListeningOn against
        /// them.
        /// </summary>
        private void VerifyLocalLocationListeningOnStillExists() {
            if (LocalLocationListeningOn == "http://169.254.153.2:40527") return;
            var addresses = new List<string>();
            IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress addr in ipEntry.AddressList) {
                if (addr.AddressFamily == AddressFamily.InterNetwork) {
                    if (addr.ToString().Equals("169.254.153.2")) {
                        continue;
                    } 
                    addresses.Add("http://" + addr + ":40527");
                }
            }

            // Only a connection holding the store reacts; State is not changed here, so the
            // response repeats on every loop pass while the address stays gone.
            if (!addresses.Contains(LocalLocationListeningOn) && State == ModeState.ReadWriteDataStorage) {
                DtoProcessor.Publish(new RemoteDataStoreDto() {
                    RemoteDataStoreId = Guid.Empty,
                    Mode = Mode.REPLAY,
                    Verb = Verb.RESPONSE,
                    TemporalProcessing = TemporalProcessing.DISCARD_UNHANDLED,
                    LocationTakingControlOf = LocationTakingControlOf,
                    LocationOfRemoteDataStore = "<Disconnect, IP went awway>",
                    EnableTraceEntriesIntoLog = true
                });
                Log("Lost IP Address of current connection, disconnecting from Local");
            }
        }

        /// <summary>
        /// Any response body counts as tethered and is discarded; a WebException means untethered,
        /// while other exceptions reach the caller.
        /// </summary>
        private bool IsInstrumentTethered() {
            try {
                WebClient client = new WebClient();
                client.DownloadString(LocationTakingControlOf + "/metadata");
                return true;
            } catch (WebException e) {
                Log("Metadata failed on connection thread: " + e.Message + "Location string = " + LocationTakingControlOf + "/metadata");
                return false;
            }
        }

        /// <summary>
        /// Posts a CREATE naming this address with an empty store id; Cleanup calls it only while
        /// the store is held.
        /// </summary>
        private void DisconnectFromLocal() {
            var dto = new RemoteDataStoreDto() {
                Verb = Verb.CREATE,
                Mode = Mode.LIVE,
                TemporalProcessing = TemporalProcessing.DISCARD_UNHANDLED,
                RemoteDataStoreId = Guid.Empty,
                LocationTakingControlOf = LocationTakingControlOf,
                LocationOfRemoteDataStore = LocalLocationListeningOn
            };
            dto.RemoteRegistrationsThatHaveRedirectedThis.Add(LocalLocationListeningOn);
            Utilities.PostToBusController(dto, "/DataStorageController/RemoteDataStore");
        }

        /// <summary>
        /// Drops the message unless LoggingEnabled is set; otherwise publishes it as a LogDto
        /// through DtoProcessor.
        /// </summary>
        public void Log(string msg){
                if (LoggingEnabled) {
                    DtoProcessor.Publish(new LogDto {Message = msg});
                }
        }
    }
}
