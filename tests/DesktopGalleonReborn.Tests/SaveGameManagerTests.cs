/*
 * Round-trips campaign progress, gold, the ship profile and the saved mid-campaign battle through
 * SaveGameManager. Calling Load after resetting the static in-memory values stands in for a fresh
 * start. Each test saves first, then changes or clears state, then checks what Load or a restore
 * brings back.
 */
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn.Tests;

public class SaveGameManagerTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so TestSaveFolder.Use runs before each one.
    /// </summary>
    public SaveGameManagerTests()
    {
        TestSaveFolder.Use();
    }

    /// <summary>
    /// Loading again stands for a restart: every value comes back from the file.
    /// </summary>
    [Fact]
    public void WhatIsSavedIsWhatLoadGivesBackAfterARestart()
    {
        SaveGameManager.StartNewCampaign();
        int goldBefore = SaveGameManager.TotalGold;
        SaveGameManager.AddGold(300);
        // A name with spaces and an equals sign must come back unchanged.
        ShipProfile.ShipName = "Sea = Dog";
        ShipProfile.SailColorIndex = 3;
        SaveGameManager.SaveShipProfile();
        CampaignProgress.CompleteBattle("Port Royal", 2);
        SaveGameManager.SaveCampaign("Tortuga", 1, 62.5f, 2);

        ShipProfile.ShipName = "";
        ShipProfile.SailColorIndex = 0;
        CampaignProgress.Reset();
        SaveGameManager.Load();

        Assert.Equal(goldBefore + 300, SaveGameManager.TotalGold);
        Assert.Equal("Sea = Dog", ShipProfile.ShipName);
        Assert.Equal(3, ShipProfile.SailColorIndex);
        Assert.Equal(2, CampaignProgress.CompletedBattleCount);
        Assert.True(SaveGameManager.TryGetSavedCampaignBattle(out string island, out int battle, out float hull, out int lives));
        Assert.Equal(("Tortuga", 1, 62.5f, 2), (island, battle, hull, lives));
    }

    [Fact]
    public void NewCampaignStartsAtZeroWithNoSavedBattleAndKeepsTheGold()
    {
        // Gold is added before StartNewCampaign and must survive it, while the saved battle and
        // the completed count are cleared.
        SaveGameManager.AddGold(300);
        int gold = SaveGameManager.TotalGold;
        SaveGameManager.SaveCampaign("Del Fuego", 2, 40f, 1);

        SaveGameManager.StartNewCampaign();
        SaveGameManager.Load();

        Assert.Equal(0, CampaignProgress.CompletedBattleCount);
        Assert.False(SaveGameManager.HasSavedCampaignBattle);
        Assert.False(SaveGameManager.TryGetSavedCampaignBattle(out _, out _, out _, out _));
        Assert.Equal(gold, SaveGameManager.TotalGold);
    }

    [Fact]
    public void DecliningToSaveRollsProgressBackToTheLastSave()
    {
        SaveGameManager.StartNewCampaign();
        CampaignProgress.CompleteBattle("Port Royal", 1);
        // The snapshot taken here holds one completed battle, so the restore below brings the
        // count back from two to one.
        SaveGameManager.SaveCampaign("Port Royal", 2, 100f, 3);

        CampaignProgress.CompleteBattle("Port Royal", 2);
        SaveGameManager.RestoreSavedCampaignProgress();

        Assert.Equal(1, CampaignProgress.CompletedBattleCount);
    }

    [Fact]
    public void CompletingTheCampaignKeepsItsProgressAndDropsTheSavedBattle()
    {
        SaveGameManager.StartNewCampaign();
        SaveGameManager.SaveCampaign("Del Fuego", 3, 80f, 3);
        CampaignProgress.CompleteBattle("Del Fuego", 3);

        SaveGameManager.CommitCampaignCompletion();
        CampaignProgress.Reset();
        SaveGameManager.Load();

        // Only Del Fuego battle 3 was recorded in this test, yet the committed completion loads as
        // nine battles with free play unlocked.
        Assert.Equal(9, CampaignProgress.CompletedBattleCount);
        Assert.True(CampaignProgress.FreePlayUnlocked);
        Assert.False(SaveGameManager.HasSavedCampaignBattle);
    }
}
