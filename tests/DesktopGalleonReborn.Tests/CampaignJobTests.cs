/*
 * Drives the campaign flows through real forms: the ship set-up, the desktop menu, the battle
 * menu, and the popups and battles they open. Flows that open modal forms are scripted with
 * Popups, whose timer answers each expected form in order while the click that started the flow is
 * still waiting. AssertAllAnswered then checks that no expected form was missed. Saves and
 * progress are set up directly through SaveGameManager and CampaignProgress, and a restart is
 * imitated by resetting in-memory state and calling Load. Rectangles are client pixels at the UI
 * scale noted beside them.
 */
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// The battle menu, campaign and free-play jobs, driven through the forms as the program joins
/// them. The modal popups a flow opens are answered in order by <see cref="Popups"/>.
/// </summary>
public class CampaignJobTests : IDisposable
{
    // Battle menu (UiScale 2.25): the buttons when FREE PLAY shows, and when it does not.
    private static readonly Rectangle FreePlayButton = new(302, 131, 265, 45);
    private static readonly Rectangle NewBattleButton = new(302, 189, 265, 45);
    private static readonly Rectangle ContinueButton = new(302, 248, 265, 45);
    private static readonly Rectangle BackToDesktopButton = new(302, 365, 265, 45);
    /// <summary>
    /// CONTINUE moves up from 248 to 225 when FREE PLAY is absent; used by the tests where free
    /// play is locked.
    /// </summary>
    private static readonly Rectangle LockedContinueButton = new(302, 225, 265, 45);
    private static readonly Rectangle MenuCloseButton = new(621, 124, 90, 81);

    // Popups at UiScale 2.75: SR(190, 182, 150, 34) is the one button, SR(110|270, 182, ...) the pair.
    private static readonly Rectangle PopupButton = new(522, 500, 412, 94);
    /// <summary>
    /// Example: 190 × 2.75 = 522.5 and 182 × 2.75 = 500.5 give (522, 500), and 150 × 2.75 ≈ 412
    /// wide. The pair sits at 110 × 2.75 ≈ 302 and 270 × 2.75 ≈ 742.
    /// </summary>
    private static readonly Rectangle PopupLeftButton = new(302, 500, 412, 94);
    private static readonly Rectangle PopupRightButton = new(742, 500, 412, 94);

    // Pause menu (UiScale 2.25): RESUME, Sound, Quit Battle.
    private static readonly Rectangle ResumeButton = new(302, 167, 265, 45);
    private static readonly Rectangle SoundButton = new(302, 225, 265, 45);
    private static readonly Rectangle QuitBattleButton = new(302, 342, 265, 45);

    public CampaignJobTests()
    {
        TestSaveFolder.Use();
        // Free play starts unlocked, so the battle menu shows FREE PLAY and the first layout above
        // applies. Tests that lock it load progress again and use LockedContinueButton.
        CampaignProgress.LoadSavedProgress(0, true);
        SaveGameManager.StartNewCampaign();
        // Sound starts on, so in the pause-menu sound test the first click turns it off.
        SoundManager.SetSoundEnabled(true);
    }

    public void Dispose()
    {
        FormDriver.DisposeAll();
    }

    [Fact]
    public void BattleModeOpensTheMenuAndBackXAndEscapeReturnToTheDesktop()
    {
        BattleMenuForm menu = OpenBattleMenu();
        Assert.True(menu.Visible);
        // The menu must keep the focus (its Escape is a key event), not hand it to the ship.
        FormDriver.Pump(500);
        Assert.Same(menu, Form.ActiveForm);

        FormDriver.Click(menu, BackToDesktopButton);
        Assert.False(menu.Visible);

        // This desktop-menu rectangle brings back the same battle menu instance, which every way
        // out only hides.
        FormDriver.Click(Open<DesktopMenuForm>(), new Rectangle(26, 250, 178, 58));
        Assert.True(menu.Visible);
        FormDriver.Click(menu, MenuCloseButton);
        Assert.False(menu.Visible);

        FormDriver.Click(Open<DesktopMenuForm>(), new Rectangle(26, 250, 178, 58));
        FormDriver.Key(menu, Keys.Escape);
        Assert.False(menu.Visible);
    }

    [Fact]
    public void NewBattleSavesANewCampaignShowsTheIntroOnceThenPortRoyalBattleOne()
    {
        // A saved Tortuga battle exists, yet NEW BATTLE must still start at Port Royal 1 and clear
        // that save.
        SaveGameManager.SaveCampaign("Tortuga", 2, 50f, 1);
        BattleMenuForm menu = OpenBattleMenu();
        var cards = new List<string>();

        using (var popups = new Popups())
        {
            popups.Then<BattleIntroForm>(intro => FormDriver.Click(intro, PopupButton));
            popups.Then<BattleStartForm>(card =>
            {
                // The card and the battle each report island and number from their own fields,
                // giving the pair of entries checked below.
                cards.Add(FormDriver.Get<string>(card, "islandName") + " " + FormDriver.Get<int>(card, "islandBattleNumber"));
                FormDriver.Click(card, PopupButton);
            });
            popups.Then<BattleForm>(battle =>
            {
                cards.Add(FormDriver.Get<string>(battle, "islandName") + " " + FormDriver.Get<int>(battle, "battleNumber"));
                battle.Close();
            });
            FormDriver.Click(menu, NewBattleButton);
            popups.AssertAllAnswered();
        }

        Assert.Equal(new[] { "Port Royal 1", "Port Royal 1" }, cards);
        Assert.False(SaveGameManager.HasSavedCampaignBattle);
        // The save file itself records a completed count of 0 for the new campaign.
        Assert.Contains("CompletedBattleCount=0", File.ReadAllLines(SaveFile()));

        // The intro shows only the first time in a session: the second NEW BATTLE goes to the card.
        FormDriver.Click(Open<DesktopMenuForm>(), new Rectangle(26, 250, 178, 58));
        using (var popups = new Popups())
        {
            // Closing the card instead of clicking it returns to the battle menu, which stays
            // visible.
            popups.Then<BattleStartForm>(card => card.Close());
            FormDriver.Click(menu, NewBattleButton);
            popups.AssertAllAnswered();
        }

        Assert.True(menu.Visible);
    }

    [Fact]
    public void ContinueResumesTheSavedIslandAndBattleWithItsHullAndLives()
    {
        SaveGameManager.StartNewCampaign();
        CampaignProgress.CompleteBattle("Port Royal", 3);
        CampaignProgress.CompleteBattle("Tortuga", 1);
        // Saved at Tortuga 2 with hull 50 and 2 lives; the Tortuga 2 completion that follows is
        // progress made after the save.
        SaveGameManager.SaveCampaign("Tortuga", 2, 50f, 2);
        CampaignProgress.CompleteBattle("Tortuga", 2);
        BattleMenuForm menu = OpenBattleMenu();
        string? started = null;

        using (var popups = new Popups())
        {
            popups.Then<BattleStartForm>(card => FormDriver.Click(card, PopupButton));
            popups.Then<BattleForm>(battle =>
            {
                started = FormDriver.Get<string>(battle, "islandName") + " " + FormDriver.Get<int>(battle, "battleNumber")
                    + " " + battle.EndingPlayerHull + " " + battle.EndingPlayerLives + " " + CampaignProgress.CompletedBattleCount;
                battle.Close();
            });
            FormDriver.Click(menu, ContinueButton);
            popups.AssertAllAnswered();
        }

        Assert.Equal("Tortuga 2 50 2 4", started);
    }

    /// <summary>
    /// CONTINUE is dead without a saved battle, and once the campaign is finished.
    /// </summary>
    [Fact]
    public void ContinueDoesNothingWithoutASavedBattleOrAfterTheCampaign()
    {
        CampaignProgress.LoadSavedProgress(0, false);
        SaveGameManager.StartNewCampaign();
        BattleMenuForm menu = OpenBattleMenu();

        // Free play is locked here, so CONTINUE is at its locked place; with no saved battle, the
        // click leaves the menu up.
        FormDriver.Click(menu, LockedContinueButton);
        Assert.True(menu.Visible);

        SaveGameManager.SaveCampaign("Del Fuego", 3, 100f, 3);
        // The save points at the last campaign battle, which is now completed.
        CampaignProgress.CompleteBattle("Del Fuego", 3);
        FormDriver.Key(menu, Keys.Escape);
        FormDriver.Click(Open<DesktopMenuForm>(), new Rectangle(26, 250, 178, 58));
        // The full layout's CONTINUE is clicked here; the menu stays up and no start card opens.
        FormDriver.Click(menu, ContinueButton);
        Assert.True(menu.Visible);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is BattleStartForm);
    }

    [Fact]
    public void FreePlayRunsWavesWithGoldResultsAndATryAgainAfterADefeat()
    {
        SaveGameManager.StartNewCampaign();
        BattleMenuForm menu = OpenBattleMenu();
        var seen = new List<string>();

        using (var popups = new Popups())
        {
            popups.Then<FreePlayIntroForm>(intro => FormDriver.Click(intro, PopupButton));
            popups.Then<BattleForm>(battle =>
            {
                seen.Add("wave " + FormDriver.Get<bool>(battle, "freePlayMode"));
                FormDriver.Call(battle, "CompleteFreePlayWave");
            });
            // The results button leads to another wave, as the next step's BattleForm shows.
            popups.Then<FreePlayResultsForm>(results => FormDriver.Click(results, new Rectangle(289, 500, 412, 94)));
            // That second wave is lost at once.
            popups.Then<BattleForm>(battle => FormDriver.Call(battle, "ShowBattleDefeatPopup"));
            // The defeat popup's right button retries: the new battle starts at hull 100 with 3
            // lives.
            popups.Then<FreePlayDefeatForm>(defeat => FormDriver.Click(defeat, new Rectangle(756, 500, 412, 94)));
            popups.Then<BattleForm>(battle =>
            {
                seen.Add("retry " + battle.EndingPlayerHull + " " + battle.EndingPlayerLives);
                FormDriver.Call(battle, "ShowBattleDefeatPopup");
            });
            // This time the left button leaves free play for the battle menu, which the final
            // assertions check is visible.
            popups.Then<FreePlayDefeatForm>(defeat => FormDriver.Click(defeat, new Rectangle(289, 500, 412, 94)));
            FormDriver.Click(menu, FreePlayButton);
            popups.AssertAllAnswered();
        }

        Assert.Equal(new[] { "wave True", "retry 100 3" }, seen);
        Assert.True(menu.Visible);
    }

    /// <summary>
    /// Free play is only offered once it is unlocked; its button's place is then not a button.
    /// </summary>
    [Fact]
    public void FreePlayIsNotOfferedWhileLocked()
    {
        CampaignProgress.LoadSavedProgress(8, false);
        BattleMenuForm menu = OpenBattleMenu();

        // Only the top 30 px of where FREE PLAY would be are clicked; nothing opens and the menu
        // stays.
        FormDriver.Click(menu, new Rectangle(302, 131, 265, 30));

        Assert.True(menu.Visible);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is FreePlayIntroForm);
    }

    [Fact]
    public void TheBattleMapPausesTheBattleUntilReturnToBattle()
    {
        BattleForm battle = StartBattle("Port Royal", 1, 100f, 3);

        // The point 316, 19 on the HUD opens the battle map, which pauses the battle.
        ClickHud(battle, 316, 19);

        Assert.True(FormDriver.Get<bool>(battle, "battlePaused"));
        Assert.Contains(Application.OpenForms.Cast<Form>(), form => form is MapForm && form.Visible);
        MapMessageForm message = Open<MapMessageForm>();
        // The map's message button, then a click on the map overlay, lead back to the battle,
        // unpaused.
        FormDriver.Click(message, new Rectangle(517, 500, 385, 94));
        FormDriver.Click(Open<BattleMapOverlayForm>(), 20, 20);

        Assert.False(FormDriver.Get<bool>(battle, "battleMapOpen"));
        Assert.False(FormDriver.Get<bool>(battle, "battlePaused"));
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is MapForm && form.Visible);
    }

    [Fact]
    public void PauseMenuFromTheHudAndEscapeShowsTheBattleWindAndResumes()
    {
        BattleForm battle = StartBattle("Port Royal", 1, 100f, 3);
        BattleWindDirection wind = FormDriver.Get<BattleSession>(battle, "battleSession").WindDirection;
        string? compass = null;

        using (var popups = new Popups())
        {
            popups.Then<PauseMenuForm>(pause =>
            {
                // Read from the pause menu's private field; the compass must show the battle
                // session's wind.
                compass = FormDriver.Get<object>(pause, "windDirection").ToString();
                FormDriver.Click(pause, ResumeButton);
            });
            // The point 484, 19 on the HUD opens the pause menu. The next step is queued after
            // this click and answers the pause menu that Escape opens.
            ClickHud(battle, 484, 19);
            popups.Then<PauseMenuForm>(pause => FormDriver.Key(pause, Keys.Escape));
            FormDriver.Key(battle, Keys.Escape);
            popups.AssertAllAnswered();
        }

        Assert.Equal(wind.ToString(), compass);
        Assert.False(FormDriver.Get<bool>(battle, "battlePaused"));
    }

    [Fact]
    public void PauseMenuSoundTurnsTheSoundOffAndOn()
    {
        BattleForm battle = StartBattle("Port Royal", 1, 100f, 3);
        var states = new List<bool>();

        using (var popups = new Popups())
        {
            popups.Then<PauseMenuForm>(pause => FormDriver.Click(pause, SoundButton));
            popups.Then<BattleSoundForm>(sound =>
            {
                Size size = sound.ClientSize;
                // Clicks are fractions of the sound form's client size: 60.25 % across turns sound
                // off, 38.25 % turns it on, 60.25 % turns it off again, and the bottom-centre
                // point at 80.2 % down returns to the pause menu, which the next step resumes.
                FormDriver.Click(sound, (int)(size.Width * 0.6025f), (int)(size.Height * 0.465f));
                states.Add(SoundManager.SoundEnabled);
                FormDriver.Click(sound, (int)(size.Width * 0.3825f), (int)(size.Height * 0.465f));
                states.Add(SoundManager.SoundEnabled);
                FormDriver.Click(sound, (int)(size.Width * 0.6025f), (int)(size.Height * 0.465f));
                FormDriver.Click(sound, size.Width / 2, (int)(size.Height * 0.802f));
            });
            popups.Then<PauseMenuForm>(pause => FormDriver.Click(pause, ResumeButton));
            FormDriver.Key(battle, Keys.Escape);
            popups.AssertAllAnswered();
        }

        Assert.Equal(new[] { false, true }, states);
        // The last click left sound off.
        Assert.False(SoundManager.SoundEnabled);
    }

    /// <summary>
    /// In a battle the battle menu runs (a modal form), after the pause menu: the ship's menu opened
    /// by a right-click on the hull stays open while the message loop runs, and its Drop Anchor
    /// holds the ship against Follow Mouse.
    /// </summary>
    [Fact]
    public void AfterThePauseMenuTheShipMenuStaysOpenAndItsDropAnchorHoldsTheShip()
    {
        SaveGameManager.SaveCampaign("Port Royal", 1, 100f, 3);
        BattleMenuForm menu = OpenBattleMenu();
        bool menuOpen = false;
        var positions = new List<PointF>();

        // 20 s instead of the default 8, because this flow waits on a click that may be slow to
        // arrive.
        using (var popups = new Popups(20000))
        {
            popups.Then<BattleStartForm>(card => FormDriver.Click(card, PopupButton));
            popups.Then<BattleForm>(battle =>
            {
                // Escape opens the pause menu. The third step resumes it, answered by the timer
                // while this step is still running; that works because busy is cleared before each
                // action.
                FormDriver.Key(battle, Keys.Escape);
                var overlay = FormDriver.Get<BattleShipOverlayForm>(battle, "battleShipOverlayForm");
                var ship = FormDriver.Get<BattleShip>(battle, "playerShip");
                var shipMenu = FormDriver.Get<ContextMenuStrip>(overlay, "shipMenu");
                FormDriver.Get<ToolStripMenuItem>(overlay, "followMouseItem").PerformClick();

                // The ship's window is shown again after the pause; the battle's timers keep Mono's
                // queue busy, so the click may take a while to arrive.
                FormDriver.Pump(300);
                // A real click at the ship's screen position. Then up to 40 × 50 ms = 2 s for the
                // menu to show, and 500 ms more in which it must stay open.
                FormDriver.ScreenClick(Point.Round(ship.Position), 3);
                for (int i = 0; i < 40 && !shipMenu.Visible; i++)
                {
                    FormDriver.Pump(50);
                }
                FormDriver.Pump(500);
                menuOpen = shipMenu.Visible;
                FormDriver.Get<ToolStripMenuItem>(overlay, "anchorItem").PerformClick();
                // With Follow Mouse on, the cursor at (100, 100) would pull the ship unless the
                // anchor holds it, so positions read 400 ms apart must match.
                Cursor.Position = new Point(100, 100);
                positions.Add(ship.Position);
                FormDriver.Pump(400);
                positions.Add(ship.Position);
                battle.Close();
            });
            popups.Then<PauseMenuForm>(pause => FormDriver.Click(pause, ResumeButton));
            FormDriver.Click(menu, ContinueButton);
            popups.AssertAllAnswered();
        }

        Assert.True(menuOpen);
        Assert.Equal(positions[0], positions[1]);
    }

    /// <summary>
    /// YES to "save your battle?" is what CONTINUE finds after a restart (Load stands for it).
    /// </summary>
    [Fact]
    public void QuittingACampaignBattleAndSavingItLetsContinueFindItAfterARestart()
    {
        SaveGameManager.StartNewCampaign();
        CampaignProgress.CompleteBattle("Port Royal", 1);
        BattleForm battle = StartBattle("Port Royal", 2, 100f, 3);
        // Hull 100 − 25 = 75, the value the save must hold.
        FormDriver.Call(battle, "DamagePlayer", 25f);

        using (var popups = new Popups())
        {
            // YES to quitting, then YES to saving; the point 568, 69 on the HUD asks to quit.
            popups.Then<QuitConfirmationForm>(quit => FormDriver.Click(quit, PopupRightButton));
            popups.Then<QuitConfirmationForm>(save => FormDriver.Click(save, PopupRightButton));
            ClickHud(battle, 568, 69);
            popups.AssertAllAnswered();
        }

        Assert.True(battle.IsDisposed);
        // Clearing progress and then loading imitates a restart. The loaded save gives Port Royal
        // 2, hull 75, 3 lives and 1 completed battle.
        CampaignProgress.Reset();
        SaveGameManager.Load();
        Assert.True(SaveGameManager.TryGetSavedCampaignBattle(out string island, out int number, out float hull, out int lives));
        Assert.Equal(("Port Royal", 2, 75f, 3, 1), (island, number, hull, lives, CampaignProgress.CompletedBattleCount));
    }

    /// <summary>
    /// NO to "save your battle?" rolls back the progress made since the last save; NO to the
    /// first question resumes the battle. The pause menu's Quit Battle asks the same.
    /// </summary>
    [Fact]
    public void DecliningToSaveRollsProgressBackAndDecliningToQuitResumes()
    {
        SaveGameManager.StartNewCampaign();
        BattleForm battle = StartBattle("Port Royal", 1, 100f, 3);

        using (var popups = new Popups())
        {
            // NO to quitting keeps the battle open and unpaused.
            popups.Then<QuitConfirmationForm>(quit => FormDriver.Click(quit, PopupLeftButton));
            ClickHud(battle, 568, 69);
            popups.AssertAllAnswered();
        }

        Assert.False(battle.IsDisposed);
        Assert.False(FormDriver.Get<bool>(battle, "battlePaused"));

        // Progress made after the new campaign's save, which NO to saving must undo.
        CampaignProgress.CompleteBattle("Port Royal", 1);
        using (var popups = new Popups())
        {
            popups.Then<PauseMenuForm>(pause => FormDriver.Click(pause, QuitBattleButton));
            popups.Then<QuitConfirmationForm>(quit => FormDriver.Click(quit, PopupRightButton));
            popups.Then<QuitConfirmationForm>(save => FormDriver.Click(save, PopupLeftButton));
            FormDriver.Key(battle, Keys.Escape);
            popups.AssertAllAnswered();
        }

        Assert.True(battle.IsDisposed);
        // Back to 0 completed and no saved battle.
        Assert.Equal(0, CampaignProgress.CompletedBattleCount);
        Assert.False(SaveGameManager.HasSavedCampaignBattle);
    }

    [Fact]
    public void WinningShowsTheVictoryMapAndTheNextBattleStartsAfterItsCard()
    {
        SaveGameManager.StartNewCampaign();
        BattleMenuForm menu = OpenBattleMenu();
        // Skips the intro, so the first popup is the start card.
        FormDriver.Set(menu, "battleIntroShownThisSession", true);
        var seen = new List<string>();

        using (var popups = new Popups())
        {
            popups.Then<BattleStartForm>(card => FormDriver.Click(card, PopupButton));
            popups.Then<BattleForm>(battle => FormDriver.Call(battle, "CompleteCurrentEncounter"));
            popups.Then<MapMessageForm>(message =>
            {
                // The victory message offers 'Next Battle' with one battle counted complete, and
                // its button leads to the card for Port Royal 2.
                seen.Add(FormDriver.Get<string>(message, "buttonText") + " " + CampaignProgress.CompletedBattleCount);
                FormDriver.Click(message, new Rectangle(517, 500, 385, 94));
            });
            popups.Then<BattleStartForm>(card =>
            {
                seen.Add(FormDriver.Get<string>(card, "islandName") + " " + FormDriver.Get<int>(card, "islandBattleNumber"));
                FormDriver.Click(card, PopupButton);
            });
            popups.Then<BattleForm>(battle =>
            {
                seen.Add(FormDriver.Get<string>(battle, "islandName") + " " + FormDriver.Get<int>(battle, "battleNumber"));
                battle.Close();
            });
            FormDriver.Click(menu, NewBattleButton);
            popups.AssertAllAnswered();
        }

        Assert.Equal(new[] { "Next Battle 1", "Port Royal 2", "Port Royal 2" }, seen);
    }

    /// <summary>
    /// Del Fuego 3 ends the campaign: back to the menu, free play unlocked and kept in the save.
    /// </summary>
    [Fact]
    public void WinningDelFuegoThreeFinishesTheCampaignAndUnlocksFreePlay()
    {
        // Eight battles completed and free play locked, so CONTINUE is at its locked place.
        CampaignProgress.LoadSavedProgress(8, false);
        SaveGameManager.SaveCampaign("Del Fuego", 3, 100f, 3);
        BattleMenuForm menu = OpenBattleMenu();

        using (var popups = new Popups())
        {
            popups.Then<BattleStartForm>(card => FormDriver.Click(card, PopupButton));
            popups.Then<BattleForm>(battle => FormDriver.Call(battle, "CompleteCurrentEncounter"));
            popups.Then<MapMessageForm>(message => FormDriver.Click(message, new Rectangle(517, 500, 385, 94)));
            FormDriver.Click(menu, LockedContinueButton);
            popups.AssertAllAnswered();
        }

        Assert.True(menu.Visible);
        Assert.True(CampaignProgress.FreePlayUnlocked);
        CampaignProgress.LoadSavedProgress(0, false);
        SaveGameManager.Load();
        // After the imitated restart: nine completed, free play unlocked and no saved battle left.
        Assert.Equal((9, true, false), (CampaignProgress.CompletedBattleCount, CampaignProgress.FreePlayUnlocked, SaveGameManager.HasSavedCampaignBattle));
    }

    /// <summary>
    /// F8 (the ship overlay's test-damage request, called here) sinks the last sixth of the hull;
    /// when the sinking ends (raised by the overlay after 2.2 s of animation, called here too), the
    /// spare life respawns the ship with a full hull.
    /// </summary>
    [Fact]
    public void SinkingWithASpareLifeRespawnsTheShip()
    {
        // Hull 16.6 with one spare life.
        BattleForm battle = StartBattle("Port Royal", 1, 16.6f, 1);

        // A sixth of 100 is 16.67, more than the 16.6 left, so the hull reaches 0.
        FormDriver.Call(battle, "OnTestPlayerDamageRequested");
        Assert.Equal(0f, battle.EndingPlayerHull);
        FormDriver.Call(battle, "OnPlayerSinkingFinished");

        // The spare life is used: the hull is back to 100, lives go from 1 to 0, and the battle
        // goes on.
        Assert.Equal((100f, 0), (battle.EndingPlayerHull, battle.EndingPlayerLives));
        Assert.False(battle.IsDisposed);
    }

    [Fact]
    public void LosingTheLastLifeStartsANewCampaignAndOffersTryAgainOrBack()
    {
        SaveGameManager.StartNewCampaign();
        CampaignProgress.CompleteBattle("Port Royal", 2);
        // No spare lives, so one damage request sinks the ship for good.
        SaveGameManager.SaveCampaign("Port Royal", 3, 16.6f, 0);
        BattleMenuForm menu = OpenBattleMenu();
        var seen = new List<string>();

        using (var popups = new Popups())
        {
            popups.Then<BattleStartForm>(card => FormDriver.Click(card, PopupButton));
            popups.Then<BattleForm>(battle =>
            {
                FormDriver.Call(battle, "OnTestPlayerDamageRequested");
                FormDriver.Call(battle, "OnPlayerSinkingFinished");
            });
            popups.Then<BattleDefeatForm>(defeat =>
            {
                // At the defeat popup, the campaign is already new: 0 completed and no saved
                // battle.
                seen.Add("defeat " + CampaignProgress.CompletedBattleCount + " " + SaveGameManager.HasSavedCampaignBattle);
                // The right button tries again from Port Royal 1 with 3 lives. After a second
                // defeat, the left button goes back to the desktop overlay.
                FormDriver.Click(defeat, PopupRightButton);
            });
            popups.Then<BattleForm>(battle =>
            {
                seen.Add(FormDriver.Get<string>(battle, "islandName") + " " + FormDriver.Get<int>(battle, "battleNumber") + " " + battle.EndingPlayerLives);
                FormDriver.Call(battle, "ShowBattleDefeatPopup");
            });
            popups.Then<BattleDefeatForm>(defeat => FormDriver.Click(defeat, PopupLeftButton));
            FormDriver.Click(menu, ContinueButton);
            popups.AssertAllAnswered();
        }

        Assert.Equal(new[] { "defeat 0 False", "Port Royal 1 3" }, seen);
        Assert.False(menu.Visible);
        Assert.True(Open<DesktopOverlayForm>().Visible);
    }

    /// <summary>
    /// What the set-up and the last campaign save wrote comes back on a restart; progress made
    /// after the last save does not.
    /// </summary>
    [Fact]
    public void ShipGoldAndLastSavedProgressSurviveARestart()
    {
        SaveGameManager.StartNewCampaign();
        OpenBattleMenu();
        string shipName = ShipProfile.ShipName;
        int sail = ShipProfile.SailColorIndex;
        SaveGameManager.AddGold(300);
        int gold = SaveGameManager.TotalGold;
        CampaignProgress.CompleteBattle("Port Royal", 1);
        SaveGameManager.SaveCampaign("Port Royal", 2, 80f, 2);
        CampaignProgress.CompleteBattle("Port Royal", 2);

        // Blanking the profile and progress before Load makes sure the asserted values come from
        // the save.
        ShipProfile.ShipName = "";
        ShipProfile.SailColorIndex = 5;
        CampaignProgress.Reset();
        SaveGameManager.Load();

        // The completed count is 1, because the Port Royal 2 completion made after the save is
        // lost.
        Assert.Equal((shipName, sail, gold, 1), (ShipProfile.ShipName, ShipProfile.SailColorIndex, SaveGameManager.TotalGold, CampaignProgress.CompletedBattleCount));
        Assert.True(SaveGameManager.HasSavedCampaignBattle);
    }

    private static BattleMenuForm OpenBattleMenu()
    {
        var setup = new ShipSetupForm(false);
        setup.Show();
        // The set-up form is confirmed, then the desktop menu's battle button opens the battle
        // menu, the same two steps the tests repeat to reopen it.
        FormDriver.Click(setup, new Rectangle(565, 477, 310, 80));
        FormDriver.Click(Open<DesktopMenuForm>(), new Rectangle(26, 250, 178, 58));
        return Open<BattleMenuForm>();
    }

    /// <summary>
    /// A battle as the battle menu builds it; shown without the modal loop so the test can drive it
    /// (under Mono, Show runs OnShown at once, so the HUD and ship overlays exist on return).
    /// </summary>
    private static BattleForm StartBattle(string island, int number, float hull, int lives)
    {
        var battle = new BattleForm(Screen.PrimaryScreen, island, number, hull, lives, false);
        battle.Show();
        return battle;
    }

    /// <summary>
    /// Clicks the HUD overlay at a point given in the HUD's own scaled coordinates.
    /// </summary>
    private static void ClickHud(BattleForm battle, int x, int y)
    {
        Rectangle hud = FormDriver.Get<BattleHud>(battle, "battleHud").Bounds;
        BattleHudOverlayForm overlay = Open<BattleHudOverlayForm>();
        Point origin = overlay.PointToScreen(Point.Empty);
        // The HUD's bounds are taken as screen coordinates and turned into overlay client
        // coordinates. Example: HUD at (1000, 20), client origin at (982, 2), x 316: the click
        // lands at 1000 + 316 − 982 = 334.
        FormDriver.Click(overlay, hud.X + x - origin.X, hud.Y + y - origin.Y);
    }

    /// <summary>
    /// The most recently opened form of that type that is not disposed; throws if there is none.
    /// </summary>
    private static T Open<T>() where T : Form =>
        Application.OpenForms.OfType<T>().Last(form => !form.IsDisposed);

    /// <summary>
    /// The save path that the NEW BATTLE test reads.
    /// </summary>
    private static string SaveFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopGalleonReborn", "save.txt");

    /// <summary>
    /// Answers the popups a flow opens, in order: each step waits for a new visible form of its
    /// type and acts on it on the next message, so a modal loop the action opens runs outside the
    /// timer. If a step is not reached in time, every modal form is closed so the test ends.
    /// </summary>
    private sealed class Popups : IDisposable
    {
        /// <summary>
        /// The expected forms in order, each with its action; only the step at the head is ever
        /// looked for.
        /// </summary>
        private readonly Queue<(Type Type, Action<Form> Act)> steps = new();
        /// <summary>
        /// Forms already answered and still visible, so two steps of one type do not both act on
        /// the same showing.
        /// </summary>
        private readonly HashSet<Form> answered = new();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, also inside modal loops the test's clicks open,
        /// so steps are answered while those calls wait.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
        /// <summary>
        /// Started at construction, so the timeout covers the whole flow, not each step.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly int timeout;
        /// <summary>
        /// Set while an action is queued but not yet started, so a later tick cannot take the next
        /// step first.
        /// </summary>
        private bool busy;

        public Popups(int timeoutMilliseconds = 8000)
        {
            timeout = timeoutMilliseconds;
            timer.Tick += OnTick;
            timer.Start();
        }

        public void Then<T>(Action<T> act) where T : Form =>
            steps.Enqueue((typeof(T), form => act((T)form)));

        /// <summary>
        /// The failure message names the first form type that never came.
        /// </summary>
        public void AssertAllAnswered() =>
            Assert.True(steps.Count == 0, steps.Count + " popup(s) never came, first " + steps.FirstOrDefault().Type?.Name);

        /// <summary>
        /// Stops the ticks; steps still queued are left for AssertAllAnswered, which is called
        /// before this.
        /// </summary>
        public void Dispose() => timer.Dispose();

        private void OnTick(object? sender, EventArgs e)
        {
            if (busy || steps.Count == 0)
            {
                return;
            }

            if (clock.ElapsedMilliseconds > timeout)
            {
                // Closing every modal form lets the waiting click return, so the test reaches
                // AssertAllAnswered and fails instead of hanging.
                foreach (Form modal in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    modal.Close();
                }

                return;
            }

            // A form hidden since it was answered counts as new when it shows again.
            answered.RemoveWhere(f => !f.Visible);
            (Type type, Action<Form> act) = steps.Peek();
            // Exact type match, visible, not disposed and not yet answered; the last such form is
            // the newest.
            Form? form = Application.OpenForms.Cast<Form>()
                .LastOrDefault(f => f.GetType() == type && f.Visible && !f.IsDisposed && !answered.Contains(f));

            if (form is null)
            {
                return;
            }

            steps.Dequeue();
            answered.Add(form);
            busy = true;
            // Runs on a later message, so the tick returns first. busy is cleared before the
            // action, so later ticks can answer forms the action opens, even inside a new modal
            // loop.
            form.BeginInvoke(new Action(() =>
            {
                busy = false;
                act(form);
            }));
        }
    }
}
