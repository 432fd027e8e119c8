/*
 * Shows one battle pickup as a borderless, always-on-top window that mouse clicks pass through,
 * drawn with per-pixel alpha. The constructor sizes the window from DesiredBounds, but nothing is
 * drawn until OnShown, because RenderLayeredWindow returns early while no handle exists. After
 * that, the owner calls SyncToPowerUpPosition to follow the pickup's moving bounds and SetOpacity
 * to fade it. Both end in RenderLayeredWindow, which paints the pickup's image into a fresh 32-bit
 * bitmap and hands it to UpdateLayeredWindow with the window's position and the current constant
 * alpha. Painting through OnPaint is switched off.
 */
using DesktopGalleonReborn.Game.Battle;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DesktopGalleonReborn;

/// <summary>
/// One click-through layered window per pickup, the sibling of BattleObstacleOverlayForm. It is
/// placed over powerUp.Bounds, which are relative to targetScreen's top-left, and redrawn only
/// through UpdateLayeredWindow with the constant alpha given to SetOpacity.
/// </summary>
public sealed class BattlePowerUpOverlayForm : Form
{
    /// <summary>
    /// Its Bounds give the screen origin that the pickup's screen-relative bounds are offset by.
    /// </summary>
    private readonly Screen targetScreen;
    /// <summary>
    /// Read on every sync and render; the form keeps no copy of the pickup's position or image.
    /// </summary>
    private readonly BattlePowerUp powerUp;

    /// <summary>
    /// Starts at the pickup's own opacity, which is 0 at spawn, so a new pickup fades in.
    /// </summary>
    private byte opacity;

    /// <summary>
    /// Empty margin in pixels on each side of the image, so the window is 16 px wider and taller
    /// than the pickup.
    /// </summary>
    private const int OverlayPadding = 8;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    /// <summary>
    /// ULW_ALPHA makes UpdateLayeredWindow use the blend function. AC_SRC_ALPHA makes it also
    /// honour the bitmap's own per-pixel alpha, so the cleared area around the image stays
    /// see-through.
    /// </summary>
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    /// <summary>
    /// These Win32 layouts are passed by reference to UpdateLayeredWindow, so their field order
    /// must match the native structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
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
    /// Four single-byte fields, in the order the native BLENDFUNCTION expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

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
    private static extern int ReleaseDC(
        IntPtr windowHandle,
        IntPtr deviceContext);

    /// <summary>
    /// Device-context helpers used only by RenderLayeredWindow, which releases every handle it
    /// takes in its finally block.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(
        IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(
        IntPtr deviceContext,
        IntPtr graphicsObject);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr graphicsObject);

    public BattlePowerUpOverlayForm(
        Screen screen,
        BattlePowerUp powerUp)
    {
        targetScreen = screen;
        this.powerUp = powerUp;
        opacity = powerUp.Opacity;

        // No auto-scaling, so the pixel sizes from DesiredBounds are used unchanged.
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = false;
        BackColor = Color.Black;

        // Only the size and place are set here, before any handle exists; the first draw waits for
        // OnShown.
        SetBounds(
            DesiredBounds.X,
            DesiredBounds.Y,
            DesiredBounds.Width,
            DesiredBounds.Height);
    }

    /// <summary>
    /// The pickup's bounds on targetScreen, widened by the padding on every side.
    /// </summary>
    private Rectangle DesiredBounds
    {
        get
        {
            // Example: bounds (100.4, 50.6, 40.2, 40) on a screen whose top-left is (1920, 0) give
            // X 1920+100−8 = 2012, Y 0+51−8 = 43, width 41+16 = 57 and height 40+16 = 56. Position
            // is rounded and size is rounded up, so the image is never cut.
            RectangleF bounds = powerUp.Bounds;

            return new Rectangle(
                targetScreen.Bounds.Left + (int)Math.Round(bounds.X) - OverlayPadding,
                targetScreen.Bounds.Top + (int)Math.Round(bounds.Y) - OverlayPadding,
                (int)Math.Ceiling(bounds.Width) + OverlayPadding * 2,
                (int)Math.Ceiling(bounds.Height) + OverlayPadding * 2);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The first render happens here, because by now the handle exists, which
        // RenderLayeredWindow needs.
        SyncToPowerUpPosition();
    }

    /// <summary>
    /// Moves the window to the pickup as it bobs, then redraws it.
    /// </summary>
    public void SyncToPowerUpPosition()
    {
        if (IsDisposed)
        {
            return;
        }

        Rectangle desired = DesiredBounds;

        // SetBounds is skipped when nothing moved, but the window is redrawn on every call, moved
        // or not.
        if (Bounds != desired)
        {
            SetBounds(
                desired.X,
                desired.Y,
                desired.Width,
                desired.Height);
        }

        RenderLayeredWindow();
    }

    /// <summary>
    /// Sets the constant alpha of the whole window and redraws it when it changed.
    /// </summary>
    public void SetOpacity(byte value)
    {
        // Skipping an unchanged value avoids rebuilding the whole bitmap each time the owner
        // reports the same opacity.
        if (IsDisposed || opacity == value)
        {
            return;
        }

        opacity = value;
        RenderLayeredWindow();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This layered form is rendered manually by RenderLayeredWindow.
    }

    private void RenderLayeredWindow()
    {
        // Without a handle there is no window to update, and a bitmap of zero width or height
        // cannot be created.
        if (
            !IsHandleCreated ||
            IsDisposed ||
            ClientSize.Width <= 0 ||
            ClientSize.Height <= 0)
        {
            return;
        }

        using Bitmap bitmap =
            new(
                ClientSize.Width,
                ClientSize.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            // Cleared to fully transparent, so only the image's own pixels show and the padding
            // stays invisible.
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The image belongs to the pickup, which disposes it.
            graphics.DrawImage(
                powerUp.Image,
                new Rectangle(
                    OverlayPadding,
                    OverlayPadding,
                    ClientSize.Width - OverlayPadding * 2,
                    ClientSize.Height - OverlayPadding * 2));
        }

        // The memory DC holds the bitmap as the source, and the screen DC is the destination for
        // UpdateLayeredWindow.
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        IntPtr hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
        // The previous selection is kept so it can be put back before the bitmap is deleted,
        // because GDI must not delete an object still selected into a DC.
        IntPtr oldBitmap = SelectObject(memoryDc, hBitmap);

        try
        {
            SIZE size = new SIZE(ClientSize.Width, ClientSize.Height);
            POINT sourcePoint = new POINT(0, 0);
            // Passing the window's own screen position means this call also places the window, so
            // it follows SetBounds.
            POINT destinationPoint = new POINT(Left, Top);

            BLENDFUNCTION blend =
                new BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = opacity,
                    AlphaFormat = AC_SRC_ALPHA
                };

            UpdateLayeredWindow(
                Handle,
                screenDc,
                ref destinationPoint,
                ref size,
                memoryDc,
                ref sourcePoint,
                0,
                ref blend,
                ULW_ALPHA);
        }
        finally
        {
            // Cleanup runs in reverse order of acquisition, even if UpdateLayeredWindow throws.
            SelectObject(memoryDc, oldBitmap);
            DeleteObject(hBitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;

            // Layered, so UpdateLayeredWindow can draw it. Tool window, so it stays out of the
            // taskbar and task switcher. No-activate, so it never takes focus. Transparent, so
            // mouse input passes to whatever lies beneath.
            parameters.ExStyle |=
                WS_EX_LAYERED |
                WS_EX_TOOLWINDOW |
                WS_EX_NOACTIVATE |
                WS_EX_TRANSPARENT;

            return parameters;
        }
    }

    /// <summary>
    /// Showing the form does not take focus from the battle's other windows.
    /// </summary>
    protected override bool ShowWithoutActivation =>
        true;
}
