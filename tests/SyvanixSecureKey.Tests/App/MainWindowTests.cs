/*
 * Drives MainWindow in a headless Avalonia app the way a user would: it fills boxes, raises typed
 * text and clicks, and then checks which controls are visible and what they contain. Vault work
 * finishes asynchronously on the UI dispatcher, so WaitFor pumps the dispatcher until a condition
 * holds. OpenNewVault is the usual starting point. It points the settings and template files into
 * a temp folder, creates a vault with the password "app-pw" and waits for the vault view. Tests
 * then cover unlocking, entry editing, search, the recycle bin, persisted UI settings, clipboard
 * clearing, unsaved-change prompts, TOTP display and changing the master key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Syvanix.SecureKey.App;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Syvanix.SecureKey.Tests.MainWindowTests))]

namespace Syvanix.SecureKey.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// The AvaloniaTestApplication attribute above names this class, and the headless test
    /// framework calls this method to build the app used by every AvaloniaFact.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The null-forgiving result means a misspelled control name shows up as a
    /// NullReferenceException in the test, not as a null.
    /// </summary>
    private static T Find<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    private static void Type(Window w, string box, string text) => Type(Find<Control>(w, box), text);

    /// <summary>
    /// A TextInput event mimics keystrokes. This reaches controls that take input only by typing,
    /// such as the password boxes and SecretEditBox, where setting a Text property is not possible.
    /// </summary>
    private static void Type(Control box, string text)
    {
        box.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text });
    }

    private static void Click(Window w, string button)
    {
        // Raising Click straight on the button runs its handlers without any pointer input.
        Find<Button>(w, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static void WaitFor(Func<bool> done)
    {
        // The 60-second limit stops a condition that never becomes true from hanging the run. The
        // final assert then reports it as a failure.
        DateTime until = DateTime.UtcNow.AddSeconds(60);
        while (!done() && DateTime.UtcNow < until)
        {
            // Running the queued dispatcher jobs lets async continuations posted to the UI thread
            // complete while the test thread waits.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    private static void Unlock(Window w, string path, string pw)
    {
        Find<TextBox>(w, "PathBox").Text = path;
        Type(w, "PwBox", pw);
        Click(w, "UnlockBtn");
    }

    [AvaloniaFact]
    public void CreateVaultThenWrongPasswordShowsErrorAndRightOneOpens()
    {
        // The vault is created in its own window and closed, so the unlock runs in a fresh window
        // with the default settings paths.
        string dir = Directory.CreateTempSubdirectory("skey-app-").FullName;
        OpenNewVault(dir).Close();

        var w = new MainWindow();
        w.Show();
        Unlock(w, Path.Combine(dir, "v.askey"), "wrong");
        // The wrong password shows ErrorText and leaves VaultView hidden.
        WaitFor(() => Find<Control>(w, "ErrorText").IsVisible);
        Assert.False(Find<Control>(w, "VaultView").IsVisible);

        Unlock(w, Path.Combine(dir, "v.askey"), "app-pw");
        WaitFor(() => Find<Control>(w, "VaultView").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void AboutShowsTheNoticeThenTheThirdPartyNotices()
    {
        var w = new MainWindow();
        w.Show();
        Click(w, "UnlockAboutBtn");
        // The About panel first shows the product notice, and the third-party notices are loaded
        // only when their button is clicked.
        Assert.Contains("SYVANIX Global Intelligence", Find<TextBox>(w, "AboutNoticesBox").Text);
        Click(w, "AboutLoadThirdPartyBtn");
        Assert.Contains("BouncyCastle.Cryptography", Find<TextBox>(w, "AboutNoticesBox").Text);
        w.Close();
    }

    private static MainWindow OpenNewVault(string dir, string vault = "v.askey")
    {
        string path = Path.Combine(dir, vault);
        // Settings and custom templates are kept in the test folder. ReloadUiSettings then reads
        // them from these paths before the window is shown.
        var w = new MainWindow { SettingsFilePath = Path.Combine(dir, "settings.json"), CustomTemplatesFilePath = Path.Combine(dir, "templates.json") };
        w.ReloadUiSettings();
        w.Show();
        Find<TextBox>(w, "NewPathBox").Text = path;
        Type(w, "NewPwBox", "app-pw");
        Type(w, "NewPwConfirmBox", "app-pw");
        Click(w, "CreateBtn");
        WaitFor(() => Find<Control>(w, "VaultView").IsVisible);
        return w;
    }

    /// <summary>
    /// Lists the titles currently shown in EntryList, so the search filter applies to the result.
    /// </summary>
    private static List<string> Titles(Window w) => Find<ListBox>(w, "EntryList").Items.Cast<Syvanix.SecureKey.Core.VaultEntry>().Select(e => e.Title).ToList();

    [AvaloniaFact]
    public void AddEditSearchDeleteAndRestoreAnEntry()
    {
        MainWindow w = OpenNewVault(Directory.CreateTempSubdirectory().FullName);
        foreach (string title in new[] { "Mail", "Bank" })
        {
            Click(w, "NewEntryBtn");
            Find<TextBox>(w, "EditTitleBox").Text = title;
            Click(w, "SaveEntryFormBtn");
        }
        // Mail is picked by title because the list order of the two new entries isn't fixed.
        Find<ListBox>(w, "EntryList").SelectedItem = Find<ListBox>(w, "EntryList").Items.Cast<Syvanix.SecureKey.Core.VaultEntry>().Single(e => e.Title == "Mail");
        Click(w, "EditEntryBtn");
        Find<TextBox>(w, "EditTitleBox").Text = "Banking";
        Click(w, "SaveEntryFormBtn");
        // Order() sorts the titles, so the check doesn't depend on list order.
        Assert.Equal(new[] { "Bank", "Banking" }, Titles(w).Order());
        Find<TextBox>(w, "SearchBox").Text = "Ban";
        // Filtering may be applied later on the dispatcher, hence WaitFor. "Ban" matches both Bank
        // and Banking, while "Banki" matches only Banking.
        WaitFor(() => Titles(w).Count == 2);
        Find<TextBox>(w, "SearchBox").Text = "Banki";
        WaitFor(() => Titles(w).SequenceEqual(new[] { "Banking" }));

        // With the "Banki" filter still active, index 0 is Banking.
        Find<ListBox>(w, "EntryList").SelectedIndex = 0;
        Click(w, "DeleteEntryBtn");
        WaitFor(() => Titles(w).Count == 0);
        Click(w, "TrashBtn");
        // The recycle bin shows one Grid row for the deleted entry. Its only button restores it.
        Grid row = (Grid)Find<StackPanel>(w, "RecycleBinRows").Children.Single();
        row.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click(w, "CloseTrashBtn");
        // The restored entry shows up again under the same "Banki" filter.
        WaitFor(() => Titles(w).SequenceEqual(new[] { "Banking" }));
        w.Close();
    }

    [AvaloniaFact]
    public void LanguageThemeAndCustomTemplateSurviveRestart()
    {
        string settings = Directory.CreateTempSubdirectory().FullName;
        MainWindow w = OpenNewVault(settings);
        Click(w, "LangToggleBtn");
        // After the toggle the label is in English.
        Assert.Equal("Recycle bin", Find<Button>(w, "TrashBtn").Content);
        Click(w, "ThemeToggleBtn");
        // The theme button's content after toggling is kept, so it can be compared once the window
        // is reopened.
        object? theme = Find<Button>(w, "ThemeToggleBtn").Content;
        Click(w, "NewEntryBtn");
        Find<TextBox>(w, "CustomTemplateNameBox").Text = "Locker";
        Click(w, "SaveCustomTemplateBtn");
        w.Close();

        // A second vault in the same folder reuses settings.json and templates.json. Language,
        // theme and template must come from those files.
        MainWindow again = OpenNewVault(settings, "w.askey");
        Assert.Equal("Recycle bin", Find<Button>(again, "TrashBtn").Content);
        Assert.Equal(theme, Find<Button>(again, "ThemeToggleBtn").Content);
        Click(again, "NewEntryBtn");
        // The custom template appears among the entry types as an item ending in ". Locker".
        Assert.Contains(Find<ComboBox>(again, "EditTypeCombo").Items, t => t!.ToString()!.EndsWith(". Locker"));
        again.Close();
    }

    [AvaloniaFact]
    public async Task GeneratedPasswordHasChosenLengthAndItsCopyIsClearedAfterTheDelay()
    {
        MainWindow w = OpenNewVault(Directory.CreateTempSubdirectory().FullName);
        // A short delay lets the test observe clearing within one second.
        w.ClipboardClearDelay = TimeSpan.FromMilliseconds(300);
        Click(w, "NewEntryBtn");
        Find<TextBox>(w, "EditTitleBox").Text = "Mail";
        Find<TextBox>(w, "GenLengthBox").Text = "33";
        Click(w, "GenApplyPwBtn");
        byte[] pw = Find<SecretEditBox>(w, "EditPwBox").GetUtf8();
        // GetUtf8 returns bytes. A length of 33 therefore means the generated chars were
        // single-byte in UTF-8 and match the chosen length.
        Assert.Equal(33, pw.Length);
        Click(w, "SaveEntryFormBtn");
        Find<ListBox>(w, "EntryList").SelectedIndex = 0;
        Click(w, "CopyPwBtn");
        Assert.Equal(System.Text.Encoding.UTF8.GetString(pw), await w.SecretClipboard.GetAsync());
        // 1000 ms is well past the 300 ms delay, so the clipboard should have been cleared by now.
        await Task.Delay(1000);
        Assert.True(string.IsNullOrEmpty(await w.SecretClipboard.GetAsync()));
        w.Close();
    }

    [AvaloniaFact]
    public void LockingAfterAnEditAsksToSaveEvenAfterARebuildOrWithOnlyANewDate()
    {
        MainWindow w = OpenNewVault(Directory.CreateTempSubdirectory().FullName);
        Click(w, "NewEntryBtn");
        Find<TextBox>(w, "EditTitleBox").Text = "Mail";
        Find<TextBox>(w, "NewCustomKeyBox").Text = "Room";
        Click(w, "AddCustomFieldBtn");
        Find<CheckBox>(w, "EditExpiresCheck").IsChecked = true;
        Find<TextBox>(w, "EditExpiryBox").Text = "2030-01-02";
        // The entry is saved with one custom field and an expiry date. The vault is saved too, so
        // UnsavedBadge disappears and any later prompt comes only from the edits below.
        Click(w, "SaveEntryFormBtn");
        Click(w, "SaveVaultBtn");
        WaitFor(() => !Find<Control>(w, "UnsavedBadge").IsVisible);
        foreach (Action edit in new Action[]
        {
            () =>
            {
                // Single also checks that the dynamic panel holds exactly one text box, the Room
                // field's value. Adding Desk then rebuilds the panel.
                Find<StackPanel>(w, "EditDynamicFieldsPanel").GetLogicalDescendants().OfType<TextBox>().Single().Text = "12";
                Find<TextBox>(w, "NewCustomKeyBox").Text = "Desk";
                Click(w, "AddCustomFieldBtn");
            },
            () => Find<TextBox>(w, "EditExpiryBox").Text = "2030-02-03",
        })
        {
            Find<ListBox>(w, "EntryList").SelectedIndex = 0;
            Click(w, "EditEntryBtn");
            edit();
            // Locking with a pending edit must open the unsaved-changes panel. Cancelling it and
            // then the form leaves a clean state for the next edit.
            Click(w, "LockBtn");
            Assert.True(Find<Control>(w, "UnsavedClosePanel").IsVisible);
            Click(w, "UnsavedCancelBtn");
            Click(w, "CancelEntryFormBtn");
        }
        w.Close();
    }

    [AvaloniaFact]
    public void TotpSecretIsShownOnceInItsOwnDisplay()
    {
        MainWindow w = OpenNewVault(Directory.CreateTempSubdirectory().FullName);
        Click(w, "NewEntryBtn");
        Find<TextBox>(w, "EditTitleBox").Text = "Mail";
        // The secret is typed into the single SecretEditBox in the dynamic fields, so the entry
        // gets a TOTP secret.
        Type(Find<StackPanel>(w, "EditDynamicFieldsPanel").GetLogicalDescendants().OfType<SecretEditBox>().Single(), "JBFHX9CSUMMI2IFV");
        Click(w, "SaveEntryFormBtn");
        Find<ListBox>(w, "EntryList").SelectedIndex = 0;
        // The detail view shows a six-digit code made from the secret. The custom field list stays
        // empty, so the secret is not shown a second time.
        Assert.Matches("^[0-9]{6}$", Find<TextBlock>(w, "DTotpCodeText").Text);
        Assert.Empty(Find<StackPanel>(w, "DCustomFieldsList").Children);
        w.Close();
    }

    [AvaloniaFact]
    public void ChangedMasterKeyOpensTheVaultAndTheOldOneNoLonger()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        MainWindow w = OpenNewVault(dir);
        Click(w, "ChangeKeyBtn");
        Type(w, "CurrentMasterPwBox", "app-pw");
        Type(w, "NewMasterPwBox", "new-pw");
        Type(w, "ConfirmMasterPwBox", "other");
        // A confirmation that doesn't match is rejected at once, without WaitFor. A wrong current
        // password is only found asynchronously below.
        Click(w, "ConfirmChangeKeyBtn");
        Assert.True(Find<Control>(w, "ChangeKeyErrorText").IsVisible);
        Type(w, "CurrentMasterPwBox", "bad");
        Type(w, "NewMasterPwBox", "new-pw");
        Type(w, "ConfirmMasterPwBox", "new-pw");
        Click(w, "ConfirmChangeKeyBtn");
        WaitFor(() => Find<Control>(w, "ChangeKeyErrorText").IsVisible);
        // A failed key change must not bring up the save banner.
        Assert.False(Find<Control>(w, "SaveBanner").IsVisible);
        Type(w, "CurrentMasterPwBox", "app-pw");
        Type(w, "NewMasterPwBox", "new-pw");
        Type(w, "ConfirmMasterPwBox", "new-pw");
        Click(w, "ConfirmChangeKeyBtn");
        // The wait ends either on success, when the panel closes, or on an error. The next assert
        // then tells the two apart.
        WaitFor(() => !Find<Control>(w, "ChangeKeyPanel").IsVisible || Find<Control>(w, "ChangeKeyErrorText").IsVisible);
        Assert.False(Find<Control>(w, "ChangeKeyErrorText").IsVisible);
        w.Close();

        // Reopening the vault must fail with the old password and succeed with the new one.
        foreach (var (pwd, opens) in new[] { ("app-pw", false), ("new-pw", true) })
        {
            var again = new MainWindow();
            again.Show();
            Unlock(again, Path.Combine(dir, "v.askey"), pwd);
            WaitFor(() => Find<Control>(again, opens ? "VaultView" : "ErrorText").IsVisible);
            again.Close();
        }
    }
}
