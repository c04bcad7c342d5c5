using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PinTop.Tests;

/// <summary>
/// Each test gets its own copy of the stand-in's sample desktop and its own settings folder, and
/// drives PinTop through its tray icon and menu.
/// </summary>
public abstract class PinTopTest : IDisposable
{
    protected const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pintop-" + Guid.NewGuid().ToString("N"))).FullName;
    protected readonly string DesktopFile;
    protected TrayApplication? App;

    protected PinTopTest()
    {
        DesktopFile = Path.Combine(Dir, "desktop.txt");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop.txt"), DesktopFile);
        Environment.SetEnvironmentVariable("STUB_DESKTOP", DesktopFile);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
    }

    public void Dispose()
    {
        App?.Dispose();
        Directory.Delete(Dir, true);
    }

    protected TrayApplication Start() => App = new TrayApplication();

    protected string SettingsFile => Path.Combine(Dir, "PinTop", "settings.json");

    /// <summary>
    /// visible child tool appwindow topmost layered alpha foreground, as the stand-in writes them.
    /// </summary>
    protected string Flags(nint h) => File.ReadLines(DesktopFile).First(l => l.StartsWith($"0x{(long)h:x} ")).Split('|')[3].Trim();

    protected static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Private)!.GetValue(o)!;

    protected NotifyIcon Tray => Field<NotifyIcon>(App!, "_tray");

    protected ContextMenuStrip Menu(string click = "OnMouseClick", MouseButtons button = MouseButtons.Right)
    {
        typeof(NotifyIcon).GetMethod(click, Private)!.Invoke(Tray, new object[] { new MouseEventArgs(button, 1, 0, 0, 0) });
        return Tray.ContextMenuStrip!;
    }

    protected static ToolStripMenuItem Find(ToolStripItemCollection items, string text) =>
        items.OfType<ToolStripMenuItem>().First(i => i.Text.Contains(text));

    /// <summary>
    /// Opens the menu and clicks the item at the end of the path.
    /// </summary>
    protected void Click(params string[] path)
    {
        var items = Menu().Items;
        ToolStripMenuItem item = null!;
        foreach (var text in path) { item = Find(items, text); items = item.DropDownItems; }
        item.PerformClick();
    }

    protected static bool Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>
    /// Presses keys on the X display, where the hotkey is grabbed.
    /// </summary>
    protected static void Key(string combo) => Process.Start("xdotool", "key " + combo)!.WaitForExit();

    /// <summary>
    /// Acts on a dialog of type T once it is open.
    /// </summary>
    protected static void WhenOpen<T>(Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault() is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    protected static void Press(HotkeyForm form, Keys keys) =>
        typeof(HotkeyForm).GetMethod("ProcessCmdKey", Private)!.Invoke(form, new object[] { new Message(), keys });

    protected static void Ok(HotkeyForm form) => form.Controls.OfType<Button>().First(b => b.Text == L.T("ok")).PerformClick();

    [DllImport("libX11.so.6")] protected static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] protected static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] protected static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] protected static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport("libX11.so.6")] protected static extern int XGrabKey(nint display, int code, uint mods, nint window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")] protected static extern int XSync(nint display, bool discard);
}
