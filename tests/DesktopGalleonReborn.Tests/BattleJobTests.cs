/*
 * Runs the battle end to end as a user would. Each test builds a BattleForm directly, shows it and
 * reaches into its private fields by name through FormDriver to find the player's ship, overlays,
 * session and lists. Input comes from held keys, menu clicks and cursor moves. Time passes through
 * FormDriver.Pump in short steps until a condition holds or four seconds pass. The constructor
 * gives every test a new campaign, and Dispose closes every open form so the next test starts with
 * none. A few tests call game types directly, without any form.
 */
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// The in-battle jobs, in a BattleForm built as the battle menu builds it and driven by held keys,
/// the ship menu, the HUD and the battle's own timers.
/// </summary>
public class BattleJobTests : IDisposable
{
    /// <summary>
    /// Set by StartBattle. Tests that use these fields call it first, and the tests that don't
    /// never touch them.
    /// </summary>
    private BattleForm battle = null!;
    private BattleShip ship = null!;
    private BattleShipOverlayForm shipOverlay = null!;

    public BattleJobTests()
    {
        // Order matters: the test save folder is chosen before Load reads it, and StartNewCampaign
        // then gives each test the same starting campaign.
        TestSaveFolder.Use();
        SaveGameManager.Load();
        SaveGameManager.StartNewCampaign();
        DesktopInteractionState.SelectGame();
    }

    /// <summary>
    /// Opens a campaign battle as the battle menu does, with full hull and two spare lives.
    /// </summary>
    private void StartBattle(int battleNumber = 1)
    {
        // Battle 1 of Port Royal unless a test asks for another, at hull 100 with 2 lives. The 200
        // ms pump lets the shown form create its ship and overlays before they are read below.
        battle = new BattleForm(Screen.PrimaryScreen, "Port Royal", battleNumber, 100.0f, 2, false);
        battle.Show();
        FormDriver.Pump(200);

        // Private fields are read by name, so renaming them in BattleForm breaks these tests at
        // run time, not at build time.
        ship = FormDriver.Get<BattleShip>(battle, "playerShip");
        shipOverlay = FormDriver.Get<BattleShipOverlayForm>(battle, "battleShipOverlayForm");
    }

    public void Dispose()
    {
        // Closed first, as the program closes them, so their FormClosed handlers stop their timers.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.IsDisposed)
            {
                form.Close();
            }

            form.Dispose();
        }
    }

    /// <summary>
    /// Read afresh on every access, so lambdas passed to PumpUntil see the battle's current session
    /// and enemy list.
    /// </summary>
    private BattleSession Session => FormDriver.Get<BattleSession>(battle, "battleSession");

    private List<ActiveEnemy> Enemies => FormDriver.Get<List<ActiveEnemy>>(battle, "activeEnemies");

    /// <summary>
    /// Clicks an item of the ship's right-click menu, as the user picks it.
    /// </summary>
    private void ClickShipMenu(string itemField) =>
        FormDriver.Get<ToolStripMenuItem>(shipOverlay, itemField).PerformClick();

    /// <summary>
    /// Puts the player's ship at a point, at rest and heading up.
    /// </summary>
    private void PlaceShip(PointF position) => ship.RestoreCampaignBattleState(position, 0f);

    /// <summary>
    /// Runs the battle until the condition holds, for at most four seconds.
    /// </summary>
    private static bool PumpUntil(Func<bool> condition)
    {
        // 80 steps of 50 ms give the four seconds. The final re-check returns false on a timeout,
        // so callers can wrap the call in Assert.True.
        for (int i = 0; i < 80 && !condition(); i++)
        {
            FormDriver.Pump(50);
        }

        return condition();
    }

    private ActiveEnemy WaitForEnemy(EnemyShip? other = null)
    {
        // With other left null, every enemy whose Ship is set counts; with other given, only an
        // enemy on a different ship. Single then throws if two such enemies are present, so a
        // caller expects exactly one.
        PumpUntil(() => Enemies.Any(enemy => enemy.Ship != other));
        return Enemies.Single(enemy => enemy.Ship != other);
    }

    /// <summary>
    /// Stops the enemies and pushes them off the field, so neither their shots nor a barrel drifting
    /// into them can change what a test reads.
    /// </summary>
    private void HoldEnemiesStill()
    {
        WaitForEnemy();
        Enemies.ForEach(enemy => enemy.Overlay.SetMovementPaused(true));
        // As BattleRulesTests shows, PushAwayFrom(1, 0, 5) moves X by 5. So the direction (0, 1)
        // with 3000 pushes each enemy 3000 px along Y.
        Enemies.ForEach(enemy => enemy.Ship.PushAwayFrom(0f, 1f, 3000f));
    }

    /// <summary>
    /// Drops a pickup of one kind where the battle's drop would put it.
    /// </summary>
    private BattlePowerUp Drop(BattlePowerUpType type)
    {
        // The last pickup in the list is taken as the one just spawned.
        FormDriver.Call(battle, "SpawnPowerUp", type);
        List<BattlePowerUp> powerUps = FormDriver.Get<List<BattlePowerUp>>(battle, "activePowerUps");
        return powerUps[powerUps.Count - 1];
    }

    private void SailOver(BattlePowerUp powerUp)
    {
        // Putting the ship on the pickup's position is enough. The pickup counts as collected once
        // it leaves the battle's list, which must happen within four seconds.
        PlaceShip(powerUp.Position);
        Assert.True(PumpUntil(() => !FormDriver.Get<List<BattlePowerUp>>(battle, "activePowerUps").Contains(powerUp)));
    }

    /// <summary>
    /// Euclidean distance; against PointF.Empty it gives a velocity's speed in px a tick.
    /// </summary>
    private static float Distance(PointF a, PointF b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    [Fact]
    public void SailingFollowsTheMouseOrTheArrowsAndIsSlowedAgainstTheWind()
    {
        StartBattle();
        PointF centre = ship.Position;
        // 150 px left of and 400 px above the start; used later as the cursor's destination.
        var target = new Point((int)centre.X - 150, (int)centre.Y - 400);
        ship.SetBattleWindDirection(BattleWindDirection.North);

        ClickShipMenu("followMouseItem");
        // Thrust fades with the whole heading error, so a pointer astern pushes far less than one
        // ahead.
        float FirstPush(float pointerY)
        {
            // Each probe starts from rest at the same spot heading up. One Update then compares
            // the thrust from a pointer 500 px below (astern) with one 500 px above (ahead).
            PlaceShip(centre);
            ship.Update(Screen.PrimaryScreen.Bounds.Size, new Point((int)centre.X, (int)pointerY));
            return Distance(ship.Velocity, PointF.Empty);
        }
        Assert.True(FirstPush(centre.Y + 500) < FirstPush(centre.Y - 500) / 2);

        Cursor.Position = target;
        // Follow Mouse must bring the ship within 250 px of the cursor in four seconds.
        Assert.True(PumpUntil(() => Distance(ship.Position, target) < 250f));

        ClickShipMenu("useKeyboardItem");
        Assert.False(ship.FollowMouseEnabled);
        float SailUp(BattleWindDirection wind)
        {
            PlaceShip(centre);
            ship.SetBattleWindDirection(wind);
            // 300 ms of Up from rest; the speed reached is compared across winds.
            FormDriver.HoldKey("Up", 300);
            Assert.True(ship.Position.Y < centre.Y);
            return Distance(ship.Velocity, PointF.Empty);
        }

        // Speed is capped at 9.5 px a tick, times 0.22 straight into the wind.
        Assert.True(SailUp(BattleWindDirection.North) > 3f);
        // 9.5 × 0.22 = 2.09, so heading up against South must stay at or below 2.09 px a tick,
        // while North gives more than 3.
        Assert.InRange(SailUp(BattleWindDirection.South), 0.5f, 9.5f * 0.22f);
    }

    [Fact]
    public void SpaceFiresAtTheNearestEnemyWhichSinksAndTheNextOneComes()
    {
        StartBattle();
        ActiveEnemy first = WaitForEnemy();
        // Leaves the first enemy 10 hull points, so one volley sinks it.
        first.Ship.TakeDamage(first.Ship.MaximumHull - 10.0f);
        // 130 px to the enemy's left, so the cannonballs must fly right, with a positive
        // VelocityX.
        PlaceShip(new PointF(first.Ship.Position.X - 130.0f, first.Ship.Position.Y));

        FormDriver.HoldKey("space", 150);
        Assert.NotEmpty(shipOverlay.ActiveCannonballs);
        Assert.All(shipOverlay.ActiveCannonballs, ball => Assert.True(ball.VelocityX > 0));

        // The next enemy appears once the previous one is destroyed, and only that one is left on
        // the field.
        ActiveEnemy second = WaitForEnemy(first.Ship);
        Assert.True(first.Ship.IsDestroyed);
        Assert.Equal(EnemySpawnCondition.PreviousEnemyDestroyed, second.Definition.SpawnCondition);
        Assert.Single(Enemies);
    }

    /// <summary>
    /// The cannon-ball window moves and resizes with every render of a volley.
    /// </summary>
    [Fact]
    public void TheShipMenuStaysOpenWhileAVolleyFlies()
    {
        StartBattle();
        // The ship's screen position less the overlay's screen origin gives the hull in the
        // overlay's own coordinates.
        var hull = new Point((int)ship.Position.X - shipOverlay.Left, (int)ship.Position.Y - shipOverlay.Top);
        FormDriver.Click(shipOverlay, hull.X, hull.Y, MouseButtons.Right);

        FormDriver.HoldKey("space", 150);
        Assert.NotEmpty(shipOverlay.ActiveCannonballs);
        // Half a second of volley renders, which move and resize the cannon-ball window, must not
        // close the menu.
        FormDriver.Pump(500);
        Assert.True(FormDriver.Get<ContextMenuStrip>(shipOverlay, "shipMenu").Visible);
    }

    [Fact]
    public void HoldingEitherCtrlDrainsTheBoostMeterWhichRefillsOnRelease()
    {
        StartBattle();
        // After 500 ms held, the meter is between 50 % and 99 % full. 300 ms released refills some
        // of it, and holding the left Ctrl then drains it below the first reading.
        FormDriver.HoldKey("105", 500);
        float drained = Session.WindBoostPercent;
        Assert.InRange(drained, 0.5f, 0.99f);

        FormDriver.Pump(300);
        Assert.True(Session.WindBoostPercent > drained);

        FormDriver.HoldKey("Control_L", 500);
        Assert.True(Session.WindBoostPercent < drained);
    }

    [Fact]
    public void EveryPickupAppearsFadesInAndWorksWhenSailedOver()
    {
        StartBattle();
        HoldEnemiesStill();
        var powerUps = FormDriver.Get<List<BattlePowerUp>>(battle, "activePowerUps");
        var overlays = FormDriver.Get<Dictionary<BattlePowerUp, BattlePowerUpOverlayForm>>(battle, "powerUpOverlays");

        BattlePowerUp gold = Drop(BattlePowerUpType.Gold);
        BattlePowerUpOverlayForm overlay = overlays[gold];
        Assert.True(overlay.Visible);
        FormDriver.Pump(300);
        // Opacity starts at 0 at spawn, so a value between 1 and 254 after 300 ms shows a fade
        // under way rather than a jump to full.
        Assert.InRange(FormDriver.Get<byte>(overlay, "opacity"), 1, 254);
        int goldBefore = SaveGameManager.TotalGold;
        SailOver(gold);
        Assert.True(overlay.IsDisposed);
        // Reloading reads the total back from the save, so the 300 gold must have been written,
        // not just counted.
        SaveGameManager.Load();
        Assert.Equal(goldBefore + 300, SaveGameManager.TotalGold);

        SailOver(Drop(BattlePowerUpType.Life));
        // The battle started with 2 lives, so a Life pickup makes it 3.
        Assert.Equal(3, Session.PlayerLives);

        // Drains the boost first, so the pickup's refill to 1.0 can be seen.
        FormDriver.HoldKey("Control_R", 400);
        SailOver(Drop(BattlePowerUpType.WindBoost));
        Assert.Equal(1.0f, Session.WindBoostPercent);

        BattleWindDirection wind = Session.WindDirection;
        SailOver(Drop(BattlePowerUpType.WindDirection));
        Assert.NotEqual(wind, Session.WindDirection);

        foreach ((BattlePowerUpType type, float restored) in new[]
        {
            (BattlePowerUpType.Health1, 20.0f),
            (BattlePowerUpType.Health2, 40.0f),
            (BattlePowerUpType.Health3, 60.0f),
        })
        {
            // Four F8 presses of a sixth each take about 66.67. From 100, the first round leaves
            // 33.33 and Health1 raises it to 53.33. Math.Min caps the expected value at a full
            // 100.
            for (int i = 0; i < 4; i++)
            {
                FormDriver.HoldKey("F8", 120);
            }

            float hull = Session.PlayerHull;
            SailOver(Drop(type));
            Assert.Equal(Math.Min(100.0f, hull + restored), Session.PlayerHull, 3);
        }

        // The order 3, 1, 2 shows that a defence pickup sets the charge count rather than adding
        // to it: after 3, Defense1 leaves 1, not 4.
        foreach ((BattlePowerUpType type, int charges) in new[]
        {
            (BattlePowerUpType.Defense3, 3),
            (BattlePowerUpType.Defense1, 1),
            (BattlePowerUpType.Defense2, 2),
        })
        {
            SailOver(Drop(type));
            Assert.Equal(charges, FormDriver.Get<int>(battle, "playerDefenseCharges"));
        }

        // Each pickup replaces the ammo type, so Fire, picked last, is what the next volley
        // carries.
        foreach ((BattlePowerUpType type, PlayerCannonAmmoType ammo) in new[]
        {
            (BattlePowerUpType.DoubleDamage, PlayerCannonAmmoType.Double),
            (BattlePowerUpType.GoldenCannons, PlayerCannonAmmoType.Golden),
            (BattlePowerUpType.GhostCannons, PlayerCannonAmmoType.Ghost),
            (BattlePowerUpType.FireCannons, PlayerCannonAmmoType.Fire),
        })
        {
            SailOver(Drop(type));
            Assert.Equal(ammo, FormDriver.Get<PlayerCannonAmmoType>(shipOverlay, "playerAmmoType"));
        }

        FormDriver.HoldKey("space", 150);
        Assert.All(shipOverlay.ActiveCannonballs, ball => Assert.Equal(PlayerCannonAmmoType.Fire, ball.AmmoType));
    }

    [Fact]
    public void BarrelsHitTheShipOrAreShotAndStormCloudsSlowIt()
    {
        StartBattle();
        HoldEnemiesStill();
        var obstacles = FormDriver.Get<List<BattleObstacle>>(battle, "activeObstacles");

        FormDriver.Call(battle, "SpawnRandomBarrel");
        BattleObstacle barrel = obstacles.Single();
        PlaceShip(barrel.Position);
        Assert.True(PumpUntil(() => barrel.IsDestroyed));
        Assert.Empty(obstacles);
        // One barrel hit takes 50 of the 100 hull.
        Assert.Equal(50.0f, Session.PlayerHull, 3);

        FormDriver.Call(battle, "SpawnRandomBarrel");
        barrel = obstacles.Single();
        // 400 px below the barrel, out of its reach. The first cannonball is then moved onto the
        // barrel, so the hit does not depend on aim.
        PlaceShip(new PointF(barrel.Position.X, barrel.Position.Y + 400.0f));
        FormDriver.HoldKey("space", 150);
        Cannonball ball = shipOverlay.ActiveCannonballs.First();
        ball.X = barrel.Position.X;
        ball.Y = barrel.Position.Y + ball.Height;
        Assert.True(PumpUntil(() => barrel.IsDestroyed));
        Assert.DoesNotContain(ball, shipOverlay.ActiveCannonballs);
        // Shooting the barrel leaves the hull at 50, and the ball is spent on it.
        Assert.Equal(50.0f, Session.PlayerHull, 3);

        FormDriver.Call(battle, "SpawnRandomStormCloud");
        var cloud = (StormCloud)obstacles.Single();
        PlaceShip(cloud.Position);
        ship.SetBattleWindDirection(BattleWindDirection.North);
        FormDriver.HoldKey("Up", 300);
        float speed = Distance(ship.Velocity, PointF.Empty);
        // 9.5 × 0.45 = 4.275, so inside the cloud the speed stays under that cap, even with the
        // North wind that lets the first test sail up at over 3.
        Assert.InRange(speed, 0.1f, 9.5f * 0.45f);
    }

    [Fact]
    public void TheAnchorFromTheShipMenuHoldsTheShipUntilLifted()
    {
        StartBattle();
        ClickShipMenu("followMouseItem");
        // Under Follow Mouse, the cursor at (100, 100) would pull the ship away, so only the
        // anchor can keep it still.
        Cursor.Position = new Point(100, 100);

        // A right-click on the hull, with the left button Mono still reports after the start card.
        var hull = new Point((int)ship.Position.X - shipOverlay.Left, (int)ship.Position.Y - shipOverlay.Top);
        FormDriver.Click(shipOverlay, hull.X, hull.Y, MouseButtons.Right | MouseButtons.Left);
        Assert.True(FormDriver.Get<ContextMenuStrip>(shipOverlay, "shipMenu").Visible);
        ClickShipMenu("anchorItem");
        PointF anchored = ship.Position;
        FormDriver.Pump(400);
        // 400 ms of pumping under Follow Mouse leaves the anchored ship exactly where it was.
        Assert.Equal(anchored, ship.Position);
        Assert.Equal("Lift Anchor", ship.AnchorMenuText);

        ClickShipMenu("anchorItem");
        // Once the anchor is lifted, the ship sails toward the cursor, more than 20 px within four
        // seconds.
        Assert.True(PumpUntil(() => Distance(ship.Position, anchored) > 20));
        Assert.Equal("Drop Anchor", ship.AnchorMenuText);
    }

    [Fact]
    public void TheHudCanBeDraggedHiddenAndShownFromTheShipMenu()
    {
        StartBattle();
        var hud = FormDriver.Get<BattleHudOverlayForm>(battle, "battleHudOverlayForm");
        Point start = hud.Location;

        // Dragging by (−500, −300) moves the HUD by the same amount.
        FormDriver.Drag(hud, new Point(120, 140), new Point(120 - 500, 140 - 300));
        Assert.Equal(new Point(start.X - 500, start.Y - 300), hud.Location);

        // The HUD's hide button, SR(243.45, 45.1, 22, 23) from the HUD corner, inside the padding.
        FormDriver.Click(hud, new Rectangle(18 + 548, 18 + 101, 50, 52));
        Assert.False(hud.Visible);

        ClickShipMenu("showHideHudItem");
        Assert.True(hud.Visible);
        // Shown again, the HUD keeps the place it was dragged to.
        Assert.Equal(new Point(start.X - 500, start.Y - 300), hud.Location);
    }

    [Fact]
    public void F8DamagesThePlayersShip()
    {
        StartBattle();
        FormDriver.HoldKey("F8", 150);

        // One F8 takes a sixth of the hull: 100 − 16.67.
        Assert.Equal(100.0f - 16.666666f, Session.PlayerHull, 3);
    }

    [Fact]
    public void TheFocusGuardDeselectsOnlyWhenNoFormOfTheGameStaysActive()
    {
        DesktopInteractionState.SelectGame();
        // No battle is started in this test, so the guard finds no form of the game active.
        GameplayInputGuard.Start();

        try
        {
            FormDriver.Pump(150);
            // Still selected at 150 ms, then deselected within four seconds.
            Assert.True(DesktopInteractionState.GameSelected);
            Assert.True(PumpUntil(() => !DesktopInteractionState.GameSelected));
        }
        finally
        {
            GameplayInputGuard.Stop();
        }
    }

    [Fact]
    public void WindSlowsOnlyHeadingsMoreThan115DegreesOffItMostStraightIntoIt()
    {
        Assert.Equal(1.0f, BattleWindSystem.GetMovementMultiplier(115.0f, BattleWindDirection.North));
        Assert.Equal(1.0f, BattleWindSystem.GetMovementMultiplier(350.0f, BattleWindDirection.NorthWest));
        // 147.5° lies halfway between 115° and 180°, yet 0.805 is only a quarter of the way from
        // 1.0 down to 0.22. So the slowing grows faster close to dead into the wind.
        Assert.Equal(0.805f, BattleWindSystem.GetMovementMultiplier(147.5f, BattleWindDirection.North), 3);
        // Heading 0° against South and −45° against SouthEast both get the full slowing of 0.22.
        Assert.Equal(0.22f, BattleWindSystem.GetMovementMultiplier(0.0f, BattleWindDirection.South), 3);
        Assert.Equal(0.22f, BattleWindSystem.GetMovementMultiplier(-45.0f, BattleWindDirection.SouthEast), 3);
    }

    [Fact]
    public void APickupFadesInFlashesFadesOutAndExpiresUnlessCollected()
    {
        using var powerUp = new BattlePowerUp(BattlePowerUpType.Gold, new PointF(500, 500));
        var seen = new List<byte>();

        void Advance(float seconds)
        {
            // Steps of 0.033 s, recording every opacity along the way.
            for (float t = 0; t < seconds; t += 0.033f)
            {
                powerUp.UpdateHover(0.033f);
                seen.Add(powerUp.Opacity);
            }
        }

        Assert.Equal(0, powerUp.Opacity);
        Advance(0.75f);
        // About halfway faded in after 0.75 s.
        Assert.InRange(powerUp.Opacity, 120, 135);
        Advance(9.0f);
        Assert.Equal(255, powerUp.Opacity);
        seen.Clear();
        // Within this 1.6 s window, both the low flash level 51 and full 255 appear.
        Advance(1.6f);
        Assert.Contains((byte)51, seen);
        Assert.Contains((byte)255, seen);
        Advance(2.4f);
        // About 13.75 s in, the pickup is fading out but has not expired; 1.4 s more expires it.
        Assert.InRange(powerUp.Opacity, 110, 145);
        Assert.False(powerUp.IsExpired);
        Advance(1.4f);
        Assert.True(powerUp.IsExpired);

        using var collected = new BattlePowerUp(BattlePowerUpType.Life, new PointF(500, 500));
        collected.Collect();
        // A collected pickup does not expire, even after a single 20 s step.
        collected.UpdateHover(20.0f);
        Assert.False(collected.IsExpired);
    }

    [Fact]
    public void AShieldChargeTakesABarrelHitInsteadOfTheHull()
    {
        StartBattle();
        HoldEnemiesStill();
        var obstacles = FormDriver.Get<List<BattleObstacle>>(battle, "activeObstacles");
        SailOver(Drop(BattlePowerUpType.Defense1));

        // The first barrel is taken by the one charge and the hull stays 100. The second hits the
        // hull, leaving 50. Charges read 0 both times.
        foreach (float hull in new[] { 100.0f, 50.0f })
        {
            FormDriver.Call(battle, "SpawnRandomBarrel");
            BattleObstacle barrel = obstacles.Single();
            PlaceShip(barrel.Position);
            Assert.True(PumpUntil(() => barrel.IsDestroyed));
            Assert.Equal(hull, Session.PlayerHull, 3);
            Assert.Equal(0, FormDriver.Get<int>(battle, "playerDefenseCharges"));
        }
    }

    [Fact]
    public void ACannonPickupLastsTwoVolleysThenTheCannonsAreRegularAgain()
    {
        StartBattle();
        HoldEnemiesStill();
        SailOver(Drop(BattlePowerUpType.DoubleDamage));

        // The first volley carries Double ammo. The second is fired once the cannons have
        // reloaded, and after it the cannons are Regular again.
        FormDriver.HoldKey("space", 150);
        Assert.All(shipOverlay.ActiveCannonballs, ball => Assert.Equal(PlayerCannonAmmoType.Double, ball.AmmoType));
        Assert.True(PumpUntil(() => Session.CannonsReady));
        FormDriver.HoldKey("space", 150);

        Assert.Equal(PlayerCannonAmmoType.Regular, FormDriver.Get<PlayerCannonAmmoType>(shipOverlay, "playerAmmoType"));
        Assert.False(FormDriver.Get<bool>(shipOverlay, "doubleCannonReloadActive"));
    }

    [Fact]
    public void AnEnemyWaitingForALowHullComesWhileThePreviousOneStillSails()
    {
        // In battle 3, the second enemy waits for a low hull rather than for a sinking.
        StartBattle(3);
        ActiveEnemy first = WaitForEnemy();
        // 300 ms later, the first enemy is still alone.
        FormDriver.Pump(300);
        Assert.Single(Enemies);

        // 80 % damage leaves a fifth of the hull. That brings the second enemy while the first is
        // still on the field.
        first.Ship.TakeDamage(first.Ship.MaximumHull * 0.8f);
        ActiveEnemy second = WaitForEnemy(first.Ship);

        Assert.Equal(EnemySpawnCondition.PreviousEnemyLowHull, second.Definition.SpawnCondition);
        Assert.Contains(first, Enemies);
    }
}
