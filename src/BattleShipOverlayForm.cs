/*
 * Keeps the player's ship in a borderless, top-most layered window that is moved and resized every
 * frame to surround the ship. Each frame is drawn into a 32-bit bitmap and pushed with
 * UpdateLayeredWindow. A 16 ms WinForms timer drives everything in a fixed order: it reads keys
 * for wind boost, test damage and cannon fire, advances the reload, boost and fade timers by a
 * fixed step, moves cannonballs and effects, then redraws. Cannonballs, splashes and world hits go
 * to a separate CannonOverlayForm; hull-attached hit effects are drawn here. The caller steers the
 * form through public methods for pause, battle map, ammo, double reload, sinking and respawn, and
 * hears back through events.
 */
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DesktopGalleonReborn;

public sealed class BattleShipOverlayForm : Form
{
    private readonly Screen targetScreen;
    private readonly BattleShip playerShip;
    /// <summary>
    /// Cannonballs still in flight, in screen-local coordinates. A ball is removed when it lands,
    /// when it leaves the screen by more than 100 px, or when ConsumeCannonball takes it.
    /// ActiveCannonballs exposes the list read-only.
    /// </summary>
    private readonly List<Cannonball> activeCannonballs = new();
    private readonly List<CannonMissEffect> activeMissEffects = new();
    /// <summary>
    /// Hits drawn by the cannon overlay at a fixed screen-local point, unlike shipHitEffects, which
    /// are drawn in this window and move with the ship.
    /// </summary>
    private readonly List<ShipHitEffect> cannonCollisionEffects = new();
    private readonly List<ShipHitEffect> shipHitEffects = new();
    /// <summary>
    /// Wind-boost charge as a fraction from 0 to 1, not a percentage; 1 means full.
    /// </summary>
    private float windBoostPercent = 1f;
    private readonly System.Random playerExplosionRandom = new();
    private Func<PointF?>? cannonTargetProvider;
    private Image? cannonballImage;
    private Image? cannonballShadowImage;
    private CannonOverlayForm? cannonOverlayForm;
    /// <summary>
    /// Last sampled state of Space, so a volley fires only on the press edge. Code that leaves or
    /// re-enters active play reseeds it from the live key, so a key held through the change does
    /// not fire.
    /// </summary>
    private bool spaceWasDown;
    /// <summary>
    /// Splashes within 0.35 s of each other share one sound. All four balls of a volley start with
    /// the same height and vertical speed, so they land on the same tick and only the first one
    /// sounds.
    /// </summary>
    private float waterSplashSoundCooldownSeconds;
    private const float WaterSplashSoundCooldownSeconds = 0.35f;
    private bool sailingSoundActive;
    private bool tackingSoundActive;
    private readonly Image[] shipHitFrames;
    private bool f8WasDown;
    private const float CannonRechargeDurationSeconds = 1.8f;
    /// <summary>
    /// Seconds until the normal reload ends. It drops by 0.016 per tick because the timer's 16 ms
    /// interval is treated as fixed elapsed time.
    /// </summary>
    private float cannonReloadSecondsRemaining;
    private const float DoubleCannonRechargeDurationSeconds = 0.9f;
    /// <summary>
    /// When set, firing is gated by the 0.9 s double-cannon timer instead of the 1.8 s normal one.
    /// </summary>
    private bool doubleCannonReloadActive;
    private float doubleCannonReloadSecondsRemaining;
    private PlayerCannonAmmoType playerAmmoType;
    private const float WindBoostMaximumSeconds = 7f;
    private const float WindBoostRechargeSeconds = 14f;
    /// <summary>
    /// Counts down to the next sinking explosion; starting at 0 makes the first one appear on the
    /// first sinking tick.
    /// </summary>
    private float playerSinkingExplosionTimer = 0f;
    private const float PlayerSinkingExplosionInterval = 0.18f;
    /// <summary>
    /// Makes sure PlayerSinkingFinished is raised once per sinking; BeginPlayerSinking and
    /// RespawnPlayer reset it.
    /// </summary>
    private bool sinkingFinishedReported;
    public IReadOnlyList<Cannonball> ActiveCannonballs => activeCannonballs;
    /// <summary>
    /// Lets the caller remove a ball that hit something; Remove does nothing if the ball is already
    /// gone. The overlay is redrawn at once, so the ball vanishes without waiting for the next
    /// tick.
    /// </summary>
    public void ConsumeCannonball(Cannonball cannonball)
    {
        activeCannonballs.Remove(cannonball);
        UpdateCannonRechargeProgress();
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
    }
    public void FullyRechargeWindBoost()
    {
        // Reported at once, rather than waiting for the next active tick's UpdateWindBoost.
        windBoostPercent = 1f;
        WindBoostChanged?.Invoke(windBoostPercent);
    }
    /// <summary>
    /// Turning the mode off zeroes its timer, so a later switch-on starts ready. Every volley also
    /// sets the normal timer, which keeps running, so a volley fired under the double mode still
    /// blocks normal fire for up to 1.8 s after the mode ends.
    /// </summary>
    public void SetDoubleCannonReloadActive(bool active)
    {
        doubleCannonReloadActive = active;
        if (!active)
        {
            doubleCannonReloadSecondsRemaining = 0f;
        }
    }
    public void SetPlayerAmmoType(PlayerCannonAmmoType ammoType) => playerAmmoType = ammoType;
    private bool hudVisible = true;
    public event Action<bool>? HudVisibilityRequested;
    public event Action? TreasureMapRequested;
    public event Action? PauseRequested;
    public event Action? QuitBattleRequested;
    public event Action<float>? CannonRechargeChanged;
    public event Action<float>? WindBoostChanged;
    public event Action? TestPlayerDamageRequested;
    public event Action? PlayerSinkingFinished;
    public event Action? PlayerVolleyFired;
    private bool movementPaused = false;
    private const float SpawnFadeDurationSeconds = 0.75f;
    private float spawnFadeAgeSeconds;
    /// <summary>
    /// Constant opacity from 0 to 255 applied to the whole window in UpdateLayeredBitmap; the spawn
    /// fade animates it.
    /// </summary>
    private byte spawnAlpha;
    /// <summary>
    /// Opacity scale while the game is not selected: a full spawn alpha of 255 becomes 255*150/255
    /// = 150.
    /// </summary>
    private const byte InactiveShipAlpha = 150;
    /// <summary>
    /// Pixels added on each side of the ship's scaled size when sizing the window; anything drawn
    /// farther than this beyond the hull's box is clipped by the window edge.
    /// </summary>
    private const int RenderPadding = 220;
    private readonly System.Windows.Forms.Timer movementTimer = new();
    private readonly ContextMenuStrip shipMenu = new();
    private readonly ToolStripMenuItem showHideHudItem;
    private readonly ToolStripMenuItem treasureMapItem;
    private readonly ToolStripMenuItem anchorItem;
    private readonly ToolStripMenuItem followMouseItem;
    private readonly ToolStripMenuItem useKeyboardItem;
    private readonly ToolStripMenuItem pauseItem;
    private readonly ToolStripMenuItem quitBattleItem;

    /// <summary>
    /// With fadeInOnSpawn the ship starts invisible and fades in over 0.75 s; without it, the fade
    /// counts as finished and the ship appears at full opacity.
    /// </summary>
    public BattleShipOverlayForm(Screen screen, BattleShip ship, bool fadeInOnSpawn = true)
    {
        targetScreen = screen;
        playerShip = ship;
        if (fadeInOnSpawn)
        {
            spawnFadeAgeSeconds = 0f;
            spawnAlpha = 0;
        }
        else
        {
            spawnFadeAgeSeconds = SpawnFadeDurationSeconds;
            spawnAlpha = 255;
        }
        // Order matters: the cannon images must be loaded before CreateCannonOverlay passes them
        // on. The menu items must exist before CreateShipMenu and ConnectEvents use them.
        ConfigureForm();
        LoadCannonAssets();
        shipHitFrames = LoadShipHitFrames();
        CreateCannonOverlay();
        showHideHudItem = new("Hide Menu");
        treasureMapItem = new("Treasure Map");
        anchorItem = new("Drop Anchor");
        followMouseItem = new("Follow Mouse");
        useKeyboardItem = new("Use Keyboard") { Checked = true };
        pauseItem = new("Pause");
        quitBattleItem = new("Quit Battle");
        CreateShipMenu();
        ConnectEvents();
        // The 16 ms interval matches the fixed 0.016 s step by which every timer, fade and
        // projectile here advances, so game speed follows the tick rate, not wall time.
        movementTimer.Interval = 16;
        movementTimer.Tick += OnMovementTimerTick;
        movementTimer.Start();
        // This is a static event; Dispose unsubscribes, since the static event would otherwise
        // keep this form reachable.
        DesktopInteractionState.SelectionChanged += OnDesktopInteractionSelectionChanged;
    }

    private void ConfigureForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        TopMost = true;
        // Double buffering is not needed because each frame is composed in an off-screen bitmap
        // and pushed with UpdateLayeredWindow.
        DoubleBuffered = false;
        KeyPreview = true;
        // Starts as a 1x1 window at the screen's corner; RenderShipWindow sets the real size and
        // position every frame.
        Bounds = new Rectangle(targetScreen.Bounds.Left, targetScreen.Bounds.Top, 1, 1);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // RenderShipWindow returns early until the handle exists, so the first frame is drawn
        // here, once the window has been shown.
        RenderShipWindow();
    }

    private void CreateShipMenu()
    {
        // The menu is rebuilt from scratch so the treasure-map item can be left out while the
        // battle map is open; SetBattleMapOpen calls this after each change.
        shipMenu.Items.Clear();
        shipMenu.Items.Add(showHideHudItem);
        if (!battleMapOpen)
        {
            shipMenu.Items.Add(treasureMapItem);
        }
        shipMenu.Items.Add(anchorItem);
        shipMenu.Items.Add(new ToolStripSeparator());
        shipMenu.Items.Add(followMouseItem);
        shipMenu.Items.Add(useKeyboardItem);
        shipMenu.Items.Add(new ToolStripSeparator());
        shipMenu.Items.Add(pauseItem);
        shipMenu.Items.Add(quitBattleItem);
    }

    private void ConnectEvents()
    {
        MouseDown += OnShipOverlayMouseDown;
        shipMenu.Closing += OnShipMenuClosing;
        showHideHudItem.Click += OnShowHideHudClicked;
        treasureMapItem.Click += OnTreasureMapClicked;
        anchorItem.Click += OnAnchorClicked;
        followMouseItem.Click += OnFollowMouseClicked;
        useKeyboardItem.Click += OnUseKeyboardClicked;
        pauseItem.Click += OnPauseClicked;
        quitBattleItem.Click += OnQuitBattleClicked;
    }
    private void OnDesktopInteractionSelectionChanged(bool gameSelected)
    {
        if (IsDisposed)
        {
            return;
        }
        // On deselection the menu is closed and the sound loops and wind boost are stopped. Space
        // is reseeded so a key held while switching back does not fire.
        if (!gameSelected)
        {
            shipMenu.Close();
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
            playerShip.SetWindBoostActive(false);
        }
        // Rendered in both cases, because the window's opacity depends on whether the game is
        // selected.
        RenderShipWindow();
    }
    public void SetCannonTargetProvider(Func<PointF?> targetProvider)
    {
        cannonTargetProvider = targetProvider;
    }
    /// <summary>
    /// Turns the world hit point into offsets along the ship's forward and right axes, so the
    /// effect stays on the same spot of the hull as the ship moves and turns; heading 0 points up
    /// the screen. At heading 90, forward is (1,0) and right is (0,1). A ship at (100,100) hit at
    /// (110,95) stores forward 10 and right -5, and DrawShipHitEffects applies the reverse.
    /// </summary>
    public void PlayShipHitEffect(PointF hitPosition)
    {
        PointF shipPosition = playerShip.Position;
        float localX = hitPosition.X - shipPosition.X;
        float localY = hitPosition.Y - shipPosition.Y;
        float angleInRadians = (playerShip.Heading - 90f) * MathF.PI / 180f;
        float forwardX = MathF.Cos(angleInRadians);
        float forwardY = MathF.Sin(angleInRadians);
        float rightX = -forwardY;
        float rightY = forwardX;
        float forwardOffset = localX * forwardX + localY * forwardY;
        float rightOffset = localX * rightX + localY * rightY;
        shipHitEffects.Add(new ShipHitEffect(forwardOffset, rightOffset, 1.35f));
        RenderShipWindow();
    }
    /// <summary>
    /// A hit not tied to the ship, drawn by the cannon overlay at a fixed screen-local point. The
    /// overlay is shown and raised if hidden, which CreateCannonOverlay, pausing and opening the
    /// battle map all leave it.
    /// </summary>
    public void PlayWorldHitEffect(PointF hitPosition)
    {
        if (IsDisposed)
        {
            return;
        }
        cannonCollisionEffects.Add(new ShipHitEffect(hitPosition, 1.35f));
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
        if (cannonOverlayForm is not null && !cannonOverlayForm.IsDisposed)
        {
            if (!cannonOverlayForm.Visible)
            {
                cannonOverlayForm.Show(this);
            }
            cannonOverlayForm.TopMost = true;
            cannonOverlayForm.BringToFront();
        }
    }
    public void BeginPlayerSinking()
    {
        // Ignored while already sinking, so a second call does not restart the explosion timer or
        // the report flag.
        if (playerShip.IsSinking)
        {
            return;
        }
        playerSinkingExplosionTimer = 0f;
        sinkingFinishedReported = false;
        playerShip.BeginSinking();
    }
    private void RestartSpawnFade()
    {
        spawnFadeAgeSeconds = 0f;
        spawnAlpha = 0;
    }
    /// <summary>
    /// Steps the fade by 0.016 s along a smoothstep curve n*n*(3-2n) that eases in and out. After
    /// 24 ticks the age is 0.384 s, n is 0.512, the curve gives about 0.518 and the alpha is 132.
    /// Rounding reaches 255 around the 46th tick, and the early return then holds it there.
    /// </summary>
    private void UpdateSpawnFade()
    {
        if (spawnAlpha >= 255)
        {
            spawnAlpha = 255;
            return;
        }
        spawnFadeAgeSeconds += 0.016f;
        float normalized = Math.Clamp(spawnFadeAgeSeconds / SpawnFadeDurationSeconds, 0f, 1f);
        normalized = normalized * normalized * (3.0f - 2.0f * normalized);
        spawnAlpha = (byte)Math.Clamp((int)Math.Round(normalized * 255f), 0, 255);
    }

    public void RespawnPlayer()
    {
        // Every projectile and effect list is cleared and both reload timers are zeroed, and a
        // full recharge is reported, so the new life starts able to fire. The spawn fade restarts
        // from transparent.
        shipHitEffects.Clear();
        activeCannonballs.Clear();
        activeMissEffects.Clear();
        cannonReloadSecondsRemaining = 0f;
        doubleCannonReloadSecondsRemaining = 0f;
        cannonCollisionEffects.Clear();
        playerSinkingExplosionTimer = 0f;
        sinkingFinishedReported = false;
        RestartSpawnFade();
        playerShip.ResetAfterLifeLoss(targetScreen.Bounds.Size);
        CannonRechargeChanged?.Invoke(1f);
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
        RenderShipWindow();
    }
    public void SetMovementPaused(bool paused)
    {
        // Both loops are stopped on pause and on resume alike; UpdateSailingSound and
        // UpdateTackingSound restart them on the next tick if the ship is still moving or turning.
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
        movementPaused = paused;
        // On pause the boost and menu are closed and the overlay hidden; ticks then return early,
        // so everything freezes where it is.
        if (paused)
        {
            playerShip.SetWindBoostActive(false);
            shipMenu.Close();
            spaceWasDown = false;
            cannonOverlayForm?.Hide();
            return;
        }
        // Reseeded on resume, so a Space key held while unpausing does not fire.
        spaceWasDown = Keyboard.IsKeyDown(Keys.Space);
        RenderShipWindow();
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
    }
    public void SetHudVisible(bool visible)
    {
        // Only records the state and item text; the menu click merely requests a change, and this
        // call from the caller applies it.
        hudVisible = visible;
        showHideHudItem.Text = hudVisible ? "Hide Menu" : "Show Menu";
    }
    public void SetBattleMapOpen(bool open)
    {
        battleMapOpen = open;
        spaceWasDown = Keyboard.IsKeyDown(Keys.Space);
        // Opening the map drops in-flight balls and splashes and hides the overlay; collision
        // effects are kept. Either way the menu is closed and rebuilt to add or remove the
        // treasure-map item.
        if (open)
        {
            activeCannonballs.Clear();
            activeMissEffects.Clear();
            cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
            cannonOverlayForm?.Hide();
        }
        shipMenu.Close();
        CreateShipMenu();
    }
    public void BringCombatLayersToFront()
    {
        if (IsDisposed || !Visible)
        {
            return;
        }
        TopMost = true;
        BringToFront();
        // The overlay is raised only if it is already visible, so this never shows it.
        if (cannonOverlayForm is not null && !cannonOverlayForm.IsDisposed && cannonOverlayForm.Visible)
        {
            cannonOverlayForm.TopMost = true;
            cannonOverlayForm.BringToFront();
        }
    }

    private void OnMovementTimerTick(object? sender, EventArgs e)
    {
        // Nothing advances while paused, disposed or hidden, so timers and projectiles freeze
        // rather than catch up. Each tick takes one of three paths: sinking, game not selected, or
        // active play.
        if (movementPaused || IsDisposed || !Visible)
        {
            return;
        }
        UpdateSpawnFade();
        if (playerShip.IsSinking)
        {
            // The cursor is converted to screen-local coordinates, the same frame the ship's
            // position uses.
            Point sinkingMouse = new(Cursor.Position.X - targetScreen.Bounds.Left, Cursor.Position.Y - targetScreen.Bounds.Top);
            playerShip.SetWindBoostActive(false);
            playerShip.Update(targetScreen.Bounds.Size, sinkingMouse);
            // A sinking ship neither sails nor tacks, so these stop the loops it had playing.
            UpdateSailingSound();
            UpdateTackingSound(playerShip.Heading);
            UpdateCannonballs();
            UpdateMissEffects();
            UpdateShipHitEffects();
            UpdatePlayerSinkingExplosions();
            UpdateCannonCollisionEffects();
            // When sinking ends, the window is cleared and the caller notified once. Later ticks
            // still advance the ship and effects but skip drawing until RespawnPlayer resets the
            // flag.
            if (playerShip.SinkingFinished)
            {
                if (!sinkingFinishedReported)
                {
                    sinkingFinishedReported = true;
                    ClearShipWindow();
                    PlayerSinkingFinished?.Invoke();
                }
                return;
            }
            RenderShipWindow();
            return;
        }
        // With the game deselected, no input is read and the ship idles instead of steering.
        // Reloads, projectiles and effects keep advancing.
        if (!DesktopInteractionState.GameSelected)
        {
            spaceWasDown = Keyboard.IsKeyDown(Keys.Space);
            playerShip.UpdateInactiveIdle();
            UpdateNormalCannonReload();
            UpdateDoubleCannonReload();
            UpdateCannonRechargeProgress();
            UpdateCannonballs();
            UpdateMissEffects();
            UpdateCannonCollisionEffects();
            UpdateShipHitEffects();
            RenderShipWindow();
            return;
        }
        Point mouse = new(Cursor.Position.X - targetScreen.Bounds.Left, Cursor.Position.Y - targetScreen.Bounds.Top);
        // The heading before Update is kept so UpdateTackingSound can tell whether this tick
        // turned the ship. The wind boost is set first so its state is in place when Update runs.
        float previousHeading = playerShip.Heading;
        UpdateWindBoost();
        HandleTestDamageInput();
        playerShip.Update(targetScreen.Bounds.Size, mouse);
        UpdateSailingSound();
        UpdateTackingSound(previousHeading);
        UpdateNormalCannonReload();
        UpdateDoubleCannonReload();
        UpdateCannonRechargeProgress();
        // Fire input is read after the reload timers step, so a reload ending on this tick allows
        // firing on it.
        HandleCannonInput();
        UpdateCannonballs();
        UpdateMissEffects();
        UpdateCannonCollisionEffects();
        UpdateShipHitEffects();
        RenderShipWindow();
    }
    /// <summary>
    /// Every PNG in the folder becomes a frame, and frames are ordered by file name ignoring case.
    /// A missing or empty folder throws, so construction fails rather than drawing nothing.
    /// </summary>
    private static Image[] LoadShipHitFrames()
    {
        string effectPath = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Effects",
            "SHIPHIT");
        if (!Directory.Exists(effectPath))
        {
            throw new DirectoryNotFoundException(
                $"The SHIPHIT effect folder was not found: {effectPath}");
        }
        string[] frameFiles = Directory
            .GetFiles(effectPath, "*.png")
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (frameFiles.Length == 0)
        {
            throw new FileNotFoundException(
                "No PNG frames were found in the SHIPHIT folder.",
                effectPath);
        }
        return frameFiles
            .Select(Image.FromFile)
            .ToArray();
    }
    /// <summary>
    /// Both images are required; a missing one throws from the constructor.
    /// </summary>
    private void LoadCannonAssets()
    {
        string effectFolder = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Effects");
        string cannonballPath = Path.Combine(effectFolder, "CANNONBALL.PNG");
        string shadowPath = Path.Combine(effectFolder, "CBALL.PNG");
        if (!File.Exists(cannonballPath))
        {
            throw new FileNotFoundException(
                "Cannonball image was not found.",
                cannonballPath);
        }
        if (!File.Exists(shadowPath))
        {
            throw new FileNotFoundException(
                "Cannonball shadow image was not found.",
                shadowPath);
        }
        cannonballImage = Image.FromFile(cannonballPath);
        cannonballShadowImage = Image.FromFile(shadowPath);
    }
    private void CreateCannonOverlay()
    {
        // Shown with this form as owner and hidden at once, so the overlay exists and is owned
        // before the first projectile is rendered.
        cannonOverlayForm = new CannonOverlayForm(
            targetScreen,
            cannonballImage!,
            cannonballShadowImage!);
        cannonOverlayForm.Show(this);
        cannonOverlayForm.Hide();
    }
    private void UpdateNormalCannonReload()
    {
        if (cannonReloadSecondsRemaining <= 0f)
        {
            return;
        }
        cannonReloadSecondsRemaining = Math.Max(0f, cannonReloadSecondsRemaining - 0.016f);
    }
    private void UpdateDoubleCannonReload()
    {
        if (!doubleCannonReloadActive || doubleCannonReloadSecondsRemaining <= 0f)
        {
            return;
        }
        doubleCannonReloadSecondsRemaining = Math.Max(0f, doubleCannonReloadSecondsRemaining - 0.016f);
    }
    /// <summary>
    /// Raises TestPlayerDamageRequested once per F8 press; holding the key does not repeat it.
    /// </summary>
    private void HandleTestDamageInput()
    {
        bool f8Down = Keyboard.IsKeyDown(Keys.F8);
        if (f8Down && !f8WasDown)
        {
            TestPlayerDamageRequested?.Invoke();
        }
        f8WasDown = f8Down;
    }
    /// <summary>
    /// Holding either Control drains the charge over 7 s, about 0.00229 per tick or roughly 438
    /// ticks from full, and the boost switches off when it is empty. The charge refills only while
    /// Control is released, over 14 s at about 0.00114 per tick, snapping to 1 past 0.995. Holding
    /// Control at zero charge changes nothing, so it must be released to recharge. With the map
    /// open the boost is forced off without draining or filling.
    /// </summary>
    private void UpdateWindBoost()
    {
        bool leftControlDown = Keyboard.IsKeyDown(Keys.LControlKey);
        bool rightControlDown = Keyboard.IsKeyDown(Keys.RControlKey);
        bool controlDown = leftControlDown || rightControlDown;
        if (battleMapOpen)
        {
            playerShip.SetWindBoostActive(false);
            return;
        }
        bool usingBoost = controlDown && windBoostPercent > 0f;
        playerShip.SetWindBoostActive(usingBoost);
        if (usingBoost)
        {
            windBoostPercent -= 0.016f / WindBoostMaximumSeconds;
            windBoostPercent = Math.Max(0f, windBoostPercent);
            if (windBoostPercent <= 0f)
            {
                playerShip.SetWindBoostActive(false);
            }
        }
        else if (!controlDown)
        {
            windBoostPercent += 0.016f / WindBoostRechargeSeconds;
            if (windBoostPercent >= 0.995f)
            {
                windBoostPercent = 1f;
            }
            else
            {
                windBoostPercent = Math.Min(1f, windBoostPercent);
            }
        }
        WindBoostChanged?.Invoke(windBoostPercent);
    }
    /// <summary>
    /// The loop plays while the ship's speed, the length of its velocity, is at least 0.12. It is
    /// started only when sound is enabled but stopped regardless; because the flag stays false
    /// while sound is off, enabling sound later starts the loop on the next moving tick.
    /// </summary>
    private void UpdateSailingSound()
    {
        PointF velocity = playerShip.Velocity;
        float speed = MathF.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y);
        const float movementThreshold = 0.12f;
        bool shouldPlaySailing = !movementPaused
            && !battleMapOpen
            && !playerShip.IsSinking
            && speed >= movementThreshold;
        if (shouldPlaySailing)
        {
            if (!sailingSoundActive && SoundManager.SoundEnabled)
            {
                SoundManager.StartSailingLoop();
                sailingSoundActive = true;
            }
            return;
        }
        if (sailingSoundActive)
        {
            SoundManager.StopSailingLoop();
            sailingSoundActive = false;
        }
    }
    /// <summary>
    /// The heading change is wrapped into -180..180 so crossing north is not a big turn: going from
    /// 359 to 1 gives -358, which wraps to +2. Any change above 0.01 degrees plays the loop.
    /// </summary>
    private void UpdateTackingSound(float previousHeading)
    {
        float headingDelta = playerShip.Heading - previousHeading;
        while (headingDelta > 180f)
        {
            headingDelta -= 360f;
        }
        while (headingDelta < -180f)
        {
            headingDelta += 360f;
        }
        const float turnThreshold = 0.01f;
        bool shouldPlayTacking = !movementPaused
            && !battleMapOpen
            && !playerShip.IsSinking
            && MathF.Abs(headingDelta) > turnThreshold;
        if (shouldPlayTacking)
        {
            if (!tackingSoundActive && SoundManager.SoundEnabled)
            {
                SoundManager.StartTackingLoop();
                tackingSoundActive = true;
            }
            return;
        }
        if (tackingSoundActive)
        {
            SoundManager.StopTackingLoop();
            tackingSoundActive = false;
        }
    }
    /// <summary>
    /// While the map is open, Space is tracked but never fires. A press during reload still records
    /// the key as down, so holding Space through the reload does not fire when it ends; a new press
    /// is needed.
    /// </summary>
    private void HandleCannonInput()
    {
        bool spaceDown = Keyboard.IsKeyDown(Keys.Space);
        if (battleMapOpen)
        {
            spaceWasDown = spaceDown;
            return;
        }
        if (spaceDown && !spaceWasDown && CanFirePlayerCannons())
        {
            spaceWasDown = true;
            PointF? targetPosition = cannonTargetProvider?.Invoke();
            FirePlayerCannons(targetPosition);
            return;
        }
        spaceWasDown = spaceDown;
    }
    private bool CanFirePlayerCannons()
    {
        if (doubleCannonReloadActive)
        {
            return doubleCannonReloadSecondsRemaining <= 0f;
        }
        return cannonReloadSecondsRemaining <= 0f;
    }
    /// <summary>
    /// The ammo type picks the firing sound and is stored on each ball. The firing side is the one
    /// facing the target: the sign of the target's offset projected on the ship's right axis. With
    /// no target, the side comes from forwardX so the broadside always points down the screen.
    /// Heading east gives forward (1,0), side +1 and right (0,1). Heading west gives forward
    /// (-1,0), right (0,-1) and side -1, which is again (0,1).
    /// </summary>
    private void FirePlayerCannons(PointF? targetPosition)
    {
        switch (playerAmmoType)
        {
            case PlayerCannonAmmoType.Golden:
                SoundManager.PlayGoldenCannon();
                break;
            case PlayerCannonAmmoType.Fire:
                SoundManager.PlayFieryCannon();
                break;
            default:
                SoundManager.PlayCannonFire();
                break;
        }
        // An empty recharge bar is reported at once; the per-tick progress updates then raise it
        // as the timer runs.
        CannonRechargeChanged?.Invoke(0f);
        const float broadsideOffset = 42f;
        const float spawnHeight = 20f;
        const float initialVerticalVelocity = 191f;
        const float horizontalLaunchSpeed = 615f;
        // One ball per slot. The three arrays must stay the same length, because the loop indexes
        // all of them by the length of the first.
        float[] volleyForwardOffsets = { -28f, -9f, 9f, 28f };
        float[] volleyLaunchSpeeds = { -248f, -83f, 83f, 248f };
        float[] volleyFullSpeedVariations = { -15f, 19f, 30f, 4f };
        PointF shipPosition = playerShip.Position;
        PointF playerVelocity = playerShip.Velocity;
        float angleInRadians = (playerShip.Heading - 90f) * MathF.PI / 180f;
        float forwardX = MathF.Cos(angleInRadians);
        float forwardY = MathF.Sin(angleInRadians);
        float rightX = -forwardY;
        float rightY = forwardX;
        float side;
        if (targetPosition.HasValue)
        {
            float deltaX = targetPosition.Value.X - shipPosition.X;
            float deltaY = targetPosition.Value.Y - shipPosition.Y;
            float targetSide = deltaX * rightX + deltaY * rightY;
            side = targetSide >= 0f ? 1f : -1f;
        }
        else
        {
            side = forwardX >= 0f ? 1f : -1f;
        }
        float sideX = rightX * side;
        float sideY = rightY * side;
        // The launch direction leans 18% backward from the broadside. Since side and forward are
        // perpendicular unit vectors, its length before normalising is about sqrt(1 + 0.18*0.18) ≈
        // 1.016.
        float directionX = sideX - forwardX * 0.18f;
        float directionY = sideY - forwardY * 0.18f;
        float directionLength = MathF.Sqrt(directionX * directionX + directionY * directionY);
        if (directionLength > 0.001f)
        {
            directionX /= directionLength;
            directionY /= directionLength;
        }
        // Each ball starts 42 px out on the firing side, spread along the hull by its forward
        // offset, and is pushed up to 20 px down the screen when the ship points sideways. Its
        // velocity is the launch direction times 615 plus its variation, plus its forward spread
        // speed, plus 35% of the ship's velocity. For the first ball that is 600 along the
        // direction and -248 along the hull. Every ball starts at height 20 with vertical speed
        // 191.
        for (int index = 0; index < volleyForwardOffsets.Length; index++)
        {
            float volleyMagnitude = horizontalLaunchSpeed + volleyFullSpeedVariations[index];
            float downwardStartOffset = MathF.Abs(forwardX) * 20f;
            float volleyStartX = shipPosition.X + forwardX * volleyForwardOffsets[index] + sideX * broadsideOffset;
            float volleyStartY = shipPosition.Y + forwardY * volleyForwardOffsets[index] + sideY * broadsideOffset + downwardStartOffset;
            float horizontalSpeedX = directionX * volleyMagnitude + forwardX * volleyLaunchSpeeds[index] + playerVelocity.X * 0.35f;
            float horizontalSpeedY = directionY * volleyMagnitude + forwardY * volleyLaunchSpeeds[index] + playerVelocity.Y * 0.35f;
            activeCannonballs.Add(new Cannonball
            {
                X = volleyStartX,
                Y = volleyStartY,
                VelocityX = horizontalSpeedX,
                VelocityY = horizontalSpeedY,
                Height = spawnHeight,
                VerticalVelocity = initialVerticalVelocity,
                AgeSeconds = 0f,
                AmmoType = playerAmmoType
            });
        }
        // The normal timer is always set. With the double mode on, its shorter timer is set too,
        // and it is the only one CanFirePlayerCannons checks.
        cannonReloadSecondsRemaining = CannonRechargeDurationSeconds;
        if (doubleCannonReloadActive)
        {
            doubleCannonReloadSecondsRemaining = DoubleCannonRechargeDurationSeconds;
        }
        PlayerVolleyFired?.Invoke();
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
    }
    /// <summary>
    /// Each tick moves a ball by its velocity times 0.016, damps its horizontal speed to 99.2%,
    /// raises its height by its vertical speed and takes 3.648 off that speed (228 per second).
    /// From height 20 and vertical speed 191, a ball climbs for about 52 ticks and falls past -4
    /// after roughly 113 ticks, about 1.8 s. The loop runs backwards so RemoveAt does not skip the
    /// next ball.
    /// </summary>
    private void UpdateCannonballs()
    {
        waterSplashSoundCooldownSeconds = Math.Max(0f, waterSplashSoundCooldownSeconds - 0.016f);
        for (int index = activeCannonballs.Count - 1; index >= 0; index--)
        {
            Cannonball cannonball = activeCannonballs[index];
            cannonball.AgeSeconds += 0.016f;
            cannonball.X += cannonball.VelocityX * 0.016f;
            cannonball.Y += cannonball.VelocityY * 0.016f;
            cannonball.VelocityX *= 0.992f;
            cannonball.VelocityY *= 0.992f;
            cannonball.Height += cannonball.VerticalVelocity * 0.016f;
            cannonball.VerticalVelocity -= 3.648f;
            // A landing needs an age over 0.15 s, a height at or below -4 and a downward vertical
            // speed. Only a landing leaves a splash; a ball leaving the screen by more than 100 px
            // is removed silently.
            bool reachedWaterSurface =
                cannonball.AgeSeconds > 0.15f &&
                cannonball.Height <= -4f &&
                cannonball.VerticalVelocity < 0f;
            bool fellOutsideScreen =
                cannonball.X < -100f ||
                cannonball.Y < -100f ||
                cannonball.X > targetScreen.Bounds.Width + 100f ||
                cannonball.Y > targetScreen.Bounds.Height + 100f;
            if (reachedWaterSurface)
            {
                if (waterSplashSoundCooldownSeconds <= 0f)
                {
                    SoundManager.PlayWaterSplash();
                    waterSplashSoundCooldownSeconds = WaterSplashSoundCooldownSeconds;
                }
                activeMissEffects.Add(new CannonMissEffect
                {
                    X = cannonball.X,
                    Y = cannonball.Y,
                    AgeSeconds = 0f
                });
                activeCannonballs.RemoveAt(index);
                continue;
            }
            if (fellOutsideScreen)
            {
                activeCannonballs.RemoveAt(index);
            }
        }
        UpdateCannonRechargeProgress();
        cannonOverlayForm?.RenderProjectiles(activeCannonballs, activeMissEffects, cannonCollisionEffects);
    }
    /// <summary>
    /// Reports progress from 0 to 1 for whichever timer gates firing; a timer at zero reports 1.
    /// With the normal 1.8 s timer at 0.904 s left, progress is 1 - 0.904/1.8 ≈ 0.498. It is raised
    /// on every tick, ready or not.
    /// </summary>
    private void UpdateCannonRechargeProgress()
    {
        if (doubleCannonReloadActive)
        {
            if (doubleCannonReloadSecondsRemaining <= 0f)
            {
                CannonRechargeChanged?.Invoke(1f);
                return;
            }
            float doubleProgress = 1f - doubleCannonReloadSecondsRemaining / DoubleCannonRechargeDurationSeconds;
            CannonRechargeChanged?.Invoke(Math.Clamp(doubleProgress, 0f, 1f));
            return;
        }
        if (cannonReloadSecondsRemaining <= 0f)
        {
            CannonRechargeChanged?.Invoke(1f);
            return;
        }
        float progress = 1f - cannonReloadSecondsRemaining / CannonRechargeDurationSeconds;
        CannonRechargeChanged?.Invoke(Math.Clamp(progress, 0f, 1f));
    }

    /// <summary>
    /// Each effect list is aged by 0.016 per tick, and an effect is dropped once IsFinished is
    /// true; the loop runs backwards so removal is safe. The two updaters below follow the same
    /// pattern.
    /// </summary>
    private void UpdateMissEffects()
    {
        for (int index = activeMissEffects.Count - 1; index >= 0; index--)
        {
            CannonMissEffect effect = activeMissEffects[index];
            effect.AgeSeconds += 0.016f;
            if (effect.IsFinished)
            {
                activeMissEffects.RemoveAt(index);
            }
        }
    }
    private void UpdateCannonCollisionEffects()
    {
        for (int index = cannonCollisionEffects.Count - 1; index >= 0; index--)
        {
            ShipHitEffect effect = cannonCollisionEffects[index];
            effect.AgeSeconds += 0.016f;
            if (effect.IsFinished)
            {
                cannonCollisionEffects.RemoveAt(index);
            }
        }
    }
    private void UpdateShipHitEffects()
    {
        for (int index = shipHitEffects.Count - 1; index >= 0; index--)
        {
            ShipHitEffect effect = shipHitEffects[index];
            effect.AgeSeconds += 0.016f;
            if (effect.IsFinished)
            {
                shipHitEffects.RemoveAt(index);
            }
        }
    }
    /// <summary>
    /// Adds a random explosion every 0.18 s of sinking, that is every 12th tick, since 0.18/0.016 =
    /// 11.25. Offsets are uniform within ±27% of the ship's longer scaled side along the forward
    /// axis and ±18% of the shorter side across it. The scale runs from 1.2 to 1.55, and the
    /// effects are drawn with the hull.
    /// </summary>
    private void UpdatePlayerSinkingExplosions()
    {
        playerSinkingExplosionTimer -= 0.016f;
        if (playerSinkingExplosionTimer > 0f)
        {
            return;
        }
        playerSinkingExplosionTimer = PlayerSinkingExplosionInterval;
        SizeF shipSize = playerShip.CurrentScaledSize;
        float longDimension = MathF.Max(shipSize.Width, shipSize.Height);
        float shortDimension = MathF.Min(shipSize.Width, shipSize.Height);
        float forwardOffset = ((float)playerExplosionRandom.NextDouble() * 2f - 1f) * longDimension * 0.27f;
        float rightOffset = ((float)playerExplosionRandom.NextDouble() * 2f - 1f) * shortDimension * 0.18f;
        float scale = 1.2f + (float)playerExplosionRandom.NextDouble() * 0.35f;
        shipHitEffects.Add(new ShipHitEffect(forwardOffset, rightOffset, scale));
    }
    /// <summary>
    /// Empty, so no default painting happens; the window's pixels come only from
    /// UpdateLayeredWindow.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    /// <summary>
    /// Moves and resizes the window around the ship each frame, then draws into a bitmap of that
    /// size with the origin shifted so the ship draws in screen-local coordinates. A 100x60 ship at
    /// (500,300) gives a 540x500 window whose local top-left is (230,50), offset by the screen's
    /// origin.
    /// </summary>
    private void RenderShipWindow()
    {
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }
        PointF position = playerShip.Position;
        SizeF size = playerShip.CurrentScaledSize;
        int renderWidth = Math.Max(1, (int)Math.Ceiling(size.Width) + RenderPadding * 2);
        int renderHeight = Math.Max(1, (int)Math.Ceiling(size.Height) + RenderPadding * 2);
        int localLeft = (int)Math.Round(position.X - renderWidth / 2f);
        int localTop = (int)Math.Round(position.Y - renderHeight / 2f);
        int windowLeft = targetScreen.Bounds.Left + localLeft;
        int windowTop = targetScreen.Bounds.Top + localTop;
        SetBounds(
            windowLeft,
            windowTop,
            renderWidth,
            renderHeight,
            BoundsSpecified.Location | BoundsSpecified.Size);
        using Bitmap bitmap = new(renderWidth, renderHeight, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.CompositingMode = CompositingMode.SourceOver;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.TranslateTransform(-localLeft, -localTop);
            playerShip.Draw(graphics);
            DrawShipHitEffects(graphics);
            graphics.ResetTransform();
        }
        UpdateLayeredBitmap(bitmap);
    }
    /// <summary>
    /// Pushes a fully transparent bitmap the size of the window, leaving the window in place but
    /// showing nothing. spawnAlpha is forced to 255 for the call and then restored, so the fade
    /// state is unchanged.
    /// </summary>
    private void ClearShipWindow()
    {
        if (!IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }
        using Bitmap transparent = new(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(transparent))
        {
            graphics.Clear(Color.Transparent);
        }
        byte savedAlpha = spawnAlpha;
        spawnAlpha = 255;
        UpdateLayeredBitmap(transparent);
        spawnAlpha = savedAlpha;
    }
    /// <summary>
    /// Ship-attached effects are turned back from forward/right offsets into screen-local points
    /// using the current heading; the others use their stored position. The frame follows progress:
    /// with 10 frames, progress 0.55 picks frame 5, and progress 1 is clamped to the last frame.
    /// Each frame is scaled and centred on its point.
    /// </summary>
    private void DrawShipHitEffects(Graphics graphics)
    {
        PointF shipPosition = playerShip.Position;
        float angleInRadians = (playerShip.Heading - 90f) * MathF.PI / 180f;
        float forwardX = MathF.Cos(angleInRadians);
        float forwardY = MathF.Sin(angleInRadians);
        float rightX = -forwardY;
        float rightY = forwardX;
        foreach (ShipHitEffect effect in shipHitEffects)
        {
            int frameIndex = Math.Clamp(
                (int)(effect.Progress * shipHitFrames.Length),
                0,
                shipHitFrames.Length - 1);
            Image frame = shipHitFrames[frameIndex];
            float width = frame.Width * effect.Scale;
            float height = frame.Height * effect.Scale;
            PointF center;
            if (effect.IsAttachedToShip)
            {
                center = new PointF(
                    shipPosition.X
                    + forwardX * effect.ForwardOffset
                    + rightX * effect.RightOffset,
                    shipPosition.Y
                    + forwardY * effect.ForwardOffset
                    + rightY * effect.RightOffset);
            }
            else
            {
                center = effect.Position;
            }
            graphics.DrawImage(
                frame,
                center.X - width / 2f,
                center.Y - height / 2f,
                width,
                height);
        }
    }
    /// <summary>
    /// Converts the bitmap to a GDI bitmap, selects it into a memory DC compatible with the screen,
    /// and hands it to UpdateLayeredWindow at the window's current position. It uses per-pixel
    /// alpha plus a constant alpha. The finally block reselects the old bitmap before deleting the
    /// new one and releases both DCs, even if an exception is thrown.
    /// </summary>
    private void UpdateLayeredBitmap(Bitmap bitmap)
    {
        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        IntPtr bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
        IntPtr oldBitmap = SelectObject(memoryDc, bitmapHandle);
        try
        {
            SIZE size = new(bitmap.Width, bitmap.Height);
            POINT sourcePosition = new(0, 0);
            POINT destinationPosition = new(Left, Top);
            // A deselected game scales the spawn opacity by 150/255: a spawn alpha of 132 shows as
            // 132*150/255 = 77.
            byte alpha = DesktopInteractionState.GameSelected
                ? spawnAlpha
                : (byte)(spawnAlpha * InactiveShipAlpha / 255);
            BLENDFUNCTION blend = new()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = alpha,
                AlphaFormat = AC_SRC_ALPHA
            };
            UpdateLayeredWindow(
                Handle,
                screenDc,
                ref destinationPosition,
                ref size,
                memoryDc,
                ref sourcePosition,
                0,
                ref blend,
                ULW_ALPHA);
        }
        finally
        {
            SelectObject(memoryDc, oldBitmap);
            DeleteObject(bitmapHandle);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
    /// <summary>
    /// Turns a point in this window's client area into screen-local coordinates, the frame the ship
    /// uses, by adding the window's offset from the screen's origin.
    /// </summary>
    private Point LocalToBattlePoint(Point localPoint)
    {
        return new Point(
            Left - targetScreen.Bounds.Left + localPoint.X,
            Top - targetScreen.Bounds.Top + localPoint.Y);
    }
    private void OnShipOverlayMouseDown(object? sender, MouseEventArgs e)
    {
        Point battlePoint = LocalToBattlePoint(e.Location);
        // Clicks inside the window's box but outside the ship's shape are ignored.
        if (!playerShip.Contains(battlePoint))
        {
            return;
        }
        if (e.Button == MouseButtons.Left)
        {
            DesktopInteractionState.SelectGame();
            return;
        }
        // Under Mono a left button whose release went to a window that closed on the press (the
        // battle's start card) stays in e.Button, so the right button is tested as a flag.
        if ((e.Button & MouseButtons.Right) == 0)
        {
            return;
        }
        RefreshShipMenu();
        shipMenu.Show(this, e.Location);
    }
    /// <summary>
    /// Under X the focus reaches this window only after the right-click has opened the menu, and
    /// once a popup of the battle has closed, Mono hands the focus on from this window to the
    /// battle's (the modal one). Those focus changes are the game's own, so they do not close the
    /// menu; another application taking the focus deselects the game, and that closes it.
    /// </summary>
    private void OnShipMenuClosing(object? sender, ToolStripDropDownClosingEventArgs e)
    {
        if (e.CloseReason == ToolStripDropDownCloseReason.AppFocusChange)
        {
            e.Cancel = true;
        }
    }
    /// <summary>
    /// Anchor text and control mode are reread from the ship each time the menu opens, so the menu
    /// matches the ship's current state.
    /// </summary>
    private void RefreshShipMenu()
    {
        showHideHudItem.Text = hudVisible ? "Hide Menu" : "Show Menu";
        anchorItem.Text = playerShip.AnchorMenuText;
        followMouseItem.Checked = playerShip.FollowMouseEnabled;
        useKeyboardItem.Checked = playerShip.UseKeyboardEnabled;
    }
    private void OnShowHideHudClicked(object? sender, EventArgs e)
    {
        // Does not change hudVisible itself; the caller answers by calling SetHudVisible, which
        // updates the state and item text.
        bool newVisibility = !hudVisible;
        HudVisibilityRequested?.Invoke(newVisibility);
    }
    private void OnTreasureMapClicked(object? sender, EventArgs e)
    {
        TreasureMapRequested?.Invoke();
    }
    private void OnAnchorClicked(object? sender, EventArgs e)
    {
        playerShip.ToggleAnchor();
        anchorItem.Text = playerShip.AnchorMenuText;
        RenderShipWindow();
    }
    private void OnFollowMouseClicked(object? sender, EventArgs e)
    {
        // Follow-mouse and keyboard are shown as exclusive: checking one unchecks the other.
        playerShip.EnableFollowMouse();
        followMouseItem.Checked = true;
        useKeyboardItem.Checked = false;
    }
    private void OnUseKeyboardClicked(object? sender, EventArgs e)
    {
        playerShip.EnableKeyboard();
        useKeyboardItem.Checked = true;
        followMouseItem.Checked = false;
    }
    private void OnPauseClicked(object? sender, EventArgs e)
    {
        PauseRequested?.Invoke();
    }
    private void OnQuitBattleClicked(object? sender, EventArgs e)
    {
        QuitBattleRequested?.Invoke();
    }
    /// <summary>
    /// While true, the treasure-map item is left out, firing and wind boost are blocked, and both
    /// sound loops stay off.
    /// </summary>
    private bool battleMapOpen;
    /// <summary>
    /// Win32 entry points for pushing a bitmap to a layered window and for managing the device
    /// contexts and GDI objects that carry it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr windowHandle,
        IntPtr destinationDc,
        ref POINT destinationPosition,
        ref SIZE size,
        IntPtr sourceDc,
        ref POINT sourcePosition,
        int colorKey,
        ref BLENDFUNCTION blend,
        int flags);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr deviceContext);
    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(
        IntPtr deviceContext,
        IntPtr drawingObject);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr drawingObject);
    /// <summary>
    /// Sequential layouts matching Win32 POINT and SIZE, passed by reference to
    /// UpdateLayeredWindow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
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
    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int Width;
        public int Height;
        public SIZE(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
    /// <summary>
    /// Four packed bytes, the blend layout UpdateLayeredWindow reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTTRANSPARENT = -1;
    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;
    /// <summary>
    /// For hit testing, the cursor point is unpacked as signed 16-bit halves, so positions on
    /// monitors left of or above the primary stay negative, then converted to screen-local. Only
    /// points over the ship report client; elsewhere the window reports itself transparent, so
    /// clicks there are not taken by this window.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == WM_NCHITTEST)
        {
            int screenX = unchecked((short)(long)message.LParam);
            int screenY = unchecked((short)((long)message.LParam >> 16));
            Point localPoint = new(
                screenX - targetScreen.Bounds.Left,
                screenY - targetScreen.Bounds.Top);
            message.Result = playerShip.Contains(localPoint)
                ? (IntPtr)HTCLIENT
                : (IntPtr)HTTRANSPARENT;
            return;
        }
        base.WndProc(ref message);
    }
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // UpdateLayeredWindow only works on a window with this style.
            parameters.ExStyle |= WS_EX_LAYERED;
            return parameters;
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The static SelectionChanged handler is removed first. The timer is stopped and unhooked
        // before images are disposed, so no tick draws with them. Then the sounds, images, overlay
        // and menu are released and the handlers detached.
        if (disposing)
        {
            DesktopInteractionState.SelectionChanged -= OnDesktopInteractionSelectionChanged;
            movementTimer.Stop();
            SoundManager.StopSailingLoop();
            SoundManager.StopTackingLoop();
            sailingSoundActive = false;
            tackingSoundActive = false;
            movementTimer.Tick -= OnMovementTimerTick;
            movementTimer.Dispose();
            activeCannonballs.Clear();
            activeMissEffects.Clear();
            foreach (Image frame in shipHitFrames)
            {
                frame.Dispose();
            }
            shipHitEffects.Clear();
            cannonOverlayForm?.Close();
            cannonOverlayForm?.Dispose();
            cannonOverlayForm = null;
            cannonballImage?.Dispose();
            cannonballShadowImage?.Dispose();
            MouseDown -= OnShipOverlayMouseDown;
            showHideHudItem.Click -= OnShowHideHudClicked;
            treasureMapItem.Click -= OnTreasureMapClicked;
            anchorItem.Click -= OnAnchorClicked;
            followMouseItem.Click -= OnFollowMouseClicked;
            useKeyboardItem.Click -= OnUseKeyboardClicked;
            pauseItem.Click -= OnPauseClicked;
            quitBattleItem.Click -= OnQuitBattleClicked;
            shipMenu.Dispose();
        }
        base.Dispose(disposing);
    }
}
