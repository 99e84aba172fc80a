// Stand-in for the vendor's market-data server and the local socket monitor: serves the quotes typed into it to TCP clients on 127.0.0.1, in zero-ended ASCII frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelnenixFeed
{
    public class FeedServer : IDisposable
    {
        #region Class Variables ***
        private const string SymbolField = "3841";
        private readonly TcpListener listener;
        private readonly HashSet<int> extendedFields;
        /// <summary>
        /// Symbol, then field ID and value, as typed in.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<int, string>> quotes = new Dictionary<string, SortedDictionary<int, string>>();
        /// <summary>
        /// Client, then its symbols, each with the extended field IDs it asked for; guards all state.
        /// </summary>
        private readonly Dictionary<TcpClient, Dictionary<string, HashSet<int>>> clients = new Dictionary<TcpClient, Dictionary<string, HashSet<int>>>();
        #endregion

        public FeedServer(int port, IEnumerable<int> extendedFields)
        {
            this.extendedFields = new HashSet<int>(extendedFields);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        #region Public Methods ***
        /// <summary>
        /// One command: "SYM id:value|id:value…" sets those fields and sends the record to the
        /// symbol's subscribers; "KICKOFF" disconnects every client.
        /// </summary>
        public void HandleLine(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            lock (clients)
            {
                if (parts[0] == "KICKOFF")
                {
                    foreach (TcpClient client in clients.Keys)
                    {
                        Send(client, "TELNENIX_DISCONNECTED");
                        client.Close();
                    }
                    clients.Clear();
                    return;
                }
                if (parts.Length < 2)
                {
                    return;
                }
                if (!quotes.TryGetValue(parts[0], out var fields))
                {
                    quotes[parts[0]] = fields = new SortedDictionary<int, string>();
                }
                foreach (string entry in parts[1].Split('|'))
                {
                    int colon = entry.IndexOf(':');
                    if (colon > 0 && int.TryParse(entry.Substring(0, colon), out int id))
                    {
                        fields[id] = entry.Substring(colon + 1);
                    }
                }
                foreach (var client in clients.Where(c => c.Value.ContainsKey(parts[0])))
                {
                    SendRecord(client.Key, parts[0]);
                }
            }
        }

        /// <summary>
        /// The extended field IDs that clients asked for on the symbol, or null when no client
        /// subscribes to it.
        /// </summary>
        public ICollection<int> SubscribedFields(string symbol)
        {
            lock (clients)
            {
                HashSet<int> result = null;
                foreach (var subscriptions in clients.Values)
                {
                    if (subscriptions.TryGetValue(symbol, out var fields))
                    {
                        (result ??= new HashSet<int>()).UnionWith(fields);
                    }
                }
                return result;
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients.Keys)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }
        #endregion

        #region Connection Methods ***
        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients[client] = new Dictionary<string, HashSet<int>>();
                        Send(client, "FIELDS|" + string.Join("|", extendedFields));
                    }
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped by Dispose.
            }
        }

        /// <summary>
        /// Takes "SYM" or "SYM|id|id…" (subscribe), "{SYM}" (unsubscribe) and "{UNSUBSCRIBE}" (all).
        /// </summary>
        private void ReadLoop(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var frame = new StringBuilder();
                for (int b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
                {
                    if (b > 0)
                    {
                        frame.Append((char)b);
                        continue;
                    }
                    string request = frame.ToString();
                    frame.Clear();
                    lock (clients)
                    {
                        if (!clients.TryGetValue(client, out var subscriptions))
                        {
                            return;
                        }
                        if (request == "{UNSUBSCRIBE}")
                        {
                            subscriptions.Clear();
                        }
                        else if (request.StartsWith("{"))
                        {
                            subscriptions.Remove(request.Trim('{', '}'));
                        }
                        else
                        {
                            string[] parts = request.Split('|');
                            if (!subscriptions.TryGetValue(parts[0], out var fields))
                            {
                                subscriptions[parts[0]] = fields = new HashSet<int>();
                            }
                            foreach (string id in parts.Skip(1))
                            {
                                if (int.TryParse(id, out int fieldId))
                                {
                                    fields.Add(fieldId);
                                }
                            }
                            SendRecord(client, parts[0]);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client went, or was closed here.
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>
        /// "3841:SYM|id:value|…": the symbol's fields that are not extended, and the extended ones
        /// that the client asked for; nothing while the symbol has no data.
        /// </summary>
        private void SendRecord(TcpClient client, string symbol)
        {
            if (!quotes.TryGetValue(symbol, out var fields))
            {
                return;
            }
            HashSet<int> asked = clients[client][symbol];
            var record = new StringBuilder(SymbolField + ":" + symbol);
            foreach (var field in fields)
            {
                if (!extendedFields.Contains(field.Key) || asked.Contains(field.Key))
                {
                    record.Append('|').Append(field.Key).Append(':').Append(field.Value);
                }
            }
            Send(client, record.ToString());
        }

        private static void Send(TcpClient client, string frame)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(frame + "\0");
                client.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                // A client that has gone is dropped by its reader.
            }
        }
        #endregion
    }

    static class Program
    {
        /// <summary>
        /// TelnenixFeed.exe [port] [extended field IDs, comma-separated]; reads commands from
        /// standard input until it ends.
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 12000;
            int[] extended = args.Length > 1 ? args[1].Split(',').Select(int.Parse).ToArray() : new int[0];
            using (var feed = new FeedServer(port, extended))
            {
                Console.WriteLine("Feed on 127.0.0.1:{0}; type \"SYM id:value|id:value\" or KICKOFF.", port);
                for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    feed.HandleLine(line);
                }
            }
        }
    }
}
