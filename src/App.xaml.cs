/*
 * Keeps the command-line arguments from startup so other code can read them later.
 */
using System.Windows;

namespace HexaguardPro.Setup;

public partial class App
{
    public static string[] StartupArguments { get; private set; } = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupArguments = e.Args;
        base.OnStartup(e);
    }
}
