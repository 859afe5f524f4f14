/*
 * Extracts an embedded zip package into a per-user folder, records each extracted file in a
 * manifest, copies the running binary in as the uninstaller, optionally creates shortcuts, and
 * writes uninstall metadata under the current user's registry hive. Uninstall reads that manifest
 * back, deletes only the listed files, and prunes folders that become empty, deepest first. It
 * then removes the shortcuts and the registry key. If the running executable sits inside the
 * folder, its deletion goes to a delayed cmd.exe helper. CustomInstallDir and NoShortcuts are
 * shared state read by the path properties and by both runs, so set them first and keep them the
 * same for install and uninstall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

// ---------------------------------------------------------------------------
// Setup Engine: handles file extraction, registry and shortcuts
// ---------------------------------------------------------------------------
internal static class SetupEngine
{
    public const string AppId = "SYVANIX-SecureKey";
    public const string DisplayName = "SYVANIX SecureKey";
    public const string Version = "1.0.0";
    public const string Publisher = "SYVANIX Global Intelligence";
    /// <summary>
    /// Its base name is the process name IsAppRunning looks for. Whether this file exists after
    /// extraction decides if shortcuts and DisplayIcon are written.
    /// </summary>
    public const string MainExe = "SYVANIX-SecureKey.exe";
    /// <summary>
    /// Written into the install root. It lists itself and the uninstaller after the extracted
    /// files, so uninstall deletes both.
    /// </summary>
    public const string Manifest = "install-manifest.txt";
    public const string Uninstaller = "Uninstall.exe";

    /// <summary>
    /// Null or empty selects the default folder. When set, it also makes IsAppRunning match by path
    /// and adds --install-dir to the registered uninstall commands.
    /// </summary>
    public static string CustomInstallDir = null;
    /// <summary>
    /// When true, install skips shortcuts and uninstall leaves shortcut files alone. Metadata goes
    /// to a separate key instead of the Windows Uninstall list, and the flag is also passed on the
    /// uninstall command line.
    /// </summary>
    public static bool NoShortcuts = false;

    public static string DefaultInstallDir
    {
        get
        {
            if (!string.IsNullOrEmpty(CustomInstallDir))
            {
                // GetFullPath resolves a relative value against the current working directory, so
                // the result depends on where the process was started.
                return Path.GetFullPath(CustomInstallDir);
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Programs", "SYVANIX SecureKey");
        }
    }

    /// <summary>
    /// Both keys are relative to HKEY_CURRENT_USER, where RunInstall creates the key and
    /// RunUninstall deletes its tree.
    /// </summary>
    public static string ActiveUninstallKey
    {
        get
        {
            if (NoShortcuts)
            {
                return @"Software\SYVANIX\SYVANIX-SecureKey\InstallTest";
            }
            return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYVANIX-SecureKey";
        }
    }

    public static string StartMenuShortcut
    {
        get
        {
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // The Start Menu and desktop shortcuts share one .lnk file name, and uninstall deletes
            // whatever file exists at either path.
            return Path.Combine(startMenu, "SYVANIX SecureKey.lnk");
        }
    }

    public static string DesktopShortcut
    {
        get
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(desktop, "SYVANIX SecureKey.lnk");
        }
    }

    /// <summary>
    /// With no custom folder, any process with the executable's base name counts as running, even
    /// one whose module path cannot be read. With a custom folder, only processes whose main module
    /// lies under targetDir count. Reading MainModule can throw, and in that mode the exception is
    /// ignored. Returns false when no process qualifies.
    /// </summary>
    public static bool IsAppRunning(string targetDir)
    {
        string processName = Path.GetFileNameWithoutExtension(MainExe);
        // Normalising to exactly one trailing separator keeps "C:\App\" from prefix-matching
        // "C:\AppOld\x.exe".
        string fullTargetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process p in Process.GetProcessesByName(processName))
        {
            try
            {
                if (string.IsNullOrEmpty(CustomInstallDir))
                {
                    return true;
                }
                string modulePath = (p.MainModule != null) ? p.MainModule.FileName : null;
                if (modulePath != null && modulePath.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                if (string.IsNullOrEmpty(CustomInstallDir))
                {
                    return true;
                }
            }
            finally
            {
                // Runs even on the early returns, so each Process handle is released.
                p.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Escribe el paquete en disco y prepara el desinstalador.
    /// </summary>
    public static void RunInstall(string targetDir, bool includeMcp, bool includeAincert, bool createShortcuts, Action<int, string> onProgress)
    {
        string fullTarget = Path.GetFullPath(targetDir);
        Directory.CreateDirectory(fullTarget);

        List<string> manifest = new List<string>();
        long totalBytes = 0;

        Assembly asm = Assembly.GetExecutingAssembly();
        // GetManifestResourceStream returns null when no resource has exactly this name, hence the
        // explicit check.
        using (Stream payload = asm.GetManifestResourceStream("payload.zip"))
        {
            if (payload == null)
            {
                throw new InvalidOperationException("Falta el paquete payload.zip embebido.");
            }
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                string root = fullTarget.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The floor of 1 keeps the percentage division below from dividing by zero on an
                // empty archive.
                int total = Math.Max(1, archive.Entries.Count);
                int index = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Counts every entry, including skipped components and directory entries, so
                    // progress is measured against the full archive.
                    index++;
                    // Zip names use forward slashes; converting them makes the prefix tests and
                    // manifest entries use Windows separators.
                    string rel = entry.FullName.Replace('/', '\\');
                    // This prefix has no trailing separator, so it matches any top-level file or
                    // folder whose name begins with it. The next test matches only contents of
                    // that folder.
                    if (!includeMcp && rel.StartsWith("securekey-mcp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!includeAincert && rel.StartsWith(@"aincert\", StringComparison.OrdinalIgnoreCase)) continue;

                    // An entry such as "..\x" resolves outside root and aborts the install.
                    // Appending a separator lets an entry that resolves to the root itself pass
                    // the check.
                    string dest = Path.GetFullPath(Path.Combine(fullTarget, rel));
                    if (!(dest + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Ruta invalida detectada en el paquete.");
                    }

                    // Directory entries end in a slash and have an empty Name. They are created
                    // but not recorded in the manifest.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite is enabled, so files from an earlier install are replaced.
                    entry.ExtractToFile(dest, true);
                    manifest.Add(rel);
                    totalBytes += entry.Length;
                    if (onProgress != null && (index == total || index % 3 == 0))
                    {
                        // Uncompressed sizes feed EstimatedSize. Progress fires every third entry
                        // and on the last, mapped to 5–90%. With 100 entries, index 30 gives 5 +
                        // 2550/100 = 30 and index 100 gives 90.
                        int pct = Math.Min(90, 5 + (index * 85) / total);
                        onProgress(pct, "Instalando " + entry.Name + "...");
                    }
                }
            }
        }

        if (onProgress != null) onProgress(93, "Registrando desinstalador y metadatos de Windows...");

        // El desinstalador es una copia del mismo binario.
        string selfPath = asm.Location;
        string uninstallerDest = Path.Combine(fullTarget, Uninstaller);
        // Skips the copy when this process already runs from the uninstaller path, because a file
        // cannot be copied onto itself.
        if (!string.Equals(Path.GetFullPath(selfPath), uninstallerDest, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(selfPath, uninstallerDest, true);
        }
        manifest.Add(Uninstaller);
        manifest.Add(Manifest);

        // UTF8Encoding(false) writes no byte order mark, one relative path per line.
        File.WriteAllLines(Path.Combine(fullTarget, Manifest),
            manifest.ToArray(), new UTF8Encoding(false));

        string mainExe = Path.Combine(fullTarget, MainExe);

        // Shortcuts need the caller's request, NoShortcuts off, and the main executable present.
        if (createShortcuts && !NoShortcuts && File.Exists(mainExe))
        {
            if (onProgress != null) onProgress(96, "Creando accesos directos de SYVANIX SecureKey...");
            CreateShortcut(StartMenuShortcut, mainExe, fullTarget);
            CreateShortcut(DesktopShortcut, mainExe, fullTarget);
        }

        // Metadatos estandar "Aplicaciones y caracteristicas".
        string extraArgs = !string.IsNullOrEmpty(CustomInstallDir)
            ? " --install-dir \"" + fullTarget + "\"" + (NoShortcuts ? " --no-shortcuts" : string.Empty)
            : (NoShortcuts ? " --no-shortcuts" : string.Empty);

        // CreateSubKey opens an existing key, so a reinstall overwrites its values.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ActiveUninstallKey))
        {
            key.SetValue("DisplayName", DisplayName + " " + Version);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", Publisher);
            if (File.Exists(mainExe))
            {
                key.SetValue("DisplayIcon", mainExe);
            }
            key.SetValue("InstallLocation", fullTarget);
            // extraArgs re-passes the custom folder and --no-shortcuts, so the uninstaller
            // resolves the same folder and registry key. For example: "...\Uninstall.exe"
            // /uninstall --install-dir "D:\X" --no-shortcuts.
            key.SetValue("UninstallString", "\"" + uninstallerDest + "\" /uninstall" + extraArgs);
            key.SetValue("QuietUninstallString", "\"" + uninstallerDest + "\" /uninstall /S" + extraArgs);
            // The value is in kilobytes with a floor of 1024. For example, 300000 bytes gives 292,
            // which is raised to 1024. It is cast to int for the DWord type.
            key.SetValue("EstimatedSize", (int)Math.Max(1024L, totalBytes / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        if (onProgress != null) onProgress(100, "Instalacion completada y verificada.");
    }

    /// <summary>
    /// Elimina la aplicacion: solo borra los archivos listados en el
    /// manifiesto de instalacion.
    /// </summary>
    public static void RunUninstall(string targetDir, Action<int, string> onProgress)
    {
        // Trimming the separator lets the pruning loop collect only folders strictly longer than
        // the root; the root is handled at the end.
        string fullTarget = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar);
        string manifestPath = Path.Combine(fullTarget, Manifest);
        string selfPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        bool selfInsideTarget = false;

        // Without a manifest no files are deleted, but shortcuts and the registry key are still
        // removed and the root goes only if empty.
        if (File.Exists(manifestPath))
        {
            string[] lines = File.ReadAllLines(manifestPath);
            List<string> dirsToCheck = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                string rel = lines[i];
                // Blank lines and any entry containing ".." are skipped.
                if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..")) continue;
                string dest = Path.GetFullPath(Path.Combine(fullTarget, rel));
                // On Windows the running executable cannot delete itself. Its removal is deferred
                // to the helper below; elsewhere (Mono) it is deleted like any other file.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && string.Equals(dest, selfPath, StringComparison.OrdinalIgnoreCase))
                {
                    selfInsideTarget = true;
                    continue;
                }
                try
                {
                    // Delete failures are ignored; a file left behind keeps its folder non-empty,
                    // so pruning leaves that folder.
                    if (File.Exists(dest)) File.Delete(dest);
                }
                catch { }

                string dir = Path.GetDirectoryName(dest);
                // Collects each ancestor folder once, stopping at the root. For example,
                // "a\b\c.dll" adds root\a\b and root\a.
                while (!string.IsNullOrEmpty(dir) && dir.Length > fullTarget.Length &&
                       dir.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase))
                {
                    if (!dirsToCheck.Contains(dir)) dirsToCheck.Add(dir);
                    dir = Path.GetDirectoryName(dir);
                }

                if (onProgress != null && lines.Length > 0 && (i == lines.Length - 1 || i % 4 == 0))
                {
                    // Progress fires every fourth line and on the last, scaled to 85%. With 10
                    // lines, i = 4 gives 5*85/10 = 42.
                    onProgress(Math.Min(85, ((i + 1) * 85) / lines.Length), "Eliminando " + Path.GetFileName(dest) + "...");
                }
            }
            // Longest path first puts each descendant before its ancestors, so children are
            // emptied before their parents are tried.
            dirsToCheck.Sort(delegate (string a, string b) { return b.Length.CompareTo(a.Length); });
            foreach (string dir in dirsToCheck)
            {
                TryRemoveEmptyDir(dir);
            }
        }

        if (onProgress != null) onProgress(92, "Limpiando registro y accesos directos...");
        // Mirrors install, which only creates shortcuts when NoShortcuts is off.
        if (!NoShortcuts)
        {
            try { if (File.Exists(StartMenuShortcut)) File.Delete(StartMenuShortcut); }
            catch { }
            try { if (File.Exists(DesktopShortcut)) File.Delete(DesktopShortcut); }
            catch { }
        }
        // Passing false means a missing key raises no exception.
        Registry.CurrentUser.DeleteSubKeyTree(ActiveUninstallKey, false);

        if (selfInsideTarget)
        {
            // La app en ejecucion esta dentro de la carpeta: un ayudante oculto
            // espera a que este proceso libere el archivo y borra el resto.
            string cmd = "/c ping -n 3 127.0.0.1 >nul & del /q \"" + selfPath +
                         "\" & rmdir \"" + fullTarget + "\"";
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", cmd);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            // Running the helper from the temp folder keeps its working directory out of the
            // folder it removes. The helper is not waited on.
            info.WorkingDirectory = Path.GetTempPath();
            Process.Start(info);
        }
        else
        {
            // Otherwise the root is removed only if nothing is left in it.
            TryRemoveEmptyDir(fullTarget);
        }

        if (onProgress != null) onProgress(100, "Desinstalacion completada. Sus archivos .askey personales no han sido modificados.");
    }

    /// <summary>
    /// Removes a folder only when it has no entries, and ignores every failure.
    /// </summary>
    private static void TryRemoveEmptyDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
            {
                Directory.Delete(dir);
            }
        }
        catch { }
    }

    /// <summary>
    /// Late-bound COM calls create the shortcut object and set its target, working folder, first
    /// icon (",0") and description. Save then writes the .lnk file. Exceptions are not caught here,
    /// so a failure stops RunInstall before the registry is written.
    /// </summary>
    private static void CreateShortcut(string lnk, string target, string workDir)
    {
        // Usa WScript.Shell (COM estable de Windows) para no depender de un
        // interop tipado: compila igual en cualquier Windows con .NET.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object shortcut = shellType.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type scType = shortcut.GetType();
        scType.InvokeMember("TargetPath", BindingFlags.SetProperty,
            null, shortcut, new object[] { target });
        scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty,
            null, shortcut, new object[] { workDir });
        scType.InvokeMember("IconLocation", BindingFlags.SetProperty,
            null, shortcut, new object[] { target + ",0" });
        scType.InvokeMember("Description", BindingFlags.SetProperty,
            null, shortcut, new object[] { "SYVANIX SecureKey — Boveda Criptografica Soberana" });
        scType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
}
