namespace DesktopGalleonReborn;

/// <summary>
/// The treasure won for an island of the campaign.
/// </summary>
public enum TreasureReward
{
    PortRoyal,
    Tortuga,
    DelFuego
}
