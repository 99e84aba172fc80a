/*
 * Drives the RTD server as Excel would. The test class is the IRTDUpdateEvent passed to
 * ServerStart, and its UpdateNotify sets an event that WaitFor waits on before calling
 * RefreshData. Each test sets quotes on a FeedServer on port 12000, creates a SessionServer,
 * connects topics with ConnectData and checks the numbers and status strings that reach the cells.
 * The same file checks the registry keys that COM registration writes and removes, and the
 * conversion and null rules of the pipe message types.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Telnenix.RtdShim.Com;
using Telnenix.RtdShim.Pipe;
using Telnenix.RtdShim.Registration;
using TelnenixFeed;
using TelnenixSession;
using Xunit;

namespace Telnenix.Tests.RtdShim
{
    /// <summary>
    /// Excel's part: the RTD server driven through IRtdServer, with the feed and session stand-ins.
    /// </summary>
    public class RtdServerTests : IRTDUpdateEvent, IDisposable
    {
        private readonly FeedServer _feed = new FeedServer(12000, new[] { 3400 });
        private readonly IRtdServer _server = new RtdServer();
        private readonly AutoResetEvent _notified = new AutoResetEvent(false);
        /// <summary>
        /// Stays null until a test creates it, so topics can be connected before any session
        /// exists, and Dispose skips it with ?. when a test never creates one.
        /// </summary>
        private SessionServer _session;

        public RtdServerTests()
        {
            // The constructor runs once per test, so each test gets a fresh server, and 1 is the
            // success result of ServerStart.
            Assert.Equal(1, _server.ServerStart(this));
        }

        public void UpdateNotify()
        {
            _notified.Set();
        }

        public void Dispose()
        {
            _server.ServerTerminate();
            _session?.Dispose();
            _feed.Dispose();
        }

        private object Connect(int topicId, params string[] parts)
        {
            // ConnectData takes its topic strings as a ref Array, so the string[] goes through an
            // Array variable. The returned object is the cell's first value, such as
            // "#CONNECTING…" or "#INVALID".
            Array strings = parts;
            bool getNewValues = false;
            return _server.ConnectData(topicId, ref strings, ref getNewValues);
        }

        private Dictionary<int, object> Refresh()
        {
            int count = 0;
            // RefreshData sets count through its ref argument and returns a two-row array: row 0
            // holds topic ids and row 1 their values. For example, with count 2, column 0 might be
            // (1, 270.8) and column 1 (2, 12.0).
            Array data = _server.RefreshData(ref count);
            var values = new Dictionary<int, object>();
            for (int i = 0; i < count; i++)
                values[(int)data.GetValue(0, i)] = data.GetValue(1, i);
            return values;
        }

        /// <summary>
        /// Refreshes after each UpdateNotify until the topic shows the value; returns that batch.
        /// </summary>
        private Dictionary<int, object> WaitFor(int topicId, object value)
        {
            while (true)
            {
                // Each loop needs a new UpdateNotify within ten seconds. A batch without the
                // wanted value is discarded and the loop waits again, so intermediate values are
                // skipped.
                Assert.True(_notified.WaitOne(10000), "no UpdateNotify before topic " + topicId + " = " + value);
                var values = Refresh();
                // Equals compares boxed values by type, so a double 270.8 matches only a double.
                // Expected numbers are therefore written as 12.0 rather than 12.
                if (values.TryGetValue(topicId, out object shown) && shown.Equals(value))
                    return values;
            }
        }

        [Fact]
        public void LiveValuesReachTheCells()
        {
            _feed.HandleLine("AAPL 3318:270.8|3400:12");
            // No session exists yet, so the cell starts as "#CONNECTING…". The value already held
            // by the feed arrives once the session is created.
            Assert.Equal("#CONNECTING…", Connect(1, "AAPL", "3318"));

            _session = new SessionServer();
            WaitFor(1, 270.8);
            Connect(2, "AAPL", "3400");
            WaitFor(2, 12.0);

            _feed.HandleLine("AAPL 3318:271");
            // The feed line "271" reaches the cell as the double 271.0.
            WaitFor(1, 271.0);
        }

        [Fact]
        public void SingleStringIsInvalidAndSubscribesNothing()
        {
            _session = new SessionServer();
            // A single string is rejected at once. The MSFT topic is waited on first, so the AAPL
            // check runs after the session has acted on a later request.
            Assert.Equal("#INVALID", Connect(1, "AAPL"));
            Connect(2, "MSFT", "3318");
            Wait.Until(() => _feed.SubscribedFields("MSFT") != null, "MSFT to be subscribed");
            Assert.Null(_feed.SubscribedFields("AAPL"));
        }

        [Fact]
        public void DisconnectedTopicsAreDroppedAndTerminateUnsubscribesAll()
        {
            _feed.HandleLine("AAPL 3318:270.8|3319:1");
            _feed.HandleLine("MSFT 3318:410.1");
            _session = new SessionServer();
            Connect(1, "AAPL", "3318");
            Connect(2, "AAPL", "3319");
            Connect(3, "MSFT", "3318");
            WaitFor(1, 270.8);

            _server.DisconnectData(1);
            _feed.HandleLine("AAPL 3318:272|3319:2");
            // The batch that carries topic 2's new value must not include disconnected topic 1,
            // even though field 3318 changed too.
            Assert.False(WaitFor(2, 2.0).ContainsKey(1));
            _server.DisconnectData(2);
            // AAPL leaves the feed only after both of its topics are disconnected. MSFT stays
            // subscribed until ServerTerminate.
            Wait.Until(() => _feed.SubscribedFields("AAPL") == null, "the feed to drop AAPL");

            Assert.NotNull(_feed.SubscribedFields("MSFT"));
            _server.ServerTerminate();
            Wait.Until(() => _feed.SubscribedFields("MSFT") == null, "the feed to drop MSFT");
        }

        [Fact]
        public void CellsShowOutagesAndRecoverWithANewSession()
        {
            _feed.HandleLine("AAPL 3318:270.8");
            _session = new SessionServer();
            Connect(1, "AAPL", "3318");
            WaitFor(1, 270.8);

            _feed.HandleLine("KICKOFF");
            // The feed's KICKOFF line shows on the cell as "#DISCONNECTED".
            WaitFor(1, "#DISCONNECTED");

            _session.Dispose();
            // Refresh is polled directly rather than through WaitFor, and Heartbeat must keep
            // returning 1 while the session is down.
            Wait.Until(() =>
            {
                Assert.Equal(1, _server.Heartbeat());
                return Refresh().TryGetValue(1, out object shown) && "#CONNECTING…".Equals(shown);
            }, "the cell to read #CONNECTING…");

            _feed.HandleLine("AAPL 3318:280");
            // A new session picks topic 1 up again and delivers the feed's new value.
            _session = new SessionServer();
            WaitFor(1, 280.0);
        }
    }

    /// <summary>
    /// RegasmRegister writes, under HKCU Software\Classes, two ProgId keys that point to the CLSID,
    /// plus the CLSID key with its ProgId and with InprocServer32 values naming the class and
    /// assembly. RegasmUnregister removes them.
    /// </summary>
    public class ComRegistrationTests
    {
        /// <summary>
        /// The key's default value is read with the name "". A missing key gives null through ?.
        /// instead of throwing.
        /// </summary>
        private static string Default(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                return (string)key?.GetValue("");
        }

        [Fact]
        public void RegasmRegisterWritesTheKeysAndUnregisterRemovesThem()
        {
            const string clsidKey = @"Software\Classes\CLSID\" + ComRegistration.RtdServerClsid;
            ComRegistration.RegasmRegister(typeof(RtdServer));
            Assert.Equal(ComRegistration.RtdServerClsid, Default(@"Software\Classes\telnenixrtd\CLSID"));
            Assert.Equal(ComRegistration.RtdServerClsid, Default(@"Software\Classes\TelnenixRTD.1\CLSID"));
            Assert.Equal("telnenixrtd", Default(clsidKey + @"\ProgId"));
            using (RegistryKey inproc = Registry.CurrentUser.OpenSubKey(clsidKey + @"\InprocServer32"))
            {
                Assert.Equal(typeof(RtdServer).FullName, inproc.GetValue("Class"));
                Assert.Equal(typeof(RtdServer).Assembly.FullName, inproc.GetValue("Assembly"));
            }

            ComRegistration.RegasmUnregister(typeof(RtdServer));
            Assert.Null(Default(@"Software\Classes\telnenixrtd\CLSID"));
            Assert.Null(Default(@"Software\Classes\TelnenixRTD.1\CLSID"));
            // The whole CLSID key must be gone, not only its values.
            Assert.Null(Registry.CurrentUser.OpenSubKey(clsidKey));
        }
    }

    public class PipeMessageRulesTests
    {
        [Fact]
        public void ToExcelValueConvertsByValueType()
        {
            // ValType.Double turns the long 5 into the double 5.0, the unknown type "PRICE" gives
            // the value as a string, and a null value gives an empty string.
            Assert.Equal(5.0, new TopicUpdate { Value = 5L, ValueType = ValType.Double }.ToExcelValue());
            Assert.Equal("12.5", new TopicUpdate { Value = 12.5, ValueType = "PRICE" }.ToExcelValue());
            Assert.Equal(string.Empty, new TopicUpdate { Value = null, ValueType = ValType.Double }.ToExcelValue());
        }

        [Fact]
        public void AccessorsOfAMissingPayloadGiveNulls()
        {
            // With only Type set and no payload, each accessor returns null and GetUpdates returns
            // an empty collection.
            var message = new PipeMessage { Type = MsgType.Ok };
            Assert.Null(message.GetTopicId());
            Assert.Null(message.GetValue());
            Assert.Null(message.GetSessionId());
            Assert.Empty(message.GetUpdates());
        }
    }
}
