namespace QuavaRix.Desktop.Services.Database;

/// <summary>Where the shop's database lives.</summary>
public enum DatabaseHosting
{
    /// <summary>The QuavaRix database service on this PC.</summary>
    LocalServer,

    /// <summary>A PostgreSQL server named outright.</summary>
    Postgres,

    /// <summary>A server this app neither starts nor repairs.</summary>
    External,

    /// <summary>The 1.x SQLite file as the working database.</summary>
    SqliteFile,
}
