/*
 * Runs one window through three screens inside _content: a login card, a checklist that allows up
 * to four characters, and a 2 × 2 dashboard where each ClientPane launches one client process.
 * Every screen change first calls ClearContent, which disposes the previous screen's controls. A
 * successful login is kept in _loginResult, and its session key and character list feed the later
 * screens and every ChildSession. _operation holds the cancellation source for the running login
 * or launch and is canceled when the form closes. Window moves and resizes are passed on to each
 * pane so it can reposition its client window.
 */
namespace GalnoZa.Multiclient;

internal sealed class MainForm : Form
{
    private static readonly Color Background = Color.FromArgb(13, 18, 24);
    private static readonly Color Card = Color.FromArgb(27, 35, 45);
    private static readonly Color Gold = Color.FromArgb(221, 170, 51);
    private static readonly Color TextColor = Color.FromArgb(233, 237, 242);
    /// <summary>
    /// Passed as the first ChildSession argument, so every slot gets the same value.
    /// </summary>
    private const int ClientVersion = 1525;
    private readonly LoginService _loginService = new();
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new();
    /// <summary>
    /// Panes of the current dashboard, in selection order. Index i gives grid cell (i % 2, i / 2)
    /// and slot number i + 1. Only StopAllClients empties this list.
    /// </summary>
    private readonly List<ClientPane> _panes = [];
    /// <summary>
    /// Each new login or launch cancels the previous source before replacing it, so at most one
    /// token is live.
    /// </summary>
    private CancellationTokenSource? _operation;
    private LoginResult? _loginResult;
    /// <summary>
    /// The pane that spans the whole grid, or null while all panes show in the 2 × 2 view.
    /// </summary>
    private ClientPane? _maximizedPane;

    public MainForm()
    {
        Text = "Tibia CalraRo Multiclient";
        BackColor = Background;
        ForeColor = TextColor;
        MinimumSize = new Size(1150, 720);
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;

        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(20, 27, 35) };
        var title = new Label { Dock = DockStyle.Left, Width = 560, Text = "⚔  TIBIA CALRARO  •  MULTICLIENT", Font = new Font("Georgia", 15, FontStyle.Bold), ForeColor = Gold, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(20, 0, 0, 0) };
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleRight;
        _status.Padding = new Padding(0, 0, 20, 0);
        _status.ForeColor = Color.FromArgb(143, 158, 171);
        _status.Text = "Ready";
        header.Controls.Add(title);
        header.Controls.Add(_status);

        // The header is added last, so it docks first and takes the top strip. _content then fills
        // whatever space is left.
        Controls.Add(_content);
        Controls.Add(header);
        FormClosing += (_, _) => StopAllClients();
        Move += (_, _) => RepositionClients();
        // On resize, each pane rechecks its client visibility before the client windows are moved
        // to their new bounds.
        Resize += (_, _) =>
        {
            foreach (var pane in _panes)
                pane.UpdateClientVisibility();
            RepositionClients();
        };
        ShowLogin();
    }

    private void ShowLogin()
    {
        ClearContent();
        _status.Text = "One login • up to 4 characters";

        // The two 50% margins around a fixed 500 × 410 cell keep the card centered at any window
        // size.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 410));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        var card = new Panel { Dock = DockStyle.Fill, BackColor = Card, Padding = new Padding(42) };
        // The rows hold, in order: title, account label and box, password label and box, a 25 px
        // gap, the button, and a note that takes the remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 8, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label { Text = "One login. Four adventures.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = TextColor, TextAlign = ContentAlignment.MiddleLeft };
        var accountLabel = MakeFieldLabel("Email or account");
        var account = MakeTextBox(false);
        var passwordLabel = MakeFieldLabel("Password");
        var password = MakeTextBox(true);
        var login = MakePrimaryButton("LOG IN AND CHOOSE CHARACTERS");

        layout.Controls.Add(title);
        layout.Controls.Add(accountLabel);
        layout.Controls.Add(account);
        layout.Controls.Add(passwordLabel);
        layout.Controls.Add(password);
        // This empty panel fills the 25 px gap row. The table fills cells in the order controls
        // are added, so without it the button and note would shift up one row.
        layout.Controls.Add(new Panel());
        layout.Controls.Add(login);
        layout.Controls.Add(new Label { Text = "Your password stays in memory and is never written to the four client profiles.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(150, 164, 178), Padding = new Padding(0, 15, 0, 0) });
        card.Controls.Add(layout);
        root.Controls.Add(card, 1, 1);
        _content.Controls.Add(root);

        // Shared by the button click and the Enter key in the password box.
        async Task SendLoginAsync()
        {
            if (string.IsNullOrWhiteSpace(account.Text) || string.IsNullOrWhiteSpace(password.Text))
            {
                MessageBox.Show(this, "Enter your account and password.", "Missing information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Inputs stay disabled while the request is pending, which blocks a second submit. The
            // failure branches enable them again; on success the screen is replaced instead.
            login.Enabled = account.Enabled = password.Enabled = false;
            _status.Text = "Connecting to the login server…";
            _operation?.Cancel();
            _operation = new CancellationTokenSource();
            try
            {
                // The account is trimmed and the password is sent exactly as typed. The box is
                // cleared only after a successful login.
                _loginResult = await _loginService.LoginAsync(account.Text.Trim(), password.Text, _operation.Token);
                password.Clear();
                ShowCharacterSelection();
            }
            catch (OperationCanceledException)
            {
                // If our own token asked for cancellation, this was a deliberate cancel. Any other
                // cancellation is reported as a timeout and the form is enabled again.
                if (_operation.IsCancellationRequested)
                    _status.Text = "Operation canceled";
                else
                {
                    MessageBox.Show(this, "The login server did not respond in time.", "Connection timed out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _status.Text = "The login server did not respond";
                    login.Enabled = account.Enabled = password.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Unable to log in", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _status.Text = "Login failed";
                login.Enabled = account.Enabled = password.Enabled = true;
            }
        }
        login.Click += async (_, _) => await SendLoginAsync();
        // SuppressKeyPress stops the Enter key from reaching the text box after it triggers the
        // submit.
        password.KeyDown += async (_, args) =>
        {
            if (args.KeyCode == Keys.Enter)
            {
                args.SuppressKeyPress = true;
                await SendLoginAsync();
            }
        };
        account.Focus();
    }

    private void ShowCharacterSelection()
    {
        // This screen needs the result of a successful login, so it does nothing without one.
        if (_loginResult is null) return;
        ClearContent();
        _status.Text = $"{_loginResult.Characters.Count} characters found • choose up to 4";

        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(55, 35, 55, 35) };
        var title = new Label { Dock = DockStyle.Top, Height = 70, Text = "Choose the characters you want to open simultaneously", Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = TextColor };
        var list = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Card, ForeColor = TextColor, BorderStyle = BorderStyle.None, CheckOnClick = true, Font = new Font("Segoe UI", 13), IntegralHeight = false, Padding = new Padding(20) };
        // The items are CharacterInfo objects, shown through their ToString. The launch handler
        // casts them back.
        foreach (var character in _loginResult.Characters)
            list.Items.Add(character);

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 86, Padding = new Padding(0, 18, 0, 0) };
        var back = MakeSecondaryButton("BACK");
        back.Dock = DockStyle.Left;
        back.Width = 150;
        back.Click += (_, _) => ShowLogin();
        var launch = MakePrimaryButton("OPEN CHARACTERS IN 2 × 2");
        launch.Dock = DockStyle.Right;
        launch.Width = 310;
        var count = new Label { Dock = DockStyle.Fill, Text = "0 of 4 selected", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(170, 184, 198), Font = new Font("Segoe UI Semibold", 11) };
        buttons.Controls.Add(count);
        buttons.Controls.Add(back);
        buttons.Controls.Add(launch);
        // ItemCheck fires before the check state changes, so the limit is checked later, through
        // BeginInvoke. Example: with four items checked, clicking a fifth gives a count of 5 once
        // the change lands. That item is then unchecked again, and the label shows "4 of 4".
        list.ItemCheck += (_, args) =>
        {
            BeginInvoke(new Action(() =>
            {
                if (list.CheckedItems.Count > 4)
                    list.SetItemChecked(args.Index, false);
                count.Text = $"{Math.Min(4, list.CheckedItems.Count)} of 4 selected";
            }));
        };
        launch.Click += async (_, _) =>
        {
            // Take(4) is a second cap in case more than four items are checked when the click
            // arrives.
            var selected = list.CheckedItems.Cast<CharacterInfo>().Take(4).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Select at least one character.", "No selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabled so a second click cannot start a second launch while this one is awaited.
            launch.Enabled = false;
            await ShowDashboardAsync(selected);
        };
        root.Controls.Add(list);
        root.Controls.Add(buttons);
        root.Controls.Add(title);
        _content.Controls.Add(root);
    }

    /// <summary>
    /// Builds the 2 × 2 grid, adds one pane per selected character, and launches all the clients
    /// together. If the client executable is missing, it goes back to the selection screen instead.
    /// </summary>
    private async Task ShowDashboardAsync(IReadOnlyList<CharacterInfo> selected)
    {
        if (_loginResult is null) return;
        ClearContent();
        _status.Text = "Starting clients…";
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(3) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _content.Controls.Add(grid);

        // The client is expected in a "client" folder under the application's base directory. That
        // folder is also passed to each launch as the client directory.
        var executable = Path.Combine(AppContext.BaseDirectory, "client", "otclient.exe");
        var clientDirectory = Path.GetDirectoryName(executable)!;
        // The grid is already on screen at this point. Going back to the selection screen clears
        // and disposes it.
        if (!File.Exists(executable))
        {
            MessageBox.Show(this, "client\\otclient.exe was not found. Reinstall the Multiclient package.", "Client missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowCharacterSelection();
            return;
        }

        _operation?.Cancel();
        _operation = new CancellationTokenSource();
        for (var index = 0; index < selected.Count; index++)
        {
            // Placement follows selection order. Example: index 0 → (0,0), 1 → (1,0), 2 → (0,1), 3
            // → (1,1).
            var pane = new ClientPane(selected[index]) { Dock = DockStyle.Fill };
            pane.ToggleMaximizeRequested += TogglePaneMaximize;
            _panes.Add(pane);
            grid.Controls.Add(pane, index % 2, index / 2);
        }
        try
        {
            // All launches run at the same time and share one token. Awaiting WhenAll rethrows the
            // first failure, which the catch block reports.
            await Task.WhenAll(_panes.Select((pane, index) =>
            {
                // Each slot has its own data folder, slot-1 to slot-4 under LocalApplicationData,
                // so the client profiles stay separate.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoZa-Multiclient", $"slot-{index + 1}");
                var character = pane.Character;
                var child = new ChildSession(ClientVersion, _loginResult.SessionKey, character.World.Name, character.World.Host, character.World.Port, character.Name, index + 1);
                return pane.LaunchAsync(executable, clientDirectory, data, child, _operation.Token);
            }));
            // Client windows are placed only after every launch has finished.
            RepositionClients();
            _status.Text = $"{selected.Count} characters connecting • click a panel to control it";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Unable to open Multiclient", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _status.Text = "One or more clients could not be opened";
        }
    }

    /// <summary>
    /// Toggles the clicked pane between spanning the whole grid and its normal cell. Anything other
    /// than a pane inside a TableLayoutPanel is ignored.
    /// </summary>
    private void TogglePaneMaximize(object? sender, EventArgs args)
    {
        if (sender is not ClientPane pane || pane.Parent is not TableLayoutPanel grid) return;

        if (_maximizedPane == pane)
        {
            // Each pane goes back to the cell given by its index in _panes, the same mapping used
            // when the grid was built. The grid is laid out once, after every pane has its cell:
            // between the calls, the expanded pane can sit in its old cell still spanning 2 × 2.
            grid.SuspendLayout();
            for (var index = 0; index < _panes.Count; index++)
            {
                var current = _panes[index];
                grid.SetColumn(current, index % 2);
                grid.SetRow(current, index / 2);
                grid.SetColumnSpan(current, 1);
                grid.SetRowSpan(current, 1);
                current.Visible = true;
                current.SetMaximizedVisual(false);
            }
            grid.ResumeLayout();
            _maximizedPane = null;
            _status.Text = "2 × 2 view";
            // Deferred so the client windows are repositioned after this handler returns and the
            // restored grid has been laid out.
            BeginInvoke(new Action(RepositionClients));
            return;
        }

        // All panes except the chosen one are hidden, and only the chosen pane gets the maximized
        // look.
        _maximizedPane = pane;
        foreach (var current in _panes)
        {
            current.Visible = current == pane;
            current.SetMaximizedVisual(current == pane);
        }
        // Brought to the front before it moves: a grid that places its controls in z-order, hidden
        // ones too (Mono's does), then gives this pane its cells before the hidden pane at 0,0.
        pane.BringToFront();
        grid.SetColumn(pane, 0);
        grid.SetRow(pane, 0);
        grid.SetColumnSpan(pane, 2);
        grid.SetRowSpan(pane, 2);
        _status.Text = $"{pane.Character.Name} expanded • press ▦ to return";
        // Visibility, positioning and focus all run after the handler returns, so they work
        // against the pane's new 2 × 2 span.
        BeginInvoke(new Action(() =>
        {
            foreach (var current in _panes)
                current.UpdateClientVisibility();
            RepositionClients();
            pane.FocusClient();
        }));
    }

    /// <summary>
    /// Removes and disposes every control of the current screen before the next one is built.
    /// </summary>
    private void ClearContent()
    {
        var removed = _content.Controls.Cast<Control>().ToList();
        _content.Controls.Clear();
        // Removed controls keep their window handles until disposed.
        foreach (var control in removed)
            control.Dispose();
        // Reset here because the dashboard that held the maximized pane has just been disposed.
        _maximizedPane = null;
    }

    /// <summary>
    /// Cancels any pending login or launch, stops each pane's client, and then empties the list.
    /// </summary>
    private void StopAllClients()
    {
        _operation?.Cancel();
        foreach (var pane in _panes)
            pane.Stop();
        _panes.Clear();
    }

    /// <summary>
    /// Called after launches, moves, resizes and layout toggles so each pane can reposition its
    /// client window.
    /// </summary>
    private void RepositionClients()
    {
        foreach (var pane in _panes)
            pane.RepositionClientWindow();
    }

    private static Label MakeFieldLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(176, 188, 200),
        TextAlign = ContentAlignment.BottomLeft
    };

    /// <summary>
    /// Passing true masks the text with the system password character.
    /// </summary>
    private static TextBox MakeTextBox(bool password) => new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 13),
        BackColor = Color.FromArgb(14, 19, 25),
        ForeColor = Color.White,
        UseSystemPasswordChar = password
    };

    private static Button MakePrimaryButton(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        BackColor = Gold,
        ForeColor = Color.FromArgb(25, 24, 18),
        Font = new Font("Segoe UI", 10, FontStyle.Bold),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>
    /// Unlike the primary button, this one sets no Dock, so the caller docks and sizes it.
    /// </summary>
    private static Button MakeSecondaryButton(string text) => new()
    {
        Text = text,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(45, 56, 68),
        ForeColor = Color.White,
        Font = new Font("Segoe UI", 10, FontStyle.Bold),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = Color.FromArgb(76, 91, 105) }
    };
}
