using System;
using Newtonsoft.Json;

namespace Telnenix.RtdShim.Pipe
{
    /// <summary>
    /// Represents a single field update for one RTD topic, as received from the pipe.
    /// </summary>
    internal class TopicUpdate
    {
        [JsonProperty("topicId")]   public int    TopicId   { get; set; }
        [JsonProperty("value")]     public object Value     { get; set; }
        [JsonProperty("valueType")] public string ValueType { get; set; }

        /// <summary>
        /// Converts the raw JSON value to a typed .NET object suitable for passing
        /// back to Excel as an RTD value.
        /// </summary>
        public object ToExcelValue()
        {
            // A JSON null is shown as an empty cell rather than passed to Excel as null.
            if (Value == null) return string.Empty;
            // An unknown or missing valueType falls through to the string form of the raw value.
            switch (ValueType)
            {
                case ValType.Double:
                    // JSON.NET may box whole numbers as long, so a DOUBLE field holding 5 arrives
                    // as long 5 and is converted to 5.0.
                    return Value is double d ? d : Convert.ToDouble(Value);
                case ValType.Long:
                    return Value is long l ? l : Convert.ToInt64(Value);
                case ValType.Int:
                    // Convert.ToInt32 throws OverflowException when a value does not fit in 32
                    // bits.
                    return Value is int i ? i : Convert.ToInt32(Value);
                case ValType.Bool:
                    return Value is bool b ? b : Convert.ToBoolean(Value);
                default:
                    return Value.ToString();
            }
        }
    }
}
