namespace QuavaRix.Desktop.Startup;

/// <summary>Where the start-up work leads: the screen the splash hands over to.</summary>
public enum StartupRoute
{
    Login,
    Migration,
    MigrationProblem,
    Licence,
    DatabaseRepair,
}
