/*
 * Checks that a derived UUID parses as a GUID and decodes back to its seed and id while other text
 * does not, and that Dec turns a double into a decimal without binary noise and rejects NaN and
 * non-numeric text.
 */
using QuavaRix.Core;

namespace QuavaRix.Tests.Core;

public class IdentityTests
{
    [Fact]
    public void Derived_uuid_reads_back_to_seed_and_id()
    {
        var seed = DerivedUuid.NewSeed();
        var uuid = DerivedUuid.Encode(seed, 42);
        Assert.True(Guid.TryParse(uuid, out _));
        Assert.True(DerivedUuid.TryDecode(uuid, out var back, out var id));
        Assert.Equal((seed, 42L), (back, id));
        Assert.False(DerivedUuid.TryDecode("not-a-uuid", out _, out _));
    }

    [Fact]
    public void Reals_become_decimals_without_binary_noise()
    {
        Assert.Equal(0.3m, Dec.FromReal(0.1 + 0.2));
        Assert.Throws<ArgumentOutOfRangeException>(() => Dec.FromReal(double.NaN));
        Assert.Throws<FormatException>(() => Dec.FromDb("abc"));
    }
}
