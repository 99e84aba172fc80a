/*
 * Holds the wire protocol's string constants and the publish delegate. It defines the message type
 * names, the error code names and the value type names carried in payloads. It also declares the
 * PublishHandler delegate, which receives a parsed list of topic updates.
 */
using System;
using System.Collections.Generic;

namespace Telnenix.RtdShim.Pipe
{
    // ------------------------------------------------------------------ //
    // Message type constants
    // ------------------------------------------------------------------ //
    internal static class MsgType
    {
        /// <summary>
        /// The first four are outgoing requests built by PipeMessage's factories; the rest name
        /// replies and pushed messages.
        /// </summary>
        public const string Subscribe        = "SUBSCRIBE";
        public const string Unsubscribe      = "UNSUBSCRIBE";
        public const string UnsubscribeAll   = "UNSUBSCRIBE_ALL";
        public const string Heartbeat        = "HEARTBEAT";
        public const string Ok               = "OK";
        public const string Error            = "ERROR";
        public const string HeartbeatAck     = "HEARTBEAT_ACK";
        /// <summary>
        /// Both types carry an "updates" array, which PipeMessage.GetUpdates parses.
        /// </summary>
        public const string Publish          = "PUBLISH";
        public const string PublishBatch     = "PUBLISH_BATCH";
        public const string SessionInfo      = "SESSION_INFO";
    }

    // ------------------------------------------------------------------ //
    // Error code constants
    // ------------------------------------------------------------------ //
    internal static class ErrCode
    {
        /// <summary>
        /// Error code strings in the same form as the payload "code" field returned by
        /// PipeMessage.GetCode.
        /// </summary>
        public const string SymbolNotFound    = "SYMBOL_NOT_FOUND";
        public const string FieldNotFound     = "FIELD_NOT_FOUND";
        public const string InvalidDataType   = "INVALID_DATA_TYPE";
        public const string TopicNotSubscribed= "TOPIC_NOT_SUBSCRIBED";
        public const string ProtocolError     = "PROTOCOL_ERROR";
        public const string VersionMismatch   = "VERSION_MISMATCH";
        public const string InternalError     = "INTERNAL_ERROR";
    }

    // ------------------------------------------------------------------ //
    // Value type constants
    // ------------------------------------------------------------------ //
    internal static class ValType
    {
        /// <summary>
        /// TopicUpdate.ToExcelValue converts by these names; STRING and any other name fall back to
        /// ToString, and RtdServer checks STRING values for status markers.
        /// </summary>
        public const string Double  = "DOUBLE";
        public const string Long    = "LONG";
        public const string Int     = "INT";
        public const string String  = "STRING";
        public const string Bool    = "BOOL";
    }

    // ------------------------------------------------------------------ //
    // Publish callback
    // ------------------------------------------------------------------ //
    internal delegate void PublishHandler(IList<TopicUpdate> updates);
}
