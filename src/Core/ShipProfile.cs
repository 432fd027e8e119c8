namespace DesktopGalleonReborn.Core;

/// <summary>
/// The player's ship name and sail colour, read and written live by the forms and persisted by
/// SaveGameManager.
/// </summary>
public static class ShipProfile
{
    public static string ShipName { get; set; } = "";

    /// <summary>
    /// 0..4: cream, white, black, red, blue.
    /// </summary>
    public static int SailColorIndex { get; set; }
}
