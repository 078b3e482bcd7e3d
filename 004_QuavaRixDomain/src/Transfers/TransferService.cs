/*
 * Runs a branch-to-branch stock transfer through draft, in transit, then received or cancelled,
 * with each public method checking rights first and then doing its work inside one database.Write
 * callback. The private *Within helpers hold the steps, so SaveAndSend can chain WriteDraft and
 * SendWithin in the same session. Each step reloads the transfer, checks its status and that the
 * acting branch is the sender or receiver, then writes batches, the stock cache and stock
 * movements. The transfer's status strings ('draft', 'in_transit', 'received', 'cancelled') are
 * the state machine the Require checks enforce. The Laptop mode hands calling back to an
 * ITransferCloud instead of touching local stock.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Sync;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Transfers;

/// <summary>
/// Branch-to-branch stock transfers: a draft is saved, sent, then received or cancelled.
///
/// Sending takes the stock out of the sending branch's batches at once and numbers the
/// transfer; receiving puts what was counted into the receiving branch's batches at the cost
/// the sender's batch carried. A draft can be discarded; a transfer in transit can be called
/// back by the sender, which returns its stock to the source batches.
/// </summary>
public sealed class TransferService
{
    /// <summary>
    /// The database every public method opens its Read or Write session on; the static helpers only
    /// see the session passed to them.
    /// </summary>
    private readonly AgroDatabase database;

    /// <summary>
    /// Picks the CallBack path: Laptop goes through the cloud, anything else writes locally.
    /// </summary>
    private readonly TransferSite site;

    /// <summary>
    /// Only CallBack uses this, and only in the Laptop mode; null there means calling back is
    /// refused as if offline.
    /// </summary>
    private readonly ITransferCloud? cloud;

    /// <summary>The note that marks a called-back transfer.</summary>
    public const string CalledBackNote = "Cancelled — returned to source";

    /// <param name="site">Where the store lives (<see cref="TransferSite.Pc"/> by default).</param>
    /// <param name="cloud">How the Laptop mode calls a transfer in transit back; see <see cref="ITransferCloud"/>.</param>
    public TransferService(AgroDatabase database, TransferSite site = TransferSite.Pc, ITransferCloud? cloud = null)
    {
        this.database = database;
        this.site = site;
        this.cloud = cloud;
    }

    /// <summary>Where the store doing the work lives — the screen here, the laptop in <see cref="TransferSite.Laptop"/>.</summary>
    public TransferSite Site => site;

    /// <summary>
    /// Saves a transfer as a draft; no stock moves yet.
    /// <paramref name="draftId"/> saves onto an existing draft instead of starting a new one, so a
    /// draft stays the one thing being edited.
    /// </summary>
    public Transfer SaveDraft(UserAccount user, BranchRights rights, long toBranch, IReadOnlyList<TransferLine> lines, string? notes = null, long? draftId = null)
    {
        ArgumentNullException.ThrowIfNull(rights);
        // Rights are checked before the write session opens, so a refused user causes no database
        // work.
        rights.Require(user, BranchAction.SendTransfers);
        return database.Write(s =>
        {
            // A draft keeps a NULL transfer_no; the number is assigned only when it is sent.
            long transferId = TransferService.WriteDraft(s, user.Id, toBranch, lines, notes, draftId);
            TransferEvents.Append(s, "transfer.saved", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    /// <summary>Sends a draft: its stock leaves the sending branch at once.</summary>
    public Transfer Send(UserAccount user, BranchRights rights, long transferId)
    {
        ArgumentNullException.ThrowIfNull(rights);
        rights.Require(user, BranchAction.SendTransfers);
        return database.Write(s =>
        {
            TransferService.SendWithin(s, user.Id, transferId);
            TransferEvents.Append(s, "transfer.sent", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    /// <summary>Saves a transfer and sends it in one go — v1's "save as in transit".</summary>
    public Transfer SaveAndSend(UserAccount user, BranchRights rights, long toBranch, IReadOnlyList<TransferLine> lines, string? notes = null, long? draftId = null)
    {
        ArgumentNullException.ThrowIfNull(rights);
        rights.Require(user, BranchAction.SendTransfers);
        return database.Write(s =>
        {
            // Both steps run in the same Write callback, and only "transfer.sent" is appended; no
            // "transfer.saved" event is written for this path.
            long transferId = TransferService.WriteDraft(s, user.Id, toBranch, lines, notes, draftId);
            TransferService.SendWithin(s, user.Id, transferId);
            TransferEvents.Append(s, "transfer.sent", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    /// <summary>
    /// Confirms a transfer has arrived, optionally with what was actually counted. Puts the
    /// stock into the receiving branch's batches and records 'Transfer In' movements at the cost
    /// the sender's batch carried.
    /// </summary>
    public Transfer Receive(UserAccount user, BranchRights rights, long transferId, IReadOnlyList<ReceiveLine>? lines = null, string? notes = null)
    {
        ArgumentNullException.ThrowIfNull(rights);
        rights.Require(user, BranchAction.ReceiveTransfers);
        return database.Write(s =>
        {
            // A null lines list becomes empty, which ReceiveWithin reads as every item arriving in
            // full (qty_received = qty_sent).
            TransferService.ReceiveWithin(s, user.Id, transferId, lines ?? Array.Empty<ReceiveLine>(), notes);
            TransferEvents.Append(s, "transfer.received", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    /// <summary>
    /// Cancels a draft before it is sent. The stock never moved, so the transfer is simply
    /// cancelled. Use <see cref="CallBack"/> once it is in transit.
    /// </summary>
    public Transfer Discard(UserAccount user, BranchRights rights, long transferId, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(rights);
        rights.Require(user, BranchAction.SendTransfers);
        return database.Write(s =>
        {
            Transfer transfer = TransferService.Load(s, transferId);
            long here = BranchStock.ActingBranch(s);
            // Only a draft can be discarded; no stock has left its batches yet, so closing the row
            // is the whole job.
            TransferService.RequireStep(transfer, "draft");
            TransferService.RequireSender(transfer, here);
            TransferService.Close(s, transfer.Id, user.Id, note);
            TransferEvents.Append(s, "transfer.cancelled", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    /// <summary>
    /// Calls sent stock back: returns it to its source batches and closes the transfer as
    /// cancelled. Only from the sending branch, and only while the transfer is in transit.
    /// In the Laptop mode it is done through the cloud, which must be online, and nothing is
    /// returned.
    /// </summary>
    public Transfer? CallBack(UserAccount user, BranchRights rights, long transferId, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(rights);
        ArgumentNullException.ThrowIfNull(user);
        rights.Require(user, BranchAction.SendTransfers);
        if (site == TransferSite.Laptop)
        {
            // The status and sender checks run in a read session first, so a wrong step or branch
            // is refused before the cloud is asked.
            long here = database.Read(s =>
            {
                Transfer transfer = TransferService.Load(s, transferId);
                long branchId = BranchStock.ActingBranch(s);
                TransferService.RequireStep(transfer, "in_transit");
                TransferService.RequireSender(transfer, branchId);
                return branchId;
            });
            ITransferCloud? cloud = this.cloud;
            // A missing cloud and an offline cloud get the same refusal.
            if (cloud is null || !cloud.IsOnline)
            {
                throw TransferRules.Refuse("transfer_call_back_online", "Calling a transfer back needs the internet: it is done through QuavaRix Cloud, so the other branch cannot receive it at the same moment. Connect to the internet and try again.");
            }
            // Nothing is written locally and no event is appended here; the method returns null to
            // show the work went to the cloud.
            this.cloud!.CallBack(transferId, here, user.Id, note);
            return null;
        }
        return database.Write(s =>
        {
            TransferService.CallBackWithin(s, user.Id, transferId, note);
            TransferEvents.Append(s, "transfer.cancelled", transferId);
            return TransferRepository.Find(s, transferId)!;
        });
    }

    // --- Sending.

    private static long WriteDraft(DbSession s, long userId, long toBranch, IReadOnlyList<TransferLine>? lines, string? notes, long? draftId)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // The acting branch is the sender; every row this method writes belongs to it.
        long here = BranchStock.ActingBranch(s);
        // The checks run in this order: one-branch shop, same branch, unknown branch, inactive
        // branch, then the lines.
        if (BranchContext.BranchCount(s) <= 1)
        {
            throw TransferRules.Refuse("transfer_one_branch", "This shop has one branch, so there is nowhere to send stock. Branches come with the Cloud plans that have them.");
        }
        if (toBranch == here)
        {
            throw TransferRules.Refuse("transfer_same_branch", "Choose a different destination.");
        }
        BranchInfo destination = BranchStore.Find(s, toBranch) ?? throw new UnknownBranchException(toBranch);
        if (!destination.IsActive)
        {
            throw TransferRules.Refuse("transfer_branch_closed", TransferRules.BranchClosed(destination.Name));
        }

        // Null entries are dropped before the at-least-one check, so a list holding only nulls is
        // refused as empty.
        List<TransferLine> usable = lines.Where(l => l is not null).ToList();
        if (usable.Count == 0)
        {
            throw TransferRules.Refuse("transfer_no_lines", "Add at least one item.");
        }
        foreach (TransferLine line in usable)
        {
            // A missing product fails the whole save before anything is written, as does any
            // quantity of zero or less.
            string name = TransferService.ProductName(s, line.ProductId) ?? throw new DomainException("product_not_found", "Product not found", null);
            if (line.Quantity <= Decimal.Zero)
            {
                throw TransferRules.Refuse("transfer_quantity", TransferRules.QuantityAboveZero(name));
            }
        }

        string now = LegacyDates.ToIso(s.Database.Clock.LocalNow);
        long transferId;
        if (draftId is long existing)
        {
            // Saving onto an existing draft requires it to still be a draft of this branch;
            // otherwise a sent or foreign transfer could be rewritten.
            Transfer current = TransferService.Load(s, existing);
            TransferService.RequireStep(current, "draft");
            TransferService.RequireSender(current, here);
            s.Execute("UPDATE v2_transfers SET to_branch = @toBranch, notes = @notes, updated_at = @now WHERE id = @existing", new { toBranch, notes = TransferService.Clean(notes), now, existing });
            // The old lines are deleted and the new list is inserted below, so the draft ends up
            // holding exactly the lines passed in.
            s.Execute("DELETE FROM v2_transfer_items WHERE transfer_id = @existing", new { existing });
            transferId = existing;
        }
        else
        {
            // transfer_no stays NULL until SendWithin numbers the transfer.
            transferId = s.Insert("INSERT INTO v2_transfers (transfer_no, from_branch, to_branch, status, notes, created_by, created_at, updated_at)\r\nVALUES (NULL, @here, @toBranch, 'draft', @notes, @userId, @now, @now)", new { here, toBranch, notes = TransferService.Clean(notes), userId, now });
            BranchStock.EnsureOwned(s, "v2_transfers", transferId);
        }
        foreach (TransferLine line in usable)
        {
            // unit_cost is 0 and batch details are empty here; SendWithin fills them from the
            // batches actually taken.
            long itemId = s.Insert("INSERT INTO v2_transfer_items (transfer_id, product_id, from_batch_id, unit_cost, qty_sent)\r\nVALUES (@id, @ProductId, @BatchId, 0, @q)", new { id = transferId, line.ProductId, line.BatchId, q = Dec.ToReal(line.Quantity) });
            BranchStock.EnsureOwned(s, "v2_transfer_items", itemId);
        }
        return transferId;
    }

    private static void SendWithin(DbSession s, long userId, long transferId)
    {
        Transfer transfer = TransferService.Load(s, transferId);
        long here = BranchStock.ActingBranch(s);
        TransferService.RequireStep(transfer, "draft");
        TransferService.RequireSender(transfer, here);
        if (transfer.Items.Count == 0)
        {
            throw TransferRules.Refuse("transfer_no_lines", "Add at least one item.");
        }
        // Unlike WriteDraft, a destination that can no longer be found does not stop the send;
        // only a found, inactive one does.
        BranchInfo? destination = BranchStore.Find(s, transfer.ToBranch);
        if (destination is not null && !destination.IsActive)
        {
            throw TransferRules.Refuse("transfer_branch_closed", TransferRules.BranchClosed(destination.Name));
        }

        string now = LegacyDates.ToIso(s.Database.Clock.LocalNow);
        // The number is taken once per send, before any stock moves, and is used in every movement
        // note and stored on the transfer at the end.
        string number = TransferNumbering.Next(s, here);
        foreach (TransferItem item in transfer.Items)
        {
            string name = TransferService.ProductName(s, item.ProductId) ?? throw new DomainException("product_not_found", "Product not found", null);
            // The allocator may split the quantity over several batches; item.FromBatchId is
            // passed along as the batch the line asked for.
            Deduction deduction = StockAllocator.Deduct(s, item.ProductId, name, item.QtySent, item.FromBatchId, now);
            // One 'Transfer Out' movement per line, for the whole quantity as a negative figure,
            // with the product's new total after the deduction.
            StockMovements.Record(s, new NewStockMovement(item.ProductId, deduction.BatchId, "Transfer Out", -item.QtySent, deduction.NewTotal, ReferenceId: transferId, ReferenceType: "transfer", Notes: "Transfer " + number + " to " + transfer.ToBranchName, CreatedBy: userId, CreatedAt: now));

            // The first batch taken fills the existing line; each further batch gets a line of its own.
            bool first = true;
            // Example: a line of 10 taken as 6 from batch A and 4 from batch B ends as the
            // original line rewritten to A with 6, plus a new line for B with 4. Each line then
            // carries its batch's cost, so receipt and call-back can price it.
            foreach (BatchAllocation allocation in deduction.Allocations)
            {
                // The batch number, expiry, cost, unit and pack are copied onto the line so the
                // receiving branch can rebuild a matching batch.
                DbRow batch = s.QuerySingleOrDefault("SELECT batch_number, expiry_date, purchase_price, unit_type, pack_size FROM product_batches WHERE id = @id", new { id = allocation.BatchId });
                var outValues = new { itemId = item.Id, transferId, productId = item.ProductId, batchId = allocation.BatchId, number = batch.Text("batch_number"), expiry = batch.Text("expiry_date"), cost = Dec.ToReal(batch.Dec("purchase_price")), unit = batch.Text("unit_type"), pack = batch.Text("pack_size"), q = Dec.ToReal(allocation.Qty) };
                if (first)
                {
                    s.Execute("UPDATE v2_transfer_items SET from_batch_id = @batchId, batch_number = @number, expiry_date = @expiry, unit_cost = @cost,\r\n  unit_type = @unit, pack_size = @pack, qty_sent = @q\r\n WHERE id = @itemId", outValues);
                    first = false;
                }
                else
                {
                    long extra = s.Insert("INSERT INTO v2_transfer_items (transfer_id, product_id, from_batch_id, batch_number, expiry_date, unit_cost, unit_type, pack_size, qty_sent)\r\nVALUES (@transferId, @ProductId, @batchId, @number, @expiry, @cost, @unit, @pack, @q)", outValues);
                    BranchStock.EnsureOwned(s, "v2_transfer_items", extra);
                }
            }
        }

        // The status moves to in_transit only after every line has been deducted and rewritten.
        s.Execute("UPDATE v2_transfers SET status = 'in_transit', transfer_no = @number, sent_by = @userId, sent_at = @now, updated_at = @now WHERE id = @transferId", new { number, userId, now, transferId });
    }

    // --- Receipt.

    private static void ReceiveWithin(DbSession s, long userId, long transferId, IReadOnlyList<ReceiveLine> lines, string? notes)
    {
        Transfer transfer = TransferService.Load(s, transferId);
        long here = BranchStock.ActingBranch(s);
        TransferService.RequireStep(transfer, "in_transit");
        // Only the receiving branch may receive; the sender cannot.
        if (transfer.ToBranch != here)
        {
            throw TransferRules.Refuse("transfer_wrong_receiver", "Switch to the receiving branch to receive this transfer.");
        }

        // Validation runs over every line before any write, so one bad line leaves all stock
        // untouched. If an item id appears twice, the later line wins.
        Dictionary<long, ReceiveLine> byItem = new Dictionary<long, ReceiveLine>();
        foreach (ReceiveLine line in lines)
        {
            // A line naming an item outside this transfer is refused rather than ignored.
            if (transfer.Items.All(i => i.Id != line.ItemId))
            {
                throw new DomainException("transfer_quantity", "One of those lines is not part of this transfer. Open the transfer again and receive it.", null);
            }
            byItem[line.ItemId] = line;
        }
        foreach (TransferItem item in transfer.Items)
        {
            // An item with no counted line is taken as received in full.
            decimal received = byItem!.TryGetValue(item.Id, out ReceiveLine? counted) ? counted.Received : item.QtySent;
            if (received < Decimal.Zero)
            {
                throw TransferRules.Refuse("transfer_quantity", TransferRules.BelowZero(item.ProductName));
            }
            // A tolerance of 0.001 absorbs rounding: with 5 sent, 5.0005 is accepted but 5.002 is
            // refused.
            if (received > item.QtySent + 0.001m)
            {
                throw TransferRules.Refuse("transfer_quantity", TransferRules.MoreThanSent(item.ProductName, item.QtySent));
            }
        }

        string now = LegacyDates.ToIso(s.Database.Clock.LocalNow);
        foreach (TransferItem item in transfer.Items)
        {
            ReceiveLine? counted = byItem!.GetValueOrDefault(item.Id);
            decimal received = counted?.Received ?? item.QtySent;
            long? batchId = null;
            // A received quantity of zero writes no batch and no movement; the line is still
            // updated with 0 and a NULL to_batch_id.
            if (received > Decimal.Zero)
            {
                batchId = TransferService.IntoBatch(s, item, received, "Transfer " + transfer.Number, now);
                // The cache is recomputed before the movement is recorded so the movement carries
                // the product's new total.
                decimal cached = StockCache.Recompute(s, item.ProductId, now);
                StockMovements.Record(s, new NewStockMovement(item.ProductId, batchId, "Transfer In", received, cached, ReferenceId: transferId, ReferenceType: "transfer", Notes: "Transfer " + transfer.Number + " from " + transfer.FromBranchName, CreatedBy: userId, CreatedAt: now));
            }
            // The discrepancy note is stored per line, with blank text saved as NULL.
            s.Execute("UPDATE v2_transfer_items SET qty_received = @q, to_batch_id = @toBatch, discrepancy_note = @note WHERE id = @id", new { q = Dec.ToReal(received), toBatch = batchId, note = TransferService.Clean(counted?.Note), id = item.Id });
        }

        s.Execute("UPDATE v2_transfers SET status = 'received', received_by = @userId, received_at = @now, received_notes = @notes, updated_at = @now WHERE id = @transferId", new { userId, now, notes = TransferService.Clean(notes), transferId });
    }

    // --- Calling back.

    private static void CallBackWithin(DbSession s, long userId, long transferId, string? note)
    {
        Transfer transfer = TransferService.Load(s, transferId);
        long here = BranchStock.ActingBranch(s);
        // Call-back is allowed only in transit and only from the sender; a received transfer's
        // stock cannot be pulled back this way.
        TransferService.RequireStep(transfer, "in_transit");
        TransferService.RequireSender(transfer, here);

        string now = LegacyDates.ToIso(s.Database.Clock.LocalNow);
        foreach (TransferItem item in transfer.Items)
        {
            // The stock goes back to the batch it came from if AddToActiveBatch accepts it;
            // otherwise it goes into a matching or new batch via IntoBatch. The full qty_sent is
            // returned, since nothing was received.
            long batchId = item.FromBatchId is { } origin && StockAllocator.AddToActiveBatch(s, origin, item.QtySent, now)
                ? origin
                : TransferService.IntoBatch(s, item, item.QtySent, "Returned from transfer " + transfer.Number, now);
            decimal cachedQty = StockCache.Recompute(s, item.ProductId, now);
            // Returned stock is recorded as a positive 'Transfer In' movement, marked in its note
            // as a call-back.
            StockMovements.Record(s, new NewStockMovement(item.ProductId, batchId, "Transfer In", item.QtySent, cachedQty, ReferenceId: transferId, ReferenceType: "transfer", Notes: "Cancelled — returned to source (transfer " + transfer.Number + ")", CreatedBy: userId, CreatedAt: now));
        }

        // Closing uses the same cancelled status as discarding a draft; the returned stock and the
        // movement note are what tell them apart.
        TransferService.Close(s, transferId, userId, note);
    }

    /// <summary>Puts transferred stock into a batch at a price, adding to a matching active batch where there is one.</summary>
    private static long IntoBatch(DbSession s, TransferItem item, decimal qty, string? notes, string now)
    {
        // A line without a batch number lands in a batch named "BATCH-001".
        string number = (string.IsNullOrEmpty(item.BatchNumber) ? "BATCH-001" : item.BatchNumber!);
        string? expiry = item.ExpiryDate;
        // A batch matches on product, number and expiry, where NULL matches NULL, among active
        // batches inside the write filter. The lowest id wins if several match.
        DbRow existing = s.QuerySingleOrDefault("SELECT id, quantity, purchase_price FROM product_batches\r\n WHERE product_id = @ProductId AND batch_number = @number AND is_active = 1" + BranchStock.WriteFilter(s, "id") + "\r\n   AND (expiry_date = @expiry OR (expiry_date IS NULL AND @expiry IS NULL))\r\n ORDER BY id", new { item.ProductId, number, expiry });
        if (existing is not null)
        {
            decimal oldQty = existing.Dec("quantity");
            decimal value = oldQty + qty;
            // Merging re-prices the batch at the weighted average cost: 10 at 4.00 plus 5 at 7.00
            // gives (40 + 35) / 15 = 5.00. If the new total is zero or less, the line's cost is
            // used instead, avoiding a division by zero.
            decimal combined = value > Decimal.Zero ? (oldQty * existing.Dec("purchase_price") + qty * item.UnitCost) / value : item.UnitCost;
            long id = existing.Long("id");
            s.Execute("UPDATE product_batches SET quantity = @q, purchase_price = @price, updated_at = @now WHERE id = @id", new { q = Dec.ToReal(value), price = Dec.ToReal(combined), now, id });
            return id;
        }

        DateOnly parsed;
        // Only the first ten characters of the expiry are parsed as yyyy-MM-dd, so a value with a
        // time part still parses; anything else leaves the new batch without an expiry. The unit
        // type falls back to "Nos".
        return ProductBatchRepository.Insert(s, new NewProductBatch { ProductId = item.ProductId, BatchNumber = number, ExpiryDate = expiry is not null && DateOnly.TryParseExact(expiry[..Math.Min(10, expiry.Length)], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : null, Quantity = qty, PurchasePrice = item.UnitCost, UnitType = item.UnitType ?? "Nos", PackSize = item.PackSize, Notes = notes }, now);
    }

    // --- Small internals.

    private static void Close(DbSession s, long transferId, long userId, string? note)
    {
        // The note is cleaned, and the time comes from the database clock at the moment of
        // closing.
        s.Execute("UPDATE v2_transfers SET status = 'cancelled', cancelled_by = @userId, cancelled_at = @now, cancel_note = @note, updated_at = @now WHERE id = @transferId", new { userId, now = LegacyDates.ToIso(s.Database.Clock.LocalNow), note = TransferService.Clean(note), transferId });
    }

    private static Transfer Load(DbSession s, long transferId)
    {
        // A transfer deleted or never created is refused with a domain error rather than a null.
        return TransferRepository.Find(s, transferId) ?? throw TransferRules.Refuse("transfer_missing", "That transfer no longer exists.");
    }

    private static void RequireStep(Transfer t, string from)
    {
        // The status must match exactly (ordinal, case-sensitive); any other step is refused as
        // having moved on.
        if (!string.Equals(t.Status, from, StringComparison.Ordinal))
        {
            throw TransferRules.Refuse("transfer_moved_on", "This transfer has moved on and cannot be changed that way.");
        }
    }

    private static void RequireSender(Transfer t, long here)
    {
        if (t.FromBranch != here)
        {
            throw TransferRules.Refuse("transfer_wrong_sender", "Switch to the sending branch to change this transfer.");
        }
    }

    private static string? ProductName(DbSession s, long productId)
    {
        return s.QuerySingleOrDefault("SELECT name FROM products WHERE id = @productId", new { productId })?.Text("name");
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as NULL; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
