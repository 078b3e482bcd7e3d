using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// Payment reminders, queued only while the reminder rule is switched on. A customer who has just been
/// reminded is not queued again until the configured number of days has passed.
/// </summary>
public static class WhatsAppReminders
{
    /// <summary>
    /// How many whole days a customer's latest recovery or payment is in the past, by the configured clock.
    /// A customer with no recovery or payment counts from their earliest ledger entry; one with no ledger
    /// entry at all is 0 days due.
    /// </summary>
    public static int DaysDue(DbSession session, long customerId, DateTimeOffset now)
    {
        var last = session.Scalar(
            "SELECT MAX(transaction_date) FROM ledgers WHERE entity_type = 'customer' AND entity_id = @customerId AND transaction_type IN ('Recovery', 'Payment')",
            new { customerId }) as string
                   ?? session.Scalar("SELECT MIN(transaction_date) FROM ledgers WHERE entity_type = 'customer' AND entity_id = @customerId",
                       new { customerId }) as string;
        // No ledger entry at all, or an unreadable date, counts as 0 days due.
        if (LegacyDates.TryParse(last) is not { } date) return 0;
        // Compares calendar days only, and a future-dated entry gives 0 rather than a negative
        // count. Example: last payment on the 3rd, today the 10th, gives 7.
        return Math.Max(0, (now.LocalDateTime.Date - date.Date).Days);
    }

    /// <summary>
    /// Queue a reminder for every active customer owing at least the minimum, due long enough and not already
    /// reminded recently. Returns how many were added.
    /// </summary>
    public static int Queue(AgroDatabase database) => database.Write(session =>
    {
        var rules = WhatsAppRules.Read(session);
        var rule = rules.For("reminder");
        if (!rules.Enabled || !rule.On || !session.TableExists("v2_whatsapp_outbox")) return 0;

        var now = session.Database.Clock.Now;
        // The window includes today. Example: with ReminderEveryDays 7 and today the 10th, since
        // is the 4th, so a reminder queued on the 4th still blocks one today.
        var since = LegacyDates.ToIso(now.LocalDateTime.Date.AddDays(-(rules.ReminderEveryDays - 1)));
        var owing = session.Query(
            @"SELECT c.id, c.name, c.phone, c.phone2, c.balance FROM customers c
WHERE c.is_active = 1 AND c.balance >= @min
  AND NOT EXISTS (SELECT 1 FROM v2_whatsapp_outbox o WHERE o.event = 'reminder' AND o.party_table = 'customers' AND o.party_id = c.id
                  AND o.created_at >= @since AND o.status NOT IN ('cancelled'))
ORDER BY c.id",
            new { min = (double)Math.Max(decimal.One, rules.ReminderMinAmount), since });

        var count = 0;
        foreach (var row in owing)
        {
            var id = row.Long("id");
            if (DaysDue(session, id, now) < rules.ReminderAfterDays) continue;
            // Unlike a bill, a reminder needs a number WhatsApp accepts; a customer with none is
            // skipped, not queued with a bad number.
            if (new[] { row.Text("phone"), row.Text("phone2") }.FirstOrDefault(n => WhatsAppNumbers.Normalise(n) is not null) is not { } number) continue;
            WhatsAppOutbox.Enqueue(session, "reminder", null, null, null, "customers", id,
                number, row.Text("name"), row.Dec("balance"), null);
            count++;
        }
        return count;
    });
}
