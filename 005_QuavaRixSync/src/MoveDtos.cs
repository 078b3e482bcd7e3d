using System.Collections.Generic;

namespace QuavaRix.Sync;

/// <summary>"KASSAGA O'TISH" so'rovi — kodni seriyaga bog'lash.</summary>
public sealed record MoveStartRequest(
    string Login, string Password, string MachineId, string InstallId,
    string PcName, string AppVersion, string Lineage, string? EnrolledTenantId = null)
{
    /// <summary>Tanlangan forma prefiksi.</summary>
    public string? InvoicePrefix { get; init; }

    /// <summary>Enrolment'da tanlangan yashik nomi (bo'sh = yashiksiz).</summary>
    public string? DrawerName { get; init; }

    /// <summary>
    /// Overrides the record's generated ToString so printed forms name only Login, MachineId and
    /// Lineage; Password is left out, and so are InstallId, PcName, AppVersion and the optional
    /// fields.
    /// </summary>
    public override string ToString() =>
        $"MoveStartRequest {{ Login = {Login}, MachineId = {MachineId}, Lineage = {Lineage} }}";
}

/// <summary>O'tish chiptasi.</summary>
public sealed record MoveTicket(
    string MoveId, string Token, string ShopName, string State,
    string? PlanName = null, int? PlanPcs = null)
{
    /// <summary>
    /// Overrides the generated ToString so the Token never reaches a printed form; only MoveId,
    /// ShopName and State are shown.
    /// </summary>
    public override string ToString() =>
        $"MoveTicket {{ MoveId = {MoveId}, ShopName = {ShopName}, State = {State} }}";
}

/// <summary>Tekshiruv vaqtida — serverning holati.</summary>
public sealed record MoveCloudState(
    string MoveId, string State, long Received, MoveVerdict? Verdict = null, string? Error = null);

/// <summary>Oqim FAZASI — masofaviy kassa ekranida yuqori holat qatori.</summary>
public sealed record MoveProgress(string Step, string Text, double? Fraction = null);

/// <summary>
/// Tekshiruv TAHLILI — jadvallar, qatorlar, raqamlar soni va farqlar ro'yxati.
/// </summary>
public sealed record MoveVerdict(
    int Tables, long Rows, int Figures, int LastNumbers,
    IReadOnlyList<string> Differences)
{
    /// <summary>
    /// The verdict counts as passing only when Differences is empty; the table, row and figure
    /// counts play no part.
    /// </summary>
    public bool Ok => Differences.Count == 0;
}
