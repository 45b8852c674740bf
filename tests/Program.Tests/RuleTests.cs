/*
 * Checks three shared pieces through their public calls only: LicenseVerifier refusing malformed
 * tickets, KeyedExecutionGate serializing work for two port names of one host, and FileLogger
 * writing the inner-exception chain. The gate test controls timing with sleeps and an event, so
 * its outcome depends on each thread reaching the gate within those windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace App.Printing.Tests
{
    public class RuleTests
    {
        [Fact]
        public void License_refuses_empty_long_dotless_and_badly_signed_tickets()
        {
            Assert.False(LicenseVerifier.IsTokenValid(""));
            // One character over 4096.
            Assert.False(LicenseVerifier.IsTokenValid(new string('a', 4097)));
            // A single base64 segment, with no dot separating a signature.
            Assert.False(LicenseVerifier.IsTokenValid("eyJleHAiOjk5OTk5OTk5OTl9"));
            // {"exp":9999999999} with a signature that is not the key's.
            Assert.False(LicenseVerifier.IsTokenValid("eyJleHAiOjk5OTk5OTk5OTl9." + Convert.ToBase64String(new byte[256]).TrimEnd('=')));
        }

        [Fact]
        public void Gate_runs_one_key_in_arrival_order_and_ip_names_share_a_queue()
        {
            // Held by the first job until every thread has reached the gate, so later jobs can
            // only wait behind it.
            var release = new ManualResetEventSlim();
            var order = new List<int>();
            // running counts the jobs inside the gate at the same moment and most keeps its peak.
            int running = 0, most = 0;
            var threads = new List<Thread>();
            for (int i = 0; i < 4; i++)
            {
                int n = i;
                // Even n use port 9100 and odd n port 9101 on the same host; the test expects both
                // keys to queue together.
                var thread = new Thread(() => KeyedExecutionGate.RunSerializedByKey(n % 2 == 0 ? "IP_127.0.0.1:9100" : "IP_127.0.0.1:9101", () =>
                {
                    int now = Interlocked.Increment(ref running);
                    lock (order)
                    {
                        most = Math.Max(most, now);
                        order.Add(n);
                    }
                    // Job 0 blocks on release; the others sleep 20 ms so that any overlap would
                    // push running above 1.
                    if (n == 0) release.Wait(); else Thread.Sleep(20);
                    return Interlocked.Decrement(ref running);
                }));
                thread.Start();
                threads.Add(thread);
                // The 150 ms gap fixes the arrival order 0, 1, 2, 3 that the gate must keep.
                Thread.Sleep(150);
            }
            // All four threads have started, yet only job 0 has run, including job 1 whose name
            // has another port.
            lock (order) Assert.Equal(new[] { 0 }, order);
            release.Set();
            threads.ForEach(t => t.Join());
            Assert.Equal(new[] { 0, 1, 2, 3 }, order);
            // A peak of 1 means no two jobs ever ran at once.
            Assert.Equal(1, most);
        }

        [Fact]
        public void Logger_writes_the_inner_exceptions()
        {
            // Random messages make the assertions match this run's entry and not older lines in
            // the same log.
            var inner = Guid.NewGuid().ToString();
            var innermost = Guid.NewGuid().ToString();
            FileLogger.AppendException("caption", new Exception("outer", new InvalidOperationException(inner, new ArgumentException(innermost))));
            // The log is read from the per-user local application data folder, under
            // PrintServer\Logs.
            var log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrintServer", "Logs", "print-server.log"));
            // Type name, colon and message is the form Exception.ToString gives each inner
            // exception, so both nested levels must appear in the text.
            Assert.Contains("System.InvalidOperationException: " + inner, log);
            Assert.Contains("System.ArgumentException: " + innermost, log);
        }
    }
}
