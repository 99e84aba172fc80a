/********************************************************
 * Our C# wrapper around the ikvm-based .NET SDK
 *
 *****************************************************/

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

using com.telnenix.api;
using com.telnenix.api.account;
using com.telnenix.api.common;
using com.telnenix.api.orders;
using com.telnenix.api.symbol;
using com.telnenix.fa.data;
using com.telnenix.fa.@event;
using java.util;

namespace TelnenixAPIWrapper
{
    #region Symbol Info class ***
    /// <summary>
    /// Telnenix SymbolInfo
    /// </summary>
    public class SymbolInfo
    {
        private SymbolRecord underlyingSymbol;
        private Dictionary<int, string> symbolAttributes;

        internal SymbolInfo(SymbolRecord symbolRecord)
        {
            if (symbolRecord != null)
            {
                underlyingSymbol = symbolRecord;
                Symbol = symbolRecord.getSymbolDisplayString();
            }
        }

        internal SymbolInfo(string symbolString, Dictionary<int, string> sAttributes)
        {
            Symbol = symbolString;
            symbolAttributes = sAttributes;
        }

        public string Symbol { get; internal set; }

        public string SymbolFieldByID(int fieldID)
        {
            if (underlyingSymbol != null)
            {
                SymbolAttributeID symID = new SymbolAttributeID(fieldID);
                // "?" is returned for any field the record has no value for.
                return underlyingSymbol.getStringValue(symID, "?");
            }

            // Socket records answer from the parsed field table and also return "?" for a missing
            // ID.
            if (symbolAttributes != null && symbolAttributes.Count > 0)
            {
                string sVal = string.Empty;
                if (!symbolAttributes.TryGetValue(fieldID, out sVal))
                {
                    return "?";
                }
                return sVal;
            }

            return "?";
        }

        public override string ToString()
        {
            return Symbol;
        }
    }
    #endregion

    #region Telnenix API Wrapper class ***

    public delegate void SymbolUpdatedDelegate(string symbol);
    public delegate void TelnenixConnectionStateChangedDelegate(bool connected);
    public delegate void KickOffReceivedDelegate();
    public class TelnenixApiNet : IDisposable
    {
        /// <summary>
        /// ID of the field that carries the symbol name in socket feed records.
        /// </summary>
        private const int SYMBOL_FIELD = 3841;

        #region Telnenix API Objects ***

        private SDKServiceFactory factory = SDKServiceFactory.getInstance();

        private SDKSymbolService symbolService = null;
        private SDKOrderEntryService orderService = null;
        private SDKAccountsService accountsService = null;

        private SymbolListener symbolListener = new SymbolListener();
        #endregion

        #region Class Variables ***

        private Dictionary<string, SymbolInfo> subscribedSymbols = new Dictionary<string, SymbolInfo>();
        private Dictionary<string, SymbologyInfo> allSubscribedSymbols = new Dictionary<string, SymbologyInfo>();
        private Dictionary<int, SymbolFieldDefRecord> extendedSymbolFields = new Dictionary<int, SymbolFieldDefRecord>();

        /// <summary>
        /// Used as a set: one entry per symbol however many updates arrive between timer ticks.
        /// Locked on itself, as the socket or SDK thread writes it while the timer thread drains it.
        /// </summary>
        private Dictionary<string, string> updatedSymbols = new Dictionary<string, string>();

        private System.Timers.Timer updateTimer = new System.Timers.Timer(2000);
        #endregion

        #region Constructors ***
        /// <summary>
        /// Default constructor
        /// </summary>
        public TelnenixApiNet()
        {
            neoClient = new TelnenixClient();
            neoClient.ClientConnectionAttempted += new EventHandler(neoClient_ClientConnectionAttempted);

            // The timer starts before its handler is attached; the handler is attached within the
            // constructor, long before the first 2000 ms tick.
            updateTimer.Start();
            updateTimer.Elapsed += new ElapsedEventHandler(updateTimer_Elapsed);
        }
        #endregion

        #region Class Methods [Connection, Setup...] ***

        #region Connection Methods ***
        /// <summary>
        /// Kicks off the Telnenix Client Connection Attempt
        /// </summary>
        public void ConnectNeoClient()
        {
            neoClient.Connect();
        }

        /// <summary>
        /// Setup the Telnenix API to allow for market data connections w/Neo's servers
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="password">Password</param>
        /// <param name="domain">Domain name?</param>
        /// <param name="primaryServer">Primary Server Name/IP</param>
        /// <param name="primaryPort">Primary Server Port</param>
        /// <param name="secondaryServer">Secondary Server Name/IP</param>
        /// <param name="secondaryPort">Secondary Server Port</param>
        /// <returns>True if setup was successful and false if not.</returns>
        public bool MarketDataLogin(string userName, string password, string domain, string primaryServer, int primaryPort, string secondaryServer, int secondaryPort)
        {
            ServerIPAndPort[] serverList = new ServerIPAndPort[2];
            serverList[0] = new ServerIPAndPort(primaryServer, primaryPort);
            serverList[1] = new ServerIPAndPort(secondaryServer, secondaryPort);

            MDAuthInfo mdAuthInfo = new MDAuthInfo(userName, password, domain, serverList);
            try
            {

                // Throws on a failed login; the catch below turns any exception in this block into
                // a false return with IsMDConnected left unchanged.
                factory.loginMarketData(mdAuthInfo);

                // Register to monitor for a kickoff message
                UserDataImpl userData = factory.getUserData() as UserDataImpl;
                DataServerConnection dataServerConnection = userData.getCurrentServerConnection();
                // The kickoff listener is attached to the current server connection, so the same
                // connection must be looked up again when it is removed after a kickoff.
                dataServerConnection.addKickOffListener(symbolListener);

                IsMDConnected = true;
                symbolService = factory.getSymbolService();
                // Field definitions must load before SubscribeSymbolExtended, which only sends IDs
                // found in this table.
                LoadAvailableSymbolFields();

                // Handlers are attached on each successful login, so calling this twice on one
                // instance raises each event twice.
                symbolListener.SymbolInfoReceived += new SymbolListener.SymbolInfoReceivedEventHandler(symbolListener_SymbolInfoReceived);
                symbolListener.KickOffReceived += new EventHandler(symbolListener_KickOffReceived);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Subscribe to receive symbol information via the Telnenix API
        /// </summary>
        /// <param name="symbolString">Symbol you wish to receive data for</param>
        public void SubscribeSymbol(string symbolString)
        {
            if (connectedViaSocket)
            {
                neoClient.SubscribeSymbol(symbolString);
            }
            else
            {
                SymbologyInfo symbolInfo = new SymbologyInfo(symbolString);
                // Requires a successful MarketDataLogin first; symbolService is null until then.
                symbolService.subscribeSymbol(symbolInfo, symbolListener);

                // We need to store all symbols we're subscribed for so we can cancel them if needed during disconnect
                allSubscribedSymbols[symbolString] = symbolInfo;
            }
        }

        /// <summary>
        /// Subscribes to additional symbol fields or needed.
        /// </summary>
        /// <param name="symbolString">Symbol string</param>
        /// <param name="extraFields">Delimited string</param>
        /// <param name="delimiter"></param>
        public void SubscribeSymbolExtended(string symbolString, string extraFields, string delimiter)
        {
            // Fields are split on any of the delimiter's characters, and empty entries are
            // dropped; if nothing is left, a plain subscription is made instead.
            string[] fIDs = extraFields.Split(delimiter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (fIDs != null && fIDs.Length > 0)
            {
                if (connectedViaSocket)
                {
                    neoClient.SubscribeSymbol(symbolString, fIDs);
                }
                else
                {
                    SymbologyInfo symbolInfo = new SymbologyInfo(symbolString);
                    // IDs that do not parse, or are not extended fields loaded at login, are
                    // skipped silently.
                    symbolService.subscribeSymbol(symbolInfo, symbolListener, getSelectedAdditionalFields(fIDs));

                    // We need to store all symbols we're subscribed for so we can cancel them if needed during disconnect
                    allSubscribedSymbols[symbolString] = symbolInfo;
                }
            }
            else
            {
                SubscribeSymbol(symbolString);
            }
        }

        /// <summary>
        /// Unsubscribe from symbol information via the Telnenix API
        /// </summary>
        /// <param name="symbolString">Symbol you no longer wish to receive data for</param>
        public void UnSubscribeSymbol(string symbolString)
        {
            if (connectedViaSocket)
            {
                neoClient.UnsubscribeSymbol(symbolString);
            }
            else
            {
                // On the SDK path a symbol is only unsubscribed once data for it has been cached
                // in subscribedSymbols.
                if (subscribedSymbols.Count > 0 && subscribedSymbols.ContainsKey(symbolString))
                {
                    SymbologyInfo syInfo = null;

                    if (allSubscribedSymbols.TryGetValue(symbolString, out syInfo))
                    {
                        symbolService.unsubscribeSymbol(syInfo, symbolListener);
                        subscribedSymbols.Remove(symbolString);
                        allSubscribedSymbols.Remove(symbolString);
                    }
                }
            }
        }
        #endregion

        #region Extended Symbol Methods ***
        private void LoadAvailableSymbolFields()
        {
            // The field table is filled only once per instance, even across repeated logins.
            if (extendedSymbolFields.Count == 0)
            {
                // Create a list of the possible ExtendedSymbolData fields
                List eSD = symbolService.getSymbolFields(SymbolFieldTypeEnum.EXTENDED);
                for (int i = 0; i < eSD.size(); i++)
                {
                    SymbolFieldDefRecord symRecord = eSD.get(i) as SymbolFieldDefRecord;
                    // A duplicate ID keeps the last definition returned.
                    extendedSymbolFields[symRecord.getId()] = symRecord;
                }
            }
        }

        /// <summary>
        /// Returns a Java list because the SDK subscription call takes one; it may be empty if no
        /// ID matches.
        /// </summary>
        private List getSelectedAdditionalFields(string[] fieldIDs)
        {
            List newEI = new ArrayList();
            foreach (string fString in fieldIDs)
            {
                int fID = 0;
                if (int.TryParse(fString, out fID))
                {
                    SymbolFieldDefRecord item = null;
                    if (extendedSymbolFields.TryGetValue(fID, out item))
                    {
                        newEI.add(item);
                    }
                }
            }
            return newEI;
        }
        #endregion

        #region Public Accessors ***
        public SymbolInfo GetSymbolInfo(string symbol)
        {
            SymbolInfo symbolInfo = null;
            // Returns null for a symbol with no cached data yet, even when it has been subscribed.
            subscribedSymbols.TryGetValue(symbol, out symbolInfo);

            return symbolInfo;
        }

        public bool IsSymbolSubscribed(string symbol)
        {
            return subscribedSymbols.ContainsKey(symbol);
        }
        #endregion 

        #endregion

        #region Class Implementation of IDispose pattern ***
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (connectedViaSocket)
                    {
                        neoClient.SymbolInfoReceived -= new TelnenixClient.SymbolInfoTCPReceivedEventHandler(neoClient_SymbolInfoReceived);
                        neoClient.ClientConnectionAttempted -= new EventHandler(neoClient_ClientConnectionAttempted);
                        if (neoClient.IsConnected)
                        {
                            // This will cause the kickoff message - but we're disposed so this won't be handled..
                            neoClient.UnsubscribeSymbols();
                            neoClient.Disconnect();
                        }
                        neoClient = null;
                    }
                    else
                    {
                        // MD SDK
                        if (symbolService != null)
                        {
                            symbolListener.SymbolInfoReceived -= new SymbolListener.SymbolInfoReceivedEventHandler(symbolListener_SymbolInfoReceived);

                            // Only do this once
                            if (subscribedSymbols.Count > 0)
                            {
                                foreach (SymbologyInfo syInfo in allSubscribedSymbols.Values)
                                {
                                    symbolService.unsubscribeSymbol(syInfo, symbolListener);
                                }
                                subscribedSymbols.Clear();
                                symbolListener = null;
                            }

                            symbolService.shutdown();
                            symbolService = null;
                        }
                    }                    
                    

                    // Runs for both transports, so the factory is cleaned up even when only the
                    // socket feed was used.
                    factory.cleanup();
                    factory = null;
                }
                // Later Dispose calls do nothing.
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region Class Properties ***
        private TelnenixClient neoClient;

        public bool IsMDConnected { get; private set; }

        public event SymbolUpdatedDelegate SymbolUpdated;
        protected void OnSymbolInfoReceived(string symbol)
        {
            if (SymbolUpdated != null)
            {
                SymbolUpdated(symbol);
            }
        }

        public event TelnenixConnectionStateChangedDelegate NeoClientConnectionStateChanged;
        protected void OnTelnenixConnectionStateChanged(bool connected)
        {
            if (NeoClientConnectionStateChanged != null)
            {
                NeoClientConnectionStateChanged(connected);
            }
        }

        public event KickOffReceivedDelegate KickOffReceived;
        protected void OnKickOffReceived()
        {
            if (KickOffReceived != null)
            {
                KickOffReceived();
            }
        }

        private bool connectedViaSocket;
        private bool disposed = false;
        #endregion

        #region Event Handlers ***
        /// <summary>
        /// Error events carry a null record and are ignored, so no cache entry is created for a
        /// failed symbol.
        /// </summary>
        private void symbolListener_SymbolInfoReceived(object sender, SymbolListenerEventArgs e)
        {
            if (e.SymbolRecord != null)
            {
                SymbolInfo symbolInfo = new SymbolInfo(e.SymbolRecord);
                subscribedSymbols[symbolInfo.Symbol] = symbolInfo;

                // Also step it up in our list to periodically announce updates to the symbol to the app
                lock (updatedSymbols)
                {
                    updatedSymbols[symbolInfo.Symbol] = symbolInfo.Symbol;
                }
            }

        }

        private void neoClient_SymbolInfoReceived(object sender, ClientListenerEventArgs e)
        {
            // Parse the data we get back from the TCP monitor
            // Assumes format: [Field ID, e.g. 3317]:[Field Value]|...|[Field ID]:[Field Value] (AAPL 3317:0|3318:270.8|3319:270.77|3320:330720|3321:100|...
            // We assume we need to contain our Symbol in the Symbol Field
            string symbolInfo = e.Content;

            if (!string.IsNullOrEmpty(symbolInfo))
            {
                Dictionary<int, string> sAttribs = new Dictionary<int, string>();
                string[] fields = symbolInfo.Trim().Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string field in fields)
                {
                    int fieldID = 0;
                    int index = field.IndexOf(":");
                    // index > 0 drops entries with no ':' or an empty field ID; "3318:270.8"
                    // stores field 3318 with value "270.8", and a repeated ID keeps its last
                    // value.
                    if (index > 0 && int.TryParse(field.Substring(0, index), out fieldID))
                    {
                        sAttribs[fieldID] = field.Substring(index + 1);
                    }
                }

                if (sAttribs.Count > 0)
                {
                    string symbol = string.Empty;
                    // A record with no field 3841 cannot be keyed by symbol and is dropped.
                    if (sAttribs.TryGetValue(SYMBOL_FIELD, out symbol))
                    {
                        // Store our data
                        SymbolInfo symInfo = new SymbolInfo(symbol, sAttribs);
                        subscribedSymbols[symInfo.Symbol] = symInfo;

                        lock (updatedSymbols)
                        {
                            updatedSymbols[symInfo.Symbol] = symInfo.Symbol;
                        }
                    }
                }
            }
        }

        private void neoClient_ClientConnectionAttempted(object sender, EventArgs e)
        {
            // Were we connected via the socket monitor?
            IsMDConnected = neoClient.IsConnected;
            // Records which transport is in use; every subscribe and unsubscribe call branches on
            // this flag, so it must be set before any of them run.
            connectedViaSocket = neoClient.IsConnected;
            if (neoClient.IsConnected)
            {
                OnTelnenixConnectionStateChanged(true);
                neoClient.SymbolInfoReceived += new TelnenixClient.SymbolInfoTCPReceivedEventHandler(neoClient_SymbolInfoReceived);
            }
            else
            {
                // Forcing disconnect from Neo
                subscribedSymbols.Clear();

                // Removing a fresh delegate instance still works because delegate equality
                // compares target and method.
                neoClient.SymbolInfoReceived -= new TelnenixClient.SymbolInfoTCPReceivedEventHandler(neoClient_SymbolInfoReceived);
                OnTelnenixConnectionStateChanged(false);
            }
        }

        private void symbolListener_KickOffReceived(object sender, EventArgs e)
        {
            try
            {
                // Remove our symbol monitoring to prevent errors
                symbolListener.SymbolInfoReceived -= new SymbolListener.SymbolInfoReceivedEventHandler(symbolListener_SymbolInfoReceived);
                symbolListener.KickOffReceived -= new EventHandler(symbolListener_KickOffReceived);
                subscribedSymbols.Clear();

                UserDataImpl userData = factory.getUserData() as UserDataImpl;
                DataServerConnection dataServerConnection = userData.getCurrentServerConnection();
                dataServerConnection.removeKickOffListener(symbolListener);
            }
            catch { }
            finally
            {
                IsMDConnected = false;
                OnKickOffReceived();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so SymbolUpdated handlers are not raised on the caller's
        /// thread.
        /// </summary>
        private void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (updatedSymbols.Count > 0)
            {
                // The keys are copied before clearing so handlers run on a snapshot; updates that
                // arrive during the callbacks are collected for the next tick, every 2000 ms.
                List<string> uList;
                lock (updatedSymbols)
                {
                    uList = new List<string>(updatedSymbols.Keys);
                    updatedSymbols.Clear();
                }
                foreach (string us in uList)
                {
                    OnSymbolInfoReceived(us);
                }
            }
        }
        #endregion

    }

    /// <summary>
    /// Event Args for Symbol Updated
    /// </summary>
    public class SymbolUpdatedEventArgs : EventArgs
    {
        string symbol;

        public SymbolUpdatedEventArgs(string updatedSymbol)
        {
            symbol = updatedSymbol;
        }

        public string Symbol
        {
            get { return symbol; }
        }
    }
    #endregion 

    /// <summary>
    /// Symbol Record Listener to Handle Symbol Updates
    /// </summary>
    internal class SymbolListener : SymbolRecordListener, KickOffListener
    {
        /// <summary>
        /// Symbol Updated event
        /// </summary>
        internal event SymbolInfoReceivedEventHandler SymbolInfoReceived;
        internal event EventHandler KickOffReceived;

        public long getSupportedEventTypeMask()
        {
            // -1 sets every bit of the mask, so all event types are delivered.
            return -1L;
        }

        public void handleEvent(SymbologyInfo si, SymbolRecordEvent sre)
        {
            // A nonzero status is an error; it is still forwarded, with a null record.
            if (sre.getStatus() == 0)
            {
                // Grab our symbol record and Event type
                SymbolRecord record = sre.getSymbolRecord();
                int eventType = sre.getEventType();

                string symbolEventMsg;
                switch (eventType)
                {
                    // Trade/Bid/Ask Changed
                    case 4:
                    case 8:
                    case 16:
                        OnSymbolInfoReceived(new SymbolListenerEventArgs("TRADE, BID, ASK", record));

                        SymbolTradeBidAskChangedEvent bidEvent = (SymbolTradeBidAskChangedEvent)sre;
                        TradeBidAskInfo tba = bidEvent.getTradeBidAskInfo();
                        break;
                    
                    // PClose changed?
                    case 128:
                        OnSymbolInfoReceived(new SymbolListenerEventArgs("PCLOSE CHANGE", record));

                        SymbolPCloseChangedEvent pcloseEvent = (SymbolPCloseChangedEvent)sre;
                        double pClose = pcloseEvent.getPClosePrice();
                        break;

                    // General Symbol Change - could other Symbol atts changed?
                    case 2:
                        OnSymbolInfoReceived(new SymbolListenerEventArgs("GENERAL CHANGE", record));
                        break;

                    // All Symbol info is complete -> we should have everything we need now
                    case 1:
                        OnSymbolInfoReceived(new SymbolListenerEventArgs("SYMBOL COMPLETE", record));
                        break;
                    default:
                        symbolEventMsg = "EVENT TYPE: " + eventType;
                        OnSymbolInfoReceived(new SymbolListenerEventArgs(symbolEventMsg, record));
                        break;
                }
            }
            else
            {
                OnSymbolInfoReceived(new SymbolListenerEventArgs(
                    String.Format(("SYMBOL ERROR").PadRight(18) + "\t ERROR CODE: {1}",
                    si.toString().PadRight(10), sre.getStatus().ToString().PadRight(8)), null));
            }
            
        }

        public void kickOffReceived(string message)
        {
            // We've been bumped from our feed, notify app
            if (KickOffReceived != null)
            {
                KickOffReceived(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Notify our wrapper class that our symbol info has updated
        /// </summary>
        /// <param name="e"></param>
        private void OnSymbolInfoReceived(SymbolListenerEventArgs e)
        {
            if (SymbolInfoReceived != null)
            {
                SymbolInfoReceived(this, e);
            }
        }

        internal delegate void SymbolInfoReceivedEventHandler(object sender, SymbolListenerEventArgs e);
    }

    /// <summary>
    /// EventArgs for our Symbol Listener
    /// </summary>
    internal class SymbolListenerEventArgs : EventArgs
    {
        string eventLabel;
        SymbolRecord symbolRecord;

        public SymbolListenerEventArgs(string eLabel, SymbolRecord sRecord)
        {
            eventLabel = eLabel;
            symbolRecord = sRecord;
        }

        public string EventLabel
        {
            get { return eventLabel; }
        }

        public SymbolRecord SymbolRecord
        {
            get { return symbolRecord; }
        }
    }

    /// <summary>
    /// This is created so we can set up our own socket monitoring via an API unrelated to the Neo SDK
    /// and unrelated to the API's used by most of line of Neo products...
    /// </summary>
    internal class TelnenixClient
    {
        internal event EventHandler ClientConnectionAttempted;
        internal event SymbolInfoTCPReceivedEventHandler SymbolInfoReceived;

        private const string UNSUBSCRIBE_ALL = "{UNSUBSCRIBE}";
        private const string DISCONNECT_CLIENT = "TELNENIX_DISCONNECTED";
        #region Class Variables ***

        TcpClient socketClient = null;
        NetworkStream neoStream = null;
        
        bool isConnected;
        IPAddress ipAddress = null;

        /// <summary>
        /// Volatile because this flag is cleared on the caller's thread by UnsubscribeSymbols and
        /// read on the thread-pool thread that runs ReadCallback.
        /// </summary>
        volatile bool subscriptionsActive = false;
        bool haveSymbolInfo = false;
        int offset;
        int bufferSize;
        byte[] readData;
        #endregion 

        internal TelnenixClient()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Only the first IPv4 address of this machine is used; if it has none the address
            // stays null and Connect fails inside its try block.
            ipAddress = host.AddressList.Where(address => address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
        }

        #region Connection Methods ***
        internal void Connect()
        {
            // Attempt to connect to the neo sockets
            socketClient = new TcpClient();

            try
            {
                // The socket feed is expected on the local host at port 12000; a refused
                // connection lands in the catch and still raises ClientConnectionAttempted with
                // IsConnected false.
                socketClient.Connect(ipAddress, 12000);
                if (socketClient.Connected)
                {
                    neoStream = socketClient.GetStream();

                    isConnected = true;
                    subscriptionsActive = true;

                    bufferSize = socketClient.ReceiveBufferSize;
                    readData = new byte[bufferSize];

                    ListenForUpdates();
                }
            }
            catch (SocketException e)
            {
                socketClient.Close();
                Console.WriteLine("SocketException: {0}", e);
            }
            catch (Exception e)
            {
                socketClient.Close();
                Console.WriteLine("Exception: {0}", e);
            }
            finally
            {
                // Notify main class we've tried to connect, but we're not sure how it went
                if (ClientConnectionAttempted != null)
                {
                    ClientConnectionAttempted(this, EventArgs.Empty);
                }
            }
        }

        internal void Disconnect()
        {
            neoStream.Close();
            socketClient.Close();
        }
        #endregion

        internal bool IsConnected
        {
            get { return isConnected; }
        }

        #region Public Methods ***
        internal void SubscribeSymbol(string symbolString)
        {
            // Use the TCP client to subscribe to the symbol passed...
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(symbolString);
            neoStream.Write(data, 0, data.Length);
            // Every request is ASCII text ended by a single zero byte, the same framing used for
            // incoming data.
            neoStream.WriteByte(0);
        }

        internal void SubscribeSymbol(string symbolString, string[] extraFields)
        {
            // Extended request format is the symbol followed by the field IDs, all separated by
            // '|', for example "AAPL|3317|3318".
            string fullSymbolStringRequest = string.Format("{0}|{1}", symbolString, string.Join("|", extraFields));

            // Use the TCP client to subscribe to the symbol passed...
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(fullSymbolStringRequest);
            neoStream.Write(data, 0, data.Length);
            neoStream.WriteByte(0);                        
        }

        internal void UnsubscribeSymbols()
        {
            // Send a single {UNSUBSCRIBE}
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(UNSUBSCRIBE_ALL);
            neoStream.Write(data, 0, data.Length);
            neoStream.WriteByte(0);
            subscriptionsActive = false;
        }

        internal void UnsubscribeSymbol(string symbolString)
        {
            // Send the symbol wrapped in braces
            string unsubString = "{" + symbolString + "}";
            Byte[] data = System.Text.Encoding.ASCII.GetBytes(unsubString);
            neoStream.Write(data, 0, data.Length);
            neoStream.WriteByte(0);
        }

        private void ListenForUpdates()
        {
            if (subscriptionsActive)
            {
                byte[] b = new byte[1];
                // Reads go one byte at a time so each zero terminator can be found without
                // splitting frames; the one-byte array travels as the async state so the callback
                // can pick up the byte.
                neoStream.BeginRead(b, 0, 1, new AsyncCallback(ReadCallback), b);
            }
        }

        private void ReadCallback(IAsyncResult result)
        {
            int bytes = 0;
            try
            {
                // If the stream or socket has already gone, EndRead is skipped and bytes stays 0,
                // so no data is processed and another read is still requested.
                if (neoStream.CanRead && socketClient.Connected)
                {
                    bytes = neoStream.EndRead(result);
                    // Zero bytes means the feed closed its end, so it is handled as a network error.
                    if (bytes == 0)
                    {
                        throw new System.IO.IOException("The socket monitor closed the connection.");
                    }
                }
            }
            catch (Exception e)
            {
                // A network error occurred, alert the app and close the connection...
                subscriptionsActive = false;
                isConnected = false;
                neoStream.Close();
                socketClient.Close();
                Console.WriteLine("Exception: {0}", e);
                // Notify main class we've tried to connect, but we're not sure how it went
                if (ClientConnectionAttempted != null)
                {
                    ClientConnectionAttempted(this, EventArgs.Empty);
                }
                return;
            }

            byte[] localData = result.AsyncState as byte[];

            if (bytes > 0)
            {
                ProcessData(localData[0]);
            }

            // Request more info
            ListenForUpdates();
        }

        private void ProcessData(byte readByte)
        {
            // Add our readByte data into a one-dimensional buffer
            if (readByte == 0)
            {
                // End of the data, let's finalize this dataset to process
                haveSymbolInfo = true;
            }
            else
            {
                if (offset >= readData.Length)
                {
                    // The buffer grows by doubling so a frame longer than the socket's receive
                    // buffer size is still kept whole; Math.Max keeps a zero-length buffer from
                    // staying at zero.
                    Array.Resize(ref readData, Math.Max(1, readData.Length * 2));
                }
                readData[offset] = readByte;
                offset++;
            }

            if (haveSymbolInfo)
            {
                // Convert the byte array into an ASCII string
                string sData = System.Text.Encoding.ASCII.GetString(readData);
                // GetString decodes the whole buffer, not just the first offset bytes, so the
                // unused zero tail is trimmed off here; a frame is never allowed to contain a zero
                // byte because zero marks its end.
                string fullData = sData.Trim('\0');
                if (fullData == DISCONNECT_CLIENT)
                {
                    // Handle the Telnenix disconnect event client
                    // This is our method of handling a Kickoff
                    subscriptionsActive = false;
                    isConnected = false;
                    neoStream.Close();
                    socketClient.Close();
                    // Notify main class we've tried to connect, but we're not sure how it went
                    if (ClientConnectionAttempted != null)
                    {
                        ClientConnectionAttempted(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // Fire event to send our Symbol Info (fullData) back thru the main class
                    OnSymbolInfoReceived(new ClientListenerEventArgs(fullData));

                    // The buffer is only reset after a normal frame; after the disconnect frame
                    // the stream is closed and no further read is queued that would need it.
                    ResetRead();
                }
            }
        }

        private void ResetRead()
        {
            offset = 0;
            haveSymbolInfo = false;
            readData = new byte[bufferSize];
        }
        #endregion

        private void OnSymbolInfoReceived(ClientListenerEventArgs e)
        {
            if (SymbolInfoReceived != null)
            {
                SymbolInfoReceived(this, e);
            }
        }

        internal delegate void SymbolInfoTCPReceivedEventHandler(object sender, ClientListenerEventArgs e);
    }

    internal class ClientListenerEventArgs : EventArgs
    {
        private string content;
        public ClientListenerEventArgs(string sContent)
        {
            content = sContent;
        }
        public string Content
        {
            get { return content;}
        }
    }
}
