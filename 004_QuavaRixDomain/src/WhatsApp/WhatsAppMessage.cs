/*
 * Carries one stored WhatsApp message as an immutable record that From fills from a database row,
 * with non-nullable text fields read through TextOrEmpty and nullable ones through Text.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.WhatsApp;

public sealed record WhatsAppMessage(
    string Uuid,
    string Event,
    string? DocTable,
    long? DocId,
    string? DocNumber,
    string? PartyTable,
    long? PartyId,
    string ToNumber,
    string? ToName,
    decimal? Amount,
    string Status,
    string? Detail,
    int Tries,
    string? WaId,
    string CreatedAt,
    string? SentAt,
    string? DeliveredAt,
    string? ReadAt)
{
    /// <summary>
    /// Arguments are positional, so their order must match the record's parameters exactly; tries
    /// falls back to 0.
    /// </summary>
    internal static WhatsAppMessage From(DbRow r) =>
        new(r.TextOrEmpty("uuid"), r.TextOrEmpty("event"), r.Text("doc_table"), r.NullableLong("doc_id"),
            r.Text("doc_number"), r.Text("party_table"), r.NullableLong("party_id"), r.TextOrEmpty("to_number"),
            r.Text("to_name"), r.NullableDec("amount"), r.TextOrEmpty("status"), r.Text("detail"),
            r.Int("tries", 0), r.Text("wa_id"), r.TextOrEmpty("created_at"), r.Text("sent_at"),
            r.Text("delivered_at"), r.Text("read_at"));
}
