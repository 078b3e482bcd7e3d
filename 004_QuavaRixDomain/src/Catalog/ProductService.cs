/*
 * Puts product creation, editing and deactivation behind permission checks. Each public method
 * first calls Require with the action it needs, then hands off to ProductRepository. Insert and
 * update receive the actor's id for auditing, and deactivation needs the separate DeleteProduct
 * action.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Catalog;

public sealed class ProductService
{
    private readonly ProductRepository _products;

    public ProductService(ProductRepository products) => _products = products;

    public long Create(UserAccount actor, Permissions permissions, ProductDraft draft)
    {
        Require(actor, permissions, AppAction.ManageProducts);
        return _products.Insert(draft, actor.Id);
    }

    public int Update(UserAccount actor, Permissions permissions, long productId, ProductDraft draft)
    {
        Require(actor, permissions, AppAction.ManageProducts);
        return _products.Update(productId, draft, actor.Id);
    }

    public int Deactivate(UserAccount actor, Permissions permissions, long productId)
    {
        Require(actor, permissions, AppAction.DeleteProduct);
        return _products.Delete(productId);
    }

    internal static void Require(UserAccount actor, Permissions permissions, AppAction action)
    {
        // Refuses with permission_denied and the reason text for the action before any database
        // work, so a denied call changes nothing.
        if (!permissions.Can(actor, action))
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
    }
}
