using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.DataHealth.Bank;
using QuavaRix.Domain.DataHealth.Khata;
using QuavaRix.Domain.DataHealth.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// <para>One line of the data check's answer: a bug, what it is, and the records found.</para>
///
/// <para>Read only. Nothing is changed, repaired or scheduled: the check only reports
/// what is there. A correction is always made later as an adjusting (contra) entry,
/// at the owner's OK.</para>
/// </summary>
/// <param name="Area">The group the bug sits in.</param>
/// <param name="BugId">The bug's number, for example "B27", so support can say the same thing.</param>
/// <param name="Title">What went wrong, in plain words.</param>
/// <param name="Explanation">Why it is wrong, and what to do about the records it found.</param>
/// <param name="Count">How many records show the mistake (0 is clean).</param>
/// <param name="Examples">Up to five of those records, for the owner to look at.</param>
public sealed record DataCheckRow(
    string Area,
    string BugId,
    string Title,
    string Explanation,
    int Count,
    IReadOnlyList<string> Examples)
{
    public bool IsClean => Count == 0;
    public bool HasFindings => Count > 0;

    public string CountText => Count switch
    {
        0 => "Nothing found",
        1 => "1 record",
        _ => $"{Fmt.Count(Count)} records",
    };

    /// <summary>warning for a bug that is there, success (green) when it is clean.</summary>
    public string Tone => IsClean ? "success" : "warning";

    /// <summary>
    /// Count is the full total and Examples holds at most DataChecks.Shown, so with Count 12 and
    /// five examples this gives 7. The Max keeps it at 0 if a check ever returns more examples than
    /// its count.
    /// </summary>
    public int More => System.Math.Max(0, Count - Examples.Count);
    public bool HasMore => More > 0;
    public string MoreText => $"… and {Fmt.Count(More)} more";
}

/// <summary>One group of checks in the dialog: the khata area, stock, or the bank.</summary>
/// <param name="Name">The group's name, for its header row.</param>
/// <param name="Checks">Its checks, in the order to show them.</param>
public sealed record DataCheckArea(string Name, IReadOnlyList<DataCheckRow> Checks)
{
    /// <summary>"8 checks, 2 with records", or "8 checks, nothing found".</summary>
    public string Summary
    {
        get
        {
            // Counts checks, not records: two checks with 40 records between them make "8 checks,
            // 2 with records".
            int wrong = System.Linq.Enumerable.Count(Checks, c => c.HasFindings);
            return wrong == 0
                ? $"{Checks.Count} checks, nothing found"
                : $"{Checks.Count} checks, {wrong} with records";
        }
    }
}

/// <summary>
/// <para>Runs every data check and lays out the answer, by khata, stock and bank
/// groups. No persistence, no window, nothing changed: a pure projection of
/// the database, so it can be asked for as often as the owner likes.</para>
///
/// <para>The checks are <see cref="KhataChecks"/>, <see cref="StockChecks"/> and
/// <see cref="BankChecks"/>. They are read only. Each one names the bug that wrote
/// the records, so support can say the same thing as the screen.</para>
/// </summary>
public static class DataChecks
{
    /// <summary>The areas, in the order the dialog shows them.</summary>
    public const string KhataArea = "Khata, sales and bookings";
    public const string StockArea = "Stock and purchases";
    public const string BankArea = "Cheques, bank and day book";

    /// <summary>How many checks there are altogether.</summary>
    public static int Total => KhataChecks.All.Count + StockChecks.All.Count + BankChecks.All.Count;

    /// <summary>Every check, in the order the dialog shows them, with up to <see cref="Shown"/> examples each.</summary>
    public static IReadOnlyList<DataCheckRow> Run(AgroDatabase database, string? symbol = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The session is opened by the database's Read, so every check in one run sees the same
        // read-only view of the data.
        return database.Read(s => Run(s, symbol));
    }

    /// <inheritdoc cref="Run(AgroDatabase,string?)"/>
    public static IReadOnlyList<DataCheckRow> Run(DbSession session, string? symbol = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Sized to Total because every check adds exactly one row, clean or not, so the dialog and
        // the copied text always list every check.
        var rows = new List<DataCheckRow>(Total);

        // 1. The khata, the bookings and the sales.
        foreach (IKhataCheck check in KhataChecks.All)
        {
            KhataCheckResult result = check.Run(session);
            rows.Add(new DataCheckRow(
                KhataArea,
                check.Id,
                check.Title,
                check.Explanation,
                result.Count,
                result.Findings.Take(Shown).Select(f => Line(f, symbol)).ToList()));
        }

        // 2. Stock.
        foreach (IStockCheck check in StockChecks.All)
        {
            // Stock checks are run through StockChecks.Run rather than on the check itself, and
            // the row takes its id, title and explanation from the result.
            StockCheckResult result = StockChecks.Run(session, check);
            rows.Add(new DataCheckRow(
                StockArea,
                result.Bug,
                result.Title,
                result.Explanation,
                result.Count,
                result.Findings.Take(Shown).Select(f => string.IsNullOrWhiteSpace(f.Label) ? f.Detail : f.Label + ": " + f.Detail).ToList()));
        }

        // 3. The cheques, the bank and the day book.
        foreach (IBankCheck check in BankChecks.All)
        {
            BankCheckResult result = check.Run(session);
            rows.Add(new DataCheckRow(
                BankArea,
                result.BugId,
                result.Title,
                result.Explanation,
                result.Count,
                result.Rows.Take(Shown).Select(row => Line(row, symbol)).ToList()));
        }

        return rows;
    }

    /// <summary>Groups the rows by their area, keeping the order they were run in.</summary>
    public static IReadOnlyList<DataCheckArea> ByArea(IReadOnlyList<DataCheckRow> rows) =>
        rows.GroupBy(r => r.Area)
            .Select(g => new DataCheckArea(g.Key, g.ToList()))
            .ToList();

    /// <summary>The whole check as plain text, for copying to the clipboard.</summary>
    public static string AsText(IReadOnlyList<DataCheckRow> rows, DateTime ranAt)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var sb = new StringBuilder();
        sb.Append("QuavaRix Data Check, ").Append(Fmt.DateTime12(ranAt)).Append(" (read only: nothing was changed)").AppendLine();

        foreach (DataCheckArea area in ByArea(rows))
        {
            sb.AppendLine().Append("== ").Append(area.Name).AppendLine();
            foreach (DataCheckRow row in area.Checks)
            {
                sb.Append(row.BugId).Append(" · ").Append(row.Title).Append(": ").Append(row.CountText).AppendLine();
                foreach (string example in row.Examples)
                {
                    sb.Append("   - ").Append(example).AppendLine();
                }
                if (row.HasMore)
                {
                    sb.Append("   ").Append(row.MoreText).AppendLine();
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>One khata finding as a single line of text, with the amount it says is wrong.</summary>
    private static string Line(KhataFinding f, string? symbol)
    {
        // Leads with the name and the reference, each only added when it is not
        // already in the message, so the same one never appears twice in one line.
        var who = new List<string>(2);
        // A name equal to the reference is skipped here so the reference check below adds it once.
        if (!string.IsNullOrWhiteSpace(f.Name)
            && f.Name != f.Reference
            && !f.What.Contains(f.Name, StringComparison.Ordinal))
        {
            who.Add(f.Name);
        }
        if (!string.IsNullOrWhiteSpace(f.Reference)
            && !f.What.Contains(f.Reference, StringComparison.Ordinal))
        {
            who.Add(f.Reference);
        }

        // With both added and a message "Stock below zero", the line reads "Name · Ref: Stock
        // below zero".
        string lead = who.Count == 0 ? f.What : string.Join(" · ", who) + ": " + f.What;

        // A null or zero amount means the finding names no money difference, so no balance
        // sentence is added.
        if (f.Amount is null or 0m)
        {
            return lead;
        }

        // The sign gives the direction and the money is always printed positive: -250 reads as 250
        // lower, 250 as 250 higher.
        return f.Amount.Value > 0m
            ? lead + " The balance should be " + Fmt.Money(f.Amount.Value, symbol) + " higher."
            : lead + " The balance should be " + Fmt.Money(-f.Amount.Value, symbol) + " lower.";
    }

    /// <summary>One cheque, statement line or day-book entry as a single line of text.</summary>
    private static string Line(BankCheckRow row, string? symbol)
    {
        string? date = Day(row.Date);
        return (date is null ? string.Empty : date + " · ") + row.Detail + " · " + Fmt.Money(row.Amount, symbol);
    }

    /// <summary>A stored date as a day, whatever shape it was kept in, or null when nothing is there.</summary>
    private static string? Day(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }
        // The invariant culture keeps the parse the same on every machine's regional settings;
        // text that does not parse is shown as stored rather than dropped.
        return DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? Fmt.Date(parsed)
            : stored;
    }

    /// <summary>The upper bound on the examples shown per check. The full count is what matters.</summary>
    public const int Shown = 5;
}

/// <summary>
/// <para>The settings line for the data check: one button that counts the suspect
/// records and opens what it found. Read only: nothing is changed, repaired or
/// scheduled, and a correction is always made later as an adjusting entry at the
/// owner's OK.</para>
///
/// <para>The work runs on a background thread; the dialog is created on the UI thread.</para>
/// </summary>
public sealed partial class DataCheckCard : ObservableObject
{
    private readonly SettingsViewModel page;

    public DataCheckCard(SettingsViewModel page)
    {
        this.page = page;
    }

    /// <summary>Administrator sees it. Office does not run accounts.</summary>
    public bool IsAvailable => page.IsAdmin;

    /// <summary>What the check covers, for the settings line.</summary>
    public string Note => "Looks for records an earlier version of QuavaRix wrote wrongly, before the fixes of October 2026 " +
                          $"({DataChecks.Total} checks of the khata, stock, purchases, cheques, bank entries and day book). It only lists them.";

    /// <summary>Said on the settings line AND on the dialog: the check never repairs.</summary>
    public string Promise => "Nothing is changed or repaired here. A correction is made later as an adjusting entry, only with the owner's OK.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool _busy;

    /// <summary>
    /// Blocks a second run while one is still reading the database; Busy notifies RunCommand so the
    /// button greys out.
    /// </summary>
    private bool CanRun() => !Busy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task Run()
    {
        // Checked again at run time, because the command can be executed even where the settings
        // line is hidden.
        if (!page.IsAdmin)
        {
            return;
        }

        Busy = true;
        IReadOnlyList<DataCheckRow> rows;
        try
        {
            // Read on the UI thread before Task.Run, so the background work only touches the
            // database object, not the page.
            AgroDatabase db = page.Backend.Db;
            // The checks read the whole database and can take a while; running them off the UI
            // thread keeps the window responding.
            rows = await Task.Run(() => DataChecks.Run(db));
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException or IOException)
        {
            AppLog.Warn("Data Check: " + ex.Message);
            page.Toasts.Error("The data check could not read the database: " + ex.Message, "Data Check");
            return;
        }
        finally
        {
            // Runs on every path, including the error return, so the button is never left
            // disabled.
            Busy = false;
        }

        // Awaited after the try so the dialog opens on the UI thread, and only when the read
        // succeeded and rows is assigned.
        await page.ShowAsync(new DataCheckDialog(rows, page.Backend.Clock.LocalNow, page.Toasts));
    }
}

/// <summary>
/// <para>What the data check found, by khata, stock and bank. Read only:
/// it changes and repairs nothing, and a correction is always made later as an
/// adjusting entry, at the owner's OK.</para>
/// </summary>
public sealed partial class DataCheckDialog : SystemDialog<bool>
{
    /// <summary>Where a copy to the clipboard is confirmed, when there is one.</summary>
    private readonly Toasts? toasts;

    public DataCheckDialog(IReadOnlyList<DataCheckRow> rows, DateTime ranAt, Toasts? toasts = null)
    {
        this.toasts = toasts;
        Rows = rows;
        // Grouped once here; the clipboard text groups again from Rows, so both show the same
        // order.
        Areas = DataChecks.ByArea(rows);
        RanAt = ranAt;
    }

    public IReadOnlyList<DataCheckRow> Rows { get; }
    public IReadOnlyList<DataCheckArea> Areas { get; }
    public DateTime RanAt { get; }

    public override string Title => "Data Check";
    public override string Subtitle => "Read only · checked " + Fmt.DateTime12(RanAt);
    public override string Icon => "search-check";

    /// <summary>Brand when something was found, green when it is clean.</summary>
    public override string Tone => FoundCount == 0 ? "success" : "brand";

    public override double Width => 860d;

    /// <summary>How many checks found records.</summary>
    public int FoundCount => Rows.Count(r => r.HasFindings);

    /// <summary>How many records, altogether.</summary>
    public int RecordCount => Rows.Sum(r => r.Count);

    /// <summary>The one-line summary above the groups.</summary>
    public string Headline => FoundCount == 0
        ? $"All {Rows.Count} checks are clear: nothing was found."
        : $"{FoundCount} of {Rows.Count} checks found records ({Fmt.Count(RecordCount)} in all). The rest are clear.";

    /// <summary>Said at the foot of the dialog: the check never repairs.</summary>
    public string Promise => "This list changes nothing. Nothing has been repaired. A correction is made later as an adjusting entry, only with the owner's OK.";

    [RelayCommand]
    private void Copy()
    {
        if (ClipboardText.TryCopy(DataChecks.AsText(Rows, RanAt)))
        {
            // Toasts may be null, in which case the copy still happens but nothing confirms it.
            toasts?.Success("Copied. Send it to Fenrelia support if they ask for it.", "Data Check");
        }
    }

    [RelayCommand]
    private void Close() => Complete(true);
}
