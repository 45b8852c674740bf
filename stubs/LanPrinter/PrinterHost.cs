// Stand-in for network receipt printers, one per TCP port on 127.0.0.1. Each takes raw jobs on its
// port and writes each connection's bytes to a new file in the folder; one UDP socket on
// 127.0.0.1:9300 answers the discovery probe and the network configuration for all of them.
namespace LanPrinter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public sealed class PrinterHost : IDisposable
    {
        private sealed class Device
        {
            public int Port;
            public string Mac;
            public string Ip = "127.0.0.1";
            public string Mask = "255.0.0.0";
            public int Secure;
            public TcpListener Listener;
        }

        public const string ProductCode = "RP80";
        public const string FirmwareVersion = "1.0.3";

        private readonly string folder;
        private readonly List<Device> devices;
        private UdpClient udp;
        private int jobs;

        public PrinterHost(string folder, IEnumerable<int> ports)
        {
            this.folder = folder;
            devices = ports.Select(port => new Device { Port = port, Mac = MacOf(port), Secure = port % 2 }).ToList();
        }

        /// <summary>
        /// The MAC that the printer on this port reports.
        /// </summary>
        public static string MacOf(int port) => string.Format("02:00:00:00:{0:X2}:{1:X2}", port >> 8, port & 0xFF);

        public void Start()
        {
            Directory.CreateDirectory(folder);
            foreach (var device in devices)
            {
                device.Listener = new TcpListener(IPAddress.Loopback, device.Port);
                device.Listener.Start();
                Run(() => AcceptJobs(device));
            }
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9300));
            Run(Answer);
        }

        private static void Run(ThreadStart loop) => new Thread(loop) { IsBackground = true }.Start();

        private void AcceptJobs(Device device)
        {
            try
            {
                while (true)
                {
                    var client = device.Listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Receive(device, client));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private void Receive(Device device, TcpClient client)
        {
            using (client)
            using (var job = new MemoryStream())
            {
                client.GetStream().CopyTo(job);
                if (job.Length == 0) return;
                // Written under another name first, so a reader never sees half a job.
                var path = Path.Combine(folder, device.Port + "-" + Interlocked.Increment(ref jobs) + ".prn");
                File.WriteAllBytes(path + ".part", job.ToArray());
                File.Move(path + ".part", path);
            }
        }

        private void Answer()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    var text = Encoding.ASCII.GetString(udp.Receive(ref from)).Trim();
                    foreach (var answer in AnswersTo(text))
                    {
                        var bytes = Encoding.ASCII.GetBytes(answer);
                        udp.Send(bytes, bytes.Length, from);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private IEnumerable<string> AnswersTo(string text)
        {
            lock (devices)
            {
                if (text == "DISCOVER")
                {
                    return devices.Select(d => string.Format("mac={0};ip={1};port={2};product={3};firmware={4};secure={5}", d.Mac, d.Ip, d.Port, ProductCode, FirmwareVersion, d.Secure)).ToList();
                }
                var parts = text.Split(';');
                if (parts[0] != "CONFIG") return new string[0];
                var fields = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                string mac, ip;
                fields.TryGetValue("mac", out mac);
                fields.TryGetValue("ip", out ip);
                var device = devices.FirstOrDefault(d => string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase));
                if (device == null || !IPAddress.TryParse(ip, out _)) return new string[0];
                device.Ip = ip;
                if (fields.TryGetValue("mask", out var mask) && IPAddress.TryParse(mask, out _)) device.Mask = mask;
                return new[] { "OK;mac=" + device.Mac };
            }
        }

        public void Dispose()
        {
            udp?.Close();
            foreach (var device in devices) device.Listener?.Stop();
        }
    }
}
