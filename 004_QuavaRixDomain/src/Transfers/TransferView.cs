namespace QuavaRix.Domain.Transfers;

/// <summary>Which transfers a branch lists: all, those it sent, or those coming to it.</summary>
public enum TransferView
{
    All,
    SentFromHere,
    Outgoing = SentFromHere,
    ComingHere,
    Incoming = ComingHere,
}
