using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PinTop.Tests;

public class TrayTests : PinTopTest
{
    [Fact]
    public void StartAppliesSavedSettingsAndADoubleClickOpensTheMenu()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{\"Language\":\"zh\",\"ThemeMode\":\"light\",\"FavoriteProcesses\":[\"calc\"]}");
        Start();
        Assert.Equal("PinTop - Ctrl+Alt+T", Tray.Text);
        Assert.Equal("PinTop 已运行，按 Ctrl+Alt+T 置顶当前窗口。", Tray.BalloonTipText);
        Assert.True(Field<System.Windows.Forms.Timer>(App!, "_favTimer").Enabled);

        var menu = Menu("OnMouseDoubleClick", MouseButtons.Left);
        Assert.True(menu.Visible);
        Assert.Equal("窗口管理", menu.Items[0].Text);
        Assert.Equal(Color.FromArgb(248, 248, 252), menu.BackColor);
    }

    [Fact]
    public void WindowListKeepsVisibleTitledTopLevelWindowsSortedByTitle()
    {
        var wins = WindowManager.GetWindows();
        Assert.Equal(new[] { "Calculator", "Command Prompt", "notes.txt - Notepad", "Start page - Browser", "Task Manager", "日记.txt - Notepad" },
            wins.Select(w => w.Title));
        Assert.Equal(new[] { "calc", "cmd", "notepad", "browser", "", "notepad" }, wins.Select(w => w.ProcessName));
    }

    [Fact]
    public void MenuPinsSetsOpacityBringsToFrontAndUnpinsAll()
    {
        Start();
        Click("Window management", "Command Prompt");
        Assert.Equal("1 0 0 0 1 0 255 0", Flags(0x20030));
        Assert.Same(Field<Icon>(App!, "_iconOn"), Tray.Icon);
        Assert.Equal("PinTop - 1 windows pinned", Tray.Text);

        Click("Window management", "Calculator", "Opacity", "75%");
        Assert.Equal("1 0 1 1 0 1 191 0", Flags(0x20040));
        Click("Window management", "Task Manager", "Bring to front");
        Assert.Equal((nint)0x20050, NativeApi.GetForegroundWindow());

        var top = Find(Menu().Items, "Window management");
        Assert.Equal("Window management  (1 pinned)", top.Text);
        Assert.Equal(new[] { "     Calculator  [75%]", "✔  Command Prompt  [Pinned]" },
            top.DropDownItems.Cast<ToolStripItem>().Take(2).Select(i => i.Text));

        Click("Unpin all");
        Assert.Equal("1 0 0 0 0 0 255 0", Flags(0x20030));
        Assert.Equal("1 0 1 1 0 0 191 0", Flags(0x20040));
        // The taskbar is never listed, so it stays on top and is not counted.
        Assert.Equal("1 0 0 0 1 0 255 0", Flags(0x10030));
        Assert.Equal("1 windows unpinned", Tray.BalloonTipText);
        Assert.Same(Field<Icon>(App!, "_iconOff"), Tray.Icon);
    }

    [Fact]
    public void HotkeyTogglesTheForegroundWindowAndIgnoresOneWithoutTitle()
    {
        Start();
        Key("ctrl+alt+t");
        Assert.True(Until(() => Flags(0x20010) == "1 0 0 0 1 0 255 1"));
        Assert.Equal("notes.txt - Notepad - Pinned", Tray.BalloonTipText);
        Key("ctrl+alt+t");
        Assert.True(Until(() => Flags(0x20010) == "1 0 0 0 0 0 255 1"));

        NativeApi.SetForegroundWindow(0x20090);
        Key("ctrl+alt+t");
        Until(() => false, 500);
        Assert.Equal("1 0 0 0 0 0 255 1", Flags(0x20090));
    }

    [Fact]
    public void FavouriteProgramsWindowsArePinnedOnceAndThePollStopsWithoutFavourites()
    {
        Start();
        Click("Auto-pin", "Add a running program", "cmd");
        Assert.True(Until(() => Flags(0x20030) == "1 0 0 0 1 0 255 0"));
        File.AppendAllText(DesktopFile, "0x30000 | ConsoleWindowClass | C:/Windows/System32/cmd.exe | 1 0 0 0 0 0 255 0 | Second prompt\n");
        Assert.True(Until(() => Flags(0x30000) == "1 0 0 0 1 0 255 0"));

        // Unpinned by hand, it stays unpinned on later ticks.
        Click("Window management", "Second prompt");
        Until(() => false, 2500);
        Assert.Equal("1 0 0 0 0 0 255 0", Flags(0x30000));

        Click("Auto-pin", "cmd");
        Assert.Empty(Settings.Data.FavoriteProcesses);
        Assert.False(Field<System.Windows.Forms.Timer>(App!, "_favTimer").Enabled);
    }

    [Fact]
    public void ExitUnpinsOnlyWhatPinTopPinnedAndRestoresOpacity()
    {
        WindowManager.SetTopMost(0x20020, true);
        Start();
        Click("Window management", "Command Prompt");
        Click("Window management", "Calculator", "Opacity", "50%");
        Click("Exit");
        Assert.Equal("1 0 0 0 0 0 255 0", Flags(0x20030));
        Assert.Equal("1 0 0 0 1 0 255 0", Flags(0x20020));
        Assert.Equal("1 0 1 1 0 0 128 0", Flags(0x20040));
        Assert.False(Tray.Visible);
        App = null;
        // Takes the quit message Exit posts, which would end the next test's dialog at once.
        Application.DoEvents();
    }

    [Fact]
    public void AboutOpensAndCloses()
    {
        Start();
        var shown = false;
        WhenOpen<AboutForm>(f => { shown = true; f.AcceptButton.PerformClick(); });
        Click("About");
        Assert.True(shown);
    }
}

public class SettingsTests : PinTopTest
{
    [Fact]
    public void MenuChangesAreSavedAndLoadedAgain()
    {
        Start();
        Click("Settings", "Show notifications");
        Click("Settings", "Theme", "Dark");
        Click("Auto-pin", "Add a running program", "notepad");
        Click("Settings", "Language", "中文");
        Assert.Equal("窗口管理", Menu().Items[0].Text);

        Settings.Load();
        Assert.Equal(("zh", "dark", false), (Settings.Data.Language, Settings.Data.ThemeMode, Settings.Data.ShowNotification));
        Assert.Equal(new[] { "notepad" }, Settings.Data.FavoriteProcesses);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ not json");
        Settings.Data.HotkeyText = "Ctrl+K";
        Settings.Load();
        Assert.Equal(("en", "auto", "Ctrl+Alt+T", true), (Settings.Data.Language, Settings.Data.ThemeMode, Settings.Data.HotkeyText, Settings.Data.ShowNotification));
    }

    [Fact]
    public void AutoThemeFollowsTheSystemSetting()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        try
        {
            Start();
            key.SetValue("AppsUseLightTheme", 0);
            Assert.Equal(Color.FromArgb(32, 32, 36), Menu().BackColor);
            key.SetValue("AppsUseLightTheme", 1);
            Assert.Equal(Color.FromArgb(248, 248, 252), Menu().BackColor);
        }
        finally { key.DeleteValue("AppsUseLightTheme", false); }
    }

    [Fact]
    public void StartWithWindowsFollowsTheMenuItem()
    {
        AutoStartManager.SetEnabled(false);
        Start();
        Click("Settings", "Start with Windows");
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Application.ExecutablePath + "\"", run!.GetValue("PinTop"));
        Assert.True(Settings.Data.AutoStart);
        Click("Settings", "Start with Windows");
        Assert.False(AutoStartManager.IsEnabled());
    }

    [Fact]
    public void TextsAreFormattedInTheLanguageAndFallBackToTheKey()
    {
        L.SetLang("fr");
        Assert.Equal("3 windows pinned", L.T("pinning_count", 3));
        L.SetLang("zh");
        Assert.Equal("3 个窗口已置顶", L.T("pinning_count", 3));
        Assert.Equal("no_such_text", L.T("no_such_text"));
        L.SetLang("en");
    }
}

public class HotkeyTests : PinTopTest
{
    [Fact]
    public void TheDialogTakesAKeyOnlyWithAModifier()
    {
        using var form = new HotkeyForm(true, "Ctrl+Alt+T");
        form.Show();
        Press(form, Keys.K);
        Ok(form);
        Assert.False(form.Confirmed);
        Press(form, Keys.Control | Keys.Shift | Keys.ShiftKey);
        Ok(form);
        Assert.False(form.Confirmed);
        Press(form, Keys.Control | Keys.Shift | Keys.D5);
        Ok(form);
        Assert.True(form.Confirmed);
        Assert.Equal((6u, 0x35u, "Ctrl+Shift+5"), (form.ResultMod, form.ResultKey, form.ResultText));
    }

    [Fact]
    public void ANewHotkeyIsRegisteredSavedAndShown()
    {
        Start();
        WhenOpen<HotkeyForm>(f => { Press(f, Keys.Control | Keys.Alt | Keys.K); Ok(f); });
        Click("Settings", "Hotkey");
        Assert.Equal("PinTop - Ctrl+Alt+K", Tray.Text);
        Settings.Load();
        Assert.Equal((3u, 0x4Bu, "Ctrl+Alt+K"), (Settings.Data.HotkeyMod, Settings.Data.HotkeyKey, Settings.Data.HotkeyText));
        Key("ctrl+alt+k");
        Assert.True(Until(() => Flags(0x20010) == "1 0 0 0 1 0 255 1"));
    }

    [Fact]
    public void AHotkeyHeldByAnotherProgramKeepsTheOldOne()
    {
        // Another X client holds Ctrl+Alt+J.
        var display = XOpenDisplay(null);
        XGrabKey(display, XKeysymToKeycode(display, 'j'), 4 | 8, XDefaultRootWindow(display), false, 1, 1);
        XSync(display, false);
        try
        {
            Start();
            WhenOpen<HotkeyForm>(f => { Press(f, Keys.Control | Keys.Alt | Keys.J); Ok(f); });
            Click("Settings", "Hotkey");
            Assert.Equal(L.T("hotkey_fail_retry"), Tray.BalloonTipText);
            Assert.Equal("Ctrl+Alt+T", Settings.Data.HotkeyText);
            Assert.False(File.Exists(SettingsFile));
            Key("ctrl+alt+t");
            Assert.True(Until(() => Flags(0x20010) == "1 0 0 0 1 0 255 1"));
        }
        finally { XCloseDisplay(display); }
    }
}
