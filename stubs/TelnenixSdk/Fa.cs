// Stand-in for the vendor's SDK data and event types (com.telnenix.fa.*): the server connection, its records and the events that carry them.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using com.telnenix.api.symbol;

namespace com.telnenix.fa.data
{
    public class SymbolAttributeID
    {
        internal readonly int Id;

        public SymbolAttributeID(int id)
        {
            Id = id;
        }
    }

    public class SymbolRecord
    {
        private const int SymbolField = 3841;
        private readonly Dictionary<int, string> values = new Dictionary<int, string>();

        /// <summary>
        /// Parses a record frame, "3841:SYM|id:value|…".
        /// </summary>
        internal SymbolRecord(string frame)
        {
            foreach (string entry in frame.Split('|'))
            {
                int colon = entry.IndexOf(':');
                if (colon > 0 && int.TryParse(entry.Substring(0, colon), out int id))
                {
                    values[id] = entry.Substring(colon + 1);
                }
            }
        }

        public string getSymbolDisplayString()
        {
            return getStringValue(new SymbolAttributeID(SymbolField), null);
        }

        public string getStringValue(SymbolAttributeID id, string defaultValue)
        {
            return values.TryGetValue(id.Id, out string value) ? value : defaultValue;
        }
    }

    public class TradeBidAskInfo
    {
    }

    public class UserDataImpl
    {
        private readonly DataServerConnection connection;

        internal UserDataImpl(DataServerConnection connection)
        {
            this.connection = connection;
        }

        public DataServerConnection getCurrentServerConnection()
        {
            return connection;
        }
    }

    /// <summary>
    /// One TCP connection to the market-data server; a reader thread hands its records to the
    /// symbol service and its kick-off to the kick-off listeners.
    /// </summary>
    public class DataServerConnection
    {
        #region Class Variables ***
        private const string KickOffFrame = "TELNENIX_DISCONNECTED";
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly List<@event.KickOffListener> kickOffListeners = new List<@event.KickOffListener>();
        internal readonly List<int> ExtendedFieldIds = new List<int>();
        internal readonly SDKSymbolService SymbolService;
        #endregion

        internal DataServerConnection(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            SymbolService = new SDKSymbolService(this);
            // The server announces its extended fields first: "FIELDS|id|id…".
            string[] announcement = ReadFrame().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < announcement.Length; i++)
            {
                ExtendedFieldIds.Add(int.Parse(announcement[i]));
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        #region Connection Methods ***
        public void addKickOffListener(@event.KickOffListener listener)
        {
            lock (kickOffListeners)
            {
                kickOffListeners.Add(listener);
            }
        }

        public void removeKickOffListener(@event.KickOffListener listener)
        {
            lock (kickOffListeners)
            {
                kickOffListeners.Remove(listener);
            }
        }

        internal void Send(string frame)
        {
            byte[] data = Encoding.ASCII.GetBytes(frame + "\0");
            lock (stream)
            {
                stream.Write(data, 0, data.Length);
            }
        }

        internal void Close()
        {
            client.Close();
        }

        /// <summary>
        /// Returns null at the end of the stream.
        /// </summary>
        private string ReadFrame()
        {
            var frame = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) > 0)
            {
                frame.Append((char)b);
            }
            return b < 0 ? null : frame.ToString();
        }

        private void ReadLoop()
        {
            try
            {
                for (string frame = ReadFrame(); frame != null; frame = ReadFrame())
                {
                    if (frame != KickOffFrame)
                    {
                        SymbolService.Dispatch(new SymbolRecord(frame));
                        continue;
                    }
                    @event.KickOffListener[] listeners;
                    lock (kickOffListeners)
                    {
                        listeners = kickOffListeners.ToArray();
                    }
                    foreach (@event.KickOffListener listener in listeners)
                    {
                        listener.kickOffReceived(frame);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed by cleanup.
            }
        }
        #endregion
    }
}

namespace com.telnenix.fa.@event
{
    public interface KickOffListener
    {
        void kickOffReceived(string message);
    }

    public class SymbolRecordEvent
    {
        internal int EventType;
        internal data.SymbolRecord Record;

        /// <summary>
        /// 0: every record this stand-in delivers is a good one.
        /// </summary>
        public int getStatus()
        {
            return 0;
        }

        public int getEventType()
        {
            return EventType;
        }

        public data.SymbolRecord getSymbolRecord()
        {
            return Record;
        }
    }

    public abstract class SymbolTradeBidAskChangedEvent : SymbolRecordEvent
    {
        public abstract data.TradeBidAskInfo getTradeBidAskInfo();
    }

    public abstract class SymbolPCloseChangedEvent : SymbolRecordEvent
    {
        public abstract double getPClosePrice();
    }
}
