/*
 * Sends a byte array to a named printer through the Windows spooler as one RAW document of one
 * page, and closes the printer in a finally block once it has been opened. Send reports any
 * failure as a message string and does not throw for spooler failures, so callers test the result
 * for null.
 */
using System;
using System.Runtime.InteropServices;

namespace DropForBusiness
{
    // Sends bytes to a printer as they are, past its driver: the cash drawer pulse is a command for the
    // printer, not a page.
    static class RawPrinter
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        class DocInfo
        {
            public string Name = "Drop for Business";
            public string OutputFile;
            /// <summary>
            /// RAW makes the spooler hand the bytes to the printer unchanged instead of rendering
            /// them through the driver.
            /// </summary>
            public string DataType = "RAW";
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo doc);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);

        // Null when the bytes reached the printer, else what failed.
        public static string Send(string printer, byte[] bytes)
        {
            IntPtr h;
            // An empty or null name is refused before the spooler is asked, and gets the same
            // not-found message with the name quoted.
            if (string.IsNullOrEmpty(printer) || !OpenPrinter(printer, out h, IntPtr.Zero)) return "The printer \"" + printer + "\" was not found.";
            try
            {
                if (StartDocPrinter(h, 1, new DocInfo()) == 0) return "The printer did not take the job.";
                int written = 0;
                // && stops at the first failing step, so a failed StartPagePrinter skips the write
                // and leaves written at 0.
                bool ok = StartPagePrinter(h) && WritePrinter(h, bytes, bytes.Length, out written) && EndPagePrinter(h);
                // EndDocPrinter is put first so that && cannot skip it, which means the document
                // is ended even when a page step failed.
                ok = EndDocPrinter(h) && ok;
                // A short write counts as failure: for example, 5 bytes sent with written at 3
                // gives the message.
                return ok && written == bytes.Length ? null : "The printer did not take all of the job.";
            }
            finally { ClosePrinter(h); }
        }
    }
}
