/*
 * Sends a byte array unchanged to a printer. Names that PrinterDiscovery recognises as ports are
 * handed to its own path. Other names go through the Windows spooler: open the printer, start a
 * document and a page, write the data in chunks of at most 8192 bytes through one unmanaged
 * buffer, then end the page, end the document and close. On the spooler path, PrintRawDetailed
 * returns Level.Zero when every byte was written, One when nothing was written, and Two when
 * writing stopped part way or an exception came after writing began. PrintRaw reduces that Level
 * to a bool.
 */
namespace App.Printing
{
    using System;
    using System.Runtime.InteropServices;

    public static class RawPrinter
    {
        // ── Win32 API for raw printing ──
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            /// <summary>
            /// Field order and UTF-16 pointers must match the spooler's DOC_INFO_1 layout for the W
            /// entry points. OutputFile is never set.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DocName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string OutputFile;    // output file (not used for printers)
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DataType;    // data type
        }

        /// <summary>
        /// Defaults are passed as null. A handle this returns must be released with ClosePrinter.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// Level 1 tells the spooler to read docInfo as DOC_INFO_1.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr printer, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo docInfo);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr printer);

        /// <summary>
        /// Written may come back smaller than count; the write loop advances by it.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, Int32 count, out Int32 written);

        /// <summary>
        /// Печатает "сырые" данные на указанный принтер. Никогда не бросает —
        /// подробный результат возвращает PrintRawDetailed.
        /// </summary>

        public static bool PrintRaw(string printerName, byte[] data)
        {
            // Partial writes (Level.Two) count as failure here as well.
            return PrintRawDetailed(printerName, data) == Level.Zero;
        }

        public static Level PrintRawDetailed(string printerName, byte[] data)
        {
            // Null or empty data returns before the port check and before any printer is opened.
            if (data == null || data.Length == 0)
            {
                return Level.One;
            }

            // Сетевые принтеры печатаются отдельным путём.
            if (PrinterDiscovery.IsPrinterPortName(printerName))
            {
                return PrinterDiscovery.PrintRawData(printerName, data);
            }

            Level result = Level.One;
            IntPtr hPrinter = IntPtr.Zero;
            // The data type string tells the spooler how to treat the bytes; here both strings
            // come from the string table.
            DocInfo di = new DocInfo { DocName = Resources.StringTable.GetString334(), DataType = Resources.StringTable.GetString335() };

            try
            {
                // Each failing step logs its Win32 error and skips later steps. End calls still
                // run for steps that succeeded: EndDocPrinter after a successful StartDocPrinter,
                // and ClosePrinter after a successful open.
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    FileLogger.AppendLog(Resources.StringTable.GetString341() + printerName + Resources.StringTable.GetString339() + Marshal.GetLastWin32Error());
                }
                else
                {
                    if (!StartDocPrinter(hPrinter, 1, di))
                    {
                        FileLogger.AppendLog(Resources.StringTable.GetString340() + printerName + Resources.StringTable.GetString339() + Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        if (!StartPagePrinter(hPrinter))
                        {
                            FileLogger.AppendLog(Resources.StringTable.GetString338() + printerName + Resources.StringTable.GetString339() + Marshal.GetLastWin32Error());
                        }
                        else
                        {
                            Int32 totalBytes = data.Length;

                            Int32 maxChunk = 8192;
                            // Allocated once at min(8192, length) and reused. Example: 20000 bytes
                            // with full writes goes out as 8192, 8192, 3616.
                            IntPtr buffer = Marshal.AllocCoTaskMem(Math.Min(maxChunk, totalBytes));

                            try
                            {
                                // Set before the loop so a loop that finishes reports success; a
                                // failed write overrides it.
                                result = Level.Zero;
                                Int32 offset = 0;
                                while (offset < totalBytes)
                                {
                                    Int32 chunk = Math.Min(maxChunk, totalBytes - offset);
                                    Marshal.Copy(data, offset, buffer, chunk);

                                    Int32 written = 0;
                                    // A zero byte count counts as failure, because offset would
                                    // never advance and the loop would not end.
                                    if (!WritePrinter(hPrinter, buffer, chunk, out written) || written <= 0)
                                    {
                                        FileLogger.AppendLog(Resources.StringTable.GetString336() + offset + Resources.StringTable.GetString225() + totalBytes + Resources.StringTable.GetString337() + Marshal.GetLastWin32Error());
                                        // Example: a failure on the first chunk gives One; a
                                        // failure after 8192 bytes were written gives Two.
                                        result = offset == 0 ? Level.One : Level.Two;
                                        break;
                                    }
                                    // Advances by the bytes actually written, so after a short
                                    // write the next chunk starts with the unsent remainder.
                                    offset += written;
                                }
                            }
                            finally
                            {
                                // Freed even if Marshal.Copy or WritePrinter throws.
                                Marshal.FreeCoTaskMem(buffer);
                            }

                            // Runs whether or not the write loop succeeded; its return value isn't
                            // checked.
                            EndPagePrinter(hPrinter);
                        }

                        // ВАЖНО: EndPagePrinter/EndDocPrinter вызываются ДО ClosePrinter
                        EndDocPrinter(hPrinter);
                    }

                    ClosePrinter(hPrinter);
                }
            }
            catch (Exception ex)
            {
                FileLogger.AppendException(Resources.StringTable.GetString342(), ex);
                // Only an exception after writing began becomes Two. An exception before that
                // leaves One.
                if (result == Level.Zero) result = Level.Two;
            }

            return result;
        }
    }
}
