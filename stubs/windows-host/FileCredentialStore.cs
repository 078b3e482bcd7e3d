// Stand-in for the Windows data-protection credential vault (DpapiCredentialStore), used off Windows with "stand_ins": true.
using System.Text.Json;

namespace QuavaRix.Update.StandIns;

/// <summary>Keeps the licence proof QuavaRix hands over as plain JSON in credential.dat: not encrypted.</summary>
public sealed class FileCredentialStore(string file) : ICredentialStore
{
    public UpdateCredentials? Load() =>
        File.Exists(file) ? JsonSerializer.Deserialize(File.ReadAllText(file), UpdateJson.Default.UpdateCredentials) : null;

    public void Save(UpdateCredentials credentials) =>
        AtomicFile.WriteAllText(file, JsonSerializer.Serialize(credentials, UpdateJson.Default.UpdateCredentials));
}
