namespace App.Printing
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// What the whole program shares: whether it is ready, and which printers it can reach.
    /// </summary>
    public static class AppState
    {
        /// <summary>
        /// False until Program has started the server. /print refuses jobs before that.
        /// </summary>
        public static volatile bool IsReady;

        private const int PRINTER_ENUM_LOCAL = 0x2;
        private const int PRINTER_ENUM_CONNECTIONS = 0x4;
        private const int EnumFlags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterInfo4
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string PrinterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ServerName;
            public Int32 Attributes;
        }

        [DllImport("winspool.Drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EnumPrinters(Int32 flags, [MarshalAs(UnmanagedType.LPWStr)] string name, Int32 level, IntPtr printerEnum, Int32 bufferSize, out Int32 needed, out Int32 returned);

        /// <summary>
        /// The names of the printers installed on this computer, as the spooler lists them.
        /// </summary>
        public static List<string> GetLocalPrinters()
        {
            var printers = new List<string>();
            // The first call only asks for the buffer size.
            EnumPrinters(EnumFlags, null, 4, IntPtr.Zero, 0, out int needed, out int returned);
            if (needed <= 0)
            {
                return printers;
            }
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumPrinters(EnumFlags, null, 4, buffer, needed, out needed, out returned))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                int size = Marshal.SizeOf(typeof(PrinterInfo4));
                for (int i = 0; i < returned; i++)
                {
                    printers.Add(((PrinterInfo4)Marshal.PtrToStructure(buffer + i * size, typeof(PrinterInfo4))).PrinterName);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return printers;
        }

        /// <summary>
        /// The local printers, then the network printers of the last LAN scan.
        /// </summary>
        public static List<string> GetAllPrinters()
        {
            var printers = GetLocalPrinters();
            foreach (var printer in PrinterDiscovery.LanPrinters)
            {
                printers.Add(printer.Name);
            }
            return printers;
        }
    }
}
