namespace QuavaRix.Domain.Recovery;

/// <summary>The out-of-ten standing derived from the broken-promise count.</summary>
public static class CreditScore
{
    /// <summary>A clean record.</summary>
    public const int MaxScore = 10;

    /// <summary>A record this bad is treated as high risk.</summary>
    public const int HighRiskThreshold = 5;

    /// <summary>One point off per broken promise.</summary>
    /// <remarks>0 ⇒ 10, 1 ⇒ 9, … clamped at 0.</remarks>
    public static int ScoreFor(int brokenPromises)
        => Math.Max(0, MaxScore - brokenPromises);

    /// <summary>The banding the UI colours by.</summary>
    /// <remarks>below 5 ⇒ High Risk, at 8 or above ⇒ Good, between ⇒ Watch.</remarks>
    public static CreditStanding StandingFor(int score)
        => score < HighRiskThreshold ? CreditStanding.HighRisk
        : score >= 8 ? CreditStanding.Good
        : CreditStanding.Watch;

    /// <summary>Whether a record is bad enough to warn the cashier before selling on credit.</summary>
    public static bool ShouldWarnOnCredit(int score) => score < HighRiskThreshold;

    /// <summary>The plain-English phrase for a standing.</summary>
    public static string StandingLabel(CreditStanding standing) => standing switch
    {
        CreditStanding.Good     => "Pays on time",
        CreditStanding.Watch    => "Has missed dates",
        CreditStanding.HighRisk => "High risk",
        _ => throw new ArgumentOutOfRangeException(nameof(standing), standing, null),
    };

    /// <summary>The chip text: just the score out of ten.</summary>
    public static string ChipText(int score) => $"{score}/{MaxScore}";
}
