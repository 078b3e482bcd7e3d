namespace QuavaRix.Desktop.ViewModels.DailyRegister;

/// <summary>
/// The row projection for the Day Register's "All day" section:
/// one row per sale and per payment.
/// </summary>
public sealed record RegisterLine(
    string Glyph,      // first-letter column avatar
    string Party,      // "Walk-in" · "Farmer" · "—" · "Supplier ..."
    string Ref,        // "#0026"
    string Line,       // sale: "Urea (46%) · 10 kg" | payment: the destination
    string Items,      // "3 item(s)"
    string Note,       // for-remain "Rs 200 on credit" | payment instrument
    string Amount,     // "Rs 300" | collection "Rs 150 (remain Rs 50)"
    string Chip,       // "CASH" | "CREDIT" | "COMPLETE" | "PARTIAL" | "PAYMENT" | "CREDIT OUT"
    string ChipTone,   // success | accent | info | warning
    string OfTotal,    // "58.0%" | "—"
    string Balance);   // "Rs -100"

/// <summary>
/// A summary tile of the day page.
/// </summary>
public sealed record RegisterTile(string Label, string Value, string Tone);
