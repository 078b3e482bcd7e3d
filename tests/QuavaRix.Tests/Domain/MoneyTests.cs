/*
 * Collects part of a customer's opening balance through RecoveryService, as the khata page would,
 * and checks that the stored balance, the returned slip, the customer's recovery statistics and
 * the shop-wide overview all reflect the one payment.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

public sealed class MoneyTests
{
    [Fact]
    public void Money_taken_from_a_customer_lowers_the_khata_and_shows_in_his_recovery_figures()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var actor = new PartyActor(SellingTests.Admin, Permissions.BuiltIn);
        long customerId = new CustomerRepository(db).Insert(actor,
            new CustomerForm("Ali Raza", Village: "Chak 12", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);

        // As KhataBackend.Collect passes it on from the khata page.
        CollectResult result = new RecoveryService(db).Collect(SellingTests.Admin, Permissions.BuiltIn,
            new CollectInput(customerId, 400m, "Part payment", "Cash", PreviousDue: 1000m), RecoveryEntryPoint.Khata);

        // The opening balance of 1000 less the 400 collected leaves 600, and each later figure
        // counts this single collection of 400.
        Assert.Equal(600m, new CustomerRepository(db).GetById(customerId)!.Balance);
        Assert.Equal(400m, result.Slip.PaidNow);
        CustomerRecoveryStats stats = new RecoveryService(db).CustomerStats(customerId);
        Assert.Equal(400m, stats.TotalRecovered);
        Assert.Equal(1, stats.RecoveryCount);
        Assert.Equal(400m, new RecoveryService(db).Overview().TodayRecovered);
    }
}
