using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Telnenix.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Fails the test when the condition is not met within ten seconds.
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
