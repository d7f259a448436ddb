using System.Text.Json;
using System.Text.Json.Serialization;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.LLM;

[JsonSerializable(typeof(SuggestionRequest))]
[JsonSerializable(typeof(SuggestionResponse))]
[JsonSerializable(typeof(CapResponse))]
[JsonSerializable(typeof(AppliedSignal))]
[JsonSerializable(typeof(QuotaEnvelope))]
[JsonSerializable(typeof(SuggestionEvent))]
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal partial class SuggestionJsonContext : JsonSerializerContext
{
}
