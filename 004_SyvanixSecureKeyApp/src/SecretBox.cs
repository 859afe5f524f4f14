/*
 * Provides a password field that keeps typed characters in a fixed, pinned char buffer instead of
 * a text property, and shows one dot per stored char. Typing, pasting, Backspace and Delete edit
 * that buffer and then refresh the dots. Focus toggles a one-pixel caret drawn after them. Callers
 * read the content only through Length and GetUtf8.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Text;

namespace Syvanix.SecureKey.App
{
    public sealed class SecretBox : Border
    {
        public const int MaxLength = 1024;
        const char Dot = '•';

        int m_n;
        /// <summary>
        /// Pinned so the garbage collector does not move it, and sized to the cap up front; only
        /// the first m_n slots hold input.
        /// </summary>
        readonly char[] m_v = GC.AllocateArray<char>(MaxLength, true);
        readonly TextBlock m_tbDots = new TextBlock();
        readonly Border m_caret = new Border();

        public SecretBox()
        {
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Ibeam);
            m_tbDots.VerticalAlignment = VerticalAlignment.Center;
            m_caret.Width = 1;
            m_caret.Height = 17;
            m_caret.Margin = new Thickness(1, 0, 0, 0);
            m_caret.VerticalAlignment = VerticalAlignment.Center;
            m_caret.IsVisible = false;
            // The caret's fill follows the dots' text colour.
            m_caret.Bind(Border.BackgroundProperty, m_tbDots.GetObservable(TextBlock.ForegroundProperty));

            var pnl = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
            pnl.Children.Add(m_tbDots);
            pnl.Children.Add(m_caret);
            Child = pnl;
        }

        public int Length => m_n;

        // The caller owns zeroing the result.
        public byte[] GetUtf8()
            => Encoding.UTF8.GetBytes(m_v, 0, m_n);

        public void Clear()
        {
            // Zeroes the full buffer, not just the used part.
            Array.Clear(m_v, 0, m_v.Length);
            m_n = 0;
            UpdateDots();
        }

        void Append(char ch)
        {
            // Control characters such as tab or newline are dropped, and so is anything past
            // MaxLength.
            if (m_n >= MaxLength || char.IsControl(ch))
                return;
            m_v[m_n++] = ch;
        }

        void RemoveLast()
        {
            if (m_n == 0)
                return;
            m_v[--m_n] = '\0';
            // If the removed char was the low half of a surrogate pair, its high half goes too, so
            // one Backspace deletes one non-BMP character.
            if (m_n > 0 && char.IsHighSurrogate(m_v[m_n - 1]))
                m_v[--m_n] = '\0';
        }

        void UpdateDots()
        {
            // A surrogate pair shows as two dots; two typed letters give m_n 2 and two dots.
            m_tbDots.Text = m_n > 0 ? new string(Dot, m_n) : string.Empty;
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text))
                return;
            // Text may carry several chars at once, for example from an input method.
            foreach (char ch in e.Text)
                Append(ch);
            UpdateDots();
            e.Handled = true;
        }

        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;

            // Modifiers must match exactly, so Ctrl+V counts but Ctrl+Shift+V does not.
            bool paste = (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Control)
                      || (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Meta)
                      || (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.Shift);

            if (e.Key == Key.Back)
            {
                RemoveLast();
                UpdateDots();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                // Delete empties the whole field, since the field only edits at its end.
                Clear();
                e.Handled = true;
            }
            else if (paste)
            {
                // Set before the await, because this async void method returns to the event
                // routing at its first await.
                e.Handled = true;
                var topLevel = TopLevel.GetTopLevel(this);
                var clipboard = topLevel?.Clipboard;
                if (clipboard == null)
                    return;
                string? txt = null;
                // A failing clipboard read is treated like an empty clipboard.
                try { txt = await clipboard.TryGetTextAsync(); } catch { }
                if (string.IsNullOrEmpty(txt))
                    return;
                foreach (char ch in txt)
                    Append(ch);
                UpdateDots();
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // A click takes focus, which shows the caret through OnGotFocus.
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
