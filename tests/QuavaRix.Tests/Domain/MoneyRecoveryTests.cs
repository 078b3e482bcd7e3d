using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>Promises, write-offs and the credit score, as KhataBackend and the recovery screen call them.</summary>
public sealed class MoneyRecoveryTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    [Fact]
    public void A_kept_and_a_broken_promise_score_the_customer_and_a_settled_account_writes_off_the_rest()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long customerId = new CustomerRepository(db).Insert(new PartyActor(Admin, Permissions.BuiltIn),
            new CustomerForm("Ali Raza", OpeningBalance: 5000m), CustomerEntryPoint.PartiesScreen);
        var recovery = new RecoveryService(db);

        // Promised for today and paid today: kept.
        long kept = recovery.AddPromise(Admin, Permissions.BuiltIn, new PromiseInput(customerId, db.Clock.Today, 1000m)).PromiseId;
        recovery.Collect(Admin, Permissions.BuiltIn, new CollectInput(customerId, 1000m, "", "Cash", null, false, 5000m, null), RecoveryEntryPoint.Khata);
        // Promised for tomorrow and not paid by the day after: the sweep breaks it.
        long broken = recovery.AddPromise(Admin, Permissions.BuiltIn, new PromiseInput(customerId, db.Clock.Today.AddDays(1), 1000m)).PromiseId;

        AgroDatabase later = new(shop.DatabasePath, new FixedClock(TestShop.Noon.AddDays(3)));
        Assert.Equal([broken], new RecoveryService(later).SettleOverdue());
        var promises = new RecoveryPromiseRepository(later).ForCustomer(customerId).ToDictionary(p => p.Id, p => p.Status);
        Assert.Equal(PromiseStatus.Kept, promises[kept]);
        Assert.Equal(PromiseStatus.Broken, promises[broken]);
        int score = new RecoveryPromiseRepository(later).ScoreOf(customerId);
        Assert.Equal(9, score);
        Assert.Equal(CreditStanding.Good, CreditScore.StandingFor(score));

        // "Settle the account" on the Recovery screen: 3000 taken, the last 1000 written off.
        CollectResult settled = new RecoveryService(later).Collect(Admin, Permissions.BuiltIn,
            new CollectInput(customerId, 3000m, "", "Cash", null, true, 4000m, null), RecoveryEntryPoint.RecoveryScreen);
        Assert.Equal(1000m, settled.WriteOff!.Forgiven);
        Assert.Equal(0m, new CustomerRepository(later).GetById(customerId)!.Balance);

        // The manager lifts the score (KhataBackend.ResetScore).
        new RecoveryService(later).ResetCreditScore(Admin, Permissions.BuiltIn, customerId, null);
        Assert.Equal(10, new RecoveryPromiseRepository(later).ScoreOf(customerId));
    }
}
