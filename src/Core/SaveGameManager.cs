using System.Globalization;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn.Core;

/// <summary>
/// Keeps gold, the ship profile, the campaign snapshot and the saved battle in one key=value file
/// in the user's application-data folder. Every change that must last is written at once.
/// </summary>
public static class SaveGameManager
{
    private static int totalGold;

    /// <summary>
    /// The campaign state at the last save; until a save exists no battle is won.
    /// </summary>
    private static int savedCompletedBattleCount;
    private static bool savedFreePlayUnlocked;

    private static string savedIslandName = "";
    private static int savedBattleNumber;
    private static float savedPlayerHull;
    private static int savedPlayerLives;

    public static int TotalGold => totalGold;

    public static bool HasSavedCampaignBattle { get; private set; }

    /// <summary>
    /// The game's folder in the user's application-data folder.
    /// </summary>
    internal static string SaveFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DesktopGalleonReborn");

    private static string SaveFilePath => Path.Combine(SaveFolder, "save.txt");

    /// <summary>
    /// A missing file loads as an empty save: no battle won and free play locked.
    /// </summary>
    public static void Load()
    {
        var values = new Dictionary<string, string>();

        foreach (string line in File.Exists(SaveFilePath) ? File.ReadAllLines(SaveFilePath) : Array.Empty<string>())
        {
            int separator = line.IndexOf('=');

            if (separator > 0)
            {
                values[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
        }

        string Get(string key) => values.TryGetValue(key, out string? value) ? value : "";

        int.TryParse(Get("Gold"), NumberStyles.Integer, CultureInfo.InvariantCulture, out totalGold);
        ShipProfile.ShipName = Get("ShipName");
        int.TryParse(Get("SailColorIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sailColorIndex);
        ShipProfile.SailColorIndex = sailColorIndex;

        int.TryParse(Get("CompletedBattleCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out savedCompletedBattleCount);
        bool.TryParse(Get("FreePlayUnlocked"), out savedFreePlayUnlocked);

        bool.TryParse(Get("HasSavedBattle"), out bool hasSavedBattle);
        HasSavedCampaignBattle = hasSavedBattle;
        savedIslandName = Get("SavedIsland");
        int.TryParse(Get("SavedBattle"), NumberStyles.Integer, CultureInfo.InvariantCulture, out savedBattleNumber);
        float.TryParse(Get("SavedHull"), NumberStyles.Float, CultureInfo.InvariantCulture, out savedPlayerHull);
        int.TryParse(Get("SavedLives"), NumberStyles.Integer, CultureInfo.InvariantCulture, out savedPlayerLives);

        CampaignProgress.LoadSavedProgress(savedCompletedBattleCount, savedFreePlayUnlocked);
    }

    /// <summary>
    /// Saved at once, so the gold is kept even when the battle is lost later.
    /// </summary>
    public static void AddGold(int amount)
    {
        totalGold += amount;
        Save();
    }

    public static void SaveShipProfile() => Save();

    public static void StartNewCampaign()
    {
        CampaignProgress.Reset();
        HasSavedCampaignBattle = false;
        TakeCampaignSnapshot();
        Save();
    }

    /// <summary>
    /// Stores the unfinished battle with the campaign progress reached so far.
    /// </summary>
    public static void SaveCampaign(
        string islandName,
        int battleNumber,
        float playerHull,
        int playerLives)
    {
        HasSavedCampaignBattle = true;
        savedIslandName = islandName;
        savedBattleNumber = battleNumber;
        savedPlayerHull = playerHull;
        savedPlayerLives = playerLives;
        TakeCampaignSnapshot();
        Save();
    }

    /// <summary>
    /// Rolls campaign progress back to the last save.
    /// </summary>
    public static void RestoreSavedCampaignProgress() =>
        CampaignProgress.RestoreSavedCampaignState(savedCompletedBattleCount);

    public static bool TryGetSavedCampaignBattle(
        out string islandName,
        out int battleNumber,
        out float playerHull,
        out int playerLives)
    {
        islandName = savedIslandName;
        battleNumber = savedBattleNumber;
        playerHull = savedPlayerHull;
        playerLives = savedPlayerLives;

        return HasSavedCampaignBattle;
    }

    /// <summary>
    /// The campaign is done: its progress is kept and the saved battle dropped.
    /// </summary>
    public static void CommitCampaignCompletion()
    {
        TakeCampaignSnapshot();
        HasSavedCampaignBattle = false;
        Save();
    }

    private static void TakeCampaignSnapshot()
    {
        savedCompletedBattleCount = CampaignProgress.CompletedBattleCount;
        savedFreePlayUnlocked = CampaignProgress.FreePlayUnlocked;
    }

    private static void Save()
    {
        Directory.CreateDirectory(SaveFolder);

        File.WriteAllLines(
            SaveFilePath,
            new[]
            {
                "Gold=" + totalGold.ToString(CultureInfo.InvariantCulture),
                "ShipName=" + ShipProfile.ShipName,
                "SailColorIndex=" + ShipProfile.SailColorIndex.ToString(CultureInfo.InvariantCulture),
                "CompletedBattleCount=" + savedCompletedBattleCount.ToString(CultureInfo.InvariantCulture),
                "FreePlayUnlocked=" + savedFreePlayUnlocked,
                "HasSavedBattle=" + HasSavedCampaignBattle,
                "SavedIsland=" + savedIslandName,
                "SavedBattle=" + savedBattleNumber.ToString(CultureInfo.InvariantCulture),
                "SavedHull=" + savedPlayerHull.ToString("R", CultureInfo.InvariantCulture),
                "SavedLives=" + savedPlayerLives.ToString(CultureInfo.InvariantCulture)
            });
    }
}
