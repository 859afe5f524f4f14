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

    private static MainWindow OpenNewVault(string settings)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("skey-app-").FullName, "v.askey");
        var w = new MainWindow { SettingsFilePath = settings };
        w.ReloadUiSettings();
        w.Show();
        Find<TextBox>(w, "NewPathBox").Text = path;
        Type(w, "NewPwBox", "app-pw");
        Type(w, "NewPwConfirmBox", "app-pw");
        Click(w, "CreateBtn");
        WaitFor(() => Find<Control>(w, "VaultView").IsVisible);
        return w;
    }

    private static List<string> Titles(Window w) => Find<ListBox>(w, "EntryList").Items.Cast<Syvanix.SecureKey.Core.VaultEntry>().Select(e => e.Title).ToList();

    [AvaloniaFact]
    public void AddSearchDeleteAndRestoreAnEntry()
    {
        MainWindow w = OpenNewVault(Path.GetTempFileName());
        foreach (string title in new[] { "Mail", "Bank" })
        {
            Click(w, "NewEntryBtn");
            Find<TextBox>(w, "EditTitleBox").Text = title;
            Click(w, "SaveEntryFormBtn");
        }
        Find<TextBox>(w, "SearchBox").Text = "Ban";
        WaitFor(() => Titles(w).SequenceEqual(new[] { "Bank" }));

        Find<ListBox>(w, "EntryList").SelectedIndex = 0;
        Click(w, "DeleteEntryBtn");
        WaitFor(() => Titles(w).Count == 0);
        Click(w, "TrashBtn");
        Grid row = (Grid)Find<StackPanel>(w, "RecycleBinRows").Children.Single();
        row.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(w, "CloseTrashBtn");
        WaitFor(() => Titles(w).SequenceEqual(new[] { "Bank" }));
        w.Close();
    }

    [AvaloniaFact]
    public void LanguageToggleChangesTextsAndSurvivesRestart()
    {
        string settings = Path.GetTempFileName();
        MainWindow w = OpenNewVault(settings);
        Click(w, "LangToggleBtn");
        Assert.Equal("Recycle bin", Find<Button>(w, "TrashBtn").Content);
        w.Close();

        MainWindow again = OpenNewVault(settings);
        Assert.Equal("Recycle bin", Find<Button>(again, "TrashBtn").Content);
        again.Close();
    }
}
