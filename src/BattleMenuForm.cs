/*
 * Shows the battle menu as a borderless, topmost layered window built from a scaled background
 * image, and sends clicks into the campaign, free-play, controls, about and back-to-desktop flows.
 * DrawBattleMenu draws every frame into an off-screen bitmap, and RenderLayeredWindow pushes it to
 * the window through UpdateLayeredWindow, so any state change that should appear on screen must be
 * followed by a render call. Mouse handlers hit-test against rectangles that CalculateBounds
 * builds from the same layout constants used for drawing. The campaign and free-play flows hide
 * the overlay and desktop menu, run a chain of modal forms, and return control through one of the
 * restore methods. The current island, battle number, hull and lives are kept in fields shared
 * across that chain.
 */
using DesktopGalleonReborn.Core;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn;

public sealed class BattleMenuForm : Form
{
    /// <summary>
    /// Every layout constant below is in unscaled background-image pixels and is multiplied by this
    /// factor. For example, a button width of 118 becomes 265.5 window pixels.
    /// </summary>
    private const float UiScale = 2.25f;

    private const float TitleX = 124f;
    private const float TitleY = 21f;
    private const float TitleWidth = 128f;
    private const float TitleHeight = 26f;

    /// <summary>
    /// Set the first time the form is shown, so the wind direction is rolled once per form instance
    /// rather than on every show.
    /// </summary>
    private bool compassInitialized;

    private const float CompassCenterX = 70f;
    private const float CompassCenterY = 44f;
    private const float CompassArrowWidth = 31f;
    private const float CompassArrowHeight = 31f;

    private const float ButtonLeft = 134f;
    private const float ButtonWidth = 118f;
    private const float ButtonHeight = 20f;

    // Free Play appears above NEW BATTLE once it is unlocked.
    private const float FreePlayY = 58f;
    private const float FreePlayNewBattleY = 84f;
    private const float FreePlayContinueY = 110f;
    private const float FreePlayControlsY = 136f;
    private const float FreePlayBackToDesktopY = 162f;

    /// <summary>
    /// Used when Free Play is locked: the same 26-unit spacing, starting 16 units higher than the
    /// Free Play layout's NEW BATTLE row.
    /// </summary>
    private const float NormalNewBattleY = 74f;
    private const float NormalContinueY = 100f;
    private const float NormalControlsY = 126f;
    private const float NormalBackToDesktopY = 152f;

    /// <summary>
    /// The close and about hotspots are only hit-tested; DrawBattleMenu does not draw them, so
    /// their look comes from the background image.
    /// </summary>
    private const float CloseButtonX = 276f;
    private const float CloseButtonY = 55f;
    private const float CloseButtonWidth = 40f;
    private const float CloseButtonHeight = 36f;

    private const float AboutButtonX = 276f;
    private const float AboutButtonY = 145f;
    private const float AboutButtonWidth = 40f;
    private const float AboutButtonHeight = 35f;

    private readonly Screen targetScreen;
    private readonly DesktopOverlayForm overlayForm;
    private readonly DesktopMenuForm desktopMenuForm;

    private readonly Image menuBackground;
    private readonly Image menuTitle;
    private readonly Image windArrow;

    private readonly PrivateFontCollection fonts = new();
    private readonly FontFamily menuFontFamily;

    private readonly Random random = new();

    /// <summary>
    /// Campaign position handed from the start or continue flow to BattleStartForm and BattleForm.
    /// BeginActualBattle advances it as battles are won.
    /// </summary>
    private string currentCampaignIslandName = "Port Royal";
    private int currentCampaignBattleNumber = 1;
    private float currentCampaignStartingHull = BattleSession.MaximumHull;
    private int currentCampaignStartingLives = BattleSession.MaximumLives;

    /// <summary>
    /// Stays at the enum default, North, until OnShown calls RandomizeCompass.
    /// </summary>
    private WindDirection windDirection;

    /// <summary>
    /// Kept per form instance; it is set only when the intro is confirmed, so a cancelled intro is
    /// offered again on the next new battle.
    /// </summary>
    private bool battleIntroShownThisSession;

    /// <summary>
    /// Scaled hit and draw rectangles in client coordinates. CalculateBounds refills them because
    /// the row positions depend on whether Free Play is unlocked.
    /// </summary>
    private RectangleF freePlayBounds;
    private RectangleF newBattleBounds;
    private RectangleF continueBounds;
    private RectangleF controlsBounds;
    private RectangleF backToDesktopBounds;
    private RectangleF closeButtonBounds;
    private RectangleF aboutButtonBounds;

    /// <summary>
    /// Hover state drives the button glow, the text colour and the cursor. Every path that hides
    /// the form resets it, so the next show starts without a highlight.
    /// </summary>
    private BattleMenuOption hoveredOption = BattleMenuOption.None;
    private bool hoveringCloseButton;
    private bool hoveringAboutButton;

    public BattleMenuForm(
        Screen screen,
        DesktopOverlayForm overlay,
        DesktopMenuForm desktopMenu)
    {
        targetScreen = screen;
        overlayForm = overlay;
        desktopMenuForm = desktopMenu;

        // Assets are resolved against the application base directory, not the working directory,
        // so the menu finds them however the process is started. Image.FromFile throws if a file
        // is missing.
        string imageRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "UI");

        string fontRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Fonts");

        menuBackground = Image.FromFile(
            Path.Combine(imageRoot, "MAINMENU.PNG"));

        menuTitle = Image.FromFile(
            Path.Combine(imageRoot, "MAINMENUTEXT.PNG"));

        windArrow = Image.FromFile(
            Path.Combine(imageRoot, "WIND-ARROW.PNG"));

        fonts.AddFontFile(
            Path.Combine(fontRoot, "CAPTKL__.TTF"));

        // Only one font file is added, so the first family is the loaded font. The family belongs
        // to the collection and is only valid until Dispose releases it.
        menuFontFamily = fonts.Families[0];

        // Order matters here. ConfigureForm sizes the client area from the background image loaded
        // above, and CenterOnTargetScreen needs that size.
        ConfigureForm();
        CalculateBounds();
        CenterOnTargetScreen();

        MouseMove += OnBattleMenuMouseMove;
        MouseLeave += OnBattleMenuMouseLeave;
        MouseDown += OnBattleMenuMouseDown;
        KeyDown += OnBattleMenuKeyDown;
        Activated += OnBattleMenuActivated;
    }

    private void ConfigureForm()
    {
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = false;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.None;

        // The window is exactly the background image scaled by UiScale. For example, a 320 by 200
        // image gives a 720 by 450 client area.
        ClientSize = new Size(
            S(menuBackground.Width),
            S(menuBackground.Height));
    }

    private void CenterOnTargetScreen()
    {
        Rectangle workingArea = targetScreen.WorkingArea;

        // Centres inside the working area, which excludes the taskbar. For example, a 720-wide
        // form in a 1920-wide area at x 0 lands at left 600.
        Location = new Point(
            workingArea.Left + (workingArea.Width - ClientSize.Width) / 2,
            workingArea.Top + (workingArea.Height - ClientSize.Height) / 2);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Bounds are recomputed because Free Play may have been unlocked between construction and
        // this first show.
        CalculateBounds();

        if (!compassInitialized)
        {
            RandomizeCompass();
            compassInitialized = true;
        }

        // The first real frame is drawn here; OnPaint draws nothing, so without this call the
        // layered window would show no content.
        RenderLayeredWindow();

        Activate();
        BringToFront();

        // Deferred so it runs after the activation started by the two calls above, which would
        // otherwise leave the menu above the ship.
        BeginInvoke(new System.Action(KeepShipAboveBattleMenu));
    }

    /// <summary>
    /// Each time the menu is activated it would cover the overlay ship. Marking the ship topmost
    /// again on the next message keeps it on top; it is not raised, because raising a form
    /// activates it under Mono and the menu would lose its keys (Escape).
    /// </summary>
    private void OnBattleMenuActivated(object? sender, EventArgs e)
    {
        BeginInvoke(new System.Action(KeepShipAboveBattleMenu));
    }

    private void KeepShipAboveBattleMenu()
    {
        // Nothing to raise when the overlay is gone or hidden; setting TopMost on a disposed form
        // would throw.
        if (overlayForm is null || overlayForm.IsDisposed || !overlayForm.Visible)
        {
            return;
        }

        overlayForm.TopMost = true;
    }

    /// <summary>
    /// Scales to whole pixels for sizes. Math.Round rounds halves to even, so S(2) gives 4 (from
    /// 4.5) and S(1) gives 2 (from 2.25).
    /// </summary>
    private int S(float value)
    {
        return (int)Math.Round(value * UiScale);
    }

    /// <summary>
    /// Unrounded scaling, used for drawing coordinates and rectangles where fractional positions
    /// are allowed.
    /// </summary>
    private float SF(float value)
    {
        return value * UiScale;
    }

    private RectangleF SR(float x, float y, float width, float height)
    {
        return new RectangleF(
            SF(x),
            SF(y),
            SF(width),
            SF(height));
    }

    private void CalculateBounds()
    {
        // Read once, so every row below uses the same layout even if the unlock flag changes while
        // this method runs.
        bool freePlayVisible = CampaignProgress.FreePlayUnlocked;

        // Free Play's rectangle is always filled but is drawn and hit-tested only while Free Play
        // is unlocked.
        freePlayBounds = SR(
            ButtonLeft,
            FreePlayY,
            ButtonWidth,
            ButtonHeight);

        float newBattleY = freePlayVisible ? FreePlayNewBattleY : NormalNewBattleY;
        float continueY = freePlayVisible ? FreePlayContinueY : NormalContinueY;
        float controlsY = freePlayVisible ? FreePlayControlsY : NormalControlsY;
        float backY = freePlayVisible ? FreePlayBackToDesktopY : NormalBackToDesktopY;

        newBattleBounds = SR(
            ButtonLeft,
            newBattleY,
            ButtonWidth,
            ButtonHeight);

        continueBounds = SR(
            ButtonLeft,
            continueY,
            ButtonWidth,
            ButtonHeight);

        controlsBounds = SR(
            ButtonLeft,
            controlsY,
            ButtonWidth,
            ButtonHeight);

        backToDesktopBounds = SR(
            ButtonLeft,
            backY,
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
    /// Picks one of the eight directions with equal chance. Enum.GetValues returns every defined
    /// value, so the fallback branches of the two lookups below are not reached from here.
    /// </summary>
    private void RandomizeCompass()
    {
        WindDirection[] directions = Enum.GetValues<WindDirection>();
        windDirection = directions[Random.Shared.Next(directions.Length)];
    }

    /// <summary>
    /// Rotation in degrees, clockwise, for the arrow image, which is drawn pointing up at 0
    /// degrees.
    /// </summary>
    private float GetWindArrowAngle()
    {
        return windDirection switch
        {
            WindDirection.North => 1f,
            WindDirection.NorthEast => 45f,
            WindDirection.East => 90f,
            WindDirection.SouthEast => 138f,
            WindDirection.South => 183f,
            WindDirection.SouthWest => 225f,
            WindDirection.West => 272f,
            WindDirection.NorthWest => 318f,
            _ => 0f
        };
    }

    /// <summary>
    /// Arrow centre for each direction, in unscaled image pixels around the compass drawn on the
    /// background. For example, North places it at (56, 19), which scales to (126, 42.75).
    /// </summary>
    private PointF GetWindArrowPosition()
    {
        return windDirection switch
        {
            WindDirection.North => new PointF(56f, 19f),
            WindDirection.NorthEast => new PointF(76f, 26f),
            WindDirection.East => new PointF(83f, 44f),
            WindDirection.SouthEast => new PointF(74f, 62f),
            WindDirection.South => new PointF(55.2f, 70f),
            WindDirection.SouthWest => new PointF(38f, 60f),
            WindDirection.West => new PointF(29f, 43f),
            WindDirection.NorthWest => new PointF(38f, 28f),
            _ => new PointF(CompassCenterX, CompassCenterY)
        };
    }

    /// <summary>
    /// Left empty on purpose: the window content comes only from UpdateLayeredWindow in
    /// RenderLayeredWindow, and normal painting would draw over nothing useful.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    private void DrawBattleMenu(Graphics graphics)
    {
        graphics.Clear(Color.Transparent);

        // DrawBackground switches to SourceCopy, so the settings below restore blending before the
        // overlays are drawn on top of it.
        DrawBackground(graphics);

        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Nearest-neighbour keeps each source pixel a solid block when it is scaled by 2.25
        // instead of blurring it.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;

        DrawTitle(graphics);
        DrawCompassArrow(graphics);

        if (CampaignProgress.FreePlayUnlocked)
        {
            DrawMenuOption(
                graphics,
                "FREE PLAY!",
                freePlayBounds,
                BattleMenuOption.FreePlay,
                enabled: true,
                largeText: true);
        }

        DrawMenuOption(
            graphics,
            "NEW BATTLE",
            newBattleBounds,
            BattleMenuOption.NewBattle,
            enabled: true,
            largeText: true);

        // Must match the condition in GetMenuOptionAtPoint, or a greyed-out Continue could still
        // be clicked, or an active one could ignore clicks.
        bool continueEnabled =
            SaveGameManager.HasSavedCampaignBattle &&
            CampaignProgress.CompletedBattleCount < 9;

        DrawMenuOption(
            graphics,
            "CONTINUE",
            continueBounds,
            BattleMenuOption.Continue,
            continueEnabled,
            largeText: true);

        DrawMenuOption(
            graphics,
            "Controls",
            controlsBounds,
            BattleMenuOption.Controls,
            enabled: true,
            false);

        DrawMenuOption(
            graphics,
            "Back to Desktop",
            backToDesktopBounds,
            BattleMenuOption.BackToDesktop,
            enabled: true,
            false);
    }

    private void DrawBackground(Graphics graphics)
    {
        // SourceCopy writes the image's pixels, alpha included, straight into the cleared bitmap,
        // so transparent areas of the image stay transparent in the window.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;

        graphics.DrawImage(
            menuBackground,
            new Rectangle(
                0,
                0,
                ClientSize.Width,
                ClientSize.Height),
            0,
            0,
            menuBackground.Width,
            menuBackground.Height,
            GraphicsUnit.Pixel);
    }

    private void DrawTitle(Graphics graphics)
    {
        RectangleF destination = SR(
            TitleX,
            TitleY,
            TitleWidth,
            TitleHeight);

        graphics.DrawImage(menuTitle, destination);
    }

    private void DrawCompassArrow(Graphics graphics)
    {
        float angle = GetWindArrowAngle();
        PointF arrowPosition = GetWindArrowPosition();

        float x = SF(arrowPosition.X);
        float y = SF(arrowPosition.Y);
        float width = SF(CompassArrowWidth);
        float height = SF(CompassArrowHeight);

        // The transform is saved and restored so the translation and rotation do not shift the
        // menu buttons drawn after the arrow.
        GraphicsState state = graphics.Save();

        // Moves the origin to the arrow centre before rotating, so the image turns about its own
        // centre. The arrow is 69.75 pixels square, so it is drawn from -34.875 on each axis.
        graphics.TranslateTransform(x, y);
        graphics.RotateTransform(angle);

        graphics.DrawImage(
            windArrow,
            -width / 2f,
            -height / 2f,
            width,
            height);

        graphics.Restore(state);
    }

    private void DrawMenuOption(
        Graphics graphics,
        string text,
        RectangleF bounds,
        BattleMenuOption option,
        bool enabled,
        bool largeText)
    {
        // A disabled option never shows hover, even when the pointer is over it.
        bool hovered = enabled && hoveredOption == option;

        DrawButtonStrip(graphics, bounds, hovered, enabled);

        Color textColor;

        // Priority: disabled grey first, then Continue's fixed red and the gold of the two battle
        // starts, both regardless of hover. Only Controls and Back to Desktop change colour on
        // hover.
        if (!enabled)
        {
            textColor = Color.FromArgb(100, 100, 95);
        }
        else if (option == BattleMenuOption.Continue)
        {
            textColor = Color.FromArgb(190, 0, 0);
        }
        else if (option == BattleMenuOption.NewBattle || option == BattleMenuOption.FreePlay)
        {
            textColor = Color.FromArgb(240, 205, 30);
        }
        else if (hovered)
        {
            textColor = Color.FromArgb(255, 205, 30);
        }
        else
        {
            textColor = Color.FromArgb(240, 226, 188);
        }

        // Pixel sizes after scaling: 13.3 gives 29.925 for the large labels and 11.8 gives 26.55
        // for the small ones.
        float fontSize = largeText
            ? SF(13.3f)
            : SF(11.8f);

        using Font font = new(
            menuFontFamily,
            fontSize,
            FontStyle.Regular,
            GraphicsUnit.Pixel);

        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };

        using Brush shadowBrush = new SolidBrush(
            Color.FromArgb(220, 0, 0, 0));

        using Brush textBrush = new SolidBrush(textColor);

        RectangleF textBounds = bounds;
        // Subtracting SF(-2) moves the text down by 4.5 pixels inside the strip.
        textBounds.Offset(0f, -SF(-2f));

        RectangleF shadowBounds = textBounds;
        // The shadow is the same text 2.25 pixels down and right, drawn first so the coloured text
        // covers it.
        shadowBounds.Offset(SF(1f), SF(1f));

        graphics.DrawString(
            text,
            font,
            shadowBrush,
            shadowBounds,
            format);

        graphics.DrawString(
            text,
            font,
            textBrush,
            textBounds,
            format);
    }

    private void DrawButtonStrip(
        Graphics graphics,
        RectangleF bounds,
        bool hovered,
        bool enabled)
    {
        // Stroke widths have floors so the borders stay visible at small scales. At 2.25 the
        // scaled values win: 3.825 and 2.025.
        float outerStroke = Math.Max(2.5f, SF(1.7f));
        float innerStroke = Math.Max(1.5f, SF(0.9f));

        using Brush fillBrush = new SolidBrush(
            enabled
                ? Color.FromArgb(195, 26, 26, 26)
                : Color.FromArgb(205, 20, 20, 20));

        graphics.FillRectangle(fillBrush, bounds);

        using Pen outerPen = new(
            Color.FromArgb(255, 2, 2, 2),
            outerStroke);

        // Inset alignment keeps the stroke inside the rectangle, so the border does not spill past
        // the strip's bounds.
        outerPen.Alignment = PenAlignment.Inset;

        graphics.DrawRectangle(
            outerPen,
            bounds.X,
            bounds.Y,
            bounds.Width,
            bounds.Height);

        // The inner frame sits 4.95 pixels inside the outer one on every side.
        RectangleF innerRect = RectangleF.Inflate(
            bounds,
            -SF(2.2f),
            -SF(2.2f));

        using Pen innerPen = new(
            Color.FromArgb(220, 5, 5, 5),
            innerStroke);

        innerPen.Alignment = PenAlignment.Inset;

        graphics.DrawRectangle(
            innerPen,
            innerRect.X,
            innerRect.Y,
            innerRect.Width,
            innerRect.Height);

        using Pen topHighlightPen = new(
            Color.FromArgb(75, 130, 115, 95),
            Math.Max(1f, SF(0.45f)));

        graphics.DrawLine(
            topHighlightPen,
            innerRect.Left,
            innerRect.Top,
            innerRect.Right,
            innerRect.Top);

        // Everything above is the resting strip; only a hovered, enabled option gets the red glow.
        if (!hovered)
        {
            return;
        }

        RectangleF glowRect = RectangleF.Inflate(
            innerRect,
            -SF(0.6f),
            -SF(0.6f));

        using LinearGradientBrush glowBrush = new(
            glowRect,
            Color.Transparent,
            Color.Transparent,
            LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors =
                [
                    Color.FromArgb(25, 120, 0, 0),
                    Color.FromArgb(145, 220, 0, 0),
                    Color.FromArgb(25, 120, 0, 0)
                ],

                Positions =
                [
                    0f,
                    0.5f,
                    1f
                ]
            }
        };

        graphics.FillRectangle(glowBrush, glowRect);
    }

    private void RenderLayeredWindow()
    {
        // UpdateLayeredWindow needs a window handle; before the handle exists, or after disposal,
        // the frame is skipped.
        if (!IsHandleCreated
            || IsDisposed)
        {
            return;
        }

        using Bitmap bitmap = new(
            ClientSize.Width,
            ClientSize.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);

            // DrawBattleMenu does all drawing into this 32-bit ARGB bitmap, so per-pixel
            // transparency reaches the window.
            DrawBattleMenu(graphics);
        }

        // UpdateLayeredWindow reads from a device context, so the bitmap is converted to a GDI
        // bitmap and selected into a memory DC compatible with the screen.
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        IntPtr hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
        IntPtr oldBitmap = SelectObject(
            memoryDc,
            hBitmap);

        try
        {
            SIZE size = new(
                ClientSize.Width,
                ClientSize.Height);

            POINT sourcePosition = new(0, 0);

            // Passing the form's current position keeps the window where it is while its contents
            // are replaced.
            POINT destinationPosition = new(
                Left,
                Top);

            // SourceConstantAlpha 255 applies no extra fading, and AC_SRC_ALPHA tells the call to
            // use the bitmap's own alpha channel.
            BLENDFUNCTION blend = new()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

            UpdateLayeredWindow(
                Handle,
                screenDc,
                ref destinationPosition,
                ref size,
                memoryDc,
                ref sourcePosition,
                0,
                ref blend,
                ULW_ALPHA);
        }
        finally
        {
            // The original bitmap is selected back before deletion, because a GDI object cannot be
            // deleted while it is selected into a DC. The resources are then freed in reverse
            // order of creation.
            SelectObject(
                memoryDc,
                oldBitmap);

            DeleteObject(hBitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private void OnBattleMenuMouseMove(object? sender, MouseEventArgs e)
    {
        BattleMenuOption option = GetMenuOptionAtPoint(e.Location);

        bool overClose =
            closeButtonBounds.Contains(
                e.X,
                e.Y);

        bool overAbout =
            aboutButtonBounds.Contains(
                e.X,
                e.Y);

        // Redraws only when something changes, so moving within one button does not rebuild the
        // full frame on every mouse event.
        if (option == hoveredOption
            && overClose == hoveringCloseButton
            && overAbout == hoveringAboutButton)
        {
            return;
        }

        hoveredOption = option;
        hoveringCloseButton = overClose;
        hoveringAboutButton = overAbout;

        // The close and about flags count only toward the cursor choice; the drawn frame reflects
        // the menu options.
        Cursor = (hoveredOption != BattleMenuOption.None
                  || hoveringCloseButton
                  || hoveringAboutButton)
            ? Cursors.Hand
            : Cursors.Default;

        RenderLayeredWindow();
    }

    private void OnBattleMenuMouseLeave(object? sender, EventArgs e)
    {
        hoveredOption = BattleMenuOption.None;
        hoveringCloseButton = false;
        hoveringAboutButton = false;

        Cursor = Cursors.Default;

        RenderLayeredWindow();
    }

    private void OnBattleMenuMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button acts; right and middle clicks are ignored.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // The close and about hotspots are checked before the menu rows, so they win wherever a
        // hotspot overlaps a row.
        if (closeButtonBounds.Contains(e.X, e.Y))
        {
            ReturnToDesktop();
            return;
        }

        if (aboutButtonBounds.Contains(e.X, e.Y))
        {
            OpenAbout();
            return;
        }

        BattleMenuOption option = GetMenuOptionAtPoint(e.Location);

        switch (option)
        {
            case BattleMenuOption.FreePlay:
                OpenFreePlayIntro();
                break;

            case BattleMenuOption.NewBattle:
                StartNewBattle();
                break;

            case BattleMenuOption.Controls:
                OpenControls();
                break;

            case BattleMenuOption.BackToDesktop:
                ReturnToDesktop();
                break;

            case BattleMenuOption.Continue:
                ContinueSavedBattle();
                break;
        }
    }

    private BattleMenuOption GetMenuOptionAtPoint(Point point)
    {
        // Checks run from top to bottom. Free Play counts only while unlocked, and Continue only
        // while enabled, so locked or greyed rows return None and get neither the hand cursor nor
        // a click.
        if (CampaignProgress.FreePlayUnlocked
            && freePlayBounds.Contains(point.X, point.Y))
        {
            return BattleMenuOption.FreePlay;
        }

        if (newBattleBounds.Contains(point.X, point.Y))
        {
            return BattleMenuOption.NewBattle;
        }

        bool continueEnabled =
            SaveGameManager.HasSavedCampaignBattle
            && CampaignProgress.CompletedBattleCount < 9;

        if (continueEnabled
            && continueBounds.Contains(point.X, point.Y))
        {
            return BattleMenuOption.Continue;
        }

        if (controlsBounds.Contains(point.X, point.Y))
        {
            return BattleMenuOption.Controls;
        }

        if (backToDesktopBounds.Contains(point.X, point.Y))
        {
            return BattleMenuOption.BackToDesktop;
        }

        return BattleMenuOption.None;
    }

    /// <summary>
    /// Hides the menu, pauses and hides the desktop ship, and hides the desktop menu while modal
    /// battle forms run. RestoreDesktopAfterBattlePopups or RestoreDesktopAfterDefeat undoes it.
    /// </summary>
    private void HideDesktopForBattlePopups()
    {
        Hide();

        if (overlayForm is not null
            && !overlayForm.IsDisposed)
        {
            overlayForm.SuspendDesktopGameplay();
            overlayForm.Hide();
        }

        if (desktopMenuForm is not null
            && !desktopMenuForm.IsDisposed)
        {
            desktopMenuForm.Hide();
        }
    }

    private void RestoreDesktopAfterBattlePopups()
    {
        if (overlayForm is not null
            && !overlayForm.IsDisposed)
        {
            // The overlay is shown before gameplay resumes and is then marked topmost again so it
            // sits above the menu that is shown next.
            overlayForm.Show();
            overlayForm.ResumeDesktopGameplay();
            overlayForm.TopMost = true;
            overlayForm.BringToFront();
        }

        if (desktopMenuForm is not null
            && !desktopMenuForm.IsDisposed)
        {
            desktopMenuForm.Show();
            desktopMenuForm.BringToFront();
        }

        if (!IsDisposed)
        {
            // Bounds are rebuilt because the finished flow may have changed whether Free Play is
            // unlocked, which moves every row.
            CalculateBounds();
            Show();
            BringToFront();
            Activate();
            RenderLayeredWindow();
        }
    }

    /// <summary>
    /// Unlike the popup restore, the menu stays hidden here and the desktop menu is unlocked, the
    /// same outcome as ReturnToDesktop. Hover is cleared so the next show has no stale highlight.
    /// </summary>
    private void RestoreDesktopAfterDefeat()
    {
        if (overlayForm is not null
            && !overlayForm.IsDisposed)
        {
            overlayForm.Show();
            overlayForm.ResumeDesktopGameplay();
            overlayForm.TopMost = true;
            overlayForm.BringToFront();
        }

        if (desktopMenuForm is not null
            && !desktopMenuForm.IsDisposed)
        {
            desktopMenuForm.Show();
            desktopMenuForm.BringToFront();
            desktopMenuForm.UnlockDesktopUiAfterBattleMenu();
        }

        hoveredOption = BattleMenuOption.None;
        hoveringCloseButton = false;
        hoveringAboutButton = false;
        Cursor = Cursors.Default;

        Hide();
    }

    private void OpenFreePlayIntro()
    {
        // Guards clicks that arrive while the option is hidden.
        if (!CampaignProgress.FreePlayUnlocked)
        {
            return;
        }

        HideDesktopForBattlePopups();

        using FreePlayIntroForm introForm =
            new FreePlayIntroForm(targetScreen);

        DialogResult introResult =
            introForm.ShowDialog();

        if (introResult != DialogResult.OK)
        {
            RestoreDesktopAfterBattlePopups();
            return;
        }

        // Only an OK from the intro starts play; any other result puts the desktop and menu back.
        BeginFreePlay();
    }

    /// <summary>
    /// Runs free-play battles back to back until the player stops. Each battle is named "Free Play"
    /// with battle number 1.
    /// </summary>
    private void BeginFreePlay()
    {
        float startingHull = BattleSession.MaximumHull;
        int startingLives = BattleSession.MaximumLives;

        // Loop exits: Retry restarts with full hull and lives; any result other than OK ends; OK
        // shows the gold results, and an OK there starts the next battle with the hull and lives
        // the last battle ended with.
        while (true)
        {
            DialogResult battleResult;
            int goldEarned;

            using (BattleForm battle = new BattleForm(
                targetScreen,
                "Free Play",
                1,
                startingHull,
                startingLives,
                true))
            {
                battleResult = battle.ShowDialog(this);

                // Read inside the using block, before the battle form is disposed.
                startingHull = battle.EndingPlayerHull;
                startingLives = battle.EndingPlayerLives;
                goldEarned = battle.GoldEarned;
            }

            if (battleResult == DialogResult.Retry)
            {
                startingHull = BattleSession.MaximumHull;
                startingLives = BattleSession.MaximumLives;
                continue;
            }

            if (battleResult == DialogResult.Cancel)
            {
                RestoreDesktopAfterBattlePopups();
                return;
            }

            if (battleResult != DialogResult.OK)
            {
                RestoreDesktopAfterBattlePopups();
                return;
            }

            using FreePlayResultsForm resultsForm =
                new FreePlayResultsForm(targetScreen, goldEarned);

            DialogResult resultsDialogResult = resultsForm.ShowDialog(this);

            if (resultsDialogResult == DialogResult.OK)
            {
                continue;
            }

            RestoreDesktopAfterBattlePopups();
            return;
        }
    }

    private void StartNewBattle()
    {
        // A new campaign always starts from Port Royal battle 1 with full hull and lives,
        // regardless of any earlier progress in these fields.
        SaveGameManager.StartNewCampaign();

        currentCampaignIslandName = "Port Royal";
        currentCampaignBattleNumber = 1;
        currentCampaignStartingHull = BattleSession.MaximumHull;
        currentCampaignStartingLives = BattleSession.MaximumLives;

        HideDesktopForBattlePopups();

        bool introConfirmed = true;

        // The intro is skipped after it has been confirmed once for this form; until then it runs,
        // and declining it cancels the new battle.
        if (!battleIntroShownThisSession)
        {
            using BattleIntroForm introForm = new(
                targetScreen,
                overlayForm,
                currentCampaignIslandName);

            introConfirmed = introForm.ShowDialog(this) == DialogResult.OK;

            if (introConfirmed)
            {
                battleIntroShownThisSession = true;
            }
        }

        if (!introConfirmed)
        {
            RestoreDesktopAfterBattlePopups();
            return;
        }

        ShowNextBattlePopup();
    }

    private void ContinueSavedBattle()
    {
        // Returns without any change when no saved battle can be read, so a stale Continue click
        // does nothing.
        if (!SaveGameManager.TryGetSavedCampaignBattle(
                out string islandName,
                out int battleNumber,
                out float startingHull,
                out int startingLives))
            return;

        currentCampaignIslandName = islandName;
        currentCampaignBattleNumber = battleNumber;
        currentCampaignStartingHull = startingHull;
        currentCampaignStartingLives = startingLives;

        // Called after the saved values are copied into the fields and before any popup opens, so
        // the battle starts from the saved campaign state.
        SaveGameManager.RestoreSavedCampaignProgress();

        HideDesktopForBattlePopups();

        ShowNextBattlePopup();
    }

    /// <summary>
    /// Shared by the new-battle and continue paths. It confirms the battle to be fought, and only
    /// an OK goes on to the fight.
    /// </summary>
    private void ShowNextBattlePopup()
    {
        using BattleStartForm startForm = new(
            targetScreen,
            currentCampaignIslandName,
            currentCampaignBattleNumber);

        DialogResult startResult = startForm.ShowDialog(this);

        if (startResult != DialogResult.OK)
        {
            RestoreDesktopAfterBattlePopups();
            return;
        }

        BeginActualBattle();
    }

    private void BeginActualBattle()
    {
        float startingHull = currentCampaignStartingHull;
        int startingLives = currentCampaignStartingLives;

        // Reset the startup values so any future manual battle starts normally.
        currentCampaignStartingHull = BattleSession.MaximumHull;
        currentCampaignStartingLives = BattleSession.MaximumLives;

        // Runs the campaign battle by battle while the fields track position. Hull and lives carry
        // from each battle into the next, and the using disposes each BattleForm at the end of
        // every pass.
        while (true)
        {
            using BattleForm battle = new BattleForm(
                targetScreen,
                currentCampaignIslandName,
                currentCampaignBattleNumber,
                startingHull,
                startingLives,
                false);

            DialogResult battleResult = battle.ShowDialog(this);

            startingHull = battle.EndingPlayerHull;
            startingLives = battle.EndingPlayerLives;

            // Retry restarts the whole campaign at Port Royal battle 1 with full hull and lives
            // and resets campaign progress, then fights again without leaving the loop.
            if (battleResult == DialogResult.Retry)
            {
                currentCampaignIslandName = "Port Royal";
                currentCampaignBattleNumber = 1;
                startingHull = BattleSession.MaximumHull;
                startingLives = BattleSession.MaximumLives;

                CampaignProgress.Reset();
                continue;
            }

            // A cancelled battle resets the position and leaves through the defeat path, which
            // hides the menu and returns to the desktop.
            if (battleResult == DialogResult.Cancel)
            {
                currentCampaignIslandName = "Port Royal";
                currentCampaignBattleNumber = 1;
                RestoreDesktopAfterDefeat();
                return;
            }
            else if (battleResult == DialogResult.OK)
            {
                // Del Fuego battle 3 is the last battle: completion is committed and the position
                // reset.
                if (currentCampaignIslandName == "Del Fuego"
                    && currentCampaignBattleNumber == 3)
                {
                    SaveGameManager.CommitCampaignCompletion();

                    currentCampaignIslandName = "Port Royal";
                    currentCampaignBattleNumber = 1;

                    RestoreDesktopAfterBattlePopups();
                    break;
                }

                // Progression, traced: Port Royal 1, 2, 3, then Tortuga 1, 2, 3, then Del Fuego 1,
                // 2, 3. Each win below battle 3 only bumps the number.
                if (currentCampaignBattleNumber < 3)
                {
                    currentCampaignBattleNumber++;
                    continue;
                }

                if (currentCampaignIslandName == "Port Royal")
                {
                    currentCampaignIslandName = "Tortuga";
                    currentCampaignBattleNumber = 1;
                    continue;
                }

                if (currentCampaignIslandName == "Tortuga")
                {
                    currentCampaignIslandName = "Del Fuego";
                    currentCampaignBattleNumber = 1;
                    continue;
                }

                // Reached only for an island outside the three named ones at battle 3 or later;
                // the campaign stops and the menu is shown again.
                RestoreDesktopAfterBattlePopups();
                break;
            }
            else
            {
                // Any other dialog result ends the loop through the shared break below.
                RestoreDesktopAfterBattlePopups();
            }

            break;
        }
    }

    private void BeginBattleAfterIntro()
    {
    }

    /// <summary>
    /// Controls opens modelessly, so this returns at once, and the FormClosed handler brings the
    /// menu back when the help closes.
    /// </summary>
    private void OpenControls()
    {
        Hide();

        HelpPopupForm helpForm = new HelpPopupForm(
            targetScreen,
            overlayForm,
            HelpPopupForm.HelpPopupMode.Controls);

        helpForm.FormClosed += (_, _) =>
        {
            // The help form is created here without a using, so it is disposed in its own close
            // handler.
            helpForm.Dispose();

            // The menu may have been disposed while help was open, and showing a disposed form
            // would throw.
            if (IsDisposed)
            {
                return;
            }

            Show();
            BringToFront();
            Activate();
            RenderLayeredWindow();
            // Deferred so the ship is raised again after the activation started just above.
            BeginInvoke(new System.Action(KeepShipAboveBattleMenu));
        };

        helpForm.Show();
        helpForm.BringToFront();
        helpForm.Activate();
        // The help form's activation would otherwise leave it above the ship.
        KeepShipAboveBattleMenu();
    }

    /// <summary>
    /// Same modeless pattern as OpenControls: hide the menu, show the form, and restore the menu
    /// from the FormClosed handler.
    /// </summary>
    private void OpenAbout()
    {
        Hide();

        AboutForm aboutForm = new AboutForm(
            targetScreen,
            overlayForm);

        aboutForm.FormClosed += (_, _) =>
        {
            aboutForm.Dispose();

            if (IsDisposed)
            {
                return;
            }

            Show();
            BringToFront();
            Activate();
            RenderLayeredWindow();
            BeginInvoke(new System.Action(KeepShipAboveBattleMenu));
        };

        aboutForm.Show();
        aboutForm.BringToFront();
        aboutForm.Activate();
        KeepShipAboveBattleMenu();
    }

    /// <summary>
    /// Only hides the form, so it can be shown again later. Hover state is cleared and the window
    /// redrawn first so the next show does not draw a stale highlight.
    /// </summary>
    private void ReturnToDesktop()
    {
        hoveredOption = BattleMenuOption.None;
        hoveringCloseButton = false;
        hoveringAboutButton = false;
        Cursor = Cursors.Default;
        RenderLayeredWindow();

        // The same unlock that the defeat path performs, so the desktop menu becomes usable again
        // once the battle menu is gone.
        desktopMenuForm?.UnlockDesktopUiAfterBattleMenu();
        Hide();
    }

    private void OnBattleMenuKeyDown(
        object? sender,
        KeyEventArgs e)
    {
        // KeyPreview is on, so Escape reaches this form-level handler even when a child control
        // has focus.
        if (e.KeyCode != Keys.Escape)
        {
            return;
        }

        e.Handled = true;
        ReturnToDesktop();
    }

    /// <summary>
    /// Extended style that makes the window layered, which UpdateLayeredWindow requires.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;

    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    /// <summary>
    /// Hover and hit-test results. None means the pointer is not over any active row.
    /// </summary>
    private enum BattleMenuOption
    {
        None = 0,
        FreePlay = 1,
        NewBattle = 2,
        Continue = 3,
        Controls = 4,
        BackToDesktop = 5
    }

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
    /// Sequential layout mirrors the native POINT, SIZE and BLENDFUNCTION structures field by field
    /// so they can be passed by reference to user32.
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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        /// <summary>
        /// Four single bytes in the native order; Pack = 1 keeps them contiguous.
        /// </summary>
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// SetLastError lets a failure code be read with Marshal.GetLastWin32Error, though the return
    /// value is not checked here.
    /// </summary>
    [DllImport(
        "user32.dll",
        SetLastError = true,
        CallingConvention = CallingConvention.Winapi)]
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

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            // The flag is applied when the handle is created, so it is in place before the first
            // UpdateLayeredWindow in OnShown.
            createParams.ExStyle |= WS_EX_LAYERED;
            return createParams;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removes the Activated handler so no deferred KeepShipAboveBattleMenu is queued
            // during teardown, then releases the three images and the font collection loaded in
            // the constructor.
            Activated -= OnBattleMenuActivated;
            menuBackground.Dispose();
            menuTitle.Dispose();
            windArrow.Dispose();
            fonts.Dispose();
        }

        base.Dispose(disposing);
    }
}
