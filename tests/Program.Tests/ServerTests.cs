/*
 * xUnit tests that drive the print server over HTTP through the statically imported Send helper
 * and check each reply's status code, JSON body and headers. AddPrinter sets up a named printer
 * for a test, and Printed reads back the bytes the server wrote to it. The Raster helper parses a
 * rendered PDF job into its band headers and trailing bytes, so tests can check page width and the
 * commands sent after the image. Network tests check that scan, configure and IP printing are
 * refused without a ticket.
 */
using System;
using System.Linq;
using Xunit;
using static App.Printing.Tests.Server;

namespace App.Printing.Tests
{
    public class ServerTests
    {
        [Fact]
        public void Main_answers_status_ping_and_unknown_paths()
        {
            var status = Send("GET", "/status");
            Assert.Equal(200, status.Status);
            Assert.Equal(true, status.Body["ready"]);
            Assert.Equal(true, Send("GET", "/ping").Body["success"]);
            Assert.Equal(404, Send("GET", "/nothing-here").Status);
        }

        [Fact]
        public void Origins_are_checked_and_echoed()
        {
            // An origin not on the allowed list is refused with 403. An allowed origin is echoed
            // back in Access-Control-Allow-Origin, and an OPTIONS preflight is answered with 200.
            Assert.Equal(403, Send("GET", "/status", origin: "https://evil.test").Status);
            var allowed = Send("GET", "/status", origin: "http://localhost:3000");
            Assert.Equal(200, allowed.Status);
            Assert.Equal("http://localhost:3000", allowed.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(200, Send("OPTIONS", "/print", origin: "https://app.example.com").Status);
        }

        [Fact]
        public void Printers_lists_the_spooler_printers()
        {
            AddPrinter("Front");
            AddPrinter("Kitchen");
            var printers = (System.Collections.ArrayList)Send("GET", "/printers").Body["printers"];
            Assert.Contains("Front", printers.Cast<string>());
            Assert.Contains("Kitchen", printers.Cast<string>());
        }

        [Fact]
        public void Print_raw_writes_the_bytes_to_the_printer()
        {
            var printer = AddPrinter("Raw");
            // Includes 0 and 255 so the test shows bytes pass through base64 and the spooler
            // unchanged.
            var bytes = new byte[] { 27, 64, 72, 105, 10, 0, 255 };
            var sent = Send("POST", "/print-raw", new { printer, data = Convert.ToBase64String(bytes) });
            Assert.Equal(200, sent.Status);
            Assert.Equal(true, sent.Body["success"]);
            Assert.Equal(bytes, Printed(printer));

            // An unknown printer name fails with 500 and retryable set, not with 400.
            var missing = Send("POST", "/print-raw", new { printer = "No such printer", data = "GwE=" });
            Assert.Equal(500, missing.Status);
            Assert.Equal(true, missing.Body["retryable"]);
        }

        /// <summary>
        /// Walks ESC @ ESC J 24, then GS v 0 bands, and returns the bytes per row and what follows the bands.
        /// </summary>
        private static (int BytesPerRow, byte[] Tail) Raster(byte[] job)
        {
            // Every rendered job must begin with the ESC @ ESC J 24 prefix before any band.
            Assert.Equal(new byte[] { 27, 64, 27, 74, 24 }, job.Take(5));
            int position = 5, bytesPerRow = 0, rows = 0;
            // Keeps reading bands while a full 8-byte header fits and it starts with GS v 0 and
            // mode 0. The first byte that is not a header ends the raster.
            while (position + 8 <= job.Length && job.Skip(position).Take(4).SequenceEqual(new byte[] { 29, 118, 48, 0 }))
            {
                // Width and height are little-endian byte pairs. For example, bytes 48 and 0 give
                // 48 bytes per row, which is 384 dots.
                bytesPerRow = job[position + 4] + job[position + 5] * 256;
                int band = job[position + 6] + job[position + 7] * 256;
                Assert.InRange(band, 1, 200);
                rows += band;
                // Skips the header and the band's bitmap. For example, 48 bytes per row and a
                // 24-row band advance the position by 8 + 1152 = 1160.
                position += 8 + bytesPerRow * band;
            }
            Assert.True(rows > 0);
            return (bytesPerRow, job.Skip(position).ToArray());
        }

        [Fact]
        public void Print_renders_the_pdf_to_raster_bands()
        {
            var narrow = AddPrinter("Pdf-narrow");
            var printed = Send("POST", "/print", new { printer = narrow, document = Convert.ToBase64String(Pdf(144, 100)) });
            Assert.Equal(200, printed.Status);
            Assert.Equal(true, printed.Body["success"]);
            var raster = Raster(Printed(narrow));
            // Bytes per row follow the first Pdf argument: 144 gives 48 and 216 gives 72, a factor
            // of 3 in both cases.
            Assert.Equal(48, raster.BytesPerRow);
            // With no drawer requested, only the GS V 66 0 cut follows the bands.
            Assert.Equal(new byte[] { 29, 86, 66, 0 }, raster.Tail);

            var drawer = AddPrinter("Pdf-drawer");
            Send("POST", "/print", new { printer = drawer, document = Convert.ToBase64String(Pdf(144, 100)), openDrawer = true });
            // openDrawer appends the drawer pulse ESC p 0 25 250 after the cut.
            Assert.Equal(new byte[] { 29, 86, 66, 0, 27, 112, 0, 25, 250 }, Raster(Printed(drawer)).Tail);

            var wide = AddPrinter("Pdf-wide");
            Send("POST", "/print", new { printer = wide, document = Convert.ToBase64String(Pdf(216, 100)) });
            Assert.Equal(72, Raster(Printed(wide)).BytesPerRow);
        }

        [Fact]
        public void Print_refuses_bad_requests()
        {
            // Bytes that are not a PDF fail with 500 and set fallback. A request missing either
            // the document or the printer is rejected with 400.
            var notPdf = Send("POST", "/print", new { printer = AddPrinter("Pdf-bad"), document = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });
            Assert.Equal(500, notPdf.Status);
            Assert.Equal(true, notPdf.Body["fallback"]);
            Assert.Equal(400, Send("POST", "/print", new { printer = "Pdf-bad" }).Status);
            Assert.Equal(400, Send("POST", "/print", new { document = "JVBERi0=" }).Status);
        }

        [Fact]
        public void Network_jobs_need_a_ticket()
        {
            // Each network action is refused with 403 and ticketRequired set when no ticket is
            // sent.
            foreach (var refused in new[]
            {
                Send("GET", "/scan"),
                Send("POST", "/configure", new { ip = "127.0.0.5", mac = "02:00:00:00:00:01", mask = "255.0.0.0" }),
                Send("POST", "/print-raw", new { printer = "IP_127.0.0.1:9", data = "GwE=" }),
            })
            {
                Assert.Equal(403, refused.Status);
                Assert.Equal(true, refused.Body["ticketRequired"]);
            }

            // A LAN printer is hosted on a free port so the scan finds at least one device. The
            // IP_ entries found this way must still be left out of /printers.
            using (var lan = new LanPrinter.PrinterHost(System.IO.Path.GetTempPath(), new[] { NetworkPrinterTests.FreePort() }))
            {
                lan.Start();
                PrinterDiscovery.ScanPrinters();
                Assert.NotEmpty(PrinterDiscovery.LanPrinters);
            }
            var printers = (System.Collections.ArrayList)Send("GET", "/printers").Body["printers"];
            Assert.DoesNotContain(printers.Cast<string>(), name => name.StartsWith("IP_"));
        }
    }
}
