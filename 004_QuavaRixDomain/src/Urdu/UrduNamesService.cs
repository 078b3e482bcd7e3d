using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Urdu;

/// <summary>Guarded access to the Urdu names - reading them is open to everyone, keeping or changing a
/// translation is open to whoever can manage settings, the same rule the rest of the settings follow.</summary>
public sealed class UrduNamesService
{
    private readonly AgroDatabase _database;

    /// <summary>
    /// The service takes its database as given; every call goes through Read or Write on it.
    /// </summary>
    public UrduNamesService(AgroDatabase database) => _database = database;

    /// <summary>Every name with its translation, in the screen's order.</summary>
    public IReadOnlyList<UrduName> All() => _database.Read(UrduNames.All);

    /// <summary>The coverage for the Urdu screen - open to everyone, like the names themselves.</summary>
    public UrduCoverage Coverage() => _database.Read(UrduNames.Coverage);

    /// <summary>The translation key a previous attempt left behind.</summary>
    public string? StoredKey() => _database.Read(UrduNames.StoredKey);

    public void KeepKey(PartyActor actor, string key)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The permission check runs before any database work, so a refused actor changes nothing.
        actor.Require(AppAction.ManageSettings);
        _database.Write(s => UrduNames.KeepKey(s, key));
    }

    public void SaveTyped(PartyActor actor, IEnumerable<(string Kind, string English, string Urdu)> names)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Require(AppAction.ManageSettings);
        // The names are copied before the write, so a lazy sequence is read only once, outside the
        // database call.
        var list = names.ToList();
        _database.Write(s => UrduNames.SaveTyped(s, list));
    }

    public int SaveTranslated(PartyActor actor, IEnumerable<(string Kind, string English, string Urdu)> names)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Require(AppAction.ManageSettings);
        var list = names.ToList();
        // Returns the count SaveTranslated kept, which leaves out empty answers and names the
        // owner typed.
        return _database.Write(s => UrduNames.SaveTranslated(s, list));
    }
}
