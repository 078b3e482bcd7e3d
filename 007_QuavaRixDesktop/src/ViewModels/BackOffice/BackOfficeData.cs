using System;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// The way every Back Office page reaches the loaded shop.
/// </summary>
/// <remarks>
///     Taken from a delegate and not from an <see cref="AgroDatabase"/>, so the shop is
///     asked for at the moment it is needed rather than held by every page.
/// </remarks>
public sealed class BackOfficeData
{
    /// <summary>
    /// The message a page carries when the shop is not open.
    /// </summary>
    public const string NotOpenMessage = "The shop's data is not open yet. Close QuavaRix and open it again.";

    /// <summary>
    /// The delegate runs on every Db, IsOpen and Settings read, so a shop opened or closed later is
    /// seen at once.
    /// </summary>
    public BackOfficeData(Func<AgroDatabase?> database) => _database = database;

    /// <summary>
    /// A source over one fixed shop.
    /// </summary>
    public static BackOfficeData Over(AgroDatabase database) => new(() => database);
    /// <summary>
    /// A null result means no shop is open, and Db then throws NotOpenMessage.
    /// </summary>
    private readonly Func<AgroDatabase?> _database;

    /// <summary>
    /// The loaded shop.
    /// </summary>
    /// <exception cref="InvalidOperationException">No valid shop data is open.</exception>
    public AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// <c>true</c> when <see cref="Db"/> would not throw.
    /// </summary>
    public bool IsOpen => _database() is not null;

    /// <summary>
    /// The shop's own clock.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    /// <summary>
    /// Today, from that same clock — never <c>DateTime.Today</c>.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now);

    /// <summary>
    /// The shop's settings as they are right now, read per call so an edit made a second
    /// ago is what the next check is made against.
    /// </summary>
    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    /// <summary>
    /// The account and rights every repository's guard takes, for the signed-in user.
    /// </summary>
    public static (QuavaRix.Domain.Access.UserAccount Who, QuavaRix.Domain.Access.Permissions Rights) Domain(QuavaRix.Desktop.Services.SignedInUser user) =>
        Sales.DomainUser.From(user);
}
