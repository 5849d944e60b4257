/*
 * Pairs the session key with the characters a login returned.
 */
namespace GalnoZa.Multiclient;

internal sealed record LoginResult(string SessionKey, IReadOnlyList<CharacterInfo> Characters);
