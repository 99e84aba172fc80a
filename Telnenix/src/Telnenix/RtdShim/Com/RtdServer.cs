/*
 * Bridges Excel's RTD calls to a named-pipe client. ConnectData records each topic in
 * _activeTopics and forwards the subscription to the pipe. Pipe publishes write the latest value
 * per topic into _pendingUpdates and, through the _notifyPending 0/1 flag, call UpdateNotify.
 * Excel then calls RefreshData, which drains at most 1000 entries into a 2×N array. While the pipe
 * is down, a forced status string (#CONNECTING…, then #DISCONNECTED after 30 s offline) is queued
 * for active topics by the disconnect callbacks, Heartbeat and a 1 s timer; that timer also
 * re-sends UpdateNotify when values sit unconsumed and emits a 60 s latency summary. ServerStart
 * must run first, since it creates the callback, the pipe and the timer that ServerTerminate tears
 * down.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using Telnenix.RtdShim.Pipe;

namespace Telnenix.RtdShim.Com
{
    /// <summary>
    /// COM-visible RTD server that bridges Excel to the Telnenix session process
    /// via a named pipe.
    ///
    /// Excel calls the IRtdServer interface from STA threads.
    /// The PipeClient calls OnPublish / OnConnected on a background thread –
    /// publish handlers only touch the lock-free _pendingUpdates dictionary.
    /// Excel's RefreshData() drains that dictionary on the STA thread.
    /// </summary>
    [ComVisible(true)]
    [ProgId(ProgIdValue)]
    [Guid("6A1D2F3E-4B5C-4D6E-8F7A-9B0C1D2E3F40")]
    [ClassInterface(ClassInterfaceType.None)]
    public class RtdServer : Excel.IRtdServer
    {
        // ProgID kept as a constant; Excel binds by this exact string, so any
        // change silently breaks RTD registration.
        private const string ProgIdValue = "telnenixrtd";

        // ------------------------------------------------------------------ //
        // State
        // ------------------------------------------------------------------ //

        private Excel.IRTDUpdateEvent _callback;
        /// <summary>
        /// Null before ServerStart and after ServerTerminate, which is why every use goes through
        /// ?. or a null check.
        /// </summary>
        private PipeClient            _pipe;

        /// <summary>topicId → latest value waiting to be pushed to Excel.</summary>
        private readonly ConcurrentDictionary<int, object> _pendingUpdates
            = new ConcurrentDictionary<int, object>();

        /// <summary>Active topic IDs – prevents double-subscribe.</summary>
        private readonly ConcurrentDictionary<int, bool> _activeTopics
            = new ConcurrentDictionary<int, bool>();

        /// <summary>0 = no Excel call pending, 1 = Excel call pending.</summary>
        private int _notifyPending;

        /// <summary>Optional one-shot status transition consumed by RefreshData.</summary>
        private string _forcedStatusValue;

        /// <summary>
        /// Created by ServerStart and disposed in ServerTerminate; it runs NudgeDisconnectedStatus
        /// on a thread-pool thread, concurrently with Excel's calls.
        /// </summary>
        private System.Threading.Timer _disconnectNudgeTimer;
        /// <summary>
        /// Start of the current outage, null while connected; the offline time measured from it
        /// decides between #CONNECTING… and #DISCONNECTED.
        /// </summary>
        private DateTime?              _disconnectSinceUtc;
        /// <summary>
        /// Starts at construction time, so the watchdog sees no stall until 2000 ms after creation
        /// even if Excel has not yet refreshed.
        /// </summary>
        private DateTime               _lastRefreshDataUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue lets the first watchdog re-arm happen without the 1000 ms throttle.
        /// </summary>
        private DateTime               _lastWatchdogRearmUtc = DateTime.MinValue;
        /// <summary>
        /// Unused.
        /// </summary>
        private const  string         DataTypeQuote                 = "QUOTE";
        private const  int            DisconnectNudgeIntervalMs     = 1000;
        /// <summary>
        /// Pending values older than this since the last RefreshData count as stalled; re-arms are
        /// spaced at least WatchdogMinRearmIntervalMs apart.
        /// </summary>
        private const  int            WatchdogStallThresholdMs      = 2000;
        private const  int            WatchdogMinRearmIntervalMs    = 1000;
        private const  int            DisconnectToHardStatusMs      = 30000;
        private const  int            LatencySummaryPeriodMs        = 60000;
        /// <summary>
        /// Caps the columns returned per RefreshData; anything left over stays pending and triggers
        /// another notify.
        /// </summary>
        private const  int            MaxRefreshBatchSize           = 1000;

        /// <summary>
        /// Serialises the counters below, which are updated from Excel's thread (RefreshData), the
        /// pipe thread (NotifyExcel) and the timer thread (summary).
        /// </summary>
        private readonly object       _latencyLock                  = new object();
        /// <summary>
        /// MinValue means no notify has been recorded yet, so no notify-to-refresh sample is taken.
        /// </summary>
        private DateTime              _lastNotifyUtc                = DateTime.MinValue;
        private DateTime              _lastLatencySummaryUtc        = DateTime.UtcNow;
        private long                  _latencyNotifyCalls;
        private long                  _latencyRefreshCalls;
        private long                  _latencyRefreshTopicsTotal;
        private long                  _latencyNotifyToRefreshSamples;
        private long                  _latencyNotifyToRefreshTotalMs;
        private long                  _latencyNotifyToRefreshMaxMs;
        private long                  _latencyWatchdogRearms;

        // ------------------------------------------------------------------ //
        // IRtdServer
        // ------------------------------------------------------------------ //

        public int ServerStart(Excel.IRTDUpdateEvent callbackObject)
        {
            Log("ServerStart", LogLevel.Info);
            LogRuntimeVersion();
            try
            {
                _callback           = callbackObject;
                // Initial fail-safe until pipe connect/subscribe succeeds.
                _forcedStatusValue  = "#CONNECTING…";
                // Starting the outage clock here means that if the pipe never connects, the timer
                // escalates to #DISCONNECTED 30 s after startup.
                _disconnectSinceUtc = DateTime.UtcNow;

                // Handlers are attached before Start so they are in place from the moment the
                // client runs.
                _pipe             = new PipeClient();
                _pipe.OnPublish   = OnPublishReceived;
                _pipe.OnConnected = OnPipeConnected;
                _pipe.OnDisconnected = OnPipeDisconnected;
                _pipe.OnReconnectFailed = OnReconnectFailed;
                _pipe.Start();

                // First tick after 1000 ms, then every 1000 ms.
                _disconnectNudgeTimer = new Timer(
                    _ => NudgeDisconnectedStatus(),
                    null,
                    DisconnectNudgeIntervalMs,
                    DisconnectNudgeIntervalMs);

                Log("ServerStart – pipe client started.", LogLevel.Info);
                // 1 reports success to Excel; any exception above yields 0, possibly with
                // _callback or _pipe already assigned.
                return 1;
            }
            catch (Exception ex)
            {
                Log($"ServerStart FAILED: {ex}", LogLevel.Warn);
                return 0;
            }
        }

        /// <summary>
        /// Logs assembly and file build id from inside the hosting process.
        /// </summary>
        private static void LogRuntimeVersion()
        {
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                string location = a.Location;
                string aver = a.GetName().Version?.ToString() ?? "unknown";
                string fver = "unknown";
                // Location can be empty, so the file version lookup is skipped and "unknown" is
                // kept.
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(location);
                    fver = fvi.FileVersion ?? "unknown";
                }
                Log("Session runtime: AssemblyVersion=" + aver + ", FileVersion=" + fver + ", Path=" + location, LogLevel.Info);
            }
            catch (Exception ex)
            {
                // Any failure is logged at Debug and swallowed, so version logging cannot stop
                // ServerStart.
                Log("Session runtime version log failed: " + ex.Message, LogLevel.Debug);
            }
        }

        public object ConnectData(int topicId, ref Array strings, ref bool getNewValueOnOpen)
        {
            // Returns #INVALID as the cell value without marking the topic active or subscribing.
            if (strings == null || strings.Length < 2)
            {
                Log($"ConnectData topicId={topicId} – invalid strings array (length={strings?.Length ?? 0})", LogLevel.Warn);
                return "#INVALID";
            }

            // With three or more parts, part 0 is the caller context; symbol and field follow.
            string symbol;
            string field;
            // Example: {"ctx","XYZ","BID"} and {"XYZ","BID"} both give symbol XYZ and field BID;
            // null elements become empty strings.
            if (strings.Length >= 3)
            {
                symbol = strings.GetValue(1)?.ToString() ?? string.Empty;
                field  = strings.GetValue(2)?.ToString() ?? string.Empty;
            }
            else
            {
                symbol = strings.GetValue(0)?.ToString() ?? string.Empty;
                field  = strings.GetValue(1)?.ToString() ?? string.Empty;
            }

            Log($"ConnectData topicId={topicId}  symbol={symbol}  field={field}", LogLevel.Debug);

            // Tells Excel to use the value returned below rather than one saved with the workbook.
            getNewValueOnOpen = true;
            // The indexer overwrites, so a repeated ConnectData for the same id leaves one entry.
            _activeTopics[topicId] = true;

            try
            {
                // With no pipe the subscription is skipped, and a failure is only logged; either
                // way the topic stays active, so status strings still reach it and Excel still
                // gets an initial value.
                _pipe?.Subscribe(topicId, symbol, field);
            }
            catch (Exception ex)
            {
                Log($"ConnectData – subscribe error: {ex.Message}", LogLevel.Warn);
            }

            // Read once into a local because pipe and timer threads can change the field between
            // the check and the return; during an outage the cell shows #CONNECTING… or
            // #DISCONNECTED, otherwise "...".
            var forced = _forcedStatusValue;
            return string.IsNullOrEmpty(forced) ? "..." : forced;
        }

        /// <summary>
        /// Called by Excel on its STA thread.
        /// Drains all buffered updates and returns them as the COM array Excel expects:
        /// an [2, topicCount] array where row 0 = topic IDs and row 1 = values.
        /// </summary>
        public Array RefreshData(ref int topicCount)
        {
            // Record the refresh time for the watchdog.
            _lastRefreshDataUtc = DateTime.UtcNow;

            // Clear immediately — any concurrent update after this point can re-arm.
            Interlocked.Exchange(ref _notifyPending, 0);

            // Topic id to value for this delivery only; values written after their key is removed
            // stay queued for the next round.
            var batch = new System.Collections.Generic.Dictionary<int, object>();
            foreach (var kv in _pendingUpdates)
            {
                // Example: 1500 pending topics deliver 1000 here; 500 remain, so the IsEmpty check
                // below re-notifies and Excel comes back for them.
                if (batch.Count >= MaxRefreshBatchSize) break;
                // TryRemove takes whatever value is current at that moment, so a newer value
                // written during enumeration is the one delivered.
                if (_pendingUpdates.TryRemove(kv.Key, out var val))
                    batch[kv.Key] = val;
            }

            // If updates arrived between Exchange and the loop finishing, re-notify.
            if (!_pendingUpdates.IsEmpty &&
                Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
            {
                NotifyExcel(); // safe – guard already cleared
            }

            // Excel reads this count to know how many columns of the array are valid.
            topicCount = batch.Count;
            Log($"RefreshData: delivering topicCount={topicCount}  stillPending={_pendingUpdates.Count}");
            RecordRefreshTelemetry(topicCount);

            // At least one column is allocated even when nothing is delivered; topicCount 0 tells
            // Excel to ignore it. Column i pairs the id in row 0 with the value in row 1.
            var result = new object[2, Math.Max(topicCount, 1)];
            int i = 0;
            foreach (var kvp in batch)
            {
                result[0, i] = kvp.Key;
                result[1, i] = kvp.Value;
                i++;
            }
            return result;
        }

        public void DisconnectData(int topicId)
        {
            Log($"DisconnectData topicId={topicId}");
            // Dropping the pending entry as well keeps a queued value for this topic out of the
            // next RefreshData.
            _activeTopics.TryRemove(topicId, out _);
            _pendingUpdates.TryRemove(topicId, out _);
            // Unsubscribe errors are logged, not thrown back to Excel.
            try { _pipe?.Unsubscribe(topicId); }
            catch (Exception ex) { Log($"DisconnectData – unsubscribe error: {ex.Message}", LogLevel.Warn); }
        }

        public int Heartbeat()
        {
            Log("Heartbeat", LogLevel.Debug);
            // Only an absent or disconnected pipe refreshes the status cells; 1 is returned in
            // every case, keeping the server alive through outages.
            if (_pipe == null || !_pipe.IsConnected)
                EnsureDisconnectedStatusFromLiveness();
            return 1;
        }

        public void ServerTerminate()
        {
            Log("ServerTerminate", LogLevel.Info);
            try
            {
                // Unsubscribes before stopping and disposing; nulling _pipe afterwards turns later
                // ?. calls from callbacks into no-ops.
                _pipe?.UnsubscribeAll();
                _pipe?.Stop();
                _pipe?.Dispose();
                _pipe = null;
            }
            catch (Exception ex) { Log($"ServerTerminate error: {ex.Message}", LogLevel.Warn); }
            finally
            {
                // In finally so the timer stops and state is cleared even if pipe shutdown throws;
                // a null _callback makes NotifyExcel return early.
                _disconnectNudgeTimer?.Dispose();
                _disconnectNudgeTimer = null;
                _pendingUpdates.Clear();
                _activeTopics.Clear();
                _forcedStatusValue = null;
                _callback = null;
            }
        }

        // ------------------------------------------------------------------ //
        // Pipe callbacks (fired on the PipeClient background thread)
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Called by PipeClient when a PUBLISH / PUBLISH_BATCH arrives.
        /// Writes into _pendingUpdates (lock-free) and notifies Excel if not already pending.
        /// </summary>
        private void OnPublishReceived(System.Collections.Generic.IList<TopicUpdate> updates)
        {
            if (updates == null || updates.Count == 0) return;

            // Scans for a status marker in a string update; the first one found ends the scan.
            bool containsStatusTransition = false;
            foreach (var update in updates)
            {
                if (update == null)
                    continue;

                if (update.ValueType == ValType.String)
                {
                    var rendered = update.Value?.ToString();
                    if (rendered == "#CONNECTING…" || rendered == "#DISCONNECTED")
                    {
                        containsStatusTransition = true;
                        break;
                    }
                }
            }

            // Live publishes supersede any sticky status transition.
            if (!containsStatusTransition)
            {
                // Live data clears the sticky status, so new ConnectData calls return "..." and
                // the timer stops re-queuing status.
                _forcedStatusValue = null;
            }

            // Only the latest value per topic is kept; two updates for topic 7 before a refresh
            // leave just the second.
            foreach (var update in updates)
                _pendingUpdates[update.TopicId] = update.ToExcelValue();

            // Status transitions must render immediately, so the pending guard is reset.
            if (containsStatusTransition)
                Interlocked.Exchange(ref _notifyPending, 0);

            // Only the caller that flips the flag from 0 to 1 notifies; later publishes see 1 and
            // skip, giving one UpdateNotify per RefreshData cycle.
            if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                NotifyExcel();
        }

        private void OnPipeConnected()
        {
            // Clears the status and outage clock; cells change when publishes arrive, and status
            // values already queued are still delivered first.
            _forcedStatusValue  = null;
            _disconnectSinceUtc = null;
            SetStatusBar(false);
        }

        private void OnPipeDisconnected()
        {
            Log($"Pipe disconnected – notifying Excel cells. activeTopics={_activeTopics.Count}", LogLevel.Info);
            SetStatusBar("Telnenix RTD: disconnected – waiting for reconnect.");
            // Used by ConnectData for new topics and by the timer, which re-queues it every second
            // while set.
            _forcedStatusValue = "#DISCONNECTED";
            _disconnectSinceUtc = DateTime.UtcNow;

            // Queues the status for every active topic, replacing any unsent live value.
            foreach (var topicId in _activeTopics.Keys)
                _pendingUpdates[topicId] = _forcedStatusValue;

            // Resetting before the compare-exchange forces a notify even when one is already
            // marked pending, so the status shows at once.
            Interlocked.Exchange(ref _notifyPending, 0);
            if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                NotifyExcel();
        }

        /// <summary>
        /// Same steps as OnPipeDisconnected; only the log and status-bar text differ.
        /// </summary>
        private void OnReconnectFailed()
        {
            Log($"ERROR: Named pipe reconnect failed – marking all active topics as disconnected. activeTopics={_activeTopics.Count}", LogLevel.Warn);
            SetStatusBar("Telnenix RTD: disconnected – restart Telnenix to resume live data.");
            _forcedStatusValue = "#DISCONNECTED";
            _disconnectSinceUtc = DateTime.UtcNow;

            foreach (var topicId in _activeTopics.Keys)
                _pendingUpdates[topicId] = _forcedStatusValue;

            Interlocked.Exchange(ref _notifyPending, 0);
            if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                NotifyExcel();
        }

        private void NudgeDisconnectedStatus()
        {
            var now = DateTime.UtcNow;
            // The 60 s telemetry summary piggybacks on this timer tick.
            EmitLatencySummaryIfDue(now);
            // Copied to a local so a concurrent ServerTerminate clearing the field cannot cause a
            // null call between the checks below.
            var pipe = _pipe;

            if (pipe != null && pipe.IsConnected && !_pendingUpdates.IsEmpty)
            {
                // Example: pending values exist, last RefreshData 2500 ms ago, last re-arm 1200 ms
                // ago, so UpdateNotify is forced again.
                if ((now - _lastRefreshDataUtc).TotalMilliseconds >= WatchdogStallThresholdMs
                    && (now - _lastWatchdogRearmUtc).TotalMilliseconds >= WatchdogMinRearmIntervalMs)
                {
                    _lastWatchdogRearmUtc = now;
                    RecordWatchdogRearmTelemetry();
                    Log($"Watchdog: {_pendingUpdates.Count} pending update(s) not consumed for >=2s – re-arming UpdateNotify.", LogLevel.Info);
                    Interlocked.Exchange(ref _notifyPending, 0);
                    if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                        NotifyExcel();
                }
            }

            // The first tick after a drop with no status set switches to #CONNECTING…; ??= keeps
            // an earlier outage start.
            if (pipe != null && !pipe.IsConnected && string.IsNullOrEmpty(_forcedStatusValue))
            {
                _forcedStatusValue = "#CONNECTING…";
                _disconnectSinceUtc ??= DateTime.UtcNow;
                Log($"Nudge detected disconnection – activeTopics={_activeTopics.Count}", LogLevel.Info);
                SetStatusBar("Telnenix RTD: reconnecting…");
            }

            // With no subscribed cells there is nothing to write status into.
            if (_activeTopics.IsEmpty)
                return;

            if (pipe == null || !pipe.IsConnected)
            {
                if (_disconnectSinceUtc == null) _disconnectSinceUtc = DateTime.UtcNow;
                // Example: outage started at 0 s; a tick at 30.2 s sets #DISCONNECTED.
                if ((DateTime.UtcNow - _disconnectSinceUtc.Value).TotalMilliseconds >= DisconnectToHardStatusMs)
                    _forcedStatusValue = "#DISCONNECTED";
            }

            // Local copy because pipe callbacks can clear the field between the check and the
            // loop.
            var status = _forcedStatusValue;
            if (string.IsNullOrEmpty(status))
                return;

            // Re-queued every tick while a status is set, overwriting live values still pending.
            foreach (var topicId in _activeTopics.Keys)
                _pendingUpdates[topicId] = status;

            Interlocked.Exchange(ref _notifyPending, 0);
            if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                NotifyExcel();
        }

        /// <summary>
        /// Called from Heartbeat when the pipe is absent or down.
        /// </summary>
        private void EnsureDisconnectedStatusFromLiveness()
        {
            if (_activeTopics.IsEmpty) return;

            _disconnectSinceUtc ??= DateTime.UtcNow;
            var now = DateTime.UtcNow;
            var offlineMs = (now - _disconnectSinceUtc.Value).TotalMilliseconds;
            // Example: offline 12 s gives #CONNECTING…; offline 31 s gives #DISCONNECTED.
            var nextStatus = offlineMs >= DisconnectToHardStatusMs ? "#DISCONNECTED" : "#CONNECTING…";
            // Logs only when the status changes, but the status is queued on every call.
            if (!string.Equals(_forcedStatusValue, nextStatus, StringComparison.Ordinal))
            {
                _forcedStatusValue = nextStatus;
                Log($"Heartbeat forced status={nextStatus} offlineMs={(int)offlineMs} activeTopics={_activeTopics.Count}");
                if (nextStatus == "#DISCONNECTED")
                    SetStatusBar("Telnenix RTD: disconnected – restart Telnenix to resume live data.");
                else
                    SetStatusBar("Telnenix RTD: reconnecting…");
            }

            foreach (var topicId in _activeTopics.Keys)
                _pendingUpdates[topicId] = nextStatus;

            Interlocked.Exchange(ref _notifyPending, 0);
            if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) == 0)
                NotifyExcel();
        }

        // ------------------------------------------------------------------ //
        // Excel notification
        // ------------------------------------------------------------------ //

        private void NotifyExcel()
        {
            // Local copy so ServerTerminate on another thread cannot null it between the check and
            // the call.
            var cb = _callback;
            if (cb == null) return;
            try
            {
                Log("UpdateNotify → calling Excel", LogLevel.Debug);
                RecordNotifyTelemetry();
                // Excel responds later by calling RefreshData on its own thread.
                cb.UpdateNotify();
            }
            catch (COMException comEx) when (
                comEx.HResult == unchecked((int)0x800706BA))    // RPC_S_SERVER_UNAVAILABLE
            {
                Log($"UpdateNotify – Excel no longer available (0x{comEx.HResult:X8}). Terminating.", LogLevel.Warn);
                Interlocked.Exchange(ref _notifyPending, 0);
                // Tears down the pipe, timer and state, since no further notifications can be
                // delivered.
                ServerTerminate();
            }
            catch (Exception ex)
            {
                Log($"UpdateNotify error: {ex.Message}", LogLevel.Debug);
                // Clearing the flag lets the next update try again instead of waiting for the
                // watchdog or a status path to reset it.
                Interlocked.Exchange(ref _notifyPending, 0);
            }
        }

        // ------------------------------------------------------------------ //
        // Latency telemetry
        // ------------------------------------------------------------------ //

        private static bool IsLatencySummaryEnabled()
        {
            // Every Record* method and the summary return immediately when the mode is Off.
            return RtdLog.GetLatencyTelemetryMode() != LatencyTelemetryMode.Off;
        }

        private void RecordNotifyTelemetry()
        {
            if (!IsLatencySummaryEnabled())
                return;

            lock (_latencyLock)
            {
                _latencyNotifyCalls++;
                // Only the latest notify time is kept, so a refresh is measured from the most
                // recent notify, not necessarily the one that caused it.
                _lastNotifyUtc = DateTime.UtcNow;
            }
        }

        private void RecordRefreshTelemetry(int topicCount)
        {
            if (!IsLatencySummaryEnabled())
                return;

            var nowUtc = DateTime.UtcNow;
            lock (_latencyLock)
            {
                _latencyRefreshCalls++;
                _latencyRefreshTopicsTotal += topicCount;

                // Skips the sample when no notify has happened yet or when the clock went
                // backwards.
                if (_lastNotifyUtc != DateTime.MinValue && nowUtc >= _lastNotifyUtc)
                {
                    var deltaMs = (long)(nowUtc - _lastNotifyUtc).TotalMilliseconds;
                    _latencyNotifyToRefreshSamples++;
                    _latencyNotifyToRefreshTotalMs += deltaMs;
                    if (deltaMs > _latencyNotifyToRefreshMaxMs)
                        _latencyNotifyToRefreshMaxMs = deltaMs;
                }
            }
        }

        private void RecordWatchdogRearmTelemetry()
        {
            if (!IsLatencySummaryEnabled())
                return;

            lock (_latencyLock)
            {
                _latencyWatchdogRearms++;
            }
        }

        private void EmitLatencySummaryIfDue(DateTime nowUtc)
        {
            if (!IsLatencySummaryEnabled())
                return;

            long notifyCalls;
            long refreshCalls;
            long refreshTopicsTotal;
            long notifyToRefreshSamples;
            long notifyToRefreshTotalMs;
            long notifyToRefreshMaxMs;
            long watchdogRearms;

            lock (_latencyLock)
            {
                // Snapshot and reset happen under the lock, so formatting and logging run outside
                // it.
                if ((nowUtc - _lastLatencySummaryUtc).TotalMilliseconds < LatencySummaryPeriodMs)
                    return;

                _lastLatencySummaryUtc = nowUtc;
                notifyCalls = _latencyNotifyCalls;
                refreshCalls = _latencyRefreshCalls;
                refreshTopicsTotal = _latencyRefreshTopicsTotal;
                notifyToRefreshSamples = _latencyNotifyToRefreshSamples;
                notifyToRefreshTotalMs = _latencyNotifyToRefreshTotalMs;
                notifyToRefreshMaxMs = _latencyNotifyToRefreshMaxMs;
                watchdogRearms = _latencyWatchdogRearms;

                _latencyNotifyCalls = 0;
                _latencyRefreshCalls = 0;
                _latencyRefreshTopicsTotal = 0;
                _latencyNotifyToRefreshSamples = 0;
                _latencyNotifyToRefreshTotalMs = 0;
                _latencyNotifyToRefreshMaxMs = 0;
                _latencyWatchdogRearms = 0;
            }

            // Periods with no refresh are not logged, though their counters were already reset
            // above.
            if (refreshCalls == 0)
                return;

            // Integer averages; 3 samples totalling 47 ms give 15.
            var notifyToRefreshAvgMs = notifyToRefreshSamples == 0
                ? 0
                : notifyToRefreshTotalMs / notifyToRefreshSamples;
            var refreshTopicsAvg = refreshCalls == 0
                ? 0
                : refreshTopicsTotal / refreshCalls;

            Log(
                $"LatencySummary mode={RtdLog.GetLatencyTelemetryMode()} periodMs={LatencySummaryPeriodMs} " +
                $"notifyCalls={notifyCalls} refreshCalls={refreshCalls} refreshTopicsAvg={refreshTopicsAvg} " +
                $"notifyToRefreshAvgMs={notifyToRefreshAvgMs} notifyToRefreshMaxMs={notifyToRefreshMaxMs} " +
                $"watchdogRearms={watchdogRearms}",
                LogLevel.Info);
        }

        // ------------------------------------------------------------------ //
        // Status bar
        // ------------------------------------------------------------------ //

        private static void SetStatusBar(object message)
        {
            // Intentionally a no-op: status is propagated through cell values only.
        }

        // ------------------------------------------------------------------ //
        // Logging
        // ------------------------------------------------------------------ //

        /// <remarks>
        /// Routes through <see cref="RtdLog.Write(string, string, LogLevel)"/>.
        /// </remarks>
        private static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            // Every line is tagged with the "RtdServer" component name.
            RtdLog.Write("RtdServer", message, level);
        }
    }
}
