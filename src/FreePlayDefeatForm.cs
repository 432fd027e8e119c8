/*
 * Shows a borderless, always-on-top defeat popup centered on a given screen, and reports the
 * player's choice through DialogResult: Cancel for Back to Desktop or Escape, and Retry for Try
 * Again. The constructor loads the images and a private font, sizes and places the window, and
 * subscribes the mouse and key handlers. Mouse movement sets two hover flags. OnPaint and
 * DrawButton read those flags to add a red glow and a yellow label, and clicks are hit-tested
 * against the same scaled rectangles. Every layout number is written in unscaled units and passed
 * through S or SR.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class FreePlayDefeatForm : Form
{
    /// <summary>
    /// Multiplier applied to every unscaled layout value. Drawing and hit-testing both go through S
    /// and SR, so changing it moves them together.
    /// </summary>
    private const float UiScale = 2.75f;

    private readonly string uiRoot;
    private readonly Image messageWindow;
    private readonly Image skull;
    private readonly Image buttonImage;
    private readonly PrivateFontCollection fonts;
    private readonly Font messageFont;
    private readonly Font buttonFont;
    /// <summary>
    /// Only the mouse handlers write these, and OnPaint reads them. At most one is true, because
    /// the two button rectangles don't overlap.
    /// </summary>
    private bool hoveringBackToDesktop;
    private bool hoveringTryAgain;

    /// <summary>
    /// Both buttons share a row at y 182 and are 150 wide with a 20-unit gap; scaled, x 105 becomes
    /// 289 and the width becomes 412 pixels.
    /// </summary>
    private Rectangle BackToDesktopRect => SR(105, 182, 150, 34);
    /// <summary>
    /// Scaled, x 275 becomes 756, so the two hit areas are separated by 55 pixels: Back to Desktop
    /// ends at 701 and this one starts at 756.
    /// </summary>
    private Rectangle TryAgainRect => SR(275, 182, 150, 34);

    public FreePlayDefeatForm(Screen screen)
    {
        uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
        fonts = new PrivateFontCollection();

        // Double buffering keeps the Invalidate-driven repaints on hover changes from flickering.
        DoubleBuffered = true;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        // With BackColor and TransparencyKey both black, the unpainted margin shows the desktop
        // and passes clicks through. Any pure black pixel in the images does the same.
        TransparencyKey = Color.Black;

        // Image.FromFile throws if a file is missing or unreadable, so the form cannot be
        // constructed without these assets. The images stay loaded until Dispose.
        messageWindow = Image.FromFile(Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));
        skull = Image.FromFile(Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));
        buttonImage = Image.FromFile(Path.Combine(uiRoot, "BUTTON.PNG"));

        fonts.AddFontFile(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF"));
        // The first family of the private collection is the one just added, and every font on this
        // form is built from it.
        FontFamily family = fonts.Families[0];
        messageFont = new Font(family, 23.375f);
        buttonFont = new Font(family, 22.55f);

        // Adds 120 units of width and 95 of height to the window image before scaling, which
        // leaves room for the skull above it.
        ClientSize = new Size(S(messageWindow.Width + 120), S(messageWindow.Height + 95));
        // Centers the form in the screen's working area, then lowers it by S(35) = 96 pixels, the
        // same offset at which OnPaint draws the window image.
        Location = new Point(
            screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
            screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(35));

        MouseMove += OnPopupMouseMove;
        MouseLeave += OnPopupMouseLeave;
        MouseDown += OnPopupMouseDown;
        // KeyPreview lets the form's own KeyDown handler see Escape.
        KeyPreview = true;
        KeyDown += OnPopupKeyDown;
    }

    /// <summary>
    /// Math.Round rounds halves to even by default. So 34 units (93.5) becomes 94, while 150 units
    /// (412.5) becomes 412.
    /// </summary>
    private int S(float value) => (int)Math.Round(value * UiScale);
    private Rectangle SR(float x, float y, float width, float height) => new(S(x), S(y), S(width), S(height));

    private void OnPopupMouseMove(object? sender, MouseEventArgs e)
    {
        bool overBackToDesktop = BackToDesktopRect.Contains(e.Location);
        bool overTryAgain = TryAgainRect.Contains(e.Location);
        // Repaints only when a hover flag actually changes, not on every mouse move.
        if (overBackToDesktop == hoveringBackToDesktop && overTryAgain == hoveringTryAgain)
        {
            return;
        }

        hoveringBackToDesktop = overBackToDesktop;
        hoveringTryAgain = overTryAgain;
        Cursor = hoveringBackToDesktop || hoveringTryAgain ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    /// <summary>
    /// Clears both flags unconditionally, so no button stays lit after the pointer leaves the form.
    /// </summary>
    private void OnPopupMouseLeave(object? sender, EventArgs e)
    {
        hoveringBackToDesktop = false;
        hoveringTryAgain = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    private void OnPopupMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Clicks outside both rectangles are ignored and leave the form open.
        if (BackToDesktopRect.Contains(e.Location))
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        if (TryAgainRect.Contains(e.Location))
        {
            DialogResult = DialogResult.Retry;
            Close();
        }
    }

    /// <summary>
    /// Escape gives the same Cancel result as Back to Desktop.
    /// </summary>
    private void OnPopupKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // The window image is stretched to its scaled size plus 120 units of width, and starts 96
        // pixels down to leave the top band for the skull.
        g.DrawImage(messageWindow, new Rectangle(0, S(35), S(messageWindow.Width + 120), S(messageWindow.Height)));

        // Scales to x 657, y 60, as a 176-pixel square, so the skull starts above the window's top
        // edge at 96 and overlaps it.
        var skullRect = SR(239, 22, 64, 64);
        g.DrawImage(skull, skullRect);

        using var textBrush = new SolidBrush(Color.FromArgb(235, 225, 180));
        using StringFormat centeredFormat = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        // Centered in a 420-by-45 unit box spanning x 55 to 475. DrawString wraps the text if it
        // doesn't fit on one line.
        g.DrawString(
            "You lost this battle! Try your luck again!",
            messageFont,
            textBrush,
            SR(55, 92, 420, 45),
            centeredFormat);

        DrawButton(g, BackToDesktopRect, "Back to Desktop", hoveringBackToDesktop, centeredFormat);
        DrawButton(g, TryAgainRect, "Try Again", hoveringTryAgain, centeredFormat);
    }

    private void DrawButton(Graphics g, Rectangle buttonRect, string text, bool hovering, StringFormat format)
    {
        // The button image is drawn first, so the glow and the label are layered on top of it.
        g.DrawImage(buttonImage, buttonRect);

        if (hovering)
        {
            // For a 412-by-94 button, the glow is inset 33 pixels on each side horizontally and 19
            // vertically, then moved up 6 and grown 6. That gives a 346-by-62 area starting 13
            // pixels below the top.
            var glowRect = buttonRect;
            glowRect.Inflate(-S(12), -S(7));
            glowRect.Y -= S(2);
            glowRect.Height += S(2);
            // The Transparent end colors are replaced by the ColorBlend assigned below.
            using var glowBrush = new LinearGradientBrush(
                glowRect,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);
            // Three stops fade from a dark red at alpha 25 at both edges to a brighter red at
            // alpha 145 in the middle.
            var blend = new ColorBlend();
            blend.Colors = new[]
            {
                Color.FromArgb(25, 120, 0, 0),
                Color.FromArgb(145, 220, 0, 0),
                Color.FromArgb(25, 120, 0, 0)
            };
            blend.Positions = new[] { 0.0f, 0.5f, 1.0f };
            glowBrush.InterpolationColors = blend;
            g.FillRectangle(glowBrush, glowRect);
        }

        // The label is yellow while hovered and white otherwise.
        using var brush = new SolidBrush(hovering ? Color.FromArgb(255, 215, 45) : Color.White);
        var textRect = buttonRect;
        // Moves the centered label down by S(2) = 6 pixels within the button image.
        textRect.Y += S(2);
        g.DrawString(text, buttonFont, brush, textRect, format);
    }

    /// <summary>
    /// Releases the images and both fonts, then the private collection whose family the fonts were
    /// built from.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            messageWindow.Dispose();
            skull.Dispose();
            buttonImage.Dispose();
            messageFont.Dispose();
            buttonFont.Dispose();
            fonts.Dispose();
        }

        base.Dispose(disposing);
    }
}
