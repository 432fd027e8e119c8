/*
 * Shows a borderless popup centered on a given screen, drawing a message panel, a skull badge,
 * centered text and a clickable button from image and font files, all scaled by one fixed factor.
 * The constructor validates and loads the assets, sizes and places the window, and hooks the mouse
 * and key handlers. Those handlers flip a hover flag that OnPaint reads on each repaint. A left
 * click inside the button rectangle or the Escape key closes the form, and every mouse press first
 * raises the optional overlay form. Dispose unhooks the handlers and releases the images and
 * fonts.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class MapMessageForm : Form
{
    /// <summary>
    /// Layout numbers below are in unscaled asset units and go through S or SR, so 120 becomes 330
    /// pixels.
    /// </summary>
    private const float UiScale = 2.75f;
    private readonly string uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
    private readonly Screen targetScreen;
    private readonly PrivateFontCollection fonts = new();
    private readonly DesktopOverlayForm? overlayForm;
    private readonly Image messageWindow;
    private readonly Image closeButton;
    private readonly Image skull;
    private readonly Font messageFont;
    private readonly Font closeFont;
    private readonly string messageText;
    private readonly string buttonText;
    /// <summary>
    /// Set when the text contains the unlock phrase; OnPaint then uses a narrower text box and a
    /// shrinking font.
    /// </summary>
    private readonly bool isTreasureUnlockMessage;
    /// <summary>
    /// Shared by the mouse handlers, which set it, and OnPaint, which picks the glow and text
    /// colour from it.
    /// </summary>
    private bool hoveringCloseButton;

    public MapMessageForm(Screen screen, DesktopOverlayForm? overlayForm = null, string? okMessage = null, string okButtonText = "Close", string? message = null)
    {
        targetScreen = screen;
        this.overlayForm = overlayForm;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        // okMessage wins over message; if both are null, a default text with hard line breaks is
        // used.
        messageText = okMessage ?? message ?? $"Ahoy, {ShipProfile.ShipName}! You must battle\nenemy ships before you can drop anchor\non the islands and unlock secret\ntreasure!";
        this.buttonText = okButtonText;
        isTreasureUnlockMessage = messageText.Contains("has unlocked the treasure on", StringComparison.OrdinalIgnoreCase);
        ConfigureForm();

        var messageWindowPath = Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG");
        var closeButtonPath = Path.Combine(uiRoot, "BUTTON.PNG");
        var skullPath = Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG");
        var fontPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF");
        // Each asset is checked before loading, so a missing file raises FileNotFoundException
        // carrying its full path.
        if (!File.Exists(messageWindowPath)) throw new FileNotFoundException("Required map message asset was not found: MESSAGE-WINDOW.PNG", messageWindowPath);
        if (!File.Exists(closeButtonPath)) throw new FileNotFoundException("Required map message asset was not found: BUTTON.PNG", closeButtonPath);
        if (!File.Exists(skullPath)) throw new FileNotFoundException("Required map message asset was not found: SKULL_POPUP_PROMPTS.PNG", skullPath);
        if (!File.Exists(fontPath)) throw new FileNotFoundException("Required map message font was not found: CAPTKL__.TTF", fontPath);

        messageWindow = Image.FromFile(messageWindowPath);
        closeButton = Image.FromFile(closeButtonPath);
        skull = Image.FromFile(skullPath);
        fonts.AddFontFile(fontPath);
        // Only one font file is added, so its family is the first entry.
        var family = fonts.Families[0];

        messageFont = new Font(family, 22f, FontStyle.Regular, GraphicsUnit.Pixel);
        closeFont = new Font(family, 27.5f, FontStyle.Regular, GraphicsUnit.Pixel);

        // The client area is the panel image plus 120 by 60 units of margin, scaled; a 400x200
        // image gives 1430x715 pixels.
        ClientSize = new Size(S(messageWindow.Width + 120), S(messageWindow.Height + 60));
        CenterOver(targetScreen.Bounds);

        MouseMove += OnMessageMouseMove;
        MouseLeave += OnMessageMouseLeave;
        MouseDown += OnMessageMouseDown;
        KeyDown += OnMessageKeyDown;
    }

    private void ConfigureForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = false;
        BackColor = Color.Black;
        // With the key equal to the back colour, unpainted areas become see-through, as do any
        // pure black pixels in the drawn images.
        TransparencyKey = Color.Black;
        // Lets the form's KeyDown see Escape before any focused control does.
        KeyPreview = true;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Re-centres after showing, then raises and focuses the window so Escape works at once.
        CenterOver(targetScreen.Bounds);
        BringToFront();
        Activate();
        Focus();
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 182 gives 500.5 and then 500, while 2 gives 5.5 and
    /// then 6.
    /// </summary>
    private int S(int value) => (int)Math.Round(value * UiScale);

    private Rectangle SR(int x, int y, int width, int height) =>
        new(S(x), S(y), S(width), S(height));

    public void CenterOver(Rectangle ownerBounds)
    {
        // Integer division centres the window, and a window larger than the screen starts left of
        // its edge; y is pushed S(15), 41 pixels, below centre.
        var x = ownerBounds.Left + (ownerBounds.Width - Width) / 2;
        var y = ownerBounds.Top + (ownerBounds.Height - Height) / 2 + S(15);
        Location = new Point(x, y);
    }

    /// <summary>
    /// Client-coordinate hit box and draw box for the button, 517, 500, 385 by 94 pixels.
    /// </summary>
    private Rectangle CloseRect => SR(188, 182, 140, 34);

    private void OnMessageMouseMove(object? sender, MouseEventArgs e)
    {
        bool hover = CloseRect.Contains(e.Location);
        // Repaints only when the hover state changes, not on every move.
        if (hover != hoveringCloseButton)
        {
            hoveringCloseButton = hover;
            Invalidate();
        }
        Cursor = hover ? Cursors.Hand : Cursors.Default;
    }

    private void OnMessageMouseLeave(object? sender, EventArgs e)
    {
        if (hoveringCloseButton)
        {
            hoveringCloseButton = false;
            Cursor = Cursors.Default;
            Invalidate();
            return;
        }
        Cursor = Cursors.Default;
    }

    private void OnMessageMouseDown(object? sender, MouseEventArgs e)
    {
        // Runs for any button and any spot before the close checks.
        KeepShipOnTop();
        if (e.Button != MouseButtons.Left) return;
        if (!CloseRect.Contains(e.Location)) return;
        Close();
    }

    private void OnMessageKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape) return;
        // Marks the key as consumed before closing.
        e.Handled = true;
        e.SuppressKeyPress = true;
        Close();
    }

    private void KeepShipOnTop()
    {
        // A missing or already disposed overlay is skipped.
        if (overlayForm is null || overlayForm.IsDisposed) return;
        overlayForm.TopMost = true;
        overlayForm.BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The panel is drawn 35 units down and stretched to the full client width; the skull at y
        // 22 overlaps its top edge.
        e.Graphics.DrawImage(messageWindow, new Rectangle(0, S(35), S(messageWindow.Width + 120), S(messageWindow.Height)));
        e.Graphics.DrawImage(skull, new Rectangle(S(239), S(22), S(64), S(64)));
        using var messageBrush = new SolidBrush(Color.FromArgb(235, 225, 180));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var messageRect = isTreasureUnlockMessage ? SR(60, 75, 405, 125) : SR(20, 75, 485, 125);
        if (isTreasureUnlockMessage)
        {
            // Starts at 90 percent of 22, which is 19.8 px, and steps down 0.5 px until the text,
            // wrapped to the box width, fits its width and height; if nothing fits, the loop ends
            // near 13.8 px and draws at that size.
            var fitSize = messageFont.Size * 0.9f;
            while (fitSize > 14f)
            {
                using var candidateFont = new Font(messageFont.FontFamily, fitSize, messageFont.Style, GraphicsUnit.Pixel);
                var size = e.Graphics.MeasureString(messageText, candidateFont, messageRect.Width, format);
                if (size.Width <= messageRect.Width && size.Height <= messageRect.Height) break;
                fitSize -= 0.5f;
            }
            // A fresh font is made because each candidate is disposed at the end of its loop pass.
            using var fittedFont = new Font(messageFont.FontFamily, fitSize, messageFont.Style, GraphicsUnit.Pixel);
            e.Graphics.DrawString(messageText, fittedFont, messageBrush, messageRect, format);
        }
        else
        {
            e.Graphics.DrawString(messageText, messageFont, messageBrush, messageRect, format);
        }

        e.Graphics.DrawImage(closeButton, CloseRect);

        if (hoveringCloseButton)
        {
            var glowRect = CloseRect;
            // Shrinks the glow by 30 px on each side and 14 px at top and bottom, then 3 px more
            // in height; the transparent end colours are replaced by the blend of faint, strong
            // and faint red.
            glowRect.Inflate(-S(11), -S(5));
            glowRect.Height -= S(1);
            using var glow = new LinearGradientBrush(glowRect, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal);
            glow.InterpolationColors = new ColorBlend
            {
                Colors = new[]
                {
                    Color.FromArgb(30, 140, 0, 0),
                    Color.FromArgb(125, 190, 0, 0),
                    Color.FromArgb(30, 140, 0, 0)
                },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            e.Graphics.FillRectangle(glow, glowRect);
        }

        // Label turns yellow on hover and is red otherwise.
        using var buttonBrush = new SolidBrush(hoveringCloseButton ? Color.FromArgb(255, 215, 45) : Color.FromArgb(190, 0, 0));
        var closeTextRect = CloseRect;
        // Nudged down S(2), 6 pixels, within the button.
        closeTextRect.Y += S(2);
        // This longer label is drawn at 85 percent of 27.5, about 23.4 px, and NoWrap keeps every
        // label on one line.
        var useSmallButtonText = buttonText.Equals("Back to Desktop", StringComparison.OrdinalIgnoreCase);
        using var noWrapFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        if (useSmallButtonText)
        {
            using var smallButtonFont = new Font(closeFont.FontFamily, closeFont.Size * 0.85f, closeFont.Style, GraphicsUnit.Pixel);
            e.Graphics.DrawString(buttonText, smallButtonFont, buttonBrush, closeTextRect, noWrapFormat);
            return;
        }
        e.Graphics.DrawString(buttonText, closeFont, buttonBrush, closeTextRect, noWrapFormat);
    }

    protected override void Dispose(bool disposing)
    {
        // Managed images and fonts are released only on an explicit dispose, not from the
        // finalizer path.
        if (disposing)
        {
            MouseMove -= OnMessageMouseMove;
            MouseLeave -= OnMessageMouseLeave;
            MouseDown -= OnMessageMouseDown;
            KeyDown -= OnMessageKeyDown;
            messageWindow.Dispose();
            closeButton.Dispose();
            skull.Dispose();
            messageFont.Dispose();
            closeFont.Dispose();
            fonts.Dispose();
        }

        base.Dispose(disposing);
    }
}
