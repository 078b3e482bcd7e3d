using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaRix.Update.PrintHelper;

[JsonSourceGenerationOptions(WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(PairRequest))]
[JsonSerializable(typeof(PrintRequest))]
[JsonSerializable(typeof(HelperStatusAnswer))]
[JsonSerializable(typeof(HelperPairAnswer))]
[JsonSerializable(typeof(HelperPrintersAnswer))]
[JsonSerializable(typeof(HelperOkAnswer))]
[JsonSerializable(typeof(HelperErrorAnswer))]
[JsonSerializable(typeof(PrintHelperState))]
public sealed partial class PrintHelperJson : JsonSerializerContext;
