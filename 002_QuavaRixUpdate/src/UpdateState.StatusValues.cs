namespace QuavaRix.Update;

/// <summary>
/// Estado del runtime <c>App/</c> del update server, según <c>update-state.json</c>.
/// Mismos valores y lectura tolerante que el cliente QuavaRix (<c>UpdateState.cs</c>).
/// </summary>
public sealed class UpdateState
{
    /// <summary>El bootstrapper puede correr sin intervención.</summary>
    public const string Ok = "ok";

    /// <summary>Actualización in-place interrumpida — se rehace con <c>POST /api/v1/updates/recover</c>.</summary>
    public const string NeedsRecovery = "needs-recovery";

    /// <summary>Install roto sin bundle limpio (p. ej. Windows: reinstalar el Setup) — el panel avisa.</summary>
    public const string Broken = "broken";
}
