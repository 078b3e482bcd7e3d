/*
 * Defines the WhatsApp settings, a queue file of messages to send, view models for pairing and
 * message status, and the bodies exchanged with an agent. The settings, the queue file and several
 * agent types are listed in the UpdateJson context, and the queue file holds its entries in one
 * list. None declare JSON names, so properties are written under their declared names.
 */
using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// UseFileSystemData, MetadataOnly and LookupOnly start true; the other flags start false and the
/// strings empty.
/// </summary>
public sealed class WhatsAppSettings
{
    public string PhoneNumber        { get; set; } = "";
    public bool   UseFileSystemData  { get; set; } = true;
    public string CompanyName        { get; set; } = "";
    public string PhoneNumberId      { get; set; } = "";
    public bool   WhatsAppPaired     { get; set; }
    public bool   WhatsAppSuspended  { get; set; }
    public string CompanyPhoneNumber { get; set; } = "";
    public string CustomsDescription { get; set; } = "";
    public string CustomsLine2       { get; set; } = "";
    public string CustomsWoodOrigin  { get; set; } = "";
    public string ShippingLine       { get; set; } = "";
    public string ShippingPickup     { get; set; } = "";
    public bool   MetadataOnly       { get; set; } = true;
    public bool   LookupOnly         { get; set; } = true;
    /// <summary>
    /// Semicolon-separated KEY=VALUES entries with comma-separated values; an entry may have no
    /// values, as HEALTH_CERT= does, and the list ends with a semicolon.
    /// </summary>
    public string DependentSpecs     { get; set; } = "EXW=CMR,CMR_PROFORMA;CI=EUR1;CMR_PROFORMA=CMR,CMR_PROFORMA;EUR1=EUR1;HEALTH_CERT=;";
    public bool   WhatsAppUseContactName { get; set; }
    public bool   WhatsAppTransBorderEnabled { get; set; }
}

public sealed class WhatsAppQueueFile
{
    /// <summary>
    /// Starts as an empty list, so a file without Items gives no entries rather than null.
    /// </summary>
    public List<WhatsAppQueueEntry> Items { get; set; } = [];
}

public sealed class WhatsAppQueueEntry
{
    /// <summary>
    /// Every field is nullable; nothing here requires a phone or message to be set.
    /// </summary>
    public string? Mail    { get; set; }
    public string? Phone   { get; set; }
    public string? Id      { get; set; }
    public string? Message { get; set; }
    public string? Kind    { get; set; }
}

public sealed class WhatsAppView
{
    public WhatsAppPairingView? Pairing { get; set; }
    public WhatsAppMessageView? Message { get; set; }
    public string? Error { get; set; }
}

public sealed class WhatsAppPairingView
{
    /// <summary>
    /// Times such as CodeNotBefore and QrExpiresAt are kept as strings and not parsed here.
    /// </summary>
    public string? Code              { get; set; }
    public string? CodeNotBefore     { get; set; }
    public string? QrPayload         { get; set; }
    public string? QrExpiresAt       { get; set; }
    public string? PhoneNumber       { get; set; }
    public string? LastError         { get; set; }
}

public sealed class WhatsAppMessageView
{
    public string? RecipientName { get; set; }
    public string? Detail        { get; set; }
    public string? UpdatedAt     { get; set; }
    public string? LastError     { get; set; }
    public int?    StatusCode    { get; set; }
    public string? Description   { get; set; }
}

public sealed class AgentSendRequest
{
    public string? Mail     { get; set; }
    public string? Phone    { get; set; }
    public string? Id       { get; set; }
    public string? Message  { get; set; }
}

public sealed class AgentSent
{
    /// <summary>
    /// Nullable, so an absent value stays distinct from false.
    /// </summary>
    public bool?   Sent          { get; set; }
    public string? RecipientName { get; set; }
}

public sealed class AgentError
{
    /// <summary>
    /// Every field is nullable, so an error can carry any subset of text, status code and flag.
    /// </summary>
    public string?              Error        { get; set; }
    public string?              Description  { get; set; }
    public string?              LastError    { get; set; }
    public int?                 StatusCode   { get; set; }
    public bool?                NoSupportAgent { get; set; }
}

public sealed class AgentCode
{
    public string? Code             { get; set; }
    public string? NotBefore        { get; set; }
    public string? QrPayload        { get; set; }
    public string? SessionExpiresAt { get; set; }
    public string? PhoneNumber      { get; set; }
    public string? PairedStatus     { get; set; }
    public string? LastError        { get; set; }
}

public sealed class AgentPairRequest
{
    public string?              Phone            { get; set; }
    public string?              Mail             { get; set; }
    public string?              CurrentStatus    { get; set; }
    public string?              CurrentPhone     { get; set; }
    /// <summary>
    /// Nests the full local settings object in the request.
    /// </summary>
    public WhatsAppSettings?    LocalSettings    { get; set; }
}

public sealed class AgentNumberCheck
{
    public string? Phone { get; set; }
    public string? Mail  { get; set; }
}

public sealed class AgentEvents
{
    /// <summary>
    /// Empty array by default, so an absent events list reads as none; NextCursor defaults to 0.
    /// </summary>
    public AgentMessage[] Events     { get; set; } = [];
    public int            NextCursor { get; set; }
}
