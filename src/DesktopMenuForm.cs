/*
 * Draws a borderless, topmost desktop panel from scaled bitmaps and turns presses on fixed regions
 * into actions: switching between main, help and treasure lists, toggling sound, hiding, entering
 * map mode and opening popups. Layout is written in unscaled base pixels passed through S or SR,
 * so painting, hover and click tests agree when they share base numbers. One lock mode, set by
 * SetDesktopUiLock as popups or the map open and close, routes presses and is mirrored onto the
 * overlay form. Each popup kind lives in one field, so a repeat request raises the existing window
 * and its close handler clears the field and releases the lock.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn
{
    public class DesktopMenuForm : Form
    {
        /// <summary>
        /// Asset folders resolve against the application base directory rather than the working
        /// directory, so the panel finds its images however the process was started.
        /// </summary>
        private readonly string uiRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "UI");
        private readonly string fontRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

        /// <summary>
        /// Kept as a field so the family behind the four Font fields stays loaded while they are in
        /// use.
        /// </summary>
        private readonly PrivateFontCollection fonts = new PrivateFontCollection();

        /// <summary>
        /// The four bitmaps are loaded once in the constructor and drawn stretched by UiScale;
        /// mainUi is the panel background and also fixes the client size.
        /// </summary>
        private Image mainUi;
        private Image menuButton;
        private Image doneButton;
        private Image soundMutedIcon;

        /// <summary>
        /// Created in LoadFonts from the one private family, each at its base point size times
        /// UiScale: 6, 6.5, 9 and 10 base points become 10.2, 11.05, 15.3 and 17 points.
        /// </summary>
        private Font shipFont;
        private Font buttonFont;
        private Font goldFont;
        private Font doneFont;

        /// <summary>
        /// dragging is set on a left press that no control claims and cleared on mouse up;
        /// dragOffset is the press point in client coordinates, kept so the same spot of the panel
        /// stays under the cursor while it moves.
        /// </summary>
        private bool dragging;
        private Point dragOffset;

        /// <summary>
        /// Which list the middle column shows; the same slot numbers mean different actions in each
        /// mode, so SlotClicked, GetHoveredSlot and DrawMenuSlots all branch on it.
        /// </summary>
        private enum MenuMode
        {
            Main,
            Help,
            Treasure
        }

        private MenuMode currentMenu = MenuMode.Main;

        /// <summary>
        /// How much of the panel accepts input: None is normal, Popup means a popup window owns the
        /// interaction and presses only drag the panel, Map means only the Exit Map button and
        /// dragging work.
        /// </summary>
        private enum DesktopUiLockMode
        {
            None,
            Popup,
            Map
        }

        private DesktopUiLockMode desktopUiLockMode = DesktopUiLockMode.None;
        /// <summary>
        /// Survives being hidden by HideBattleMenu; it is set back to null only by its FormClosed
        /// handler.
        /// </summary>
        private BattleMenuForm? battleMenuForm;
        /// <summary>
        /// 0 means no slot is under the cursor; 1 to 4 are slot numbers in the current MenuMode,
        /// matching what GetHoveredSlot returns.
        /// </summary>
        private int hoveredSlot = 0;
        /// <summary>
        /// These flags are recomputed on every mouse move and compared with their previous values
        /// so the panel repaints only when one of them changes.
        /// </summary>
        private bool hoveringClickable = false;
        private bool hoveringDoneButton = false;
        private bool hoveringExitMapButton = false;
        private bool hoveringBattleButton = false;
        private bool hoveringMyShipButton = false;

        /// <summary>
        /// The five small controls on the right edge, used only to pick which one gets a hover
        /// glow; None draws nothing.
        /// </summary>
        private enum SideButton
        {
            None,
            SaveQuit,
            HideMenu,
            Sound,
            Map,
            About
        }

        private SideButton hoveredSideButton = SideButton.None;

        /// <summary>
        /// Every base-pixel coordinate and every font size is multiplied by this factor, so the
        /// whole panel is 1.7 times the size of its source art.
        /// </summary>
        private const float UiScale = 1.7f;

        /// <summary>
        /// Rounds each scaled value on its own, for example S(118) = round(200.6) = 201 and S(4) =
        /// round(6.8) = 7.
        /// </summary>
        private int S(int value)
        {
            return (int)Math.Round(value * UiScale);
        }

        /// <summary>
        /// Because each part is rounded separately, a scaled right edge can differ by a pixel from
        /// scaling the base right edge: S(128) + S(118) = 218 + 201 = 419, while S(246) = 418.
        /// Hover and click tests stay consistent only because they build the same rectangles from
        /// the same base values.
        /// </summary>
        private Rectangle SR(int x, int y, int w, int h)
        {
            return new Rectangle(
                S(x),
                S(y),
                S(w),
                S(h)
            );
        }

        /// <summary>
        /// mapOpen is true from the end of EnterMapMode until the map closes; mapMessageOpen is
        /// true while the map's message window is up, and during that time the Exit Map button does
        /// not respond to presses.
        /// </summary>
        private bool mapOpen = false;
        private bool mapMessageOpen = false;
        /// <summary>
        /// Each popup field holds at most one live window of its kind; a field that is non-null and
        /// not disposed means the window is still open and is raised instead of created again.
        /// </summary>
        private MapForm? activeMapForm;
        private MapMessageForm? activeMapMessageForm;
        private QuitConfirmationForm? activeQuitConfirmationForm;
        private AboutForm? activeAboutForm;
        private HelpPopupForm? activeHelpPopupForm;
        private TreasurePopupForm? activeTreasurePopupForm;
        private TreasureRewardForm? activeTreasureRewardForm;
        /// <summary>
        /// May be null; the lock calls and KeepShipOnTop check for it, while several popup
        /// constructors receive it as given.
        /// </summary>
        private readonly DesktopOverlayForm? overlayForm;
        /// <summary>
        /// The screen the panel was created on; dragging keeps the panel out of other monitors, and
        /// the map and battle menu are opened on this screen.
        /// </summary>
        private readonly Screen currentScreen;

        /// <summary>
        /// Middle-column slot geometry in base pixels: all slots share X, width and height, and the
        /// Y values step by 18, the slot height, so slots stack edge to edge.
        /// </summary>
        private const int BaseButtonX = 128;
        private const int BaseButtonW = 118;
        private const int BaseButtonH = 18;

        private const int BaseSlot1Y = 145;
        private const int BaseSlot2Y = 163;
        private const int BaseSlot3Y = 181;
        private const int BaseSlot4Y = 199;

        /// <summary>
        /// The help and treasure lists have three slots each and start 11 base pixels lower than
        /// the four-slot main list.
        /// </summary>
        private const int HelpSlot1Y = 156;
        private const int HelpSlot2Y = 174;
        private const int HelpSlot3Y = 192;

        private const int TreasureSlot1Y = 156;
        private const int TreasureSlot2Y = 174;
        private const int TreasureSlot3Y = 192;

        /// <summary>
        /// The DONE and EXIT MAP rectangles have identical values; DONE is drawn and hit-tested
        /// only outside MenuMode.Main, EXIT MAP only while mapOpen.
        /// </summary>
        private const int BaseDoneX = 90;
        private const int BaseDoneY = 232;
        private const int BaseDoneW = 150;
        private const int BaseDoneH = 42;

        private const int ExitMapX = 90;
        private const int ExitMapY = 232;
        private const int ExitMapW = 150;
        private const int ExitMapH = 42;

        /// <summary>
        /// Side and left button rectangles are rebuilt from base pixels on each access; MyShipRect
        /// reuses BaseSlot3Y as its Y.
        /// </summary>
        private Rectangle SaveQuitRect => SR(274, 93, BaseButtonH, BaseButtonH);
        private Rectangle HideMenuRect => SR(274, 117, BaseButtonH, BaseButtonH);
        private Rectangle SoundRect => SR(269, 144, 26, 22);
        private Rectangle MapRect => SR(269, 172, 26, 26);
        private Rectangle AboutRect => SR(269, 205, 20, 20);

        private Rectangle BattleRect => SR(15, 147, 105, 34);
        private Rectangle MyShipRect => SR(14, BaseSlot3Y, 105, 34);
        private ShipSetupForm? shipSetupForm;

        /// <summary>
        /// overlayForm is optional; without it the lock calls and KeepShipOnTop do nothing.
        /// </summary>
        public DesktopMenuForm(Screen screen, DesktopOverlayForm? overlayForm = null)
        {
            currentScreen = screen;
            this.overlayForm = overlayForm;

            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Keep this moveable desktop menu out of the taskbar.
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            // With black as both background and transparency key, unpainted areas and black pixels
            // of the art are see-through and let clicks pass to the desktop below.
            TransparencyKey = Color.Black;

            // Image.FromFile throws when an asset is missing, so construction fails instead of
            // producing a partial panel.
            mainUi = Image.FromFile(Path.Combine(uiRoot, "MAINUI.PNG"));
            menuButton = Image.FromFile(Path.Combine(uiRoot, "MAIN_UI_BUTTON.PNG"));
            doneButton = Image.FromFile(Path.Combine(uiRoot, "DONEBUTTON.PNG"));
            soundMutedIcon = Image.FromFile(Path.Combine(uiRoot, "MAIN_UI_SND_OFF.PNG"));

            LoadFonts();

            // The client area is the scaled background plus 35 extra base pixels of height below
            // it.
            ClientSize = new Size(
                S(mainUi.Width),
                S(mainUi.Height + 35));

            MouseDown += MenuMouseDown;
            MouseMove += MenuMouseMove;
            MouseUp += MenuMouseUp;

            // On leaving the panel the slot, DONE, Exit Map and clickable hover flags are cleared
            // and the cursor reset, so those glows do not stay lit with the pointer elsewhere.
            MouseLeave += (_, _) =>
            {
                hoveredSlot = 0;
                hoveringClickable = false;
                hoveringDoneButton = false;
                hoveringExitMapButton = false;
                Cursor = Cursors.Default;
                Invalidate();
            };
        }

        /// <summary>
        /// The font file must exist; Families[0] is the family just added, since this collection
        /// only ever receives the one file.
        /// </summary>
        private void LoadFonts()
        {
            fonts.AddFontFile(Path.Combine(fontRoot, "CAPTKL__.TTF"));

            var family = fonts.Families[0];

            shipFont = new Font(family, 6.0f * UiScale);
            buttonFont = new Font(family, 6.5f * UiScale);
            goldFont = new Font(family, 9.0f * UiScale);
            doneFont = new Font(family, 10.0f * UiScale);
        }

        /// <summary>
        /// Every lock change goes through here so the overlay form and the panel's hover state stay
        /// in step with desktopUiLockMode.
        /// </summary>
        private void SetDesktopUiLock(DesktopUiLockMode lockMode)
        {
            // A popup closed while the map stays open hands the lock back to the map.
            if (lockMode == DesktopUiLockMode.None && mapOpen)
                lockMode = DesktopUiLockMode.Map;

            desktopUiLockMode = lockMode;

            if (lockMode == DesktopUiLockMode.None)
                overlayForm?.UnlockDesktopUi();
            else
                overlayForm?.LockDesktopUi();

            // Hover flags are cleared and the cursor reset because what is clickable changes with
            // the lock; the next mouse move recomputes them.
            hoveredSlot = 0;
            hoveredSideButton = SideButton.None;
            hoveringClickable = false;
            hoveringDoneButton = false;
            hoveringExitMapButton = false;
            hoveringBattleButton = false;
            hoveringMyShipButton = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// Answers whether a press at point may act: always when unlocked, never during a popup,
        /// and in map mode only on the Exit Map rectangle and only while the map message is closed.
        /// </summary>
        private bool IsDesktopMenuInputAllowed(Point point)
        {
            if (desktopUiLockMode == DesktopUiLockMode.None)
                return true;

            if (desktopUiLockMode == DesktopUiLockMode.Map)
            {
                // During map mode, the panel remains usable only for its Exit
                // Map action and ordinary window dragging.
                if (mapOpen && !mapMessageOpen)
                    return SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(point);

                return false;
            }

            return false;
        }

        /// <summary>
        /// Stores the press point in client coordinates; MenuMouseMove then moves the form by the
        /// difference between the current and stored points.
        /// </summary>
        private void BeginMenuDrag(MouseEventArgs e)
        {
            dragging = true;
            dragOffset = new Point(e.X, e.Y);
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Paint order matters: background, ship name, gold, then slots, the Exit Map button, side
        /// hover glows with the mute icon, and left hover glows, each layer drawn over the previous
        /// one.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            // Bicubic interpolation because every bitmap is stretched by 1.7.
            g.InterpolationMode =
                InterpolationMode.HighQualityBicubic;

            g.SmoothingMode =
                SmoothingMode.AntiAlias;

            g.TextRenderingHint =
                TextRenderingHint.AntiAliasGridFit;

            g.DrawImage(
                mainUi,
                new Rectangle(
                    0,
                    0,
                    S(mainUi.Width),
                    S(mainUi.Height)));

            // The ship name is drawn at base point (40, 111), which scales to (68, 189).
            g.DrawString(
                ShipProfile.ShipName,
                shipFont,
                Brushes.White,
                S(40),
                S(111));
            // N0 groups thousands with the current culture's separator and drops decimals, so
            // 1234567 becomes "1,234,567" under an English culture.
            string goldText = SaveGameManager.TotalGold.ToString("N0");

            // Shrink the font slightly without changing the gold panel rectangle.
            // This prevents long values such as 1,000,000 from running off the right edge.
            Rectangle goldRect = SR(162, 110, 82, 25);

            using (StringFormat fmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                // Starting from the full 15.3 point size, the font shrinks in 0.5 point steps
                // until the text fits 7 pixels inside the 139-pixel rectangle width, so 132
                // pixels. If no size fits, the loop stops at about 5.8 points, the first size not
                // above 6, and the text is drawn at that size anyway.
                var goldFontSize = goldFont.Size;
                while (goldFontSize > 6f)
                {
                    // Each trial size gets its own temporary Font, disposed right after measuring.
                    using (Font measuringFont = new Font(goldFont.FontFamily, goldFontSize, goldFont.Style))
                    {
                        var measured = g.MeasureString(goldText, measuringFont);
                        if (measured.Width <= goldRect.Width - S(4))
                            break;
                    }
                    goldFontSize -= 0.5f;
                }

                using (Font fittedGoldFont = new Font(goldFont.FontFamily, goldFontSize, goldFont.Style))
                {
                    g.DrawString(
                        goldText,
                        fittedGoldFont,
                        Brushes.Gold,
                        goldRect,
                        fmt);

                    // The remaining layers are drawn after the gold text, so they paint on top of
                    // it.
                    DrawMenuSlots(g);
                    if (mapOpen)
                        DrawExitMapButton(g);
                    DrawSideButtonEffects(g);
                    DrawLeftButtonEffects(g);
                }
            }
        }

        /// <summary>
        /// Treasure slots unlock at 3, 6 and 9 completed battles respectively; any other slot
        /// number counts as locked.
        /// </summary>
        private bool IsTreasureSlotUnlocked(int slot)
        {
            return slot switch
            {
                1 => CampaignProgress.CompletedBattleCount >= 3,
                2 => CampaignProgress.CompletedBattleCount >= 6,
                3 => CampaignProgress.CompletedBattleCount >= 9,
                _ => false
            };
        }

        /// <summary>
        /// Each mode draws a fixed set of labels at its own Y positions; those positions must match
        /// the ones tested in HandleMenuSlots and GetHoveredSlot.
        /// </summary>
        private void DrawMenuSlots(Graphics g)
        {
            if (currentMenu == MenuMode.Main)
            {
                DrawSlot(g, BaseSlot1Y, "Send to a Friend", hoveredSlot == 1);
                DrawSlot(g, BaseSlot2Y, "Pirates Online", hoveredSlot == 2);
                DrawSlot(g, BaseSlot3Y, "Help", hoveredSlot == 3);
                DrawSlot(g, BaseSlot4Y, "Treasure", hoveredSlot == 4);
            }
            else if (currentMenu == MenuMode.Help)
            {
                DrawSlot(g, HelpSlot1Y, "Controls", hoveredSlot == 1);
                DrawSlot(g, HelpSlot2Y, "Pickups", hoveredSlot == 2);
                DrawSlot(g, HelpSlot3Y, "Contact Us", hoveredSlot == 3);

                DrawDoneButton(g);
            }
            else if (currentMenu == MenuMode.Treasure)
            {
                DrawTreasureSlot(g, TreasureSlot1Y, "Port Royal Treasure", 1);
                DrawTreasureSlot(g, TreasureSlot2Y, "Tortuga Treasure", 2);
                DrawTreasureSlot(g, TreasureSlot3Y, "Del Fuego Treasure", 3);

                DrawDoneButton(g);
            }
        }

        /// <summary>
        /// Reuses the large button art with a font 2 points smaller than DONE, 15 instead of 17
        /// points; the font is created and disposed on each paint.
        /// </summary>
        private void DrawExitMapButton(Graphics g)
        {
            Rectangle r = SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH);
            using (Font font = new Font(doneFont.FontFamily, doneFont.Size - 2f, doneFont.Style))
                DrawLargeUiButton(g, r, "EXIT MAP", font, hoveringExitMapButton);
        }

        /// <summary>
        /// Draws the button art stretched to rect, then an optional red glow, then the label. On
        /// the DONE rectangle at (153, 394), 255 by 71 pixels, the glow starts at (170, 413) and
        /// measures 221 by 37 pixels.
        /// </summary>
        private void DrawLargeUiButton(Graphics g, Rectangle rect, string text, Font font, bool hovered)
        {
            g.DrawImage(doneButton, rect);

            if (hovered)
            {
                var glowRect = rect;
                glowRect.X += S(10);
                glowRect.Width -= S(20);
                glowRect.Y += S(11);
                glowRect.Height -= S(20);

                using (var b = new LinearGradientBrush(
                    glowRect,
                    Color.Transparent,
                    Color.Transparent,
                    LinearGradientMode.Horizontal))
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Colors = new[]
                    {
                        Color.FromArgb(30, 140, 0, 0),
                        Color.FromArgb(125, 190, 0, 0),
                        Color.FromArgb(30, 140, 0, 0)
                    };
                    // The blend fades from faint red at both ends to a stronger red in the centre;
                    // it replaces the two transparent colours the brush was constructed with.
                    cb.Positions = new[] { 0f, .5f, 1f };
                    b.InterpolationColors = cb;

                    g.FillRectangle(b, glowRect);
                }
            }

            // The label is yellow when hovered and dark red otherwise.
            using var textBrush = new
                SolidBrush(
                    hovered
                    ? Color.FromArgb(255, 215, 45)
                    : Color.FromArgb(190, 0, 0));

            var size = g.MeasureString(text, font);
            // The label is centred in rect, then pushed S(4) = 7 pixels down.
            g.DrawString(text, font, textBrush, rect.X + (rect.Width - size.Width) / 2, rect.Y + (rect.Height - size.Height) / 2 + S(4));
        }

        /// <summary>
        /// Shrinks rect by the insets on every side, so width falls by twice horizontalInset; a 201
        /// by 31 slot with insets 7 and 3 gives a 187 by 25 glow. An empty or inverted result draws
        /// nothing, so no brush is built for it.
        /// </summary>
        private void DrawPopupHoverEffect(Graphics g, Rectangle rect, int horizontalInset, int verticalInset)
        {
            var glow = rect;
            glow.Inflate(-horizontalInset, -verticalInset);
            if (glow.Width <= 0 || glow.Height <= 0)
                return;

            using var br = new LinearGradientBrush(
                glow,
                Color.Transparent,
                Color.Transparent,
                LinearGradientMode.Horizontal);

            var cb = new ColorBlend();
            cb.Colors = new[]
            {
                Color.FromArgb(30, 140, 0, 0),
                Color.FromArgb(125, 190, 0, 0),
                Color.FromArgb(30, 140, 0, 0)
            };
            cb.Positions = new[] { 0f, .5f, 1f };
            br.InterpolationColors = cb;
            g.FillRectangle(br, glow);
        }

        /// <summary>
        /// Draws one slot: button art, glow when hovered, then the centred label moved S(3) = 5
        /// pixels down.
        /// </summary>
        private void DrawSlot(
            Graphics g,
            int y,
            string text,
            bool hovered)
        {
            Rectangle r = SR(BaseButtonX, y, BaseButtonW, BaseButtonH);

            g.DrawImage(menuButton, r);

            if (hovered)
            {
                DrawPopupHoverEffect(g, r, S(4), S(2));
            }

            // Keep empty slots as transparent image slots only.
            if (string.IsNullOrWhiteSpace(text))
                return;

            var size = g.MeasureString(text, buttonFont);

            using var hoverYellow = new SolidBrush(Color.FromArgb(255, 210, 70));
            // The stock white brush is shared and not disposed; only the yellow brush is created
            // here and disposed by using.
            Brush textBrush = hovered ? hoverYellow : Brushes.White;

            g.DrawString(
                text,
                buttonFont,
                textBrush,
                r.X + (r.Width - size.Width) / 2,
                r.Y + (r.Height - size.Height) / 2 + S(3));
        }

        /// <summary>
        /// Like DrawSlot, but the label turns grey and the glow is suppressed while the slot's
        /// battle threshold is unmet; locked slots still respond to clicks, which open the locked
        /// popup.
        /// </summary>
        private void DrawTreasureSlot(Graphics g, int y, string text, int slot)
        {
            bool unlocked = IsTreasureSlotUnlocked(slot);
            var r = SR(BaseButtonX, y, BaseButtonW, BaseButtonH);

            g.DrawImage(menuButton, r);

            bool unlockedHovered =
                unlocked &&
                hoveredSlot == slot;

            if (unlockedHovered)
            {
                DrawPopupHoverEffect(g, r, S(4), S(2));
            }

            var size = g.MeasureString(text, buttonFont);

            using var hoverYellow = new SolidBrush(Color.FromArgb(255, 210, 70));
            using var lockedGrey = new SolidBrush(Color.FromArgb(105, 105, 105));

            Brush textBrush = unlocked
                ? unlockedHovered
                    ? hoverYellow
                    : Brushes.White
                : lockedGrey;

            g.DrawString(
                text,
                buttonFont,
                textBrush,
                r.X + (r.Width - size.Width) / 2,
                r.Y + (r.Height - size.Height) / 2 + S(3));
        }

        private void DrawDoneButton(Graphics g)
        {
            Rectangle r = SR(BaseDoneX, BaseDoneY, BaseDoneW, BaseDoneH);
            DrawLargeUiButton(g, r, "DONE", doneFont, hoveringDoneButton);
        }

        /// <summary>
        /// Only one side button glows at a time; each kind gets its own rectangle adjustment before
        /// the common S(1) inset on every side.
        /// </summary>
        private void DrawSideButtonEffects(Graphics g)
        {
            Rectangle? rect = hoveredSideButton switch
            {
                SideButton.SaveQuit => SaveQuitRect,
                SideButton.HideMenu => HideMenuRect,
                SideButton.Sound => SoundRect,
                SideButton.Map => MapRect,
                SideButton.About => AboutRect,
                _ => null
            };

            if (rect != null)
            {
                var expanded = rect.Value;

                // For Map the two X steps add up, S(2) + S(1) = 3 + 2, moving the left edge 5
                // pixels left and widening by S(4) = 7; Y moves up 5 pixels the same way. About
                // shifts 2 pixels right and grows 5 pixels on every side; only Sound reaches the
                // default case.
                switch (hoveredSideButton)
                {
                    case SideButton.SaveQuit:
                    case SideButton.HideMenu:
                        // Hover treatment for the small system buttons:
                        // slightly wider and vertically lifted/larger.
                        expanded.X -= S(4);
                        expanded.Width += S(12);
                        expanded.Y -= S(1);
                        expanded.Height += S(3);
                        break;

                    case SideButton.Map:
                        expanded.X -= S(2);
                        expanded.Width += S(4);
                        expanded.Y -= S(2);
                        expanded.Height += S(5);
                        expanded.X -= S(1);
                        expanded.Y -= S(1);
                        break;

                    case SideButton.About:
                        expanded.X += S(1);
                        expanded.Inflate(S(3), S(3));
                        break;

                    default:
                        expanded.Inflate(S(2), S(3));
                        break;
                }

                DrawPopupHoverEffect(g, expanded, S(1), S(1));
            }

            // The muted icon is drawn after any glow, so it sits on top of the sound button
            // whenever sound is off.
            if (!SoundManager.SoundEnabled)
            {
                g.DrawImage(soundMutedIcon, SoundRect);
            }
        }
        private void DrawLeftButtonEffects(Graphics g)
        {
            DrawLeftButtonHover(g, BattleRect, hoveringBattleButton);
            DrawLeftButtonHover(g, MyShipRect, hoveringMyShipButton);
        }

        /// <summary>
        /// The glow area is the button rectangle narrowed and moved inward, then passed with zero
        /// insets so DrawPopupHoverEffect shrinks it no further.
        /// </summary>
        private void DrawLeftButtonHover(Graphics g, Rectangle rect, bool hovered)
        {
            if (!hovered)
                return;

            var expanded = rect;
            expanded.X += S(12);
            expanded.Width -= S(20);
            expanded.Y += S(8);
            expanded.Height -= S(14);

            DrawPopupHoverEffect(g, expanded, S(0), S(0));
        }

        /// <summary>
        /// Presses are routed by lock mode first; an unlocked panel tries Exit Map, DONE, the side
        /// buttons, the left buttons and the slots in that order, and the first to claim the point
        /// wins, otherwise the press starts a drag.
        /// </summary>
        private void MenuMouseDown(object? sender, MouseEventArgs e)
        {
            // The overlay is raised on every press, including right clicks, which are otherwise
            // ignored.
            KeepShipOnTop();

            if (e.Button != MouseButtons.Left)
                return;

            // While a popup owns input, presses never trigger buttons; they only move the panel.
            if (desktopUiLockMode == DesktopUiLockMode.Popup)
            {
                BeginMenuDrag(e);
                return;
            }

            if (desktopUiLockMode == DesktopUiLockMode.Map)
            {
                if (mapOpen && !mapMessageOpen)
                {
                    if (SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(e.Location))
                    {
                        SoundManager.PlayGuiButton();
                        ExitMapMode();
                        return;
                    }
                }

                BeginMenuDrag(e);
                return;
            }

            // While the map is open, the exit button on the panel closes it.
            if (mapOpen &&
                !mapMessageOpen &&
                SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(e.Location))
            {
                SoundManager.PlayGuiButton();
                ExitMapMode();
                return;
            }

            // Help/Treasure DONE is the menu return button and should not hijack
            // panel dragging unless the user actually clicks it.
            if (currentMenu != MenuMode.Main &&
                SR(BaseDoneX, BaseDoneY, BaseDoneW, BaseDoneH).Contains(e.Location))
            {
                SoundManager.PlayGuiButton();
                currentMenu = MenuMode.Main;
                hoveredSlot = 0;
                Invalidate();
                return;
            }

            if (HandleSystemButtons(e.Location)) return;
            if (HandleLeftButtons(e.Location)) return;
            if (HandleMenuSlots(e.Location)) return;

            // Dragging the menu panel by the graphic/edge.
            BeginMenuDrag(e);
        }

        /// <summary>
        /// Tested in the same order as GetHoveredSideButton, so the glow and the action agree where
        /// rectangles touch.
        /// </summary>
        private bool HandleSystemButtons(Point p)
        {
            if (SaveQuitRect.Contains(p))
            {
                SoundManager.PlayGuiExitButton();

                // Only allow one quit confirmation at a time; the same
                // QuitConfirmationForm is used by the context-menu quit path.
                if (activeQuitConfirmationForm != null && !activeQuitConfirmationForm.IsDisposed)
                {
                    activeQuitConfirmationForm.BringToFront();
                    KeepShipOnTop();
                    return true;
                }

                // A visible battle menu is hidden, not closed, before the quit prompt appears, and
                // the lock is taken before the prompt is shown.
                HideBattleMenu();
                SetDesktopUiLock(DesktopUiLockMode.Popup);
                activeQuitConfirmationForm = new QuitConfirmationForm(Screen.FromControl(this), overlayForm!, true, null);
                activeQuitConfirmationForm.FormClosed += OnDesktopQuitConfirmationClosed;
                activeQuitConfirmationForm.Show();
                KeepShipOnTop();
                return true;
            }

            if (HideMenuRect.Contains(p))
            {
                // Hide() instead of Close() keeps the process alive.
                Hide();
                return true;
            }

            if (SoundRect.Contains(p))
            {
                // Repaints so the muted icon appears or disappears at once.
                SoundManager.ToggleSound();
                Invalidate();
                return true;
            }

            if (MapRect.Contains(p))
            {
                // EnterMapMode does nothing if the map is already open.
                EnterMapMode();
                return true;
            }

            if (AboutRect.Contains(p))
            {
                // Only allow one About window at a time.
                if (activeAboutForm != null && !activeAboutForm.IsDisposed)
                {
                    activeAboutForm.BringToFront();
                    KeepShipOnTop();
                    return true;
                }

                SetDesktopUiLock(DesktopUiLockMode.Popup);
                activeAboutForm = new AboutForm(Screen.FromControl(this), overlayForm);
                activeAboutForm.FormClosed += OnDesktopAboutFormClosed;
                activeAboutForm.Show();
                KeepShipOnTop();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Battle opens or re-raises the battle menu; My Ship opens a single ship setup window and
        /// locks the panel until it closes.
        /// </summary>
        private bool HandleLeftButtons(Point p)
        {
            if (BattleRect.Contains(p))
            {
                OpenBattleMenu();
                return true;
            }

            if (MyShipRect.Contains(p))
            {
                if (shipSetupForm != null && !shipSetupForm.IsDisposed)
                {
                    shipSetupForm.BringToFront();
                    shipSetupForm.Activate();
                    return true;
                }

                SetDesktopUiLock(DesktopUiLockMode.Popup);
                shipSetupForm = new ShipSetupForm(true);
                shipSetupForm.FormClosed += OnShipSetupFormClosed;
                shipSetupForm.Show();
                shipSetupForm.Activate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detaches the handler, forgets the window and releases the lock; if the map is still
        /// open, SetDesktopUiLock hands the lock to map mode instead.
        /// </summary>
        private void OnShipSetupFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (shipSetupForm != null)
                shipSetupForm.FormClosed -= OnShipSetupFormClosed;

            shipSetupForm = null;
            SetDesktopUiLock(DesktopUiLockMode.None);
            KeepShipOnTop();
        }

        private void OnDesktopAboutFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (activeAboutForm != null)
                activeAboutForm.FormClosed -= OnDesktopAboutFormClosed;

            activeAboutForm = null;
            SetDesktopUiLock(DesktopUiLockMode.None);
            KeepShipOnTop();
        }

        private void OnDesktopQuitConfirmationClosed(object? sender, FormClosedEventArgs e)
        {
            if (activeQuitConfirmationForm != null)
                activeQuitConfirmationForm.FormClosed -= OnDesktopQuitConfirmationClosed;

            activeQuitConfirmationForm = null;

            // The quit prompt can outlive the panel, so lock and overlay updates are skipped once
            // this form is disposed.
            if (!IsDisposed)
            {
                SetDesktopUiLock(DesktopUiLockMode.None);
                KeepShipOnTop();
            }
        }

        /// <summary>
        /// Must use the same rectangles as GetHoveredSlot so the slot that glows is the slot that
        /// acts; presses outside every slot return false and fall through to dragging.
        /// </summary>
        private bool HandleMenuSlots(Point p)
        {
            if (currentMenu == MenuMode.Main)
            {
                if (SR(BaseButtonX, BaseSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(1);
                    return true;
                }

                if (SR(BaseButtonX, BaseSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(2);
                    return true;
                }

                if (SR(BaseButtonX, BaseSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(3);
                    return true;
                }

                if (SR(BaseButtonX, BaseSlot4Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(4);
                    return true;
                }
            }

            if (currentMenu == MenuMode.Help)
            {
                if (SR(BaseButtonX, HelpSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(1);
                    return true;
                }

                if (SR(BaseButtonX, HelpSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(2);
                    return true;
                }

                if (SR(BaseButtonX, HelpSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(3);
                    return true;
                }
            }

            if (currentMenu == MenuMode.Treasure)
            {
                if (SR(BaseButtonX, TreasureSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(1);
                    return true;
                }

                if (SR(BaseButtonX, TreasureSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(2);
                    return true;
                }

                if (SR(BaseButtonX, TreasureSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                {
                    SlotClicked(3);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the slot number under p for the current mode, first match first, or 0 when no
        /// slot contains it.
        /// </summary>
        private int GetHoveredSlot(Point p)
        {
            if (currentMenu == MenuMode.Main)
            {
                if (SR(BaseButtonX, BaseSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 1;

                if (SR(BaseButtonX, BaseSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 2;

                if (SR(BaseButtonX, BaseSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 3;

                if (SR(BaseButtonX, BaseSlot4Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 4;
            }

            if (currentMenu == MenuMode.Help)
            {
                if (SR(BaseButtonX, HelpSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 1;

                if (SR(BaseButtonX, HelpSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 2;

                if (SR(BaseButtonX, HelpSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 3;
            }

            if (currentMenu == MenuMode.Treasure)
            {
                if (SR(BaseButtonX, TreasureSlot1Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 1;

                if (SR(BaseButtonX, TreasureSlot2Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 2;

                if (SR(BaseButtonX, TreasureSlot3Y, BaseButtonW, BaseButtonH).Contains(p))
                    return 3;
            }

            return 0;
        }

        /// <summary>
        /// The first match wins if rectangles overlap; the order matches HandleSystemButtons.
        /// </summary>
        private SideButton GetHoveredSideButton(Point p)
        {
            if (SaveQuitRect.Contains(p))
                return SideButton.SaveQuit;

            if (HideMenuRect.Contains(p))
                return SideButton.HideMenu;

            if (SoundRect.Contains(p))
                return SideButton.Sound;

            if (MapRect.Contains(p))
                return SideButton.Map;

            if (AboutRect.Contains(p))
                return SideButton.About;

            return SideButton.None;
        }

        /// <summary>
        /// Decides the hand cursor: slots, the Exit Map button while the map is open, DONE outside
        /// the main list, all five side buttons and two fixed left-column regions count, whatever
        /// the lock mode.
        /// </summary>
        private bool IsHoveringClickable(Point p)
        {
            if (GetHoveredSlot(p) != 0)
                return true;

            if (mapOpen && SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(p))
                return true;

            if (currentMenu != MenuMode.Main && SR(BaseDoneX, BaseDoneY, BaseDoneW, BaseDoneH).Contains(p))
                return true;

            if (SaveQuitRect.Contains(p))
                return true;

            if (HideMenuRect.Contains(p))
                return true;

            if (SoundRect.Contains(p))
                return true;

            if (MapRect.Contains(p))
                return true;

            if (AboutRect.Contains(p))
                return true;

            if (SR(30, 150, 120, 40).Contains(p))
                return true;

            if (SR(30, 195, 120, 40).Contains(p))
                return true;

            return false;
        }

        /// <summary>
        /// Actions depend on currentMenu at the moment of the click; switching lists resets
        /// hoveredSlot because the same point now lies on a different slot.
        /// </summary>
        private void SlotClicked(int slot)
        {
            if (currentMenu == MenuMode.Main)
            {
                if (slot == 1)
                {
                    // Both parts are percent-encoded, so spaces become %20 and the body's line
                    // breaks become %0D%0A inside the mailto URI.
                    string subject =
                        Uri.EscapeDataString(
                            "Desktop Galleon Reborn");

                    string body =
                        Uri.EscapeDataString(
                            "Ahoy!\r\n\r\nCheck out Desktop Galleon Reborn!");

                    // The address part is left empty, so the mail program opens with no recipient
                    // filled in.
                    string mailto =
                        "mailto:?subject="
                        + subject
                        + "&body="
                        + body;

                    // With no mail handler (or no opener) on the system the shell refuses the
                    // URI, and the click does nothing.
                    try
                    {
                        Process.Start(
                            ForSystemOpener(new ProcessStartInfo
                            {
                                FileName = mailto,
                                UseShellExecute = true
                            }));
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                }

                // Opened through the shell so the system's default handler receives the address;
                // unlike slot 1, no exception is caught here.
                if (slot == 2)
                {
                    Process.Start(
                        ForSystemOpener(new ProcessStartInfo
                        {
                            FileName =
                                "https://www.tlopo.com",
                            UseShellExecute = true
                        }));
                }

                // Slots 3 and 4 only switch the list; the repaint below shows the new labels.
                if (slot == 3)
                {
                    currentMenu = MenuMode.Help;
                }
                if (slot == 4)
                {
                    currentMenu = MenuMode.Treasure;
                }

                hoveredSlot = 0;
                Invalidate();
                return;
            }

            if (currentMenu == MenuMode.Help)
            {
                if (slot == 1)
                {
                    OpenHelpPopup(HelpPopupForm.HelpPopupMode.Controls);
                    return;
                }

                if (slot == 2)
                {
                    OpenHelpPopup(HelpPopupForm.HelpPopupMode.Pickups);
                    return;
                }

                // The contact slot shows a plain message box and then falls through to the repaint
                // below.
                if (slot == 3)
                {
                    MessageBox.Show(
                        "E-mail: support@crew.example");
                }

                Invalidate();
                return;
            }

            if (currentMenu == MenuMode.Treasure)
            {
                // Each treasure slot checks its unlock threshold at click time: unlocked opens the
                // reward window directly, locked opens the treasure popup with downloading
                // disabled.
                if (slot == 1)
                {
                    if (IsTreasureSlotUnlocked(1))
                        OpenTreasureReward(TreasureReward.PortRoyal);
                    else
                        OpenLockedTreasurePopup("Port Royal");

                    return;
                }

                if (slot == 2)
                {
                    if (IsTreasureSlotUnlocked(2))
                        OpenTreasureReward(TreasureReward.Tortuga);
                    else
                        OpenLockedTreasurePopup("Tortuga");

                    return;
                }

                if (slot == 3)
                {
                    if (IsTreasureSlotUnlocked(3))
                        OpenTreasureReward(TreasureReward.DelFuego);
                    else
                        OpenLockedTreasurePopup("Del Fuego");

                    return;
                }
            }
        }

        /// <summary>
        /// Mono cannot shell-execute a URI on Linux, so there the URI is handed to xdg-open, the
        /// system's URL opener.
        /// </summary>
        internal static ProcessStartInfo ForSystemOpener(ProcessStartInfo startInfo)
        {
            // On Unix the shell-execute request becomes a direct start of xdg-open with the
            // original target quoted as its single argument; elsewhere startInfo comes back
            // unchanged. The same instance is modified and returned.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                startInfo.Arguments = "\"" + startInfo.FileName + "\"";
                startInfo.FileName = "xdg-open";
                startInfo.UseShellExecute = false;
            }

            return startInfo;
        }

        /// <summary>
        /// If a help popup is already open it is raised and mode is ignored, so asking for Pickups
        /// while Controls is showing leaves Controls up.
        /// </summary>
        private void OpenHelpPopup(HelpPopupForm.HelpPopupMode mode)
        {
            if (activeHelpPopupForm != null && !activeHelpPopupForm.IsDisposed)
            {
                activeHelpPopupForm.BringToFront();
                KeepShipOnTop();
                return;
            }

            SetDesktopUiLock(DesktopUiLockMode.Popup);

            activeHelpPopupForm = new HelpPopupForm(
                Screen.FromControl(this),
                overlayForm,
                mode);

            activeHelpPopupForm.FormClosed += OnDesktopHelpPopupClosed;
            activeHelpPopupForm.Show();
            KeepShipOnTop();
        }

        private void OnDesktopHelpPopupClosed(object? sender, FormClosedEventArgs e)
        {
            if (activeHelpPopupForm != null)
                activeHelpPopupForm.FormClosed -= OnDesktopHelpPopupClosed;

            activeHelpPopupForm = null;
            SetDesktopUiLock(DesktopUiLockMode.None);
            KeepShipOnTop();
        }
        /// <summary>
        /// Shares activeTreasurePopupForm and its close handler with OpenTreasurePopup, so at most
        /// one treasure popup of either kind exists at a time.
        /// </summary>
        private void OpenLockedTreasurePopup(string islandName)
        {
            if (activeTreasurePopupForm != null && !activeTreasurePopupForm.IsDisposed)
            {
                activeTreasurePopupForm.BringToFront();
                KeepShipOnTop();
                return;
            }

            SetDesktopUiLock(DesktopUiLockMode.Popup);

            activeTreasurePopupForm = new TreasurePopupForm(
                Screen.FromControl(this),
                islandName,
                overlayForm,
                allowDownload: false);

            activeTreasurePopupForm.FormClosed += OnDesktopTreasurePopupClosed;
            activeTreasurePopupForm.Show();
            activeTreasurePopupForm.BringToFront();
            KeepShipOnTop();
        }

        /// <summary>
        /// Raising the overlay is posted with BeginInvoke so it runs after the reward window's own
        /// show and activation messages, leaving the overlay above it; the Shown and Activated
        /// hooks repeat this whenever the reward window comes forward.
        /// </summary>
        private void OpenTreasureReward(TreasureReward reward)
        {
            if (activeTreasureRewardForm != null && !activeTreasureRewardForm.IsDisposed)
            {
                activeTreasureRewardForm.BringToFront();
                activeTreasureRewardForm.Activate();
                BeginInvoke(new Action(KeepShipOnTop));
                return;
            }

            SetDesktopUiLock(DesktopUiLockMode.Popup);

            activeTreasureRewardForm = new TreasureRewardForm(
                Screen.FromControl(this),
                reward);

            activeTreasureRewardForm.FormClosed += OnTreasureRewardFormClosed;

            activeTreasureRewardForm.Shown += (_, _) => BeginInvoke(new Action(KeepShipOnTop));
            activeTreasureRewardForm.Activated += (_, _) => BeginInvoke(new Action(KeepShipOnTop));

            activeTreasureRewardForm.Show();
            activeTreasureRewardForm.BringToFront();
            activeTreasureRewardForm.Activate();
            BeginInvoke(new Action(KeepShipOnTop));
        }

        /// <summary>
        /// Like the quit handler, this skips lock and overlay updates once the panel itself is
        /// disposed.
        /// </summary>
        private void OnTreasureRewardFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (activeTreasureRewardForm != null)
                activeTreasureRewardForm.FormClosed -= OnTreasureRewardFormClosed;

            activeTreasureRewardForm = null;

            if (!IsDisposed)
            {
                SetDesktopUiLock(DesktopUiLockMode.None);

                // Refresh the classic menu/map state when the popup closes.
                Invalidate();

                KeepShipOnTop();
            }
        }

        /// <summary>
        /// Opens the downloadable treasure popup for islandName without consulting
        /// IsTreasureSlotUnlocked; a disposed panel ignores the request.
        /// </summary>
        public void OpenUnlockedTreasureFromAnchor(string islandName)
        {
            if (IsDisposed)
                return;

            OpenTreasurePopup(islandName);
        }
        /// <summary>
        /// Only the exact, case-sensitive names "Port Royal", "Tortuga" and "Del Fuego" open a
        /// reward; any other name does nothing.
        /// </summary>
        private void OpenTreasureRewardForIsland(string islandName)
        {
            switch (islandName)
            {
                case "Port Royal":
                    OpenTreasureReward(TreasureReward.PortRoyal);
                    break;

                case "Tortuga":
                    OpenTreasureReward(TreasureReward.Tortuga);
                    break;

                case "Del Fuego":
                    OpenTreasureReward(TreasureReward.DelFuego);
                    break;
            }
        }

        private void OpenTreasurePopup(string islandName)
        {
            if (activeTreasurePopupForm != null && !activeTreasurePopupForm.IsDisposed)
            {
                activeTreasurePopupForm.BringToFront();
                KeepShipOnTop();
                return;
            }

            SetDesktopUiLock(DesktopUiLockMode.Popup);

            activeTreasurePopupForm = new TreasurePopupForm(
                Screen.FromControl(this),
                islandName,
                overlayForm,
                allowDownload: true);

            // The lambda captures islandName, so the download action opens the reward for the
            // island this popup was created with.
            activeTreasurePopupForm.DownloadTreasureClicked += () => OpenTreasureRewardForIsland(islandName);
            activeTreasurePopupForm.FormClosed += OnDesktopTreasurePopupClosed;
            activeTreasurePopupForm.Show();
            activeTreasurePopupForm.BringToFront();
            KeepShipOnTop();
        }

        /// <summary>
        /// The reward window can be opened from the popup's download action and outlive it; in that
        /// case focus goes back to the reward window and the lock is left as it is.
        /// </summary>
        private void OnDesktopTreasurePopupClosed(object? sender, FormClosedEventArgs e)
        {
            if (activeTreasurePopupForm != null)
                activeTreasurePopupForm.FormClosed -= OnDesktopTreasurePopupClosed;

            activeTreasurePopupForm = null;

            // If a treasure reward window is still open, keep desktop input locked.
            // Otherwise release the lock normally.
            if (activeTreasureRewardForm != null && !activeTreasureRewardForm.IsDisposed)
            {
                activeTreasureRewardForm.BringToFront();
                activeTreasureRewardForm.Activate();
                KeepShipOnTop();
                return;
            }

            SetDesktopUiLock(DesktopUiLockMode.None);
            KeepShipOnTop();
        }

        private void MenuMouseMove(
            object? sender,
            MouseEventArgs e)
        {
            // Snapshot of every hover value, compared below to skip repaints when nothing changed.
            int oldHover = hoveredSlot;
            var oldSideHover = hoveredSideButton;
            bool oldClickableHover = hoveringClickable;
            bool oldDoneHover = hoveringDoneButton;
            bool oldExitMapHover = hoveringExitMapButton;
            bool oldBattleHover = hoveringBattleButton;
            bool oldMyShipHover = hoveringMyShipButton;

            hoveredSlot = GetHoveredSlot(e.Location);
            hoveredSideButton = GetHoveredSideButton(e.Location);
            hoveringClickable = IsHoveringClickable(e.Location);
            hoveringBattleButton = BattleRect.Contains(e.Location);
            hoveringMyShipButton = MyShipRect.Contains(e.Location);
            hoveringDoneButton = currentMenu != MenuMode.Main && SR(BaseDoneX, BaseDoneY, BaseDoneW, BaseDoneH).Contains(e.Location);
            hoveringExitMapButton = mapOpen && SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(e.Location);
            if (oldHover != hoveredSlot || oldSideHover != hoveredSideButton || oldClickableHover != hoveringClickable || oldDoneHover != hoveringDoneButton || oldExitMapHover != hoveringExitMapButton || oldBattleHover != hoveringBattleButton || oldMyShipHover != hoveringMyShipButton)
            {
                Cursor = hoveringClickable ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }

            if (!dragging)
                return;

            // The new top-left is the current location plus the cursor's movement since the press:
            // pressed at (50, 20) and now at (60, 25) in client coordinates moves the panel 10
            // right and 5 down.
            int screenX = Location.X + e.X - dragOffset.X;
            int screenY = Location.Y + e.Y - dragOffset.Y;

            // Only other monitors constrain the move; edges of the current screen with no
            // neighbouring monitor are not clamped.
            foreach (Screen scr in Screen.AllScreens)
            {
                if (scr.DeviceName == currentScreen.DeviceName)
                    continue;

                Rectangle sb = scr.Bounds;

                bool vOverlap =
                    screenY < sb.Bottom &&
                    screenY + Height > sb.Top;

                bool hOverlap =
                    screenX < sb.Right &&
                    screenX + Width > sb.Left;

                // prevent overlap/entry into another monitor

                if (sb.Left >= currentScreen.Bounds.Right)
                {
                    // For a monitor entirely to the right, the panel's right edge stops at that
                    // monitor's left edge: with the neighbour starting at 1920 and a
                    // 560-pixel-wide panel, screenX is capped at 1360.
                    int maxX = sb.Left - Width;
                    if (screenX > maxX)
                        screenX = maxX;
                }

                if (sb.Right <= currentScreen.Bounds.Left)
                {
                    // Mirror case for a monitor entirely to the left: the panel's left edge stops
                    // at that monitor's right edge.
                    int minX = sb.Right;
                    if (screenX < minX)
                        screenX = minX;
                }

                // Vertical limits apply only when the panel overlaps that monitor horizontally,
                // and they pin the panel to the current screen's bottom or top rather than to the
                // neighbour's edge.
                if (hOverlap)
                {
                    if (sb.Top >= currentScreen.Bounds.Bottom)
                    {
                        int maxY =
                            currentScreen.Bounds.Bottom - Height;

                        if (screenY > maxY)
                            screenY = maxY;
                    }
                }

                if (hOverlap)
                {
                    if (sb.Bottom <= currentScreen.Bounds.Top)
                    {
                        int minY =
                            currentScreen.Bounds.Top;

                        if (screenY < minY)
                            screenY = minY;
                    }
                }
            }

            Location = new Point(screenX, screenY);
            // The overlay is raised again after each move step.
            KeepShipOnTop();
        }

        /// <summary>
        /// Order: take the map lock, create and show the map, show the message window owned by the
        /// map, and only then set mapOpen; until it is set, the Exit Map button is neither drawn
        /// nor clickable.
        /// </summary>
        public void EnterMapMode()
        {
            if (mapOpen)
                return;

            SetDesktopUiLock(DesktopUiLockMode.Map);

            activeMapForm = new MapForm(currentScreen);

            // Closing the map by any route also closes its message window and resets all map state
            // before releasing the lock; mapOpen is cleared first so SetDesktopUiLock does not
            // turn None back into Map.
            activeMapForm.FormClosed += (_, _) =>
            {
                if (activeMapMessageForm != null && !activeMapMessageForm.IsDisposed)
                    activeMapMessageForm.Close();

                activeMapMessageForm = null;
                mapMessageOpen = false;
                activeMapForm = null;
                mapOpen = false;

                SetDesktopUiLock(DesktopUiLockMode.None);
                KeepShipOnTop();
            };

            activeMapForm.Show();

            activeMapMessageForm = new MapMessageForm(
                currentScreen,
                overlayForm!,
                null,
                "Close");
            mapMessageOpen = true;

            // No mouse move arrives when the message window closes, so the Exit Map hover and the
            // cursor are recomputed from the current cursor position.
            activeMapMessageForm.FormClosed += (_, _) =>
            {
                activeMapMessageForm = null;
                mapMessageOpen = false;

                Point mouse = PointToClient(Cursor.Position);

                hoveringExitMapButton =
                    SR(ExitMapX, ExitMapY, ExitMapW, ExitMapH).Contains(mouse);

                Cursor = IsHoveringClickable(mouse)
                    ? Cursors.Hand
                    : Cursors.Default;

                Invalidate();
            };

            activeMapMessageForm.CenterOver(currentScreen.Bounds);
            // Showing it with the map as owner keeps the message window above the map.
            activeMapMessageForm.Show(activeMapForm);
            activeMapMessageForm.BringToFront();
            activeMapMessageForm.Activate();
            mapOpen = true;
            Invalidate();
        }

        /// <summary>
        /// The Exit Map button lives on this panel, so a hidden panel is shown before map mode
        /// starts.
        /// </summary>
        public void EnterMapModeFromContextMenu()
        {
            if (!Visible)
                Show();

            BringToFront();
            Activate();

            EnterMapMode();
            KeepShipOnTop();
        }

        /// <summary>
        /// Closes the message window before the map; the map's own FormClosed handler then runs its
        /// reset on fields this method may already have cleared. mapOpen is set false before
        /// SetDesktopUiLock(None) so the lock is not converted back to Map.
        /// </summary>
        public void ExitMapMode()
        {
            if (!mapOpen)
                return;

            activeMapMessageForm?.Close();
            activeMapMessageForm = null;
            mapMessageOpen = false;

            activeMapForm?.Close();
            activeMapForm = null;

            mapOpen = false;

            SetDesktopUiLock(DesktopUiLockMode.None);
            KeepShipOnTop();
        }


        /// <summary>
        /// Takes the popup lock before reusing or creating the battle menu; an existing menu,
        /// including a hidden one, is shown and raised again.
        /// </summary>
        public void OpenBattleModeFromContextMenu()
        {
            SetDesktopUiLock(DesktopUiLockMode.Popup);

            if (battleMenuForm != null && !battleMenuForm.IsDisposed)
            {
                battleMenuForm.Show();
                battleMenuForm.BringToFront();
                battleMenuForm.Activate();
                return;
            }

            battleMenuForm = new BattleMenuForm(currentScreen, overlayForm, this);

            battleMenuForm.FormClosed += OnBattleMenuFormClosed;

            battleMenuForm.Show();
        }

        /// <summary>
        /// Tray/context-menu launcher for the About window.
        /// Keeps one About instance.
        /// </summary>
        public void OpenAboutFromContextMenu()
        {
            // The lock is taken even when an existing window is only being raised.
            SetDesktopUiLock(DesktopUiLockMode.Popup);

            if (activeAboutForm != null && !activeAboutForm.IsDisposed)
            {
                // Restoring WindowState undoes a minimise before the window is raised.
                activeAboutForm.WindowState = FormWindowState.Normal;
                activeAboutForm.Show();
                activeAboutForm.BringToFront();
                activeAboutForm.Activate();
                KeepShipOnTop();
                return;
            }

            activeAboutForm = new AboutForm(currentScreen, overlayForm);
            activeAboutForm.FormClosed += OnDesktopAboutFormClosed;
            activeAboutForm.Show();
            activeAboutForm.BringToFront();
            activeAboutForm.Activate();
            KeepShipOnTop();
        }

        /// <summary>
        /// Tray/context-menu launcher for the same quit
        /// confirmation used by the sidebar quit button.
        /// </summary>
        public void OpenQuitFromContextMenu()
        {
            SetDesktopUiLock(DesktopUiLockMode.Popup);

            if (activeQuitConfirmationForm != null && !activeQuitConfirmationForm.IsDisposed)
            {
                activeQuitConfirmationForm.WindowState = FormWindowState.Normal;
                activeQuitConfirmationForm.Show();
                activeQuitConfirmationForm.BringToFront();
                activeQuitConfirmationForm.Activate();
                KeepShipOnTop();
                return;
            }

            // A visible battle menu is hidden before the new prompt appears, as on the sidebar
            // path.
            HideBattleMenu();

            activeQuitConfirmationForm = new QuitConfirmationForm(currentScreen, overlayForm!, true, null);
            activeQuitConfirmationForm.FormClosed += OnDesktopQuitConfirmationClosed;
            activeQuitConfirmationForm.Show();
            activeQuitConfirmationForm.BringToFront();
            activeQuitConfirmationForm.Activate();
            KeepShipOnTop();
        }

        public bool IsMapOpen()
        {
            return mapOpen;
        }

        /// <summary>
        /// Does nothing without a live overlay; otherwise reasserts TopMost and raises the overlay
        /// above the panel and its popups.
        /// </summary>
        private void KeepShipOnTop()
        {
            if (overlayForm == null || overlayForm.IsDisposed)
                return;

            overlayForm.TopMost = true;
            overlayForm.BringToFront();
        }

        /// <summary>
        /// Creates the battle menu only if none exists or the old one was disposed; a hidden one is
        /// shown again rather than replaced.
        /// </summary>
        private void OpenBattleMenu()
        {
            SetDesktopUiLock(DesktopUiLockMode.Popup);

            if (battleMenuForm == null || battleMenuForm.IsDisposed)
            {
                battleMenuForm = new BattleMenuForm(currentScreen, overlayForm, this);
                battleMenuForm.FormClosed += OnBattleMenuFormClosed;
            }

            if (!battleMenuForm.Visible)
                battleMenuForm.Show();

            battleMenuForm.BringToFront();
            battleMenuForm.Activate();
        }

        /// <summary>
        /// Detaches the handler, forgets the menu and releases the lock through the public unlock
        /// method.
        /// </summary>
        private void OnBattleMenuFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (battleMenuForm != null)
                battleMenuForm.FormClosed -= OnBattleMenuFormClosed;

            battleMenuForm = null;
            UnlockDesktopUiAfterBattleMenu();
            KeepShipOnTop();
        }
        /// <summary>
        /// Public so the lock can be released from outside the panel; SetDesktopUiLock returns it
        /// to map mode if the map is open, and a disposed panel ignores the call.
        /// </summary>
        public void UnlockDesktopUiAfterBattleMenu()
        {
            if (IsDisposed)
                return;

            SetDesktopUiLock(DesktopUiLockMode.None);
            Invalidate();
        }
        /// <summary>
        /// Hiding keeps the form alive and raises no FormClosed, so the lock taken for the battle
        /// menu stays in place.
        /// </summary>
        private void HideBattleMenu()
        {
            if (battleMenuForm == null || battleMenuForm.IsDisposed || battleMenuForm.Disposing)
                return;

            battleMenuForm.Hide();
        }

        /// <summary>
        /// Releases the overlay lock directly, without SetDesktopUiLock, since this panel is going
        /// away.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            overlayForm?.UnlockDesktopUi();
            base.OnFormClosed(e);
        }

        private void MenuMouseUp(
            object? sender,
            MouseEventArgs e)
        {
            // Any button release ends a drag, and the cursor is recomputed for the release point.
            dragging = false;

            Cursor =
                IsHoveringClickable(e.Location)
                    ? Cursors.Hand
                    : Cursors.Default;
        }
    }
}
