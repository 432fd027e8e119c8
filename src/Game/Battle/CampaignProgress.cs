/*
 * Process-wide static record of the furthest campaign battle completed. Progress is a number from
 * 0 to 9, covering three islands with three battles each. Treasures unlock at 3, 6 and 9, and free
 * play unlocks at 9.
 */
namespace DesktopGalleonReborn.Game.Battle;

public static class CampaignProgress
{
    public static int CompletedBattleCount { get; private set; }

    public static bool FreePlayUnlocked { get; private set; }

    public static bool PortRoyalTreasureUnlocked =>
        CompletedBattleCount >= 3;

    public static bool TortugaTreasureUnlocked =>
        CompletedBattleCount >= 6;

    public static bool DelFuegoTreasureUnlocked =>
        CompletedBattleCount >= 9;

    public static void CompleteBattle(
        string islandName,
        int battleNumber)
    {
        if (battleNumber < 1 || battleNumber > 3)
        {
            return;
        }

        // Flattens the island and battle into one position. For example, Tortuga battle 2 becomes
        // 5. Unknown names, including "Free Play", map to 0 and are ignored.
        int progressValue =
            islandName switch
            {
                "Port Royal" =>
                    battleNumber,

                "Tortuga" =>
                    3 + battleNumber,

                "Del Fuego" =>
                    6 + battleNumber,

                "Padres del Fuego" =>
                    6 + battleNumber,

                _ =>
                    0
            };

        if (progressValue <= 0)
        {
            return;
        }

        // Taking the maximum means replaying an earlier battle never lowers progress.
        CompletedBattleCount =
            System.Math.Max(
                CompletedBattleCount,
                progressValue);

        if (progressValue >= 9)
        {
            FreePlayUnlocked = true;
        }
    }

    public static void LoadSavedProgress(
    int completedBattleCount,
    bool freePlayUnlocked)
    {
        CompletedBattleCount =
            System.Math.Clamp(
                completedBattleCount,
                0,
                9);

        // Free play stays unlocked whenever the saved flag is set or the loaded count has reached
        // 9.
        FreePlayUnlocked =
            freePlayUnlocked ||
            CompletedBattleCount >= 9;
    }

    /// <summary>
    /// Sets only the count and leaves FreePlayUnlocked as it was, as Reset also does.
    /// </summary>
    public static void RestoreSavedCampaignState(
    int completedBattleCount)
{
    CompletedBattleCount =
        System.Math.Clamp(
            completedBattleCount,
            0,
            9);
}
    public static void Reset()
    {
        CompletedBattleCount = 0;
    }
}
