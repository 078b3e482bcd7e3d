using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>Shows the wholesale shop form in a dialog.</summary>
internal static class ShopForms {
    /// <summary>Shows the shop form and returns the shop if it was saved. Choosing a customer to
    /// convert opens a second dialog over it.</summary>
    public static async Task<Shop?> ShowAsync(DialogPageViewModel page,
        AppServices app, WholesaleBackend backend, Shop? shop = null) {
        // The user is captured once, so every save from this form runs as whoever was signed in
        // when it opened.
        SignedInUser user = app.Shell.User ?? throw new InvalidOperationException("Sign in first.");
        var form = new ShopFormDialog(shop, f => backend.SaveShop(user, f));
        // The handler is async void, so anything it does not catch is thrown outside this method
        // and never reaches the caller.
        form.ChooseCustomerRequested += async (_, _) => {
            IReadOnlyList<Customer> customers;
            try {
                customers = backend.Customers();
            } catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException) {
                app.Toasts.Error(ex.Message, "Customers");
                return;
            }
            // Closing the picker without a choice gives null and leaves the form exactly as it
            // was.
            Customer? picked = await page.ShowAsync<Customer>(new ConvertCustomerDialog(customers));
            if (picked is not null) {
                form.StartConverting(picked);
            }
        };
        // A null result means the dialog closed without saving.
        return await page.ShowAsync<Shop>(form)!;
    }
}

/// <summary>One row of the Shops list, wrapped so the list can keep a selection.</summary>
public sealed partial class ShopListRow : ObservableObject {
    /// <summary>
    /// Selection lives on the row rather than on the Shop, so the list can change it without
    /// touching the domain object.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public ShopListRow(Shop shop) => Shop = shop;

    public Shop Shop { get; }
    public string Name => Shop.ShopName;
    public string Subtitle => ShopKhataView.ListSubtitle(Shop);

    /// <summary>Amber when there is something to collect.</summary>
    public string Tone => Shop.Balance > 0.005m ? "warning" : "neutral";
}

/// <summary>One row of the khata, each column already the words a till would say.</summary>
public sealed class KhataLine {
    public KhataLine(Domain.Ledger.StatementLine line) => Line = line;

    public Domain.Ledger.StatementLine Line { get; }

    /// <summary>
    /// A date that cannot be read as a date is still shown, using its stored text.
    /// </summary>
    public string DateText =>
        Line.Entry.TransactionDateValue is { } d ? Desktop.Support.Fmt.Date(d) : Line.Entry.TransactionDate;

    public string TypeText => Line.Tag.Label;

    public string Tone => Line.Tag.Tone switch {
        Domain.Ledger.TagTone.Credit => "success",
        Domain.Ledger.TagTone.Dues => "warning",
        _ => "neutral"
    };

    /// <summary>
    /// A dash fills an empty or missing description so the column never shows a blank cell.
    /// </summary>
    public string DetailText => string.IsNullOrEmpty(Line.Entry.Description)
        ? "—" : Line.Entry.Description;

    public string AmountText => ShopKhataView.AmountCell(Line.Entry.Amount);
    public string BalanceText => Desktop.Support.Fmt.Money(Line.Balance);
}
