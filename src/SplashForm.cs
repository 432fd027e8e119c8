/*
 * Shows the startup splash as a borderless layered window with per-pixel alpha. The splash image
 * is scaled by SplashScale and has a close button drawn over it. A wait cursor shows at first, and
 * a one-shot timer reveals a start button after five seconds. Each visible change sets state and
 * calls RenderLayeredWindow, since OnPaint does nothing. Clicking the start button hides the
 * splash and opens ShipSetupForm.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public class SplashForm : Form
{
    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Scale applied to the splash image. The form's width and height, and the button rectangles,
    /// all derive from the scaled size.
    /// </summary>
    private const float SplashScale = 2.5f;

    Image splash;
    Image startButton;
    Image closeButton;

    /// <summary>
    /// Set once by the timer. Until then the start button is not drawn or clickable, and the cursor
    /// stays as a wait cursor.
    /// </summary>
    bool showStartButton = false;

    Rectangle startRect;
    Rectangle closeRect;

    private readonly System.Windows.Forms.Timer startButtonTimer = new();

    private const int WS_EX_LAYERED = 0x00080000;
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr hwnd,
        IntPtr hdcDst,
        ref POINT pptDst,
        ref SIZE psize,
        IntPtr hdcSrc,
        ref POINT pptSrc,
        int crKey,
        ref BLENDFUNCTION pblend,
        int dwFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public SplashForm()
    {
        InitializeComponent();
        Icon = AppIcon.Load();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        DoubleBuffered = false;

        string root = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "UI");

        splash =
            Image.FromFile(Path.Combine(root, "SPLASH.PNG"));

        startButton =
            Image.FromFile(Path.Combine(root, "START.PNG"));

        closeButton =
            Image.FromFile(Path.Combine(root, "CLOSEBTN.PNG"));

        int formWidth = (int)(splash.Width * SplashScale);
        int formHeight =
            (int)(splash.Height * SplashScale);

        // An extra 115 pixels below the scaled splash leave room for the start button. For
        // example, a 320 by 180 splash gives formWidth 800 and formHeight 450, so the client area
        // is 800 by 565.
        ClientSize = new Size(
            formWidth,
            formHeight + 115);

        // With the 800-wide example, the close hit area is (608, 301, 95, 75). The same rectangle
        // is used to draw the button and to test clicks.
        closeRect = new Rectangle(
            formWidth - 192,
            301,
            95,
            75);

        // With the example size, the start button is at X = (800 - 340) / 2 + 13 = 243 and Y = 450
        // - 84 = 366. Its bottom edge is at 481, inside the 565-pixel client height.
        startRect = new Rectangle(
            (ClientSize.Width - 340) / 2 + 13,
            formHeight - 84,
            340,
            115);

        startButtonTimer.Interval = 5000;
        startButtonTimer.Tick += (_, _) =>
        {
            // Stopping the timer first makes the reveal happen only once.
            startButtonTimer.Stop();
            showStartButton = true;
            Cursor = Cursors.Hand;
            // The layered window does not repaint itself, so the start button only appears after
            // this explicit render.
            RenderLayeredWindow();
        };

        MouseDown += SplashForm_MouseDown;
        MouseMove += SplashForm_MouseMove;

        Shown += (_, _) =>
        {
            Cursor = Cursors.WaitCursor;
            // The first render waits until Shown, after CenterScreen has set Left and Top, which
            // RenderLayeredWindow uses as the destination point. The five-second countdown starts
            // only after that.
            RenderLayeredWindow();
            startButtonTimer.Start();
        };
    }

    void SplashForm_MouseDown(
        object? sender,
        MouseEventArgs e)
    {
        // The close area is checked first, so it wins wherever the two rectangles overlap, and it
        // works before the start button appears.
        if (closeRect.Contains(e.Location))
        {
            Close();
            return;
        }

        if (
            showStartButton &&
            startRect.Contains(e.Location))
        {
            // The splash is hidden rather than closed, and the setup form is opened without an
            // owner.
            Hide();

            ShipSetupForm setup = new(false);
            setup.Show();
        }
    }

    void SplashForm_MouseMove(
        object? sender,
        MouseEventArgs e)
    {
        // While the start button is hidden, every mouse move resets the wait cursor, even over the
        // close button.
        if (!showStartButton)
        {
            Cursor = Cursors.WaitCursor;
            return;
        }

        bool hovering =
            closeRect.Contains(e.Location) ||
            startRect.Contains(e.Location);

        Cursor =
            hovering
                ? Cursors.Hand
                : Cursors.Default;
    }

    /// <summary>
    /// Builds the whole frame in an ARGB bitmap and hands it to the layered window. This is the
    /// same GDI sequence as the overlay form, with full constant alpha (255).
    /// </summary>
    void RenderLayeredWindow()
    {
        using Bitmap bitmap =
            new Bitmap(
                ClientSize.Width,
                ClientSize.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);

            g.InterpolationMode =
                InterpolationMode.HighQualityBicubic;

            g.SmoothingMode =
                SmoothingMode.AntiAlias;

            g.CompositingMode =
                CompositingMode.SourceOver;

            g.CompositingQuality =
                CompositingQuality.HighQuality;

            // Only the top formHeight pixels hold the splash. The extra 115-pixel strip stays
            // transparent except where the start button is drawn.
            g.DrawImage(
                splash,
                0,
                0,
                ClientSize.Width,
                (int)(splash.Height * SplashScale));

            g.DrawImage(
                closeButton,
                closeRect);

            if (showStartButton)
            {
                g.DrawImage(
                    startButton,
                    startRect);
            }
        }

        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc =
            CreateCompatibleDC(screenDc);

        IntPtr hBitmap =
            bitmap.GetHbitmap(
                Color.FromArgb(0));

        IntPtr oldBitmap =
            SelectObject(
                memoryDc,
                hBitmap);

        SIZE size =
            new SIZE(
                ClientSize.Width,
                ClientSize.Height);

        POINT source =
            new POINT(0, 0);

        POINT destination =
            new POINT(
                Left,
                Top);

        BLENDFUNCTION blend =
            new BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

        UpdateLayeredWindow(
            Handle,
            screenDc,
            ref destination,
            ref size,
            memoryDc,
            ref source,
            0,
            ref blend,
            ULW_ALPHA);

        // The old bitmap is selected back in before the GDI bitmap and memory DC are deleted and
        // the screen DC is released.
        SelectObject(
            memoryDc,
            oldBitmap);

        DeleteObject(hBitmap);
        DeleteDC(memoryDc);
        ReleaseDC(
            IntPtr.Zero,
            screenDc);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Layered splash rendering is updated manually.
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams =
                base.CreateParams;

            // The layered style is required for UpdateLayeredWindow. Unlike the overlay, this
            // window stays clickable and can be activated.
            createParams.ExStyle |=
                WS_EX_LAYERED;

            return createParams;
        }
    }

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

    private struct SIZE
    {
        public int CX;
        public int CY;

        public SIZE(int cx, int cy)
        {
            CX = cx;
            CY = cy;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        if (disposing)
        {
            startButtonTimer.Dispose();
            // The images came from Image.FromFile, which keeps each file open until the image is
            // disposed.
            splash.Dispose();
            startButton.Dispose();
            closeButton.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The 800 by 450 size set here is replaced by the size computed in the constructor.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Name = "SplashForm";
        Text = "Desktop Galleon Reborn";
        ResumeLayout(false);
    }
}
