/*
 * Immutable world record; its Name, Host and Port feed each ChildSession.
 */
namespace GalnoZa.Multiclient;

internal sealed record WorldInfo(string Id, string Name, string Host, int Port);
