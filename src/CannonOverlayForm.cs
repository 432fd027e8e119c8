/*
 * Draws cannonballs, their shadows, and miss and ship-hit animations onto a borderless,
 * click-through, always-on-top layered window on one screen. Each RenderProjectiles call works out
 * the screen-relative bounding box of everything to draw. It paints into a premultiplied-alpha
 * bitmap of just that size and hands it to UpdateLayeredWindow, which also moves and resizes the
 * window. Miss and ship-hit frames are loaded from folders beside the executable when the form is
 * built, and their largest sizes fix the space reserved for each effect. The form hides itself
 * when a call has nothing to draw and shows itself again on the next call that does.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;

namespace DesktopGalleonReborn;

public sealed class CannonOverlayForm : Form
{
    private readonly Screen targetScreen;
    private readonly Image cannonballImage;
    private readonly Image cannonballShadowImage;
    /// <summary>
    /// Optional power-up sprites; when a file is absent the field stays null and drawing falls back
    /// to the plain cannonball image.
    /// </summary>
    private readonly Image? ghostCannonballImage;
    private readonly Image? fireCannonballImage;
    private readonly Image[] missFrames;
    /// <summary>
    /// Largest width and height over all miss frames, used for every miss effect's bounding box so
    /// the render area covers whichever frame is current.
    /// </summary>
    private readonly int maximumMissFrameWidth;
    private readonly int maximumMissFrameHeight;
    private readonly Image[] shipHitFrames;
    /// <summary>
    /// Largest ship-hit frame size, multiplied by each effect's own Scale when sizing the render
    /// area.
    /// </summary>
    private readonly int maximumShipHitFrameWidth;
    private readonly int maximumShipHitFrameHeight;
    /// <summary>
    /// Margin in pixels added on every side of the computed bounding box before the bitmap is
    /// allocated.
    /// </summary>
    private const int RenderPadding = 24;
    private const float MissEffectScale = 1.75f;

    /// <summary>
    /// Standard Win32 extended styles, hit-test and system-command codes, and layered-window blend
    /// flags used by CreateParams, WndProc and RenderLayeredBitmap.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTTRANSPARENT = -1;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_SIZE = 0xF000;
    private const int SC_MOVE = 0xF010;
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    /// <summary>
    /// The cannonball and shadow images come from the caller and are not disposed here; only the
    /// images this constructor loads itself are released in OnFormClosed.
    /// </summary>
    public CannonOverlayForm(Screen screen, Image cannonball, Image cannonballShadow)
    {
        targetScreen = screen;
        cannonballImage = cannonball;
        cannonballShadowImage = cannonballShadow;

        string projectilesFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "PowerUps", "Projectiles");
        string ghostCannonballPath = Path.Combine(projectilesFolder, "GHOSTCANNONBALL.PNG");
        string fireCannonballPath = Path.Combine(projectilesFolder, "FIREBALL.PNG");

        if (File.Exists(ghostCannonballPath)) ghostCannonballImage = Image.FromFile(ghostCannonballPath);
        if (File.Exists(fireCannonballPath)) fireCannonballImage = Image.FromFile(fireCannonballPath);
        // The loaders throw when their folder is missing or holds no PNG, so the Max calls below
        // never see an empty array.
        missFrames = LoadMissFrames();
        maximumMissFrameWidth = missFrames.Max(frame => frame.Width);
        maximumMissFrameHeight = missFrames.Max(frame => frame.Height);
        shipHitFrames = LoadShipHitFrames();
        maximumShipHitFrameWidth = shipHitFrames.Max(frame => frame.Width);
        maximumShipHitFrameHeight = shipHitFrames.Max(frame => frame.Height);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // The real size and position are set on each render by UpdateLayeredWindow, so this
        // starting size is only a placeholder.
        Size = new(1, 1);
        Location = targetScreen.Bounds.Location;
    }

    public void RenderProjectiles(IReadOnlyList<Cannonball> cannonballs, IReadOnlyList<CannonMissEffect> missEffects, IReadOnlyList<ShipHitEffect>? hitEffects = null)
    {
        // A null hit list is treated as empty so the emptiness check and loops below need no null
        // handling.
        hitEffects ??= [];

        if (cannonballs.Count == 0 && missEffects.Count == 0 && hitEffects.Count == 0)
        {
            if (Visible)
            {
                Hide();
            }
            return;
        }

        // Projectiles are drawn at 72% of the source image size; for a 50x50 image that gives
        // 36x36 with half-extents of 18.
        float width = cannonballImage.Width * 0.72f;
        float height = cannonballImage.Height * 0.72f;
        float halfWidth = width / 2f;
        float halfHeight = height / 2f;
        
        float shadowHalfWidth = cannonballShadowImage.Width / 2f;
        float shadowHalfHeight = cannonballShadowImage.Height / 2f;
        // The bounds start inverted so the first item processed sets them; the early return above
        // guarantees at least one item updates them.
        float minimumX = float.MaxValue;
        float minimumY = float.MaxValue;
        float maximumX = float.MinValue;
        float maximumY = float.MinValue;

        foreach (Cannonball cannonball in cannonballs)
        {
            float ballLeft = cannonball.X - halfWidth;
            float ballRight = cannonball.X + halfWidth;
            // The ball is raised above its ground point by its Height plus a fixed 20 pixels. With
            // Y=200, Height=30 and halfHeight=18, ballTop is 132 and ballBottom is 168, while the
            // shadow stays centred on Y=200.
            float ballTop = cannonball.Y - cannonball.Height - 20 - halfHeight;
            float ballBottom = cannonball.Y - cannonball.Height - 20 + halfHeight;

            float shadowLeft = cannonball.X - shadowHalfWidth;
            float shadowRight = cannonball.X + shadowHalfWidth;
            float shadowTop = cannonball.Y - shadowHalfHeight;
            float shadowBottom = cannonball.Y + shadowHalfHeight;

            minimumX = MathF.Min(minimumX, MathF.Min(ballLeft, shadowLeft));
            maximumX = MathF.Max(maximumX, MathF.Max(ballRight, shadowRight));
            minimumY = MathF.Min(minimumY, MathF.Min(ballTop, shadowTop));
            maximumY = MathF.Max(maximumY, MathF.Max(ballBottom, shadowBottom));
        }

        float missFrameWidth = maximumMissFrameWidth * MissEffectScale;
        float missFrameHeight = maximumMissFrameHeight * MissEffectScale;
        foreach (CannonMissEffect effect in missEffects)
        {
            // Miss effects are anchored at their bottom centre, so the box spans upward from Y by
            // the scaled frame height.
            float effectLeft = effect.X - missFrameWidth / 2f;
            float effectRight = effect.X + missFrameWidth / 2f;
            float effectTop = effect.Y - missFrameHeight;
            float effectBottom = effect.Y;

            minimumX = MathF.Min(minimumX, effectLeft);
            maximumX = MathF.Max(maximumX, effectRight);
            minimumY = MathF.Min(minimumY, effectTop);
            maximumY = MathF.Max(maximumY, effectBottom);
        }

        foreach (ShipHitEffect hitEffect in hitEffects)
        {
            float frameWidth = maximumShipHitFrameWidth * hitEffect.Scale;
            float frameHeight = maximumShipHitFrameHeight * hitEffect.Scale;
            // Ship-hit effects are centred on Position, unlike miss effects, so the box extends
            // half the scaled frame in each direction.
            float effectLeft = hitEffect.Position.X - frameWidth / 2f;
            float effectRight = hitEffect.Position.X + frameWidth / 2f;
            float effectTop = hitEffect.Position.Y - frameHeight / 2f;
            float effectBottom = hitEffect.Position.Y + frameHeight / 2f;

            minimumX = MathF.Min(minimumX, effectLeft);
            maximumX = MathF.Max(maximumX, effectRight);
            minimumY = MathF.Min(minimumY, effectTop);
            maximumY = MathF.Max(maximumY, effectBottom);
        }

        // Floor and Ceiling round outward so fractional positions are never clipped; the Max(1,
        // ...) below keeps the bitmap at least one pixel wide and tall.
        int renderLeft = (int)MathF.Floor(minimumX) - RenderPadding;
        int renderTop = (int)MathF.Floor(minimumY) - RenderPadding;
        int renderRight = (int)MathF.Ceiling(maximumX) + RenderPadding;
        int renderBottom = (int)MathF.Ceiling(maximumY) + RenderPadding;
        int renderWidth = Math.Max(1, renderRight - renderLeft);
        int renderHeight = Math.Max(1, renderBottom - renderTop);

        using Bitmap frame = new(renderWidth, renderHeight, PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(frame);
        graphics.Clear(Color.Transparent);
        // Nearest-neighbour scaling with no smoothing keeps the sprites' hard pixel edges.
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        // Draw order sets layering: miss splashes at the back, then each ball's shadow and the
        // ball itself, and ship-hit effects on top.
        foreach (CannonMissEffect effect in missEffects)
        {
            DrawMissFrame(graphics, effect, renderLeft, renderTop);
        }

        using ImageAttributes shadowAttributes = new ImageAttributes();
        // Matrix33 scales the alpha channel, so the shadow is drawn at 35% of its own opacity.
        ColorMatrix colorMatrix = new ColorMatrix { Matrix33 = 0.35f };
        shadowAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

        foreach (Cannonball cannonball in cannonballs)
        {
            // Offsets subtract renderLeft and renderTop to turn screen-relative positions into
            // bitmap coordinates; the shadow is drawn at its native size, not scaled.
            float shadowX = cannonball.X - renderLeft - shadowHalfWidth;
            float shadowY = cannonball.Y - renderTop - shadowHalfHeight;
            Rectangle shadowDestination = new Rectangle((int)MathF.Round(shadowX), (int)MathF.Round(shadowY), cannonballShadowImage.Width, cannonballShadowImage.Height);
            graphics.DrawImage(cannonballShadowImage, shadowDestination, 0, 0, cannonballShadowImage.Width, cannonballShadowImage.Height, GraphicsUnit.Pixel, shadowAttributes);


            float x = cannonball.X - renderLeft - width / 2f;
            float y = cannonball.Y - cannonball.Height - 20 - renderTop - height / 2f;
            
            if (cannonball.AmmoType == PlayerCannonAmmoType.Golden)
            {
                DrawGoldenCannonball(graphics, x, y, width, height);
            }
            else if (cannonball.AmmoType == PlayerCannonAmmoType.Double)
            {
                DrawSilverCannonball(graphics, x, y, width, height);
            }
            else
            {
                // Ghost and Fire use their own sprites when loaded; every other ammo type reaching
                // this branch uses the plain image.
                Image projectile = cannonball.AmmoType switch
                {
                    PlayerCannonAmmoType.Ghost => ghostCannonballImage ?? cannonballImage,
                    PlayerCannonAmmoType.Fire => fireCannonballImage ?? cannonballImage,
                    _ => cannonballImage
                };
                graphics.DrawImage(projectile, x, y, width, height);
            }
        }

        foreach (ShipHitEffect hitEffect in hitEffects)
        {
            DrawShipHitFrame(graphics, hitEffect, renderLeft, renderTop);
        }

        // Show is called before the layered update so a form hidden by an empty frame reappears
        // with the new contents.
        if (!Visible)
        {
            Show();
        }

        RenderLayeredBitmap(frame, renderLeft, renderTop);
    }

    private Image[] LoadMissFrames()
    {
        string missEffectFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "Effects", "MISS");
        if (!Directory.Exists(missEffectFolder))
        {
            throw new DirectoryNotFoundException("The cannon miss-effect folder was not found: " + missEffectFolder);
        }

        // Frames are sorted by the last number in their file name, then by path. For example
        // "miss2" comes before "miss10", and names with no number go last.
        string[] frameFiles = Directory.GetFiles(missEffectFolder, "*.png")
            .OrderBy(path => ExtractFrameNumber(Path.GetFileNameWithoutExtension(path)))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (frameFiles.Length == 0)
        {
            throw new FileNotFoundException("No PNG frames were found in the cannon MISS folder.", missEffectFolder);
        }

        // Every file is loaded eagerly; a PNG that fails to decode makes Image.FromFile throw and
        // aborts construction.
        return frameFiles.Select(Image.FromFile).ToArray();
    }

    private static Image[] LoadShipHitFrames()
    {
        string shipHitEffectFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "Effects", "SHIPHIT");
        if (!Directory.Exists(shipHitEffectFolder))
        {
            throw new DirectoryNotFoundException("The SHIPHIT effect folder was not found: " + shipHitEffectFolder);
        }

        // Ship-hit frames are ordered by full path in case-insensitive text order, not by any
        // number in the name.
        string[] frameFiles = Directory.GetFiles(shipHitEffectFolder, "*.png")
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (frameFiles.Length == 0)
        {
            throw new FileNotFoundException("No PNG frames were found in the SHIPHIT folder.", shipHitEffectFolder);
        }

        return frameFiles.Select(Image.FromFile).ToArray();
    }

    /// <summary>
    /// Returns the last run of digits in the name: "a3b10" gives 10. No digits, or a run too large
    /// for int, gives int.MaxValue so that frame sorts after all numbered ones.
    /// </summary>
    private static int ExtractFrameNumber(string fileName)
    {
        System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(fileName, @"\d+");
        if (matches.Count == 0)
        {
            return int.MaxValue;
        }

        return int.TryParse(matches[^1].Value, out int number) ? number : int.MaxValue;
    }

    /// <summary>
    /// Tints the plain cannonball gold. In 0–1 colour units, red becomes 1.2R+0.4, green 1.15G+0.34
    /// and blue 0.1B+0.08 with alpha unchanged, so a mid-grey of 0.5 turns into about (1.0, 0.915,
    /// 0.13).
    /// </summary>
    private void DrawGoldenCannonball(Graphics graphics, float x, float y, float width, float height)
    {
        using ImageAttributes attributes = new ImageAttributes();
        ColorMatrix matrix = new ColorMatrix(new float[][]
        {
            new float[] {1.2f, 0.0f, 0.0f, 0.0f, 0.0f},
            new float[] {0.0f, 1.15f, 0.0f, 0.0f, 0.0f},
            new float[] {0.0f, 0.0f, 0.1f, 0.0f, 0.0f},
            new float[] {0.0f, 0.0f, 0.0f, 1.0f, 0.0f},
            new float[] {0.4f, 0.34f, 0.08f, 0.0f, 1.0f} 
        });
        attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

        // The destination is rounded to whole pixels and kept at least 1x1 so a very small scale
        // still draws something.
        Rectangle destination = new Rectangle(
            (int)MathF.Round(x), (int)MathF.Round(y), 
            Math.Max(1, (int)MathF.Round(width)), Math.Max(1, (int)MathF.Round(height)));
        graphics.DrawImage(cannonballImage, destination, 0, 0, cannonballImage.Width, cannonballImage.Height, GraphicsUnit.Pixel, attributes);
    }

    /// <summary>
    /// Tints the plain cannonball silver by scaling each colour channel to 85% and adding 0.35 to
    /// each, so a mid-grey of 0.5 becomes about 0.775 with alpha unchanged.
    /// </summary>
    private void DrawSilverCannonball(Graphics graphics, float x, float y, float width, float height)
    {
        using ImageAttributes attributes = new ImageAttributes();
        ColorMatrix matrix = new ColorMatrix(new float[][]
        {
            new float[] {0.85f, 0.0f, 0.0f, 0.0f, 0.0f},
            new float[] {0.0f, 0.85f, 0.0f, 0.0f, 0.0f},
            new float[] {0.0f, 0.0f, 0.85f, 0.0f, 0.0f},
            new float[] {0.0f, 0.0f, 0.0f, 1.0f, 0.0f},
            new float[] {0.35f, 0.35f, 0.35f, 0.0f, 1.0f} // Light silver reflection
        });
        attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

        Rectangle destination = new Rectangle(
            (int)MathF.Round(x), (int)MathF.Round(y), 
            Math.Max(1, (int)MathF.Round(width)), Math.Max(1, (int)MathF.Round(height)));
        graphics.DrawImage(cannonballImage, destination, 0, 0, cannonballImage.Width, cannonballImage.Height, GraphicsUnit.Pixel, attributes);
    }

    private void DrawMissFrame(Graphics graphics, CannonMissEffect effect, int renderLeft, int renderTop)
    {
        // Progress picks a frame proportionally and is clamped at both ends. With 8 frames, a
        // Progress of 0.5 gives index 4, and a Progress of 1.0 gives 8, clamped to the last frame,
        // 7.
        int frameIndex = Math.Clamp((int)(effect.Progress * missFrames.Length), 0, missFrames.Length - 1);
        Image frame = missFrames[frameIndex];
        float width = frame.Width * MissEffectScale;
        float height = frame.Height * MissEffectScale;
        float x = effect.X - renderLeft - width / 2f;
        // The frame's bottom edge sits on the effect's Y, matching the bottom-anchored box
        // reserved in RenderProjectiles.
        float y = effect.Y - renderTop - height;
        graphics.DrawImage(frame, x, y, width, height);
    }

    private void DrawShipHitFrame(Graphics graphics, ShipHitEffect effect, int renderLeft, int renderTop)
    {
        int frameIndex = Math.Clamp((int)(effect.Progress * shipHitFrames.Length), 0, shipHitFrames.Length - 1);
        Image frame = shipHitFrames[frameIndex];
        float width = frame.Width * effect.Scale;
        float height = frame.Height * effect.Scale;
        float x = effect.Position.X - renderLeft - width / 2f;
        // The frame is centred on Position and scaled by the effect's own Scale, matching the
        // centred box reserved in RenderProjectiles.
        float y = effect.Position.Y - renderTop - height / 2f;
        graphics.DrawImage(frame, x, y, width, height);
    }

    /// <summary>
    /// Positions are bitmap offsets relative to the target screen, so the screen's own origin is
    /// added to reach desktop coordinates for the window.
    /// </summary>
    private void RenderLayeredBitmap(Bitmap bitmap, int relativeLeft, int relativeTop)
    {
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        // GetHbitmap creates a separate GDI bitmap that must be deleted here; it is selected into
        // a memory DC because UpdateLayeredWindow reads its pixels from a device context.
        IntPtr bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
        IntPtr previousObject = SelectObject(memoryDc, bitmapHandle);

        try
        {
            SIZE size = new SIZE(bitmap.Width, bitmap.Height);
            POINT sourcePoint = new POINT(0, 0);
            POINT destinationPoint = new POINT(targetScreen.Bounds.Left + relativeLeft, targetScreen.Bounds.Top + relativeTop);
            var blend = new BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

            // One call moves the window to destinationPoint, resizes it to the bitmap and replaces
            // its contents, blending with per-pixel alpha at full constant opacity.
            UpdateLayeredWindow(Handle, screenDc, ref destinationPoint, ref size, memoryDc, ref sourcePoint, 0, ref blend, ULW_ALPHA);
        }
        finally
        {
            // The previous object is restored before DeleteObject because a bitmap still selected
            // into a DC should not be deleted; the DCs are then freed in reverse order of
            // acquisition.
            SelectObject(memoryDc, previousObject);
            DeleteObject(bitmapHandle);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Releases only the images this form loaded; the cannonball and shadow images passed to the
    /// constructor are left for the caller.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        foreach (Image frame in missFrames)
        {
            frame.Dispose();
        }
        foreach (Image frame in shipHitFrames)
        {
            frame.Dispose();
        }
        ghostCannonballImage?.Dispose();
        fireCannonballImage?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Together with WS_EX_NOACTIVATE, showing the overlay never takes focus from the window the
    /// user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            // Layered enables per-pixel alpha, transparent lets mouse input fall through,
            // no-activate prevents focus, and tool window keeps the overlay out of the taskbar and
            // Alt+Tab.
            createParams.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            return createParams;
        }
    }

    protected override void WndProc(ref Message message)
    {
        // Reporting HTTRANSPARENT for every hit test sends clicks on the overlay to whatever
        // window lies beneath it.
        if (message.Msg == WM_NCHITTEST)
        {
            message.Result = new IntPtr(HTTRANSPARENT);
            return;
        }

        // Only the renders move and size this window. Under Mono their moves come back as the
        // user's SC_MOVE or SC_SIZE (its windows have a 110x22 minimum size, so the bounds cannot
        // simply follow), and those would close the ships' menus.
        if (message.Msg == WM_SYSCOMMAND && (message.WParam.ToInt32() & 0xFFF0) is SC_MOVE or SC_SIZE)
        {
            return;
        }

        base.WndProc(ref message);
    }

    /// <summary>
    /// Native imports for the screen and memory device contexts and the layered-window update used
    /// by RenderLayeredBitmap.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(IntPtr windowHandle, IntPtr destinationDc, ref POINT destinationPoint, ref SIZE size, IntPtr sourceDc, ref POINT sourcePoint, int colorKey, ref BLENDFUNCTION blend, int flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr graphicsObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr graphicsObject);

    /// <summary>
    /// Pack=1 keeps the four bytes contiguous to match the native BLENDFUNCTION layout passed by
    /// reference to UpdateLayeredWindow.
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
    /// Struct fields are laid out sequentially by default, matching the native POINT and SIZE
    /// structures passed by reference to UpdateLayeredWindow.
    /// </summary>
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

        public SIZE(int width, int height)
        {
            CX = width;
            CY = height;
        }
    }
}
