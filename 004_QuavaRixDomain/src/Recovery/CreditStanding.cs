namespace QuavaRix.Domain.Recovery;

/// <summary>The band a customer's credit score falls in (see <see cref="CreditScore.StandingFor"/>).</summary>
public enum CreditStanding
{
    Good,
    Watch,
    HighRisk,
}
