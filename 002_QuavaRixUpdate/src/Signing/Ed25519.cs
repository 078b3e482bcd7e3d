namespace QuavaRix.Update.Signing;

using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

/// <summary>
///     Ed25519 on managed numerics.
///
///     The point and scalar arithmetic runs in C#, so the signing library has no native
///     dependency. SHA-512 is the only primitive taken from the framework.
///
///     The verification is strict: the point the signature refers to must decode to a point
///     on the curve down to the single bit that says which of its two roots to use, the key
///     must do so too, and the scalar must be below the group order. A garbled signature earns
///     a clean <b>false</b>.
/// </summary>
public static class Ed25519
{
    /// <summary>The field prime, 2²⁵⁵ − 19.</summary>
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;

    /// <summary>The order of the base point's group, 2²⁵² + 27742317777372353535851937790883648493.</summary>
    static readonly BigInteger L = BigInteger.Pow(2, 252) +
                                   BigInteger.Parse("27742317777372353535851937790883648493", CultureInfo.InvariantCulture);

    /// <summary>The curve constant, −121665/121666 mod P.</summary>
    static readonly BigInteger D = Mod(-121665 * Inverse(121666));

    /// <summary>√−1 mod P, 2^((P−1)/4).</summary>
    static readonly BigInteger SqrtMinus1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>The base point of the group (RFC 8032).</summary>
    static readonly Point Base = MakeBase();

    /// <summary>The size, in bytes, of a public key.</summary>
    public const int PublicKeySize = 32;

    /// <summary>The size, in bytes, of a signature.</summary>
    public const int SignatureSize = 64;

    /// <summary>The size, in bytes, of a seed.</summary>
    public const int SeedSize = 32;

    // ----- the four entry points the library uses ------------------------------------------

    /// <summary>The public key of the seed.</summary>
    public static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed)
    {
        (BigInteger a, _) = Expand(seed);
        return Encode(Multiply(a, Base));
    }

    /// <summary>
    ///     Signs the message with the seed. The same seed and message always give the same
    ///     signature, as in RFC 8032.
    /// </summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> message)
    {
        (BigInteger a, byte[] k) = Expand(seed);
        byte[] publicKey = Encode(Multiply(a, Base));

        // The nonce comes from the secret prefix and the message, so signing needs no randomness
        // and one seed never reuses r for different messages.
        BigInteger r = HashToScalar(k, message);
        byte[] pointR = Encode(Multiply(r, Base));
        BigInteger h = HashToScalar(pointR, publicKey, message);
        // s is reduced mod L so that it fits in 32 bytes and passes the s < L check in Verify.
        BigInteger s = Mod(r + h * a, L);

        var signature = new byte[SignatureSize];
        pointR.CopyTo(signature, 0);
        ToLittleEndian(s).CopyTo(signature, 32);
        return signature;
    }

    /// <summary>Verifies a signature: the key, the point and the scalar must all be canonical.</summary>
    public static bool Verify(
        ReadOnlySpan<byte> publicKey,
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeySize || signature.Length != SignatureSize) return false;

        Point? a = Decode(publicKey);
        if (a is null) return false;

        ReadOnlySpan<byte> pointBytes = signature[..32];
        Point? r = Decode(pointBytes);
        if (r is null) return false;

        // The top half is read as an unsigned 256-bit number; the s < L test below rejects the
        // malleable s + L form.
        BigInteger s = FromLittleEndian(signature[32..]);
        if (s >= L) return false;

        // The hash takes R exactly as the signature carries it, not re-encoded from the decoded
        // point, so it matches what the signer hashed.
        BigInteger h = HashToScalar(pointBytes, publicKey, message);
        // Cofactorless check: [s]B must equal R + [h]A exactly, with no multiplication by 8 on
        // either side.
        return Equal(Multiply(s, Base), Add(r.Value, Multiply(h, a.Value)));
    }

    /// <summary>A fresh, random seed.</summary>
    public static byte[] NewSeed() => RandomNumberGenerator.GetBytes(SeedSize);

    // ----- field arithmetic ----------------------------------------------------------------

    static BigInteger Mod(BigInteger value) => Mod(value, P);

    static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        BigInteger r = BigInteger.Remainder(value, modulus);
        // BigInteger.Remainder keeps the dividend's sign, so a negative result is shifted back
        // into [0, modulus).
        return r.Sign < 0 ? r + modulus : r;
    }

    /// <summary>The inverse, by Fermat's little theorem — P is prime.</summary>
    static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

    // ----- the group, in extended coordinates, so no division per addition -----------------

    readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    static Point Add(Point p, Point q)
    {
        BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
        BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
        // Extended-coordinate addition with T = XY/Z. It is complete for this curve, so it also
        // serves for doubling and the identity.
        BigInteger c = Mod(2 * p.T * q.T * D);
        BigInteger e = Mod(2 * p.Z * q.Z);
        // f, g, h and i are left unreduced; Mod is applied to each product on the next line.
        BigInteger f = b - a;
        BigInteger g = e - c;
        BigInteger h = e + c;
        BigInteger i = b + a;
        return new Point(Mod(f * g), Mod(h * i), Mod(g * h), Mod(f * i));
    }

    static Point Multiply(BigInteger scalar, Point point)
    {
        // (0, 1, 1, 0) is the neutral element, so multiplying by a zero scalar yields the
        // identity.
        var result = new Point(0, 1, 1, 0);
        // Plain double-and-add: the time taken depends on the scalar's bits.
        while (scalar.Sign > 0)
        {
            if (!scalar.IsEven) result = Add(result, point);
            point = Add(point, point);
            scalar >>= 1;
        }

        return result;
    }

    /// <summary>Equality as points of the group, in projective coordinates: each component is compared with Z cancelled out.</summary>
    static bool Equal(Point p, Point q) =>
        Mod((p.X * q.Z) - (q.X * p.Z)).IsZero && Mod((p.Y * q.Z) - (q.Y * p.Z)).IsZero;

    // ----- from a byte string to a point and back ------------------------------------------

    /// <summary>
    ///     The x-coordinate for the y-coordinate, with its sign fixed — 0 or 1. With no such point at
    ///     all there is no x, and nothing to return.
    /// </summary>
    static BigInteger? RecoverX(BigInteger y, int sign)
    {
        // Rejects y encoded at or above P, so each point has one encoding; the 255-bit field can
        // hold values up to 2²⁵⁵ − 1.
        if (y >= P) return null;

        // From the curve equation −x² + y² = 1 + d·x²·y², which gives x² = (y² − 1)/(d·y² + 1).
        // The denominator is never zero because d is not a square mod P.
        BigInteger x2 = Mod((y * y - 1) * Inverse((D * y * y) + 1));
        // When x is zero only sign 0 is valid; a set sign bit with x = 0 would be a second
        // encoding of the same point.
        if (x2.IsZero) return sign == 0 ? BigInteger.Zero : null;

        // Since P ≡ 5 (mod 8), x2^((P+3)/8) is a square root of x2 or of −x2. The next line
        // corrects the second case by multiplying by √−1.
        BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
        if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtMinus1);
        if (!Mod(x * x - x2).IsZero) return null;
        // The sign bit picks x by parity; since P is odd, P − x always has the opposite parity.
        if ((int)(x & 1) != sign) x = P - x;
        return x;
    }

    static Point MakeBase()
    {
        BigInteger y = Mod(4 * Inverse(5));   // 4/5, the y of the base point
        BigInteger x = RecoverX(y, 0) ?? throw new InvalidOperationException("Ed25519 base point");
        return new Point(x, y, 1, Mod(x * y));
    }

    static byte[] Encode(Point point)
    {
        // Converting to affine coordinates costs one inversion, because the bytes need the unique
        // x and y.
        BigInteger z = Inverse(point.Z);
        BigInteger x = Mod(point.X * z);
        byte[] output = ToLittleEndian(Mod(point.Y * z));
        if (!x.IsEven) output[31] |= 0x80;   // the sign is the top bit, as in RFC 8032
        return output;
    }

    /// <summary>The point, or nothing when it is not a 32-byte string for one on the curve.</summary>
    static Point? Decode(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length != 32) return null;

        Span<byte> bytes = stackalloc byte[32];
        encoded.CopyTo(bytes);
        int sign = bytes[31] >> 7;
        // Bit 255 carries x's sign, not y, so it is cleared before y is read.
        bytes[31] &= 0x7f;

        BigInteger y = FromLittleEndian(bytes);
        BigInteger? x = RecoverX(y, sign);
        return x is null ? null : new Point(x.Value, y, 1, Mod(x.Value * y));
    }

    /// <summary>The scalar and the second half of SHA-512(seed), as RFC 8032 has a signer keep them.</summary>
    static (BigInteger A, byte[] Prefix) Expand(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != SeedSize) throw new ArgumentException("An Ed25519 seed is 32 bytes.", nameof(seed));

        byte[] digest = SHA512.HashData(seed);
        // Clamping: the mask clears the low three bits, making a a multiple of 8, and clears bits
        // 255 and above; bit 254 is then set. So a always lies in [2²⁵⁴, 2²⁵⁵).
        BigInteger a = (FromLittleEndian(digest.AsSpan(0, 32)) & ((BigInteger.One << 254) - 8)) | (BigInteger.One << 254);
        return (a, digest[32..]);
    }

    /// <summary>SHA-512 of the byte strings, read as one little-endian number, mod L.</summary>
    static BigInteger HashToScalar(ReadOnlySpan<byte> first, ReadOnlySpan<byte> message)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(first);
        hash.AppendData(message);
        return Mod(FromLittleEndian(hash.GetHashAndReset()), L);
    }

    static BigInteger HashToScalar(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> message)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(first);
        hash.AppendData(second);
        hash.AppendData(message);
        return Mod(FromLittleEndian(hash.GetHashAndReset()), L);
    }

    static BigInteger FromLittleEndian(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: false);

    static byte[] ToLittleEndian(BigInteger value)
    {
        var bytes = new byte[32];
        // Throws for values of 2²⁵⁶ or more; the values passed in are reduced mod P or L, so they
        // fit.
        if (!value.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false))
            throw new InvalidOperationException("Ed25519 value does not fit in 32 bytes.");
        return bytes;
    }
}
