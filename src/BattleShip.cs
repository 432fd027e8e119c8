/*
 * Simulates and draws the player's galleon in a battle area, advanced by one Update call per tick
 * (or UpdateInactiveIdle when the ship is not under control) and then painted by Draw. Update
 * first advances the damage flashes, then runs either the sinking spin or, unless the anchor holds
 * the ship, steering from the arrow keys or mouse, wind effects, speed capping, position
 * integration, edge bounce and friction. Heading, velocity and the idle counters are shared across
 * these steps. The idle state reached at the end of a tick drives the rocking visual heading and
 * vertical bob that Bounds and Draw use. Hull level, wind, storm slowdown and collisions come in
 * from outside through the public setter methods.
 */
using DesktopGalleonReborn.Game.Battle;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DesktopGalleonReborn;

public sealed class BattleShip : IDisposable
{
    /// <summary>
    /// Multiplier applied to sprite pixel sizes for both drawing and hit bounds, so a 40 px wide
    /// frame becomes 120 px on screen.
    /// </summary>
    private const float ShipScale = 3.0f;

    /// <summary>
    /// Degrees added to or subtracted from heading per tick while a turn key is held.
    /// </summary>
    private const float TurnSpeed = 1.7f;
    private const float Acceleration = 0.75f;
    /// <summary>
    /// Per-tick velocity multiplier applied after movement, so speed decays by 2% each tick when no
    /// force is added.
    /// </summary>
    private const float Friction = 0.98f;
    private const float MaxSpeed = 9.5f;

    private const float WindBoostMaxSpeed = 12.0f;
    private const float WindBoostAcceleration = 0.20f;

    /// <summary>
    /// Reverse thrust is 30% of forward acceleration; the same factor is reused as the velocity
    /// kept after a collision push.
    /// </summary>
    private const float ReversePower = 0.30f;

    /// <summary>
    /// Measured from the offset follow point, not from the cursor, so the ship can come to rest
    /// roughly up to 110 px from the pointer.
    /// </summary>
    private const float FollowMouseStopDistance = 55f;
    private const float FollowMouseTurnSpeed = 2.0f;
    private const float FollowMouseTargetOffset = 55f;

    private const float VisibleMargin = 45f;
    private const float BounceImpulse = 4.2f;

    /// <summary>
    /// Speed below this, with no key pressed, counts the tick as idle; rocking and bobbing start
    /// only after IdleDelayTicks such ticks in a row.
    /// </summary>
    private const float IdleSpeedThreshold = 0.08f;
    private const int IdleDelayTicks = 20;
    private const float IdleBobPixels = 10f;
    /// <summary>
    /// Radians of bob phase per idle tick, giving a full bob cycle of about 84 ticks (2π / 0.075).
    /// </summary>
    private const float IdleBobSpeed = 0.075f;

    /// <summary>
    /// Source frames sorted by file name; GetFrameIndexForHeading maps each 4° step of heading to
    /// the next index.
    /// </summary>
    private readonly Image[] shipFrames;
    /// <summary>
    /// Lazily filled caches parallel to shipFrames: an entry stays null until that frame index is
    /// first drawn or measured, and this class disposes the entries it created.
    /// </summary>
    private readonly Bitmap?[] recoloredFrames;
    private readonly Bitmap?[] criticalDamageFrames;

    /// <summary>
    /// May be empty when the anchor folder is missing, in which case every anchor path returns
    /// early.
    /// </summary>
    private readonly Image[] anchorFrames;

    private enum AnchorState
    {
        Raised,
        Dropping,
        Dropped,
        Lifting
    }

    private AnchorState anchorState = AnchorState.Raised;
    private int anchorFrameIndex;

    private readonly Random idleRandom = new();

    /// <summary>
    /// Overwritten with 90 by CalculateVisualHeading on any non-idle tick, so this starting value
    /// only matters if the ship is never non-idle before its rocking starts.
    /// </summary>
    private int idleRockWaitTicks = 60;

    private float x;
    private float y;

    /// <summary>
    /// Heading is in degrees in [0, 360) with 0 pointing up the screen and positive values turning
    /// clockwise, because y grows downward.
    /// </summary>
    private float heading;
    private float velocityX;
    private float velocityY;

    /// <summary>
    /// Heading used for sprite choice and anchor sway; it equals heading plus the idle rocking
    /// offset.
    /// </summary>
    private float visualHeading;
    private float idleBobOffset;

    private int idleTicks;

    private float idleRockOffset;
    private float idleRockTarget;

    private bool windBoostActive;
    private bool stormCloudSlowed;
    private BattleWindDirection battleWindDirection;

    /// <summary>
    /// Kept in the 0..1 range by SetHullPercent; the flash logic treats 0.25 and 0.50 as its
    /// thresholds.
    /// </summary>
    private float currentHullPercent = 1f;
    private const float CriticalHullThreshold = 0.25f;
    private const float CriticalFlashIntervalSeconds = 5f;
    private const float CriticalFlashDurationSeconds = 0.50f;
    private float criticalFlashTimerSeconds;
    private bool criticalFlashActive;
    private bool wasCriticalHull;

    private const float DamageWarningHullThreshold = 0.50f;
    private const float DamageWarningToggleSeconds = 0.075f;
    private const int DamageWarningFlashCount = 6;
    private bool damageWarningActive;
    private bool damageWarningVisible;
    private float damageWarningTimerSeconds;
    private int damageWarningToggleCount;

    private float sinkingAgeSeconds;
    private const float SinkingDurationSeconds = 2.2f;
    private const float SinkingSpinSpeed = 3.0f;

    public bool UseKeyboardEnabled { get; private set; } = true;

    /// <summary>
    /// Only stores the value; the flashes react to it on the next UpdateCriticalDamageFlash call.
    /// </summary>
    public void SetHullPercent(float hullPercent)
    {
        currentHullPercent = Math.Clamp(
            hullPercent,
            0f,
            1f);
    }

    /// <summary>
    /// Only a change from not slowed to slowed cuts current velocity to 45%, so repeated calls do
    /// not keep shrinking it; ClampVelocity then enforces the lower cap every tick while the flag
    /// stays set.
    /// </summary>
    public void SetStormCloudSlowed(bool slowed)
    {
        if (stormCloudSlowed == slowed)
        {
            return;
        }

        stormCloudSlowed = slowed;

        if (!slowed)
        {
            return;
        }

        velocityX *= 0.45f;
        velocityY *= 0.45f;
    }

    /// <summary>
    /// Every call counts as a fixed 0.016 s step, so durations are measured in calls: the 0.5 s
    /// flash lasts about 32 calls and the 5 s gap about 313.
    /// </summary>
    private void UpdateCriticalDamageFlash()
    {
        // The short damage warning is advanced first, so a warning that is still running
        // suppresses the periodic critical flash below.
        UpdateDamageWarningFlash(0.016f);

        if (currentHullPercent > CriticalHullThreshold ||
            currentHullPercent <= 0f ||
            IsSinking)
        {
            criticalFlashTimerSeconds = 0f;
            criticalFlashActive = false;
            wasCriticalHull = false;
            return;
        }

        if (damageWarningActive)
        {
            criticalFlashActive = false;
            criticalFlashTimerSeconds = 0f;
            wasCriticalHull = false;
            return;
        }

        // On the first tick in the critical range the flash turns on at once instead of waiting a
        // full interval.
        if (!wasCriticalHull)
        {
            wasCriticalHull = true;
            criticalFlashTimerSeconds = 0f;
            criticalFlashActive = true;
            return;
        }

        criticalFlashTimerSeconds += 0.016f;

        if (criticalFlashActive)
        {
            if (criticalFlashTimerSeconds >= CriticalFlashDurationSeconds)
            {
                criticalFlashActive = false;
                criticalFlashTimerSeconds = 0f;
            }

            return;
        }

        if (criticalFlashTimerSeconds >= CriticalFlashIntervalSeconds)
        {
            criticalFlashActive = true;
            criticalFlashTimerSeconds = 0f;
        }
    }

    /// <summary>
    /// Toggles visibility each time the accumulated time passes 0.075 s; subtracting the step keeps
    /// the remainder, so with 0.016 s steps a toggle falls every 5 calls and leaves 0.005 s carried
    /// over.
    /// </summary>
    private void UpdateDamageWarningFlash(float deltaSeconds)
    {
        if (!damageWarningActive)
        {
            damageWarningVisible = false;
            return;
        }

        if (IsSinking || currentHullPercent <= 0f)
        {
            damageWarningActive = false;
            damageWarningVisible = false;
            damageWarningTimerSeconds = 0f;
            damageWarningToggleCount = 0;
            return;
        }

        damageWarningTimerSeconds += deltaSeconds;

        if (damageWarningTimerSeconds < DamageWarningToggleSeconds)
        {
            return;
        }

        damageWarningTimerSeconds -= DamageWarningToggleSeconds;
        damageWarningVisible = !damageWarningVisible;
        damageWarningToggleCount++;

        // Six flashes are twelve on/off toggles; after the last one the warning ends hidden and
        // its counters reset.
        int totalToggleCount = DamageWarningFlashCount * 2;

        if (damageWarningToggleCount < totalToggleCount)
        {
            return;
        }

        damageWarningActive = false;
        damageWarningVisible = false;
        damageWarningTimerSeconds = 0f;
        damageWarningToggleCount = 0;
    }

    /// <summary>
    /// Only starts while the hull is above zero and at or below half; a new hit restarts the
    /// sequence from a visible frame.
    /// </summary>
    public void TriggerDamageWarningFlash()
    {
        if (IsSinking ||
            currentHullPercent <= 0f ||
            currentHullPercent > DamageWarningHullThreshold)
        {
            return;
        }
        damageWarningActive = true;
        damageWarningVisible = true;
        damageWarningTimerSeconds = 0f;
        damageWarningToggleCount = 0;
    }

    public bool IsSinking { get; private set; }

    public bool SinkingFinished { get; private set; }

    public void SetWindBoostActive(bool active)
    {
        windBoostActive = active;
    }

    public void SetBattleWindDirection(BattleWindDirection direction)
    {
        battleWindDirection = direction;
    }

    /// <summary>
    /// Repeated calls are ignored so the sinking timer is not restarted; the wind boost is dropped
    /// so it cannot push the wreck.
    /// </summary>
    public void BeginSinking()
    {
        if (IsSinking)
        {
            return;
        }

        IsSinking = true;
        SinkingFinished = false;
        sinkingAgeSeconds = 0f;
        windBoostActive = false;
    }

    public bool FollowMouseEnabled { get; private set; }

    /// <summary>
    /// ToggleAnchor acts only in the Raised and Dropped states, so while the anchor is moving the
    /// menu shows the next action but a toggle does nothing.
    /// </summary>
    public string AnchorMenuText =>
    anchorState switch
    {
        AnchorState.Raised => "Drop Anchor",
        AnchorState.Dropping => "Lift Anchor",
        AnchorState.Dropped => "Lift Anchor",
        AnchorState.Lifting => "Drop Anchor",
        _ => "Drop Anchor"
    };

    /// <summary>
    /// Starts at the centre of the area with heading 0, facing up the screen; the load methods
    /// throw if the galleon frames are missing.
    /// </summary>
    public BattleShip(Size battleAreaSize)
    {
        shipFrames = LoadShipFrames();
        recoloredFrames = new Bitmap?[shipFrames.Length];
        criticalDamageFrames = new Bitmap?[shipFrames.Length];

        anchorFrames = LoadAnchorFrames();

        x = battleAreaSize.Width / 2f;
        y = battleAreaSize.Height / 2f;

        heading = 0f;
        visualHeading = heading;
        idleBobOffset = 0f;
    }

    private static Image[] LoadShipFrames()
    {
        string folder = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Ships",
            "GALLEON");

        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException(
                $"The battle ship folder was not found: {folder}");
        }

        // Frames are sorted by path so file order defines which sprite matches which heading step.
        string[] files = Directory.GetFiles(folder, "*.png")
            .OrderBy(file => file)
            .ToArray();

        // An empty folder is an error because GetFrameIndexForHeading divides modulo the frame
        // count.
        return files.Length == 0
            ? throw new FileNotFoundException("No galleon ship frames were found.", folder)
            : [.. files.Select(Image.FromFile)];
    }

    private static Image[] LoadAnchorFrames()
    {
        string folder = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Effects",
            "Anchor");

        // A missing folder yields an empty array rather than an exception, which turns the anchor
        // feature off.
        return !Directory.Exists(folder)
            ? []
            : [.. Directory.GetFiles(folder, "*.png")
            .OrderBy(file => file)
            .Select(Image.FromFile)];
    }

    /// <summary>
    /// The two enable methods keep the modes exclusive, so Update never sees both flags set.
    /// </summary>
    public void EnableFollowMouse()
    {
        FollowMouseEnabled = true;
        UseKeyboardEnabled = false;
    }

    public void EnableKeyboard()
    {
        UseKeyboardEnabled = true;
        FollowMouseEnabled = false;
    }

    public void ToggleAnchor()
    {
        if (anchorFrames.Length == 0)
        {
            return;
        }

        // Dropping stops the ship immediately; Update keeps velocity at zero until the lift
        // animation returns to Raised.
        if (anchorState == AnchorState.Raised)
        {
            anchorState = AnchorState.Dropping;
            anchorFrameIndex = 0;
            velocityX = 0f;
            velocityY = 0f;
            return;
        }

        if (anchorState == AnchorState.Dropped)
        {
            anchorState = AnchorState.Lifting;
            // Lifting plays the drop frames backwards, starting from the last one.
            anchorFrameIndex = anchorFrames.Length - 1;
        }
    }

    /// <summary>
    /// Advances one frame per call; with 10 frames, dropping reaches Dropped after 9 calls because
    /// the state switches as soon as the last index is reached.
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

            if (anchorFrameIndex >= anchorFrames.Length - 1)
            {
                anchorFrameIndex = anchorFrames.Length - 1;
                anchorState = AnchorState.Dropped;
            }

            return;
        }

        if (anchorState == AnchorState.Lifting)
        {
            anchorFrameIndex--;

            if (anchorFrameIndex <= 0)
            {
                anchorFrameIndex = 0;
                anchorState = AnchorState.Raised;
            }
        }
    }

    /// <summary>
    /// Keeps idle rocking and bobbing alive without reading input or moving the ship; velocity is
    /// zeroed each call so the idle counter keeps rising.
    /// </summary>
    public void UpdateInactiveIdle()
    {
        windBoostActive = false;
        velocityX = 0f;
        velocityY = 0f;

        UpdateCriticalDamageFlash();
        UpdateIdleState(playerInput: false);

        visualHeading = CalculateVisualHeading();
        idleBobOffset = CalculateIdleBobOffset();
    }

    public void Update(Size battleAreaSize, Point mousePosition)
    {
        UpdateCriticalDamageFlash();

        if (IsSinking)
        {
            UpdateSinking();

            visualHeading = heading;
            idleBobOffset = 0f;
            return;
        }

        // Because the modes are exclusive, this is always false while mouse-follow is on, so the
        // mouse branch below runs every tick in that mode.
        bool keyboardPressed = UseKeyboardEnabled && (Keyboard.IsKeyDown(Keys.Left) ||
                                Keyboard.IsKeyDown(Keys.Right) ||
                                Keyboard.IsKeyDown(Keys.Up) ||
                                Keyboard.IsKeyDown(Keys.Down));

        // The animation advances before the auto-lift check, so a lift started this tick shows its
        // first backwards step on the next tick.
        UpdateAnchorAnimation();

        // Pressing any arrow key while anchored starts lifting automatically; movement stays
        // blocked until the anchor is fully Raised.
        bool anchorNeedsLifting =
            anchorState == AnchorState.Dropped &&
            keyboardPressed &&
            anchorFrames.Length > 0;

        if (anchorNeedsLifting)
        {
            anchorState = AnchorState.Lifting;
            anchorFrameIndex = anchorFrames.Length - 1;
        }

        bool anchorBlocksMovement =
            anchorState == AnchorState.Dropping ||
            anchorState == AnchorState.Dropped ||
            anchorState == AnchorState.Lifting;

        if (!anchorBlocksMovement)
        {
            if (FollowMouseEnabled && !keyboardPressed)
            {
                UpdateFollowMouse(mousePosition);
            }
            else if (UseKeyboardEnabled)
            {
                UpdateKeyboardMovement();
            }

            // Order matters: thrust and boost are added, then the speed cap applies, then position
            // moves, then the edges correct position and velocity, and friction runs last, so the
            // stored speed after a capped tick is 98% of the cap.
            ApplyWindBoost();

            ClampVelocity();

            x += velocityX;
            y += velocityY;

            ApplyScreenBounce(battleAreaSize);

            velocityX *= Friction;
            velocityY *= Friction;
        }
        else
        {
            velocityX = 0f;
            velocityY = 0f;
        }

        // Idle detection runs on the velocity after friction and on whether a key was pressed this
        // tick.
        UpdateIdleState(keyboardPressed);

        visualHeading = CalculateVisualHeading();
        idleBobOffset = CalculateIdleBobOffset();
    }

    /// <summary>
    /// Movement slows to 35% of velocity and decays 4% per tick while the hull spins 3° per tick;
    /// with 0.016 s per call, SinkingFinished turns true after about 138 calls, and IsSinking stays
    /// set until ResetAfterLifeLoss.
    /// </summary>
    private void UpdateSinking()
    {
        sinkingAgeSeconds += 0.016f;

        x += velocityX * 0.35f;
        y += velocityY * 0.35f;

        velocityX *= 0.96f;
        velocityY *= 0.96f;

        heading = NormalizeAngle(heading + SinkingSpinSpeed);

        if (sinkingAgeSeconds >= SinkingDurationSeconds)
        {
            SinkingFinished = true;
        }
    }

    /// <summary>
    /// Places the ship and stops it without touching the anchor, sinking or flash state.
    /// </summary>
    public void RestoreCampaignBattleState(PointF position, float restoredHeading)
    {
        x = position.X;
        y = position.Y;
        heading = restoredHeading;
        visualHeading = heading;
        velocityX = 0f;
        velocityY = 0f;
        idleBobOffset = 0f;
        idleTicks = 0;
    }

    /// <summary>
    /// Returns every movement, anchor, sinking and flash field to its starting value; hull percent,
    /// wind direction, storm flag and control mode are left as they are.
    /// </summary>
    public void ResetAfterLifeLoss(Size battleAreaSize)
    {
        x = battleAreaSize.Width / 2f;
        y = battleAreaSize.Height / 2f;

        heading = 0f;
        visualHeading = heading;

        velocityX = 0f;
        velocityY = 0f;

        idleBobOffset = 0f;
        idleTicks = 0;

        windBoostActive = false;

        IsSinking = false;
        SinkingFinished = false;
        sinkingAgeSeconds = 0f;

        anchorState = AnchorState.Raised;
        anchorFrameIndex = 0;

        damageWarningActive = false;
        damageWarningVisible = false;
        damageWarningTimerSeconds = 0f;
        damageWarningToggleCount = 0;

        criticalFlashTimerSeconds = 0f;
        criticalFlashActive = false;
        wasCriticalHull = false;
    }

    private void UpdateKeyboardMovement()
    {
        // Holding both turn keys cancels out because both adjustments apply in the same tick.
        if (Keyboard.IsKeyDown(Keys.Left))
        {
            heading -= TurnSpeed;
        }

        if (Keyboard.IsKeyDown(Keys.Right))
        {
            heading += TurnSpeed;
        }

        heading = NormalizeAngle(heading);

        // The 90° shift maps the up-is-zero heading to trigonometric angles: heading 90 gives
        // radians 0 and a forward vector of (1, 0), to the right.
        double radians = (heading - 90f) * Math.PI / 180.0;

        float forwardX = (float)Math.Cos(radians);
        float forwardY = (float)Math.Sin(radians);

        float windMultiplier = GetWindMovementMultiplier();
        float effectiveAcceleration = Acceleration * windMultiplier;

        if (Keyboard.IsKeyDown(Keys.Up))
        {
            velocityX += forwardX * effectiveAcceleration;
            velocityY += forwardY * effectiveAcceleration;
        }

        if (Keyboard.IsKeyDown(Keys.Down))
        {
            velocityX -= forwardX * effectiveAcceleration * ReversePower;
            velocityY -= forwardY * effectiveAcceleration * ReversePower;
        }
    }

    private void UpdateFollowMouse(Point mousePosition)
    {
        // Imagine a fixed point slightly behind the cursor from the ship's current position.
        // The ship now chases that fixed point, which removes the circular approach feeling
        // and makes the boat start drifting into a precise stop behind the pointer.
        float followTargetX = mousePosition.X;
        float followTargetY = mousePosition.Y;

        // The offset from the ship to the real cursor is kept, so the settle branch below can
        // still aim at the cursor itself.
        float offsetFromShipToCursorX = followTargetX - x;
        float offsetFromShipToCursorY = followTargetY - y;

        float offsetDistanceFromCursor = MathF.Sqrt(
            offsetFromShipToCursorX * offsetFromShipToCursorX +
            offsetFromShipToCursorY * offsetFromShipToCursorY);

        // The tiny-distance guard avoids dividing by zero when the ship sits on the cursor; the
        // target then stays on the cursor.
        if (offsetDistanceFromCursor > 0.001f)
        {
            float normalizedOffsetX = offsetFromShipToCursorX / offsetDistanceFromCursor;
            float normalizedOffsetY = offsetFromShipToCursorY / offsetDistanceFromCursor;

            followTargetX -= normalizedOffsetX * FollowMouseTargetOffset;
            followTargetY -= normalizedOffsetY * FollowMouseTargetOffset;
        }

        float deltaX = followTargetX - x;
        float deltaY = followTargetY - y;

        float distance = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);

        // Inside the stop margin the ship keeps turning gently towards the cursor
        // and coasts to rest instead of accelerating further.
        if (distance <= FollowMouseStopDistance)
        {
            // Atan2 plus 90 converts the screen direction to the heading convention, and the shift
            // above 180 gives the signed shortest turn in (-180, 180].
            float cursorTurn =
                NormalizeAngle(
                    NormalizeAngle(
                        (float)(
                            Math.Atan2(offsetFromShipToCursorY, offsetFromShipToCursorX) *
                            180.0 /
                            Math.PI) +
                        90f) -
                    heading);

            if (cursorTurn > 180f)
            {
                cursorTurn -= 360f;
            }

            if (cursorTurn > FollowMouseTurnSpeed)
            {
                cursorTurn = FollowMouseTurnSpeed;
            }

            if (cursorTurn < -FollowMouseTurnSpeed)
            {
                cursorTurn = -FollowMouseTurnSpeed;
            }

            float movementSpeed = MathF.Sqrt(
                velocityX * velocityX +
                velocityY * velocityY);

            // Turning is damped more at low speed: at rest the factor is 0.45, so the heading
            // moves at most 0.9° per tick, and at MaxSpeed it reaches the 0.85 ceiling.
            float settleTurnFactor =
                MathF.Min(
                    0.85f,
                    0.45f + movementSpeed / MaxSpeed * 0.4f);

            heading = NormalizeAngle(heading + cursorTurn * settleTurnFactor);

            // This extra 0.7% decay stacks with the Friction applied afterwards in Update.
            velocityX *= 0.993f;
            velocityY *= 0.993f;
            return;
        }

        float targetTurn =
            NormalizeAngle(
                NormalizeAngle(
                    (float)(
                        Math.Atan2(deltaY, deltaX) *
                        180.0 /
                        Math.PI) +
                    90f) -
                heading);

        if (targetTurn > 180f)
        {
            targetTurn -= 360f;
        }

        // The error is taken before the turn is clamped to ±FollowMouseTurnSpeed, so it is the
        // whole angle between the heading and the target.
        float turnError = MathF.Abs(targetTurn);

        if (targetTurn > FollowMouseTurnSpeed)
        {
            targetTurn = FollowMouseTurnSpeed;
        }

        if (targetTurn < -FollowMouseTurnSpeed)
        {
            targetTurn = -FollowMouseTurnSpeed;
        }

        heading = NormalizeAngle(heading + targetTurn);

        double radians = (heading - 90f) * Math.PI / 180.0;

        // turnError large  -> little acceleration, strong correction priority
        // turnError small  -> full acceleration, ship committed to heading
        float forwardHeadingFactor =
            Math.Clamp(
                (1f - (turnError / 75f)),
                0.12f,
                1f);

        float followAcceleration;


        // Thrust also scales with distance up to 300 px: at 150 px with a 30° error the factor is
        // 0.5 * 0.6 = 0.3 of the wind-scaled acceleration.
        followAcceleration =
            MathF.Min(
                1f,
                distance / 300f) * forwardHeadingFactor;


        float windFollowMultiplier = GetWindMovementMultiplier();
        float effectiveFollowAcceleration = Acceleration * windFollowMultiplier;

        velocityX +=
            (float)Math.Cos(radians) *
            effectiveFollowAcceleration *
            followAcceleration;

        velocityY +=
            (float)Math.Sin(radians) *
            effectiveFollowAcceleration *
            followAcceleration;

        // Natural deceleration close to the click point. This lets the galleon glide
        // into the parking zone instead of violently countering its forward motion.
        if (distance < 200f)
        {
            // Closer than 110 px the extra friction is 0.955, between 110 and 200 px it is 0.98;
            // both stack with the Friction applied in Update.
            float approachFrictionStrength =
                distance < 110f ? 0.955f : Friction;

            velocityX *= approachFrictionStrength;
            velocityY *= approachFrictionStrength;
        }
    }




    /// <summary>
    /// Thrust, boost and the speed cap all use this same multiplier for the current heading against
    /// the battle wind.
    /// </summary>
    private float GetWindMovementMultiplier()
    {
        return BattleWindSystem.GetMovementMultiplier(
            heading,
            battleWindDirection);
    }
    /// <summary>
    /// Adds a small push along the heading every tick while the boost is on, whether or not the
    /// player is giving input.
    /// </summary>
    private void ApplyWindBoost()
    {
        if (!windBoostActive)
        {
            return;
        }

        float windMultiplier = GetWindMovementMultiplier();

        float headingRadians =
            (heading - 90f) *
            (float)Math.PI / 180f;

        float boostX =
            MathF.Cos(headingRadians);

        float boostY =
            MathF.Sin(headingRadians);

        velocityX +=
            boostX *
            WindBoostAcceleration *
            windMultiplier;

        velocityY +=
            boostY *
            WindBoostAcceleration *
            windMultiplier;
    }

    /// <summary>
    /// The cap is (boost ? 12 : 9.5) times the wind multiplier, cut to 45% in a storm; with a
    /// multiplier of 1 and a storm, the cap is 4.275. Scaling both components keeps the direction
    /// unchanged.
    /// </summary>
    private void ClampVelocity()
    {
        float speed = MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);

        float currentMaxSpeed = windBoostActive
            ? WindBoostMaxSpeed
            : MaxSpeed;

        float windMultiplier = GetWindMovementMultiplier();
        float effectiveMaxSpeed = currentMaxSpeed * windMultiplier;

        if (stormCloudSlowed)
        {
            effectiveMaxSpeed *= 0.45f;
        }

        if (speed <= effectiveMaxSpeed)
        {
            return;
        }

        velocityX = (velocityX / speed) * effectiveMaxSpeed;
        velocityY = (velocityY / speed) * effectiveMaxSpeed;
    }

    /// <summary>
    /// Uses the visual heading from the previous tick, since it is recalculated only after
    /// movement.
    /// </summary>
    private void ApplyScreenBounce(Size battleAreaSize)
    {
        if (shipFrames.Length == 0)
        {
            return;
        }

        Image ship = shipFrames[GetFrameIndexForHeading(visualHeading)];
        SizeF size = GetScaledShipSize(ship);

        // Side and bottom margins are at least 45 px or a quarter of the scaled sprite, so a 240
        // px wide sprite gets a 60 px margin.
        float horizontalMargin = Math.Max(VisibleMargin, size.Width * 0.25f);
        float bottomMargin = Math.Max(VisibleMargin, size.Height * 0.25f);

        if (x < horizontalMargin)
        {
            x = horizontalMargin;
            // The velocity component is replaced rather than reflected, so every edge hit sends
            // the ship away at a fixed 4.2 px per tick.
            velocityX = BounceImpulse;
        }

        if (x > battleAreaSize.Width - horizontalMargin)
        {
            x = battleAreaSize.Width - horizontalMargin;
            velocityX = -BounceImpulse;
        }

        // The top limit is negative, so the ship may go above the top edge by up to 10% of its
        // height before it bounces.
        float topLimit = -size.Height * 0.10f;

        if (y < topLimit)
        {
            y = topLimit;
            velocityY = BounceImpulse;
        }

        if (y > battleAreaSize.Height - bottomMargin)
        {
            y = battleAreaSize.Height - bottomMargin;
            velocityY = -BounceImpulse;
        }
    }

    /// <summary>
    /// The % operator keeps the sign, so -3 stays -3 and the add brings it to 357; results lie in
    /// [0, 360).
    /// </summary>
    private static float NormalizeAngle(float value)
    {
        value %= 360f;

        if (value < 0f)
        {
            value += 360f;
        }

        return value;
    }

    private void UpdateIdleState(bool playerInput)
    {
        float speed = MathF.Sqrt(
            velocityX * velocityX +
            velocityY * velocityY);

        bool isEffectivelyIdle =
            !playerInput &&
            speed < IdleSpeedThreshold;

        if (isEffectivelyIdle)
        {
            idleTicks++;
            return;
        }

        idleTicks = 0;
    }

    /// <summary>
    /// Before the idle delay the rocking resets and the wait is set to 90 ticks. After that, once
    /// the wait runs out and the target is near zero, a tilt of ±1.8 to 3.4° is picked and the next
    /// wait is 120 to 239 ticks.
    /// </summary>
    private float CalculateVisualHeading()
    {
        if (idleTicks < IdleDelayTicks)
        {
            idleRockOffset = 0f;
            idleRockTarget = 0f;
            idleRockWaitTicks = 90;

            return heading;
        }

        idleRockWaitTicks--;

        if (idleRockWaitTicks <= 0)
        {
            if (Math.Abs(idleRockTarget) < 0.1f)
            {
                float direction = idleRandom.Next(0, 2) == 0
                    ? -1f
                    : 1f;

                float magnitude = 1.8f +

                    (float)idleRandom.NextDouble() *
                    1.6f;

                idleRockTarget = direction * magnitude;
                idleRockWaitTicks = idleRandom.Next(120, 240);
            }
        }

        // The offset eases 3.5% of the remaining gap per tick; once it is within 0.25° of a tilt
        // target, the target returns to zero so the hull swings back before the next tilt.
        idleRockOffset +=
            (idleRockTarget - idleRockOffset) * 0.035f;

        if (Math.Abs(idleRockOffset - idleRockTarget) < 0.25f &&
            Math.Abs(idleRockTarget) > 0.1f)
        {
            idleRockTarget = 0f;
        }

        return NormalizeAngle(heading + idleRockOffset);
    }

    private float CalculateIdleBobOffset()
    {
        if (idleTicks < IdleDelayTicks)
        {
            return 0f;
        }

        // Counting from the end of the delay makes the sine start at zero, so the bob begins
        // without a jump.
        int idleAge = idleTicks - IdleDelayTicks;

        return MathF.Sin(idleAge * IdleBobSpeed)
            * IdleBobPixels;
    }

    /// <summary>
    /// Each frame covers 4°; Math.Round rounds halves to even, so heading 2 gives index 0 and
    /// heading 6 gives index 2. The modulo wraps 360 back to frame 0 when there are 90 frames.
    /// </summary>
    private int GetFrameIndexForHeading(float requestedHeading)
    {
        int frameIndex = (int)Math.Round(requestedHeading / 4f);
        frameIndex %= shipFrames.Length;

        if (frameIndex < 0)
        {
            frameIndex += shipFrames.Length;
        }

        return frameIndex;
    }

    private SizeF GetScaledShipSize(Image ship)
    {
        return new SizeF(
            ship.Width * ShipScale,
            ship.Height * ShipScale);
    }

    /// <summary>
    /// Recolors a frame only the first time its index is needed and reuses the cached bitmap after
    /// that.
    /// </summary>
    private Image GetCurrentShipImage()
    {
        int frameIndex = GetFrameIndexForHeading(visualHeading);

        recoloredFrames[frameIndex] ??=
            ShipImageHelper.RecolorGreenSails(
                shipFrames[frameIndex]);

        return recoloredFrames[frameIndex]!;
    }

    private Image GetCurrentCriticalDamageImage()
    {
        int frameIndex = GetFrameIndexForHeading(visualHeading);

        criticalDamageFrames[frameIndex] ??=
            ShipImageHelper.CreateCriticalDamageFrame(
                shipFrames[frameIndex],
                false);

        return criticalDamageFrames[frameIndex]!;
    }

    /// <summary>
    /// The normal points from the ship toward the obstacle. Example: normal (1, 0), separation 5,
    /// bounce 3 and velocity (6, 0) move x back by 5 and set the x velocity to 1.8 - 3 = -1.2.
    /// </summary>
    public void PushAwayFromCollision(
        float normalX,
        float normalY,
        float separation,
        float bounceSpeed)
    {
        x -= normalX * separation;
        y -= normalY * separation;

        velocityX = (velocityX * ReversePower) - normalX * bounceSpeed;
        velocityY = (velocityY * ReversePower) - normalY * bounceSpeed;
    }

    public PointF Position => new(x, y);

    public float Heading => heading;

    public PointF Velocity => new(velocityX, velocityY);

    /// <summary>
    /// Reading this can create the recolored frame for the current heading as a side effect.
    /// </summary>
    public SizeF CurrentScaledSize
    {
        get
        {
            Image ship = GetCurrentShipImage();
            return GetScaledShipSize(ship);
        }
    }

    /// <summary>
    /// Centred on the ship position and shifted by the idle bob, matching where Draw paints the
    /// hull; Contains tests this rectangle, not the sprite's pixels.
    /// </summary>
    public RectangleF Bounds
    {
        get
        {
            Image ship = GetCurrentShipImage();
            SizeF size = GetScaledShipSize(ship);

            return new RectangleF(
                x - size.Width / 2f,
                y - size.Height / 2f + idleBobOffset,
                size.Width,
                size.Height);
        }
    }

    public bool Contains(Point point)
    {
        return Bounds.Contains(point);
    }






    public void Draw(Graphics graphics)
    {
        // The damage variant replaces the normal sprite while a warning frame is visible or the
        // critical flash is on, but never while sinking.
        bool useDamageVariant =
            ((damageWarningActive && damageWarningVisible) || criticalFlashActive) &&
            !IsSinking;

        Image ship = useDamageVariant
            ? GetCurrentCriticalDamageImage()
            : GetCurrentShipImage();

        SizeF size = GetScaledShipSize(ship);

        // The anchor is drawn first so the hull paints over it.
        DrawAnchor(
            graphics,
            size);

        graphics.DrawImage(
            ship,
            x - size.Width / 2f,
            y - size.Height / 2f + idleBobOffset,
            size.Width,
            size.Height);
    }

    private void DrawAnchor(
        Graphics graphics,
        SizeF scaledShipSize)
    {
        if (anchorState == AnchorState.Raised ||
            anchorFrames.Length == 0)
        {
            return;
        }

        // The clamp keeps drawing within the array even if the index was left outside the frame
        // range.
        int safeFrameIndex =
            Math.Clamp(
                anchorFrameIndex,
                0,
                anchorFrames.Length - 1);

        Image anchor = anchorFrames[safeFrameIndex];

        float anchorWidth = anchor.Width * 3f;
        float anchorHeight = anchor.Height * 3f;

        // The absolute sine of the visual heading is 0 when the ship faces up or down and 1 when
        // it faces left or right, lifting the anchor by up to 12% of the ship height.
        float verticalSway =
            MathF.Abs(
                MathF.Sin(
                    visualHeading *
                    MathF.PI / 180f));

        float anchorX =
            x +
            scaledShipSize.Width * 0.035f -
            anchorWidth / 2f;

        float anchorY =
            y +
            scaledShipSize.Height * 0.48f -
            anchorHeight / 2f +
            idleBobOffset -
            scaledShipSize.Height * 0.12f * verticalSway;

        graphics.DrawImage(
            anchor,
            anchorX,
            anchorY,
            anchorWidth,
            anchorHeight);
    }

    /// <summary>
    /// Disposes the cached bitmaps, skipping entries that were never created, then the loaded
    /// source frames; the object must not be drawn or measured afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (Bitmap? frame in recoloredFrames)
        {
            frame?.Dispose();
        }

        foreach (Bitmap? criticalFrame in criticalDamageFrames)
        {
            criticalFrame?.Dispose();
        }

        foreach (Image frame in shipFrames)
        {
            frame.Dispose();
        }

        foreach (Image frame in anchorFrames)
        {
            frame.Dispose();
        }
    }
}
