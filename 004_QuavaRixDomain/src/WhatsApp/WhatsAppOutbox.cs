using QuavaRix.Core;
using QuavaRix.Data;
namespace QuavaRix.Domain.WhatsApp;

/// <summary>
/// The <c>v2_whatsapp_outbox</c> queue — one row per <i>(event, party, bill)</i>.
/// <para>
/// The guards of the enqueue:
/// </para>
/// <list type="bullet">
///   <item><description>
///     When the queue table isn't there yet, nothing is queued at all.
///   </description></item>
///   <item><description>
///     A number that isn't a mobile one isn't sent — the row is kept as <c>skipped</c> with
///     the reason.
///   </description></item>
///   <item><description>
///     A party who has replied <c>STOP</c> isn't sent to. The row is kept, as <c>skipped</c>
///     with that reason, so the refusal isn't forgotten.
///   </description></item>
/// </list>
/// What it stores is the normalised mobile number. A number that won't normalise is stored as
/// given (trimmed), so it can be seen and corrected.
/// </summary>
public sealed class WhatsAppOutbox
{
    /// <summary>The queue's table, <c>v2_whatsapp_outbox</c>.</summary>
    public const string Table = "v2_whatsapp_outbox";

    private readonly AgroDatabase database;

    public WhatsAppOutbox(AgroDatabase database) => this.database = database;

    /// <summary>
    /// Queue one message.
    /// </summary>
    /// <param name="session">The transaction the queue is filled in — the bill's, or a save's own.</param>
    /// <param name="kind">One of <see cref="WhatsAppEvents"/>.</param>
    /// <param name="docTable"/><param name="docId"/><param name="docNumber">The bill; the ids are
    /// <c>null</c> for a reminder or a manual message.</param>
    /// <param name="partyTable"/><param name="partyId">The recipient's row.</param>
    /// <param name="rawNumber">As typed, or taken from the party — normalised and checked here.</param>
    /// <param name="name">How the message addresses them.</param>
    /// <param name="amount">The rupee amount when there is one (a bill, a payment); else <c>null</c>.</param>
    /// <param name="createdBy">The signed-in user's id, or <c>null</c>.</param>
    /// <returns>The row's UUID, or <c>null</c> when nothing is queued (no queue table).</returns>
    public static string? Enqueue(DbSession session, string kind, string docTable, long? docId, string docNumber,
        string partyTable, long? partyId, string? rawNumber, string name, decimal? amount, long? createdBy)
    {
        // Without the queue table, nothing is written and no row id comes back; callers must take
        // null as "not queued", never as a failure.
        if (!session.TableExists(Table))
        {
            return null;
        }

        var number = WhatsAppNumbers.Normalise(rawNumber);
        string status;
        string? detail;
        if (number != null)
        {
            // The opt-out check runs on the normalised number, the same form OptOut stores, so a
            // STOP matches however the number was typed.
            if (IsOptedOut(session, number))
            {
                status = "skipped";
                detail = "Replied STOP";
            }
            else
            {
                status = "queued";
                detail = null;
            }
        }
        else
        {
            // A party without a mobile number: the reason is kept, the message isn't sent.
            var why = string.IsNullOrWhiteSpace(rawNumber) ? "No mobile number" : "Not a mobile number: " + rawNumber.Trim();
            // An unusable number still gets a row, so the miss shows in the log instead of
            // vanishing.
            status = "skipped";
            detail = why;
        }

        var now = session.Database.Clock.Now;
        var uuid = Ids.New(now);
        // Every new row starts at zero tries and carries the session's clock time, so a bill and
        // its message share one transaction and one timestamp.
        session.Execute(
            "INSERT INTO v2_whatsapp_outbox (uuid, event, doc_table, doc_id, doc_number, party_table, party_id, to_number, to_name, amount, status, detail,\r\n" +
            "  tries, created_at, created_by)\r\n" +
            "VALUES (@uuid, @kind, @docTable, @docId, @docNumber, @partyTable, @partyId, @number, @name, @amount, @status, @detail, 0, @at, @createdBy)",
            new
            {
                uuid, kind, docTable, docId, docNumber, partyTable, partyId,
                number = number ?? (rawNumber ?? string.Empty).Trim(),
                name, amount = amount.HasValue ? (double?)amount : null, status, detail,
                at = LegacyDates.ToIso(now.LocalDateTime), createdBy,
            });
        return uuid;
    }

    /// <summary>Whether a number is on the opt-out list.</summary>
    public static bool IsOptedOut(DbSession session, string number) =>
        session.TableExists("v2_whatsapp_optouts") &&
        session.Scalar(
            "SELECT 1 FROM v2_whatsapp_optouts WHERE number = @number", new { number }) != null;

    #region ----- the queue in use

    /// <summary>The queued messages, oldest first — the queue's own order.</summary>
    public IReadOnlyList<WhatsAppMessage> Queued(int limit = 20) => database.Read(s =>
        !s.TableExists(Table) ? [] :
        s.Query("SELECT * FROM v2_whatsapp_outbox WHERE status = 'queued' ORDER BY created_at ASC NULLS FIRST, uuid LIMIT @limit",
                new { limit })
            .Select(WhatsAppMessage.From).ToList());

    /// <summary>One message, by UUID.</summary>
    public WhatsAppMessage? Find(string uuid) => database.Read(s =>
    {
        var row = s.QuerySingleOrDefault("SELECT * FROM v2_whatsapp_outbox WHERE uuid = @uuid", new { uuid });
        return row is null ? null : WhatsAppMessage.From(row);
    });

    /// <summary>Mark a message as handed to the browser: <c>queued</c> → <c>handed</c>, the hand-off
    /// time recorded. Only a queued row moves.</summary>
    public void MarkHanded(string uuid) => database.Write(s => s.Execute(
        "UPDATE v2_whatsapp_outbox SET status = 'handed', handed_at = @at, detail = NULL WHERE uuid = @uuid AND status = 'queued'",
        new { uuid, at = Now(s) }));

    /// <summary>Mark a message as failed from the browser (the gateway didn't take it), with the
    /// browser's reason.</summary>
    public void MarkFailed(string uuid, string why) => database.Write(s => s.Execute(
        "UPDATE v2_whatsapp_outbox SET status = 'failed', detail = @why WHERE uuid = @uuid AND status IN ('queued', 'handed')",
        new { uuid, why }));

    /// <summary>Apply the result the browser reported for a message it drove: the status, the
    /// detail and gateway message id that came with it, and the count of tries after this one.
    /// A delivered or read message isn't touched.</summary>
    public void ApplyResult(string uuid, string status, string? detail, string? waId, int tries, DateTimeOffset at) =>
        database.Write(s =>
        {
            var stamp = LegacyDates.ToIso(at.LocalDateTime);
            // Delivered and read rows are never overwritten, so a late browser result can't undo a
            // receipt that came first. A null waId keeps the gateway id already stored.
            s.Execute(
                "UPDATE v2_whatsapp_outbox SET status = @status, detail = @detail, wa_id = COALESCE(@waId, wa_id), tries = @tries,\r\n" +
                "  sent_at = CASE WHEN @status = 'sent' THEN @stamp ELSE sent_at END\r\n" +
                "WHERE uuid = @uuid AND status NOT IN ('delivered', 'read')",
                new { uuid, status, detail, waId, tries, stamp });
        });

    /// <summary>Record one try against a message that stays handed, ready for the next drain.</summary>
    public void ApplyTry(string uuid, int tries, string? detail) => database.Write(s => s.Execute(
        "UPDATE v2_whatsapp_outbox SET tries = @tries, detail = @detail WHERE uuid = @uuid AND status = 'handed'",
        new { uuid, tries, detail }));

    /// <summary>Apply a delivery receipt for the sent message a gateway id names — only a message
    /// still waiting on its receipt moves.</summary>
    public void ApplyReceipt(string waId, string receipt, DateTimeOffset at) => database.Write(s =>
    {
        var stamp = LegacyDates.ToIso(at.LocalDateTime);
        if (receipt == "delivered")
        {
            // A receipt can come before the browser reports "sent", so handed rows move too.
            s.Execute(
                "UPDATE v2_whatsapp_outbox SET status = 'delivered', delivered_at = @stamp WHERE wa_id = @waId AND status IN ('handed', 'sent')",
                new { waId, stamp });
        }
        else if (receipt is "read" or "played")
        {
            // A voice note counts as read once it's played.
            s.Execute(
                "UPDATE v2_whatsapp_outbox SET status = 'read', read_at = @stamp, delivered_at = COALESCE(delivered_at, @stamp)\r\n" +
                "WHERE wa_id = @waId AND status IN ('handed', 'sent', 'delivered')",
                new { waId, stamp });
        }
    });

    #endregion

    #region ----- leaving off, starting again

    /// <summary>Set a party <i>off</i>: their number joins <c>v2_whatsapp_optouts</c>, and any
    /// message still queued for that number is skipped.</summary>
    public void OptOut(string number, string? name, string? text) => database.Write(s =>
    {
        // The number arrives without its leading plus, so one is put back before normalising; a
        // number that won't normalise is ignored here.
        var mobile = WhatsAppNumbers.Normalise("+" + number);
        if (mobile == null || !s.TableExists("v2_whatsapp_optouts"))
        {
            return;
        }

        // The insert runs only when the number is absent, so a repeated STOP keeps the first
        // opt-out time and text.
        if (s.Scalar("SELECT 1 FROM v2_whatsapp_optouts WHERE number = @n", new { n = mobile }) == null)
        {
            // The reply text is cut to its first 200 characters; a null text is stored as null.
            s.Execute(
                "INSERT INTO v2_whatsapp_optouts (number, party_name, text, opted_out_at) VALUES (@n, @name, @text, @at)",
                new { n = mobile, name, text = text is { Length: > 200 } ? text[..200] : text, at = Now(s) });
        }
        // This runs even when the number was already opted out, so a message queued since then is
        // skipped as well. Handed rows are left alone, since the browser may already be sending
        // them.
        s.Execute(
            "UPDATE v2_whatsapp_outbox SET status = 'skipped', detail = 'Replied STOP' WHERE to_number = @n AND status = 'queued'",
            new { n = mobile });
    });

    /// <summary>Take a party off the opt-out list — their next message queues again.
    /// A no-op when they weren't on it.</summary>
    public void OptIn(string number) => database.Write(s =>
    {
        // Same normalisation as OptOut, so an opt-in finds the row the opt-out made.
        var mobile = WhatsAppNumbers.Normalise("+" + number);
        if (mobile != null && s.TableExists("v2_whatsapp_optouts"))
        {
            s.Execute("DELETE FROM v2_whatsapp_optouts WHERE number = @n", new { n = mobile });
        }
    });

    /// <summary>The opt-out list, newest first.</summary>
    public IReadOnlyList<(string Number, string? Name, string At)> OptOuts() => database.Read(s =>
        !s.TableExists("v2_whatsapp_optouts") ? [] :
        s.Query("SELECT * FROM v2_whatsapp_optouts ORDER BY opted_out_at DESC NULLS LAST, number")
            .Select(r => (r.TextOrEmpty("number"), r.Text("party_name"), r.TextOrEmpty("opted_out_at")))
            .ToList());

    /// <summary>Cancel a message — queued or handed alike: it stays in the list, marked
    /// <c>cancelled</c> ("Cancelled"). <c>false</c> when no row went.</summary>
    public bool Cancel(string uuid) => database.Write(s => s.Execute(
        "UPDATE v2_whatsapp_outbox SET status = 'cancelled', detail = 'Cancelled' WHERE uuid = @uuid AND status IN ('queued', 'handed')",
        new { uuid }) > 0);

    /// <summary>
    /// Send a message again: a fresh row with the original's event, bill, party and name, to the
    /// given number, else the party's first usable phone, else the original's number — so a
    /// changed number lands right.
    /// </summary>
    /// <returns>The fresh row's UUID; <c>null</c> when the record no longer exists.</returns>
    public string? Resend(string uuid, string? toNumber = null) => database.Write(s =>
    {
        // Any row can be resent whatever its status, skipped and cancelled included; the original
        // is never changed.
        var original = s.QuerySingleOrDefault("SELECT * FROM v2_whatsapp_outbox WHERE uuid = @uuid", new { uuid });
        if (original is null)
        {
            return null;
        }

        var message = WhatsAppMessage.From(original);
        // The party is looked up only when no number was given and the party table is one of the
        // three known ones; that check keeps the table name built into the SQL to those three
        // names.
        var party = toNumber is not null ||
                    message.PartyTable is not ("customers" or "shops" or "suppliers") || message.PartyId is null
            ? null
            : s.QuerySingleOrDefault("SELECT phone, phone2 FROM " + message.PartyTable + " WHERE id = @partyId",
                new { partyId = message.PartyId.Value });
        // The stored number has no leading plus, so one is added back for Normalise; an empty
        // stored number gives null and the new row is skipped with "No mobile number".
        var number = toNumber
                     ?? new[] { party?.Text("phone"), party?.Text("phone2") }.FirstOrDefault(p => WhatsAppNumbers.Normalise(p) != null)
                     ?? (message.ToNumber.Length > 0 ? "+" + message.ToNumber : null);

        // Enqueue runs its checks again, so a resend to an opted-out number comes back skipped,
        // not queued.
        return Enqueue(s, message.Event, message.DocTable, message.DocId, message.DocNumber,
            message.PartyTable, message.PartyId, number, message.ToName, message.Amount, original.NullableLong("created_by"));
    });

    #endregion

    #region ----- the messages log

    /// <summary>
    /// The messages log for a period — failures and skips too, newest first.
    /// </summary>
    /// <param name="group">A send group ("waiting", "sent", "failed" or "skipped"), or <c>null</c>
    /// for every message.</param>
    /// <param name="search">Matched case-insensitively against the recipient's name, the number,
    /// and the bill's number.</param>
    public IReadOnlyList<WhatsAppMessage> List(DateOnly from, DateOnly to, string? group = null, string? search = null, int limit = 500) =>
        database.Read(s =>
    {
        if (!s.TableExists(Table))
        {
            return [];
        }

        // An unknown group name gives no status filter, the same as null, so every message is
        // listed.
        var statuses = group switch
        {
            "waiting" => "('queued', 'handed')",
            "sent" => "('sent', 'delivered', 'read')",
            "failed" => "('failed')",
            "skipped" => "('skipped', 'cancelled')",
            _ => null,
        };
        // The search is lower-cased and wrapped in wildcards, for example " Ram " becomes "%ram%";
        // to_number is not lower-cased because it holds only digits.
        var like = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim().ToLowerInvariant() + "%";

        // The end date is inclusive: the bound is the day after, compared with "<". So 1 to 3
        // March covers created_at from 1 March up to, not including, 4 March.
        return s.Query(
                $"SELECT * FROM v2_whatsapp_outbox\r\n" +
                $"WHERE created_at >= @from AND created_at < @until {(statuses == null ? "" : "AND status IN " + statuses)}\r\n" +
                $"  {(like == null ? "" : "AND (LOWER(COALESCE(to_name, '')) LIKE @like OR to_number LIKE @like OR LOWER(COALESCE(doc_number, '')) LIKE @like)")}\r\n" +
                "ORDER BY created_at DESC NULLS LAST, uuid DESC LIMIT @limit",
                new { from = LegacyDates.ToDateOnly(from), until = LegacyDates.ToDateOnly(to.AddDays(1)), like, limit })
            .Select(WhatsAppMessage.From).ToList();
    });
    #endregion

    #region ----- the dashboard's figures

    /// <summary>The dashboard's figures over a period — totals by what became of each message, and
    /// the sent ones by event.</summary>
    public WhatsAppStats Stats(DateOnly from, DateOnly to) => database.Read(s =>
    {
        if (!s.TableExists(Table))
        {
            return new WhatsAppStats(0, 0, 0, 0, 0, 0, new Dictionary<string, int>());
        }

        var rows = s.Query(
            "SELECT event, status, COUNT(*) AS n FROM v2_whatsapp_outbox WHERE created_at >= @from AND created_at < @until GROUP BY event, status",
            new { from = LegacyDates.ToDateOnly(from), until = LegacyDates.ToDateOnly(to.AddDays(1)) });

        // The sent count is split by event.
        var byEvent = rows.Where(r => WhatsAppStatuses.IsSent(r.TextOrEmpty("status")))
            .GroupBy(r => r.TextOrEmpty("event")).ToDictionary(g => g.Key, g => g.Sum(r => r.Int("n")), StringComparer.Ordinal);

        // A row group holds one event and status, so summing over a status gathers its count
        // across every event.
        int Count(params string[] statuses) => rows.Where(r => statuses.Contains(r.TextOrEmpty("status"))).Sum(r => r.Int("n"));

        return new WhatsAppStats(
            Sent: Count("sent"),
            Delivered: Count("delivered"),
            Read: Count("read"),
            Waiting: Count("queued", "handed"),
            Failed: Count("failed"),
            Skipped: Count("skipped", "cancelled"),
            SentByEvent: byEvent);
    });

    /// <summary>Messages actually sent per day over the <paramref name="days"/> days ending
    /// <paramref name="to"/> — every day gets a count.</summary>
    public IReadOnlyList<(DateOnly Day, int Sent)> Daily(DateOnly to, int days) => database.Read(s =>
    {
        // The window ends on "to" and counts back: days = 7 with "to" on the 10th starts on the
        // 4th.
        var from = to.AddDays(1 - days);
        // The day key is the first ten characters of the ISO created_at, which must match
        // LegacyDates.ToDateOnly's output for the lookup below to hit.
        var counts = !s.TableExists(Table) ? new Dictionary<string, int>(StringComparer.Ordinal) :
            s.Query(
                "SELECT SUBSTR(created_at, 1, 10) AS day, COUNT(*) AS n FROM v2_whatsapp_outbox WHERE created_at >= @from AND created_at < @until AND status IN ('sent', 'delivered', 'read') GROUP BY SUBSTR(created_at, 1, 10)",
                new { from = LegacyDates.ToDateOnly(from), until = LegacyDates.ToDateOnly(to.AddDays(1)) })
                .ToDictionary(r => r.TextOrEmpty("day"), r => r.Int("n"), StringComparer.Ordinal);
        // Days with no sends come out as zero, so the list always holds exactly "days" entries,
        // oldest first.
        return Enumerable.Range(0, days).Select(i => from.AddDays(i))
            .Select(d => (d, counts.TryGetValue(LegacyDates.ToDateOnly(d), out var n) ? n : 0)).ToList();
    });

    #endregion

    private static string Now(DbSession s) => LegacyDates.ToIso(s.Database.Clock.Now.LocalDateTime);
}
