/*
 * Runs a borderless, draggable setup window where the player picks one of five sail colors and
 * types or randomizes a ship name. Every position is a fixed client pixel. Each change is written
 * straight into ShipProfile, and OnPaint redraws the whole window from the current fields.
 * Clicking the name box starts text entry, which is bracketed by GameplayInputGuard.BeginTextEntry
 * and EndTextEntry. During text entry a 500 ms timer blinks the caret and the key handlers edit
 * the name. DONE saves the profile, then either closes when returning to an existing game, or
 * opens a DesktopOverlayForm on this form's screen and hides itself.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn
{
    public class ShipSetupForm : Form
    {
        private Image backplate;
        private Image titlebar;
        private Image myship;
        private Image ship;
        private Image inputBox;
        private Image doneButton;
        private Image button;

        /// <summary>
        /// True while the name box takes keystrokes; set by clicking the box, and cleared by Enter,
        /// Escape or a click on empty space.
        /// </summary>
        private bool editingShipName;
        private bool hoveringRandomize = false;
        private bool hoveringDone = false;
        private bool draggingForm = false;
        /// <summary>
        /// Both anchors are screen coordinates, so moving the form during a drag does not shift
        /// them.
        /// </summary>
        private Point dragStartMouse;
        private Point dragStartForm;
        private readonly bool returnToExistingGame;

        private System.ComponentModel.IContainer components;

        private readonly string uiRoot =
            Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");

        private readonly PrivateFontCollection fonts = new();

        /// <summary>
        /// Starts from the saved profile; the constructor may replace it with a random name.
        /// </summary>
        private string shipName = ShipProfile.ShipName;
        private bool showCaret = true;
        private readonly System.Windows.Forms.Timer caretTimer = new();
        private readonly Random rng = new();

        /// <summary>
        /// Thirty words in each list give 900 pairings. The longest pair is 18 characters, such as
        /// Forsaken Leviathan (8 + 1 + 9), which equals the typing cap in KeyPress. A random name
        /// of that length accepts no more keys until Backspace.
        /// </summary>
        private readonly string[] shipFirstWords =
        {
            "Carrion",
            "Black",
            "Crimson",
            "Scarlet",
            "Iron",
            "Bloody",
            "Dark",
            "Silent",
            "Dread",
            "Ghost",
            "Storm",
            "Sea",
            "Rogue",
            "Savage",
            "Dead",
            "Cursed",
            "Golden",
            "Lost",
            "Grim",
            "Wild",
            "Burning",
            "Raging",
            "Broken",
            "Frozen",
            "Wicked",
            "Forsaken",
            "Vicious",
            "Restless",
            "Ruthless",
            "Shadow"
        };

        private readonly string[] shipSecondWords =
        {
            "Tyranny",
            "Fortune",
            "Revenge",
            "Widow",
            "Corsair",
            "Tempest",
            "Marauder",
            "Kraken",
            "Leviathan",
            "Serpent",
            "Ghost",
            "Skull",
            "Cutlass",
            "Voyager",
            "Predator",
            "Phantom",
            "Vengeance",
            "Brigand",
            "Raider",
            "Buccaneer",
            "Destroyer",
            "Horizon",
            "Hunter",
            "Galleon",
            "Seawolf",
            "Plunder",
            "Harbinger",
            "Nemesis",
            "Queen",
            "King"
        };

        /// <summary>
        /// Index from 0 to 4 into sailRects and the color switch, mirrored in
        /// ShipProfile.SailColorIndex.
        /// </summary>
        private int selectedSailIndex = ShipProfile.SailColorIndex;
        /// <summary>
        /// Kept just off pure black, which is the form's TransparencyKey.
        /// </summary>
        private readonly Color blackSailColor = Color.FromArgb(8, 8, 8);

        /// <summary>
        /// Five 56×44 swatches placed 85 pixels apart; the array position is the sail index, and
        /// DrawColor assumes the same size.
        /// </summary>
        private readonly Rectangle[] sailRects =
        {
            new(190, 255, 56, 44),
            new(275, 255, 56, 44),
            new(360, 255, 56, 44),
            new(445, 255, 56, 44),
            new(530, 255, 56, 44)
        };

        /// <summary>
        /// Each text rectangle shares its button's left edge and width but starts lower, which
        /// pushes the label down.
        /// </summary>
        private readonly Rectangle nameInputRect = new(505, 342, 405, 54);
        private readonly Rectangle randomizeRect = new(545, 415, 345, 65);
        private readonly Rectangle randomizeTextRect = new(545, 423, 345, 57);

        /// <summary>
        /// doneRect's top (477) lies inside randomizeRect, which reaches y 480, so that 3-pixel
        /// band counts as both; MouseDown tests RANDOMIZE first, so it wins there.
        /// </summary>
        private readonly Rectangle doneRect = new(565, 477, 310, 80);
        private readonly Rectangle doneTextRect = new(565, 490, 310, 68);

        /// <summary>
        /// Gradient areas set inside their buttons, filled only while the button is hovered.
        /// </summary>
        private readonly Rectangle doneHoverRect =
            new(586, 498, 268, 40);

        private readonly Rectangle randomizeHoverRect =
            new(571, 424, 295, 44);

        public ShipSetupForm(bool returnToExistingGame = false)
        {
            this.returnToExistingGame = returnToExistingGame;

            // Field initializers, including rng and the word arrays, have already run, so a blank
            // name can be randomized before any window setup.
            if (string.IsNullOrWhiteSpace(ShipProfile.ShipName))
            {
                RandomizeShipName();
            }

            // Re-reads the profile so shipName matches it, whether or not a random name was just
            // stored.
            shipName = ShipProfile.ShipName;
            // Runs first, so its title and its 800×450 size are overwritten by the assignments
            // that follow.
            InitializeComponent();

            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();
            DoubleBuffered = true;
            // Lets the form's own key handlers receive keys first.
            KeyPreview = true;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 700);

            BackColor = Color.Black;
            // Everything outside the drawn images stays black and therefore transparent.
            TransparencyKey = Color.Black;

            backplate = LoadUiImage("BACKPLATE.PNG");
            titlebar = LoadUiImage("MYSHIPTITLEBAR.PNG");
            myship = LoadUiImage("MYSHIP.PNG");
            ship = LoadUiImage("WARSHIP_MASTER.PNG");
            inputBox = LoadUiImage("TEXTINPUTBOX.PNG");
            doneButton = LoadUiImage("DONEBUTTON.PNG");
            button = LoadUiImage("BUTTON.PNG");

            fonts.AddFontFile(
                Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CAPTKL__.TTF"));

            // Ticks for the form's whole lifetime but only toggles and repaints while editing, so
            // the caret freezes otherwise.
            caretTimer.Interval = 500;
            caretTimer.Tick += (_, _) =>
            {
                if (!editingShipName)
                    return;

                showCaret = !showCaret;
                Invalidate();
            };
            caretTimer.Start();

            MouseDown += ShipSetupForm_MouseDown;
            MouseMove += ShipSetupForm_MouseMove;
            MouseUp += ShipSetupForm_MouseUp;
            KeyPress += ShipSetupForm_KeyPress;
            KeyDown += ShipSetupForm_KeyDown;
        }

        private void RandomizeShipName()
        {
            // Random.Next(n) returns 0 to n − 1, so both lookups stay in range.
            string first =
                shipFirstWords[rng.Next(shipFirstWords.Length)];

            string second =
                shipSecondWords[rng.Next(shipSecondWords.Length)];

            shipName = $"{first} {second}";
            ShipProfile.ShipName = shipName;
            Invalidate();
        }

        private Image LoadUiImage(string file)
        {
            return Image.FromFile(Path.Combine(uiRoot, file));
        }

        /// <summary>
        /// Maps the sail index to an RGB color; any value outside 0 to 4 falls back to index 0's
        /// color.
        /// </summary>
        private Color GetSelectedSailColor()
        {
            return selectedSailIndex switch
            {
                0 => Color.FromArgb(235, 225, 185),
                1 => Color.White,
                2 => Color.FromArgb(20, 20, 20),
                3 => Color.FromArgb(190, 35, 35),
                4 => Color.FromArgb(30, 35, 130),
                _ => Color.FromArgb(235, 225, 185)
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            g.DrawImage(backplate, 105, 80, 980, 430);
            g.DrawImage(titlebar, 52, 37, 470, 158);
            g.DrawImage(myship, 170, 67, 300, 90);

            // The fonts and brushes below are created on every paint and disposed when OnPaint
            // returns.
            FontFamily family = fonts.Families[0];

            using Font topFont =
                new(family, 26f, FontStyle.Regular);

            using Font bodyFont =
                new(family, 19f, FontStyle.Regular);

            using Font nameFont =
                new(family, 19, FontStyle.Regular);

            using SolidBrush topBrush =
                new(Color.Wheat);

            using SolidBrush nameBrush =
                new(Color.Gold);

            using StringFormat popupButtonFormat =
                new()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };

            g.DrawString("Select Sail Color", topFont, topBrush, 205, 185);

            // Each swatch is drawn at its sailRects position, so a click there selects the same
            // index.
            DrawColor(g, Color.Beige, sailRects[0].X, sailRects[0].Y,
                      selectedSailIndex == 0);
            DrawColor(g, Color.White, sailRects[1].X, sailRects[1].Y,
                      selectedSailIndex == 1);
            DrawColor(g, blackSailColor, sailRects[2].X, sailRects[2].Y,
                      selectedSailIndex == 2);
            DrawColor(g, Color.Firebrick, sailRects[3].X, sailRects[3].Y,
                      selectedSailIndex == 3);
            DrawColor(g, Color.MidnightBlue, sailRects[4].X, sailRects[4].Y,
                      selectedSailIndex == 4);

            // The image returned here is used for this paint only and disposed afterwards.
            using var recoloredShip = ShipImageHelper.RecolorGreenSails(ship);
            g.DrawImage(recoloredShip, 615, 58, 405, 315);

            g.DrawString("Select or Type", bodyFont, topBrush, 205, 325);
            g.DrawString("Ship Name", bodyFont, topBrush, 228, 372);

            g.DrawImage(inputBox, nameInputRect);

            PointF textPos = new(515, 350);

            g.DrawString(shipName, nameFont, nameBrush, textPos);

            // The caret follows the measured text, and 4 pixels are taken back from
            // MeasureString's padded width. With an empty name the width is zero, so the caret
            // lands at x 511, running from y 354 to 384.
            if (editingShipName && showCaret)
            {
                SizeF size =
                    g.MeasureString(shipName, nameFont);

                using Pen caretPen =
                    new(Color.Gold, 2);

                float x =
                    textPos.X + size.Width - 4;

                float y =
                    textPos.Y + 4;

                g.DrawLine(caretPen, x, y, x, y + 30);
            }

            // Each button layers its image, then the hover gradient, then its label.
            g.DrawImage(button, randomizeRect);

            if (hoveringRandomize)
            {
                using LinearGradientBrush brush =
                    new(
                        randomizeHoverRect,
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
                            Positions = new[] { 0f, 0.5f, 1f }
                        }
                    };

                g.FillRectangle(brush, randomizeHoverRect);
            }
            g.DrawString("RANDOMIZE", bodyFont, Brushes.White, randomizeTextRect,
                popupButtonFormat);

            g.DrawImage(doneButton, doneRect);
            if (hoveringDone)
            {
                using LinearGradientBrush brush =
                    new(
                        doneHoverRect,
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
                            Positions = new[] { 0f, 0.5f, 1f }
                        }
                    };

                g.FillRectangle(brush, doneHoverRect);
            }
            using SolidBrush doneTextBrush =
                new(hoveringDone ? Color.Gold : Color.FromArgb(255, 0, 0));

            // DONE's label is red at rest and gold while hovered.
            g.DrawString(
                "DONE",
                bodyFont,
                doneTextBrush,
                doneTextRect,
                popupButtonFormat);
        }

        private void DrawColor(Graphics g, Color color,
                               int x, int y, bool selected)
        {
            // Fixed at 56×44, the size of every sailRects entry used for hit tests.
            Rectangle rect = new(x, y, 56, 44);

            // Draws one vertical line per column with alpha 255 − 225·i/56. Column 0 is opaque,
            // column 28 gets 142 (142.5 truncated) and column 55 gets 34, so the same RGB fades
            // from left to right.
            for (int i = 0; i < rect.Width; i++)
            {
                float t =
                    (float)i / rect.Width;

                using Pen p =
                    new(Color.FromArgb(
                        (int)(255 - 225 * t),
                        color));

                g.DrawLine(p,
                    rect.Left + i,
                    rect.Top,
                    rect.Left + i,
                    rect.Bottom);
            }

            if (selected)
            {
                using Pen selectionPen =
                    new(Color.Wheat, 4);

                // The outline path sits 5 pixels outside the swatch on every side (56 + 10 = 66,
                // 44 + 10 = 54) and is stroked 4 pixels wide.
                g.DrawRectangle(selectionPen, x - 5, y - 5, 66, 54);
            }
        }

        /// <summary>
        /// Any mouse button counts. Targets are tested in order: swatches, name box, RANDOMIZE,
        /// then DONE, and the first hit returns. A click on none of them ends text entry and starts
        /// a form drag.
        /// </summary>
        private void ShipSetupForm_MouseDown(
            object sender,
            MouseEventArgs e)
        {
            for (int i = 0; i < sailRects.Length; i++)
            {
                if (sailRects[i].Contains(e.Location))
                {
                    selectedSailIndex = i;
                    ShipProfile.SailColorIndex = selectedSailIndex;
                    Invalidate();
                    return;
                }
            }

            if (nameInputRect.Contains(e.Location))
            {
                editingShipName = true;
                GameplayInputGuard.BeginTextEntry();
                showCaret = true;
                Invalidate();
                return;
            }

            if (randomizeRect.Contains(e.Location))
            {
                RandomizeShipName();
                return;
            }

            if (doneRect.Contains(e.Location))
            {
                // Text entry is ended before saving, whether or not it was active.
                GameplayInputGuard.EndTextEntry();

                SoundManager.PlayGuiButton();
                SaveGameManager.SaveShipProfile();

                // From an existing game the window simply closes; otherwise gameplay starts in a
                // new overlay on this form's screen, and this form is hidden rather than closed.
                if (returnToExistingGame)
                {
                    Close();
                    return;
                }

                GameplayInputGuard.BeginSelectedGameplay();

                var overlay = new DesktopOverlayForm(
                    Screen.FromControl(this));

                overlay.Show();
                Hide();
                return;
            }

            // Clicking or swatching does not end editing; only this fall-through path does, before
            // it records the drag anchors.
            editingShipName = false;
            GameplayInputGuard.EndTextEntry();

            draggingForm = true;
            dragStartMouse = Cursor.Position;
            dragStartForm = Location;
            Invalidate();
        }

        private void ShipSetupForm_MouseMove(
            object sender,
            MouseEventArgs e)
        {
            // Both flags can be true at once in the band where the two buttons overlap.
            bool hoverRandomize =
                randomizeRect.Contains(e.Location);

            bool hoverDone =
                doneRect.Contains(e.Location);

            if (hoverRandomize != hoveringRandomize ||
                hoverDone != hoveringDone)
            {
                hoveringRandomize = hoverRandomize;
                hoveringDone = hoverDone;
                Invalidate();
            }

            // The hand cursor also shows over the name box, which has no hover flag.
            Cursor =
                hoveringRandomize ||
                hoveringDone ||
                nameInputRect.Contains(e.Location)
                    ? Cursors.Hand
                    : Cursors.Default;

            if (!draggingForm) return;

            Point now = Cursor.Position;
            // Moves by the cursor's screen delta: a form at (100, 100), pressed at (500, 400) and
            // now at (530, 390), goes to (130, 90).
            Location = new Point(
                dragStartForm.X + now.X - dragStartMouse.X,
                dragStartForm.Y + now.Y - dragStartMouse.Y
            );
        }

        private void ShipSetupForm_MouseUp(
            object sender,
            MouseEventArgs e)
        {
            // Releasing any button ends a drag.
            draggingForm = false;
        }

        private void ShipSetupForm_KeyPress(
            object sender,
            KeyPressEventArgs e)
        {
            // Only printable characters are appended; Backspace, Enter and Escape arrive as
            // control characters and are handled in KeyDown instead.
            if (!editingShipName) return;

            if (char.IsControl(e.KeyChar))
                return;

            if (shipName.Length >= 18)
                return;

            shipName += e.KeyChar;

            ShipProfile.ShipName = shipName;
            showCaret = true;
            Invalidate();
        }

        private void ShipSetupForm_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (!editingShipName) return;

            // Drops the last character. Handled does not suppress the KeyPress that follows, but
            // KeyPress ignores the control character it carries.
            if (e.KeyCode == Keys.Back && shipName.Length > 0)
            {
                shipName = shipName[..^1];

                ShipProfile.ShipName = shipName;
                showCaret = true;
                Invalidate();
                e.Handled = true;
            }

            // Enter and Escape both just end editing; the typed name is already in ShipProfile, so
            // neither one reverts it.
            if (e.KeyCode == Keys.Enter ||
                e.KeyCode == Keys.Escape)
            {
                editingShipName = false;
                GameplayInputGuard.EndTextEntry();
                Invalidate();
                e.Handled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The images, font collection and caret timer are not in components, so they are
            // disposed here by name.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                // Disposing the timer stops the caret ticks.
                caretTimer.Dispose();
                backplate.Dispose();
                titlebar.Dispose();
                myship.Dispose();
                ship.Dispose();
                inputBox.Dispose();
                doneButton.Dispose();
                button.Dispose();
                fonts.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose checks; the size and title set here are overwritten
        /// by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);

            Text = "ShipSetupForm";
        }
    }
}
