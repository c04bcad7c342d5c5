/*
 * Runs the program as a tray-only application context that makes chosen windows stay on top of
 * others. The constructor loads settings, picks a theme, creates the tray icon and registers a
 * global hotkey whose Pressed event toggles the foreground window. Each tray click rebuilds a
 * themed context menu from the current window list. The _pinned set and _opacity map record what
 * this program changed, so RefreshIcon, "unpin all" and Cleanup can report on it and undo it. A
 * two-second timer pins windows of favourite processes, and every change made from the menu is
 * written back through Settings.Save.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PinTop;

public class TrayApplication : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly HotkeyManager _hotkey;
    private readonly System.Windows.Forms.Timer _favTimer;
    private readonly Icon _iconOff;
    private readonly Icon _iconOn;
    private bool _isDark;
    /// <summary>
    /// The active palette, replaced by SyncTheme; menu items copy its colours when they are built,
    /// so a theme change shows from the next menu onward.
    /// </summary>
    private Theme _t;
    /// <summary>
    /// Handles this program has made topmost; RefreshIcon drops any that are no longer topmost, so
    /// the count in the tray text stays current.
    /// </summary>
    private readonly HashSet<nint> _pinned = new();
    /// <summary>
    /// Alpha per window handle; choosing 100% removes the entry, so the map holds only windows
    /// whose opacity must be restored.
    /// </summary>
    private readonly Dictionary<nint, byte> _opacity = new();
    /// <summary>
    /// Handles FavTick has already pinned, so each favourite window is auto-pinned once and stays
    /// unpinned if the user later unpins it.
    /// </summary>
    private readonly HashSet<nint> _autoApplied = new();

    /// <summary>
    /// Only the Bg, Fg, Accent, Success and Danger members of these palettes are read in this
    /// class.
    /// </summary>
    internal static readonly Theme _dark = new(
        Color.FromArgb(32, 32, 36), Color.FromArgb(55, 55, 62), Color.White,
        Color.FromArgb(230, 230, 235), Color.FromArgb(140, 140, 155),
        Color.FromArgb(255, 170, 40), Color.FromArgb(80, 200, 120),
        Color.FromArgb(240, 85, 85), Color.FromArgb(55, 55, 62),
        Color.FromArgb(60, 60, 68), Color.FromArgb(65, 65, 72));

    internal static readonly Theme _light = new(
        Color.FromArgb(248, 248, 252), Color.FromArgb(230, 232, 240), Color.FromArgb(25, 25, 30),
        Color.FromArgb(35, 35, 40), Color.FromArgb(110, 110, 125),
        Color.FromArgb(230, 130, 0), Color.FromArgb(30, 160, 70),
        Color.FromArgb(210, 50, 50), Color.FromArgb(220, 222, 230),
        Color.FromArgb(200, 202, 210), Color.FromArgb(215, 218, 228));

    public TrayApplication()
    {
        // Settings must load first, because the language, the theme and the hotkey are all read
        // from Settings.Data.
        Settings.Load();
        L.SetLang(Settings.Data.Language);
        SyncTheme();

        _iconOff = IconGenerator.CreatePinIcon(false, 32);
        _iconOn = IconGenerator.CreatePinIcon(true, 32);

        _tray = new NotifyIcon { Icon = _iconOff, Text = "PinTop - " + Settings.Data.HotkeyText, Visible = true };

        // A left double-click and a right click both open the menu, and each re-reads the theme
        // first so an "auto" theme follows a system change made while running.
        _tray.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) { SyncTheme(); ShowMenu(); }
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) { SyncTheme(); ShowMenu(); }
        };

        _hotkey = new HotkeyManager();
        _hotkey.Pressed += Toggle;

        // A failed registration only warns; the program keeps running, and the hotkey can be
        // changed from the menu.
        if (!_hotkey.Register(Settings.Data.HotkeyMod, Settings.Data.HotkeyKey))
        {
            Notify("PinTop", L.T("hotkey_fail"), ToolTipIcon.Warning);
        }

        _favTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _favTimer.Tick += FavTick;
        // The timer runs only while favourites exist; SyncFavTimer keeps this true after the list
        // is edited.
        if (Settings.Data.FavoriteProcesses.Count > 0) _favTimer.Start();

        Notify("PinTop", L.T("start_msg", Settings.Data.HotkeyText), ToolTipIcon.Info);
    }

    private void SyncTheme()
    {
        // Any mode other than "dark" or "light", including "auto", follows the system setting.
        _isDark = Settings.Data.ThemeMode switch
        {
            "dark" => true,
            "light" => false,
            _ => NativeApi.IsSystemDarkMode()
        };
        _t = _isDark ? _dark : _light;
    }

    private void ChangeHotkey()
    {
        using var dlg = new HotkeyForm(_isDark, Settings.Data.HotkeyText);
        dlg.ShowDialog();
        // Cancelling the dialog leaves the current hotkey and settings untouched.
        if (!dlg.Confirmed) return;

        // The new combination is saved only after it registers.
        if (_hotkey.Register(dlg.ResultMod, dlg.ResultKey))
        {
            Settings.Data.HotkeyMod = dlg.ResultMod;
            Settings.Data.HotkeyKey = dlg.ResultKey;
            Settings.Data.HotkeyText = dlg.ResultText;
            Settings.Save();
            _tray.Text = "PinTop - " + dlg.ResultText;
            Notify("PinTop", L.T("hotkey_changed", dlg.ResultText), ToolTipIcon.Info);
        }
        else
        {
            // On failure the previous combination is registered again so a hotkey stays active;
            // the result of that call is not checked.
            _hotkey.Register(Settings.Data.HotkeyMod, Settings.Data.HotkeyKey);
            Notify("PinTop", L.T("hotkey_fail_retry"), ToolTipIcon.Warning);
        }
    }

    private void Toggle()
    {
        var hwnd = NativeApi.GetForegroundWindow();
        // Without a foreground window, or when its title is empty, the hotkey does nothing.
        if (hwnd == IntPtr.Zero) return;
        var title = WindowManager.GetTitle(hwnd);
        if (title.Length == 0) return;

        // ToggleTopMost returns the new state, which decides whether the handle joins or leaves
        // _pinned.
        var on = WindowManager.ToggleTopMost(hwnd);
        if (on) _pinned.Add(hwnd);
        else _pinned.Remove(hwnd);
        RefreshIcon();

        // Titles are cut to 30 characters plus "...", so a 40-character title shows its first 30;
        // the unpin balloon has no icon.
        if (Settings.Data.ShowNotification)
            Notify("PinTop", (title.Length > 30 ? title[..30] + "..." : title) + " - " + (on ? L.T("pinned") : L.T("unpinned")),
                on ? ToolTipIcon.Info : ToolTipIcon.None);
    }

    private void ShowMenu()
    {
        // The menu owns this font and frees it through its Disposed handler.
        var font = new Font("Segoe UI", 9f);
        var menu = new ContextMenuStrip
        {
            Renderer = new MenuRenderer(_t),
            BackColor = _t.Bg,
            ForeColor = _t.Fg,
            ShowImageMargin = false,
            Font = font,
            Padding = new Padding(0, 4, 0, 4)
        };
        menu.Disposed += (_, _) => font.Dispose();

        // ── Window management ──
        var topItem = Item(L.T("window_mgmt"));
        var wins = WindowManager.GetWindows();
        var pinnedCount = 0;
        foreach (var w in wins)
        {
            var name = w.Title.Length > 35 ? w.Title[..35] + "..." : w.Title;
            var tags = new List<string>();
            // pinnedCount counts every listed topmost window, including ones this program did not
            // pin.
            if (w.IsTopMost) { tags.Add(L.T("pin_tag")); pinnedCount++; }
            // The tag converts alpha to a percentage, so 191 gives 191 / 255 * 100 = 74.9, which
            // rounds to 75%.
            if (_opacity.TryGetValue(w.Handle, out var op))
                tags.Add($"{(int)Math.Round(op / 255.0 * 100)}%");

            var suffix = tags.Count > 0 ? "  [" + string.Join("|", tags) + "]" : "";
            var pinMark = w.IsTopMost ? "✔  " : "     ";
            var winItem = Item(pinMark + name + suffix);
            winItem.ForeColor = tags.Count > 0 ? _t.Accent : _t.Fg;
            foreach (var si in WinSub(w)) winItem.DropDownItems.Add(si);

            // Clicking the window's entry itself toggles its pin, the same as the first item in
            // its submenu.
            winItem.Click += (_, _) =>
            {
                if (WindowManager.ToggleTopMost(w.Handle)) _pinned.Add(w.Handle);
                else _pinned.Remove(w.Handle);
                RefreshIcon();
            };
            topItem.DropDownItems.Add(winItem);
        }

        if (wins.Count == 0)
        {
            var none = Item(L.T("no_windows"));
            none.Enabled = false;
            topItem.DropDownItems.Add(none);
        }
        if (pinnedCount > 0)
            topItem.Text = L.T("window_mgmt") + "  (" + L.T("pin_count", pinnedCount) + ")";
        menu.Items.Add(topItem);

        // ── Auto-pin ──
        var autoItem = Item(L.T("auto_pin"));
        BuildFav(autoItem);
        menu.Items.Add(autoItem);

        menu.Items.Add(new ToolStripSeparator());

        // ── Unpin all ──
        var allItem = Item(L.T("unpin_all"));
        allItem.ForeColor = _t.Danger;
        allItem.Click += (_, _) =>
        {
            // Every window in _opacity gets full alpha before the map is cleared; the balloon
            // shows the count that RemoveAllTopMost returned, and only when that count is above
            // zero.
            var removed = WindowManager.RemoveAllTopMost();
            _pinned.Clear();
            foreach (var kv in _opacity) WindowManager.SetOpacity(kv.Key, 255);
            _opacity.Clear();
            RefreshIcon();
            if (Settings.Data.ShowNotification && removed > 0)
                Notify("PinTop", L.T("unpin_done", removed), ToolTipIcon.Info);
        };
        menu.Items.Add(allItem);

        menu.Items.Add(new ToolStripSeparator());

        // ── Settings ──
        var settingsItem = Item(L.T("settings"));

        var autoStart = Item(L.T("auto_start"));
        autoStart.Checked = AutoStartManager.IsEnabled();
        autoStart.Click += (_, _) =>
        {
            // The new state is the opposite of what AutoStartManager reports now, not of the
            // item's checkbox.
            var en = !AutoStartManager.IsEnabled();
            AutoStartManager.SetEnabled(en);
            Settings.Data.AutoStart = en;
            Settings.Save();
        };
        settingsItem.DropDownItems.Add(autoStart);

        var notif = Item(L.T("show_notify"));
        notif.Checked = Settings.Data.ShowNotification;
        notif.Click += (_, _) => { Settings.Data.ShowNotification = !Settings.Data.ShowNotification; Settings.Save(); };
        settingsItem.DropDownItems.Add(notif);

        settingsItem.DropDownItems.Add(new ToolStripSeparator());

        // Language
        var langParent = Item(L.T("language"));
        foreach (var (code, name) in L.Languages)
        {
            var l = Item(name);
            l.Checked = Settings.Data.Language == code;
            // RefreshIcon rewrites the tray text in the new language; menu labels change when the
            // menu is next built.
            l.Click += (_, _) => { Settings.Data.Language = code; Settings.Save(); L.SetLang(code); RefreshIcon(); };
            langParent.DropDownItems.Add(l);
        }
        settingsItem.DropDownItems.Add(langParent);

        // Theme
        var themeParent = Item(L.T("theme"));
        foreach (var (mode, key) in new[] { ("auto", "theme_auto"), ("dark", "theme_dark"), ("light", "theme_light") })
        {
            var l = Item(L.T(key));
            l.Checked = Settings.Data.ThemeMode == mode;
            // The open menu keeps its old colours; the next menu uses the new palette.
            l.Click += (_, _) => { Settings.Data.ThemeMode = mode; Settings.Save(); SyncTheme(); RefreshIcon(); };
            themeParent.DropDownItems.Add(l);
        }
        settingsItem.DropDownItems.Add(themeParent);

        settingsItem.DropDownItems.Add(new ToolStripSeparator());

        // Hotkey
        var hotkeyItem = Item(L.T("hotkey") + "  " + Settings.Data.HotkeyText);
        hotkeyItem.ForeColor = _t.Accent;
        hotkeyItem.Click += (_, _) => ChangeHotkey();
        settingsItem.DropDownItems.Add(hotkeyItem);

        menu.Items.Add(settingsItem);

        // ── About ──
        var aboutItem = Item(L.T("about"));
        aboutItem.Click += (_, _) => { using var f = new AboutForm(_isDark); f.ShowDialog(); };
        menu.Items.Add(aboutItem);

        menu.Items.Add(new ToolStripSeparator());

        // ── Exit ──
        var exitItem = Item(L.T("exit"));
        exitItem.ForeColor = _t.Danger;
        exitItem.Click += (_, _) => { Cleanup(); Application.Exit(); };
        menu.Items.Add(exitItem);

        // Disposing the previous menu before replacing it also frees that menu's font.
        _tray.ContextMenuStrip?.Dispose();
        _tray.ContextMenuStrip = menu;
        // NotifyIcon has no public way to open its context menu from code; this reflection call
        // reaches the non-public ShowContextMenu where it exists. Mono's NotifyIcon lacks it, so
        // there the menu is shown at the cursor.
        var show = typeof(NotifyIcon).GetMethod("ShowContextMenu",
            BindingFlags.NonPublic | BindingFlags.Instance);
        if (show != null) show.Invoke(_tray, null);
        else menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Every item starts with the theme foreground and the same padding; callers override ForeColor
    /// for accent, success or danger entries.
    /// </summary>
    private ToolStripMenuItem Item(string text)
    {
        var item = new ToolStripMenuItem(text);
        item.ForeColor = _t.Fg;
        item.Padding = new Padding(4, 2, 4, 2);
        return item;
    }

    private ToolStripItem[] WinSub(WindowInfo w)
    {
        var items = new List<ToolStripItem>();

        // Label and colour reflect the pin state at the moment the menu was built.
        var pinToggle = Item(w.IsTopMost ? L.T("pin_off") : L.T("pin_on"));
        pinToggle.ForeColor = w.IsTopMost ? _t.Danger : _t.Success;
        pinToggle.Click += (_, _) =>
        {
            if (WindowManager.ToggleTopMost(w.Handle)) _pinned.Add(w.Handle);
            else _pinned.Remove(w.Handle);
            RefreshIcon();
        };
        items.Add(pinToggle);

        var opacityParent = Item(L.T("opacity"));
        // A window without an entry counts as fully opaque, so 100% is checked for it.
        var cur = _opacity.TryGetValue(w.Handle, out var c) ? c : (byte)255;
        // 128 / 255 is 50.2% and 64 / 255 is 25.1%, which the percentage tag rounds back to 50%
        // and 25%.
        foreach (var (label, val) in new[] { ("100%", (byte)255), ("75%", (byte)191), ("50%", (byte)128), ("25%", (byte)64) })
        {
            var oi = Item(label);
            oi.Checked = cur == val;
            oi.Click += (_, _) =>
            {
                WindowManager.SetOpacity(w.Handle, val);
                // Storing nothing for 255 keeps _opacity limited to windows that need restoring.
                if (val == 255) _opacity.Remove(w.Handle);
                else _opacity[w.Handle] = val;
            };
            opacityParent.DropDownItems.Add(oi);
        }
        items.Add(opacityParent);

        items.Add(new ToolStripSeparator());

        var raise = Item(L.T("bring_front"));
        raise.Click += (_, _) => NativeApi.SetForegroundWindow(w.Handle);
        items.Add(raise);

        return items.ToArray();
    }

    private void BuildFav(ToolStripMenuItem menu)
    {
        var favs = Settings.Data.FavoriteProcesses;

        // Each current favourite appears checked; clicking it removes it, saves, and stops the
        // timer if the list is now empty.
        foreach (var p in favs.ToList())
        {
            var item = Item(p);
            item.Checked = true;
            item.Click += (_, _) => { favs.Remove(p); Settings.Save(); SyncFavTimer(); };
            menu.DropDownItems.Add(item);
        }

        if (favs.Count > 0) menu.DropDownItems.Add(new ToolStripSeparator());

        var addMenu = Item(L.T("add_fav"));
        addMenu.ForeColor = _t.Success;
        // seen ignores case, so process names that differ only in case appear once in the add
        // list.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var w in WindowManager.GetWindows())
        {
            // Skips windows without a process name, processes already in favourites, and repeated
            // processes.
            if (w.ProcessName.Length == 0 || favs.Contains(w.ProcessName) || !seen.Add(w.ProcessName)) continue;
            var pi = Item(w.ProcessName);
            pi.Click += (_, _) =>
            {
                // Checked again at click time because the list may have changed after the menu was
                // built.
                if (!favs.Contains(w.ProcessName)) { favs.Add(w.ProcessName); Settings.Save(); SyncFavTimer(); }
            };
            addMenu.DropDownItems.Add(pi);
        }

        if (addMenu.DropDownItems.Count == 0)
        {
            var none = Item(L.T("none"));
            none.Enabled = false;
            addMenu.DropDownItems.Add(none);
        }

        menu.DropDownItems.Add(addMenu);
    }

    private void FavTick(object? s, EventArgs e)
    {
        var favs = Settings.Data.FavoriteProcesses;
        if (favs.Count == 0) return;

        // Handles of closed windows are dropped, so a new window that reuses such a handle can be
        // auto-pinned.
        _autoApplied.RemoveWhere(h => !NativeApi.IsWindow(h));

        foreach (var w in WindowManager.GetWindows())
        {
            // The checks short-circuit: a window that is already topmost is skipped without
            // entering _autoApplied, so if it later loses topmost a later tick pins it; a window
            // pinned here and then unpinned by the user stays unpinned while it exists.
            if (w.ProcessName.Length == 0 || !favs.Contains(w.ProcessName) || w.IsTopMost ||
                !_autoApplied.Add(w.Handle)) continue;
            WindowManager.SetTopMost(w.Handle, true);
            _pinned.Add(w.Handle);
            RefreshIcon();
        }
    }

    private void SyncFavTimer()
    {
        if (Settings.Data.FavoriteProcesses.Count > 0) _favTimer.Start();
        else _favTimer.Stop();
    }

    private void RefreshIcon()
    {
        var any = false;
        // The loop iterates over a copy because it removes entries; the off icon shows when no
        // tracked window is still topmost.
        foreach (var h in _pinned.ToList())
        {
            if (WindowManager.IsTopMost(h)) any = true;
            else _pinned.Remove(h);
        }
        _tray.Icon = any ? _iconOn : _iconOff;

        // While windows are pinned, the tray text shows their count; otherwise it shows the
        // hotkey.
        if (_pinned.Count > 0)
            _tray.Text = "PinTop - " + L.T("pinning_count", _pinned.Count);
        else
            _tray.Text = "PinTop - " + Settings.Data.HotkeyText;
    }

    private void Notify(string title, string text, ToolTipIcon icon)
    {
        _tray.BalloonTipTitle = title;
        _tray.BalloonTipText = text;
        _tray.BalloonTipIcon = icon;
        _tray.ShowBalloonTip(800);
    }

    private void Cleanup()
    {
        // Only this program's changes are undone: windows in _pinned lose topmost and windows in
        // _opacity get full alpha, before the hotkey, timer, menu, tray icon and icons are
        // released.
        foreach (var h in _pinned) WindowManager.SetTopMost(h, false);
        foreach (var kv in _opacity) WindowManager.SetOpacity(kv.Key, 255);
        _hotkey.Dispose();
        _favTimer.Stop();
        _favTimer.Dispose();
        _tray.ContextMenuStrip?.Dispose();
        // The icon is hidden before disposal so it leaves the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _iconOff?.Dispose();
        _iconOn?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Cleanup runs only when disposing; the Exit item also calls Cleanup directly before
        // Application.Exit.
        if (disposing) Cleanup();
        base.Dispose(disposing);
    }
}
