using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Transfers;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingTransferTests
{
    [Fact]
    public void Stock_sent_to_another_branch_leaves_this_one_and_is_received_there()
    {
        using var file = TestShop.Create();
        using var hosted = TestPostgresShop.MoveFrom(file);
        AgroDatabase db = hosted.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        // The Cloud's limits for a two-branch plan, as the shop keeps them; then the second branch opened.
        db.Write(s => PlanLimitsStore.Write(s, new PlanLimits("Business", 2, 6)));
        BranchInfo town = new BranchService(db).Add(Admin, "Town branch");
        decimal StockAt(long branch)
        {
            using (BranchContext.Use(branch)) return db.Read(s => BranchStock.Total(s, urea));
        }

        // As TransfersViewModel: saved and sent from the first branch, received at the town branch.
        var service = new TransferService(db, TransferSite.Branch);
        Transfer sent;
        using (BranchContext.Use(BranchScope.FirstBranch))
            sent = service.SaveAndSend(Admin, BranchRights.Load(db), town.Id, [new TransferLine(urea, 4m)], "For the season");
        Assert.Equal(TransferStatus.InTransit, sent.Status);
        Assert.NotNull(sent.Number);
        Assert.Equal((6m, 0m), (StockAt(BranchScope.FirstBranch), StockAt(town.Id)));

        // The town branch's PC receives it: its own writer, registered at the town branch, on the shop's synced data.
        TwoWayState.Join(db, writer: 2, cursor: 0);
        db.Write(s => WriterRegistry.Register(s, new WriterInfo(2, WriterInfo.Pc, town.Id, "town-pc", "Town PC", "TWN", null, null)));
        Transfer received;
        using (BranchContext.Use(town.Id))
            received = service.Receive(Admin, BranchRights.Load(db), sent.Id);
        Assert.Equal(TransferStatus.Received, received.Status);
        Assert.Equal(4m, Assert.Single(received.Items).QtyReceived);
        Assert.Equal((6m, 4m), (StockAt(BranchScope.FirstBranch), StockAt(town.Id)));
    }
}
