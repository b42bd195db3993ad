/*
 * Switches the shared DataStorageMode between read-write and write-only as remote data stores take
 * or give up control, reacting to DTOs delivered through listeners. Setting DtoProcessor creates
 * the ActiveListeners and subscribes four handlers, so it must be set before messages arrive and
 * before any handler publishes. Control-mode RemoteDataStoreDto messages compare the incoming
 * store id with the local identifier to enter or leave write-only state; other modes are handled
 * as a dropped link. Send failures and unsubscribes for the current remote location become a drop
 * message, and end-of-experiment messages received in write-only state schedule a delayed delete.
 * Cleanup cancels pending delays and releases the listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DataStorage.Controller.Dtos;
using DTOProcessor;
using RemoteRegistration.Controller.Dtos;

namespace ZENVANIX.DataStorage {
    public class WriteOnlyDataStorageController {
        /// <summary>
        /// Cancelled by Cleanup, which cuts short the 30-second wait in DelayedDeleteOfExperiment.
        /// </summary>
        private readonly CancellationTokenSource _threadControl;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Optional callback for status text; every call uses ?. so a null value is allowed.
        /// </summary>
        public ReportStatus ReportStatus;

        private ActiveListeners _activeListeners;
        private IDtoProcessor _dtoProcessor;
        public IDtoProcessor DtoProcessor {
            set {
                _dtoProcessor = value;
                _activeListeners = new ActiveListeners { DtoProcessor = _dtoProcessor };
                _activeListeners.Subscribe(new Listener<RemoteDataStoreDto>().Bind(RemoteDataStoreHandler));             
                _activeListeners.Subscribe(new Listener<EndExperimentDto>().Bind(EndExperimentHandler));
                _activeListeners.Subscribe(new Listener<SendErrorsDto>().Bind(UnregisterOnFailedToSend));
                _activeListeners.Subscribe(new Listener<UnsubscribeRemoteListenersDto>().Bind(UnregisterOnPcUnsubscribe));
            }
        }

        /// <summary>
        /// Keyed by experiment id, so repeated end messages for one experiment schedule only one
        /// delayed delete while it is pending.
        /// </summary>
        private readonly Dictionary<Guid, Task> _endExperimentTasks;

        /// <summary>
        /// The process-wide instance, so State changes made here also control
        /// DataStorageMode.Publish everywhere.
        /// </summary>
        private readonly DataStorageMode _dataStorageMode = DataStorageModeSingleton.Instance.DataStorageMode;
        /// <summary>
        /// Location of the remote store currently in control; it is null while the local store is
        /// active.
        /// </summary>
        private string _remoteDataStoreLocation;

        public WriteOnlyDataStorageController() {
            _threadControl = new CancellationTokenSource();
            _cancellationToken = _threadControl.Token;

            _endExperimentTasks = new Dictionary<Guid, Task>();
        }

        private void RemoteDataStoreHandler(RemoteDataStoreDto dto) {
            if (dto.Mode == Mode.Control) {
                ChangeStateBasedOnLocalControlResponse(dto);
            } else {
                ChangeStateBasedOnLinkDropping(dto);
            }
        }

        private void ChangeStateBasedOnLocalControlResponse(RemoteDataStoreDto dto) {             
            switch (_dataStorageMode.State) {
                case DataStorageMode.ModeState.ReadWriteDataStorage:
                    // Write-only is entered only for a real foreign id. A remote sending its own
                    // Guid switches the state; Guid.Empty or this instance's Identifier leaves it
                    // unchanged.
                    if (dto.RemoteDataStoreId != Guid.Empty && dto.RemoteDataStoreId != _dataStorageMode.Identifier) {
                        ReportStatus?.Invoke("PC DataStore now active.");
                        _dataStorageMode.State = DataStorageMode.ModeState.WriteOnlyDataStorage;
                        _remoteDataStoreLocation = dto.LocationOfRemoteDataStore;

                        _dtoProcessor.Publish(new LogDto {Message = "ChangeStateBasedOnLocalControlResponse() Server State = WriteOnlyDataStorage, To " + dto.LocationOfRemoteDataStore});
                    }
                    break;
                case DataStorageMode.ModeState.WriteOnlyDataStorage:
                    // Stays empty when neither branch applies, so the unsubscribe published below
                    // removes nothing.
                    var remoteOnEndpoints = new List<RemoteListener>();
                    if (dto.RemoteDataStoreId == Guid.Empty || dto.RemoteDataStoreId == _dataStorageMode.Identifier) {
                        ReportStatus?.Invoke("Instrument DataStore now active.");
                        _dataStorageMode.State = DataStorageMode.ModeState.ReadWriteDataStorage;
                        _dtoProcessor.Publish(new LogDto {Message = "ChangeStateBasedOnLocalControlResponse() Server State = ReadWriteDataStorage, To Local"});

                        // The listener list is built from the old location before that location is
                        // cleared, because it is needed to unsubscribe the store that is giving up
                        // control.
                        remoteOnEndpoints = RemoteUtilities.GenerateDataStorageRemoteListenerList(_remoteDataStoreLocation, "");
                        _remoteDataStoreLocation = null;
                        _dtoProcessor.Publish(new RemoteDataStoreDto {Verb = Verb.Register, Mode = Mode.State, TemporalProcessing = TemporalProcessing.OnlyLive, RemoteDataStoreId = Guid.NewGuid(), LocationTakingControlOf = "<PCService Dropped>", LocationOfRemoteDataStore = "<PCService Dropped>"});
                    } else if (dto.LocationOfRemoteDataStore != _remoteDataStoreLocation) {
                        ReportStatus?.Invoke("PC DataStore now active.");
                        _dtoProcessor.Publish(new LogDto {Message = "ChangeStateBasedOnLocalControlResponse() Server State = WriteOnlyDataStorage, To " + dto.LocationOfRemoteDataStore});

                        remoteOnEndpoints = RemoteUtilities.GenerateDataStorageRemoteListenerList(_remoteDataStoreLocation, "");
                        _remoteDataStoreLocation = dto.LocationOfRemoteDataStore;
                    }

                    // Published in every write-only case, even when the list is empty.
                    _dtoProcessor.Publish(new UnsubscribeRemoteListenersDto { Verb = Verb.Unsubscribe, EndpointsToRemove = remoteOnEndpoints });
                    break;
            }
        }

        private void ChangeStateBasedOnLinkDropping(RemoteDataStoreDto dto) {
            // Acts only in write-only state, for an empty id, and for the location currently in
            // control; any other drop message is ignored.
            if (_dataStorageMode.State != DataStorageMode.ModeState.WriteOnlyDataStorage || dto.RemoteDataStoreId != Guid.Empty || dto.LocationOfRemoteDataStore != _remoteDataStoreLocation ) return;
            ReportStatus?.Invoke("Instrument DataStore now active.");
            _dataStorageMode.State = DataStorageMode.ModeState.ReadWriteDataStorage;
            _remoteDataStoreLocation = null;

            _dtoProcessor.Publish(new LogDto {Message = "ChangeStateBasedOnLinkDropping() Server State = ReadWriteDataStorage"});
            Debug.WriteLine("ChangeStateBasedOnLinkDropping() Server State = ReadWriteDataStorage");

            // Uses the dto's location, which equals the old _remoteDataStoreLocation because of
            // the guard, since the field has already been cleared.
            var remoteListenerEndpoints = RemoteUtilities.GenerateDataStorageRemoteListenerList(dto.LocationOfRemoteDataStore,"");
            _dtoProcessor.Publish(new UnsubscribeRemoteListenersDto { Verb = Verb.Unsubscribe, EndpointsToRemove = remoteListenerEndpoints });
        }

        private void EndExperimentHandler(EndExperimentDto dto) {
            // Deletes are scheduled only for non-control messages that arrive while in write-only
            // state.
            if (dto.Mode == Mode.Control || _dataStorageMode.State != DataStorageMode.ModeState.WriteOnlyDataStorage) return;

            // The check and the add happen under one lock, so two concurrent messages for the same
            // id cannot both schedule a task.
            lock (_endExperimentTasks) if (!_endExperimentTasks.ContainsKey(dto.ExperimentId)) _endExperimentTasks.Add(dto.ExperimentId, Task.Run(() => DelayedDeleteOfExperiment(dto.ExperimentId), _cancellationToken));
        }

        private void UnregisterOnFailedToSend(SendErrorsDto dto) {
            if (dto.EndpointHavingTrouble.LocationToSend == _remoteDataStoreLocation) {
                // Sends an empty id and the failing location, which are the values
                // ChangeStateBasedOnLinkDropping requires if this message reaches this controller.
                _dtoProcessor.Publish(new RemoteDataStoreDto { Verb = Verb.Register, Mode = Mode.State, TemporalProcessing = TemporalProcessing.OnlyLive, RemoteDataStoreId = Guid.Empty, LocationTakingControlOf = "<PCService Dropped>", LocationOfRemoteDataStore = dto.EndpointHavingTrouble.LocationToSend });
            }
        }

        private void UnregisterOnPcUnsubscribe(UnsubscribeRemoteListenersDto dto) {
            // Only the first endpoint is compared.
            if (dto.EndpointsToRemove.Count > 0 && dto.EndpointsToRemove[0].LocationToSend == _remoteDataStoreLocation) {
                // Same drop message as for send failures, with a different placeholder in
                // LocationTakingControlOf.
                _dtoProcessor.Publish(new RemoteDataStoreDto { Verb = Verb.Register, Mode = Mode.State, TemporalProcessing = TemporalProcessing.OnlyLive, RemoteDataStoreId = Guid.Empty, LocationTakingControlOf = "<PCService Unsubscribed>", LocationOfRemoteDataStore = dto.EndpointsToRemove[0].LocationToSend  });               
            }
        }

        private void DelayedDeleteOfExperiment(Guid experimentId) {
            try {
                // Returns after 30 seconds, or earlier when Cleanup cancels the token; the result
                // is not checked, so the state check below runs in both cases.
                _cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30.00));
                // The state is checked again after the delay, so nothing is deleted if the local
                // store took back control in the meantime.
                if (_dataStorageMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage) {
                    Debug.WriteLine("EndExperimentDtoHandler() experimentId = " + experimentId);
                    _dtoProcessor.Publish(new InternalDeleteExperimentDto { ExperimentId = experimentId, Verb = Verb.Unsubscribe, Mode = Mode.State });
                    _dtoProcessor.Publish(new ApplicationLogDto { Message = "EndExperimentDtoHandler() experimentId = " + experimentId });
                }
            } catch (Exception exception) {
                Debug.WriteLine("EndExperimentDtoHandler() Exception: " + exception.Message);
                // The ?. keeps a missing processor from throwing inside the catch block.
                _dtoProcessor?.Publish(new ExceptionDto(exception));
            }
            // Runs on a pool thread while the handler may add to the dictionary, so both lock it.
            lock (_endExperimentTasks) _endExperimentTasks.Remove(experimentId);
        }

        public void Cleanup() {
            // The token is cancelled before the listeners are cleaned up, so pending delays wake
            // up first.
            _threadControl.Cancel();
            _activeListeners?.Cleanup();
        }
    }
}
