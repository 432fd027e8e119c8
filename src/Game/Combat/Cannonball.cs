/*
 * Mutable state of one cannonball: plane position and velocity, a separate height with its own
 * vertical velocity, its age and its ammo type. Callers do all the stepping.
 */
namespace DesktopGalleonReborn.Game.Combat;

public sealed class Cannonball
{
    public float X { get; set; }
    public float Y { get; set; }

    public float VelocityX { get; set; }
    public float VelocityY { get; set; }

    public float Height { get; set; }
    public float VerticalVelocity { get; set; }

    public float AgeSeconds { get; set; }

    public PlayerCannonAmmoType AmmoType { get; set; }
}
