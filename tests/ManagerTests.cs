/*
 * Exercises the shared Manager instance over loopback TCP and through its incoming queue. The
 * constructor resets every delegate the Manager holds, clears its handlers and registers one Text
 * handler that fills received, so each test starts from the same wiring. Socket tests open a
 * server on a port that FreePort found. They then call Pump, which drives Update until a delegate
 * has recorded the expected connection, message or error. Dispatch tests skip sockets: Queue puts
 * Text messages on the queue with no connection, and a single Update call hands them to the
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dorvaVik.Network;
using ProtoBuf;
using Xunit;

// The Manager is one per process, and each test sets its delegates and handlers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dorvaVik.Network.Tests
{
    [ProtoContract]
    public class Text
    {
        [ProtoMember(1)]
        public string Value { get; set; }
    }

    // Sent under its name, which GetPacketType does not know.
    [ProtoContract]
    public class Unknown
    {
        [ProtoMember(1)]
        public int Value { get; set; }
    }

    public class ManagerTests
    {
        /// <summary>
        /// The .invalid top-level name is reserved and does not resolve, so lookups of it fail.
        /// </summary>
        private const string NoSuchHost = "no-such-host.invalid";

        private readonly Manager manager = Manager.Instance;
        /// <summary>
        /// These three are filled by Manager delegates and read inside Pump's conditions.
        /// </summary>
        private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<Connection> connected = new ConcurrentQueue<Connection>();
        private readonly ConcurrentQueue<Connection> accepted = new ConcurrentQueue<Connection>();
        /// <summary>
        /// Filled by the Text handler, which runs inside Update or RunMessage, so tests read it
        /// right after those calls.
        /// </summary>
        private readonly List<string> received = new List<string>();

        public ManagerTests()
        {
            // Lines read as "LL_WARNING message", the form that the log assertions below match.
            this.manager.OnNetworkLog = (level, msg) => this.log.Enqueue(level + " " + msg);
            this.manager.GetPacketTypeName = type => type.Name;
            this.manager.GetPacketType = name => name == nameof(Text) ? typeof(Text) : null;
            // The instance outlives each test, so delegates that a previous test set are cleared
            // here.
            this.manager.OnServerError = null;
            this.manager.OnConnectionError = null;
            this.manager.OnDisconnect = null;
            this.manager.MessageFilter = null;
            this.manager.OnNewConnection = conn =>
            {
                this.accepted.Enqueue(conn);
                return true;
            };
            this.manager.OnConnected = conn =>
            {
                this.connected.Enqueue(conn);
                return true;
            };
            this.manager.PauseNetwork(false);
            this.manager.ClearHandler();
            // Called after ClearHandler and before the handler is registered, so whatever an
            // earlier test left queued meets no handler.
            this.manager.Update();
            this.manager.RegisterHandler<Text>((conn, msg) => this.received.Add(msg.Value));
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the port is
            // free again for OpenServer.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Calls Update until done holds or five seconds pass.
        private bool Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                this.manager.Update();
                Thread.Sleep(10);
            }
            // Checked once more so that a condition met on the last pass counts. A false result
            // after five seconds makes the caller's Assert fail instead of waiting forever.
            return done();
        }

        private Connection Connect(int port)
        {
            // OpenConnection returns before the link is up, so the test goes on only after
            // OnConnected has queued this connection.
            Connection client = this.manager.OpenConnection("127.0.0.1", port);
            Assert.NotNull(client);
            Assert.True(this.Pump(() => this.connected.Contains(client)));
            return client;
        }

        private Server OpenPair(out Connection client, out Connection serverSide)
        {
            int port = FreePort();
            Server server = this.manager.OpenServer("127.0.0.1", port);
            client = this.Connect(port);
            Assert.True(this.Pump(() => this.accepted.Count == 1));
            // accepted is empty when each test starts, so its only entry is the server side of
            // this client.
            this.accepted.TryPeek(out serverSide);
            return server;
        }

        private void Queue(params string[] values)
        {
            foreach (string value in values)
            {
                // A null connection puts the message straight on the incoming queue, with no
                // socket involved.
                this.manager.AddMessage(null, new Text { Value = value });
            }
        }

        [Fact]
        public void OpenServer_AcceptsAsOnNewConnectionDecidesUntilClosed()
        {
            int port = FreePort();
            // The first call throws and the second returns false, since a count of 2 is not above
            // 2. The third returns true, so only the third link is taken.
            this.manager.OnNewConnection = conn =>
            {
                this.accepted.Enqueue(conn);
                if (this.accepted.Count == 1)
                {
                    throw new InvalidOperationException("caller failed");
                }
                return this.accepted.Count > 2;
            };
            Server server = this.manager.OpenServer("127.0.0.1", port);
            Assert.NotNull(server);
            // Connect waits only for the client side, so refused links still count as connected
            // there. Each link sends a message naming its fate.
            this.Connect(port).Send(new Text { Value = "failed" });
            this.Connect(port).Send(new Text { Value = "refused" });
            this.Connect(port).Send(new Text { Value = "started" });
            Assert.True(this.Pump(() => this.received.Contains("started")));
            // Exactly one value: messages from the link whose OnNewConnection threw and from the
            // refused link never reach a handler.
            Assert.Equal(new[] { "started" }, this.received);

            server.Close();
            Exception error = null;
            this.manager.OnConnectionError = (conn, e) => error = e;
            // The return value is ignored; the refusal is expected to arrive through
            // OnConnectionError as a SocketException.
            this.manager.OpenConnection("127.0.0.1", port);
            Assert.True(this.Pump(() => error is SocketException));
        }

        [Fact]
        public void OpenServer_GivesNullWhenItCannotListen()
        {
            int port = FreePort();
            Assert.Null(this.manager.OpenServer(NoSuchHost, port));
            Server first = this.manager.OpenServer("127.0.0.1", port);
            // The first server holds the port, so a second server on it yields null.
            Assert.Null(this.manager.OpenServer("127.0.0.1", port));
            first.Close();
        }

        [Fact]
        public void OpenConnection_ConnectsAndStartsReceiving()
        {
            int port = FreePort();
            Server server = this.manager.OpenServer("127.0.0.1", port);
            Connection client = this.Connect(port);
            Assert.True(this.Pump(() => this.accepted.Count == 1));
            // The only accepted entry is the server side of this client.
            this.accepted.ToArray()[0].Send(new Text { Value = "to client" });
            Assert.True(this.Pump(() => this.received.Contains("to client")));

            // The same connection connects again after a disconnect, and receives again.
            client.Disconnect(1000);
            Assert.True(client.Connect("127.0.0.1", port, 5000, 5000));
            // Reconnecting raises OnConnected again and the server accepts a second link, so both
            // queues reach two.
            Assert.True(this.Pump(() => this.connected.Count == 2 && this.accepted.Count == 2));
            this.accepted.ToArray()[1].Send(new Text { Value = "again" });
            Assert.True(this.Pump(() => this.received.Contains("again")));
            server.Close();
        }

        [Fact]
        public void OpenConnection_GivesNullWhenItCannotConnect()
        {
            Assert.Null(this.manager.OpenConnection(NoSuchHost, FreePort()));
            // 70000 is beyond the largest TCP port, 65535, and yields null.
            Assert.Null(this.manager.OpenConnection("127.0.0.1", 70000));
        }

        [Fact]
        public void Send_DeliversMessagesInOrder()
        {
            Server server = this.OpenPair(out Connection client, out Connection serverSide);
            string[] values = { "one", "two", "three" };
            foreach (string value in values)
            {
                client.Send(new Text { Value = value });
            }
            Assert.True(this.Pump(() => this.received.Count == values.Length));
            // Order is checked too, not just the count.
            Assert.Equal(values, this.received);
            server.Close();
        }

        [Fact]
        public void Send_OfAnUnknownTypeName_IsLoggedAndDropped()
        {
            Server server = this.OpenPair(out Connection client, out Connection serverSide);
            // The message after it must still arrive, so one unresolved name does not stop the
            // stream.
            client.Send(new Unknown { Value = 7 });
            client.Send(new Text { Value = "after" });
            Assert.True(this.Pump(() => this.received.Contains("after")));
            Assert.Contains(this.log, line => line.Contains("can not find packet type for Unknown"));
            server.Close();
        }

        [Fact]
        public void Update_HandsEachMessageToTheHandlersOfItsExactType()
        {
            List<string> second = new List<string>();
            int baseCalls = 0;
            this.manager.RegisterHandler<Text>((conn, msg) => second.Add(msg.Value));
            // Text derives from object, yet this handler must get no call.
            this.manager.RegisterHandler<object>((conn, msg) => baseCalls++);
            this.Queue("a", "b");
            this.manager.Update();
            Assert.Equal(new[] { "a", "b" }, this.received);
            Assert.Equal(new[] { "a", "b" }, second);
            Assert.Equal(0, baseCalls);
        }

        [Fact]
        public void Update_LeavesToHandlersOnlyWhatMessageFilterDoesNotTake()
        {
            // A filter that returns true takes the message away from the handlers.
            this.manager.MessageFilter = (conn, msg) => ((Text)msg).Value == "taken";
            this.Queue("taken", "kept");
            this.manager.Update();
            Assert.Equal(new[] { "kept" }, this.received);
        }

        [Fact]
        public void Update_TakesAtMostMaxMessages()
        {
            this.Queue("a", "b", "c");
            // With three messages queued and a limit of two, the first call delivers a and b and
            // the second delivers the leftover c.
            this.manager.Update(2);
            Assert.Equal(new[] { "a", "b" }, this.received);
            this.manager.Update(2);
            Assert.Equal(new[] { "a", "b", "c" }, this.received);
        }

        [Fact]
        public void PauseNetwork_HoldsMessagesUntilUnpaused()
        {
            this.manager.PauseNetwork(true);
            this.Queue("held");
            // While paused, Update delivers nothing and the message stays queued for the Update
            // after unpausing.
            this.manager.Update();
            Assert.Empty(this.received);
            this.manager.PauseNetwork(false);
            this.manager.Update();
            Assert.Equal(new[] { "held" }, this.received);
        }

        [Fact]
        public void UnregisterHandlerAndClearHandler_StopDispatch()
        {
            int extraCalls = 0;
            Manager.MessageHandler<Text> extra = (conn, msg) => extraCalls++;
            this.manager.RegisterHandler(extra);
            // The same delegate object is passed to both calls.
            this.manager.UnregisterHandler(extra);
            this.Queue("one");
            this.manager.Update();
            Assert.Equal(0, extraCalls);
            Assert.Equal(new[] { "one" }, this.received);

            // This also drops the constructor's handler, so "two" reaches nobody.
            this.manager.ClearHandler();
            this.Queue("two");
            this.manager.Update();
            Assert.Equal(new[] { "one" }, this.received);
        }

        [Fact]
        public void Update_LogsAThrowingHandlerAndGoesOn()
        {
            this.manager.RegisterHandler<Unknown>((conn, msg) => throw new InvalidOperationException("bad handler"));
            // AddMessage takes any object, so Unknown reaches dispatch here without a name lookup.
            // Its throwing handler is logged at warning level, and the Text behind it is still
            // delivered.
            this.manager.AddMessage(null, new Unknown());
            this.Queue("next");
            this.manager.Update();
            Assert.Equal(new[] { "next" }, this.received);
            Assert.Contains(this.log, line => line.StartsWith("LL_WARNING message handler exception") && line.Contains("bad handler"));
        }

        [Fact]
        public void RunMessage_CallsHandlersAtOnceWithNoConnection()
        {
            bool nullConnection = false;
            this.manager.RegisterHandler<Text>((conn, msg) => nullConnection = conn == null);
            // Handlers run inside the call, with no Update and a null connection.
            this.manager.RunMessage(new Text { Value = "now" });
            Assert.Equal(new[] { "now" }, this.received);
            Assert.True(nullConnection);
        }

        [Fact]
        public void Log_GoesToOnNetworkLogElseIsAppendedToTheLogFile()
        {
            this.manager.Log(LogLevel.LL_WARNING, "to the delegate");
            Assert.Contains("LL_WARNING to the delegate", this.log);

            // The file is named by the second of the first line logged to it; an earlier run's
            // file of that name is kept and appended to.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            Directory.CreateDirectory(folder);
            DateTime now = DateTime.Now;
            // Fields are joined without padding, so 9:05:03 adds 953. The next second is a second
            // candidate because the clock may tick between here and the call to Log.
            string[] paths = new[] { now, now.AddSeconds(1) }
                .Select(t => Path.Combine(folder, "ntlog." + t.Year + t.Month + t.Day + t.Hour + t.Minute + t.Second + ".log"))
                .ToArray();
            foreach (string path in paths)
            {
                File.WriteAllText(path, "an earlier run's line\n");
            }
            this.manager.OnNetworkLog = null;
            this.manager.Log(LogLevel.LL_WARNING, "to the file");
            // Single demands that exactly one of the two candidate files got the line.
            string[] lines = File.ReadAllLines(paths.Single(path => File.ReadAllText(path).Contains("to the file")));
            Assert.Equal("an earlier run's line", lines[0]);
            // The line is the time in brackets, then the level without its LL_ prefix in brackets,
            // then the text.
            Assert.Contains(lines, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^\[.+\]\[WARNING\]to the file$"));
        }

        [Fact]
        public void DisconnectAndCloseConnection_CloseAndThePeerIsTold()
        {
            ConcurrentQueue<Connection> gone = new ConcurrentQueue<Connection>();
            ConcurrentQueue<Connection> failed = new ConcurrentQueue<Connection>();
            // Either delegate may report the server side closing, so both are recorded.
            this.manager.OnDisconnect = conn => gone.Enqueue(conn);
            this.manager.OnConnectionError = (conn, e) => failed.Enqueue(conn);
            int port = FreePort();
            Server server = this.manager.OpenServer("127.0.0.1", port);
            Connection graceful = this.Connect(port);
            Connection abortive = this.Connect(port);
            Assert.True(this.Pump(() => this.accepted.Count == 2));
            Connection[] serverSides = this.accepted.ToArray();

            // A timed disconnect lets the server side see an orderly close through OnDisconnect.
            graceful.Disconnect(1000);
            Assert.True(this.Pump(() => gone.Contains(serverSides[0])));
            // Closing at once resets the link, so the peer may hear of it as an error.
            this.manager.CloseConnection(abortive);
            Assert.True(this.Pump(() => gone.Contains(serverSides[1]) || failed.Contains(serverSides[1])));
            server.Close();
        }

        [Fact]
        public void GetIpAddressV4_ResolvesLiteralsAndHostNames()
        {
            Assert.Equal(IPAddress.Loopback, this.manager.GetIpAddressV4("127.0.0.1"));
            // Both the literal and a host name resolve to the IPv4 loopback address, and a name
            // that does not resolve yields null.
            Assert.Equal(IPAddress.Loopback, this.manager.GetIpAddressV4("localhost"));
            Assert.Null(this.manager.GetIpAddressV4(NoSuchHost));
        }
    }
}
