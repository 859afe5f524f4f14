/*
 * Starts the Avalonia app: loads its XAML markup, then for desktop lifetimes builds the main
 * window before it is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Syvanix.SecureKey.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var main = new MainWindow();
            // Only the first command-line argument is used, as the database path; any later
            // arguments are ignored.
            if (desktop.Args is not null && desktop.Args.Length > 0) main.SetDatabasePath(desktop.Args[0]);
            desktop.MainWindow = main;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
