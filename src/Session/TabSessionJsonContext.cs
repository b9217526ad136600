namespace QuareFen.DockHost.Presentation.Session {
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(TabSessionState))]
    public partial class TabSessionJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
