using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Syvanix.SecureKey.Shared;

namespace Syvanix.SecureKey.Core;

/// <summary>
/// Sesión principal de una bóveda <c>.askey</c> (XML + AES-256-GCM). Sin dependencias de UI.
/// </summary>
public sealed class VaultSession
{
    private readonly SemaphoreSlim m_semSave = new SemaphoreSlim(1, 1);
    private AskeyDatabaseModel? m_db;
    private CompositeSecretKey? m_key;
    private byte[]? m_expectedSha256;
    private bool m_backupDone;
    private string? m_lockId;
    private string? m_lockPath;
    private VaultSessionLockInfo? m_foreignLock;
    private string? m_readOnlyReason;
    private bool m_recoveryView;
    private CompositeSecretKey? m_recoveryKey;
    private List<VaultRecoveryOffer> m_offers = new List<VaultRecoveryOffer>();

    /// <summary>Iteraciones PBKDF2 al guardar (por defecto 600k).</summary>
    public uint Pbkdf2Iterations { get; set; } = 600000u;

    /// <summary>Umbral de aviso de adjuntos (bytes); 10 MB por defecto.</summary>
    public long WarnAttachmentBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Límite absoluto de adjuntos (bytes); 100 MB por defecto.</summary>
    public long MaxAttachmentBytes { get; set; } = 100 * 1024 * 1024;

    /// <summary>Directorio de copias de emergencia; si es null o vacío, se usa %LOCALAPPDATA%\SYVANIX\SecureKey\recuperacion.</summary>
    public string? EmergencyRecoveryDirectory { get; set; }

    /// <summary>Indica si hay una bóveda abierta en esta sesión.</summary>
    public bool IsOpen => m_db != null;

    /// <summary>Ruta absoluta del fichero abierto; null si no hay sesión.</summary>
    public string? FilePath { get; private set; }

    /// <summary>True si un save() está en curso (semáforo tomado).</summary>
    public bool IsSaving => m_semSave.CurrentCount == 0;

    /// <summary>
    /// False when no vault is open.
    /// </summary>
    public bool IsModified => IsOpen && m_db!.Modified;

    /// <summary>UTC del último guardado exitoso; null si nunca se ha guardado en esta sesión.</summary>
    public DateTime? LastSaved { get; private set; }

    public bool IsReadOnly => IsOpen && m_readOnlyReason != null;

    public string? ReadOnlyReason
    {
        get
        {
            if (!IsOpen)
            {
                return null;
            }
            return m_readOnlyReason;
        }
    }

    public bool HasDuplicateUuidsReadOnly => IsOpen && m_db!.HasDuplicateUuids;

    public bool IsLockedByOtherSession => IsOpen && m_foreignLock != null;

    public bool HasKeyFile => m_key != null && m_key.HasKeyFile;

    public VaultSessionLockInfo? ForeignLockInfo
    {
        get
        {
            if (!IsOpen)
            {
                return null;
            }
            return m_foreignLock;
        }
    }

    /// <summary>
    /// Also false when the vault has duplicate UUIDs, because TakeControl would otherwise remove
    /// the read-only reason that protects it.
    /// </summary>
    public bool CanTakeControl => IsOpen && m_foreignLock != null && !m_recoveryView && !m_db!.HasDuplicateUuids;

    public string? SessionLockPath
    {
        get
        {
            if (!IsOpen)
            {
                return null;
            }
            return m_lockPath;
        }
    }

    public string? SessionLockId
    {
        get
        {
            if (!IsOpen)
            {
                return null;
            }
            return m_lockId;
        }
    }

    public IList<VaultRecoveryOffer> RecoveryOffers => m_offers.AsReadOnly();

    public string Name
    {
        get
        {
            if (!IsOpen)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(m_db!.Name))
            {
                return m_db.Name;
            }
            if (!string.IsNullOrEmpty(FilePath))
            {
                return Path.GetFileNameWithoutExtension(FilePath);
            }
            return "Bóveda";
        }
    }

    public string Protection
    {
        get
        {
            if (!IsOpen || m_key == null)
            {
                return string.Empty;
            }
            return m_key.ProtectionLabel + " · AES-256-GCM (.askey)";
        }
    }

    /// <summary>Compara dos buffers en tiempo constante.</summary>
    public static bool FixedTimeEquals(byte[] pbA, byte[] pbB)
    {
        return ByteUtil.FixedTimeEquals(pbA, pbB);
    }

    /// <summary>Abre una bóveda; falla y borra el estado si la credencial es incorrecta o el fichero está corrupto.</summary>
    /// <param name="path">Ruta del .askey a descifrar.</param>
    /// <param name="passwordUtf8">Contraseña maestra en UTF-8 (puede estar vacía si hay fichero de clave inteligente).</param>
    /// <param name="keyFile">Ruta opcional del fichero de clave inteligente.</param>
    /// <returns>Resultado de apertura con avisos y posibles copias de recuperación ofrecidas.</returns>
    public VaultOpenResult Open(string path, byte[] passwordUtf8, string? keyFile)
    {
        VaultOpenResult result = TryOpen(path, passwordUtf8, keyFile);
        if (!result.Opened)
        {
            throw result.Error ?? new InvalidOperationException("No se pudo abrir la bóveda.");
        }
        return result;
    }

    /// <summary>Intenta abrir una bóveda capturando el motivo del fallo en el resultado (no lanza al invocante por el descifrado).</summary>
    /// <param name="path">Ruta del .askey.</param>
    /// <param name="passwordUtf8">Contraseña maestra en UTF-8 (vacía si solo fichero de clave).</param>
    /// <param name="keyFile">Ruta opcional del fichero de clave inteligente.</param>
    /// <returns>Resultado con <see cref="VaultOpenResult.Opened"/> y avisos; <see cref="VaultOpenResult.Error"/> si falló.</returns>
    public VaultOpenResult TryOpen(string path, byte[] passwordUtf8, string? keyFile)
    {
        // Close runs first, so a failed open leaves no previous vault, key or lock active.
        Close();
        VaultOpenResult result = new VaultOpenResult();
        if (string.IsNullOrWhiteSpace(path))
        {
            result.Error = new ArgumentException("Ruta de bóveda vacía.");
            return result;
        }

        string fullPath = Path.GetFullPath(path);
        CompositeSecretKey? key = null;
        try
        {
            key = CompositeSecretKey.Create(passwordUtf8, keyFile);
        }
        catch (Exception ex)
        {
            result.Error = ex;
            return result;
        }

        try
        {
            if (!File.Exists(fullPath))
            {
                result.Error = new FileNotFoundException("No se encontró el fichero de bóveda.", fullPath);
                PopulateRecoveryOffers(fullPath, key, dbMissing: true, result);
                return result;
            }

            byte[] encrypted = File.ReadAllBytes(fullPath);
            // The hash of the exact bytes read becomes the external-change baseline for the first
            // save.
            byte[] hashAtOpen = SHA256.HashData(encrypted);
            AskeyDatabaseModel model = AskeyFormat.DecryptDatabase(encrypted, key);
            // The ciphertext buffer is zeroed only on success. If decryption throws, the catch
            // block runs without clearing it.
            ByteUtil.ZeroMemory(encrypted);

            // The semaphore serialises this state swap with any save running on another thread.
            m_semSave.Wait();
            try
            {
                m_db = model;
                // The session keeps its own clone because the finally block below disposes the
                // local key on every path.
                m_key = key.Clone();
                FilePath = fullPath;
                m_expectedSha256 = hashAtOpen;
                m_backupDone = false;
                m_recoveryView = false;
                LastSaved = null;
                AcquireSessionLockOrReadOnly(fullPath, result);
                // Duplicate UUIDs force read-only. An earlier lock-based reason is kept as the one
                // shown, but the duplicate case still adds a notice.
                if (model.HasDuplicateUuids)
                {
                    const string duplicateNotice = "La bóveda contiene identificadores UUID duplicados y se abre en solo lectura.";
                    if (m_readOnlyReason == null)
                    {
                        m_readOnlyReason = duplicateNotice;
                    }
                    result.Notices.Add(duplicateNotice);
                }
                result.Opened = true;
                result.ReadOnly = IsReadOnly;
                return result;
            }
            finally
            {
                m_semSave.Release();
            }
        }
        catch (Exception ex)
        {
            result.Error = ex;
            // A decrypt failure can also be corruption, not only a wrong key. Offers are still
            // searched, and dbMissing is recomputed because the file may have vanished meanwhile.
            PopulateRecoveryOffers(fullPath, key, dbMissing: !File.Exists(fullPath), result);
            return result;
        }
        finally
        {
            key?.Dispose();
        }
    }

    /// <summary>Abre una oferta de recuperación como vista (solo lectura) o la restaura como bóveda abierta.</summary>
    /// <param name="offer">Oferta devuelta en <see cref="VaultOpenResult.Offers"/>.</param>
    /// <param name="action">Ver (solo lectura) o restaurar.</param>
    /// <returns>Resultado de la operación de recuperación.</returns>
    public VaultOpenResult OpenRecovery(VaultRecoveryOffer offer, VaultRecoveryAction action)
    {
        VaultOpenResult result = new VaultOpenResult();
        // Valid only after a failed TryOpen that produced offers. Close and every successful open
        // clear m_recoveryKey.
        if (offer == null || m_recoveryKey == null || !File.Exists(offer.RecoveryPath))
        {
            result.Error = new InvalidOperationException("No hay una oferta de recuperación válida.");
            return result;
        }
        byte[] encrypted = File.ReadAllBytes(offer.RecoveryPath);
        byte[] hash = SHA256.HashData(encrypted);
        // Guards against the recovery file being replaced between the offer and this call. An
        // offer with no hash skips the check.
        if (offer.Hash != null && !ByteUtil.FixedTimeEquals(offer.Hash, hash))
        {
            result.Error = new IOException("El archivo de recuperación cambió en disco antes de abrirse.");
            return result;
        }
        AskeyDatabaseModel model = AskeyFormat.DecryptDatabase(encrypted, m_recoveryKey);
        ByteUtil.ZeroMemory(encrypted);
        if (action == VaultRecoveryAction.Ver)
        {
            // The key is cloned before Close, because Close disposes m_recoveryKey.
            CompositeSecretKey keyCopy = m_recoveryKey.Clone();
            Close();
            m_db = model;
            m_key = keyCopy;
            // In view mode FilePath points at the recovery file itself. No lock is taken, and the
            // read-only reason blocks every save and edit path.
            FilePath = offer.RecoveryPath;
            m_expectedSha256 = hash;
            m_recoveryView = true;
            m_readOnlyReason = "Vista de recuperación en modo solo lectura.";
            result.Opened = true;
            result.ReadOnly = true;
            return result;
        }
        // Restaurar
        string targetPath = Path.GetFullPath(offer.DatabasePath);
        // An offer made while the vault was missing must not overwrite a vault that reappeared
        // later.
        if (offer.DatabaseMissing && File.Exists(targetPath))
        {
            result.Error = new IOException("El archivo original reapareció en disco; no se sobrescribe.");
            return result;
        }
        if (File.Exists(targetPath))
        {
            // The current vault is copied aside with a UTC second timestamp before being replaced.
            // overwrite:false makes a second restore in the same second throw instead of losing
            // that copy.
            string aside = targetPath + ".anterior-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".askey";
            File.Copy(targetPath, aside, overwrite: false);
        }
        File.Copy(offer.RecoveryPath, targetPath, overwrite: true);
        // A restored ".tmp" is deleted so it is not offered again. A ".bak" is kept as the backup.
        if (offer.Source == VaultRecoverySource.Temporal)
        {
            try { File.Delete(offer.RecoveryPath); } catch { }
        }
        CompositeSecretKey key = m_recoveryKey.Clone();
        Close();
        try
        {
            // The restored target is read and decrypted again so the session hash matches the file
            // actually in place.
            byte[] restoredBytes = File.ReadAllBytes(targetPath);
            byte[] restoredHash = SHA256.HashData(restoredBytes);
            AskeyDatabaseModel restoredModel = AskeyFormat.DecryptDatabase(restoredBytes, key);
            ByteUtil.ZeroMemory(restoredBytes);
            m_db = restoredModel;
            m_key = key.Clone();
            FilePath = targetPath;
            m_expectedSha256 = restoredHash;
            AcquireSessionLockOrReadOnly(targetPath, result);
            result.Opened = true;
            result.ReadOnly = IsReadOnly;
            return result;
        }
        finally
        {
            key.Dispose();
        }
    }

    /// <summary>Cierra la sesión, libera el lock de escritura y descarta la clave en memoria.</summary>
    public void Close()
    {
        // Waits for any in-progress save before clearing state, so a save never runs against a
        // disposed key.
        m_semSave.Wait();
        try
        {
            ReleaseSessionLock();
            m_db = null;
            if (m_key != null)
            {
                m_key.Dispose();
                m_key = null;
            }
            if (m_recoveryKey != null)
            {
                m_recoveryKey.Dispose();
                m_recoveryKey = null;
            }
            m_offers.Clear();
            FilePath = null;
            m_expectedSha256 = null;
            m_backupDone = false;
            m_readOnlyReason = null;
            m_foreignLock = null;
            m_recoveryView = false;
            LastSaved = null;
        }
        finally
        {
            m_semSave.Release();
        }
    }

    /// <summary>
    /// Creates a new vault with default groups and writes it without a backup or conflict check. An
    /// existing file at the path is refused, never overwritten. The session opens it only if the
    /// write succeeded. On failure the key is disposed and no session state changes.
    /// </summary>
    public VaultSaveResult Create(string path, byte[] passwordUtf8, string? keyFile)
    {
        Close();
        if (string.IsNullOrWhiteSpace(path))
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "Ruta de bóveda vacía.", new ArgumentException("path"));
        }

        string fullPath = Path.GetFullPath(path);
        if (File.Exists(fullPath))
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "Ya existe un archivo en esa ruta.", new IOException("Exists"));
        }

        CompositeSecretKey key;
        try
        {
            key = CompositeSecretKey.Create(passwordUtf8, keyFile);
        }
        catch (Exception ex)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, ex.Message, ex);
        }

        AskeyDatabaseModel model = new AskeyDatabaseModel
        {
            Name = Path.GetFileNameWithoutExtension(fullPath),
            CreatedUtc = DateTime.UtcNow,
            ModifiedUtc = DateTime.UtcNow,
            RootGroup = new GroupNode
            {
                Uuid = GroupNode.NewUuid(),
                Name = "Bóveda",
                Icon = SecureKeyIcon.Folder,
            },
        };
        DefaultGroups.AddTo(model.RootGroup, null);
        // A freshly written vault starts clean. The default groups are already part of the saved
        // file.
        model.Modified = false;

        Stopwatch sw = Stopwatch.StartNew();
        byte[]? finalHash;
        VaultSaveResult saveResult = WriteEncryptedAtomic(model, key, fullPath, Pbkdf2Iterations, createBackup: false, checkExternalHash: false, expectedHash: null, out finalHash);
        sw.Stop();
        saveResult.Elapsed = sw.Elapsed;
        if (saveResult.Outcome != VaultSaveOutcome.Guardado)
        {
            key.Dispose();
            return saveResult;
        }

        m_semSave.Wait();
        try
        {
            m_db = model;
            // The key is handed over without cloning. From here the session owns it and Close
            // disposes it.
            m_key = key;
            FilePath = fullPath;
            m_expectedSha256 = finalHash;
            m_backupDone = false;
            LastSaved = DateTime.UtcNow;
            // The lock result is discarded. If the lock cannot be taken, the new vault is silently
            // read-only.
            AcquireSessionLockOrReadOnly(fullPath, new VaultOpenResult());
        }
        finally
        {
            m_semSave.Release();
        }

        return saveResult;
    }

    /// <summary>
    /// Static: converts a KDBX file into a new ".askey" file and does not open it in this session.
    /// Failures before the write return code 2. An existing target is refused.
    /// </summary>
    public static VaultSaveResult ImportKdbxFile(string kdbxPath, byte[] passwordUtf8, string? keyFilePath, string targetAskeyPath, uint iterations = 600000u)
    {
        Stopwatch sw = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(targetAskeyPath))
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "Indique la ruta de destino para la nueva bóveda .askey.", new ArgumentException("targetAskeyPath"));
        }

        string targetFull = Path.GetFullPath(targetAskeyPath);
        if (File.Exists(targetFull))
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "Ya existe un archivo en la ruta destino.", new IOException("Target exists"));
        }

        CompositeSecretKey? key = null;
        try
        {
            key = CompositeSecretKey.Create(passwordUtf8, keyFilePath);
            AskeyDatabaseModel model = KdbxCleanRoomImporter.ImportFromFile(kdbxPath, key);
            model.Modified = false;
            byte[]? finalHash;
            VaultSaveResult save = WriteEncryptedAtomic(model, key, targetFull, iterations, false, false, null, out finalHash);
            sw.Stop();
            save.Elapsed = sw.Elapsed;
            return save;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new VaultSaveResult(VaultSaveOutcome.Error, 2, ex.Message, ex) { Elapsed = sw.Elapsed };
        }
        finally
        {
            key?.Dispose();
        }
    }

    public VaultSaveResult Save(IStatusLogger? slLogger = null)
    {
        return SaveInternal(overwriteExternal: false);
    }

    public VaultSaveResult SaveOverwrite(IStatusLogger? slLogger = null)
    {
        return SaveInternal(overwriteExternal: true);
    }

    private VaultSaveResult SaveInternal(bool overwriteExternal)
    {
        if (!IsOpen)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "No hay bóveda abierta.", null);
        }
        if (IsReadOnly)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, ReadOnlyReason ?? "Sesión en solo lectura.", null);
        }
        m_semSave.Wait();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // The ".bak" is taken only once per session, from the file as it was before this
            // session's first save. Later saves in the same session keep that copy. It is built as
            // ".bak.tmp" and decrypted with the session key before replacing ".bak", so a bad copy
            // never overwrites a good backup. A decrypt failure throws and aborts the save with
            // code 4.
            if (!m_backupDone && File.Exists(FilePath))
            {
                string bak = FilePath + ".bak";
                string tmpBak = bak + ".tmp";
                File.Copy(FilePath, tmpBak, overwrite: true);
                byte[] bakBytes = File.ReadAllBytes(tmpBak);
                AskeyFormat.DecryptDatabase(bakBytes, m_key);
                ByteUtil.ZeroMemory(bakBytes);
                File.Move(tmpBak, bak, overwrite: true);
                m_backupDone = true;
            }

            string? asidePath = null;
            // Overwrite mode. If the disk file differs from the baseline, the external version is
            // first copied aside to ".externo-<UTC timestamp>.askey" and then replaced. Copy uses
            // overwrite:false, so two saves within the same second throw instead of clobbering the
            // first aside copy.
            if (overwriteExternal && File.Exists(FilePath!) && m_expectedSha256 != null)
            {
                byte[] currentBytes = File.ReadAllBytes(FilePath!);
                byte[] currentHash = SHA256.HashData(currentBytes);
                if (!ByteUtil.FixedTimeEquals(currentHash, m_expectedSha256))
                {
                    asidePath = FilePath + ".externo-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".askey";
                    File.Copy(FilePath!, asidePath, overwrite: false);
                }
            }

            byte[]? finalHash;
            // In normal mode the external-change check is on. In overwrite mode it is off, because
            // the external version was preserved above.
            VaultSaveResult result = WriteEncryptedAtomic(m_db!, m_key!, FilePath!, Pbkdf2Iterations, createBackup: false, checkExternalHash: !overwriteExternal, expectedHash: m_expectedSha256, out finalHash);
            result.AsidePath = asidePath;
            // State is updated only on Guardado. On CambioExterno or Error, Modified stays true
            // and the old baseline hash is kept, so a retry still detects the conflict.
            if (result.Outcome == VaultSaveOutcome.Guardado)
            {
                m_expectedSha256 = finalHash;
                m_db!.Modified = false;
                m_db.ModifiedUtc = DateTime.UtcNow;
                LastSaved = DateTime.UtcNow;
            }
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new VaultSaveResult(VaultSaveOutcome.Error, 4, ex.Message, ex) { Elapsed = sw.Elapsed };
        }
        finally
        {
            m_semSave.Release();
        }
    }

    /// <summary>
    /// Writes the current state to another path without a conflict check. It does not change
    /// FilePath, the baseline hash or Modified, so the open vault stays dirty. It also runs in
    /// read-only sessions.
    /// </summary>
    public VaultSaveResult SaveCopy(string targetPath)
    {
        if (!IsOpen)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "No hay bóveda abierta.", null);
        }
        m_semSave.Wait();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            string targetFull = Path.GetFullPath(targetPath);
            byte[]? finalHash;
            VaultSaveResult result = WriteEncryptedAtomic(m_db!, m_key!, targetFull, Pbkdf2Iterations, createBackup: false, checkExternalHash: false, expectedHash: null, out finalHash);
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }
        finally
        {
            m_semSave.Release();
        }
    }

    public byte[]? SerializeEncryptedToMemory()
    {
        if (!IsOpen)
        {
            return null;
        }
        return AskeyFormat.EncryptDatabase(m_db!, m_key!, Pbkdf2Iterations);
    }

    /// <summary>
    /// Each emergency copy gets a name with millisecond UTC time, so repeated copies in the same
    /// second do not collide.
    /// </summary>
    public VaultSaveResult SaveEmergencyCopy(out string? savedPath)
    {
        savedPath = null;
        if (!IsOpen)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "No hay bóveda abierta.", null);
        }
        string dir = !string.IsNullOrEmpty(EmergencyRecoveryDirectory)
            ? EmergencyRecoveryDirectory!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYVANIX", "SecureKey", "recuperacion");
        Directory.CreateDirectory(dir);
        string name = Path.GetFileNameWithoutExtension(FilePath ?? "boveda") + ".emergencia-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".askey";
        savedPath = Path.Combine(dir, name);
        return SaveCopy(savedPath);
    }

    /// <summary>
    /// Writes bytes produced earlier by SerializeEncryptedToMemory, so a copy can be kept even when
    /// the session state cannot be used. overwrite:false on the final move refuses an existing
    /// target, and the ".tmp" is left behind in that case.
    /// </summary>
    public VaultSaveResult SaveMemoryEmergencyCopy(byte[] encryptedBytes, string targetPath)
    {
        if (encryptedBytes == null || encryptedBytes.Length == 0 || string.IsNullOrWhiteSpace(targetPath))
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 1, "Datos de copia de emergencia inválidos.", null);
        }
        string targetFullPath = Path.GetFullPath(targetPath);
        string tempPath = targetFullPath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetFullPath)!);
            WriteAllBytesFlush(tempPath, encryptedBytes);
            File.Move(tempPath, targetFullPath, overwrite: false);
            return new VaultSaveResult(VaultSaveOutcome.Guardado, 7, "Copia de emergencia guardada.", null);
        }
        catch (Exception ex)
        {
            return new VaultSaveResult(VaultSaveOutcome.Error, 5, ex.Message, ex);
        }
    }

    public IList<VaultRecoveryOffer> GetEmergencyCopies()
    {
        return m_offers.AsReadOnly();
    }

    /// <summary>
    /// Rules: the session must be writable. The new key may not be empty, meaning no password, no
    /// new key file, and no kept key file. The current password is checked against the vault on
    /// disk, not only against memory, before anything is rewritten.
    /// </summary>
    public VaultChangeKeyResult ChangeMasterKey(byte[] currentPasswordUtf8, byte[] newPasswordUtf8, string? newKeyFile = null, bool keepCurrentKeyFile = false)
    {
        if (!IsOpen)
        {
            return new VaultChangeKeyResult(VaultChangeKeyStatus.Rechazado, null, "No hay bóveda abierta.", null);
        }
        if (IsReadOnly)
        {
            return new VaultChangeKeyResult(VaultChangeKeyStatus.Rechazado, null, ReadOnlyReason ?? "Sesión en solo lectura.", null);
        }
        if ((newPasswordUtf8 == null || newPasswordUtf8.Length == 0) && string.IsNullOrWhiteSpace(newKeyFile) && (!keepCurrentKeyFile || !HasKeyFile))
        {
            return new VaultChangeKeyResult(VaultChangeKeyStatus.ClaveVacia, null, "La nueva clave maestra no puede quedar vacía.", null);
        }

        CompositeSecretKey? oldKey = null;
        CompositeSecretKey? newKey = null;
        try
        {
            // The current key file is reused automatically, so the caller supplies only the
            // password for the old key.
            string? currentKeyFile = HasKeyFile ? m_key!.KeyFilePath : null;
            oldKey = CompositeSecretKey.Create(currentPasswordUtf8, currentKeyFile);
            // Validar que la clave actual sigue funcionando sobre el fichero real en disco antes de reescribir.
            if (!File.Exists(FilePath!))
            {
                return new VaultChangeKeyResult(VaultChangeKeyStatus.FalloAntesDeConfirmar, null, "La bóveda ya no está en disco.", null);
            }
            byte[] diskBytes = File.ReadAllBytes(FilePath!);
            // InvalidVaultKeyException from here maps to ClaveActualIncorrecta below. Other
            // failures become FalloAntesDeConfirmar.
            AskeyFormat.DecryptDatabase(diskBytes, oldKey);
            ByteUtil.ZeroMemory(diskBytes);

            string? nextKeyFile = keepCurrentKeyFile ? currentKeyFile : newKeyFile;
            newKey = CompositeSecretKey.Create(newPasswordUtf8, nextKeyFile);

            m_semSave.Wait();
            try
            {
                byte[]? finalHash;
                VaultSaveResult save = WriteEncryptedAtomic(
                    m_db!,
                    newKey,
                    FilePath!,
                    Pbkdf2Iterations,
                    createBackup: false,
                    checkExternalHash: true,
                    expectedHash: m_expectedSha256,
                    out finalHash);
                if (save.Outcome != VaultSaveOutcome.Guardado)
                {
                    return new VaultChangeKeyResult(VaultChangeKeyStatus.FalloAntesDeConfirmar, save, save.Message, null);
                }
                // The session key is swapped only after the file is written and verified with the
                // new key. newKey is cloned because the finally block disposes it.
                m_key!.Dispose();
                m_key = newKey.Clone();
                m_expectedSha256 = finalHash;
                m_db!.Modified = false;
                LastSaved = DateTime.UtcNow;
            }
            finally
            {
                m_semSave.Release();
            }

            // The ".bak" is still encrypted with the old key, so it is offered for purge after a
            // key change.
            List<VaultPurgeCandidate> candidates = CollectPurgeCandidates();
            return new VaultChangeKeyResult(
                VaultChangeKeyStatus.Guardado,
                new VaultSaveResult(VaultSaveOutcome.Guardado, 7, "Clave maestra actualizada.", null),
                "Clave maestra cambiada correctamente.",
                candidates.AsReadOnly());
        }
        catch (InvalidVaultKeyException ex)
        {
            return new VaultChangeKeyResult(VaultChangeKeyStatus.ClaveActualIncorrecta, null, "La clave actual no es correcta.", null) { Message = ex.Message };
        }
        catch (Exception ex)
        {
            return new VaultChangeKeyResult(VaultChangeKeyStatus.FalloAntesDeConfirmar, null, ex.Message, null);
        }
        finally
        {
            oldKey?.Dispose();
            newKey?.Dispose();
        }
    }

    public IList<VaultPurgeCandidate> GetPurgeCandidates()
    {
        return CollectPurgeCandidates().AsReadOnly();
    }

    /// <summary>
    /// Overwrites each listed file with zeros, then deletes it. Missing or blank paths are skipped
    /// silently. Failures are collected and do not stop the loop. Afterwards ".bak" is refreshed
    /// from the current vault so a backup still exists, and a failed refresh leaves BakRefreshed
    /// false.
    /// </summary>
    public VaultPurgeResult ExecuteConfirmedPurge(IList<string> pathsToPurge, bool refreshBak = true)
    {
        VaultPurgeResult result = new VaultPurgeResult();
        result.ResidualDataNotice = "Aviso (R10): los soportes SSD (TRIM) o copias del sistema pueden conservar sectores previos fuera de SYVANIX SecureKey.";
        if (pathsToPurge != null)
        {
            foreach (string filePath in pathsToPurge)
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    continue;
                }
                try
                {
                    OverwriteAndDeleteFile(filePath);
                    ((List<string>)result.DeletedPaths).Add(filePath);
                }
                catch
                {
                    ((List<string>)result.FailedPaths).Add(filePath);
                }
            }
        }
        if (refreshBak && IsOpen && File.Exists(FilePath!))
        {
            try
            {
                File.Copy(FilePath!, FilePath + ".bak", overwrite: true);
                result.BakRefreshed = true;
            }
            catch
            {
            }
        }
        result.Message = result.FailedPaths.Count == 0
            ? "Purga completada. " + result.ResidualDataNotice
            : "Purga parcial con errores. " + result.ResidualDataNotice;
        return result;
    }

    /// <summary>
    /// Allowed only when another live session holds the lock, this is not a recovery view, and the
    /// vault has no duplicate UUIDs. The other session's lock is overwritten with a new id, so its
    /// release later leaves this lock in place.
    /// </summary>
    public VaultTakeControlResult TakeControl()
    {
        VaultTakeControlResult result = new VaultTakeControlResult();
        if (!CanTakeControl)
        {
            result.Message = "No se puede tomar control en el estado actual.";
            return result;
        }
        try
        {
            string lockPath = FilePath + ".lock";
            string newId = Guid.NewGuid().ToString("N");
            WriteLockFile(lockPath, newId);
            m_lockPath = lockPath;
            m_lockId = newId;
            m_foreignLock = null;
            // Clearing the reason makes the session writable, even if it was read-only for another
            // reason before.
            m_readOnlyReason = null;
            result.Succeeded = true;
            result.Message = "Control de escritura adquirido.";
            return result;
        }
        catch (Exception ex)
        {
            result.Exception = ex;
            result.Message = ex.Message;
            return result;
        }
    }

    public List<VaultGroup> GetGroups()
    {
        List<VaultGroup> list = new List<VaultGroup>();
        if (!IsOpen)
        {
            return list;
        }
        CollectGroupDtos(m_db!.RootGroup!, 0, list);
        return list;
    }

    private static void CollectGroupDtos(GroupNode g, int depth, List<VaultGroup> target)
    {
        target.Add(new VaultGroup { Source = g, Name = g.Name, Depth = depth, Count = g.Entries.Count });
        for (int i = 0; i < g.Children.Count; i++)
        {
            CollectGroupDtos(g.Children[i], depth + 1, target);
        }
    }

    public List<VaultEntry> GetEntries(VaultGroup? vg, string? filter)
    {
        return GetEntries(vg, filter, VaultSortMode.TitleAsc);
    }

    /// <summary>
    /// Recycle-bin entries are hidden unless the chosen group is inside the bin. A null group means
    /// the root and still hides them. The filter is trimmed, and a blank filter matches everything.
    /// </summary>
    public List<VaultEntry> GetEntries(VaultGroup? vg, string? filter, VaultSortMode sortMode)
    {
        List<VaultEntry> list = new List<VaultEntry>();
        if (!IsOpen)
        {
            return list;
        }
        GroupNode scope = vg != null && vg.Source != null ? vg.Source : m_db!.RootGroup;
        GroupNode? recycleBin = m_db!.FindRecycleBin();
        // Checked with the caller's group, so opening the bin itself or one of its subgroups shows
        // its contents.
        bool scopeInsideBin = vg != null && vg.Source != null && recycleBin != null && scope.IsContainedIn(recycleBin);
        List<EntryNode> raw = new List<EntryNode>();
        scope.CollectEntries(raw, recursive: true);
        string needle = (filter ?? string.Empty).Trim();
        foreach (EntryNode e in raw)
        {
            bool hiddenInRecycleBin = !scopeInsideBin
                && recycleBin != null
                && e.ParentGroup != null
                && e.ParentGroup.IsContainedIn(recycleBin);
            if (hiddenInRecycleBin)
            {
                continue;
            }
            VaultEntry dto = ToEntryDto(e);
            if (needle.Length > 0 && !MatchesFilter(dto, needle))
            {
                continue;
            }
            list.Add(dto);
        }
        // All orders break ties by title, compared case-insensitively and ordinally. ModifiedDesc
        // puts the newest first.
        list.Sort(delegate (VaultEntry a, VaultEntry b)
        {
            if (sortMode == VaultSortMode.ModifiedDesc)
            {
                int cmp = b.LastModificationUtc.CompareTo(a.LastModificationUtc);
                if (cmp == 0)
                {
                    return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                }
                return cmp;
            }
            if (sortMode == VaultSortMode.Type)
            {
                int cmp = string.Compare(a.TypeId, b.TypeId, StringComparison.OrdinalIgnoreCase);
                if (cmp == 0)
                {
                    return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                }
                return cmp;
            }
            return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
        });
        return list;
    }

    public VaultEntry CreateEntry(VaultGroup? vgParent, VaultEntryFields f, byte[] passwordUtf8)
    {
        return CreateEntry(vgParent, f, passwordUtf8, null);
    }

    public VaultEntry CreateEntry(VaultGroup? vgParent, VaultEntryFields f, char[] passwordChars)
    {
        // The temporary UTF-8 copy is zeroed after use. The caller still owns and clears
        // passwordChars.
        byte[] passwordUtf8 = passwordChars == null || passwordChars.Length == 0
            ? Array.Empty<byte>()
            : ByteUtil.Utf8.GetBytes(passwordChars);
        try
        {
            return CreateEntry(vgParent, f, passwordUtf8, null);
        }
        finally
        {
            ByteUtil.ZeroMemory(passwordUtf8);
        }
    }

    public VaultEntry CreateEntry(VaultGroup? vgParent, VaultEntryFields f, byte[] passwordUtf8, IDictionary<string, byte[]>? protectedCustomUtf8)
    {
        EnsureWritable();
        GroupNode parent = vgParent != null && vgParent.Source != null ? vgParent.Source : m_db!.RootGroup!;
        EntryNode node = new EntryNode
        {
            Uuid = GroupNode.NewUuid(),
            CreationTimeUtc = DateTime.UtcNow,
            LastModificationTimeUtc = DateTime.UtcNow,
        };
        ApplyEntryFields(node, f, passwordUtf8, protectedCustomUtf8, isNew: true);
        parent.AddEntry(node);
        MarkDirty();
        return ToEntryDto(node);
    }

    public VaultEntry EditEntry(VaultEntry ve, VaultEntryFields f, byte[] passwordUtf8)
    {
        return EditEntry(ve, f, passwordUtf8, null);
    }

    public VaultEntry EditEntry(VaultEntry ve, VaultEntryFields f, char[] passwordChars)
    {
        byte[] passwordUtf8 = passwordChars == null || passwordChars.Length == 0
            ? Array.Empty<byte>()
            : ByteUtil.Utf8.GetBytes(passwordChars);
        try
        {
            return EditEntry(ve, f, passwordUtf8, null);
        }
        finally
        {
            ByteUtil.ZeroMemory(passwordUtf8);
        }
    }

    public VaultEntry EditEntry(VaultEntry ve, VaultEntryFields f, byte[] passwordUtf8, IDictionary<string, byte[]>? protectedCustomUtf8)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null)
        {
            throw new ArgumentNullException(nameof(ve));
        }
        // The pre-edit state goes into history before the fields change, so RestoreEntryHistory
        // can return to it.
        ve.Source.CreateBackupSnapshot();
        ApplyEntryFields(ve.Source, f, passwordUtf8, protectedCustomUtf8, isNew: false);
        ve.Source.Touch();
        MarkDirty();
        return ToEntryDto(ve.Source);
    }

    public VaultEntry MoveEntry(VaultEntry ve, VaultGroup vgTarget)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null || vgTarget == null || vgTarget.Source == null)
        {
            throw new ArgumentNullException("Argumento nulo al mover entrada.");
        }
        GroupNode target = vgTarget.Source;
        if (!ReferenceEquals(ve.Source.ParentGroup, target))
        {
            ve.Source.ParentGroup?.Entries.Remove(ve.Source);
            target.AddEntry(ve.Source);
            ve.Source.Touch();
            MarkDirty();
        }
        return ToEntryDto(ve.Source);
    }

    /// <summary>
    /// An entry outside the bin moves to the bin when the bin is enabled. This may create the bin.
    /// Deleting from inside the bin, or with the bin disabled, is permanent and records a
    /// DeletedItemRecord.
    /// </summary>
    public VaultDeleteOutcome DeleteEntry(VaultEntry ve)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null)
        {
            throw new ArgumentNullException(nameof(ve));
        }
        EntryNode node = ve.Source;
        // borrado lógico hacia la papelera; definitivo si ya está dentro de la papelera o está desactivada.
        GroupNode? recycle = EnsureOrGetRecycleBin(out bool callerInBin, node.ParentGroup);
        // The entry is detached before the branch, so both outcomes leave it out of its old group.
        node.ParentGroup?.Entries.Remove(node);
        if (m_db!.RecycleBinEnabled && !callerInBin && recycle != null)
        {
            recycle.AddEntry(node);
            node.Touch();
            MarkDirty();
            return VaultDeleteOutcome.Papelera;
        }
        m_db.DeletedObjects.Add(new DeletedItemRecord { Uuid = node.Uuid, DeletionTimeUtc = DateTime.UtcNow });
        MarkDirty();
        return VaultDeleteOutcome.Definitivo;
    }

    public VaultGroup CreateGroup(VaultGroup? vgParent, string name)
    {
        EnsureWritable();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("El nombre del grupo no puede estar vacío.");
        }
        GroupNode parent = vgParent != null && vgParent.Source != null ? vgParent.Source : m_db!.RootGroup!;
        GroupNode node = new GroupNode
        {
            Uuid = GroupNode.NewUuid(),
            Name = name.Trim(),
            Icon = SecureKeyIcon.Folder,
        };
        parent.AddGroup(node);
        MarkDirty();
        return new VaultGroup { Source = node, Name = node.Name, Depth = ComputeDepth(node), Count = 0 };
    }

    public VaultGroup EditGroup(VaultGroup vg, string name, string? notes)
    {
        EnsureWritable();
        if (vg == null || vg.Source == null)
        {
            throw new ArgumentNullException("vg");
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            vg.Source.Name = name.Trim();
        }
        if (notes != null)
        {
            vg.Source.Notes = notes;
        }
        vg.Source.LastModificationTimeUtc = DateTime.UtcNow;
        MarkDirty();
        return new VaultGroup { Source = vg.Source, Name = vg.Source.Name, Depth = ComputeDepth(vg.Source), Count = vg.Source.Entries.Count };
    }

    public VaultGroup MoveGroup(VaultGroup vg, VaultGroup vgTarget)
    {
        EnsureWritable();
        if (vg == null || vg.Source == null || vgTarget == null || vgTarget.Source == null)
        {
            throw new ArgumentNullException("Argumento nulo al mover grupo.");
        }
        GroupNode target = vgTarget.Source;
        // Refuses a move into the group itself or into one of its descendants, which would cut the
        // subtree off from the root and form a cycle.
        if (target.IsContainedIn(vg.Source))
        {
            throw new InvalidOperationException("No se puede mover un grupo dentro de sí mismo.");
        }
        vg.Source.Parent?.Children.Remove(vg.Source);
        target.AddGroup(vg.Source);
        vg.Source.LastModificationTimeUtc = DateTime.UtcNow;
        MarkDirty();
        return new VaultGroup { Source = vg.Source, Name = vg.Source.Name, Depth = ComputeDepth(vg.Source), Count = vg.Source.Entries.Count };
    }

    public VaultDeleteOutcome DeleteGroup(VaultGroup vg)
    {
        EnsureWritable();
        if (vg == null || vg.Source == null)
        {
            throw new ArgumentNullException(nameof(vg));
        }
        GroupNode node = vg.Source;
        if (ReferenceEquals(node, m_db!.RootGroup))
        {
            throw new InvalidOperationException("No se puede eliminar el grupo raíz.");
        }
        // un grupo sale de su padre; si acaba dentro de la papelera no se vuelve a mover.
        GroupNode? recycle = EnsureOrGetRecycleBin(out bool callerInBin, node.Parent);
        node.Parent?.Children.Remove(node);
        // Deleting the bin group itself, or a group that holds it, is always permanent, never a
        // move into itself.
        if (m_db.RecycleBinEnabled && !callerInBin && recycle != null && !recycle.IsContainedIn(node))
        {
            recycle.AddGroup(node);
            MarkDirty();
            return VaultDeleteOutcome.Papelera;
        }
        m_db.DeletedObjects.Add(new DeletedItemRecord { Uuid = node.Uuid, DeletionTimeUtc = DateTime.UtcNow });
        MarkDirty();
        return VaultDeleteOutcome.Definitivo;
    }

    public byte[]? ReadEntryAttachment(VaultEntry ve, string name)
    {
        return ve?.ReadAttachmentBytes(name);
    }

    public VaultAttachmentResult SetEntryAttachment(VaultEntry ve, string name, byte[] data)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null)
        {
            throw new ArgumentNullException(nameof(ve));
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Nombre de adjunto vacío.");
        }
        // The data is cloned so later changes by the caller to its array do not alter the stored
        // attachment. Null means an empty attachment. A limit or warning threshold of 0 or less
        // turns that check off.
        byte[] payload = data != null ? (byte[])data.Clone() : Array.Empty<byte>();
        if (MaxAttachmentBytes > 0 && payload.Length > MaxAttachmentBytes)
        {
            return new VaultAttachmentResult
            {
                Added = false,
                ExceedsLimit = true,
                ByteLength = payload.Length,
                Message = "El adjunto supera el límite configurado.",
            };
        }
        ve.Source.CreateBackupSnapshot();
        // An existing attachment with the same name is replaced, after a history snapshot.
        ve.Source.Binaries[name] = payload;
        ve.Source.Touch();
        MarkDirty();
        bool warn = WarnAttachmentBytes > 0 && payload.Length > WarnAttachmentBytes;
        return new VaultAttachmentResult
        {
            Added = true,
            ExceedsWarningThreshold = warn,
            ByteLength = payload.Length,
            Message = warn ? "Adjunto guardado (supera el umbral de aviso)." : "Adjunto guardado.",
        };
    }

    public VaultAttachmentResult SetEntryAttachmentFromFile(VaultEntry ve, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("No existe el archivo adjunto.", filePath);
        }
        FileInfo info = new FileInfo(filePath);
        // Size is checked before reading, so an oversized file is never loaded into memory.
        if (MaxAttachmentBytes > 0 && info.Length > MaxAttachmentBytes)
        {
            return new VaultAttachmentResult
            {
                Added = false,
                ExceedsLimit = true,
                ByteLength = info.Length,
                Message = "El archivo supera el tamaño máximo permitido.",
            };
        }
        byte[] data = File.ReadAllBytes(filePath);
        string name = Path.GetFileName(filePath);
        return SetEntryAttachment(ve, name, data);
    }

    public bool RemoveEntryAttachment(VaultEntry ve, string name)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null || string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (!ve.Source.Binaries.ContainsKey(name))
        {
            return false;
        }
        ve.Source.CreateBackupSnapshot();
        bool removed = ve.Source.Binaries.Remove(name);
        if (removed)
        {
            ve.Source.Touch();
            MarkDirty();
        }
        return removed;
    }

    public List<VaultHistorySnapshot> GetEntryHistory(VaultEntry ve)
    {
        List<VaultHistorySnapshot> list = new List<VaultHistorySnapshot>();
        if (ve == null || ve.Source == null)
        {
            return list;
        }
        for (int i = 0; i < ve.Source.History.Count; i++)
        {
            EntryNode h = ve.Source.History[i];
            string rawType = h.ReadField("_securekey_type");
            list.Add(new VaultHistorySnapshot
            {
                Index = i,
                LastModificationUtc = h.LastModificationTimeUtc,
                Title = h.ReadField("Title"),
                UserName = h.ReadField("UserName"),
                TypeId = EntryTypeCatalog.ResolveEffectiveTypeId(rawType),
                AttachmentCount = h.Binaries.Count,
            });
        }
        return list;
    }

    public VaultEntry RestoreEntryHistory(VaultEntry ve, int historyIndex)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null)
        {
            throw new ArgumentNullException(nameof(ve));
        }
        if (historyIndex < 0 || historyIndex >= ve.Source.History.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(historyIndex));
        }
        // A clone is restored, and the current state is saved into history first, so the restore
        // itself can be undone.
        EntryNode snapshot = ve.Source.History[historyIndex].CloneSnapshot();
        ve.Source.CreateBackupSnapshot();
        ve.Source.RestoreFromSnapshot(snapshot);
        MarkDirty();
        return ToEntryDto(ve.Source);
    }

    public VaultGroup? GetRecycleBinGroup()
    {
        if (!IsOpen)
        {
            return null;
        }
        GroupNode? bin = m_db!.FindRecycleBin();
        if (bin == null)
        {
            return null;
        }
        return new VaultGroup { Source = bin, Name = bin.Name, Depth = ComputeDepth(bin), Count = bin.Entries.Count };
    }

    public List<VaultEntry> GetRecycleBinEntries()
    {
        List<VaultEntry> list = new List<VaultEntry>();
        VaultGroup? bin = GetRecycleBinGroup();
        if (bin == null)
        {
            return list;
        }
        return GetEntries(bin, null);
    }

    public VaultEntry RestoreFromRecycleBin(VaultEntry ve, VaultGroup? vgTarget = null)
    {
        EnsureWritable();
        if (ve == null || ve.Source == null)
        {
            throw new ArgumentNullException(nameof(ve));
        }
        GroupNode target = vgTarget != null && vgTarget.Source != null ? vgTarget.Source : m_db!.RootGroup!;
        return MoveEntry(ve, new VaultGroup { Source = target, Name = target.Name });
    }

    /// <summary>
    /// Counts only direct entries and subgroups of the bin. Deletion records are written only for
    /// those, not for anything nested inside the subgroups.
    /// </summary>
    public int EmptyRecycleBin()
    {
        EnsureWritable();
        GroupNode? bin = m_db!.FindRecycleBin();
        if (bin == null)
        {
            return 0;
        }
        int n = bin.Entries.Count + bin.Children.Count;
        foreach (EntryNode e in bin.Entries)
        {
            m_db.DeletedObjects.Add(new DeletedItemRecord { Uuid = e.Uuid, DeletionTimeUtc = DateTime.UtcNow });
        }
        foreach (GroupNode gChild in bin.Children)
        {
            m_db.DeletedObjects.Add(new DeletedItemRecord { Uuid = gChild.Uuid, DeletionTimeUtc = DateTime.UtcNow });
        }
        bin.Entries.Clear();
        bin.Children.Clear();
        if (n > 0)
        {
            MarkDirty();
        }
        return n;
    }

    private void EnsureWritable()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("No hay bóveda abierta.");
        }
        if (IsReadOnly)
        {
            throw new InvalidOperationException(ReadOnlyReason ?? "Sesión en modo solo lectura.");
        }
    }

    private void MarkDirty()
    {
        m_db!.Modified = true;
        m_db.ModifiedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// devuelve la papelera de la base, creándola si la papelera está habilitada.
    /// </summary>
    private GroupNode? EnsureOrGetRecycleBin(out bool callerInsideBin, GroupNode? currentParent)
    {
        GroupNode? bin = m_db!.FindRecycleBin();
        callerInsideBin = bin != null && currentParent != null && currentParent.IsContainedIn(bin);
        if (m_db.RecycleBinEnabled && (bin == null))
        {
            bin = new GroupNode
            {
                Uuid = GroupNode.NewUuid(),
                Name = "Papelera",
                Icon = SecureKeyIcon.TrashBin,
            };
            m_db.RootGroup!.AddGroup(bin);
            m_db.RecycleBinUuid = bin.Uuid;
            m_db.RecycleBinChangedUtc = DateTime.UtcNow;
        }
        return bin;
    }

    private static int ComputeDepth(GroupNode g)
    {
        int d = 0;
        GroupNode? p = g.Parent;
        while (p != null)
        {
            d++;
            p = p.Parent;
        }
        return d;
    }

    private static void ApplyEntryFields(EntryNode e, VaultEntryFields? f, byte[]? passwordUtf8, IDictionary<string, byte[]>? protectedCustomUtf8, bool isNew)
    {
        if (f != null)
        {
            if (f.Title != null)
            {
                e.SetField("Title", false, f.Title);
            }
            if (f.UserName != null)
            {
                e.SetField("UserName", false, f.UserName);
            }
            if (f.Url != null)
            {
                e.SetField("URL", false, f.Url);
            }
            if (f.Notes != null)
            {
                e.SetField("Notes", false, f.Notes);
            }
            if (f.TypeId != null)
            {
                // The type id is normalised through the catalog before storing. A new entry with
                // no type defaults to "login".
                e.SetField("_securekey_type", false, EntryTypeCatalog.ResolveEffectiveTypeId(f.TypeId));
            }
            else if (isNew && !e.Strings.ContainsKey("_securekey_type"))
            {
                e.SetField("_securekey_type", false, "login");
            }
            if (f.CustomSchemaJson != null)
            {
                e.SetField("_securekey_custom_schema", false, f.CustomSchemaJson);
            }
            if (f.RemoveCustomFields != null)
            {
                foreach (string rk in f.RemoveCustomFields)
                {
                    // Standard and metadata keys cannot be removed or set through the custom-field
                    // lists, so callers cannot overwrite Title, Password or the type through them.
                    if (!string.IsNullOrEmpty(rk) && !VaultEntry.IsStandardKey(rk) && !VaultEntry.IsMetadataKey(rk))
                    {
                        e.Strings.Remove(rk);
                    }
                }
            }
            if (f.CustomFields != null)
            {
                foreach (KeyValuePair<string, string> cf in f.CustomFields)
                {
                    if (!string.IsNullOrEmpty(cf.Key) && !VaultEntry.IsStandardKey(cf.Key) && !VaultEntry.IsMetadataKey(cf.Key))
                    {
                        e.SetField(cf.Key, false, cf.Value ?? string.Empty);
                    }
                }
            }
            if (f.Tags != null)
            {
                e.Tags = new List<string>(f.Tags);
            }
            if (f.Expires.HasValue)
            {
                e.Expires = f.Expires.Value;
            }
            if (f.ExpiryTimeUtc.HasValue)
            {
                e.ExpiryTimeUtc = f.ExpiryTimeUtc.Value;
            }
        }
        // A null password leaves the stored password unchanged. An empty array sets it to empty.
        if (passwordUtf8 != null)
        {
            e.SetFieldUtf8("Password", true, passwordUtf8);
        }
        if (protectedCustomUtf8 != null)
        {
            foreach (KeyValuePair<string, byte[]> kv in protectedCustomUtf8)
            {
                if (!string.IsNullOrEmpty(kv.Key) && !VaultEntry.IsStandardKey(kv.Key) && !VaultEntry.IsMetadataKey(kv.Key))
                {
                    e.SetFieldUtf8(kv.Key, true, kv.Value ?? Array.Empty<byte>());
                }
            }
        }
    }

    private static VaultEntry ToEntryDto(EntryNode e)
    {
        string rawType = e.ReadField("_securekey_type");
        string schema = e.ReadField("_securekey_custom_schema");
        return new VaultEntry
        {
            Source = e,
            Title = e.ReadField("Title"),
            UserName = e.ReadField("UserName"),
            Url = e.ReadField("URL"),
            Notes = e.ReadField("Notes"),
            GroupPath = e.ParentGroup != null ? e.ParentGroup.GetFullPath("/", false) : string.Empty,
            TypeId = EntryTypeCatalog.ResolveEffectiveTypeId(rawType),
            CustomSchemaJson = schema,
            LastModificationUtc = e.LastModificationTimeUtc,
            Expires = e.Expires,
            ExpiryTimeUtc = e.ExpiryTimeUtc,
            Tags = new List<string>(e.Tags).AsReadOnly(),
            HistoryCount = e.History.Count,
            AttachmentCount = e.Binaries.Count,
        };
    }

    private static bool MatchesFilter(VaultEntry dto, string needle)
    {
        if (dto.Title.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if (dto.UserName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if (dto.Url.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if (dto.Notes.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if (dto.GroupPath.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        foreach (string t in dto.Tags)
        {
            if (t.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Writes the encrypted vault next to the target as "&lt;target&gt;.tmp", reads it back and
    /// decrypts it with the same key, and only then moves it over the target. A failed encryption,
    /// write or verification leaves the existing file untouched. On success, finalHash is the
    /// SHA-256 of the bytes actually on disk after the move. Callers store that hash as the
    /// baseline for detecting later external changes.
    /// </summary>
    private static VaultSaveResult WriteEncryptedAtomic(
        AskeyDatabaseModel model,
        CompositeSecretKey key,
        string targetFull,
        uint iterations,
        bool createBackup,
        bool checkExternalHash,
        byte[]? expectedHash,
        out byte[]? finalHash)
    {
        finalHash = null;
        string tmpPath = targetFull + ".tmp";
        try
        {
            // Conflict check. If the file on disk no longer hashes to the value recorded at the
            // last open or save, another writer changed it. The method returns CambioExterno (code
            // 3) and writes nothing. The check is skipped when there is no baseline hash or no
            // file yet.
            if (checkExternalHash && File.Exists(targetFull) && expectedHash != null)
            {
                byte[] disk = File.ReadAllBytes(targetFull);
                byte[] diskHash = SHA256.HashData(disk);
                if (!ByteUtil.FixedTimeEquals(diskHash, expectedHash))
                {
                    return new VaultSaveResult(VaultSaveOutcome.CambioExterno, 3, "El fichero cambió en disco desde la última lectura.", null);
                }
            }
            string? parentDir = Path.GetDirectoryName(targetFull);
            if (!string.IsNullOrEmpty(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }
            byte[] encrypted = AskeyFormat.EncryptDatabase(model, key, iterations);
            // The write goes to the temporary file first, so a crash mid-write leaves ".tmp"
            // behind instead of a truncated vault. The open path later offers that ".tmp" as a
            // Temporal recovery copy.
            WriteAllBytesFlush(tmpPath, encrypted);
            // A decrypt failure here throws, which reaches the catch block. The move below
            // therefore never runs for a file that cannot be decrypted.
            byte[] verifyBytes = File.ReadAllBytes(tmpPath);
            AskeyFormat.DecryptDatabase(verifyBytes, key);
            ByteUtil.ZeroMemory(verifyBytes);
            if (createBackup && File.Exists(targetFull))
            {
                File.Copy(targetFull, targetFull + ".bak", overwrite: true);
            }
            // The move replaces the target in one step, so readers see either the old or the new
            // complete file.
            File.Move(tmpPath, targetFull, overwrite: true);
            // The hash is taken from the file after the move rather than from the in-memory
            // buffer, so the baseline matches what the next conflict check will read.
            byte[] finalBytes = File.ReadAllBytes(targetFull);
            finalHash = SHA256.HashData(finalBytes);
            return new VaultSaveResult(VaultSaveOutcome.Guardado, 7, "Guardado y verificado criptográficamente.", null);
        }
        catch (Exception ex)
        {
            // Best-effort removal of a partial ".tmp". A failure to delete it is swallowed so the
            // original exception is the one reported.
            try
            {
                if (File.Exists(tmpPath))
                {
                    File.Delete(tmpPath);
                }
            }
            catch
            {
            }
            return new VaultSaveResult(VaultSaveOutcome.Error, 5, ex.Message, ex);
        }
    }

    /// <summary>
    /// Uses WriteThrough plus Flush(true) so the bytes reach the device before the caller renames
    /// the file. Otherwise a power loss after the rename could leave an empty or partial vault.
    /// FileShare.None keeps other processes from opening the file while it is written.
    /// </summary>
    private static void WriteAllBytesFlush(string path, byte[] bytes)
    {
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Takes the ".lock" file next to the vault. If the file names a process ID that is still
    /// running, or comes from another machine, the vault is opened read-only and the foreign lock
    /// is recorded for TakeControl. A lock with no parseable PID, a dead local PID or unreadable
    /// content is treated as stale and overwritten. If writing the lock fails, the vault is also
    /// opened read-only.
    /// </summary>
    private void AcquireSessionLockOrReadOnly(string fullPath, VaultOpenResult result)
    {
        string lockPath = fullPath + ".lock";
        if (File.Exists(lockPath))
        {
            VaultSessionLockInfo? existing = ReadLockFile(lockPath);
            // A PID alone identifies the owner only on the same machine, so a lock written on
            // another machine is taken as live.
            if (existing != null && existing.Pid.HasValue
                && (!string.Equals(existing.Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase) || IsPidAlive(existing.Pid.Value)))
            {
                m_foreignLock = existing;
                m_readOnlyReason = "Abierta por otra sesión (" + existing.OwnerDisplay + ").";
                result.Notices.Add(m_readOnlyReason!);
                return;
            }
        }
        try
        {
            string id = Guid.NewGuid().ToString("N");
            WriteLockFile(lockPath, id);
            m_lockPath = lockPath;
            m_lockId = id;
        }
        catch
        {
            m_readOnlyReason = "No se pudo adquirir bloqueo de escritura; abierta en solo lectura.";
            result.Notices.Add(m_readOnlyReason);
        }
    }

    /// <summary>
    /// Deletes the lock only if it still carries this session's id, or cannot be parsed. A lock
    /// rewritten by another session that took control is left in place. Errors are swallowed
    /// because closing must not fail on lock cleanup.
    /// </summary>
    private void ReleaseSessionLock()
    {
        if (string.IsNullOrEmpty(m_lockPath))
        {
            return;
        }
        try
        {
            if (File.Exists(m_lockPath))
            {
                VaultSessionLockInfo? info = ReadLockFile(m_lockPath);
                if (info == null || string.Equals(info.LockId, m_lockId, StringComparison.Ordinal))
                {
                    File.Delete(m_lockPath);
                }
            }
        }
        catch
        {
        }
        m_lockPath = null;
        m_lockId = null;
    }

    /// <summary>
    /// Lock format: one value per line, joined by "\n": id (32 hex chars from Guid "N"), creation
    /// time in ISO-8601 "O" format, user, machine, domain, PID. ReadLockFile depends on this line
    /// order.
    /// </summary>
    private static void WriteLockFile(string lockPath, string id)
    {
        string[] lines = new string[]
        {
            id,
            DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Environment.UserName,
            Environment.MachineName,
            Environment.UserDomainName,
            Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        File.WriteAllText(lockPath, string.Join("\n", lines), ByteUtil.Utf8);
    }

    /// <summary>
    /// Missing trailing lines leave the matching fields empty or null rather than failing. A file
    /// with zero lines, or one that cannot be read, is reported as IsCorrupt.
    /// </summary>
    private static VaultSessionLockInfo? ReadLockFile(string lockPath)
    {
        try
        {
            string[] lines = File.ReadAllLines(lockPath, ByteUtil.Utf8);
            if (lines.Length < 1)
            {
                // Marked corrupt, but LockId stays null. ReleaseSessionLock's null-info check does
                // not apply, so such a file is kept.
                return new VaultSessionLockInfo { IsCorrupt = true };
            }
            VaultSessionLockInfo info = new VaultSessionLockInfo
            {
                LockId = lines.Length > 0 ? lines[0].Trim() : string.Empty,
                OwnerUser = lines.Length > 2 ? lines[2].Trim() : string.Empty,
                Machine = lines.Length > 3 ? lines[3].Trim() : string.Empty,
                Domain = lines.Length > 4 ? lines[4].Trim() : string.Empty,
            };
            if (lines.Length > 1)
            {
                DateTime created;
                if (DateTime.TryParse(lines[1].Trim(), out created))
                {
                    info.CreatedUtc = created.ToUniversalTime();
                }
            }
            if (lines.Length > 5)
            {
                int pid;
                if (int.TryParse(lines[5].Trim(), out pid))
                {
                    info.Pid = pid;
                }
            }
            return info;
        }
        catch
        {
            return new VaultSessionLockInfo { IsCorrupt = true };
        }
    }

    /// <summary>
    /// Any failure, such as a PID that no longer exists or access denied, counts as "not alive", so
    /// an unreadable owner never blocks writing.
    /// </summary>
    private static bool IsPidAlive(int pid)
    {
        try
        {
            using (Process p = Process.GetProcessById(pid))
            {
                return !p.HasExited;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Called only when opening failed. Looks for ".tmp" and ".bak" next to the vault that decrypt
    /// with the key just entered, and lists them as recovery offers. A clone of the key is kept in
    /// m_recoveryKey only when at least one offer exists, because OpenRecovery needs it after
    /// TryOpen disposes its own copy.
    /// </summary>
    private void PopulateRecoveryOffers(string fullPath, CompositeSecretKey? key, bool dbMissing, VaultOpenResult result)
    {
        m_offers.Clear();
        string recTemp = fullPath + ".tmp";
        TryProbeRecoveryFile(recTemp, fullPath, VaultRecoverySource.Temporal, dbMissing, key);
        string recBak = fullPath + ".bak";
        TryProbeRecoveryFile(recBak, fullPath, VaultRecoverySource.CopiaPrevia, dbMissing, key);
        if (m_offers.Count > 0 && key != null)
        {
            m_recoveryKey = key.Clone();
        }
        result.Offers = m_offers.AsReadOnly();
    }

    /// <summary>
    /// Only copies that decrypt with the given key become offers. The hash taken here lets
    /// OpenRecovery refuse a file that changed after it was offered. Any read or decrypt error just
    /// skips the candidate.
    /// </summary>
    private void TryProbeRecoveryFile(string recPath, string dbPath, VaultRecoverySource src, bool dbMissing, CompositeSecretKey? key)
    {
        if (!File.Exists(recPath) || key == null)
        {
            return;
        }
        try
        {
            byte[] encrypted = File.ReadAllBytes(recPath);
            byte[] hash = SHA256.HashData(encrypted);
            AskeyFormat.DecryptDatabase(encrypted, key);
            ByteUtil.ZeroMemory(encrypted);
            m_offers.Add(new VaultRecoveryOffer(
                src,
                dbPath,
                recPath,
                File.GetLastWriteTime(recPath),
                hash,
                "Copia recuperable válida detectada.",
                dbMissing));
        }
        catch
        {
        }
    }

    private List<VaultPurgeCandidate> CollectPurgeCandidates()
    {
        List<VaultPurgeCandidate> list = new List<VaultPurgeCandidate>();
        if (string.IsNullOrEmpty(FilePath))
        {
            return list;
        }
        string bak = FilePath + ".bak";
        if (File.Exists(bak))
        {
            list.Add(new VaultPurgeCandidate
            {
                FilePath = bak,
                DisplayName = "Copia previa (.bak)",
                Kind = "bak",
                Warning = "Conserva el historial cifrado con la clave anterior.",
                SelectedByDefault = true,
            });
        }
        return list;
    }

    /// <summary>
    /// Files of 64 MiB or less are overwritten with zeros in chunks of up to 64 KiB. For example, a
    /// 100 KiB file takes one 65,536-byte write and one 36,864-byte write. Empty and larger files
    /// are deleted without overwriting.
    /// </summary>
    private static void OverwriteAndDeleteFile(string path)
    {
        FileInfo fi = new FileInfo(path);
        const long maxInMemoryOverwrite = 64L * 1024L * 1024L;
        if (fi.Exists && fi.Length > 0 && fi.Length <= maxInMemoryOverwrite)
        {
            long safeLen = fi.Length;
            byte[] fillBuffer = new byte[Math.Min(65536, (int)safeLen)];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                long remaining = safeLen;
                while (remaining > 0)
                {
                    int chunk = (int)Math.Min(fillBuffer.Length, remaining);
                    fs.Write(fillBuffer, 0, chunk);
                    remaining -= chunk;
                }
                fs.Flush(flushToDisk: true);
            }
        }
        File.Delete(path);
    }
}
