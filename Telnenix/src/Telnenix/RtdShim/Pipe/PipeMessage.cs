/*
 * Defines the JSON envelope exchanged over the pipe: a protocol version, a message type, a
 * sequence number and an optional payload object. Static factories build the outgoing requests
 * (subscribe, unsubscribe, unsubscribe-all, heartbeat). Accessors read named fields out of an
 * incoming payload and return null when the payload or the key is missing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telnenix.RtdShim.Pipe
{
    /// <summary>
    /// JSON-envelope message exchanged over the named pipe.
    /// Payload is kept as a JObject for flexible deserialisation.
    /// </summary>
    internal class PipeMessage
    {
        /// <summary>
        /// The initializer on Version stamps this on every message built here.
        /// </summary>
        public const int ProtocolVersion = 1;

        [JsonProperty("v")]    public int     Version { get; set; } = ProtocolVersion;
        [JsonProperty("type")] public string  Type    { get; set; }
        [JsonProperty("seq")]  public int     Seq     { get; set; }

        /// <summary>
        /// Null payloads are omitted, so UnsubscribeAll and heartbeat messages serialize with no
        /// "payload" key.
        /// </summary>
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Payload { get; set; }

        // ------------------------------------------------------------------ //
        // Factory helpers
        // ------------------------------------------------------------------ //

        public static PipeMessage Subscribe(int seq, int topicId,
                                            string dataType, string symbol,
                                            string field)
        {
            // The anonymous object's property names become the JSON keys topicId, dataType, symbol
            // and field.
            return new PipeMessage
            {
                Type    = MsgType.Subscribe,
                Seq     = seq,
                Payload = JObject.FromObject(new
                {
                    topicId  = topicId,
                    dataType = dataType,
                    symbol   = symbol,
                    field    = field
                })
            };
        }

        public static PipeMessage Unsubscribe(int seq, int topicId)
        {
            return new PipeMessage
            {
                Type    = MsgType.Unsubscribe,
                Seq     = seq,
                Payload = JObject.FromObject(new { topicId = topicId })
            };
        }

        public static PipeMessage UnsubscribeAll(int seq)
        {
            return new PipeMessage { Type = MsgType.UnsubscribeAll, Seq = seq };
        }

        public static PipeMessage HeartbeatMsg(int seq)
        {
            return new PipeMessage { Type = MsgType.Heartbeat, Seq = seq };
        }

        // ------------------------------------------------------------------ //
        // Typed payload accessors
        // ------------------------------------------------------------------ //

        public int? GetAckSeq()
            => Payload?["ackSeq"]?.Value<int>();

        /// <summary>
        /// Each accessor returns null when the payload or the key is absent; a present value is
        /// converted with Value&lt;T&gt; or ToObject.
        /// </summary>
        public string GetCode()
            => Payload?["code"]?.Value<string>();

        public string GetMessage()
            => Payload?["message"]?.Value<string>();

        public int? GetTopicId()
            => Payload?["topicId"]?.Value<int>();

        public object GetValue()
            => Payload?["value"]?.ToObject<object>();

        public string GetValueType()
            => Payload?["valueType"]?.Value<string>();

        public string GetSessionId()
            => Payload?["sessionId"]?.Value<string>();

        /// <summary>Returns the parsed topic-update list from a PUBLISH/PUBLISH_BATCH message.</summary>
        public List<TopicUpdate> GetUpdates()
        {
            // A missing or non-array "updates" yields an empty list, so callers can iterate
            // without a null check.
            if (!(Payload?["updates"] is JArray arr))
                return new List<TopicUpdate>();
            // Each element maps to TopicUpdate through its topicId, value and valueType JSON
            // names.
            return arr.ToObject<List<TopicUpdate>>();
        }

        /// <summary>
        /// Shows only type and seq; the payload is left out of the text.
        /// </summary>
        public override string ToString()
            => $"PipeMessage{{type='{Type}', seq={Seq}}}";
    }
}
