using System;

namespace QuavaRix.Sync;

#if SECOND_COPY // second copy of CloudPlanBanner, built from CloudContracts.cs
/// <summary>Selo a mostrar no cabeçalho do programa.</summary>
public enum CloudPlanBanner
{
    None,
    DueSoon,
    StoreNumber,
    CloudOff,
}
#endif

/// <summary>Estado da subscrição conhecido do último contacto com a cloud, com os selos para a UI.</summary>
public sealed record CloudPlanState(
    /// <summary>O PC já ouviu a cloud pelo menos uma vez. Sem isto, nada é afirmado.</summary>
    bool Known,
    bool CloudAllowed,
    string? Status,
    CloudPlanBanner Banner,
    bool LocksLicence,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? GraceUntil,
    int DaysLeft,
    string? RenewUrl,
    DateTimeOffset? ReadAt)
{
    /// <summary>
    /// Before the first contact, cloud access is assumed allowed and no banner or licence lock is
    /// shown; Known false marks that nothing was confirmed.
    /// </summary>
    public static readonly CloudPlanState Unknown = new(
        Known: false,
        CloudAllowed: true,
        Status: null,
        Banner: CloudPlanBanner.None,
        LocksLicence: false,
        PaidUntil: null,
        GraceUntil: null,
        DaysLeft: 0,
        RenewUrl: null,
        ReadAt: null);
}
