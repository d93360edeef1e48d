/*
 * Custom-drawn Windows Forms controls for the launcher window: a progress bar with a moving glow,
 * a server status badge, gradient buttons, and social icon buttons that fall back to text. Each
 * control paints itself in OnPaint from its own properties, and setters or methods that change
 * what is shown call Invalidate to get a repaint. The glow on the progress bar moves only when a
 * caller keeps calling StepAura, for example from a timer. The badge shows empty text until
 * SetStatus is first called.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EclipseLauncher
{
    /// <summary>
    /// Picks the label a SocialIconButton draws when it has no IconImage; the member name itself is
    /// the text.
    /// </summary>
    public enum SocialIconKind
    {
        Web,
        Discord,
        YouTube
    }

    /// <summary>
    /// Exposes only the accent colour; the constructor keeps accent and no other argument.
    /// </summary>
    public sealed class NewsCardPalette
    {
        public NewsCardPalette(Color top, Color bottom, Color accent)
        {
            Accent = accent;
        }

        public Color Accent { get; private set; }
    }

    /// <summary>
    /// Thin horizontal bar whose filled part grows with Value and carries a soft glow that StepAura
    /// slides along it.
    /// </summary>
    public sealed class AuraProgressBar : Control
    {
        /// <summary>
        /// Read as a percentage of the control width when painting.
        /// </summary>
        private int _value;
        /// <summary>
        /// Horizontal glow position in pixels, kept below Width by StepAura.
        /// </summary>
        private int _auraOffset;

        public AuraProgressBar()
        {
            // UserPaint with AllPaintingInWmPaint and double buffering puts all drawing in OnPaint
            // and avoids flicker while the glow moves.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Invalidate();
            }
        }

        public void StepAura()
        {
            // Advances the glow 6 pixels and wraps at the width; Math.Max(1, Width) keeps the
            // modulo defined while the control still has zero width.
            _auraOffset = (_auraOffset + 6) % Math.Max(1, Width);
            // At zero only the empty track is drawn, so moving the glow would change nothing on
            // screen.
            if (_value > 0)
            {
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The track is 4 pixels tall and centred vertically.
            Rectangle track = new Rectangle(0, Height / 2 - 2, Width - 1, 4);
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(60, 40, 34, 32)))
            {
                e.Graphics.FillRectangle(trackBrush, track);
            }
            // Value is a percentage of the width: Width 200 and Value 50 give 100 filled pixels.
            int filledWidth = Width * _value / 100;
            // Stopping here leaves only the track and keeps the modulo below from dividing by
            // zero.
            if (filledWidth <= 0)
            {
                return;
            }
            Rectangle filled = new Rectangle(0, track.Y, filledWidth, track.Height);
            // The gradient spans the whole control, not just the filled part, so a half-full bar
            // shows only the left half of the colour range.
            using (LinearGradientBrush fillBrush = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Color.FromArgb(236, 174, 84), Color.FromArgb(210, 88, 52), 0f))
            {
                e.Graphics.FillRectangle(fillBrush, filled);
            }
            // Folds the glow into the filled part: with 100 filled pixels and an offset of 150 the
            // glow centres at x 50.
            int glowX = _auraOffset % filledWidth;
            // A 48-pixel ellipse centred on glowX and as tall as the control.
            Rectangle glow = new Rectangle(glowX - 24, 0, 48, Height);
            using (GraphicsPath glowPath = new GraphicsPath())
            {
                glowPath.AddEllipse(glow);
                using (PathGradientBrush glowBrush = new PathGradientBrush(glowPath))
                {
                    glowBrush.CenterColor = Color.FromArgb(150, 255, 214, 128);
                    // Fades from the centre colour to fully transparent at the ellipse edge.
                    glowBrush.SurroundColors = new[] { Color.FromArgb(0, 255, 214, 128) };
                    // Clipping to the filled rectangle keeps the glow from spilling onto the empty
                    // track.
                    e.Graphics.SetClip(filled);
                    e.Graphics.FillPath(glowBrush, glowPath);
                }
            }
        }
    }

    /// <summary>
    /// Coloured dot plus text showing whether the game server answered.
    /// </summary>
    public sealed class ServerStatusBadge : Control
    {
        private bool _online;

        public void SetStatus(bool online)
        {
            _online = online;
            // Text is set along with the flag, so callers and tests can read the state from Text.
            Text = online ? "SERVER ONLINE" : "SERVER OFFLINE";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color dotColor = _online ? Color.FromArgb(96, 210, 120) : Color.FromArgb(214, 72, 60);
            using (SolidBrush dotBrush = new SolidBrush(dotColor))
            {
                // An 8x8 dot at x 8, centred vertically; the text starts at x 24, to its right.
                e.Graphics.FillEllipse(dotBrush, 8, Height / 2 - 4, 8, 8);
            }
            using (Font font = new Font("Segoe UI Semibold", 7F, FontStyle.Regular))
            {
                // EndEllipsis cuts text that does not fit the space right of the dot.
                TextRenderer.DrawText(e.Graphics, Text, font, new Rectangle(24, 0, Width - 24, Height), Color.FromArgb(226, 218, 206), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
    }

    public sealed class FooterButton : Control
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // An angle of 90 degrees runs the gradient from top to bottom.
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(236, 174, 84), Color.FromArgb(210, 88, 52), 90f))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Button drawn entirely by its own OnPaint, which never calls the base paint, so the standard
    /// button look is never drawn.
    /// </summary>
    public sealed class FuturisticButton : Button
    {
        public Color Accent { get; set; }
        public Color FillTop { get; set; }
        public Color FillBottom { get; set; }
        public Image BackdropImage { get; set; }
        public Point BackdropOffset { get; set; }
        public Size BackdropSize { get; set; }
        public bool AnimatedBorder { get; set; }
        public bool TextGlow { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (BackdropImage != null)
            {
                // Draws the backdrop moved up and left by BackdropOffset, so the part of a larger
                // image that lies under the button fills it; the gradient fill is painted over it
                // afterwards.
                e.Graphics.DrawImage(BackdropImage, new Rectangle(-BackdropOffset.X, -BackdropOffset.Y, BackdropSize.Width, BackdropSize.Height));
            }
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, FillTop, FillBottom, 90f))
            using (Pen border = new Pen(Accent, 1))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
            // With TextGlow set, the text takes the accent colour in place of ForeColor.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, TextGlow ? Accent : ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    public sealed class SocialIconButton : Control
    {
        public SocialIconKind Kind { get; set; }
        public Image IconImage { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (IconImage != null)
            {
                // The image is stretched to the whole client area, and the text fallback is
                // skipped.
                e.Graphics.DrawImage(IconImage, ClientRectangle);
                return;
            }
            TextRenderer.DrawText(e.Graphics, Kind.ToString(), Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
