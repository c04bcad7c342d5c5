using System.Windows.Forms;

namespace PinTop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new TrayApplication());
    }
}
