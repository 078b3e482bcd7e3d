/*
 * Tests of bank accounts, mobile wallets and the cheque register, each run on a fresh temporary
 * shop. The bank test traces balances through a deposit and a transfer. The cheque test sends
 * three cheques from one customer down different paths: cleared into a bank, bounced, and endorsed
 * to a supplier and then cleared. It then checks the resulting bank, customer and supplier
 * balances.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Settings;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>Banks, wallets and the cheque register, as the Banks and Cheques pages and KhataBackend call them.</summary>
public sealed class MoneyBankingTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    [Fact]
    public void A_bank_account_and_a_wallet_take_a_deposit_and_a_transfer_between_them()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var bank = new BankService(db);
        // HBL opens with 10000 and the JazzCash wallet with 0; these opening figures are the base
        // of every balance checked below.
        BankAccount hbl = bank.CreateAccount(Admin, Permissions.BuiltIn,
            new BankAccountInput(AccountType.Bank, "HBL", "Kissan Traders", "0123456789", "Sahiwal", 10000m));
        BankAccount jazz = bank.CreateAccount(Admin, Permissions.BuiltIn,
            new BankAccountInput(AccountType.Wallet, WalletProviders.JazzCash, "Kissan Traders", "03001234567", string.Empty, 0m));

        bank.AddEntry(Admin, Permissions.BuiltIn, new BankEntryInput(hbl.Id, "in", 5000m,
            BankService.EntryDate(db.Clock.Today, db.Clock.LocalNow), BankEntryCategories.CashDeposit, "Slip 7"));
        // A transfer comes back as two rows, one per account, and is checked just below.
        IReadOnlyList<BankTransaction> moved = bank.Transfer(Admin, Permissions.BuiltIn,
            new BankTransferInput(hbl.Id, jazz.Id, 3000m, db.Clock.LocalNow));

        Assert.Equal(2, moved.Count);
        var repo = new BankRepository(db);
        // Trace: 10000 opening + 5000 deposit − 3000 transferred out = 12000 in HBL, and the
        // wallet holds the 3000 it received.
        Assert.Equal(12000m, repo.GetAccount(hbl.Id)!.Balance);
        Assert.Equal(3000m, repo.GetAccount(jazz.Id)!.Balance);
        Assert.True(repo.GetAccount(jazz.Id)!.IsWallet);
        // The total held across both accounts is 15000 (opening plus deposit), because the
        // transfer only moves money between them.
        Assert.Equal(15000m, repo.TotalHeld());
        // The three rows are the deposit plus the transfer's two; the openings add no transaction
        // rows to this count.
        Assert.Equal(3, repo.GetTransactions(hbl.Id).Count + repo.GetTransactions(jazz.Id).Count);
    }

    [Fact]
    public void Cheques_taken_from_a_customer_clear_into_the_bank_bounce_and_pass_to_a_supplier()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var actor = new PartyActor(Admin, Permissions.BuiltIn);
        long customerId = new CustomerRepository(db).Insert(actor, new CustomerForm("Ali Raza", OpeningBalance: 10000m), CustomerEntryPoint.PartiesScreen);
        long supplierId = new SupplierRepository(db).Insert(actor, new SupplierForm("Fauji Fertilizer", OpeningBalance: 8000m));
        long hbl = new BankService(db).CreateAccount(Admin, Permissions.BuiltIn, new BankAccountInput(AccountType.Bank, "HBL", "Kissan Traders")).Id;
        // The cheque module and posting to accounts are switched on before any cheque is taken;
        // both settings are saved as the text "true".
        new SettingsRepository(db).SetAll(new Dictionary<string, string> { ["cheque_enabled"] = "true", ["auto_post_to_accounts"] = "true" }, Admin.Id);
        var cheques = new ChequeService(db);
        // Takes a cheque from the customer through the recovery path and returns the filed cheque,
        // whose ChequeId the register actions below act on.
        ChequeFiled Take(string number, decimal amount) => cheques.ReceiveFromRecovery(Admin, Permissions.BuiltIn,
            new RecoveryChequeInput(customerId, amount, "", new ChequeDetailsInput(number, "MCB")), RecoveryEntryPoint.PartiesScreen);

        ChequeChange cleared = cheques.Clear(Admin, Permissions.BuiltIn, Take("100001", 5000m).ChequeId, hbl);
        ChequeChange bounced = cheques.Bounce(Admin, Permissions.BuiltIn, Take("100002", 2000m).ChequeId, "Insufficient funds");
        long endorsedId = Take("100003", 3000m).ChequeId;
        ChequeChange endorsed = cheques.Endorse(Admin, Permissions.BuiltIn, endorsedId, supplierId);
        // The endorsed cheque is cleared with no bank account given, so it does not reach HBL.
        ChequeChange paid = cheques.ClearEndorsed(Admin, Permissions.BuiltIn, endorsedId);

        Assert.Equal(ChequeStatus.Cleared, cleared.Status);
        Assert.Equal(ChequeStatus.Bounced, bounced.Status);
        Assert.Equal(ChequeStatus.Endorsed, endorsed.Status);
        Assert.Equal(ChequeStatus.Cleared, paid.Status);
        // HBL had no opening balance, so its 5000 comes only from the cleared cheque.
        Assert.Equal(5000m, new BankRepository(db).GetAccount(hbl)!.Balance);
        // Customer trace: 10000 − 5000 − 2000 − 3000 for the three cheques taken = 0, and the
        // bounce adds 2000 back, leaving 2000.
        Assert.Equal(2000m, new CustomerRepository(db).GetById(customerId)!.Balance);
        // The supplier's 8000 drops by the 3000 endorsed cheque to 5000.
        Assert.Equal(5000m, new SupplierRepository(db).GetById(supplierId)!.Balance);
    }
}
