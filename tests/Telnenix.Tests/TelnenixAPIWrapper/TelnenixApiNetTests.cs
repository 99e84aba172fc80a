/*
 * Tests TelnenixApiNet against a FeedServer on port 12000 over two paths: ConnectNeoClient for the
 * socket monitor, and MarketDataLogin for the SDK with a primary and a secondary server. Each
 * Theory runs its check on both paths. SymbolUpdated events go into a BlockingCollection that
 * NextUpdate takes from in arrival order. Every api created is listed so Dispose can close it
 * before the feed. A second class plays the socket monitor with its own listener on port 12000 and
 * writes raw records to test how they are parsed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelnenixAPIWrapper;
using TelnenixFeed;
using Xunit;

namespace Telnenix.Tests.TelnenixAPIWrapper
{
    public class TelnenixApiNetTests : IDisposable
    {
        /// <summary>The socket monitor's fixed port; the SDK path logs in to the same feed.</summary>
        private const int FeedPort = 12000;
        /// <summary>
        /// Passed to FeedServer as an extra field. The tests show its value only after
        /// SubscribeSymbolExtended and never from a plain subscribe.
        /// </summary>
        private const int ExtendedField = 3400;

        private readonly FeedServer _feed = new FeedServer(FeedPort, new[] { ExtendedField });
        /// <summary>
        /// Every api is listed, so each one is disposed even when a test fails midway.
        /// </summary>
        private readonly List<TelnenixApiNet> _apis = new List<TelnenixApiNet>();
        private readonly BlockingCollection<string> _updates = new BlockingCollection<string>();

        public void Dispose()
        {
            // The apis are closed while the feed is still running, and the feed is disposed last.
            _apis.ForEach(api => api.Dispose());
            _feed.Dispose();
        }

        private TelnenixApiNet Connect(bool viaSocket)
        {
            var api = new TelnenixApiNet();
            _apis.Add(api);
            // The handler is attached before connecting so that the first update after a subscribe
            // is caught.
            api.SymbolUpdated += symbol => _updates.Add(symbol);
            // The SDK path gives the feed as both primary and secondary server. Either path must
            // leave IsMDConnected true.
            if (viaSocket)
                api.ConnectNeoClient();
            else
                Assert.True(api.MarketDataLogin("user", "password", "", "127.0.0.1", FeedPort, "127.0.0.1", FeedPort));
            Assert.True(api.IsMDConnected);
            return api;
        }

        private void NextUpdate(string symbol)
        {
            // Each call consumes one queued update and waits up to ten seconds, so a test calls it
            // once for each update it expects.
            Assert.True(_updates.TryTake(out string updated, 10000), "no SymbolUpdated");
            Assert.Equal(symbol, updated);
        }

        /// <summary>
        /// The OS picks a free port and the probe is stopped, so nothing is listening there and the
        /// port serves as an unreachable server.
        /// </summary>
        private static int ClosedPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void SocketMonitorReportsItsConnectionState()
        {
            var states = new List<bool>();
            var api = new TelnenixApiNet();
            _apis.Add(api);
            api.NeoClientConnectionStateChanged += states.Add;
            api.ConnectNeoClient();
            // The state list already holds true when ConnectNeoClient returns, so the event is
            // raised during the call.
            Assert.Equal(new[] { true }, states);
            Assert.True(api.IsMDConnected);

            _feed.Dispose();
            Wait.Until(() => states.Count == 2, "the closed feed to disconnect the client");
            Assert.False(states[1]);
            Assert.False(api.IsMDConnected);
            var offline = new TelnenixApiNet();
            _apis.Add(offline);
            offline.NeoClientConnectionStateChanged += states.Add;
            offline.ConnectNeoClient();
            // With no feed, a new client reports false at once, giving the sequence true, false,
            // false across both apis.
            Assert.Equal(new[] { true, false, false }, states);
            Assert.False(offline.IsMDConnected);
        }

        [Fact]
        public void SdkLoginFallsBackToTheSecondaryServer()
        {
            var api = new TelnenixApiNet();
            _apis.Add(api);
            // The primary is a closed port, so the login succeeds only through the secondary. With
            // both ports closed it returns false.
            Assert.True(api.MarketDataLogin("user", "password", "", "127.0.0.1", ClosedPort(), "127.0.0.1", FeedPort));
            Assert.True(api.IsMDConnected);
            api.Dispose();

            var offline = new TelnenixApiNet();
            _apis.Add(offline);
            Assert.False(offline.MarketDataLogin("user", "password", "", "127.0.0.1", ClosedPort(), "127.0.0.1", ClosedPort()));
            Assert.False(offline.IsMDConnected);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SubscribedSymbolGetsTheFeedsValues(bool viaSocket)
        {
            _feed.HandleLine("AAPL 3318:270.8|3319:270.77");
            var api = Connect(viaSocket);
            api.SubscribeSymbol("AAPL");
            NextUpdate("AAPL");
            Assert.Equal("270.8", api.GetSymbolInfo("AAPL").SymbolFieldByID(3318));
            // Field 3320 was never sent, so it reads as "?".
            Assert.Equal("?", api.GetSymbolInfo("AAPL").SymbolFieldByID(3320));

            _feed.HandleLine("AAPL 3318:271.5");
            NextUpdate("AAPL");
            Assert.Equal("271.5", api.GetSymbolInfo("AAPL").SymbolFieldByID(3318));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExtendedFieldArrivesOnlyAfterAnExtendedSubscribe(bool viaSocket)
        {
            _feed.HandleLine("MSFT 3318:410.1|3400:7");
            var api = Connect(viaSocket);
            api.SubscribeSymbol("MSFT");
            NextUpdate("MSFT");
            Assert.Equal("?", api.GetSymbolInfo("MSFT").SymbolFieldByID(ExtendedField));

            // Field 3400 is requested with "," as the separator, and the next update brings its
            // value, 7.
            api.SubscribeSymbolExtended("MSFT", "3400", ",");
            NextUpdate("MSFT");
            Assert.Equal("7", api.GetSymbolInfo("MSFT").SymbolFieldByID(ExtendedField));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnsubscribedSymbolNoLongerUpdates(bool viaSocket)
        {
            _feed.HandleLine("AAPL 3318:270.8");
            var api = Connect(viaSocket);
            api.SubscribeSymbol("AAPL");
            NextUpdate("AAPL");

            api.UnSubscribeSymbol("AAPL");
            Wait.Until(() => _feed.SubscribedFields("AAPL") == null, "the feed to drop AAPL");
            _feed.HandleLine("AAPL 3318:299");
            // After the unsubscribe, a new AAPL value raises no SymbolUpdated within three
            // seconds.
            Assert.False(_updates.TryTake(out _, 3000));
        }

        [Fact]
        public void KickOffDisconnectsBothPaths()
        {
            var kickedOff = new BlockingCollection<bool>();
            var sdk = Connect(viaSocket: false);
            sdk.KickOffReceived += () => kickedOff.Add(true);
            var socket = Connect(viaSocket: true);
            var states = new BlockingCollection<bool>();
            socket.NeoClientConnectionStateChanged += states.Add;
            socket.SubscribeSymbol("AAPL");
            // Waiting for the socket client's subscription shows that the feed holds that client
            // before KICKOFF is sent.
            Wait.Until(() => _feed.SubscribedFields("AAPL") != null, "the feed to take the socket client");

            _feed.HandleLine("KICKOFF");
            // On the SDK path KICKOFF raises KickOffReceived. On the socket path it raises a false
            // connection state, and both report disconnected.
            Assert.True(kickedOff.TryTake(out _, 10000), "no KickOffReceived");
            Assert.False(sdk.IsMDConnected);
            Assert.True(states.TryTake(out bool connected, 10000), "no NeoClientConnectionStateChanged");
            Assert.False(connected);
            Assert.False(socket.IsMDConnected);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DisposeDropsTheSubscriptions(bool viaSocket)
        {
            _feed.HandleLine("AAPL 3318:270.8");
            var api = Connect(viaSocket);
            api.SubscribeSymbol("AAPL");
            NextUpdate("AAPL");

            api.Dispose();
            Wait.Until(() => _feed.SubscribedFields("AAPL") == null, "the feed to drop AAPL");
        }

        [Fact]
        public void SdkPathSkipsExtendedIdsThatAreNotAnnounced()
        {
            var api = Connect(viaSocket: false);
            // "x" is not a number and 9999 is not among the feed's fields, so only 3400 reaches
            // the feed.
            api.SubscribeSymbolExtended("AAPL", "x;9999;3400", ";");
            Wait.Until(() => _feed.SubscribedFields("AAPL") != null, "the feed to see AAPL");
            Assert.Equal(new[] { ExtendedField }, _feed.SubscribedFields("AAPL"));
        }
    }

    public class SocketRecordParsingTests
    {
        private static void Send(NetworkStream stream, string frame)
        {
            // Each record ends with a NUL byte.
            byte[] data = Encoding.ASCII.GetBytes(frame + "\0");
            stream.Write(data, 0, data.Length);
        }

        [Fact]
        public void MalformedEntriesAndRecordsAreDropped()
        {
            var monitor = new TcpListener(IPAddress.Loopback, 12000);
            monitor.Start();
            var api = new TelnenixApiNet();
            var updates = new BlockingCollection<string>();
            api.SymbolUpdated += updates.Add;
            try
            {
                api.ConnectNeoClient();
                using (TcpClient client = monitor.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // The 3841 entry names the symbol. Entries with no colon, a non-numeric id or
                    // an empty id are dropped, and for the repeated 3318 the later value, 2, is
                    // kept. The second record names no symbol and is discarded, so AAPL keeps 2
                    // and 3 rather than 9.
                    Send(stream, "3841:AAPL|3318:1|junk|x:5|:7|3318:2|3319:3");
                    Send(stream, "3318:9|3319:9");
                    Send(stream, "3841:MSFT|3318:4");
                    // The MSFT record is sent last, so its arrival is the signal to check AAPL.
                    Wait.Until(() => api.GetSymbolInfo("MSFT") != null, "the last record");

                    SymbolInfo aapl = api.GetSymbolInfo("AAPL");
                    Assert.Equal("2", aapl.SymbolFieldByID(3318));
                    Assert.Equal("3", aapl.SymbolFieldByID(3319));
                    // Field 7 reads "?", so the ":7" entry was not taken as field 7.
                    Assert.Equal("?", aapl.SymbolFieldByID(7));
                    api.Dispose();
                }
            }
            finally
            {
                // The listener is stopped in finally so that port 12000 is freed even when the
                // test fails.
                monitor.Stop();
            }
        }
    }
}
