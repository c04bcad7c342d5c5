using System.Windows.Forms;

namespace PinTop;

/// <summary>
/// A hidden window that holds one global hotkey and raises Pressed when Windows sends WM_HOTKEY.
/// </summary>
public sealed class HotkeyManager : NativeWindow, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int Id = 1;
    private bool _registered;

    public event Action? Pressed;

    // Mono refuses a window whose caption is null.
    public HotkeyManager() => CreateHandle(new CreateParams { Caption = "" });

    /// <summary>
    /// Drops the hotkey held so far, then registers the new one; false when it is taken.
    /// </summary>
    public bool Register(uint mod, uint key)
    {
        if (_registered) NativeApi.UnregisterHotKey(Handle, Id);
        return _registered = NativeApi.RegisterHotKey(Handle, Id, mod, key);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) Pressed?.Invoke();
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_registered) NativeApi.UnregisterHotKey(Handle, Id);
        _registered = false;
        // DestroyHandle throws under Mono for this window; the window goes with the process.
        ReleaseHandle();
    }
}
