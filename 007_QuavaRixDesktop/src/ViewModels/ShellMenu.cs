using QuavaRix.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// One destination the shell can show. The navigation menu, the palette and the page tabs all
/// read the same list, so a page is defined once and every surface agrees on what it's called.
/// </summary>
public sealed record NavEntry(
    string Route,
    string Label,
    string Icon,
    string? Permission,
    string? FeatureFlag,
    string Section,
    bool Accent = false,
    string? Host = null,
    string? MenuLabel = null);

/// <summary>A section of the menu, in the order its entries appear.</summary>
public sealed record NavSection(string Label, IReadOnlyList<NavEntry> Items);

/// <summary>
/// What the shell can open, and who is allowed to.
///
/// Every entry carries the permission and the module switch it needs, so every surface filters the
/// same way from the same place: an operator doesn't see what they can't do, and turning a module
/// off hides its pages everywhere.
/// </summary>
public static class ShellMenu
{
    public const string Wholesale = "WHOLESALE";
    public const string Inventory = "INVENTORY";
    public const string Contacts = "CONTACTS";
    public const string Finance = "FINANCE";
    /// <summary>
    /// The text is shown as the section heading and compared ordinally when grouping, so two
    /// entries belong together only if these strings match exactly.
    /// </summary>
    public const string Reports = "REPORTS & REGISTERS";
    public const string System = "SYSTEM";

    /// <summary>
    /// The menu the operator navigates, in the order it is shown. Entries with no section form the
    /// unlabelled group at the top.
    /// </summary>
    public static IReadOnlyList<NavEntry> Entries { get; } = new[]
    {
        new NavEntry("dashboard", "Dashboard", "layout-dashboard", null, null, null),
        // ── Billing ──────────────────────────────────────────────────────────────────────────
        new NavEntry("pos", "POS Billing", "store", "sell", null, null, Accent: true),
        new NavEntry("dayBook", "Day Book", "calculator", "closeDay", null, null),
        new NavEntry("dailyRegister", "Daily Register", "book-marked", "viewDailyRegister", null, null),
        new NavEntry("wholesale", "Wholesale Billing", "building-2", "sellWholesale",
            "wholesale_enabled", Wholesale),
        new NavEntry("wholesaleBills", "Wholesale Bills", "file-text", "sellWholesale",
            "wholesale_enabled", Wholesale),
        new NavEntry("shopKhata", "Shop Khata", "book-open", "sellWholesale",
            "wholesale_enabled", Wholesale),
        new NavEntry("sales", "Sale History", "history", "viewSaleHistory", null, null),
        new NavEntry("bookings", "Bookings", "calendar-check", "manageBookings", "bookings_enabled", null),
        // ── Stock ────────────────────────────────────────────────────────────────────────────
        new NavEntry("products", "Products", "package-search", "manageProducts", null, Inventory),
        new NavEntry("inventory", "Inventory", "warehouse", "viewInventory", null, Inventory),
        new NavEntry("pendingStock", "Pending Stock", "package-open", "managePurchases", null, Inventory),
        new NavEntry("purchases", "Purchases", "shopping-cart", "managePurchases", null, Inventory),
        // ── Contacts & ledgers ───────────────────────────────────────────────────────────────
        new NavEntry("suppliers", "Suppliers", "truck", "manageSuppliers", null, Contacts),
        new NavEntry("customers", "Customers", "users", "manageCustomers", null, Contacts),
        new NavEntry("ledger", "Ledger", "book-open", "viewLedger", null, Contacts),
        new NavEntry("supplierLedger", "Supplier Ledger", "book-text", "viewLedger", null, Contacts),
        // ── Cash movements ───────────────────────────────────────────────────────────────────
        new NavEntry("payments", "Payments", "arrow-down-up", "collectRecovery", null, Finance),
        new NavEntry("recovery", "Recovery", "hand-coins", "collectRecovery", null, Finance),
        new NavEntry("duePromises", "Recovery Dates", "calendar-clock", "collectRecovery", null, Finance),
        new NavEntry("partySettlements", "Party Settlement", "arrow-left-right",
            "managePartySettlements", "party_settlements_enabled", Finance),
        new NavEntry("cheques", "Cheque Register", "scroll-text", "manageCheques", "cheque_enabled", Finance),
        new NavEntry("expenses", "Expenses", "receipt", "manageExpenses", null, Finance),
        new NavEntry("banks", "Wallets & Banks", "landmark", "manageBankAccounts", null, Finance),
        // ── Reports & audit ──────────────────────────────────────────────────────────────────
        new NavEntry("reports", "Reports", "bar-chart-3", "viewReports", null, Reports),
        new NavEntry("inspector", "Inspector Mode", "clipboard-list", "viewInspector", null, Reports),
        new NavEntry("itemInspection", "Item Inspection", "search-code", null, null, Reports),
        // ── Settings & system ────────────────────────────────────────────────────────────────
        new NavEntry("backup", "Backup & Restore", "cloud-upload", "manageBackup", null, System),
        new NavEntry("settings", "Settings", "settings-2", "manageSettings", null, System),
        new NavEntry("users", "Users", "user-cog", "manageUsers", null, System, MenuLabel: "Users & Roles"),
        new NavEntry("roles", "Roles & Permissions", "shield-check", "manageUsers", null, System, Host: "users"),
        new NavEntry("auditLog", "Change History", "history", "viewAuditLog", null, System),
    };

    /// <summary>
    /// Further pages, each listed after the menu entry named by its first item.
    /// </summary>
    public static IReadOnlyList<(string Host, NavEntry Child)> V2Entries { get; } = new[]
    {
        ("pendingStock", new NavEntry("transfers", "Transfers", "arrow-right-left", "viewInventory",
            "v2:multi_branch", Inventory)),
        ("payments", new NavEntry("transactions", "Transactions", "list-checks", "viewDailyRegister", null, Finance)),
        ("settings", new NavEntry("urduNames", "Urdu Names", "languages", "manageSettings", null, System,
            Host: "settings")),
        ("settings", new NavEntry("whatsapp", "WhatsApp", "message-circle", "manageSettings", null, System,
            Host: "settings")),
    };

    /// <summary>
    /// Every page, the further pages included — each right after the entry it is listed under.
    /// </summary>
    public static IReadOnlyList<NavEntry> AllEntries { get; } = Entries
        .SelectMany(e => V2Entries.Where(v => v.Host == e.Route).Select(v => v.Child)
            .Prepend(e))
        .ToList();

    /// <summary>One entry by route — further pages included — or null.</summary>
    public static NavEntry? Find(string route) => AllEntries.FirstOrDefault(e => e.Route == route);

    /// <summary>
    /// Whether the operator may open this entry right now. An entry without a permission still needs
    /// a signed-in user.
    ///
    /// `<paramref name="ported"/>` says whether the page is ported; unported pages show only when
    /// <paramref name="showUnported"/> is set.
    /// </summary>
    public static bool IsVisible(NavEntry entry, IShellContext context, bool ported, bool showUnported)
    {
        // With no permission the only rule is a signed-in user; with one, the context alone
        // decides, so a null user is left to Can.
        if (entry.Permission is null ? context.User is null : !context.Can(entry.Permission)) return false;
        // A flag is checked only when set, so an entry with none shows whatever the shop has
        // switched on.
        if (entry.FeatureFlag is not null && !context.IsFeatureEnabled(entry.FeatureFlag)) return false;
        // Permission and module rules apply first, so setting showUnported never reveals a page
        // the operator may not open.
        return ported || showUnported;
    }

    /// <summary>
    /// The menu as the operator sees it: sections, in order, with hidden entries and empty sections
    /// gone.
    /// </summary>
    public static IReadOnlyList<NavSection> Visible(IShellContext context, Func<string, bool> isPorted, bool showUnported)
    {
        var sections = new List<NavSection>();
        string? label = null;
        List<NavEntry>? items = null;

        void Flush()
        {
            // An empty list means every entry of the run was hidden, so the run adds no section.
            if (items is { Count: > 0 })
            {
                // Label is null for the unlabelled top group; NavSection still takes it, and the
                // view treats null as that group.
                sections.Add(new NavSection(label!, items));
            }
        }

        // AllEntries is walked rather than Entries so further pages fall into the section of the
        // entry they follow; each carries the same Section as its host entry.
        var entries = AllEntries;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Sections are runs of equal labels, not keys, so a label used by two separated runs
            // makes two sections. The first entry always opens a group, null label included.
            if (i == 0 || !string.Equals(entry.Section, entries[i - 1].Section, StringComparison.Ordinal))
            {
                // A new section. Flush the one we were filling and start the next — whether or not
                // we keep anything from it — which is how an all-hidden section disappears whole.
                Flush();
                label = entry.Section;
                items = new List<NavEntry>();
            }

            if (IsVisible(entry, context, isPorted(entry.Route), showUnported))
            {
                items!.Add(entry);
            }
        }

        // The last run has no following label change to flush it.
        Flush();
        return sections;
    }

    /// <summary>
    /// The menu rows: a page whose host is on the menu has no row of its own; it appears as a tab
    /// when its host is the open page. Where the host is hidden, the page keeps its row.
    /// </summary>
    public static IReadOnlyList<NavSection> Menu(IReadOnlyList<NavSection> visible)
    {
        // Only visible routes count as shown, so a hosted page whose host is hidden keeps its own
        // row.
        var shown = visible.SelectMany(s => s.Items).Select(e => e.Route).ToHashSet();
        // A section left with no rows after hosted pages are removed is dropped, as Visible does
        // for hidden ones.
        return visible
            .Select(s => s with { Items = s.Items.Where(e => e.Host is null || !shown.Contains(e.Host)).ToList() })
            .Where(s => s.Items.Count > 0)
            .ToList();
    }

    /// <summary>
    /// The tab strip for the open page: the host and the pages it hosts, in menu order. Empty for a
    /// standalone page.
    /// </summary>
    public static IReadOnlyList<NavEntry> Tabs(string? route, IReadOnlyList<NavSection> visible)
    {
        var all = visible.SelectMany(s => s.Items).ToList();
        // A route not visible to this operator gives no strip, same as a null route.
        var shown = route is null ? null : all.FirstOrDefault(e => e.Route == route);
        if (shown is null)
        {
            return Array.Empty<NavEntry>();
        }

        // For a host page the host is itself; for a hosted page it is its Host, so both show the
        // same strip. "roles" gives "users".
        var host = shown.Host ?? shown.Route;

        // The host itself is hidden, so there is no strip to show.
        if (all.All(e => e.Route != host))
        {
            return Array.Empty<NavEntry>();
        }

        // Members keep menu order from visible, so the host comes first only where it precedes its
        // pages in AllEntries.
        var members = all.Where(e => e.Route == host || e.Host == host).ToList();
        // A host with no visible hosted pages gets no strip; one lone tab is not shown.
        return members.Count > 1 ? members : new List<NavEntry>();
    }

    /// <summary>
    /// The menu row a route lives behind — its host when the host is on the menu, otherwise the
    /// route itself.
    /// </summary>
    public static string MenuRoute(string route, IReadOnlyList<NavSection> menu)
    {
        // Find searches every page regardless of visibility; the menu check then decides, so a
        // hidden host never becomes the target row.
        var host = Find(route)?.Host;
        return host is not null && menu.Any(s => s.Items.Any(e => e.Route == host)) ? host : route;
    }
}
