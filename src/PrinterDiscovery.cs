namespace App.Printing
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Network receipt printers, named by port names "IP_host[:port]". Raw jobs go over TCP; the
    /// LAN scan and the network settings are plain ASCII over UDP port 9300.
    /// </summary>
    public static class PrinterDiscovery
    {
        public sealed class LanPrinter
        {
            public string Name;
            public string MacAddress;
            public string Address;
            public string ProductCode;
            public string FirmwareVersion;
            public bool IsSecure;
        }

        private static readonly object SyncRoot = new object();
        private static readonly List<string> knownAddresses = new List<string>();
        private static bool scanRunning;
        private static DateTime lastScanStarted = DateTime.MinValue;

        /// <summary>
        /// Replaced whole by each scan, never changed in place, so a reader can enumerate it while
        /// a scan runs.
        /// </summary>
        public static List<LanPrinter> LanPrinters { get; private set; } = new List<LanPrinter>();

        /// <summary>
        /// Every address a printer answered from since the program started, without repeats. A copy.
        /// </summary>
        public static List<string> KnownAddresses
        {
            get { lock (SyncRoot) return new List<string>(knownAddresses); }
        }

        /// <summary>
        /// Port 9100 when the name gives none. False for anything without the prefix, an empty host
        /// or a port outside 1..65535.
        /// </summary>
        public static bool TryParseHostPort(string name, out string host, out int port)
        {
            host = null;
            port = 9100;
            if (name == null || !name.StartsWith(Resources.StringTable.GetString214(), StringComparison.Ordinal))
            {
                return false;
            }
            host = name.Substring(Resources.StringTable.GetString214().Length).Trim();
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!int.TryParse(host.Substring(colon + 1), out port) || port < 1 || port > 65535)
                {
                    return false;
                }
                host = host.Substring(0, colon);
            }
            return host.Length > 0;
        }

        public static bool IsPrinterPortName(string name)
        {
            return TryParseHostPort(name, out _, out _);
        }

        public static bool IsPrinterOnline(string name)
        {
            if (!TryParseHostPort(name, out var host, out var port))
            {
                return false;
            }
            using (var client = Connect(host, port, 1500))
            {
                return client != null;
            }
        }

        /// <summary>
        /// Level.Zero when all bytes went, Level.One when no connection opened, Level.Two when it
        /// broke after connecting.
        /// </summary>
        public static Level PrintRawData(string name, byte[] data)
        {
            if (!TryParseHostPort(name, out var host, out var port))
            {
                return Level.One;
            }
            using (var client = Connect(host, port, 3000))
            {
                if (client == null)
                {
                    return Level.One;
                }
                try
                {
                    var stream = client.GetStream();
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    client.Client.Shutdown(SocketShutdown.Send);
                    return Level.Zero;
                }
                catch (Exception ex)
                {
                    FileLogger.AppendException(Resources.StringTable.GetString327() + name, ex);
                    return Level.Two;
                }
            }
        }

        /// <summary>
        /// Null when no connection opens within the timeout.
        /// </summary>
        private static TcpClient Connect(string host, int port, int timeoutMs)
        {
            var client = new TcpClient();
            try
            {
                var result = client.BeginConnect(host, port, null, null);
                if (result.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    client.EndConnect(result);
                    return client;
                }
            }
            catch
            {
            }
            client.Close();
            return null;
        }

        /// <summary>
        /// Starts ScanPrinters on a background thread, unless one runs or the last scan started
        /// less than interval ago.
        /// </summary>
        public static void StartScanIfDue(TimeSpan interval)
        {
            lock (SyncRoot)
            {
                if (scanRunning || DateTime.UtcNow - lastScanStarted < interval)
                {
                    return;
                }
                scanRunning = true;
            }
            new Thread(() =>
            {
                try { ScanPrinters(); }
                finally { lock (SyncRoot) scanRunning = false; }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Probes the LAN and waits for the answers, then replaces LanPrinters with the printers
        /// that answered.
        /// </summary>
        public static void ScanPrinters()
        {
            lock (SyncRoot) lastScanStarted = DateTime.UtcNow;
            var found = new List<LanPrinter>();
            Exchange(Resources.StringTable.GetString359(), (answer, from) =>
            {
                var fields = ParseFields(answer);
                if (fields.TryGetValue(Resources.StringTable.GetString304(), out var ip) && fields.TryGetValue(Resources.StringTable.GetString295(), out var port))
                {
                    found.Add(new LanPrinter
                    {
                        Name = Resources.StringTable.GetString214() + ip + Resources.StringTable.GetString360() + port,
                        MacAddress = Field(fields, Resources.StringTable.GetString296()),
                        Address = from.Address.ToString(),
                        ProductCode = Field(fields, Resources.StringTable.GetString299()),
                        FirmwareVersion = Field(fields, Resources.StringTable.GetString300()),
                        IsSecure = int.TryParse(Field(fields, Resources.StringTable.GetString301()), out var secure) && secure != 0
                    });
                }
                return false;
            });
            lock (SyncRoot)
            {
                foreach (var printer in found)
                {
                    if (!knownAddresses.Contains(printer.Address)) knownAddresses.Add(printer.Address);
                }
                LanPrinters = found;
            }
        }

        /// <summary>
        /// Tells the printer with that MAC its new IP address and mask. True when it acknowledges.
        /// </summary>
        public static bool SendNetworkConfig(string ip, string mac, string mask, string productCode, string firmwareVersion, bool secure)
        {
            var message = string.Format(Resources.StringTable.GetString361(), mac, ip, mask, productCode, firmwareVersion, secure ? 1 : 0);
            var expected = string.Format(Resources.StringTable.GetString362(), mac);
            bool acknowledged = false;
            Exchange(message, (answer, from) => acknowledged = string.Equals(answer.Trim(), expected, StringComparison.OrdinalIgnoreCase));
            return acknowledged;
        }

        /// <summary>
        /// Sends one datagram to port 9300 of PRINTER_DISCOVERY_ADDRESS (the broadcast address when
        /// unset) and hands each answer to onAnswer for about 2 seconds, or until it returns true.
        /// </summary>
        private static void Exchange(string message, Func<string, IPEndPoint, bool> onAnswer)
        {
            var address = Environment.GetEnvironmentVariable(Resources.StringTable.GetString357());
            if (string.IsNullOrEmpty(address))
            {
                address = Resources.StringTable.GetString358();
            }
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = address == Resources.StringTable.GetString358();
                var bytes = Encoding.ASCII.GetBytes(message);
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(address), 9300));
                var deadline = DateTime.UtcNow.AddSeconds(2);
                while (true)
                {
                    var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return;
                    }
                    udp.Client.ReceiveTimeout = left;
                    IPEndPoint from = null;
                    try
                    {
                        var answer = udp.Receive(ref from);
                        if (onAnswer(Encoding.ASCII.GetString(answer), from))
                        {
                            return;
                        }
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// "key=value;key=value" into a dictionary; parts without '=' are skipped.
        /// </summary>
        private static Dictionary<string, string> ParseFields(string answer)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in answer.Trim().Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0)
                {
                    fields[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                }
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out var value) ? value : Resources.StringTable.GetString136();
        }
    }
}
