using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Syvanix.SecureKey.App;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Syvanix.SecureKey.Tests.MainWindowTests))]

namespace Syvanix.SecureKey.Tests;

public sealed class MainWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static T Find<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    private static void Type(Window w, string box, string text)
    {
        Find<Control>(w, box).RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text });
    }

    private static void Click(Window w, string button)
    {
        Find<Button>(w, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static void WaitFor(Func<bool> done)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(60);
        while (!done() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public void CreateVaultThenWrongPasswordShowsErrorAndRightOneOpens()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("skey-app-").FullName, "v.askey");
        var creator = new MainWindow();
        creator.Show();
        Find<TextBox>(creator, "NewPathBox").Text = path;
        Type(creator, "NewPwBox", "app-pw");
        Type(creator, "NewPwConfirmBox", "app-pw");
        Click(creator, "CreateBtn");
        WaitFor(() => Find<Control>(creator, "VaultView").IsVisible);
        creator.Close();

        var w = new MainWindow();
        w.Show();
        Find<TextBox>(w, "PathBox").Text = path;
        Type(w, "PwBox", "wrong");
        Click(w, "UnlockBtn");
        WaitFor(() => Find<Control>(w, "ErrorText").IsVisible);
        Assert.False(Find<Control>(w, "VaultView").IsVisible);

        Type(w, "PwBox", "app-pw");
        Click(w, "UnlockBtn");
        WaitFor(() => Find<Control>(w, "VaultView").IsVisible);
        w.Close();
    }
}
