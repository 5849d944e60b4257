/*
 * Declares P/Invoke entry points into user32 and kernel32. The window-long pair chooses its export
 * by pointer size at run time, and every other method binds straight to one export.
 */
using System.Runtime.InteropServices;

namespace GalnoZa.Multiclient;

/// <summary>
/// The user32 and kernel32 calls ClientPane uses to place, show and focus a client's window.
/// </summary>
internal static class NativeMethods
{
    // A 32-bit user32 exports only GetWindowLong and SetWindowLong.
    public static nint GetWindowLongPtr(nint window, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(window, index) : GetWindowLong32(window, index);

    /// <summary>
    /// In a 32-bit process the value is cast to int, so only its low 32 bits reach SetWindowLongW,
    /// and the int result widens back to nint.
    /// </summary>
    public static nint SetWindowLongPtr(nint window, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(window, index, value) : SetWindowLong32(window, index, (int)value);

    /// <summary>
    /// Each of these four carries an explicit EntryPoint because its C# name differs from the
    /// exported W function it binds to.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint window, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint window, int index, int value);

    /// <summary>
    /// MarshalAs Bool reads the Win32 four-byte BOOL, where any nonzero value is true.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// Returns the id of the thread that created the window and writes the owning process id to
    /// processId.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Joins or splits the input state of two threads, given as native thread ids such as those
    /// from GetWindowThreadProcessId and GetCurrentThreadId.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool doAttach);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BringWindowToTop(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    public static extern nint SetActiveWindow(nint window);

    [DllImport("user32.dll")]
    public static extern nint SetFocus(nint window);

    /// <summary>
    /// Gives the native id of the calling thread, which AttachThreadInput needs, not a managed
    /// thread id.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
}
