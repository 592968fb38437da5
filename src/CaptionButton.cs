/*
 * Paints a caption button by hand. OnPaint fills the background according to hover state and draws
 * a 10-pixel glyph centred in the control. The glyph is chosen by the kind fixed at construction
 * and, for the maximise kind, by the callback passed to TrackMaximized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KnxScanner;

namespace App.Licensing
{
    /// <summary>
    /// Minimise, maximise/restore or close button of the custom title bar.
    /// </summary>
    internal sealed class CaptionButton : ThemedControl
    {
        internal enum ButtonKind { Min, Max, Close }

        readonly ButtonKind kind;
        /// <summary>
        /// Null until TrackMaximized is called; while it is null, the maximise kind always draws
        /// the maximise glyph.
        /// </summary>
        Func<bool>? isMaximized;

        public CaptionButton(ButtonKind kind) { this.kind = kind; }

        /// <summary>
        /// The restore glyph is drawn instead of the maximise glyph while this returns true.
        /// </summary>
        public void TrackMaximized(Func<bool> isMaximized) => this.isMaximized = isMaximized;

        public void RequestRedraw() => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            ThemePalette t = ThemePalettes.Current;
            Graphics g = e.Graphics;
            bool close = kind == ButtonKind.Close;
            // Only the close button hovers in the danger colour, and its glyph turns white while
            // hovered.
            g.Clear(Hover ? (close ? t.Danger : t.SurfaceHover) : t.Background);
            using (var pen = new Pen(Hover && close ? Color.White : t.Text))
            {
                int x = Width / 2 - 5, y = Height / 2 - 5;
                if (kind == ButtonKind.Min)
                    g.DrawLine(pen, x, y + 5, x + 10, y + 5);
                else if (close)
                {
                    g.DrawLine(pen, x, y, x + 10, y + 10);
                    g.DrawLine(pen, x, y + 10, x + 10, y);
                }
                else if (isMaximized?.Invoke() ?? false)
                {
                    // Restore glyph: a front 8x8 square shifted down 2, plus the top and right
                    // edges of a second square behind it.
                    g.DrawRectangle(pen, x, y + 2, 8, 8);
                    g.DrawLines(pen, new[] { new Point(x + 2, y + 2), new Point(x + 2, y), new Point(x + 10, y), new Point(x + 10, y + 8), new Point(x + 8, y + 8) });
                }
                else
                    g.DrawRectangle(pen, x, y, 10, 10);
            }
        }
    }
}
