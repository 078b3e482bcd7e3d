namespace QuavaRix.Desktop.Services;

/// <summary>How one step of a migration or restore stands on screen.</summary>
public enum MigrationStepState
{
    Pending,
    Running,
    Done,
    Skipped,
    Failed,

    /// <summary>The step finished: the same as <see cref="Done"/>.</summary>
    Ok = Done,
}

/// <summary>How a migration run ended for the screen.</summary>
public enum MigrationOutcomeKind
{
    Succeeded,
    NeedsAttention,
    Blocked,
    Failed,
    AlreadyMigrated,
    NoLegacy,
}

/// <summary>The steps of a restore from QuavaRix Cloud, in the order they run.</summary>
public enum RestoreStep { Connect, Prepare, Download, CheckFile, CheckData, Password, SafetyCopy, Switch }

/// <summary>Which launch screen an artwork picture is for.</summary>
public enum ArtworkScreen { Splash, Login }

/// <summary>Why a sign-in did not succeed.</summary>
public enum LoginFailure { None, InvalidCredentials, NoAccounts, Unavailable, Error }

/// <summary>How wide a page dialog opens.</summary>
public enum DialogSize { Medium, Large, ExtraLarge }

/// <summary>Whether this shop may take its cloud copy: the check before a restore or a switch to sync.</summary>
public enum CloudCopyVerdict { Unknown, Allowed, AnotherPcs }

/// <summary>How the cloud sync stands, as the shell's chip and the cloud cards show it.</summary>
public enum SyncState { Off, Synced, Syncing, Working, Paused, Offline, Failed, Error, NeedsAttention }
