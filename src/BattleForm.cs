using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Combat;
using DesktopGalleonReborn.Game.Battle;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DesktopGalleonReborn;

public sealed class BattleForm : Form
{
    /// <summary>
    /// Most overlays and popups are created on this screen, and ConfigureForm sizes the window to
    /// its full Bounds, so ClientSize equals the screen size that spawn areas, obstacle movement
    /// and enemy ships are built against.
    /// </summary>
    private readonly Screen targetScreen;

    /// <summary>
    /// The three map fields are non-null only between opening a battle or victory map and closing
    /// it; each teardown path unhooks their events, disposes them and sets them back to null, so
    /// handlers test for null and IsDisposed first.
    /// </summary>
    private MapForm? activeBattleMapForm;

    private MapMessageForm? activeBattleMapMessageForm;

    private BattleMapOverlayForm? activeBattleMapOverlayForm;

    /// <summary>
    /// Player ship overlay: raises the input, volley, recharge and sinking events handled here,
    /// exposes the player's cannonballs for barrel hits, and is handed to every enemy overlay at
    /// construction, so it must exist before the first enemy spawns.
    /// </summary>
    private BattleShipOverlayForm? battleShipOverlayForm;

    /// <summary>
    /// Draws battleHud in its own window; battleHud setters change only the model, so each change
    /// here is followed by RefreshHud on this overlay.
    /// </summary>
    private BattleHudOverlayForm? battleHudOverlayForm;

    /// <summary>
    /// Shared HUD model: the HUD overlay and the battle map overlay both receive this instance, and
    /// its click events are routed to the OnHud handlers.
    /// </summary>
    private readonly BattleHud battleHud;
    /// <summary>
    /// Player ship model shared with the ship overlay and every enemy overlay; its position feeds
    /// spawn distances, pickup bounds, barrel and storm-cloud checks and the saved campaign
    /// position.
    /// </summary>
    private readonly BattleShip playerShip;

    /// <summary>
    /// Holds hull, lives, gold, wind and the battle result; every timer tick and DamagePlayer check
    /// IsBattleActive here, and HUD values are read back from it after each change instead of being
    /// computed locally.
    /// </summary>
    private readonly BattleSession battleSession;
    /// <summary>
    /// Order matters: spawn conditions treat the last entry as the previous enemy, so enemies are
    /// appended when spawned and removed as soon as they are destroyed.
    /// </summary>
    private readonly List<ActiveEnemy> activeEnemies = new();
    private readonly List<BattlePowerUp> activePowerUps = new();
    private readonly List<BattleObstacle> activeObstacles = new();
    /// <summary>
    /// Each obstacle and power-up gets one overlay entry, added together with its list entry and
    /// removed together with it, so a lookup by model finds its window.
    /// </summary>
    private readonly Dictionary<BattleObstacle, BattleObstacleOverlayForm> obstacleOverlays = new();
    private readonly Dictionary<BattlePowerUp, BattlePowerUpOverlayForm> powerUpOverlays = new();
    /// <summary>
    /// Queue of enemy definitions for this battle or free-play wave: NextEnemyDefinition is the
    /// next one to spawn, is null after the last, and MarkCurrentEnemyAsSpawned advances it.
    /// </summary>
    private readonly BattleEncounter battleEncounter;
    /// <summary>
    /// Remembered HUD visibility, applied when the HUD and ship overlays are created and when the
    /// ship overlay is resumed.
    /// </summary>
    private bool battleHudVisible = true;
    /// <summary>
    /// All four timers run on the UI thread and start in OnShown; their countdowns subtract a fixed
    /// step matching each interval (0.05 s for 50 ms, 0.016 s for 16 ms, 0.033 s for 33 ms) instead
    /// of measuring elapsed time.
    /// </summary>
    private readonly System.Windows.Forms.Timer encounterSpawnTimer = new();
    private readonly System.Windows.Forms.Timer enemyInteractionTimer = new();
    private readonly System.Windows.Forms.Timer powerUpTimer = new();
    private readonly System.Windows.Forms.Timer obstacleTimer = new();
    private readonly string islandName;
    private readonly int battleNumber;
    private readonly bool freePlayMode;
    /// <summary>
    /// Static so the player's last position and heading carry from one campaign battle form to the
    /// next; set when moving on to the next battle, cleared after a campaign defeat, and used only
    /// outside free play once at least one battle is completed.
    /// </summary>
    private static PointF? campaignBattlePosition;
    private static float campaignBattleHeading;
    /// <summary>
    /// True when the constructor placed the ship at the saved campaign position; the ship overlay
    /// receives its inverse.
    /// </summary>
    private bool restoredCampaignBattlePosition;
    /// <summary>
    /// Set while the pause menu, quit confirmation or any map is showing; the timers and the map,
    /// pause, quit and HUD show/hide methods all return early while it is set.
    /// </summary>
    private bool battlePaused;
    /// <summary>
    /// Shield hits, kept in 0..3 by SetPlayerDefenseCharges; each barrel hit or enemy cannon hit on
    /// the player uses one charge instead of damaging the hull.
    /// </summary>
    private int playerDefenseCharges;
    /// <summary>
    /// Active special ammo and the volleys it has left; ActivateCannonPowerUp sets two volleys and
    /// OnPlayerVolleyFired counts them down and reverts to regular ammo at zero.
    /// </summary>
    private PlayerCannonPowerUp activeCannonPowerUp = PlayerCannonPowerUp.None;
    private int specialCannonVolleysRemaining;
    /// <summary>
    /// battleMapOpen covers both the battle map and the victory map, battleMapMessageOpen is set
    /// while the map's popup message is showing, and battleMapClosing blocks re-entry while
    /// CloseBattleMap tears the forms down.
    /// </summary>
    private bool battleMapOpen;
    private bool battleMapClosing;
    private bool battleMapMessageOpen;
    /// <summary>
    /// Blocks a second defeat popup while the modal defeat dialog is up.
    /// </summary>
    private bool defeatPopupOpen;
    /// <summary>
    /// Keeps CompleteFreePlayWave from running twice.
    /// </summary>
    private bool freePlayWaveComplete;
    /// <summary>
    /// Seconds until the next power-up wave; counts down only while the power-up timer runs
    /// unpaused and the player is not sinking.
    /// </summary>
    private float powerUpDropSecondsRemaining;
    /// <summary>
    /// The power-up wave gap is drawn uniformly from 12-26 s in a campaign battle and 8-16 s in
    /// free play.
    /// </summary>
    private const float MinimumPowerUpDropIntervalSeconds = 12.0f;
    private const float MaximumPowerUpDropIntervalSeconds = 26.0f;
    private const float FreePlayMinimumPowerUpDropIntervalSeconds = 8.0f;
    private const float FreePlayMaximumPowerUpDropIntervalSeconds = 16.0f;
    /// <summary>
    /// Seconds until the next barrel roll; storm clouds keep their own countdown but draw from the
    /// same interval constants.
    /// </summary>
    private float obstacleSpawnSecondsRemaining;
    /// <summary>
    /// The obstacle gap is 14-28 s in a campaign battle and 10-20 s in free play, for both barrels
    /// and storm clouds.
    /// </summary>
    private const float MinimumObstacleSpawnIntervalSeconds = 14.0f;
    private const float MaximumObstacleSpawnIntervalSeconds = 28.0f;
    private const float FreePlayMinimumObstacleSpawnIntervalSeconds = 10.0f;
    private const float FreePlayMaximumObstacleSpawnIntervalSeconds = 20.0f;
    /// <summary>
    /// Chance that a barrel appears when a barrel roll comes up and none is live.
    /// </summary>
    private const float BarrelSpawnChance = 0.50f;
    private const float FreePlayBarrelSpawnChance = 0.70f;
    /// <summary>
    /// Chance that a storm cloud appears when its roll comes up and no cloud is live.
    /// </summary>
    private float stormCloudSpawnSecondsRemaining;
    private const float StormCloudSpawnChance = 0.60f;
    private const float FreePlayStormCloudSpawnChance = 0.70f;
    /// <summary>
    /// Time left before another battle-start sound may play; 0.5 s at the spawn timer's 0.05 s step
    /// is ten spawn ticks, so several enemies spawned together play one sound.
    /// </summary>
    private float battleStartSoundCooldownSeconds;
    private const float BattleStartSoundCooldownSeconds = 0.50f;
    /// <summary>
    /// Background sprite preparation started by the constructor; the exception is written by the
    /// worker and read on the UI thread when a needed frame set is still missing.
    /// </summary>
    private Task? enemyFramePreloadTask;
    private Exception? enemyFramePreloadException;

    /// <summary>
    /// Outcome values for the caller to read once the form has closed.
    /// </summary>
    public float EndingPlayerHull => battleSession.PlayerHull;
    public int EndingPlayerLives => battleSession.PlayerLives;
    public int GoldEarned => battleSession.GoldEarned;

    /// <summary>
    /// Steps run in dependency order: ConfigureForm first so ClientSize is the screen size when the
    /// ship is built, the session after the ship so its starting hull can be applied, and the
    /// encounter before StartEnemyFramePreload, which reads its definitions. Timers get their
    /// intervals and handlers here but start only in OnShown.
    /// </summary>
    public BattleForm(Screen targetScreen, string islandName = "Port Royal", int battleNumber = 1, float startingPlayerHull = BattleSession.MaximumHull, int startingPlayerLives = BattleSession.MaximumLives, bool freePlayMode = false)
    {
        this.targetScreen = targetScreen;
        this.islandName = islandName;
        this.battleNumber = battleNumber;
        this.freePlayMode = freePlayMode;

        ConfigureForm();

        battleHud = new BattleHud();

        playerShip = new BattleShip(ClientSize);
        // The saved position is applied only in campaign battles after at least one win and only
        // when an earlier form stored one.
        if (!freePlayMode && CampaignProgress.CompletedBattleCount > 0 && campaignBattlePosition.HasValue)
        {
            playerShip.RestoreCampaignBattleState(campaignBattlePosition.Value, campaignBattleHeading);
            restoredCampaignBattlePosition = true;
        }

        // The wind is chosen before the session because BattleSession takes it at construction;
        // the HUD and ship get the same value below.
        BattleWindDirection wind = RandomizeBattleWindDirection();

        battleSession = new BattleSession(wind, startingPlayerHull, startingPlayerLives);
        // Mirrors the starting hull, lives and saved total gold into the ship and HUD so the first
        // frame shows the carried-over values.
        playerShip.SetHullPercent(battleSession.PlayerHullPercent);
        battleHud.SetDisplayedLives(battleSession.PlayerLives);
        battleHud.SetHullPercent(battleSession.PlayerHullPercent);
        battleHud.SetDisplayedGold(SaveGameManager.TotalGold);

        if (freePlayMode)
        {
            battleEncounter = BattleEncounter.CreateFreePlayWave();
        }
        else
        {
            battleEncounter = BattleEncounter.CreateBattle(islandName, battleNumber);
        }

        // Must follow the encounter assignment, because the preload walks
        // battleEncounter.EnemyDefinitions.
        StartEnemyFramePreload();
        battleHud.SetWindDirection(wind);
        playerShip.SetBattleWindDirection(wind);
        battleHud.MapClicked += OnHudMapClicked;
        battleHud.PauseClicked += OnHudPauseClicked;
        battleHud.CloseClicked += OnHudCloseClicked;
        battleHud.HideClicked += OnHudHideClicked;
        // Placed again in OnShown once the form is on screen.
        battleHud.InitializePosition(ClientSize);

        KeyDown += OnBattleFormKeyDown;

        encounterSpawnTimer.Interval = 50;
        encounterSpawnTimer.Tick += OnEncounterSpawnTimerTick;

        enemyInteractionTimer.Interval = 16;
        enemyInteractionTimer.Tick += OnEnemyInteractionTimerTick;

        powerUpTimer.Interval = 33;
        powerUpTimer.Tick += OnPowerUpTimerTick;

        obstacleTimer.Interval = 16;
        obstacleTimer.Tick += OnObstacleTimerTick;
    }

    /// <summary>
    /// Collects the distinct ship type and sail colour pairs the encounter needs that
    /// EnemyShipFrameCache lacks, then prepares them on a thread-pool task so enemy spawns do not
    /// stall the UI. Example: three definitions where two share a type and colour and the third is
    /// already cached leave one pair to prepare. If nothing is missing, no task starts and
    /// enemyFramePreloadTask stays null.
    /// </summary>
    private void StartEnemyFramePreload()
    {
        List<(EnemyShip.EnemyShipType ShipType, EnemySailColor SailColor)> requiredFrameSets = new();
        HashSet<(EnemyShip.EnemyShipType, EnemySailColor)> uniqueFrameSets = new();

        foreach (EnemySpawnDefinition definition in battleEncounter.EnemyDefinitions)
        {
            (EnemyShip.EnemyShipType, EnemySailColor) frameSetKey = (definition.ShipType, definition.SailColor);

            // HashSet.Add returns false for a pair already seen, so each pair is queued once.
            if (!uniqueFrameSets.Add(frameSetKey))
            {
                continue;
            }

            if (EnemyShipFrameCache.Contains(definition.ShipType, definition.SailColor))
            {
                continue;
            }

            requiredFrameSets.Add(frameSetKey);
        }

        if (requiredFrameSets.Count == 0)
        {
            return;
        }

        // Copied to a local so the worker uses a plain value instead of reading the form from
        // another thread.
        Size battleAreaSize = ClientSize;

        enemyFramePreloadTask = Task.Run(() =>
        {
            try
            {
                foreach ((EnemyShip.EnemyShipType shipType, EnemySailColor sailColor) in requiredFrameSets)
                {
                    // Checked again because the cache may have gained the set since the list was
                    // built.
                    if (EnemyShipFrameCache.Contains(shipType, sailColor))
                    {
                        continue;
                    }

                    using EnemyShip preloadShip = new EnemyShip(
                        shipType,
                        sailColor,
                        battleAreaSize,
                        PointF.Empty);

                    // A throwaway ship at PointF.Empty is built only to fill the shared cache and
                    // is disposed at the end of each loop pass.
                    preloadShip.PrepareSharedScaledFrames();
                }
            }
            catch (Exception exception)
            {
                // The task itself ends normally; the stored exception only surfaces when
                // EvaluateEncounterSpawns needs a frame set that is still missing, where it is
                // wrapped and thrown.
                enemyFramePreloadException = exception;
            }
        });
    }

    /// <summary>
    /// Uniform pick over every value of the enum.
    /// </summary>
    private static BattleWindDirection RandomizeBattleWindDirection()
    {
        BattleWindDirection[] directions = Enum.GetValues<BattleWindDirection>();
        return directions[Random.Shared.Next(directions.Length)];
    }

    /// <summary>
    /// Picks a wind different from the current one by redrawing until it changes, which relies on
    /// the enum having more than one value, then pushes it to the session, HUD, player ship and
    /// each active enemy so all agree.
    /// </summary>
    private void RandomizeCurrentWindDirection()
    {
        BattleWindDirection currentDirection = battleSession.WindDirection;
        BattleWindDirection[] directions = Enum.GetValues<BattleWindDirection>();

        BattleWindDirection nextDirection;

        do
        {
            nextDirection = directions[Random.Shared.Next(directions.Length)];
        }
        while (nextDirection == currentDirection);

        battleSession.ChangeWindDirection(nextDirection);
        battleHud.SetWindDirection(nextDirection);
        battleHudOverlayForm?.RefreshHud();
        playerShip.SetBattleWindDirection(nextDirection);

        // Enemies spawned later read the session's wind in SpawnCurrentEncounterEnemy, so only
        // those already active need updating here.
        foreach (ActiveEnemy activeEnemy in activeEnemies)
        {
            activeEnemy.Ship.SetBattleWindDirection(nextDirection);
        }
    }

    /// <summary>
    /// Makes the form a borderless, topmost window covering the whole target screen without a
    /// taskbar entry. KeyPreview lets OnBattleFormKeyDown see Escape before any control, and double
    /// buffering stays off because the window's pixels come from RenderLayeredWindow rather than
    /// OnPaint.
    /// </summary>
    private void ConfigureForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = targetScreen.Bounds;
        ShowInTaskbar = false;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = false;
    }

    /// <summary>
    /// The layered surface needs a handle, so it is first rendered here. The HUD overlay is created
    /// before the ship overlay, and the ship overlay before the first EvaluateEncounterSpawns,
    /// because enemy overlays take the ship overlay in their constructor. Enemies marked
    /// Immediately appear before the timers start, and each countdown is scheduled before its timer
    /// ticks.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        battleHud.InitializePosition(ClientSize);
        RenderLayeredWindow();
        CreateBattleHudOverlay();
        CreateBattleShipOverlay();
        EvaluateEncounterSpawns();
        ScheduleNextPowerUpDrop();
        ScheduleNextObstacleSpawn();
        ScheduleNextStormCloudSpawn();
        encounterSpawnTimer.Start();
        enemyInteractionTimer.Start();
        powerUpTimer.Start();
        obstacleTimer.Start();
        Activate();
        BringToFront();
        Focus();
        battleHudOverlayForm?.BringToFront();
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Creates the HUD overlay once and reuses a live instance. Show(this) makes it owned by the
    /// battle form, and visibility is applied after Show from the remembered battleHudVisible.
    /// </summary>
    private void CreateBattleHudOverlay()
    {
        if (battleHudOverlayForm is not null && !battleHudOverlayForm.IsDisposed)
        {
            return;
        }

        battleHudOverlayForm = new BattleHudOverlayForm(targetScreen, battleHud);
        battleHudOverlayForm.FormClosed += OnBattleHudOverlayClosed;
        battleHudOverlayForm.HudMoved += OnBattleHudMoved;
        battleHudOverlayForm.HudDragEnded += BringBattleCombatLayersToFront;
        battleHudOverlayForm.Show(this);
        battleHudOverlayForm.SetHudVisible(battleHudVisible);
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Unhooks and drops a HUD overlay that closed on its own so CreateBattleHudOverlay can build a
    /// fresh one later.
    /// </summary>
    private void OnBattleHudOverlayClosed(object? sender, FormClosedEventArgs e)
    {
        if (battleHudOverlayForm is null)
        {
            return;
        }

        battleHudOverlayForm.FormClosed -= OnBattleHudOverlayClosed;
        battleHudOverlayForm.HudMoved -= OnBattleHudMoved;
        battleHudOverlayForm.HudDragEnded -= BringBattleCombatLayersToFront;
        battleHudOverlayForm.Dispose();
        battleHudOverlayForm = null;
    }

    /// <summary>
    /// Keeps the map overlay aligned with the HUD while the HUD is dragged during an open map.
    /// </summary>
    private void OnBattleHudMoved()
    {
        if (activeBattleMapOverlayForm is not null && !activeBattleMapOverlayForm.IsDisposed)
        {
            activeBattleMapOverlayForm.SyncToHudPosition();
        }
    }

    /// <summary>
    /// Ignored while a map is already open so a second map is not stacked.
    /// </summary>
    private void OnHudMapClicked()
    {
        if (battleMapOpen)
        {
            return;
        }

        OpenBattleMap();
    }

    /// <summary>
    /// With a map open the request is refused while its message is up or it is closing; otherwise
    /// the map closes first and the pause menu opens afterwards, since OpenPauseMenu refuses to run
    /// while a map is open.
    /// </summary>
    private void OnHudPauseClicked()
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            OpenPauseMenuFromBattleMap();
            return;
        }

        OpenPauseMenu();
    }

    /// <summary>
    /// On the map the close button returns to battle; during battle it asks whether to quit.
    /// </summary>
    private void OnHudCloseClicked()
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            CloseBattleMap();
            return;
        }

        OpenBattleQuitConfirmation();
    }

    /// <summary>
    /// On the map hiding applies to the map HUD; during battle it hides the battle HUD.
    /// </summary>
    private void OnHudHideClicked()
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            HideBattleMapHud();
            return;
        }

        HideBattleHud();
    }

    /// <summary>
    /// Creates the player ship overlay once and wires its events. The third constructor argument is
    /// true only when no saved campaign position was restored. The cannon target provider lets the
    /// overlay ask for the nearest live enemy whenever it needs one, and Show(this) makes the
    /// overlay owned by the battle form.
    /// </summary>
    private void CreateBattleShipOverlay()
    {
        if (battleShipOverlayForm is not null && !battleShipOverlayForm.IsDisposed)
        {
            return;
        }

        battleShipOverlayForm = new BattleShipOverlayForm(targetScreen, playerShip, !restoredCampaignBattlePosition);
        battleShipOverlayForm.SetCannonTargetProvider(GetNearestEnemyPositionForPlayer);
        battleShipOverlayForm.HudVisibilityRequested += OnShipHudVisibilityRequested;
        battleShipOverlayForm.TreasureMapRequested += OpenBattleMap;
        battleShipOverlayForm.PauseRequested += OnShipPauseRequested;
        battleShipOverlayForm.QuitBattleRequested += OnShipQuitBattleRequested;
        battleShipOverlayForm.CannonRechargeChanged += OnCannonRechargeChanged;
        battleShipOverlayForm.WindBoostChanged += OnWindBoostChanged;
        battleShipOverlayForm.PlayerVolleyFired += OnPlayerVolleyFired;
        battleShipOverlayForm.PlayerSinkingFinished += OnPlayerSinkingFinished;
        battleShipOverlayForm.TestPlayerDamageRequested += OnTestPlayerDamageRequested;
        battleShipOverlayForm.FormClosed += OnBattleShipOverlayClosed;
        battleShipOverlayForm.SetHudVisible(battleHudVisible);
        battleShipOverlayForm.Show(this);
        battleShipOverlayForm.BringCombatLayersToFront();
    }

    /// <summary>
    /// Returns the position of the closest enemy that is not destroyed, not sinking and still has a
    /// live overlay, or null when none qualifies. Squared distances avoid a square root: enemies
    /// 300 and 400 away give 90000 and 160000, and the first wins. Because equal distances are
    /// skipped by &gt;=, a tie keeps the earlier list entry.
    /// </summary>
    private PointF? GetNearestEnemyPositionForPlayer()
{
    PointF playerPosition = playerShip.Position;
    PointF? nearestEnemyPosition = null;
    float nearestDistanceSquared = float.MaxValue;

    for (int i = 0; i < activeEnemies.Count; i++)
    {
        ActiveEnemy activeEnemy = activeEnemies[i];
        EnemyShip enemyShip = activeEnemy.Ship;

        if (enemyShip.IsDestroyed || enemyShip.IsSinking || activeEnemy.Overlay.IsDisposed)
        {
            continue;
        }

        float deltaX = enemyShip.Position.X - playerPosition.X;
        float deltaY = enemyShip.Position.Y - playerPosition.Y;
        float distanceSquared = deltaX * deltaX + deltaY * deltaY;

        if (distanceSquared >= nearestDistanceSquared)
        {
            continue;
        }

        nearestDistanceSquared = distanceSquared;
        nearestEnemyPosition = enemyShip.Position;
    }

    return nearestEnemyPosition;
}

    /// <summary>
    /// Gives every enemy overlay that is still alive the shared list of active enemies; called
    /// after each spawn and each destruction so overlays see the current set.
    /// </summary>
    private void RefreshEnemyFriendlyFireTargets()
    {
        for (int i = 0; i < activeEnemies.Count; i++)
        {
            ActiveEnemy activeEnemy = activeEnemies[i];

            if (activeEnemy.Overlay.IsDisposed)
            {
                continue;
            }

            activeEnemy.Overlay.SetFriendlyFireTargets(activeEnemies);
        }
    }

    /// <summary>
    /// Spawns a drifting barrel inside a 180-pixel inset from each edge; Math.Max keeps the range
    /// from inverting on a small screen. Averaging two uniform draws makes each coordinate
    /// triangular, so spawns cluster toward the middle: on a 1920-pixel width X spans 180-1740 and
    /// lands near 960 most often.
    /// </summary>
    private void SpawnRandomBarrel()
    {
        float minimumX = 180.0f;
        float maximumX = Math.Max(minimumX, ClientSize.Width - 180.0f);
        float minimumY = 180.0f;
        float maximumY = Math.Max(minimumY, ClientSize.Height - 180.0f);
        float spawnXRandom = ((float)Random.Shared.NextDouble() + (float)Random.Shared.NextDouble()) / 2.0f;
        float spawnYRandom = ((float)Random.Shared.NextDouble() + (float)Random.Shared.NextDouble()) / 2.0f;

        PointF spawnPosition = new PointF(
            minimumX + (spawnXRandom * (maximumX - minimumX)),
            minimumY + (spawnYRandom * (maximumY - minimumY)));

        // Heading is one of eight directions 45 degrees apart plus up to 12 degrees of drift
        // either way. X uses sine and Y the negated cosine, so 0 degrees moves up the screen: a
        // draw of 2 with no drift gives 90 degrees and velocity (150, about 0), moving right.
        float cardinalHeadingDegrees = Random.Shared.Next(8) * 45.0f;
        float driftOffsetDegrees = ((float)Random.Shared.NextDouble() * 2.0f - 1.0f) * 12.0f;
        float travelHeadingRadians = (cardinalHeadingDegrees + driftOffsetDegrees) * MathF.PI / 180.0f;
        PointF travelVelocity = new PointF(
            MathF.Sin(travelHeadingRadians) * 150.0f,
            -MathF.Cos(travelHeadingRadians) * 150.0f);

        SpinningBarrel barrel = new SpinningBarrel(spawnPosition, travelVelocity);
        BattleObstacleOverlayForm overlay = new BattleObstacleOverlayForm(targetScreen, barrel);

        activeObstacles.Add(barrel);
        obstacleOverlays.Add(barrel, overlay);

        overlay.Show(this);
        overlay.SyncToObstacle();
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Same placement and heading rules as SpawnRandomBarrel, with a speed of 145 and a storm
    /// sound.
    /// </summary>
    private void SpawnRandomStormCloud()
    {
        float minimumX = 180.0f;
        float maximumX = Math.Max(minimumX, ClientSize.Width - 180.0f);
        float minimumY = 180.0f;
        float maximumY = Math.Max(minimumY, ClientSize.Height - 180.0f);
        float spawnXRandom = ((float)Random.Shared.NextDouble() + (float)Random.Shared.NextDouble()) / 2.0f;
        float spawnYRandom = ((float)Random.Shared.NextDouble() + (float)Random.Shared.NextDouble()) / 2.0f;

        PointF spawnPosition = new PointF(
            minimumX + (spawnXRandom * (maximumX - minimumX)),
            minimumY + (spawnYRandom * (maximumY - minimumY)));

        float cardinalHeadingDegrees = Random.Shared.Next(8) * 45.0f;
        float driftOffsetDegrees = ((float)Random.Shared.NextDouble() * 2.0f - 1.0f) * 12.0f;
        float travelHeadingRadians = (cardinalHeadingDegrees + driftOffsetDegrees) * MathF.PI / 180.0f;
        PointF travelVelocity = new PointF(
            MathF.Sin(travelHeadingRadians) * 145.0f,
            -MathF.Cos(travelHeadingRadians) * 145.0f);

        StormCloud cloud = new StormCloud(spawnPosition, travelVelocity);
        BattleObstacleOverlayForm overlay = new BattleObstacleOverlayForm(targetScreen, cloud);

        activeObstacles.Add(cloud);
        obstacleOverlays.Add(cloud, overlay);

        SoundManager.PlayStormCloud();

        overlay.Show(this);
        overlay.SyncToObstacle();
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Draws a uniform gap between the mode's minimum and maximum: in a campaign battle a draw of
    /// 0.5 gives 14 + 0.5 × 14 = 21 s.
    /// </summary>
    private void ScheduleNextObstacleSpawn()
    {
        float minimumInterval = freePlayMode
            ? FreePlayMinimumObstacleSpawnIntervalSeconds
            : MinimumObstacleSpawnIntervalSeconds;
        float maximumInterval = freePlayMode
            ? FreePlayMaximumObstacleSpawnIntervalSeconds
            : MaximumObstacleSpawnIntervalSeconds;

        obstacleSpawnSecondsRemaining = minimumInterval + ((float)Random.Shared.NextDouble() * (maximumInterval - minimumInterval));
    }

    /// <summary>
    /// A separate countdown from the barrel one but the same interval range, so barrels and clouds
    /// roll independently.
    /// </summary>
    private void ScheduleNextStormCloudSpawn()
    {
        float minimumInterval = freePlayMode
            ? FreePlayMinimumObstacleSpawnIntervalSeconds
            : MinimumObstacleSpawnIntervalSeconds;
        float maximumInterval = freePlayMode
            ? FreePlayMaximumObstacleSpawnIntervalSeconds
            : MaximumObstacleSpawnIntervalSeconds;

        stormCloudSpawnSecondsRemaining = minimumInterval + ((float)Random.Shared.NextDouble() * (maximumInterval - minimumInterval));
    }

/// <summary>
/// Places one pickup, records it with its overlay, shows the overlay owned by the battle form and
/// restacks so it sits in the combat layer order.
/// </summary>
private void SpawnPowerUp(BattlePowerUpType type)
{
    PointF spawnPosition = GetRandomPowerUpSpawnPosition();
    BattlePowerUp powerUp = new BattlePowerUp(type, spawnPosition);
    BattlePowerUpOverlayForm overlay = new BattlePowerUpOverlayForm(targetScreen, powerUp);

    activePowerUps.Add(powerUp);
    powerUpOverlays.Add(powerUp, overlay);

    overlay.Show(this);
    overlay.SyncToPowerUpPosition();
    BringBattleCombatLayersToFront();
}

/// <summary>
/// Example in free play: a draw of 0.25 gives 8 + 0.25 × 8 = 10 s until the next wave.
/// </summary>
private void ScheduleNextPowerUpDrop()
{
    float minimumInterval = freePlayMode ? FreePlayMinimumPowerUpDropIntervalSeconds : MinimumPowerUpDropIntervalSeconds;
    float maximumInterval = freePlayMode ? FreePlayMaximumPowerUpDropIntervalSeconds : MaximumPowerUpDropIntervalSeconds;

    powerUpDropSecondsRemaining = minimumInterval + ((float)Random.Shared.NextDouble() * (maximumInterval - minimumInterval));
}

/// <summary>
/// Rolls 0-999 to decide how many pickups drop. Free play: 1 at 25%, 2 at 20%, 3 at 15%, 4 at 20%,
/// 5 at 12%, 6 at 8%. Campaign: 1 at 68%, 2 at 20%, 3 at 8%, 4 at 3%, 5 at 0.8%, 6 at 0.2%. Each
/// pickup is added before the next is placed, so later ones in a wave keep their distance from
/// earlier ones.
/// </summary>
private void SpawnRandomPowerUpWave()
{
    int roll = Random.Shared.Next(1000);
    int amountToSpawn;

    if (freePlayMode)
{
    if (roll < 800)
    {
        amountToSpawn = roll < 250 ? 1 : roll < 450 ? 2 : roll < 600 ? 3 : 4;
    }
    else
    {
        amountToSpawn = roll < 920 ? 5 : 6;
    }
}
    else
    {
        if (roll < 990)
        {
            amountToSpawn = roll < 680 ? 1 : roll < 880 ? 2 : roll < 960 ? 3 : 4;
        }
        else
        {
            amountToSpawn = roll < 998 ? 5 : 6;
        }
    }

    for (int i = 0; i < amountToSpawn; i++)
    {
        SpawnPowerUp(GetRandomEligiblePowerUpType());
    }
}

    /// <summary>
    /// Weighted pick: each entry claims a band as wide as its weight, and a random number below the
    /// total picks the band. Campaign weights total 224, so Gold is 60/224, about 27%; free play
    /// totals 300 and Gold is 150 of it. Example in a campaign battle: a draw of 70 passes Gold's
    /// band ending at 60 and lands in WindBoost's band ending at 82.
    /// </summary>
    private BattlePowerUpType GetRandomEligiblePowerUpType()
{
    List<(BattlePowerUpType Type, int Weight)> powerUpWeights = new()
    {
        (BattlePowerUpType.Gold, freePlayMode ? 150 : 60),
        (BattlePowerUpType.WindBoost, freePlayMode ? 15 : 22),
        (BattlePowerUpType.WindDirection, freePlayMode ? 15 : 22),
        (BattlePowerUpType.Defense1, 20),
        (BattlePowerUpType.Health1, 20),
        (BattlePowerUpType.DoubleDamage, 15),
        (BattlePowerUpType.Defense2, 12),
        (BattlePowerUpType.Health2, 12),
        (BattlePowerUpType.FireCannons, 11),
        (BattlePowerUpType.Health3, 8),
        (BattlePowerUpType.Defense3, 8),
        (BattlePowerUpType.Life, 7),
        (BattlePowerUpType.GoldenCannons, 7),
    };

    // Ghost cannons can drop only in the third Del Fuego battle, adding 14 to the total weight.
    if (islandName == "Del Fuego" && battleNumber == 3)
    {
        powerUpWeights.Add((BattlePowerUpType.GhostCannons, 14));
    }

    int totalWeight = 0;

    foreach ((BattlePowerUpType _, int weight) in powerUpWeights)
    {
        totalWeight += weight;
    }

    int randomWeight = Random.Shared.Next(totalWeight);
    int runningWeight = 0;

    foreach ((BattlePowerUpType type, int weight) in powerUpWeights)
    {
        runningWeight += weight;

        if (randomWeight < runningWeight)
        {
            return type;
        }
    }

    return BattlePowerUpType.Gold;
}

    /// <summary>
    /// Closes and disposes every pickup window, then disposes the models and empties both
    /// collections; used when a battle or wave ends.
    /// </summary>
    private void ClearAllPowerUps()
    {
        foreach (BattlePowerUpOverlayForm overlay in powerUpOverlays.Values)
        {
            if (!overlay.IsDisposed)
            {
                overlay.Close();
                overlay.Dispose();
            }
        }

        powerUpOverlays.Clear();

        foreach (BattlePowerUp powerUp in activePowerUps)
        {
            powerUp.Dispose();
        }

        activePowerUps.Clear();
    }

    /// <summary>
    /// Tries up to 50 uniform points inside a 180-pixel edge inset, rejecting any closer than 550
    /// to the player or 160 to an existing pickup. If every try fails it falls back to a fixed
    /// point at 75% of the width and 25% of the height, e.g. (1440, 270) on 1920×1080, which skips
    /// both distance checks.
    /// </summary>
    private PointF GetRandomPowerUpSpawnPosition()
    {
    PointF playerPosition = playerShip.Position;
    const float edgeMargin = 180.0f;
    const float pickupClusterDistance = 160.0f;
    const int maximumAttempts = 50;

    float minimumX = edgeMargin;
    float maximumX = Math.Max(minimumX, ClientSize.Width - edgeMargin);
    float minimumY = edgeMargin;
    float maximumY = Math.Max(minimumY, ClientSize.Height - edgeMargin);

    for (int attempt = 0; attempt < maximumAttempts; attempt++)
    {
        float spawnX = minimumX + ((float)Random.Shared.NextDouble() * (maximumX - minimumX));
        float spawnY = minimumY + ((float)Random.Shared.NextDouble() * (maximumY - minimumY));

        float playerDeltaX = spawnX - playerPosition.X;
        float playerDeltaY = spawnY - playerPosition.Y;
        float playerDistance = MathF.Sqrt(playerDeltaX * playerDeltaX + playerDeltaY * playerDeltaY);

        if (playerDistance < 550.0f)
        {
            continue;
        }

        bool tooCloseToOtherPickup = false;

        foreach (BattlePowerUp existingPowerUp in activePowerUps)
        {
            float pickupDeltaX = spawnX - existingPowerUp.Position.X;
            float pickupDeltaY = spawnY - existingPowerUp.Position.Y;
            float pickupDistance = MathF.Sqrt(
                (pickupDeltaX * pickupDeltaX) +
                (pickupDeltaY * pickupDeltaY));

            if (pickupDistance < pickupClusterDistance)
            {
                tooCloseToOtherPickup = true;
                break;
            }
        }

        if (tooCloseToOtherPickup)
        {
            continue;
        }

        return new PointF(spawnX, spawnY);
    }

    return new PointF(ClientSize.Width * 0.75f, ClientSize.Height * 0.25f);
}

    /// <summary>
    /// Builds the next enemy from its definition at a point away from the player, gives it the
    /// current wind, and creates its overlay with both the player ship and the ship overlay. With
    /// no definition left it only tries to finish the encounter.
    /// </summary>
    private void SpawnCurrentEncounterEnemy()
{
    EnemySpawnDefinition? definition = battleEncounter.NextEnemyDefinition;

    if (definition is null)
    {
        TryCompleteCurrentEncounter();
        return;
    }

    PointF spawnPosition = GetRandomEnemySpawnPosition();
    EnemyShip enemyShip = new EnemyShip(
        definition.ShipType,
        definition.SailColor,
        ClientSize,
        spawnPosition);

    enemyShip.SetBattleWindDirection(battleSession.WindDirection);

    EnemyShipOverlayForm overlay = new EnemyShipOverlayForm(
        targetScreen,
        enemyShip,
        playerShip,
        battleShipOverlayForm);

    ActiveEnemy activeEnemy = new ActiveEnemy(definition, enemyShip, overlay);
    // Advances the encounter queue, so the next pass in EvaluateEncounterSpawns looks at the
    // following definition.
    battleEncounter.MarkCurrentEnemyAsSpawned();

    activeEnemies.Add(activeEnemy);
    RefreshEnemyFriendlyFireTargets();

    // The lambda captures this ActiveEnemy so OnEnemyDestroyed removes the right entry.
    overlay.EnemyDestroyed += () => OnEnemyDestroyed(activeEnemy);
    overlay.PlayerHit += OnPlayerHitByEnemyCannon;

    overlay.Show(this);
    overlay.BringEnemyToFront();

    // Enemies spawned in the same pass share one start sound; the cooldown is counted down in
    // OnEncounterSpawnTimerTick.
    if (battleStartSoundCooldownSeconds <= 0.0f)
    {
        SoundManager.PlayBattleStart();
        battleStartSoundCooldownSeconds = BattleStartSoundCooldownSeconds;
    }

    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Spawns consecutive definitions whose conditions hold and stops at the first that does not.
    /// destroyedEnemy is passed only from OnEnemyDestroyed, after that enemy has left
    /// activeEnemies, and stays set for the whole loop, so in one call several successive
    /// definitions that wait on a destruction all spawn. Timer calls pass null, so
    /// destruction-based conditions are false there.
    /// </summary>
    private void EvaluateEncounterSpawns(ActiveEnemy? destroyedEnemy = null)
{
    if (!battleSession.IsBattleActive)
    {
        return;
    }

    while (true)
    {
        EnemySpawnDefinition? nextDefinition = battleEncounter.NextEnemyDefinition;

        if (nextDefinition is null)
        {
            TryCompleteCurrentEncounter();
            return;
        }

        bool shouldSpawnNextEnemy = false;

        switch (nextDefinition.SpawnCondition)
        {
            case EnemySpawnCondition.Immediately:
                shouldSpawnNextEnemy = true;
                break;

            // Needs a destruction and no enemy left: with two enemies active, sinking one does not
            // release the next.
            case EnemySpawnCondition.PreviousEnemyDestroyed:
                shouldSpawnNextEnemy = destroyedEnemy is not null && activeEnemies.Count == 0;
                break;

            // The previous enemy is the last list entry. The comparison is <=, so an enemy sitting
            // exactly at the threshold counts. With none alive, only a destruction releases the
            // spawn.
            case EnemySpawnCondition.PreviousEnemyLowHull:
            {
                ActiveEnemy? previousEnemy = activeEnemies.Count > 0
                    ? activeEnemies[^1]
                    : null;

                if (previousEnemy is not null)
                {
                    shouldSpawnNextEnemy =
                        previousEnemy.Ship.HullPercent <= nextDefinition.PreviousEnemyHullThreshold;
                }
                else
                {
                    shouldSpawnNextEnemy = destroyedEnemy is not null;
                }

                break;
            }

            case EnemySpawnCondition.AnyEnemyDestroyed:
                shouldSpawnNextEnemy = destroyedEnemy is not null;
                break;

            // Checked only when exactly one enemy is left; with two or more active it does not
            // spawn, and with none it needs a destruction.
            case EnemySpawnCondition.LastRemainingEnemyLowHull:
            {
                if (activeEnemies.Count == 1)
                {
                    shouldSpawnNextEnemy =
                        activeEnemies[0].Ship.HullPercent <= nextDefinition.PreviousEnemyHullThreshold;
                }
                else if (activeEnemies.Count == 0 && destroyedEnemy is not null)
                {
                    shouldSpawnNextEnemy = true;
                }

                break;
            }

            // Any active enemy at or below the threshold, or any destruction, releases the spawn.
            case EnemySpawnCondition.AnyActiveEnemyLowHullOrDestroyed:
            {
                foreach (ActiveEnemy activeEnemy in activeEnemies)
                {
                    if (activeEnemy.Ship.HullPercent <= nextDefinition.PreviousEnemyHullThreshold)
                    {
                        shouldSpawnNextEnemy = true;
                        break;
                    }
                }

                if (!shouldSpawnNextEnemy && destroyedEnemy is not null)
                {
                    shouldSpawnNextEnemy = true;
                }

                break;
            }

            // Three ways to release: the first ghost ship in the list at or below the threshold,
            // the last list entry at or below it, or a destruction where the lost enemy was a
            // ghost ship or counts as the previous one.
            case EnemySpawnCondition.GhostShipOrPreviousEnemyLowHull:
            {
                ActiveEnemy? ghostEnemy = null;
                ActiveEnemy? previousEnemy = activeEnemies.Count > 0
                    ? activeEnemies[^1]
                    : null;

                foreach (ActiveEnemy activeEnemy in activeEnemies)
                {
                    if (activeEnemy.Ship.ShipType == EnemyShip.EnemyShipType.GhostShip)
                    {
                        ghostEnemy = activeEnemy;
                        break;
                    }
                }

                if (ghostEnemy is not null &&
                    ghostEnemy.Ship.HullPercent <= nextDefinition.PreviousEnemyHullThreshold)
                {
                    shouldSpawnNextEnemy = true;
                }

                if (!shouldSpawnNextEnemy &&
                    previousEnemy is not null &&
                    previousEnemy.Ship.HullPercent <= nextDefinition.PreviousEnemyHullThreshold)
                {
                    shouldSpawnNextEnemy = true;
                }

                if (!shouldSpawnNextEnemy && destroyedEnemy is not null)
                {
                    bool destroyedEnemyWasGhostShip =
                        destroyedEnemy.Ship.ShipType == EnemyShip.EnemyShipType.GhostShip;
                    // The destroyed enemy counts as previous when no enemy remains or when it is
                    // the same object as the last list entry.
                    bool destroyedEnemyWasPreviousEnemy =
                        previousEnemy is null || ReferenceEquals(destroyedEnemy, previousEnemy);

                    if (destroyedEnemyWasGhostShip || destroyedEnemyWasPreviousEnemy)
                    {
                        shouldSpawnNextEnemy = true;
                    }
                }

                break;
            }
        }

        if (!shouldSpawnNextEnemy)
        {
            return;
        }

        // Waits for sprites: if the frames are not cached yet the loop returns and the 50 ms timer
        // retries; if the preload recorded an exception, it is rethrown wrapped with the type and
        // colour.
        if (!EnemyShipFrameCache.Contains(nextDefinition.ShipType, nextDefinition.SailColor))
        {
            if (enemyFramePreloadException is not null)
            {
                throw new InvalidOperationException(
                    $"Enemy sprite preparation failed for {nextDefinition.ShipType} / {nextDefinition.SailColor}.",
                    enemyFramePreloadException);
            }

            return;
        }

        SpawnCurrentEncounterEnemy();
    }
}

    /// <summary>
    /// Runs every 50 ms, skipped while paused, on a map or after the battle ends. The cooldown
    /// drops by 0.05 s per tick and stops at 0.
    /// </summary>
    private void OnEncounterSpawnTimerTick(object? sender, EventArgs e)
{
    if (IsDisposed || battlePaused || battleMapOpen || !battleSession.IsBattleActive)
    {
        return;
    }

    battleStartSoundCooldownSeconds = Math.Max(
        0.0f,
        battleStartSoundCooldownSeconds - 0.05f);

    EvaluateEncounterSpawns();
}

    /// <summary>
    /// Every 16 ms: counts down and rolls barrel and storm-cloud spawns, advances each obstacle by
    /// 0.016 s, resolves barrel hits, removes finished obstacles and updates storm-cloud slowing.
    /// </summary>
    private void OnObstacleTimerTick(object? sender, EventArgs e)
{
    if (IsDisposed || battlePaused || battleMapOpen || !battleSession.IsBattleActive)
    {
        return;
    }

    obstacleSpawnSecondsRemaining -= 0.016f;

    if (obstacleSpawnSecondsRemaining <= 0.0f)
    {
        // Only barrels that are neither destroyed nor expired count.
        int barrelCount = 0;

        foreach (BattleObstacle existingObstacle in activeObstacles)
        {
            if (existingObstacle is SpinningBarrel &&
                !existingObstacle.IsDestroyed &&
                !existingObstacle.IsExpired)
            {
                barrelCount++;
            }
        }

        // With no barrel the mode's spawn chance applies; with exactly one there is an 8% chance
        // of a second; with two or more nothing spawns. The countdown is rescheduled whether or
        // not one appeared.
        if (barrelCount == 0)
        {
            float spawnChance = freePlayMode ? FreePlayBarrelSpawnChance : BarrelSpawnChance;

            if (Random.Shared.NextDouble() < spawnChance)
            {
                SpawnRandomBarrel();
            }
        }
        else if (barrelCount == 1 && Random.Shared.NextDouble() < 0.08f)
        {
            SpawnRandomBarrel();
        }

        ScheduleNextObstacleSpawn();
    }

    stormCloudSpawnSecondsRemaining -= 0.016f;

    if (stormCloudSpawnSecondsRemaining <= 0.0f)
    {
        int cloudCount = 0;

        foreach (BattleObstacle existingObstacle in activeObstacles)
        {
            if (existingObstacle is StormCloud &&
                !existingObstacle.IsDestroyed &&
                !existingObstacle.IsExpired)
            {
                cloudCount++;
            }
        }

        float stormCloudSpawnChance = freePlayMode
            ? FreePlayStormCloudSpawnChance
            : StormCloudSpawnChance;

        // Storm clouds spawn only when none is live.
        if (cloudCount == 0 && Random.Shared.NextDouble() < stormCloudSpawnChance)
        {
            SpawnRandomStormCloud();
        }

        ScheduleNextStormCloudSpawn();
    }

    // Walked backwards so RemoveAt does not skip the next obstacle.
    for (int i = activeObstacles.Count - 1; i >= 0; i--)
    {
        BattleObstacle obstacle = activeObstacles[i];
        obstacle.Update(0.016f, ClientSize);

        // Ship collisions are checked first; a barrel that hit a ship is already destroyed and is
        // not tested against cannonballs.
        if (obstacle is SpinningBarrel barrel)
        {
            ResolveBarrelShipCollisions(barrel);

            if (!barrel.IsDestroyed)
            {
                ResolveBarrelCannonCollisions(barrel);
            }
        }

        // A finished obstacle loses its overlay entry and window before the model is disposed;
        // surviving ones have their windows moved to the new position.
        if (obstacle.IsDestroyed || obstacle.IsExpired)
        {
            if (obstacleOverlays.TryGetValue(obstacle, out BattleObstacleOverlayForm? overlay))
            {
                obstacleOverlays.Remove(obstacle);

                if (!overlay.IsDisposed)
                {
                    overlay.Close();
                    overlay.Dispose();
                }
            }

            activeObstacles.RemoveAt(i);
            obstacle.Dispose();
            continue;
        }

        if (obstacleOverlays.TryGetValue(obstacle, out BattleObstacleOverlayForm? activeOverlay))
        {
            if (!activeOverlay.IsDisposed)
            {
                activeOverlay.SyncToObstacle();
            }
        }
    }

    // Runs after the update loop so it sees moved clouds and none that were just removed.
    ResolveStormCloudShipEffects();
}

    /// <summary>
    /// Tests a barrel against the player first, then each enemy, and lets it hit at most one ship
    /// per tick. Collision boxes drop 18% from each side, keeping the middle 64%: a 200×100 box at
    /// (0, 0) becomes (36, 18, 128, 64).
    /// </summary>
    private void ResolveBarrelShipCollisions(SpinningBarrel barrel)
{
    if (barrel.IsDestroyed || barrel.IsExpired)
    {
        return;
    }

    if (!playerShip.IsSinking)
    {
        // Barrels are wide drifting hazards. Use a generous but non-corner
        // player collision area so they deal consistent damage instead of
        // brushing off just because they clipped an outer rectangle corner.
        RectangleF playerBounds = playerShip.Bounds;
        RectangleF playerCollisionBounds = new RectangleF(
            playerBounds.X + (playerBounds.Width * 0.18f),
            playerBounds.Y + (playerBounds.Height * 0.18f),
            playerBounds.Width * 0.64f,
            playerBounds.Height * 0.64f);

        if (playerCollisionBounds.IntersectsWith(barrel.Bounds))
        {
            // A shield charge takes the hit instead of the hull; without one the player loses 50
            // hull through DamagePlayer.
            if (playerDefenseCharges > 0)
            {
                SetPlayerDefenseCharges(playerDefenseCharges - 1);
            }
            else
            {
                DamagePlayer(50.0f);
            }

            battleShipOverlayForm?.PlayShipHitEffect(barrel.Position);
            SoundManager.PlayBarrelDestroyed();
            barrel.Destroy();
            return;
        }
    }

    // Sinking or destroyed enemies are ignored; the first overlapping enemy takes the hit and ends
    // the search.
    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        EnemyShip enemyShip = activeEnemy.Ship;

        if (enemyShip.IsSinking || enemyShip.IsDestroyed)
        {
            continue;
        }

        RectangleF enemyBounds = enemyShip.Bounds;
        RectangleF enemyCollisionBounds = new RectangleF(
            enemyBounds.X + (enemyBounds.Width * 0.18f),
            enemyBounds.Y + (enemyBounds.Height * 0.18f),
            enemyBounds.Width * 0.64f,
            enemyBounds.Height * 0.64f);

        if (!enemyCollisionBounds.IntersectsWith(barrel.Bounds))
        {
            continue;
        }

        // A barrel drifting into another ship deals a friendly hit of half
        // that enemy ship's maximum hull.
        activeEnemy.Overlay.ReceiveFriendlyFireHit(
            barrel.Position,
            enemyShip.MaximumHull * 0.50f);

        SoundManager.PlayBarrelDestroyed();
        barrel.Destroy();
        return;
    }
}

/// <summary>
/// Recomputes the slowed flag for the player and each enemy on every obstacle tick, so it clears as
/// soon as a ship leaves every cloud. Ships use the same 64% inner box as barrel checks, tested
/// against each live cloud's CollisionBounds.
/// </summary>
private void ResolveStormCloudShipEffects()
{
    bool playerInsideStormCloud = false;

    if (!playerShip.IsSinking)
    {
        RectangleF playerBounds = playerShip.Bounds;
        RectangleF playerCollisionBounds = new RectangleF(
            playerBounds.X + (playerBounds.Width * 0.18f),
            playerBounds.Y + (playerBounds.Height * 0.18f),
            playerBounds.Width * 0.64f,
            playerBounds.Height * 0.64f);

        foreach (BattleObstacle obstacle in activeObstacles)
        {
            if (obstacle is not StormCloud cloud)
            {
                continue;
            }

            if (cloud.IsDestroyed || cloud.IsExpired)
            {
                continue;
            }

            if (playerCollisionBounds.IntersectsWith(cloud.CollisionBounds))
            {
                playerInsideStormCloud = true;
                break;
            }
        }
    }

    playerShip.SetStormCloudSlowed(playerInsideStormCloud);

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        EnemyShip enemyShip = activeEnemy.Ship;

        // Sinking or destroyed enemies are reset to not slowed and skipped.
        if (enemyShip.IsDestroyed || enemyShip.IsSinking)
        {
            enemyShip.SetStormCloudSlowed(false);
            continue;
        }

        bool enemyInsideStormCloud = false;
        RectangleF enemyBounds = enemyShip.Bounds;
        RectangleF enemyCollisionBounds = new RectangleF(
            enemyBounds.X + (enemyBounds.Width * 0.18f),
            enemyBounds.Y + (enemyBounds.Height * 0.18f),
            enemyBounds.Width * 0.64f,
            enemyBounds.Height * 0.64f);

        foreach (BattleObstacle obstacle in activeObstacles)
        {
            if (obstacle is not StormCloud cloud)
            {
                continue;
            }

            if (cloud.IsDestroyed || cloud.IsExpired)
            {
                continue;
            }

            if (enemyCollisionBounds.IntersectsWith(cloud.CollisionBounds))
            {
                enemyInsideStormCloud = true;
                break;
            }
        }

        enemyShip.SetStormCloudSlowed(enemyInsideStormCloud);
    }
}

    /// <summary>
    /// Checks every player cannonball, then every enemy cannonball, against the barrel's bounds;
    /// the first ball inside is consumed, the barrel destroyed and the method returns, so one
    /// barrel stops one ball.
    /// </summary>
    private void ResolveBarrelCannonCollisions(SpinningBarrel barrel)
{
    if (barrel.IsDestroyed || barrel.IsExpired)
    {
        return;
    }

    if (battleShipOverlayForm is not null && !battleShipOverlayForm.IsDisposed)
    {
        IReadOnlyList<Cannonball> playerCannonballs = battleShipOverlayForm.ActiveCannonballs;

        for (int i = playerCannonballs.Count - 1; i >= 0; i--)
        {
            Cannonball cannonball = playerCannonballs[i];

            // The tested point is the ball's X with its Y reduced by its Height, the same point
            // used for the hit effect.
            PointF cannonballWorldPosition = new PointF(
                cannonball.X,
                cannonball.Y - cannonball.Height);

            if (!barrel.Bounds.Contains(cannonballWorldPosition))
            {
                continue;
            }

            battleShipOverlayForm.ConsumeCannonball(cannonball);
            battleShipOverlayForm.PlayWorldHitEffect(cannonballWorldPosition);
            SoundManager.PlayBarrelDestroyed();
            barrel.Destroy();
            return;
        }
    }

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        EnemyShipOverlayForm enemyOverlay = activeEnemy.Overlay;

        if (enemyOverlay.IsDisposed)
        {
            continue;
        }

        IReadOnlyList<Cannonball> enemyCannonballs = enemyOverlay.ActiveEnemyCannonballs;

        for (int i = enemyCannonballs.Count - 1; i >= 0; i--)
        {
            Cannonball cannonball = enemyCannonballs[i];

            PointF cannonballWorldPosition = new PointF(
                cannonball.X,
                cannonball.Y - cannonball.Height);

            if (!barrel.Bounds.Contains(cannonballWorldPosition))
            {
                continue;
            }

            enemyOverlay.ConsumeEnemyCannonball(cannonball);
            // An enemy ball's explosion is drawn through an enemy overlay, since
            // PlayBarrelExplosion borrows the first live one.
            PlayBarrelExplosion(cannonballWorldPosition);

            SoundManager.PlayBarrelDestroyed();
            barrel.Destroy();
            return;
        }
    }
}

/// <summary>
/// Draws the hit effect on the first enemy overlay still alive and stops; with none alive no effect
/// is drawn.
/// </summary>
private void PlayBarrelExplosion(PointF explosionPosition)
{
    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        if (activeEnemy.Overlay.IsDisposed)
        {
            continue;
        }

        activeEnemy.Overlay.PlayWorldHitEffect(explosionPosition);
        return;
    }
}

    /// <summary>
    /// Every 33 ms while the battle runs and the player is not sinking: counts down to the next
    /// wave, updates hover and opacity of each pickup, removes expired ones, then collects any
    /// under the player. Because sinking skips the whole tick, pickups neither age nor get
    /// collected during it.
    /// </summary>
    private void OnPowerUpTimerTick(object? sender, EventArgs e)
{
    if (IsDisposed || battlePaused || battleMapOpen || !battleSession.IsBattleActive)
    {
        return;
    }

    if (playerShip.IsSinking)
    {
        return;
    }

    // 0.033 s per 33 ms tick.
    powerUpDropSecondsRemaining -= 0.033f;

    if (powerUpDropSecondsRemaining <= 0.0f)
    {
        SpawnRandomPowerUpWave();
        ScheduleNextPowerUpDrop();
    }

    if (activePowerUps.Count == 0)
    {
        return;
    }

    foreach (BattlePowerUp powerUp in activePowerUps)
    {
        powerUp.UpdateHover(0.033f);

        if (powerUpOverlays.TryGetValue(powerUp, out BattlePowerUpOverlayForm? overlay) &&
            !overlay.IsDisposed)
        {
            overlay.SyncToPowerUpPosition();
            overlay.SetOpacity(powerUp.Opacity);
        }
    }

    // Walked backwards so RemoveAt keeps indices valid; each expired pickup's window is closed
    // before its model is disposed.
    for (int i = activePowerUps.Count - 1; i >= 0; i--)
    {
        BattlePowerUp powerUp = activePowerUps[i];

        if (!powerUp.IsExpired)
        {
            continue;
        }

        if (powerUpOverlays.TryGetValue(powerUp, out BattlePowerUpOverlayForm? overlay))
        {
            powerUpOverlays.Remove(powerUp);

            if (!overlay.IsDisposed)
            {
                overlay.Close();
                overlay.Dispose();
            }
        }

        activePowerUps.RemoveAt(i);
        powerUp.Dispose();
    }

    // The pickup box is 64% of the ship's current scaled size, centred on its position: a 150×100
    // ship yields a 96×64 box.
    PointF playerPosition = playerShip.Position;
    SizeF playerScaledSize = playerShip.CurrentScaledSize;

    const float playerPickupScale = 0.64f;

    RectangleF playerPickupBounds = new RectangleF(
        playerPosition.X - (playerScaledSize.Width * playerPickupScale * 0.5f),
        playerPosition.Y - (playerScaledSize.Height * playerPickupScale * 0.5f),
        playerScaledSize.Width * playerPickupScale,
        playerScaledSize.Height * playerPickupScale);

    for (int i = activePowerUps.Count - 1; i >= 0; i--)
    {
        BattlePowerUp powerUp = activePowerUps[i];

        if (powerUp.Collected)
        {
            continue;
        }

        if (!playerPickupBounds.IntersectsWith(powerUp.Bounds))
        {
            continue;
        }

        // A pickup that CollectPowerUp refuses stays on the field and is tried again next tick.
        if (!CollectPowerUp(powerUp))
        {
            continue;
        }

        if (powerUpOverlays.TryGetValue(powerUp, out BattlePowerUpOverlayForm? overlay))
        {
            powerUpOverlays.Remove(powerUp);

            if (!overlay.IsDisposed)
            {
                overlay.Close();
                overlay.Dispose();
            }
        }

        activePowerUps.RemoveAt(i);
        powerUp.Dispose();
    }
}

    /// <summary>
    /// Applies a pickup's effect and marks it collected, returning true so the caller removes it,
    /// or false for an already collected pickup or an unhandled type. Gold goes both to the
    /// session's battle gold and to the saved total shown on the HUD.
    /// </summary>
    private bool CollectPowerUp(BattlePowerUp powerUp)
{
    if (powerUp.Collected)
    {
        return false;
    }

    switch (powerUp.Type)
    {
        case BattlePowerUpType.Gold:
            battleSession.AddTreasureGold();
            SaveGameManager.AddGold(BattleSession.TreasureGoldAmount);
            battleHud.SetDisplayedGold(SaveGameManager.TotalGold);
            battleHudOverlayForm?.RefreshHud();
            SoundManager.PlayGoldPickup();
            powerUp.Collect();
            return true;

        // At full lives the pickup is still consumed, only without adding a life.
        case BattlePowerUpType.Life:
            if (battleSession.PlayerLives < BattleSession.MaximumLives)
            {
                battleSession.RestoreOneLife();
                battleHud.SetDisplayedLives(battleSession.PlayerLives);
                battleHudOverlayForm?.RefreshHud();
            }

            SoundManager.PlayPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.WindBoost:
            battleShipOverlayForm?.FullyRechargeWindBoost();
            SoundManager.PlayPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.WindDirection:
            RandomizeCurrentWindDirection();
            SoundManager.PlayPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.Health1:
            RestorePlayerHullFromPowerUp(20.0f);
            SoundManager.PlayHealthPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.Health2:
            RestorePlayerHullFromPowerUp(40.0f);
            SoundManager.PlayHealthPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.Health3:
            RestorePlayerHullFromPowerUp(60.0f);
            SoundManager.PlayHealthPickup();
            powerUp.Collect();
            return true;

        // Shield pickups set the charge count rather than adding to it: holding 3 and taking
        // Defense1 leaves 1.
        case BattlePowerUpType.Defense1:
            SetPlayerDefenseCharges(1);
            SoundManager.PlayShieldPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.Defense2:
            SetPlayerDefenseCharges(2);
            SoundManager.PlayShieldPickup();
            powerUp.Collect();
            return true;

        case BattlePowerUpType.Defense3:
            SetPlayerDefenseCharges(3);
            SoundManager.PlayShieldPickup();
            powerUp.Collect();
            return true;

// A new cannon pickup replaces any active one and resets its volleys to two.
case BattlePowerUpType.DoubleDamage:
    ActivateCannonPowerUp(PlayerCannonPowerUp.Double);
    SoundManager.PlayPickup();
    powerUp.Collect();
    return true;

case BattlePowerUpType.GoldenCannons:
    ActivateCannonPowerUp(PlayerCannonPowerUp.Golden);
    SoundManager.PlayPickup();
    powerUp.Collect();
    return true;

case BattlePowerUpType.GhostCannons:
    ActivateCannonPowerUp(PlayerCannonPowerUp.Ghost);
    SoundManager.PlayPickup();
    powerUp.Collect();
    return true;

case BattlePowerUpType.FireCannons:
    ActivateCannonPowerUp(PlayerCannonPowerUp.Fire);
    SoundManager.PlayPickup();
    powerUp.Collect();
    return true;

        default:
            return false;
    }
}

    /// <summary>
    /// Any cap on hull is applied inside the session; ship and HUD read the resulting percent back.
    /// </summary>
    private void RestorePlayerHullFromPowerUp(float restoreAmount)
{
    battleSession.RestoreHull(restoreAmount);
    playerShip.SetHullPercent(battleSession.PlayerHullPercent);
    battleHud.SetHullPercent(battleSession.PlayerHullPercent);
    battleHudOverlayForm?.RefreshHud();
}

    /// <summary>
    /// Clamps to 0..3 and updates the HUD: 3 + 1 stays 3, and 0 - 1 stays 0.
    /// </summary>
    private void SetPlayerDefenseCharges(int charges)
{
    playerDefenseCharges = Math.Clamp(charges, 0, 3);
    battleHud.SetDefenseCharges(playerDefenseCharges);
    battleHudOverlayForm?.RefreshHud();
}

    /// <summary>
    /// Switches the player to the matching ammo for two volleys. Only Double turns on the faster
    /// reload; other types turn it off. Values outside the four mapped cases fall back to Regular
    /// ammo.
    /// </summary>
    private void ActivateCannonPowerUp(PlayerCannonPowerUp powerUp)
    {
        activeCannonPowerUp = powerUp;
        specialCannonVolleysRemaining = 2;

        battleHud.SetCannonPowerUp(activeCannonPowerUp, specialCannonVolleysRemaining);
        battleHudOverlayForm?.RefreshHud();
        battleShipOverlayForm?.SetDoubleCannonReloadActive(
            powerUp == PlayerCannonPowerUp.Double);

        PlayerCannonAmmoType ammoType = powerUp switch
        {
            PlayerCannonPowerUp.Double => PlayerCannonAmmoType.Double,
            PlayerCannonPowerUp.Golden => PlayerCannonAmmoType.Golden,
            PlayerCannonPowerUp.Ghost => PlayerCannonAmmoType.Ghost,
            PlayerCannonPowerUp.Fire => PlayerCannonAmmoType.Fire,
            _ => PlayerCannonAmmoType.Regular,
        };

        battleShipOverlayForm?.SetPlayerAmmoType(ammoType);
    }

    /// <summary>
    /// Every 16 ms, tests each pair of live enemies once (i &lt; j) and pushes overlapping pairs
    /// apart. Each ship moves half the penetration plus 0.75, in opposite directions along the
    /// collision normal, with a random strength of 4.25: a penetration of 10 moves each by 5.75.
    /// Skipped with fewer than two enemies.
    /// </summary>
    private void OnEnemyInteractionTimerTick(object? sender, EventArgs e)
{
    if (IsDisposed || battlePaused || battleMapOpen || !battleSession.IsBattleActive)
    {
        return;
    }

    if (activeEnemies.Count < 2)
    {
        return;
    }

    for (int i = 0; i < activeEnemies.Count - 1; i++)
    {
        EnemyShip firstEnemy = activeEnemies[i].Ship;

        if (firstEnemy.IsDestroyed || firstEnemy.IsSinking)
        {
            continue;
        }

        for (int j = i + 1; j < activeEnemies.Count; j++)
        {
            EnemyShip secondEnemy = activeEnemies[j].Ship;

            if (secondEnemy.IsDestroyed || secondEnemy.IsSinking)
            {
                continue;
            }

            ShipCollisionResult collision = ShipCollisionHelper.TestShipCollision(
                firstEnemy.Position,
                firstEnemy.Heading,
                firstEnemy.CurrentScaledSize,
                secondEnemy.Position,
                secondEnemy.Heading,
                secondEnemy.CurrentScaledSize);

            if (!collision.IsColliding)
            {
                continue;
            }

            float pushAmount = collision.Penetration * 0.5f + 0.75f;

            firstEnemy.PushAwayFrom(
                -collision.NormalX,
                -collision.NormalY,
                pushAmount,
                randomPushStrength: 4.25f);

            secondEnemy.PushAwayFrom(
                collision.NormalX,
                collision.NormalY,
                pushAmount,
                randomPushStrength: 4.25f);
        }
    }
}

    /// <summary>
    /// Finishes the battle or free-play wave only once every definition has spawned and no enemy
    /// remains; reached from several places, it relies on the guards in the two completion methods
    /// when called again.
    /// </summary>
    private void TryCompleteCurrentEncounter()
{
    if (!battleEncounter.AllEnemiesHaveSpawned || activeEnemies.Count > 0)
    {
        return;
    }

    if (freePlayMode)
    {
        CompleteFreePlayWave();
        return;
    }

    CompleteCurrentEncounter();
}

    /// <summary>
    /// Ends a free-play wave: stops all timers, clears pickups and obstacles, freezes the player,
    /// plays the victory sound only if gold was earned, and closes with OK.
    /// </summary>
    private void CompleteFreePlayWave()
{
    if (!freePlayMode || freePlayWaveComplete)
    {
        return;
    }

    freePlayWaveComplete = true;

    encounterSpawnTimer.Stop();
    enemyInteractionTimer.Stop();
    powerUpTimer.Stop();
    obstacleTimer.Stop();

    ClearAllPowerUps();
    ClearAllObstacles();

    battleShipOverlayForm?.SetMovementPaused(true);

    if (battleSession.GoldEarned > 0)
    {
        SoundManager.PlayFreePlayVictory();
    }

    DialogResult = DialogResult.OK;
    Close();
}

    /// <summary>
    /// Tries up to 30 uniform points inside a 240-pixel edge inset and takes the first at least 500
    /// from the player. On 1920×1080 the area is X 240-1680, Y 240-840. If all fail it returns the
    /// same fixed point as GetRandomPowerUpSpawnPosition.
    /// </summary>
    private PointF GetRandomEnemySpawnPosition()
{
    PointF playerPosition = playerShip.Position;
    const float edgeMargin = 240.0f;
    const int maximumAttempts = 30;

    float minimumX = edgeMargin;
    float maximumX = Math.Max(minimumX, ClientSize.Width - edgeMargin);
    float minimumY = edgeMargin;
    float maximumY = Math.Max(minimumY, ClientSize.Height - edgeMargin);

    for (int i = 0; i < maximumAttempts; i++)
    {
        float spawnX = minimumX + ((float)Random.Shared.NextDouble() * (maximumX - minimumX));
        float spawnY = minimumY + ((float)Random.Shared.NextDouble() * (maximumY - minimumY));
        float deltaX = spawnX - playerPosition.X;
        float deltaY = spawnY - playerPosition.Y;
        float distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);

        if (distance < 500.0f)
        {
            continue;
        }

        return new PointF(spawnX, spawnY);
    }

    return new PointF(ClientSize.Width * 0.75f, ClientSize.Height * 0.25f);
}

    /// <summary>
    /// A shield charge absorbs the cannonball; either way the hit effect plays at the impact point.
    /// </summary>
    private void OnPlayerHitByEnemyCannon(PointF hitPosition)
{
    if (playerDefenseCharges > 0)
    {
        SetPlayerDefenseCharges(playerDefenseCharges - 1);
        battleShipOverlayForm?.PlayShipHitEffect(hitPosition);
        return;
    }

    DamagePlayer(BattleSession.StandardEnemyCannonDamage);
    battleShipOverlayForm?.PlayShipHitEffect(hitPosition);
}

    /// <summary>
    /// Removes a destroyed enemy and re-checks spawns and completion. The Contains guard ignores a
    /// repeated event for an enemy already removed. Removing before refreshing friendly-fire
    /// targets keeps the others from aiming at it, and the overlay is closed before the ship model
    /// is disposed.
    /// </summary>
    private void OnEnemyDestroyed(ActiveEnemy activeEnemy)
{
    if (!activeEnemies.Contains(activeEnemy))
    {
        return;
    }

    EnemyShipOverlayForm overlay = activeEnemy.Overlay;
EnemyShip enemyShip = activeEnemy.Ship;

    activeEnemies.Remove(activeEnemy);
    RefreshEnemyFriendlyFireTargets();
    overlay.PlayerHit -= OnPlayerHitByEnemyCannon;

    if (!overlay.IsDisposed)
    {
        overlay.Close();
        overlay.Dispose();
    }

    enemyShip.Dispose();

    // Passes the destroyed enemy so destruction-based spawn conditions can fire;
    // TryCompleteCurrentEncounter then returns early unless every enemy has spawned and none is
    // left.
    EvaluateEncounterSpawns(activeEnemy);
    TryCompleteCurrentEncounter();
    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Ends a campaign battle: stops timers, clears pickups and obstacles, records the victory in
    /// the session and campaign progress, freezes all ships and opens the victory map on a later
    /// message-loop pass. Returns early once the battle is no longer active.
    /// </summary>
    private void CompleteCurrentEncounter()
{
    if (!battleSession.IsBattleActive)
    {
        return;
    }

    encounterSpawnTimer.Stop();
    enemyInteractionTimer.Stop();
    powerUpTimer.Stop();
    obstacleTimer.Stop();
    ClearAllPowerUps();
    ClearAllObstacles();
    battleSession.CompleteVictory();
    // Island victory sounds play only after the third battle of the three named islands.
    if (battleNumber == 3)
    {
        switch (islandName)
        {
            case "Port Royal":
                SoundManager.PlayPortRoyalVictory();
                break;

            case "Tortuga":
                SoundManager.PlayTortugaVictory();
                break;

            case "Del Fuego":
                SoundManager.PlayDelFuegoVictory();
                break;
        }
    }
    CampaignProgress.CompleteBattle(islandName, battleNumber);
    battleShipOverlayForm?.SetMovementPaused(true);

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        if (!activeEnemy.Overlay.IsDisposed)
        {
            activeEnemy.Overlay.SetMovementPaused(true);
        }
    }

    // Deferred with BeginInvoke so the victory map opens after the current handler, such as an
    // enemy-destroyed event, has returned.
    BeginInvoke(new Action(ShowBattleVictoryMap));
}

    /// <summary>
    /// Shows the victory map and its message with the battle paused. The player ship overlay stays
    /// visible and moving above the map while enemies are hidden, and the battle form drops TopMost
    /// so the map can cover it. The map is TopMost while being shown, stretched to the working
    /// area, then released, and the message is owned by the map.
    /// </summary>
    private void ShowBattleVictoryMap()
{
    if (IsDisposed || battleMapOpen)
    {
        return;
    }

    // Uses the screen the form currently covers rather than targetScreen.
    Screen currentScreen = Screen.FromRectangle(Bounds);

    battlePaused = true;
    battleMapOpen = true;
    battleMapClosing = false;
    battleMapMessageOpen = true;

    Capture = false;
    Cursor = Cursors.Default;
    battleHudVisible = false;
    battleHudOverlayForm?.SetHudVisible(false);
    battleShipOverlayForm?.SetHudVisible(false);
    KeepShipOverlayActiveForMap();

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        if (!activeEnemy.Overlay.IsDisposed)
        {
            activeEnemy.Overlay.Hide();
        }
    }

    RenderLayeredWindow();
    TopMost = false;

    activeBattleMapForm = new MapForm(currentScreen);

    string mapMessage;
    string buttonText;
    string shipName = ShipProfile.ShipName;

    // The final campaign battle gets its own text and a button back to the desktop; other third
    // battles announce the island's treasure.
    if (islandName == "Del Fuego" && battleNumber == 3)
{
    mapMessage =
        $"{shipName} has unlocked the treasure on Del Fuego! {Environment.NewLine}" +
        "Drop anchor on it after your battles." +
        $"{Environment.NewLine}You have also unlocked FREE PLAY!";

        buttonText = "Back to Desktop";
    }
    else if (battleNumber == 3)
{
        mapMessage =
            $"{shipName} has unlocked the treasure on {islandName}!" +
            $"{Environment.NewLine}Drop anchor on it after your battles.";

        buttonText = "Next Battle";
    }
    else
    {
        mapMessage = "Congratulations, you have won the battle!";
        buttonText = "Next Battle";
    }

    activeBattleMapMessageForm = new MapMessageForm(
        currentScreen,
        message: null,
        okMessage: mapMessage,
        okButtonText: buttonText);

    activeBattleMapForm.FormClosed += OnVictoryMapFormClosed;
    activeBattleMapMessageForm.FormClosed += OnVictoryMessageFormClosed;
    activeBattleMapMessageForm.Activated += OnVictoryPopupActivated;

    activeBattleMapForm.TopMost = true;
    activeBattleMapForm.Show();
    activeBattleMapForm.SetBounds(
        currentScreen.WorkingArea.X,
        currentScreen.WorkingArea.Y,
        currentScreen.WorkingArea.Width,
        currentScreen.WorkingArea.Height);
    activeBattleMapForm.TopMost = false;
    activeBattleMapMessageForm.TopMost = false;

    activeBattleMapMessageForm.CenterOver(currentScreen.WorkingArea);
    activeBattleMapMessageForm.Show(activeBattleMapForm);
    activeBattleMapMessageForm.BringToFront();
    activeBattleMapMessageForm.Activate();
    // Raised again on a later pass so the ship stays above the popup once it is activated.
    BeginInvoke(new Action(BringVictoryShipAbovePopups));
}

    private void OnVictoryPopupActivated(object? sender, EventArgs e)
    {
        BeginInvoke(new Action(BringVictoryShipAbovePopups));
    }

    /// <summary>
    /// After the victory message closes, the final campaign battle ends the form and any other
    /// battle offers the next one. Both steps are deferred so the closing form finishes first.
    /// </summary>
    private void OnVictoryMessageFormClosed(object? sender, FormClosedEventArgs e)
{
    if (activeBattleMapMessageForm is not null)
    {
        activeBattleMapMessageForm.FormClosed -= OnVictoryMessageFormClosed;
        activeBattleMapMessageForm.Activated -= OnVictoryPopupActivated;
        activeBattleMapMessageForm.Dispose();
        activeBattleMapMessageForm = null;
    }

    battleMapMessageOpen = false;

    if (islandName == "Del Fuego" && battleNumber == 3)
    {
        BeginInvoke(new Action(FinishFinalCampaignVictory));
        return;
    }

    BeginInvoke(new Action(ShowNextBattleStartPopupOverVictoryMap));
}

    /// <summary>
    /// Closes the victory map after unhooking it so OnVictoryMapFormClosed does not run, clears map
    /// flags and closes the battle with OK. No campaign position is stored here.
    /// </summary>
    private void FinishFinalCampaignVictory()
{
    if (IsDisposed)
    {
        return;
    }

    if (activeBattleMapForm is not null)
    {
        activeBattleMapForm.FormClosed -= OnVictoryMapFormClosed;

        if (!activeBattleMapForm.IsDisposed)
        {
            activeBattleMapForm.Close();
            activeBattleMapForm.Dispose();
        }

        activeBattleMapForm = null;
    }

    battleMapMessageOpen = false;
    battleMapOpen = false;
    battleMapClosing = false;

    DialogResult = DialogResult.OK;
    Close();
}

    /// <summary>
    /// Works out the next battle: battles 1 and 2 advance on the same island, the third Port Royal
    /// battle leads to Tortuga 1, the third Tortuga battle to Del Fuego 1, and anything else
    /// returns. The start form is modal over the victory map; only OK moves on, and any other
    /// result returns with the map still open.
    /// </summary>
    private void ShowNextBattleStartPopupOverVictoryMap()
    {
    if (
        IsDisposed ||
        activeBattleMapForm is null ||
        activeBattleMapForm.IsDisposed)
    {
        return;
    }

    string nextIslandName;
    int nextBattleNumber;

    if (battleNumber < 3)
    {
        nextIslandName = islandName;
        nextBattleNumber = battleNumber + 1;
    }
    else if (islandName == "Port Royal")
    {
        nextIslandName = "Tortuga";
        nextBattleNumber = 1;
    }
    else if (islandName == "Tortuga")
    {
        nextIslandName = "Del Fuego";
        nextBattleNumber = 1;
    }
    else
    {
        return;
    }

        KeepShipOverlayActiveForMap();

        using (BattleStartForm nextBattleForm = new BattleStartForm(
            targetScreen,
            nextIslandName,
            nextBattleNumber))
        {
            nextBattleForm.Shown += OnVictoryBattleStartPopupShown;
            nextBattleForm.Activated += OnVictoryBattleStartPopupActivated;

            DialogResult nextBattleResult = nextBattleForm.ShowDialog(activeBattleMapForm);

            nextBattleForm.Shown -= OnVictoryBattleStartPopupShown;
            nextBattleForm.Activated -= OnVictoryBattleStartPopupActivated;

            if (nextBattleResult != DialogResult.OK)
            {
                return;
            }

            FinishVictoryTransitionToNextBattle();
        }
    }

    private void OnVictoryBattleStartPopupShown(object? sender, EventArgs e)
    {
        BeginInvoke(new Action(BringVictoryShipAbovePopups));
    }

    private void OnVictoryBattleStartPopupActivated(object? sender, EventArgs e)
    {
        BeginInvoke(new Action(BringVictoryShipAbovePopups));
    }

    /// <summary>
    /// Closes the victory map without its closed handler, clears map state, stores the ship's
    /// position and heading for the next battle's constructor, and closes with OK.
    /// </summary>
    private void FinishVictoryTransitionToNextBattle()
{
    if (activeBattleMapForm is not null)
    {
        activeBattleMapForm.FormClosed -= OnVictoryMapFormClosed;

        if (!activeBattleMapForm.IsDisposed)
        {
            activeBattleMapForm.Close();
            activeBattleMapForm.Dispose();
        }

        activeBattleMapForm = null;
    }

    battleMapMessageOpen = false;
    battleMapOpen = false;
    battleMapClosing = false;

    // Save the ship's campaign position before any Battle form logic changes
    // or disposes the old battle overlay. This positions the next battle in
    // the same relative spot where the player finished the previous one.
    campaignBattlePosition = playerShip.Position;
    campaignBattleHeading = playerShip.Heading;

    DialogResult = DialogResult.OK;

    Close();
}

    /// <summary>
    /// Handles the victory map being closed directly: disposes it, then closes the message after
    /// unhooking its closed handler so no next-battle popup follows.
    /// </summary>
    private void OnVictoryMapFormClosed(object? sender, FormClosedEventArgs e)
{
    if (activeBattleMapForm is not null)
    {
        activeBattleMapForm.FormClosed -= OnVictoryMapFormClosed;
        activeBattleMapForm.Dispose();
        activeBattleMapForm = null;
    }

    if (activeBattleMapMessageForm is not null && !activeBattleMapMessageForm.IsDisposed)
    {
        activeBattleMapMessageForm.FormClosed -= OnVictoryMessageFormClosed;
        activeBattleMapMessageForm.Close();
        activeBattleMapMessageForm.Dispose();
        activeBattleMapMessageForm = null;
    }

    battleMapMessageOpen = false;
    battleMapOpen = false;
}

    /// <summary>
    /// Unhooks and drops a ship overlay that closed on its own.
    /// </summary>
    private void OnBattleShipOverlayClosed(object? sender, FormClosedEventArgs e)
    {
        if (battleShipOverlayForm is null)
        {
            return;
        }

        battleShipOverlayForm.HudVisibilityRequested -= OnShipHudVisibilityRequested;
        battleShipOverlayForm.TreasureMapRequested -= OpenBattleMap;
        battleShipOverlayForm.PauseRequested -= OnShipPauseRequested;
        battleShipOverlayForm.QuitBattleRequested -= OnShipQuitBattleRequested;
        battleShipOverlayForm.CannonRechargeChanged -= OnCannonRechargeChanged;
        battleShipOverlayForm.WindBoostChanged -= OnWindBoostChanged;
        battleShipOverlayForm.PlayerSinkingFinished -= OnPlayerSinkingFinished;
        battleShipOverlayForm.TestPlayerDamageRequested -= OnTestPlayerDamageRequested;
        battleShipOverlayForm.FormClosed -= OnBattleShipOverlayClosed;
        battleShipOverlayForm.Dispose();
        battleShipOverlayForm = null;
    }

    /// <summary>
    /// The session stores the charge, and the HUD shows the session's percent rather than the raw
    /// value.
    /// </summary>
    private void OnWindBoostChanged(float windPercent)
    {
        battleSession.SetWindBoostCharge(windPercent);
        battleHud.SetWindBoostPercent(battleSession.WindBoostPercent);
        battleHudOverlayForm?.RefreshHud();
    }

    private void OnCannonRechargeChanged(float rechargePercent)
    {
        battleSession.SetCannonRecharge(rechargePercent);
        battleHud.SetCannonRechargePercent(battleSession.CannonRechargePercent);
        battleHudOverlayForm?.RefreshHud();
    }

    /// <summary>
    /// Counts down special volleys: after ActivateCannonPowerUp sets 2, the first volley leaves 1
    /// and updates the HUD; the second reaches 0 and restores regular ammo and normal reload.
    /// Volleys fired without special ammo change nothing.
    /// </summary>
    private void OnPlayerVolleyFired()
{
    if (activeCannonPowerUp == PlayerCannonPowerUp.None || specialCannonVolleysRemaining <= 0)
    {
        return;
    }

    specialCannonVolleysRemaining--;

    if (specialCannonVolleysRemaining > 0)
    {
        battleHud.SetCannonPowerUp(activeCannonPowerUp, specialCannonVolleysRemaining);
        battleHudOverlayForm?.RefreshHud();
        return;
    }

    activeCannonPowerUp = PlayerCannonPowerUp.None;

    battleHud.SetCannonPowerUp(PlayerCannonPowerUp.None, 0);
    battleHudOverlayForm?.RefreshHud();
    battleShipOverlayForm?.SetDoubleCannonReloadActive(false);
    battleShipOverlayForm?.SetPlayerAmmoType(PlayerCannonAmmoType.Regular);
}

    /// <summary>
    /// Ignored after the battle ends or once hull is already 0, so hits during sinking do not
    /// stack. A lethal hit plays the sink sound and starts the sinking animation, and lives are
    /// settled later in OnPlayerSinkingFinished; a non-lethal hit flashes the damage warning.
    /// </summary>
    private void DamagePlayer(float damageAmount)
    {
        if (!battleSession.IsBattleActive || battleSession.PlayerHull <= 0.0f)
        {
            return;
        }

        battleSession.DamagePlayer(damageAmount);
        playerShip.SetHullPercent(battleSession.PlayerHullPercent);
        battleHud.SetHullPercent(battleSession.PlayerHullPercent);
        battleHudOverlayForm?.RefreshHud();

        if (battleSession.PlayerHull <= 0.0f)
        {
            SoundManager.PlayShipSink();
            battleShipOverlayForm?.BeginPlayerSinking();
            return;
        }

        playerShip.TriggerDamageWarningFlash();
    }

    /// <summary>
    /// Runs when the sinking animation ends: the session settles the life loss, ship and HUD are
    /// updated, and the player either respawns or, if the session reports defeat, gets the defeat
    /// popup.
    /// </summary>
    private void OnPlayerSinkingFinished()
{
    battleSession.CompletePlayerLifeLoss();
    playerShip.SetHullPercent(battleSession.PlayerHullPercent);
    battleHud.SetDisplayedLives(battleSession.PlayerLives);
    battleHud.SetHullPercent(battleSession.PlayerHullPercent);
    battleHudOverlayForm?.RefreshHud();

    if (battleSession.Result == BattleResult.Defeat)
    {
        ShowBattleDefeatPopup();
        return;
    }

    battleShipOverlayForm?.RespawnPlayer();
    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Stops all timers, freezes and hides every ship, clears pickups and obstacles and hides the
    /// HUD, then shows a modal defeat dialog and closes the battle with its result. defeatPopupOpen
    /// blocks re-entry while the dialog runs.
    /// </summary>
    private void ShowBattleDefeatPopup()
{
    if (defeatPopupOpen)
    {
        return;
    }

    defeatPopupOpen = true;

    encounterSpawnTimer.Stop();
    enemyInteractionTimer.Stop();
    powerUpTimer.Stop();
    obstacleTimer.Stop();

    battleShipOverlayForm?.SetMovementPaused(true);

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        if (!activeEnemy.Overlay.IsDisposed)
        {
            activeEnemy.Overlay.SetMovementPaused(true);
        }
    }

    ClearAllPowerUps();
    ClearAllObstacles();

    battleShipOverlayForm?.Hide();

    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        if (!activeEnemy.Overlay.IsDisposed)
        {
            activeEnemy.Overlay.Hide();
        }
    }

    battleHudOverlayForm?.SetHudVisible(false);

    if (freePlayMode)
    {
        using FreePlayDefeatForm freePlayDefeatForm = new FreePlayDefeatForm(targetScreen);

        DialogResult freePlayDefeatResult = freePlayDefeatForm.ShowDialog(this);

        defeatPopupOpen = false;
        DialogResult = freePlayDefeatResult;
        Close();
        return;
    }

    // The campaign restarts before the dialog is shown, and the carried-over ship position is
    // cleared so the next campaign does not reuse it.
    SaveGameManager.StartNewCampaign();
    using BattleDefeatForm defeatForm = new BattleDefeatForm(targetScreen);
    DialogResult defeatResult = defeatForm.ShowDialog(this);

    defeatPopupOpen = false;
    DialogResult = defeatResult;
    campaignBattlePosition = null;
    campaignBattleHeading = 0.0f;
    Close();
}

private void OnTestPlayerDamageRequested()
{
    DamagePlayer(BattleSession.StandardEnemyCannonDamage);
}

    /// <summary>
    /// On the map the request toggles the map HUD unless its message is up or it is closing; in
    /// battle it shows or hides the battle HUD.
    /// </summary>
    private void OnShipHudVisibilityRequested(bool visible)
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            SetBattleMapHudVisible(visible);
            return;
        }

        if (visible)
        {
            ShowBattleHud();
            return;
        }

        HideBattleHud();
    }

    private void OnShipPauseRequested()
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            OpenPauseMenuFromBattleMap();
            return;
        }

        OpenPauseMenu();
    }

    /// <summary>
    /// From the map, the map closes first and the quit confirmation opens on the next message-loop
    /// pass, re-checking that the form still exists.
    /// </summary>
    private void OnShipQuitBattleRequested()
    {
        if (battleMapOpen)
        {
            if (battleMapMessageOpen || battleMapClosing)
            {
                return;
            }

            CloseBattleMap();
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    OpenBattleQuitConfirmation();
                }
            }));
            return;
        }

        OpenBattleQuitConfirmation();
    }

    /// <summary>
    /// Applies one visibility to the HUD, map overlay and ship overlay while the map is open and
    /// not closing; showing also restacks the map UI.
    /// </summary>
    private void SetBattleMapHudVisible(bool visible)
    {
        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        battleHudVisible = visible;

        battleHudOverlayForm?.SetHudVisible(visible);
        activeBattleMapOverlayForm?.SetHudVisible(visible);
        battleShipOverlayForm?.SetHudVisible(visible);

        if (visible)
        {
            BringBattleMapUiToFront();
        }
    }

    /// <summary>
    /// Restacks the map UI: HUD and combat layers first, then the map overlay, then the ship
    /// overlay last, so the ship ends up above the map overlay. Hidden or disposed forms are
    /// skipped.
    /// </summary>
    private void BringBattleMapUiToFront()
    {
        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        if (battleHudOverlayForm is not null &&
            !battleHudOverlayForm.IsDisposed &&
            battleHudOverlayForm.Visible)
        {
            battleHudOverlayForm.TopMost = true;
            BringBattleCombatLayersToFront();
        }

        if (activeBattleMapOverlayForm is not null &&
            !activeBattleMapOverlayForm.IsDisposed &&
            activeBattleMapOverlayForm.Visible)
        {
            activeBattleMapOverlayForm.TopMost = true;
            activeBattleMapOverlayForm.BringToFront();
        }

        if (battleShipOverlayForm is not null &&
            !battleShipOverlayForm.IsDisposed &&
            battleShipOverlayForm.Visible)
        {
            battleShipOverlayForm.TopMost = true;
            battleShipOverlayForm.BringToFront();
        }
    }

    /// <summary>
    /// Freezes and hides each live enemy overlay; ShowAndResumeEnemyOverlay reverses it.
    /// </summary>
    private void PauseAndHideEnemyOverlay()
{
    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        EnemyShipOverlayForm overlay = activeEnemy.Overlay;

        if (!overlay.IsDisposed)
        {
            overlay.SetMovementPaused(true);
            overlay.Hide();
        }
    }
}

/// <summary>
/// Reshows hidden enemy overlays with this form as owner and unfreezes them; enemies whose ship is
/// destroyed stay hidden.
/// </summary>
private void ShowAndResumeEnemyOverlay()
{
    foreach (ActiveEnemy activeEnemy in activeEnemies)
    {
        EnemyShip enemyShip = activeEnemy.Ship;
        EnemyShipOverlayForm overlay = activeEnemy.Overlay;

        if (enemyShip.IsDestroyed || overlay.IsDisposed)
        {
            continue;
        }

        if (!overlay.Visible)
        {
            overlay.Show(this);
        }

        overlay.SetMovementPaused(false);
        overlay.BringEnemyToFront();
    }

    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Pickup and obstacle windows are only hidden; their models do not move meanwhile because the
    /// timers skip their ticks while paused or on the map.
    /// </summary>
    private void PauseAndHidePowerUpOverlays()
{
    foreach (BattlePowerUpOverlayForm overlay in powerUpOverlays.Values)
    {
        if (!overlay.IsDisposed)
        {
            overlay.Hide();
        }
    }
}

private void ShowAndResumePowerUpOverlays()
{
    foreach (BattlePowerUpOverlayForm overlay in powerUpOverlays.Values)
    {
        if (!overlay.IsDisposed)
        {
            if (!overlay.Visible)
            {
                overlay.Show(this);
            }

            overlay.SyncToPowerUpPosition();
        }
    }

    BringBattleCombatLayersToFront();
}

    private void PauseAndHideObstacleOverlays()
{
    foreach (BattleObstacleOverlayForm overlay in obstacleOverlays.Values)
    {
        if (!overlay.IsDisposed)
        {
            overlay.Hide();
        }
    }
}

private void ShowAndResumeObstacleOverlays()
{
    foreach (BattleObstacleOverlayForm overlay in obstacleOverlays.Values)
    {
        if (!overlay.IsDisposed)
        {
            if (!overlay.Visible)
            {
                overlay.Show(this);
            }

            overlay.SyncToObstacle();
        }
    }

    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Closes and disposes every obstacle window, disposes the models and empties both collections.
    /// </summary>
    private void ClearAllObstacles()
    {
        foreach (BattleObstacleOverlayForm overlay in obstacleOverlays.Values)
        {
            if (!overlay.IsDisposed)
            {
                overlay.Close();
                overlay.Dispose();
            }
        }

        obstacleOverlays.Clear();

        foreach (BattleObstacle obstacle in activeObstacles)
        {
            obstacle.Dispose();
        }

        activeObstacles.Clear();
    }

    /// <summary>
    /// Freezes and hides the player ship overlay if it exists.
    /// </summary>
    private void PauseAndHideShipOverlay()
    {
        if (battleShipOverlayForm is null || battleShipOverlayForm.IsDisposed)
        {
            return;
        }

        battleShipOverlayForm.SetMovementPaused(true);
        battleShipOverlayForm.Hide();
    }

    /// <summary>
    /// Keeps the player ship visible, topmost and moving while a map is open.
    /// </summary>
    private void KeepShipOverlayActiveForMap()
    {
        if (battleShipOverlayForm is null || battleShipOverlayForm.IsDisposed)
        {
            return;
        }

        battleShipOverlayForm.SetMovementPaused(false);
        battleShipOverlayForm.TopMost = true;

        if (!battleShipOverlayForm.Visible)
        {
            battleShipOverlayForm.Show(this);
        }

        battleShipOverlayForm.BringToFront();
    }

    /// <summary>
    /// Shows the ship overlay if hidden and lifts it above the victory popups.
    /// </summary>
    private void BringVictoryShipAbovePopups()
    {
        if (battleShipOverlayForm is null || battleShipOverlayForm.IsDisposed)
        {
            return;
        }

        if (!battleShipOverlayForm.Visible)
        {
            battleShipOverlayForm.Show(this);
        }

        battleShipOverlayForm.TopMost = true;
        battleShipOverlayForm.BringToFront();
    }

    /// <summary>
    /// Reapplies the remembered HUD visibility before showing the ship again and unfreezing it.
    /// </summary>
    private void ShowAndResumeShipOverlay()
    {
        if (battleShipOverlayForm is null || battleShipOverlayForm.IsDisposed)
        {
            return;
        }

        battleShipOverlayForm.SetHudVisible(battleHudVisible);

        if (!battleShipOverlayForm.Visible)
        {
            battleShipOverlayForm.Show(this);
        }

        battleShipOverlayForm.SetMovementPaused(false);
        battleShipOverlayForm.BringCombatLayersToFront();
    }

    /// <summary>
    /// Fixes the stacking order: each BringToFront puts a window on top, so later calls end above
    /// earlier ones. From bottom to top: HUD, barrels and other non-cloud obstacles, pickups,
    /// enemies, player ship layers, then storm clouds, which end above the ships.
    /// </summary>
    private void BringBattleCombatLayersToFront()
    {
        if (battleHudOverlayForm is not null &&
            !battleHudOverlayForm.IsDisposed &&
            battleHudOverlayForm.Visible)
        {
            battleHudOverlayForm.TopMost = true;
            battleHudOverlayForm.BringToFront();
        }

        foreach (KeyValuePair<BattleObstacle, BattleObstacleOverlayForm> pair in obstacleOverlays)
        {
            if (pair.Key is StormCloud)
            {
                continue;
            }

            BattleObstacleOverlayForm obstacleOverlay = pair.Value;

            if (!obstacleOverlay.IsDisposed && obstacleOverlay.Visible)
            {
                obstacleOverlay.TopMost = true;
                obstacleOverlay.BringToFront();
            }
        }

        foreach (BattlePowerUpOverlayForm overlay in powerUpOverlays.Values)
        {
            if (!overlay.IsDisposed && overlay.Visible)
            {
                overlay.TopMost = true;
                overlay.BringToFront();
            }
        }

        foreach (ActiveEnemy activeEnemy in activeEnemies)
        {
            EnemyShipOverlayForm enemyOverlay = activeEnemy.Overlay;

            if (!enemyOverlay.IsDisposed && enemyOverlay.Visible)
            {
                enemyOverlay.TopMost = true;
                enemyOverlay.BringToFront();
            }
        }

        if (battleShipOverlayForm is not null &&
            !battleShipOverlayForm.IsDisposed &&
            battleShipOverlayForm.Visible)
        {
            battleShipOverlayForm.BringCombatLayersToFront();
        }

        foreach (KeyValuePair<BattleObstacle, BattleObstacleOverlayForm> pair in obstacleOverlays)
        {
            if (pair.Key is not StormCloud)
            {
                continue;
            }

            BattleObstacleOverlayForm obstacleOverlay = pair.Value;

            if (!obstacleOverlay.IsDisposed && obstacleOverlay.Visible)
            {
                obstacleOverlay.TopMost = true;
                obstacleOverlay.BringToFront();
            }
        }
    }

    /// <summary>
    /// Left empty: the window's pixels come from UpdateLayeredWindow in RenderLayeredWindow.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    /// <summary>
    /// Clears the layered surface to fully transparent, so the full-screen window itself shows
    /// nothing; battle visuals come from the owned overlay forms.
    /// </summary>
    private void DrawBattleScene(Graphics graphics)
    {
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
    }

    /// <summary>
    /// Refused while paused or on a map. Any HUD drag in progress is ended before hiding.
    /// </summary>
    private void HideBattleHud()
    {
        if (battlePaused || battleMapOpen)
        {
            return;
        }

        battleHud.EndDrag();

        battleHudVisible = false;
        battleHudOverlayForm?.SetHudVisible(false);
        battleShipOverlayForm?.SetHudVisible(false);
    }

    /// <summary>
    /// Refused while paused or on a map. Takes the HUD overlay out of map mode, shows it with the
    /// ship HUD, and returns focus and stacking to the battle.
    /// </summary>
    private void ShowBattleHud()
    {
        if (battlePaused || battleMapOpen)
        {
            return;
        }

        battleHudVisible = true;
        battleHudOverlayForm?.SetMapMessageOpen(false);
        battleHudOverlayForm?.SetMapMode(false);
        battleHudOverlayForm?.SetInteractionEnabled(true);
        battleHudOverlayForm?.SetHudVisible(true);
        battleShipOverlayForm?.SetHudVisible(true);

        Activate();
        BringToFront();
        Focus();
        battleHudOverlayForm?.BringToFront();
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Opens the battle map during play: pauses, hides enemies, pickups and obstacles but keeps the
    /// ship moving, and builds the map, a map overlay owned by the map and a message owned by the
    /// overlay. The map is TopMost only while shown, so it rises above the battle window, which
    /// drops TopMost; the ship is then raised and the message activated last so it takes focus.
    /// </summary>
    private void OpenBattleMap()
    {
        if (battlePaused || battleMapOpen)
        {
            return;
        }

        Screen currentScreen = targetScreen;

        battlePaused = true;
        battleMapOpen = true;
        battleShipOverlayForm?.SetBattleMapOpen(true);
        battleMapClosing = false;
        battleMapMessageOpen = true;

        Capture = false;
        Cursor = Cursors.Default;
        battleHud.EndDrag();
        battleHudVisible = true;
        battleHudOverlayForm?.SetMapMode(true);
        battleHudOverlayForm?.SetMapMessageOpen(true);
        battleHudOverlayForm?.SetInteractionEnabled(true);
        battleHudOverlayForm?.SetHudVisible(true);
        KeepShipOverlayActiveForMap();
        PauseAndHideEnemyOverlay();
        PauseAndHidePowerUpOverlays();
        PauseAndHideObstacleOverlays();
        RenderLayeredWindow();

        TopMost = false;

        activeBattleMapForm = new MapForm(currentScreen);
        activeBattleMapOverlayForm = new BattleMapOverlayForm(currentScreen, battleHud);
        activeBattleMapOverlayForm.SetMapMessageOpen(true);
        activeBattleMapMessageForm = new MapMessageForm(currentScreen, message: null, okMessage: null, okButtonText: "Close");

        activeBattleMapForm.FormClosed += OnBattleMapFormClosed;
        activeBattleMapOverlayForm.ReturnToBattleClicked += CloseBattleMap;
        activeBattleMapOverlayForm.LockedReturnClicked += RestoreShipAboveMapPopup;
        activeBattleMapOverlayForm.FormClosed += OnBattleMapOverlayFormClosed;
        activeBattleMapMessageForm.FormClosed += OnBattleMapMessageFormClosed;
        activeBattleMapMessageForm.Activated += OnBattleMapMessageFormActivated;

        activeBattleMapForm.TopMost = true;
        activeBattleMapForm.Show();

        activeBattleMapForm.TopMost = false;
        activeBattleMapOverlayForm.TopMost = false;
        activeBattleMapOverlayForm.Show(activeBattleMapForm);
        activeBattleMapOverlayForm.SetHudVisible(true);

        BringBattleMapUiToFront();

        activeBattleMapMessageForm.TopMost = false;
        activeBattleMapMessageForm.CenterOver(currentScreen.Bounds);
        // Centred on the full screen bounds here, while the victory message is centred on the
        // working area.
        activeBattleMapMessageForm.Show(activeBattleMapOverlayForm);

        if (battleShipOverlayForm is not null && !battleShipOverlayForm.IsDisposed)
        {
            battleShipOverlayForm.TopMost = true;
            battleShipOverlayForm.BringToFront();
        }

        activeBattleMapMessageForm.BringToFront();
        activeBattleMapMessageForm.Activate();
    }

    /// <summary>
    /// When the map message closes its form is disposed; if the map is still open, the HUD and map
    /// overlay leave message mode and the map UI is restacked.
    /// </summary>
    private void OnBattleMapMessageFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (activeBattleMapMessageForm is not null)
        {
            activeBattleMapMessageForm.FormClosed -= OnBattleMapMessageFormClosed;
            activeBattleMapMessageForm.Activated -= OnBattleMapMessageFormActivated;
            activeBattleMapMessageForm.Dispose();
            activeBattleMapMessageForm = null;
        }

        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        battleMapMessageOpen = false;

        battleHudOverlayForm?.SetMapMessageOpen(false);

        if (activeBattleMapOverlayForm is not null && !activeBattleMapOverlayForm.IsDisposed)
        {
            activeBattleMapOverlayForm.SetMapMessageOpen(false);
        }

        BringBattleMapUiToFront();
    }

    /// <summary>
    /// Raises the ship on a later pass after the message activates, re-checking map state and the
    /// ship overlay at that point.
    /// </summary>
    private void OnBattleMapMessageFormActivated(object? sender, EventArgs e)
    {
        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            if (!battleMapOpen || battleMapClosing || IsDisposed)
            {
                return;
            }

            if (battleShipOverlayForm is null ||
                battleShipOverlayForm.IsDisposed ||
                !battleShipOverlayForm.Visible)
            {
                return;
            }

            battleShipOverlayForm.TopMost = true;
            battleShipOverlayForm.BringToFront();
        }));
    }

    /// <summary>
    /// Handles a return click while the map overlay is locked by lifting the ship above the popup
    /// on a later pass, checking state both before and after the delay.
    /// </summary>
    private void RestoreShipAboveMapPopup()
    {
        if (!battleMapOpen ||
            battleMapClosing ||
            battleShipOverlayForm is null ||
            battleShipOverlayForm.IsDisposed ||
            !battleShipOverlayForm.Visible)
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            if (!battleMapOpen ||
                battleMapClosing ||
                IsDisposed ||
                battleShipOverlayForm is null ||
                battleShipOverlayForm.IsDisposed ||
                !battleShipOverlayForm.Visible)
            {
                return;
            }

            battleShipOverlayForm.TopMost = true;
            battleShipOverlayForm.BringToFront();
        }));
    }

    /// <summary>
    /// The map HUD cannot be hidden while the map message is showing.
    /// </summary>
    private void HideBattleMapHud()
    {
        if (battleMapMessageOpen)
        {
            return;
        }

        SetBattleMapHudVisible(false);
    }

    /// <summary>
    /// A map or map overlay closed from outside routes through CloseBattleMap; during
    /// CloseBattleMap's own teardown battleMapClosing is set, so it is not entered twice.
    /// </summary>
    private void OnBattleMapFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (!battleMapClosing)
        {
            CloseBattleMap();
        }
    }

    private void OnBattleMapOverlayFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (!battleMapClosing)
        {
            CloseBattleMap();
        }
    }

    /// <summary>
    /// Tears down message, overlay and map in that order, each unhooked before it is closed so its
    /// closed handler does not re-enter. Then clears all map and pause flags and, unless the form
    /// is disposed, makes the battle topmost again and restores HUD, ship, enemies, pickups and
    /// obstacles, ending with focus and stacking.
    /// </summary>
    private void CloseBattleMap()
    {
        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        battleMapClosing = true;

        if (activeBattleMapMessageForm is not null)
        {
            activeBattleMapMessageForm.FormClosed -= OnBattleMapMessageFormClosed;
            activeBattleMapMessageForm.Activated -= OnBattleMapMessageFormActivated;

            if (!activeBattleMapMessageForm.IsDisposed)
            {
                activeBattleMapMessageForm.Close();
                activeBattleMapMessageForm.Dispose();
            }

            activeBattleMapMessageForm = null;
        }

        if (activeBattleMapOverlayForm is not null)
        {
            activeBattleMapOverlayForm.ReturnToBattleClicked -= CloseBattleMap;
            activeBattleMapOverlayForm.LockedReturnClicked -= RestoreShipAboveMapPopup;
            activeBattleMapOverlayForm.FormClosed -= OnBattleMapOverlayFormClosed;

            if (!activeBattleMapOverlayForm.IsDisposed)
            {
                activeBattleMapOverlayForm.Close();
                activeBattleMapOverlayForm.Dispose();
            }

            activeBattleMapOverlayForm = null;
        }

        if (activeBattleMapForm is not null)
        {
            activeBattleMapForm.FormClosed -= OnBattleMapFormClosed;

            if (!activeBattleMapForm.IsDisposed)
            {
                activeBattleMapForm.Close();
                activeBattleMapForm.Dispose();
            }

            activeBattleMapForm = null;
        }

        battleMapOpen = false;
        battleShipOverlayForm?.SetBattleMapOpen(false);
        battleMapMessageOpen = false;
        battleMapClosing = false;
        battlePaused = false;
        battleHudVisible = true;

        if (IsDisposed)
        {
            return;
        }

        TopMost = true;
        RenderLayeredWindow();
        battleHudOverlayForm?.SetMapMessageOpen(false);
        battleHudOverlayForm?.SetMapMode(false);
        battleHudOverlayForm?.SetInteractionEnabled(true);
        battleHudOverlayForm?.SetHudVisible(true);
        ShowAndResumeShipOverlay();
        ShowAndResumeEnemyOverlay();
        ShowAndResumePowerUpOverlays();
        ShowAndResumeObstacleOverlays();
        Activate();
        BringToFront();
        Focus();
        battleHudOverlayForm?.BringToFront();
        BringBattleCombatLayersToFront();
    }

    /// <summary>
    /// Closes the map now and opens the pause menu on a later pass, since OpenPauseMenu refuses
    /// while a map is open.
    /// </summary>
    private void OpenPauseMenuFromBattleMap()
    {
        if (!battleMapOpen || battleMapClosing)
        {
            return;
        }

        CloseBattleMap();

        BeginInvoke(new Action(() =>
        {
            if (!IsDisposed)
            {
                OpenPauseMenu();
            }
        }));
    }

    /// <summary>
    /// Pauses and hides all battle windows, shows the modal pause menu, then either quits or
    /// resumes. Quitting in free play closes at once; in a campaign a Yes to saving stores island,
    /// battle number, hull and lives, and any other answer restores the saved campaign progress
    /// before closing. If the form was disposed while the menu was up, nothing is resumed.
    /// </summary>
    private void OpenPauseMenu()
    {
        if (battlePaused || battleMapOpen)
        {
            return;
        }

        battlePaused = true;
        battleHud.EndDrag();
        battleHudVisible = false;
        Capture = false;
        Cursor = Cursors.Default;
        battleHudOverlayForm?.SetInteractionEnabled(false);
        battleHudOverlayForm?.SetHudVisible(false);
        PauseAndHideShipOverlay();
        PauseAndHideEnemyOverlay();
        PauseAndHidePowerUpOverlays();
        PauseAndHideObstacleOverlays();
        RenderLayeredWindow();

        using (PauseMenuForm pauseMenu = new PauseMenuForm(targetScreen, ownerForm: null, battleSession.WindDirection))
        {
            pauseMenu.ShowDialog(this);

            if (pauseMenu.QuitBattleRequested)
{
    if (freePlayMode)
    {
        Close();
        return;
    }

    using QuitConfirmationForm saveQuitConfirmationForm = new QuitConfirmationForm(
        targetScreen,
        ownerForm: null,
        quitEntireApplication: false,
        message: "Would you like to save your battle?");

    DialogResult saveQuitResult = saveQuitConfirmationForm.ShowDialog(this);

    if (saveQuitResult == DialogResult.Yes)
    {
        SaveGameManager.SaveCampaign(
            islandName,
            battleNumber,
            battleSession.PlayerHull,
            battleSession.PlayerLives);
    }
    else
    {
        SaveGameManager.RestoreSavedCampaignProgress();
    }

    Close();
    return;
}

            if (IsDisposed)
            {
                return;
            }

            battlePaused = false;
            battleHudVisible = true;
            RenderLayeredWindow();
            battleHudOverlayForm?.SetInteractionEnabled(true);
            battleHudOverlayForm?.SetHudVisible(true);
            ShowAndResumeShipOverlay();
            ShowAndResumeEnemyOverlay();
            ShowAndResumePowerUpOverlays();
            ShowAndResumeObstacleOverlays();

            Activate();
            BringToFront();
            Focus();
            battleHudOverlayForm?.BringToFront();
            BringBattleCombatLayersToFront();
        }
    }

    /// <summary>
    /// Same pause, hide and resume flow as OpenPauseMenu, around a quit confirmation; a Yes leads
    /// to the same free-play close or campaign save question.
    /// </summary>
    private void OpenBattleQuitConfirmation()
{
    if (battlePaused || battleMapOpen)
    {
        return;
    }

    SoundManager.PlayGuiExitButton();

    battlePaused = true;
    battleHud.EndDrag();
    battleHudVisible = false;
    Capture = false;
    Cursor = Cursors.Default;
    battleHudOverlayForm?.SetInteractionEnabled(false);
    battleHudOverlayForm?.SetHudVisible(false);
    PauseAndHideShipOverlay();
    PauseAndHideEnemyOverlay();
    PauseAndHidePowerUpOverlays();
    PauseAndHideObstacleOverlays();
    RenderLayeredWindow();

    using (QuitConfirmationForm quitConfirmationForm = new QuitConfirmationForm(
        targetScreen,
        ownerForm: null,
        quitEntireApplication: false,
        message: "Sure you want to quit this battle?"))
    {
        DialogResult quitResult = quitConfirmationForm.ShowDialog(this);

        if (quitResult == DialogResult.Yes)
        {
            if (freePlayMode)
            {
                Close();
                return;
            }

            using QuitConfirmationForm saveQuitConfirmationForm = new QuitConfirmationForm(
                targetScreen,
                ownerForm: null,
                quitEntireApplication: false,
                message: "Would you like to save your battle?");

            DialogResult saveQuitResult = saveQuitConfirmationForm.ShowDialog(this);

            if (saveQuitResult == DialogResult.Yes)
            {
                SaveGameManager.SaveCampaign(
                    islandName,
                    battleNumber,
                    battleSession.PlayerHull,
                    battleSession.PlayerLives);
            }
            else
            {
                SaveGameManager.RestoreSavedCampaignProgress();
            }

            Close();
            return;
        }
    }

    if (IsDisposed)
    {
        return;
    }

    battlePaused = false;
    battleHudVisible = true;
    RenderLayeredWindow();
    battleHudOverlayForm?.SetInteractionEnabled(true);
    battleHudOverlayForm?.SetHudVisible(true);
    ShowAndResumeShipOverlay();
    ShowAndResumeEnemyOverlay();
    ShowAndResumePowerUpOverlays();
    ShowAndResumeObstacleOverlays();

    Activate();
    BringToFront();
    Focus();
    battleHudOverlayForm?.BringToFront();
    BringBattleCombatLayersToFront();
}

    /// <summary>
    /// Pushes a fresh transparent full-screen bitmap to the layered window. The bitmap is 32-bit
    /// premultiplied ARGB, turned into a GDI bitmap, selected into a memory DC and passed to
    /// UpdateLayeredWindow with per-pixel alpha at the form's screen position. Skipped before the
    /// handle exists, after disposal or at zero size.
    /// </summary>
    private void RenderLayeredWindow()
    {
        if (!IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        using Bitmap image = new Bitmap(
            ClientSize.Width,
            ClientSize.Height,
            PixelFormat.Format32bppPArgb);

        using (Graphics graphics = Graphics.FromImage(image))
        {
            DrawBattleScene(graphics);
        }

        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memoryDc = CreateCompatibleDC(screenDc);
        IntPtr hBitmap = image.GetHbitmap(Color.FromArgb(0));
        IntPtr oldBitmap = SelectObject(memoryDc, hBitmap);

        try
        {
            SIZE size = new SIZE(ClientSize.Width, ClientSize.Height);
            POINT source = new POINT(0, 0);
            POINT destination = new POINT(Left, Top);

            BLENDFUNCTION blend = new BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AC_SRC_ALPHA
            };

            UpdateLayeredWindow(
                Handle,
                screenDc,
                ref destination,
                ref size,
                memoryDc,
                ref source,
                0,
                ref blend,
                ULW_ALPHA);
        }
        finally
        {
            // Cleanup runs in reverse, even if the update failed: the DC's previous bitmap is
            // restored before ours is deleted, then the memory DC is deleted and the screen DC
            // released.
            SelectObject(memoryDc, oldBitmap);
            DeleteObject(hBitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Escape on the map closes it unless its message is showing; in battle it opens the pause
    /// menu, which does nothing while already paused. The key is marked handled either way.
    /// </summary>
    private void OnBattleFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape)
        {
            return;
        }

        e.Handled = true;
        e.SuppressKeyPress = true;

        if (battleMapOpen)
        {
            if (!battleMapMessageOpen)
            {
                CloseBattleMap();
            }

            return;
        }

        OpenPauseMenu();
    }

    /// <summary>
    /// Adds the layered extended style, which UpdateLayeredWindow requires.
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
    /// Win32 values for the layered style, window-position flags, the UpdateLayeredWindow alpha
    /// mode and blend function settings.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int ULW_ALPHA = 2;
    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr windowHandle,
        IntPtr destinationDc,
        ref POINT destinationPoint,
        ref SIZE size,
        IntPtr sourceDc,
        ref POINT sourcePoint,
        int colorKey,
        ref BLENDFUNCTION blend,
        int flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr windowHandle,
        IntPtr insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr deviceContext);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr graphicsObject);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr graphicsObject);

    /// <summary>
    /// Plain structs passed by ref to UpdateLayeredWindow in the POINT, SIZE and BLENDFUNCTION
    /// layout.
    /// </summary>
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

    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Stops and unhooks the timers first so no tick runs during teardown, then unhooks HUD and key
    /// events and closes and disposes the HUD, ship and map forms, each enemy with its ship model,
    /// and the pickups and obstacles. The player ship model goes last, since the overlays were
    /// created with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            encounterSpawnTimer.Stop();
            encounterSpawnTimer.Tick -= OnEncounterSpawnTimerTick;
            encounterSpawnTimer.Dispose();

            enemyInteractionTimer.Stop();
            enemyInteractionTimer.Tick -= OnEnemyInteractionTimerTick;
            enemyInteractionTimer.Dispose();

            powerUpTimer.Stop();
            powerUpTimer.Tick -= OnPowerUpTimerTick;
            powerUpTimer.Dispose();

            obstacleTimer.Stop();
            obstacleTimer.Tick -= OnObstacleTimerTick;
            obstacleTimer.Dispose();

            KeyDown -= OnBattleFormKeyDown;
            battleHud.MapClicked -= OnHudMapClicked;
            battleHud.PauseClicked -= OnHudPauseClicked;
            battleHud.CloseClicked -= OnHudCloseClicked;
            battleHud.HideClicked -= OnHudHideClicked;

            if (battleHudOverlayForm is not null)
            {
                battleHudOverlayForm.FormClosed -= OnBattleHudOverlayClosed;
                battleHudOverlayForm.HudMoved -= OnBattleHudMoved;

                if (!battleHudOverlayForm.IsDisposed)
                {
                    battleHudOverlayForm.Close();
                    battleHudOverlayForm.Dispose();
                }

                battleHudOverlayForm = null;
            }

            if (battleShipOverlayForm is not null)
            {
                battleShipOverlayForm.HudVisibilityRequested -= OnShipHudVisibilityRequested;
                battleShipOverlayForm.TreasureMapRequested -= OpenBattleMap;
                battleShipOverlayForm.PauseRequested -= OnShipPauseRequested;
                battleShipOverlayForm.QuitBattleRequested -= OnShipQuitBattleRequested;
                battleShipOverlayForm.CannonRechargeChanged -= OnCannonRechargeChanged;
                battleShipOverlayForm.PlayerVolleyFired -= OnPlayerVolleyFired;
                battleShipOverlayForm.FormClosed -= OnBattleShipOverlayClosed;

                if (!battleShipOverlayForm.IsDisposed)
                {
                    battleShipOverlayForm.Close();
                    battleShipOverlayForm.Dispose();
                }

                battleShipOverlayForm = null;
            }

            if (activeBattleMapMessageForm is not null)
            {
                activeBattleMapMessageForm.FormClosed -= OnBattleMapMessageFormClosed;
                activeBattleMapMessageForm.Activated -= OnBattleMapMessageFormActivated;
                activeBattleMapMessageForm.Dispose();
                activeBattleMapMessageForm = null;
            }

            if (activeBattleMapOverlayForm is not null)
            {
                activeBattleMapOverlayForm.ReturnToBattleClicked -= CloseBattleMap;
                activeBattleMapOverlayForm.LockedReturnClicked -= RestoreShipAboveMapPopup;
                activeBattleMapOverlayForm.FormClosed -= OnBattleMapOverlayFormClosed;
                activeBattleMapOverlayForm.Dispose();
                activeBattleMapOverlayForm = null;
            }

            if (activeBattleMapForm is not null)
            {
                activeBattleMapForm.FormClosed -= OnBattleMapFormClosed;
                activeBattleMapForm.Dispose();
                activeBattleMapForm = null;
            }

            foreach (ActiveEnemy activeEnemy in activeEnemies)
            {
                EnemyShipOverlayForm overlay = activeEnemy.Overlay;
overlay.PlayerHit -= OnPlayerHitByEnemyCannon;

                if (!overlay.IsDisposed)
                {
                    overlay.Close();
                    overlay.Dispose();
                }

                activeEnemy.Ship.Dispose();
            }

            activeEnemies.Clear();

            foreach (BattlePowerUpOverlayForm overlay in powerUpOverlays.Values)
            {
                if (!overlay.IsDisposed)
                {
                    overlay.Close();
                    overlay.Dispose();
                }
            }

            powerUpOverlays.Clear();

            foreach (BattlePowerUp powerUp in activePowerUps)
            {
                powerUp.Dispose();
            }

            activePowerUps.Clear();

            foreach (BattleObstacleOverlayForm overlay in obstacleOverlays.Values)
            {
                if (!overlay.IsDisposed)
                {
                    overlay.Close();
                    overlay.Dispose();
                }
            }

            obstacleOverlays.Clear();

            foreach (BattleObstacle obstacle in activeObstacles)
            {
                obstacle.Dispose();
            }

            activeObstacles.Clear();

            playerShip.Dispose();
        }

        base.Dispose(disposing);
    }
}
