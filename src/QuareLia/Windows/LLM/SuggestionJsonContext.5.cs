using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.LLM;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SuggestionRequest))]
[JsonSerializable(typeof(SuggestionResponse))]
[JsonSerializable(typeof(CapResponse))]
[JsonSerializable(typeof(AppliedSignal))]
[JsonSerializable(typeof(QuotaEnvelope))]
[JsonSerializable(typeof(SuggestionEvent))]
internal partial class SuggestionJsonContext : JsonSerializerContext;
