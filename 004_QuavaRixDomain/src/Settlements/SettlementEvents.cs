namespace QuavaRix.Domain.Settlements;

/// <summary>
/// The one definition of a settlement's event payload, appended to the outbox when a settlement
/// is posted or cancelled.
/// </summary>
public static class PartySettlementEvents
{
	public const string Posted = "party_settlement.posted";
	public const string Cancelled = "party_settlement.cancelled";
	public const string Aggregate = "party_settlement";

	/// <summary>
	/// The altered rows. The settlement is the header, the two ledger rows are the customer side
	/// and the supplier side, followed by the parties involved and the sales and purchases the
	/// settlement was applied to.
	/// </summary>
	public static object Payload(QuavaRix.Data.DbSession session, SettlementWrite write, string? reason = null)
	{
		ArgumentNullException.ThrowIfNull(write);
		// The settlement row is assumed to exist in this session; the customer and supplier ids
		// are read from the stored row rather than from the write.
		var record = QuavaRix.Domain.Ledger.RowSnapshots.Of(session, PartySettlement.Table, write.SettlementId)!;
		// Direct casts throw if the snapshot holds these columns as anything other than long.
		var customerId = (long)record["customer_id"];
		var supplierId = (long)record["supplier_id"];
		// The ledger rows are taken in customer then supplier order, matching the header's two
		// sides.
		return new
		{
			record,
			reason,
			ledger = QuavaRix.Domain.Ledger.RowSnapshots.Ledger(session, write.Move.OnCustomer.LedgerId, write.Move.OnSupplier.LedgerId),
			parties = Parties(session, customerId, supplierId),
			sales = write.Move.Sales
				.Select(a => new
				{
					sale = QuavaRix.Domain.Ledger.RowSnapshots.Of(session, "sales", a.SaleId),
					applied = a.Applied,
					balanceBefore = a.BalanceBefore,
					paidBefore = a.PaidBefore
				})
				.ToList(),
			purchases = write.Move.Purchases
				.Select(p => new
				{
					purchase = QuavaRix.Domain.Ledger.RowSnapshots.Of(session, "purchases", p.PurchaseId),
					applied = p.Applied
				})
				.ToList()
		};
	}

	internal static void AppendPosted(QuavaRix.Data.DbSession session, SettlementWrite write)
	{
		// Keyed by the settlement's uuid, so posted and cancelled events for one settlement share
		// an aggregate id.
		QuavaRix.Data.Outbox.Append(session, Posted, Aggregate, write.SettlementUuid, Payload(session, write));
	}

	internal static void AppendCancelled(QuavaRix.Data.DbSession session, SettlementWrite write, string reason)
	{
		// Same payload shape as posting, with the cancellation reason filled in instead of null.
		QuavaRix.Data.Outbox.Append(session, Cancelled, Aggregate, write.SettlementUuid, Payload(session, write, reason));
	}

	/// <summary>
	/// Both parties of the settlement, plus each counterpart they are linked to. A party is named
	/// only when its row exists.
	/// </summary>
	private static List<object> Parties(QuavaRix.Data.DbSession session, long customerId, long supplierId)
	{
		// Order is customer, its linked supplier, the supplier, its linked customer, then its
		// linked shop.
		var keys = new List<(string Table, long Id)> { ("customers", customerId) };
		if (QuavaRix.Domain.Parties.PartyBalance.LinkedSupplierOf(session, customerId) is { } linkedToCustomer)
			keys.Add(("suppliers", linkedToCustomer));
		keys.Add(("suppliers", supplierId));
		if (QuavaRix.Domain.Parties.PartyBalance.LinkedCustomerOf(session, supplierId) is { } linkedToSupplier)
			keys.Add(("customers", linkedToSupplier));
		if (QuavaRix.Domain.Parties.PartyBalance.LinkedShopOf(session, supplierId) is { } linkedToShop)
			keys.Add(("shops", linkedToShop));
		// Distinct drops a party listed twice, such as a supplier that is also the customer's
		// linked supplier; keys whose row snapshot is missing are dropped.
		return keys
			.Distinct()
			.Select(k => QuavaRix.Domain.Ledger.RowSnapshots.Of(session, k.Table, k.Id) is { } row
				? (object)new { table = k.Table, row }
				: null)
			.OfType<object>()
			.ToList();
	}
}

/// <summary>
/// One purchase a settlement reached: how much it applied, and its balance and paid total after.
/// </summary>
public sealed record PurchaseSettled(
	long PurchaseId,
	decimal Applied,
	decimal BalanceAfter,
	decimal PaidAfter);
