using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Printing.Tests
{
    /// <summary>
    /// The program as a user starts it: Program.Main on its own thread, printing through the spooler
    /// stand-in, whose printers are the sub-folders of SpoolDir.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// A new folder name per run keeps files printed by earlier runs out of Printed.
        /// </summary>
        public static readonly string SpoolDir = Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests expect the server on port 18080; every request path is relative to this.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:18080") };
        /// <summary>
        /// Lazy runs the start-up at most once, on the first Started.Value, and caches a thrown
        /// TimeoutException, rethrowing it to later callers.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            Environment.SetEnvironmentVariable("PRINTER_DISCOVERY_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("WINSPOOL_STUB_DIR", SpoolDir);
            Directory.CreateDirectory(SpoolDir);
            // Main never returns, so it runs on a background thread that ends with the test
            // process.
            new Thread(() => Program.Main()) { IsBackground = true }.Start();
            // Polls /status up to 100 times with 100 ms pauses, about ten seconds; a refused
            // connection surfaces from .Result as an AggregateException and is retried.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (Client.GetAsync("/status").Result.IsSuccessStatusCode) return true;
                }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the print server did not start");
        });

        public static (int Status, Dictionary<string, object> Body, HttpResponseMessage Response) Send(string method, string path, object body = null, string origin = null)
        {
            // Forces the one-time start before the first request.
            _ = Started.Value;
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            // Body objects, anonymous types included, are serialized to JSON by
            // JavaScriptSerializer.
            if (body != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            // SendAsync does not throw on error status codes, so tests can assert on a 4xx or 5xx
            // Status.
            var response = Client.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // An empty response body gives a null Body instead of a deserialization error.
            return ((int)response.StatusCode, string.IsNullOrEmpty(text) ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text), response);
        }

        /// <summary>
        /// A new, empty printer of the spooler stand-in.
        /// </summary>
        public static string AddPrinter(string name)
        {
            Directory.CreateDirectory(Path.Combine(SpoolDir, name));
            return name;
        }

        /// <summary>
        /// The one document the printer holds.
        /// </summary>
        public static byte[] Printed(string printer) => File.ReadAllBytes(Directory.GetFiles(Path.Combine(SpoolDir, printer)).Single());

        /// <summary>
        /// A one-page PDF of the given size in points with a black bar on it.
        /// </summary>
        public static byte[] Pdf(int width, int height)
        {
            // Sets the fill colour to black, adds a 100 by 40 point rectangle at (10, 10) and
            // fills it.
            var content = "0 0 0 rg 10 10 100 40 re f";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Each object's offset is taken before it is written; the text is ASCII, so
                // character count equals byte count.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // "0 5" declares entries for objects 0 to 4: the required free entry 0, then the four
            // objects in order.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            // Each entry is a ten-digit offset, for example 0000000009 for object 1, which starts
            // right after the nine-character header line.
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            // startxref gives the offset of the xref keyword, so a reader can find the table from
            // the end of the file.
            pdf.Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
