using System.Windows;

namespace ZalnoLin.App;

/// <summary>Starts the editor: one main window, opening the file named on the command line.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new MainWindow(args.Length > 0 ? args[0] : null));
    }
}
