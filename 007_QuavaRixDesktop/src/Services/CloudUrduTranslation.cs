using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Urdu translation through the cloud, behind <see cref="IUrduTranslationApi"/>. The client
/// is built per call from the shop's data, its activation and a fresh HTTP client.
/// </summary>
public sealed class CloudUrduTranslation(AppDatabase data, ILegacyActivationSource activation,
    Func<SyncOptions, HttpClient> http) : IUrduTranslationApi
{
    private readonly AppDatabase _data = data;
    private readonly ILegacyActivationSource _activation = activation;
    private readonly Func<SyncOptions, HttpClient> _http = http;
    /// <summary>
    /// One options object is shared by the HTTP factory and the API client, so both see the same
    /// settings.
    /// </summary>
    private readonly SyncOptions _options = new();

    public Task<UrduResult<UrduPaymentInfo>> PaymentInfoAsync(CancellationToken ct = default)
        => Client().PaymentInfoAsync(ct);

    public Task<UrduResult<UrduKeyInfo>> CheckKeyAsync(string key, CancellationToken ct = default)
        => Client().CheckKeyAsync(key, ct);

    public Task<UrduResult<UrduRun>> StartRunAsync(string key, CancellationToken ct = default)
        => Client().StartRunAsync(key, ct);

    public Task<UrduResult<UrduBatch>> TranslateAsync(
        string run, IReadOnlyList<UrduItem> items, CancellationToken ct = default)
        => Client().TranslateAsync(run, items, ct);

    /// <summary>
    /// Throws when the shop's data is not open yet.
    /// </summary>
    private UrduTranslationClient Client()
    {
        // Checked on every call, since a client cannot be built until the shop's database is open.
        if (!_data.IsOpen)
        {
            throw new InvalidOperationException(
                "The shop's data is not open yet. Close QuavaRix and open it again.");
        }

        // A new client and HTTP client on every call, so each request sees the current database
        // and activation state.
        return new UrduTranslationClient(
            _data.Database, new SyncApiClient(_http(_options), _options), _activation);
    }
}
