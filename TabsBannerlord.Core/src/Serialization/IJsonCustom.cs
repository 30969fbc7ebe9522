namespace TabsBannerlord.Core.Serialization;

/// <summary>
/// Opt-in hook for a collection or type whose shape the generic reflection
/// mapping can't express.
/// </summary>
public interface IJsonCustom
{
    /// <summary>Serializes via the supplied serializer.</summary>
    JsonNode ToJson(JsonSerializer serializer);
    /// <summary>
    /// Restores this instance from a node previously produced by ToJson.
    /// </summary>
    void FromJson(JsonNode node, JsonSerializer serializer);
}
