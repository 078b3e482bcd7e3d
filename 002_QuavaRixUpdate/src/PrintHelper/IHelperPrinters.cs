namespace QuavaRix.Update.PrintHelper;

/// <summary>The printers installed on this PC, as the print helper offers them to a paired browser.</summary>
public interface IHelperPrinters
{
    /// <summary>The installed printers, read fresh on every call.</summary>
    IReadOnlyList<HelperPrinter> List();

    /// <summary>Hands <paramref name="data"/> to <paramref name="printer"/> as one raw job; throws when the
    /// printer refuses it.</summary>
    void Send(string printer, string jobName, byte[] data);
}

/// <summary>Where the paired browsers are remembered.</summary>
public interface IPrintHelperStore
{
    PrintHelperState Load();

    void Save(PrintHelperState state);
}
