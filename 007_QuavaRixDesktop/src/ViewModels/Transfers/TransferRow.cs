using QuavaRix.Domain.Transfers;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>
/// One transfer in the board (SPEC.md §25), flattened for the grid, with what it is allowed to do.
/// </summary>
public sealed record TransferRow(Transfer Transfer, string Number, string Date, string Route,
    string Lines, string Value, string Status, string Tone, bool Incoming,
    bool CanSend, bool CanDiscard, bool CanReceive, bool CanCallBack);
