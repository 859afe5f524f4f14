/*
 * Defines a shared color palette and a custom-drawn progress bar that uses it. The bar holds a
 * value clamped to 0–100 and repaints only when that value changes. Each paint draws a background,
 * then a horizontal gradient fill proportional to the value inside a one-pixel border, then the
 * border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

// ---------------------------------------------------------------------------
// SYVANIX Indigo / Cobalt Themed Setup Wizard UI Utilities
// ---------------------------------------------------------------------------
internal static class SetupTheme
{
    /// <summary>
    /// Static readonly fields, so every control reads the same Color instances.
    /// </summary>
    public static readonly Color BgCanvas = Color.FromArgb(6, 15, 36);         // #060F24
    public static readonly Color BgSurface = Color.FromArgb(12, 27, 58);       // #0C1B3A
    public static readonly Color BgRaised = Color.FromArgb(18, 38, 79);        // #12264F
    public static readonly Color BorderCobalt = Color.FromArgb(66, 125, 252);  // #427DFC
    public static readonly Color BorderSubtle = Color.FromArgb(46, 72, 118);   // #2E4876
    public static readonly Color Accent = Color.FromArgb(30, 86, 197);         // #1E56C5
    public static readonly Color AccentHover = Color.FromArgb(66, 125, 252);   // #427DFC
    public static readonly Color MintOk = Color.FromArgb(29, 188, 181);        // #1DBCB5
    public static readonly Color Ink = Color.FromArgb(229, 249, 255);          // #E5F9FF
    public static readonly Color Muted = Color.FromArgb(182, 199, 219);        // #B6C7DB
    public static readonly Color Warn = Color.FromArgb(255, 180, 168);         // #FFB4A8
}

internal sealed class CobaltProgressBar : Control
{
    private int _value;
    public int Value
    {
        get { return _value; }
        set
        {
            // Clamps out-of-range input, so 150 becomes 100 and -5 becomes 0.
            int v = Math.Max(0, Math.Min(100, value));
            if (v != _value)
            {
                _value = v;
                Invalidate();
            }
        }
    }

    public CobaltProgressBar()
    {
        // Double buffering avoids flicker when the value repaints often.
        DoubleBuffered = true;
        Height = 18;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle rect = ClientRectangle;
        using (SolidBrush bgBrush = new SolidBrush(SetupTheme.BgRaised))
        using (Pen borderPen = new Pen(SetupTheme.BorderSubtle, 1f))
        {
            e.Graphics.FillRectangle(bgBrush, rect);

            // The fill spans the width inside the border. With width 202 and value 50, fillW =
            // round(200 * 0.5) = 100 pixels.
            int fillW = (int)Math.Round((rect.Width - 2) * (_value / 100.0));
            if (fillW > 0)
            {
                // Starts at (1,1) inside the border. The height floor of 1 keeps the rectangle
                // valid on a very short control.
                Rectangle fillRect = new Rectangle(1, 1, fillW, Math.Max(1, rect.Height - 2));
                // Angle 0 gives a left-to-right gradient across the fill rectangle only, so it
                // spans the filled part, not the whole bar.
                using (LinearGradientBrush lgb = new LinearGradientBrush(
                    fillRect, SetupTheme.Accent, SetupTheme.MintOk, 0f))
                {
                    e.Graphics.FillRectangle(lgb, fillRect);
                }
            }

            // The size is one less than the client size because DrawRectangle also draws its right
            // and bottom edges.
            e.Graphics.DrawRectangle(borderPen, 0, 0, rect.Width - 1, rect.Height - 1);
        }
    }
}
