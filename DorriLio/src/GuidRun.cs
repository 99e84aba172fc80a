using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;

namespace DorriLio
{
    class GuidRun
    {
        private TcpListener listener;
        /// <summary>
        /// Volatile because stop writes it from another thread while the loop in ThreadRun reads
        /// it.
        /// </summary>
        private volatile bool run = true;
        private int port = 5813;

        public GuidRun(int port)
        {
            if (port > 0) 
            {
                this.port = port;
            }
        }

        public void ThreadRun()
        {
            try
            {
                String appGuid = AppGUIDCS.getGuid();
                EventLog eventLog = new EventLog("Application");
                eventLog.Source = "Telnenix ID Service";
                eventLog.WriteEntry(String.Format("Created Telnenix GUID: {0}", appGuid)
                    , EventLogEntryType.Information);

                IPAddress localAddr = IPAddress.Parse("127.0.0.1");
                listener = new TcpListener(localAddr, port);
                listener.Start();

                while (run)
                {
                    TcpClient client = null;
                    try
                    {

                        // Blocks until a client connects; after stop closes the socket it throws
                        // with client still null, and the loop exits on run false.
                        client = listener.AcceptTcpClient();

                        IPAddress clientAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        if (IPAddress.IsLoopback(clientAddress))
                        {
                            StreamWriter writer = new StreamWriter(client.GetStream(), new System.Text.ASCIIEncoding());
                            // A GUID string is 36 ASCII characters, sent with no terminator.
                            writer.Write(appGuid);
                            writer.Flush();

                            EventLog eventLog2 = new EventLog("Application");
                            eventLog2.Source = "Telnenix ID Service";
                            eventLog2.WriteEntry(String.Format("Sent Telnenix GUID: {0}", appGuid)
                                , EventLogEntryType.Information);
                        }

                        client.Close();
                    }
                    catch (Exception)
                    {
                        // A failure with one client is dropped so the loop keeps serving.
                        client?.Close();
                    }
                }    
                // Also releases the port when stop ran before the listener was started.
                listener.Stop();
            }
            catch (Exception)
            {
            }
            
        }

        public void stop()
        {
            run = false;

            try
            {
                // Unblocks AcceptTcpClient; if listener is still null the exception is ignored.
                listener.Server.Close();
            }
            catch (Exception)
            {
            }
        }

    }
}
