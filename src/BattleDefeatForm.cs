/*
 * Shows a borderless, topmost defeat popup centred on a given screen, with a skull, a message and
 * two image buttons drawn over a message-window image. The constructor loads the images and the
 * custom font, then sizes and places the form and subscribes three mouse handlers. Mouse moves
 * update two hover flags, which OnPaint reads to highlight a button. A left click inside a button
 * sets DialogResult to Cancel for "Back to Desktop" or Retry for "Try Again" and closes the form,
 * so a caller can tell which one was chosen. Dispose unsubscribes the handlers and releases the
 * images and fonts.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn
{
    public sealed class BattleDefeatForm : Form
    {
        private readonly string uiRoot;
        private Image messageWindow;
        private Image buttonImage;
        private Image skull;
        private readonly PrivateFontCollection fonts;
        private Font messageFont;
        private Font buttonFont;

        /// <summary>
        /// Layout scale used by S; at 2.75 many values land on .5, and Math.Round sends them to the
        /// even neighbour, so S(110) = 302.5 becomes 302.
        /// </summary>
        private const float UiScale = 2.75f;
        private bool hoveringBackToDesktop;
        private bool hoveringTryAgain;

        /// <summary>
        /// Both buttons share one row and one size: scaled, they are 412 × 94 pixels at y 500, with
        /// Back to Desktop at x 302 and Try Again at x 742, leaving a 28-pixel gap. Hit tests and
        /// drawing use these same rectangles.
        /// </summary>
        private Rectangle BackToDesktopRect => SR(110, 182, 150, 34);
        private Rectangle TryAgainRect => SR(270, 182, 150, 34);

        public BattleDefeatForm(Screen screen)
        {
            uiRoot = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "UI"
            );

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

            messageWindow = Image.FromFile(
                Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG")
            );

            buttonImage = Image.FromFile(
                Path.Combine(uiRoot, "BUTTON.PNG")
            );

            skull = Image.FromFile(
                Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG")
            );

            LoadFonts();

            // Adds 95 unscaled pixels of height beyond the message window; OnPaint draws the
            // window S(35) = 96 pixels down so that the skull can rise above its top edge.
            ClientSize = new Size(
                S(messageWindow.Width + 120),
                S(messageWindow.Height + 95)
            );

            Location = new Point(
                screen.WorkingArea.Left +
                    (screen.WorkingArea.Width - Width) / 2,
                screen.WorkingArea.Top +
                    (screen.WorkingArea.Height - Height) / 2 +
                    S(35)
            );

            MouseMove += OnPopupMouseMove;
            MouseLeave += OnPopupMouseLeave;
            MouseDown += OnPopupMouseDown;
        }

        private void LoadFonts()
        {
            fonts.AddFontFile(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "Assets",
                    "Fonts",
                    "CAPTKL__.TTF"
                )
            );

            // Both fonts use the first family in the loaded file and depend on the collection
            // staying alive, which is why Dispose releases the fonts before the collection.
            FontFamily family = fonts.Families[0];

            // Point sizes scale with the layout: 9 × 2.75 = 24.75 for the message and 8.5 × 2.75 =
            // 23.375 for the buttons.
            messageFont = new Font(
                family,
                9f * UiScale,
                FontStyle.Regular
            );

            buttonFont = new Font(
                family,
                8.5f * UiScale,
                FontStyle.Regular
            );
        }

        private int S(int value)
        {
            return (int)Math.Round(value * UiScale);
        }

        private Rectangle SR(int x, int y, int width, int height)
        {
            return new Rectangle(
                S(x),
                S(y),
                S(width),
                S(height)
            );
        }

        private void OnPopupMouseMove(object sender, MouseEventArgs e)
        {
            bool backHovering = BackToDesktopRect.Contains(e.Location);
            bool tryHovering = TryAgainRect.Contains(e.Location);

            // Repaints only when either hover flag changes, so movement that stays inside or
            // outside a button does not redraw the form.
            if (
                backHovering != hoveringBackToDesktop ||
                tryHovering != hoveringTryAgain
            )
            {
                hoveringBackToDesktop = backHovering;
                hoveringTryAgain = tryHovering;
                Invalidate();
            }

            Cursor = hoveringBackToDesktop || hoveringTryAgain
                ? Cursors.Hand
                : Cursors.Default;
        }

        /// <summary>
        /// Clears both flags when the pointer leaves the form; otherwise a highlight could remain
        /// after a quick exit across a button, because no further MouseMove arrives.
        /// </summary>
        private void OnPopupMouseLeave(object sender, EventArgs e)
        {
            hoveringBackToDesktop = false;
            hoveringTryAgain = false;

            Cursor = Cursors.Default;
            Invalidate();
        }

        private void OnPopupMouseDown(object sender, MouseEventArgs e)
        {
            // Right and middle clicks are ignored, and a left click outside both buttons does
            // nothing.
            if (e.Button != MouseButtons.Left)
                return;

            if (BackToDesktopRect.Contains(e.Location))
            {
                // DialogResult tells a caller that used ShowDialog which button closed the popup.
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else if (TryAgainRect.Contains(e.Location))
            {
                DialogResult = DialogResult.Retry;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            e.Graphics.SmoothingMode =
                System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            e.Graphics.TextRenderingHint =
                System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // Draw order sets the layering: the window first, then the skull, the message and the
            // buttons on top.
            e.Graphics.DrawImage(
                messageWindow,
                new Rectangle(
                    0,
                    S(35),
                    S(messageWindow.Width + 120),
                    S(messageWindow.Height)
                )
            );

            // The 64-unit skull spans scaled y 60 to 236, overlapping the window, which starts at
            // y 96.
            e.Graphics.DrawImage(
                skull,
                new Rectangle(
                    S(239),
                    S(22),
                    S(64),
                    S(64)
                )
            );

            DrawMessage(e.Graphics);

            DrawPopupButton(
                e.Graphics,
                BackToDesktopRect,
                "Back to Desktop",
                hoveringBackToDesktop
            );

            DrawPopupButton(
                e.Graphics,
                TryAgainRect,
                "Try Again",
                hoveringTryAgain
            );
        }

        private void DrawMessage(Graphics graphics)
        {
            using SolidBrush brush = new SolidBrush(
                Color.FromArgb(235, 225, 180)
            );

            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            // The centred layout rectangle, 979 × 198 pixels at (253, 242) after scaling, lets
            // DrawString wrap the sentence onto several lines.
            graphics.DrawString(
                "You lost this battle! Try your luck again!",
                messageFont,
                brush,
                SR(92, 88, 356, 72),
                format
            );
        }

        private void DrawPopupButton(
            Graphics graphics,
            Rectangle bounds,
            string text,
            bool hovering
        )
        {
            // The image is stretched to the bounds, then the optional glow is drawn over it, and
            // the text comes last, so the label always sits above the highlight.
            graphics.DrawImage(
                buttonImage,
                bounds
            );

            if (hovering)
            {
                DrawRedGradientHover(
                    graphics,
                    bounds,
                    11,
                    6
                );
            }

            // Gold text when hovered, white otherwise.
            Color textColor =
                hovering
                    ? Color.FromArgb(255, 215, 45)
                    : Color.White;

            using SolidBrush brush = new SolidBrush(textColor);

            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            graphics.DrawString(
                text,
                buttonFont,
                brush,
                bounds,
                format
            );
        }

        private void DrawRedGradientHover(
            Graphics graphics,
            Rectangle bounds,
            int horizontalInset,
            int verticalInset
        )
        {
            // Rectangle is a struct, so inflating this copy leaves the caller's bounds unchanged.
            // Negative inflation shrinks each side: insets 11 and 6 scale to 30 and 16, turning a
            // 412 × 94 button into a 352 × 62 glow.
            Rectangle glow = bounds;

            glow.Inflate(
                -S(horizontalInset),
                -S(verticalInset)
            );

            // The two transparent colours only satisfy the constructor; InterpolationColors
            // replaces them below.
            using var brush =
                new System.Drawing.Drawing2D.LinearGradientBrush(
                    glow,
                    Color.Transparent,
                    Color.Transparent,
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal
                );

            // Faint red (alpha 30) at both ends rises to a stronger red (alpha 125) at the centre,
            // so the glow peaks in the middle of the button.
            brush.InterpolationColors =
                new System.Drawing.Drawing2D.ColorBlend
                {
                    Colors = new[]
                    {
                        Color.FromArgb(30, 140, 0, 0),
                        Color.FromArgb(125, 190, 0, 0),
                        Color.FromArgb(30, 140, 0, 0)
                    },
                    Positions = new[] { 0.0f, 0.5f, 1.0f }
                };

            graphics.FillRectangle(
                brush,
                glow
            );
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are detached before the images and fonts they paint with are released.
                MouseMove -= OnPopupMouseMove;
                MouseLeave -= OnPopupMouseLeave;
                MouseDown -= OnPopupMouseDown;

                messageWindow?.Dispose();
                buttonImage?.Dispose();
                skull?.Dispose();
                messageFont?.Dispose();
                buttonFont?.Dispose();
                fonts?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
