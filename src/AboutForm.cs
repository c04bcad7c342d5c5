using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PinTop;

public class AboutForm : DialogForm
{
    public AboutForm(bool isDark) : base(isDark, L.T("about"))
    {
        var name = new Label { Text = "PinTop", Location = new Point(16, 14), AutoSize = true, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) };
        var version = new Label { Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), Location = new Point(16, 46), AutoSize = true };
        var desc = new Label { Text = L.T("about_desc"), Location = new Point(16, 72), AutoSize = true };
        var close = new Button { Text = L.T("close"), Location = new Point(230, 110), Size = new Size(80, 28), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
        AcceptButton = CancelButton = close;
        Controls.AddRange(new Control[] { name, version, desc, close });
    }
}
