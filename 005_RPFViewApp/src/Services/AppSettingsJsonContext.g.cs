#nullable enable

namespace RPFView.App.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, AllowTrailingCommas = true, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RPFView.App.Services.AppSettings))]
    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
