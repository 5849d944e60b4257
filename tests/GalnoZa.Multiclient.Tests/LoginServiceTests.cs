/*
 * Checks LoginService against a FakeLoginServer: the request must carry the account name and
 * password, and the worlds and characters in the reply must be joined and sorted. Refused logins
 * must raise messages the user can read. Reply also feeds MainFormTests and DashboardTests.
 */
namespace GalnoZa.Multiclient.Tests;

public class LoginServiceTests
{
    /// <summary>
    /// Reply mixes string and number ids and ports, null protected fields, an unknown world id 99,
    /// a blank name and a lowercase name, so each parsing rule gets exercised.
    /// </summary>
    internal const string Reply = """
        {"session":{"sessionkey":"KEY1"},"playdata":{
          "worlds":[{"id":1,"name":"Aurelia","externaladdress":"10.0.0.9","externaladdressprotected":"127.0.0.1","externalport":7000,"externalportprotected":7172},
                    {"id":"2","name":"Borvik","externaladdressprotected":null,"externaladdress":"127.0.0.2","externalport":"7173"}],
          "characters":[{"worldid":"1","name":"zed","level":8,"vocation":"Knight"},
                        {"worldid":2,"name":"Amy","level":20,"vocation":"Druid"},
                        {"worldid":99,"name":"Bob","level":5,"vocation":"Sorcerer"},
                        {"worldid":1,"name":" ","level":1},
                        {"worldid":1,"name":"Cid","level":3,"vocation":"Paladin"},
                        {"worldid":2,"name":"Dee","level":4,"vocation":"Druid"}]}}
        """;

    [Fact]
    public async Task LogsInAndReadsTheCharacters()
    {
        using var server = new FakeLoginServer(Reply);

        LoginResult result = await new LoginService().LoginAsync("demo", "secret", CancellationToken.None);

        Assert.Contains("\"accountname\":\"demo\"", server.LastRequest);
        Assert.Contains("\"password\":\"secret\"", server.LastRequest);
        Assert.Equal("KEY1", result.SessionKey);
        // Sorted by name, case-insensitively; the nameless one is dropped.
        Assert.Equal(["Amy", "Bob", "Cid", "Dee", "zed"], result.Characters.Select(character => character.Name));
        // A string id finds a numeric world and a numeric id a string one; protected address and
        // port win over the plain ones, unless null.
        Assert.Equal(new WorldInfo("1", "Aurelia", "127.0.0.1", 7172), result.Characters[4].World);
        Assert.Equal(new WorldInfo("2", "Borvik", "127.0.0.2", 7173), result.Characters[0].World);
        // An unknown world falls back to the first one.
        Assert.Equal("Aurelia", result.Characters[1].World.Name);
        Assert.Equal(20, result.Characters[0].Level);
        Assert.Equal("Druid", result.Characters[0].Vocation);
    }

    /// <summary>
    /// Each case pairs a reply with the exact message expected. The HTML body shows that a 200
    /// status without parseable JSON is still refused. In the last case, entries that have an empty
    /// name or no name leave no characters.
    /// </summary>
    [Theory]
    [InlineData("""{"errorCode":3,"errorMessage":"Account name or password is not correct."}""", "Account name or password is not correct.")]
    [InlineData("<html>busy</html>", "The login server returned HTTP 200 without valid data.")]
    [InlineData("""{"session":{},"playdata":{}}""", "The server did not return a session key.")]
    [InlineData("""{"session":{"sessionkey":"K"}}""", "The server did not return a character list.")]
    [InlineData("""{"session":{"sessionkey":"K"},"playdata":{"characters":[{"name":""},{"level":9}]}}""", "This account has no available characters.")]
    public async Task RefusedLoginsGiveTheUserAMessage(string reply, string message)
    {
        using var server = new FakeLoginServer(reply);

        // Every refusal must come out as InvalidOperationException, not as a parsing or HTTP
        // exception.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new LoginService().LoginAsync("demo", "secret", CancellationToken.None));

        Assert.Equal(message, error.Message);
    }
}
