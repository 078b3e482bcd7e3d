namespace QuavaRix.Domain.Transfers;

/// <summary>How the Laptop mode reaches QuavaRix Cloud to call back a transfer in transit.</summary>
public interface ITransferCloud
{
    bool IsOnline { get; }

    void CallBack(long transferId, long fromBranch, long userId, string? note);
}
