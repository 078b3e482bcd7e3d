using System.Text.Json;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// Plain JSON rather than encryption; the directory's ACL is what keeps other
/// local users out.
/// </summary>
public sealed class FileWhatsAppSettingsStore : IWhatsAppSettingsStore
{
    private readonly string file;

    public FileWhatsAppSettingsStore(string file) => this.file = file;

    public WhatsAppSettings Read()
    {
        try
        {
            // A missing file or a JSON null both give defaults, which read as not enabled.
            return File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), UpdateJson.Default.WhatsAppSettings)
                  ?? new WhatsAppSettings()
                : new WhatsAppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Treated as never agreed, so the gate fails shut.
            return new WhatsAppSettings();
        }
    }

    public void Write(WhatsAppSettings settings)
    {
        // Creates the parent directory first, since the first write may happen before anything
        // else has made it.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a sibling .tmp and then moving it over the target means a reader never sees a
        // half-written file.
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, UpdateJson.Default.WhatsAppSettings));
        // overwrite: true lets the move replace an existing settings file.
        File.Move(tmp, file, overwrite: true);
    }
}
