/*
 * Shows a borderless, topmost sound on/off menu centred on a given screen and redraws it through a
 * per-pixel-alpha layered window rather than normal painting. The constructor checks for and loads
 * the image and font assets, sizes the window from the backplate image and wires the mouse and key
 * handlers. RenderLayeredWindow draws the whole menu into an offscreen bitmap with DrawSoundMenu
 * and pushes it to the window; it runs on first show and again after any hover or sound-state
 * change. Hover flags are the only state shared between the mouse handlers and the drawing code,
 * and clicking ON or OFF writes the setting to Core.SoundManager. Back, close and Escape all end
 * the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DesktopGalleonReborn
{
    public sealed class BattleSoundForm : Form
    {
        /// <summary>
        /// Multiplier S applies to asset-relative pixel values: font sizes, text offsets and the
        /// backplate size.
        /// </summary>
        private const float UiScale = 2.25f;
        /// <summary>
        /// Extra enlargement applied to the window on top of UiScale; the button rectangles follow
        /// it because RelativeRect works from ClientSize.
        /// </summary>
        private const float WindowScale = 1.15f;
        /// <summary>
        /// Screen whose working area the window is centred in, both at construction and again in
        /// OnShown.
        /// </summary>
        private readonly Screen targetScreen;
        private readonly Image backplateImage;
        private readonly Image buttonImage;
        private readonly Image textInputBoxImage;
        /// <summary>
        /// Owns the loaded TTF; fontFamily comes from it, so the collection must stay alive until
        /// Dispose.
        /// </summary>
        private readonly PrivateFontCollection fonts = new PrivateFontCollection();
        private readonly FontFamily fontFamily;
        /// <summary>
        /// Growth factor for every RelativeRect box; the box grows around its centre, so its middle
        /// point stays where the percentages put it.
        /// </summary>
        private const float ElementScale = 1.28f;
        /// <summary>
        /// Hover flags set by the mouse handlers and read while drawing; hoveringClose is never
        /// drawn and only affects the cursor.
        /// </summary>
        private bool hoveringOn;
        private bool hoveringOff;
        private bool hoveringBack;
        private bool hoveringClose;
        /// <summary>
        /// Win32 values: WS_EX_LAYERED makes the window layered, ULW_ALPHA tells
        /// UpdateLayeredWindow to use per-pixel alpha, and the AC_ values fill BLENDFUNCTION.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int ULW_ALPHA = 0x00000002;
        private const byte AC_SRC_OVER = 0x00;
        private const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// Hands the window a finished bitmap with its position and size; once a window is updated
        /// this way, Windows composes it itself and WM_PAINT output is not shown.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr windowHandle,
            IntPtr destinationDc,
            ref POINT destinationPosition,
            ref SIZE size,
            IntPtr sourceDc,
            ref POINT sourcePosition,
            int colorKey,
            ref BLENDFUNCTION blend,
            int flags);

        /// <summary>
        /// With a zero handle GetDC returns the screen DC, which must be returned with ReleaseDC.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr windowHandle);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr deviceContext);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr drawingObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr drawingObject);

        /// <summary>
        /// Read on every draw, so the ON/OFF highlight always shows Core.SoundManager's current
        /// value.
        /// </summary>
        public bool SoundEnabled => Core.SoundManager.SoundEnabled;

        /// <summary>
        /// Each hit and draw area is recomputed from the current ClientSize, so it scales with the
        /// window; the fractions are of client width and height.
        /// </summary>
        private RectangleF TitleBounds => RelativeRect(0.28f, 0.095f, 0.44f, 0.18f);

        private RectangleF OnBounds => RelativeRect(0.30f, 0.37f, 0.165f, 0.19f);

        private RectangleF OffBounds => RelativeRect(0.52f, 0.37f, 0.165f, 0.19f);

        private RectangleF BackBounds => RelativeRect(0.355f, 0.732f, 0.29f, 0.14f);

        /// <summary>
        /// Hot area for closing in the top-right corner.
        /// </summary>
        private RectangleF CloseBounds => RelativeRect(0.89f, 0.035f, 0.085f, 0.18f);

        /// <summary>
        /// Loads the assets, configures and positions the window, then subscribes handlers; no
        /// drawing happens here because the handle does not exist yet.
        /// </summary>
        public BattleSoundForm(Screen screen, bool soundEnabled)
        {
            targetScreen = screen;

            string uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
            string fontRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            string backplatePath = Path.Combine(uiRoot, "BACKPLATE.PNG");
            string buttonPath = Path.Combine(uiRoot, "BUTTON.PNG");
            string textInputBoxPath = Path.Combine(uiRoot, "TEXTINPUTBOX.PNG");
            string fontPath = Path.Combine(fontRoot, "CAPTKL__.TTF");

            // Every asset is checked before any is loaded, so a missing file fails with its own
            // name instead of partway through loading.
            ValidateFile(backplatePath, "BACKPLATE.PNG");
            ValidateFile(buttonPath, "BUTTON.PNG");
            ValidateFile(textInputBoxPath, "TEXTINPUTBOX.PNG");
            ValidateFile(fontPath, "CAPTKL__.TTF");

            backplateImage = Image.FromFile(backplatePath);
            buttonImage = Image.FromFile(buttonPath);
            textInputBoxImage = Image.FromFile(textInputBoxPath);

            // The font file is expected to contain one family; Families[0] takes the first.
            fonts.AddFontFile(fontPath);
            fontFamily = fonts.Families[0];

            // ConfigureForm must run first because centring uses the ClientSize it sets.
            ConfigureForm();
            CenterOnTargetScreen();

            // Unsubscribed again in Dispose.
            MouseMove += OnSoundMenuMouseMove;
            MouseLeave += OnSoundMenuMouseLeave;
            MouseDown += OnSoundMenuMouseDown;
            KeyDown += OnSoundMenuKeyDown;
        }

        /// <summary>
        /// Throws FileNotFoundException carrying both the short asset name for the message and the
        /// full path that was searched.
        /// </summary>
        private static void ValidateFile(string path, string fileName)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"The required Sound menu asset was not found: {fileName}",
                    path
                );
            }
        }

        private void ConfigureForm()
        {
            Text = "Desktop Galleon Reborn";
            Icon = Core.AppIcon.Load();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // Double buffering is off because drawing goes to an offscreen bitmap in
            // RenderLayeredWindow, not through OnPaint.
            DoubleBuffered = false;
            // Lets the form receive KeyDown for Escape even when a child control has focus.
            KeyPreview = true;
            // Turned off so Windows Forms does not rescale the pixel size computed below.
            AutoScaleMode = AutoScaleMode.None;

            // Example: a 200-pixel-wide backplate gives S(200) = 450, and 450 × 1.15 = 517.5,
            // which rounds to 518.
            ClientSize = new Size(
                (int)Math.Round(S(backplateImage.Width) * WindowScale),
                (int)Math.Round(S(backplateImage.Height) * WindowScale)
            );
        }

        /// <summary>
        /// Integer division centres the window; a window wider than the working area gets a
        /// negative offset and overhangs both sides evenly.
        /// </summary>
        private void CenterOnTargetScreen()
        {
            var workingArea = targetScreen.WorkingArea;

            Location = new Point(
                workingArea.Left + (workingArea.Width - ClientSize.Width) / 2,
                workingArea.Top + (workingArea.Height - ClientSize.Height) / 2
            );
        }

        /// <summary>
        /// First render happens here, once the handle exists, followed by activation so Escape
        /// reaches the form.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Re-applies the centred Location right before the first layered update, which uses
            // Location as its on-screen destination.
            CenterOnTargetScreen();
            RenderLayeredWindow();
            Activate();
            BringToFront();
            Focus();
        }

        /// <summary>
        /// Scales and rounds to whole pixels with Math.Round's default banker's rounding: S(20) =
        /// 45, S(25) = 56.25 → 56, S(2) = 4.5 → 4, S(1) = 2.25 → 2.
        /// </summary>
        private int S(float value)
        {
            return (int)Math.Round(value * UiScale);
        }

        /// <summary>
        /// Turns fractions of the client size into a rectangle, then grows it by ElementScale about
        /// its centre.
        /// </summary>
        private RectangleF RelativeRect(
            float xPercent,
            float yPercent,
            float widthPercent,
            float heightPercent)
        {
            float baseX = ClientSize.Width * xPercent;
            float baseY = ClientSize.Height * yPercent;
            float baseControlWidth = ClientSize.Width * widthPercent;
            float baseControlHeight = ClientSize.Height * heightPercent;
            float elementWidth = baseControlWidth * ElementScale;
            float elementHeight = baseControlHeight * ElementScale;

            // Example with ClientSize width 500 and OnBounds: x = 150, base width = 82.5, grown
            // width = 105.6, so left = 150 − 11.55 = 138.45.
            return new RectangleF(
                baseX - ((elementWidth - baseControlWidth) / 2.0f),
                baseY - ((elementHeight - baseControlHeight) / 2.0f),
                elementWidth,
                elementHeight
            );
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Painting is performed by UpdateLayeredWindow so the PNG alpha channel is preserved.
        }

        /// <summary>
        /// Builds one complete frame: backplate, title, both options, then the Back button; later
        /// draws land on top of earlier ones.
        /// </summary>
        private void DrawSoundMenu(Graphics graphics)
        {
            // Starts from fully transparent pixels, so areas the backplate leaves empty stay
            // see-through in the layered window.
            graphics.Clear(Color.Transparent);
            // SourceCopy writes the backplate's pixels and alpha straight into the bitmap instead
            // of blending them.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(
                backplateImage,
                new Rectangle(0, 0, ClientSize.Width, ClientSize.Height)
            );

            // Everything after the backplate blends over it.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            DrawTitle(graphics);

            // ON is marked selected when sound is enabled and OFF when it is disabled, so exactly
            // one option shows the highlight box.
            DrawSoundOption(
                graphics,
                "ON",
                OnBounds,
                SoundEnabled,
                hoveringOn
            );

            DrawSoundOption(
                graphics,
                "OFF",
                OffBounds,
                !SoundEnabled,
                hoveringOff
            );

            DrawBackButton(graphics);
        }

        private void DrawTitle(Graphics graphics)
        {
            using (var titleFont = new Font(fontFamily, S(20.0f), FontStyle.Regular, GraphicsUnit.Pixel))
            using (var titleBrush = new SolidBrush(Color.FromArgb(240, 230, 200)))
            using (var format = CreateCenteredFormat())
            {
                RectangleF shiftedTitle = TitleBounds;
                // Moves the title up by S(2) = 4 pixels inside its box.
                shiftedTitle.Y -= S(2f);
                graphics.DrawString("Sound", titleFont, titleBrush, shiftedTitle, format);
            }
        }

        /// <summary>
        /// Draws the selected frame when needed, then the label twice: a dark, offset shadow first
        /// and the coloured text over it.
        /// </summary>
        private void DrawSoundOption(
            Graphics graphics,
            string text,
            RectangleF bounds,
            bool selected,
            bool hovered)
        {
            if (selected)
            {
                graphics.DrawImage(textInputBoxImage, bounds);
            }

            // Hover changes only the text colour to gold; selection is shown by the box image.
            Color mainColor = hovered
                ? Color.FromArgb(255, 215, 45)
                : Color.FromArgb(240, 230, 200);

            using (var font = new Font(
                fontFamily,
                S(25.0f),
                FontStyle.Regular,
                GraphicsUnit.Pixel))
            using (var textBrush = new SolidBrush(mainColor))
            using (var shadowBrush = new SolidBrush(Color.FromArgb(210, 0, 0, 0)))
            using (var format = CreateCenteredFormat())
            {
                RectangleF textBounds = bounds;
                // Moves the text down S(4) = 9 pixels within the option box.
                textBounds.Offset(0.0f, S(4f));

                RectangleF shadowBounds = textBounds;
                // The shadow sits S(1) = 2 pixels right and down from the text.
                shadowBounds.Offset(S(1f), S(1f));

                // Shadow is drawn first so the main text covers all but its offset edge.
                graphics.DrawString(
                    text,
                    font,
                    shadowBrush,
                    shadowBounds,
                    format
                );

                graphics.DrawString(
                    text,
                    font,
                    textBrush,
                    textBounds,
                    format
                );
            }
        }

        /// <summary>
        /// Draws the button image, an optional red hover glow, then the shadowed "BACK" label.
        /// </summary>
        private void DrawBackButton(Graphics graphics)
        {
            RectangleF bounds = BackBounds;

            graphics.DrawImage(buttonImage, bounds);

            if (hoveringBack)
            {
                // Glow is inset by S(10) = 22 pixels horizontally and S(5) = 11 vertically, so it
                // stays inside the button art.
                RectangleF glow = RectangleF.Inflate(
                    bounds,
                    -S(10f),
                    -S(5f)
                );

                // The two Transparent colours are replaced right away by the three-stop blend
                // below.
                using (var glowBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    glow,
                    Color.Transparent,
                    Color.Transparent,
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    // Horizontal blend from faint red at both edges to stronger red in the middle,
                    // giving a centred glow.
                    glowBrush.InterpolationColors =
                        new System.Drawing.Drawing2D.ColorBlend
                        {
                            Colors = new[]
                            {
                                Color.FromArgb(30, 140, 0, 0),
                                Color.FromArgb(125, 190, 0, 0),
                                Color.FromArgb(30, 140, 0, 0)
                            },
                            Positions = new[] { 0.0f, 0.5f, 1.0f }
                        };

                    graphics.FillRectangle(glowBrush, glow);
                }
            }

            using (var font = new Font(
                fontFamily,
                S(16.0f),
                FontStyle.Regular,
                GraphicsUnit.Pixel))
            using (var textBrush = new SolidBrush(
                hoveringBack
                    ? Color.FromArgb(255, 215, 45)
                    : Color.FromArgb(240, 230, 200)))
            using (var shadowBrush = new SolidBrush(
                Color.FromArgb(220, 0, 0, 0)))
            using (var format = CreateCenteredFormat())
            {
                RectangleF textBounds = bounds;
                // The label drops S(2) = 4 pixels for vertical balance in the button image.
                textBounds.Offset(0.0f, S(2f));

                RectangleF shadowBounds = textBounds;
                shadowBounds.Offset(S(1f), S(1f));

                graphics.DrawString(
                    "BACK",
                    font,
                    shadowBrush,
                    shadowBounds,
                    format
                );

                graphics.DrawString(
                    "BACK",
                    font,
                    textBrush,
                    textBounds,
                    format
                );
            }
        }

        /// <summary>
        /// Centres text both ways in its rectangle and stops wrapping, so a label too wide for its
        /// box stays on one line.
        /// </summary>
        private static StringFormat CreateCenteredFormat()
        {
            return new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap
            };
        }

        /// <summary>
        /// Works out which hit areas contain the pointer; areas may overlap, so more than one flag
        /// can be true.
        /// </summary>
        private void OnSoundMenuMouseMove(object? sender, MouseEventArgs e)
        {
            bool nextOn = OnBounds.Contains(e.X, e.Y);
            bool nextOff = OffBounds.Contains(e.X, e.Y);
            bool nextBack = BackBounds.Contains(e.X, e.Y);
            bool nextClose = CloseBounds.Contains(e.X, e.Y);

            // Skips cursor changes and the bitmap rebuild when nothing changed, since each render
            // allocates a full-size bitmap.
            if (nextOn == hoveringOn
                && nextOff == hoveringOff
                && nextBack == hoveringBack
                && nextClose == hoveringClose)
            {
                return;
            }

            hoveringOn = nextOn;
            hoveringOff = nextOff;
            hoveringBack = nextBack;
            hoveringClose = nextClose;

            // Hand cursor whenever any clickable area, including the undrawn close area, is under
            // the pointer.
            Cursor = hoveringOn || hoveringOff || hoveringBack || hoveringClose
                ? Cursors.Hand
                : Cursors.Default;

            RenderLayeredWindow();
        }

        /// <summary>
        /// Clears all hover state so no highlight remains after the pointer leaves.
        /// </summary>
        private void OnSoundMenuMouseLeave(object? sender, EventArgs e)
        {
            hoveringOn = false;
            hoveringOff = false;
            hoveringBack = false;
            hoveringClose = false;

            Cursor = Cursors.Default;

            RenderLayeredWindow();
        }

        /// <summary>
        /// Only left clicks count; the first matching area wins, in the order close, back, ON, OFF.
        /// </summary>
        private void OnSoundMenuMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Closing and Back share one path, so the caller sees the same result for both.
            if (CloseBounds.Contains(e.X, e.Y))
            {
                ReturnToPauseMenu();
                return;
            }

            if (BackBounds.Contains(e.X, e.Y))
            {
                ReturnToPauseMenu();
                return;
            }

            // Saves the new setting first, then re-renders so the highlight reads the updated
            // SoundEnabled.
            if (OnBounds.Contains(e.X, e.Y))
            {
                Core.SoundManager.SetSoundEnabled(true);
                RenderLayeredWindow();
                return;
            }

            if (OffBounds.Contains(e.X, e.Y))
            {
                Core.SoundManager.SetSoundEnabled(false);
                RenderLayeredWindow();
            }
        }

        /// <summary>
        /// Escape is the only handled key; it leaves the menu the same way Back does.
        /// </summary>
        private void OnSoundMenuKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
            {
                return;
            }

            // Marks the key as consumed so no further KeyPress is raised for it.
            e.Handled = true;
            e.SuppressKeyPress = true;
            ReturnToPauseMenu();
        }

        /// <summary>
        /// Setting DialogResult and closing ends a ShowDialog call with OK.
        /// </summary>
        private void ReturnToPauseMenu()
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Draws a full frame offscreen and hands it to UpdateLayeredWindow; this is the only way
        /// the window's look changes.
        /// </summary>
        private void RenderLayeredWindow()
        {
            // Does nothing before the handle exists, after disposal or with an empty client area,
            // because a zero-sized Bitmap would throw.
            if (!IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }

            // UpdateLayeredWindow with per-pixel alpha expects premultiplied colours, so the
            // bitmap uses the premultiplied ARGB format.
            using (var layer = new Bitmap(
                ClientSize.Width,
                ClientSize.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb
            ))
            {
                // The Graphics is disposed before GetHbitmap so all drawing is finished in the
                // bitmap.
                using (var graphics = Graphics.FromImage(layer))
                {
                    DrawSoundMenu(graphics);
                }

                // A memory DC compatible with the screen holds the bitmap as the update source.
                IntPtr screenDc = GetDC(IntPtr.Zero);
                IntPtr memoryDc = CreateCompatibleDC(screenDc);
                // GetHbitmap makes a separate GDI bitmap that this method owns and deletes in the
                // finally block.
                IntPtr bitmapHandle = layer.GetHbitmap(Color.FromArgb(0));
                // The DC's previous bitmap is kept so it can be selected back before cleanup.
                IntPtr oldBitmap = SelectObject(memoryDc, bitmapHandle);

                try
                {
                    var size = new SIZE(ClientSize.Width, ClientSize.Height);
                    var sourcePoint = new POINT(0, 0);
                    // Current Location is passed each time, so the layered window is placed where
                    // the form says it is.
                    var destinationPoint = new POINT(Location.X, Location.Y);
                    // Constant alpha 255 leaves the per-pixel alpha unchanged; AC_SRC_ALPHA makes
                    // Windows use the bitmap's own alpha channel.
                    var blend = new BLENDFUNCTION
                    {
                        BlendOp = AC_SRC_OVER,
                        BlendFlags = 0,
                        SourceConstantAlpha = 255,
                        AlphaFormat = AC_SRC_ALPHA
                    };

                    // Colour key 0 is ignored because ULW_ALPHA is set; the return value is not
                    // checked.
                    UpdateLayeredWindow(
                        Handle,
                        screenDc,
                        ref destinationPoint,
                        ref size,
                        memoryDc,
                        ref sourcePoint,
                        0,
                        ref blend,
                        ULW_ALPHA
                    );
                }
                finally
                {
                    // The bitmap is deselected before deletion because a GDI object still selected
                    // into a DC cannot be deleted; then the DCs are freed.
                    SelectObject(memoryDc, oldBitmap);
                    DeleteObject(bitmapHandle);
                    DeleteDC(memoryDc);
                    ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }

        /// <summary>
        /// Adds WS_EX_LAYERED when the handle is created, which UpdateLayeredWindow requires.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;
                createParams.ExStyle |= WS_EX_LAYERED;
                return createParams;
            }
        }

        /// <summary>
        /// Matches the Win32 POINT and SIZE layouts: two sequential 32-bit ints.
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
            public int Width;
            public int Height;

            public SIZE(int width, int height)
            {
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Matches Win32 BLENDFUNCTION: four bytes with no padding, passed by reference.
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
        /// Unhooks the handlers and releases the images and font collection before base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                MouseMove -= OnSoundMenuMouseMove;
                MouseLeave -= OnSoundMenuMouseLeave;
                MouseDown -= OnSoundMenuMouseDown;
                KeyDown -= OnSoundMenuKeyDown;

                // fontFamily is not disposed separately; it belongs to the fonts collection
                // disposed just after.
                backplateImage.Dispose();
                buttonImage.Dispose();
                textInputBoxImage.Dispose();
                fonts.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
