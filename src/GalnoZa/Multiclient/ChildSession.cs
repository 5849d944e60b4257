using System.Text.Json;

namespace GalnoZa.Multiclient;

/// <summary>
/// Written as multiclient-session.json into one client's profile folder. It holds no password.
/// </summary>
internal sealed record ChildSession(int ClientVersion, string SessionKey, string WorldName, string WorldHost, int WorldPort, string CharacterName, int Slot)
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}
