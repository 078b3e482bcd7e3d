using System.Text.Json.Nodes;

namespace QuavaRix.Licensing;

/// <summary>
/// One client error to report.
/// </summary>
public sealed record ErrorReport
{
    /// <summary>
    /// Kind, ErrorType and ClientId are the only fields the short text form shows.
    /// </summary>
    public required string Kind { get; init; }

    public required string ErrorType { get; init; }
    /// <summary>
    /// Required, but ToString leaves it out because it may contain sensitive detail.
    /// </summary>
    public required string Message { get; init; }
    /// <summary>
    /// When this is null, ToJson still writes the "stack_trace" key, with a JSON null value. The
    /// same applies to every optional field.
    /// </summary>
    public string? StackTrace { get; init; }

    /// <summary>The screen or view being shown when it happened.</summary>
    public string? Screen { get; init; }

    /// <summary>The action in flight, e.g. a command name.</summary>
    public string? Action { get; init; }

    public string? MachineId { get; init; }
    public string? ShopName { get; init; }
    /// <summary>
    /// These identify the shop and its licence. They are sent in the JSON body but never appear in
    /// ToString, so logging a report keeps them out of the logs.
    /// </summary>
    public string? LicenseKey { get; init; }

    /// <summary>Defaults to <c>agripos</c>.</summary>
    public string? Product { get; init; } = "agripos";

    /// <summary>
    /// Like the shop fields, the user and counter details appear in the JSON body but not in the
    /// short text form.
    /// </summary>
    public string? Username { get; init; }
    public string? CounterName { get; init; }
    public string? CounterRole { get; init; }

    /// <summary>Free-form detail.</summary>
    public JsonObject? Context { get; init; }

    public string? AppVersion { get; init; }
    public string? OsVersion { get; init; }

    /// <summary>Assigned by the caller.</summary>
    public required string OccurredAt { get; init; }

    /// <summary>This installation's identifier, tagging the report.</summary>
    public required string ClientId { get; init; }

    /// <summary>The JSON body sent to the server.</summary>
    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind,
        ["error_type"] = ErrorType,
        ["message"] = Message,
        ["stack_trace"] = StackTrace,
        ["screen"] = Screen,
        ["action"] = Action,
        ["machine_id"] = MachineId,
        ["shop_name"] = ShopName,
        ["license_key"] = LicenseKey,
        ["product"] = Product,
        ["app_version"] = AppVersion,
        ["os_version"] = OsVersion,
        ["username"] = Username,
        ["counter_name"] = CounterName,
        ["counter_role"] = CounterRole,
        ["context"] = Context?.DeepClone(),
        ["occurred_at"] = OccurredAt,
        ["client_id"] = ClientId,
    };

    /// <summary>A short form that leaves out the message, stack trace and identifying fields.</summary>
    public override string ToString() =>
        $"ErrorReport {{ Kind = {Kind}, ErrorType = {ErrorType}, ClientId = {ClientId} }}";
}
