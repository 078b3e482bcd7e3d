using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// The queue as it is kept on disk: the rows, the numbered results POS reads back, the agent's event
/// cursor, when the last message went and the delivery policy.
/// </summary>
public sealed record WhatsAppQueueFile
{
    [JsonPropertyName("items")]        public List<WhatsAppQueueItem> Items { get; init; } = [];
    [JsonPropertyName("results")]      public List<WhatsAppResult> Results { get; init; } = [];
    [JsonPropertyName("last_seq")]     public long LastSeq { get; init; }
    [JsonPropertyName("agent_events")] public long AgentEvents { get; init; }
    [JsonPropertyName("last_send")]    public DateTimeOffset? LastSend { get; init; }
    [JsonPropertyName("policy")]       public WhatsAppPolicy Policy { get; init; } = new();
}

/// <summary>One message: waiting, then sent, failed or cancelled.</summary>
public sealed record WhatsAppQueueItem
{
    [JsonPropertyName("id")]        public string Id { get; init; } = "";
    [JsonPropertyName("to")]        public string To { get; init; } = "";
    [JsonPropertyName("text")]      public string Text { get; init; } = "";
    [JsonPropertyName("kind")]      public string Kind { get; init; } = "text";
    /// <summary>The file's name in the outgoing folder, or null for a text.</summary>
    [JsonPropertyName("file")]      public string? File { get; init; }
    /// <summary>The name the customer sees.</summary>
    [JsonPropertyName("file_name")] public string? FileName { get; init; }
    [JsonPropertyName("state")]     public string State { get; init; } = "waiting";
    [JsonPropertyName("tries")]     public int Tries { get; init; }
    [JsonPropertyName("detail")]    public string? Detail { get; init; }
    [JsonPropertyName("wa_id")]     public string? WaId { get; init; }
    [JsonPropertyName("queued_at")] public DateTimeOffset QueuedAt { get; init; }
    [JsonPropertyName("next_at")]   public DateTimeOffset NextAt { get; init; }
    [JsonPropertyName("done_at")]   public DateTimeOffset? DoneAt { get; init; }
}

/// <summary>
/// One numbered result: a row's new state, a receipt from the phone, or a customer's stop/start reply.
/// </summary>
public sealed record WhatsAppResult
{
    [JsonPropertyName("seq")]     public long Seq { get; init; }
    [JsonPropertyName("kind")]    public string Kind { get; init; } = "";
    [JsonPropertyName("id")]      public string? Id { get; init; }
    [JsonPropertyName("state")]   public string? State { get; init; }
    [JsonPropertyName("detail")]  public string? Detail { get; init; }
    [JsonPropertyName("wa_id")]   public string? WaId { get; init; }
    [JsonPropertyName("tries")]   public int Tries { get; init; }
    [JsonPropertyName("receipt")] public string? Receipt { get; init; }
    [JsonPropertyName("number")]  public string? Number { get; init; }
    [JsonPropertyName("name")]    public string? Name { get; init; }
    [JsonPropertyName("text")]    public string? Text { get; init; }
    [JsonPropertyName("at")]      public DateTimeOffset At { get; init; }
}

/// <summary>A message handed to the agent. The agent's JSON is camelCase.</summary>
public sealed record AgentMessage
{
    [JsonPropertyName("to")]       public string To { get; init; } = "";
    [JsonPropertyName("text")]     public string? Text { get; init; }
    /// <summary>A file in the outgoing folder the agent shares with the service.</summary>
    [JsonPropertyName("file")]     public string? File { get; init; }
    [JsonPropertyName("kind")]     public string? Kind { get; init; }
    [JsonPropertyName("fileName")] public string? FileName { get; init; }
    [JsonPropertyName("mimeType")] public string? MimeType { get; init; }
}

/// <summary>What the agent saw: a receipt for a sent message, or an incoming message.</summary>
public sealed record AgentEvent
{
    [JsonPropertyName("seq")]    public long Seq { get; init; }
    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("at")]     public long At { get; init; }
    [JsonPropertyName("type")]   public string Type { get; init; } = "";
    [JsonPropertyName("id")]     public string? Id { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("from")]   public string? From { get; init; }
    [JsonPropertyName("name")]   public string? Name { get; init; }
    [JsonPropertyName("text")]   public string? Text { get; init; }
    [JsonPropertyName("me")]     public string? Me { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
}

/// <summary>The agent's events after a cursor, and its newest sequence number.</summary>
public sealed record AgentEvents
{
    [JsonPropertyName("events")] public List<AgentEvent> Events { get; init; } = [];
    [JsonPropertyName("last")]   public long Last { get; init; }
}

/// <summary>Body of a number check: is this number on WhatsApp.</summary>
public sealed record AgentNumberCheck
{
    [JsonPropertyName("phone")] public string Phone { get; init; } = string.Empty;
}
