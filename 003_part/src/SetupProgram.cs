/*
 * Entry point that chooses between a console-only silent run and the graphical wizard, based on
 * the executable's own file name and the command-line switches. Switches are parsed first and set
 * static options on SetupEngine (shortcut suppression, custom folder), which later steps read. In
 * silent mode it runs install or uninstall directly, prints progress to standard output and
 * reports the outcome through the exit code. Otherwise it starts the message loop with
 * SetupWizardForm.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class SetupProgram
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        // Any failure here, including a missing entry point, is ignored so the run goes on without
        // DPI awareness.
        try { SetProcessDPIAware(); } catch {}

        bool silent = false;
        // A copy of this program named Uninstall.exe (any letter case) starts in uninstall mode
        // without needing a switch.
        bool uninst = Path.GetFileName(Assembly.GetExecutingAssembly().Location).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            // TrimStart removes every leading slash or dash, so "/s", "-s" and "--silent" all
            // reduce to the same name, and a null argument becomes empty and matches nothing.
            // Unknown switches are skipped.
            var arg = (args[i] ?? "").TrimStart('/', '-');
            var name = arg.ToLowerInvariant();
            if (name == "s" || name == "silent") { silent = true; continue; }
            if (name == "uninstall") { uninst = true; continue; }
            if (name == "no-shortcuts") { SetupEngine.NoShortcuts = true; continue; }
            // The spaced form consumes the next argument as the folder; when it is the last
            // argument, nothing is consumed and the switch is ignored.
            if (name == "install-dir" && i + 1 < args.Length) { SetupEngine.CustomInstallDir = args[++i]; continue; }
            // The value is cut from the original-case argument, not the lowercased one, so the
            // path keeps its casing. "install-dir=\"C:\\Apps\"" yields C:\Apps.
            if (name.StartsWith("install-dir=", StringComparison.Ordinal)) { SetupEngine.CustomInstallDir = arg.Substring("install-dir=".Length).Trim('"'); continue; }
        }

        // Exit codes: 0 success, 2 application already running, 3 any exception.
        if (silent)
        {
            try
            {
                string target = SetupEngine.DefaultInstallDir;
                if (SetupEngine.IsAppRunning(target))
                {
                    Console.Error.WriteLine("SYVANIX SecureKey esta en ejecucion.");
                    return 2;
                }
                if (uninst)
                    SetupEngine.RunUninstall(target, (p, m) => Console.WriteLine("[" + p + "%] " + m));
                else
                    SetupEngine.RunInstall(target, true, true, !SetupEngine.NoShortcuts, (p, m) => Console.WriteLine("[" + p + "%] " + m));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 3;
            }
        }

        // Visual styles must be enabled before the first form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWizardForm(uninst));
        return 0;
    }
}
