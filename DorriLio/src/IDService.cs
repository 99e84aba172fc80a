/*
 * Runs GuidRun as a Windows service on its own thread, with the port taken from the first start
 * argument.
 */
using System.ServiceProcess;
using System.Net.Sockets;
using System.Threading;

namespace DorriLio
{
    public class IDService : ServiceBase
    {
        private GuidRun guidRun;
        private System.ComponentModel.IContainer components;

        public IDService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            uint port = 5813;
            if (args != null && args.Length > 0)
            {
                // uint.Parse throws on non-numeric or out-of-range text, which fails the start; a
                // port of 0 leaves GuidRun on 5813.
                port = uint.Parse(args[0]);
            }

            guidRun = new GuidRun((int)port);
            Thread serviceThread = new Thread(new ThreadStart(guidRun.ThreadRun));
            serviceThread.Start();
        }

        protected override void OnStop()
        {
            // Ends the listener loop; the worker thread finishes on its own and is not joined
            // here.
            guidRun.stop();
            guidRun = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
