using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Newtonsoft.Json;

namespace Telnenix.RtdShim.Pipe
{
    /// <summary>
    /// Async named-pipe client connecting to the telnenix RTD pipe server.
    ///
    /// Wire protocol: 4-byte big-endian length prefix + UTF-8 JSON payload.
    ///
    /// On connect: automatically re-subscribes all active topics (replay on reconnect).
    /// On disconnect: retries with backoff until pipe is available or Stop() is called.
    /// </summary>
    internal class PipeClient : IDisposable
    {
        // ── Constants ─────────────────────────────────────────────────────────

        private const string PipeName              = "telnenix-rtd";
        /// <summary>
        /// Two one-way pipes: publishes arrive on the In pipe and commands go out on the Out pipe.
        /// IsConnected requires both.
        /// </summary>
        private const string PubPipeName           = "telnenix-rtd-pub";
        private const string CmdPipeName           = "telnenix-rtd-cmd";
        private const int    ReconnectIntervalMs   = 3000;
        // After 10 consecutive failed attempts the retry slows from 3s to
        // 15s; OnReconnectFailed fires once from the 11th failure on.
        private const int    ReconnectIntervalSlowMs = 15000;
        private const int    HeartbeatIntervalMs   = 2000;
        /// <summary>
        /// Frame payload limit, applied to inbound and outbound frames alike.
        /// </summary>
        private const int    MaxMessageBytes       = 65535;
        /// <summary>
        /// Replay sends 50 subscribes, then pauses 20 ms; 1,000 topics take about 20 pauses, or 400
        /// ms of sleep.
        /// </summary>
        private const int    ResubscribeBatchSize  = 50;
        private const int    ResubscribeBatchPauseMs = 20;

        // ── Subscription registry ─────────────────────────────────────────────

        /// <summary>
        /// Active subscription entry — kept so we can replay after reconnect.
        /// </summary>
        private class SubscriptionEntry
        {
            public int    TopicId { get; }
            public string Symbol  { get; }
            public string Field   { get; }

            public SubscriptionEntry(int topicId, string symbol, string field)
            {
                TopicId = topicId;
                Symbol  = symbol;
                Field   = field;
            }
        }

        // ── State ────────────────────────────────────────────────────────────

        private NamedPipeClientStream _pubPipe;
        private NamedPipeClientStream _cmdPipe;
        private BinaryReader          _reader;
        private BinaryWriter          _writer;
        private readonly object       _writeLock = new object();
        /// <summary>
        /// Owned by whichever ConnectWithRetry call wins TryEnter; other callers return
        /// immediately.
        /// </summary>
        private readonly object       _reconnLock = new object();   // prevents concurrent reconnects
        // ConcurrentDictionary for lock-free reads from ReplaySubscriptions
        private readonly ConcurrentDictionary<int, SubscriptionEntry>
                                       _subscriptions = new ConcurrentDictionary<int, SubscriptionEntry>();
        /// <summary>
        /// Shared by the COM, heartbeat and reconnect threads, so it is only advanced through
        /// Interlocked.
        /// </summary>
        private int                   _outSeq;
        private bool                  _disposed;
        private bool                  _running;
        private long                  _lastSendMs;
        /// <summary>
        /// Reset on each successful connect so OnReconnectFailed can fire again in a later outage.
        /// </summary>
        private bool                  _reconnectFailureNotified;  // set the first time we cross the toast threshold
        private bool                  _disconnectNotified;        // set true after the first OnDisconnected fires; reset on reconnect
        /// <summary>
        /// Set by the reader thread on INTERNAL_ERROR and cleared on successful connect, so the
        /// backoff is 5s, 10s, 20s, 40s, then capped at 60s across consecutive errors.
        /// </summary>
        private int                   _internalErrorBackoffMs;     // back-off after INTERNAL_ERROR
        private const int             InternalErrorBackoffInitialMs = 5000;
        private const int             InternalErrorBackoffMaxMs     = 60000;

        private Thread                _readerThread;
        private Timer                 _heartbeatTimer;

        // ── Properties ───────────────────────────────────────────────────────

        public bool IsConnected => _pubPipe != null && _pubPipe.IsConnected
                                && _cmdPipe != null && _cmdPipe.IsConnected;

        /// <summary>
        /// Called from the reader thread when a PUBLISH message arrives.
        /// Set by RtdServer before calling Start().
        /// </summary>
        public PublishHandler OnPublish { get; set; }

        /// <summary>
        /// Called (from background thread) whenever the pipe transitions to a
        /// connected state. Used by RtdServer to force Excel recalc so topics
        /// that subscribed while the pipe was down get real data after
        /// reconnect.
        /// </summary>
        public Action OnConnected { get; set; }

        /// <summary>
        /// Called once when the pipe transitions from connected to not.
        /// Used by RtdServer to render "#DISCONNECTED" into the cells of every
        /// active topic, so Excel shows an obvious outage status instead of a
        /// stale price.  Re-armed on each successful connect so a later drop
        /// can fire the callback again.
        /// </summary>
        public Action OnDisconnected { get; set; }

        /// <summary>
        /// Called once after repeated failed connect attempts. Used to surface
        /// a one-time balloon-tooltip asking the user to check whether
        /// Telnenix is running.
        /// </summary>
        public Action OnReconnectFailed { get; set; }

        // ── Lifecycle ─────────────────────────────────────────────────────────

        /// <summary>
        /// Start the reader thread and begin retry loop.
        /// </summary>
        public void Start()
        {
            // Set before queuing, or the connect loop would see false and exit at once.
            _running = true;
            // Start non-blocking: the reader thread is responsible for
            // connecting. So this never blocks the Excel COM thread
            // during ConnectServer.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => ConnectWithRetry(isInitial: true));
            // The timer only sends while the command pipe is connected, so starting it before any
            // connection is harmless.
            StartHeartbeatTimer();
        }

        /// <summary>
        /// Stop everything and close the pipe.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _heartbeatTimer?.Dispose();
            CloseConnection();
        }

        // ── Subscribe / Unsubscribe ───────────────────────────────────────────

        public void Subscribe(int topicId, string symbol, string field)
        {
            // Recorded before sending so the topic is replayed after reconnect even if this send
            // finds the pipe down.
            _subscriptions[topicId] = new SubscriptionEntry(topicId, symbol, field);
            // When disconnected, SendMessageDirect logs and returns without throwing; a failed
            // write does throw to the caller.
            SendMessage(PipeMessage.Subscribe(NextSeq(), topicId, "QUOTE", symbol, field));
        }

        public void Unsubscribe(int topicId)
        {
            // Removed first so a reconnect replay racing with this call does not restore the
            // topic.
            _subscriptions.TryRemove(topicId, out _);
            SendMessage(PipeMessage.Unsubscribe(NextSeq(), topicId));
        }

        public void UnsubscribeAll()
        {
            _subscriptions.Clear();
            SendMessage(PipeMessage.UnsubscribeAll(NextSeq()));
        }

        // ── Connection management ─────────────────────────────────────────────

        /// <summary>
        /// Loop: attempt ConnectServer + Connect, sleep and retry on failure.
        /// Runs until Stop() is called.
        /// </summary>
        private void ConnectWithRetry(bool isInitial)
        {
            // reconnLock prevents concurrent reconnect attempts competing on
            // _pubPipe / _cmdPipe fields. If another reconnect is already in flight,
            // silently discard this one — the in-flight one will re-subscribe everything.
            if (!Monitor.TryEnter(_reconnLock))
                return;
            try
            {
            int attempt = 0;
            while (_running)
            {
                attempt++;
                try
                {
                    // Each attempt discards the previous streams, including half-connected ones
                    // from a failed attempt.
                    CloseConnection();

                    _pubPipe = new NamedPipeClientStream(
                        ".",   // local machine
                        PubPipeName,
                        PipeDirection.In,
                        PipeOptions.Asynchronous);

                    _cmdPipe = new NamedPipeClientStream(
                        ".",
                        CmdPipeName,
                        PipeDirection.Out,
                        PipeOptions.Asynchronous);

                    // Non-blocking-style probe: 2s connect timeout per pipe.
                    _pubPipe.Connect(2000);
                    // Both pipes must connect; if the command pipe times out the publish pipe is
                    // closed on the next attempt.
                    _cmdPipe.Connect(2000);

                    // Reset backoff before creating the reader/writer.
                    _internalErrorBackoffMs = 0;

                    _reader = new BinaryReader(_pubPipe, System.Text.Encoding.UTF8, leaveOpen: true);
                    // leaveOpen keeps the pipes owned by CloseConnection, which closes them
                    // explicitly.
                    _writer = new BinaryWriter(_cmdPipe, System.Text.Encoding.UTF8, leaveOpen: true);

                    Log("Connected to pipe (attempt " + attempt + ").", LogLevel.Info);
                    _reconnectFailureNotified = false;
                    // Clearing this re-arms OnDisconnected and the synthetic disconnect publish
                    // for the next drop.
                    _disconnectNotified = false;
                    _internalErrorBackoffMs = 0;

                    // Invoked before the reader starts and before replay, so callbacks run while
                    // topics are not yet resubscribed.
                    OnConnected?.Invoke();

                    // Start reader thread after reconnectLock is held and state is clean.
                    _readerThread = new Thread(ReaderLoop) { IsBackground = true, Name = "RtdPipeReader" };
                    // Started before replay so publishes for early topics are read while later
                    // ones are still being sent.
                    _readerThread.Start();

                    // ConcurrentDictionary enumeration tolerates concurrent
                    // Subscribe/Unsubscribe calls from other threads.
                    if (_subscriptions.Count > 0)
                    {
                        Log(string.Format("Re-subscribing {0} topics...", _subscriptions.Count), LogLevel.Info);
                        // Runs on this thread while holding _reconnLock; a send exception here is
                        // caught below and triggers another attempt.
                        ReplaySubscriptions();
                    }

                    // The lock is released by the finally block; the reader thread now owns
                    // detection of the next drop.
                    return;
                }
                catch (Exception ex)
                {
                    // Notify listeners once per outage. The flag resets on the
                    // next successful connect so we re-arm for future drops.
                    if (!_disconnectNotified)
                    {
                        _disconnectNotified = true;
                        OnDisconnected?.Invoke();
                    }

                    // Synthetic disconnect publish (connect-loop tail):
                    // keep this best-effort and contained so connect-retry
                    // cadence/control flow remains unchanged.
                    EmitDisconnectedStatus(string.Format("connect-attempt-{0}", attempt));

                    // Attempts 1–10 run at 3 seconds (about 30 seconds total); the 11th failure
                    // fires the one-time notification.
                    if (attempt >= 11 && !_reconnectFailureNotified)
                    {
                        _reconnectFailureNotified = true;
                        OnReconnectFailed?.Invoke();
                    }

                    // First ~30s: 3s cadence. After that: backoff to 15s
                    // so we're not pummeling a permanently-off Telnenix.
                    int delay = attempt <= 10 ? ReconnectIntervalMs : ReconnectIntervalSlowMs;
                    Log(string.Format("Connect attempt {0} failed: {1} – retrying in {2}s",
                        attempt, ex.Message, delay / 1000), LogLevel.Info);
                    // Sleeps while holding _reconnLock, so reconnects queued elsewhere during this
                    // wait are discarded.
                    Thread.Sleep(delay);
                }
            }
            }
            finally
            {
                Monitor.Exit(_reconnLock);
            }
        }

        private void CloseConnection()
        {
            // Each close is isolated so one failing stream cannot leave the others open.
            try { _reader?.Close(); }   catch { }
            try { _writer?.Close(); }   catch { }
            try { _pubPipe?.Close(); }  catch { }
            try { _cmdPipe?.Close(); }  catch { }
            _reader = null;
            _writer = null;
            _pubPipe = null;
            _cmdPipe = null;
        }

        // ── Reader thread ─────────────────────────────────────────────────────

        private void ReaderLoop()
        {
            try
            {
                // _running is rechecked each message so Stop ends the loop without another
                // reconnect.
                while (_running && _pubPipe != null && _pubPipe.IsConnected)
                {
                    var msg = ReadMessage();
                    // A short header means the server closed the pipe cleanly.
                    if (msg == null) break;   // EOF / pipe closed

                    HandleInbound(msg);
                }
            }
            catch (Exception ex)
            {
                if (_running)
                    Log("Reader error: " + ex.Message, LogLevel.Warn);
            }
            finally
            {
                // Skipped after Stop so shutdown does not schedule a reconnect.
                if (_running)
                {
                    Log("Pipe disconnected – scheduling reconnect.", LogLevel.Info);
                    // Make best-effort call to invoke OnDisconnected.  We're
                    // already on a background reader thread, so the Invoke is
                    // safe — but the callback typically marshals back to Excel
                    // via RTD.UpdateNotify which itself is thread-neutral.

                    // Synthetic disconnect publish (reader-thread path):
                    // keep it best-effort, idempotent, and isolated from
                    // reconnect/backoff behavior.
                    EmitDisconnectedStatus("reader-loop-finally");
                    if (!_disconnectNotified)
                    {
                        _disconnectNotified = true;
                        OnDisconnected?.Invoke();
                    }
                    // Apply any pending INTERNAL_ERROR backoff before scheduling reconnect
                    int backoff = _internalErrorBackoffMs;
                    if (backoff > 0)
                    {
                        Log(string.Format("Backing off {0}s after INTERNAL_ERROR before reconnect.", backoff / 1000), LogLevel.Info);
                        // Blocks this reader thread for the backoff; the thread ends right after,
                        // so nothing else waits on it.
                        Thread.Sleep(backoff);
                    }
                    // Queued rather than called inline so this thread can exit; if a connect loop
                    // is already running, this one returns at once.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => ConnectWithRetry(isInitial: false));
                }
            }
        }

        /// <summary>
        /// Best-effort synthetic status publish so data cells do not sit on
        /// stale QUOTE values when the pipe drops. This is intentionally
        /// idempotent; failures are logged and swallowed.
        /// </summary>
        private void EmitDisconnectedStatus(string reason)
        {
            var handler = OnPublish;
            // With no handler or no topics there is nothing to mark, so an outage before any
            // subscribe publishes nothing.
            if (handler == null || _subscriptions.Count == 0)
            {
                Log("Synthetic disconnect publish skipped (" + reason + ") – callback or subscriptions unavailable.", LogLevel.Debug);
                return;
            }

            var updates = new System.Collections.Generic.List<TopicUpdate>();
            // Every known topic is overwritten with the same string, so repeated calls during one
            // outage give the same cell state.
            foreach (var entry in _subscriptions.Values)
            {
                updates.Add(new TopicUpdate
                {
                    TopicId = entry.TopicId,
                    Value = "#DISCONNECTED",
                    ValueType = "STRING"
                });
            }

            try
            {
                // The handler runs on the caller's thread (connect loop or reader), not Excel's.
                handler(updates);
                Log("Synthetic disconnect publish emitted (" + reason + ") for " + updates.Count + " topics.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Log("Synthetic disconnect publish failed (" + reason + "): " + ex.Message, LogLevel.Debug);
            }
        }

        private void ReplaySubscriptions()
        {
            int sentInBatch = 0;
            // ConcurrentDictionary enumeration — no lock needed; may miss
            // subscriptions added after enumeration starts but cannot throw.
            foreach (var entry in _subscriptions.Values)
            {
                // Replay runs while reconnLock is held, but the heartbeat timer and
                // Subscribe calls on other threads still write, so each send takes _writeLock.
                SendMessage(PipeMessage.Subscribe(
                    NextSeq(), entry.TopicId, "QUOTE", entry.Symbol, entry.Field));
                sentInBatch++;
                if (sentInBatch >= ResubscribeBatchSize)
                {
                    sentInBatch = 0;
                    Thread.Sleep(ResubscribeBatchPauseMs);
                }
            }
        }

        private void HandleInbound(PipeMessage msg)
        {
            switch (msg.Type)
            {
                case "PUBLISH":
                {
                    int? topicId = msg.GetTopicId();
                    object value = msg.GetValue();
                    string valueType = msg.GetValueType();

                    // Publishes whose topic id is missing are dropped.
                    if (topicId.HasValue && OnPublish != null)
                    {
                        var update = new TopicUpdate
                        {
                            TopicId   = topicId.Value,
                            Value     = value,
                            ValueType = valueType,
                        };
                        OnPublish(new System.Collections.Generic.List<TopicUpdate> { update });
                    }
                    break;
                }
                case "PUBLISH_BATCH":
                {
                    var updates = msg.GetUpdates();
                    if (updates != null && updates.Count > 0 && OnPublish != null)
                        OnPublish(updates);
                    break;
                }
                case "ERROR":
                {
                    string code    = msg.GetCode();
                    string message = msg.GetMessage();
                    Log("Server ERROR [" + code + "]: " + message, LogLevel.Warn);
                    // INTERNAL_ERROR means the server runtime itself is broken.
                    // Apply exponential backoff before the next reconnect to avoid
                    // hammering a failing runtime. Reader loop finally-block reads
                    // _internalErrorBackoffMs and sleeps before scheduling reconnect.
                    if (code == "INTERNAL_ERROR")
                    {
                        // Doubling sequence: 5s, 10s, 20s, 40s, then held at 60s.
                        _internalErrorBackoffMs = _internalErrorBackoffMs == 0
                            ? InternalErrorBackoffInitialMs
                            : Math.Min(_internalErrorBackoffMs * 2, InternalErrorBackoffMaxMs);
                        // Throw to cause reader-loop to exit → finally-block applies backoff → reconnect
                        throw new IOException(
                            string.Format("Server returned INTERNAL_ERROR ({0}) – reconnecting in {1}s",
                                message, _internalErrorBackoffMs / 1000));
                    }
                    break;
                }
                case "SESSION_INFO":
                {
                    string sid = msg.GetSessionId();
                    if (!string.IsNullOrWhiteSpace(sid))
                    {
                        // Subsequent log lines from every thread carry this sid.
                        RtdLog.SetSessionId(sid);
                        Log("Received SESSION_INFO sid=" + sid, LogLevel.Info);
                    }
                    else
                    {
                        Log("Received SESSION_INFO without sessionId payload", LogLevel.Warn);
                    }
                    break;
                }
                case "OK":
                    break;
                case "HEARTBEAT_ACK":
                    break;
                default:
                    Log("Unknown inbound message type: " + msg.Type, LogLevel.Warn);
                    break;
            }
        }

        // ── Wire I/O ──────────────────────────────────────────────────────────

        /// <summary>
        /// Read one framed message: 4-byte big-endian length + UTF-8 JSON.
        /// </summary>
        private PipeMessage ReadMessage()
        {
            byte[] header = _reader.ReadBytes(4);
            if (header.Length < 4) return null; // pipe closed

            // Big-endian decode: bytes 00 00 01 2C give 300.
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            // Zero, negative (top bit set) or oversized lengths mean the stream is out of sync;
            // throwing ends the reader and forces reconnect.
            if (length <= 0 || length > MaxMessageBytes)
                throw new IOException(string.Format("Invalid frame length: {0}", length));

            byte[] buf = _reader.ReadBytes(length);
            // ReadBytes returns fewer bytes only at end of stream, so the frame is treated as cut
            // off.
            if (buf.Length < length) throw new IOException("Incomplete frame read");

            string json = System.Text.Encoding.UTF8.GetString(buf);
            return JsonConvert.DeserializeObject<PipeMessage>(json);
        }

        /// <summary>
        /// Thread-safe write: serialise, length-prefix, send. Acquires _writeLock.
        /// </summary>
        private void SendMessage(PipeMessage msg)
        {
            lock (_writeLock)
            {
                SendMessageDirect(msg);
            }
        }

        /// <summary>
        /// Send without acquiring write lock (caller must hold it or accept races).
        /// </summary>
        private void SendMessageDirect(PipeMessage msg)
        {
            // Not connected is a logged no-op rather than an exception, so callers on the Excel
            // thread are not interrupted during outages.
            if (_writer == null || _cmdPipe == null || !_cmdPipe.IsConnected)
            {
                Log("Cannot send " + msg.Type + " – not connected.", LogLevel.Warn);
                return;
            }

            try
            {
                string json = JsonConvert.SerializeObject(msg, Newtonsoft.Json.Formatting.None);
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);

                // The same 65,535-byte limit as inbound, so the server rejects nothing this side
                // would send.
                if (payload.Length > MaxMessageBytes)
                    throw new IOException(string.Format("Outbound message too large: {0} bytes", payload.Length));

                byte[] frame = new byte[4 + payload.Length];
                // Big-endian length: 300 bytes becomes 00 00 01 2C.
                frame[0] = (byte)(payload.Length >> 24);
                frame[1] = (byte)(payload.Length >> 16);
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte) payload.Length;
                System.Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);

                _writer.Write(frame);
                _writer.Flush();
                // Any successful send counts as activity, so heartbeats go out only after 2
                // seconds of silence.
                _lastSendMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            }
            catch (Exception ex)
            {
                Log("Send error: " + ex.Message, LogLevel.Warn);
                // Rethrown so the caller sees a broken pipe; the heartbeat catches and logs it.
                throw;
            }
        }

        // ── Heartbeat ─────────────────────────────────────────────────────────

        private void StartHeartbeatTimer()
        {
            _heartbeatTimer = new Timer(_ =>
            {
                try
                {
                    long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                    // A heartbeat is sent only when idle for at least one interval and the command
                    // pipe is up.
                    if (now - _lastSendMs >= HeartbeatIntervalMs && (_cmdPipe != null && _cmdPipe.IsConnected))
                    {
                        SendMessage(PipeMessage.HeartbeatMsg(NextSeq()));
                    }
                }
                catch (Exception ex)
                {
                    Log("Heartbeat error: " + ex.Message);
                }
            }, null, HeartbeatIntervalMs, HeartbeatIntervalMs);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private int NextSeq()
        {
            return Interlocked.Increment(ref _outSeq);
        }

        private static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            RtdLog.Write("PipeClient", message, level);
        }

        // ── IDisposable ───────────────────────────────────────────────────────

        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (!_disposed)
            {
                _disposed = true;
                Stop();
            }
        }

    }
}
