using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Reports;

/// <summary>The executive summary &mdash; UX-AUTH F10.</summary>
/// <remarks>
/// <para>
/// The shape is the legacy dashboardView.js money numbers &mdash; the KPIs, the monthly chart,
/// the leaderboard, the two alert lists &mdash; with operators still present made permanent
/// (<see cref="TopSellingTitle"/>).
/// </para>
/// <para>
/// Built here, not in the host: the API's dashboard action and the desktop summary screen need
/// the same numbers, and the legacy put them in one place too (<c>readDashboardData</c>).
/// </para>
/// </remarks>
/// <param name="Row1">The headline money row, with the bookings and recovery tiles at its end.</param>
/// <param name="Row2">The inventory/supplier row.</param>
/// <param name="Expiry">ZOOM-14: that the legacy card never shows its count is the visible symptom.</param>
public sealed record DashboardView(
    string Title, string Subtitle,
    IReadOnlyList<KpiTile> Row1, IReadOnlyList<KpiTile> Row2,
    MonthlyChart Chart,
    string TopSellingTitle, IReadOnlyList<TopSellerRow> TopSelling, string? TopSellingEmpty,
    AlertCard LowStock, AlertCard Expiry)
{
	/// <summary>The title under a running query &mdash; so a slow read screens differently from an empty dashboard.</summary>
	public const string LoadingLabel = "Loading dashboard";

	/// <summary>
	/// now supplies the subtitle date, the chart's year and month, and the expiry check, so one
	/// call builds a single consistent snapshot.
	/// </summary>
	public static DashboardView For(
		DashboardData d, DateTime now, bool mask, Func<AppAction, bool> can,
		UnliftedBookings bookings, QuavaRix.Domain.Recovery.PromiseCounts? promises,
		string symbol = "Rs.")
	{
		// Only d and can are checked. bookings is matched by pattern, and a null promises is the
		// loading state, not an error.
		ArgumentNullException.ThrowIfNull(d);
		ArgumentNullException.ThrowIfNull(can);
		// The first four tiles read only today's figures, while Pending Recovery shows the full
		// receivable balance.
		var today = d.DailyStats;

		var row1 = new List<KpiTile>
		{
			Kpi("Today's Sales",    today.TotalSales, $"{today.TotalInvoices} invoices", "success", AppAction.ViewReports, "reports"),
			Kpi("Cash Sales",       today.CashSales,  "Today cash", "primary"),
			Kpi("Credit Sales",     today.CreditSales, "Today credit", "warning"),
			Kpi("Pending Recovery", d.TotalReceivable, "Total pending", "danger", AppAction.ManageCustomers, "customers"),
		};
		// A fifth tile only when there are un-lifted bookings (PROM-02).
		if (bookings is { Bookings: > 0 } u)
			row1.Add(Count("Un-lifted Bookings", u.Bookings.ToString(System.Globalization.CultureInfo.InvariantCulture),
				u.OldestDays > 0 ? $"Oldest {u.OldestDays} days" : $"{Core.LegacyFormatters.Qty(u.Quantity)} to collect",
				u.OldestDays > 45 ? "warning" : "info", AppAction.ManageBookings, "bookings"));

		// A sixth tile under the same shape: shell:badge's count, the thing that says you have a
		// sheet to make (PROM-05). A row of six is intended — LayoutWhen keys on Any, not a floor.
		var promisesTile = promises is { } pc
			? Count("Today's Recovery", (pc.DueToday + pc.Overdue).ToString(System.Globalization.CultureInfo.InvariantCulture),
				pc.Overdue > 0 ? $"{pc.DueToday} due, {pc.Overdue} passed" : pc.DueToday > 0 ? $"{pc.DueToday} promised today" : "No dates today",
				pc.Overdue > 0 ? "danger" : "success", AppAction.CollectRecovery, "duePromises")
			: new("Today's Recovery", "—", "Loading", "textLight", false, null, null, false);
		// The recovery tile is always added, so row one has five or six tiles. With null promises
		// it shows a dash and "Loading", with no action, route or link, rather than reading as
		// zero.
		row1.Add(promisesTile);

		// The Low Stock and Expiry Alerts tiles show the full list counts, the same numbers as the
		// card pills below, even though each card lists no more than six rows.
		var row2 = new List<KpiTile>
		{
			Kpi("Stock Value",      d.StockValue, "Total inventory", "info", AppAction.ViewInventory, "inventory"),
			Kpi("Supplier Payable", d.TotalPayable, "Total payable", "secondary", AppAction.ManageSuppliers, "suppliers"),
			Count("Low Stock", d.LowStock.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "Need reorder", "warning", AppAction.ViewInventory, "inventory"),
			Count("Expiry Alerts", d.Expiring.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "Expiring soon", "danger", AppAction.ViewInventory, "inventory"),
		};

		// Both the leaderboard rows and the "No sales data yet" text depend on this list, so an
		// empty result swaps the table for the message.
		var top = TopSellerRow.ForDashboard(d.TopSelling);

		return new DashboardView(
			"Dashboard",
			"Today, " + ReportText.Date(now),
			row1, row2,
			MonthlyChart.From(d.MonthlySales, now.Year, now.Month),
			"Top Selling Products", top,
			top.Count == 0 ? "No sales data yet" : null,
			LowStockCard(d.LowStock),
			ExpiryCard(d.Expiring, now));

		// Every money tile goes through ReportText.CurrencyOr with the mask flag, so a masked
		// dashboard hides all amounts the same way. A tile is clickable only when it names an
		// action and can approves it; a tile without an action is never clickable.
		KpiTile Kpi(string title, decimal value, string subtitle, string tone, AppAction? need = null, string? route = null)
			=> new(title, ReportText.CurrencyOr(value, mask, symbol), subtitle, tone, IsMoney: true, need, route, need is { } a && can(a));

		// ZOOM-14 in one place: the count is the card's, not the label's.
		KpiTile Count(string title, string value, string subtitle, string tone, AppAction? need = null, string? route = null)
			=> new(title, value, subtitle, tone, IsMoney: false, need, route, need is { } a && can(a));
	}

	/// <summary>The low-stock list &mdash; empty-stateful (there is always news to tell).</summary>
	public static AlertCard LowStockCard(IReadOnlyList<Product> items)
		=> Card("Low Stock Alert", "All products are well stocked!", items,
			p => new AlertRow(p.Id, p.Name, $"{AlertQty(Core.Dec.ToReal(p.Quantity))} {p.UnitType}", p.IsOutOfStock));

	/// <summary>
	/// Expiry rows show the parsed expiry date, or "N/A" when ReportText.Parse yields null, so an
	/// unparseable date still lists the product. The row flag comes from IsExpired at the given
	/// now, not from the system clock.
	/// </summary>
	public static AlertCard ExpiryCard(IReadOnlyList<Product> items, DateTime now)
		=> Card("Expiry Alerts", "No products expiring soon!", items,
			p => new AlertRow(p.Id, p.Name, ReportText.Parse(p.ExpiryDate) is { } exp ? ReportText.Date(exp) : "N/A", p.IsExpired(now)));

	/// <summary>
	/// CountPill and EmptyText are never both set: a non-empty list gets "N items" with the full
	/// count and no empty text, and an empty one gets only the empty text. Rows always holds at
	/// most six, whatever the count says.
	/// </summary>
	private static AlertCard Card(string title, string emptyText, IReadOnlyList<Product> items, Func<Product, AlertRow> row)
		=> new(title,
			// No count pill on an empty list: an empty count badge reads as "nothing here", not
			// as "reload".
			items.Count > 0 ? $"{items.Count} items" : null,
			items.Count == 0 ? emptyText : null,
			// Six rows and stop. The *list* is the only thing with a ceiling; the count pill,
			// above, is the whole count (ZOOM-14).
			[.. items.Take(6).Select(row)]);

	/// <summary>Whole stock shows without a decimal point (expiryAlert.js: <c>items.map(p => p.quantity).join(', ')</c>).</summary>
	public static string AlertQty(double q) => q == Math.Truncate(q) ? ((long)q).ToString(System.Globalization.CultureInfo.InvariantCulture) : ReportText.Fixed(q, 1);
}

/// <summary>An <c>AlertList</c> (dashboardView.js) with caller-supplied rows &mdash;
/// the dashboard needs empty-stateful tables, which the count-triggered report card is not.</summary>
public sealed record AlertCard(string Title, string? CountPill, string? EmptyText, IReadOnlyList<AlertRow> Rows);

/// <summary>The master-data inspector's card &mdash; the client's <c>CreateMasterDataInspectorCard</c>,
/// but the click is data: <c>Index</c> names the <em>tab</em> to open (<see cref="MasterData.ProductsView"/>),
/// not a sidebar button. <c>OfficialName</c> is the Official column's value on the card.</summary>
public sealed record InspectorCard(int Index, string Title, string Subtitle, string Color, string Icon, string OfficialName);
