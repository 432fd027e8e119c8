/*
 * Runs a ship sprite as a borderless, topmost layered window over one screen, moving it with
 * simple physics on a 16 ms timer and presenting each frame through UpdateLayeredWindow. On each
 * tick GameLoop reads the steering mode (keyboard, follow-mouse or auto ship), updates heading and
 * velocity, clamps speed and bounces off the screen edges. It then advances cannonballs and splash
 * effects, which a separate overlay form draws. The ship centre lives in screen-local x and y, and
 * every render moves the window so its centre sits there. Hit-testing, dragging, the anchor
 * animation, the idle bob and rock, looping sounds and the right-click menu all read and write
 * this shared state.
 */
using System.ComponentModel;
using System.Diagnostics; 
using System.Runtime.InteropServices;
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;

namespace DesktopGalleonReborn;

public class DesktopOverlayForm : Form
{
    /// <summary>
    /// The screen the ship sails on; every x, y, anchor zone and auto-ship target is measured from
    /// this screen's top-left corner.
    /// </summary>
    private readonly Screen targetScreen;
    /// <summary>
    /// Drives GameLoop; its Interval is also the fixed time step that UpdateCannonballs and
    /// UpdateMissEffects turn into seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new();

    // These load from: Assets/Images/Ships/GALLEON/*.png
    private Image[] shipFrames = Array.Empty<Image>();

    // These load from: Assets/Images/Effects/CANNONBALL.PNG and CBALL.PNG
    private Image? cannonballImage;
    private Image? cannonballShadowImage;
    private readonly List<Cannonball> activeCannonballs = new();
    private readonly List<CannonMissEffect> activeMissEffects = new();
    /// <summary>
    /// Seconds left before another splash sound may play; UpdateCannonballs counts it down by one
    /// tick's worth of time each call.
    /// </summary>
    private float waterSplashSoundCooldownSeconds;
    private const float WaterSplashSoundCooldownSeconds = 0.35f;
    private CannonOverlayForm cannonOverlayForm;
    private DesktopMenuForm menuForm;
    /// <summary>
    /// Ship centre in pixels relative to targetScreen.Bounds, not to the virtual desktop; the
    /// render adds Bounds.Left and Bounds.Top back on.
    /// </summary>
    private float x = 500;
    private float y = 350;

    /// <summary>
    /// Degrees clockwise from screen-up, kept in 0 to 360 by NormalizeAngle: 0 moves toward
    /// negative y, 90 toward positive x.
    /// </summary>
    private float heading = 0;
    /// <summary>
    /// Per-tick velocity in pixels; GameLoop adds it to x and y once a tick and then scales it by
    /// Friction.
    /// </summary>
    private float velocityX = 0;
    private float velocityY = 0;

    /// <summary>
    /// Exactly one of followMouseEnabled, useKeyboardEnabled and autoShipEnabled is set by the
    /// Enable methods, and the menu check marks mirror it.
    /// </summary>
    private bool followMouseEnabled = false;
    private bool useKeyboardEnabled = true;

    private bool autoShipEnabled = false;
    private readonly Random autoShipRandom = new();
    private float autoTargetX = 500;
    private float autoTargetY = 350;
    private AutoShipState autoShipState = AutoShipState.Sailing;
    /// <summary>
    /// Ticks left in the current auto-ship pause; it is set to a random 45 to 99 when a target is
    /// reached.
    /// </summary>
    private int autoShipPauseTicks = 0;
    /// <summary>
    /// Heading the ship drifts toward while paused; it may fall outside 0 to 360 because the pause
    /// step normalises the difference.
    /// </summary>
    private float autoIdleTurnTarget = 0;
    /// <summary>
    /// Ticks spent sailing toward the current auto target; after 120 a fresh target is picked even
    /// if the ship has not arrived.
    /// </summary>
    private int autoShipSailingTicks = 0;

    private ToolStripMenuItem followMouseItem;
    private ToolStripMenuItem useKeyboardItem;
    private ToolStripMenuItem autoShipItem;
    private readonly ContextMenuStrip shipContextMenu = new();
    private ToolStripMenuItem showHideMenuItem;
    private ToolStripMenuItem dropAnchorItem;
    /// <summary>
    /// Set by SuspendDesktopGameplay; while set, GameLoop returns at once and the sound and fire
    /// paths refuse to start.
    /// </summary>
    private bool desktopGameplaySuspended = false;
    private bool desktopUiLocked = false;
    /// <summary>
    /// Constant window alpha while the game is not selected: 150 of 255, about 59 percent opacity.
    /// </summary>
    private const byte InactiveShipAlpha = 150;
    /// <summary>
    /// Records the subscription to the static SelectionChanged event, so OnFormClosed unsubscribes
    /// exactly once.
    /// </summary>
    private bool interactionStateSubscribed = false;
    /// <summary>
    /// Anchor lifecycle: Raised to Dropping by frames to Dropped, then Dropped to Lifting by frames
    /// back to Raised.
    /// </summary>
    private enum AnchorState
    {
        Raised,
        Dropping,
        Dropped,
        Lifting
    }
    private enum AutoShipState
    {
        Sailing,
        Pausing
    }
    private AnchorState anchorState = AnchorState.Raised;
    /// <summary>
    /// Anchor animation frames in file-name order; empty when the Anchor folder does not exist,
    /// which disables the anchor entirely.
    /// </summary>
    private Image[] anchorFrames = Array.Empty<Image>();
    /// <summary>
    /// Current anchor frame; Dropping counts it up to the last index and Lifting counts it back
    /// down to 0.
    /// </summary>
    private int anchorFrameIndex = 0;
    /// <summary>
    /// Zone as fractions of the screen size. On a 1920x1080 screen it spans x 268.8 to 729.6 and y
    /// 108 to 572.4, in the same screen-local space as x and y.
    /// </summary>
    private RectangleF PortRoyalAnchorZone =>
        new RectangleF(
            targetScreen.Bounds.Width * 0.14f,
            targetScreen.Bounds.Height * 0.10f,
            targetScreen.Bounds.Width * 0.24f,
            targetScreen.Bounds.Height * 0.43f);

    /// <summary>
    /// Same fractional scheme: on 1920x1080 it spans x 1017.6 to 1478.4 and y 140.4 to 442.8.
    /// </summary>
    private RectangleF TortugaAnchorZone =>
        new RectangleF(
            targetScreen.Bounds.Width * 0.53f,
            targetScreen.Bounds.Height * 0.13f,
            targetScreen.Bounds.Width * 0.24f,
            targetScreen.Bounds.Height * 0.28f);

    /// <summary>
    /// On 1920x1080 this spans x 864 to 1440 and y 540 to 907.2, so it overlaps neither of the
    /// other two zones there.
    /// </summary>
    private RectangleF DelFuegoAnchorZone =>
        new RectangleF(
            targetScreen.Bounds.Width * 0.45f,
            targetScreen.Bounds.Height * 0.50f,
            targetScreen.Bounds.Width * 0.30f,
            targetScreen.Bounds.Height * 0.34f);
    /// <summary>
    /// Every ship frame is drawn at three times its file size; hit-testing, bounce margins and
    /// canvas size all use this scaled size.
    /// </summary>
    private const float ShipScale = 3.0f;
    /// <summary>
    /// Transparent border added on every side of the ship canvas, which leaves room for the anchor
    /// hanging below the hull and for the bob.
    /// </summary>
    private const int OverlayPadding = 120;
    private const float InitialShipMenuGap = 35f;
    /// <summary>
    /// Keyboard turn rate in degrees per tick, about 106 degrees a second at the nominal 16 ms
    /// interval.
    /// </summary>
    private const float TurnSpeed = 1.7f;
    /// <summary>
    /// Forward thrust in pixels per tick squared; auto ship uses 65 percent of it and reverse uses
    /// 30 percent.
    /// </summary>
    private const float Acceleration = 0.75f;
    /// <summary>
    /// Per-tick velocity multiplier applied after every move, so coasting speed falls by 2 percent
    /// each tick.
    /// </summary>
    private const float Friction = 0.98f;
    /// <summary>
    /// Speed cap in pixels per tick, enforced on the velocity vector's length rather than on each
    /// axis.
    /// </summary>
    private const float MaxSpeed = 9.5f;
    /// <summary>
    /// Radius around the offset mouse target inside which the ship stops thrusting and only turns
    /// to face the cursor.
    /// </summary>
    private const float FollowMouseStopDistance = 55f;
    private const float FollowMouseTurnSpeed = 2.0f;

 
    /// <summary>
    /// The ship aims at a point this many pixels short of the cursor along the line from the cursor
    /// to the ship, so it does not sail onto the pointer.
    /// </summary>
    private const float FollowMouseTargetOffset = 55f;

    /// <summary>
    /// Distance to the auto target at which the ship switches from Sailing to Pausing.
    /// </summary>
    private const float AutoShipStopDistance = 80f;
    private const float AutoShipTurnSpeed = 1.85f;

    /// <summary>
    /// Minimum distance kept between the ship centre and the left or right screen edge;
    /// ApplyScreenBounce raises it to a quarter of the ship width for large frames.
    /// </summary>
    private const float VisibleMargin = 45f;
    /// <summary>
    /// Speed, in pixels per tick, given away from an edge when the ship is pushed back inside.
    /// </summary>
    private const float BounceImpulse = 4.2f;

    private bool draggingShip;
    private Point dragOffset;
    private Point lastMousePoint;
    private float dragVelocityX;
    private float dragVelocityY;
    /// <summary>
    /// Share of the last drag movement kept as velocity when the mouse is released.
    /// </summary>
    private const float DragReleaseMultiplier = 0.45f;

    /// <summary>
    /// Ticks the ship has been still; the idle bob and rock start once it reaches IdleDelayTicks
    /// (20).
    /// </summary>
    private int idleTicks = 0;
    private readonly Random idleRandom = new();
    private const float IdleSpeedThreshold = 0.08f;
    private const int IdleDelayTicks = 20;
    private const float IdleBobPixels = 10f;
    private const float IdleBobSpeed = 0.075f;
    /// <summary>
    /// Countdown before the next idle rock may begin; reset to 90 whenever the ship is not idle.
    /// </summary>
    private int idleRockWaitTicks = 60;
    private float idleRockOffset = 0f;
    private float idleRockTarget = 0f;

    /// <summary>
    /// Space state from the previous tick, so a cannon volley fires only on the press and never
    /// repeats while the key is held.
    /// </summary>
    private bool spaceWasDown = false;
    private bool sailingSoundActive = false;
    private bool tackingSoundActive = false;
    /// <summary>
    /// Win32 values: the layered extended style, the non-client hit-test message and the two
    /// hit-test results this form returns.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WM_NCHITTEST = 0x84;
    private const int HTCLIENT = 1;
    private const int HTTRANSPARENT = -1;

    /// <summary>
    /// UpdateLayeredWindow flag and BLENDFUNCTION values that request per-pixel alpha blending over
    /// the desktop.
    /// </summary>
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0;
    private const byte AC_SRC_ALPHA = 1;

    private IContainer? components = null;

    /// <summary>
    /// Win32 POINT layout, two 32-bit integers, passed by reference to UpdateLayeredWindow for the
    /// window position and the source origin.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Win32 SIZE layout giving the width and height of the layered bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SIZE
    {
        public int CX;
        public int CY;

        public SIZE(int cx, int cy)
        {
            CX = cx;
            CY = cy;
        }
    }

    /// <summary>
    /// Win32 BLENDFUNCTION; its four bytes must stay in this order to match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Copies the prepared device context to the layered window at the given position and size,
    /// with the given blend; RenderLayeredWindow is its only caller.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr hwnd,
        IntPtr hdcDst,
        ref POINT pptDst,
        ref SIZE psize,
        IntPtr hdcSrc,
        ref POINT pptSrc,
        int crKey,
        ref BLENDFUNCTION pblend,
        int dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// The order of setup matters: ship frames must load before positioning or hit-testing, cannon
    /// images before the overlay that takes them, and the menu form before the ship is placed
    /// beside it and before the context menu reads its visibility.
    /// </summary>
    public DesktopOverlayForm(Screen screen)
    {
        targetScreen = screen;
        InitializeComponent();

        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        // Double buffering is off because WinForms paints nothing here; each frame is built in a
        // bitmap and pushed to the layered window.
        DoubleBuffered = false;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(500, 500);
        // Provisional placement of the 500x500 window around the starting x and y; the first
        // render replaces it through SetBounds.
        Location = new Point(
            targetScreen.Bounds.Left + (int)x - Width / 2,
            targetScreen.Bounds.Top + (int)y - Height / 2);

        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;

        // LoadShipFrames and LoadCannonAssets throw when their images are missing, so construction
        // fails before the timer starts.
        LoadShipFrames();
        LoadAnchorFrames();
        LoadCannonAssets();
        CreateCannonOverlay();
        CreateMenuForm();
        PositionShipBesideMenu();
       

        CreateShipContextMenu();

        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseUp += OnMouseUp;

        // A 16 ms interval gives about 62 ticks per second when the timer keeps up; all per-tick
        // speeds assume this rate.
        timer.Interval = 16;
        timer.Tick += GameLoop;
        timer.Start();
        // Static event; OnFormClosed removes the handler, otherwise the static event would keep
        // this form reachable after it closes.
        DesktopInteractionState.SelectionChanged += OnDesktopInteractionSelectionChanged;
        interactionStateSubscribed = true;
    }
    /// <summary>
    /// The first frame is drawn here because UpdateLayeredWindow needs the window handle that
    /// exists once the form is shown.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        RenderLayeredWindow();
    }
    /// <summary>
    /// Stops the tick, silences both loops and empties the projectile lists, then passes the empty
    /// lists to the overlay so it draws no leftover balls before it is hidden.
    /// </summary>
    public void SuspendDesktopGameplay()
    {
        desktopGameplaySuspended = true;

        if (sailingSoundActive)
        {
            SoundManager.StopSailingLoop();
            sailingSoundActive = false;
        }

        if (tackingSoundActive)
        {
            SoundManager.StopTackingLoop();
            tackingSoundActive = false;
        }

        timer.Stop();
        // Cleared here and then set from the live key in ResumeDesktopGameplay, so a Space still
        // held at resume cannot fire a volley.
        spaceWasDown = false;
        activeCannonballs.Clear();
        activeMissEffects.Clear();
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, null);
        cannonOverlayForm?.Hide();
    }

    /// <summary>
    /// Restores ticking and the overlay; the render at the end redraws the ship at once instead of
    /// waiting for the first tick.
    /// </summary>
    public void ResumeDesktopGameplay()
    {
        desktopGameplaySuspended = false;
        spaceWasDown = Keyboard.IsKeyDown(Keys.Space);

        if (cannonOverlayForm != null && !cannonOverlayForm.IsDisposed)
        {
            cannonOverlayForm.Show();
        }

        if (!timer.Enabled)
        {
            timer.Start();
        }

        RenderLayeredWindow();
    }

    /// <summary>
    /// While locked, right-clicks on the ship only close the context menu, and About and Quit
    /// refuse to open.
    /// </summary>
    public bool IsDesktopUiLocked => desktopUiLocked;

    public void LockDesktopUi()
    {
        desktopUiLocked = true;
        shipContextMenu.Close();
    }

    public void UnlockDesktopUi()
    {
        desktopUiLocked = false;
    }
    
    /// <summary>
    /// Runs when the game gains or loses selection. On loss it cancels any drag with zero throw
    /// velocity and silences both loops; in either case it redraws the ship so the alpha matches
    /// the new state.
    /// </summary>
    private void OnDesktopInteractionSelectionChanged(bool gameSelected)
    {
        if (IsDisposed)
        {
            return;
        }

        if (!gameSelected)
        {
            draggingShip = false;
            dragVelocityX = 0f;
            dragVelocityY = 0f;

            // Prevent the last held space press from firing after losing desktop focus.
            spaceWasDown = Keyboard.IsKeyDown(Keys.Space);

            if (sailingSoundActive)
            {
                SoundManager.StopSailingLoop();
                sailingSoundActive = false;
            }

            if (tackingSoundActive)
            {
                SoundManager.StopTackingLoop();
                tackingSoundActive = false;
            }
        }

        RenderLayeredWindow();
    }

    /// <summary>
    /// Flips the menu form's visibility and keeps the context-menu label in step, so the label
    /// always names the action a click would take.
    /// </summary>
    private void ToggleMenuVisibility()
    {
        if (menuForm == null || menuForm.IsDisposed)
        {
            return;
        }

        if (menuForm.Visible)
        {
            menuForm.Hide();
            showHideMenuItem.Text = "Show Menu";
            return;
        }

        menuForm.Show();
        menuForm.BringToFront();
        showHideMenuItem.Text = "Hide Menu";
    }

    /// <summary>
    /// Opening is delegated to the menu form; nothing happens while the UI is locked or when the
    /// menu form is gone.
    /// </summary>
    private void ShowAboutForm()
    {
        if (desktopUiLocked || menuForm == null || menuForm.IsDisposed)
        {
            return;
        }

        menuForm.OpenAboutFromContextMenu();
    }

    private void ShowQuitConfirmationForm()
    {
        if (desktopUiLocked || menuForm == null || menuForm.IsDisposed)
        {
            return;
        }

        menuForm.OpenQuitFromContextMenu();
    }

    /// <summary>
    /// Acts only from Raised or Dropped; a click while the anchor is moving is ignored. Both
    /// branches play the anchor sound and start the frame animation that UpdateAnchorAnimation then
    /// drives one frame per tick.
    /// </summary>
    private void ToggleAnchor()
    {
        if (anchorFrames.Length == 0)
        {
            // Without frames no anchor state can change, so the message is the only effect.
            MessageBox.Show("Anchor animation frames were not found.");
            return;
        }

        if (anchorState == AnchorState.Raised)
        {
            SoundManager.PlayAnchor();

            anchorState = AnchorState.Dropping;
            anchorFrameIndex = 0;

            // Dropping freezes the ship at once, including any throw left over from a drag.
            velocityX = 0;
            velocityY = 0;
            dragVelocityX = 0;
            dragVelocityY = 0;

            dropAnchorItem.Text = "Lift Anchor";
        }
        else if (anchorState == AnchorState.Dropped)
        {
            SoundManager.PlayAnchor();

            anchorState = AnchorState.Lifting;
            // Lifting plays the drop frames in reverse, starting from the last one.
            anchorFrameIndex = anchorFrames.Length - 1;

            dropAnchorItem.Text = "Drop Anchor";
        }
    }

    /// <summary>
    /// Runs once the anchor has settled. It opens a treasure only when the map is open, the ship
    /// centre lies in a zone and enough battles are complete: 3 for Port Royal, 6 for Tortuga and 9
    /// for Del Fuego.
    /// </summary>
    private void CheckTreasureAnchorZone()
    {
        if (menuForm == null || menuForm.IsDisposed || !menuForm.IsMapOpen())
        {
            return;
        }

        // The ship centre alone is tested, so the hull may overlap a zone while the centre sits
        // outside it.
        PointF shipPoint = new PointF(x, y);

        // Zones are checked in order and the first one containing the point returns, even when its
        // battle count is not yet met.
        if (PortRoyalAnchorZone.Contains(shipPoint))
        {
            if (CampaignProgress.CompletedBattleCount >= 3)
            {
                menuForm.OpenUnlockedTreasureFromAnchor("Port Royal");
            }

            return;
        }

        if (TortugaAnchorZone.Contains(shipPoint))
        {
            if (CampaignProgress.CompletedBattleCount >= 6)
            {
                menuForm.OpenUnlockedTreasureFromAnchor("Tortuga");
            }

            return;
        }

        if (DelFuegoAnchorZone.Contains(shipPoint))
        {
            if (CampaignProgress.CompletedBattleCount >= 9)
            {
                menuForm.OpenUnlockedTreasureFromAnchor("Del Fuego");
            }
        }
    }

    /// <summary>
    /// Follow-mouse mode turns off keyboard steering, although GameLoop still lets arrow keys
    /// override it for that tick.
    /// </summary>
    private void EnableFollowMouse()
    {
        followMouseEnabled = true;
        useKeyboardEnabled = false;

        followMouseItem.Checked = true;
        useKeyboardItem.Checked = false;

        autoShipEnabled = false;
        autoShipItem.Checked = false;
    }

    private void EnableUseKeyboard()
    {
        useKeyboardEnabled = true;
        followMouseEnabled = false;

        useKeyboardItem.Checked = true;
        followMouseItem.Checked = false;

        autoShipEnabled = false;
        autoShipItem.Checked = false;
    }

    /// <summary>
    /// Picks a target and restarts sailing, so a ship that was paused starts moving again right
    /// away.
    /// </summary>
    private void EnableAutoShip()
    {
        autoShipEnabled = true;
        followMouseEnabled = false;
        useKeyboardEnabled = false;

        autoShipItem.Checked = true;
        followMouseItem.Checked = false;
        useKeyboardItem.Checked = false;

        PickNewAutoShipTarget();

        autoShipState = AutoShipState.Sailing;
        autoShipSailingTicks = 0;
    }

    /// <summary>
    /// Chooses a random target at least 100 px inside the screen edges and above the working area's
    /// bottom.
    /// </summary>
    private void PickNewAutoShipTarget()
    {
        // Despite the name, this holds the working area's bottom relative to the screen top. With
        // a 1080-pixel screen and a 40-pixel taskbar at the bottom it is 1040, so targets fall
        // between y 100 and 940.
        float playableTop = targetScreen.WorkingArea.Bottom - targetScreen.Bounds.Top;

        // Math.Max keeps the random span at least 1 px, so a very small screen still gives a
        // target instead of a negative range.
        autoTargetX = 100 + (float)autoShipRandom.NextDouble() * Math.Max(1, targetScreen.Bounds.Width - 200);
        autoTargetY = 100 + (float)autoShipRandom.NextDouble() * Math.Max(1, playableTop - 200);
    }

    /// <summary>
    /// Advances the anchor one frame per tick; GameLoop calls it before the movement step, so every
    /// state change takes effect on the same tick.
    /// </summary>
    private void UpdateAnchorAnimation()
    {

        if (anchorFrames.Length == 0)
        {
            return;
        }

        if (anchorState == AnchorState.Dropping)
        {
            anchorFrameIndex++;

            // The state changes on reaching the last frame, so the ship shows the final frame
            // while Dropped.
            if (anchorFrameIndex >= anchorFrames.Length - 1)
            {
                anchorFrameIndex = anchorFrames.Length - 1;
                anchorState = AnchorState.Dropped;

                // BeginInvoke queues the zone check until after the current tick, so any treasure
                // window opens outside the timer handler.
                BeginInvoke(new Action(CheckTreasureAnchorZone));
            }
        }
        else if (anchorState == AnchorState.Lifting)
        {
            // Lifting counts down to frame 0 and then returns to Raised, which is when the anchor
            // stops being drawn and the ship may move again.
            anchorFrameIndex--;

            if (anchorFrameIndex <= 0)
            {
                anchorFrameIndex = 0;
                anchorState = AnchorState.Raised;
            }
        }
    }

    /// <summary>
    /// The overlay takes both cannon images, so this must run after LoadCannonAssets.
    /// </summary>
    private void CreateCannonOverlay()
    {
        cannonOverlayForm = new CannonOverlayForm(targetScreen, cannonballImage!, cannonballShadowImage!);
        // Showing with this form as owner and then hiding creates the overlay without displaying
        // it; within this form only ResumeDesktopGameplay shows it again.
        cannonOverlayForm.Show(this);
        cannonOverlayForm.Hide();
    }
    private void CreateMenuForm()
    {
        menuForm = new DesktopMenuForm(targetScreen, this);

        // Places the menu in the screen's bottom-right corner with a 25 px inset; the ship
        // placement below depends on this position.
        int menuLeft = targetScreen.Bounds.Right - menuForm.Width - 25;
        int menuTop = targetScreen.Bounds.Bottom - menuForm.Height - 25;

        menuForm.Location = new Point(menuLeft, menuTop);
        menuForm.Show();
    }

    /// <summary>
    /// Sets the ship's start point beside the menu form; it does nothing when the menu or the
    /// frames are missing.
    /// </summary>
    private void PositionShipBesideMenu()
    {
        if (menuForm == null || menuForm.IsDisposed || shipFrames.Length == 0)
        {
            return;
        }

        // Uses the frame for the current heading so the gap is measured from the hull as it is
        // drawn.
        Image shipImage = shipFrames[GetFrameIndexForHeading(heading)];
        SizeF scaledShip = GetScaledShipSize(shipImage);

        float menuLeft = menuForm.Left - targetScreen.Bounds.Left;

        float menuCenterY = (menuForm.Top - targetScreen.Bounds.Top) + (menuForm.Height / 2f);

        // The ship centre sits half a scaled width plus a 35 px gap left of the menu's left edge,
        // vertically centred on the menu.
        x = menuLeft - InitialShipMenuGap - (scaledShip.Width / 2f);
        y = menuCenterY;

        // Clamps the start point onto the screen; the bounce velocities this may set are zeroed
        // just after.
        ApplyScreenBounce();

        velocityX = 0;
        velocityY = 0;
    }

  
    /// <summary>
    /// Rebuilds the whole menu from scratch on each call, so labels and check marks reflect the
    /// current menu visibility and steering mode.
    /// </summary>
    private void CreateShipContextMenu()
    {
        // The label names the action a click performs, which is the opposite of the menu's current
        // visibility.
        string showHideText = menuForm != null && !menuForm.IsDisposed && menuForm.Visible
            ? "Hide Menu"
            : "Show Menu";

        showHideMenuItem = new ToolStripMenuItem(showHideText);
        showHideMenuItem.Click += (_, _) => ToggleMenuVisibility();

        autoShipItem = new ToolStripMenuItem("Auto Ship")
        {
            Checked = autoShipEnabled
        };
        autoShipItem.Click += (_, _) => EnableAutoShip();

        var battleModeItem = new ToolStripMenuItem("Battle Mode");
        battleModeItem.Click += (_, _) =>
        {
            if (menuForm == null || menuForm.IsDisposed)
            {
                return;
            }

            menuForm.OpenBattleModeFromContextMenu();
        };

        var treasureMapItem = new ToolStripMenuItem("Treasure Map");
        treasureMapItem.Click += (_, _) => menuForm?.EnterMapModeFromContextMenu();

        dropAnchorItem = new ToolStripMenuItem("Drop Anchor");
        dropAnchorItem.Click += (_, _) => ToggleAnchor();

        followMouseItem = new ToolStripMenuItem("Follow Mouse")
        {
            Checked = followMouseEnabled
        };

        followMouseItem.Click += (_, _) => EnableFollowMouse();

        useKeyboardItem = new ToolStripMenuItem("Use Keyboard")
        {
            Checked = useKeyboardEnabled
        };

        useKeyboardItem.Click += (_, _) => EnableUseKeyboard();

        var aboutItem = new ToolStripMenuItem("About");
        aboutItem.Click += (_, _) =>
        {
            ShowAboutForm();
        };

        var onlineItem = new ToolStripMenuItem("Pirates Online");
        onlineItem.Click += (_, _) =>
        {
            Process.Start(DesktopMenuForm.ForSystemOpener(new ProcessStartInfo
            {
                FileName = "https://tlopo.com",
                UseShellExecute = true
            }));
        };

        var exitItem = new ToolStripMenuItem("Exit Desktop Galleon");

        exitItem.Click += (_, _) =>
        {
            ShowQuitConfirmationForm();
        };

        // Items are cleared first because both this method and RefreshShipContextMenu reuse the
        // same ContextMenuStrip.
        shipContextMenu.Items.Clear();
        // While the map is open, Battle Mode and Treasure Map are left out and the exit entry
        // becomes Exit Map.
        bool mapOpen = menuForm != null && menuForm.IsMapOpen();

        shipContextMenu.Items.Add(showHideMenuItem);
        shipContextMenu.Items.Add(new ToolStripSeparator());
        shipContextMenu.Items.Add(autoShipItem);
        if (!mapOpen)
        {
            shipContextMenu.Items.Add(battleModeItem);
            shipContextMenu.Items.Add(treasureMapItem);
        }

        shipContextMenu.Items.Add(dropAnchorItem);
        shipContextMenu.Items.Add(new ToolStripSeparator());
        shipContextMenu.Items.Add(followMouseItem);
        shipContextMenu.Items.Add(useKeyboardItem);
        shipContextMenu.Items.Add(new ToolStripSeparator());
        shipContextMenu.Items.Add(aboutItem);
        shipContextMenu.Items.Add(onlineItem);

        if (mapOpen)
        {
            var exitMapItem = new ToolStripMenuItem("Exit Map");
            exitMapItem.Click += (_, _) => menuForm?.ExitMapMode();
            shipContextMenu.Items.Add(exitMapItem);
        }
        else
        {
            shipContextMenu.Items.Add(exitItem);
        }
    }
    /// <summary>
    /// With the anchor down the menu shrinks to the lift entry plus the passive items; any other
    /// state rebuilds the full menu.
    /// </summary>
    private void RefreshShipContextMenu()
    {
        shipContextMenu.Items.Clear();

        if (anchorState == AnchorState.Dropped)
        {
            // Anchor is down: only offer lifting it plus the passive entries.
            shipContextMenu.Items.Add(dropAnchorItem);
            shipContextMenu.Items.Add(new ToolStripSeparator());
            shipContextMenu.Items.Add(new ToolStripMenuItem("About", null, (_, _) => ShowAboutForm()));
            shipContextMenu.Items.Add(new ToolStripMenuItem("Pirates Online", null, (_, _) =>
            {
                System.Diagnostics.Process.Start(DesktopMenuForm.ForSystemOpener(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://tlopo.com",
                    UseShellExecute = true
                }));
            }));
            return;
        }

        // Default: full menu (rebuild so Battle Mode, etc. stay in sync).
        CreateShipContextMenu();
    }
    /// <summary>
    /// Frames are sorted by path so the file-name order defines the heading order that
    /// GetFrameIndexForHeading relies on, at 4 degrees per frame.
    /// </summary>
    private void LoadShipFrames()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "Ships", "GALLEON");

        shipFrames = Directory
            .GetFiles(folder, "*.png")
            .OrderBy(f => f)
            .Select(Image.FromFile)
            .ToArray();

        // Rendering, hit-testing and bounce all need at least one frame, so an empty folder stops
        // construction here.
        if (shipFrames.Length == 0)
        {
            throw new Exception("No galleon ship frames found.");
        }
    }
    /// <summary>
    /// A missing Anchor folder is not an error: the frames stay empty and the anchor feature is
    /// disabled.
    /// </summary>
    private void LoadAnchorFrames()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "Effects", "Anchor");

        if (!Directory.Exists(folder))
        {
            return;
        }

        anchorFrames = Directory
            .GetFiles(folder, "*.png")
            .OrderBy(f => f)
            .Select(Image.FromFile)
            .ToArray();
    }
    /// <summary>
    /// Both cannonball images are required; a missing file throws with its path before the overlay
    /// form is created.
    /// </summary>
    private void LoadCannonAssets()
    {
        var effectsFolder = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Effects");

        var cannonballPath = Path.Combine(effectsFolder, "CANNONBALL.PNG");
        var cannonballShadowPath = Path.Combine(effectsFolder, "CBALL.PNG");

        if (!File.Exists(cannonballPath))
        {
            throw new FileNotFoundException("Cannonball image was not found.", cannonballPath);
        }

        if (!File.Exists(cannonballShadowPath))
        {
            throw new FileNotFoundException("Cannonball shadow image was not found.", cannonballShadowPath);
        }

        cannonballImage = Image.FromFile(cannonballPath);
        cannonballShadowImage = Image.FromFile(cannonballShadowPath);
    }

    /// <summary>
    /// One simulation step. While the game is unselected only projectiles and the idle animation
    /// advance. Otherwise it handles firing, the anchor, steering for the active mode, movement
    /// with bounce and friction, sounds and idle counting, then projectiles and the render.
    /// </summary>
    private void GameLoop(object? sender, EventArgs e)
    {
        if (desktopGameplaySuspended)
        {
            return;
        }
         
        // While another window holds the selection the ship neither moves nor fires, but keeps
        // bobbing because idleTicks keeps growing, and cannonballs already in flight land
        // normally.
        if (!DesktopInteractionState.GameSelected)
        {
            // Tracking Space here means a press made while unselected cannot fire on the first
            // selected tick.
            spaceWasDown = Keyboard.IsKeyDown(Keys.Space);
            idleTicks++;
            UpdateCannonballs();
            UpdateMissEffects();
            RenderLayeredWindow();
            return;
        }

        // Saved before any steering so UpdateTackingSound can tell whether the heading moved
        // during this tick.
        float previousHeading = heading;

        // True when any arrow key is held in keyboard mode; it lifts a dropped anchor, suspends
        // follow-mouse steering and resets the idle count.
        bool activelyTurningKeyboard =
            useKeyboardEnabled &&
            (
                Keyboard.IsKeyDown(Keys.Left) ||
                Keyboard.IsKeyDown(Keys.Right) ||
                Keyboard.IsKeyDown(Keys.Up) ||
                Keyboard.IsKeyDown(Keys.Down)
            );

        // Taken before UpdateAnchorAnimation runs, so on the tick the lift ends the ship is still
        // held in place.
        bool anchorActive =
            anchorState == AnchorState.Dropping ||
            anchorState == AnchorState.Dropped ||
            anchorState == AnchorState.Lifting;

        bool spaceDown = Keyboard.IsKeyDown(Keys.Space);

        // A volley fires on the Space press edge only when no cannonballs are in flight, so one
        // volley must land before the next.
        if (!desktopGameplaySuspended && spaceDown && !spaceWasDown && activeCannonballs.Count == 0)
        {
            // Set here because the else branch, which copies the live key state, is skipped on the
            // firing tick.
            spaceWasDown = true;

            bool leftDown = useKeyboardEnabled && Keyboard.IsKeyDown(Keys.Left);
            bool rightDown = useKeyboardEnabled && Keyboard.IsKeyDown(Keys.Right);

            float fireSide;

            if (rightDown && !leftDown)
            {
                fireSide = 1f;
            }
            else if (leftDown && !rightDown)
            {
                fireSide = -1f;
            }
            else
            {
                // With neither or both turn keys held, the side is chosen from the heading. At
                // heading 0, starboardX is 0, so side 1 fires right; at heading 180, starboardX is
                // -1, so side -1 again fires right. The volley therefore goes toward the screen's
                // right, or down when the ship points straight right.
                float headingRadians =
                    (heading - 90f) * (MathF.PI / 180f);

                float starboardX =
                    -MathF.Sin(headingRadians);

                fireSide =
                    starboardX >= 0f
                        ? 1f
                        : -1f;
            }

            // Left arrow gives side -1 (port) and right arrow side 1 (starboard), as
            // FirePlayerCannons scales the starboard vector by this sign.
            FirePlayerCannons(fireSide);
        }
        else
        {
            spaceWasDown = spaceDown;
        }

        UpdateAnchorAnimation();

        // Steering with the arrow keys while anchored starts the lift automatically, the same as
        // choosing Lift Anchor.
        if (anchorState == AnchorState.Dropped && activelyTurningKeyboard)
        {
            SoundManager.PlayAnchor();
            anchorState = AnchorState.Lifting;
            anchorFrameIndex = anchorFrames.Length - 1;
            dropAnchorItem.Text = "Drop Anchor";
        }

        // Movement runs only when the ship is neither dragged nor anchored; during a drag the
        // mouse handlers set x and y directly.
        if (!draggingShip && !anchorActive)
        {
            if (autoShipEnabled)
            {
                float dxAutoTarget = autoTargetX - x;
                float dyAutoTarget = autoTargetY - y;
                // Distance from the ship centre to the auto target, used both to decide the switch
                // to Pausing and to steer.
                float distanceToAutoTarget =  MathF.Sqrt(dxAutoTarget * dxAutoTarget + dyAutoTarget * dyAutoTarget);

                if (autoShipState == AutoShipState.Sailing)
                {
                    autoShipSailingTicks++;

                    // After 120 ticks, about two seconds, without arriving, the target is replaced
                    // so the ship cannot circle one point for long.
                    if (autoShipSailingTicks > 120)
                    {
                        PickNewAutoShipTarget();
                        autoShipSailingTicks = 0;
                    }

                    // Arrival starts a pause of 45 to 99 ticks and sets a drift heading within 25
                    // degrees either side, since Next's upper bound 26 is excluded.
                    if (distanceToAutoTarget < AutoShipStopDistance)
                    {
                        autoShipSailingTicks = 0;
                        autoShipState = AutoShipState.Pausing;
                        autoShipPauseTicks = autoShipRandom.Next(45, 100);
                        autoIdleTurnTarget = heading + autoShipRandom.Next(-25, 26);

                        velocityX *= 0.92f;
                        velocityY *= 0.92f;
                    }
                    else
                    {
                        // atan2 gives the screen angle with 0 pointing right; adding 90 converts
                        // it to this heading scheme, where 0 points up. A target straight below
                        // gives 90 + 90 = 180.
                        float autoDesiredHeading = NormalizeAngle((float)(Math.Atan2(dyAutoTarget, dxAutoTarget) * 180.0 / Math.PI) + 90f);

                        float autoHeadingDifference = NormalizeAngle(autoDesiredHeading - heading);

                        // Maps the 0 to 360 difference into -180 to 180 so the ship turns the
                        // short way: a difference of 350 becomes -10.
                        if (autoHeadingDifference > 180f)
                        {
                            autoHeadingDifference -= 360f;
                        }

                        // Turning is limited to 1.85 degrees per tick in either direction.
                        if (autoHeadingDifference > AutoShipTurnSpeed)
                        {
                            autoHeadingDifference = AutoShipTurnSpeed;
                        }

                        if (autoHeadingDifference < -AutoShipTurnSpeed)
                        {
                            autoHeadingDifference = -AutoShipTurnSpeed;
                        }

                        heading = NormalizeAngle(heading + autoHeadingDifference);

                        double autoHeadingRadians = (heading - 90f) * Math.PI / 180.0;

                        // Thrust is 0.65 of Acceleration, about 0.49 px per tick squared, along
                        // the new heading.
                        velocityX += (float)Math.Cos(autoHeadingRadians) * Acceleration * 0.65f;
                        velocityY += (float)Math.Sin(autoHeadingRadians) * Acceleration * 0.65f;
                    }
                }
                else if (autoShipState == AutoShipState.Pausing)
                {
                    autoShipPauseTicks--;

                    // While paused the ship turns toward the drift heading at no more than 0.8
                    // degrees per tick and slows by an extra 1.5 percent per tick on top of
                    // Friction.
                    float autoPauseHeadingDifference = NormalizeAngle(autoIdleTurnTarget - heading);

                    if (autoPauseHeadingDifference > 180f)
                    {
                        autoPauseHeadingDifference -= 360f;
                    }

                    autoPauseHeadingDifference = Math.Clamp(
                        autoPauseHeadingDifference,
                        -0.8f,
                        0.8f);

                    heading = NormalizeAngle(heading + autoPauseHeadingDifference);

                    velocityX *= 0.985f;
                    velocityY *= 0.985f;

                    // When the pause ends a new target is chosen, and the sailing counter stays at
                    // the 0 it was given on arrival.
                    if (autoShipPauseTicks <= 0)
                    {
                        PickNewAutoShipTarget();
                        autoShipState = AutoShipState.Sailing;
                    }
                }
            }
            else if (followMouseEnabled && !activelyTurningKeyboard)
            {
                // Follow mode, which an arrow key held in keyboard mode overrides for that tick.
                // Cursor.Position is in virtual-desktop coordinates, so the screen origin is
                // subtracted to reach the ship's space.
                var mousePoint = Cursor.Position;

                float localTargetX = mousePoint.X - targetScreen.Bounds.Left;
                float localTargetY = mousePoint.Y - targetScreen.Bounds.Top;

                float followDx = localTargetX - x;
                float followDy = localTargetY - y;
                float followDist = MathF.Sqrt(followDx * followDx + followDy * followDy);

                // Pulls the target 55 px back toward the ship; the guard prevents division by zero
                // when the cursor sits on the ship centre.
                if (followDist > 0.001f)
                {
                    localTargetX -= (followDx / followDist) * FollowMouseTargetOffset;
                    localTargetY -= (followDy / followDist) * FollowMouseTargetOffset;
                }

                float dx = localTargetX - x;
                float dy = localTargetY - y;

                float distance = MathF.Sqrt(dx * dx + dy * dy);

                // Far case: with the cursor 400 px away, the offset target is 345 px away, so the
                // ship turns and thrusts at full distance weight because 345 / 300 exceeds 1.
                if (distance > FollowMouseStopDistance)
                {
                    float desiredHeading =
                        NormalizeAngle(
                            (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI) + 90f);

                    float headingDifference =
                        NormalizeAngle(desiredHeading - heading);

                    // Wraps into -180 to 180 before the clamp, so the ship turns the short way
                    // round.
                    if (headingDifference > 180f)
                    {
                        headingDifference -= 360f;
                    }

                    // The error is taken before the turn is clamped, so it is the whole angle
                    // off course.
                    float headingError =
                        MathF.Abs(headingDifference);

                    if (headingDifference > FollowMouseTurnSpeed)
                    {
                        headingDifference = FollowMouseTurnSpeed;
                    }

                    if (headingDifference < -FollowMouseTurnSpeed)
                    {
                        headingDifference = -FollowMouseTurnSpeed;
                    }

                    heading = NormalizeAngle(heading + headingDifference);

                    double headingRadians =
                        (heading - 90f) * Math.PI / 180.0;

                    // Thrust fades while the bow points away from the target: a 30 degree error
                    // gives 1 - 30/75 = 0.6, and any error of 66 degrees or more hits the 0.12
                    // floor.
                    float turnAccelerationMultiplier =
                        Math.Clamp(
                            1f - (headingError / 75f),
                            0.12f,
                            1f);

                    // Thrust also fades within 300 px of the target: at 150 px it is halved.
                    float distanceAccelerationMultiplier =
                        MathF.Min(1f, distance / 300f);

                    float forwardAcceleration =
                        Acceleration *
                        distanceAccelerationMultiplier *
                        turnAccelerationMultiplier;

                    velocityX +=
                        (float)Math.Cos(headingRadians) *
                        forwardAcceleration;

                    velocityY +=
                        (float)Math.Sin(headingRadians) *
                        forwardAcceleration;

                    // Extra drag close to the target: ×0.98 within 200 px and ×0.955 within 110
                    // px, both on top of the normal friction, so the ship eases in.
                    if (distance < 200f)
                    {
                        float targetDrag =
                            distance < 110f ? 0.955f : Friction;

                        velocityX *= targetDrag;
                        velocityY *= targetDrag;
                    }
                }
                else
                {
                    // Near case: the ship only turns, aiming at the cursor itself rather than the
                    // offset point, so it ends up facing the pointer.
                    float desiredHeading =
                        NormalizeAngle(
                            (float)(Math.Atan2(followDy, followDx) * 180.0 / Math.PI) + 90f);

                    float headingDifference =
                        NormalizeAngle(desiredHeading - heading);

                    if (headingDifference > 180f)
                    {
                        headingDifference -= 360f;
                    }

                    if (headingDifference > FollowMouseTurnSpeed)
                    {
                        headingDifference = FollowMouseTurnSpeed;
                    }

                    if (headingDifference < -FollowMouseTurnSpeed)
                    {
                        headingDifference = -FollowMouseTurnSpeed;
                    }

                    float followSpeed =
                        MathF.Sqrt(
                            velocityX * velocityX +
                            velocityY * velocityY);

                    // The turn response grows with speed, from 0.45 of the clamped step at rest to
                    // 0.85 at MaxSpeed, so a stopped ship swings more slowly.
                    float headingResponse =
                        MathF.Min(
                            0.85f,
                            0.45f + (followSpeed / MaxSpeed) * 0.40f);

                    heading =
                        NormalizeAngle(
                            heading +
                            headingDifference * headingResponse);

                    // Light extra damping lets the ship come to rest inside the stop radius.
                    velocityX *= 0.993f;
                    velocityY *= 0.993f;
                }
            }
            else if (useKeyboardEnabled)
            {
                // Holding both arrows cancels out, leaving the heading unchanged.
                if (Keyboard.IsKeyDown(Keys.Left))
                {
                    heading -= TurnSpeed;
                }

                if (Keyboard.IsKeyDown(Keys.Right))
                {
                    heading += TurnSpeed;
                }

                heading = NormalizeAngle(heading);

                // Forward vector for the heading: heading 0 gives (0, -1), pointing up the screen.
                double headingRadians = (heading - 90) * Math.PI / 180.0;
                float forwardX = (float)Math.Cos(headingRadians);
                float forwardY = (float)Math.Sin(headingRadians);

                if (Keyboard.IsKeyDown(Keys.Up))
                {
                    velocityX += forwardX * Acceleration;
                    velocityY += forwardY * Acceleration;
                }

                if (Keyboard.IsKeyDown(Keys.Down))
                {
                    // Reverse thrust is 30 percent of forward, about 0.23 px per tick squared.
                    velocityX -= forwardX * Acceleration * 0.3f;
                    velocityY -= forwardY * Acceleration * 0.3f;
                }
            }

            // The cap applies before the move, so the step never exceeds 9.5 px; after friction a
            // ship held at full thrust shows about 9.31 px per tick.
            ClampVelocity();

            x += velocityX;
            y += velocityY;

            // Bouncing after the move keeps the ship on screen before friction scales the bounce
            // velocity.
            ApplyScreenBounce();

            velocityX *= Friction;
            velocityY *= Friction;
        }
        else if (anchorActive)
        {
            // Any drift is cancelled while the anchor is moving or down.
            velocityX = 0;
            velocityY = 0;
        }


        // This speed, measured after friction, drives both the sailing sound and the idle check.
        float currentSpeed =
    MathF.Sqrt((velocityX * velocityX) + (velocityY * velocityY));

        UpdateSailingSound(currentSpeed);
        UpdateTackingSound(previousHeading);

        // The ship counts as idle only when undragged, not steered by arrow keys and slower than
        // 0.08 px per tick; anything else restarts the bob and rock.
        if (!draggingShip &&
            !activelyTurningKeyboard &&
            currentSpeed < IdleSpeedThreshold)
        {
            idleTicks++;
        }
        else
        {
            idleTicks = 0;
        }

        // Advance projectiles on the same logic tick as the ship, immediately
        // before rendering. This keeps cannonballs and ship movement visually together.
        UpdateCannonballs();
        UpdateMissEffects();

        RenderLayeredWindow();
    }

    /// <summary>
    /// Starts the sailing loop when the ship moves at 0.12 px per tick or more with the anchor up
    /// and no drag, and stops it otherwise; the active flag prevents repeated start and stop calls.
    /// </summary>
    private void UpdateSailingSound(float currentSpeed)
    {
        bool shouldSailingSoundPlay = desktopGameplaySuspended ? false
            : (anchorState == AnchorState.Raised &&
            !draggingShip &&
            currentSpeed >= 0.12f);

        if (shouldSailingSoundPlay)
        {
            // The loop starts only when SoundManager reports sound enabled; stopping does not
            // check that flag.
            if (!sailingSoundActive && SoundManager.SoundEnabled)
            {
                SoundManager.StartSailingLoop();
                sailingSoundActive = true;
            }
        }
        else
        {
            if (sailingSoundActive)
            {
                SoundManager.StopSailingLoop();
                sailingSoundActive = false;
            }
        }
    }

    /// <summary>
    /// Plays the tacking loop on any tick where the heading changed, with the anchor up and no
    /// drag; the idle rock alters only the drawn heading, so it never triggers this.
    /// </summary>
    private void UpdateTackingSound(float previousHeading)
    {
        // Wraps the change across 0 and 360: going from 359 to 1 gives 2, and from 1 to 359 gives
        // 358, then -2.
        float headingChange = NormalizeAngle(heading - previousHeading);

        if (headingChange > 180f)
        {
            headingChange -= 360f;
        }

        // A threshold of 0.01 degrees ignores float noise, so a ship holding its course stays
        // silent.
        bool headingIsChanging = MathF.Abs(headingChange) > 0.01f;

        bool shouldTackingSoundPlay = desktopGameplaySuspended ? false
            : (anchorState == AnchorState.Raised
            && !draggingShip
            && headingIsChanging);

        if (shouldTackingSoundPlay)
        {
            if (!tackingSoundActive && SoundManager.SoundEnabled)
            {
                SoundManager.StartTackingLoop();
                tackingSoundActive = true;
            }
        }
        else
        {
            if (tackingSoundActive)
            {
                SoundManager.StopTackingLoop();

                tackingSoundActive = false;
            }
        }
    }

    /// <summary>
    /// Right-click on the ship opens the context menu, and left-click on the ship selects the game
    /// and starts a drag; left-clicks elsewhere do nothing here.
    /// </summary>
    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        // With the desktop UI locked, right-clicks only close the menu, unless the treasure map is
        // open. The right button is tested as a flag: Mono also reports a left button whose
        // release it missed because a popup closed on the press.
        if (e.Button.HasFlag(MouseButtons.Right) && desktopUiLocked && !(menuForm?.IsMapOpen() ?? false))
        {
            shipContextMenu.Close();
            return;
        }
        // Clicks outside the ship usually never arrive, because WndProc marks those pixels
        // transparent to hit-testing.
        if (e.Button.HasFlag(MouseButtons.Right) && IsPointOnShip(e.Location))
        {
            showHideMenuItem.Text = menuForm != null && !menuForm.IsDisposed && menuForm.Visible
                ? "Hide Menu"
                : "Show Menu";

            // No menu appears while the anchor is animating, so the anchor item cannot be clicked
            // mid-animation.
            if (anchorState == AnchorState.Dropping || anchorState == AnchorState.Lifting)
            {
                return;
            }

            // The refresh runs before Show, so the items match the anchor and map state at the
            // moment of the click.
            RefreshShipContextMenu();
            shipContextMenu.Show(this, e.Location);
            return;
        }

        // Compared for equality, so a press reporting any other button along with left starts no
        // drag.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // The drag offset is kept in screen-local pixels between the cursor and the ship centre,
        // so the ship does not jump to put its centre under the pointer.
        if (IsPointOnShip(e.Location))
        {
            DesktopInteractionState.SelectGame();
            draggingShip = true;
            idleTicks = 0;

            Point mouse = PointToScreen(e.Location);

            dragOffset = new Point(
                mouse.X - targetScreen.Bounds.Left - (int)x,
                mouse.Y - targetScreen.Bounds.Top - (int)y
            );

            lastMousePoint = mouse;

            dragVelocityX = 0;
            dragVelocityY = 0;
        }
    }

    /// <summary>
    /// Moves the ship with the cursor and records the last movement as the throw velocity.
    /// </summary>
    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (!draggingShip)
        {
            return;
        }

        Point currentMouse = PointToScreen(e.Location);
        // The last point is kept in screen coordinates, because the window moves with the ship
        // between moves.
        Point previousMouse = lastMousePoint;

        // The velocity is the delta between two move events, so the throw reflects only the final
        // movement before release.
        dragVelocityX = currentMouse.X - previousMouse.X;
        dragVelocityY = currentMouse.Y - previousMouse.Y;

        // Subtracting the stored offset keeps the grabbed point of the hull under the cursor.
        x = currentMouse.X - targetScreen.Bounds.Left - dragOffset.X;
        y = currentMouse.Y - targetScreen.Bounds.Top - dragOffset.Y;

        // Keeps a dragged ship inside the same limits as a sailing one; the velocities this sets
        // are replaced on release.
        ApplyScreenBounce();

        lastMousePoint = currentMouse;
    }

    /// <summary>
    /// Ends a left-button drag and throws the ship: a final 30 px movement gives 13.5 px per tick,
    /// which the clamp cuts to 9.5.
    /// </summary>
    private void OnMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (!draggingShip)
        {
            return;
        }

        draggingShip = false;

        // Release velocity follows the last mouse movement, so the ship is thrown the way it was
        // moved, scaled to 45 percent and capped at MaxSpeed.
        velocityX = dragVelocityX * DragReleaseMultiplier;
        velocityY = dragVelocityY * DragReleaseMultiplier;

        ClampVelocity();
    }

    /// <summary>
    /// Tests a client point against the ship's drawn rectangle, using the same frame, scale and bob
    /// as the render, so the clickable area follows the visible hull; transparent corners of the
    /// frame still count.
    /// </summary>
    private bool IsPointOnShip(Point point)
    {
        if (shipFrames.Length == 0)
        {
            return false;
        }

        Image shipImage = shipFrames[GetFrameIndexForHeading(GetVisualHeading())];
        SizeF scaledShip = GetScaledShipSize(shipImage);

        // The bob shifts the rectangle down or up by as much as 10 px, matching the drawn
        // position.
        float bobOffset = GetIdleBobOffset();

        RectangleF shipBounds = new RectangleF(
            Width / 2f - scaledShip.Width / 2f,
            Height / 2f - scaledShip.Height / 2f + bobOffset,
            scaledShip.Width,
            scaledShip.Height);

        return shipBounds.Contains(point);
    }
    /// <summary>
    /// Scales the velocity vector down to MaxSpeed while keeping its direction; slower velocities
    /// are left as they are.
    /// </summary>
    private void ClampVelocity()
    {
        float speed = MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);

        if (speed > MaxSpeed)
        {
            velocityX = (velocityX / speed) * MaxSpeed;
            velocityY = (velocityY / speed) * MaxSpeed;
        }
    }



    /// <summary>
    /// Clamps the ship centre inside the screen and, on each axis it crosses, sets the velocity to
    /// BounceImpulse pointing back inward.
    /// </summary>
    private void ApplyScreenBounce()
    {
        if (shipFrames.Length == 0)
        {
            return;
        }

        Image shipImage = shipFrames[GetFrameIndexForHeading(GetVisualHeading())];
        SizeF scaledShip = GetScaledShipSize(shipImage);

        // A frame 40 px wide scales to 120, whose quarter is 30, so the margin stays at the 45 px
        // minimum.
        float horizontalMargin = Math.Max(VisibleMargin, scaledShip.Width * 0.25f);
        float verticalMargin = Math.Max(VisibleMargin, scaledShip.Height * 0.25f);

        float left = horizontalMargin;
        float right = targetScreen.Bounds.Width - horizontalMargin;

        // The top limit sits 5 percent of the ship height above the screen edge, letting the sails
        // reach just off the top.
        float sailTopLimit = -scaledShip.Height * 0.05f;
        float playableBottom =
            targetScreen.WorkingArea.Bottom - targetScreen.Bounds.Top;

        // The bottom is measured from the working area, so the ship stays above a bottom taskbar
        // with a quarter of its hull still showing.
        float bottom =
            playableBottom - (scaledShip.Height * 0.25f);

        // Each axis is checked on its own, so hitting a corner bounces both components.
        if (x < left)
        {
            x = left;
            velocityX = BounceImpulse;
        }

        if (x > right)
        {
            x = right;
            velocityX = -BounceImpulse;
        }

        if (y < sailTopLimit)
        {
            y = sailTopLimit;
            velocityY = BounceImpulse;
        }

        if (y > bottom)
        {
            y = bottom;
            velocityY = -BounceImpulse;
        }
    }

    /// <summary>
    /// Returns the heading to draw, which is the real heading plus a small idle rock. Each call
    /// advances the rock state, so its pace follows how often callers run it per tick;
    /// RenderLayeredWindow calls it twice while the anchor is drawn.
    /// </summary>
    private float GetVisualHeading()
    {
        // While the ship is not idle the rock state is reset, so every idle spell starts at zero
        // and waits 90 calls before the first rock.
        if (idleTicks < IdleDelayTicks)
        {
            idleRockOffset = 0f;
            idleRockTarget = 0f;
            idleRockWaitTicks = 90;
            return heading;
        }

        // The wait counts down on every call, even while a rock is under way.
        idleRockWaitTicks--;

        // When the ship does not have a rocking target, pick a new small rock.
        if (idleRockWaitTicks <= 0 &&
        Math.Abs(idleRockTarget) < 0.1f)
        {
            // Randomly pick left or right rock.
            float direction = idleRandom.Next(0, 2) == 0 ? -1f : 1f;

            // Between about 1.8 and 3.4 degrees.
            float angle = 1.8f + ((float)idleRandom.NextDouble() * 1.6f);

            idleRockTarget = direction * angle;

            // Important: do not shorten this too much.
            // This prevents repeated rocking back and forth.
            idleRockWaitTicks = idleRandom.Next(120, 240);
        }

        // Slower ease makes the rock smoother.
        idleRockOffset += (idleRockTarget - idleRockOffset) * 0.035f;

        // Once it reaches the target, move back to zero naturally.
        if (Math.Abs(idleRockOffset - idleRockTarget) < 0.25f &&
            Math.Abs(idleRockTarget) > 0.1f)
        {
            // From here the offset eases back toward zero by the same 3.5 percent per call; a 3
            // degree rock reaches within 0.25 of its target and then returns.
            idleRockTarget = 0f;
        }

        // The rock changes only the drawn frame and the anchor's height, never the heading used
        // for steering and firing.
        return NormalizeAngle(heading + idleRockOffset);
    }

    /// <summary>
    /// Vertical bob in pixels while idle: a sine wave of 10 px amplitude with a period of about 84
    /// ticks, starting from 0 when idleness begins.
    /// </summary>
    private float GetIdleBobOffset()
    {
        if (idleTicks < IdleDelayTicks)
        {
            return 0f;
        }

        float timeSinceIdleStarted = idleTicks - IdleDelayTicks;

        // At 20 ticks past the delay the offset is sin(1.5) × 10, about 9.97 px.
        return MathF.Sin(timeSinceIdleStarted * IdleBobSpeed) * IdleBobPixels;
    }

    /// <summary>
    /// Brings any angle into 0 up to, but not including, 360; C#'s % keeps the sign, so -5 becomes
    /// 355 and 725 becomes 5.
    /// </summary>
    private float NormalizeAngle(float value)
    {
        value %= 360;

        if (value < 0)
        {
            value += 360;
        }

        return value;
    }

    /// <summary>
    /// Presents the ship with a true AlphaFormat.Alpha image through UpdateLayeredWindow and a native 32-bit HBITMAP.
    /// WinForms' per-pixel transparency key would otherwise fight the DWM compositor and can flicker against the wallpaper.
    /// </summary>
    private void RenderLayeredWindow()
    {
        // Builds a transparent canvas around the current ship frame, draws the anchor and then the
        // recoloured ship, and pushes the result to the layered window centred on x and y.
        if (shipFrames.Length == 0)
        {
            return;
        }
         

        // The frame index comes from the visual heading, so the idle rock can switch frames when
        // it crosses a 4 degree boundary.
        Image currentShip = shipFrames[GetFrameIndexForHeading(GetVisualHeading())];
        SizeF scaledShip = GetScaledShipSize(currentShip);

        // The canvas is the scaled ship plus 120 px of padding on every side, and its size also
        // becomes the window size.
        int canvasWidth = (int)scaledShip.Width + OverlayPadding * 2;
        int canvasHeight = (int)scaledShip.Height + OverlayPadding * 2;

        using var gameBitmap = new Bitmap(
            canvasWidth,
            canvasHeight,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using (Graphics g = Graphics.FromImage(gameBitmap))
        {
            // Clearing to transparent leaves every pixel outside the drawn images fully
            // see-through in the layered window.
            g.Clear(Color.Transparent);

            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // Get the ship frame and recolor it
            using Bitmap recoloredShip = ShipImageHelper.RecolorGreenSails(
                currentShip);

            // The recoloured copy is created and disposed within each frame, so no frame keeps it.
            Image shipToDraw = recoloredShip;



            float bobOffset = GetIdleBobOffset();
            // Calculate coordinates ONCE, outside the if/else blocks
            float shipDrawX = (canvasWidth / 2f) - (scaledShip.Width / 2f);
            float shipDrawY = (canvasHeight / 2f) - (scaledShip.Height / 2f) + bobOffset;

            // Draw Anchor FIRST (so it stays visually underneath the ship)
            if (anchorState != AnchorState.Raised && anchorFrames.Length > 0)
            {
                // Drawn before the ship so the hull covers the anchor's top.
                Image anchorImage = anchorFrames[anchorFrameIndex];

                const float anchorScale = 3f;
                float anchorW = anchorImage.Width * anchorScale;
                float anchorH = anchorImage.Height * anchorScale;

                // |sin(heading)| is 0 when the bow points up or down and 1 when the ship lies
                // sideways; the anchor then rises by up to 12 percent of the hull height.
                float heightInfluence = MathF.Abs(
                    MathF.Sin(GetVisualHeading() * MathF.PI / 180f));

                float anchorX =
                    (canvasWidth / 2f) +
                    (scaledShip.Width * 0.035f) -
                    (anchorW / 2f);

                // At heading 0 the anchor centre sits 48 percent of the hull height below the
                // canvas centre and moves with the bob.
                float anchorY =
                    (canvasHeight / 2f) +
                    (scaledShip.Height * 0.48f) -
                    (anchorH / 2f) +
                    bobOffset -
                    (scaledShip.Height * 0.12f * heightInfluence);

                g.DrawImage(
                    anchorImage,
                    anchorX,
                    anchorY,
                    anchorW,
                    anchorH);
            }


            // Draw the final ship image ON TOP
            g.DrawImage(
                shipToDraw,
                shipDrawX,
                shipDrawY,
                scaledShip.Width,
                scaledShip.Height);
        }

            // The screen device context and a compatible memory context are created each frame;
            // the four calls at the end release them in reverse order.
            IntPtr screenDC = GetDC(IntPtr.Zero);
        IntPtr memoryDC = CreateCompatibleDC(screenDC);

        // GetHbitmap makes a native 32-bit bitmap that this method owns and must delete with
        // DeleteObject.
        IntPtr backBufferBitmap = gameBitmap.GetHbitmap(Color.FromArgb(0));
        // The previous bitmap is kept so it can be selected back in before the native bitmap is
        // deleted.
        IntPtr oldBitmap = SelectObject(memoryDC, backBufferBitmap);

        SIZE spriteSize = new SIZE(canvasWidth, canvasHeight);
        POINT spriteSourcePoint = new POINT(0, 0);

        // The layered window is repositioned every frame so its centre sits on the ship's
        // screen-local (x, y).
        POINT windowPosition = new POINT(
            targetScreen.Bounds.Left + (int)x - (canvasWidth / 2),
            targetScreen.Bounds.Top + (int)y - (canvasHeight / 2));
        // The form's bounds follow the window first: Mono takes a window that X reports away from
        // its form's bounds as moved by the user, and that closes the ship's menu.
        SetBounds(windowPosition.X, windowPosition.Y, canvasWidth, canvasHeight);

        // The constant alpha dims the whole ship to InactiveShipAlpha while the game is not
        // selected; AC_SRC_ALPHA keeps each pixel's own transparency.
        BLENDFUNCTION blendFunction = new BLENDFUNCTION
        {
            BlendOp = AC_SRC_OVER,
            BlendFlags = 0,
            SourceConstantAlpha = DesktopInteractionState.GameSelected
                ? (byte)255
                : InactiveShipAlpha,
            AlphaFormat = AC_SRC_ALPHA
        };

        // Moves, sizes and repaints the window in a single call using the memory context's bitmap.
        UpdateLayeredWindow(
        Handle,
        screenDC,
        ref windowPosition,
        ref spriteSize,
        memoryDC,
        ref spriteSourcePoint,
        0,
        ref blendFunction,
        ULW_ALPHA);

        // Cleanup order matters: reselecting the old bitmap frees the native one for DeleteObject,
        // and only then are the contexts released.
        SelectObject(memoryDC, oldBitmap);
        DeleteObject(backBufferBitmap);
        DeleteDC(memoryDC);
        ReleaseDC(IntPtr.Zero, screenDC);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Rendering is owned by RenderLayeredWindow using UpdateLayeredWindow.
        // Keep WinForms from painting a black/white transparency colour over the surface.
    }

    /// <summary>
    /// Adds WS_EX_LAYERED when the window is created, which UpdateLayeredWindow requires.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;

            cp.ExStyle |= WS_EX_LAYERED;

            return cp;
        }
    }

    /// <summary>
    /// Makes only the ship's rectangle clickable: everywhere else returns HTTRANSPARENT, so this
    /// window does not take the click.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_NCHITTEST)
        {
            // lParam packs the screen x in the low 16 bits and y in the high 16; casting to short
            // keeps negative coordinates on monitors left of or above the primary.
            Point screenPoint = new Point(
                (short)((long)m.LParam & 0xFFFF),
                (short)(((long)m.LParam >> 16) & 0xFFFF));

            Point clientPoint = PointToClient(screenPoint);

            // During a drag the whole window stays hit-testable, so fast mouse moves keep reaching
            // this form.
            if (draggingShip || IsPointOnShip(clientPoint))
            {
                m.Result = new IntPtr(HTCLIENT);
                return;
            }

            m.Result = new IntPtr(HTTRANSPARENT);
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Multiplies both dimensions by ShipScale, so a 40 by 30 frame draws at 120 by 90.
    /// </summary>
    private SizeF GetScaledShipSize(Image ship)
    {
        return new SizeF(
            ship.Width * ShipScale,
            ship.Height * ShipScale);
    }

    /// <summary>
    /// Each frame covers 4 degrees: heading 10 gives Math.Round(2.5), which is 2 under banker's
    /// rounding, while 358 gives 89.5, which rounds to 90; the modulo wraps indexes past the last
    /// frame back to 0.
    /// </summary>
    private int GetFrameIndexForHeading(float visualHeading)
    {
        int frameIndex = (int)Math.Round(visualHeading / 4f);
        frameIndex %= shipFrames.Length;

        if (frameIndex < 0)
        {
            frameIndex += shipFrames.Length;
        }

        return frameIndex;
    }

    /// <summary>
    /// Launches four cannonballs from one side of the ship, spread along the hull, each with an
    /// outward, a fore-and-aft and an upward velocity in pixels per second.
    /// </summary>
    private void FirePlayerCannons(float side)
    {
        if (desktopGameplaySuspended)
        {
            return;
        }
        SoundManager.PlayCannonFire();
        float headingRadians =
            (heading - 90f) * (MathF.PI / 180f);

        float forwardX =
            MathF.Cos(headingRadians);

        float forwardY =
            MathF.Sin(headingRadians);

        // Starboard is the forward vector turned 90 degrees clockwise on screen: at heading 0
        // forward is (0, -1) and starboard is (1, 0).
        float starboardX = -forwardY;
        float starboardY = forwardX;

        float sideX = starboardX * side;
        float sideY = starboardY * side;

        // Positions of the four guns along the keel in pixels, from aft to bow.
        float[] broadsideOffsets =
        {
            -28f, -9f, 9f, 28f
        };

        // Fore-and-aft launch speeds that fan the volley out: the end guns lean furthest aft and
        // forward.
        float[] forwardSpeeds =
        {
            -248f, -83f, 83f, 248f
        };

        // Per-gun changes to the outward speed, giving 600, 634, 645 and 619 px per second.
        float[] forwardStagger =
        {
            -15f, 19f, 30f, 4f
        };

        // The outward direction leans slightly aft by 0.18 of the forward vector and is then
        // normalised, so the volley angles a little behind the beam.
        float tangentX =
            sideX - forwardX * 0.18f;

        float tangentY =
            sideY - forwardY * 0.18f;

        float tangentLength =
            MathF.Sqrt(
                tangentX * tangentX +
                tangentY * tangentY);

        if (tangentLength > 0.001f)
        {
            tangentX /= tangentLength;
            tangentY /= tangentLength;
        }

        for (int i = 0; i < broadsideOffsets.Length; i++)
        {
            float forwardOffset =
                broadsideOffsets[i];

            float forwardSpeed =
                forwardSpeeds[i];

            // Base outward speed of 615 px per second plus the stagger for this gun.
            float outwardSpeed =
                615f + forwardStagger[i];

            // Moves the spawn point down by up to 20 px when the ship points sideways, where the
            // drawn deck sits lower.
            float deckOffset =
                MathF.Abs(forwardX) * 20f;

            // Each ball starts 42 px out on the firing side, at its gun's position along the keel.
            float initialX =
                x +
                forwardX * forwardOffset +
                sideX * 42f;

            float initialY =
                y +
                forwardY * forwardOffset +
                sideY * 42f +
                deckOffset;

            // Adds 35 percent of the ship's velocity so the volley carries some of the ship's
            // motion.
            float launchVelocityX =
                tangentX * outwardSpeed +
                forwardX * forwardSpeed +
                velocityX * 0.35f;

            float launchVelocityY =
                tangentY * outwardSpeed +
                forwardY * forwardSpeed +
                velocityY * 0.35f;

            activeCannonballs.Add(new Cannonball
            {
                X = initialX,
                Y = initialY,

                VelocityX = launchVelocityX,
                VelocityY = launchVelocityY,

                // Slightly elevated so each ball clears the visual deck.
                Height = 20f,

                VerticalVelocity = 191f,
                AgeSeconds = 0f
            });
        }
    }

    /// <summary>
    /// Steps every cannonball by one timer interval: it moves, slows by 0.8 percent and follows an
    /// arc under gravity of 228 px per second squared. A ball is replaced by a splash once it falls
    /// to -4; starting at 20 with 191 upward, that takes about 1.8 seconds.
    /// </summary>
    private void UpdateCannonballs()
    {
        // The splash cooldown drops by one tick's worth of time, about 0.016 s, so about 22 ticks
        // pass before another splash sound can play.
        waterSplashSoundCooldownSeconds =
            Math.Max(
                0f,
                waterSplashSoundCooldownSeconds - (timer.Interval / 1000f));

        // Walking backwards lets RemoveAt drop a ball without skipping the next one.
        for (int i = activeCannonballs.Count - 1; i >= 0; i--)
        {
            Cannonball cannonball = activeCannonballs[i];
            cannonball.AgeSeconds += timer.Interval / 1000f;
            cannonball.X += cannonball.VelocityX * (timer.Interval / 1000f);
            cannonball.Y += cannonball.VelocityY * (timer.Interval / 1000f);
            cannonball.VelocityX *= 0.992f;
            cannonball.VelocityY *= 0.992f;
            // Height comes from the old vertical velocity before gravity reduces it.
            cannonball.Height += cannonball.VerticalVelocity * (timer.Interval / 1000f);
            cannonball.VerticalVelocity -= 228f * (timer.Interval / 1000f);

            // Wait until after the first couple of frames before testing height.
            // This prevents the water splash from appearing immediately beside the deck.
            bool hitWater =
            cannonball.AgeSeconds > 0.15f &&
            cannonball.Height <= -4f &&
            cannonball.VerticalVelocity < 0f;

            bool offScreen =
                cannonball.X < -100 ||
                cannonball.Y < -100 ||
                cannonball.X > targetScreen.Bounds.Width + 100 ||
                cannonball.Y > targetScreen.Bounds.Height + 100;

            // One splash sound covers balls landing within 0.35 s of each other, while every
            // landing still adds its own visual effect.
            if (hitWater)
            {
                if (waterSplashSoundCooldownSeconds <= 0f)
                {
                    SoundManager.PlayWaterSplash();
                    waterSplashSoundCooldownSeconds =
                        WaterSplashSoundCooldownSeconds;
                }
                // The effect starts at the ball's last ground position with age zero, for
                // UpdateMissEffects to age it out.
                activeMissEffects.Add(new CannonMissEffect
                {
                    X = cannonball.X,
                    Y = cannonball.Y,
                    AgeSeconds = 0f
                });

                activeCannonballs.RemoveAt(i);
            }
        }

        // Passes the updated lists to the overlay every tick; the third argument is null on every
        // call here.
        cannonOverlayForm?.RenderProjectiles(
            activeCannonballs,
            activeMissEffects,
            null);
    }
    /// <summary>
    /// Ages each splash effect by one timer interval and removes it once its IsFinished reports
    /// true, walking backwards so removals skip nothing.
    /// </summary>
    private void UpdateMissEffects()
    {
        for (int i = activeMissEffects.Count - 1; i >= 0; i--)
        {
            CannonMissEffect effect = activeMissEffects[i];
            effect.AgeSeconds += timer.Interval / 1000f;

            if (effect.IsFinished)
            {
                activeMissEffects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Stops the tick before anything else so GameLoop cannot run against closed child forms or
    /// disposed images; it then silences both loops unconditionally, closes the overlay and menu
    /// forms and drops the static event handler.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        timer.Stop();
        SoundManager.StopSailingLoop();
        SoundManager.StopTackingLoop();
        tackingSoundActive = false;
        sailingSoundActive = false;
        cannonOverlayForm?.Close();
        menuForm?.Close();
        cannonballImage?.Dispose();
        cannonballShadowImage?.Dispose();
        // Guarded by the flag, so the handler is removed only if it was added and never twice.
        if (interactionStateSubscribed)
        {
            DesktopInteractionState.SelectionChanged -= OnDesktopInteractionSelectionChanged;
            interactionStateSubscribed = false;
        }
        base.OnFormClosed(e);
    }
    /// <summary>
    /// Disposes the designer container along with the form; the loaded ship and anchor frames are
    /// not included in it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "DesktopOverlayForm";
    }

    #endregion
}
