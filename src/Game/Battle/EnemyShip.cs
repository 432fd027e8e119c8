/*
 * Simulates and draws one enemy warship. Each Update call advances one fixed 0.016-second step:
 * the ship steers toward a target it re-chooses from time to time, gets wind-scaled thrust, a
 * speed cap, friction and edge bounces, and after its hull reaches zero it spins and sinks for a
 * short time before being marked destroyed. Hull damage drives two red-tint effects: a short
 * blinking warning after hits that leave it below half hull, and a recurring flash below a quarter
 * hull. Drawing uses pre-scaled frames held in EnemyShipFrameCache, so PrepareSharedScaledFrames
 * must have run for the ship's type and sail color before Draw or GetCurrentScaledShipBitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace DesktopGalleonReborn.Game.Battle
{
    public sealed class EnemyShip : IDisposable
    {
        /// <summary>
        /// Picks the asset folder in LoadShipFrames and, together with the sail color, the hull
        /// value and the cache entry; GhostShip's hull ignores sail color.
        /// </summary>
        public enum EnemyShipType
        {
            Interceptor,
            Galleon,
            GhostShip
        }

        private readonly EnemyShipType shipType;
        private readonly EnemySailColor sailColor;

        public EnemyShipType ShipType => shipType;
        public EnemySailColor SailColor => sailColor;

        /// <summary>
        /// Unscaled source images in file-name order; the index into this array is the heading
        /// frame, and its length sets how many headings the ship can show.
        /// </summary>
        private readonly Image[] shipFrames;
        /// <summary>
        /// Recolored copies for each frame, filled lazily by GetCurrentShipImage; slots stay null
        /// until requested and are disposed with the ship.
        /// </summary>
        private readonly Bitmap[] recoloredFrames;
        /// <summary>
        /// References into EnemyShipFrameCache, which owns these bitmaps; they stay null until a
        /// cache lookup finds a prepared set for this type and sail color.
        /// </summary>
        private Bitmap[]? sharedScaledFrames;
        private Bitmap[]? sharedCriticalScaledFrames;

        /// <summary>
        /// Source frames are enlarged three times, so a 40 by 30 pixel image becomes 120 by 90 both
        /// on screen and in Bounds.
        /// </summary>
        private const float ShipScale = 3.0f;

        /// <summary>
        /// Movement constants apply per Update call, not per second: the heading turns at most 1.15
        /// degrees, thrust adds 0.32 before wind scaling, friction keeps 98.5% of velocity, and
        /// speed is capped at 5.5 before the wind and storm factors.
        /// </summary>
        private const float TurnSpeed = 1.15f;
        private const float Acceleration = 0.32f;
        private const float Friction = 0.985f;
        private const float MaximumSpeed = 5.5f;

        /// <summary>
        /// Distance to the target at which a fresh target is picked at once instead of waiting for
        /// the decision timer.
        /// </summary>
        private const float TargetReachedDistance = 100.0f;

        /// <summary>
        /// Every timer in this class advances by this fixed step per Update, so all timings assume
        /// one call per 16 ms; calling faster or slower speeds up or slows down the whole ship.
        /// </summary>
        private const float FixedFrameSeconds = 0.016f;

        private float x;
        private float y;

        /// <summary>
        /// Degrees in 0..360, where 0 points up the screen and 180 points down; movement uses
        /// heading minus 90 so that it matches the screen's downward y axis.
        /// </summary>
        private float heading;
        private float velocityX;
        private float velocityY;

        /// <summary>
        /// Set through SetStormCloudSlowed; while it is true, ClampVelocity cuts the speed cap to
        /// 18%.
        /// </summary>
        private bool stormCloudSlowed;

        /// <summary>
        /// Passed to BattleWindSystem in every speed calculation; it holds the enum's default value
        /// until SetBattleWindDirection is called.
        /// </summary>
        private BattleWindDirection battleWindDirection;

        private float targetX;
        private float targetY;
        /// <summary>
        /// Counts down by FixedFrameSeconds; at zero the ship re-chooses its target even if it has
        /// not reached the current one.
        /// </summary>
        private float targetDecisionTimerSeconds;

        private const float MinimumTargetDecisionSeconds = 1.75f;
        private const float MaximumTargetDecisionSeconds = 3.25f;

        /// <summary>
        /// Chance, about 72%, that a re-chosen target lies on a circle around the player instead of
        /// being a random point in the arena.
        /// </summary>
        private const float PlayerBiasedTargetChance = 0.72f;
        private const float MinimumPlayerOrbitDistance = 260.0f;
        private const float MaximumPlayerOrbitDistance = 520.0f;

        /// <summary>
        /// The critical flash runs while hull is at or below a quarter of maximum: 0.5 s of tint,
        /// then 5 s without, repeating.
        /// </summary>
        private const float CriticalHullThreshold = 0.25f;
        private const float CriticalFlashIntervalSeconds = 5.0f;
        private const float CriticalFlashDurationSeconds = 0.5f;

        private float criticalFlashTimerSeconds;
        private bool criticalFlashActive;
        /// <summary>
        /// False until the first step spent in critical hull, so that step can start a flash at
        /// once; it is cleared again whenever the ship leaves the critical state or a damage
        /// warning is running.
        /// </summary>
        private bool wasCriticalHull;

        /// <summary>
        /// A hit that leaves hull at or below half starts a warning of 6 on/off pairs, which is 12
        /// toggles of 0.075 s each, about 0.9 s in total.
        /// </summary>
        private const float DamageWarningHullThreshold = 0.5f;
        private const float DamageWarningToggleSeconds = 0.075f;
        private const int DamageWarningFlashCount = 6;

        private bool damageWarningActive;
        private bool damageWarningVisible;
        private float damageWarningTimerSeconds;
        private int damageWarningToggleCount;

        /// <summary>
        /// True only during the visible half of each warning blink, so a caller polling it sees the
        /// tint switch on and off.
        /// </summary>
        public bool DamageWarningFlashActive =>
            damageWarningActive &&
            damageWarningVisible &&
            !IsSinking &&
            !IsDestroyed;

        private readonly Random random = new();

        public bool CriticalFlashActive =>
            criticalFlashActive &&
            !IsSinking &&
            !IsDestroyed;

        /// <summary>
        /// Sets hull to full, loads the source frames from disk and picks a first random target.
        /// The cached scaled frames are looked up here, but they may still be null if no ship of
        /// this type and color has prepared them yet.
        /// </summary>
        public EnemyShip(
            EnemyShipType type,
            EnemySailColor sailColor,
            Size battleAreaSize,
            PointF startingPosition)
        {
            shipType = type;
            this.sailColor = sailColor;
            MaximumHull = GetMaximumHull(type, sailColor);
            Hull = MaximumHull;

            // Throws if the asset folder or its PNG files are missing, so construction fails
            // before any movement state is set.
            shipFrames = LoadShipFrames(type);

            recoloredFrames = new Bitmap[shipFrames.Length];
            sharedScaledFrames = EnemyShipFrameCache.Get(
                shipType,
                sailColor);
            sharedCriticalScaledFrames = EnemyShipFrameCache.GetCritical(
                shipType,
                sailColor);

            x = startingPosition.X;
            y = startingPosition.Y;
            // Starts pointing straight down the screen.
            heading = 180.0f;

            // The first target ignores the player; only later decisions in Update can bias toward
            // the player.
            PickNewTarget(battleAreaSize);
            ResetTargetDecisionTimer();
        }

        public float MaximumHull { get; private set; }
        public float Hull { get; private set; }

        /// <summary>
        /// Hull as a fraction in 0..1, guarded against a zero maximum; a white galleon with 30 of
        /// 150 hull gives 0.2, which is inside the critical range.
        /// </summary>
        public float HullPercent =>
            MaximumHull <= 0.0f
                ? 0.0f
                : Math.Clamp(
                    Hull / MaximumHull,
                    0.0f,
                    1.0f);

        /// <summary>
        /// True as soon as hull reaches zero; TakeDamage sets IsSinking at that same moment, and
        /// IsDestroyed follows only after the sinking time.
        /// </summary>
        public bool IsDefeated => Hull <= 0.0f;

        public bool IsSinking { get; private set; }
        public bool IsDestroyed { get; private set; }

        private const float WhiteInterceptorHull = 100.0f;
        private const float BlackInterceptorHull = 125.0f;
        private const float RedInterceptorHull = 150.0f;

        private const float WhiteGalleonHull = 150.0f;
        private const float BlackGalleonHull = 187.5f;
        private const float RedGalleonHull = 225.0f;

        private const float GhostShipHull = 750.0f;

        /// <summary>
        /// Black sails give 1.25 times and red sails 1.5 times the white-sail hull for both the
        /// interceptor (100/125/150) and the galleon (150/187.5/225). Any other sail color falls
        /// back to white, and GhostShip has a fixed 750.
        /// </summary>
        private static float GetMaximumHull(
            EnemyShipType type,
            EnemySailColor sailColor)
        {
            return type switch
            {
                EnemyShipType.Interceptor => sailColor switch
                {
                    EnemySailColor.White => WhiteInterceptorHull,
                    EnemySailColor.Black => BlackInterceptorHull,
                    EnemySailColor.Red => RedInterceptorHull,
                    _ => WhiteInterceptorHull
                },

                EnemyShipType.Galleon => sailColor switch
                {
                    EnemySailColor.White => WhiteGalleonHull,
                    EnemySailColor.Black => BlackGalleonHull,
                    EnemySailColor.Red => RedGalleonHull,
                    _ => WhiteGalleonHull
                },

                EnemyShipType.GhostShip => GhostShipHull,

                _ => WhiteInterceptorHull
            };
        }

        /// <summary>
        /// Sinking lasts 2.2 s, about 138 steps at the fixed step size, spinning 3 degrees per
        /// step.
        /// </summary>
        private const float SinkingDurationSeconds = 2.2f;
        private const float SinkingSpinSpeed = 3.0f;

        private float sinkingAgeSeconds;

        /// <summary>
        /// Advances one fixed step: first the flashes, then either the sinking animation or
        /// steering and movement. Because the order is thrust, clamp, move, then friction, friction
        /// only lowers the speed that the next step starts from.
        /// </summary>
        public void Update(Size battleAreaSize, PointF playerPosition)
        {
            // Runs before the destroyed check so flash state is still cleared after the ship is
            // gone.
            UpdateCriticalDamageFlash();

            if (IsDestroyed)
                return;

            if (IsSinking)
            {
                UpdateSinking();
                return;
            }

            // A decision interval of, say, 2.5 s runs out after about 157 steps.
            targetDecisionTimerSeconds -= FixedFrameSeconds;

            if (targetDecisionTimerSeconds <= 0.0f)
            {
                PickCombatTarget(battleAreaSize, playerPosition);
                ResetTargetDecisionTimer();
            }

            float targetOffsetX = targetX - x;
            float targetOffsetY = targetY - y;

            float targetDistance = MathF.Sqrt(
                targetOffsetX * targetOffsetX +
                targetOffsetY * targetOffsetY);

            // Reaching the target also re-chooses it, and the offsets are recomputed so this same
            // step already steers toward the new point.
            if (targetDistance <= TargetReachedDistance)
            {
                PickCombatTarget(battleAreaSize, playerPosition);
                ResetTargetDecisionTimer();

                targetOffsetX = targetX - x;
                targetOffsetY = targetY - y;
            }

            // Turns the target direction into the heading convention by adding 90 to atan2, then
            // takes its difference from the current heading in 0..360; a target straight to the
            // right gives 0 + 90 = 90 degrees.
            float turnAmount =
                NormalizeAngle(
                    NormalizeAngle(
                        (float)(Math.Atan2(
                            targetOffsetY,
                            targetOffsetX) * 180.0 / Math.PI) + 90.0f) -
                    heading);

            // Maps the difference into -180..180 so the ship turns the short way. Heading 350 with
            // a desired heading of 10 gives 20 directly; heading 10 with a desired heading of 350
            // gives 340, which becomes -20.
            if (turnAmount > 180.0f)
            {
                turnAmount -= 360.0f;
            }

            // Limits the turn to 1.15 degrees per step, so a full 180-degree reversal takes about
            // 157 steps.
            turnAmount = Math.Clamp(
                turnAmount,
                -TurnSpeed,
                TurnSpeed);

            heading = NormalizeAngle(heading + turnAmount);

            double directionRadians =
                ((heading - 90.0f) * Math.PI) / 180.0;

            // Wind is read for the new heading, so both thrust and the speed cap follow the
            // direction the ship now faces.
            float windMovementMultiplier =
                GetWindMovementMultiplier();

            float effectiveAcceleration =
                Acceleration * windMovementMultiplier;

            velocityX +=
                (float)Math.Cos(directionRadians) *
                effectiveAcceleration;

            velocityY +=
                (float)Math.Sin(directionRadians) *
                effectiveAcceleration;

            // Clamping comes before the move so that no step travels farther than the current cap.
            ClampVelocity();

            x += velocityX;
            y += velocityY;

            velocityX *= Friction;
            velocityY *= Friction;

            // Edge handling runs last so the final position of each step lies inside the allowed
            // area.
            KeepInsideBattleArea(battleAreaSize);
        }

        /// <summary>
        /// Decides on each step whether the critical flash is on. The damage warning is updated
        /// first, so a warning that is running suppresses the critical flash in the same step.
        /// </summary>
        private void UpdateCriticalDamageFlash()
        {
            UpdateDamageWarningFlash(FixedFrameSeconds);

            bool criticalHull =
                HullPercent <= CriticalHullThreshold &&
                Hull > 0.0f &&
                !IsSinking &&
                !IsDestroyed;

            // Outside the critical state everything resets, so a ship that starts sinking stops
            // flashing.
            if (!criticalHull)
            {
                criticalFlashTimerSeconds = 0.0f;
                criticalFlashActive = false;
                wasCriticalHull = false;
                return;
            }

            // A renewed hit takes priority over the normal five second flash cycle.
            if (damageWarningActive)
            {
                criticalFlashActive = false;
                criticalFlashTimerSeconds = 0.0f;
                // Clearing this makes the critical flash restart at once as soon as the warning
                // ends.
                wasCriticalHull = false;
                return;
            }

            // Flash immediately when the enemy first enters critical damage.
            if (!wasCriticalHull)
            {
                wasCriticalHull = true;
                criticalFlashTimerSeconds = 0.0f;
                criticalFlashActive = true;
                return;
            }

            // Inside the cycle the timer measures the on phase while the flash is active and the
            // off phase otherwise, and it is reset at each switch.
            criticalFlashTimerSeconds += FixedFrameSeconds;

            if (criticalFlashActive)
            {
                if (criticalFlashTimerSeconds >=
                    CriticalFlashDurationSeconds)
                {
                    criticalFlashActive = false;
                    criticalFlashTimerSeconds = 0.0f;
                }

                return;
            }

            if (criticalFlashTimerSeconds >=
                CriticalFlashIntervalSeconds)
            {
                criticalFlashActive = true;
                criticalFlashTimerSeconds = 0.0f;
            }
        }

        /// <summary>
        /// Toggles visibility every 0.075 s while a warning runs and stops after 12 toggles; hull
        /// reaching zero, sinking or destruction cancels it early.
        /// </summary>
        private void UpdateDamageWarningFlash(float deltaSeconds)
        {
            if (!damageWarningActive)
            {
                damageWarningVisible = false;
                return;
            }

            if (IsSinking || IsDestroyed || Hull <= 0.0f)
            {
                damageWarningActive = false;
                damageWarningVisible = false;
                damageWarningTimerSeconds = 0.0f;
                damageWarningToggleCount = 0;
                return;
            }

            damageWarningTimerSeconds += deltaSeconds;

            if (damageWarningTimerSeconds <
                DamageWarningToggleSeconds)
            {
                return;
            }

            // Subtracting instead of zeroing keeps the leftover time, so the average toggle
            // interval stays at 0.075 s despite 0.016 s steps.
            damageWarningTimerSeconds -=
                DamageWarningToggleSeconds;

            damageWarningVisible = !damageWarningVisible;
            damageWarningToggleCount++;

            int maximumToggles =
                DamageWarningFlashCount * 2;

            if (damageWarningToggleCount >= maximumToggles)
            {
                damageWarningActive = false;
                damageWarningVisible = false;
                damageWarningTimerSeconds = 0.0f;
                damageWarningToggleCount = 0;
            }
        }

        /// <summary>
        /// Called on every qualifying hit, so repeated hits restart the 12-toggle sequence from a
        /// visible state.
        /// </summary>
        private void StartDamageWarningFlash()
        {
            damageWarningActive = true;
            damageWarningVisible = true;
            damageWarningTimerSeconds = 0.0f;
            damageWarningToggleCount = 0;
        }

        /// <summary>
        /// The ship drifts at 35% of its remaining velocity, which decays by 4% each step, while
        /// spinning; IsDestroyed is set once 2.2 s have built up.
        /// </summary>
        private void UpdateSinking()
        {
            sinkingAgeSeconds += FixedFrameSeconds;

            x += velocityX * 0.35f;
            y += velocityY * 0.35f;

            velocityX *= 0.96f;
            velocityY *= 0.96f;

            heading = NormalizeAngle(
                heading + SinkingSpinSpeed);

            if (sinkingAgeSeconds >= SinkingDurationSeconds)
            {
                IsDestroyed = true;
            }
        }

        /// <summary>
        /// Chooses a uniform random point with a 180-unit margin on every side; for a 1920 by 1080
        /// area, x falls in 180..1740 and y in 180..900.
        /// </summary>
        private void PickNewTarget(Size battleAreaSize)
        {
            // An area narrower or shorter than 360 shrinks the range to 180..181 rather than
            // letting it go negative.
            float usableWidth = Math.Max(1.0f, battleAreaSize.Width - 360.0f);
            float usableHeight = Math.Max(1.0f, battleAreaSize.Height - 360.0f);

            targetX = 180.0f + ((float)random.NextDouble() * usableWidth);
            targetY = 180.0f + ((float)random.NextDouble() * usableHeight);
        }

        /// <summary>
        /// Picks either a random arena point or a point around the player at a random angle and at
        /// a distance of 260 plus up to another 260.
        /// </summary>
        private void PickCombatTarget(Size battleAreaSize, PointF playerPosition)
        {
            if (random.NextDouble() > PlayerBiasedTargetChance)
            {
                PickNewTarget(battleAreaSize);
                return;
            }

            float angle = (float)(random.NextDouble() * Math.PI * 2.0);
            float orbitDistance = MinimumPlayerOrbitDistance +
                ((float)random.NextDouble() * MinimumPlayerOrbitDistance);

            float playerTargetX = playerPosition.X +
                (MathF.Cos(angle) * orbitDistance);

            float playerTargetY = playerPosition.Y +
                (MathF.Sin(angle) * orbitDistance);

            // The upper bound is kept at 180 or more because Math.Clamp throws when its minimum
            // exceeds its maximum, which would happen in an area under 360 units wide or high.
            targetX = Math.Clamp(
                playerTargetX,
                180.0f,
                Math.Max(180.0f, battleAreaSize.Width - 180.0f));

            targetY = Math.Clamp(
                playerTargetY,
                180.0f,
                Math.Max(180.0f, battleAreaSize.Height - 180.0f));
        }

        /// <summary>
        /// Picks a random interval between 1.75 and 3.25 seconds.
        /// </summary>
        private void ResetTargetDecisionTimer()
        {
            targetDecisionTimerSeconds = MinimumTargetDecisionSeconds +
                ((float)random.NextDouble() * (MaximumTargetDecisionSeconds - MinimumTargetDecisionSeconds));
        }

        private float GetWindMovementMultiplier()
        {
            return BattleWindSystem.GetMovementMultiplier(
                heading,
                battleWindDirection);
        }

        /// <summary>
        /// Rescales velocity to the speed cap while keeping its direction. With a wind multiplier
        /// of 1 the cap is 5.5, or 0.99 under a storm cloud; at a cap of 5.5, a velocity of (6, 8)
        /// with length 10 becomes (3.3, 4.4).
        /// </summary>
        private void ClampVelocity()
        {
            float velocityLength = MathF.Sqrt(
                (velocityX * velocityX) + (velocityY * velocityY));

            float windMovementMultiplier = GetWindMovementMultiplier();

            float effectiveMaximumSpeed =
                MaximumSpeed * windMovementMultiplier;

            if (stormCloudSlowed)
            {
                effectiveMaximumSpeed *= 0.18f;
            }

            if (velocityLength <= effectiveMaximumSpeed)
                return;

            velocityX = velocityX / velocityLength * effectiveMaximumSpeed;
            velocityY = velocityY / velocityLength * effectiveMaximumSpeed;
        }

        /// <summary>
        /// On the left, right and bottom, the ship's center is clamped so at least three quarters
        /// of the ship stays inside; at the top, the center may rise 10% of the ship height above
        /// the edge. Each time a limit is hit, that velocity component is turned inward and a
        /// random new target is picked.
        /// </summary>
        private void KeepInsideBattleArea(Size battleAreaSize)
        {
            SizeF currentSize = CurrentScaledSize;
            // Size comes from the frame for the current heading, so these limits can shift
            // slightly as the ship rotates.
            float quarterShipWidth = currentSize.Width * 0.25f;
            float quarterShipHeight = currentSize.Height * 0.25f;

            if (x < quarterShipWidth)
            {
                x = quarterShipWidth;
                velocityX = MathF.Abs(velocityX);
                PickNewTarget(battleAreaSize);
            }

            if (x > battleAreaSize.Width - quarterShipWidth)
            {
                x = battleAreaSize.Width - quarterShipWidth;
                velocityX = -MathF.Abs(velocityX);
                PickNewTarget(battleAreaSize);
            }

            float topAllowance = -currentSize.Height * 0.1f;

            if (y < topAllowance)
            {
                y = topAllowance;
                velocityY = MathF.Abs(velocityY);
                PickNewTarget(battleAreaSize);
            }

            if (y > battleAreaSize.Height - quarterShipHeight)
            {
                y = battleAreaSize.Height - quarterShipHeight;
                velocityY = -MathF.Abs(velocityY);
                PickNewTarget(battleAreaSize);
            }
        }

        public void SetBattleWindDirection(BattleWindDirection direction)
        {
            battleWindDirection = direction;
        }

        /// <summary>
        /// Only a change has an effect: entering the storm also cuts the current velocity to 45%
        /// once, while leaving it does not restore speed.
        /// </summary>
        public void SetStormCloudSlowed(bool slowed)
        {
            if (stormCloudSlowed == slowed)
            {
                return;
            }

            stormCloudSlowed = slowed;

            if (slowed)
            {
                velocityX *= 0.45f;
                velocityY *= 0.45f;
            }
        }

        /// <summary>
        /// Ignores hits on sinking or destroyed ships and any damage of zero or less; hull is
        /// clamped to 0..maximum, so excess damage stops at zero.
        /// </summary>
        public void TakeDamage(float damage)
        {
            if (IsSinking || IsDestroyed || damage <= 0)
            {
                return;
            }

            Hull = Math.Clamp(
                Hull - damage,
                0,
                MaximumHull);

            // A lethal hit cancels the warning blink and starts sinking; otherwise a hit that
            // leaves hull at or below half, such as 70 of 150, starts the warning.
            if (Hull <= 0)
            {
                damageWarningActive = false;
                damageWarningVisible = false;
                BeginSinking();
            }
            else if (HullPercent <= DamageWarningHullThreshold)
            {
                StartDamageWarningFlash();
            }
        }

        /// <summary>
        /// The guard stops a repeated call from restarting the sinking timer.
        /// </summary>
        private void BeginSinking()
        {
            if (IsSinking || IsDestroyed)
                return;

            IsSinking = true;
            sinkingAgeSeconds = 0.0f;
        }

        /// <summary>
        /// Moves the ship out of overlap along the normal and replaces most of its velocity with a
        /// bounce along that normal, keeping a quarter of the old velocity. randomPushStrength adds
        /// a random 0..strength to the bounce.
        /// </summary>
        public void PushAwayFrom(
            float normalX,
            float normalY,
            float separation,
            float bounceSpeed = 0.0f,
            float randomPushStrength = 0.0f)
        {
            x += normalX * separation;
            y += normalY * separation;
            bounceSpeed += (float)random.NextDouble() * randomPushStrength;

            velocityX = (velocityX * 0.25f) + (normalX * bounceSpeed);
            velocityY = (velocityY * 0.25f) + (normalY * bounceSpeed);
        }

        public PointF Position => new(x, y);
        public float Heading => heading;
        public PointF Velocity => new(velocityX, velocityY);

        /// <summary>
        /// Size of the unscaled source frame for the current heading times ShipScale; it can differ
        /// from the drawn bitmap by less than a pixel because that bitmap's size is rounded.
        /// </summary>
        public SizeF CurrentScaledSize
        {
            get
            {
                int frameIndex =
                    GetFrameIndexForHeading(heading);

                Image ship = shipFrames[frameIndex];

                return GetScaledShipSize(ship);
            }
        }

        /// <summary>
        /// Centered on the position, the same way Draw centers the bitmap.
        /// </summary>
        public RectangleF Bounds
        {
            get
            {
                SizeF size = CurrentScaledSize;

                return new RectangleF(
                    x - (size.Width / 2.0f),
                    y - (size.Height / 2.0f),
                    size.Width,
                    size.Height);
            }
        }

        /// <summary>
        /// Draws the cached scaled frame centered on the rounded position, tinted red while a
        /// visible warning blink or critical flash is active and the ship is not sinking.
        /// </summary>
        public void Draw(Graphics graphics)
        {
            if (IsDestroyed)
                return;

            // GetCurrentScaledShipBitmap prepares the shared frames; the normal frame is drawn,
            // so a flash is tinted once below.
            GetCurrentScaledShipBitmap();
            Bitmap ship = sharedScaledFrames![GetFrameIndexForHeading(heading)];

            int drawX = (int)Math.Round(
                x - (ship.Width / 2.0f));

            int drawY = (int)Math.Round(
                y - (ship.Height / 2.0f));

            // && binds tighter than ||, so this reads as (visible warning or critical flash) and
            // not sinking.
            if ((damageWarningActive && damageWarningVisible ||
                    criticalFlashActive) &&
                !IsSinking)
            {
                DrawCriticalDamageTint(
                    graphics,
                    ship,
                    new Rectangle(
                        drawX,
                        drawY,
                        ship.Width,
                        ship.Height));
            }
            else
            {
                graphics.DrawImageUnscaled(
                    ship,
                    drawX,
                    drawY);
            }
        }

        /// <summary>
        /// The matrix scales red by 1.45 and adds a 0.22 red offset, cuts green to 18% and blue to
        /// 12%, and leaves alpha unchanged, so transparent pixels stay transparent while the rest
        /// turn strongly red.
        /// </summary>
        private static void DrawCriticalDamageTint(
            Graphics graphics,
            Bitmap ship,
            Rectangle destination)
        {
            ColorMatrix colorMatrix = new(new[]
            {
                new[] { 1.45f, 0.00f, 0.00f, 0.00f, 0.00f },
                new[] { 0.00f, 0.18f, 0.00f, 0.00f, 0.00f },
                new[] { 0.00f, 0.00f, 0.12f, 0.00f, 0.00f },
                new[] { 0.00f, 0.00f, 0.00f, 1.00f, 0.00f },
                new[] { 0.22f, 0.00f, 0.00f, 0.00f, 1.00f }
            });

            using ImageAttributes attributes = new();
            attributes.SetColorMatrix(colorMatrix);

            graphics.DrawImage(
                ship,
                destination,
                0,
                0,
                ship.Width,
                ship.Height,
                GraphicsUnit.Pixel,
                attributes);
        }

        /// <summary>
        /// Recolors the sails of the current heading's source frame on first request and keeps the
        /// result in recoloredFrames for reuse.
        /// </summary>
        private Image GetCurrentShipImage()
        {
            int frameIndex =
                GetFrameIndexForHeading(heading);

            recoloredFrames[frameIndex] ??=
                ShipImageHelper.RecolorGreenSails(
                    shipFrames[frameIndex],
                    sailColor);

            return recoloredFrames[frameIndex];
        }

        /// <summary>
        /// Builds the scaled normal and critical-damage frame arrays once per type and sail color
        /// and shares them through EnemyShipFrameCache; later ships of the same kind take them
        /// straight from the cache.
        /// </summary>
        public void PrepareSharedScaledFrames()
        {
            Bitmap[]? existingNormalFrames =
                EnemyShipFrameCache.Get(shipType, sailColor);

            Bitmap[]? existingCriticalFrames =
                EnemyShipFrameCache.GetCritical(shipType, sailColor);

            if (existingNormalFrames is not null &&
                existingCriticalFrames is not null)
            {
                sharedScaledFrames = existingNormalFrames;
                sharedCriticalScaledFrames = existingCriticalFrames;
                return;
            }

            Bitmap[] normalFrames =
                new Bitmap[shipFrames.Length];

            Bitmap[] criticalFrames =
                new Bitmap[shipFrames.Length];

            // The recolored and critical source frames are disposed at the end of each pass; only
            // their scaled copies are kept.
            for (int index = 0;
                 index < shipFrames.Length;
                 index++)
            {
                using Bitmap recoloredSourceFrame =
                    ShipImageHelper.RecolorGreenSails(
                        shipFrames[index],
                        sailColor);

                using Bitmap criticalSourceFrame =
                    ShipImageHelper.CreateCriticalDamageFrame(
                        shipFrames[index],
                        shipType == EnemyShipType.GhostShip);

                normalFrames[index] =
                    CreateScaledBattleFrame(
                        recoloredSourceFrame);

                criticalFrames[index] =
                    CreateScaledBattleFrame(
                        criticalSourceFrame);
            }

            EnemyShipFrameCache.Store(
                shipType,
                sailColor,
                normalFrames,
                criticalFrames);

            // The arrays are read back from the cache because Store keeps the first set stored for
            // a key and disposes any duplicate, so if another caller stored first, the local
            // arrays are no longer usable.
            sharedScaledFrames =
                EnemyShipFrameCache.Get(shipType, sailColor);

            sharedCriticalScaledFrames =
                EnemyShipFrameCache.GetCritical(shipType, sailColor);
        }

        /// <summary>
        /// Returns the critical-damage frame for the current heading during a flash or visible
        /// warning, and the normal frame otherwise. It retries the cache lookups and throws if
        /// nothing was prepared for this type and color.
        /// </summary>
        public Bitmap GetCurrentScaledShipBitmap()
        {
            int frameIndex =
                GetFrameIndexForHeading(heading);

            sharedScaledFrames ??=
                EnemyShipFrameCache.Get(shipType, sailColor);

            sharedCriticalScaledFrames ??=
                EnemyShipFrameCache.GetCritical(shipType, sailColor);

            if (sharedScaledFrames is null ||
                sharedCriticalScaledFrames is null)
            {
                throw new InvalidOperationException(
                    $"Shared enemy frames for {shipType} / {sailColor} " +
                    "were not prepared before rendering.");
            }

            return CriticalFlashActive ||
                   DamageWarningFlashActive
                ? sharedCriticalScaledFrames[frameIndex]
                : sharedScaledFrames[frameIndex];
        }

        private SizeF GetScaledShipSize(Image ship)
        {
            return new SizeF(
                ship.Width * ShipScale,
                ship.Height * ShipScale);
        }

        /// <summary>
        /// Each frame covers 4 degrees of heading, so frame order in the asset folder must follow
        /// heading; with 90 frames, heading 359 gives round(89.75) = 90, which wraps to 0.
        /// </summary>
        private int GetFrameIndexForHeading(float requestedHeading)
        {
            int frameIndex = (int)Math.Round(
                requestedHeading / 4.0f);

            // The modulo and the negative correction keep the index in range for any frame count
            // and any heading.
            frameIndex %= shipFrames.Length;

            if (frameIndex < 0)
                frameIndex += shipFrames.Length;

            return frameIndex;
        }

        /// <summary>
        /// Maps any angle into 0..360; for example, -30 becomes 330 and 725 becomes 5.
        /// </summary>
        private static float NormalizeAngle(float value)
        {
            value %= 360.0f;

            if (value < 0.0f)
                value += 360.0f;

            return value;
        }

        /// <summary>
        /// Disposes only the images this ship created; the shared scaled frames belong to
        /// EnemyShipFrameCache and are only released here.
        /// </summary>
        public void Dispose()
        {
            foreach (Bitmap? bitmap in recoloredFrames)
                bitmap?.Dispose();

            foreach (Image frame in shipFrames)
                frame.Dispose();

            sharedScaledFrames = null;
            sharedCriticalScaledFrames = null;
        }

        /// <summary>
        /// Loads every PNG in the type's folder under the application directory, sorted by path so
        /// the file names set frame order; a missing or empty folder throws.
        /// </summary>
        private static Image[] LoadShipFrames(EnemyShipType type)
        {
            string folderName = type switch
            {
                EnemyShipType.Interceptor => "INTERCEPTOR",
                EnemyShipType.Galleon => "GALLEON",
                EnemyShipType.GhostShip => "GHOSTSHIP",
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };

            string shipFolder = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "Ships",
                folderName);

            if (!Directory.Exists(shipFolder))
            {
                throw new DirectoryNotFoundException(
                    $"The enemy ship folder was not found: {shipFolder}");
            }

            string[] files = Directory.GetFiles(
                shipFolder,
                "*.png")
                .OrderBy(file => file)
                .ToArray();

            if (files.Length == 0)
            {
                throw new FileNotFoundException(
                    "No enemy ship frames were found.",
                    shipFolder);
            }

            return [
                .. files.Select(Image.FromFile)
            ];
        }

        /// <summary>
        /// Returns a new 32-bit premultiplied-alpha bitmap three times the source size, at least 1
        /// by 1, which the caller owns; SourceCopy writes the source alpha directly instead of
        /// blending it over the empty bitmap.
        /// </summary>
        private static Bitmap CreateScaledBattleFrame(Image source)
        {
            int width = Math.Max(
                1,
                (int)Math.Round(source.Width * ShipScale));

            int height = Math.Max(
                1,
                (int)Math.Round(source.Height * ShipScale));

            Bitmap scaledFrame = new(
                width,
                height,
                PixelFormat.Format32bppPArgb);

            using Graphics graphics =
                Graphics.FromImage(scaledFrame);

            graphics.CompositingMode =
                System.Drawing.Drawing2D.CompositingMode.SourceCopy;

            graphics.CompositingQuality =
                System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            graphics.SmoothingMode =
                System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            graphics.PixelOffsetMode =
                System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            graphics.DrawImage(
                source,
                new Rectangle(0, 0, width, height),
                0,
                0,
                source.Width,
                source.Height,
                GraphicsUnit.Pixel);

            return scaledFrame;
        }
    }
}
