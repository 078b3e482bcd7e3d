using System.Security.Cryptography;
using System.Text;

namespace QuavaRix.Counters;

/// <summary>
/// The 6-digit code shown on the main counter's screen while a till is being
/// added. One at a time: opening one invalidates the last.
/// </summary>
public sealed class PairingWindow
{
    public const string NotWaitingMessage =
        "The main counter is not waiting to add a till right now. " +
        "On the main counter open Settings → Counters, press \"Add a till\", and read the code it shows.";
    public const string WrongCodeMessage =
        "That code is not right. Check the six digits showing on the main counter and type them again.";
    private readonly Lock _gate = new();
    private string? _code;
    private DateTimeOffset _expires;
    private int _failures;

    public event EventHandler? Changed;

    public string? Code
    {
        get { lock (_gate) return _code; }
    }

    public DateTimeOffset Expires
    {
        get { lock (_gate) return _expires; }
    }

    public (string Code, DateTimeOffset Expires) Open(DateTimeOffset now)
    {
        // The range 100000 to 999999 always yields exactly six digits with no leading zero.
        var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        var expires = now + LanProtocol.PairingCodeLifetime;
        // A new code resets the failure count, so tries against an earlier code do not count
        // against this one.
        lock (_gate) { _code = code; _expires = expires; _failures = 0; }
        Changed?.Invoke(this, EventArgs.Empty);
        return (code, expires);
    }

    public void Close()
    {
        lock (_gate) _code = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsOpen(DateTimeOffset now)
    {
        lock (_gate) return _code is not null && now < _expires;
    }

    /// <summary>The proof of the code, bound to a certificate fingerprint and a nonce.</summary>
    public static string Proof(string code, string fingerprint, string nonce)
    {
        var key = Encoding.UTF8.GetBytes(code.Trim());
        // Binding the proof to the certificate fingerprint means a proof made against a different
        // server is of no use on this one.
        var msg = Encoding.UTF8.GetBytes($"quavarix-pair/1|{fingerprint}|{nonce}");
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, msg));
    }

    public PairingRefusal? AcceptProof(string? proof, string? nonce, string fingerprint, DateTimeOffset now) =>
        Accept(now, code => proof is not null && nonce is not null
            // Fixed-time, because this one is computed from the secret code.
            && CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Proof(code, fingerprint, nonce)),
                    Encoding.ASCII.GetBytes(proof)));

    /// <summary>The fallback: the code itself, compared in full.</summary>
    public PairingRefusal? AcceptCode(string? code, DateTimeOffset now) =>
        Accept(now, expected => code is not null
            // Fixed-time for a guess of the right length; a guess of any other
            // length is simply wrong.
            && CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected),
                    Encoding.ASCII.GetBytes(code.Trim())));

    private PairingRefusal? Accept(DateTimeOffset now, Func<string, bool> matches)
    {
        PairingRefusal? refusal = null;
        lock (_gate)
        {
            if (_code is null || now >= _expires)
                // Name the cause and say what to do, instead of the bare code.
                refusal = new PairingRefusal("bad_pairing_code", NotWaitingMessage);
            else if (!matches(_code))
            {
                _failures++;
                // After five wrong tries the code is dropped and a fresh one must be opened, which
                // bounds guessing to five of the 900,000 possible codes.
                if (_failures >= LanProtocol.PairingAttempts) _code = null; // too many tries
                refusal = new PairingRefusal("bad_pairing_code", WrongCodeMessage);
            }
            else _code = null; // one use
        }
        // Changed fires on every attempt, refused or accepted, outside the lock so handlers may
        // read Code or Expires without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);
        return refusal;
    }
}
