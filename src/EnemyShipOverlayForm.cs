/*
 * Draws one enemy ship as a click-through, per-pixel-alpha layered window on one monitor and runs
 * that ship's part of the battle on a 16 ms timer. Each tick moves the ship, pushes it and the
 * player apart on hull contact, applies at most one player cannonball hit, fires and flies this
 * ship's broadside shells, cancels shells that meet player shells, ages effects, and then
 * repaints. The hull bitmap and hit explosions are composed into a DIB section that
 * UpdateLayeredWindow presents, while shells, splashes and shell-on-shell bursts are handed to an
 * owned CannonOverlayForm. Shells can also strike other enemies through the friendly-fire list,
 * and EnemyDestroyed is raised once when the ship is gone. Every timing step assumes a fixed 0.016
 * s per tick, not measured elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;

namespace DesktopGalleonReborn
{
    /// <summary>
    /// Ship, player, shell and effect positions handled here are relative to the target screen's
    /// top-left corner; only RenderEnemyWindow adds the monitor origin, when it places the window.
    /// </summary>
    public sealed class EnemyShipOverlayForm : Form
    {
        /// <summary>
        /// Its Bounds origin converts screen-relative positions to desktop coordinates, and its
        /// Width and Height set the off-screen limit past which enemy shells are dropped.
        /// </summary>
        private readonly Screen targetScreen;
        private readonly EnemyShip enemyShip;
        private readonly BattleShip playerShip;
        /// <summary>
        /// Supplies the player's live cannonballs for hit and shell-on-shell tests, and takes back
        /// through ConsumeCannonball any of them that strike this ship or an enemy shell.
        /// </summary>
        private readonly BattleShipOverlayForm playerCombatOverlay;
        /// <summary>
        /// Loaded once in the constructor and disposed in Dispose; DrawShipHitEffects picks one
        /// frame per effect from its progress.
        /// </summary>
        private readonly Image[] shipHitFrames;
        /// <summary>
        /// Hull hits and sinking bursts are drawn into this ship's own window, while the miss and
        /// collision lists below are drawn by the cannon overlay.
        /// </summary>
        private readonly List<ShipHitEffect> shipHitEffects = new List<ShipHitEffect>();
        private readonly List<Cannonball> enemyCannonballs = new List<Cannonball>();
        /// <summary>
        /// Other enemies this ship's shells can hit; SetFriendlyFireTargets rebuilds it and leaves
        /// this ship out.
        /// </summary>
        private readonly List<ActiveEnemy> friendlyFireTargets = new List<ActiveEnemy>();
        private readonly List<CannonMissEffect> enemyMissEffects = new List<CannonMissEffect>();
        private readonly List<ShipHitEffect> cannonCollisionEffects = new List<ShipHitEffect>();
        private readonly Random explosionRandom = new Random();
        private readonly Timer movementTimer = new Timer();
        private Image cannonballImage;
        private Image cannonballShadowImage;
        private CannonOverlayForm enemyCannonOverlayForm;
        /// <summary>
        /// The three sound cooldowns are each set to 0.35 s when their sound plays and only count
        /// down inside UpdateEnemyCannonballs, so at most one splash, one player-hit and one
        /// enemy-hit wood sound play per 0.35 s.
        /// </summary>
        private float waterSplashSoundCooldownSeconds;
        private const float WaterSplashSoundCooldownSeconds = 0.35f;
        private float playerHitWoodSoundCooldownSeconds;
        private float enemyHitWoodSoundCooldownSeconds;
        private const float WoodImpactSoundCooldownSeconds = 0.35f;
        /// <summary>
        /// Starts at 1.5 s so a new ship waits before its first volley; it is reset to the 3.25 s
        /// interval after every volley.
        /// </summary>
        private float enemyCannonCooldownSeconds = 1.5f;
        private const float EnemyCannonFireIntervalSeconds = 3.25f;
        /// <summary>
        /// Counts down toward the next sinking burst; set to 0 when the ship starts sinking so the
        /// first burst comes on the next sinking tick.
        /// </summary>
        private float sinkingExplosionTimer;
        private const float SinkingExplosionInterval = 0.18f;
        private bool movementPaused;
        private const float SpawnFadeDurationSeconds = 0.75f;
        private float spawnFadeAgeSeconds;
        /// <summary>
        /// Constant alpha applied to the whole window by PresentRenderSurface; it starts at 0, so
        /// the first presentation is invisible and UpdateSpawnFade raises it to 255.
        /// </summary>
        private byte spawnAlpha = 0;
        private bool destructionReported;
        /// <summary>
        /// Transparent margin added on every side of the hull so hit explosions, which can extend
        /// past the hull, still fit inside the window.
        /// </summary>
        private const int RenderPadding = 220;
        private Bitmap renderBitmap;
        private Graphics renderGraphics;
        private int renderSurfaceWidth;
        private int renderSurfaceHeight;
        /// <summary>
        /// Win32 handles for the render surface: created together in EnsureRenderSurface and
        /// released together in DestroyRenderSurface; dibBits points at the pixel memory that
        /// renderBitmap wraps.
        /// </summary>
        private IntPtr screenDc = IntPtr.Zero;
        private IntPtr memoryDc = IntPtr.Zero;
        private IntPtr dibSection = IntPtr.Zero;
        private IntPtr oldDibSection = IntPtr.Zero;
        private IntPtr dibBits = IntPtr.Zero;
        /// <summary>
        /// One stopwatch is restarted around each tick stage, and the totals and maxima below
        /// collect per-stage times until ResetPerformanceCounters clears them.
        /// </summary>
        private readonly Stopwatch performanceClock = new Stopwatch();
        private readonly Stopwatch performanceReportClock = Stopwatch.StartNew();
        private long performanceTickCount;
        private double totalTickMilliseconds;
        private double maximumTickMilliseconds;
        private double totalEnemyUpdateMilliseconds;
        private double totalPlayerCollisionMilliseconds;
        private double totalPlayerCannonHitMilliseconds;
        private double totalEnemyCannonFiringMilliseconds;
        private double totalEnemyCannonUpdateMilliseconds;
        private double totalCannonCollisionMilliseconds;
        private double totalMissEffectMilliseconds;
        private double totalCannonCollisionEffectMilliseconds;
        private double totalCannonRenderMilliseconds;
        private double totalSinkingExplosionMilliseconds;
        private double totalShipHitEffectMilliseconds;
        private double totalEnemyRenderMilliseconds;
        private double maximumEnemyRenderMilliseconds;
        private double maximumCannonRenderMilliseconds;
        private long renderDetailSampleCount;
        private double totalRenderSetupMilliseconds;
        private double totalRenderEnsureSurfaceMilliseconds;
        private double totalRenderClearMilliseconds;
        private double totalRenderEnemyDrawMilliseconds;
        private double totalRenderHitEffectsMilliseconds;
        private double totalRenderPresentMilliseconds;
        private double maximumRenderSetupMilliseconds;
        private double maximumRenderEnsureSurfaceMilliseconds;
        private double maximumRenderClearMilliseconds;
        private double maximumRenderEnemyDrawMilliseconds;
        private double maximumRenderHitEffectsMilliseconds;
        private double maximumRenderPresentMilliseconds;
        /// <summary>
        /// Counters are cleared once at least this many milliseconds have passed since the last
        /// reset.
        /// </summary>
        private const int PerformanceReportIntervalMilliseconds = 1000;

        // Window flags.
        private const int WS_EX_LAYERED = 0x00080000;
        /// <summary>
        /// Keeps the window out of the taskbar and the Alt+Tab list; WS_EX_LAYERED above is
        /// required for UpdateLayeredWindow.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Hit-test message and its result, used by WndProc so mouse input passes through the ship.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTTRANSPARENT = -1;

        /// <summary>
        /// Read-only view of the live shell list, so callers see shells added and removed on later
        /// ticks.
        /// </summary>
        public IReadOnlyList<Cannonball> ActiveEnemyCannonballs => enemyCannonballs;

        /// <summary>
        /// Removing a shell that is no longer in the list does nothing; the overlay is redrawn
        /// either way so a consumed shell vanishes at once.
        /// </summary>
        public void ConsumeEnemyCannonball(Cannonball cannonball)
        {
            enemyCannonballs.Remove(cannonball);
            RenderEnemyCannonOverlay();
        }

        /// <summary>
        /// Raised at most once, after the timer is stopped and the window hidden.
        /// </summary>
        public event Action EnemyDestroyed;
        /// <summary>
        /// Carries the shell's raised position (X, Y minus Height) in screen-relative coordinates
        /// at the moment it touched the player's hull.
        /// </summary>
        public event Action<PointF> PlayerHit;

        /// <summary>
        /// The order matters: the cannon images must load before CreateEnemyCannonOverlay passes
        /// them to the overlay, and the timer starts last so no tick runs on a half-built form.
        /// </summary>
        public EnemyShipOverlayForm(
            Screen screen,
            EnemyShip ship,
            BattleShip player,
            BattleShipOverlayForm combatOverlay)
        {
            targetScreen = screen;
            enemyShip = ship;
            playerShip = player;
            playerCombatOverlay = combatOverlay;
            // Throws if the frame folder is missing or holds no PNG files, so a form cannot be
            // built without hit frames.
            shipHitFrames = LoadShipHitFrames();

            ConfigureForm();
            LoadCannonAssets();
            CreateEnemyCannonOverlay();

            // Movement continues here; rendering is explicitly issued by that same timer.
            movementTimer.Interval = 16;
            // Every per-tick update assumes this 16 ms interval: ages, cooldowns and physics all
            // advance by a fixed 0.016 s rather than by measured time.
            movementTimer.Tick += OnMovementTimerTick;
            movementTimer.Start();
        }

        /// <summary>
        /// Loads every PNG in Assets/Images/Effects/SHIPHIT under the application base directory as
        /// one animation, ordered by file name.
        /// </summary>
        private static Image[] LoadShipHitFrames()
        {
            string effectsDirectory = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "Effects",
                "SHIPHIT");

            if (!Directory.Exists(effectsDirectory))
            {
                throw new DirectoryNotFoundException(
                    "The SHIPHIT effect folder was not found: " + effectsDirectory);
            }

            // Ordinal, case-insensitive order means frames must be named to sort in playback
            // order: "10.png" sorts before "2.png", while zero-padded names such as "02.png" and
            // "10.png" sort as intended.
            string[] files = Directory
                .GetFiles(effectsDirectory, "*.png")
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (files.Length == 0)
            {
                throw new FileNotFoundException(
                    "No PNG frames were found in the SHIPHIT folder.",
                    effectsDirectory);
            }

            return files.Select(Image.FromFile).ToArray();
        }

        /// <summary>
        /// Both the shell sprite and its shadow are required; a missing file throws
        /// FileNotFoundException naming the path.
        /// </summary>
        private void LoadCannonAssets()
        {
            string cannonEffectDirectory = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "Effects");

            string cannonballPath = Path.Combine(cannonEffectDirectory, "CANNONBALL.PNG");
            string cannonballShadowPath = Path.Combine(cannonEffectDirectory, "CBALL.PNG");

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
        /// The overlay receives the same image instances this form later disposes, so it must be
        /// closed before them, as Dispose does.
        /// </summary>
        private void CreateEnemyCannonOverlay()
        {
            enemyCannonOverlayForm = new CannonOverlayForm(
                targetScreen,
                cannonballImage,
                cannonballShadowImage);

            // Showing with this form as owner sets the ownership, so the overlay is closed with
            // this form and stays above it; it is hidden at once until projectiles need drawing.
            enemyCannonOverlayForm.Show(this);
            enemyCannonOverlayForm.Hide();
        }

        /// <summary>
        /// Sets up a borderless, topmost window with no taskbar entry and no automatic scaling, so
        /// window pixels match the surface pixels written in RenderEnemyWindow.
        /// </summary>
        private void ConfigureForm()
        {
            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();
            AutoScaleMode = AutoScaleMode.None;

            AutoSize = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;

            // Do NOT set Opacity. A layered window with opacity shows through
            // the whole window and breaks transparent PNG rendering.
            DoubleBuffered = false;

            // Start as an empty, fully hidden window at the monitor origin.
            Bounds = new Rectangle(targetScreen.Bounds.Left, targetScreen.Bounds.Top, 1, 1);
        }

        /// <summary>
        /// Without this call nothing would be presented until the first timer tick after showing.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Force the first presentation to occur on the main thread.
            RenderEnemyWindow();
        }

        /// <summary>
        /// Pausing only sets a flag and hides the cannon overlay; the timer keeps ticking but each
        /// tick returns at once. Resuming repaints both windows immediately instead of waiting for
        /// the next tick.
        /// </summary>
        public void SetMovementPaused(bool paused)
        {
            movementPaused = paused;

            if (paused)
            {
                enemyCannonOverlayForm?.Hide();
                return;
            }

            RenderEnemyWindow();
            RenderEnemyCannonOverlay();
        }

        /// <summary>
        /// Does nothing for a disposed or hidden window; setting TopMost again before BringToFront
        /// puts this window back at the top of the topmost group.
        /// </summary>
        public void BringEnemyToFront()
        {
            if (IsDisposed || !Visible)
            {
                return;
            }

            TopMost = true;
            BringToFront();
        }

        /// <summary>
        /// Runs one fixed 16 ms game step and then presents the new frame, timing each stage into
        /// the performance counters.
        /// </summary>
        private void OnMovementTimerTick(object sender, EventArgs e)
        {
            // A paused, hidden, disposed or destroyed ship neither simulates nor renders, so the
            // spawn fade and all cooldowns freeze with it.
            if (movementPaused || IsDisposed || !Visible || enemyShip.IsDestroyed)
            {
                return;
            }

            // The fade advances before any early return below so a newly shown ship keeps fading
            // in on every active tick.
            UpdateSpawnFade();

            Stopwatch tickClock = Stopwatch.StartNew();
            performanceTickCount++;
            performanceClock.Restart();
            // The ship moves first so every collision and firing test in this tick uses its new
            // position and heading.
            enemyShip.Update(targetScreen.Bounds.Size, playerShip.Position);
            performanceClock.Stop();
            totalEnemyUpdateMilliseconds += performanceClock.Elapsed.TotalMilliseconds;

            // A ship that is still afloat rams, takes hits and fires; a sinking ship only lets its
            // shells in flight finish and spawns sinking bursts.
            if (!enemyShip.IsSinking)
            {
                performanceClock.Restart();
                ResolvePlayerCollision();
                performanceClock.Stop();
                totalPlayerCollisionMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                ResolvePlayerCannonHits();
                performanceClock.Stop();
                totalPlayerCannonHitMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateEnemyCannonFiring();
                performanceClock.Stop();
                totalEnemyCannonFiringMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateEnemyCannonballs();
                performanceClock.Stop();
                totalEnemyCannonUpdateMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                ResolveCannonballCollisions();
                performanceClock.Stop();
                totalCannonCollisionMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateEnemyMissEffects();
                performanceClock.Stop();
                totalMissEffectMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateCannonCollisionEffects();
                performanceClock.Stop();
                totalCannonCollisionEffectMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                RenderEnemyCannonOverlay();
                performanceClock.Stop();
                double cannonRenderMilliseconds = performanceClock.Elapsed.TotalMilliseconds;
                totalCannonRenderMilliseconds += cannonRenderMilliseconds;
                maximumCannonRenderMilliseconds = Math.Max(
                    maximumCannonRenderMilliseconds,
                    cannonRenderMilliseconds);
            }
            else
            {
                // In the sinking branch no new volley is fired and no player shells are tested
                // against this hull, but existing shells still fly, splash and collide.
                performanceClock.Restart();
                UpdateEnemyCannonballs();
                performanceClock.Stop();
                totalEnemyCannonUpdateMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                ResolveCannonballCollisions();
                performanceClock.Stop();
                totalCannonCollisionMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateEnemyMissEffects();
                performanceClock.Stop();
                totalMissEffectMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateCannonCollisionEffects();
                performanceClock.Stop();
                totalCannonCollisionEffectMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                UpdateSinkingExplosions();
                performanceClock.Stop();
                totalSinkingExplosionMilliseconds += performanceClock.Elapsed.TotalMilliseconds;
                performanceClock.Restart();
                RenderEnemyCannonOverlay();
                performanceClock.Stop();
                double cannonRenderMilliseconds = performanceClock.Elapsed.TotalMilliseconds;
                totalCannonRenderMilliseconds += cannonRenderMilliseconds;
                maximumCannonRenderMilliseconds = Math.Max(
                    maximumCannonRenderMilliseconds,
                    cannonRenderMilliseconds);
            }

            // Hull effects age in both branches so explosions already playing finish while the
            // ship sinks.
            performanceClock.Restart();
            UpdateShipHitEffects();
            performanceClock.Stop();
            totalShipHitEffectMilliseconds += performanceClock.Elapsed.TotalMilliseconds;

            // Once the ship reports destroyed the tick skips rendering, and ReportEnemyDestroyed
            // stops the timer, so this is the last tick.
            if (enemyShip.IsDestroyed)
            {
                tickClock.Stop();
                RecordTotalTick(tickClock.Elapsed.TotalMilliseconds);
                ReportPerformanceIfNeeded();
                ReportEnemyDestroyed();
                return;
            }

            // Rendering last means the presented frame shows this tick's movement and effects.
            performanceClock.Restart();
            RenderEnemyWindow();
            performanceClock.Stop();
            double enemyRenderMilliseconds = performanceClock.Elapsed.TotalMilliseconds;
            totalEnemyRenderMilliseconds += enemyRenderMilliseconds;
            maximumEnemyRenderMilliseconds = Math.Max(
                maximumEnemyRenderMilliseconds,
                enemyRenderMilliseconds);
            tickClock.Stop();
            RecordTotalTick(tickClock.Elapsed.TotalMilliseconds);
            ReportPerformanceIfNeeded();
        }


        /// <summary>
        /// Eases alpha from 0 to 255 over 0.75 s with a smoothstep curve n*n*(3-2n); for example at
        /// 0.375 s n is 0.5, the curve gives 0.5 and alpha is about 128, and after 47 ticks n
        /// reaches 1 and alpha 255.
        /// </summary>
        private void UpdateSpawnFade()
        {
            if (spawnAlpha >= 255)
            {
                spawnAlpha = 255;
                return;
            }

            // The age grows by the fixed tick length only on active ticks, so a paused ship
            // resumes its fade where it stopped.
            spawnFadeAgeSeconds += 0.016f;
            float normalized = MathF.Max(
                0f,
                MathF.Min(1f, spawnFadeAgeSeconds / SpawnFadeDurationSeconds));
            normalized = normalized * normalized * (3f - 2f * normalized);

            // The clamp keeps the rounded value inside 0..255 before the byte cast.
            spawnAlpha = (byte)Math.Max(
                0,
                Math.Min(255, (int)Math.Round(normalized * 255f)));
        }

        /// <summary>
        /// Adds one tick's total time and keeps the largest tick seen since the last reset.
        /// </summary>
        private void RecordTotalTick(double elapsedMilliseconds)
        {
            totalTickMilliseconds += elapsedMilliseconds;
            maximumTickMilliseconds = Math.Max(maximumTickMilliseconds, elapsedMilliseconds);
        }

        /// <summary>
        /// Once at least 1000 ms have passed since the last reset, every counter is cleared, so the
        /// totals cover about one second at most.
        /// </summary>
        private void ReportPerformanceIfNeeded()
        {
            if (performanceReportClock.ElapsedMilliseconds < PerformanceReportIntervalMilliseconds)
            {
                return;
            }

            ResetPerformanceCounters();
        }

        /// <summary>
        /// ReferenceEquals compares instances, so only the entry holding this exact ship is left
        /// out and every other listed enemy becomes a possible friendly-fire target.
        /// </summary>
        public void SetFriendlyFireTargets(IEnumerable<ActiveEnemy> activeEnemies)
        {
            friendlyFireTargets.Clear();

            foreach (ActiveEnemy activeEnemy in activeEnemies)
            {
                if (!ReferenceEquals(activeEnemy.Ship, enemyShip))
                {
                    friendlyFireTargets.Add(activeEnemy);
                }
            }
        }

        /// <summary>
        /// Clears every counter and restarts the report clock so the next interval starts from
        /// zero.
        /// </summary>
        private void ResetPerformanceCounters()
        {
            performanceTickCount = 0L;
            totalTickMilliseconds = 0.0;
            maximumTickMilliseconds = 0.0;
            totalEnemyUpdateMilliseconds = 0.0;
            totalPlayerCollisionMilliseconds = 0.0;
            totalPlayerCannonHitMilliseconds = 0.0;
            totalEnemyCannonFiringMilliseconds = 0.0;
            totalEnemyCannonUpdateMilliseconds = 0.0;
            totalCannonCollisionMilliseconds = 0.0;
            totalMissEffectMilliseconds = 0.0;
            totalCannonCollisionEffectMilliseconds = 0.0;
            totalCannonRenderMilliseconds = 0.0;
            totalSinkingExplosionMilliseconds = 0.0;
            totalShipHitEffectMilliseconds = 0.0;
            totalEnemyRenderMilliseconds = 0.0;
            maximumEnemyRenderMilliseconds = 0.0;
            maximumCannonRenderMilliseconds = 0.0;
            renderDetailSampleCount = 0L;
            totalRenderSetupMilliseconds = 0.0;
            totalRenderEnsureSurfaceMilliseconds = 0.0;
            totalRenderClearMilliseconds = 0.0;
            totalRenderEnemyDrawMilliseconds = 0.0;
            totalRenderHitEffectsMilliseconds = 0.0;
            totalRenderPresentMilliseconds = 0.0;
            maximumRenderSetupMilliseconds = 0.0;
            maximumRenderEnsureSurfaceMilliseconds = 0.0;
            maximumRenderClearMilliseconds = 0.0;
            maximumRenderEnemyDrawMilliseconds = 0.0;
            maximumRenderHitEffectsMilliseconds = 0.0;
            maximumRenderPresentMilliseconds = 0.0;
            performanceReportClock.Restart();
        }

        /// <summary>
        /// The flag makes repeated calls harmless: the timer stops, the window hides, and
        /// subscribers get EnemyDestroyed exactly once.
        /// </summary>
        private void ReportEnemyDestroyed()
        {
            if (destructionReported)
            {
                return;
            }

            destructionReported = true;

            // Stopping the timer first means no further tick can run on this ship while
            // subscribers react to the event.
            movementTimer.Stop();

            // Hide this enemy ship window before reporting the destruction.
            Hide();

            // The window is already hidden here, so subscribers never see the destroyed ship
            // drawn.
            EnemyDestroyed?.Invoke();
        }

        /// <summary>
        /// Fires a volley only when no enemy shell is still in flight, the cooldown has run out and
        /// the player lies in a broadside arc.
        /// </summary>
        private void UpdateEnemyCannonFiring()
        {
            // The cooldown does not count down while shells are flying, so the 3.25 s interval is
            // measured from when the last shell of a volley is gone.
            if (enemyCannonballs.Count > 0)
            {
                return;
            }

            // Example: from the initial 1.5 s the cooldown reaches zero after 94 ticks with no
            // shells in flight, about 1.5 s.
            enemyCannonCooldownSeconds -= 0.016f;

            if (enemyCannonCooldownSeconds > 0f)
            {
                return;
            }

            // If the player is out of the arc the cooldown stays at or below zero, so a volley
            // fires on the first tick the player enters it.
            if (!IsPlayerInBroadsideFiringWindow())
            {
                return;
            }

            FireEnemyCannons();
            enemyCannonCooldownSeconds = EnemyCannonFireIntervalSeconds;
        }

        /// <summary>
        /// True when the player is 180 to 720 pixels away and roughly abeam of either side of the
        /// ship.
        /// </summary>
        private bool IsPlayerInBroadsideFiringWindow()
        {
            const float minimumFiringDistance = 180f;
            const float maximumFiringDistance = 720f;
            // The alignment is the cosine between the direction to the player and the ship's side
            // axis; 0.72 accepts a player within about 44 degrees of straight abeam.
            const float minimumBroadsideAlignment = 0.72f;

            PointF enemyPosition = enemyShip.Position;
            PointF playerPosition = playerShip.Position;

            float toPlayerX = playerPosition.X - enemyPosition.X;
            float toPlayerY = playerPosition.Y - enemyPosition.Y;
            float distanceFromEnemy = MathF.Sqrt(
                (toPlayerX * toPlayerX) + (toPlayerY * toPlayerY));

            if (distanceFromEnemy < minimumFiringDistance ||
                distanceFromEnemy > maximumFiringDistance)
            {
                return false;
            }

            if (distanceFromEnemy <= 0.001f)
            {
                return false;
            }

            toPlayerX /= distanceFromEnemy;
            toPlayerY /= distanceFromEnemy;

            // Heading is in degrees with 0 meaning up the screen: subtracting 90 turns heading 0
            // into the vector (0, -1) and heading 90 into (1, 0), since screen Y grows downward.
            float headingRadians =
                (enemyShip.Heading - 90f) * MathF.PI / 180f;

            float forwardX = MathF.Cos(headingRadians);
            float forwardY = MathF.Sin(headingRadians);

            // Rotating forward by 90 degrees gives the ship's right-hand side; for heading 0,
            // forward is (0, -1) and starboard is (1, 0).
            float starboardX = -forwardY;
            float starboardY = forwardX;

            // Example: heading 0, player 300 pixels to the right: the unit direction (1, 0) dotted
            // with starboard (1, 0) gives 1, so the player is abeam; a player straight ahead gives
            // 0 and is rejected.
            float broadsideAlignment =
                (toPlayerX * starboardX) +
                (toPlayerY * starboardY);

            // The absolute value accepts either side, since FireEnemyCannons picks the side that
            // faces the player.
            return MathF.Abs(broadsideAlignment) >= minimumBroadsideAlignment;
        }

        /// <summary>
        /// Spawns one volley from the side facing the player: 4 shells for a Galleon, 6 for a
        /// GhostShip and 3 for any other type, each with its own hull position, forward spread and
        /// launch speed.
        /// </summary>
        private void FireEnemyCannons()
        {
            SoundManager.PlayEnemyCannon();

            PointF shipPosition = enemyShip.Position;
            PointF shipVelocity = enemyShip.Velocity;
            PointF playerPosition = playerShip.Position;

            float headingRadians =
                (enemyShip.Heading - 90f) * MathF.PI / 180f;

            float forwardX = MathF.Cos(headingRadians);
            float forwardY = MathF.Sin(headingRadians);

            float starboardX = -forwardY;
            float starboardY = forwardX;

            float toPlayerX = playerPosition.X - shipPosition.X;
            float toPlayerY = playerPosition.Y - shipPosition.Y;

            // Fire from whichever side is currently facing the player.
            float sideSign =
                ((toPlayerX * starboardX) + (toPlayerY * starboardY)) >= 0f
                    ? 1f
                    : -1f;

            // Outward points from the hull toward the player's side: starboard when the player is
            // to the right, its reverse otherwise.
            float outwardX = starboardX * sideSign;
            float outwardY = starboardY * sideSign;

            // Tilting the launch direction slightly aft by 0.18 of forward and normalizing gives a
            // unit vector; for heading 90 with the player to starboard it is (-0.18, 1) / 1.016,
            // about (-0.177, 0.984).
            float initialDirectionX =
                outwardX - (forwardX * 0.18f);
            float initialDirectionY =
                outwardY - (forwardY * 0.18f);
            float initialDirectionLength = MathF.Sqrt(
                (initialDirectionX * initialDirectionX) +
                (initialDirectionY * initialDirectionY));

            // The length is about 1.016 for any heading, so this guard never leaves the vector
            // unnormalized in practice.
            if (initialDirectionLength > 0.001f)
            {
                initialDirectionX /= initialDirectionLength;
                initialDirectionY /= initialDirectionLength;
            }

            float strength;
            float sideOffset;

            EnemyShip.EnemyShipType shipType =
                enemyShip.ShipType;

            // The three branches differ only in their per-cannon tables; each table row describes
            // one cannon, so the three tables in a branch must keep the same length.
            if (shipType ==
                EnemyShip.EnemyShipType.Galleon)
            {
                strength = 615f;
                sideOffset = 38f;

                // Distance of each muzzle along the hull from the ship's center, negative toward
                // the stern.
                float[] longitudinalFactors =
                {
                    -30f,
                    -10f,
                    10f,
                    30f
                };

                float[] forwardLaunchComponents =
                {
                    -248f,
                    -83f,
                    83f,
                    248f
                };

                float[] launchSpeedOffsets =
                {
                    -15f,
                    19f,
                    30f,
                    4f
                };

                // Worked example for heading 90 with the player to starboard: cannon 0 has speed
                // 615 - 15 = 600, its muzzle sits 30 pixels aft, 38 outward and 20 lower, and its
                // velocity is about (-0.177*600 - 248, 0.984*600) = (-354, 590) plus a quarter of
                // the ship's velocity.
                for (int cannonIndex = 0;
                     cannonIndex < longitudinalFactors.Length;
                     cannonIndex++)
                {
                    float launchSpeed =
                        strength + launchSpeedOffsets[cannonIndex];

                    // Lift the shell away from the waterline before it
                    // starts following its downward velocity toward the sea.
                    float tubeLift = MathF.Abs(forwardX) * 20f;

                    // tubeLift is |forwardX| * 20, so it is 20 pixels for a ship heading left or
                    // right and 0 for one heading up or down.
                    float muzzleX =
                        shipPosition.X +
                        (forwardX * longitudinalFactors[cannonIndex]) +
                        (outwardX * sideOffset);

                    float muzzleY =
                        shipPosition.Y +
                        (forwardY * longitudinalFactors[cannonIndex]) +
                        (outwardY * sideOffset) +
                        tubeLift;

                    // Each shell gets the side launch, a forward or aft component that fans the
                    // volley out, and a quarter of the ship's own velocity.
                    float velocityX =
                        (initialDirectionX * launchSpeed) +
                        (forwardX * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.X * 0.25f);

                    float velocityY =
                        (initialDirectionY * launchSpeed) +
                        (forwardY * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.Y * 0.25f);

                    // Every shell starts 20 pixels above the water rising at 191 pixels per
                    // second; UpdateEnemyCannonballs brings it down with gravity.
                    Cannonball cannonball = new Cannonball
                    {
                        X = muzzleX,
                        Y = muzzleY,
                        VelocityX = velocityX,
                        VelocityY = velocityY,
                        Height = 20f,
                        VerticalVelocity = 191f,
                        AgeSeconds = 0f
                    };

                    enemyCannonballs.Add(cannonball);
                }

                return;
            }
            else if (shipType == EnemyShip.EnemyShipType.GhostShip)
            {
                // Same launch method as the Galleon branch, with six cannons spaced 20 pixels
                // apart from -50 to 50 and a wider forward spread.
                strength = 615f;
                sideOffset = 38f;

                float[] longitudinalFactors =
                {
                    -50f,
                    -30f,
                    -10f,
                    10f,
                    30f,
                    50f
                };

                float[] forwardLaunchComponents =
                {
                    -248f,
                    -149f,
                    -50f,
                    50f,
                    149f,
                    248f
                };

                float[] launchSpeedOffsets =
                {
                    -15f,
                    8f,
                    19f,
                    30f,
                    17f,
                    4f
                };

                for (int cannonIndex = 0;
                     cannonIndex < longitudinalFactors.Length;
                     cannonIndex++)
                {
                    float launchSpeed =
                        strength + launchSpeedOffsets[cannonIndex];

                    // Lift the shell away from the waterline before it
                    // starts following its downward velocity toward the sea.
                    float tubeLift = MathF.Abs(forwardX) * 20f;

                    float muzzleX =
                        shipPosition.X +
                        (forwardX * longitudinalFactors[cannonIndex]) +
                        (outwardX * sideOffset);

                    float muzzleY =
                        shipPosition.Y +
                        (forwardY * longitudinalFactors[cannonIndex]) +
                        (outwardY * sideOffset) +
                        tubeLift;

                    float velocityX =
                        (initialDirectionX * launchSpeed) +
                        (forwardX * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.X * 0.25f);

                    float velocityY =
                        (initialDirectionY * launchSpeed) +
                        (forwardY * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.Y * 0.25f);

                    Cannonball cannonball = new Cannonball
                    {
                        X = muzzleX,
                        Y = muzzleY,
                        VelocityX = velocityX,
                        VelocityY = velocityY,
                        Height = 20f,
                        VerticalVelocity = 191f,
                        AgeSeconds = 0f
                    };

                    enemyCannonballs.Add(cannonball);
                }

                return;
            }
            else
            {
                // Any ship type that is neither Galleon nor GhostShip fires three cannons: one at
                // the center with no forward spread and two 20 pixels fore and aft.
                strength = 615f;
                sideOffset = 38f;

                float[] longitudinalFactors =
                {
                    -20f,
                    0f,
                    20f
                };

                float[] forwardLaunchComponents =
                {
                    -248f,
                    0f,
                    248f
                };

                float[] launchSpeedOffsets =
                {
                    -15f,
                    30,
                    4f
                };

                for (int cannonIndex = 0;
                     cannonIndex < longitudinalFactors.Length;
                     cannonIndex++)
                {
                    float launchSpeed =
                        strength + launchSpeedOffsets[cannonIndex];

                    // Lift the shell away from the waterline before it
                    // starts following its downward velocity toward the sea.
                    float tubeLift = MathF.Abs(forwardX) * 20f;

                    float muzzleX =
                        shipPosition.X +
                        (forwardX * longitudinalFactors[cannonIndex]) +
                        (outwardX * sideOffset);

                    float muzzleY =
                        shipPosition.Y +
                        (forwardY * longitudinalFactors[cannonIndex]) +
                        (outwardY * sideOffset) +
                        tubeLift;

                    float velocityX =
                        (initialDirectionX * launchSpeed) +
                        (forwardX * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.X * 0.25f);

                    float velocityY =
                        (initialDirectionY * launchSpeed) +
                        (forwardY * forwardLaunchComponents[cannonIndex]) +
                        (shipVelocity.Y * 0.25f);

                    Cannonball cannonball = new Cannonball
                    {
                        X = muzzleX,
                        Y = muzzleY,
                        VelocityX = velocityX,
                        VelocityY = velocityY,
                        Height = 20f,
                        VerticalVelocity = 191f,
                        AgeSeconds = 0f
                    };

                    enemyCannonballs.Add(cannonball);
                }
                return;
            }
        }

        /// <summary>
        /// Advances every enemy shell one fixed step, then removes it if it hit the player, hit
        /// another enemy, fell into the water or left the screen, in that order of checks.
        /// </summary>
        private void UpdateEnemyCannonballs()
        {
            const float deltaSeconds = 0.016f;
            const float gravity = 228f;
            // Horizontal speed is multiplied by 0.992 each tick. With the launch values above a
            // shell stays up about 113 ticks, roughly 1.8 s, and a 615-pixel-per-second shell
            // covers about 730 pixels, ignoring the forward spread.
            const float horizontalDrag = 0.992f;

            waterSplashSoundCooldownSeconds = Math.Max(
                0f,
                waterSplashSoundCooldownSeconds - deltaSeconds);

            playerHitWoodSoundCooldownSeconds = Math.Max(
                0f,
                playerHitWoodSoundCooldownSeconds - deltaSeconds);

            enemyHitWoodSoundCooldownSeconds = Math.Max(
                0f,
                enemyHitWoodSoundCooldownSeconds - deltaSeconds);

            // The loop runs backward so RemoveAt on the current index never skips or shifts an
            // unvisited shell.
            for (
                int cannonballIndex = enemyCannonballs.Count - 1;
                cannonballIndex >= 0;
                cannonballIndex--)
            {
                Cannonball cannonball = enemyCannonballs[cannonballIndex];

                cannonball.AgeSeconds += deltaSeconds;

                // Position moves with the velocity from before the drag below, so the first step
                // uses the full launch speed.
                cannonball.X += cannonball.VelocityX * deltaSeconds;
                cannonball.Y += cannonball.VelocityY * deltaSeconds;

                cannonball.VelocityX *= horizontalDrag;
                cannonball.VelocityY *= horizontalDrag;

                // Height follows simple Euler steps: it rises to a peak of about 100 pixels after
                // roughly 0.84 s, then falls.
                cannonball.Height +=
                    cannonball.VerticalVelocity * deltaSeconds;

                cannonball.VerticalVelocity -= gravity * deltaSeconds;

                // The ball is drawn Height pixels above its water point, and hit tests use that
                // raised point rather than the water point.
                PointF cannonballPosition = new PointF(
                    cannonball.X,
                    cannonball.Y - cannonball.Height);

                // Player hits are checked before friendly fire, so a shell touching both hulls in
                // one tick strikes the player.
                bool hitPlayer =
                    ShipCollisionHelper.TestProjectileCollision(
                        cannonballPosition,
                        playerShip.Position,
                        playerShip.Heading,
                        playerShip.CurrentScaledSize);

                if (hitPlayer)
                {
                    if (playerHitWoodSoundCooldownSeconds <= 0f)
                    {
                        SoundManager.PlayWoodImpact();
                        playerHitWoodSoundCooldownSeconds =
                            WoodImpactSoundCooldownSeconds;
                    }

                    // The shell is removed before PlayerHit is raised, so a handler reading
                    // ActiveEnemyCannonballs no longer sees it.
                    enemyCannonballs.RemoveAt(cannonballIndex);
                    PlayerHit?.Invoke(cannonballPosition);

                    continue;
                }

                // A shell that strikes another enemy is removed here; the damage and effect are
                // applied by that enemy's form.
                bool hitFriendlyEnemy = ResolveEnemyFriendlyFire(
                    cannonball,
                    cannonballPosition);

                if (hitFriendlyEnemy)
                {
                    enemyCannonballs.RemoveAt(cannonballIndex);
                    continue;
                }

                // The age test keeps a freshly fired shell from counting as landed, and the shell
                // must be descending and at least 4 pixels below the water line before it
                // splashes.
                bool cameBackDown =
                    cannonball.AgeSeconds > 0.15f &&
                    cannonball.Height <= -4f &&
                    cannonball.VerticalVelocity < 0f;

                // A shell is dropped without a splash once it is more than 100 pixels past any
                // screen edge.
                bool expired =
                    cannonball.X < -100f ||
                    cannonball.Y < -100f ||
                    cannonball.X > targetScreen.Bounds.Width + 100f ||
                    cannonball.Y > targetScreen.Bounds.Height + 100f;

                // Landing takes priority over leaving the screen, so a shell that comes down just
                // off screen still leaves a splash effect there.
                if (cameBackDown)
                {
                    if (waterSplashSoundCooldownSeconds <= 0f)
                    {
                        SoundManager.PlayWaterSplash();
                        waterSplashSoundCooldownSeconds =
                            WaterSplashSoundCooldownSeconds;
                    }

                    enemyMissEffects.Add(new CannonMissEffect
                    {
                        X = cannonball.X,
                        Y = cannonball.Y,
                        AgeSeconds = 0f
                    });

                    enemyCannonballs.RemoveAt(cannonballIndex);
                }
                else if (expired)
                {
                    enemyCannonballs.RemoveAt(cannonballIndex);
                }
            }
        }

        /// <summary>
        /// Gives 25 damage to the first listed enemy whose hull contains the shell, skipping ships
        /// that are destroyed, sinking or whose form is disposed, and returns whether any was hit.
        /// </summary>
        private bool ResolveEnemyFriendlyFire(
            Cannonball cannonball,
            PointF projectilePosition)
        {
            const float friendlyFireDamage = 25f;

            for (
                int targetIndex = friendlyFireTargets.Count - 1;
                targetIndex >= 0;
                targetIndex--)
            {
                ActiveEnemy activeEnemy = friendlyFireTargets[targetIndex];
                EnemyShip targetShip = activeEnemy.Ship;
                EnemyShipOverlayForm targetOverlay = activeEnemy.Overlay;

                if (targetShip.IsDestroyed ||
                    targetShip.IsSinking ||
                    targetOverlay.IsDisposed)
                {
                    continue;
                }

                bool hitTarget = ShipCollisionHelper.TestProjectileCollision(
                    projectilePosition,
                    targetShip.Position,
                    targetShip.Heading,
                    targetShip.CurrentScaledSize);

                if (!hitTarget)
                {
                    continue;
                }

                targetOverlay.ReceiveFriendlyFireHit(
                    projectilePosition,
                    friendlyFireDamage);

                // Stopping at the first hit means one shell damages at most one other enemy.
                return true;
            }

            return false;
        }


        /// <summary>
        /// Cancels enemy and player shells whose raised positions are within 18 pixels, consuming
        /// both and spawning one burst on the cannon overlay.
        /// </summary>
        private void ResolveCannonballCollisions()
        {
            const float collisionRadius = 18f;
            // Comparing squared distances against 324 avoids a square root per pair.
            const float collisionRadiusSquared =
                collisionRadius * collisionRadius;

            IReadOnlyList<Cannonball> playerCannonballs =
                playerCombatOverlay.ActiveCannonballs;

            for (
                int enemyIndex = enemyCannonballs.Count - 1;
                enemyIndex >= 0;
                enemyIndex--)
            {
                Cannonball enemyCannonball = enemyCannonballs[enemyIndex];

                PointF enemyPosition = new PointF(
                    enemyCannonball.X,
                    enemyCannonball.Y - enemyCannonball.Height);

                // The player list is read again on every pass, so the count reflects shells
                // consumed for earlier enemy shells in this call.
                for (
                    int playerIndex = playerCannonballs.Count - 1;
                    playerIndex >= 0;
                    playerIndex--)
                {
                    Cannonball playerCannonball = playerCannonballs[playerIndex];

                    PointF playerPosition = new PointF(
                        playerCannonball.X,
                        playerCannonball.Y - playerCannonball.Height);

                    float deltaX = enemyPosition.X - playerPosition.X;
                    float deltaY = enemyPosition.Y - playerPosition.Y;

                    if ((deltaX * deltaX) + (deltaY * deltaY) >
                        collisionRadiusSquared)
                    {
                        continue;
                    }

                    // The burst appears at the midpoint of the two shells; for shells at (100, 50)
                    // and (110, 58) it is at (105, 54).
                    PointF impactPosition = new PointF(
                        (enemyPosition.X + playerPosition.X) / 2f,
                        (enemyPosition.Y + playerPosition.Y) / 2f);

                    playerCombatOverlay.ConsumeCannonball(playerCannonball);

                    enemyCannonballs.RemoveAt(enemyIndex);

                    cannonCollisionEffects.Add(new ShipHitEffect(
                        impactPosition,
                        1.35f));

                    // Each enemy shell cancels at most one player shell, and after its removal the
                    // outer loop moves on to the next lower index.
                    break;
                }
            }
        }

        /// <summary>
        /// Ages shell-on-shell bursts by one fixed step and removes finished ones, looping backward
        /// so removal is index-stable.
        /// </summary>
        private void UpdateCannonCollisionEffects()
        {
            for (
                int effectIndex = cannonCollisionEffects.Count - 1;
                effectIndex >= 0;
                effectIndex--)
            {
                ShipHitEffect effect = cannonCollisionEffects[effectIndex];
                effect.AgeSeconds += 0.016f;

                if (effect.IsFinished)
                {
                    cannonCollisionEffects.RemoveAt(effectIndex);
                }
            }
        }

        /// <summary>
        /// Ages water splashes the same way; both lists are only read by the cannon overlay when it
        /// renders.
        /// </summary>
        private void UpdateEnemyMissEffects()
        {
            for (
                int effectIndex = enemyMissEffects.Count - 1;
                effectIndex >= 0;
                effectIndex--)
            {
                CannonMissEffect effect = enemyMissEffects[effectIndex];
                effect.AgeSeconds += 0.016f;

                if (effect.IsFinished)
                {
                    enemyMissEffects.RemoveAt(effectIndex);
                }
            }
        }

        /// <summary>
        /// When the hulls overlap, pushes both ships apart along the collision normal, the enemy
        /// much harder than the player.
        /// </summary>
        private void ResolvePlayerCollision()
        {
            ShipCollisionResult collision =
                ShipCollisionHelper.TestShipCollision(
                    playerShip.Position,
                    playerShip.Heading,
                    playerShip.CurrentScaledSize,
                    enemyShip.Position,
                    enemyShip.Heading,
                    enemyShip.CurrentScaledSize);

            if (!collision.IsColliding)
            {
                return;
            }

            // Motion 0.8 deflects the enemy and motion 0.2 deflects the player,
            // giving the enemy vessel the stronger knockback response.
            const float enemyMotionAmount = 0.8f;
            const float playerMotionAmount = 0.2f;

            // The push grows with penetration: at a penetration of 10 pixels the enemy gets 10 *
            // 0.8 + 1 = 9 and the player 10 * 0.2 + 0.5 = 2.5.
            float enemyStrength = collision.Penetration * enemyMotionAmount + 1.0f;
            float playerStrength = collision.Penetration * playerMotionAmount + 0.5f;

            enemyShip.PushAwayFrom(
                collision.NormalX,
                collision.NormalY,
                enemyStrength,
                8.0f);

            playerShip.PushAwayFromCollision(
                collision.NormalX,
                collision.NormalY,
                playerStrength,
                1.75f);
        }

        /// <summary>
        /// Adds a burst at a fixed screen-relative position to the cannon overlay's collision
        /// effects, so other code can show a world impact through this ship's overlay; a disposed
        /// form ignores the call.
        /// </summary>
        public void PlayWorldHitEffect(PointF hitPosition)
        {
            if (IsDisposed)
            {
                return;
            }

            // This form stores a fixed position and is not attached to the hull, so the burst
            // stays where it landed while ships move.
            cannonCollisionEffects.Add(new ShipHitEffect(hitPosition, 1.35f));
            RenderEnemyCannonOverlay();

            // The cannon overlay is owned by this enemy ship. Keeping it above
            // this enemy ship window prevents the new impact explosion from
            // appearing underneath it.
            if (enemyCannonOverlayForm != null &&
                !enemyCannonOverlayForm.IsDisposed)
            {
                if (!enemyCannonOverlayForm.Visible)
                {
                    enemyCannonOverlayForm.Show(this);
                }

                enemyCannonOverlayForm.TopMost = true;
                enemyCannonOverlayForm.BringToFront();
            }
        }

        /// <summary>
        /// Applies a hit from another enemy's shell: plays a wood sound if its cooldown allows,
        /// adds an explosion attached to the hull and deals the damage.
        /// </summary>
        public void ReceiveFriendlyFireHit(
            PointF hitPosition,
            float damageAmount)
        {
            // Destroyed or sinking ships and non-positive damage are ignored, so a sinking ship
            // never gets a second sink sound from friendly fire.
            if (IsDisposed ||
                enemyShip.IsDestroyed ||
                enemyShip.IsSinking ||
                damageAmount <= 0f)
            {
                return;
            }

            // Shares the enemy-hit cooldown with player shell hits, so both sources together play
            // at most one wood sound per 0.35 s.
            if (enemyHitWoodSoundCooldownSeconds <= 0f)
            {
                SoundManager.PlayWoodImpact();
                enemyHitWoodSoundCooldownSeconds =
                    WoodImpactSoundCooldownSeconds;
            }

            shipHitEffects.Add(
                CreateAttachedEnemyHitEffect(hitPosition, 1.35f));

            bool alreadySinking = enemyShip.IsSinking;
            // Comparing IsSinking before and after TakeDamage finds the tick on which this hit
            // started the sinking.
            enemyShip.TakeDamage(damageAmount);

            if (!alreadySinking && enemyShip.IsSinking)
            {
                SoundManager.PlayShipSink();
                sinkingExplosionTimer = 0f;
            }
        }

        /// <summary>
        /// Converts a screen-relative hit point into distances along the hull's forward and
        /// starboard axes, so the explosion can be redrawn at the same spot on the hull as the ship
        /// moves and turns.
        /// </summary>
        private ShipHitEffect CreateAttachedEnemyHitEffect(
            PointF hitPosition,
            float scale)
        {
            PointF shipPosition = enemyShip.Position;

            float deltaX = hitPosition.X - shipPosition.X;
            float deltaY = hitPosition.Y - shipPosition.Y;

            float headingRadians =
                (enemyShip.Heading - 90f) * MathF.PI / 180f;

            float forwardX = MathF.Cos(headingRadians);
            float forwardY = MathF.Sin(headingRadians);

            float starboardX = -forwardY;
            float starboardY = forwardX;

            // Projections onto the unit axes: for heading 0 and a hit 10 pixels right of and 20
            // above the center, the forward offset is 20 and the starboard offset 10.
            float attachedForwardOffset =
                (deltaX * forwardX) + (deltaY * forwardY);

            float attachedRightOffset =
                (deltaX * starboardX) + (deltaY * starboardY);

            // DrawShipHitEffects turns these offsets back into a screen point from the ship's pose
            // at draw time.
            return new ShipHitEffect(
                attachedForwardOffset,
                attachedRightOffset,
                scale);
        }

        /// <summary>
        /// Applies at most one player shell hit per tick, with damage set by the shell's ammo type.
        /// </summary>
        private void ResolvePlayerCannonHits()
        {
            // A defeated ship takes no further player hits, and its shells pass through untouched.
            if (enemyShip.IsDefeated)
            {
                return;
            }

            IReadOnlyList<Cannonball> activePlayerCannonballs =
            playerCombatOverlay.ActiveCannonballs;

            // Scans the player's shells from the end of the list, so the shell found is the
            // highest-index one touching the hull.
            for (int cannonballIndex =
                    activePlayerCannonballs.Count - 1;
                cannonballIndex >= 0;
                cannonballIndex--)
            {
                Cannonball cannonball =
                    activePlayerCannonballs[cannonballIndex];

                PointF cannonballPosition = new PointF(
                    cannonball.X,
                    cannonball.Y - cannonball.Height);

                bool hitEnemy =
                    ShipCollisionHelper.TestProjectileCollision(
                        cannonballPosition,
                        enemyShip.Position,
                        enemyShip.Heading,
                        enemyShip.CurrentScaledSize);

                if (!hitEnemy)
                {
                    continue;
                }

                if (enemyHitWoodSoundCooldownSeconds <= 0f)
                {
                    SoundManager.PlayWoodImpact();
                    enemyHitWoodSoundCooldownSeconds =
                        WoodImpactSoundCooldownSeconds;
                }

                // The shell is returned to the player's overlay so it stops flying and cannot hit
                // again on a later tick.
                playerCombatOverlay.ConsumeCannonball(cannonball);
                shipHitEffects.Add(CreateAttachedEnemyHitEffect(
                    cannonballPosition,
                    1.35f));

                // Golden and Fire shells deal 40, Ghost shells 55 against a GhostShip and 40
                // against other types, and any other ammo 25.
                float damageAmount =
                    cannonball.AmmoType switch
                    {
                        PlayerCannonAmmoType.Golden => 40f,

                        PlayerCannonAmmoType.Ghost =>
                            enemyShip.ShipType ==
                            EnemyShip.EnemyShipType.GhostShip
                                ? 55f
                                : 40f,

                        PlayerCannonAmmoType.Fire => 40f,

                        _ => 25f
                    };

                // Detecting the change from afloat to sinking plays the sink sound once and zeroes
                // the burst timer so the first sinking explosion comes on the next tick.
                bool alreadySinking = enemyShip.IsSinking;
                enemyShip.TakeDamage(damageAmount);

                if (!alreadySinking && enemyShip.IsSinking)
                {
                    SoundManager.PlayShipSink();
                    sinkingExplosionTimer = 0f;
                }

                // Only one hit is applied per tick; other touching shells stay in flight and are
                // tested again next tick.
                break;
            }
        }

        /// <summary>
        /// While sinking, adds one random explosion on the hull every 12 ticks, about 0.19 s, since
        /// 0.18 minus eleven steps of 0.016 is still above zero.
        /// </summary>
        private void UpdateSinkingExplosions()
        {
            sinkingExplosionTimer -= 0.016f;

            if (sinkingExplosionTimer > 0f)
            {
                return;
            }

            // Resetting to the interval, not adding it, means any overshoot below zero is dropped.
            sinkingExplosionTimer = SinkingExplosionInterval;

            SizeF shipSize = enemyShip.CurrentScaledSize;

            // Example for a 200 x 80 hull: bursts fall within 54 pixels fore or aft and 14.4
            // pixels to either side of the center, at a scale of 1.2 to 1.55.
            float longestSide = MathF.Max(shipSize.Width, shipSize.Height);
            float shortestSide = MathF.Min(shipSize.Width, shipSize.Height);

            // Keep bursts inside the painted vessel and on its waterline.
            float forwardOffset =
            ((float)explosionRandom.NextDouble() * 2f - 1f) *
            longestSide *
            0.27f;

            float rightOffset =
            ((float)explosionRandom.NextDouble() * 2f - 1f) *
            shortestSide *
            0.18f;

            // Random scale between 1.2 and 1.55 so bursts don't all look the same.
            float scale =
            1.2f +
            (float)explosionRandom.NextDouble() * 0.35f;

            shipHitEffects.Add(new ShipHitEffect(
                forwardOffset,
                rightOffset,
                scale));
        }

        /// <summary>
        /// Ages hull effects by one fixed step and removes finished ones, looping backward so
        /// RemoveAt is index-stable.
        /// </summary>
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
        /// Hands the live shell, splash and burst lists to the cannon overlay; nothing happens once
        /// the overlay reference is cleared in Dispose.
        /// </summary>
        private void RenderEnemyCannonOverlay()
        {
            enemyCannonOverlayForm?.RenderProjectiles(
                enemyCannonballs,
                enemyMissEffects,
                cannonCollisionEffects);
        }
        
        /// <summary>
        /// base.OnPaint is not called either, so no Paint handlers run on this layered window.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Do not draw here. The layered window is presented only
            // through UpdateLayeredWindow.
        }
        
        /// <summary>
        /// Sizes and places the window around the ship, clears the DIB surface, copies the hull
        /// pixels straight into it, draws hull explosions with GDI+ and presents the result.
        /// </summary>
        private void RenderEnemyWindow()
        {
            if (!IsHandleCreated || IsDisposed || enemyShip.IsDestroyed)
            {
                return;
            }

            Stopwatch renderClock = Stopwatch.StartNew();
            PointF shipPosition = enemyShip.Position;
            SizeF shipSize = enemyShip.CurrentScaledSize;
            // The window is the hull size plus 220 pixels on each side: a 200 x 120 hull gives a
            // 640 x 560 window centered on the ship.
            int padding = RenderPadding * 2;
            int width = Math.Max(1, (int)Math.Ceiling(shipSize.Width) + padding);
            int height = Math.Max(1, (int)Math.Ceiling(shipSize.Height) + padding);
            // left and top are screen-relative; the form bounds need desktop coordinates, so the
            // monitor origin is added next.
            int left = (int)Math.Round(shipPosition.X - width / 2f);
            int top = (int)Math.Round(shipPosition.Y - height / 2f);
            int screenLeft = targetScreen.Bounds.Left + left;
            int screenTop = targetScreen.Bounds.Top + top;

            // SetBounds runs only when position or size changed, sparing a Win32 resize on ticks
            // where the ship did not move.
            if (Left != screenLeft || Top != screenTop ||
                Width != width || Height != height)
            {
                SetBounds(screenLeft, screenTop, width, height, BoundsSpecified.All);
            }

            double geometryMilliseconds = renderClock.Elapsed.TotalMilliseconds;
            Stopwatch stageClock = Stopwatch.StartNew();
            EnsureRenderSurface(width, height);
            double ensureSurfaceMilliseconds = stageClock.Elapsed.TotalMilliseconds;

            // A failed surface setup leaves renderGraphics null, so the frame is skipped and the
            // previous image stays on screen.
            if (renderGraphics == null)
            {
                return;
            }

            stageClock = Stopwatch.StartNew();
            renderGraphics.ResetTransform();
            // SourceCopy writes transparent pixels directly instead of blending onto the last
            // frame; blending is turned back on for the effects drawn later.
            renderGraphics.CompositingMode = CompositingMode.SourceCopy;
            renderGraphics.Clear(Color.Transparent);
            renderGraphics.CompositingMode = CompositingMode.SourceOver;
            renderGraphics.CompositingQuality = CompositingQuality.HighQuality;
            renderGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            renderGraphics.SmoothingMode = SmoothingMode.AntiAlias;
            renderGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // With this shift, drawing at a screen-relative point lands at the matching pixel in
            // the window.
            renderGraphics.TranslateTransform(-left, -top);
            double clearMilliseconds = stageClock.Elapsed.TotalMilliseconds;

            // GDI+ may defer the clear, so it is flushed before BlitEnemyShipDirect writes raw
            // bytes into the same memory; otherwise the pending clear could land on top of the
            // hull.
            renderGraphics.Flush(FlushIntention.Sync);

            stageClock = Stopwatch.StartNew();
            // The hull is copied without blending, which is correct only because the surface was
            // just cleared to transparent.
            BlitEnemyShipDirect(left, top);
            double enemyBlitMilliseconds = stageClock.Elapsed.TotalMilliseconds;

            Stopwatch hitClock = Stopwatch.StartNew();
            // Explosions go on top of the hull, drawn through the translated Graphics into the
            // same DIB memory.
            DrawShipHitEffects(renderGraphics);
            double hitEffectsMilliseconds = hitClock.Elapsed.TotalMilliseconds;
            renderGraphics.ResetTransform();

            Stopwatch presentClock = Stopwatch.StartNew();
            // The transform is reset before presenting so the next frame starts from an identity
            // transform.
            PresentRenderSurface();
            double presentMilliseconds = presentClock.Elapsed.TotalMilliseconds;

            // Per-stage timings for this frame, kept until the next counter reset.
            renderDetailSampleCount++;
            totalRenderSetupMilliseconds += geometryMilliseconds;
            totalRenderEnsureSurfaceMilliseconds += ensureSurfaceMilliseconds;
            totalRenderClearMilliseconds += clearMilliseconds;
            totalRenderEnemyDrawMilliseconds += enemyBlitMilliseconds;
            totalRenderHitEffectsMilliseconds += hitEffectsMilliseconds;
            totalRenderPresentMilliseconds += presentMilliseconds;
            maximumRenderSetupMilliseconds = Math.Max(
                maximumRenderSetupMilliseconds,
                geometryMilliseconds);
            maximumRenderEnsureSurfaceMilliseconds = Math.Max(
                maximumRenderEnsureSurfaceMilliseconds,
                ensureSurfaceMilliseconds);
            maximumRenderClearMilliseconds = Math.Max(
                maximumRenderClearMilliseconds,
                clearMilliseconds);
            maximumRenderEnemyDrawMilliseconds = Math.Max(
                maximumRenderEnemyDrawMilliseconds,
                enemyBlitMilliseconds);
            maximumRenderHitEffectsMilliseconds = Math.Max(
                maximumRenderHitEffectsMilliseconds,
                hitEffectsMilliseconds);
            maximumRenderPresentMilliseconds = Math.Max(
                maximumRenderPresentMilliseconds,
                presentMilliseconds);
        }

        /// <summary>
        /// Copies the current scaled hull bitmap row by row into the DIB, centered on the ship and
        /// clipped to the surface.
        /// </summary>
        private void BlitEnemyShipDirect(int windowLeft, int windowTop)
        {
            if (dibBits == IntPtr.Zero)
            {
                return;
            }

            // Both the hull and the surface are read as premultiplied 32-bit ARGB, so bytes can be
            // copied unchanged and still suit UpdateLayeredWindow's per-pixel alpha.
            Bitmap sourceBitmap = enemyShip.GetCurrentScaledShipBitmap();
            PointF shipPosition = enemyShip.Position;

            int destinationX = (int)Math.Round(
                shipPosition.X - sourceBitmap.Width / 2f - windowLeft);
            int destinationY = (int)Math.Round(
                shipPosition.Y - sourceBitmap.Height / 2f - windowTop);

            Rectangle sourceRectangle = new Rectangle(
                0,
                0,
                sourceBitmap.Width,
                sourceBitmap.Height);

            BitmapData sourceData = null;

            try
            {
                sourceData = sourceBitmap.LockBits(
                    sourceRectangle,
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppPArgb);

                const int bytesPerPixel = 4;

                int sourceWidth = sourceBitmap.Width;
                int sourceHeight = sourceBitmap.Height;

                int clippedSourceX = 0;
                int clippedSourceY = 0;

                // Clipping example: a destination X of -10 skips the first 10 source columns,
                // narrows the copy by 10 and starts at surface column 0.
                if (destinationX < 0)
                {
                    clippedSourceX = -destinationX;
                    sourceWidth -= clippedSourceX;
                    destinationX = 0;
                }

                if (destinationY < 0)
                {
                    clippedSourceY = -destinationY;
                    sourceHeight -= clippedSourceY;
                    destinationY = 0;
                }

                // Trims the right and bottom edges so no row is written past the surface width or
                // height.
                if (destinationX + sourceWidth > renderSurfaceWidth)
                {
                    sourceWidth = renderSurfaceWidth - destinationX;
                }

                if (destinationY + sourceHeight > renderSurfaceHeight)
                {
                    sourceHeight = renderSurfaceHeight - destinationY;
                }

                // Nothing is copied when the hull lies wholly outside the surface.
                if (sourceWidth <= 0 || sourceHeight <= 0)
                {
                    return;
                }

                int sourceStride = sourceData.Stride;
                // A 32-bit DIB row has no padding, so its stride is exactly width times 4 bytes,
                // the same value used when renderBitmap was created.
                int destinationStride = renderSurfaceWidth * bytesPerPixel;
                int bytesPerCopiedRow = sourceWidth * bytesPerPixel;

                for (int rowIndex = 0; rowIndex < sourceHeight; rowIndex++)
                {
                    int actualSourceRow = clippedSourceY + rowIndex;

                    IntPtr sourceRowPointer;

                    // For a negative stride the row offset is counted from the other end, using
                    // Height - 1 - row times the absolute stride.
                    if (sourceStride >= 0)
                    {
                        sourceRowPointer = IntPtr.Add(
                            sourceData.Scan0,
                            actualSourceRow * sourceStride +
                            clippedSourceX * bytesPerPixel);
                    }
                    else
                    {
                        int absoluteStride = -sourceStride;

                        sourceRowPointer = IntPtr.Add(
                            sourceData.Scan0,
                            (sourceBitmap.Height - 1 - actualSourceRow) *
                            absoluteStride +
                            clippedSourceX * bytesPerPixel);
                    }

                    // The surface is top-down, so surface row destinationY + rowIndex lies at that
                    // row number times the stride from dibBits.
                    IntPtr destinationRowPointer = IntPtr.Add(
                        dibBits,
                        (destinationY + rowIndex) * destinationStride +
                        destinationX * bytesPerPixel);

                    // Each call copies one clipped row of sourceWidth * 4 bytes.
                    CopyMemory(
                        destinationRowPointer,
                        sourceRowPointer,
                        (nuint)bytesPerCopiedRow);
                }
            }
            finally
            {
                // The bits are unlocked even when a copy throws or returns early, so the hull
                // bitmap stays usable.
                if (sourceData != null)
                {
                    sourceBitmap.UnlockBits(sourceData);
                }
            }
        }


        /// <summary>
        /// Draws each hull effect centered on its point, scaled, using the frame that matches its
        /// progress.
        /// </summary>
        private void DrawShipHitEffects(Graphics graphics)
        {
            PointF shipPosition = enemyShip.Position;

            float forwardRadians =
                (enemyShip.Heading - 90f) * MathF.PI / 180f;

            float forwardX = MathF.Cos(forwardRadians);
            float forwardY = MathF.Sin(forwardRadians);

            // Matches the starboard direction used when a hit effect is
            // attached to the ship.
            float screenRightX = -forwardY;
            float screenRightY = forwardX;

            foreach (ShipHitEffect effect in shipHitEffects)
            {
                // Example with 12 frames: progress 0.5 picks frame 6, and progress 1.0 gives 12,
                // clamped to the last frame, 11.
                int frameIndex = Math.Clamp(
                    (int)(effect.Progress * shipHitFrames.Length),
                    0,
                    shipHitFrames.Length - 1);

                Image effectImage = shipHitFrames[frameIndex];

                float width = effectImage.Width * effect.Scale;
                float height = effectImage.Height * effect.Scale;

                // Attached effects are rebuilt from the ship's current position and heading so
                // they move and turn with it; others use their fixed Position.
                PointF center = effect.IsAttachedToShip
                    ? new PointF(
                        shipPosition.X +
                        (forwardX * effect.ForwardOffset) +
                        (screenRightX * effect.RightOffset),

                        shipPosition.Y +
                        (forwardY * effect.ForwardOffset) +
                        (screenRightY * effect.RightOffset))
                    : effect.Position;

                graphics.DrawImage(
                    effectImage,
                    center.X - width / 2f,
                    center.Y - height / 2f,
                    width,
                    height);
            }
        }

        /// <summary>
        /// Reuses the surface when it already exists at the requested size; otherwise frees it and
        /// builds a fresh DIB section with a GDI+ Bitmap over its pixel memory.
        /// </summary>
        private void EnsureRenderSurface(int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);

            // Since the window follows the ship's scaled size, the surface is rebuilt only when
            // that size changes.
            if (renderBitmap != null &&
                renderGraphics != null &&
                memoryDc != IntPtr.Zero &&
                dibSection != IntPtr.Zero &&
                renderSurfaceWidth == width &&
                renderSurfaceHeight == height)
            {
                return;
            }

            // Old handles are released before new ones are made, and the new size is stored before
            // any step can fail.
            DestroyRenderSurface();

            renderSurfaceWidth = width;
            renderSurfaceHeight = height;

            // Each failure below tears down whatever was created so far and returns, leaving
            // renderGraphics null so RenderEnemyWindow skips the frame.
            screenDc = GetDC(IntPtr.Zero);

            if (screenDc == IntPtr.Zero)
            {
                DestroyRenderSurface();
                return;
            }

            memoryDc = CreateCompatibleDC(screenDc);

            if (memoryDc == IntPtr.Zero)
            {
                DestroyRenderSurface();
                return;
            }

            // A 32-bit uncompressed header; the negative height set below makes row 0 the top row,
            // as BlitEnemyShipDirect assumes.
            BITMAPINFO bitmapInfo = new BITMAPINFO();
            bitmapInfo.bmiHeader.biSize =
                (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));

            bitmapInfo.bmiHeader.biWidth = width;

            // Negative height makes the DIB top-down, matching GDI+ and PNG order.
            bitmapInfo.bmiHeader.biHeight = -height;
            // The DIB is one plane at 32 bits per pixel with BI_RGB, meaning no compression.
            bitmapInfo.bmiHeader.biPlanes = 1;
            bitmapInfo.bmiHeader.biBitCount = 32;
            bitmapInfo.bmiHeader.biCompression = BI_RGB;

            // The system allocates the pixel memory and returns it in dibBits, which stays valid
            // until the section is deleted.
            dibSection = CreateDIBSection(
                memoryDc,
                ref bitmapInfo,
                DIB_RGB_COLORS,
                out dibBits,
                IntPtr.Zero,
                0);

            if (dibSection == IntPtr.Zero || dibBits == IntPtr.Zero)
            {
                DestroyRenderSurface();
                return;
            }

            // Selecting the DIB into the memory DC lets UpdateLayeredWindow read its pixels; the
            // previous bitmap is kept so it can be selected back before deletion.
            oldDibSection = SelectObject(memoryDc, dibSection);

            // Four bytes per pixel with no row padding, matching the DIB layout.
            int stride = width * 4;

            // The Bitmap wraps dibBits without owning it, so GDI+ drawing writes straight into the
            // pixels that are presented.
            renderBitmap = new Bitmap(
                width,
                height,
                stride,
                PixelFormat.Format32bppPArgb,
                dibBits);

            renderGraphics = Graphics.FromImage(renderBitmap);
        }

        /// <summary>
        /// Pushes the whole surface to the layered window at the form's current desktop position,
        /// using per-pixel alpha scaled by the spawn fade alpha.
        /// </summary>
        private void PresentRenderSurface()
        {
            if (memoryDc == IntPtr.Zero || renderBitmap == null)
            {
                return;
            }

            SIZE size = new SIZE(renderSurfaceWidth, renderSurfaceHeight);
            POINT source = new POINT(0, 0);
            // Left and Top already hold the desktop position that RenderEnemyWindow set with
            // SetBounds.
            POINT destination = new POINT(Left, Top);

            BLENDFUNCTION blend = new BLENDFUNCTION();
            blend.BlendOp = AC_SRC_OVER;
            blend.BlendFlags = 0;
            // With spawnAlpha at 128, every pixel shows at about half its own alpha; at 255 only
            // the per-pixel alpha applies.
            blend.SourceConstantAlpha = spawnAlpha;
            blend.AlphaFormat = AC_SRC_ALPHA;

            // The color key of 0 is ignored because ULW_ALPHA is passed without the color-key
            // flag.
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

        /// <summary>
        /// Releases the surface in dependency order: GDI+ objects that wrap the pixels first, then
        /// the DIB, the memory DC and the screen DC; sizes are zeroed so the next
        /// EnsureRenderSurface rebuilds.
        /// </summary>
        private void DestroyRenderSurface()
        {
            // The Graphics and Bitmap point into dibBits, so they must go before the DIB section
            // is deleted.
            renderGraphics?.Dispose();
            renderGraphics = null;

            renderBitmap?.Dispose();
            renderBitmap = null;

            // GDI cannot delete a bitmap still selected into a DC, so the original bitmap is
            // selected back first.
            if (memoryDc != IntPtr.Zero && oldDibSection != IntPtr.Zero)
            {
                SelectObject(memoryDc, oldDibSection);
                oldDibSection = IntPtr.Zero;
            }

            if (dibSection != IntPtr.Zero)
            {
                DeleteObject(dibSection);
                dibSection = IntPtr.Zero;
            }

            // The pixel pointer became invalid with the section, so it is cleared and
            // BlitEnemyShipDirect returns early.
            dibBits = IntPtr.Zero;

            if (memoryDc != IntPtr.Zero)
            {
                DeleteDC(memoryDc);
                memoryDc = IntPtr.Zero;
            }

            if (screenDc != IntPtr.Zero)
            {
                ReleaseDC(IntPtr.Zero, screenDc);
                screenDc = IntPtr.Zero;
            }

            // A zero size can never match a request of at least 1 x 1, forcing a rebuild next
            // time.
            renderSurfaceWidth = 0;
            renderSurfaceHeight = 0;
        }

        /// <summary>
        /// Win32 constants: ULW_ALPHA and the AC values ask UpdateLayeredWindow for source-over
        /// blending with per-pixel premultiplied alpha.
        /// </summary>
        private const int ULW_ALPHA = 0x00000002;

        private const byte AC_SRC_OVER = 0x00;
        private const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// BI_RGB marks uncompressed pixels, and DIB_RGB_COLORS says the color table holds literal
        /// RGB values.
        /// </summary>
        private const uint BI_RGB = 0x00000000;
        private const uint DIB_RGB_COLORS = 0;

        /// <summary>
        /// Win32 imports for presenting the layered window, getting and releasing DCs, and
        /// creating, selecting and deleting GDI objects.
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
        private static extern int ReleaseDC(
            IntPtr windowHandle,
            IntPtr deviceContext);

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

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(
            IntPtr deviceContext,
            ref BITMAPINFO bitmapInfo,
            uint usage,
            out IntPtr bits,
            IntPtr section,
            uint offset);

        /// <summary>
        /// RtlMoveMemory under a local name; it copies length bytes and allows overlapping ranges.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(
            IntPtr destination,
            IntPtr source,
            nuint length);


        /// <summary>
        /// Every hit-test answers transparent, so clicks on the ship reach the windows under it;
        /// every other message goes through normal handling.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WM_NCHITTEST)
            {
                // Returning HTTRANSPARENT lets mouse input pass through this
                // window to whatever lies beneath it.
                message.Result = new IntPtr(HTTRANSPARENT);
                return;
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// The extended styles must be in place when the handle is created for UpdateLayeredWindow
        /// to accept the window.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED |
                              WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        /// <summary>
        /// Frees the render surface, stops and unhooks the timer, disposes the hit frames and
        /// clears the effect lists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyRenderSurface();
                movementTimer.Stop();
                movementTimer.Tick -= OnMovementTimerTick;
                movementTimer.Dispose();

                foreach (Image frame in shipHitFrames)
                {
                    frame.Dispose();
                }

                shipHitEffects.Clear();
                enemyCannonballs.Clear();
                enemyMissEffects.Clear();
                cannonCollisionEffects.Clear();
                // The overlay is closed and disposed before the cannon images it was given are
                // disposed.
                enemyCannonOverlayForm?.Close();
                enemyCannonOverlayForm?.Dispose();
                enemyCannonOverlayForm = null;
                cannonballImage?.Dispose();
                cannonballShadowImage?.Dispose();
            }

            base.Dispose(disposing);
        }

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
        /// Pack = 1 keeps the four byte fields together in exactly four bytes, the layout
        /// BLENDFUNCTION needs.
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
        /// Field order and types follow the Win32 header; biSize must equal this struct's
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Header followed by room for one color entry; with 32-bit BI_RGB pixels no color table is
        /// used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public uint bmiColors;
        }
    }
}
