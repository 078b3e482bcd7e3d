using System.Collections.Frozen;
using System.Collections.Generic;

namespace QuavaRix.Domain.Access;

/// <summary>
/// What a user is allowed to do. A PURE function of the signed-in user: no
/// database, no mutable state. It lives here rather than on <c>AppSecurity</c>
/// so that permissions can also be evaluated on the server, where
/// <c>AppSecurity</c> — an ambient static of the native shell — has no place
/// to live.
/// </summary>
/// <remarks>
/// The rule, in evaluation order:
/// <list type="number">
/// <item><description>
/// <b>The Admin sentinel</b> — a user flagged as admin is allowed every action
/// unconditionally. A custom role can never lock an Admin out, because nothing
/// configurable is ever consulted for them.
/// </description></item>
/// <item><description>
/// <b>The user's role</b> — every action the roles screen ticked for that role
/// name, from the same open <c>roles</c> / <c>role_permissions</c> vocabulary
/// the users screen picks from, so the two cannot drift apart.
///
/// The built-in sets are seeded into that table and stay editable; this object
/// only falls back to the hard-coded sets when handed none at all — the
/// tests, and any caller that has no database. There, Store Manager may do
/// everything a cashier may, and more, including SellWholesale.
///
/// A role name that matches no row is treated as no role at all: such a user
/// is granted nothing.
/// </description></item>
/// </list>
/// </remarks>
public sealed class Permissions
{
    /// <summary>
    /// Null means the built-in sets are used; any loaded map, even an empty one, switches to lookup
    /// and grants nothing to unknown names.
    /// </summary>
    readonly IReadOnlyDictionary<string, IReadOnlySet<AppAction>>? _roles;

    /// <summary>
    /// Private, so the only ways in are Loaded, which always passes a non-null copy, and BuiltIn,
    /// which passes null.
    /// </summary>
    Permissions(IReadOnlyDictionary<string, IReadOnlySet<AppAction>>? roles) => _roles = roles;

    /// <summary>
    /// <b>The open system's evaluator — an Admin sentinel, and any number of
    /// named roles whose action sets come from the database.</b>
    ///
    /// <para>
    /// A role created at runtime is a row in <c>roles</c> with its tickboxes in
    /// <c>role_permissions</c>, and <see cref="Can"/> looks the role up instead
    /// of switching over the three built-in names, so a name that matches no
    /// entry grants nothing and a new name with a row is exactly as real as
    /// <c>Store Manager</c> always was.
    /// </para>
    ///
    /// <para>
    /// The dictionary is stored as a defensive copy with an ordinal comparer, so
    /// an evaluator built on it does not change if the caller's dictionary does.
    /// </para>
    /// </summary>
    public static Permissions Loaded(IReadOnlyDictionary<string, IReadOnlySet<AppAction>> roles) =>
        new(new Dictionary<string, IReadOnlySet<AppAction>>(roles, System.StringComparer.Ordinal));

    /// <inheritdoc cref="Permissions"/>
    public bool Can(UserAccount? user, AppAction action)
    {
        // No signed-in user is refused every action, including ones no role would deny.
        if (user is null) return false;
        // Checked before any role lookup, so a custom role with no grants cannot lock an Admin
        // out.
        if (user.IsAdmin) return true;

        // The open path. The sentinel guard above means an Admin's role is
        // never consulted.
        if (_roles is not null)
            return _roles.TryGetValue(user.Role, out var set) && set.Contains(action);

        // The built-in floor: Store Manager is the superset, Cashier the subset.
        if (!user.IsStoreManager) return DefaultCashierActions.Contains(action);
        // Anyone who is not flagged as Store Manager gets the cashier set, whatever their role
        // string says.
        return DefaultStoreManagerActions.Contains(action);
    }

    /// <summary>
    /// An action a screen asks for by name (MVVM rule — a view never names a
    /// role): cancelling a return needs Delete sale.
    /// </summary>
    public bool CanCancelReturn(UserAccount? user) =>
        Can(user, AppAction.DeleteSale);

    /// <summary>
    /// Why a denied action was denied, for the user who was denied.
    /// </summary>
    public static string DenialReason(AppAction action) => action switch
    {
        AppAction.RestoreBackup
            => "Only an Admin can restore a backup, because it replaces all current data.",
        AppAction.ManageUsers
            => "Only an Admin can manage user accounts.",
        AppAction.ManageSettings
            => "Only an Admin can change shop settings.",
        AppAction.CloseDay
            => "Only a Store Manager or Admin can close the day and record the counted cash.",
        AppAction.ViewAuditLog
            => "Only an Admin can see the change history.",
        AppAction.ManageBankAccounts
            => "Only an Admin can see the shop's bank accounts.",
        AppAction.DeleteSale
            => "Only a Store Manager or Admin can cancel a completed sale.",
        AppAction.DeleteParty
            => "Only an Admin can delete a customer, shop or supplier, because it removes their bills and khata as well.",
        AppAction.DeletePurchase
            => "Only a Store Manager or Admin can delete a purchase.",
        AppAction.DeleteProduct
            => "Only a Store Manager or Admin can delete a product.",
        AppAction.GiveDiscount
            => "Only a Store Manager or Admin can give a discount.",
        AppAction.ManagePartySettlements
            => "Only a Store Manager or Admin can record a party settlement, because it clears two khatas at once with no bill behind it.",
        AppAction.ManageBookings
            => "Only a Store Manager or Admin can take an advance booking, because it commits the shop to a rate for months.",
        _ => "You do not have permission for this. Ask an Admin to do it, or to change your role.",
    };

    // The built-in floor — what a user falls back to when no roles were
    // loaded, not merely an editable starting point. Public so the tests can
    // assert the evaluator behaves exactly as the set does, not a hand-copied
    // second list.
    public static readonly IReadOnlySet<AppAction> DefaultCashierActions =
        new HashSet<AppAction>
        {
            AppAction.Sell, AppAction.ViewSaleHistory, AppAction.CreateSaleReturn,
            AppAction.ViewInventory, AppAction.ManageCustomers, AppAction.ViewLedger,
            AppAction.CollectRecovery,
        };

    /// <summary>
    /// Starts as a copy of the cashier set, so a cashier action added above is granted to Store
    /// Manager too. Only the additions are listed here.
    /// </summary>
    public static readonly IReadOnlySet<AppAction> DefaultStoreManagerActions =
        new HashSet<AppAction>(DefaultCashierActions)
        {
            AppAction.SellWholesale, AppAction.ManageBookings,
            AppAction.ManagePartySettlements, AppAction.GiveDiscount, AppAction.DeleteSale,
            AppAction.ManageProducts, AppAction.DeleteProduct, AppAction.AdjustStock,
            AppAction.ManagePurchases, AppAction.DeletePurchase, AppAction.ManageSuppliers,
            AppAction.ManageExpenses, AppAction.CloseDay, AppAction.ViewReports,
            AppAction.ViewDailyRegister, AppAction.ManageCheques, AppAction.ExportData,
            AppAction.ViewInspector,
            AppAction.ManageBackup,
        };

    /// <summary>
    /// The hard-coded sets, for callers that have no database to load roles from.
    /// </summary>
    public static Permissions BuiltIn { get; } = new(null);
}
