/*
 * Holds the models the vault layer hands out and receives. SecretBuffer keeps field bytes
 * encrypted with AES-GCM under one random key per process and decrypts into a fresh array only on
 * read. VaultEntry reads fields through its Source node's Strings dictionary, whose values expose
 * ReadUtf8, ReadString and IsProtected, and reads attachments through its Binaries dictionary. The
 * remaining classes carry requests and results for saving, key change, purging, opening and
 * recovery, session locks and take-control; most have internal setters, so only the library fills
 * them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Syvanix.SecureKey.Core;

/// <summary>Datos descifrados en memoria: el campo secreto usa <see cref="SecretBuffer"/> con AES-GCM en proceso.</summary>
public sealed class SecretBuffer
{
    /// <summary>
    /// Generated once when the type initializes and kept only in memory, so buffers can be
    /// decrypted only within the same process.
    /// </summary>
    private static readonly byte[] s_processKey = RandomNumberGenerator.GetBytes(32);

    private readonly byte[] _nonce;
    private readonly byte[] _cipher;
    private readonly byte[] _tag;
    /// <summary>
    /// This is a flag carried along with the data. Every non-empty buffer is encrypted whatever its
    /// value.
    /// </summary>
    private readonly bool _isProtected;
    private readonly bool _isEmpty;

    public bool IsProtected => _isProtected;

    public bool IsEmpty => _isEmpty;

    /// <summary>
    /// Each access builds a new, unprotected empty instance.
    /// </summary>
    public static SecretBuffer Empty => new(false, Array.Empty<byte>());

    /// <summary>
    /// Null or zero-length input marks the buffer empty and skips cryptography. Otherwise each
    /// buffer gets a fresh 12-byte nonce, so the same text encrypted twice gives different
    /// ciphertext under the shared key. The caller keeps ownership of utf8Bytes and must clear it,
    /// as FromString does.
    /// </summary>
    public SecretBuffer(bool isProtected, byte[] utf8Bytes)
    {
        _isProtected = isProtected;
        if (utf8Bytes is null || utf8Bytes.Length == 0)
        {
            _isEmpty = true;
            _nonce = Array.Empty<byte>();
            _cipher = Array.Empty<byte>();
            _tag = Array.Empty<byte>();
            return;
        }

        _isEmpty = false;
        _nonce = RandomNumberGenerator.GetBytes(12);
        _cipher = new byte[utf8Bytes.Length];
        // The ciphertext matches the input length, and the 16-byte tag matches the tag size passed
        // to AesGcm.
        _tag = new byte[16];
        using var aes = new AesGcm(s_processKey, 16);
        aes.Encrypt(_nonce, utf8Bytes, _cipher, _tag, null);
    }

    /// <summary>
    /// Null or empty text gives an empty buffer. Otherwise the temporary UTF-8 bytes are zeroed
    /// right after encryption.
    /// </summary>
    public static SecretBuffer FromString(bool isProtected, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new SecretBuffer(isProtected, Array.Empty<byte>());
        }

        var b = ByteUtil.Utf8.GetBytes(text);
        try
        {
            return new SecretBuffer(isProtected, b);
        }
        finally
        {
            ByteUtil.ZeroMemory(b);
        }
    }

    /// <summary>
    /// Returns a new plaintext array that the caller should zero. AES-GCM decryption throws if the
    /// tag does not verify, for example after the ciphertext or nonce has changed.
    /// </summary>
    public byte[] ReadUtf8()
    {
        if (_isEmpty || _cipher.Length == 0)
        {
            return Array.Empty<byte>();
        }

        var plain = new byte[_cipher.Length];
        using var aes = new AesGcm(s_processKey, 16);
        aes.Decrypt(_nonce, _cipher, _tag, plain, null);
        return plain;
    }

    /// <summary>
    /// Only the intermediate byte array is zeroed. The returned string cannot be.
    /// </summary>
    public string ReadString()
    {
        var b = ReadUtf8();
        try
        {
            return b.Length == 0 ? string.Empty : ByteUtil.Utf8.GetString(b, 0, b.Length);
        }
        finally
        {
            ByteUtil.ZeroMemory(b);
        }
    }

    /// <summary>
    /// Decrypts and re-encrypts rather than copying the arrays, so the clone gets its own nonce.
    /// </summary>
    public SecretBuffer Clone()
    {
        var b = ReadUtf8();
        try
        {
            return new SecretBuffer(_isProtected, b);
        }
        finally
        {
            ByteUtil.ZeroMemory(b);
        }
    }
}

/// <summary>Estructura plana para la interfaz.</summary>
public sealed class VaultGroup
{
    internal GroupNode? Source;

    public string Name { get; internal set; }
    public int Depth { get; internal set; }
    public int Count { get; internal set; }
    /// <summary>
    /// Empty while the group is not linked to a node.
    /// </summary>
    public string Uuid => Source is null ? string.Empty : Source.Uuid;
}

public sealed class VaultAttachmentInfo
{
    public string Name { get; internal set; }

    public long ByteLength { get; internal set; }
}

public sealed class VaultAttachmentResult
{
    public bool Added { get; internal set; }

    public bool ExceedsWarningThreshold { get; internal set; }

    public bool ExceedsLimit { get; internal set; }

    public long ByteLength { get; internal set; }

    public string Message { get; internal set; }
}

public sealed class VaultHistorySnapshot
{
    public int Index { get; internal set; }

    public DateTime LastModificationUtc { get; internal set; }

    public string Title { get; internal set; }

    public string UserName { get; internal set; }

    public string TypeId { get; internal set; }

    public int AttachmentCount { get; internal set; }
}

/// <summary>Modelo de entrada: los datos sensibles permanecen en buffers protegidos (AES-GCM en memoria).</summary>
public sealed class VaultEntry
{
    /// <summary>
    /// These reserved keys hold the entry type and custom schema. GetCustomFieldKeys leaves them
    /// out.
    /// </summary>
    internal static bool IsMetadataKey(string key) =>
        key == "_securekey_type" || key == "_securekey_custom_schema";

    internal EntryNode? Source;

    public string Title { get; internal set; }
    public string UserName { get; internal set; }
    public string Url { get; internal set; }
    public string Notes { get; internal set; }
    public string GroupPath { get; internal set; }

    public string TypeId { get; internal set; }

    public string CustomSchemaJson { get; internal set; }

    public DateTime LastModificationUtc { get; internal set; }

    public bool Expires { get; internal set; }

    public DateTime ExpiryTimeUtc { get; internal set; }

    public IList<string> Tags { get; internal set; }

    public int HistoryCount { get; internal set; }

    public int AttachmentCount { get; internal set; }

    public string Uuid => Source is null ? string.Empty : Source.Uuid;

    /// <summary>
    /// Example: UserName "" and Url null give "". A non-empty UserName always wins over Url.
    /// </summary>
    public string Subtitle =>
        !string.IsNullOrEmpty(UserName)
            ? UserName
            : Url ?? string.Empty;

    public byte[] ReadPasswordUtf8() => ReadSecretUtf8("Password");

    /// <summary>
    /// Returns an empty array when there is no Source, the key is empty, or the key is absent.
    /// Otherwise it returns a decrypted copy that the caller must zero.
    /// </summary>
    public byte[] ReadSecretUtf8(string key)
    {
        if (Source is null || string.IsNullOrEmpty(key))
        {
            return Array.Empty<byte>();
        }

        if (!Source.Strings.TryGetValue(key, out var b))
        {
            return Array.Empty<byte>();
        }

        return b.ReadUtf8();
    }

    /// <summary>Bytes UTF-8 del secreto (incl. contraseña). Copia; el llamador borra.</summary>
    public byte[] ReadCustomProtectedUtf8(string key) => ReadSecretUtf8(key);

    /// <summary>
    /// Decrypts whatever the field's protection flag is, then zeroes the byte copy after building
    /// the string.
    /// </summary>
    public string ReadProtectedField(string key)
    {
        var bytes = ReadSecretUtf8(key);
        try
        {
            return bytes.Length == 0 ? string.Empty : ByteUtil.Utf8.GetString(bytes, 0, bytes.Length);
        }
        finally
        {
            ByteUtil.ZeroMemory(bytes);
        }
    }

    public string ReadPassword() => ReadProtectedField("Password");

    /// <summary>
    /// Lists every key except the five standard and two metadata keys, sorted case-insensitively.
    /// Example: Title, pin, _securekey_type and API give API, pin.
    /// </summary>
    public IList<string> GetCustomFieldKeys()
    {
        var list = new List<string>();
        if (Source is null)
        {
            return list;
        }

        foreach (var k in Source.Strings.Keys)
        {
            if (IsStandardKey(k) || IsMetadataKey(k))
            {
                continue;
            }

            list.Add(k);
        }

        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public bool IsCustomFieldProtected(string key)
    {
        if (Source is null || string.IsNullOrEmpty(key))
        {
            return false;
        }

        // False when the key is absent, so a missing field and a visible field look the same here.
        return Source.Strings.TryGetValue(key, out var s) && s.IsProtected;
    }

    /// <summary>Cadena del campo si no está protegido; el resto devuelve <c>string.Empty</c>.</summary>
    public string ReadCustomVisibleField(string key)
    {
        if (Source is null || string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // Returns empty for protected or missing keys; a protected value must go through
        // ReadProtectedField.
        if (!Source.Strings.TryGetValue(key, out var s) || s.IsProtected)
        {
            return string.Empty;
        }

        return s.ReadString();
    }

    /// <summary>
    /// A null attachment is listed with length 0. The list is sorted by name, ignoring case.
    /// </summary>
    public IList<VaultAttachmentInfo> GetAttachments()
    {
        var list = new List<VaultAttachmentInfo>();
        if (Source is null)
        {
            return list;
        }

        foreach (var pair in Source.Binaries)
        {
            list.Add(
                new VaultAttachmentInfo
                {
                    Name = pair.Key,
                    ByteLength = pair.Value is null ? 0 : pair.Value.Length
                });
        }

        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public byte[]? ReadAttachmentBytes(string name)
    {
        if (Source is null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (!Source.Binaries.TryGetValue(name, out var bytes) || bytes is null)
        {
            return null;
        }

        // Returns a copy, so the caller can change or zero it without touching the stored
        // attachment.
        return (byte[])bytes.Clone();
    }

    /// <summary>
    /// Ordinal comparison with "URL" in upper case, so a key such as "url" or "title" counts as a
    /// custom field.
    /// </summary>
    internal static bool IsStandardKey(string key)
    {
        return key == "Title" ||
               key == "UserName" ||
               key == "Password" ||
               key == "URL" ||
               key == "Notes";
    }
}

/// <summary>Petición de alta/edición para aplicar en el .askey.</summary>
public sealed class VaultEntryFields
{
    public string Title { get; set; }
    public string UserName { get; set; }
    public string Url { get; set; }
    public string Notes { get; set; }
    public string TypeId { get; set; }
    public string CustomSchemaJson { get; set; }
    public IDictionary<string, string>? CustomFields { get; set; }
    public IList<string>? RemoveCustomFields { get; set; }
    public IList<string>? Tags { get; set; }
    public bool? Expires { get; set; }
    public DateTime? ExpiryTimeUtc { get; set; }
}

/// <summary>Resultado de guardar, incl. qué paso falló.</summary>
public sealed class VaultSaveResult
{
    /// <summary>
    /// A null message becomes empty, so Message is never null.
    /// </summary>
    internal VaultSaveResult(VaultSaveOutcome outcome, int step, string? message, Exception? ex)
    {
        Outcome = outcome;
        Step = step;
        Message = message ?? string.Empty;
        Exception = ex;
    }

    public VaultSaveOutcome Outcome { get; }

    public int Step { get; }

    public string Message { get; }

    public Exception? Exception { get; }

    /// <summary>Tiempo total de la operación de guardado.</summary>
    public TimeSpan Elapsed { get; internal set; }

    /// <summary>Ruta de la copia aparte creada como respaldo.</summary>
    public string? AsidePath { get; internal set; }

    /// <summary>
    /// Example: Step 3, message "x" and no exception give "&lt;Outcome&gt; (paso 3): x". An
    /// exception adds its type name and message in brackets.
    /// </summary>
    public override string ToString() =>
        $"{Outcome} (paso {Step}): {Message}{(Exception is null ? string.Empty : $" [{Exception.GetType().Name}: {Exception.Message}]")}";
}

/// <summary>Candidatos a purgar tras cambiar la clave (nombre amigable y ruta real en disco).</summary>
public sealed class VaultPurgeCandidate
{
    public string FilePath { get; internal set; }

    public string DisplayName { get; internal set; }

    public string Kind { get; internal set; }

    public string? Warning { get; internal set; }

    public bool SelectedByDefault { get; internal set; }
}

public sealed class VaultChangeKeyResult
{
    internal VaultChangeKeyResult(
        VaultChangeKeyStatus status,
        VaultSaveResult? saveResult,
        string? message,
        IList<VaultPurgeCandidate>? candidates = null)
    {
        Status = status;
        SaveResult = saveResult;
        Message = message ?? string.Empty;
        // A null list is replaced with an empty read-only list, so PurgeCandidates is never null.
        PurgeCandidates = candidates ?? new List<VaultPurgeCandidate>().AsReadOnly();
    }

    public VaultChangeKeyStatus Status { get; internal set; }

    public VaultSaveResult? SaveResult { get; internal set; }

    public string Message { get; internal set; }

    /// <summary>Solo si <see cref="Status"/> es <see cref="VaultChangeKeyStatus.CompletedPendingPurge"/>.</summary>
    public IList<VaultPurgeCandidate> PurgeCandidates { get; internal set; }
}

/// <summary>Resultado de la purga explícita (librería; checkboxes de la GUI).</summary>
public sealed class VaultPurgeResult
{
    /// <summary>Rutas borradas exitosamente (absolutas).</summary>
    public IList<string> DeletedPaths { get; internal set; } = new List<string>();

    public bool BakRefreshed { get; internal set; }

    /// <summary>No borradas: motivo corto (bloqueado, etc.).</summary>
    public IList<string> FailedPaths { get; internal set; } = new List<string>();

    /// <summary>Aviso breve sobre restos en SSD o copias del sistema (si aplica).</summary>
    public string ResidualDataNotice { get; internal set; } = string.Empty;

    public string Message { get; internal set; } = string.Empty;
}

/// <summary>Punto de recuperación hallado en apertura (no decide restaurar).</summary>
public sealed class VaultRecoveryOffer
{
    /// <summary>
    /// Set only by the constructor and not exposed outside the library.
    /// </summary>
    internal byte[]? Hash;

    internal VaultRecoveryOffer(VaultRecoverySource src, string db, string rec, DateTime fileTime, byte[]? hash,
        string msg, bool dbMissing)
    {
        Source = src;
        DatabasePath = db;
        RecoveryPath = rec;
        RecoveryFileTime = fileTime;
        Hash = hash;
        Message = msg ?? string.Empty;
        DatabaseMissing = dbMissing;
    }

    public VaultRecoverySource Source { get; }

    public string DatabasePath { get; }

    public string RecoveryPath { get; }

    public DateTime RecoveryFileTime { get; }

    public string Message { get; }

    public bool DatabaseMissing { get; }
}

public sealed class VaultOpenResult
{
    public bool Opened { get; internal set; }
    public bool ReadOnly { get; internal set; }
    /// <summary>
    /// Offers defaults to an empty read-only list, while Notices starts as a writable list.
    /// </summary>
    public IList<VaultRecoveryOffer> Offers { get; internal set; } = new List<VaultRecoveryOffer>().AsReadOnly();
    /// <summary>Siempre se devuelven aunque <see cref="Opened" /> sea false.</summary>
    public IList<string> Notices { get; internal set; } = new List<string>();
    /// <summary>Causa del fallo si no se abrió (.askey a medias, clave incorrecta, etc.).</summary>
    public Exception? Error { get; internal set; }
}

/// <summary>Quién tiene abierto el mismo nombre en red.</summary>
public sealed class VaultSessionLockInfo
{
    public string LockId { get; internal set; }

    public DateTime? CreatedUtc { get; internal set; }

    public string OwnerUser { get; internal set; }

    public string Machine { get; internal set; }

    public string Domain { get; internal set; }

    public int? Pid { get; internal set; }

    /// <summary>Cabecera ilegible o vacía.</summary>
    public bool IsCorrupt { get; internal set; }

    /// <summary>
    /// Example: OwnerUser empty, Machine "M1" and Domain "D1" give "? en M1 (D1)". Without a
    /// Machine, only the user, or "?", is shown.
    /// </summary>
    public string OwnerDisplay
    {
        get
        {
            var u = string.IsNullOrEmpty(OwnerUser) ? "?" : OwnerUser;
            if (string.IsNullOrEmpty(Machine))
            {
                return u;
            }

            return u + " en " + Machine + (!string.IsNullOrEmpty(Domain) ? " (" + Domain + ")" : string.Empty);
        }
    }
}

public sealed class VaultTakeControlResult
{
    public bool Succeeded { get; internal set; }

    public string Message { get; internal set; }

    public Exception? Exception { get; internal set; }
}
