/*
 * Tests that each build a fresh temporary shop with TestShop.Create, open it on the shop's fixed
 * clock, and call the access and audit code directly. One test creates a role with a chosen set of
 * actions and checks what its user may do after signing in. It also checks that only the right
 * password signs in, and that the admin reset brings back the factory password with a forced
 * change. The other test checks that a setting, a role, a password change and an opening-cash
 * entry each leave their own entry in the change history.
 */
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.DayBook;
using QuavaRix.Domain.Settings;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>Users, roles, sign-in and the change history, as SystemBackend's Users/Roles, the
/// sign-in service the desktop wires (AppDatabase) and ChangeHistoryViewModel use them.</summary>
public sealed class MoneyAccessTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    /// <summary>
    /// The sign-in service gets its user repository, database and clock from the same open shop,
    /// and SeedRoles hands it LegacyRoleSeeding.RefreshPermissions as the step it runs to seed role
    /// permissions.
    /// </summary>
    private static SignInService SignIn(AgroDatabase db) =>
        new(new UserRepository(db), db, db.Clock) { SeedRoles = s => LegacyRoleSeeding.RefreshPermissions(s) };

    [Fact]
    public void A_user_with_a_new_role_signs_in_with_the_right_password_only_and_a_forgotten_admin_password_is_reset()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        new RoleRepository(db).Create("Accountant", "Books only", [AppAction.ViewReports, AppAction.ViewDailyRegister], Admin.Id);
        new UserRepository(db).Insert("Sara", "sara", "s3cret-pw", "Accountant", true, Admin.Id);

        var signIn = SignIn(db);
        var sara = Assert.IsType<SignInResult.Success>(signIn.SignIn("sara", "s3cret-pw"));
        Assert.Equal("Accountant", sara.User.Role);
        // The Accountant role was created with only ViewReports and ViewDailyRegister, so
        // ManageSettings has to come back denied.
        Assert.True(sara.Permissions.Can(sara.User, AppAction.ViewReports));
        Assert.False(sara.Permissions.Can(sara.User, AppAction.ManageSettings));
        Assert.IsType<SignInResult.Failed>(signIn.SignIn("sara", "wrong"));

        // The admin changes his password and forgets it; the sign-in page's emergency reset puts the factory one back.
        new UserRepository(db).ChangePassword(Admin.Id, "forgotten-pw", Admin.Id);
        // After the change, the factory password "admin123" no longer works, which is the state
        // the emergency reset exists for.
        Assert.IsType<SignInResult.Failed>(signIn.SignIn("admin", "admin123"));
        new UserRepository(db).ResetAdminPassword();
        // The reset restores "admin123" and also marks the account so the next sign-in must change
        // it.
        Assert.True(Assert.IsType<SignInResult.Success>(signIn.SignIn("admin", "admin123")).MustChangePassword);
    }

    [Fact]
    public void The_change_history_lists_a_setting_a_role_a_password_and_a_day_book_correction()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        new SettingsRepository(db).SetAll(new Dictionary<string, string> { [SettingKeys.PermanentDeleteEnabled] = "true" }, Admin.Id);
        new RoleRepository(db).Create("Accountant", null, [AppAction.ViewReports], Admin.Id);
        new UserRepository(db).ChangePassword(Admin.Id, "n3w-pass", Admin.Id);
        new DayBookService(db).AddOpeningCash(Admin, Permissions.BuiltIn, db.Clock.Today, 2000m);

        IReadOnlyList<AuditEntry> all = db.Read(s => AuditLog.List(s));
        // Exactly four entries are expected, one per action above; Order() sorts their entity
        // types so the check does not depend on the order AuditLog.List returns.
        Assert.Equal(["day_book", "role.create", "setting", "user"], all.Select(e => e.EntityType).Order());
        AuditEntry setting = Assert.Single(db.Read(s => AuditLog.List(s, entityType: "setting")));
        Assert.Equal(("permanent_delete_enabled", "true", "Admin"), (setting.Field, setting.NewValue, setting.UserName));
        // The filter "role." finds the entry whose type is "role.create", so this entity-type
        // filter is not an exact match.
        Assert.Single(db.Read(s => AuditLog.List(s, entityType: "role.", search: "Accountant")));
        AuditEntry day = Assert.Single(db.Read(s => AuditLog.List(s, entityType: "day_book")));
        // The 2000m opening cash is recorded in the history as the text "2000", under the field
        // "opening_cash".
        Assert.Equal(("opening_cash", "2000"), (day.Field, day.NewValue));
    }
}
