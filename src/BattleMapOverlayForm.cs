/*
 * Shows a "Return to Battle" button in a borderless, topmost layered window that sits just past
 * the bottom-right corner of a BattleHud. Each frame is drawn into an off-screen ARGB bitmap and
 * pushed to the screen with UpdateLayeredWindow, so normal painting is bypassed. SyncToHudPosition
 * must set the window bounds before a render, because the render uses the current size and
 * position. Mouse handlers track hover and re-render when it changes. A left click on the button
 * raises LockedReturnClicked while the map message is open; otherwise it plays a sound and raises
 * ReturnToBattleClicked.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class BattleMapOverlayForm : Form
{
    /// <summary>
    /// Margin around the button inside the window. ReturnButtonRect starts at this offset, and the
    /// window is twice this value larger on each axis.
    /// </summary>
    private const int OverlayPadding = 12;
    /// <summary>
    /// Scales are applied to the image's pixel size. For example, a 100x40 image gives a 275x80
    /// button.
    /// </summary>
    private const float ReturnButtonWidthScale = 2.75f;
    private const float ReturnButtonHeightScale = 2.00f;
    /// <summary>
    /// Offsets from the HUD's bottom-right corner to the button's top-left, after the button width
    /// has been subtracted.
    /// </summary>
    private const int ReturnButtonOffsetX = -48;
    private const int ReturnButtonOffsetY = -31;
    /// <summary>
    /// Win32 values for the hit-test message and result codes, the extended window styles, and the
    /// alpha-blend settings used by RenderLayeredWindow.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTTRANSPARENT = -1;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr windowHandle,
        IntPtr destinationDc,
        ref POINT destinationPoint,
        ref SIZE size,
        IntPtr sourceDc,
        ref POINT sourcePoint,
        int colorKey,
        ref BLENDFUNCTION blend,
        int flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr graphicsObject);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr graphicsObject);

    /// <summary>
    /// The button font's family comes from this collection, so the collection is kept for the
    /// form's lifetime and disposed after the font.
    /// </summary>
    private readonly PrivateFontCollection fonts = new();
    private readonly Screen targetScreen;
    private readonly BattleHud battleHud;
    private readonly Image returnButtonImage;
    private readonly Font returnButtonFont;

    /// <summary>
    /// Starts true, so any click before SetMapMessageOpen(false) takes the locked path.
    /// </summary>
    private bool mapMessageOpen = true;
    private bool hudVisible = true;
    private bool hoveringReturnButton;

    /// <summary>
    /// Recomputed on every access from the image size and rounded to whole pixels.
    /// </summary>
    private Size ReturnButtonSize => new(
        (int)Math.Round(returnButtonImage.Width * ReturnButtonWidthScale),
        (int)Math.Round(returnButtonImage.Height * ReturnButtonHeightScale));

    private Rectangle ReturnButtonRect => new(
        OverlayPadding,
        OverlayPadding,
        ReturnButtonSize.Width,
        ReturnButtonSize.Height);

    public event Action? ReturnToBattleClicked;
    public event Action? LockedReturnClicked;

    /// <summary>
    /// ConfigureForm runs before the assets are checked, and a missing image or font throws
    /// FileNotFoundException out of the constructor. Families[0] assumes the font file adds exactly
    /// one family.
    /// </summary>
    public BattleMapOverlayForm(Screen screen, BattleHud hud)
    {
        targetScreen = screen;
        battleHud = hud;
        ConfigureForm();
        string buttonPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI", "DONEBUTTON.PNG");
        string fontPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF");
        if (!File.Exists(buttonPath)) throw new FileNotFoundException("Required battle-map button asset was not found: DONEBUTTON.PNG", buttonPath);
        if (!File.Exists(fontPath)) throw new FileNotFoundException("Required battle-map font was not found: CAPTKL__.TTF", fontPath);
        returnButtonImage = Image.FromFile(buttonPath);
        fonts.AddFontFile(fontPath);
        returnButtonFont = new Font(fonts.Families[0], 15f, FontStyle.Regular, GraphicsUnit.Point);

        MouseDown += OnOverlayMouseDown;
        MouseMove += OnOverlayMouseMove;
        MouseLeave += OnOverlayMouseLeave;
    }

    public void SetMapMessageOpen(bool open)
    {
        mapMessageOpen = open;
        InvalidateOverlay();
    }

    /// <summary>
    /// When showing, the form is positioned and rendered before Show so the first visible frame is
    /// correct. When hiding, hover is cleared so the glow does not reappear on the next show.
    /// </summary>
    public void SetHudVisible(bool visible)
    {
        hudVisible = visible;
        if (visible)
        {
            SyncToHudPosition();
            RenderLayeredWindow();
            if (!Visible)
                Show();
            BringToFront();
        }
        else
        {
            hoveringReturnButton = false;
            Cursor = Cursors.Default;
            Hide();
        }
    }

    /// <summary>
    /// HUD bounds are treated as relative to targetScreen, since the screen origin is added. For
    /// example, with HUD Right 800, Bottom 600 and a 275x80 button: left = 800-275-48 = 477 and top
    /// = 600-31 = 569, so the window is at screen origin + (465, 557) with size 299x104.
    /// </summary>
    public void SyncToHudPosition()
    {
        Rectangle hudBounds = battleHud.Bounds;
        Size buttonSize = ReturnButtonSize;

        int left = hudBounds.Right - buttonSize.Width + ReturnButtonOffsetX;
        int top = hudBounds.Bottom + ReturnButtonOffsetY;

        SetBounds(
            targetScreen.Bounds.Left + left - OverlayPadding,
            targetScreen.Bounds.Top + top - OverlayPadding,
            buttonSize.Width + OverlayPadding * 2,
            buttonSize.Height + OverlayPadding * 2);
    }

    private void ConfigureForm()
    {
        // Fixed scaling keeps the window at the exact pixel size computed in SyncToHudPosition.
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = false;
        DoubleBuffered = false;
    }

    /// <summary>
    /// The handle exists by this point, so the first layered render can take place.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        SyncToHudPosition();
        RenderLayeredWindow();
        BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Layered overlays are drawn through UpdateLayeredWindow rather than WM_PAINT.
    }

    private void DrawOverlay(Graphics graphics)
    {
        // Clearing to transparent leaves every pixel outside the button at zero alpha in the
        // layered bitmap.
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        Rectangle buttonRect = ReturnButtonRect;
        graphics.DrawImage(returnButtonImage, buttonRect);

        if (hoveringReturnButton)
        {
            // For a 275x80 button at (12,12), Inflate gives (36,22,227,60), and the later shifts
            // give (35,35,232,38): a thin band over the middle of the image.
            Rectangle glowRect = buttonRect;
            glowRect.Inflate(-24, -10);
            glowRect.X -= 1;
            glowRect.Width += 5;
            glowRect.Y += 13;
            glowRect.Height -= 22;
            // The two Transparent constructor colors are replaced by InterpolationColors: faint
            // red at both edges and stronger red at the centre.
            using var glowBrush = new LinearGradientBrush(glowRect, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
            {
                InterpolationColors = new ColorBlend
                {
                    Colors = new[]
                    {
                        Color.FromArgb(30, 140, 0, 0),
                        Color.FromArgb(125, 190, 0, 0),
                        Color.FromArgb(30, 140, 0, 0),
                    },
                    Positions = new[] { 0f, 0.5f, 1f }
                }
            };
            graphics.FillRectangle(glowBrush, glowRect);
        }

        // Yellow text while hovered, red otherwise.
        using var textBrush = new SolidBrush(hoveringReturnButton ? Color.FromArgb(255, 215, 45) : Color.FromArgb(190, 0, 0));
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // The text area is nudged 11 px right, narrowed by 16 px and moved 5 px down before
        // centring.
        var textRect = buttonRect;
        textRect.X += 11;
        textRect.Width -= 16;
        textRect.Y += 5;
        graphics.DrawString("Return to Battle", returnButtonFont, textBrush, textRect, format);

    }

    /// <summary>
    /// Only a left press inside the button acts. Presses elsewhere, or while the HUD is hidden, are
    /// ignored.
    /// </summary>
    private void OnOverlayMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        if (!hudVisible || !ReturnButtonRect.Contains(e.Location))
            return;

        Cursor = Cursors.Hand;

        // While the map message is open, only the locked event fires, with no button sound.
        if (mapMessageOpen)
            LockedReturnClicked?.Invoke();
        else
        {
            SoundManager.PlayGuiButton();
            ReturnToBattleClicked?.Invoke();
        }
    }

    /// <summary>
    /// The overlay is redrawn only when hover state changes, not on every move.
    /// </summary>
    private void OnOverlayMouseMove(object? sender, MouseEventArgs e)
    {
        if (!hudVisible)
        {
            Cursor = Cursors.Default;
            return;
        }

        bool nextHover = ReturnButtonRect.Contains(e.Location);
        if (nextHover != hoveringReturnButton)
        {
            hoveringReturnButton = nextHover;
            InvalidateOverlay();
        }

        Cursor = nextHover ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>
    /// Leaving the window always ends hover, since no move event arrives outside it.
    /// </summary>
    private void OnOverlayMouseLeave(object? sender, EventArgs e)
    {
        if (hoveringReturnButton)
        {
            hoveringReturnButton = false;
            InvalidateOverlay();
        }

        Cursor = Cursors.Default;
    }

    /// <summary>
    /// WM_NCHITTEST carries screen coordinates in the low and high 16 bits of LParam. The cast to
    /// short keeps negative values on monitors left of or above the primary one. Only points inside
    /// the button report HTCLIENT; the rest of the window reports HTTRANSPARENT.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WM_NCHITTEST)
        {
            int lParam = unchecked((int)message.LParam.ToInt64());
            Point screenPoint = new(unchecked((short)lParam), unchecked((short)(lParam >> 16)));
            Point clientPoint = PointToClient(screenPoint);
            message.Result = new IntPtr(ReturnButtonRect.Contains(clientPoint) ? HTCLIENT : HTTRANSPARENT);
            return;
        }

        base.WndProc(ref message);
    }

    /// <summary>
    /// Skipped while hidden; SetHudVisible(true) renders again before showing.
    /// </summary>
    private void InvalidateOverlay()
    {
        if (hudVisible)
            RenderLayeredWindow();
    }

    private void RenderLayeredWindow()
    {
        // Returns without drawing before the handle exists, after disposal, or at zero size, since
        // no bitmap or layered update is possible then.
        if (!IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return;

        using var buffer = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(buffer))
            DrawOverlay(graphics);

        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        // The GDI handles created here are released in the finally block.
        IntPtr bitmapHandle = buffer.GetHbitmap(Color.FromArgb(0));
        IntPtr previousBitmap = SelectObject(memoryDc, bitmapHandle);

        try
        {
            SIZE size = new(ClientSize.Width, ClientSize.Height);
            POINT source = new(0, 0);
            // Uses the form's current Left and Top, so the position set by SyncToHudPosition is
            // applied together with the new pixels.
            POINT position = new(Left, Top);
            // Full constant alpha combined with AC_SRC_ALPHA makes each pixel's own alpha control
            // its transparency.
            BLENDFUNCTION blend = new()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

            UpdateLayeredWindow(Handle, screenDc, ref position, ref size, memoryDc, ref source, 0, ref blend, ULW_ALPHA);
        }
        finally
        {
            // The previous bitmap is selected back before the bitmap is deleted, and the DCs are
            // freed last, in reverse order of creation.
            SelectObject(memoryDc, previousBitmap);
            DeleteObject(bitmapHandle);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// The layered style is required for UpdateLayeredWindow, and the tool-window style keeps the
    /// overlay out of the task switcher.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            parameters.ExStyle |= WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            return parameters;
        }
    }

    /// <summary>
    /// Handlers are detached and the image, font and font collection are disposed in that order,
    /// the font before the collection it came from.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            MouseDown -= OnOverlayMouseDown;
            MouseMove -= OnOverlayMouseMove;
            MouseLeave -= OnOverlayMouseLeave;
            returnButtonImage.Dispose();
            returnButtonFont.Dispose();
            fonts.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The field order matches the Win32 layout expected by UpdateLayeredWindow.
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

    [StructLayout(LayoutKind.Sequential)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }
}
