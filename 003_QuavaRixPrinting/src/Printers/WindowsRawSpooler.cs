using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// Hands raw bytes (ESC/POS) to the Windows spooler as a <c>RAW</c> job, so the
/// printer's driver passes them to the port untouched (BR-36, BR-75).
/// </summary>
public sealed class WindowsRawSpooler : IRawPrinterPort
{
    /// <summary>
    /// Open, start document, start page, write. Each stage is ended by its own finally in reverse
    /// order, so a throw at any stage still ends what was already started.
    /// </summary>
    public void Send(string printerName, string jobName, byte[] data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentNullException.ThrowIfNull(data);
        // The error code is read straight after the failing call, before another call can
        // overwrite it.
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            // Level 1 document info; the RAW data type makes the spooler pass the bytes on without
            // driver rendering.
            var info = new DocInfo { DocName = string.IsNullOrEmpty(jobName) ? "Receipt" : jobName, DataType = "RAW" };
            // StartDocPrinter returns the job id, zero on failure.
            if (StartDocPrinter(printer, 1, ref info) == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            try
            {
                if (!StartPagePrinter(printer)) throw new Win32Exception(Marshal.GetLastPInvokeError());
                try
                {
                    // The spooler may take fewer bytes than offered; the rest is written again.
                    var sent = 0;
                    // An empty array writes nothing but still starts and ends a job.
                    while (sent < data.Length)
                    {
                        // A zero-byte write throws instead of looping forever without progress.
                        if (!WritePrinter(printer, ref data[sent], data.Length - sent, out var written) || written <= 0)
                            throw new Win32Exception(Marshal.GetLastPInvokeError());
                        sent += written;
                    }
                }
                finally { EndPagePrinter(printer); }
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>
    /// Field order and Unicode strings must match the DOC_INFO_1 layout the W entry points read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string DocName;
        /// <summary>
        /// Left null, so the job goes to the printer rather than to a file.
        /// </summary>
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, ref byte bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
