/*
 * Registers system-wide keyboard shortcuts and reports each one pressed as a BifrostHotkeyAction.
 * Off Windows, the no-op service registers nothing and returns one error per binding. On Windows,
 * a background thread creates a hidden window and runs its message loop. ApplyBindings waits for
 * that window, hands the new bindings over under a lock, posts a private message and then blocks
 * until Register has run on the pump thread. Register calls RegisterHotKey on the thread that owns
 * the window, and WM_HOTKEY comes back on that same thread. HotkeyPressed handlers therefore run
 * on the pump thread, and a handler that calls ApplyBindings would wait forever for a message the
 * busy thread cannot handle.
 */
using System.Runtime.InteropServices;
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Services;

/// <summary>What a registration attempt left unregistered, one message per binding.</summary>
public sealed record HotkeyRegistrationReport(IReadOnlyList<string> Errors);

/// <summary>
/// Global hotkeys off Windows: nothing is registered, and every binding reports why.
/// </summary>
public sealed class NoopGlobalHotkeyService : IGlobalHotkeyService
{
    /// <summary>
    /// The accessors do nothing, so subscribers are dropped and the event is never raised.
    /// </summary>
    public event Action<BifrostHotkeyAction>? HotkeyPressed { add { } remove { } }

    /// <summary>
    /// Every binding becomes one error line, so an empty dictionary gives an empty report.
    /// </summary>
    public HotkeyRegistrationReport ApplyBindings(IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings) =>
        new(bindings.Select(pair => $"{pair.Value.DisplayText}: global hotkeys are available in the Windows build.").ToArray());

    public void Dispose() { }
}

/// <summary>
/// Global hotkeys on Windows: each binding is registered with RegisterHotKey on a message-only
/// window that a background thread pumps; WM_HOTKEY raises HotkeyPressed with its action.
/// </summary>
public sealed class WindowsGlobalHotkeyService : IGlobalHotkeyService
{
    /// <summary>
    /// ModNoRepeat stops repeated WM_HOTKEY messages while a key is held down; WmApply is this
    /// class's own message, which asks the pump thread to run Register.
    /// </summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000, WmHotkey = 0x0312, WmApply = 0x8001, WmQuit = 0x0012;
    private readonly Thread _thread;
    /// <summary>
    /// Completes with the window handle once Pump has created the window; ApplyBindings and Dispose
    /// both depend on it.
    /// </summary>
    private readonly TaskCompletionSource<nint> _window = new();
    private readonly object _sync = new();
    /// <summary>
    /// _pending and _applied pass a request from the calling thread to the pump thread, and both
    /// are read and written only under _sync; only the most recent request is kept.
    /// </summary>
    private IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> _pending = new Dictionary<BifrostHotkeyAction, BifrostHotkeyBinding>();
    private TaskCompletionSource<HotkeyRegistrationReport>? _applied;
    /// <summary>
    /// Maps each hotkey id given to RegisterHotKey to its action; only the pump thread reads or
    /// changes it.
    /// </summary>
    private readonly Dictionary<int, BifrostHotkeyAction> _registered = [];
    /// <summary>
    /// Keeps the delegate reachable while native code holds a function pointer to it, so the
    /// garbage collector cannot reclaim it.
    /// </summary>
    private WndProc? _procedure;

    public WindowsGlobalHotkeyService()
    {
        // A background thread, so the blocking message loop does not keep the process alive on
        // exit.
        _thread = new Thread(Pump) { IsBackground = true, Name = "Global hotkeys" };
        _thread.Start();
    }

    public event Action<BifrostHotkeyAction>? HotkeyPressed;

    /// <summary>Replaces every registration; registration runs on the window's own thread.</summary>
    public HotkeyRegistrationReport ApplyBindings(IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings)
    {
        // Blocks until Pump has created the window, so the message below has a target.
        var window = _window.Task.GetAwaiter().GetResult();
        TaskCompletionSource<HotkeyRegistrationReport> applied;
        lock (_sync) { _pending = bindings; _applied = applied = new(); }
        PostMessage(window, WmApply, 0, 0);
        // Blocks the caller until Register on the pump thread completes this request's report.
        return applied.Task.GetAwaiter().GetResult();
    }

    private void Pump()
    {
        _procedure = Procedure;
        var type = new WindowClass { Size = (uint)Marshal.SizeOf<WindowClass>(), Procedure = Marshal.GetFunctionPointerForDelegate(_procedure), ClassName = "TalnoVelHotkeys" };
        RegisterClassEx(ref type);
        var window = CreateWindowEx(0, "TalnoVelHotkeys", "", 0, 0, 0, 0, 0, -3, 0, 0, 0);
        _window.SetResult(window);
        // GetMessage returns 0 for WM_QUIT and -1 on error, and both end the loop.
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
    }

    private nint Procedure(nint window, uint message, nint wParam, nint lParam)
    {
        // wParam carries the id that Register passed to RegisterHotKey, so unknown ids are passed
        // to DefWindowProc.
        if (message == WmHotkey && _registered.TryGetValue((int)wParam, out var action)) HotkeyPressed?.Invoke(action);
        else if (message == WmApply) Register(window);
        else if (message == WmQuit) return 0;
        return DefWindowProc(window, message, wParam, lParam);
    }

    private void Register(nint window)
    {
        // Every earlier hotkey is released first, so each call replaces the whole set, and ids
        // start again at 1.
        foreach (var id in _registered.Keys) UnregisterHotKey(window, id);
        _registered.Clear();
        IReadOnlyDictionary<BifrostHotkeyAction, BifrostHotkeyBinding> bindings;
        TaskCompletionSource<HotkeyRegistrationReport>? applied;
        lock (_sync) { bindings = _pending; applied = _applied; }
        var errors = new List<string>();
        var next = 1;
        foreach (var (action, binding) in bindings)
        {
            // Every registration includes ModNoRepeat; for example Control+Shift gives 0x4000 |
            // 0x2 | 0x4 = 0x4006.
            var modifiers = ModNoRepeat | (binding.Control ? ModControl : 0) | (binding.Alt ? ModAlt : 0) | (binding.Shift ? ModShift : 0) | (binding.Windows ? ModWin : 0);
            var key = binding.Key.ToUpperInvariant();
            // A single letter or digit uses its uppercase character code as the key code, and F1
            // to F24 map to 0x70 upward, so "f5" gives 0x74. A lone "F" is a letter and gives 'F'
            // itself, while "F25" or "Esc" give 0.
            var virtualKey = key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) ? (uint)key[0] : key.StartsWith('F') && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24 ? (uint)(0x70 + f - 1) : 0u;
            // Bindings with no modifier are rejected as well as unknown keys, so a bare key is
            // never taken system-wide.
            if (virtualKey == 0 || !binding.HasModifier) { errors.Add($"{binding.DisplayText}: unsupported key."); continue; }
            // next advances only on success, so the registered ids stay 1, 2, 3 and so on with no
            // gaps.
            if (RegisterHotKey(window, next, modifiers, virtualKey)) _registered[next++] = action;
            else errors.Add($"{binding.DisplayText}: already used by another program.");
        }
        applied?.TrySetResult(new HotkeyRegistrationReport(errors));
    }

    public void Dispose()
    {
        // If Pump never produced a window, there is no loop to stop and nothing is posted.
        if (_window.Task.IsCompletedSuccessfully) PostMessage(_window.Task.Result, WmQuit, 0, 0);
    }

    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size, Style; public nint Procedure; public int ClassExtra, WindowExtra; public nint Instance, Icon, Cursor, Background;
        public string? MenuName; public string ClassName; public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public nint Window; public uint Id; public nint WParam, LParam; public uint Time; public int X, Y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WindowClass type);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(uint exStyle, string className, string name, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, nint window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DispatchMessage(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
}
