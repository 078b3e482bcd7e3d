namespace QuavaRix.Desktop.ViewModels;

// The stages of the start-up screens; each view shows the part of itself for the stage its view model is in.

/// <summary>The migration screen (<see cref="MigrationViewModel"/>).</summary>
public enum MigrationPhase { Running, Succeeded, NeedsAttention, Blocked, Failed }

/// <summary>The database repair screen (<see cref="DatabaseRepairViewModel"/>).</summary>
public enum RepairPhase { Repairing, Retrying, NeedsRepair, PortMoved, Failed }

/// <summary>Sign-in to QuavaRix Cloud (<see cref="CloudSignInViewModel"/>).</summary>
public enum CloudSignInPhase { Credentials, Working, Branch, SeatsFull }

/// <summary>Restore from QuavaRix Cloud (<see cref="CloudRestoreViewModel"/>).</summary>
public enum RestorePhase { Offer, Password, Working, Done, Failed }

/// <summary>How the restore screen closed.</summary>
public enum RestoreEnd { Restored, StartedNew, Cancelled }

/// <summary>Move to QuavaRix Cloud (<see cref="MoveToCloudViewModel"/>).</summary>
public enum MovePhase { Check, Moving, Done, Refused, Stopped }

/// <summary>Back to QuavaRix Offline (<see cref="GoingBackViewModel"/>).</summary>
public enum GoingBackPhase { Choose, Waiting, Done }

/// <summary>Forgotten password on the login screen (<see cref="ForgotPasswordViewModel"/>).</summary>
public enum ForgotStep { DefaultHint, EmergencyReset, Success }
