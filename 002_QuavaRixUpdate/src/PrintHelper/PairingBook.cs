using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuavaRix.Update.PrintHelper;

/// <summary>
/// The one-time code, the paired browsers and the brute-force guard for the print
/// helper. Nothing here touches the network or the disk itself - the server reads the
/// request and the store writes the file. One lock covers all of it, because the HTTP
/// listener answers several requests at once.
/// </summary>
public sealed class PairingBook
{
    private readonly PrintHelperOptions _options;
    private readonly IPrintHelperStore _store;
    private readonly IUpdateClock _clock;
    private readonly object _gate = new();
    private readonly List<PairedBrowser> _paired;

    private string? _code;
    private DateTimeOffset _codeExpires;
    private int _wrongTries;
    private DateTimeOffset _lastSave;

    /// <summary>The browsers paired when the helper started. Anything that does not look like a token is dropped.</summary>
    public PairingBook(PrintHelperOptions options, IPrintHelperStore store, IUpdateClock clock)
    {
        _options = options;
        _store = store;
        _clock = clock;
        // Rows with a malformed hash or an origin no longer allowed are dropped here, so removing
        // an origin from the options unpairs its browsers on the next start.
        _paired = store.Load().Paired
            .Where(p => p.TokenSha256.Length == 64 && options.Origins.Contains(p.Origin, StringComparer.Ordinal))
            .ToList();
        // Starting from now means the first throttled last-used save comes ten minutes after
        // start, not on the first print.
        _lastSave = clock.Now;
    }

    /// <summary>How many browsers trust this helper.</summary>
    public int PairedCount
    {
        get { lock (_gate) { return _paired.Count; } }
    }

    /// <summary>A new six-digit code, the lifetime before the screen has to start over.</summary>
    public PrintHelperPairing ShowCode()
    {
        lock (_gate)
        {
            // GetInt32 excludes the upper bound, so codes run 000000 to 999999 and D6 keeps the
            // leading zeros.
            _code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            _codeExpires = _clock.Now + _options.PairCodeLifetime;
            // A fresh code resets the wrong-try count, so the attempt limit applies per code.
            _wrongTries = 0;
            return Info(_code, _codeExpires);
        }
    }

    /// <summary>The pairing state without producing a new code.</summary>
    public PrintHelperPairing Describe()
    {
        lock (_gate)
        {
            return Info(null, null);
        }
    }

    /// <summary>
    /// Exchange the code for a token. <c>null</c> plus the reason key when the code is
    /// wrong, old or was already used.
    /// </summary>
    public string? Pair(string code, string origin, string label, out string error)
    {
        lock (_gate)
        {
            // An expired code is cleared here so later tries keep failing until a new code is
            // shown.
            if (_code is null || _clock.Now >= _codeExpires)
            {
                _code = null;
                error = "pair.no_code";
                return null;
            }
            // Both sides are compared as bytes in fixed time, so how long the check takes does not
            // reveal how many leading digits matched.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes((code ?? string.Empty).Trim()), Encoding.ASCII.GetBytes(_code)))
            {
                _wrongTries++;
                // After PairAttempts wrong tries the code is burned; with an attempt limit of 5, a
                // guesser gets 5 of a million chances per code shown.
                if (_wrongTries >= _options.PairAttempts)
                {
                    _code = null;
                }
                error = "pair.wrong_code";
                return null;
            }
            // The code is cleared before the token is made, so one code pairs exactly one browser.
            _code = null;
            // 32 random bytes give a 43-character Base64Url token, well under the 128 limit
            // IsPaired accepts.
            var token = Base64Url(RandomNumberGenerator.GetBytes(32));
            var now = _clock.Now;
            _paired.Add(new PairedBrowser
            {
                TokenSha256 = Hash(token),
                Origin = origin,
                Label = Label(label),
                PairedAt = now,
                LastUsed = now,
            });
            // Past the cap the least recently used browser is evicted, which may be one paired
            // earlier than the new one.
            while (_paired.Count > _options.MaxPairedBrowsers)
            {
                _paired.Remove(_paired.MinBy(p => p.LastUsed)!);
            }
            SaveLocked();
            error = string.Empty;
            return token;
        }
    }

    /// <summary>True when the token and the origin belong to a paired browser.</summary>
    public bool IsPaired(string? token, string origin)
    {
        // Over-long tokens are refused before hashing so a request cannot make the helper hash an
        // arbitrarily large string.
        if (string.IsNullOrEmpty(token) || token.Length > 128)
        {
            return false;
        }
        var hash = Encoding.ASCII.GetBytes(Hash(token));
        lock (_gate)
        {
            // Compare every row, so the answer does not depend on where it matched.
            var match = -1;
            for (var i = 0; i < _paired.Count; i++)
            {
                if (CryptographicOperations.FixedTimeEquals(hash, Encoding.ASCII.GetBytes(_paired[i].TokenSha256))
                    && _paired[i].Origin == origin)
                {
                    match = i;
                }
            }
            if (match < 0)
            {
                return false;
            }
            var now = _clock.Now;
            // The record is replaced with a copy because the rows are immutable records.
            _paired[match] = _paired[match] with { LastUsed = now };
            // Printing happens all day and may not write the disk every time. The date
            // that matters is overwhelmingly the pairing moment, so ten minutes is fine.
            if (now - _lastSave > TimeSpan.FromMinutes(10))
            {
                SaveLocked();
            }
            return true;
        }
    }

    /// <summary>Forget the browser that holds this token. True when something was forgotten.</summary>
    public bool Forget(string? token, string origin)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        var hash = Hash(token);
        lock (_gate)
        {
            // The origin must match as well, so a token taken to another allowed origin cannot
            // unpair its browser.
            var removed = _paired.RemoveAll(p => p.TokenSha256 == hash && p.Origin == origin);
            if (removed > 0)
            {
                SaveLocked();
            }
            return removed > 0;
        }
    }

    /// <summary>Forget every browser and any open pairing code.</summary>
    public int ForgetAll()
    {
        lock (_gate)
        {
            var count = _paired.Count;
            _paired.Clear();
            _code = null;
            // Saved even when nothing was paired, so the file is rewritten empty either way.
            SaveLocked();
            return count;
        }
    }

    /// <summary>The SHA-256 of a token as lowercase hex, the only form that is stored.</summary>
    internal static string Hash(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The label the browser sent, without control characters and not too long.</summary>
    private static string Label(string? label)
    {
        // Control characters are stripped before the 60-character cut, then trimmed, so the result
        // may be shorter than 60.
        var clean = new string((label ?? string.Empty).Where(c => !char.IsControl(c)).Take(60).ToArray()).Trim();
        return clean.Length == 0 ? "A browser" : clean;
    }

    private PrintHelperPairing Info(string? code, DateTimeOffset? expires) => new()
    {
        Enabled = _options.Enabled,
        Code = code,
        ExpiresAt = expires,
        Port = _options.Port,
        Origins = _options.Origins,
        Paired = _paired
            .OrderByDescending(p => p.LastUsed)
            .Select(p => new PairedBrowserInfo { Origin = p.Origin, Label = p.Label, PairedAt = p.PairedAt, LastUsed = p.LastUsed })
            .ToList(),
    };

    private void SaveLocked()
    {
        // A copy of the list is handed to the store, so later changes under the lock do not alter
        // what a store keeps.
        _store.Save(new PrintHelperState { Paired = _paired.ToList() });
        _lastSave = _clock.Now;
    }
}
