using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.LLM;

// Source-generated JSON context precompiles serialization for the exact shapes this process
// uses, so every suggestion request + response round-trips without runtime reflection.

[JsonSerializable(typeof(SuggestionRequest))]
[JsonSerializable(typeof(SuggestionResponse))]
[JsonSerializable(typeof(CapResponse))]
[JsonSerializable(typeof(AppliedSignal))]
[JsonSerializable(typeof(QuotaEnvelope))]
[JsonSerializable(typeof(SuggestionEvent))]
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class SuggestionJsonContext : JsonSerializerContext
{
}
