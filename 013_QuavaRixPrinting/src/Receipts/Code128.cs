using ZXing.OneD;

namespace QuavaRix.Printing.Receipts;

/// <summary>Code 128 bars for a <see cref="BarcodeBlock"/>, from ZXing's writer.</summary>
internal static class Code128
{
    /// <summary>The payload's modules left to right, true for a bar, without quiet zones.</summary>
    public static bool[] Modules(string payload) => new Code128Writer().encode(payload);
}
