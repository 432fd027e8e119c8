/*
 * Hosts a BattleHud on a borderless, topmost, non-activating layered window whose size is the
 * HUD's bounds plus an 18-pixel margin on each side. The HUD works in coordinates measured from
 * the target screen's top-left corner, so each mouse position is converted from client or cursor
 * coordinates into that space before hit tests, clicks or drags. Painting is bypassed:
 * RenderLayeredWindow draws the HUD into a premultiplied-alpha bitmap and pushes it with
 * UpdateLayeredWindow, so per-pixel alpha decides what shows. WM_NCHITTEST reports transparent
 * outside the HUD and its controls, so clicks there fall through to the windows beneath. Callers
 * drive it through the Set methods and RefreshHud, and are told about drags through HudMoved and
 * HudDragEnded.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DesktopGalleonReborn;

public sealed class BattleHudOverlayForm : Form
{
    /// <summary>
    /// Win32 hit-test codes. Returning HTTRANSPARENT from WM_NCHITTEST passes the mouse to the
    /// window underneath, while HTCLIENT keeps it here.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTTRANSPARENT = -1;
    /// <summary>
    /// Extended styles added in CreateParams: layered for per-pixel alpha, tool window to keep it
    /// off the taskbar and Alt+Tab, and no-activate so clicks don't take focus.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// ULW_ALPHA with AC_SRC_ALPHA makes UpdateLayeredWindow use the bitmap's own per-pixel alpha,
    /// which must be premultiplied.
    /// </summary>
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;
    /// <summary>
    /// Margin on every side of the HUD, matched by the translation in DrawOverlay. A HUD at (100,
    /// 50) sized 200×80 gives a window at screen offset (82, 32) sized 236×116.
    /// </summary>
    private const int OverlayPadding = 18;

    private readonly Screen targetScreen;
    private readonly BattleHud battleHud;
    /// <summary>
    /// mapMode and mapMessageOpen only act together: while both are set, MouseDown swallows presses
    /// on the four persistent controls.
    /// </summary>
    private bool mapMode;
    private bool mapMessageOpen;
    /// <summary>
    /// hudVisible gates both rendering and input; interactionEnabled gates input only, so the HUD
    /// can stay drawn but inert.
    /// </summary>
    private bool hudVisible = true;
    private bool interactionEnabled = true;

    /// <summary>
    /// Sequential layouts matching the native POINT, SIZE and BLENDFUNCTION structs, passed by
    /// reference to UpdateLayeredWindow.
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

    /// <summary>
    /// Composites the bitmap selected into a memory DC onto the screen at the given position and
    /// size. RenderLayeredWindow discards the return value.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        nint windowHandle,
        nint destinationDc,
        ref POINT destinationPoint,
        ref SIZE size,
        nint sourceDc,
        ref POINT sourcePoint,
        int colorKey,
        ref BLENDFUNCTION blend,
        int flags);

    /// <summary>
    /// Each screen DC, memory DC and GDI bitmap acquired through these imports is released in
    /// RenderLayeredWindow's finally block.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetDC(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint windowHandle, nint deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(nint deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint SelectObject(nint deviceContext, nint graphicsObject);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(nint graphicsObject);

    /// <summary>
    /// HudMoved fires each time the window is moved to follow the HUD during or at the end of a
    /// drag. HudDragEnded fires once, after a drag ends.
    /// </summary>
    public event Action? HudMoved;
    public event Action? HudDragEnded;

    public BattleHudOverlayForm(Screen screen, BattleHud hud)
    {
        targetScreen = screen;
        battleHud = hud;

        ConfigureForm();

        MouseDown += OnOverlayMouseDown;
        MouseMove += OnOverlayMouseMove;
        MouseUp += OnOverlayMouseUp;
        MouseLeave += OnOverlayMouseLeave;
    }

    /// <summary>
    /// Showing recomputes bounds and renders before Show, so the window appears with current
    /// content. Hiding first ends any drag and releases mouse capture.
    /// </summary>
    public void SetHudVisible(bool visible)
    {
        hudVisible = visible;
        if (visible)
        {
            UpdateOverlayBounds();
            RenderLayeredWindow();
            if (!Visible)
                Show();
            return;
        }

        battleHud.EndDrag();
        Capture = false;
        Cursor = Cursors.Default;
        Hide();
    }

    /// <summary>
    /// Disabling ends an active drag and releases capture, because MouseMove stops forwarding
    /// positions while interaction is off.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        interactionEnabled = enabled;
        if (!enabled)
        {
            battleHud.EndDrag();
            Capture = false;
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Leaving map mode also clears mapMessageOpen, so a later SetMapMode(true) starts with the
    /// message closed.
    /// </summary>
    public void SetMapMode(bool enabled)
    {
        mapMode = enabled;
        if (!enabled)
            mapMessageOpen = false;
    }

    public void SetMapMessageOpen(bool open)
    {
        mapMessageOpen = open;
    }

    /// <summary>
    /// Does nothing while hidden. Otherwise it resizes to the HUD's current bounds and redraws, so
    /// it is the call to make after the HUD's content or size changes.
    /// </summary>
    public void RefreshHud()
    {
        if (!hudVisible)
            return;

        UpdateOverlayBounds();
        RenderLayeredWindow();
    }

    /// <summary>
    /// No auto-scaling keeps pixel sizes exact, since the window size comes straight from the HUD
    /// bounds. Double buffering is unused because content arrives through UpdateLayeredWindow.
    /// </summary>
    private void ConfigureForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = false;
        DoubleBuffered = false;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The HUD is positioned against the target screen's size first; the window is then resized
        // and drawn to match the bounds that result.
        battleHud.InitializePosition(targetScreen.Bounds.Size);
        UpdateOverlayBounds();
        RenderLayeredWindow();
    }

    /// <summary>
    /// Client point to screen, then minus the target screen's origin. On a monitor at (1920, 0),
    /// client (10, 10) of a window at (2000, 300) becomes screen (2010, 310) and HUD point (90,
    /// 310).
    /// </summary>
    private Point ClientToBattlePoint(Point clientPoint)
    {
        Point screenPoint = PointToScreen(clientPoint);
        return new Point(screenPoint.X - targetScreen.Bounds.Left, screenPoint.Y - targetScreen.Bounds.Top);
    }

    /// <summary>
    /// Same conversion from the live cursor. It is used during a drag and after it, when the window
    /// itself is moving under the pointer.
    /// </summary>
    private Point CursorToBattlePoint()
    {
        Point screenPoint = Cursor.Position;
        return new Point(screenPoint.X - targetScreen.Bounds.Left, screenPoint.Y - targetScreen.Bounds.Top);
    }

    /// <summary>
    /// Sets position and size together; this is used wherever the HUD's size may have changed.
    /// </summary>
    private void UpdateOverlayBounds()
    {
        Rectangle rect = battleHud.Bounds;
        SetBounds(
            targetScreen.Bounds.Left + rect.X - OverlayPadding,
            targetScreen.Bounds.Top + rect.Y - OverlayPadding,
            rect.Width + OverlayPadding * 2,
            rect.Height + OverlayPadding * 2);
    }

    /// <summary>
    /// Moves the window without resizing it, then raises HudMoved.
    /// </summary>
    private void MoveOverlayToHudPosition()
    {
        Rectangle rect = battleHud.Bounds;
        Location = new Point(
            targetScreen.Bounds.Left + rect.X - OverlayPadding,
            targetScreen.Bounds.Top + rect.Y - OverlayPadding);
        HudMoved?.Invoke();
    }

    /// <summary>
    /// Left empty. The window's pixels come from UpdateLayeredWindow, not from painting.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    private void DrawOverlay(Graphics graphics)
    {
        // Clears to fully transparent so the margin and any undrawn area let the desktop show
        // through.
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
        // Shifts HUD coordinates into bitmap space: a HUD X of 100 maps to bitmap X 18. Save and
        // Restore limit the transform to the HUD draw.
        graphics.TranslateTransform(-battleHud.Bounds.X + OverlayPadding, -battleHud.Bounds.Y + OverlayPadding);
        battleHud.Draw(graphics);
        graphics.Restore(state);
    }

    private void OnOverlayMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !hudVisible || !interactionEnabled)
            return;

        Point hudPoint = ClientToBattlePoint(e.Location);
        // While a map message is open in map mode, presses on the map, pause, close or hide
        // controls are swallowed without reaching HandleClick.
        bool persistentControl = battleHud.IsMapTabAtPoint(hudPoint)
            || battleHud.IsPauseTabAtPoint(hudPoint)
            || battleHud.IsCloseButtonAtPoint(hudPoint)
            || battleHud.IsHideButtonAtPoint(hudPoint);

        if (mapMode && mapMessageOpen && persistentControl)
        {
            Capture = false;
            Cursor = Cursors.Hand;
            return;
        }

        // HandleClick gets the first chance. If it consumes the press, no drag starts and capture
        // stays off.
        if (battleHud.HandleClick(hudPoint))
        {
            Capture = false;
            Cursor = Cursors.Hand;
            return;
        }

        // Otherwise BeginDrag decides whether this point starts a drag. Capture keeps MouseMove
        // and MouseUp coming even if the pointer leaves the window.
        if (battleHud.BeginDrag(hudPoint))
        {
            Capture = true;
            Cursor = Cursors.Default;
        }
    }

    private void OnOverlayMouseMove(object? sender, MouseEventArgs e)
    {
        if (!hudVisible || !interactionEnabled)
        {
            Cursor = Cursors.Default;
            return;
        }

        if (battleHud.IsDragging)
        {
            Point dragHudPoint = CursorToBattlePoint();
            // ContinueDrag receives the screen size and reports whether the HUD moved. Only then
            // is the window relocated.
            if (battleHud.ContinueDrag(dragHudPoint, targetScreen.Bounds.Size))
                MoveOverlayToHudPosition();
            Cursor = Cursors.Default;
            return;
        }

        // Hand cursor over the four clickable controls, default elsewhere.
        Point hudPoint = ClientToBattlePoint(e.Location);
        bool nearInteractionPoint = battleHud.IsMapTabAtPoint(hudPoint)
            || battleHud.IsPauseTabAtPoint(hudPoint)
            || battleHud.IsCloseButtonAtPoint(hudPoint)
            || battleHud.IsHideButtonAtPoint(hudPoint);
        Cursor = nearInteractionPoint ? Cursors.Hand : Cursors.Default;
    }

    private void OnOverlayMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        // The window is moved to the HUD's final position and HudDragEnded raised only when
        // EndDrag reports true.
        if (!battleHud.EndDrag())
            return;

        Capture = false;
        MoveOverlayToHudPosition();
        HudDragEnded?.Invoke();

        // The cursor is tested again after the drop, since the pointer may now sit over a control.
        Point hudPoint = CursorToBattlePoint();
        bool nearInteractionPoint = battleHud.IsMapTabAtPoint(hudPoint)
            || battleHud.IsPauseTabAtPoint(hudPoint)
            || battleHud.IsCloseButtonAtPoint(hudPoint)
            || battleHud.IsHideButtonAtPoint(hudPoint);
        Cursor = nearInteractionPoint ? Cursors.Hand : Cursors.Default;
    }

    private void OnOverlayMouseLeave(object? sender, EventArgs e)
    {
        // The cursor is left unchanged while a drag is in progress.
        if (!battleHud.IsDragging)
            Cursor = Cursors.Default;
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WM_NCHITTEST)
        {
            // lParam carries screen X and Y as signed 16-bit words. The short casts keep negative
            // coordinates on monitors left of or above the primary one.
            int x = unchecked((short)(long)message.LParam);
            int y = unchecked((short)((long)message.LParam >> 16));
            Point clientPoint = PointToClient(new Point(x, y));
            Point hudPoint = ClientToBattlePoint(clientPoint);
            // Points outside the HUD body and its controls answer HTTRANSPARENT so input reaches
            // the windows below. During a drag, every point answers HTCLIENT so the pointer stays
            // with this window.
            bool inHud = battleHud.IsDragging
                || battleHud.Contains(hudPoint)
                || battleHud.IsMapTabAtPoint(hudPoint)
                || battleHud.IsPauseTabAtPoint(hudPoint)
                || battleHud.IsCloseButtonAtPoint(hudPoint)
                || battleHud.IsHideButtonAtPoint(hudPoint);

            message.Result = (nint)(inHud ? HTCLIENT : HTTRANSPARENT);
            return;
        }

        base.WndProc(ref message);
    }

    private void RenderLayeredWindow()
    {
        // Skipped when there is no handle, the form is disposed or the client area is empty; a
        // zero-sized Bitmap would throw.
        if (!IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return;

        using Bitmap bitmap = new(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
            DrawOverlay(graphics);

        // The 32bpp premultiplied bitmap is turned into a GDI bitmap and selected into a memory DC
        // compatible with the screen, which is the source UpdateLayeredWindow reads.
        nint screenDc = GetDC(IntPtr.Zero);
        nint memoryDc = CreateCompatibleDC(screenDc);
        nint bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
        nint oldBitmap = SelectObject(memoryDc, bitmapHandle);

        try
        {
            SIZE size = new(ClientSize.Width, ClientSize.Height);
            POINT sourcePoint = new(0, 0);
            // Passing the form's current position means the update also places the window there.
            POINT topPoint = new(Left, Top);
            BLENDFUNCTION blend = new()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

            _ = UpdateLayeredWindow(
                Handle,
                screenDc,
                ref topPoint,
                ref size,
                memoryDc,
                ref sourcePoint,
                0,
                ref blend,
                ULW_ALPHA);
        }
        finally
        {
            // Reverse-order cleanup: the original bitmap is reselected before the GDI bitmap is
            // deleted, because a bitmap still selected into a DC cannot be deleted.
            SelectObject(memoryDc, oldBitmap);
            DeleteObject(bitmapHandle);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            createParams.ExStyle |= WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            return createParams;
        }
    }

    /// <summary>
    /// Together with WS_EX_NOACTIVATE, Show leaves focus with whichever window already had it.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases capture, ends any drag and detaches the mouse handlers before base
            // disposal.
            Capture = false;
            battleHud.EndDrag();
            MouseDown -= OnOverlayMouseDown;
            MouseMove -= OnOverlayMouseMove;
            MouseUp -= OnOverlayMouseUp;
            MouseLeave -= OnOverlayMouseLeave;
        }

        base.Dispose(disposing);
    }
}
