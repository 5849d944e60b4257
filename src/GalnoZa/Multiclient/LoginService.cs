/*
 * Posts account credentials as JSON to a login endpoint and turns the reply into a session key
 * plus a name-sorted character list. Each character is bound to a world from the same reply. Any
 * HTTP failure, error code, non-JSON body, missing session or empty character list becomes an
 * InvalidOperationException. The private helpers find properties case-insensitively and accept
 * numbers written either as JSON numbers or as strings.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GalnoZa.Multiclient;

internal sealed class LoginService
{
    /// <summary>
    /// The environment variable is re-read on every access, so it overrides the default endpoint
    /// without a restart.
    /// </summary>
    private static Uri Endpoint => new(Environment.GetEnvironmentVariable("MULTICLIENT_LOGIN_URL") ?? "https://game-server.example/login");
    /// <summary>
    /// Requests slower than 20 seconds fail with a cancellation exception raised from
    /// PostAsJsonAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<LoginResult> LoginAsync(string account, string password, CancellationToken cancellationToken)
    {
        // Anonymous-type member names become the JSON keys; password takes its key from the
        // parameter name.
        var payload = new { accountname = account, password, stayloggedin = true, type = "login" };
        using HttpResponseMessage response = await _http.PostAsJsonAsync(Endpoint, payload, cancellationToken).ConfigureAwait(true);
        // The body is read before the status is checked so that an error reply's errorMessage can
        // be reported.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(true);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // A body that is not JSON fails even when the HTTP status is success; the message
            // carries the status code.
            throw new InvalidOperationException($"The login server returned HTTP {(int)response.StatusCode} without valid data.");
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            // A missing errorCode counts as 0, so only a positive code or a non-success status
            // fails. The server's errorMessage is preferred over the generic text.
            if (!response.IsSuccessStatusCode || (ReadInt(root, "errorCode") ?? 0) > 0)
            {
                throw new InvalidOperationException(ReadString(root, "errorMessage") ?? $"Error HTTP {(int)response.StatusCode}");
            }
            // TryProperty returns false for non-objects, so session must be an object holding a
            // non-blank sessionkey.
            if (!TryProperty(root, "session", out JsonElement session) || string.IsNullOrWhiteSpace(ReadString(session, "sessionkey")))
            {
                throw new InvalidOperationException("The server did not return a session key.");
            }
            if (!TryProperty(root, "playdata", out JsonElement playData))
            {
                throw new InvalidOperationException("The server did not return a character list.");
            }

            // Worlds are parsed first because each character looks up its world by id.
            Dictionary<string, WorldInfo> worlds = ParseWorlds(playData);
            List<CharacterInfo> characters = ParseCharacters(playData, worlds);
            if (characters.Count == 0)
            {
                throw new InvalidOperationException("This account has no available characters.");
            }
            // The null-forgiving operator relies on the earlier sessionkey check.
            return new LoginResult(ReadString(session, "sessionkey")!, characters);
        }
    }

    private static Dictionary<string, WorldInfo> ParseWorlds(JsonElement playData)
    {
        // Ids compare case-insensitively, and a later entry with a duplicate id overwrites the
        // earlier one.
        Dictionary<string, WorldInfo> worlds = new(StringComparer.OrdinalIgnoreCase);
        if (!TryProperty(playData, "worlds", out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return worlds;
        }
        foreach (JsonElement element in values.EnumerateArray())
        {
            string? id = ReadStringOrNumber(element, "id");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }
            string name = ReadString(element, "name") ?? "Game Server";
            // The protected address and port are preferred over the plain ones, and each falls
            // back to a fixed default when both are absent.
            string address = ReadString(element, "externaladdressprotected") ?? ReadString(element, "externaladdress") ?? "game-server.example";
            int port = ReadInt(element, "externalportprotected") ?? ReadInt(element, "externalport") ?? 7172;
            worlds[id] = new WorldInfo(id, name, address, port);
        }
        return worlds;
    }

    private static List<CharacterInfo> ParseCharacters(JsonElement playData, IReadOnlyDictionary<string, WorldInfo> worlds)
    {
        List<CharacterInfo> characters = [];
        if (!TryProperty(playData, "characters", out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return characters;
        }
        foreach (JsonElement element in values.EnumerateArray())
        {
            string? name = ReadString(element, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            string worldId = ReadStringOrNumber(element, "worldid") ?? string.Empty;
            // A character whose worldid is missing or unknown, for example 3 when only world 0
            // exists, gets the first world the dictionary enumerates. If there are no worlds, it
            // gets a synthetic default world carrying that id.
            WorldInfo world = worlds.TryGetValue(worldId, out WorldInfo? value) ? value : worlds.Values.FirstOrDefault() ?? new WorldInfo(worldId, "Game Server", "game-server.example", 7172);
            characters.Add(new CharacterInfo(name, ReadInt(element, "level") ?? 0, ReadString(element, "vocation") ?? string.Empty, world));
        }
        // Characters with blank names were skipped; the rest are ordered by name, ignoring case.
        return characters.OrderBy(character => character.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Linear, case-insensitive scan in which the first matching property wins; a non-object
    /// element always yields false.
    /// </summary>
    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Non-string values return their raw JSON text, so a numeric id 5 reads as "5". A JSON null
    /// reads as missing.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        return TryProperty(element, name, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()
            : null;
    }

    /// <summary>
    /// World and character ids may arrive as JSON strings or numbers, and both are read through
    /// ReadString.
    /// </summary>
    private static string? ReadStringOrNumber(JsonElement element, string name) => ReadString(element, name);

    private static int? ReadInt(JsonElement element, string name)
    {
        if (!TryProperty(element, name, out JsonElement value))
        {
            return null;
        }
        // A JSON number that fits Int32 is returned directly. Anything else is parsed from its
        // text, so "42" gives 42, while 3.5, a value beyond Int32 or non-numeric text gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number))
        {
            return number;
        }
        return int.TryParse(value.ToString(), out number) ? number : null;
    }
}
