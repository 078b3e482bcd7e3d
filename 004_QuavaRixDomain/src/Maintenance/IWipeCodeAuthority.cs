namespace QuavaRix.Domain.Maintenance;

/// <summary>The codes that authorise a data reset: the request code shown to the owner, and the check of the answer.</summary>
public interface IWipeCodeAuthority
{
    string RequestCode();

    bool Verify(string? entered);
}
