/*
 * Shows a borderless, always-on-top confirmation popup centered on a given screen. OnPaint draws
 * all of it from three UI images and a private font, including NO and YES buttons that highlight
 * on hover. Images must load before sizing, because the client size is computed from the message
 * window image. The mouse handlers keep two hover flags that OnPaint reads, and every move or
 * click also raises the optional overlay form again through KeepShipOnTop. A left click on NO
 * returns DialogResult.No. YES either exits the application or returns DialogResult.Yes, depending
 * on the constructor flag.
 */
using DesktopGalleonReborn.Core;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DesktopGalleonReborn
{
    public class QuitConfirmationForm : Form
    {
        /// <summary>
        /// Loaded once in LoadAssets and released in Dispose; messageWindow's pixel size also sets
        /// the client size and the background rectangle.
        /// </summary>
        private Image messageWindow;
        private Image buttonImage;
        private Image skull;

        private Font messageFont;
        private Font buttonFont;

        private readonly string uiRoot =
            Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");

        /// <summary>
        /// Holds the font file added in LoadFonts; both fonts are built from its family, so it is
        /// disposed only after them.
        /// </summary>
        private readonly PrivateFontCollection fonts = new();

        private readonly DesktopOverlayForm overlayForm;
        /// <summary>
        /// When true, YES ends the whole application instead of closing the popup with a result.
        /// </summary>
        private readonly bool quitEntireApplication;
        private readonly string confirmationMessage;

        /// <summary>
        /// Set by the mouse handlers and read by OnPaint; a repaint is requested only when one of
        /// them changes.
        /// </summary>
        private bool hoveringNoButton;
        private bool hoveringYesButton;

        /// <summary>
        /// Every layout number in this form is in unscaled units and goes through S or SR. At 2.75,
        /// a 150-wide button becomes 412 pixels, because Math.Round(412.5) rounds to the even 412.
        /// </summary>
        private const float UiScale = 2.75f;

        /// <summary>
        /// NoRect works out to (302, 500, 412, 94): 302.5 and 500.5 round to even, and 93.5 rounds
        /// to 94. YesRect starts at 742, leaving a 28-pixel gap. Both are recomputed on each
        /// access.
        /// </summary>
        private Rectangle NoRect => SR(110, 182, 150, 34);
        private Rectangle YesRect => SR(270, 182, 150, 34);

        public QuitConfirmationForm(
            Screen screen,
            DesktopOverlayForm ownerForm = null,
            bool quitEntireApplication = true,
            string? message = null)
        {
            this.overlayForm = ownerForm;
            this.quitEntireApplication = quitEntireApplication;
            // A null, empty or all-whitespace message falls back to the default question.
            this.confirmationMessage = string.IsNullOrWhiteSpace(message)
                ? "Sure you want to quit Desktop Galleon?"
                : message;

            // ConfigureSizeAndPosition reads messageWindow, so LoadAssets must run before it;
            // ConfigureForm sets StartPosition to Manual so the computed Location is honored.
            ConfigureForm();
            LoadAssets();
            LoadFonts();

            ConfigureSizeAndPosition(screen);

            ConnectEvents();
        }

        private void ConfigureForm()
        {
            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();

            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;

            // BackColor equals TransparencyKey, so every pixel OnPaint leaves black is see-through
            // and only the drawn popup appears.
            BackColor = Color.Black;
            TransparencyKey = Color.Black;
        }

        private void LoadAssets()
        {
            // Image.FromFile throws if a file is missing, which aborts construction.
            messageWindow = Image.FromFile(
                Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));

            buttonImage = Image.FromFile(
                Path.Combine(uiRoot, "BUTTON.PNG"));

            skull = Image.FromFile(
                Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));
        }

        private void LoadFonts()
        {
            fonts.AddFontFile(
                Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF"));

            // Takes the first family in the collection, which holds only the one file added above.
            FontFamily family = fonts.Families[0];

            // 22 and 27.5 points equal 8 and 10 times UiScale but are written as literals, so
            // changing UiScale does not resize the text.
            messageFont = new Font(family, 22f, FontStyle.Regular);
            buttonFont = new Font(family, 27.5f, FontStyle.Regular);
        }

        private void ConfigureSizeAndPosition(Screen screen)
        {
            // The client area is the message window image plus 120 by 60 unscaled units, all
            // multiplied by UiScale, leaving room for the skull above the window.
            ClientSize = new Size(
                S(messageWindow.Width + 120),
                S(messageWindow.Height + 60));

            // Centers the form in the screen's working area, which excludes the taskbar, then
            // lowers it by S(15) = 41 pixels (15 × 2.75 = 41.25).
            Location = new Point(
                screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
                screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(15));
        }

        private void ConnectEvents()
        {
            MouseMove += OnConfirmationMouseMove;
            MouseLeave += OnConfirmationMouseLeave;
            MouseDown += OnConfirmationMouseDown;
        }

        /// <summary>
        /// Converts unscaled units to pixels using Math.Round's default round-half-to-even.
        /// </summary>
        private int S(int value) =>
            (int)Math.Round(value * UiScale);

        private Rectangle SR(int x, int y, int width, int height) =>
            new(S(x), S(y), S(width), S(height));

        /// <summary>
        /// Does nothing when there is no overlay, or when it is disposed or hidden.
        /// </summary>
        private void KeepShipOnTop()
        {
            if (overlayForm is null ||
                overlayForm.IsDisposed ||
                !overlayForm.Visible)
                return;

            overlayForm.TopMost = true;
            overlayForm.BringToFront();
        }

        private void OnConfirmationMouseMove(object sender, MouseEventArgs e)
        {
            KeepShipOnTop();

            bool hoverNo = NoRect.Contains(e.Location);
            bool hoverYes = YesRect.Contains(e.Location);

            // Repaints only when a flag actually changes, not on every mouse move.
            if (hoverNo != hoveringNoButton ||
                hoverYes != hoveringYesButton)
            {
                hoveringNoButton = hoverNo;
                hoveringYesButton = hoverYes;

                Invalidate();
            }

            Cursor =
                hoverNo || hoverYes
                    ? Cursors.Hand
                    : Cursors.Default;
        }

        private void OnConfirmationMouseLeave(object sender, EventArgs e)
        {
            // If neither button was highlighted there is nothing to undo, and MouseMove has
            // already left the default cursor.
            if (!hoveringNoButton && !hoveringYesButton)
                return;

            hoveringNoButton = false;
            hoveringYesButton = false;

            Cursor = Cursors.Default;
            Invalidate();
        }

        private void OnConfirmationMouseDown(object sender, MouseEventArgs e)
        {
            KeepShipOnTop();

            // Right and middle clicks are ignored, although KeepShipOnTop has still run.
            if (e.Button != MouseButtons.Left)
                return;

            if (NoRect.Contains(e.Location))
            {
                DialogResult = DialogResult.No;
                Close();
                return;
            }

            // A left click outside both buttons falls through and does nothing.
            if (YesRect.Contains(e.Location))
            {
                // In this mode YES sets no DialogResult; Application.Exit closes all open forms.
                if (quitEntireApplication)
                {
                    Application.Exit();
                }
                else
                {
                    DialogResult = DialogResult.Yes;
                    Close();
                }
                return;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.InterpolationMode =
                InterpolationMode.HighQualityBicubic;

            e.Graphics.SmoothingMode =
                SmoothingMode.AntiAlias;

            e.Graphics.TextRenderingHint =
                TextRenderingHint.AntiAliasGridFit;

            // Draw order sets layering: the skull overlaps the window's top edge, and the buttons
            // go over everything before them.
            DrawBackground(e.Graphics);
            DrawSkull(e.Graphics);
            DrawMessage(e.Graphics);

            using StringFormat format = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            DrawPopupButton(
                e.Graphics,
                NoRect,
                "NO",
                hoveringNoButton,
                format);

            DrawPopupButton(
                e.Graphics,
                YesRect,
                "YES",
                hoveringYesButton,
                format);
        }

        private void DrawBackground(Graphics graphics)
        {
            // Stretches the window image to the full client width at its scaled height, starting
            // S(35) = 96 pixels down; the strips above and below it stay black and therefore
            // transparent.
            graphics.DrawImage(
                messageWindow,
                new Rectangle(
                    0,
                    S(35),
                    S(messageWindow.Width + 120),
                    S(messageWindow.Height)));
        }

        private void DrawSkull(Graphics graphics)
        {
            // The skull spans y 60 to 236 (S(22) = 60, S(64) = 176), so it overlaps the window
            // image, which starts at y 96.
            graphics.DrawImage(
                skull,
                new Rectangle(
                    S(239),
                    S(22),
                    S(64),
                    S(64)));
        }

        private void DrawMessage(Graphics graphics)
        {
            using SolidBrush textBrush =
                new(Color.FromArgb(235, 225, 180));

            using StringFormat format = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            // The layout rectangle works out to (55, 206, 1334, 344); longer messages wrap inside
            // it, and the text block is centered both ways.
            graphics.DrawString(
                confirmationMessage,
                messageFont,
                textBrush,
                SR(20, 75, 485, 125),
                format);
        }

        private void DrawPopupButton(
            Graphics graphics,
            Rectangle rect,
            string text,
            bool hovering,
            StringFormat format)
        {
            // The image is stretched to the rectangle; the hover overlay goes on top of it and
            // under the label.
            graphics.DrawImage(buttonImage, rect);

            if (hovering)
                DrawButtonHoverEffect(graphics, rect);

            using SolidBrush brush = new(
                hovering
                    ? Color.FromArgb(255, 215, 45)
                    : Color.White);

            // Rectangle is a value type, so moving this copy down by S(2) = 6 pixels (5.5 rounds
            // to even 6) leaves rect unchanged.
            Rectangle textRect = rect;
            textRect.Y += S(2);

            graphics.DrawString(
                text,
                buttonFont,
                brush,
                textRect,
                format);
        }

        private void DrawButtonHoverEffect(
            Graphics graphics,
            Rectangle rect)
        {
            Rectangle hoverRect = rect;

            // A negative Inflate shrinks every side, by S(11) = 30 horizontally and S(5) = 14
            // vertically, and then S(1) = 3 more comes off the bottom. For NoRect this gives (332,
            // 514, 352, 63).
            hoverRect.Inflate(-S(11), -S(5));
            hoverRect.Height -= S(1);

            using LinearGradientBrush brush =
                new(
                    hoverRect,
                    Color.Transparent,
                    Color.Transparent,
                    LinearGradientMode.Horizontal)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[]
                        {
                            Color.FromArgb(30, 140, 0, 0),
                            Color.FromArgb(125, 190, 0, 0),
                            Color.FromArgb(30, 140, 0, 0)
                        },

                        Positions = new[]
                        {
                            0f,
                            0.5f,
                            1f
                        }
                    }
                };

            // The two Transparent constructor colors are replaced by InterpolationColors: red at
            // alpha 30 on both edges, rising to alpha 125 in the middle.
            graphics.FillRectangle(
                brush,
                hoverRect);
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are detached, and the fonts are disposed before the collection their family
            // came from; the fonts and images are null-checked because they are assigned in helper
            // methods rather than at declaration.
            if (disposing)
            {
                MouseMove -= OnConfirmationMouseMove;
                MouseLeave -= OnConfirmationMouseLeave;
                MouseDown -= OnConfirmationMouseDown;
                messageFont?.Dispose();
                buttonFont?.Dispose();

                messageWindow?.Dispose();
                buttonImage?.Dispose();
                skull?.Dispose();

                fonts.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
