/*
 * Drives the game's desktop forms through their real input handlers and checks the results.
 * FormDriver sends clicks, keys and drags, pumps the message loop, and reads or writes private
 * fields by name; xdotool handles the tests that start the game as its own mono process. Every
 * test begins from the same static state set in the constructor, and Dispose closes the forms it
 * leaves behind. Most tests go through StartShip, which selects gameplay before it shows the ship,
 * as the set-up's DONE does. Panel, Slot and ShipMenu reach the panel, its slots and the ship's
 * right-click menu the same way each time.
 */
using System.Diagnostics;
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using DesktopGalleonReborn.Game.Combat;

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// The splash, ship set-up and desktop jobs, driven through the forms as the program joins them.
/// </summary>
public class DesktopJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor resets the shared static
    /// state before every test. The campaign is restored with 9, the state in which the island
    /// treasure tests below find the island unlocked. They compare it with 2 and 3.
    /// </summary>
    public DesktopJobTests()
    {
        TestSaveFolder.Use();
        GameplayInputGuard.EndTextEntry();
        DesktopInteractionState.SelectGame();
        SoundManager.SetSoundEnabled(true);
        CampaignProgress.RestoreSavedCampaignState(9);
        ShipProfile.ShipName = "Sea Dog";
    }

    public void Dispose()
    {
        // Closes every form the test opened, so the next test's OpenForms lookups find only forms
        // of its own.
        FormDriver.DisposeAll();
    }

    [Fact]
    public void FirstShipSetupSavesTheProfileAndPutsTheShipOnTheDesktop()
    {
        // A first start: no save file yet, so no battle is won and nothing is unlocked.
        SaveGameManager.Load();
        // Only the loaded save sets these values, so the assertion shows that the constructor's
        // campaign state of 9 was replaced by a fresh start.
        Assert.Equal((0, false, false), (CampaignProgress.CompletedBattleCount, CampaignProgress.FreePlayUnlocked, CampaignProgress.PortRoyalTreasureUnlocked));
        ShipProfile.ShipName = "";
        var setup = new ShipSetupForm(false);
        setup.Show();

        // The ship name was blanked just before, so a non-blank name here must have been filled in
        // by the set-up form itself.
        Assert.False(string.IsNullOrWhiteSpace(ShipProfile.ShipName));

        // The assertion after this click shows that it takes the game out of the selected state,
        // which is what lets the typed keys reach the form.
        FormDriver.Click(setup, new Rectangle(505, 342, 405, 54));
        Assert.False(DesktopInteractionState.GameSelected);
        // Forty backspaces more than empty any name the form can hold, since stored names are cut
        // to 18 characters.
        for (int i = 0; i < 40; i++)
        {
            FormDriver.Key(setup, Keys.Back);
        }
        FormDriver.Type(setup, "The Flying Dutchman Returns");
        FormDriver.Key(setup, Keys.Enter);
        // The 27-character text is cut to its first 18 characters, "The Flying Dutchma".
        Assert.Equal("The Flying Dutchma", ShipProfile.ShipName);

        // This is the click that finishes set-up, as the next asserts show: the set-up form hides,
        // a DesktopOverlayForm opens and the game is selected.
        FormDriver.Click(setup, new Rectangle(565, 477, 310, 80));

        Assert.False(setup.Visible);
        Assert.Contains(Application.OpenForms.Cast<Form>(), form => form is DesktopOverlayForm);
        Assert.True(DesktopInteractionState.GameSelected);

        // The name is blanked before loading, so the assertion can only pass if the name was
        // really written to the save file.
        ShipProfile.ShipName = "";
        SaveGameManager.Load();
        Assert.Equal("The Flying Dutchma", ShipProfile.ShipName);
        Assert.Equal((0, false), (CampaignProgress.CompletedBattleCount, CampaignProgress.FreePlayUnlocked));
    }

    [Fact]
    public void LaunchShowsTheSplashAndASecondCopyExitsAtOnce()
    {
        using Process first = StartGame();

        try
        {
            WaitForWindow();

            using Process second = StartGame();
            // The first copy is still running, so the second must exit within 5 seconds on its own
            // while the first keeps going.
            Assert.True(second.WaitForExit(5000));
            Assert.False(first.HasExited);
        }
        finally
        {
            // The game is killed even when an assertion fails, so later tests do not find its
            // window.
            Stop(first);
        }
    }

    [Fact]
    public void TheSplashCloseButtonEndsTheProgram()
    {
        using Process game = StartGame();

        try
        {
            // The click uses coordinates relative to the splash window found by WaitForWindow, so
            // it does not depend on where the window was placed.
            Xdotool("mousemove --window " + WaitForWindow() + " 855 338 click 1");
            Assert.True(game.WaitForExit(5000));
        }
        finally
        {
            Stop(game);
        }
    }

    [Fact]
    public void StartOnlyAnswersOnceTheSplashHasShownItsButton()
    {
        var splash = new SplashForm();
        splash.Show();
        Point start = new(513, 723);

        // This click lands before the start button's timer has ticked, so it must open no set-up
        // form.
        FormDriver.Click(splash, start.X, start.Y);
        Assert.Empty(Application.OpenForms.OfType<ShipSetupForm>());

        var startButtonTimer = FormDriver.Get<System.Windows.Forms.Timer>(splash, "startButtonTimer");
        Assert.Equal(5000, startButtonTimer.Interval);
        // OnTick is called by reflection, so the test does not wait the 5000 ms interval it has
        // just checked.
        FormDriver.Call(startButtonTimer, "OnTick", EventArgs.Empty);
        FormDriver.Click(splash, start.X, start.Y);

        Assert.False(splash.Visible);
        Assert.Single(Application.OpenForms.OfType<ShipSetupForm>());
    }

    [Fact]
    public void MyShipSavesTheNewColourAndNameOverTheRunningGame()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "MyShipRect"));
        ShipSetupForm setup = Application.OpenForms.OfType<ShipSetupForm>().Single();
        // The assertions below show that this click sets sail colour index 4.
        FormDriver.Click(setup, new Rectangle(530, 255, 56, 44));
        FormDriver.Click(setup, new Rectangle(505, 342, 405, 54));
        // There are no backspaces here, so the "!" is appended to the "Sea Dog" set in the
        // constructor.
        FormDriver.Type(setup, "!");
        FormDriver.Click(setup, new Rectangle(565, 477, 310, 80));

        Assert.True(setup.IsDisposed);
        Assert.True(ship.Visible);
        // Both values are reset before loading, so the asserts prove that DONE saved the new name
        // and colour over the running game.
        ShipProfile.ShipName = "";
        ShipProfile.SailColorIndex = 0;
        SaveGameManager.Load();
        Assert.Equal("Sea Dog!", ShipProfile.ShipName);
        Assert.Equal(4, ShipProfile.SailColorIndex);
    }

    [Fact]
    public void ArrowKeysSailTheShip()
    {
        DesktopOverlayForm ship = StartShip();
        float startY = FormDriver.Get<float>(ship, "y");

        FormDriver.HoldKey("Up", 400);

        // Up lowers y, since screen y grows downward. The ship must climb more than 20 pixels in
        // 400 ms.
        Assert.True(FormDriver.Get<float>(ship, "y") < startY - 20);
    }

    [Fact]
    public void FollowMouseChasesThePointer()
    {
        DesktopOverlayForm ship = StartShip();
        ShipMenu(ship, "Follow Mouse");
        // Thrust fades with the whole heading error, so a pointer astern pushes far less than one
        // ahead.
        float FirstPush(int pointerY)
        {
            // Each push starts from the same state, with the ship still at 960,540 and heading 0,
            // so only the pointer's side differs between the two calls.
            FormDriver.Set(ship, "x", 960f);
            FormDriver.Set(ship, "y", 540f);
            FormDriver.Set(ship, "heading", 0f);
            FormDriver.Set(ship, "velocityX", 0f);
            FormDriver.Set(ship, "velocityY", 0f);
            Cursor.Position = new Point(960, pointerY);
            // A single GameLoop call measures the thrust of the first frame alone, before any
            // turning.
            FormDriver.Call(ship, "GameLoop", null, EventArgs.Empty);
            return Distance(new PointF(FormDriver.Get<float>(ship, "velocityX"), FormDriver.Get<float>(ship, "velocityY")), PointF.Empty);
        }
        // Both pointers are 500 pixels from the ship, one below and one above. The pointer below
        // must give less than half the speed, so the comparison isolates the heading error.
        Assert.True(FirstPush(1040) < FirstPush(40) / 2);

        PointF before = ShipPosition(ship);
        Cursor.Position = new Point(200, 200);

        FormDriver.Pump(600);

        // In 600 ms the ship must get more than 30 pixels closer to the pointer at 200,200.
        Assert.True(Distance(ShipPosition(ship), new PointF(200, 200)) < Distance(before, new PointF(200, 200)) - 30);
    }

    [Fact]
    public void AutoShipRoamsByItself()
    {
        DesktopOverlayForm ship = StartShip();
        PointF before = ShipPosition(ship);

        ShipMenu(ship, "Auto Ship");

        // The ship may first have to turn toward its random target.
        for (int i = 0; i < 40 && Distance(ShipPosition(ship), before) <= 20; i++)
        {
            FormDriver.Pump(100);
        }

        Assert.True(Distance(ShipPosition(ship), before) > 20);
    }

    /// <summary>
    /// The menu is opened on the sailing ship and the message loop runs while its window moves.
    /// </summary>
    [Fact]
    public void TheShipMenuStaysOpenWhileTheShipSailsAndUseKeyboardLeavesAutoShip()
    {
        DesktopOverlayForm ship = StartShip();
        ShipMenu(ship, "Auto Ship");
        var menu = FormDriver.Get<ContextMenuStrip>(ship, "shipContextMenu");
        PointF before = ShipPosition(ship);

        // The menu is left open and items are not cleared, unlike ShipMenu, so its visibility can
        // be checked after the ship has moved.
        FormDriver.Click(ship, ship.Width / 2, ship.Height / 2, MouseButtons.Right);
        for (int i = 0; i < 40 && Distance(ShipPosition(ship), before) <= 20; i++)
        {
            FormDriver.Pump(100);
        }
        FormDriver.Pump(300);

        Assert.True(Distance(ShipPosition(ship), before) > 20);
        Assert.True(menu.Visible);
        // The item is clicked while the menu is still open, and it must switch Auto Ship off.
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Use Keyboard").PerformClick();
        Assert.False(FormDriver.Get<bool>(ship, "autoShipEnabled"));
    }

    [Fact]
    public void TheShipIsDraggedAndThrownTheWayItWasMoved()
    {
        DesktopOverlayForm ship = StartShip();
        // Deselecting first means the assertion shows that the drag itself selects the game again.
        DesktopInteractionState.SelectDesktop();
        PointF before = ShipPosition(ship);
        Point hull = new(ship.Width / 2, ship.Height / 2);

        // The drag passes through a midpoint 20 pixels left before ending 40 pixels left, which
        // gives the ship a leftward motion to throw with.
        FormDriver.Drag(ship, hull, new Point(hull.X - 20, hull.Y), new Point(hull.X - 40, hull.Y));

        Assert.True(DesktopInteractionState.GameSelected);
        // A precision of 0 compares the values rounded to whole pixels, so the hull follows the
        // pointer exactly 40 pixels left.
        Assert.Equal(before.X - 40, ShipPosition(ship).X, 0);
        Assert.True(FormDriver.Get<float>(ship, "velocityX") < -5);
    }

    [Fact]
    public void DropAnchorStopsTheShipAndAnArrowKeyLiftsIt()
    {
        DesktopOverlayForm ship = StartShip();
        // The ship gets moving first, so the anchor has some speed to stop.
        FormDriver.HoldKey("Up", 200);

        ShipMenu(ship, "Drop Anchor");
        // Waiting 1500 ms lets the ship come to rest. The position is then taken and checked again
        // 100 ms later to show that it stays put.
        FormDriver.Pump(1500);
        PointF anchored = ShipPosition(ship);
        FormDriver.Pump(100);

        Assert.Equal("Lift Anchor", FormDriver.Get<ToolStripMenuItem>(ship, "dropAnchorItem").Text);
        Assert.Equal(anchored, ShipPosition(ship));
        // An arrow key alone must lift the anchor: the menu text goes back and the ship moves off.
        FormDriver.HoldKey("Up", 300);
        Assert.Equal("Drop Anchor", FormDriver.Get<ToolStripMenuItem>(ship, "dropAnchorItem").Text);
        Assert.NotEqual(anchored, ShipPosition(ship));
    }

    [Fact]
    public void SpaceFiresOneVolleyOfFourBallsThatSplash()
    {
        DesktopOverlayForm ship = StartShip();
        var balls = FormDriver.Get<System.Collections.IList>(ship, "activeCannonballs");

        // One 100 ms press gives exactly four balls.
        FormDriver.HoldKey("space", 100);
        Assert.Equal(4, balls.Count);
        object firstBall = balls[0]!;
        FormDriver.HoldKey("space", 100);
        // A second press while the volley is in flight leaves the same ball at the head of the
        // list.
        Assert.Same(firstBall, balls[0]);

        // After 3 seconds every ball is gone, and a miss effect is left behind for the balls that
        // landed.
        FormDriver.Pump(3000);
        Assert.Empty(balls);
        Assert.NotEmpty(FormDriver.Get<System.Collections.IList>(ship, "activeMissEffects"));

        // With no arrow held, the broadside goes to the side that faces screen-right.
        FormDriver.Set(ship, "heading", 135f);
        FormDriver.HoldKey("space", 100);
        Assert.Equal(4, balls.Count);
        // At heading 135 every ball of the broadside must move toward positive x.
        Assert.All(balls.Cast<Cannonball>(), ball => Assert.True(ball.VelocityX > 0));
    }

    [Fact]
    public void AnotherApplicationDeselectsTheShipAndAClickOnTheHullSelectsItAgain()
    {
        DesktopOverlayForm ship = StartShip();
        // The guard is started here because StartShip does not start it, and it is what notices
        // the other window taking focus.
        GameplayInputGuard.Start();
        using Process other = Process.Start("xmessage", "-geometry +10+10 other")!;

        try
        {
            // Waits 1500 ms for the xmessage window to take focus and the guard to deselect the
            // game.
            FormDriver.Pump(1500);
            Assert.False(DesktopInteractionState.GameSelected);
            PointF before = ShipPosition(ship);
            FormDriver.HoldKey("Up", 300);
            FormDriver.HoldKey("space", 100);
            // While the game is deselected, arrow and space keys must neither move the ship nor
            // fire.
            Assert.Equal(before, ShipPosition(ship));
            Assert.Empty(FormDriver.Get<System.Collections.IList>(ship, "activeCannonballs"));

            FormDriver.Click(ship, ship.Width / 2, ship.Height / 2);
            Assert.True(DesktopInteractionState.GameSelected);
        }
        finally
        {
            // The guard is stopped and the helper window is killed even if an assert fails, so
            // neither reaches later tests.
            GameplayInputGuard.Stop();
            other.Kill();
        }
    }

    [Fact]
    public void ThePanelHidesShowsAgainFromTheShipMenuAndIsDragged()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "HideMenuRect"));
        Assert.False(panel.Visible);
        ShipMenu(ship, "Show Menu");
        Assert.True(panel.Visible);

        Point before = panel.Location;
        // The press at 5,5 and the release at -95,-45 move the panel by exactly -100,-50.
        FormDriver.Drag(panel, new Point(5, 5), new Point(-95, -45));
        Assert.Equal(new Point(before.X - 100, before.Y - 50), panel.Location);
    }

    [Fact]
    public void TheSoundButtonTurnsSoundOffAndOn()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "SoundRect"));
        Assert.False(SoundManager.SoundEnabled);
        FormDriver.HoldKey("Up", 200);
        // With sound off, sailing must not start the sailing sound. With sound on again, the same
        // key must start it.
        Assert.False(FormDriver.Get<bool>(ship, "sailingSoundActive"));

        FormDriver.Click(panel, FormDriver.Area(panel, "SoundRect"));
        Assert.True(SoundManager.SoundEnabled);
        FormDriver.HoldKey("Up", 200);
        Assert.True(FormDriver.Get<bool>(ship, "sailingSoundActive"));
    }

    [Fact]
    public void PiratesOnlineAndSendToAFriendGoToTheSystemOpener()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galleon-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string log = Path.Combine(folder, "opened.txt");
        string opener = Path.Combine(folder, "xdg-open");
        // The fake opener script appends each argument it receives to the log, one line per open.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> " + log + "\n");
        Process.Start("chmod", "+x " + opener)!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // The fake folder is put first on PATH, so it wins over any real xdg-open on the system.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);

        try
        {
            DesktopOverlayForm ship = StartShip();
            DesktopMenuForm panel = Panel(ship);
            // Two panel slots and the ship menu item each give one address to the opener.
            FormDriver.Click(panel, Slot(panel, 145));
            FormDriver.Click(panel, Slot(panel, 163));
            ShipMenu(ship, "Pirates Online");
            // Waits 1500 ms for the opener processes to finish writing before the log is read.
            FormDriver.Pump(1500);

            string[] opened = File.ReadAllLines(log);
            // Exactly three lines are expected: one mailto address with the game's subject, and
            // two https addresses.
            Assert.Equal(3, opened.Length);
            Assert.Single(opened, uri => uri.StartsWith("mailto:?subject=Desktop%20Galleon%20Reborn&body="));
            Assert.Equal(2, opened.Count(uri => uri.StartsWith("https://")));

            // With no opener at all, Send to a Friend does nothing.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "none"));
            FormDriver.Click(panel, Slot(panel, 145));
        }
        finally
        {
            // PATH is restored whatever happens, because it is process-wide and later tests start
            // other programs.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void HelpOpensItsPagesTurnsThemAndClosesWithDone()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        // A first slot click and then another open the help popup, which must start on the pickup
        // pages.
        FormDriver.Click(panel, Slot(panel, 181));
        FormDriver.Click(panel, Slot(panel, 174));
        HelpPopupForm help = Application.OpenForms.OfType<HelpPopupForm>().Single();
        Assert.True(FormDriver.Get<bool>(help, "showingPickups"));

        FormDriver.Click(help, FormDriver.Area(help, "PickupLeftArrowRect"));
        // One press of the left arrow lands on the last pickup picture, so the index wraps around
        // from the start.
        Assert.Equal(FormDriver.Get<Image[]>(help, "pickupImages").Length - 1, FormDriver.Get<int>(help, "pickupIndex"));
        FormDriver.Click(help, FormDriver.Area(help, "ControlsRect"));
        Assert.False(FormDriver.Get<bool>(help, "showingPickups"));
        FormDriver.Click(help, FormDriver.Area(help, "DoneRect"));

        Assert.True(help.IsDisposed);
        // Closing help must unlock the desktop UI, or the ship would stay blocked.
        Assert.False(ship.IsDesktopUiLocked);

        // Contact Us shows a modal message box; a timer closes it as a click on OK would.
        bool contactShown = false;
        // The message box is modal, so the Click below does not return until it closes. The
        // WinForms timer still ticks inside that modal loop, which lets it find the box and close
        // it.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm");
            contactShown |= box != null;
            box?.Close();
        };
        closer.Start();
        FormDriver.Click(panel, Slot(panel, 192));
        closer.Stop();
        Assert.True(contactShown);
    }

    [Fact]
    public void TreasureSlotsShowTheLockedNoticeOrThePicture()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);
        // The panel was built under state 9, so this state of 3 only affects the slots clicked
        // below.
        CampaignProgress.RestoreSavedCampaignState(3);
        // The slot clicks that follow open the locked notice from one slot and the picture from
        // another, depending on campaign state 3.
        FormDriver.Click(panel, Slot(panel, 199));

        FormDriver.Click(panel, Slot(panel, 174));
        TreasurePopupForm notice = Application.OpenForms.OfType<TreasurePopupForm>().Single();
        FormDriver.Click(notice, FormDriver.Area(notice, "LockedCloseRect"));
        Assert.True(notice.IsDisposed);

        FormDriver.Click(panel, Slot(panel, 156));
        TreasureRewardForm picture = Application.OpenForms.OfType<TreasureRewardForm>().Single();
        FormDriver.Key(picture, Keys.Escape);
        Assert.True(picture.IsDisposed);
        // The UI must be unlocked once both the notice and the picture have closed.
        Assert.False(ship.IsDesktopUiLocked);
    }

    [Fact]
    public void TheTreasureMapGreetsTheCaptainAndExitMapLeavesIt()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "MapRect"));
        MapForm map = Application.OpenForms.OfType<MapForm>().Single();
        MapMessageForm message = Application.OpenForms.OfType<MapMessageForm>().Single();
        // The greeting uses the captain name set in the constructor.
        Assert.StartsWith("Ahoy, Sea Dog!", FormDriver.Get<string>(message, "messageText"));

        FormDriver.Key(message, Keys.Escape);
        Assert.True(message.IsDisposed);
        // The rectangle for this click comes from the panel's own SR method, with the arguments
        // shown.
        FormDriver.Click(panel, (Rectangle)FormDriver.Call(panel, "SR", 90, 232, 150, 42)!);

        Assert.True(map.IsDisposed);
        Assert.False(panel.IsMapOpen());

        ShipMenu(ship, "Treasure Map");
        // The filter skips the earlier, disposed map in case it is still listed.
        map = Application.OpenForms.OfType<MapForm>().Single(form => !form.IsDisposed);
        FormDriver.Key(Application.OpenForms.OfType<MapMessageForm>().Single(), Keys.Escape);
        // The greeting box must be closed first. Escape on the map then has to close the map
        // itself.
        FormDriver.Key(map, Keys.Escape);
        Assert.False(panel.IsMapOpen());

        ShipMenu(ship, "Treasure Map");
        // Opening the map and leaving it from the ship menu must also free the desktop UI.
        ShipMenu(ship, "Exit Map");
        Assert.False(panel.IsMapOpen());
        Assert.False(ship.IsDesktopUiLocked);
    }

    [Fact]
    public void AnchoringInAnUnlockedIslandZoneOnTheMapOffersTheTreasure()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);
        FormDriver.Click(panel, FormDriver.Area(panel, "MapRect"));
        FormDriver.Key(Application.OpenForms.OfType<MapMessageForm>().Single(), Keys.Escape);
        // With the map open and the default campaign state of 9, the spot at 500,300 lies in an
        // unlocked island zone.
        FormDriver.Set(ship, "x", 500f);
        FormDriver.Set(ship, "y", 300f);

        ShipMenu(ship, "Drop Anchor");
        // Waits 1500 ms for the anchored ship to settle so that the treasure popup appears.
        FormDriver.Pump(1500);

        TreasurePopupForm popup = Application.OpenForms.OfType<TreasurePopupForm>().Single();
        FormDriver.Click(popup, FormDriver.Area(popup, "DownloadRect"));
        Assert.True(popup.IsDisposed);
        Assert.Single(Application.OpenForms.OfType<TreasureRewardForm>());
    }

    [Fact]
    public void AboutOpensFromThePanelAndTheShipMenuAndItsArrowClosesIt()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "AboutRect"));
        AboutForm about = Application.OpenForms.OfType<AboutForm>().Single();
        FormDriver.Click(about, FormDriver.Area(about, "ReturnRect"));
        Assert.True(about.IsDisposed);

        ShipMenu(ship, "About");
        about = Application.OpenForms.OfType<AboutForm>().Single();
        FormDriver.Click(about, FormDriver.Area(about, "ReturnRect"));
        Assert.True(about.IsDisposed);
        Assert.False(ship.IsDesktopUiLocked);
    }

    [Fact]
    public void QuitAsksFirstNoReturnsToTheGameYesExits()
    {
        DesktopOverlayForm ship = StartShip();
        DesktopMenuForm panel = Panel(ship);

        FormDriver.Click(panel, FormDriver.Area(panel, "SaveQuitRect"));
        QuitConfirmationForm quit = Application.OpenForms.OfType<QuitConfirmationForm>().Single();
        FormDriver.Click(quit, FormDriver.Area(quit, "NoRect"));
        Assert.True(quit.IsDisposed);
        Assert.False(ship.IsDisposed);

        ShipMenu(ship, "Exit Desktop Galleon");
        quit = Application.OpenForms.OfType<QuitConfirmationForm>().Single();
        FormDriver.Click(quit, FormDriver.Area(quit, "YesRect"));

        // Mono's Application.Exit disposes the forms without FormClosed; in the program the
        // message loop ends with it, so the ship's timer never ticks again.
        FormDriver.Get<System.Windows.Forms.Timer>(ship, "timer").Stop();
        FormDriver.Pump(100);
        Assert.True(ship.IsDisposed);
    }

    [Fact]
    public void HandingTheFocusFromTheSetupToTheShipKeepsTheGameSelected()
    {
        var setup = new ShipSetupForm(false);
        setup.Show();
        // The set-up form is activated and pumped for 300 ms before DONE, so the guard has seen it
        // holding the focus.
        setup.Activate();
        GameplayInputGuard.Start();

        try
        {
            FormDriver.Pump(300);
            FormDriver.Click(setup, new Rectangle(565, 477, 310, 80));
            // Waits 500 ms so that the focus can pass from the closed set-up form to the ship; the
            // game must stay selected throughout.
            FormDriver.Pump(500);

            Assert.True(DesktopInteractionState.GameSelected);
        }
        finally
        {
            GameplayInputGuard.Stop();
        }
    }

    [Fact]
    public void TheShipMenuOpensWhenMonoStillReportsALeftButtonFromAClosedPopup()
    {
        DesktopOverlayForm ship = StartShip();

        // The click reports the left button along with the right one, and the menu must still open
        // and run its item.
        ShipMenu(ship, "Follow Mouse", MouseButtons.Left | MouseButtons.Right);

        Assert.True(FormDriver.Get<bool>(ship, "followMouseEnabled"));
    }

    [Fact]
    public void TheShipBouncesOffTheScreenEdges()
    {
        DesktopOverlayForm ship = StartShip();
        // The ship is put 300 pixels past the right edge and 300 pixels above the top.
        FormDriver.Set(ship, "x", Screen.PrimaryScreen.Bounds.Width + 300f);
        FormDriver.Set(ship, "y", -300f);

        // A single 50 ms pump must be enough to pull the ship back inside and flip both velocity
        // signs.
        FormDriver.Pump(50);

        Assert.True(ShipPosition(ship).X < Screen.PrimaryScreen.Bounds.Width);
        Assert.True(FormDriver.Get<float>(ship, "velocityX") < 0);
        Assert.True(FormDriver.Get<float>(ship, "velocityY") > 0);
    }

    [Fact]
    public void AnchoringOffersNoTreasureWhenTheIslandIsLockedOrTheMapIsClosed()
    {
        DesktopOverlayForm ship = StartShip();
        // Campaign state 2 leaves the island locked, so anchoring there with the map open offers
        // nothing.
        CampaignProgress.RestoreSavedCampaignState(2);
        FormDriver.Set(ship, "x", 500f);
        FormDriver.Set(ship, "y", 300f);
        ShipMenu(ship, "Drop Anchor");
        FormDriver.Pump(1000);
        Assert.Empty(Application.OpenForms.OfType<TreasurePopupForm>());

        // With state 9 the island is unlocked, but the map was never opened, so anchoring again
        // must still offer nothing.
        CampaignProgress.RestoreSavedCampaignState(9);
        ShipMenu(ship, "Lift Anchor");
        // The anchor is lifted and the ship pumped for 300 ms, so the next Drop Anchor starts a
        // new anchoring.
        FormDriver.Pump(300);
        ShipMenu(ship, "Drop Anchor");
        FormDriver.Pump(1000);
        Assert.Empty(Application.OpenForms.OfType<TreasurePopupForm>());
    }

    /// <summary>
    /// As the set-up's DONE starts it: the game selected, then the ship.
    /// </summary>
    private static DesktopOverlayForm StartShip()
    {
        // Gameplay is selected before the ship is created, so the ship starts in the selected
        // state.
        GameplayInputGuard.BeginSelectedGameplay();
        var ship = new DesktopOverlayForm(Screen.PrimaryScreen);
        ship.Show();
        // A 50 ms pump lets the ship run its first ticks before the test reads or changes its
        // fields.
        FormDriver.Pump(50);
        return ship;
    }

    /// <summary>
    /// Returns the panel held in the ship's private menuForm field.
    /// </summary>
    private static DesktopMenuForm Panel(DesktopOverlayForm ship) =>
        FormDriver.Get<DesktopMenuForm>(ship, "menuForm");

    /// <summary>
    /// The slot rectangle comes from the panel's own SR method, using the fixed x of 128, a width
    /// of 118, a height of 18 and the given y.
    /// </summary>
    private static Rectangle Slot(DesktopMenuForm panel, int y) =>
        (Rectangle)FormDriver.Call(panel, "SR", 128, y, 118, 18)!;

    /// <summary>
    /// Right-clicks the hull and picks an item from the ship's menu.
    /// </summary>
    private static void ShipMenu(DesktopOverlayForm ship, string item, MouseButtons buttons = MouseButtons.Right)
    {
        var menu = FormDriver.Get<ContextMenuStrip>(ship, "shipContextMenu");
        // The right-click below fills the menu again, so clearing it first means the item is
        // looked up in the list built by this click.
        menu.Items.Clear();
        FormDriver.Click(ship, ship.Width / 2, ship.Height / 2, buttons);
        ToolStripItem found = menu.Items.Cast<ToolStripItem>().First(i => i.Text == item);
        // The menu is closed before the item runs, so the item's action finds no open menu.
        menu.Close();
        found.PerformClick();
    }

    private static PointF ShipPosition(DesktopOverlayForm ship) =>
        new(FormDriver.Get<float>(ship, "x"), FormDriver.Get<float>(ship, "y"));

    /// <summary>
    /// The straight-line distance between two points; for example, 0,0 and 3,4 are 5 apart.
    /// </summary>
    private static float Distance(PointF a, PointF b) =>
        (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Runs the game's assembly under mono as its own process. The path is quoted so that spaces in
    /// it survive.
    /// </summary>
    private static Process StartGame() =>
        Process.Start(new ProcessStartInfo("mono", "\"" + typeof(SplashForm).Assembly.Location + "\"")
        {
            UseShellExecute = false
        })!;

    /// <summary>
    /// Waits until the started game shows its splash (the only window of its size) and gives back
    /// its X window.
    /// </summary>
    private static string WaitForWindow()
    {
        // Makes up to 100 tries, 100 ms apart, plus the time the xdotool calls take.
        for (int i = 0; i < 100; i++)
        {
            // Keeps only visible windows whose title matches exactly, then picks the one whose
            // geometry reads 1000x865.
            string? splash = Xdotool("search --onlyvisible --name \"^Desktop Galleon Reborn$\"")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(window => Xdotool("getwindowgeometry " + window).Contains("1000x865"));

            if (splash != null)
            {
                // Waits a further 300 ms before the window id is returned and used.
                Thread.Sleep(300);
                return splash;
            }

            Thread.Sleep(100);
        }

        throw new TimeoutException("The game showed no window.");
    }

    /// <summary>
    /// Ends a started game and waits until its windows are gone, so the next test finds only its own.
    /// </summary>
    private static void Stop(Process game)
    {
        if (!game.HasExited)
        {
            game.Kill();
            game.WaitForExit();
        }

        // Polls up to 50 times, 100 ms apart, until no visible window has the game's title,
        // because Xdotool returns an empty string when there is no match.
        for (int i = 0; i < 50 && Xdotool("search --onlyvisible --name \"^Desktop Galleon Reborn$\"").Length > 0; i++)
        {
            Thread.Sleep(100);
        }
    }

    private static string Xdotool(string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo("xdotool", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // All output is read before waiting for exit, so a full output pipe cannot block the child
        // while the test waits. Trim removes the trailing newline.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }
}
