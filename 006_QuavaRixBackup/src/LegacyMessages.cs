using QuavaRix.Licensing;

namespace QuavaRix.Backup;

/// <summary>The 1.x app's wording for what the licence server answered to a backup.</summary>
public static class LegacyMessages
{
    /// <summary>
    /// A refused upload: an expired backup subscription, a licence the server would not accept,
    /// no connection, or any other answer with its status.
    /// </summary>
    public static string ForBackupUpload(ApiError error) => error switch
    {
        { IsBackupSubscriptionExpired: true } =>
            "The cloud backup subscription has expired — backups are kept on this PC only. Renew it to upload again.",
        { StatusCode: 401 or 403 } =>
            "The licence could not be verified — the backup was not uploaded. Check the licence in Settings.",
        { IsTransport: true } =>
            $"The backup could not be uploaded — check your internet karein.\n{error.Message}",
        { StatusCode: { } status } => $"Upload failed ({status}): {error.Message}",
        _ => "Upload failed: " + error.Message,
    };
}
