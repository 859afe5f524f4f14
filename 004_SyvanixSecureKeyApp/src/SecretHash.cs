/*
 * Hashes secrets with SHA-256 over their raw UTF-16 bytes and compares digests in fixed time. The
 * clipboard interface builds its char-array and hash helpers from three basic operations;
 * PlainSecretClipboard forwards each call to the platform clipboard.
 */
using Avalonia.Input.Platform;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Syvanix.SecureKey.App
{
    /// <summary>
    /// SHA256 of a caller-owned char secret. No heap text, no text conversion.
    /// </summary>
    public static class SecretHash
    {
        public static byte[]? Of(string? str)
        {
            if (str == null)
                return null;
            // The digest covers the chars' bytes in machine byte order, so "ab" hashes four bytes,
            // not its two UTF-8 bytes; Of(char[]) over the same chars gives the same hash.
            return SHA256.HashData(MemoryMarshal.AsBytes(str.AsSpan()));
        }

        public static byte[]? Of(char[]? chars)
        {
            if (chars == null)
                return null;
            return SHA256.HashData(MemoryMarshal.AsBytes(chars.AsSpan()));
        }

        /// <summary>
        /// Two null hashes never compare equal; arrays of different length give false.
        /// </summary>
        public static bool Equal(byte[]? a, byte[]? b)
            => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
    }

    public interface ISecretClipboard
    {
        Task SetAsync(string str);
        Task<string?> GetAsync();
        Task ClearAsync();

        /// <summary>
        /// A null array is stored as the empty string.
        /// </summary>
        Task SetAsync(char[]? chars)
            => SetAsync(chars != null ? new string(chars) : string.Empty);

        async Task<byte[]?> GetHashAsync()
            => SecretHash.Of(await GetAsync());
    }

    /// <summary>
    /// Stores what was given, no preprocessing, no state.
    /// Reset is the platform clear method.
    /// </summary>
    public sealed class PlainSecretClipboard : ISecretClipboard
    {
        readonly Avalonia.Input.Platform.IClipboard m_cb;

        public PlainSecretClipboard(Avalonia.Input.Platform.IClipboard cb)
            => m_cb = cb ?? throw new ArgumentNullException(nameof(cb));

        public Task SetAsync(string str)
            => m_cb.SetTextAsync(str);

        public Task<string?> GetAsync()
            => m_cb.TryGetTextAsync();

        public Task ClearAsync()
            => m_cb.ClearAsync();

        /// <summary>
        /// Declared on the class too, so these helpers are reachable through a PlainSecretClipboard
        /// reference, not only through the interface.
        /// </summary>
        public Task SetAsync(char[]? chars)
            => m_cb.SetTextAsync(chars != null ? new string(chars) : string.Empty);

        public async Task<byte[]?> GetHashAsync()
            => SecretHash.Of(await m_cb.TryGetTextAsync());
    }
}
