using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Syvanix.SecureKey.Shared;
using System;
using System.Text;

namespace Syvanix.SecureKey.App
{
    /// <summary>
    /// Editable secret like SecretBox, for stored passwords and protected fields: it can be loaded
    /// from UTF-8, filled by the generator and shown in clear on demand.
    /// </summary>
    public sealed class SecretEditBox : Border
    {
        public const int MaxLength = SecretBox.MaxLength;
        const char Dot = '•';

        static readonly UTF8Encoding s_utf8Strict = new UTF8Encoding(false, true);

        int m_n;
        bool m_bRevealed;
        /// <summary>Pinned, as in SecretBox, so the GC leaves no moved copies of the secret.</summary>
        readonly char[] m_v = GC.AllocateArray<char>(MaxLength, true);
        readonly TextBlock m_tbText = new TextBlock();
        readonly Border m_caret = new Border();

        /// <summary>Raised when the user types, deletes or pastes; not by loading or generating.</summary>
        public event EventHandler? Changed;

        public SecretEditBox()
        {
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            m_tbText.VerticalAlignment = VerticalAlignment.Center;
            m_caret.Width = 1;
            m_caret.Height = 17;
            m_caret.Margin = new Thickness(1, 0, 0, 0);
            m_caret.VerticalAlignment = VerticalAlignment.Center;
            m_caret.IsVisible = false;
            m_caret.Bind(Border.BackgroundProperty, m_tbText.GetObservable(TextBlock.ForegroundProperty));

            var pnl = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
            pnl.Children.Add(m_tbText);
            pnl.Children.Add(m_caret);
            Child = pnl;
        }

        public bool IsEmpty => m_n == 0;

        /// <summary>Shows the secret in clear instead of dots.</summary>
        public bool Revealed
        {
            get => m_bRevealed;
            set { m_bRevealed = value; UpdateText(); }
        }

        // The caller owns zeroing the result.
        public byte[] GetUtf8()
            => Encoding.UTF8.GetBytes(m_v, 0, m_n);

        /// <summary>
        /// Replaces the secret with the UTF-8 bytes; false, with the box left empty, when they are
        /// not valid UTF-8 or longer than MaxLength chars.
        /// </summary>
        public bool LoadUtf8(byte[] pb)
        {
            Wipe();
            try
            {
                if (s_utf8Strict.GetCharCount(pb) > MaxLength)
                    return false;
                m_n = s_utf8Strict.GetChars(pb, 0, pb.Length, m_v, 0);
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            UpdateText();
            return true;
        }

        /// <summary>Zeroes the whole buffer and hides the box again.</summary>
        public void Wipe()
        {
            Array.Clear(m_v, 0, m_v.Length);
            m_n = 0;
            m_bRevealed = false;
            UpdateText();
        }

        /// <summary>Replaces the secret with a generated password; generator errors throw.</summary>
        public void Generate(PasswordGenOptions opts)
            => Load(PasswordGenerator.Generate(opts));

        /// <summary>Replaces the secret with a generated passphrase; generator errors throw.</summary>
        public void GeneratePassphrase(PassphraseGenOptions opts)
            => Load(PasswordGenerator.GeneratePassphrase(opts));

        /// <summary>Takes the chars over and zeroes the given array.</summary>
        void Load(char[] chars)
        {
            try
            {
                if (chars.Length > MaxLength)
                    throw new ArgumentOutOfRangeException(nameof(chars));
                Wipe();
                Array.Copy(chars, m_v, chars.Length);
                m_n = chars.Length;
                UpdateText();
            }
            finally { Array.Clear(chars, 0, chars.Length); }
        }

        void Append(char ch)
        {
            // As in SecretBox: input past MaxLength is dropped and control chars are never stored.
            if (m_n >= MaxLength || char.IsControl(ch))
                return;
            m_v[m_n++] = ch;
        }

        void RemoveLast()
        {
            if (m_n == 0)
                return;
            m_v[--m_n] = '\0';
            if (m_n > 0 && char.IsHighSurrogate(m_v[m_n - 1]))
                m_v[--m_n] = '\0';
        }

        void UpdateText()
        {
            // Revealing makes a string of the secret, which cannot be wiped; dots otherwise.
            m_tbText.Text = m_n == 0 ? string.Empty : m_bRevealed ? new string(m_v, 0, m_n) : new string(Dot, m_n);
        }

        void OnEdited()
        {
            UpdateText();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text))
                return;
            foreach (char ch in e.Text)
                Append(ch);
            OnEdited();
            e.Handled = true;
        }

        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;

            bool paste = (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Control)
                      || (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Meta)
                      || (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.Shift);

            if (e.Key == Key.Back)
            {
                RemoveLast();
                OnEdited();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                // As in SecretBox, Delete empties the whole secret.
                Array.Clear(m_v, 0, m_v.Length);
                m_n = 0;
                OnEdited();
                e.Handled = true;
            }
            else if (paste)
            {
                e.Handled = true;
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null)
                    return;
                string? txt = null;
                try { txt = await clipboard.TryGetTextAsync(); } catch { }
                if (string.IsNullOrEmpty(txt))
                    return;
                foreach (char ch in txt)
                    Append(ch);
                OnEdited();
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();
            e.Handled = true;
        }

        protected override void OnGotFocus(GotFocusEventArgs e)
        {
            base.OnGotFocus(e);
            m_caret.IsVisible = true;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            m_caret.IsVisible = false;
        }
    }
}
