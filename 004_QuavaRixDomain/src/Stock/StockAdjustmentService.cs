/*
 * Runs a manual stock adjustment and its event inside one database write session. The actor
 * overload checks the AdjustStock permission and throws a permission_denied DomainException before
 * anything is written. The userId overload then calls StockAdjustments.Adjust and records the
 * adjusted event only when a movement came back.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Stock;

/// <summary>The Manual Stock Adjustment flow orchestrator: permission gate, the
/// adjustment itself and the event emission.</summary>
public sealed class StockAdjustmentService
{
    public const string AdjustedEvent = "stock.adjusted";

    private readonly AgroDatabase _database;

    public StockAdjustmentService(AgroDatabase database)
    {
        _database = database;
    }

    public StockAdjustmentResult Adjust(UserAccount actor, Permissions permissions, StockAdjustmentRequest request)
    {
        if (!permissions.Can(actor, AppAction.AdjustStock))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.AdjustStock));
        }
        return Adjust(request, actor.Id);
    }

    /// <summary>
    /// This overload does no permission check of its own, so any caller that uses it directly
    /// bypasses the AdjustStock gate.
    /// </summary>
    public StockAdjustmentResult Adjust(StockAdjustmentRequest request, long userId)
    {
        return _database.Write(
            s =>
            {
                StockAdjustmentResult result = StockAdjustments.Adjust(s, request, userId);
                // Movement-less adjustments (a zero-delta Set) are skipped.
                if (result.Movement is { } movement)
                {
                    // The event is recorded in the same Write callback, after the stock change, so
                    // both go through one session.
                    StockEvents.Adjusted(s, request, result, movement);
                }
                return result;
            });
    }
}
