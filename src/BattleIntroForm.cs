/*
 * Shows a borderless, topmost popup announcing the next three sea battles for an island, drawn
 * from UI images and a private font enlarged by a fixed factor. Pure black is the transparency
 * key, so black areas of the drawing become see-through. OnPaint layers the background, skull,
 * shadowed message text and a NEXT button. Hovering the button switches on a red highlight and a
 * hand cursor. A left click on the button, or Enter or Space, sets DialogResult.OK and closes the
 * form.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class BattleIntroForm : Form
{
    private readonly string uiRoot;
    private readonly Image messageWindow;
    private readonly Image buttonImage;
    private readonly Image skullImage;
    private readonly PrivateFontCollection fonts;
    private readonly Font messageFont;
    private readonly Font buttonFont;
    private readonly DesktopOverlayForm overlayForm;
    private readonly string islandName;
    private readonly string shipName;

    private bool hoveringNext;

    /// <summary>
    /// Layout numbers are unscaled units multiplied by this factor through S and SR, so S(64) =
    /// 176. Math.Round sends halves to even, so S(94) = 258.5 becomes 258.
    /// </summary>
    private const float UiScale = 2.75f;

    private Rectangle MessageTextRect => SR(68, 88, 405, 94);

    private Rectangle NextButtonRect => SR(190, 182, 150, 34);

    public BattleIntroForm(Screen screen, DesktopOverlayForm overlayForm, string islandName)
    {
        uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
        fonts = new PrivateFontCollection();
        this.overlayForm = overlayForm;
        this.islandName = islandName;
        // Falls back to "Pirate" when the profile name is null, empty or whitespace; otherwise the
        // name is trimmed for the greeting.
        this.shipName = string.IsNullOrWhiteSpace(ShipProfile.ShipName) ? "Pirate" : ShipProfile.ShipName.Trim();
        DoubleBuffered = true;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.Black;
        // Black is the transparency key, so the black background and any pure-black pixels drawn
        // later are cut out of the window.
        TransparencyKey = Color.Black;

        messageWindow = Image.FromFile(Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));
        skullImage = Image.FromFile(Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));
        buttonImage = Image.FromFile(Path.Combine(uiRoot, "BUTTON.PNG"));
        fonts.AddFontFile(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF"));

        // Families[0] is the family loaded from the font file just added, the only file added to
        // this collection.
        FontFamily family = fonts.Families[0];
        messageFont = new Font(family, 24.2f, FontStyle.Regular);
        buttonFont = new Font(family, 24.75f, FontStyle.Regular);

        // Message image plus 120 × 95 unscaled units, then scaled. A 400×200 image would give
        // S(520) × S(295) = 1430 × 811.
        ClientSize = new Size(S(messageWindow.Width + 120), S(messageWindow.Height + 95));
        // Centred in the screen's working area, then pushed down by S(35) = 96 pixels.
        Location = new Point(
            screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
            screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(35));

        MouseMove += OnBattleIntroMouseMove;
        MouseLeave += OnBattleIntroMouseLeave;
        MouseDown += OnBattleIntroMouseDown;
        KeyDown += OnBattleIntroKeyDown;
        KeyPreview = true;
    }

    private int S(int value)
    {
        return (int)Math.Round(value * UiScale);
    }

    private Rectangle SR(int x, int y, int width, int height)
    {
        return new Rectangle(S(x), S(y), S(width), S(height));
    }

    private string GetBattleIntroMessage()
    {
        // The line breaks give three lines, centred by DrawMessage's StringFormat.
        return "Avast! Unlock treasure on " + islandName + " by\nsinking enemy ships in the next three\nsea battles. Good luck, " + shipName + "!";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics graphics = e.Graphics;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        DrawBackground(graphics);
        DrawSkull(graphics);
        DrawMessage(graphics);
        DrawNextButton(graphics);
    }

    private void DrawBackground(Graphics graphics)
    {
        // Drawn S(35) pixels down, leaving a band at the top where the skull at S(22) rises above
        // the window art. The width is widened by the same 120 units as the form.
        graphics.DrawImage(messageWindow, new Rectangle(0, S(35), S(messageWindow.Width + 120), S(messageWindow.Height)));
    }

    private void DrawSkull(Graphics graphics)
    {
        graphics.DrawImage(skullImage, new Rectangle(S(239), S(22), S(64), S(64)));
    }

    private void DrawMessage(Graphics graphics)
    {
        using Brush shadowBrush = new SolidBrush(Color.FromArgb(210, 20, 12, 5));
        using Brush textBrush = new SolidBrush(Color.FromArgb(235, 225, 180));

        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoClip,
            Trimming = StringTrimming.None
        };

        Rectangle rect = MessageTextRect;
        Rectangle shadowRect = rect;
        // The shadow is the same text drawn S(1) = 3 pixels down and right in dark brown,
        // underneath the light text.
        shadowRect.Offset(S(1), S(1));
        string message = GetBattleIntroMessage();
        graphics.DrawString(message, messageFont, shadowBrush, shadowRect, format);
        graphics.DrawString(message, messageFont, textBrush, rect, format);
    }

    private void DrawNextButton(Graphics graphics)
    {
        Rectangle rect = NextButtonRect;
        graphics.DrawImage(buttonImage, rect);

        if (hoveringNext)
        {
            Rectangle highlightRect = rect;
            // The highlight is inset 11 and 5 scaled units and made one unit shorter. Its gradient
            // runs from faint red at the edges to stronger red at the centre.
            highlightRect.Inflate(-S(11), -S(5));
            highlightRect.Height -= S(1);

            using System.Drawing.Drawing2D.LinearGradientBrush highlightBrush = new(
                highlightRect,
                Color.Transparent,
                Color.Transparent,
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal)
            {
                InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                {
                    Colors = new[]
                    {
                        Color.FromArgb(30, 140, 0, 0),
                        Color.FromArgb(125, 190, 0, 0),
                        Color.FromArgb(30, 140, 0, 0)
                    },
                    Positions = new[] { 0F, 0.5F, 1F }
                }
            };

            graphics.FillRectangle(highlightBrush, highlightRect);
        }

        using Brush textBrush = new SolidBrush(hoveringNext
            ? Color.FromArgb(255, 215, 45)
            : Color.FromArgb(235, 225, 180));

        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        Rectangle textRect = rect;
        // The text box is moved S(4) = 11 pixels down before centring "NEXT".
        textRect.Y += S(4);
        graphics.DrawString("NEXT", buttonFont, textBrush, textRect, format);
    }

    private void OnBattleIntroMouseMove(object? sender, MouseEventArgs e)
    {
        bool nextHovered = NextButtonRect.Contains(e.Location);

        // Repaints only when the hover state flips, not on every mouse move.
        if (nextHovered != hoveringNext)
        {
            hoveringNext = nextHovered;
            Invalidate();
        }

        Cursor = hoveringNext ? Cursors.Hand : Cursors.Default;
    }

    private void OnBattleIntroMouseLeave(object? sender, EventArgs e)
    {
        // Nothing to do if the pointer left without being over the button.
        if (!hoveringNext)
            return;

        hoveringNext = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    private void OnBattleIntroMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        if (!NextButtonRect.Contains(e.Location))
            return;

        CompleteIntro();
    }

    private void OnBattleIntroKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter and Space act as NEXT. Marking the key handled and suppressing it keeps it from
        // going any further.
        if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space)
            return;

        e.Handled = true;
        e.SuppressKeyPress = true;
        CompleteIntro();
    }

    private void CompleteIntro()
    {
        // DialogResult is set before Close, so it reads OK once the form has closed.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Brings the popup forward and gives it focus, so Enter or Space reach KeyDown without a
        // click first.
        BringToFront();
        Activate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The fonts are disposed before the collection that holds their family, then the
            // images loaded in the constructor.
            messageFont.Dispose();
            buttonFont.Dispose();
            fonts.Dispose();
            messageWindow.Dispose();
            buttonImage.Dispose();
            skullImage.Dispose();
        }

        base.Dispose(disposing);
    }
}
