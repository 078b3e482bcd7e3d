namespace QuavaRix.Domain.Settings;

/// <summary>
/// The stored names of every setting. Rows already saved are looked up by these strings, so
/// changing a value leaves the old rows unread.
/// </summary>
public static class SettingKeys
{
    // Shop profile
    public const string ShopName = "shop_name";
    public const string ShopPhone = "shop_phone";
    public const string ShopPhone2 = "shop_phone2";
    public const string ShopAddress = "shop_address";
    public const string ShopCity = "shop_city";
    public const string ShopNtn = "shop_ntn";
    public const string OwnerName = "owner_name";
    public const string ShopEmail = "shop_email";

    // Operation & alerts
    public const string CurrencySymbol = "currency_symbol";
    /// <summary>
    /// Checked against the bounds in SettingsForm.NumericBounds (1 to 100,000) before saving, and
    /// its changes are audited.
    /// </summary>
    public const string LowStockThreshold = "low_stock_threshold";
    public const string ExpiryAlertDays = "expiry_alert_days";

    // Invoice
    public const string TaxPercent = "tax_percent";
    /// <summary>
    /// Audited. Each change to the prefix is recorded.
    /// </summary>
    public const string InvoicePrefix = "invoice_prefix";
    /// <summary>
    /// Also audited, and limited to 1 to 9,999,999. SettingsForm.ToSave drops it when nobody
    /// changed it, so a save cannot rewind a sequence that another counter has moved on.
    /// </summary>
    public const string InvoiceNextSeq = "invoice_next_seq";
    public const string InvoiceFooter = "invoice_footer";

    // Hardware
    public const string ThermalPrinterName = "thermal_printer_name";

    // Backup
    public const string AutoBackup = "auto_backup";
    public const string BackupPath = "backup_path";

    // Sales
    public const string AutoPrintReceipt = "auto_print_receipt";
    public const string ReceiptLanguage = "receipt_language";

    // Khaad (fertilizer) dealer
    public const string DealerLicenseNo = "dealer_license_no";

    // Logo
    public const string ShopLogoPath = "shop_logo_path";

    // Optional modules.
    public const string WholesaleEnabled = "wholesale_enabled";
    /// <summary>
    /// Loose sale by the kilo. Its explainer promises that turning it off loses no loose stock.
    /// </summary>
    public const string ParchoonEnabled = "parchoon_enabled";
    public const string BookingsEnabled = "bookings_enabled";
    public const string TwoWayTradingEnabled = "two_way_trading_enabled";
    public const string PartySettlementsEnabled = "party_settlements_enabled";
    public const string ChequeEnabled = "cheque_enabled";
    /// <summary>
    /// Cancelling a bill puts stock back, so this switch is in Audited.
    /// </summary>
    public const string DeleteSaleEnabled = "delete_sale_enabled";
    /// <summary>
    /// Erases a party and everything recorded against it. It is audited for the same reason.
    /// </summary>
    public const string PermanentDeleteEnabled = "permanent_delete_enabled";
    /// <summary>
    /// Unlike the other two delete switches, this one is not in Audited.
    /// </summary>
    public const string DeleteBankEntryEnabled = "delete_bank_entry_enabled";
    // The inactivity lock, stored in minutes.
    public const string IdleLockMinutes = "idle_lock_minutes";

    // Accounts integration.
    public const string AutoPostToAccounts = "auto_post_to_accounts";

    // Each counter's drawer tracked on its own, instead of all counters
    // sharing one.
    public const string SeparateDrawers = "separate_drawers";

    // Lets an admin act on a counter whose drawer is someone else's.
    public const string AdminOnEveryCounter = "admin_on_every_counter";

    // One entry per payment method.
    public static string AutoPostAccount(string paymentMethod) =>
        "auto_post_account_" + paymentMethod.ToLowerInvariant().Replace(' ', '_');

    /// <summary>
    /// Settings whose changes are audited.
    /// </summary>
    public static readonly IReadOnlySet<string> Audited = new HashSet<string>(
    [
        TaxPercent,
        InvoicePrefix,
        InvoiceNextSeq,
        CurrencySymbol,
        LowStockThreshold,
        ExpiryAlertDays,
        // The khaad switches.
        WholesaleEnabled,
        ParchoonEnabled,
        BookingsEnabled,
        TwoWayTradingEnabled,
        // The two that can put stock back or erase records.
        DeleteSaleEnabled,
        PermanentDeleteEnabled,
    ]);
}
