namespace Telnenix.RtdShim
{
    /// <summary>
    /// Ordered by verbosity, so a higher setting includes every level below it.
    /// </summary>
    internal enum LogLevel
    {
        /// <summary>Disable all logging.</summary>
        Off = 0,

        /// <summary>Warnings and errors only.</summary>
        Warn = 1,

        /// <summary>Lifecycle/state transitions.</summary>
        Info = 2,

        /// <summary>High-frequency diagnostics.</summary>
        Debug = 3,
    }

    /// <summary>
    /// Any mode other than Off turns on RtdServer's latency counters and the 60 s summary.
    /// </summary>
    internal enum LatencyTelemetryMode
    {
        /// <summary>Disable latency telemetry.</summary>
        Off = 0,

        /// <summary>Emit compact periodic latency summary lines.</summary>
        Summary = 1,

        /// <summary>Detailed timing.</summary>
        Detail = 2,
    }
}
