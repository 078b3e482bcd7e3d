namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// One khata data-health check; Run gets the caller's session and reports what it found.
/// </summary>
public interface IKhataCheck
{
    string Id { get; }

    string Title { get; }

    string Explanation { get; }

    KhataCheckResult Run(DbSession session);
}
