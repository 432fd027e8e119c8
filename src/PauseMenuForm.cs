/*
 * Shows a borderless pause menu as a per-pixel-alpha layered window, centred on a chosen screen,
 * with a wind compass and four clickable strips plus close and about hot spots. The constructor
 * loads the image and font assets, sizes and places the form, and computes the hit rectangles.
 * Each visible change goes through RenderLayeredWindow: it draws the whole menu into an offscreen
 * bitmap and hands that bitmap to the window, not through WM_PAINT. Mouse and Escape input change
 * hover state or pick an action. Sub-dialogs hide this form until they return, and the outcome is
 * exposed through DialogResult and QuitBattleRequested.
 */
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DesktopGalleonReborn
{
    /// <summary>
    /// All layout constants below are in the background image's own pixel units; ClientSize and
    /// every rectangle are multiplied by UiScale, so images and hit areas stay aligned.
    /// </summary>
    public sealed class PauseMenuForm : Form
    {
        /// <summary>
        /// Multiplier from image units to window pixels: 100 image pixels become 225 window pixels.
        /// </summary>
        private const float UiScale = 2.25f;

        // Title placement.
        private const float TitleX = 124;
        private const float TitleY = 21;
        private const float TitleWidth = 128;
        private const float TitleHeight = 26;

        /// <summary>
        /// Unscaled size of the rotated wind arrow; at 2.25 it is drawn 69.75 pixels square around
        /// its centre point.
        /// </summary>
        private const float CompassArrowWidth = 31;
        private const float CompassArrowHeight = 31;

        // Button placement.
        private const float ButtonLeft = 134;
        /// <summary>
        /// All four strips share this left edge, width and height, and their tops are 26 units
        /// apart, which leaves a 6-unit gap so no two strips overlap.
        /// </summary>
        private const float ButtonWidth = 118;
        private const float ButtonHeight = 20;

        /// <summary>
        /// Resume scales to a strip at (301.5, 166.5) that is 265.5 by 45 pixels.
        /// </summary>
        private const float ResumeY = 74;
        private const float SoundY = 100;
        private const float HelpY = 126;
        private const float QuitBattleY = 152;

        /// <summary>
        /// The close spot spans x 276 to 316, right of the strips' edge at 252, so it never
        /// overlaps a strip.
        /// </summary>
        private const float CloseButtonX = 276;
        private const float CloseButtonY = 55;
        private const float CloseButtonWidth = 40;
        private const float CloseButtonHeight = 36;

        /// <summary>
        /// The about spot spans y 145 to 180 in the same column as the close spot, whose y range is
        /// 55 to 91.
        /// </summary>
        private const float AboutButtonX = 276;
        private const float AboutButtonY = 145;
        private const float AboutButtonWidth = 40;
        private const float AboutButtonHeight = 35;

        /// <summary>
        /// The screen whose working area centres this form; it is also passed to every sub-dialog.
        /// </summary>
        private readonly Screen targetScreen;
        private readonly DesktopOverlayForm overlayForm;

        /// <summary>
        /// Image.FromFile keeps these images tied to their files until Dispose releases them.
        /// </summary>
        private readonly Image menuBackground;
        private readonly Image menuTitle;
        private readonly Image windArrow;
        private readonly FontFamily menuFontFamily;
        /// <summary>
        /// Holds the loaded font file; the family taken from it stays valid only while this
        /// collection is alive.
        /// </summary>
        private readonly PrivateFontCollection fonts = new PrivateFontCollection();

        /// <summary>
        /// Set once in the constructor and read only by the arrow angle and position lookups.
        /// </summary>
        private WindDirection windDirection;

        /// <summary>
        /// Hit and draw rectangles in window pixels, filled by CalculateBounds before the first
        /// render.
        /// </summary>
        private RectangleF resumeBounds;
        private RectangleF soundBounds;
        private RectangleF helpBounds;
        private RectangleF quitBattleBounds;

        private RectangleF closeButtonBounds;
        private RectangleF aboutButtonBounds;

        /// <summary>
        /// Drives strip highlighting; a change in it triggers a full re-render.
        /// </summary>
        private PauseMenuOption hoveredOption = PauseMenuOption.None;
        private bool hoveringCloseButton;
        private bool hoveringAboutButton;
        /// <summary>
        /// Win32 values: the layered extended window style, the per-pixel-alpha flag for
        /// UpdateLayeredWindow, and the BLENDFUNCTION operation and alpha-format bytes.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int ULW_ALPHA = 0x00000002;
        private const byte AC_SRC_OVER = 0x00;
        private const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// None means the pointer is over no strip; GetMenuOptionAtPoint returns it for every other
        /// point.
        /// </summary>
        private enum PauseMenuOption
        {
            None,
            Resume,
            Sound,
            Help,
            QuitBattle
        }

        /// <summary>
        /// The constructor fills this by a numeric cast from BattleWindDirection, so a value
        /// outside 0 to 7 reaches the default arms of the angle and position switches.
        /// </summary>
        private enum WindDirection
        {
            North = 0,
            NorthEast = 1,
            East = 2,
            SouthEast = 3,
            South = 4,
            SouthWest = 5,
            West = 6,
            NorthWest = 7
        }

        /// <summary>
        /// Set to true only after the quit confirmation returns Yes; ResumeBattle resets it to
        /// false.
        /// </summary>
        public bool QuitBattleRequested { get; private set; }

        /// <summary>
        /// The order below matters: the background must be loaded before ConfigureForm reads its
        /// size, and ClientSize must be set before CenterOnTargetScreen reads it.
        /// </summary>
        public PauseMenuForm(
            Screen screen,
            DesktopOverlayForm ownerForm,
            BattleWindDirection battleWindDirection)
        {
            targetScreen = screen;
            overlayForm = ownerForm;
            string uiAssetFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
            string fontAssetFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            string menuBackgroundPath = Path.Combine(uiAssetFolder, "MAINMENU.PNG");
            string menuTitlePath = Path.Combine(uiAssetFolder, "PAUSEMENUTEXT.PNG");
            string windArrowPath = Path.Combine(uiAssetFolder, "WIND-ARROW.PNG");
            string fontPath = Path.Combine(fontAssetFolder, "CAPTKL__.TTF");

            // Each asset is checked first, so a missing file fails here with a
            // FileNotFoundException that carries its path instead of failing later in GDI+.
            if (!File.Exists(menuBackgroundPath))
            {
                throw new FileNotFoundException(
                    "The pause-menu background was not found.",
                    menuBackgroundPath);
            }

            if (!File.Exists(menuTitlePath))
            {
                throw new FileNotFoundException(
                    "The pause-menu title image was not found.",
                    menuTitlePath);
            }

            if (!File.Exists(windArrowPath))
            {
                throw new FileNotFoundException(
                    "The wind-arrow image was not found.",
                    windArrowPath);
            }

            if (!File.Exists(fontPath))
            {
                throw new FileNotFoundException(
                    "The custom Pirates font was not found.",
                    fontPath);
            }

            menuBackground = Image.FromFile(menuBackgroundPath);
            menuTitle = Image.FromFile(menuTitlePath);
            windArrow = Image.FromFile(windArrowPath);
            // One font file is added, so Families[0] is the family it defines.
            fonts.AddFontFile(fontPath);
            menuFontFamily = fonts.Families[0];

            // Works only while both enums use the same numbers, 0 for north through 7 for
            // northwest.
            windDirection = (WindDirection)battleWindDirection;

            ConfigureForm();
            CalculateBounds();
            CenterOnTargetScreen();

            // Handlers are attached last, after bounds exist, because every handler reads the
            // rectangles.
            MouseMove += OnPauseMenuMouseMove;
            MouseLeave += OnPauseMenuMouseLeave;
            MouseDown += OnPauseMenuMouseDown;
            KeyDown += OnPauseMenuKeyDown;
        }

        /// <summary>
        /// Sets the window chrome and fixes the client size to the scaled background.
        /// </summary>
        private void ConfigureForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();
            TopMost = true;

            // Drawing goes into an offscreen bitmap passed to UpdateLayeredWindow, so form double
            // buffering plays no part.
            DoubleBuffered = false;

            // KeyPreview routes Escape to OnPauseMenuKeyDown before any child control sees it.
            KeyPreview = true;
            // AutoScaleMode is None so Windows DPI scaling cannot resize the window away from the
            // UiScale layout that the hit rectangles assume.
            AutoScaleMode = AutoScaleMode.None;

            ClientSize = new Size(
                S(menuBackground.Width),
                S(menuBackground.Height));
        }

        /// <summary>
        /// The working area leaves out taskbars; integer division centres the form, so a 1920-wide
        /// area and a 720-wide form give Left = area.Left + 600. A form larger than the area gets a
        /// negative offset and overflows both edges equally.
        /// </summary>
        private void CenterOnTargetScreen()
        {
            Rectangle workingArea = targetScreen.WorkingArea;

            Location = new Point(
                workingArea.Left + (workingArea.Width - ClientSize.Width) / 2,
                workingArea.Top + (workingArea.Height - ClientSize.Height) / 2);
        }

        /// <summary>
        /// The first render waits until the handle exists, because RenderLayeredWindow returns
        /// early without one. Until it runs, the layered window has no content to show.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            RenderLayeredWindow();

            // Activate and Focus let the Escape key reach this form at once.
            Activate();
            BringToFront();
            Focus();
        }

        // Scales a coordinate or dimension into the canvas and rounds it.
        private int S(float value)
        {
            // Math.Round rounds halves to even, so 2 * 2.25 = 4.5 becomes 4, while 21 * 2.25 =
            // 47.25 becomes 47.
            return (int)Math.Round(value * UiScale);
        }

        // Scales a single float coordinate or dimension.
        private float SF(float value)
        {
            return value * UiScale;
        }

        // Scales a full rectangle.
        private RectangleF SR(float x, float y, float width, float height)
        {
            return new RectangleF(
                SF(x),
                SF(y),
                SF(width),
                SF(height));
        }

        /// <summary>
        /// Converts each unscaled button layout into window-pixel rectangles used for both drawing
        /// and hit tests.
        /// </summary>
        private void CalculateBounds()
        {
            resumeBounds = SR(
                ButtonLeft,
                ResumeY,
                ButtonWidth,
                ButtonHeight);

            soundBounds = SR(
                ButtonLeft,
                SoundY,
                ButtonWidth,
                ButtonHeight);

            helpBounds = SR(
                ButtonLeft,
                HelpY,
                ButtonWidth,
                ButtonHeight);

            quitBattleBounds = SR(
                ButtonLeft,
                QuitBattleY,
                ButtonWidth,
                ButtonHeight);

            closeButtonBounds = SR(
                CloseButtonX,
                CloseButtonY,
                CloseButtonWidth,
                CloseButtonHeight);

            aboutButtonBounds = SR(
                AboutButtonX,
                AboutButtonY,
                AboutButtonWidth,
                AboutButtonHeight);
        }

        /// <summary>
        /// Degrees passed to RotateTransform, which turns clockwise on screen because y grows
        /// downward; 0 points the arrow image as it is stored, and unknown values use 0.
        /// </summary>
        private float GetWindArrowAngle()
        {
            return windDirection switch
            {
                WindDirection.North => 1f,
                WindDirection.NorthEast => 45f,     // 🡵
                WindDirection.East => 90f,          // 🡒
                WindDirection.SouthEast => 138f,    // 🡾
                WindDirection.South => 183f,        // 🡓
                WindDirection.SouthWest => 225f,    // 🡻
                WindDirection.West => 272f,         // 🡐
                WindDirection.NorthWest => 318f,    // 🡼
                _ => 0f
            };
        }
        /// <summary>
        /// Unscaled centre points of the arrow around the compass on the background;
        /// DrawCompassArrow scales them, so East's (83, 44) becomes (186.75, 99).
        /// </summary>
        private PointF GetWindArrowPosition()
        {
            return windDirection switch
            {
                WindDirection.North => new PointF(56, 19),
                WindDirection.NorthEast => new PointF(76, 26),
                WindDirection.East => new PointF(83, 44),
                WindDirection.SouthEast => new PointF(74, 62),
                WindDirection.South => new PointF(55.2f, 70),
                WindDirection.SouthWest => new PointF(38, 60),
                WindDirection.West => new PointF(29, 43),
                WindDirection.NorthWest => new PointF(38, 28),

                _ => new PointF(70, 44)
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Transparent layered windows do not use WM_PAINT.
        }
        /// <summary>
        /// Paints the full menu into a cleared bitmap; the background must come first because it is
        /// drawn with SourceCopy and would overwrite anything beneath it.
        /// </summary>
        private void DrawPauseMenu(Graphics graphics)
        {
            graphics.Clear(Color.Transparent);

            DrawBackground(graphics);

            // SourceOver is set again after the background so the title, arrow and strips blend
            // over it with their alpha instead of replacing pixels.
            graphics.CompositingMode = CompositingMode.SourceOver;

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Nearest-neighbour with a half-pixel offset keeps the scaled images' hard pixel edges
            // and avoids a half-pixel shift.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;

            DrawTitle(graphics);
            DrawCompassArrow(graphics);

            DrawMenuOption(
                graphics,
                "RESUME",
                resumeBounds,
                PauseMenuOption.Resume,
                true);

            DrawMenuOption(
                graphics,
                "Sound",
                soundBounds,
                PauseMenuOption.Sound,
                false);

            DrawMenuOption(
                graphics,
                "Help",
                helpBounds,
                PauseMenuOption.Help,
                false);

            DrawMenuOption(
                graphics,
                "Quit Battle",
                quitBattleBounds,
                PauseMenuOption.QuitBattle,
                false);
        }
        /// <summary>
        /// Stretches the background over the whole client area, copying its alpha as-is so
        /// transparent image pixels become transparent window pixels.
        /// </summary>
        private void DrawBackground(Graphics graphics)
        {
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;

            graphics.DrawImage(
                menuBackground,
                new Rectangle(0, 0, ClientSize.Width, ClientSize.Height),
                0,
                0,
                menuBackground.Width,
                menuBackground.Height,
                GraphicsUnit.Pixel);
        }

        /// <summary>
        /// The title is drawn at 279 by 47.25 pixels, 288 wide and 58.5 tall.
        /// </summary>
        private void DrawTitle(Graphics graphics)
        {
            RectangleF titleBounds = SR(
                TitleX,
                TitleY,
                TitleWidth,
                TitleHeight);

            graphics.DrawImage(menuTitle, titleBounds);
        }

        /// <summary>
        /// Rotates the arrow about its own centre: translating to the centre first, then rotating,
        /// then drawing the image offset by half its size around the origin.
        /// </summary>
        private void DrawCompassArrow(Graphics graphics)
        {
            float angle = GetWindArrowAngle();
            PointF position = GetWindArrowPosition();
            float centerX = SF(position.X);
            float centerY = SF(position.Y);

            float arrowWidth = SF(CompassArrowWidth);
            float arrowHeight = SF(CompassArrowHeight);

            // Save and Restore keep the translation and rotation from leaking into the strips
            // drawn afterwards.
            var state = graphics.Save();

            graphics.TranslateTransform(centerX, centerY);
            graphics.RotateTransform(angle);

            graphics.DrawImage(
                windArrow,
                -(arrowWidth / 2f),
                -(arrowHeight / 2f),
                arrowWidth,
                arrowHeight);

            graphics.Restore(state);
        }

        /// <summary>
        /// Draws a strip and then its centred label; the label colour depends on the option and the
        /// hover state.
        /// </summary>
        private void DrawMenuOption(
            Graphics graphics,
            string text,
            RectangleF bounds,
            PauseMenuOption option,
            bool largeText)
        {
            bool hovered = hoveredOption == option;

            DrawButtonStrip(
                graphics,
                bounds,
                hovered);

            Color textColor;

            // Resume is yellow whether hovered or not; Help switches between red and yellow; the
            // other options switch between cream and yellow.
            if (option == PauseMenuOption.Resume)
            {
                textColor = Color.FromArgb(240, 205, 30); // yellow
            }
            else if (option == PauseMenuOption.Help)
            {
                // HOVER = yellow
                // NON-HOVER = red

                textColor = hovered
                    ? Color.FromArgb(255, 205, 30) // yellow
                    : Color.FromArgb(220, 15, 15);// red
            }
            else if (hovered)
            {
                textColor = Color.FromArgb(255, 205, 30); // yellow
            }
            else
            {
                textColor = Color.FromArgb(240, 226, 188); // cream
            }

            // Sizes are in pixels after scaling: 13.3 gives about 29.9 for the large Resume label,
            // and 11.8 gives 26.55 for the rest.
            float fontSize = largeText
                ? SF(13.3f)
                : SF(11.8f);
            using Font font = new Font(
                menuFontFamily,
                fontSize,
                FontStyle.Regular,
                GraphicsUnit.Pixel);

            using StringFormat stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap
            };

            using Brush shadowBrush = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
            using Brush textBrush = new SolidBrush(textColor);

            // The label sits 4.5 pixels below the strip's centre, and the shadow another 2.25
            // pixels right and down; drawing the shadow first leaves the main text on top.
            RectangleF textBounds = bounds;
            textBounds.Offset(0, SF(2));

            RectangleF shadowBounds = textBounds;
            shadowBounds.Offset(SF(1), SF(1));

            // Drop shadow first.
            graphics.DrawString(
                text,
                font,
                shadowBrush,
                shadowBounds,
                stringFormat);

            // Main text second.
            graphics.DrawString(
                text,
                font,
                textBrush,
                textBounds,
                stringFormat);
        }

        // Creates an action-menu/item-menu style text strip.
        private void DrawButtonStrip(Graphics graphics, RectangleF bounds, bool hovered)
        {
            // Math.Max sets a floor on the line width for small scales; at 2.25 the outer pen is
            // 3.825 and the inner pen 2.025 pixels.
            float outerWidth = Math.Max(2.5f, SF(1.7f));
            float innerWidth = Math.Max(1.5f, SF(0.9f));

            using Brush innerBrush = new SolidBrush(
                Color.FromArgb(195, 26, 26, 26));

            // The translucent dark fill goes down first so both borders and the glow are drawn
            // over it.
            graphics.FillRectangle(innerBrush, bounds);

            using Pen outerBlack = new Pen(
                Color.FromArgb(255, 2, 2, 2),
                outerWidth)
            {
                Alignment = PenAlignment.Inset
            };

            // Inset alignment keeps the stroke inside the rectangle, so the border never spills
            // past the hit area.
            graphics.DrawRectangle(
                outerBlack,
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height);

            // Insets the second border by 4.95 pixels per side; Resume's 265.5 by 45 strip gives a
            // 255.6 by 35.1 inner frame.
            RectangleF innerBounds = RectangleF.Inflate(
                bounds,
                -SF(2.2f),
                -SF(2.2f));

            using Pen innerBlack = new Pen(
                Color.FromArgb(220, 5, 5, 5),
                innerWidth)
            {
                Alignment = PenAlignment.Inset
            };

            graphics.DrawRectangle(
                innerBlack,
                innerBounds.X,
                innerBounds.Y,
                innerBounds.Width,
                innerBounds.Height);

            using Pen topGloss = new Pen(
                Color.FromArgb(75, 130, 115, 95),
                Math.Max(1f, SF(0.45f)));

            // A faint warm line along the inner frame's top edge, about 1 pixel thick.
            graphics.DrawLine(
                topGloss,
                innerBounds.Left,
                innerBounds.Top,
                innerBounds.Right,
                innerBounds.Top);

            // Unhovered strips stop here; only a hovered strip gets the red glow.
            if (!hovered)
                return;

            // The glow sits 1.35 pixels inside the inner frame so it does not cover that border.
            RectangleF glowBounds = RectangleF.Inflate(
                innerBounds,
                -SF(0.6f),
                -SF(0.6f));

            using LinearGradientBrush glow = new LinearGradientBrush(
                glowBounds,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);

            // Three stops give a horizontal red glow that is strongest at the middle (alpha 145)
            // and faint at both ends (alpha 25).
            ColorBlend blend = new ColorBlend();

            blend.Colors = new[]
            {
        Color.FromArgb(25, 120, 0, 0),
        Color.FromArgb(145, 220, 0, 0),
        Color.FromArgb(25, 120, 0, 0)
    };

            blend.Positions = new[]
            {
        0f,
        0.50f,
        1f
    };

            // Setting InterpolationColors replaces the brush's two transparent end colours with
            // this three-stop blend.
            glow.InterpolationColors = blend;

            graphics.FillRectangle(glow, glowBounds);
        }

        /// <summary>
        /// Win32 calls used to push the offscreen bitmap into the layered window and to manage the
        /// temporary device contexts and bitmap handle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr destinationDc,
            ref POINT destinationPosition,
            ref SIZE size,
            IntPtr sourceDc,
            ref POINT sourcePosition,
            int colorKey,
            ref BLENDFUNCTION blend,
            int flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(
            IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(
            IntPtr hwnd,
            IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(
            IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(
            IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(
            IntPtr dc,
            IntPtr drawingObject);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(
            IntPtr drawingObject);
        /// <summary>
        /// Rebuilds the whole window image from the current state; every hover change and every
        /// return from a sub-dialog calls it.
        /// </summary>
        private void RenderLayeredWindow()
        {
            // Without a handle there is no window to update, and a zero-sized bitmap cannot be
            // created, so these cases do nothing.
            if (!IsHandleCreated ||
                IsDisposed ||
                ClientSize.Width <= 0 ||
                ClientSize.Height <= 0)
            {
                return;
            }

            using Bitmap bitmap = new Bitmap(
                ClientSize.Width,
                ClientSize.Height,
                PixelFormat.Format32bppArgb);

            // The Graphics is disposed before GetHbitmap so drawing is finished when the pixels
            // are copied.
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);

                DrawPauseMenu(graphics);
            }

            // GetDC with a zero handle returns the screen DC; the memory DC is made compatible
            // with it so the bitmap can be selected into it.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);

            // GetHbitmap creates a GDI bitmap that this method owns and deletes in the finally
            // block.
            IntPtr hBitmap =
                bitmap.GetHbitmap(Color.FromArgb(0));

            // The memory DC's original bitmap is kept so it can be selected back before the new
            // one is deleted.
            IntPtr oldBitmap =
                SelectObject(memDc, hBitmap);

            try
            {
                SIZE size = new SIZE(
                    ClientSize.Width,
                    ClientSize.Height);

                POINT sourceLocation =
                    new POINT(0, 0);

                POINT destinationLocation =
                    new POINT(Left, Top);

                // A constant alpha of 255 adds no extra fade, and AC_SRC_ALPHA makes the bitmap's
                // own alpha channel decide each pixel's transparency.
                BLENDFUNCTION blend =
                    new BLENDFUNCTION
                    {
                        BlendOp = AC_SRC_OVER,
                        BlendFlags = 0,
                        SourceConstantAlpha = 255,
                        AlphaFormat = AC_SRC_ALPHA
                    };

                // Passing the form's Left and Top as the destination places the window where
                // CenterOnTargetScreen put it as the new image is applied.
                UpdateLayeredWindow(
                    Handle,
                    screenDc,
                    ref destinationLocation,
                    ref size,
                    memDc,
                    ref sourceLocation,
                    0,
                    ref blend,
                    ULW_ALPHA);
            }
            finally
            {
                // Cleanup goes in reverse order: deselect the bitmap, delete it, delete the memory
                // DC, then release the screen DC.
                SelectObject(memDc, oldBitmap);

                DeleteObject(hBitmap);
                DeleteDC(memDc);

                ReleaseDC(
                    IntPtr.Zero,
                    screenDc);
            }
        }

        /// <summary>
        /// Matches the Win32 POINT layout of two 32-bit integers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int CX;
            public int CY;

            public SIZE(int width, int height)
            {
                CX = width;
                CY = height;
            }
        }

        /// <summary>
        /// Four single bytes in Win32 BLENDFUNCTION order; Pack = 1 keeps the struct at exactly
        /// four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
        /// <summary>
        /// Works out the hover state under the pointer and re-renders only when something changed,
        /// since each render rebuilds the full bitmap.
        /// </summary>
        private void OnPauseMenuMouseMove(object sender, MouseEventArgs e)
        {
            PauseMenuOption newHoveredOption =
                GetMenuOptionAtPoint(e.Location);

            bool newHoveringCloseButton =
                closeButtonBounds.Contains(e.X, e.Y);

            bool newHoveringAboutButton =
                aboutButtonBounds.Contains(e.X, e.Y);

            // The close and about flags take part here and set the hand cursor, but drawing reads
            // only hoveredOption.
            if (newHoveredOption == hoveredOption &&
                newHoveringCloseButton == hoveringCloseButton &&
                newHoveringAboutButton == hoveringAboutButton)
            {
                return;
            }

            hoveredOption = newHoveredOption;
            hoveringCloseButton = newHoveringCloseButton;
            hoveringAboutButton = newHoveringAboutButton;

            bool anyHoverTarget =
                hoveredOption != PauseMenuOption.None ||
                hoveringCloseButton ||
                hoveringAboutButton;

            Cursor = anyHoverTarget
                ? Cursors.Hand
                : Cursors.Default;

            RenderLayeredWindow();
        }

        /// <summary>
        /// Clears all hover state when the pointer leaves, so no strip stays lit.
        /// </summary>
        private void OnPauseMenuMouseLeave(
            object? sender,
            EventArgs e)
        {
            hoveredOption = PauseMenuOption.None;

            hoveringCloseButton = false;
            hoveringAboutButton = false;

            Cursor = Cursors.Default;

            RenderLayeredWindow();
        }
        /// <summary>
        /// Only left clicks act. The close and about spots are tested before the strips, and a
        /// click on none of them falls through the switch unhandled.
        /// </summary>
        private void OnPauseMenuMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            if (closeButtonBounds.Contains(e.X, e.Y))
            {
                // Plays the exit sound, then takes the same path as Resume.
                SoundManager.PlayGuiExitButton();

                ResumeBattle();
                return;
            }

            if (aboutButtonBounds.Contains(e.X, e.Y))
            {
                OpenAbout();
                return;
            }

            PauseMenuOption clickedOption =
                GetMenuOptionAtPoint(e.Location);

            switch (clickedOption)
            {
                case PauseMenuOption.Resume:
                    ResumeBattle();
                    break;

                case PauseMenuOption.Sound:
                    OpenSoundSettings();
                    break;

                case PauseMenuOption.Help:
                    OpenHelp();
                    break;

                case PauseMenuOption.QuitBattle:
                    QuitBattle();
                    break;
            }
        }
        /// <summary>
        /// Tests the strips from top to bottom. RectangleF.Contains includes the left and top edges
        /// but not the right and bottom, and the strips are disjoint, so at most one matches.
        /// </summary>
        private PauseMenuOption GetMenuOptionAtPoint(Point point)
        {
            if (resumeBounds.Contains(point.X, point.Y))
                return PauseMenuOption.Resume;

            if (soundBounds.Contains(point.X, point.Y))
                return PauseMenuOption.Sound;

            if (helpBounds.Contains(point.X, point.Y))
                return PauseMenuOption.Help;

            if (quitBattleBounds.Contains(point.X, point.Y))
                return PauseMenuOption.QuitBattle;

            return PauseMenuOption.None;
        }
        /// <summary>
        /// Clears any quit request and closes with OK, so whoever shows this form can tell a resume
        /// from a quit.
        /// </summary>
        private void ResumeBattle()
        {
            QuitBattleRequested = false;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Hides the menu while the sound dialog runs modally, then restores and re-renders it in
        /// finally, even if the dialog throws, unless this form was disposed meanwhile.
        /// </summary>
        private void OpenSoundSettings()
        {
            Hide();

            try
            {
                using BattleSoundForm soundForm = new(targetScreen, true);
                soundForm.ShowDialog();
            }
            finally
            {
                if (!IsDisposed)
                {
                    Show();
                    BringToFront();
                    Activate();
                    Focus();
                    RenderLayeredWindow();
                }
            }
        }

        /// <summary>
        /// Same hide-show-restore pattern, opening the help popup in its Controls mode with the
        /// overlay form passed through.
        /// </summary>
        private void OpenHelp()
        {
            Hide();

            try
            {
                using HelpPopupForm helpForm = new(
                    targetScreen,
                    overlayForm,
                    HelpPopupForm.HelpPopupMode.Controls);

                helpForm.ShowDialog();
            }
            finally
            {
                if (!IsDisposed)
                {
                    Show();
                    BringToFront();
                    Activate();
                    RenderLayeredWindow();
                }
            }
        }
        /// <summary>
        /// Same hide-show-restore pattern for the about dialog.
        /// </summary>
        private void OpenAbout()
        {
            Hide();

            try
            {
                using AboutForm aboutForm = new(
                    targetScreen,
                    overlayForm);

                aboutForm.ShowDialog();
            }
            finally
            {
                if (!IsDisposed)
                {
                    Show();
                    BringToFront();
                    Activate();
                    Focus();
                    RenderLayeredWindow();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation. A Yes result sets QuitBattleRequested, closes with Abort and
        /// leaves the menu hidden. Any other result brings the menu back.
        /// </summary>
        private void QuitBattle()
        {
            Hide();

            try
            {
                using QuitConfirmationForm quitForm = new(
                    targetScreen,
                    null,
                    false,
                    "Sure you want to quit this battle?");

                // The dialog is shown with this form as owner even though this form is hidden at
                // this point.
                DialogResult quitResult =
                    quitForm.ShowDialog(this);

                if (quitResult == DialogResult.Yes)
                {
                    QuitBattleRequested = true;

                    DialogResult = DialogResult.Abort;
                    Close();
                }
            }
            finally
            {
                // Only restore the pause menu if the battle was not quit.
                if (!IsDisposed && !QuitBattleRequested)
                {
                    Show();
                    BringToFront();
                    Activate();
                    Focus();
                    RenderLayeredWindow();
                }
            }
        }
        /// <summary>
        /// Escape alone is handled here and acts like Resume; marking the key handled and
        /// suppressed stops any further processing of it.
        /// </summary>
        private void OnPauseMenuKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;

            ResumeBattle();
        }
        /// <summary>
        /// Adds WS_EX_LAYERED when the handle is created; UpdateLayeredWindow works only on windows
        /// that have this style.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;

                createParams.ExStyle |= WS_EX_LAYERED;

                return createParams;
            }
        }
        /// <summary>
        /// Releases the three images and the font collection only on explicit disposal, then lets
        /// the base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                menuBackground.Dispose();
                menuTitle.Dispose();
                windArrow.Dispose();
                fonts.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
