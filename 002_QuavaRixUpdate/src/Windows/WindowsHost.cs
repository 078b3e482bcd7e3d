using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavaRix.Update.PrintHelper;

namespace QuavaRix.Update;

// The parts of the update environment only Windows has: the Service Control Manager, System Restore,
// the machine's data protection and the print spooler. Off Windows the stand-ins in
// stubs/windows-host/ take their place ("stand_ins": true in config.json).

/// <summary>Restarts the service from the version just installed, through the Service Control Manager.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceControl(IInstalledLayout layout, string installRoot, IUpdateLog log) : IServiceControl
{
    public void RestartToNewVersion()
    {
        if (layout.CurrentVersion() is not { } version) return;
        var program = Path.Combine(installRoot, "app", version, "QuavaRixUpdate.exe");
        if (!File.Exists(program))
        {
            log.Info($"The update service of QuavaRix {version} is not at {program}; this one keeps running.");
            return;
        }
        WindowsServiceHost.Sc("config", WindowsServiceHost.ServiceName, "binPath=", $"\"{program}\" run-service");
        // A service cannot start itself once stopped: a separate command stops it and starts it again.
        var name = WindowsServiceHost.ServiceName;
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c sc stop {name} & ping -n 6 127.0.0.1 >nul & sc start {name}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        })?.Dispose();
    }
}

/// <summary>A System Restore point before the setup runs.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRestorePoint : IRestorePoint
{
    private const int BeginSystemChange = 100;
    private const int EndSystemChange = 101;
    private const int ApplicationInstall = 0;

    public string? Create(string description)
    {
        var info = new RestorePointInfo { EventType = BeginSystemChange, RestorePointType = ApplicationInstall, Description = description };
        if (!SRSetRestorePointW(ref info, out var status))
            throw new InvalidOperationException($"System Restore refused the restore point (status {status.Status}).");
        var end = new RestorePointInfo { EventType = EndSystemChange, RestorePointType = ApplicationInstall, SequenceNumber = status.SequenceNumber };
        SRSetRestorePointW(ref end, out _);
        return "system-restore:" + status.SequenceNumber;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    private struct RestorePointInfo
    {
        public int EventType;
        public int RestorePointType;
        public long SequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ManagerStatus
    {
        public int Status;
        public long SequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    private static extern bool SRSetRestorePointW(ref RestorePointInfo info, out ManagerStatus status);
}

/// <summary>The licence proof, kept encrypted for this machine with the Windows data protection.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiCredentialStore(string file) : ICredentialStore
{
    private static readonly byte[] Entropy = "QuavaRix.Update.Credentials"u8.ToArray();

    public UpdateCredentials? Load()
    {
        if (!File.Exists(file)) return null;
        byte[] sealedBytes;
        try { sealedBytes = Convert.FromBase64String(File.ReadAllText(file)); }
        catch (FormatException ex) { throw new CryptographicException("credential.dat is damaged.", ex); }
        var clear = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.LocalMachine);
        return JsonSerializer.Deserialize(clear, UpdateJson.Default.UpdateCredentials);
    }

    public void Save(UpdateCredentials credentials)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(credentials, UpdateJson.Default.UpdateCredentials);
        AtomicFile.WriteAllText(file, Convert.ToBase64String(ProtectedData.Protect(clear, Entropy, DataProtectionScope.LocalMachine)));
    }
}

/// <summary>The printers the spooler knows, and raw jobs handed to them.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrinters : IHelperPrinters
{
    private const int PrinterEnumLocal = 2;
    private const int PrinterEnumConnections = 4;

    public IReadOnlyList<HelperPrinter> List()
    {
        var flags = PrinterEnumLocal | PrinterEnumConnections;
        EnumPrintersW(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return [];
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintersW(flags, null, 4, buffer, needed, out _, out var count)) return [];
            var standard = DefaultPrinter();
            var size = Marshal.SizeOf<PrinterInfo4>();
            var printers = new List<HelperPrinter>(count);
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                if (info.PrinterName is { Length: > 0 } name)
                    printers.Add(new HelperPrinter(name, string.Equals(name, standard, StringComparison.OrdinalIgnoreCase)));
            }
            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Send(string printer, string jobName, byte[] data)
    {
        if (!OpenPrinterW(printer, out var handle, IntPtr.Zero))
            throw new IOException($"The printer \"{printer}\" could not be opened (error {Marshal.GetLastWin32Error()}).");
        try
        {
            var document = new DocInfo1 { DocName = jobName, DataType = "RAW" };
            if (StartDocPrinterW(handle, 1, ref document) == 0)
                throw new IOException($"The printer \"{printer}\" refused the job (error {Marshal.GetLastWin32Error()}).");
            try
            {
                StartPagePrinter(handle);
                if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw new IOException($"The printer \"{printer}\" took {written} of {data.Length} bytes.");
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    private static string? DefaultPrinter()
    {
        var size = 0;
        GetDefaultPrinterW(null, ref size);
        if (size == 0) return null;
        var name = new StringBuilder(size);
        return GetDefaultPrinterW(name, ref size) ? name.ToString() : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string? PrinterName;
        public string? ServerName;
        public int Attributes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinterW(StringBuilder? buffer, ref int size);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr handle, int level, ref DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
