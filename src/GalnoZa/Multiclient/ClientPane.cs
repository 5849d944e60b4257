/*
 * A pane that starts a separate client process and lays its top-level window over a black host
 * area, under a header with the character name and a maximize button. LaunchAsync writes the
 * session file, starts the process and polls until a main window appears. PlaceNativeWindow then
 * strips the window's frame and makes it a borderless popup owned by the form. The window is never
 * a real child control, so RepositionClientWindow and UpdateClientVisibility keep its screen
 * rectangle and visibility matched to the host. Every native-window method reads the shared
 * _clientWindow handle and does nothing while it is zero.
 */
using System.Diagnostics;

namespace GalnoZa.Multiclient;

internal sealed class ClientPane : Panel
{
    /// <summary>
    /// These are Win32 GetWindowLongPtr indexes, window and extended style bits, SetWindowPos flags
    /// and ShowWindow commands, used to turn the client's window into a borderless owned popup.
    /// </summary>
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const int GwlHwndParent = -8;
    private const long WsCaption = 0x00C00000;
    private const long WsThickFrame = 0x00040000;
    private const long WsMinimizeBox = 0x00020000;
    private const long WsMaximizeBox = 0x00010000;
    private const long WsSysMenu = 0x00080000;
    private const long WsChild = 0x40000000;
    private const long WsPopup = 0x80000000;
    private const long WsVisible = 0x10000000;
    private const long WsExAppWindow = 0x00040000;
    private const long WsExToolWindow = 0x00000080;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const int SwHide = 0;
    private const int SwShowNoActivate = 4;

    private readonly Label _nameLabel;
    private readonly Button _maximizeButton;
    private readonly Panel _host;
    private Process? _process;
    /// <summary>
    /// Holds the client's main window handle and doubles as the embedded flag; it stays zero until
    /// a launch finds a window and is reset to zero on exit.
    /// </summary>
    private nint _clientWindow;

    public event EventHandler? ToggleMaximizeRequested;

    public CharacterInfo Character { get; }

    public bool IsEmbedded => _clientWindow != 0;

    public ClientPane(CharacterInfo character)
    {
        Character = character;
        BackColor = Color.FromArgb(17, 22, 29);
        Margin = new Padding(3);

        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 34,
            BackColor = Color.FromArgb(31, 40, 51)
        };
        _nameLabel = new Label
        {
            Text = character.Name,
            ForeColor = Color.FromArgb(238, 193, 77),
            Font = new Font("Segoe UI Semibold", 10F),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0)
        };
        _maximizeButton = new Button
        {
            Text = "\u26F6",
            Dock = DockStyle.Right,
            Width = 44,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(47, 59, 73),
            Cursor = Cursors.Hand
        };
        _maximizeButton.FlatAppearance.BorderSize = 0;
        // The owner handles the layout change through the event; focus is queued with BeginInvoke
        // so it runs after the click and the new layout are processed, returning keyboard input to
        // the client.
        _maximizeButton.Click += (_, _) =>
        {
            ToggleMaximizeRequested?.Invoke(this, EventArgs.Empty);
            BeginInvoke(new Action(FocusClient));
        };
        // The client is a separate window that this panel cannot give focus to, so clicks on the
        // header or name are forwarded to FocusClient.
        header.MouseDown += (_, _) => FocusClient();
        _nameLabel.MouseDown += (_, _) => FocusClient();
        header.Controls.Add(_nameLabel);
        header.Controls.Add(_maximizeButton);

        _host = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black
        };
        // The native window does not follow the host, so it is moved or shown and hidden by hand
        // whenever the host's size or visibility changes.
        _host.Resize += (_, _) => RepositionClientWindow();
        _host.VisibleChanged += (_, _) => UpdateClientVisibility();
        _host.Click += (_, _) => FocusClient();

        // WinForms docks the last-added control first, so the header claims the top strip and the
        // host fills what remains.
        Controls.Add(_host);
        Controls.Add(header);
    }

    public async Task LaunchAsync(string executable, string workingDirectory, string profileDirectory, ChildSession session, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(profileDirectory);
        // The session JSON is written into the same directory later passed as --user-dir, before
        // the process starts. ConfigureAwait(true) keeps continuations on the UI thread, which the
        // later control access needs.
        await File.WriteAllTextAsync(Path.Combine(profileDirectory, "multiclient-session.json"), session.ToJson(), cancellationToken).ConfigureAwait(true);

        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add($"--user-dir={profileDirectory}");
        // Process.Start can return null, which is turned into an exception here.
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("OTClient could not be started.");
        // EnableRaisingEvents must be set or Exited never fires. Exited is raised on a pool
        // thread, so BeginInvoke moves the stopped state onto the UI thread.
        _process.EnableRaisingEvents = true;
        _process.Exited += (_, _) => BeginInvoke(new Action(ShowStoppedState));

        // Polls every 150 ms for up to 45 seconds. The loop also ends if the token is cancelled or
        // the process exits, and each of these cases falls through to the throw below. A
        // cancellation during the delay surfaces as OperationCanceledException instead.
        DateTime deadline = DateTime.UtcNow.AddSeconds(45);
        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested && !_process.HasExited)
        {
            // Refresh drops cached process data; without it MainWindowHandle would keep returning
            // the value first read.
            _process.Refresh();
            if (_process.MainWindowHandle != IntPtr.Zero)
            {
                _clientWindow = _process.MainWindowHandle;
                PlaceNativeWindow();
                return;
            }

            await Task.Delay(150, cancellationToken).ConfigureAwait(true);
        }
        throw new InvalidOperationException(Character.Name + ": OTClient did not create its window in time.");
    }

    /// <summary>
    /// Swaps the button glyph between two characters; the caller decides the maximized state.
    /// </summary>
    public void SetMaximizedVisual(bool maximized) => _maximizeButton.Text = maximized ? "\u25A6" : "\u26F6";

    /// <summary>
    /// Asks the client to close its main window, waits up to 1.5 seconds, then kills the whole
    /// process tree. It returns at once if no process was started or it already exited, and any
    /// exception from closing or killing is swallowed.
    /// </summary>
    public void Stop()
    {
        if (_process is null || _process.HasExited)
        {
            return;
        }
        try
        {
            _process.CloseMainWindow();
            if (!_process.WaitForExit(1500))
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the caption, frame, system menu and min/max bits and forces a visible popup style
    /// rather than a child style, so the window is placed in screen coordinates over the host.
    /// </summary>
    private void PlaceNativeWindow()
    {
        if (_clientWindow == 0)
        {
            return;
        }
        long styleValue = NativeMethods.GetWindowLongPtr(_clientWindow, GwlStyle);
        styleValue &= ~WsCaption;
        styleValue &= ~WsThickFrame;
        styleValue &= ~WsMinimizeBox;
        styleValue &= ~WsMaximizeBox;
        styleValue &= ~WsSysMenu;
        styleValue &= ~WsChild;
        styleValue |= WsPopup | WsVisible;
        NativeMethods.SetWindowLongPtr(_clientWindow, GwlStyle, (nint)styleValue);

        long extendedStyle = NativeMethods.GetWindowLongPtr(_clientWindow, GwlExStyle);
        // A tool window without the app-window bit gets no taskbar button and no Alt+Tab entry.
        extendedStyle &= ~WsExAppWindow;
        extendedStyle |= WsExToolWindow;
        NativeMethods.SetWindowLongPtr(_clientWindow, GwlExStyle, (nint)extendedStyle);

        // GWL_HWNDPARENT sets the owner, not the parent, which keeps the popup above the form in
        // z-order. If the pane is not yet on a form, no owner is set.
        Form? parentForm = FindForm();
        if (parentForm is not null)
        {
            NativeMethods.SetWindowLongPtr(_clientWindow, GwlHwndParent, parentForm.Handle);
        }
        RepositionClientWindow();
    }

    /// <summary>
    /// Skips the call when nothing is embedded, the host is hidden, or the host has zero width or
    /// height. The host's Resize event does not fire when the form only moves, so a move needs an
    /// explicit call here.
    /// </summary>
    public void RepositionClientWindow()
    {
        if (_clientWindow == 0 || !_host.Visible || _host.ClientSize.Width <= 0 || _host.ClientSize.Height <= 0)
        {
            return;
        }
        // Coordinates are in screen space: a host whose client origin maps to screen (400, 300)
        // with a client size of 800x600 places the window at 400,300 with size 800x600.
        // Insert-after 0 is HWND_TOP.
        Point origin = _host.PointToScreen(Point.Empty);
        NativeMethods.SetWindowPos(
            _clientWindow,
            0,
            origin.X,
            origin.Y,
            _host.ClientSize.Width,
            _host.ClientSize.Height,
            SwpNoActivate | SwpShowWindow);
    }

    public void UpdateClientVisibility()
    {
        if (_clientWindow == 0)
        {
            return;
        }
        // The property pattern also matches when FindForm returns null, so a pane without a form
        // counts as not minimized. A shown window is realigned because the host may have changed
        // while it was hidden.
        if (Visible && _host.Visible && FindForm() is not { WindowState: FormWindowState.Minimized })
        {
            NativeMethods.ShowWindow(_clientWindow, SwShowNoActivate);
            RepositionClientWindow();
        }
        else
        {
            NativeMethods.ShowWindow(_clientWindow, SwHide);
        }
    }

    public void FocusClient()
    {
        if (_clientWindow == 0)
        {
            return;
        }

        // A window on another thread usually cannot be made foreground from here, so the UI thread
        // attaches its input to the client's thread. This is skipped when the lookup returns 0 or
        // both are the same thread, and the attachment is always undone in finally.
        uint currentThread = NativeMethods.GetCurrentThreadId();
        uint targetThread = NativeMethods.GetWindowThreadProcessId(_clientWindow, out _);
        bool attached = targetThread != 0 && targetThread != currentThread
            && NativeMethods.AttachThreadInput(currentThread, targetThread, true);
        try
        {
            NativeMethods.BringWindowToTop(_clientWindow);
            NativeMethods.SetForegroundWindow(_clientWindow);
            NativeMethods.SetActiveWindow(_clientWindow);
            NativeMethods.SetFocus(_clientWindow);
        }
        finally
        {
            if (attached)
            {
                NativeMethods.AttachThreadInput(currentThread, targetThread, false);
            }
        }
    }

    private void ShowStoppedState()
    {
        // Zeroing the handle makes IsEmbedded false and turns the native-window methods into
        // no-ops before the placeholder label replaces the host contents.
        _clientWindow = 0;
        _host.Controls.Clear();
        _host.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Client closed",
            ForeColor = Color.Silver,
            TextAlign = ContentAlignment.MiddleCenter
        });
    }
}
