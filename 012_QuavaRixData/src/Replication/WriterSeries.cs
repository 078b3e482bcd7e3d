using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>The identity of a writer about to issue a reference: the number itself, the head it is known by, and
/// whether it issues on the master.</summary>
public sealed record WriterSeries(long Writer, string Head, bool OnMaster)
{
    /// <summary>Writer 0: <see cref="Qualifier"/> is null and the reference stays bare.</summary>
    public bool Bare => Writer == 0;

    /// <summary>Who issues here: on a master the current tenant write's writer, otherwise the install's own writer
    /// number when two-way sync is on. Null on a non-PostgreSQL session or when no writer number is known.</summary>
    public static WriterSeries? Of(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.Engine != DbEngineKind.PostgreSql)
        {
            return null;
        }

        long writer;
        bool onMaster;
        if (session.Database.MasterSink is not null)
        {
            // On a master with no tenant write in progress the writer is 0, which makes the series
            // bare.
            writer = TenantWrite.Current?.Writer ?? 0;
            onMaster = true;
        }
        else if (TwoWayState.IsOn(session) && WriterBlocks.Writer(session) is { } own)
        {
            writer = own;
            onMaster = false;
        }
        else
        {
            return null;
        }

        // An unregistered writer still gets a head, its fallback W<n>.
        return new WriterSeries(writer, WriterRegistry.Read(session).HeadOf(writer), onMaster);
    }

    /// <summary>The <see cref="Head"/>; null for <see cref="Bare"/>.</summary>
    public string? Qualifier => Bare ? null : Head;
}
