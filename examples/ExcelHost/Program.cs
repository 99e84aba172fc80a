// Stand-in for Excel: finds the RTD server as COM does after regasm /codebase, then drives it through IRtdServer as Excel does.
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Telnenix.RtdShim.Com;
using Telnenix.RtdShim.Registration;

namespace ExcelHost
{
    class Program : IRTDUpdateEvent
    {
        private readonly AutoResetEvent _updated = new AutoResetEvent(false);

        public void UpdateNotify()
        {
            _updated.Set();
        }

        /// <summary>
        /// ExcelHost.exe SYMBOL:FIELD…, topic IDs 1, 2, … in that order; Enter, or the end of
        /// standard input, disconnects them and terminates the server.
        /// </summary>
        static void Main(string[] args)
        {
            ComRegistration.RegasmRegister(typeof(RtdServer));
            IRtdServer server = CreateFromRegistry("telnenixrtd");
            var host = new Program();
            server.ServerStart(host);
            for (int topic = 1; topic <= args.Length; topic++)
            {
                Array strings = args[topic - 1].Split(':');
                bool getNewValues = true;
                Console.WriteLine("{0} {1} = {2}", topic, args[topic - 1].Replace(':', ' '), server.ConnectData(topic, ref strings, ref getNewValues));
            }

            var stop = new ManualResetEvent(false);
            new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            while (!stop.WaitOne(0))
            {
                if (!host._updated.WaitOne(1000))
                {
                    server.Heartbeat();
                    continue;
                }
                int count = 0;
                Array values = server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    int topic = (int)values.GetValue(0, i);
                    Console.WriteLine("{0} {1} = {2}", topic, args[topic - 1].Replace(':', ' '), values.GetValue(1, i));
                }
            }

            for (int topic = 1; topic <= args.Length; topic++)
                server.DisconnectData(topic);
            server.ServerTerminate();
        }

        /// <summary>
        /// As COM: the ProgID's CLSID, then that class's InprocServer32 Assembly and Class.
        /// </summary>
        private static IRtdServer CreateFromRegistry(string progId)
        {
            string clsid;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID"))
                clsid = (string)key.GetValue("");
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
                return (IRtdServer)Assembly.Load((string)key.GetValue("Assembly")).CreateInstance((string)key.GetValue("Class"));
        }
    }
}
