using System;
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>
/// Estado da subscrição na cloud, em formato legível para o dono da licença.
/// DueSoon indica que ainda há tempo para renovar sem perder o acesso.
/// </summary>
public sealed record CloudSubscriptionInfo(
    string Status,
    string? Period,
    string? Plan,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? GraceUntil,
    int GraceDays,
    bool DueSoon,
    int? DaysLeft,
    bool LocksLicence);

/// <summary>Resposta do GET /v1/cloud/plan.</summary>
public sealed record CloudPlanAnswer(
    string Edition,
    bool CloudAllowed,
    bool SyncEnabled,
    CloudSubscriptionInfo? Subscription,
    /// <summary>
    /// Página de renovação enviada pela cloud, aceite só quando é URL absoluta HTTPS.
    /// Null quando a cloud não manda destino de renovação ou o destino não é válido.
    /// </summary>
    string? RenewUrl,
    DateTimeOffset? ServerTime,
    DateTimeOffset ReadAt)
{
    /// <summary>
    /// Interpreta a resposta da cloud. Rejeita corpos que não sejam objecto, sem
    /// <c>cloud_allowed</c> booleano ou com subscrição sem estado.
    /// </summary>
    public static CloudPlanAnswer Parse(JsonElement body, DateTimeOffset readAt)
    {
        // Anything other than a JSON object is rejected before any field is read, so the helpers
        // below never see arrays or scalars.
        if (body.ValueKind != JsonValueKind.Object) throw new FormatException("body");

        CloudSubscriptionInfo? subscription = null;
        // A missing, null or non-object subscription leaves Subscription null instead of failing;
        // only a present object must carry a status.
        if (body.TryGetProperty("subscription", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            var status = Text(s, "status") ?? throw new FormatException("subscription.status");
            // A missing, non-numeric or out-of-range grace_days counts as zero days.
            var graceDays = Int(s, "grace_days") ?? 0;
            subscription = new CloudSubscriptionInfo(
                status,
                Text(s, "period"),
                Text(s, "plan"),
                SyncState.ParseTime(Text(s, "paid_until")),
                SyncState.ParseTime(Text(s, "grace_until")),
                graceDays,
                Bool(s, "due_soon"),
                Int(s, "days_left"),
                Bool(s, "locks_licence"));
        }

        // The answer is rejected unless cloud_allowed is a real boolean, so a missing or string
        // value never grants or denies cloud access by default.
        if (!body.TryGetProperty("cloud_allowed", out var allowedElement)
            || allowedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new FormatException("cloud_allowed");
        }

        // Without an edition string, the presence of a subscription decides it: "cloud" with one,
        // "offline" without.
        var edition = Text(body, "edition") ?? (subscription is null ? "offline" : "cloud");
        var cloudAllowed = allowedElement.ValueKind == JsonValueKind.True;

        // O destino de renovação só é aceite como URL absoluta HTTPS.
        var renewUrl = Text(body, "renew_url");

        // The renewal link is kept only when non-empty, absolute and HTTPS; otherwise RenewUrl is
        // null, so plain HTTP or relative links never reach the UI.
        return new CloudPlanAnswer(
            edition,
            cloudAllowed,
            Bool(body, "sync_enabled"),
            subscription,
            renewUrl is { Length: > 0 }
                && Uri.TryCreate(renewUrl, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                ? renewUrl
                : null,
            SyncState.ParseTime(Text(body, "server_time")),
            readAt);
    }

    /// <summary>
    /// Non-string values, including numbers and null, read as absent.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Anything but JSON true, including missing, null or "true" as text, reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Numbers with fractions or outside the Int32 range read as absent.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : null;
}
