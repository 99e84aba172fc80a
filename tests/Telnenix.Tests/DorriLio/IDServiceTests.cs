/*
 * Tests the IDService Windows service by invoking its protected OnStart and OnStop through
 * reflection, then reading from the TCP port given as the start argument. One test checks that two
 * connections made before stopping get the same GUID text and that connections are refused once
 * the service stops. The other checks that a non-numeric port argument makes OnStart fail with a
 * FormatException, which reflection wraps in a TargetInvocationException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using DorriLio;
using Xunit;

namespace Telnenix.Tests.DorriLio
{
    public class IDServiceTests
    {
        // The service controller's calls, made as Program.RunInteractive makes them.
        private static void Call(ServiceBase service, string method, params object[] args)
        {
            // The NonPublic and Instance flags find the protected OnStart and OnStop declared on
            // ServiceBase, and Invoke dispatches virtually to IDService's overrides. Exceptions
            // thrown inside the call arrive wrapped in TargetInvocationException, which the second
            // test unwraps.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        private static string ReadGuid(int port)
        {
            // Attempts 0 to 49 retry after 100 ms each, about five seconds in all. The
            // SocketException from attempt 50 fails the filter, escapes and fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // ReadToEnd returns only when the service closes the connection, so the whole
                    // stream is taken as the GUID string.
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var reader = new StreamReader(client.GetStream()))
                        return reader.ReadToEnd();
                }
                catch (SocketException) when (attempt < 50)
                {
                    // The listener starts on the service's own thread.
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void ServiceHandsOutOneGuidUntilStopped()
        {
            // Port 0 makes the OS choose a free port, and stopping the probe releases it so the
            // service can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var service = new IDService();
            // The cast to object passes the string array as the single element of args rather than
            // letting params spread it.
            Call(service, "OnStart", (object)new[] { port.ToString() });
            string guid = ReadGuid(port);
            Assert.True(Guid.TryParse(guid, out _), guid);
            // A second connection must give the identical string, so the GUID stays fixed while
            // the service runs.
            Assert.Equal(guid, ReadGuid(port));

            Call(service, "OnStop");
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void NonNumericStartArgumentFailsTheStart()
        {
            var error = Assert.Throws<TargetInvocationException>(
                () => Call(new IDService(), "OnStart", (object)new[] { "port" }));
            Assert.IsType<FormatException>(error.InnerException);
        }
    }
}
