namespace GalnoZa.Multiclient;

/// <summary>
/// The selection list shows ToString, so it carries what a player picks by.
/// </summary>
internal sealed record CharacterInfo(string Name, int Level, string Vocation, WorldInfo World)
{
    public override string ToString() => $"{Name}  •  Level {Level} {Vocation}  •  {World.Name}";
}
