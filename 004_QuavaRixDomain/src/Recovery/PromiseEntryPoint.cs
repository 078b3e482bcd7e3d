namespace QuavaRix.Domain.Recovery;

/// <summary>Which screen filed a promise: the Recovery screen, or the sale screen (POS).</summary>
public enum PromiseEntryPoint
{
    RecoveryScreen,
    Pos,
    SaleScreen = Pos,
}
