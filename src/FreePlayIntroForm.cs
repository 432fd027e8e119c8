/*
 * Shows a borderless, always-on-top Free Play intro popup with a single BATTLE button, centered on
 * a given screen. The constructor loads the window, skull and button images plus a private font,
 * sizes and places the form, and subscribes the mouse and key handlers. A left click inside the
 * button's scaled rectangle closes the form with DialogResult OK, and Escape closes it with
 * Cancel. The mouse-move handler keeps one hover flag, which DrawBattleButton reads to paint a red
 * glow and a yellow label.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class FreePlayIntroForm : Form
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
    /// Only OnPopupMouseMove writes this, and painting reads it.
    /// </summary>
    private bool hoveringBattleButton;

    /// <summary>
    /// Spans x 190 to 340 unscaled, so its center at 265 lines up with the centers of both text
    /// boxes drawn in OnPaint. Scaled, 190 gives 522.5, which rounds to even as 522.
    /// </summary>
    private Rectangle BattleRect => SR(190, 182, 150, 34);

    public FreePlayIntroForm(Screen screen)
    {
        uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
        fonts = new PrivateFontCollection();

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
        // Three sizes from one family: the title is largest, the button label next, and the
        // message smallest.
        titleFont = new Font(family, 26.125f);
        messageFont = new Font(family, 22.55f);
        buttonFont = new Font(family, 24.75f);

        // Sized like the other popups, at the image size plus 120 by 95 units. The form is
        // centered in the working area and lowered 96 pixels.
        ClientSize = new Size(S(messageWindow.Width + 120), S(messageWindow.Height + 95));
        Location = new Point(
            screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
            screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(35));

        MouseMove += OnPopupMouseMove;
        MouseDown += OnPopupMouseDown;

        KeyPreview = true;
        KeyDown += OnPopupKeyDown;
    }

    /// <summary>
    /// Rounds halves to even, for example 22 units (60.5) becomes 60 for the skull's top.
    /// </summary>
    private int S(float value) => (int)Math.Round(value * UiScale);
    private Rectangle SR(float x, float y, float width, float height) => new(S(x), S(y), S(width), S(height));

    private void OnPopupMouseMove(object? sender, MouseEventArgs e)
    {
        // The repaint only happens when the flag changes, but the cursor is reassigned on every
        // move.
        bool over = BattleRect.Contains(e.Location);
        if (over != hoveringBattleButton)
        {
            hoveringBattleButton = over;
            Invalidate();
        }
        Cursor = over ? Cursors.Hand : Cursors.Default;
    }

    private void OnPopupMouseDown(object? sender, MouseEventArgs e)
    {
        // Right and middle clicks are ignored.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (!BattleRect.Contains(e.Location))
        {
            return;
        }

        // OK is the only result meaning the player chose to battle.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnPopupKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape gives Cancel, the only other result this form sets.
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

        // Placed at x 657, y 60, as a 176-pixel square, above the window's top edge at y 96.
        var skullRect = SR(239, 22, 64, 64);
        g.DrawImage(skull, skullRect);

        using var textBrush = new SolidBrush(Color.FromArgb(235, 225, 180));
        using StringFormat centeredFormat = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        // The title box spans x 80 to 450 at y 94, and the message box x 70 to 460 at y 116. Both
        // are centered on x 265.
        g.DrawString("Free Play!", titleFont, textBrush, SR(80, 94, 370, 28), centeredFormat);
        g.DrawString("Sink enemy ships as they come at you.", messageFont, textBrush, SR(70, 116, 390, 30), centeredFormat);
        DrawBattleButton(g, centeredFormat);
    }

    private void DrawBattleButton(Graphics g, StringFormat format)
    {
        // The button image goes down first, so the glow and the label sit above it.
        g.DrawImage(buttonImage, BattleRect);

        if (hoveringBattleButton)
        {
            // A 412-by-94 button becomes a 346-by-62 glow, inset 33 pixels on each side and
            // starting 13 pixels below the top.
            var glowRect = BattleRect;
            glowRect.Inflate(-S(12), -S(7));
            glowRect.Y -= S(2);
            glowRect.Height += S(2);
            using var glowBrush = new LinearGradientBrush(
                glowRect,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);
            // The blend fades from red at alpha 25 at both edges to alpha 145 at the center.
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

        // A hovered label is yellow. Otherwise it uses the same cream as the body text.
        using var brush = new SolidBrush(hoveringBattleButton ? Color.FromArgb(255, 215, 45) : Color.FromArgb(235, 225, 180));
        var textRect = BattleRect;
        // Moves the label down 6 pixels inside the button image.
        textRect.Y += S(2);
        g.DrawString("BATTLE", buttonFont, brush, textRect, format);
    }

    /// <summary>
    /// Disposes the fonts before the private collection they were built from.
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
