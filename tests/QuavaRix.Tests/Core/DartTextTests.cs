/*
 * Pins the Dart-style text helpers: doubles print the shortest round-trip digits with a trailing
 * .0 and switch to exponent form at 1e21 and below 1e-6; fixed formatting rounds the exact binary
 * value; trim and parse keep Dart's rules.
 */
using QuavaRix.Core;

namespace QuavaRix.Tests.Core;

public class DartTextTests
{
    [Fact]
    public void Doubles_print_as_Dart_prints_them()
    {
        Assert.Equal("1.0", 1.0.ToDartString());
        Assert.Equal("0.30000000000000004", (0.1 + 0.2).ToDartString());
        Assert.Equal("100000000000000000000.0", 1e20.ToDartString());
        Assert.Equal("1e+21", 1e21.ToDartString());
        Assert.Equal("1.5e-7", 1.5e-7.ToDartString());
        Assert.Equal("0.000001", 1e-6.ToDartString());
    }

    [Fact]
    public void Fixed_rounds_the_exact_binary_value()
    {
        // 1.005 is held in binary as slightly less than 1.005, so it rounds down to 1.00; 2.5 is
        // exact and rounds up to 3.
        Assert.Equal("1.00", 1.005.ToStringAsFixed(2));
        Assert.Equal("3", 2.5.ToStringAsFixed(0));
        Assert.Equal("-0.00", (-0.001).ToStringAsFixed(2));
        Assert.Equal("1250.50", 1250.5m.ToStringAsFixed(2));
    }

    [Fact]
    public void Trim_keeps_what_Dart_keeps()
    {
        // The no-break space and the tab are trimmed, but the zero-width space inside stays.
        Assert.Equal("a\u200Bb", DartText.Trim("\u00A0 a\u200Bb\t"));
        Assert.Equal(2.5, DartText.Parse(" 2.5 "));
        Assert.Throws<FormatException>(() => DartText.Parse("1,000"));
    }
}
