/*
 * Shows a borderless, always-on-top help popup with two pages: a controls page, and a pickups page
 * that steps through fourteen pickup images with their names. The constructor loads the images and
 * the font, sizes and centres the window, and wires the mouse handlers. Those handlers only change
 * the hover flags, the page flag and pickupIndex, then call Invalidate, and OnPaint redraws
 * everything from those fields. Layout is written in unscaled units and passed through S or SR,
 * which multiply by UiScale, so hit tests and drawing use the same rectangles. Each mouse move or
 * press also raises the optional overlay form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace DesktopGalleonReborn;

public class HelpPopupForm : Form
{
    private readonly string uiRoot;
    private readonly string powerUpPickupRoot;

    private Image messageWindow;
    private Image buttonImage;
    private Image doneButton;
    private Image skull;

    private Image mouseImage;
    private Image arrowsImage;
    private Image ctrlImage;
    private Image spacebarImage;

    private Image windArrow;
    private Image[] pickupImages;
    /// <summary>
    /// Index into pickupImages and into the names of GetPickupName; the arrow clicks wrap it so it
    /// stays between 0 and pickupImages.Length - 1.
    /// </summary>
    private int pickupIndex;
    /// <summary>
    /// Chooses which page OnPaint draws and whether the pickup arrows react to the mouse; it is set
    /// from the start mode and by the two page buttons.
    /// </summary>
    private bool showingPickups;

    private readonly PrivateFontCollection fonts;
    private Font labelFont;
    private Font buttonFont;
    private Font doneFont;
    private Font keyFont;

    /// <summary>
    /// Optional form that KeepShipOnTop raises; it may be null or already disposed.
    /// </summary>
    private readonly DesktopOverlayForm? overlayForm;

    /// <summary>
    /// Multiplier from layout units to pixels, used by S and SR and also built into the font sizes
    /// in the constructor.
    /// </summary>
    private const float UiScale = 2.75f;

    /// <summary>
    /// Hover flags for the three buttons, kept so MouseMove repaints only when one of them changes.
    /// </summary>
    private bool hoveringControls;
    private bool hoveringPickups;
    private bool hoveringDone;

    public enum HelpPopupMode
    {
        Controls,
        Pickups
    }

    /// <summary>
    /// Button hit areas in layout units. After scaling, ControlsRect is (302, 500, 412, 94) because
    /// S rounds half-values to the even integer. DoneRect starts at y 215, inside the bottom of
    /// both page buttons, which reach 216, so a click in that overlapping strip counts as Done.
    /// </summary>
    private Rectangle ControlsRect => SR(110, 182, 150, 34);
    private Rectangle PickupsRect => SR(270, 182, 150, 34);
    private Rectangle DoneRect => SR(190, 215, 150, 42);

    /// <summary>
    /// Arrow hit areas beside the pickup image; clicks and the hand cursor count here only while
    /// the pickups page is shown.
    /// </summary>
    private Rectangle PickupLeftArrowRect => SR(95, 116, 32, 32);
    private Rectangle PickupRightArrowRect => SR(400, 116, 32, 32);

    public HelpPopupForm(Screen screen, DesktopOverlayForm? overlayForm = null, HelpPopupMode startMode = HelpPopupMode.Controls)
    {
        uiRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "UI");

        powerUpPickupRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "PowerUps",
            "Pickups");

        fonts = new PrivateFontCollection();

        this.overlayForm = overlayForm;

        Text = "Desktop Galleon Reborn";
        Icon = Core.AppIcon.Load();
        showingPickups = startMode == HelpPopupMode.Pickups;
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        // With black as both the back colour and the transparency key, every pure-black pixel of
        // the client area is see-through, including all unpainted space, so only the drawn art
        // shows.
        TransparencyKey = Color.Black;

        messageWindow = Image.FromFile(Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));
        buttonImage = Image.FromFile(Path.Combine(uiRoot, "BUTTON.PNG"));
        doneButton = Image.FromFile(Path.Combine(uiRoot, "DONEBUTTON.PNG"));
        skull = Image.FromFile(Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));

        mouseImage = Image.FromFile(Path.Combine(uiRoot, "MOUSE.PNG"));
        arrowsImage = Image.FromFile(Path.Combine(uiRoot, "ARROWS.PNG"));
        ctrlImage = Image.FromFile(Path.Combine(uiRoot, "CTRL.PNG"));
        spacebarImage = Image.FromFile(Path.Combine(uiRoot, "SPACEBAR.PNG"));

        windArrow = Image.FromFile(Path.Combine(uiRoot, "WIND-ARROW.PNG"));
        // This order must match the names in GetPickupName, since both are read with the same
        // pickupIndex; the 14 entries give indexes 0 to 13.
        pickupImages = new[]
        {
            Image.FromFile(Path.Combine(powerUpPickupRoot, "GOLD.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "LIFE.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "WINDBOOST.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "WINDDIRECTION.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "SHIELD1.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "SHIELD2.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "SHIELD3.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "HEALTH1.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "HEALTH2.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "HEALTH3.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "DOUBLEDAMAGE.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "SPECIALCANNONS.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "FIRICON.PNG")),
            Image.FromFile(Path.Combine(powerUpPickupRoot, "GHOSTAMMO.PNG"))
        };

        fonts.AddFontFile(
            Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Fonts",
                "CAPTKL__.TTF"));

        // Takes the one family the collection holds after the single font file above is added.
        var family = fonts.Families[0];

        // Each size is a base point size times UiScale: 7.5, 9, 10 and 6.5 multiplied by 2.75.
        labelFont = new Font(family, 20.625f);
        buttonFont = new Font(family, 24.75f);
        doneFont = new Font(family, 27.5f);
        keyFont = new Font("Arial", 17.875f, FontStyle.Bold);

        // OnPaint draws the window art 120 units wider than its image and 35 units down, so this
        // size leaves room around the art for the skull and buttons.
        ClientSize = new Size(
            S(messageWindow.Width + 120),
            S(messageWindow.Height + 95));

        // Centres the form in the working area, then moves it down by S(35), which is 96 pixels.
        Location = new Point(
            screen.WorkingArea.Left +
            (screen.WorkingArea.Width - Width) / 2,

            screen.WorkingArea.Top +
            (screen.WorkingArea.Height - Height) / 2 +
            S(35));

        MouseMove += (_, e) =>
        {
            KeepShipOnTop();

            bool controlsHover =
                ControlsRect.Contains(e.Location);

            bool pickupsHover =
                PickupsRect.Contains(e.Location);

            bool doneHover =
                DoneRect.Contains(e.Location);

            bool leftArrowHover =
                showingPickups &&
                PickupLeftArrowRect.Contains(e.Location);

            bool rightArrowHover =
                showingPickups &&
                PickupRightArrowRect.Contains(e.Location);

            // Only the three buttons have a hover look, so only their changes trigger a repaint;
            // hovering an arrow changes just the cursor.
            if (
                controlsHover != hoveringControls ||
                pickupsHover != hoveringPickups ||
                doneHover != hoveringDone)
            {
                hoveringControls = controlsHover;
                hoveringPickups = pickupsHover;
                hoveringDone = doneHover;

                Invalidate();
            }

            // The cursor is set on every move, so it returns to the default as soon as the pointer
            // leaves all hit areas.
            Cursor =
                controlsHover ||
                pickupsHover ||
                doneHover ||
                leftArrowHover ||
                rightArrowHover
                    ? Cursors.Hand
                    : Cursors.Default;
        };
        // A pointer that leaves quickly gets no last move inside, so the hover is cleared here.
        MouseLeave += (_, _) =>
        {
            hoveringControls = false;
            hoveringPickups = false;
            hoveringDone = false;
            Invalidate();
        };
        MouseDown += (_, e) =>
        {
            KeepShipOnTop();

            if (e.Button != MouseButtons.Left)
                return;

            // The checks run in this order and each one returns, so one click does one thing; Done
            // is tested first and wins where its area overlaps a page button.
            if (DoneRect.Contains(e.Location))
            {
                Close();
                return;
            }

            // Switching page leaves pickupIndex unchanged, so returning to the pickups page shows
            // the same pickup.
            if (ControlsRect.Contains(e.Location))
            {
                showingPickups = false;
                Invalidate();
                return;
            }

            if (PickupsRect.Contains(e.Location))
            {
                showingPickups = true;
                Invalidate();
                return;
            }

            if (showingPickups && PickupLeftArrowRect.Contains(e.Location))
            {
                // Stepping left from 0 wraps to 13, the last of the 14 images.
                pickupIndex--;

                if (pickupIndex < 0)
                    pickupIndex = pickupImages.Length - 1;

                Invalidate();
                return;
            }

            if (showingPickups && PickupRightArrowRect.Contains(e.Location))
            {
                // Stepping right from 13 wraps back to 0.
                pickupIndex++;

                if (pickupIndex >= pickupImages.Length)
                    pickupIndex = 0;

                Invalidate();
            }
        };
    }

    /// <summary>
    /// Converts a layout value to pixels using Math.Round's default round-half-to-even: S(110) is
    /// 302.5 rounded to 302, and S(34) is 93.5 rounded to 94.
    /// </summary>
    private int S(int value)
    {
        return (int)Math.Round(value * UiScale);
    }

    /// <summary>
    /// Scales each of the four values separately, so width and height are rounded on their own
    /// rather than derived from scaled corners.
    /// </summary>
    private Rectangle SR(int x, int y, int w, int h)
    {
        return new Rectangle(
            S(x),
            S(y),
            S(w),
            S(h));
    }
    /// <summary>
    /// Sets the overlay form topmost and brings it to the front on each mouse move or press over
    /// this popup; does nothing when there is no overlay or it has been disposed.
    /// </summary>
    private void KeepShipOnTop()
    {
        if (overlayForm == null || overlayForm.IsDisposed)
            return;

        overlayForm.TopMost = true;
        overlayForm.BringToFront();
    }
    /// <summary>
    /// Draws back to front: window art, skull, the current page, the two page buttons, then Done,
    /// so later items cover earlier ones.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.InterpolationMode =
            InterpolationMode.HighQualityBicubic;

        e.Graphics.SmoothingMode =
            SmoothingMode.AntiAlias;

        e.Graphics.TextRenderingHint =
            TextRenderingHint.AntiAliasGridFit;

        // The art is stretched 120 layout units wider than the image, keeps the image height, and
        // starts 35 units down.
        e.Graphics.DrawImage(
            messageWindow,
            new Rectangle(
                0,
                S(35),
                S(messageWindow.Width + 120),
                S(messageWindow.Height)));

        // The skull starts at y 22, above the art's top at y 35, so it overlaps the art's top
        // edge.
        e.Graphics.DrawImage(
            skull,
            new Rectangle(
                S(239),
                S(22),
                S(64),
                S(64)));

        if (showingPickups)
            DrawPickupsPage(e.Graphics);
        else
            DrawControlsPage(e.Graphics);

        // The last argument marks the button of the page being shown, which keeps its label yellow
        // without hover.
        DrawPopupButton(
            e.Graphics,
            ControlsRect,
            "Controls",
            hoveringControls,
            !showingPickups);

        DrawPopupButton(
            e.Graphics,
            PickupsRect,
            "Pickups",
            hoveringPickups,
            showingPickups);

        DrawDoneButton(e.Graphics);
    }

    private void DrawControlsPage(Graphics g)
    {
        using var textBrush =
            new SolidBrush(
                Color.FromArgb(
                    235,
                    225,
                    180));

        // Images are reduced to 0.8 of their natural size, truncated to whole units, then scaled
        // by UiScale; a 50-pixel-wide image becomes 40 units and 110 pixels.
        g.DrawImage(
            arrowsImage,
            SR(
                88,
                92,
                (int)(arrowsImage.Width * 0.8f),
                (int)(arrowsImage.Height * 0.8f)));

        g.DrawImage(
            mouseImage,
            SR(
                178,
                86,
                (int)(mouseImage.Width * 0.8f),
                (int)(mouseImage.Height * 0.8f)));

        // The spacebar and Ctrl images use fixed layout sizes instead of their natural sizes.
        g.DrawImage(
            spacebarImage,
            SR(165, 132, 76, 16));
        g.DrawImage(ctrlImage,
            SR(
                204,
                153,
                30,
                16));

        // The labels sit to the right of the key images, roughly level with the arrows, spacebar
        // and Ctrl rows.
        g.DrawString(
            "Move Ship",
            labelFont,
            textBrush,
            S(292),
            S(104));

        g.DrawString(
            "Fire",
            labelFont,
            textBrush,
            S(318),
            S(129));

        g.DrawString(
            "Wind Boost",
            labelFont,
            textBrush,
            S(284),
            S(151));
    }

    private void DrawPickupsPage(Graphics g)
    {
        using var textBrush =
            new SolidBrush(
                Color.FromArgb(
                    235,
                    225,
                    180));
        // Draws the pickup at pickupIndex in a fixed 78 by 62 unit box, whatever the image's own
        // size.
        g.DrawImage(
            pickupImages[pickupIndex],
            SR(
                230,
                88,
                78,
                62));

        // Both arrows come from the same wind arrow image, turned in opposite directions.
        DrawPickupArrow(g, PickupLeftArrowRect, true);
        DrawPickupArrow(g, PickupRightArrowRect, false);

        string name = GetPickupName(pickupIndex);

        using var format =
            new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

        // Index 11 is the only name with a line break and is drawn 2 points smaller. That font is
        // made for this paint only and disposed after drawing, while labelFont is kept.
        var nameFont = labelFont;

        if (pickupIndex == 11)
            nameFont = new Font(labelFont.FontFamily, labelFont.Size - 2f, labelFont.Style);
        // The text is centred both ways in a 320 by 50 unit box; a long single-line name wraps to
        // the box width.
        g.DrawString(name, nameFont, textBrush, SR(110, 138, 320, 50), format);

        if (nameFont != labelFont)
            nameFont.Dispose();
    }

    /// <summary>
    /// Maps an index to a caption in the same order as pickupImages; any index outside 0 to 13
    /// gives an empty caption.
    /// </summary>
    private string GetPickupName(int index)
    {
        return index switch
        {
            0 => "Gold",
            1 => "Add a ship to your fleet",
            2 => "Wind Boost",
            3 => "Change wind direction",
            4 => "Low DEF. withstand 1 attack",
            5 => "Med DEF. withstand 2 attacks",
            6 => "High DEF. withstand 3 attacks",
            7 => "Restore small amount of health",
            8 => "Restore medium amount of health",
            9 => "Restore large amount of health",
            10 => "Quicker cannon reload",
            11 => "Golden Cannons shoot a longer distance\nand cause more damage",
            12 => "Firey Cannons",
            13 => "Ghost Ammo used to destroy the Ghost Ship",
            _ => ""
        };
    }

    /// <summary>
    /// Clones the arrow because RotateFlip changes an image in place, and rotating windArrow itself
    /// would add another turn on every paint. Left turns the clone 270 degrees and right 90 degrees
    /// clockwise, and the clone is disposed after drawing.
    /// </summary>
    private void DrawPickupArrow(
        Graphics g,
        Rectangle rect,
        bool left)
    {
        using var arrow =
            (Image)windArrow.Clone();

        if (left)
            arrow.RotateFlip(
                RotateFlipType.Rotate270FlipNone);
        else
            arrow.RotateFlip(
                RotateFlipType.Rotate90FlipNone);

        g.DrawImage(arrow, rect);
    }

    private void DrawSpacebar(
        Graphics g,
        Rectangle rect)
    {
        using var fill =
            new SolidBrush(
                Color.FromArgb(
                    235,
                    235,
                    235));

        using var border =
            new Pen(
                Color.FromArgb(
                    120,
                    120,
                    120),
                S(1));

        using var textBrush =
            new SolidBrush(
                Color.FromArgb(
                    50,
                    50,
                    50));

        // The fill goes first so the border drawn after it stays visible on the edge.
        g.FillRectangle(fill, rect);
        g.DrawRectangle(border, rect);

        using var format =
            new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

        g.DrawString(
            "SPACEBAR",
            keyFont,
            textBrush,
            rect,
            format);
    }
    /// <summary>
    /// Paints a horizontal band of translucent red inside the given area, shrunk on each side by
    /// the scaled insets. For the page buttons, insets 11 and 6 become 30 and 16 pixels, turning a
    /// 412 by 94 rectangle into 352 by 62.
    /// </summary>
    private void DrawRedGradientHover(
     Graphics graphics,
     Rectangle bounds,
     int horizontalInset,
     int verticalInset)
    {
        Rectangle gradientBounds =
            bounds;

        gradientBounds.Inflate(
            -S(horizontalInset),
            -S(verticalInset));

        // The start and end colours given here are replaced by InterpolationColors below, which
        // sets the whole colour ramp.
        using var gradient =
            new LinearGradientBrush(
                gradientBounds,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);

        var blend =
            new ColorBlend();

        // Alpha rises from 30 at both edges to 125 in the middle, with a brighter red at the
        // centre, so the band fades toward the sides.
        blend.Colors =
        [
            Color.FromArgb(30, 140, 0, 0),
            Color.FromArgb(125, 190, 0, 0),
            Color.FromArgb(30, 140, 0, 0)
        ];

        blend.Positions =
        [
            0f,
            0.5f,
            1f
        ];

        gradient.InterpolationColors =
            blend;

        graphics.FillRectangle(
            gradient,
            gradientBounds);
    }

    private void DrawPopupButton(
        Graphics g,
        Rectangle rect,
        string text,
        bool hovering,
        bool selected)
    {
        // The button art is stretched to the hit rectangle, so the drawn button and its clickable
        // area match.
        g.DrawImage(buttonImage, rect);

        if (hovering)
            DrawRedGradientHover(
                g,
                rect,
                11,
                6);

        // Yellow marks a hovered button or the page being shown; otherwise the label is white.
        Color color = hovering || selected
            ? Color.FromArgb(255, 215, 45)
            : Color.White;

        using var brush =
            new SolidBrush(color);

        using var format =
            new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

        // Moves the label down by S(4), 11 pixels; Rectangle is a struct, so rect itself keeps its
        // position.
        var textRect = rect;
        textRect.Y += S(4);

        g.DrawString(
            text,
            buttonFont,
            brush,
            textRect,
            format);
    }

    /// <summary>
    /// Done uses its own art, equal insets of 10 (28 pixels after rounding), and a dark red label
    /// that turns yellow on hover.
    /// </summary>
    private void DrawDoneButton(Graphics g)
    {
        g.DrawImage(doneButton, DoneRect);

        if (hoveringDone)
            DrawRedGradientHover(
                g,
                DoneRect,
                10,
                10);

        Color color = hoveringDone
            ? Color.FromArgb(255, 215, 45)
            : Color.FromArgb(190, 0, 0);

        using var brush =
            new SolidBrush(color);

        using var format =
            new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

        var textRect = DoneRect;
        textRect.Y += S(4);
        g.DrawString(
            "DONE",
            doneFont,
            brush,
            textRect,
            format);
    }
}
