using System;
using QuavaRix.Legacy;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Cloud;

/// <summary>
/// <see cref="IMachineIdentity"/> over the legacy <see cref="LegacyMachineId.ForThisPc"/>
/// — "the same machine" for the cloud licence is whatever that already defines, kept, not second-guessed.
/// The ID is computed once, on first use, and reused after that.
/// </summary>
public sealed class LegacyMachineIdentity : IMachineIdentity
{
    private readonly Lazy<string> _id;

    /// <param name="compute">Optional seam returning this PC's machine ID; defaults to
    /// <see cref="LegacyMachineId.ForThisPc"/>.</param>
    public LegacyMachineIdentity(Func<string>? compute = null)
    {
        // Lazy keeps the first computed value; a compute that throws is cached by Lazy's default
        // mode and rethrows on every call.
        _id = new Lazy<string>(compute ?? LegacyMachineId.ForThisPc);
    }

    /// <inheritdoc/>
    public string GetMachineId() => _id.Value;
}
