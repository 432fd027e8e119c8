/*
 * Shows a topmost popup over a message-window image, telling the player either that an island's
 * treasure is unlocked or that battles must still be won. Every layout number is in unscaled units
 * and goes through S or SR, which multiply by UiScale and round. The unlocked layout has Download
 * and Close buttons, and the locked layout has a single Close button at a different position.
 * Mouse handlers track hover state, repaint only when it changes, and raise
 * DownloadTreasureClicked or close the popup. Each mouse event also lifts the optional ship
 * overlay form back on top.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public class TreasurePopupForm : Form
{
    readonly string uiRoot;

    Image messageWindow;
    Image buttonImage;

    readonly PrivateFontCollection fonts =
        new();

    Font messageFont;
    Font buttonFont;
    readonly DesktopOverlayForm? overlayForm;
    readonly string islandName;
    readonly bool treasureUnlocked;

    /// <summary>
    /// Every S and SR value is this scale times the given number. Math.Round rounds halves to even,
    /// so 182 * 2.75 = 500.5 becomes 500.
    /// </summary>
    const float UiScale = 2.75f;

    /// <summary>
    /// For example, SR(93, 182, 170, 34) gives (256, 500, 468, 94), because 255.75 rounds up to 256
    /// and 467.5 rounds to the even number 468.
    /// </summary>
    Rectangle DownloadRect =>
        SR(93, 182, 170, 34);
    Rectangle CloseRect =>
        SR(268, 182, 120, 34);
    Rectangle LockedCloseRect =>
        SR(203, 182, 120, 34);

    /// <summary>
    /// Hover flags are read by OnPaint and updated by OnPopupMouseMove. The download flag can only
    /// become true in the unlocked layout.
    /// </summary>
    bool hoveringDownloadButton = false;
    bool hoveringCloseButton = false;
    public event Action? DownloadTreasureClicked;

    public TreasurePopupForm(
        Screen screen,
        string islandName,
        DesktopOverlayForm? overlayForm = null,
        bool allowDownload = true)
    {
        uiRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "UI");

        this.overlayForm = overlayForm;
        this.islandName = islandName;
        // allowDownload chooses between the two layouts for the popup's whole lifetime.
        this.treasureUnlocked = allowDownload;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        DoubleBuffered = true;

        FormBorderStyle =
            FormBorderStyle.None;

        StartPosition =
            FormStartPosition.Manual;

        ShowInTaskbar = false;
        TopMost = true;

        BackColor =
            Color.Black;

        // The back colour is also the transparency key, so the black margins around the message
        // image, and any pure black pixels drawn, become see-through.
        TransparencyKey =
            Color.Black;

        messageWindow =
            Image.FromFile(
                Path.Combine(
                    uiRoot,
                    "MESSAGE-WINDOW.PNG"));

        buttonImage =
            Image.FromFile(
                Path.Combine(
                    uiRoot,
                    "BUTTON.PNG"));

        fonts.AddFontFile(
            Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Fonts",
                "CAPTKL__.TTF"));

        // This assumes the font file added at least one family. With an empty collection, index 0
        // would throw.
        FontFamily family =
            fonts.Families[0];

        messageFont =
            new Font(
                family,
                22,
                FontStyle.Regular);

        buttonFont =
            new Font(
                family,
                24.75f,
                FontStyle.Regular);

        // The client area is the image plus 120 by 60 unscaled units. The message image is drawn
        // S(35) pixels down, leaving transparent margins around it.
        ClientSize =
            new Size(
                S(messageWindow.Width + 120),
                S(messageWindow.Height + 60));

        // The popup is centred in the working area and then moved down by S(15) = 41 pixels, since
        // 41.25 rounds to 41.
        Location =
            new Point(
                screen.WorkingArea.Left +
                (screen.WorkingArea.Width - Width) / 2,
                screen.WorkingArea.Top +
                (screen.WorkingArea.Height - Height) / 2 +
                S(15));

        MouseMove +=
            OnPopupMouseMove;

        MouseDown +=
            OnPopupMouseDown;
    }

    int S(int value) =>
        (int)Math.Round(value * UiScale);

    Rectangle SR(
        int x,
        int y,
        int width,
        int height) =>
        new(
            S(x),
            S(y),
            S(width),
            S(height));

    /// <summary>
    /// Does nothing when no overlay was given or it has been disposed. Otherwise it sets TopMost
    /// again and brings the overlay forward, so it is not left under this topmost popup.
    /// </summary>
    void KeepShipOnTop()
    {
        if (overlayForm == null ||
            overlayForm.IsDisposed)
        {
            return;
        }

        overlayForm.TopMost = true;
        overlayForm.BringToFront();
    }

    void OnPopupMouseMove(
        object? sender,
        MouseEventArgs e)
    {
        KeepShipOnTop();

        bool downloadPreviousHover =
            hoveringDownloadButton;

        bool closePreviousHover =
            hoveringCloseButton;

        // Only the rectangle of the current layout is tested. In the locked layout, the unlocked
        // Close position is just empty space.
        hoveringDownloadButton =
            treasureUnlocked &&
            DownloadRect.Contains(e.Location);

        hoveringCloseButton =
            (treasureUnlocked
                ? CloseRect.Contains(e.Location)
                : LockedCloseRect.Contains(e.Location));

        // Invalidating only when a hover flag flips avoids repainting on every mouse move.
        // DoubleBuffered hides flicker when a repaint does happen.
        if (
            downloadPreviousHover !=
            hoveringDownloadButton
            ||
            closePreviousHover !=
            hoveringCloseButton)
        {
            Invalidate();
        }

        Cursor =
            (hoveringDownloadButton ||
             hoveringCloseButton)
                ? Cursors.Hand
                : Cursors.Default;
    }
    void OnPopupMouseDown(
        object? sender,
        MouseEventArgs e)
    {
        KeepShipOnTop();

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (
            treasureUnlocked &&
            DownloadRect.Contains(e.Location))
        {
            // Subscribers run before Close, while the popup is still alive. The popup closes even
            // when no handler is attached.
            DownloadTreasureClicked?.Invoke();

            Close();
            return;
        }

        Rectangle currentCloseRect =
            treasureUnlocked
                ? CloseRect
                : LockedCloseRect;

        if (
            currentCloseRect.Contains(e.Location))
        {
            Close();
        }
    }

    protected override void OnPaint(
        PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.InterpolationMode =
            InterpolationMode.HighQualityBicubic;

        e.Graphics.SmoothingMode =
            SmoothingMode.AntiAlias;

        e.Graphics.TextRenderingHint =
            System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        e.Graphics.DrawImage(
            messageWindow,
            new Rectangle(
                0,
                S(35),
                S(messageWindow.Width + 120),
                S(messageWindow.Height)));

        string message;

        if (treasureUnlocked)
        {
            // ShipProfile.ShipName is read each time the popup paints, so the text shows its
            // current value.
            message =
                $"Ahoy, {ShipProfile.ShipName}!\n" +
                $"You've unlocked the treasure on {islandName}!\n" +
                "Drop anchor on it after your battles.";
        }
        else
        {
            message =
                "Cast off!\n" +
                $"{ShipProfile.ShipName} must win all battles to\n" +
                $"unlock the treasure at {islandName}!";
        }

        using SolidBrush brush =
            new(Color.FromArgb(235, 225, 180));

        using StringFormat format =
            new()
            {
                Alignment =
                    StringAlignment.Center,

                LineAlignment =
                    StringAlignment.Center
            };

        // Text is centred inside SR(20, 72, 485, 110), which is (55, 198, 1334, 302) in pixels.
        // The "\n" breaks fix where the lines split.
        e.Graphics.DrawString(
            message,
            messageFont,
            brush,
            SR(20, 72, 485, 110),
            format);

        if (treasureUnlocked)
        {
            DrawButton(
                e.Graphics,
                DownloadRect,
                "Download Treasure",
                hoveringDownloadButton,
                format);

            DrawButton(
                e.Graphics,
                CloseRect,
                "Close",
                hoveringCloseButton,
                format);
        }
        else
        {
            DrawButton(
                e.Graphics,
                LockedCloseRect,
                "Close",
                hoveringCloseButton,
                format);
        }
    }

    /// <summary>
    /// Draws the button image stretched to bounds, adds a hover glow, then draws centred text.
    /// </summary>
    void DrawButton(
        Graphics graphics,
        Rectangle bounds,
        string text,
        bool hovered,
        StringFormat format)
    {
        graphics.DrawImage(
            buttonImage,
            bounds);

        if (hovered)
        {
            Rectangle glowRect =
                bounds;

            // Negative inflation shrinks the rectangle by S(11) = 30 on each side horizontally and
            // S(5) = 14 on each side vertically. For the Download button (256, 500, 468, 94), this
            // gives (286, 514, 408, 66), and the next line reduces the height to 63.
            glowRect.Inflate(
                S(-11),
                S(-5));

            glowRect.Height -= S(1);

            using LinearGradientBrush glow =
                new(
                    glowRect,
                    Color.Transparent,
                    Color.Transparent,
                    LinearGradientMode.Horizontal)
                {
                    InterpolationColors =
                        new ColorBlend
                        {
                            Colors =
                                [
                                    Color.FromArgb(30, 140, 0, 0),
                                    Color.FromArgb(125, 190, 0, 0),
                                    Color.FromArgb(30, 140, 0, 0)
                                ],

                            Positions =
                            [
                                0.0f,
                                0.5f,
                                1.0f
                            ]
                        }
                };

            graphics.FillRectangle(
                glow,
                glowRect);
        }
        // The colour is chosen by comparing the label text: only "Download Treasure" is white and
        // every other label is red. Hovering replaces both with gold.
        var textColor =
    text == "Download Treasure"
        ? Color.White
        : Color.FromArgb(190, 0, 0);

        using SolidBrush textBrush =
            new(
                hovered
                    ? Color.FromArgb(255, 215, 45)
                    : textColor);

        Rectangle textBounds =
            bounds;

        // S(2) is 6, since 5.5 rounds to even, so the text sits 6 pixels lower than the button's
        // centre.
        textBounds.Y += S(2);

        graphics.DrawString(
            text,
            buttonFont,
            textBrush,
            textBounds,
            format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            messageWindow?.Dispose();
            buttonImage?.Dispose();

            messageFont?.Dispose();
            buttonFont?.Dispose();

            // The collection is disposed after the fonts built from its families.
            fonts.Dispose();
        }

        base.Dispose(disposing);
    }
}
