/*
 * Shows a borderless, topmost pop-up announcing a battle: island name, battle number, objective
 * and a BATTLE button, centred a little below the middle of a given screen. The constructor loads
 * images and a private font, builds fixed fonts and sets the window size and position. All layout
 * comes from fixed coordinates scaled by S and SR, and OnPaint redraws everything on each
 * invalidation. The hover flag links the mouse handlers to drawing. Clicking BATTLE or pressing
 * Enter or Space ends the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace DesktopGalleonReborn
{
    public sealed class BattleStartForm : Form
    {
        /// <summary>
        /// All layout numbers are in unscaled units and multiplied by this factor through S.
        /// </summary>
        private const float UiScale = 2.75f;

        private readonly string uiRoot;
        private readonly Image messageWindow;
        private readonly Image buttonImage;
        private readonly Image skullImage;
        private readonly PrivateFontCollection fonts;
        /// <summary>
        /// Font sizes are in points and already include the 2.75 scale, e.g. 9.3 × 2.75 = 25.575.
        /// </summary>
        private readonly Font islandFont;
        private readonly Font battleNumberFont;
        private readonly Font objectiveFont;
        private readonly Font buttonFont;
        private readonly string islandName;
        private readonly int islandBattleNumber;

        /// <summary>
        /// Set by the mouse handlers; changes both the glow and the label colour of the button.
        /// </summary>
        private bool hoveringBattleButton;

        /// <summary>
        /// Text and button areas in unscaled units, converted to pixels by SR on every access.
        /// </summary>
        private Rectangle IslandNameRect => SR(70, 83, 400, 44);
        private Rectangle BattleNumberRect => SR(70, 111, 400, 34);
        private Rectangle ObjectiveRect => SR(70, 131, 400, 34);
        private Rectangle BattleButtonRect => SR(190, 182, 150, 34);

        /// <summary>
        /// Loads assets and sets up the window; asset paths are not checked first, so a missing
        /// file throws from Image.FromFile or AddFontFile.
        /// </summary>
        public BattleStartForm(Screen screen, string islandName, int islandBattleNumber)
        {
            uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
            fonts = new PrivateFontCollection();

            this.islandName = islandName;
            this.islandBattleNumber = islandBattleNumber;

            Text = "Desktop Galleon Reborn";
            Icon = Core.AppIcon.Load();

            DoubleBuffered = true;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;

            ShowInTaskbar = false;
            TopMost = true;

            AutoScaleMode = AutoScaleMode.None;
            // Black is both the back colour and the transparency key, so pure-black pixels become
            // see-through.
            BackColor = Color.Black;
            TransparencyKey = Color.Black;

            messageWindow = Image.FromFile(Path.Combine(uiRoot, "MESSAGE-WINDOW.PNG"));
            skullImage = Image.FromFile(Path.Combine(uiRoot, "SKULL_POPUP_PROMPTS.PNG"));
            buttonImage = Image.FromFile(Path.Combine(uiRoot, "BUTTON.PNG"));

            fonts.AddFontFile(Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Fonts",
                "CAPTKL__.TTF"));

            // Takes the first family in the loaded font file for all four fonts.
            var family = fonts.Families[0];
            islandFont = new Font(family, 25.575f, FontStyle.Bold);
            battleNumberFont = new Font(family, 21.175f, FontStyle.Regular);
            objectiveFont = new Font(family, 18.150f, FontStyle.Regular);
            buttonFont = new Font(family, 28.875f, FontStyle.Regular);

            // The window is 120 units wider and 95 taller than the message image; height is 95
            // because the background starts 35 units down and the rest leaves space below it.
            ClientSize = new Size(
                S(messageWindow.Width + 120),
                S(messageWindow.Height + 95)
            );

            // Centred in the working area using the window's size, then moved down S(35) = 96
            // pixels.
            Location = new Point(
                screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2,
                screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2 + S(35)
            );

            // Lets the form see Enter and Space before any focused control.
            KeyPreview = true;

            MouseMove += OnMouseMove;
            MouseLeave += OnMouseLeave;
            MouseDown += OnMouseDown;
            KeyDown += OnKeyDown;
        }

        /// <summary>
        /// Rounds with banker's rounding: S(35) = 96.25 → 96, S(1) = 2.75 → 3, S(2) = 5.5 → 6.
        /// </summary>
        private int S(int value)
        {
            return (int)Math.Round(value * UiScale);
        }

        /// <summary>
        /// Scales each part separately: SR(190, 182, 150, 34) gives (522, 500, 412, 94), since
        /// 522.5 and 500.5 round to even and 93.5 rounds to 94.
        /// </summary>
        private Rectangle SR(int x, int y, int width, int height)
        {
            return new Rectangle(
                S(x),
                S(y),
                S(width),
                S(height)
            );
        }

        /// <summary>
        /// Draws in fixed order: background, skull, three text lines, then the button, so the
        /// button lies on top.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode =
                System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint =
                System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            DrawBackground(g);
            DrawSkull(g);
            DrawIslandName(g);
            DrawBattleNumber(g);
            DrawObjective(g);
            DrawBattleButton(g);
        }

        /// <summary>
        /// The image is stretched to the full window width and starts S(35) = 96 pixels down,
        /// leaving room for the skull above.
        /// </summary>
        private void DrawBackground(Graphics graphics)
        {
            graphics.DrawImage(
                messageWindow,
                new Rectangle(
                    0,
                    S(35),
                    S(messageWindow.Width + 120),
                    S(messageWindow.Height)
                )
            );
        }

        /// <summary>
        /// Skull is 64 units square at y = 22, so it straddles the top edge of the background,
        /// which begins at 35.
        /// </summary>
        private void DrawSkull(Graphics graphics)
        {
            graphics.DrawImage(
                skullImage,
                new Rectangle(
                    S(239),
                    S(22),
                    S(64),
                    S(64)
                )
            );
        }

        private void DrawIslandName(Graphics graphics)
        {
            DrawCenteredText(
                graphics,
                islandName,
                islandFont,
                Color.White,
                IslandNameRect,
                true
            );
        }

        private void DrawBattleNumber(Graphics graphics)
        {
            DrawCenteredText(
                graphics,
                $"Battle {islandBattleNumber}",
                battleNumberFont,
                Color.FromArgb(255, 215, 35),
                BattleNumberRect,
                true
            );
        }

        private void DrawObjective(Graphics graphics)
        {
            DrawCenteredText(
                graphics,
                "Sink all enemy ships",
                objectiveFont,
                Color.FromArgb(235, 225, 180),
                ObjectiveRect,
                true
            );
        }

        /// <summary>
        /// Centres text both ways in bounds; when asked, it draws a near-black shadow S(1) = 3
        /// pixels down-right first.
        /// </summary>
        private void DrawCenteredText(
            Graphics graphics,
            string text,
            Font font,
            Color color,
            Rectangle bounds,
            bool drawShadow)
        {
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            // Each text line here passes true, so each gets a shadow.
            if (drawShadow)
            {
                var shadow = bounds;
                shadow.Offset(S(1), S(1));

                using var shadowBrush = new SolidBrush(
                    Color.FromArgb(210, 10, 5, 0)
                );

                graphics.DrawString(
                    text,
                    font,
                    shadowBrush,
                    shadow,
                    format
                );
            }

            using var textBrush = new SolidBrush(color);

            graphics.DrawString(
                text,
                font,
                textBrush,
                bounds,
                format
            );
        }

        /// <summary>
        /// Draws the button image, an optional red hover glow, then the centred "BATTLE" label.
        /// </summary>
        private void DrawBattleButton(Graphics graphics)
        {
            var rect = BattleButtonRect;

            graphics.DrawImage(buttonImage, rect);

            if (hoveringBattleButton)
            {
                var glowRect = rect;
                // Inset by S(11) = 30 horizontally and S(5) = 14 vertically, then shortened by
                // S(2) = 6 more from the bottom.
                glowRect.Inflate(-S(11), -S(5));
                glowRect.Height -= S(2);

                using var glowBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    glowRect,
                    Color.Transparent,
                    Color.Transparent,
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal);

                glowBrush.InterpolationColors =
                    new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new[]
                        {
                            Color.FromArgb(30, 140, 0, 0),
                            Color.FromArgb(125, 190, 0, 0),
                            Color.FromArgb(30, 140, 0, 0)
                        },
                        Positions = new[]
                        {
                            0.0f,
                            0.5f,
                            1.0f
                        }
                    };

                graphics.FillRectangle(glowBrush, glowRect);
            }

            using var textBrush = new SolidBrush(
                hoveringBattleButton
                    ? Color.FromArgb(255, 215, 45)
                    : Color.FromArgb(235, 225, 180)
            );

            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            // The label moves S(4) = 11 pixels down inside the button.
            var textRect = rect;

            textRect.Y += S(4);

            graphics.DrawString(
                "BATTLE",
                buttonFont,
                textBrush,
                textRect,
                format
            );
        }

        /// <summary>
        /// Repaints only when the hover state flips; the cursor is set on every move.
        /// </summary>
        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            bool hovering = BattleButtonRect.Contains(e.Location);

            if (hovering != hoveringBattleButton)
            {
                hoveringBattleButton = hovering;
                Invalidate();
            }

            Cursor = hoveringBattleButton
                ? Cursors.Hand
                : Cursors.Default;
        }

        /// <summary>
        /// Clears hover and repaints so the glow goes away when the pointer leaves.
        /// </summary>
        private void OnMouseLeave(object? sender, EventArgs e)
        {
            hoveringBattleButton = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Only a left click inside the button rectangle completes the pop-up.
        /// </summary>
        private void OnMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (!BattleButtonRect.Contains(e.Location))
            {
                return;
            }

            CompletePopup();
        }

        /// <summary>
        /// Enter and Space both act like clicking BATTLE; other keys are ignored.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;

            CompletePopup();
        }

        /// <summary>
        /// With ShowDialog, setting DialogResult and closing returns OK to the caller.
        /// </summary>
        private void CompletePopup()
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Raises and activates the window once shown so it gets keyboard input.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            BringToFront();
            Activate();
        }

        /// <summary>
        /// Disposes the four fonts before the collection they were built from, then the images.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                islandFont.Dispose();
                battleNumberFont.Dispose();
                objectiveFont.Dispose();
                buttonFont.Dispose();
                fonts.Dispose();

                messageWindow.Dispose();
                buttonImage.Dispose();
                skullImage.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
