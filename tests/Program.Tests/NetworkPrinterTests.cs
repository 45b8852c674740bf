using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanPrinter;
using Xunit;

namespace App.Printing.Tests
{
    /// <summary>
    /// The network jobs sit behind the ticket, so these call PrinterDiscovery and RawPrinter
    /// directly, against two printers of the network printer stand-in.
    /// </summary>
    public class NetworkPrinterTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lan-" + Guid.NewGuid().ToString("N"));
        private readonly int first = FreePort(), second = FreePort();
        private readonly PrinterHost printers;

        public NetworkPrinterTests()
        {
            Environment.SetEnvironmentVariable("PRINTER_DISCOVERY_ADDRESS", "127.0.0.1");
            printers = new PrinterHost(folder, new[] { first, second });
            printers.Start();
        }

        /// <summary>
        /// Stops the listeners and the UDP socket so that the next test instance can bind port 9300
        /// again.
        /// </summary>
        public void Dispose() => printers.Dispose();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void Scan_finds_both_printers_and_configure_moves_one()
        {
            // Called directly rather than through StartScanIfDue, so it returns only after the
            // roughly two-second answer window closes and LanPrinters has been replaced.
            PrinterDiscovery.ScanPrinters();
            var found = PrinterDiscovery.LanPrinters.OrderBy(p => p.Name).ToList();
            Assert.Equal(new[] { "IP_127.0.0.1:" + first, "IP_127.0.0.1:" + second }.OrderBy(n => n), found.Select(p => p.Name));
            Assert.Equal(new[] { PrinterHost.MacOf(first), PrinterHost.MacOf(second) }.OrderBy(m => m), found.Select(p => p.MacAddress).OrderBy(m => m));
            Assert.All(found, p => Assert.Equal(PrinterHost.ProductCode, p.ProductCode));
            Assert.Contains("127.0.0.1", PrinterDiscovery.KnownAddresses);

            Assert.True(PrinterDiscovery.SendNetworkConfig("127.0.0.5", PrinterHost.MacOf(first), "255.0.0.0", PrinterHost.ProductCode, PrinterHost.FirmwareVersion, false));
            // MacOf puts a port's two bytes in the last two octets, and no listening port is 0, so
            // this MAC matches no device; no reply comes, Exchange waits out its two seconds and
            // the result stays false.
            Assert.False(PrinterDiscovery.SendNetworkConfig("127.0.0.6", "02:00:00:00:00:00", "255.0.0.0", PrinterHost.ProductCode, PrinterHost.FirmwareVersion, false));
            PrinterDiscovery.ScanPrinters();
            Assert.Contains("IP_127.0.0.5:" + first, PrinterDiscovery.LanPrinters.Select(p => p.Name));
        }

        [Fact]
        public void Raw_jobs_reach_a_network_printer()
        {
            var bytes = new byte[] { 27, 64, 80, 10 };
            // A network port name is expected to come back as Level.Zero, the code PrintRawData
            // gives when all bytes were written.
            Assert.Equal(Level.Zero, RawPrinter.PrintRawDetailed("IP_127.0.0.1:" + second, bytes));
            string[] jobs = new string[0];
            for (int i = 0; i < 50 && jobs.Length == 0; i++, Thread.Sleep(100))
                jobs = Directory.GetFiles(folder, second + "-*.prn");
            // Single also checks that this one connection produced exactly one job file.
            Assert.Equal(bytes, File.ReadAllBytes(jobs.Single()));

            // A port that was just freed has no listener, so the connection is refused, which
            // PrintRawData reports as Level.One.
            Assert.Equal(Level.One, RawPrinter.PrintRawDetailed("IP_127.0.0.1:" + FreePort(), bytes));
        }

        [Fact]
        public void Port_names_parse_with_the_default_port()
        {
            // No colon follows the prefix, so port keeps the 9100 it was set to before parsing.
            Assert.True(PrinterDiscovery.TryParseHostPort("IP_127.0.0.7", out var host, out var port));
            Assert.Equal(("127.0.0.7", 9100), (host, port));
            Assert.True(PrinterDiscovery.TryParseHostPort("IP_127.0.0.7:9101", out host, out port));
            Assert.Equal(("127.0.0.7", 9101), (host, port));
            Assert.False(PrinterDiscovery.IsPrinterPortName("Kitchen"));
            // The text after the last colon is not a number, so int.TryParse fails and the name is
            // rejected.
            Assert.False(PrinterDiscovery.IsPrinterPortName("IP_127.0.0.7:printer"));
            // The prefix alone leaves an empty host, which fails the final length check.
            Assert.False(PrinterDiscovery.IsPrinterPortName("IP_"));
        }
    }
}
