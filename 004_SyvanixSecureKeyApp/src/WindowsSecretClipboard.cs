/*
 * Writes, reads, hashes and clears clipboard text through Win32 calls on the window handle passed
 * to the constructor. Every public method opens the clipboard, does its work and closes it again
 * in a finally block, so each call stands alone and the clipboard is never left open after an
 * exception. Writing places the text as Unicode text, then adds two extra DWORD formats. Reading
 * goes through ReadChars, which copies the text into a char array that the caller clears once it
 * has built its string or hash. All methods finish synchronously and return completed tasks.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Syvanix.SecureKey.App
{
    /// <summary>
    /// Win32 clipboard of the window hwnd. The text goes straight from the caller's chars into
    /// clipboard memory, marked so that clipboard history and cloud sync leave it out.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsSecretClipboard : ISecretClipboard
    {
        /// <summary>
        /// Standard Win32 id of the UTF-16 text format, read and written as 2 bytes per char.
        /// </summary>
        const uint CF_UNICODETEXT = 13;
        /// <summary>
        /// Moveable global memory is what SetClipboardData needs, so each block must be locked to
        /// get a pointer and unlocked again.
        /// </summary>
        const uint GMEM_MOVEABLE = 0x0002;

        /// <summary>
        /// Window that owns the clipboard while it is open; OpenClipboard gets it each time.
        /// </summary>
        readonly IntPtr m_hwnd;

        public WindowsSecretClipboard(IntPtr hwnd)
            => m_hwnd = hwnd;

        /// <summary>
        /// The string is copied into a char array so the same write path as the array overload can
        /// be used. The array is cleared in the finally block, which runs only after the array
        /// overload has finished its synchronous copy into clipboard memory.
        /// </summary>
        public Task SetAsync(string str)
        {
            char[] chars = str.ToCharArray();
            try { return SetAsync(chars); }
            finally { Array.Clear(chars, 0, chars.Length); }
        }

        /// <summary>
        /// A null array is treated as empty text, so the clipboard then holds only the terminating
        /// null char.
        /// </summary>
        public Task SetAsync(char[]? chars)
        {
            chars ??= Array.Empty<char>();
            Open();
            try
            {
                // EmptyClipboard frees the current clipboard data and makes m_hwnd the owner,
                // which SetClipboardData needs before it can place new data.
                if (!EmptyClipboard())
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Copy plus the terminating null char, which GMEM memory starts out without.
                IntPtr hMem = Alloc((chars.Length + 1) * 2);
                // Example: "abc" gets 8 bytes. Six bytes of chars are copied, then a zero Int16 is
                // written at byte offset 6.
                IntPtr p = GlobalLock(hMem);
                Marshal.Copy(chars, 0, p, chars.Length);
                Marshal.WriteInt16(p, chars.Length * 2, 0);
                GlobalUnlock(hMem);
                // After this call succeeds the system owns hMem, so it is never freed here.
                SetData(CF_UNICODETEXT, hMem);
                // A DWORD 0 in these formats keeps the copy out of clipboard history and cloud sync.
                foreach (string strFormat in new[] { "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory" })
                {
                    // Each flag format gets its own 4-byte block, because a handle handed to
                    // SetClipboardData belongs to the system and can't be shared.
                    IntPtr hFlag = Alloc(4);
                    Marshal.WriteInt32(GlobalLock(hFlag), 0);
                    GlobalUnlock(hFlag);
                    // RegisterClipboardFormat returns the same id for the same name, so repeated
                    // writes reuse the format.
                    SetData(RegisterClipboardFormat(strFormat), hFlag);
                }
            }
            finally { CloseClipboard(); }
            // The work is already done by this point, so the task is returned already completed.
            return Task.CompletedTask;
        }

        public Task<string?> GetAsync()
        {
            // The string is built from the chars and the char buffer is then zeroed. Only the
            // returned string keeps the text.
            char[]? chars = ReadChars();
            if (chars == null)
                return Task.FromResult<string?>(null);
            string str = new string(chars);
            Array.Clear(chars, 0, chars.Length);
            return Task.FromResult<string?>(str);
        }

        /// <summary>Hashes the clipboard chars without making a string of them.</summary>
        public Task<byte[]?> GetHashAsync()
        {
            char[]? chars = ReadChars();
            // The chars are hashed first and wiped afterwards. A null array, meaning no text on
            // the clipboard, is passed straight to SecretHash.Of.
            byte[]? pbHash = SecretHash.Of(chars);
            if (chars != null)
                Array.Clear(chars, 0, chars.Length);
            return Task.FromResult(pbHash);
        }

        public Task ClearAsync()
        {
            Open();
            try
            {
                // Emptying without setting new data leaves the clipboard with no text, so a later
                // ReadChars returns null.
                if (!EmptyClipboard())
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { CloseClipboard(); }
            return Task.CompletedTask;
        }

        /// <summary>The clipboard text up to its null char, or null when it holds no text.</summary>
        char[]? ReadChars()
        {
            Open();
            try
            {
                // GetClipboardData returns zero when the clipboard holds no Unicode text, and this
                // yields null.
                IntPtr hMem = GetClipboardData(CF_UNICODETEXT);
                if (hMem == IntPtr.Zero)
                    return null;
                IntPtr p = GlobalLock(hMem);
                if (p == IntPtr.Zero)
                    return null;
                try
                {
                    // GlobalSize can report more than was requested, and the text may have no
                    // terminator. The scan is therefore capped at the block's size in chars.
                    // Example: a 10-byte block holding "abc\0…" gives nMax 5, the scan stops at n
                    // 3, and 3 chars are copied.
                    int nMax = (int)((long)GlobalSize(hMem) / 2);
                    int n = 0;
                    while (n < nMax && Marshal.ReadInt16(p, n * 2) != 0)
                        n++;
                    char[] chars = new char[n];
                    Marshal.Copy(p, chars, 0, n);
                    return chars;
                }
                finally { GlobalUnlock(hMem); }
            }
            finally { CloseClipboard(); }
        }

        void Open()
        {
            // Fails, for example, while another window holds the clipboard open. The Win32 error
            // is raised as an exception.
            if (!OpenClipboard(m_hwnd))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        static IntPtr Alloc(int cb)
        {
            // A zero handle means the allocation failed and is reported as out of memory. The
            // memory comes back uninitialised.
            IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)cb);
            if (hMem == IntPtr.Zero)
                throw new OutOfMemoryException();
            return hMem;
        }

        /// <summary>On success the system owns hMem; on failure it is freed here.</summary>
        static void SetData(uint uFormat, IntPtr hMem)
        {
            if (SetClipboardData(uFormat, hMem) != IntPtr.Zero)
                return;
            // The error code is read before GlobalFree, which could overwrite the thread's last
            // error.
            int nErr = Marshal.GetLastWin32Error();
            GlobalFree(hMem);
            throw new Win32Exception(nErr);
        }

        /// <summary>
        /// SetLastError = true on these imports is what makes Marshal.GetLastWin32Error return the
        /// failing call's code.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalFree(IntPtr hMem);
    }
}
