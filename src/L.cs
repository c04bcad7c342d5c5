namespace PinTop;

/// <summary>
/// The texts PinTop shows, in English and Simplified Chinese.
/// </summary>
public static class L
{
    public static readonly (string Code, string Name)[] Languages = { ("en", "English"), ("zh", "中文") };

    private static readonly Dictionary<string, string> En = new()
    {
        ["hotkey_fail"] = "The hotkey is taken by another program. Choose another one in Settings.",
        ["start_msg"] = "PinTop is running. Press {0} to pin the active window.",
        ["hotkey_changed"] = "Hotkey changed to {0}",
        ["hotkey_fail_retry"] = "That hotkey is taken by another program; the old one stays.",
        ["pinned"] = "Pinned",
        ["unpinned"] = "Unpinned",
        ["window_mgmt"] = "Window management",
        ["pin_tag"] = "Pinned",
        ["no_windows"] = "No windows",
        ["pin_count"] = "{0} pinned",
        ["auto_pin"] = "Auto-pin",
        ["unpin_all"] = "Unpin all",
        ["unpin_done"] = "{0} windows unpinned",
        ["settings"] = "Settings",
        ["auto_start"] = "Start with Windows",
        ["show_notify"] = "Show notifications",
        ["language"] = "Language",
        ["theme"] = "Theme",
        ["theme_auto"] = "Follow system",
        ["theme_dark"] = "Dark",
        ["theme_light"] = "Light",
        ["hotkey"] = "Hotkey",
        ["about"] = "About",
        ["exit"] = "Exit",
        ["pin_off"] = "Unpin",
        ["pin_on"] = "Pin on top",
        ["opacity"] = "Opacity",
        ["bring_front"] = "Bring to front",
        ["add_fav"] = "Add a running program",
        ["none"] = "(none)",
        ["pinning_count"] = "{0} windows pinned",
        ["hotkey_title"] = "Change hotkey",
        ["hotkey_current"] = "Current: {0}",
        ["hotkey_prompt"] = "Press the new combination",
        ["hotkey_need_mod"] = "Hold Ctrl, Alt, Shift or Win with a key",
        ["ok"] = "OK",
        ["cancel"] = "Cancel",
        ["about_desc"] = "Keeps chosen windows on top of the others.",
        ["close"] = "Close",
    };

    private static readonly Dictionary<string, string> Zh = new()
    {
        ["hotkey_fail"] = "热键已被其他程序占用，请在设置中另选。",
        ["start_msg"] = "PinTop 已运行，按 {0} 置顶当前窗口。",
        ["hotkey_changed"] = "热键已改为 {0}",
        ["hotkey_fail_retry"] = "该热键已被其他程序占用，仍使用原热键。",
        ["pinned"] = "已置顶",
        ["unpinned"] = "已取消置顶",
        ["window_mgmt"] = "窗口管理",
        ["pin_tag"] = "置顶",
        ["no_windows"] = "没有窗口",
        ["pin_count"] = "{0} 个置顶",
        ["auto_pin"] = "自动置顶",
        ["unpin_all"] = "全部取消置顶",
        ["unpin_done"] = "已取消 {0} 个窗口的置顶",
        ["settings"] = "设置",
        ["auto_start"] = "开机启动",
        ["show_notify"] = "显示通知",
        ["language"] = "语言",
        ["theme"] = "主题",
        ["theme_auto"] = "跟随系统",
        ["theme_dark"] = "深色",
        ["theme_light"] = "浅色",
        ["hotkey"] = "热键",
        ["about"] = "关于",
        ["exit"] = "退出",
        ["pin_off"] = "取消置顶",
        ["pin_on"] = "置顶",
        ["opacity"] = "透明度",
        ["bring_front"] = "切换到前台",
        ["add_fav"] = "添加运行中的程序",
        ["none"] = "（无）",
        ["pinning_count"] = "{0} 个窗口已置顶",
        ["hotkey_title"] = "修改热键",
        ["hotkey_current"] = "当前：{0}",
        ["hotkey_prompt"] = "请按下新的组合键",
        ["hotkey_need_mod"] = "请同时按住 Ctrl、Alt、Shift 或 Win",
        ["ok"] = "确定",
        ["cancel"] = "取消",
        ["about_desc"] = "让选中的窗口保持在其他窗口之上。",
        ["close"] = "关闭",
    };

    private static Dictionary<string, string> _cur = En;

    /// <summary>
    /// An unknown code gives English.
    /// </summary>
    public static void SetLang(string code) => _cur = code == "zh" ? Zh : En;

    /// <summary>
    /// The current language's text, else the English one, else the key itself, formatted with args.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var text = _cur.TryGetValue(key, out var s) || En.TryGetValue(key, out s) ? s : key;
        return args.Length > 0 ? string.Format(text, args) : text;
    }
}
