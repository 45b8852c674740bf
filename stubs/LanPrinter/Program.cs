// Stand-in for network receipt printers: LanPrinter <folder> <tcp port>...
namespace LanPrinter
{
    using System;
    using System.Linq;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LanPrinter <folder> <tcp port>...");
                return 2;
            }
            var ports = args.Skip(1).Select(int.Parse).ToList();
            new PrinterHost(args[0], ports).Start();
            Console.WriteLine("Printers on 127.0.0.1, ports " + string.Join(", ", ports) + "; discovery on 127.0.0.1:9300");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
