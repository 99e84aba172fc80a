// Stand-in for the Telnenix session process's RTD pipe server: serves quotes that it takes through TelnenixAPIWrapper to the RTD shim over the shim's two named pipes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telnenix.RtdShim.Pipe;
using TelnenixAPIWrapper;

namespace TelnenixSession
{
    public class SessionServer : IDisposable
    {
        // ------------------------------------------------------------------ //
        // State
        // ------------------------------------------------------------------ //

        private readonly TelnenixApiNet _api = new TelnenixApiNet();
        private readonly string _sessionId = Guid.NewGuid().ToString("N");

        /// <summary>topicId → symbol and numeric field ID.</summary>
        private readonly Dictionary<int, Tuple<string, int>> _topics = new Dictionary<int, Tuple<string, int>>();
        private readonly object _writeLock = new object();
        private NamedPipeServerStream _pub;
        private NamedPipeServerStream _cmd;
        private volatile bool _running = true;
        private int _seq;

        /// <summary>
        /// Takes quotes from the socket monitor, or with a host, from an SDK login to that server.
        /// </summary>
        public SessionServer(string host = null, int port = 0)
        {
            _api.SymbolUpdated += OnSymbolUpdated;
            _api.NeoClientConnectionStateChanged += connected => { if (!connected) Publish(null, null); };
            _api.KickOffReceived += () => Publish(null, null);
            if (host == null)
                _api.ConnectNeoClient();
            else
                _api.MarketDataLogin("", "", "", host, port, host, port);
            new Thread(Serve) { IsBackground = true, Name = "SessionPipeServer" }.Start();
        }

        public void Dispose()
        {
            _running = false;
            _pub?.Dispose();
            _cmd?.Dispose();
            _api.Dispose();
        }

        // ------------------------------------------------------------------ //
        // Pipe server: one client at a time, then the next
        // ------------------------------------------------------------------ //

        private void Serve()
        {
            while (_running)
            {
                try
                {
                    _pub = new NamedPipeServerStream("telnenix-rtd-pub", PipeDirection.Out);
                    _cmd = new NamedPipeServerStream("telnenix-rtd-cmd", PipeDirection.In);
                    _pub.WaitForConnection();
                    _cmd.WaitForConnection();
                    Send(MsgType.SessionInfo, new { sessionId = _sessionId });
                    var reader = new BinaryReader(_cmd);
                    for (byte[] header = reader.ReadBytes(4); header.Length == 4; header = reader.ReadBytes(4))
                    {
                        byte[] json = reader.ReadBytes(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]);
                        Handle(JsonConvert.DeserializeObject<PipeMessage>(Encoding.UTF8.GetString(json)));
                    }
                }
                catch (Exception)
                {
                    // The client went, or Dispose closed the pipes.
                }
                finally
                {
                    _pub?.Dispose();
                    _cmd?.Dispose();
                }
            }
        }

        private void Handle(PipeMessage command)
        {
            switch (command.Type)
            {
                case MsgType.Heartbeat:
                    Send(MsgType.HeartbeatAck, new { ackSeq = command.Seq });
                    return;
                case MsgType.Subscribe:
                    string symbol = command.Payload["symbol"].Value<string>();
                    string field = command.Payload["field"].Value<string>();
                    if (!int.TryParse(field, out int fieldId))
                    {
                        Send(MsgType.Error, new { code = ErrCode.FieldNotFound, message = "Not a numeric field ID: " + field });
                        return;
                    }
                    lock (_topics)
                        _topics[command.GetTopicId().Value] = Tuple.Create(symbol, fieldId);
                    _api.SubscribeSymbolExtended(symbol, field, ",");
                    break;
                case MsgType.Unsubscribe:
                    Drop(command.GetTopicId().Value);
                    break;
                case MsgType.UnsubscribeAll:
                    lock (_topics)
                        _topics.Keys.ToList().ForEach(Drop);
                    break;
            }
            Send(MsgType.Ok, new { ackSeq = command.Seq });
        }

        /// <summary>
        /// Unsubscribes the symbol once no topic is left on it.
        /// </summary>
        private void Drop(int topicId)
        {
            lock (_topics)
            {
                if (!_topics.TryGetValue(topicId, out var topic))
                    return;
                _topics.Remove(topicId);
                if (!_topics.Values.Any(t => t.Item1 == topic.Item1))
                    _api.UnSubscribeSymbol(topic.Item1);
            }
        }

        // ------------------------------------------------------------------ //
        // Publishing
        // ------------------------------------------------------------------ //

        private void OnSymbolUpdated(string symbol)
        {
            SymbolInfo info = _api.GetSymbolInfo(symbol);
            if (info != null)
                Publish(symbol, info);
        }

        /// <summary>
        /// One PUBLISH_BATCH for the symbol's topics, DOUBLE where the field's value is a number,
        /// else STRING; with no symbol, "#DISCONNECTED" to every topic.
        /// </summary>
        private void Publish(string symbol, SymbolInfo info)
        {
            var updates = new List<TopicUpdate>();
            lock (_topics)
            {
                foreach (var topic in _topics.Where(t => symbol == null || t.Value.Item1 == symbol))
                {
                    string text = info?.SymbolFieldByID(topic.Value.Item2) ?? "#DISCONNECTED";
                    bool isNumber = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
                    updates.Add(new TopicUpdate
                    {
                        TopicId   = topic.Key,
                        Value     = isNumber ? (object)number : text,
                        ValueType = isNumber ? ValType.Double : ValType.String,
                    });
                }
            }
            if (updates.Count > 0)
                Send(MsgType.PublishBatch, new { updates });
        }

        /// <summary>
        /// Frames as PipeClient reads them: 4-byte big-endian length, then UTF-8 JSON.
        /// </summary>
        private void Send(string type, object payload)
        {
            var message = new PipeMessage { Type = type, Seq = Interlocked.Increment(ref _seq), Payload = JObject.FromObject(payload) };
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            byte[] frame = new[] { (byte)(json.Length >> 24), (byte)(json.Length >> 16), (byte)(json.Length >> 8), (byte)json.Length }
                .Concat(json).ToArray();
            try
            {
                lock (_writeLock)
                    _pub.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                // No client: what is lost is sent again after its reconnect.
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// TelnenixSession.exe [HOST PORT]; runs until it is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            new SessionServer(args.Length > 1 ? args[0] : null, args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine("Session serving telnenix-rtd-pub and telnenix-rtd-cmd; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
