namespace ValsaRo.Desktop.Services.Updates;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UpdateInfo))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}
