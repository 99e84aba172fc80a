// Stand-in for the vendor's market-data SDK (com.telnenix.api.*): logs in to a TelnenixFeed server over TCP and speaks the socket monitor's zero-ended ASCII frames; credentials are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using com.telnenix.api.common;
using com.telnenix.fa.data;
using com.telnenix.fa.@event;
using java.util;

namespace com.telnenix.api
{
    public class ServerIPAndPort
    {
        internal readonly string Host;
        internal readonly int Port;

        public ServerIPAndPort(string host, int port)
        {
            Host = host;
            Port = port;
        }
    }

    public class MDAuthInfo
    {
        internal readonly ServerIPAndPort[] Servers;

        public MDAuthInfo(string userName, string password, string domain, ServerIPAndPort[] servers)
        {
            Servers = servers;
        }
    }

    public class SDKServiceFactory
    {
        private static readonly SDKServiceFactory instance = new SDKServiceFactory();
        private UserDataImpl userData;

        public static SDKServiceFactory getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Connects to the first server that accepts a TCP connection; throws when none does.
        /// </summary>
        public void loginMarketData(MDAuthInfo authInfo)
        {
            cleanup();
            foreach (ServerIPAndPort server in authInfo.Servers)
            {
                TcpClient client;
                try
                {
                    client = new TcpClient(server.Host, server.Port);
                }
                catch (SocketException)
                {
                    continue;
                }
                userData = new UserDataImpl(new DataServerConnection(client));
                return;
            }
            throw new IOException("No market data server accepted the connection.");
        }

        public UserDataImpl getUserData()
        {
            return userData;
        }

        public symbol.SDKSymbolService getSymbolService()
        {
            return userData?.getCurrentServerConnection().SymbolService;
        }

        public void cleanup()
        {
            userData?.getCurrentServerConnection().Close();
            userData = null;
        }
    }
}

namespace com.telnenix.api.account
{
    public class SDKAccountsService
    {
    }
}

namespace com.telnenix.api.orders
{
    public class SDKOrderEntryService
    {
    }
}

namespace com.telnenix.api.common
{
    public class SymbologyInfo
    {
        private readonly string symbol;

        public SymbologyInfo(string symbol)
        {
            this.symbol = symbol;
        }

        public string toString()
        {
            return symbol;
        }
    }
}

namespace com.telnenix.api.symbol
{
    public enum SymbolFieldTypeEnum
    {
        EXTENDED
    }

    public class SymbolFieldDefRecord
    {
        private readonly int id;

        internal SymbolFieldDefRecord(int id)
        {
            this.id = id;
        }

        public int getId()
        {
            return id;
        }
    }

    public interface SymbolRecordListener
    {
        long getSupportedEventTypeMask();
        void handleEvent(SymbologyInfo si, SymbolRecordEvent sre);
    }

    public class SDKSymbolService
    {
        #region Class Variables ***
        private readonly DataServerConnection connection;
        /// <summary>
        /// Symbol, then its listeners, each with whether it has had its subscription's first record.
        /// </summary>
        private readonly Dictionary<string, Dictionary<SymbolRecordListener, bool>> subscriptions
            = new Dictionary<string, Dictionary<SymbolRecordListener, bool>>();
        #endregion

        internal SDKSymbolService(DataServerConnection connection)
        {
            this.connection = connection;
        }

        #region Subscription Methods ***
        public void subscribeSymbol(SymbologyInfo symbol, SymbolRecordListener listener)
        {
            subscribeSymbol(symbol, listener, new ArrayList());
        }

        /// <summary>
        /// Asks for the symbol as "SYM|id|id…" with the extra fields' IDs.
        /// </summary>
        public void subscribeSymbol(SymbologyInfo symbol, SymbolRecordListener listener, List extraFields)
        {
            string request = symbol.toString();
            for (int i = 0; i < extraFields.size(); i++)
            {
                request += "|" + ((SymbolFieldDefRecord)extraFields.get(i)).getId();
            }
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(symbol.toString(), out var listeners))
                {
                    subscriptions[symbol.toString()] = listeners = new Dictionary<SymbolRecordListener, bool>();
                }
                listeners[listener] = false;
            }
            connection.Send(request);
        }

        /// <summary>
        /// Sends "{SYM}" once the symbol's last listener is gone.
        /// </summary>
        public void unsubscribeSymbol(SymbologyInfo symbol, SymbolRecordListener listener)
        {
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(symbol.toString(), out var listeners) || !listeners.Remove(listener) || listeners.Count > 0)
                {
                    return;
                }
                subscriptions.Remove(symbol.toString());
            }
            connection.Send("{" + symbol.toString() + "}");
        }

        /// <summary>
        /// The extended fields that the server announced when the connection opened.
        /// </summary>
        public List getSymbolFields(SymbolFieldTypeEnum fieldType)
        {
            List fields = new ArrayList();
            foreach (int id in connection.ExtendedFieldIds)
            {
                fields.add(new SymbolFieldDefRecord(id));
            }
            return fields;
        }

        public void shutdown()
        {
            lock (subscriptions)
            {
                subscriptions.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Hands a record to its symbol's listeners: event type 1 (symbol complete) for a
        /// subscription's first record, 2 (general change) after it.
        /// </summary>
        internal void Dispatch(SymbolRecord record)
        {
            string symbol = record.getSymbolDisplayString();
            var events = new List<Tuple<SymbolRecordListener, SymbolRecordEvent>>();
            lock (subscriptions)
            {
                if (symbol == null || !subscriptions.TryGetValue(symbol, out var listeners))
                {
                    return;
                }
                foreach (SymbolRecordListener listener in listeners.Keys.ToList())
                {
                    var recordEvent = new SymbolRecordEvent { EventType = listeners[listener] ? 2 : 1, Record = record };
                    events.Add(Tuple.Create(listener, recordEvent));
                    listeners[listener] = true;
                }
            }
            foreach (var e in events)
            {
                if ((e.Item1.getSupportedEventTypeMask() & e.Item2.getEventType()) != 0)
                {
                    e.Item1.handleEvent(new SymbologyInfo(symbol), e.Item2);
                }
            }
        }
    }
}
