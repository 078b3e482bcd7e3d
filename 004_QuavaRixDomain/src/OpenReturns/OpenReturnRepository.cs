using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>Read and write sales returns entered without a finalized bill (the goods returns screen) — by default the retail copy, or, given a wholesale book, the dealer counter's (OpenReturnBook.Retail / OpenReturnBook.Wholesale).</summary>
public static class OpenReturnRepository
{
	public const string ReferenceType = "open_return";
	public const string RefundCategory = "Sale Return Refund";

	/// <summary>The past returns still listed — newest first (the retail copy's table, OpenReturnBook.Table).</summary>
	public static IReadOnlyList<OpenReturn> List(DbSession session, int limit = 200)
	{
		return List(session, OpenReturnBook.Retail, limit);
	}

	/// <summary>The parked list of one book's copy of open_returns, newest first.</summary>
	public static IReadOnlyList<OpenReturn> List(DbSession session, OpenReturnBook book, int limit = 200)
	{
		ArgumentNullException.ThrowIfNull(book);
		// A book whose table has not been created yet lists as empty instead of failing the query.
		return session.TableExists(book.Table)
			? session.Query(
				  "SELECT * FROM " + book.Table
				  + " ORDER BY created_at DESC NULLS LAST, return_number DESC NULLS LAST LIMIT @limit",
				  new { limit })
				  .Select(r => OpenReturn.FromRow(r, book))
				  .ToList()
			: new List<OpenReturn>();
	}

	/// <summary>The parked return with this uuid — the retail copy's table (OpenReturnBook.Table).</summary>
	public static OpenReturn? Get(DbSession session, string uuid)
	{
		return Get(session, OpenReturnBook.Retail, uuid);
	}

	/// <summary>The parked return with this uuid in the given book's copy of open_returns.</summary>
	public static OpenReturn? Get(DbSession session, OpenReturnBook book, string uuid)
	{
		ArgumentNullException.ThrowIfNull(book);
		// As with List, a missing table means no return exists rather than an error.
		if (!session.TableExists(book.Table)) return null;
		DbRow? row = session.QuerySingleOrDefault(
			"SELECT * FROM " + book.Table + " WHERE uuid = @uuid", new { uuid });
		return row is null ? null : OpenReturn.FromRow(row, book);
	}

	/// <summary>The default rate entry shows for this product: what it last sold for to that shop/customer per base unit (falling back to the product's sale price — or, for a wholesale book, its wholesale price), with the bill it came from (null for that fallback).</summary>
	public static DefaultRate DefaultRateFor(DbSession session, long? customerId, long productId)
	{
		return DefaultRateFor(session, OpenReturnBook.Retail, customerId, productId);
	}

	/// <summary>Default rate in the book's party world: the latest non-deleted bill of the book that sold the product to that party (for a wholesale book, bills to suppliers never count); with no such bill, the product's sale price — or, for a wholesale book, its wholesale cash price.</summary>
	public static DefaultRate DefaultRateFor(DbSession session, OpenReturnBook book, long? customerId, long productId)
	{
		ArgumentNullException.ThrowIfNull(book);
		// On the wholesale side a bill's party may be a supplier; those bills are left out so a
		// purchase price never becomes the suggested return rate.
		string wholesaleFilter = book.IsWholesale
			? " AND (s.party_type IS NULL OR s.party_type <> 'supplier')"
			: "";

		// A walk-in has no past bills to search, so it goes straight to the product's price.
		if (customerId is { } customer)
		{
			DbRow? last = session.QuerySingleOrDefault($"""
				SELECT si.*, s.invoice_number AS bill_invoice, s.sale_date AS bill_date
				FROM {book.BillItemsTable} si
				JOIN {book.BillsTable} s ON s.id = si.{book.BillItemParent}
				WHERE s.{book.BillPartyColumn} = @customer AND si.product_id = @productId AND s.status != 'Deleted'{wholesaleFilter}
				ORDER BY s.sale_date DESC NULLS LAST, si.id DESC
				LIMIT 1
				""", new { customer, productId });
			if (last is not null)
			{
				SaleItem line = SaleItem.FromRow(last, book.BillItemParent);
				// A line's discount can exceed its price, so the rate is floored at zero; a loose
				// line was sold per kg, so it is scaled up to the bag: 120 - 20 = 100 per kg at 50
				// kg a bag gives 5000.
				decimal rate = Math.Max(0m, line.SalePrice - line.Discount)
					* (line.IsLoose ? line.LooseKgPerBag!.Value : 1m);
				// Rounded to paise with halves going away from zero, so 12.345 shows as 12.35.
				return new DefaultRate(
					Math.Round(rate, 2, MidpointRounding.AwayFromZero),
					RateSource.LastSale,
					last.Text("bill_invoice"),
					LegacyDates.TryParse(last.Text("bill_date")));
			}
		}

		Product? product = ProductRepository.Find(session, productId);
		// An unknown product yields a zero rate rather than an error, so the entry screen still
		// opens.
		return book.IsWholesale
			? new DefaultRate(
				product is null ? 0m : PosCart.PriceFor(product, "Cash", CartScope.Wholesale),
				RateSource.WholesalePrice,
				null,
				null)
			: new DefaultRate(product?.SalePrice ?? 0m, RateSource.SalePrice, null, null);
	}

	/// <summary>The product's active batches — the entry line picks one (the batch this return puts the stock BACK into, not a stock check: a return adds stock). Newest first. `expired` marks a dated batch already past its expiry.</summary>
	public static IReadOnlyList<ReturnBatch> Batches(DbSession session, long productId)
	{
		return Batches(session, productId, BranchStock.Filter(session, "id"));
	}

	private static List<ReturnBatch> Batches(DbSession session, long productId, string branchFilter)
	{
		DateOnly today = session.Database.Clock.Today;
		List<DbRow> rows = session.Query((
			"SELECT id, batch_number, expiry_date, quantity, purchase_price FROM product_batches\n"
			+ "WHERE product_id = @productId AND is_active = 1" + branchFilter + "\n"
			+ "ORDER BY id DESC"), new { productId });
		return rows.Select(r =>
		{
			string? expiryIso = r.Text("expiry_date");
			// A batch without a readable expiry date is never marked expired.
			bool expired = LegacyDates.TryParse(expiryIso) is { } expiry
				&& ExpiryRule.IsExpired(DateOnly.FromDateTime(expiry), today);
			// An unnamed batch is labelled DEFAULT, the same label Restock uses for a picked
			// batch.
			return new ReturnBatch(r.Long("id"), r.Text("batch_number") ?? "DEFAULT", expiryIso,
				r.Dec("quantity"), r.Dec("purchase_price"), expired);
		}).ToList();
	}

	/// <summary>The batch a return line restocks into when none was picked — the first non-expired batch of the list, if any (otherwise the caller mints one).</summary>
	public static ReturnBatch? DefaultBatch(IReadOnlyList<ReturnBatch>? batches)
	{
		if (batches is null) return null;
		// Batches come newest first, so this is the newest batch that has not expired; when every
		// batch is expired the result is null.
		foreach (ReturnBatch b in batches) if (!b.IsExpired) return b;
		return null;
	}

	// MARK: - Save

	/// <summary>Record a return made without a bill in the retail copy of open_returns: its lines stored as a JSON snapshot, the goods put back on the shelf when wanted, a cash refund recorded as an expense, or a khata refund credited to the customer's balance, each with its ledger row.</summary>
	public static OpenReturn InsertWithin(DbSession session, OpenReturnDraft draft, string number, long userId)
	{
		return InsertWithin(session, OpenReturnBook.Retail, draft, number, userId);
	}

	/// <summary>InsertWithin against one book's copy and party world — a wholesale return's customer_id is a shop id; its stock and ledger behavior is the same as retail's.</summary>
	public static OpenReturn InsertWithin(DbSession session, OpenReturnBook book, OpenReturnDraft draft, string number, long userId)
	{
		ArgumentNullException.ThrowIfNull(book);
		ArgumentNullException.ThrowIfNull(draft);
		// Validation runs before the table is ensured or any row is written, so a refused draft
		// leaves the database untouched.
		OpenReturnRules.Check(draft, book);
		if (book.IsWholesale) V2Schema.EnsureWholesaleOpenReturns(session);
		else V2Schema.EnsureOpenReturns(session);
		IClock clock = session.Database.Clock;
		string now = LegacyDates.ToIso(clock.LocalNow);
		string reason = draft.Reason.Trim();
		string? customerName = null;
		if (draft.CustomerId is { } customerId)
		{
			// Re-read the name the picker captured — it may have been edited since.
			customerName = session.Scalar(
				$"SELECT {book.PartyTableName} FROM {book.PartyTable} WHERE id = @customerId",
				new { customerId }) as string;
			// A party deleted since it was picked stops the save before any stock or money moves.
			if (customerName is null)
			{
				throw new DomainException("open_return_customer_gone",
					book.IsWholesale
						? "This shop is no longer in the shop list."
						: "This customer is no longer in the shop's customers.");
			}
		}

		var lines = new List<OpenReturnLine>();
		foreach (OpenReturnLineDraft line in draft.Lines)
		{
			Product product = ProductRepository.Find(session, line.ProductId)
				?? throw new DomainException("open_return_product_gone",
					(line.ProductName ?? "A product") + " is no longer in the shop's products.");
			long? batchId = null;
			string? batchNumber = null;
			bool fresh = false;
			// Without restock, lines keep a null batch and Fresh stays false, and cancel later
			// skips the stock reversal.
			if (draft.Restock)
			{
				(batchId, batchNumber, fresh) = Restock(session, book, product, line, number, clock, now, userId);
			}
			lines.Add(new OpenReturnLine(
				product.Id, product.Name, product.UnitType, line.Quantity, line.Rate,
				line.Total, batchId, batchNumber, product.PurchasePrice, fresh));
		}

		decimal total = lines.Sum(l => l.Total);
		// What the restocked goods cost at their purchase price.
		decimal cost = draft.Restock
			? lines.Sum(l => Math.Round(l.Quantity * l.Cost, 2, MidpointRounding.AwayFromZero))
			: 0m;
		decimal? balanceAfter = null;
		long? expenseId = null;
		string suffix = reason.Length == 0 ? "" : " — " + reason;
		if (draft.Mode == "Cash")
		{
			// A zero total writes no expense, so ExpenseId stays null; cancel only searches by
			// note when the total is above zero.
			if (total > 0m)
			{
				expenseId = session.Insert(
					"INSERT INTO expenses (category, description, amount, payment_mode, expense_date, notes, reference_id, reference_type, created_by, created_at)\n"
					+ "VALUES (@category, @description, @amount, 'Cash', @now, @notes, NULL, @referenceType, @userId, @now)",
					new
					{
						category = RefundCategory,
						description = "Refund to " + (customerName ?? "walk-in customer") + " — no bill",
						amount = Dec.ToReal(total),
						now,
						notes = "Return " + number + " (no bill)" + suffix,
						referenceType = book.ReferenceType,
						userId,
					});
				// Registers the new expense row's identity right after the insert.
				RowIdentity.For(session, "expenses", expenseId.Value);
			}
			// The cash left the drawer, so the customer's khata stays as it was; the ledger only notes the refund.
			if (draft.CustomerId is { } cid)
			{
				decimal before = PartyBalance.BalanceFor(session, book.PartyEntity, cid);
				balanceAfter = before;
				LedgerPosting.Insert(session, new LedgerRow(
					book.PartyEntity, cid, book.LedgerType, 0, before,
					$"Return {number} without a bill (cash refund Rs. {DartText.ToStringAsFixed(total, 0)}){suffix}",
					now, now, null, book.ReferenceType, userId));
			}
		}
		else
		{
			// Refusal guarantees that a non-cash mode has a party, so the Value here cannot fail.
			// The negative delta credits the party: a balance of 500 with a 200 return becomes
			// 300.
			BalanceMove move = PartyBalance.ApplyDelta(session, book.PartyEntity, draft.CustomerId!.Value, -total, now);
			LedgerPosting.Insert(session, new LedgerRow(
				move.Type, move.Id, book.LedgerType, move.Amount, move.BalanceAfter,
				$"Return {number} without a bill{suffix}", now, now, null, book.ReferenceType, userId));
			balanceAfter = move.BalanceAfter;
		}

		var stored = new OpenReturn(
			Uuid: Guid.NewGuid().ToString(),
			Number: number,
			Date: now,
			CustomerId: draft.CustomerId,
			CustomerName: customerName,
			Total: total,
			CostReturned: cost,
			Mode: draft.Mode,
			Restock: draft.Restock,
			Reason: reason,
			Lines: lines,
			BalanceAfter: balanceAfter,
			ExpenseId: expenseId,
			CreatedBy: userId) { Book = book };
		// The lines are stored as a JSON snapshot of name, rate, cost and batch, so cancel can
		// reverse them even if the product changes later.
		session.Execute(
			"INSERT INTO " + book.Table + " (uuid, return_number, return_date, " + book.PartyIdColumn + ", " + book.PartyNameColumn + ", total, cost_returned,\n"
			+ "  refund_mode, restock, reason, lines, balance_after, expense_id, created_by, created_at)\n"
			+ "VALUES (@Uuid, @Number, @Date, @CustomerId, @CustomerName, @total, @cost, @Mode, @restock, @Reason, @lines, @balance,\n"
			+ "  @ExpenseId, @CreatedBy, @Date)",
			new
			{
				stored.Uuid,
				stored.Number,
				stored.Date,
				stored.CustomerId,
				stored.CustomerName,
				total = Dec.ToReal(total),
				cost = Dec.ToReal(cost),
				stored.Mode,
				restock = draft.Restock ? 1 : 0,
				stored.Reason,
				lines = OpenReturnLines.ToJson(lines),
				balance = balanceAfter is { } b ? (double?)Dec.ToReal(b) : null,
				stored.ExpenseId,
				stored.CreatedBy,
			});
		return stored;
	}

	/// <summary>Put one line's goods back on the shelf: into the picked batch (refused when it is gone, inactive, out of this branch or another product's), else into the first non-expired batch on the shelf, else into a new return batch; then the product's stock is recomputed and the movement recorded.</summary>
	private static (long BatchId, string Label, bool Fresh) Restock(
		DbSession session, OpenReturnBook book, Product product, OpenReturnLineDraft line,
		string number, IClock clock, string now, long userId)
	{
		long id;
		string label;
		bool fresh = false;
		if (line.BatchId is { } picked)
		{
			DbRow? batch = session.QuerySingleOrDefault(
				"SELECT id, product_id, batch_number FROM product_batches WHERE id = @picked AND is_active = 1"
				+ BranchStock.WriteFilter(session, "id"),
				new { picked });
			// Picking another product's batch is refused here, so a return never restocks stock
			// under the wrong product.
			if (batch is null || batch.Long("product_id") != product.Id)
			{
				throw new DomainException("open_return_batch_gone",
					product.Name + ": that batch is no longer in stock here. Pick another batch.");
			}
			StockAllocator.AddToActiveBatch(session, picked, line.Quantity, now);
			id = picked;
			label = batch.Text("batch_number") ?? "DEFAULT";
		}
		else
		{
			// Uses the write filter rather than the read filter, so the fallback batch is one this
			// branch may write to.
			ReturnBatch? onShelf = DefaultBatch(Batches(session, product.Id, BranchStock.WriteFilter(session, "id")));
			if (onShelf is not null)
			{
				StockAllocator.AddToActiveBatch(session, onShelf.Id, line.Quantity, now);
				id = onShelf.Id;
				label = onShelf.BatchNumber;
			}
			else
			{
				// With no usable batch, a new one is minted at the product's current purchase
				// price and marked fresh on the line.
				label = ReturnNumbers.ReturnBatchLabel(clock);
				id = ProductBatchRepository.Insert(session, new NewProductBatch
				{
					ProductId = product.Id,
					BatchNumber = label,
					Quantity = line.Quantity,
					PurchasePrice = product.PurchasePrice,
					UnitType = product.UnitType,
					Notes = "Return " + number + " (no bill)",
				}, now);
				fresh = true;
			}
		}

		// The cached stock is recomputed after the batch changes, so the movement row records the
		// new total.
		decimal after = StockCache.Recompute(session, product.Id, now);
		StockMovements.Record(session, new NewStockMovement(
			product.Id,
			id,
			book.MovementType,
			line.Quantity,
			after,
			null,
			book.ReferenceType,
			"Return without bill: " + number,
			userId,
			now));
		return (id, label, fresh);
	}

	// MARK: - Cancel

	/// <summary>Cancel (delete) a retail return made without a bill and put the business back the way the return found it: the restocked goods come out of their batches again — refused before anything is undone when a line's batch is unknown or its stock has already been sold again — and the refund is reversed the same way it came (the cash expense deleted, or the khata credit taken back) as long as the customer is still known.</summary>
	public static OpenReturn? CancelWithin(DbSession session, string uuid, long userId)
	{
		return CancelWithin(session, OpenReturnBook.Retail, uuid, userId);
	}

	/// <summary>CancelWithin against one book's copy of open_returns.</summary>
	public static OpenReturn? CancelWithin(DbSession session, OpenReturnBook book, string uuid, long userId)
	{
		ArgumentNullException.ThrowIfNull(book);
		OpenReturn? ret = Get(session, book, uuid);
		if (ret is null) return null;
		string now = LegacyDates.ToIso(session.Database.Clock.LocalNow);

		if (ret.Restock)
		{
			// Prove each restocked line can still come back out — every line's own BatchId and its batch still holding what the return put back. A line without a batch can't be tied to this return, and a sold batch can't be taken below zero — either way the whole cancel is refused before any state changes.
			if (ret.Lines.FirstOrDefault(l => l.BatchId is null) is { } untraceable)
			{
				throw new DomainException("return_cancel_untraceable",
					"Cannot cancel this return — the stock of " + untraceable.ProductName
					+ " it restored can no longer be traced to a batch. Adjust stock manually instead.");
			}
			// Lines sharing a batch are summed: two lines of 5 into one batch need 10 still there.
			foreach (IGrouping<long, OpenReturnLine> perBatch in ret.Lines.GroupBy(l => l.BatchId!.Value))
			{
				decimal put = perBatch.Sum(l => l.Quantity);
				decimal available = session.QuerySingleOrDefault(
					"SELECT quantity FROM product_batches WHERE id = @id AND is_active = 1"
					+ BranchStock.WriteFilter(session, "id"), new { id = perBatch.Key })?.Dec("quantity") ?? 0m;
				// A tolerance of 0.001 absorbs decimal rounding in stored quantities, so a batch
				// holding 9.9995 of 10 still passes.
				if (available + 0.001m < put)
				{
					throw new DomainException("return_cancel_sold_again",
						"Cannot cancel this return — " + perBatch.First().ProductName + " have already been sold again " +
						"(only " + DartText.ToStringAsFixed(available, 0) + " of " + DartText.ToStringAsFixed(put, 0) + " left in that batch).");
				}
			}
			foreach (OpenReturnLine line in ret.Lines)
			{
				StockAllocator.AddToActiveBatch(session, line.BatchId!.Value, -line.Quantity, now);
				decimal after = StockCache.Recompute(session, line.ProductId, now);
				StockMovements.Record(session, new NewStockMovement(
					line.ProductId,
					line.BatchId,
					"Sale Return Cancelled",
					-line.Quantity,
					after,
					null,
					book.ReferenceType,
					"Reversal: return " + ret.Number + " cancelled",
					userId,
					now));
			}
		}

		// A party deleted since the save gets no balance change or ledger row, but its cash
		// expense is still removed.
		bool customerLocallyKnown = ret.CustomerId is { } cid0
			&& session.Scalar("SELECT 1 FROM " + book.PartyTable + " WHERE id = @cid", new { cid = cid0 }) is not null;
		if (ret.IsCash)
		{
			// The note fallback runs only when there was no expense id or its delete removed
			// nothing, and only if a refund expense was ever written.
			if ((ret.ExpenseId is not { } expenseId
				|| session.Execute(
					"DELETE FROM expenses WHERE id = @expenseId AND reference_type = @referenceType",
					new { expenseId, referenceType = book.ReferenceType }) == 0)
				&& ret.Total > 0m)
			{
				// The refund expense was not found by its id: remove it by this return's own note,
				// limited to this book's reference type.
				string numberShape = "Return " + ret.Number + " (no bill)%";
				// The pattern follows the notes text written at insert, with the reason appended
				// after it, hence the trailing wildcard.
				session.Execute(
					"DELETE FROM expenses WHERE reference_type = @referenceType AND "
					+ session.Dialect.Like("notes", "@pattern"),
					new { referenceType = book.ReferenceType, pattern = numberShape });
			}
			if (customerLocallyKnown)
			{
				decimal balance = PartyBalance.BalanceFor(session, book.PartyEntity, ret.CustomerId!.Value);
				LedgerPosting.Insert(session, new LedgerRow(
					book.PartyEntity, ret.CustomerId!.Value, "Sale Return Cancelled", 0, balance,
					LedgerDescriptions.SaleReturnCashRefundCancelled(ret.Number), now, now, null,
					book.ReferenceType, userId));
			}
		}
		else if (customerLocallyKnown)
		{
			// The positive total takes back the credit the save gave, returning the balance to
			// where it was before the return.
			BalanceMove move = PartyBalance.ApplyDelta(session, book.PartyEntity, ret.CustomerId!.Value, ret.Total, now);
			LedgerPosting.Insert(session, new LedgerRow(
				move.Type, move.Id, "Sale Return Cancelled", move.Amount, move.BalanceAfter,
				LedgerDescriptions.ReturnCancelled(ret.Number), now, now, null, book.ReferenceType, userId));
		}
		// The return row is deleted last, after every reversal has succeeded.
		session.Execute("DELETE FROM " + book.Table + " WHERE uuid = @uuid", new { uuid });
		return ret;
	}
}
