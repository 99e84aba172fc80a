/*
 * Starts IDService under the Windows service control manager.
 */
using System;
using System.Reflection;
using System.ServiceProcess;

namespace DorriLio
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new IDService() };
            ServiceBase.Run(ServicesToRun);
        }

        private static void RunInteractive(ServiceBase[] ServicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart is protected, so reflection is needed to call it from outside the service.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in ServicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                // An empty argument array means OnStart keeps the default port 5813; the thread it
                // starts keeps running after this returns.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }
        }
    }
}
