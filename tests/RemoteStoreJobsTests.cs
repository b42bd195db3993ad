/*
 * Tests for three areas: the database size limit, the instrument's write-only mode, and the PC
 * service's connections to instruments. Mode and connection state are read through process-wide
 * singletons after each message. Control and grant messages are published on the host's bus, and
 * the tests then check the resulting state. InstrumentStandIn runs a local HTTP listener that
 * records every request's path and body. The PC-side tests use it to assert which calls the
 * connection makes (subscribe, unsubscribe, release) and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DataStorage.Controller.Dtos;
using DataStorage.SharedObjects_S;
using DTOProcessor;
using RemoteRegistration.Controller.Dtos;
using Xunit;
using ZENVANIX.DataStorage;
using ZENVANIX.Resources;

namespace DataStorage.Tests
{
    /// <summary>
    /// The store's size limit, the instrument's write-only mode and the PC service's connections.
    /// </summary>
    public class RemoteStoreJobsTests
    {
        /// <summary>
        /// Location named as the controlling PC by Control. Giving the store back only works from
        /// this location.
        /// </summary>
        private const string Pc = "http://127.0.0.1:40527";
        /// <summary>
        /// A second location. Its give-back attempts are ignored while Pc is in control, and it
        /// takes over control in the takeover test.
        /// </summary>
        private const string OtherPc = "http://127.0.0.1:40999";
        private const string Subscribe = "/RemoteRegistration/Subscribe";
        private const string Unsubscribe = "/RemoteRegistration/Unsubscribe";
        /// <summary>
        /// Path the connection posts its release to when it gives up an instrument's store.
        /// </summary>
        private const string Release = "/DataStorageController/RemoteDataStore";

        /// <summary>
        /// Each of these getters reads the singleton anew, so it reflects state changed by any
        /// message handled since the last read.
        /// </summary>
        private static DataStorageMode StoreMode { get { return DataStorageModeSingleton.Instance.DataStorageMode; } }
        private static bool WriteOnly { get { return StoreMode.State == DataStorageMode.ModeState.WriteOnlyDataStorage; } }
        private static ReadWriteModeDataStorageController Rw { get { return ReadWriteModeDataStorageControllerSingleton.Instance.ReadWriteModeDataStorageController; } }

        private static void Control(TestHost host, Guid id, string location = Pc)
        {
            // A non-empty id puts the store under that PC's control, making the instrument
            // write-only. Guid.Empty gives the store back.
            host.Bus.Publish(new RemoteDataStoreDto { Mode = Mode.Control, RemoteDataStoreId = id, LocationOfRemoteDataStore = location });
        }

        private static MeasurementQueryDto Count(Guid experimentId)
        {
            return new MeasurementQueryDto { ExperimentId = experimentId, GetCountOnly = true, SqlString = "SELECT COUNT(_id) FROM Measurement WHERE ExperimentId='" + experimentId + "'" };
        }

        [Fact]
        public void StoreOverTheSizeLimitRefusesWrites()
        {
            var folder = Path.Combine(Path.GetTempPath(), "sizelimit-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                using (var host = new TestHost())
                {
                    // Reinitializes storage on a fresh database in the temp folder, with a size
                    // enforcer watching that folder.
                    ZENVANIX.DataStorage_PCL.DataStorage.Initialize(new SQLite.Net.Platform.Win32.SQLitePlatformWin32(), Path.Combine(folder, "zenvanix_data.db"), new CustomOrmSerializer(), 4, new DatabaseSizeEnforcer(folder));
                    Assert.Single(host.Send(StartTests.Sample(Guid.NewGuid())));
                    // After a file of this length is created in the watched folder, the next write
                    // is expected to fail with the "Database full" message.
                    using (var big = File.Create(Path.Combine(folder, "big.db"))) big.SetLength(4290000001);
                    var e = Assert.Throws<Exception>(() => host.Send(StartTests.Sample(Guid.NewGuid())));
                    Assert.Equal("SQLiteException - Database full", e.Message);
                }
            }
            finally
            {
                // The folder is deleted even when an assertion fails, together with the large
                // file.
                Directory.Delete(folder, true);
            }
        }

        // ---- The instrument's write-only mode

        [Fact]
        public void ControlFromPcMakesInstrumentWriteOnlyUntilGivenBack()
        {
            using (var host = new TestHost())
            {
                var experimentId = Guid.NewGuid();
                Control(host, Guid.NewGuid());
                Assert.True(WriteOnly);
                // While write-only, the sample gets no answer and no NewDataDto is published.
                // Queries get no answer at all rather than an empty result.
                Assert.Empty(host.Send(StartTests.Sample(experimentId)));
                Assert.Empty(host.Published.OfType<NewDataDto>());
                Assert.Empty(host.Send(Count(experimentId)));

                Control(host, Guid.Empty);
                Assert.False(WriteOnly);
                // After the store is given back, the sample sent during write-only is counted, so
                // it was written even though it was not answered.
                Assert.Equal(1, host.Send(Count(experimentId)).Single().Count);
            }
        }

        [Theory]
        [InlineData("link drop")]
        [InlineData("send error")]
        [InlineData("unsubscribe")]
        public void StoreComesBackOnlyFromTheLocationInControl(string how)
        {
            using (var host = new TestHost())
            {
                Control(host, Guid.NewGuid());
                // A give-back from a location other than the one in control is ignored, in each of
                // the three forms.
                GiveBack(host, how, OtherPc);
                Assert.True(WriteOnly);
                GiveBack(host, how, Pc);
                Assert.False(WriteOnly);
            }
        }

        private static void GiveBack(TestHost host, string how, string location)
        {
            // A link drop is a State-mode message with an empty id. A send error names the
            // endpoint having trouble. An unsubscribe lists that location's data storage
            // listeners.
            if (how == "link drop") host.Bus.Publish(new RemoteDataStoreDto { Mode = Mode.State, RemoteDataStoreId = Guid.Empty, LocationOfRemoteDataStore = location });
            else if (how == "send error") host.Bus.Publish(new SendErrorsDto { EndpointHavingTrouble = new RemoteListener { LocationToSend = location } });
            else host.Bus.Publish(new UnsubscribeRemoteListenersDto { EndpointsToRemove = RemoteUtilities.GenerateDataStorageRemoteListenerList(location, "") });
        }

        [Fact]
        public void RepeatedPulseKeepsControlAndAnotherPcTakesItOver()
        {
            using (var host = new TestHost())
            {
                var pcId = Guid.NewGuid();
                Control(host, pcId);
                // A repeated pulse from the same PC id keeps control. The last unsubscribe message
                // lists no endpoints, so nobody is dropped.
                Control(host, pcId);
                Assert.True(WriteOnly);
                Assert.Empty(host.Published.OfType<UnsubscribeRemoteListenersDto>().Last().EndpointsToRemove);

                // A new id from another location takes control and publishes an unsubscribe for
                // the previous PC, Pc.
                Control(host, Guid.NewGuid(), OtherPc);
                Assert.Equal(Pc, host.Published.OfType<UnsubscribeRemoteListenersDto>().Last().EndpointsToRemove[0].LocationToSend);
                // Pc no longer holds control, so its link drop does not give the store back.
                GiveBack(host, "link drop", Pc);
                Assert.True(WriteOnly);

                // A Control message carrying the store's own Identifier gives the store back, even
                // from OtherPc.
                Control(host, StoreMode.Identifier, OtherPc);
                Assert.False(WriteOnly);
            }
        }

        [Fact]
        public void EndExperimentWhileWriteOnlyDeletesLocalCopyWhenTheWaitEnds()
        {
            using (var host = new TestHost())
            {
                var experimentId = Guid.NewGuid();
                host.Send(StartTests.Sample(experimentId));
                // A separate write-only controller on the host's bus handles the EndExperimentDto
                // with its delayed delete.
                var writeOnly = new WriteOnlyDataStorageController { DtoProcessor = host.Bus };
                Control(host, Guid.NewGuid());
                host.Bus.Publish(new EndExperimentDto { Mode = Mode.ToBeProcessed, ExperimentId = experimentId });
                // Once the delayed delete has started, Cleanup cuts its 30 s wait short; the write-only state
                // still decides that the delete runs.
                Thread.Sleep(500);
                writeOnly.Cleanup();
                // The Published list is filled from another thread here, so it is read under its
                // lock. The wait ends once a log entry appears, or after 5 s.
                Assert.True(SpinWait.SpinUntil(() => { lock (host.Published) return host.Published.OfType<ApplicationLogDto>().Any(); }, 5000));

                Control(host, Guid.Empty);
                // Back in read-write mode, the experiment's local copy has been deleted: its count
                // is 0.
                Assert.Equal(0, host.Send(Count(experimentId)).Single().Count);
            }
        }

        // ---- The PC service's connections to instruments

        /// <summary>
        /// An instrument on 127.0.0.1 and a free port: every request answers 200, POSTs are recorded as "path body".
        /// </summary>
        private sealed class InstrumentStandIn : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly List<string> _posts = new List<string>();
            public readonly string Location;
            /// <summary>Called with each request's path on the listener's thread, before it is answered.</summary>
            public Action<string> OnRequest = path => { };

            public InstrumentStandIn()
            {
                // Binds to port 0 so that the system picks a free port, then releases it so the
                // HTTP listener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Location = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add(Location + "/");
                _listener.Start();
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext blocks until the next request. Once Dispose closes the
                            // listener it throws, which ends the loop through the empty catch.
                            var context = _listener.GetContext();
                            using (var reader = new StreamReader(context.Request.InputStream))
                                lock (_posts) _posts.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                            // OnRequest runs before the response is closed, so the sender is still
                            // waiting on this request while the callback runs.
                            OnRequest(context.Request.Url.AbsolutePath);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                });
            }

            /// <summary>
            /// Returns a copy taken under the lock, because requests are added on the listener's
            /// thread.
            /// </summary>
            public List<string> Posts { get { lock (_posts) return _posts.ToList(); } }

            /// <summary>
            /// Keeps the text before the first space: "/RemoteRegistration/Subscribe {…}" becomes
            /// "/RemoteRegistration/Subscribe".
            /// </summary>
            public List<string> Paths { get { return Posts.Select(p => p.Split(' ')[0]).ToList(); } }

            public void Dispose() { _listener.Close(); }
        }

        private static string Instrument(string location, bool enabled)
        {
            // Builds one instrument entry with unquoted values. true becomes "Enabled:True", as
            // bool.ToString gives.
            return "{StrFormattedIpAddress:" + location + ",Enabled:" + enabled + ",PcDescription:Lab PC}";
        }

        private static ExperimentSetupDto Setup(params string[] instruments)
        {
            // The machine name is used as the serial number, and the entries are joined into one
            // bracketed list under "InstrumentConnections".
            return new ExperimentSetupDto { Settings = new Dictionary<string, object> { { "serialnumber", Environment.MachineName }, { "InstrumentConnections", "[" + string.Join(",", instruments) + "]" } } };
        }

        private static void Grant(TestHost host, string instrument, Guid? id = null, string local = null)
        {
            // Defaults to the store's own identifier and the first local listening address, which
            // together make a matching grant. Passing another id or local address sends a grant
            // for another store or a failure notice.
            host.Bus.Publish(new RemoteDataStoreDto { Mode = Mode.Response, RemoteDataStoreId = id ?? StoreMode.Identifier, LocationOfRemoteDataStore = local ?? Rw.LocalListeningOnAddresses[0], LocationTakingControlOf = instrument });
        }

        [Fact]
        public void PcServiceConnectsToListedInstrumentTakesItsStoreAndReleasesIt()
        {
            using (var instrument = new InstrumentStandIn())
            {
                using (var host = new TestHost(TestHost.PcApplicationName))
                {
                    host.Send(Setup(Instrument(instrument.Location, true)));
                    // One connection per local listening address, keyed by that address followed
                    // by the instrument's location.
                    Assert.Equal(Rw.LocalListeningOnAddresses.Select(a => a + instrument.Location).OrderBy(k => k), Rw.Connections.Keys.OrderBy(k => k));
                    Assert.All(Rw.DumpConnections(), d => Assert.Equal("Location =" + instrument.Location + " Name=Lab PC State =PendingReadWriteDataStorage", d));

                    // The grant moves the connection from pending to read-write. It also makes
                    // exactly one subscribe call to the instrument and publishes a matching
                    // subscribe message.
                    Grant(host, instrument.Location);
                    Assert.Equal(Connection.ModeState.ReadWriteDataStorage, Rw.Connections[Rw.LocalListeningOnAddresses[0] + instrument.Location].State);
                    Assert.Equal(new[] { Subscribe }, instrument.Paths);
                    Assert.Equal(instrument.Location, host.Published.OfType<SubscribeRemoteListenersDto>().Single().EndpointsToAdd[0].LocationToSend);
                }
                // Disposing the host removes every connection. Each one first unsubscribes and
                // then posts a release whose RemoteDataStoreId is Guid.Empty.
                Assert.Empty(Rw.Connections);
                Assert.Equal(new[] { Subscribe, Unsubscribe, Release }, instrument.Paths);
                Assert.Contains("\"RemoteDataStoreId\":\"00000000000000000000000000000000\"", instrument.Posts.Last());
            }
        }

        [Fact]
        public void ReleaseReachesItsOwnInstrumentWhenAnotherConnectionPostsFromAnotherThreadMeanwhile()
        {
            using (var first = new InstrumentStandIn())
            using (var second = new InstrumentStandIn())
            using (var host = new TestHost(TestHost.PcApplicationName))
            {
                host.Send(Setup(Instrument(first.Location, true), Instrument(second.Location, true)));
                Grant(host, first.Location);
                // The second instrument's grant is handled on the first one's listener thread, between the first
                // connection's unsubscribe and its release.
                first.OnRequest = path => { if (path == Unsubscribe) Grant(host, second.Location); };
                Rw.Connections[Rw.LocalListeningOnAddresses[0] + first.Location].Cleanup();
                // The first connection's release still reaches its own instrument, and the second
                // instrument only sees its subscribe.
                Assert.Equal(new[] { Subscribe, Unsubscribe, Release }, first.Paths);
                Assert.Equal(new[] { Subscribe }, second.Paths);
            }
        }

        [Fact]
        public void RepeatedGrantSubscribesOnceAndAnotherIdOrFailureNoticeMakesItPending()
        {
            using (var instrument = new InstrumentStandIn())
            using (var host = new TestHost(TestHost.PcApplicationName))
            {
                host.Send(Setup(Instrument(instrument.Location, true)));
                var connection = Rw.Connections[Rw.LocalListeningOnAddresses[0] + instrument.Location];
                Grant(host, instrument.Location);
                // A second identical grant changes nothing: still a single subscribe call and a
                // single subscribe message.
                Grant(host, instrument.Location);
                Assert.Equal(new[] { Subscribe }, instrument.Paths);
                Assert.Single(host.Published.OfType<SubscribeRemoteListenersDto>());

                // A grant with a different id revokes the store: the connection becomes pending
                // and unsubscribes.
                Grant(host, instrument.Location, Guid.NewGuid());
                Assert.Equal(Connection.ModeState.PendingReadWriteDataStorage, connection.State);
                Assert.Equal(new[] { Subscribe, Unsubscribe }, instrument.Paths);

                Grant(host, instrument.Location);
                // An empty id with this local text is a failure notice. After a fresh grant it
                // also returns the connection to pending with another unsubscribe.
                Grant(host, instrument.Location, Guid.Empty, "<Connection Failed Metadata>");
                Assert.Equal(Connection.ModeState.PendingReadWriteDataStorage, connection.State);
                Assert.Equal(new[] { Subscribe, Unsubscribe, Subscribe, Unsubscribe }, instrument.Paths);

                // Another store's grant revokes this one also where the local store is write-only.
                Grant(host, instrument.Location);
                StoreMode.State = DataStorageMode.ModeState.WriteOnlyDataStorage;
                Grant(host, instrument.Location, Guid.NewGuid());
                Assert.Equal(Connection.ModeState.PendingReadWriteDataStorage, connection.State);
            }
        }

        [Fact]
        public void DisabledOrDeletedInstrumentsAreRemoved()
        {
            using (var instrument = new InstrumentStandIn())
            using (var host = new TestHost(TestHost.PcApplicationName))
            {
                host.Send(Setup(Instrument(instrument.Location, true), Instrument(OtherPc, true)));
                // Two listed instruments give two connections per local listening address.
                Assert.Equal(2 * Rw.LocalListeningOnAddresses.Count, Rw.Connections.Count);
                Grant(host, instrument.Location);

                // The new list disables the first instrument and omits OtherPc, so both are
                // removed. The granted one unsubscribes and releases first.
                host.Send(Setup(Instrument(instrument.Location, false)));
                Assert.Empty(Rw.Connections);
                Assert.Equal(new[] { Subscribe, Unsubscribe, Release }, instrument.Paths);
            }
        }

        [Fact]
        public void MergeAndRemovalKeepTheTetherKey()
        {
            using (var host = new TestHost(TestHost.PcApplicationName))
            {
                // Copies the tethered connection and adds it under its usual key of local address
                // plus target location.
                var tether = new Connection(Rw.TetheredConnection);
                Rw.Connections[tether.LocalLocationListeningOn + tether.LocationTakingControlOf] = tether;
                // A response before any instrument list has been read.
                Rw.LocalListeningOnAddresses = null;
                // With no local addresses known yet, a grant for another id still has to find the
                // tether connection by its own addresses.
                Grant(host, tether.LocationTakingControlOf, Guid.NewGuid(), tether.LocalLocationListeningOn);
                Rw.MergeDbConnectionsWithLocalConnections(new[] { new InstrumentConnectionInfo { StrFormattedIpAddress = OtherPc, Enabled = true, PcDescription = "Lab PC" } });
                // Merging a list that does not contain the tether keeps the tether's name.
                Assert.Equal(ZENVANIXStrings.strTetheredPC, tether.Name);

                // Removing everything missing from an empty list keeps only the tether's key.
                Rw.RemoveConnectionsDeletedFromDb(new InstrumentConnectionInfo[0]);
                Assert.Equal(new[] { "http://169.254.153.2:40527http://169.254.153.1:1337" }, Rw.Connections.Keys);
            }
        }
    }
}
