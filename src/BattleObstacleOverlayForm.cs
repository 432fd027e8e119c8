/*
 * Shows one battle obstacle as a borderless, topmost, click-through layered window that sits over
 * the obstacle's position on a chosen screen. The obstacle's Bounds are treated as relative to the
 * target screen, and the window is that rectangle grown by OverlayPadding on every side. The
 * constructor sizes the window and OnShown draws it for the first time, because drawing needs a
 * window handle. After that, SyncToObstacle moves or resizes the window when needed, clips it to
 * the target screen and redraws it. Drawing is done by hand into an ARGB bitmap and pushed with
 * UpdateLayeredWindow, so WinForms painting never runs.
 */
using DesktopGalleonReborn.Game.Battle;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DesktopGalleonReborn;

/// <summary>
/// The Win32 extended-style and blend values below are the named constants used by CreateParams and
/// UpdateLayeredWindow.
/// </summary>
public sealed class BattleObstacleOverlayForm : Form
{
    private readonly Screen targetScreen;
    private readonly BattleObstacle obstacle;

    /// <summary>
    /// Transparent margin, in pixels, added on each side of the obstacle image; it appears in both
    /// position formulas and in DrawObstacle.
    /// </summary>
    private const int OverlayPadding = 8;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    /// <summary>
    /// Pack = 1 keeps the two ints laid out back to back, as the native POINT expects when it is
    /// passed by ref.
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
    /// Four single bytes in the native BLENDFUNCTION order; UpdateLayeredWindow reads them to
    /// decide how the bitmap is blended.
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

    public BattleObstacleOverlayForm(
        Screen screen,
        BattleObstacle obstacle)
    {
        targetScreen = screen;
        this.obstacle = obstacle;

        // Bounds are set here before the handle exists, so no drawing happens yet; OnShown draws
        // the first frame.
        ConfigureForm();
        UpdateOverlayBounds();
    }

    private void ConfigureForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = false;
        BackColor = Color.Black;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Bounds are set again and the clip and render are repeated now, because
        // RenderLayeredWindow does nothing until the handle has been created.
        UpdateOverlayBounds();
        ApplyTargetScreenClip();
        RenderLayeredWindow();
    }

    public void SyncToObstacle()
    {
        if (IsDisposed)
        {
            return;
        }

        // The formulas below must stay in step with UpdateOverlayBounds. For example, bounds
        // (100.4, 50.6, 63.2, 40) on a screen whose Left is 1920 and Top is 0 give X = 1920 + 100
        // - 8 = 2012, Y = 0 + 51 - 8 = 43, and a size of (64 + 16) by (40 + 16) = 80 by 56.
        RectangleF bounds = obstacle.Bounds;

        int desiredX =
            targetScreen.Bounds.Left +
            (int)Math.Round(bounds.X) -
            OverlayPadding;

        int desiredY =
            targetScreen.Bounds.Top +
            (int)Math.Round(bounds.Y) -
            OverlayPadding;

        int desiredWidth =
            (int)Math.Ceiling(bounds.Width) +
            OverlayPadding * 2;

        int desiredHeight =
            (int)Math.Ceiling(bounds.Height) +
            OverlayPadding * 2;

        // SetBounds runs only when something differs, so a still obstacle causes no move. The
        // window is still redrawn every time, which picks up image or opacity changes.
        if (Left != desiredX ||
            Top != desiredY ||
            Width != desiredWidth ||
            Height != desiredHeight)
        {
            SetBounds(
                desiredX,
                desiredY,
                desiredWidth,
                desiredHeight);
        }

        ApplyTargetScreenClip();
        RenderLayeredWindow();
    }

    private void ApplyTargetScreenClip()
    {
        if (IsDisposed)
        {
            return;
        }

        // Bounds are in screen coordinates here, so the overlap with targetScreen.Bounds is the
        // part of the window that lies on the target screen.
        Rectangle visibleArea =
            Rectangle.Intersect(
                Bounds,
                targetScreen.Bounds);

        Region? previousRegion = Region;
        var clickableRegion = new Region();

        // The region starts out empty, so a window lying entirely off the target screen is clipped
        // away completely.
        clickableRegion.MakeEmpty();

        if (!visibleArea.IsEmpty)
        {
            // The overlap is shifted into window-local coordinates. For example, if the window's
            // Left is 1910 and the screen starts at 1920, localArea.X is 10 and the 10-pixel strip
            // that falls off the screen is cut.
            Rectangle localArea =
                new(
                    visibleArea.Left - Left,
                    visibleArea.Top - Top,
                    visibleArea.Width,
                    visibleArea.Height);

            clickableRegion.Union(localArea);
        }

        Region = clickableRegion;

        // The old Region is disposed only after the new one has been assigned, so the form is
        // never left holding a disposed region.
        previousRegion?.Dispose();
    }
    /// <summary>
    /// Uses the same formula as SyncToObstacle but always calls SetBounds; it is used before the
    /// first render.
    /// </summary>
    private void UpdateOverlayBounds()
    {
        RectangleF bounds = obstacle.Bounds;

        int overlayWidth =
            (int)Math.Ceiling(bounds.Width) +
            OverlayPadding * 2;

        int overlayHeight =
            (int)Math.Ceiling(bounds.Height) +
            OverlayPadding * 2;

        SetBounds(
            targetScreen.Bounds.Left +
            (int)Math.Round(bounds.X) -
            OverlayPadding,
            targetScreen.Bounds.Top +
            (int)Math.Round(bounds.Y) -
            OverlayPadding,
            overlayWidth,
            overlayHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This layered form is rendered manually by RenderLayeredWindow.
        // Intentionally leave WinForms painting disabled.
    }

    private void DrawObstacle(
        Graphics graphics)
    {
        // The bitmap is cleared to fully transparent so the padding ring and any clear pixels in
        // the image let the desktop show through.
        graphics.Clear(Color.Transparent);

        graphics.SmoothingMode =
            System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        graphics.InterpolationMode =
            System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        graphics.PixelOffsetMode =
            System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        // The image is stretched into the client area minus the padding. ClientSize matches the
        // window size here because the form has no border.
        Rectangle destination =
            new(
                OverlayPadding,
                OverlayPadding,
                ClientSize.Width - OverlayPadding * 2,
                ClientSize.Height - OverlayPadding * 2);

        graphics.DrawImage(
            obstacle.CurrentImage,
            destination);
    }

    private void RenderLayeredWindow()
    {
        // A Bitmap cannot be created with a zero width or height, and UpdateLayeredWindow needs
        // Handle. Without this guard, rendering before the form is shown or at zero size would
        // fail.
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
            DrawObstacle(graphics);
        }

        // The screen DC is the destination DC. The memory DC holds the GDI bitmap that
        // UpdateLayeredWindow copies from.
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc =
            CreateCompatibleDC(screenDc);

        IntPtr hBitmap =
            bitmap.GetHbitmap(Color.FromArgb(0));

        IntPtr oldBitmap =
            SelectObject(memoryDc, hBitmap);

        try
        {
            SIZE size =
                new SIZE(
                    ClientSize.Width,
                    ClientSize.Height);

            POINT sourcePoint =
                new POINT(0, 0);

            // Left and Top are screen coordinates, so the layered window is placed exactly where
            // SetBounds put the form.
            POINT destinationPoint =
                new POINT(
                    Left,
                    Top);

            // SourceConstantAlpha scales the whole image by obstacle.Opacity, where 255 leaves it
            // unchanged. AC_SRC_ALPHA makes the bitmap's own per-pixel alpha count as well.
            BLENDFUNCTION blend =
                new BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha =
                        obstacle.Opacity,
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
            // The old bitmap is selected back in first, because a GDI bitmap cannot be deleted
            // while it is still selected into a DC. Then the memory DC is deleted and the screen
            // DC released.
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
            CreateParams parameters =
                base.CreateParams;

            // WS_EX_LAYERED is needed for UpdateLayeredWindow to work. WS_EX_TOOLWINDOW keeps the
            // window off the taskbar and Alt+Tab. WS_EX_NOACTIVATE and WS_EX_TRANSPARENT stop it
            // from taking focus and let mouse input pass through to the windows beneath.
            parameters.ExStyle |=
                WS_EX_LAYERED |
                WS_EX_TOOLWINDOW |
                WS_EX_NOACTIVATE |
                WS_EX_TRANSPARENT;

            return parameters;
        }
    }

    /// <summary>
    /// Together with WS_EX_NOACTIVATE, this keeps showing the overlay from taking focus away from
    /// the active window.
    /// </summary>
    protected override bool ShowWithoutActivation =>
        true;
}
