namespace QuavaRix.Legacy;

/// <summary>Which 1.x program a PC ran: the shop's folders and licence shape follow it.</summary>
public enum LegacyProduct
{
    /// <summary>QuavaRix, one counter: the legacy default.</summary>
    Main,

    /// <summary>QuavaRix Multi-Counter (product "quavarix-multi").</summary>
    MultiBranch,

    /// <summary>The KrishiPro edition.</summary>
    KrishiPro,

    /// <summary>The licence's name for <see cref="Main"/>.</summary>
    SingleBranch = Main,
}
