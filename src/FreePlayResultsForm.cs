/*
 * Shows a borderless, always-on-top results popup after a Free Play battle, with the ship name,
 * the gold total passed to the constructor, and two buttons: Next Battle and Back to Desktop. The
 * constructor stores the gold, loads the images and a private font, sizes and centers the form on
 * the given screen, and subscribes the mouse and key handlers. Next Battle closes the form with
 * DialogResult OK, and Back to Desktop or Escape closes it with Cancel. Callers read the result
 * through ContinueFreePlay. Two hover flags, set by the mouse handlers, choose the glow and label
 * color that DrawButton paints.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class FreePlayResultsForm : Form
{
    private const float UiScale = 2.75f;

    private readonly string uiRoot;
    private readonly Image messageWindow;
    private readonly Image skull;
    private readonly Image buttonImage;
    private readonly PrivateFontCollection fonts;
    private readonly Font titleFont;
    private readonly Font messageFont;
    private readonly Font buttonFont;
    /// <summary>
    /// Set once in the constructor and only read when painting.
    /// </summary>
    private readonly int goldCollected;
    private bool hoveringNextBattle;
    /// <summary>
    /// These are never both true, because the rectangles don't overlap: scaled, they span 289 to
    /// 701 and 756 to 1168 pixels.
    /// </summary>
    private bool hoveringBackToDesktop;

    /// <summary>
    /// The continue action is on the left; the right rectangle exits to the desktop.
    /// </summary>
    private Rectangle NextBattleRect => SR(105, 182, 150, 34);
    private Rectangle BackToDesktopRect => SR(275, 182, 150, 34);

    /// <summary>
    /// True only after Next Battle. Until the form closes, DialogResult is None, and Escape or Back
    /// to Desktop give Cancel, so all of these read false.
    /// </summary>
    public bool ContinueFreePlay => DialogResult == DialogResult.OK;

    public FreePlayResultsForm(Screen screen, int goldCollected)
    {
        uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
        fonts = new PrivateFontCollection();
        this.goldCollected = goldCollected;

        DoubleBuffered = true;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        TransparencyKey = Color.Black;

        messageWindow = Image.FromFile(Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));
        skull = Image.FromFile(Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));
        buttonImage = Image.FromFile(Path.Combine(uiRoot, "BUTTON.PNG"));

        fonts.AddFontFile(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF"));
        FontFamily family = fonts.Families[0];
        // The gold amount is drawn with titleFont, so it matches the title's size. The message and
        // button labels share the smaller size.
        titleFont = new Font(family, 26.125f);
        messageFont = new Font(family, 22.55f);
        buttonFont = new Font(family, 22.55f);

        // Image size plus 120 by 95 units, scaled, then centered in the working area and lowered
        // 96 pixels to match where OnPaint draws the window.
        ClientSize = new Size(S(messageWindow.Width + 120), S(messageWindow.Height + 95));
        Location = new Point(
            screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
            screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(35));

        MouseMove += OnPopupMouseMove;
        MouseLeave += OnPopupMouseLeave;
        MouseDown += OnPopupMouseDown;

        KeyPreview = true;
        KeyDown += OnPopupKeyDown;
    }

    /// <summary>
    /// Rounds halves to even, so 150 units (412.5) becomes 412 pixels.
    /// </summary>
    private int S(float value) => (int)Math.Round(value * UiScale);
    private Rectangle SR(float x, float y, float width, float height) => new(S(x), S(y), S(width), S(height));

    private void OnPopupMouseMove(object? sender, MouseEventArgs e)
    {
        bool overNextBattle = NextBattleRect.Contains(e.Location);
        bool overBackToDesktop = BackToDesktopRect.Contains(e.Location);
        // Skips the cursor change and repaint unless one of the flags changes.
        if (overNextBattle == hoveringNextBattle && overBackToDesktop == hoveringBackToDesktop)
        {
            return;
        }

        hoveringNextBattle = overNextBattle;
        hoveringBackToDesktop = overBackToDesktop;
        Cursor = hoveringNextBattle || hoveringBackToDesktop ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    private void OnPopupMouseLeave(object? sender, EventArgs e)
    {
        // Returns early when nothing is lit, so leaving the form while idle causes no redraw.
        if (!hoveringNextBattle && !hoveringBackToDesktop)
        {
            return;
        }

        hoveringNextBattle = false;
        hoveringBackToDesktop = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    private void OnPopupMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Next Battle is tested first. The rectangles are disjoint, so the order only decides
        // which test runs first.
        if (NextBattleRect.Contains(e.Location))
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        if (BackToDesktopRect.Contains(e.Location))
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// Escape closes with Cancel, so ContinueFreePlay reads false.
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

        g.DrawImage(messageWindow, new Rectangle(0, S(35), S(messageWindow.Width + 120), S(messageWindow.Height)));

        var skullRect = SR(239, 22, 64, 64);
        g.DrawImage(skull, skullRect);

        // Three formats: centered for the title and buttons, right-aligned for the label, and
        // left-aligned for the amount.
        using var centeredFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        using var rightFormat = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };

        using var leftFormat = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center
        };

        // ShipName is read on every paint, so the title shows whatever value it holds when the
        // form repaints.
        string shipName = ShipProfile.ShipName;
        using (var titleBrush = new SolidBrush(Color.FromArgb(205, 205, 198)))
        {
            g.DrawString($"Good Job - {shipName}", titleFont, titleBrush, SR(60, 94, 410, 28), centeredFormat);
        }

        using (var labelBrush = new SolidBrush(Color.FromArgb(175, 175, 168)))
        {
            // The label is right-aligned in a box ending at x 290 unscaled (798 pixels). The
            // amount starts at x 312 (858 pixels), leaving a 60-pixel gap between label and
            // number.
            g.DrawString("Gold collected:", messageFont, labelBrush, SR(65, 123, 225, 30), rightFormat);
        }

        using (var goldBrush = new SolidBrush(Color.FromArgb(235, 185, 20)))
        {
            // N0 uses the current culture's group separators and no decimals, so 12345 becomes
            // 12,345 under en-US.
            g.DrawString(
                goldCollected.ToString("N0"),
                titleFont,
                goldBrush,
                SR(312, 120, 120, 34),
                leftFormat);
        }

        // Next Battle is painted on the left and Back to Desktop on the right, matching the
        // hit-test rectangles.
        DrawButton(g, NextBattleRect, "Next Battle", hoveringNextBattle, centeredFormat);
        DrawButton(g, BackToDesktopRect, "Back to Desktop", hoveringBackToDesktop, centeredFormat);
    }

    private void DrawButton(Graphics g, Rectangle buttonRect, string text, bool hovering, StringFormat format)
    {
        g.DrawImage(buttonImage, buttonRect);

        if (hovering)
        {
            // A 412-by-94 button gives a glow 346 by 62 pixels, inset 33 on each side and starting
            // 13 below the top.
            var glowRect = buttonRect;
            glowRect.Inflate(-S(12), -S(7));
            glowRect.Y -= S(2);
            glowRect.Height += S(2);
            using var glowBrush = new LinearGradientBrush(
                glowRect,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);
            // The blend has dark red at alpha 25 at both edges and a brighter red at alpha 145 at
            // the center.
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

        // A hovered label is yellow; otherwise it is cream.
        using var textBrush = new SolidBrush(hovering ? Color.FromArgb(255, 215, 45) : Color.FromArgb(235, 225, 180));
        var textRect = buttonRect;
        // Moves the label down S(2) = 6 pixels.
        textRect.Y += S(2);
        g.DrawString(text, buttonFont, textBrush, textRect, format);
    }

    /// <summary>
    /// Releases the images and all three fonts before the private collection that supplied their
    /// family.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            messageWindow.Dispose();
            skull.Dispose();
            buttonImage.Dispose();
            titleFont.Dispose();
            messageFont.Dispose();
            buttonFont.Dispose();
            fonts.Dispose();
        }

        base.Dispose(disposing);
    }
}
