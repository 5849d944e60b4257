/*
 * Drives MainForm end to end. Each test writes a shell script to act as the client, logs in
 * against a FakeLoginServer, ticks characters and presses OPEN, then checks the pane layout, the
 * arguments and session file each client got, or that the clients are stopped. Every test body
 * runs through OnUiThread, and WaitFor pumps events so that the timer can dismiss dialogs while a
 * test waits.
 */
using System.Diagnostics;
using System.Text.Json;
using static GalnoZa.Multiclient.Tests.MainFormTests;

namespace GalnoZa.Multiclient.Tests;

/// <summary>
/// Opens characters through MainForm with a shell script of the test's own as client/otclient.exe.
/// The profile folders go under a temporary XDG_DATA_HOME, and a timer closes every message box as
/// it shows, keeping its title in _dialogs.
/// </summary>
public sealed class DashboardTests : IDisposable
{
    private readonly string _client = Path.Combine(AppContext.BaseDirectory, "client", "otclient.exe");
    /// <summary>
    /// Made with the instance, so MULTICLIENT_LOGIN_URL already points at it when MainForm logs in,
    /// and Dispose stops it and clears the variable.
    /// </summary>
    private readonly FakeLoginServer _server = new(LoginServiceTests.Reply);
    private readonly List<string> _dialogs = [];
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };

    // Mono reads XDG_DATA_HOME once, so it is set before any test asks for the folder.
    static DashboardTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

    /// <summary>
    /// The handler is attached per instance, but the timer only starts ticking once Open starts it.
    /// </summary>
    public DashboardTests() => _timer.Tick += CloseDialogs;

    /// <summary>
    /// Runs on the UI thread, where the timer was made and started. It deletes the script and the
    /// whole profile root, so the next test starts with no slot folders.
    /// </summary>
    public void Dispose() => OnUiThread(() =>
    {
        _timer.Dispose();
        _server.Dispose();
        File.Delete(_client);
        Directory.Delete(Profiles, true);
    });

    private void CloseDialogs(object? sender, EventArgs args)
    {
        // ToList copies the modal forms first, because closing a dialog changes
        // Application.OpenForms while it is being enumerated.
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
        {
            _dialogs.Add(dialog.Text);
            dialog.Close();
        }
    }

    /// <summary>
    /// The folder for slot n is slot-n under this root. The scripts write their files there through
    /// $dir.
    /// </summary>
    private static string Profiles => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoZa-Multiclient");

    private static string Slot(int slot) => Path.Combine(Profiles, $"slot-{slot}");

    /// <summary>
    /// Logs in, checks the first characters and presses OPEN. The script gets the profile folder
    /// as $dir.
    /// </summary>
    private MainForm Open(string script, int count)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_client)!);
        // The script gets $dir by stripping --user-dir= from its first argument, so the launcher
        // must pass that option first.
        File.WriteAllText(_client, "#!/bin/sh\ndir=\"${1#--user-dir=}\"\n" + script + "\n");
        // Waits for chmod so the file is executable before MainForm tries to start it.
        Process.Start("chmod", $"+x \"{_client}\"")!.WaitForExit();
        _timer.Start();
        var form = new MainForm();
        var list = LogIn(form);
        for (var index = 0; index < count; index++)
            list.SetItemChecked(index, true);
        // With count 2, the first two entries in sorted order are checked: Amy and Bob.
        Button(form, "OPEN CHARACTERS IN 2 × 2").PerformClick();
        return form;
    }

    [Fact]
    public void OpensEachCharacterInItsPaneWithItsOwnSession() => OnUiThread(() =>
    {
        // printf writes each argument on its own line, so a file holding one trimmed line shows
        // that the client got only --user-dir.
        using var form = Open("printf '%s\\n' \"$@\" > \"$dir/args\"", 2);
        WaitFor(() => _dialogs.Contains("Unable to open Multiclient"));

        var grid = All(form).OfType<TableLayoutPanel>().Single();
        // Panes fill the grid row by row: the first character goes to column 0, row 0, and the
        // second to column 1, row 0.
        Assert.Equal(["Amy 0,0", "Bob 1,0"], All(form).OfType<ClientPane>().Select(pane => $"{pane.Character.Name} {grid.GetColumn(pane)},{grid.GetRow(pane)}"));
        // Bob is the second checked character and gets slot 2, so slots are numbered from 1.
        Assert.Equal("--user-dir=" + Slot(2), File.ReadAllText(Path.Combine(Slot(2), "args")).Trim());
        using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(Slot(2), "multiclient-session.json")));
        Assert.Equal(
            ["clientVersion=1525", "sessionKey=KEY1", "worldName=Aurelia", "worldHost=127.0.0.1", "worldPort=7172", "characterName=Bob", "slot=2"],
            session.RootElement.EnumerateObject().Select(property => $"{property.Name}={property.Value}"));
    });

    [Fact]
    public void MaximisesAPaneAndReturnsToTheGrid() => OnUiThread(() =>
    {
        using var form = Open("exit 0", 4);
        WaitFor(() => _dialogs.Contains("Unable to open Multiclient"));
        var grid = All(form).OfType<TableLayoutPanel>().Single();
        var panes = All(form).OfType<ClientPane>().ToList();
        string Layout() => string.Join(" ", panes.Select(pane => pane.Visible ? $"{grid.GetColumn(pane)},{grid.GetRow(pane)}/{grid.GetColumnSpan(pane)}x{grid.GetRowSpan(pane)}" : "-"));

        Button(panes[3], "\u26F6").PerformClick();
        Assert.Equal("- - - 0,0/2x2", Layout());
        Assert.Contains(All(form).OfType<Label>(), label => label.Text == "Dee expanded • press ▦ to return");

        Button(panes[3], "\u25A6").PerformClick();
        Assert.Equal("0,0/1x1 1,0/1x1 0,1/1x1 1,1/1x1", Layout());
    });

    [Fact]
    public void ShowsClientClosedWhenTheClientExits() => OnUiThread(() =>
    {
        // exit 0 makes the client end at once, so its pane must switch to the closed label.
        using var form = Open("exit 0", 1);

        WaitFor(() => All(form).OfType<Label>().Any(label => label.Text == "Client closed"));
    });

    [Fact]
    public void ClosingTheLauncherStopsItsClients() => OnUiThread(() =>
    {
        // exec replaces the shell with sleep under the same pid, so the pid in the file is the
        // running process that closing the launcher must stop.
        using var form = Open("echo $$ > \"$dir/pid\"\nexec sleep 30", 2);
        var pids = new[] { 1, 2 }.Select(slot => Path.Combine(Slot(slot), "pid")).Select(file => WaitFor(() => File.Exists(file) ? File.ReadAllText(file).Trim() : null)).ToList();
        // /proc/<pid> exists only while that process is alive, so these checks depend on Linux.
        Assert.All(pids, pid => Assert.True(Directory.Exists($"/proc/{pid}")));

        form.Close();

        WaitFor(() => pids.All(pid => !Directory.Exists($"/proc/{pid}")));
    });
}
