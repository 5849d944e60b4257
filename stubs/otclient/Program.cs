// Stand-in for the game client, to try the launcher on this machine: not the real client.
// It reads --user-dir=DIR and the session file the launcher wrote there, and opens one window
// that shows the session's character, world, slot and client version. It ends when its window
// closes.
using System.Text.Json;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        const string prefix = "--user-dir=";
        string directory = args.First(arg => arg.StartsWith(prefix, StringComparison.Ordinal)).Substring(prefix.Length);
        using JsonDocument session = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "multiclient-session.json")));
        JsonElement root = session.RootElement;
        string? character = root.GetProperty("characterName").GetString();

        Application.EnableVisualStyles();
        Application.Run(new Form
        {
            Text = character,
            Size = new System.Drawing.Size(480, 320),
            Controls =
            {
                new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Text = $"{character}\n"
                        + $"World: {root.GetProperty("worldName").GetString()}\n"
                        + $"Host: {root.GetProperty("worldHost").GetString()}:{root.GetProperty("worldPort").GetInt32()}\n"
                        + $"Slot: {root.GetProperty("slot").GetInt32()}\n"
                        + $"Client version: {root.GetProperty("clientVersion").GetInt32()}"
                }
            }
        });
    }
}
