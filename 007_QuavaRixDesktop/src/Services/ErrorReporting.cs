using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Licensing;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Optional crash reporting, off by default, and off is not half-off: a
/// switched-off installation makes no call and sends nothing.
///
/// The desktop is its own device, so it reports under its own product slug.
/// </summary>
public sealed class ErrorReporting
{
    /// <summary>The default for whether anything is sent: off.</summary>
    public const bool AutomaticReportsOn = false;

    private readonly SyncOptions _options = new();
    private readonly ILegacyActivationSource _activation;
    private readonly IMachineIdentity _machine;
    private readonly Func<SyncOptions, HttpClient> _http;
    private readonly IClock _clock;
    private readonly string _productSlug;

    public ErrorReporting(ILegacyActivationSource activation, IMachineIdentity machine,
        Func<SyncOptions, HttpClient> http, IClock clock, string productSlug)
    {
        _activation = activation;
        _machine = machine;
        _http = http;
        _clock = clock;
        _productSlug = productSlug;
    }

    /// <summary>The switch. Ships off.</summary>
    public bool IsOn { get; init; } = AutomaticReportsOn;

    /// <summary>
    /// The signed client that sends the reports.
    /// </summary>
    public SignedErrorReportClient Client()
        => new(new SyncApiClient(_http(_options), _options), _activation,
               () => SafeMachineId());

    /// <summary>
    /// One problem, one report: which screen, what the app said. A failure
    /// while sending never throws — it lands in the log and that is all.
    /// </summary>
    public async Task<bool> ReportAsync(Exception error, string screen, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(error);
        // When switched off this returns before any report is built or any client is made, so
        // nothing is sent.
        if (!IsOn) { return false; }
        try
        {
            var report = new ErrorReport
            {
                Kind = "crash",
                ErrorType = error.GetType().FullName ?? error.GetType().Name,
                Message = error.Message,
                StackTrace = error.ToString(),
                Screen = screen,
                MachineId = SafeMachineId(),
                Product = _productSlug,
                AppVersion = Company.Version,
                OsVersion = Environment.OSVersion.VersionString,
                OccurredAt = LegacyDates.ToIso(_clock.LocalNow),
                ClientId = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L)
                    .ToString(CultureInfo.InvariantCulture),
            };
            var result = await Client().SendAsync(new[] { report.ToJson() }, ct).ConfigureAwait(false);
            if (!result.IsOk)
            {
                Startup.AppLog.Warn("Error report not sent (" + result.Error?.Code + ").");
            }
            return result.IsOk;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Startup.AppLog.Warn("Error report not sent (" + ex.GetType().Name + ").");
            return false;
        }
    }

    private string SafeMachineId()
    {
        // A machine id that cannot be read becomes null, so the report is still sent without it.
        try { return _machine.GetMachineId(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
}
