/*
 * Borderless launcher window that paints its whole interface by hand, keeps local game files in
 * step with a remote JSON manifest, shows whether the game server accepts TCP connections, and
 * starts the game. The constructor loads launcher.json and the verify cache, then BuildUi wires up
 * timers and mouse events; Shown starts the first update and the first server check. Updates run
 * on a BackgroundWorker: UpdateFiles fetches the manifest, sends display data back through
 * ReportProgress, checks local files against it (the verify cache lets unchanged files skip
 * hashing), and downloads stale files to a .download file before swapping them in. Painting, hover
 * and clicks all use the same fixed rectangles and the _manifestLoaded flag, which switches panels
 * from spinners to content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EclipseLauncher
{
    public sealed class LauncherForm : Form
    {
        /// <summary>
        /// Directory of the running executable. Every local path is built from it, and LocalPath
        /// rejects any result that falls outside it.
        /// </summary>
        private readonly string _rootDir;
        private readonly string _configPath;
        private readonly string _verifyCachePath;
        /// <summary>
        /// Replaced as a whole by LoadConfig. Its list properties are later swapped by the Apply
        /// methods when the manifest brings display data.
        /// </summary>
        private LauncherConfig _config;
        /// <summary>
        /// Keys come from NormalizeCacheKey (backslash path, lowercased) and are also compared
        /// case-insensitively. An entry lets IsFileCurrent skip hashing a file whose size and last
        /// write time match an earlier successful hash.
        /// </summary>
        private Dictionary<string, VerifyCacheEntry> _verifyCache;
        private AuraProgressBar _progressBar;
        private Label _statusLabel;
        private Label _updateLabel;
        private ServerStatusBadge _serverStatusBadge;
        private Label _speedLabel;
        private Label _countLabel;
        private System.Windows.Forms.Timer _auraTimer;
        /// <summary>
        /// These two controls are never added to the form. Their Enabled flags hold the busy state
        /// that the painted footer buttons, hit testing and click handling read.
        /// </summary>
        private Control _playButton;
        private Control _updateButton;
        private Image _backgroundImage;
        private Image _webIcon;
        private Image _discordIcon;
        private Image _youtubeIcon;
        /// <summary>
        /// Fixed client-area rectangles shared by the paint code and the hit tests, so moving a
        /// panel means changing only its rectangle here.
        /// </summary>
        private Rectangle _webIconRect;
        private Rectangle _discordIconRect;
        private Rectangle _youtubeIconRect;
        private Rectangle _footerUpdateRect;
        private Rectangle _footerPlayRect;
        private Rectangle _offerOneRect;
        private Rectangle _offerTwoRect;
        private Rectangle _voteHopzoneRect;
        private Rectangle _voteTopL2Rect;
        private Rectangle _newsRect;
        /// <summary>
        /// Hit boxes for the news dots. DrawNewsDots rebuilds them on every paint, so clicks use
        /// the geometry of the last frame drawn.
        /// </summary>
        private List<Rectangle> _newsDotRects;
        /// <summary>
        /// Hover indexes: -1 means nothing is hovered; 0 and 1 mean the first and second vote tile
        /// or footer button.
        /// </summary>
        private int _hoveredVote = -1;
        private int _hoveredFooterButton = -1;
        private SocialIconKind? _hoveredSocialIcon;
        private bool _hoveredNews;
        private bool _hoveredOffer;
        /// <summary>
        /// False until the first manifest arrives. While false, the news, offers and quick access
        /// areas show spinners and their hit tests return nothing.
        /// </summary>
        private bool _manifestLoaded;
        private int _newsIndex;
        private System.Windows.Forms.Timer _newsTimer;
        private System.Windows.Forms.Timer _serverStatusTimer;
        /// <summary>
        /// Stops a second reachability probe from starting while one is still running, since both
        /// the 30 s timer and Shown can start one.
        /// </summary>
        private bool _checkingServerStatus;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Download speed sampling state. It is reset on the UI thread at the start of each request
        /// and read by FormatSpeed, which also runs on the UI thread.
        /// </summary>
        private Stopwatch _downloadWatch;
        private long _speedLastBytes;
        private double _smoothedSpeedBytesPerSecond;
        /// <summary>
        /// Set while an update worker runs. BeginUpdate returns at once while it is true.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Order matters here: BuildUi's timers read _config, so the config must be loaded first,
        /// and the cache dictionary must exist before LoadVerifyCache fills it.
        /// </summary>
        public LauncherForm()
        {
            _rootDir = AppDomain.CurrentDomain.BaseDirectory;
            _configPath = Path.Combine(_rootDir, "launcher.json");
            _verifyCachePath = Path.Combine(_rootDir, "launcher.verify.json");
            _verifyCache = new Dictionary<string, VerifyCacheEntry>(StringComparer.OrdinalIgnoreCase);
            LoadConfig();
            LoadVerifyCache();
            BuildUi();
        }

        /// <summary>
        /// A missing file gives defaults, and a file that deserializes to null also falls back to
        /// defaults. Deserialization errors are not caught here, so they propagate out of the
        /// constructor. Normalize fills in any missing values, including empty lists.
        /// </summary>
        private void LoadConfig()
        {
            if (!File.Exists(_configPath))
            {
                _config = LauncherConfig.Default();
                return;
            }

            string raw = File.ReadAllText(_configPath, Encoding.UTF8);
            _config = new JavaScriptSerializer().Deserialize<LauncherConfig>(raw) ?? LauncherConfig.Default();
            _config.Normalize();
        }

        /// <summary>
        /// Creates the few real child controls (window buttons, logo, labels, status badge,
        /// progress bar), sets the rectangles that everything else is painted into, and starts
        /// three UI timers. News, offers, quick access and the footer buttons are drawn in OnPaint,
        /// not built from controls.
        /// </summary>
        private void BuildUi()
        {
            Text = "LanleRa Launcher";
            // This size is the coordinate system for every hard-coded rectangle below: 824×520
            // client pixels.
            ClientSize = new Size(824, 520);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 8, 12);
            // The whole form can be invalidated as often as every 35 ms, so each frame is drawn
            // off-screen before it is shown.
            DoubleBuffered = true;
            Icon = LoadIcon();
            _backgroundImage = LoadImage(@"assets\background.png");
            _webIcon = LoadImage(@"assets\web-icon.png");
            _discordIcon = LoadImage(@"assets\discord-icon.png");
            _youtubeIcon = LoadImage(@"assets\youtube-icon.png");

            // The form has no border, so these two buttons stand in for the system caption
            // buttons.
            Button closeButton = CreateWindowButton("x", 782, 7);
            closeButton.Click += delegate { Close(); };
            Button minimizeButton = CreateWindowButton("-", 748, 7);
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };

            PictureBox logo = new PictureBox();
            logo.Image = LoadImage(@"assets\logo.png");
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            logo.Location = new Point(14, 5);
            logo.Size = new Size(126, 34);

            _statusLabel = new Label();
            _statusLabel.Text = "Ready to play";
            _statusLabel.ForeColor = Color.FromArgb(82, 78, 84);
            _statusLabel.BackColor = Color.Transparent;
            _statusLabel.Font = new Font("Segoe UI Semibold", 7F, FontStyle.Regular);
            _statusLabel.Location = new Point(158, 488);
            _statusLabel.Size = new Size(420, 14);

            _speedLabel = new Label();
            _speedLabel.Text = "";
            _speedLabel.ForeColor = Color.FromArgb(92, 88, 94);
            _speedLabel.BackColor = Color.Transparent;
            _speedLabel.Font = new Font("Segoe UI Semibold", 7F, FontStyle.Regular);
            _speedLabel.TextAlign = ContentAlignment.MiddleRight;
            _speedLabel.Location = new Point(532, 460);
            _speedLabel.Size = new Size(100, 14);

            _countLabel = new Label();
            _countLabel.Text = "";
            _countLabel.ForeColor = Color.FromArgb(92, 88, 94);
            _countLabel.BackColor = Color.Transparent;
            _countLabel.Font = new Font("Segoe UI Semibold", 7F, FontStyle.Regular);
            _countLabel.TextAlign = ContentAlignment.MiddleLeft;
            _countLabel.Location = new Point(158, 460);
            _countLabel.Size = new Size(300, 14);

            _updateLabel = new Label();
            _updateLabel.Text = "Update";
            _updateLabel.ForeColor = Color.FromArgb(158, 143, 116);
            _updateLabel.BackColor = Color.Transparent;
            _updateLabel.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
            _updateLabel.TextAlign = ContentAlignment.MiddleLeft;
            _updateLabel.Location = new Point(-400, -400);
            _updateLabel.Size = new Size(150, 16);

            _serverStatusBadge = new ServerStatusBadge();
            _serverStatusBadge.BackColor = Color.FromArgb(8, 10, 13);
            _serverStatusBadge.Location = new Point(454, 10);
            _serverStatusBadge.Size = new Size(168, 24);

            _progressBar = new AuraProgressBar();
            _progressBar.Location = new Point(158, 470);
            _progressBar.Size = new Size(474, 16);
            _progressBar.BackColor = Color.Transparent;

            // Footer buttons are painted rectangles, not controls. Play sits at the right edge
            // (676 + 132 = 808 of 824 px) and update sits at the left.
            _footerPlayRect = new Rectangle(676, 462, 132, 38);
            _footerUpdateRect = new Rectangle(16, 462, 120, 38);

            _playButton = new Control();
            _playButton.Click += delegate { LaunchGame(); };
            _updateButton = new Control();
            _updateButton.Click += delegate { BeginUpdate(); };

            _webIconRect = new Rectangle(144, 10, 92, 24);
            _discordIconRect = new Rectangle(242, 10, 92, 24);
            _youtubeIconRect = new Rectangle(342, 10, 96, 24);
            _offerOneRect = new Rectangle(412, 101, 178, 288);
            _offerTwoRect = new Rectangle(611, 101, 178, 288);
            _voteHopzoneRect = new Rectangle(34, 332, 150, 56);
            _voteTopL2Rect = new Rectangle(198, 332, 150, 56);
            _newsRect = new Rectangle(34, 94, 320, 190);
            _newsDotRects = new List<Rectangle>();

            Controls.Add(closeButton);
            Controls.Add(minimizeButton);
            Controls.Add(logo);
            Controls.Add(_speedLabel);
            Controls.Add(_countLabel);
            Controls.Add(_updateLabel);
            Controls.Add(_serverStatusBadge);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);

            // Every 35 ms the progress bar animation steps. Until the manifest loads, the whole
            // form is also repainted, which is what makes the DrawLoadingPanel spinners turn.
            _auraTimer = new System.Windows.Forms.Timer();
            _auraTimer.Interval = 35;
            _auraTimer.Tick += delegate
            {
                _progressBar.StepAura();
                if (!_manifestLoaded)
                {
                    Invalidate();
                }
            };
            _auraTimer.Start();

            // Moves to the next news slide every 4.5 s; with 0 or 1 items there is nothing to
            // rotate. Example: with 3 items, index 2 becomes (2 + 1) % 3 = 0.
            _newsTimer = new System.Windows.Forms.Timer();
            _newsTimer.Interval = 4500;
            _newsTimer.Tick += delegate
            {
                if (_config.NewsItems == null || _config.NewsItems.Count < 2)
                {
                    return;
                }

                _newsIndex = (_newsIndex + 1) % _config.NewsItems.Count;
                Invalidate();
            };
            _newsTimer.Start();

            // Checks server reachability every 30 s, in addition to the check on Shown.
            _serverStatusTimer = new System.Windows.Forms.Timer();
            _serverStatusTimer.Interval = 30000;
            _serverStatusTimer.Tick += delegate { BeginServerStatusCheck(); };
            _serverStatusTimer.Start();

            // A press starts a drag unless it lands on a hit region, a move updates hover state,
            // and a click is dispatched to the painted targets.
            MouseDown += DragWindow;
            MouseMove += HandlePointerHover;
            MouseLeave += delegate { ClearPointerHover(); };
            MouseClick += HandleLauncherClick;
            // Both jobs start when the window is first shown, not in the constructor.
            Shown += delegate { BeginUpdate(); };
            Shown += delegate { BeginServerStatusCheck(); };

            // Child controls other than the two window Buttons also send their mouse presses to
            // DragWindow.
            foreach (Control child in Controls)
            {
                if (!(child is Button) && !(child is FooterButton))
                {
                    child.MouseDown += DragWindow;
                }
            }
        }

        /// <summary>
        /// Paints in layers from back to front: the background scaled to cover the form, three
        /// translucent washes, then panels and content. The social tooltip and the window border
        /// come last so they sit on top of everything else. Each Draw helper creates and disposes
        /// its own brushes, pens and fonts on every call.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Quality settings are set on each paint's Graphics; DrawSocialIcon sets them again
            // before drawing icons.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            if (_backgroundImage != null)
            {
                DrawCoverImage(e.Graphics, _backgroundImage, ClientRectangle);
            }
            // Horizontal gradient (angle 0), going from a darker, more opaque left side to a
            // lighter right side.
            using (LinearGradientBrush overlay = new LinearGradientBrush(
                ClientRectangle,
                Color.FromArgb(192, 18, 10, 9),
                Color.FromArgb(128, 60, 28, 18),
                0f))
            {
                e.Graphics.FillRectangle(overlay, ClientRectangle);
            }
            using (SolidBrush warmWash = new SolidBrush(Color.FromArgb(42, 95, 36, 18)))
            {
                e.Graphics.FillRectangle(warmWash, ClientRectangle);
            }
            // The shade fades from fully transparent at y 345 to nearly opaque black at the window
            // bottom (345 + 175 = 520), darkening the footer area.
            using (LinearGradientBrush bottomShade = new LinearGradientBrush(
                new Rectangle(0, 345, Width, 175),
                Color.FromArgb(0, 0, 0, 0),
                Color.FromArgb(222, 4, 5, 7),
                90f))
            {
                e.Graphics.FillRectangle(bottomShade, new Rectangle(0, 345, Width, 175));
            }
            DrawTopNavigation(e.Graphics);
            DrawActionPanel(e.Graphics);
            DrawClientStatusRail(e.Graphics);
            DrawFooterButtons(e.Graphics);
            DrawSectionHeader(e.Graphics, "NEWS", new Rectangle(34, 72, 320, 18));
            DrawSectionHeader(e.Graphics, "OFFERS", new Rectangle(412, 72, 380, 18));
            DrawSectionHeader(e.Graphics, "QUICK ACCESS", new Rectangle(34, 304, 320, 18));
            DrawQuickAccess(e.Graphics);
            DrawOfferCards(e.Graphics);
            DrawSocialIcons(e.Graphics);
            DrawNewsSlider(e.Graphics);
            DrawSocialTooltip(e.Graphics);
            DrawWindowBorder(e.Graphics);
        }

        /// <summary>
        /// Top bar 44 px high with a faint line on its bottom row. Only the slot backgrounds are
        /// painted here; their icons and labels come later from DrawSocialIcons.
        /// </summary>
        private void DrawTopNavigation(Graphics graphics)
        {
            Rectangle toolbarRect = new Rectangle(0, 0, Width, 44);
            using (LinearGradientBrush toolbarBrush = new LinearGradientBrush(
                toolbarRect,
                Color.FromArgb(242, 17, 13, 14),
                Color.FromArgb(218, 30, 19, 17),
                0f))
            {
                graphics.FillRectangle(toolbarBrush, toolbarRect);
            }
            using (Pen bottomLine = new Pen(Color.FromArgb(52, 210, 157, 93), 1))
            {
                graphics.DrawLine(bottomLine, 0, toolbarRect.Bottom - 1, Width, toolbarRect.Bottom - 1);
            }
            DrawNavSlot(graphics, _webIconRect);
            DrawNavSlot(graphics, _discordIconRect);
            DrawNavSlot(graphics, _youtubeIconRect);
        }

        /// <summary>
        /// The slot shape comes from AngledPanel with a 7 px cut and gets a vertical gradient fill
        /// and a thin outline.
        /// </summary>
        private void DrawNavSlot(Graphics graphics, Rectangle rect)
        {
            using (GraphicsPath panel = AngledPanel(rect, 7))
            using (LinearGradientBrush brush = new LinearGradientBrush(
                rect,
                Color.FromArgb(108, 32, 25, 23),
                Color.FromArgb(58, 13, 12, 14),
                90f))
            using (Pen outline = new Pen(Color.FromArgb(46, 202, 155, 106), 1))
            {
                graphics.FillPath(brush, panel);
                graphics.DrawPath(outline, panel);
            }
        }

        /// <summary>
        /// Faint vertical fade behind the progress bar and the count and speed labels.
        /// </summary>
        private void DrawActionPanel(Graphics graphics)
        {
            Rectangle panelRect = new Rectangle(140, 456, 512, 34);
            using (LinearGradientBrush fadeBrush = new LinearGradientBrush(
                panelRect,
                Color.FromArgb(34, 8, 6, 8),
                Color.FromArgb(0, 8, 6, 8),
                90f))
            {
                graphics.FillRectangle(fadeBrush, panelRect);
            }
        }

        private void DrawClientStatusRail(Graphics graphics)
        {
        }

        /// <summary>
        /// Index 0 is update and 1 is play, the same numbering as GetFooterButtonAt and
        /// _hoveredFooterButton.
        /// </summary>
        private void DrawFooterButtons(Graphics graphics)
        {
            DrawFooterButton(graphics, _footerUpdateRect, "UPDATE", _updateButton.Enabled, _hoveredFooterButton == 0);
            DrawFooterButton(graphics, _footerPlayRect, "START GAME", _playButton.Enabled, _hoveredFooterButton == 1);
        }

        /// <summary>
        /// Disabled buttons get grey fills and a weaker border and ignore hover; hover only
        /// lightens the top colour. The border is inset by one pixel so that DrawRectangle's extra
        /// pixel stays inside rect. The upper half gets a white fade as a shine.
        /// </summary>
        private void DrawFooterButton(Graphics graphics, Rectangle rect, string text, bool enabled, bool hovered)
        {
            Color topColor = enabled
                ? (hovered ? Color.FromArgb(248, 190, 94) : Color.FromArgb(236, 174, 84))
                : Color.FromArgb(98, 82, 68);
            Color bottomColor = enabled ? Color.FromArgb(210, 88, 52) : Color.FromArgb(66, 54, 48);
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, topColor, bottomColor, 90f))
            using (Pen border = new Pen(Color.FromArgb(enabled ? 150 : 70, 255, 214, 128), 1))
            {
                graphics.FillRectangle(brush, rect);
                graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            using (LinearGradientBrush shine = new LinearGradientBrush(
                new Rectangle(rect.X + 1, rect.Y + 1, Math.Max(1, rect.Width - 2), rect.Height / 2),
                Color.FromArgb(58, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90f))
            {
                graphics.FillRectangle(shine, rect.X + 1, rect.Y + 1, Math.Max(1, rect.Width - 2), rect.Height / 2);
            }
            using (Font font = new Font("Segoe UI Semibold", 8, FontStyle.Regular))
            {
                TextRenderer.DrawText(
                    graphics,
                    text,
                    font,
                    rect,
                    enabled ? Color.FromArgb(248, 238, 224) : Color.FromArgb(150, 142, 132),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Draws the title, then a rule that starts 16 px past the measured text width and runs to
        /// the right edge, with a small dot at each end. If that start point is not at least 8 px
        /// short of the right edge, only the title is drawn.
        /// </summary>
        private void DrawSectionHeader(Graphics graphics, string text, Rectangle bounds)
        {
            using (Font font = new Font("Segoe UI Semibold", 9, FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(132, 122, 112)))
            using (Pen pen = new Pen(Color.FromArgb(55, 205, 178, 139), 1))
            {
                TextRenderer.DrawText(graphics, text, font, bounds, Color.FromArgb(150, 138, 126), TextFormatFlags.VerticalCenter);
                int lineX = bounds.X + TextRenderer.MeasureText(text, font).Width + 16;
                int y = bounds.Y + bounds.Height / 2;
                if (lineX < bounds.Right - 8)
                {
                    graphics.DrawLine(pen, lineX, y, bounds.Right, y);
                    graphics.FillEllipse(brush, lineX - 4, y - 2, 4, 4);
                    graphics.FillEllipse(brush, bounds.Right - 3, y - 2, 4, 4);
                }
            }
        }

        /// <summary>
        /// Until the manifest loads, a single spinner panel covers both tiles: 314 px from x 34
        /// spans both 150 px tiles and the gap between them.
        /// </summary>
        private void DrawQuickAccess(Graphics graphics)
        {
            if (!_manifestLoaded)
            {
                DrawLoadingPanel(graphics, new Rectangle(34, 332, 314, 56), "Loading links...");
                return;
            }
            // Items come from GetQuickAccessItem, which falls back to built-in defaults when the
            // list is too short.
            QuickAccessItem hopzone = GetQuickAccessItem(0);
            QuickAccessItem topL2 = GetQuickAccessItem(1);
            DrawQuickAccessTile(graphics, _voteHopzoneRect, hopzone.Title, hopzone.Subtitle, Color.FromArgb(218, 166, 86));
            DrawQuickAccessTile(graphics, _voteTopL2Rect, topL2.Title, topL2.Subtitle, Color.FromArgb(142, 186, 210));
        }

        /// <summary>
        /// Tile layout: a soft glow disc behind the check-mark icon on the left, then the title and
        /// subtitle on two 16 px lines starting at x + 58, each cut off with an ellipsis at 84 px.
        /// </summary>
        private void DrawQuickAccessTile(Graphics graphics, Rectangle rect, string line1, string line2, Color accent)
        {
            using (LinearGradientBrush background = new LinearGradientBrush(
                rect,
                Color.FromArgb(50, 14, 16, 20),
                Color.FromArgb(18, 6, 8, 12),
                90f))
            using (Pen outline = new Pen(Color.FromArgb(32, accent), 1))
            {
                graphics.FillRectangle(background, rect);
                graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            using (GraphicsPath glow = new GraphicsPath())
            {
                glow.AddEllipse(rect.X + 18, rect.Y + 15, 28, 28);
                using (PathGradientBrush brush = new PathGradientBrush(glow))
                {
                    brush.CenterColor = Color.FromArgb(55, accent);
                    brush.SurroundColors = new[] { Color.FromArgb(0, accent) };
                    graphics.FillPath(brush, glow);
                }
            }
            DrawQuickAccessIcon(graphics, new Rectangle(rect.X + 24, rect.Y + 17, 24, 24), accent);
            using (Font largeFont = new Font("Segoe UI Semibold", 8, FontStyle.Regular))
            {
                TextRenderer.DrawText(graphics, line1, largeFont, new Rectangle(rect.X + 58, rect.Y + 13, 84, 16), Color.FromArgb(228, 220, 208), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(graphics, line2, largeFont, new Rectangle(rect.X + 58, rect.Y + 28, 84, 16), Color.FromArgb(228, 220, 208), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Fixed 24 px icon: a circle with a check stroke inside, drawn with an off-white pen.
        /// </summary>
        private void DrawQuickAccessIcon(Graphics graphics, Rectangle rect, Color accent)
        {
            using (var pen = new Pen(Color.FromArgb(225, 238, 232, 218), 2F))
            {
                graphics.DrawEllipse(pen, rect.X + 3, rect.Y + 3, 18, 18);
                graphics.DrawLines(pen, new[]
                {
                    new Point(rect.X + 8, rect.Y + 13),
                    new Point(rect.X + 11, rect.Y + 16),
                    new Point(rect.X + 17, rect.Y + 9)
                });
            }
        }

        /// <summary>
        /// Until the manifest loads, a 377 px spinner panel covers both 178 px cards and the gap
        /// between them (x 412 to 789).
        /// </summary>
        private void DrawOfferCards(Graphics graphics)
        {
            if (!_manifestLoaded)
            {
                DrawLoadingPanel(graphics, new Rectangle(412, 101, 377, 288), "Loading manifest...");
                return;
            }
            OfferItem offerOne = GetOfferItem(0);
            OfferItem offerTwo = GetOfferItem(1);
            DrawOfferCard(graphics, _offerOneRect, offerOne.Title, offerOne.Subtitle, offerOne.Discount, offerOne.Label, Color.FromArgb(224, 150, 76));
            DrawOfferCard(graphics, _offerTwoRect, offerTwo.Title, offerTwo.Subtitle, offerTwo.Discount, offerTwo.Label, Color.FromArgb(224, 150, 76));
        }

        /// <summary>
        /// The spinner angle comes from Environment.TickCount, so each repaint shows a 260° arc
        /// turned by elapsed time, one full turn per 1200 ms. Example: TickCount 3900 gives 3900 %
        /// 1200 = 300, which is 300 / 1200 × 360 = 90°. It moves only while something keeps
        /// invalidating the form; the aura timer does this until the manifest loads.
        /// </summary>
        private void DrawLoadingPanel(Graphics graphics, Rectangle rect, string text)
        {
            using (LinearGradientBrush panel = new LinearGradientBrush(
                rect,
                Color.FromArgb(54, 14, 16, 20),
                Color.FromArgb(24, 6, 8, 12),
                90f))
            using (Pen outline = new Pen(Color.FromArgb(32, 160, 140, 116), 1))
            {
                graphics.FillRectangle(panel, rect);
                graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            Point center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2 - 8);
            float angle = (Environment.TickCount % 1200) / 1200f * 360f;
            using (Pen pen = new Pen(Color.FromArgb(210, 224, 166, 86), 2))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                graphics.DrawArc(pen, center.X - 12, center.Y - 12, 24, 24, angle, 260);
            }
            using (Font font = new Font("Segoe UI Semibold", 8, FontStyle.Regular))
            {
                TextRenderer.DrawText(
                    graphics,
                    text,
                    font,
                    new Rectangle(rect.X, center.Y + 18, rect.Width, 20),
                    Color.FromArgb(168, 158, 142),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Card layout from the top: glow disc and chest at y + 78, title at y + 178, subtitle at y
        /// + 199, discount at y + 216 and a tag bar at y + 246. All text is centred and cut with an
        /// ellipsis to the card width minus 36 px (minus 68 px for the tag).
        /// </summary>
        private void DrawOfferCard(Graphics graphics, Rectangle rect, string title, string subtitle, string discount, string tag, Color accent)
        {
            using (LinearGradientBrush panel = new LinearGradientBrush(
                rect,
                Color.FromArgb(86, 18, 20, 24),
                Color.FromArgb(52, 8, 9, 12),
                90f))
            using (Pen outline = new Pen(Color.FromArgb(44, 118, 108, 104), 1))
            {
                graphics.FillRectangle(panel, rect);
                graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
            }
            Rectangle coinRect = new Rectangle(rect.X + 48, rect.Y + 78, 80, 80);
            using (GraphicsPath glow = new GraphicsPath())
            {
                glow.AddEllipse(coinRect);
                using (PathGradientBrush brush = new PathGradientBrush(glow))
                {
                    brush.CenterColor = Color.FromArgb(86, accent);
                    brush.SurroundColors = new[] { Color.FromArgb(0, accent) };
                    graphics.FillPath(brush, glow);
                }
            }
            DrawTreasureChest(graphics, new Rectangle(coinRect.X + 12, coinRect.Y + 14, 56, 50), accent);
            using (Font titleFont = new Font("Segoe UI Semibold", 10, FontStyle.Regular))
            {
                using (Font bodyFont = new Font("Segoe UI", 8, FontStyle.Regular))
                {
                    using (Font tagFont = new Font("Segoe UI Semibold", 8, FontStyle.Regular))
                    {
                        TextRenderer.DrawText(graphics, title, titleFont, new Rectangle(rect.X + 18, rect.Y + 178, rect.Width - 36, 20), Color.FromArgb(235, 228, 216), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(graphics, subtitle, bodyFont, new Rectangle(rect.X + 18, rect.Y + 199, rect.Width - 36, 18), Color.FromArgb(235, 228, 216), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(graphics, discount, bodyFont, new Rectangle(rect.X + 18, rect.Y + 216, rect.Width - 36, 18), Color.FromArgb(218, 204, 184), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        Rectangle tagRect = new Rectangle(rect.X + 34, rect.Y + 246, rect.Width - 68, 27);
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(76, 42, 43, 48)))
                        {
                            graphics.FillRectangle(brush, tagRect);
                        }
                        TextRenderer.DrawText(graphics, tag, tagFont, tagRect, Color.FromArgb(124, 126, 136), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }
        }

        /// <summary>
        /// The chest is a dome-shaped lid over a rectangular body, with a vertical and a horizontal
        /// gold band and a lock block drawn on top.
        /// </summary>
        private void DrawTreasureChest(Graphics graphics, Rectangle rect, Color accent)
        {
            Rectangle lidRect = new Rectangle(rect.X + 4, rect.Y, rect.Width - 8, 20);
            Rectangle bodyRect = new Rectangle(rect.X, rect.Y + 18, rect.Width, 24);
            using (GraphicsPath lid = new GraphicsPath())
            {
                // The arc is the upper half of an ellipse whose centre is 6 px below the lid top
                // (Y − 12 + 36 / 2). AddLine then adds the bottom edge at lid Y + 20, and
                // CloseFigure joins the ends, so the figure is a dome over short vertical sides.
                lid.AddArc(lidRect.X, lidRect.Y - 12, lidRect.Width, lidRect.Height + 16, 180f, 180f);
                lid.AddLine(lidRect.Right, lidRect.Y + lidRect.Height, lidRect.X, lidRect.Y + lidRect.Height);
                lid.CloseFigure();
                using (LinearGradientBrush lidBrush = new LinearGradientBrush(
                    lidRect,
                    Color.FromArgb(230, 184, 42, 40),
                    Color.FromArgb(210, 92, 23, 20),
                    90f))
                using (Pen lidPen = new Pen(Color.FromArgb(235, 231, 172, 70), 2))
                {
                    graphics.FillPath(lidBrush, lid);
                    graphics.DrawPath(lidPen, lid);
                }
            }
            using (LinearGradientBrush bodyBrush = new LinearGradientBrush(
                bodyRect,
                Color.FromArgb(230, 128, 68, 28),
                Color.FromArgb(230, 66, 34, 18),
                90f))
            using (Pen bodyPen = new Pen(Color.FromArgb(235, 231, 172, 70), 2))
            using (SolidBrush goldBrush = new SolidBrush(Color.FromArgb(220, 231, 172, 70)))
            {
                graphics.FillRectangle(bodyBrush, bodyRect);
                graphics.DrawRectangle(bodyPen, bodyRect);
                graphics.FillRectangle(goldBrush, bodyRect.X + bodyRect.Width / 2 - 4, bodyRect.Y, 8, bodyRect.Height);
                graphics.FillRectangle(goldBrush, bodyRect.X, bodyRect.Y + 8, bodyRect.Width, 5);
            }
            using (SolidBrush dotBrush = new SolidBrush(Color.FromArgb(245, 245, 210, 112)))
            {
                graphics.FillRectangle(dotBrush, bodyRect.X + bodyRect.Width / 2 - 5, bodyRect.Y + 10, 10, 11);
            }
        }

        /// <summary>
        /// Parallelogram inside rect: the top edge starts cut px in from the left and the bottom
        /// edge stops cut px short of the right, leaving two slanted sides. The caller disposes the
        /// path.
        /// </summary>
        private static GraphicsPath AngledPanel(Rectangle rect, int cut)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[]
            {
                new Point(rect.Left + cut, rect.Top),
                new Point(rect.Right, rect.Top),
                new Point(rect.Right - cut, rect.Bottom),
                new Point(rect.Left, rect.Bottom)
            });
            return path;
        }

        /// <summary>
        /// Two 1 px frames. Widths minus 1 and minus 3 keep both outlines inside the client area,
        /// because DrawRectangle covers width + 1 pixels.
        /// </summary>
        private void DrawWindowBorder(Graphics graphics)
        {
            using (Pen outerBorder = new Pen(Color.FromArgb(45, 198, 151, 82), 1))
            using (Pen innerBorder = new Pen(Color.FromArgb(22, 255, 255, 255), 1))
            {
                graphics.DrawRectangle(outerBorder, 0, 0, Width - 1, Height - 1);
                graphics.DrawRectangle(innerBorder, 1, 1, Width - 3, Height - 3);
            }
        }

        /// <summary>
        /// The highlighted slot is taken from _hoveredSocialIcon, which HandlePointerHover sets.
        /// </summary>
        private void DrawSocialIcons(Graphics graphics)
        {
            DrawSocialIcon(graphics, _webIconRect, _webIcon, _hoveredSocialIcon == SocialIconKind.Web);
            DrawSocialIcon(graphics, _discordIconRect, _discordIcon, _hoveredSocialIcon == SocialIconKind.Discord);
            DrawSocialIcon(graphics, _youtubeIconRect, _youtubeIcon, _hoveredSocialIcon == SocialIconKind.YouTube);
        }

        /// <summary>
        /// A hovered slot gets a radial glow over its whole bounds; when the image is missing, only
        /// that glow is drawn.
        /// </summary>
        private void DrawSocialIcon(Graphics graphics, Rectangle bounds, Image icon, bool hovered)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            if (hovered)
            {
                using (GraphicsPath glow = new GraphicsPath())
                {
                    glow.AddEllipse(bounds);
                    using (PathGradientBrush brush = new PathGradientBrush(glow))
                    {
                        brush.CenterColor = Color.FromArgb(55, 255, 185, 78);
                        brush.SurroundColors = new[] { Color.FromArgb(0, 255, 185, 78) };
                        graphics.FillPath(brush, glow);
                    }
                }
            }
            if (icon == null)
            {
                return;
            }
            // All three nav rectangles (92 or 96 px wide, 24 px high) pass this test, so they take
            // the compact path: a 15 px icon 13 px in from the left and label text from x + 34.
            // Example for the web slot (144, 10, 92, 24): iconY = 10 + (24 − 15) / 2 = 14. The
            // centred 38 or 40 px icon applies only to other bounds.
            bool compactButton = bounds.Width > 55 && bounds.Height <= 28;
            int iconSize = compactButton ? 15 : (hovered ? 40 : 38);
            int iconX = compactButton ? bounds.X + 13 : bounds.X + (bounds.Width - iconSize) / 2;
            int iconY = bounds.Y + (bounds.Height - iconSize) / 2;
            Rectangle target = new Rectangle(iconX, iconY, iconSize, iconSize);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                ColorMatrix matrix = new ColorMatrix();
                // Matrix33 scales alpha, so unhovered icons are drawn at 92% opacity and hovered
                // ones fully opaque.
                matrix.Matrix33 = hovered ? 1f : 0.92f;
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                graphics.DrawImage(
                    icon,
                    target,
                    0,
                    0,
                    icon.Width,
                    icon.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
            if (compactButton)
            {
                // The label is picked by comparing bounds with the stored rectangles; any other
                // bounds fall through to YOUTUBE.
                string label = _webIconRect.Equals(bounds) ? "WEBSITE" : _discordIconRect.Equals(bounds) ? "DISCORD" : "YOUTUBE";
                using (Font font = new Font("Segoe UI Semibold", 7, FontStyle.Regular))
                {
                    TextRenderer.DrawText(graphics, label, font, new Rectangle(bounds.X + 34, bounds.Y, bounds.Width - 40, bounds.Height), Color.FromArgb(226, 218, 206), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Shows the current item: the title in a 58 px band, the subtitle word-wrapped in 72 px
        /// below it, and tag and READ MORE boxes along the bottom 40 px. If a replacement list is
        /// shorter and leaves the index out of range, the index goes back to 0. Dot hit boxes are
        /// cleared while loading so that hidden dots cannot be clicked.
        /// </summary>
        private void DrawNewsSlider(Graphics graphics)
        {
            if (!_manifestLoaded)
            {
                DrawLoadingPanel(graphics, _newsRect, "Loading news...");
                _newsDotRects.Clear();
                return;
            }
            if (_config.NewsItems == null || _config.NewsItems.Count == 0)
            {
                return;
            }
            if (_newsIndex >= _config.NewsItems.Count)
            {
                _newsIndex = 0;
            }
            NewsItem item = _config.NewsItems[_newsIndex];
            Rectangle tagRect = new Rectangle(_newsRect.X, _newsRect.Bottom - 40, 88, 26);
            Rectangle readMoreButton = new Rectangle(_newsRect.X + 92, _newsRect.Bottom - 40, 84, 26);
            // A blank tag is shown as NEWS; any other tag is uppercased.
            string tag = string.IsNullOrWhiteSpace(item.Tag) ? "NEWS" : item.Tag.ToUpperInvariant();
            using (Font tagFont = new Font("Segoe UI Semibold", 7, FontStyle.Regular))
            using (Font titleFont = new Font("Segoe UI Semibold", 20, FontStyle.Regular))
            using (Font bodyFont = new Font("Segoe UI Semibold", 9, FontStyle.Regular))
            using (Font buttonFont = new Font("Segoe UI Semibold", 7, FontStyle.Regular))
            {
                Rectangle titleRect = new Rectangle(_newsRect.X, _newsRect.Y, _newsRect.Width, 58);
                TextRenderer.DrawText(graphics, item.Title ?? "", titleFont, titleRect, Color.FromArgb(232, 224, 210), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Rectangle bodyRect = new Rectangle(_newsRect.X, _newsRect.Y + 68, _newsRect.Width, 72);
                TextRenderer.DrawText(graphics, item.Subtitle ?? "", bodyFont, bodyRect, Color.FromArgb(154, 148, 140), TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
                using (SolidBrush tagBrush = new SolidBrush(Color.FromArgb(80, 16, 21, 28)))
                using (SolidBrush readMoreButtonBrush = new SolidBrush(Color.FromArgb(65, 16, 21, 28)))
                {
                    graphics.FillRectangle(tagBrush, tagRect);
                    graphics.FillRectangle(readMoreButtonBrush, readMoreButton);
                }
                TextRenderer.DrawText(graphics, tag, tagFont, tagRect, Color.FromArgb(150, 142, 132), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(graphics, "READ MORE", buttonFont, readMoreButton, Color.FromArgb(162, 151, 138), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            DrawNewsDots(graphics);
        }

        /// <summary>
        /// Dots run left to right from the news area's left edge, 62 px above its bottom, 18 px
        /// apart (dotSize + dotGap): x offsets 0, 18 and 36 for three items. Each hit box is the
        /// dot grown by 7 px on every side (22×22), so neighbouring boxes overlap by 4 px, and
        /// GetNewsDotAt, which scans from index 0, gives the overlap to the lower index. The
        /// selected dot uses its palette accent and the others a fixed grey.
        /// </summary>
        private void DrawNewsDots(Graphics graphics)
        {
            int count = _config.NewsItems == null ? 0 : _config.NewsItems.Count;
            if (count < 2)
            {
                _newsDotRects.Clear();
                return;
            }
            int dotSize = 8;
            int dotGap = 10;
            int x = _newsRect.X;
            int y = _newsRect.Bottom - 62;
            _newsDotRects.Clear();
            for (int i = 0; i < count; i++)
            {
                bool selected = i == _newsIndex;
                Rectangle dot = new Rectangle(x + (dotSize + dotGap) * i, y, dotSize, dotSize);
                _newsDotRects.Add(InflateRect(dot, 7, 7));
                Color dotColor = GetNewsPalette(i).Accent;
                using (SolidBrush brush = new SolidBrush(selected ? WithAlpha(dotColor, 220) : Color.FromArgb(100, 205, 198, 186)))
                {
                    graphics.FillEllipse(brush, dot);
                }
            }
        }

        /// <summary>
        /// Palettes are chosen in a cycle: index 7 gives 7 % 5 = 2. Math.Abs keeps negative input
        /// in range. Only Accent is read in this file.
        /// </summary>
        private static NewsCardPalette GetNewsPalette(int index)
        {
            NewsCardPalette[] palettes =
            {
                new NewsCardPalette(Color.FromArgb(54, 29, 25), Color.FromArgb(18, 15, 15), Color.FromArgb(218, 155, 86)),
                new NewsCardPalette(Color.FromArgb(26, 43, 50), Color.FromArgb(10, 16, 20), Color.FromArgb(104, 188, 205)),
                new NewsCardPalette(Color.FromArgb(36, 44, 30), Color.FromArgb(13, 17, 13), Color.FromArgb(150, 190, 104)),
                new NewsCardPalette(Color.FromArgb(46, 35, 54), Color.FromArgb(16, 13, 20), Color.FromArgb(183, 143, 210)),
                new NewsCardPalette(Color.FromArgb(48, 39, 29), Color.FromArgb(17, 14, 12), Color.FromArgb(206, 176, 112))
            };
            return palettes[Math.Abs(index) % palettes.Length];
        }

        private static Color WithAlpha(Color color, int alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// The tooltip is centred under the hovered slot, 6 px below it, sized to the measured
        /// label plus 18 px of padding, with 5 px rounded corners. Any value other than Web or
        /// Discord is treated as YouTube.
        /// </summary>
        private void DrawSocialTooltip(Graphics graphics)
        {
            if (!_hoveredSocialIcon.HasValue)
            {
                return;
            }
            string label;
            Rectangle anchor;
            if (_hoveredSocialIcon.Value == SocialIconKind.Web)
            {
                label = "Web";
                anchor = _webIconRect;
            }
            else if (_hoveredSocialIcon.Value == SocialIconKind.Discord)
            {
                label = "Discord";
                anchor = _discordIconRect;
            }
            else
            {
                label = "YouTube";
                anchor = _youtubeIconRect;
            }
            using (Font font = new Font("Segoe UI Semibold", 8, FontStyle.Regular))
            {
                Size textSize = TextRenderer.MeasureText(label, font);
                int width = textSize.Width + 18;
                int height = 24;
                int x = anchor.X + (anchor.Width - width) / 2;
                int y = anchor.Bottom + 6;
                Rectangle tip = new Rectangle(x, y, width, height);
                using (GraphicsPath path = RoundedRect(tip, 5))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(210, 9, 10, 14)))
                using (Pen outline = new Pen(Color.FromArgb(145, 255, 190, 92), 1))
                {
                    graphics.FillPath(fill, path);
                    graphics.DrawPath(outline, path);
                }
                TextRenderer.DrawText(graphics, label, font, tip, Color.FromArgb(238, 232, 218), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Runs every hit test at the pointer and repaints only when at least one hover result
        /// changed, so moving over empty space causes no redraw. News counts as hovered only for an
        /// item with a URL or for a dot. Offers and votes count only after the manifest loads, and
        /// disabled footer buttons never count.
        /// </summary>
        private void HandlePointerHover(object sender, MouseEventArgs e)
        {
            SocialIconKind? hoveredIcon = GetSocialIconAt(e.Location);
            bool hoveredNews = GetNewsItemAt(e.Location) != null || GetNewsDotAt(e.Location) >= 0;
            bool hoveredOffer = GetOfferAt(e.Location) >= 0;
            int hoveredVote = GetVoteAt(e.Location);
            int hoveredFooterButton = GetFooterButtonAt(e.Location);
            if (_hoveredSocialIcon != hoveredIcon || _hoveredNews != hoveredNews || _hoveredOffer != hoveredOffer || _hoveredVote != hoveredVote || _hoveredFooterButton != hoveredFooterButton)
            {
                _hoveredSocialIcon = hoveredIcon;
                _hoveredNews = hoveredNews;
                _hoveredOffer = hoveredOffer;
                _hoveredVote = hoveredVote;
                _hoveredFooterButton = hoveredFooterButton;
                // Any clickable target under the pointer switches the cursor to a hand.
                Cursor = (hoveredIcon.HasValue || hoveredNews || hoveredOffer || hoveredVote >= 0 || hoveredFooterButton >= 0)
                    ? Cursors.Hand
                    : Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>
        /// Called on MouseLeave. It resets hover state and repaints only if something was hovered.
        /// </summary>
        private void ClearPointerHover()
        {
            if (_hoveredSocialIcon.HasValue || _hoveredNews || _hoveredOffer || _hoveredVote >= 0 || _hoveredFooterButton >= 0)
            {
                _hoveredSocialIcon = null;
                _hoveredNews = false;
                _hoveredOffer = false;
                _hoveredVote = -1;
                _hoveredFooterButton = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>
        /// Keeps only non-null items with a non-blank title. A null or all-invalid list leaves the
        /// current items in place; otherwise the list replaces _config.NewsItems and the slider
        /// restarts at the first item.
        /// </summary>
        private void ApplyNewsItems(List<NewsItem> items)
        {
            if (items == null)
            {
                return;
            }
            var valid = new List<NewsItem>();
            foreach (NewsItem item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Title))
                {
                    continue;
                }
                valid.Add(item);
            }
            if (valid.Count == 0)
            {
                return;
            }
            _config.NewsItems = valid;
            _newsIndex = 0;
            _newsDotRects.Clear();
            Invalidate();
        }

        /// <summary>
        /// Same filtering as ApplyNewsItems. There is no index to reset, because offers are read by
        /// position through GetOfferItem.
        /// </summary>
        private void ApplyOfferItems(List<OfferItem> items)
        {
            if (items == null)
            {
                return;
            }
            var valid = new List<OfferItem>();
            foreach (OfferItem item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Title))
                {
                    continue;
                }
                valid.Add(item);
            }
            if (valid.Count == 0)
            {
                return;
            }
            _config.Offers = valid;
            Invalidate();
        }

        /// <summary>
        /// Same filtering as ApplyNewsItems. The two tiles read positions 0 and 1 through
        /// GetQuickAccessItem.
        /// </summary>
        private void ApplyQuickAccessItems(List<QuickAccessItem> items)
        {
            if (items == null)
            {
                return;
            }
            var valid = new List<QuickAccessItem>();
            foreach (QuickAccessItem item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Title))
                {
                    continue;
                }
                valid.Add(item);
            }
            if (valid.Count == 0)
            {
                return;
            }
            _config.QuickAccess = valid;
            Invalidate();
        }

        /// <summary>
        /// Any non-null info marks the manifest as loaded, which turns the spinners into content
        /// and enables the offer, vote and news hit tests. A blank UpdateLabel keeps the current
        /// label text.
        /// </summary>
        private void ApplyManifestInfo(ManifestInfo info)
        {
            if (info == null)
            {
                return;
            }
            _manifestLoaded = true;
            if (!string.IsNullOrWhiteSpace(info.UpdateLabel))
            {
                _updateLabel.Text = info.UpdateLabel.Trim();
            }
            Invalidate();
        }

        /// <summary>
        /// Runs the TCP probe on a BackgroundWorker. RunWorkerCompleted runs on the UI thread,
        /// where the flag is cleared and the badge updated. An exception in the probe arrives as
        /// e.Error and shows as offline, and so does a result that is not a bool.
        /// </summary>
        private void BeginServerStatusCheck()
        {
            if (_checkingServerStatus)
            {
                return;
            }
            _checkingServerStatus = true;
            var worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // Runs on a pool thread and only reads the configured host and port.
                e.Result = IsTcpPortOpen(_config.GameServerHost, _config.GameServerPort, 1600);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                _checkingServerStatus = false;
                bool online = e.Error == null && e.Result is bool && (bool)e.Result;
                _serverStatusBadge.SetStatus(online);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// A port counts as open if a TCP connect finishes within timeoutMs (1600 ms from the
        /// caller). A blank host or a non-positive port returns false without touching the network.
        /// On timeout, the client is disposed with the connect still pending and false is returned.
        /// If the connect fails within the wait, EndConnect throws, and the caller's worker reports
        /// this as offline.
        /// </summary>
        private static bool IsTcpPortOpen(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                return false;
            }
            using (var client = new TcpClient())
            {
                IAsyncResult result = client.BeginConnect(host, port, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                if (!success)
                {
                    return false;
                }
                client.EndConnect(result);
                return true;
            }
        }

        /// <summary>
        /// The order of checks decides overlaps: footer buttons, offer cards, vote tiles, news
        /// dots, nav slots, then the news area. Dots come before the news area because their hit
        /// boxes lie inside _newsRect (around y 222, inside 94–284), so clicking a dot selects a
        /// slide instead of opening its URL.
        /// </summary>
        private void HandleLauncherClick(object sender, MouseEventArgs e)
        {
            int hoveredFooterButton = GetFooterButtonAt(e.Location);
            if (hoveredFooterButton == 0)
            {
                if (_updateButton.Enabled)
                {
                    BeginUpdate();
                }
                return;
            }
            if (hoveredFooterButton == 1)
            {
                if (_playButton.Enabled)
                {
                    LaunchGame();
                }
                return;
            }
            if (GetOfferAt(e.Location) >= 0)
            {
                // GetOfferAt is called again to pick the item. An offer whose URL is blank or not
                // http(s) does nothing in OpenUrl.
                OfferItem offer = GetOfferItem(GetOfferAt(e.Location));
                OpenUrl(offer.Url);
                return;
            }
            int hoveredVote = GetVoteAt(e.Location);
            if (hoveredVote == 0)
            {
                OpenUrl(GetQuickAccessItem(0).Url);
                return;
            }
            if (hoveredVote == 1)
            {
                OpenUrl(GetQuickAccessItem(1).Url);
                return;
            }
            int newsDotIndex = GetNewsDotAt(e.Location);
            if (newsDotIndex >= 0)
            {
                _newsIndex = newsDotIndex;
                Invalidate();
                return;
            }
            SocialIconKind? clickedIcon = GetSocialIconAt(e.Location);
            if (!clickedIcon.HasValue)
            {
                // Outside every nav slot, a click opens the current news item only when it has a
                // URL; anywhere else it does nothing.
                NewsItem clickedNews = GetNewsItemAt(e.Location);
                if (clickedNews != null)
                {
                    OpenUrl(clickedNews.Url);
                }
                return;
            }
            if (clickedIcon.Value == SocialIconKind.Web)
            {
                OpenUrl(_config.WebUrl);
            }
            else if (clickedIcon.Value == SocialIconKind.Discord)
            {
                OpenUrl(_config.DiscordUrl);
            }
            else if (clickedIcon.Value == SocialIconKind.YouTube)
            {
                OpenUrl(_config.YouTubeUrl);
            }
        }

        /// <summary>
        /// Returns 0 for update and 1 for play, but only while that button is enabled, so during an
        /// update neither hover nor click sees them.
        /// </summary>
        private int GetFooterButtonAt(Point point)
        {
            if (_updateButton.Enabled && _footerUpdateRect.Contains(point))
            {
                return 0;
            }
            if (_playButton.Enabled && _footerPlayRect.Contains(point))
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Offer hit testing stays off until the manifest loads, matching the spinner drawn there.
        /// </summary>
        private int GetOfferAt(Point point)
        {
            if (!_manifestLoaded)
            {
                return -1;
            }
            if (_offerOneRect.Contains(point))
            {
                return 0;
            }
            if (_offerTwoRect.Contains(point))
            {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Uses the configured list only if it has an element at index; otherwise it uses the whole
        /// default list. So a one-item list shows the configured first offer and the default second
        /// one. The clamp guards an index past the end of the chosen list. A fresh default config
        /// is built on each call, which means on every paint.
        /// </summary>
        private OfferItem GetOfferItem(int index)
        {
            var defaults = LauncherConfig.Default();
            List<OfferItem> items = _config.Offers != null && _config.Offers.Count > index
                ? _config.Offers
                : defaults.Offers;
            return items[Math.Max(0, Math.Min(index, items.Count - 1))];
        }

        /// <summary>
        /// Same fallback as GetOfferItem. With two or more configured items, both tiles come from
        /// the config; with one, tile 1 uses the built-in second item.
        /// </summary>
        private QuickAccessItem GetQuickAccessItem(int index)
        {
            var defaults = LauncherConfig.Default();
            List<QuickAccessItem> items = _config.QuickAccess != null && _config.QuickAccess.Count > index
                ? _config.QuickAccess
                : defaults.QuickAccess;
            return items[Math.Max(0, Math.Min(index, items.Count - 1))];
        }

        private int GetVoteAt(Point point)
        {
            if (!_manifestLoaded)
            {
                return -1;
            }
            if (_voteHopzoneRect.Contains(point))
            {
                return 0;
            }
            if (_voteTopL2Rect.Contains(point))
            {
                return 1;
            }
            return -1;
        }

        private SocialIconKind? GetSocialIconAt(Point point)
        {
            if (_webIconRect.Contains(point))
            {
                return SocialIconKind.Web;
            }
            if (_discordIconRect.Contains(point))
            {
                return SocialIconKind.Discord;
            }
            if (_youtubeIconRect.Contains(point))
            {
                return SocialIconKind.YouTube;
            }
            return null;
        }

        /// <summary>
        /// Returns the current slide only if the point is inside the news area, the manifest has
        /// loaded and the item has a non-blank URL. Both the cursor and click handling depend on
        /// the result. It also resets an out-of-range index, so a hover alone can change
        /// _newsIndex.
        /// </summary>
        private NewsItem GetNewsItemAt(Point point)
        {
            if (!_manifestLoaded)
            {
                return null;
            }
            if (_config.NewsItems == null || _config.NewsItems.Count == 0 || !_newsRect.Contains(point))
            {
                return null;
            }
            if (_newsIndex >= _config.NewsItems.Count)
            {
                _newsIndex = 0;
            }
            NewsItem item = _config.NewsItems[_newsIndex];
            return string.IsNullOrWhiteSpace(item.Url) ? null : item;
        }

        /// <summary>
        /// The first dot box that contains the point wins, which matters where the grown boxes
        /// overlap.
        /// </summary>
        private int GetNewsDotAt(Point point)
        {
            if (_newsDotRects == null)
            {
                return -1;
            }
            for (int i = 0; i < _newsDotRects.Count; i++)
            {
                if (_newsDotRects[i].Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rectangle is a struct, so Inflate changes the parameter copy and the caller's value is
        /// left as it was.
        /// </summary>
        private static Rectangle InflateRect(Rectangle rect, int x, int y)
        {
            rect.Inflate(x, y);
            return rect;
        }

        private static GraphicsPath RectPath(Rectangle rect)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddRectangle(rect);
            return path;
        }

        /// <summary>
        /// Each corner is a quarter arc in a square with side 2·radius, going clockwise from the
        /// top-left; the path joins the arcs with straight edges. The caller disposes the path.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Releases the timers and the images held in fields before the base class disposes the
        /// form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_auraTimer != null)
                {
                    _auraTimer.Dispose();
                }
                if (_newsTimer != null)
                {
                    _newsTimer.Dispose();
                }
                if (_serverStatusTimer != null)
                {
                    _serverStatusTimer.Dispose();
                }
                if (_backgroundImage != null)
                {
                    _backgroundImage.Dispose();
                }
                if (_webIcon != null)
                {
                    _webIcon.Dispose();
                }
                if (_discordIcon != null)
                {
                    _discordIcon.Dispose();
                }
                if (_youtubeIcon != null)
                {
                    _youtubeIcon.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The single entry point for updates, called on Shown and from the update footer button.
        /// It marks the launcher busy and disables both footer buttons until the worker completes.
        /// ProgressChanged tells manifest data apart from progress text by the runtime type of
        /// UserState: typed lists and ManifestInfo go to the Apply methods, and anything else is a
        /// percentage plus an optional status string.
        /// </summary>
        private void BeginUpdate()
        {
            if (_isBusy)
            {
                return;
            }

            _isBusy = true;
            _playButton.Enabled = false;
            _updateButton.Enabled = false;

            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += delegate { UpdateFiles(worker); };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                if (e.UserState is List<NewsItem>)
                {
                    ApplyNewsItems((List<NewsItem>)e.UserState);
                }
                else if (e.UserState is List<OfferItem>)
                {
                    ApplyOfferItems((List<OfferItem>)e.UserState);
                }
                else if (e.UserState is List<QuickAccessItem>)
                {
                    ApplyQuickAccessItems((List<QuickAccessItem>)e.UserState);
                }
                else if (e.UserState is ManifestInfo)
                {
                    ApplyManifestInfo((ManifestInfo)e.UserState);
                }
                else
                {
                    SetProgress(e.ProgressPercentage);
                    if (e.UserState != null)
                    {
                        _statusLabel.Text = e.UserState.ToString();
                    }
                }
            };
            // Runs on the UI thread whether UpdateFiles returned or threw. Success leaves the bar
            // at 100 with a fixed message; failure drops it to 0 and shows the text from
            // FormatUpdateError. Either way the buttons are enabled again.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                _isBusy = false;
                _playButton.Enabled = true;
                _updateButton.Enabled = true;
                _speedLabel.Text = "";
                _countLabel.Text = "";
                SetProgress(e.Error == null ? 100 : 0);
                _statusLabel.Text = e.Error == null ? "All files are up to date" : FormatUpdateError(e.Error);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread, so it reaches the UI only through ReportProgress or
        /// BeginInvoke. Steps: fetch and parse the manifest, report display data, check every file
        /// (0–20% of the bar), save the verify cache, then download stale files one at a time on a
        /// fresh 0–100 scale. Any exception ends the update and is shown by RunWorkerCompleted.
        /// </summary>
        private void UpdateFiles(BackgroundWorker worker)
        {
            worker.ReportProgress(0, "Checking updates...");
            Manifest manifest;
            // The manifest is fetched as one string with a fixed User-Agent and parsed into
            // Manifest. The client is disposed right after.
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", "LanleRaLauncher/1.0");
                manifest = new JavaScriptSerializer().Deserialize<Manifest>(client.DownloadString(_config.ManifestUrl));
            }

            // A manifest without a Files list is rejected even if it carries news or offers, so
            // none of its display data is applied.
            if (manifest == null || manifest.Files == null)
            {
                throw new InvalidOperationException("Invalid manifest");
            }

            // ManifestInfo is sent first, and it is what sets _manifestLoaded on the UI thread.
            // Null or empty lists are not sent at all.
            worker.ReportProgress(0, new ManifestInfo { UpdateLabel = manifest.UpdateLabel });
            if (manifest.NewsItems != null && manifest.NewsItems.Count > 0)
            {
                worker.ReportProgress(0, manifest.NewsItems);
            }
            if (manifest.Offers != null && manifest.Offers.Count > 0)
            {
                worker.ReportProgress(0, manifest.Offers);
            }
            if (manifest.QuickAccess != null && manifest.QuickAccess.Count > 0)
            {
                worker.ReportProgress(0, manifest.QuickAccess);
            }

            // A blank manifest BaseUrl falls back to the configured one. It is used only for files
            // that have no Url of their own.
            string baseUrl = string.IsNullOrWhiteSpace(manifest.BaseUrl) ? _config.BaseUrl : manifest.BaseUrl;
            var filesToUpdate = new List<ManifestFile>();
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                ManifestFile file = manifest.Files[i];
                // Entries without a path are skipped here, so they are never downloaded either.
                if (file == null || string.IsNullOrWhiteSpace(file.Path))
                {
                    continue;
                }
                // The check phase maps file i of N into 0–20%: i = 5 of 10 gives 5 / 10 × 20 = 10.
                // Math.Max guards against N = 0, though the loop does not run in that case.
                worker.ReportProgress((int)(i / (double)Math.Max(1, manifest.Files.Count) * 20), "Checking " + NormalizePath(file.Path));
                if (!IsFileCurrent(file))
                {
                    filesToUpdate.Add(file);
                }
            }
            // Saved after checking so that newly hashed files are remembered even if a later
            // download fails.
            SaveVerifyCache();

            // Nothing is stale: report 100 and return, and the completed handler shows its
            // up-to-date message.
            if (filesToUpdate.Count == 0)
            {
                worker.ReportProgress(100, "All files are already updated");
                return;
            }

            // Each file is fetched to localPath + .download and replaces the real file only after
            // its hash checks out.
            for (int i = 0; i < filesToUpdate.Count; i++)
            {
                ManifestFile file = filesToUpdate[i];
                string relative = NormalizePath(file.Path);
                string fileUrl = string.IsNullOrWhiteSpace(file.Url)
                    ? CombineUrl(baseUrl, relative.Replace("\\", "/"))
                    : file.Url;
                string localPath = LocalPath(relative);
                string tempPath = localPath + ".download";

                // Creates any missing parent folders for nested paths before the temp file is
                // written.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                // Handles a temp file left from an earlier run. If it already has the full size
                // and the expected hash, it is moved into place without downloading. If it is at
                // least that long but wrong, it is deleted. If it is shorter, it stays and
                // DownloadFileResumable continues from its length. A manifest size of 0 skips this
                // block, so any temp file is simply resumed.
                if (File.Exists(tempPath) && file.Size > 0)
                {
                    long tempLength = new FileInfo(tempPath).Length;
                    if (tempLength == file.Size && HashMatches(tempPath, file.Md5))
                    {
                        MoveDownloadedFile(tempPath, localPath, file);
                        // A recovered temp file counts toward progress just like a downloaded one.
                        worker.ReportProgress((int)((i + 1) / (double)filesToUpdate.Count * 100), "Updated " + relative);
                        continue;
                    }
                    if (tempLength >= file.Size)
                    {
                        SafeDelete(tempPath);
                    }
                }
                DownloadFileResumable(fileUrl, tempPath, file.Size, worker, i, filesToUpdate.Count, relative);

                // A blank Md5 always passes. On a mismatch, the temp file is deleted so the next
                // run does not resume from bad data, and the whole update stops.
                if (!HashMatches(tempPath, file.Md5))
                {
                    SafeDelete(tempPath);
                    throw new InvalidOperationException("Hash mismatch: " + relative);
                }
                // Checks for exclusive access before MoveDownloadedFile deletes the old file, so a
                // file held open by another process is reported as locked.
                EnsureFileCanBeUpdated(localPath, relative);
                MoveDownloadedFile(tempPath, localPath, file);
                worker.ReportProgress((int)((i + 1) / (double)filesToUpdate.Count * 100), "Updated " + relative);
            }
            SaveVerifyCache();
        }

        /// <summary>
        /// Any read or parse failure empties the cache, which only means every file gets hashed
        /// again. Entries with blank paths are skipped, and a later entry for the same key
        /// overwrites an earlier one.
        /// </summary>
        private void LoadVerifyCache()
        {
            if (!File.Exists(_verifyCachePath))
            {
                return;
            }
            try
            {
                string raw = File.ReadAllText(_verifyCachePath, Encoding.UTF8);
                VerifyCacheDocument doc = new JavaScriptSerializer().Deserialize<VerifyCacheDocument>(raw);
                if (doc == null || doc.Files == null)
                {
                    return;
                }
                foreach (VerifyCacheEntry entry in doc.Files)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Path))
                    {
                        continue;
                    }
                    _verifyCache[NormalizeCacheKey(entry.Path)] = entry;
                }
            }
            catch
            {
                _verifyCache.Clear();
            }
        }

        /// <summary>
        /// Writes every cache entry as one JSON document. A failed write only means a rehash on the
        /// next check.
        /// </summary>
        private void SaveVerifyCache()
        {
            try
            {
                var doc = new VerifyCacheDocument();
                doc.Files = new List<VerifyCacheEntry>(_verifyCache.Values);
                string json = new JavaScriptSerializer().Serialize(doc);
                File.WriteAllText(_verifyCachePath, json, Encoding.UTF8);
            }
            catch
            {
                // cache is optional
            }
        }

        /// <summary>
        /// Decides whether a local file can stay. A missing file is stale. A manifest size above 0
        /// with a different length is stale without hashing. A cache hit needs a non-blank manifest
        /// hash, the same size, the same last-write ticks and the same stored hash; otherwise the
        /// file is hashed, and a match is cached. With a blank manifest hash, HashMatches returns
        /// true, so only the size check applies and nothing is cached.
        /// </summary>
        private bool IsFileCurrent(ManifestFile file)
        {
            string relative = NormalizePath(file.Path);
            string localPath = LocalPath(relative);
            if (!File.Exists(localPath))
            {
                return false;
            }
            var info = new FileInfo(localPath);
            if (file.Size > 0 && info.Length != file.Size)
            {
                return false;
            }
            string md5 = NormalizeMd5(file.Md5);
            string cacheKey = NormalizeCacheKey(relative);
            VerifyCacheEntry cached;
            if (!string.IsNullOrWhiteSpace(md5)
                && _verifyCache.TryGetValue(cacheKey, out cached)
                && cached.Size == info.Length
                && cached.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                && string.Equals(NormalizeMd5(cached.Md5), md5, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                if (HashMatches(localPath, file.Md5, relative))
                {
                    UpdateVerifyCache(relative, file, info);
                    return true;
                }
            }
            catch (FileLockedForUpdateException)
            {
                // A file that cannot be opened for hashing is accepted if its length equals a
                // known manifest size; when the size is 0, it is treated as stale.
                return file.Size > 0 && info.Length == file.Size;
            }
            return false;
        }

        /// <summary>
        /// Entries are written only for files with a manifest hash. They store the length and UTC
        /// write time seen now, so a later change to either forces a rehash.
        /// </summary>
        private void UpdateVerifyCache(string relative, ManifestFile file, FileInfo info)
        {
            if (string.IsNullOrWhiteSpace(file.Md5))
            {
                return;
            }
            _verifyCache[NormalizeCacheKey(relative)] = new VerifyCacheEntry
            {
                Path = NormalizePath(relative),
                Md5 = NormalizeMd5(file.Md5),
                Size = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
            };
        }

        /// <summary>
        /// Deletes the old file, then renames the temp file into its place. IO and access errors in
        /// either step surface as FileLockedForUpdateException. The cache entry is then refreshed
        /// from the moved file, so the next check needs no hashing.
        /// </summary>
        private void MoveDownloadedFile(string tempPath, string localPath, ManifestFile file)
        {
            string relative = NormalizePath(file.Path);
            try
            {
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                File.Move(tempPath, localPath);
            }
            catch (IOException ex)
            {
                throw new FileLockedForUpdateException(relative, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new FileLockedForUpdateException(relative, ex);
            }
            UpdateVerifyCache(relative, file, new FileInfo(localPath));
        }

        /// <summary>
        /// Opening with FileShare.None fails while any other handle is open; the handle is closed
        /// straight away. A missing target passes.
        /// </summary>
        private void EnsureFileCanBeUpdated(string path, string relative)
        {
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException ex)
            {
                throw new FileLockedForUpdateException(relative, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new FileLockedForUpdateException(relative, ex);
            }
        }

        /// <summary>
        /// Downloads url into tempPath, appending from the existing length with a Range request
        /// when a partial file exists. If a resumed request gets any status other than 206 Partial
        /// Content, the partial file is deleted and the loop starts over from zero. Each chunk
        /// posts a UI update; overall progress is (index + file fraction) / totalFiles. Example:
        /// file index 1 of 4 at 50% gives (1 + 0.5) / 4 × 100 = 37.
        /// </summary>
        private void DownloadFileResumable(string url, string tempPath, long expectedSize, BackgroundWorker worker, int index, int totalFiles, string relative)
        {
            long existingLength = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;
            bool resume = existingLength > 0;
            bool retriedFromScratch = false;
            while (true)
            {
                // Speed state is reset on the UI thread. BeginInvoke runs queued calls in order,
                // so this runs before any updateUi queued later.
                Action resetSpeed = delegate
                {
                    _downloadWatch = Stopwatch.StartNew();
                    _speedLastBytes = 0;
                    _smoothedSpeedBytesPerSecond = 0;
                };
                BeginInvoke(resetSpeed);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "LanleRaLauncher/1.0";
                // The response timeout and each stream read or write timeout are 30 s.
                request.ReadWriteTimeout = 30000;
                request.Timeout = 30000;
                if (resume)
                {
                    request.AddRange(existingLength);
                }
                // GetResponse throws WebException for error statuses such as 404, and that ends
                // the whole update.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (resume && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        if (retriedFromScratch)
                        {
                            throw new InvalidOperationException("Server does not support resume: " + relative);
                        }
                        response.Close();
                        SafeDelete(tempPath);
                        existingLength = 0;
                        resume = false;
                        retriedFromScratch = true;
                        continue;
                    }
                    // When resuming, Append keeps the bytes already on disk; a fresh download uses
                    // Create, which truncates.
                    using (Stream stream = response.GetResponseStream())
                    using (FileStream file = new FileStream(tempPath, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Reads in 256 KB blocks, and every successful read posts one UI update.
                        byte[] buffer = new byte[256 * 1024];
                        int read;
                        long receivedThisRun = 0;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            receivedThisRun += read;
                            // received adds the bytes already on disk to this run's bytes, so a
                            // resumed file shows its true percentage.
                            long received = existingLength + receivedThisRun;
                            // An unknown size (0) shows 0% for the file, and more bytes than
                            // expected are capped at 100%. Example: 3 MB of 4 MB gives 75.
                            int filePercent = expectedSize > 0 ? (int)Math.Min(100, received * 100 / expectedSize) : 0;
                            int totalProgress = (int)(((index + filePercent / 100.0) / Math.Max(1, totalFiles)) * 100);
                            Action updateUi = delegate
                            {
                                SetProgress(totalProgress);
                                _statusLabel.Text = (resume ? "Resuming " : "Downloading ") + relative;
                                _countLabel.Text = (index + 1) + " / " + totalFiles + " files";
                                string speed = FormatSpeed(receivedThisRun);
                                if (!string.IsNullOrEmpty(speed))
                                {
                                    _speedLabel.Text = speed;
                                }
                            };
                            // BeginInvoke posts without waiting, so UI work does not slow the
                            // download loop.
                            BeginInvoke(updateUi);
                        }
                    }
                }
                // Reached once a full response has been written; only the refused-resume branch
                // goes round the loop again.
                return;
            }
        }

        /// <summary>
        /// Resolves the configured executable under the root directory (a path outside it throws
        /// from LocalPath) and warns if the file is missing. It then starts the game through the
        /// shell with the executable's own folder as working directory. The launcher closes
        /// afterwards only if CloseLauncherOnPlay is set.
        /// </summary>
        private void LaunchGame()
        {
            string executable = LocalPath(_config.GameExecutable);
            if (!File.Exists(executable))
            {
                MessageBox.Show("Game executable not found:\n" + executable, "LanleRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = executable;
            info.WorkingDirectory = Path.GetDirectoryName(executable);
            info.UseShellExecute = true;
            Process.Start(info);
            if (_config.CloseLauncherOnPlay)
            {
                Close();
            }
        }

        /// <summary>
        /// Clamps to 0–100 before assigning to the bar.
        /// </summary>
        private void SetProgress(int value)
        {
            _progressBar.Value = Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Overload with no path label, used for temp files: IO errors propagate as they are
        /// instead of becoming locked-file errors.
        /// </summary>
        private bool HashMatches(string path, string expected)
        {
            return HashMatches(path, expected, null);
        }

        /// <summary>
        /// A blank expected hash counts as a match. The file is opened with read, write and delete
        /// sharing so it can be hashed while another process holds it open. BitConverter gives
        /// uppercase text such as AB-CD-...; both sides go through NormalizeMd5, so the manifest
        /// may list hashes with or without dashes and in either case. With a relative path, open
        /// failures become FileLockedForUpdateException; without one they are rethrown.
        /// </summary>
        private bool HashMatches(string path, string expected, string relative)
        {
            if (string.IsNullOrWhiteSpace(expected))
            {
                return true;
            }
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    string actual = NormalizeMd5(BitConverter.ToString(md5.ComputeHash(stream)));
                    return actual == NormalizeMd5(expected);
                }
            }
            catch (IOException ex)
            {
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    throw new FileLockedForUpdateException(relative, ex);
                }
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    throw new FileLockedForUpdateException(relative, ex);
                }
                throw;
            }
        }

        /// <summary>
        /// A locked-file error gets a fixed message asking the user to close the game; any other
        /// error shows its own message.
        /// </summary>
        private string FormatUpdateError(Exception error)
        {
            if (error == null)
            {
                return "All files are up to date";
            }
            if (error is FileLockedForUpdateException)
            {
                return "To update, close the open game client and try again.";
            }
            return "Update failed: " + error.Message;
        }

        /// <summary>
        /// Removes dashes, trims whitespace and lowercases: "AB-CD" becomes "abcd". Null or blank
        /// input gives an empty string.
        /// </summary>
        private static string NormalizeMd5(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            return value.Replace("-", "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Cache keys ignore case and leading slashes: "/System/A.dat" and "system\a.dat" give the
        /// same key.
        /// </summary>
        private static string NormalizeCacheKey(string value)
        {
            return NormalizePath(value).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the smoothed speed text, or an empty string when throttled: after the first
        /// sample, updates come at most every 0.55 s. The bytes since the last sample are divided
        /// by the elapsed time (at least 0.1 s) and fed into an exponential average weighted 0.72
        /// old and 0.28 new. Example: 2048 KB/s smoothed and 1024 KB/s instant give 1761.28 KB/s,
        /// shown as 1.7 MB/s.
        /// </summary>
        private string FormatSpeed(long bytes)
        {
            double elapsedSeconds = _downloadWatch.Elapsed.TotalSeconds;
            if (elapsedSeconds < 0.55 && _smoothedSpeedBytesPerSecond > 0)
            {
                return "";
            }
            long deltaBytes = bytes - _speedLastBytes;
            // A count smaller than the last sample means a new run restarted counting, so the
            // whole count is used as the change.
            if (deltaBytes < 0)
            {
                deltaBytes = bytes;
            }
            _speedLastBytes = bytes;
            // Restarting the watch makes the next elapsed time cover only the interval since this
            // sample.
            _downloadWatch.Restart();
            double instantSpeed = deltaBytes / Math.Max(0.1, elapsedSeconds);
            _smoothedSpeedBytesPerSecond = _smoothedSpeedBytesPerSecond <= 0
                ? instantSpeed
                : _smoothedSpeedBytesPerSecond * 0.72 + instantSpeed * 0.28;
            double kb = _smoothedSpeedBytesPerSecond / 1024.0;
            // Switches to MB/s at 1024 KB/s: 512 KB/s shows "512 KB/s" and 1536 KB/s shows "1.5
            // MB/s".
            return kb >= 1024 ? (kb / 1024.0).ToString("0.0") + " MB/s" : kb.ToString("0") + " KB/s";
        }

        /// <summary>
        /// Builds the full path under the root and throws InvalidOperationException when the
        /// resulting text does not start with the root directory, for example when ..\x resolves
        /// above it.
        /// </summary>
        private string LocalPath(string relativePath)
        {
            string safe = NormalizePath(relativePath);
            string path = Path.GetFullPath(Path.Combine(_rootDir, safe));
            if (!path.StartsWith(_rootDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid file path: " + relativePath);
            }
            return path;
        }

        /// <summary>
        /// Turns forward slashes into backslashes and drops leading ones, so Path.Combine treats
        /// the value as relative: "/system/x.dat" becomes "system\x.dat". Null input throws, so
        /// callers skip blank paths first.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return path.Replace('/', '\\').TrimStart('\\');
        }

        private static string CombineUrl(string baseUrl, string relative)
        {
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }

        /// <summary>
        /// Best-effort delete: errors are ignored and the file is left for a later run.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens only absolute http or https URLs, through the shell's default handler. Blank,
        /// relative or other-scheme values are ignored without any message.
        /// </summary>
        private void OpenUrl(string url)
        {
            Uri uri;
            if (!string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
        }

        /// <summary>
        /// Scales the image evenly until it fills target in both directions, then centres it so the
        /// overflow falls outside. Example: a 1000×1000 image on 824×520 gives scale max(0.824,
        /// 0.52) = 0.824, so it is drawn 824×824 at y = (520 − 824) / 2 = −152.
        /// </summary>
        private static void DrawCoverImage(Graphics graphics, Image image, Rectangle target)
        {
            float scale = Math.Max((float)target.Width / image.Width, (float)target.Height / image.Height);
            int width = (int)Math.Ceiling(image.Width * scale);
            int height = (int)Math.Ceiling(image.Height * scale);
            int x = target.Left + (target.Width - width) / 2;
            int y = target.Top + (target.Height - height) / 2;
            graphics.DrawImage(image, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Prefers a file under the root directory, then an embedded resource named
        /// EclipseLauncher.Assets plus the file name. Returns null when neither exists; the
        /// background and icon drawing check for null.
        /// </summary>
        private Image LoadImage(string relative)
        {
            string path = Path.Combine(_rootDir, relative);
            if (File.Exists(path))
            {
                return Image.FromFile(path);
            }
            string resourceName = "EclipseLauncher.Assets." + Path.GetFileName(relative);
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            return stream == null ? null : Image.FromStream(stream);
        }

        /// <summary>
        /// Uses assets\launcher.ico when it exists, otherwise the executable's own icon. Any
        /// failure gives null.
        /// </summary>
        private Icon LoadIcon()
        {
            string path = Path.Combine(_rootDir, @"assets\launcher.ico");
            try
            {
                if (File.Exists(path))
                {
                    return new Icon(path);
                }
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Flat, borderless button with a transparent background and a tinted hover colour. TabStop
        /// is off, so it never takes keyboard focus.
        /// </summary>
        private Button CreateWindowButton(string text, int x, int y)
        {
            Button button = new Button();
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.ForeColor = Color.FromArgb(230, 224, 211);
            button.BackColor = Color.Transparent;
            button.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Regular);
            button.Location = new Point(x, y);
            button.Size = new Size(34, 30);
            button.TabStop = false;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(75, 210, 128, 72);
            return button;
        }

        private Button CreateMainButton(string text, int x, int y, int w, int h)
        {
            FuturisticButton button = new FuturisticButton();
            button.Text = text;
            button.ForeColor = Color.FromArgb(246, 236, 218);
            button.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Regular);
            button.Location = new Point(x, y);
            button.Size = new Size(w, h);
            button.Cursor = Cursors.Hand;
            button.Accent = Color.FromArgb(230, 166, 88);
            button.FillTop = Color.FromArgb(236, 174, 84);
            button.FillBottom = Color.FromArgb(210, 88, 52);
            button.BackdropImage = _backgroundImage;
            button.BackdropOffset = new Point(x, y);
            button.BackdropSize = ClientSize;
            button.AnimatedBorder = false;
            button.TextGlow = false;
            return button;
        }

        private Control CreateFooterButton(string text, int x, int y, int w, int h)
        {
            FooterButton button = new FooterButton();
            button.Text = text;
            button.ForeColor = Color.FromArgb(248, 238, 224);
            button.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Regular);
            button.Location = new Point(x, y);
            button.Size = new Size(w, h);
            button.Cursor = Cursors.Hand;
            return button;
        }

        private Button CreateSecondaryButton(string text, int x, int y, int w, int h)
        {
            FuturisticButton button = new FuturisticButton();
            button.Text = text;
            button.ForeColor = Color.FromArgb(225, 232, 238);
            button.Font = new Font("Segoe UI Semibold", h < 32 ? 8F : (h < 40 ? 9F : 10F), FontStyle.Regular);
            button.Location = new Point(x, y);
            button.Size = new Size(w, h);
            button.Cursor = Cursors.Hand;
            button.Accent = Color.FromArgb(88, 154, 178);
            button.FillTop = Color.FromArgb(12, 18, 23);
            button.FillBottom = Color.FromArgb(7, 9, 12);
            return button;
        }

        private Control CreateIconButton(SocialIconKind kind, Image icon, int x, int y)
        {
            SocialIconButton button = new SocialIconButton();
            button.Kind = kind;
            button.IconImage = icon;
            button.ForeColor = Color.FromArgb(238, 232, 218);
            button.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Regular);
            button.Location = new Point(x, y);
            button.Size = new Size(36, 36);
            return button;
        }

        /// <summary>
        /// Only a left press outside every clickable painted region reaches ReleaseCapture and
        /// SendMessage. The checks cover the same targets as HandleLauncherClick, so pressing a
        /// link or button never starts a drag.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (GetSocialIconAt(e.Location).HasValue)
            {
                return;
            }
            if (GetNewsItemAt(e.Location) != null || GetNewsDotAt(e.Location) >= 0)
            {
                return;
            }
            if (GetFooterButtonAt(e.Location) >= 0)
            {
                return;
            }
            if (GetOfferAt(e.Location) >= 0)
            {
                return;
            }
            if (GetVoteAt(e.Location) >= 0)
            {
                return;
            }
            ReleaseCapture();
            SendMessage(Handle, 161, 2, 0);
        }
    }
}
