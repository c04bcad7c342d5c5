using System.Drawing;
using System.Windows.Forms;

namespace PinTop;

/// <summary>
/// The frame PinTop's dialogs share, in the menu's dark or light theme.
/// </summary>
public abstract class DialogForm : Form
{
    protected readonly Theme Theme;

    protected DialogForm(bool isDark, string title)
    {
        Theme = isDark ? TrayApplication._dark : TrayApplication._light;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(320, 150);
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
    }
}
