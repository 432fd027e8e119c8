/*
 * Tracks one battle's player state: hull, lives, cannon recharge, wind boost, wind direction, gold
 * earned and result. Losing a life takes two steps. DamagePlayer only lowers the hull to zero, and
 * CompletePlayerLifeLoss must then be called to spend a life and refill the hull, or to end in
 * defeat when no lives are left. Once the result leaves InProgress, damage, healing, lives, gold
 * and victory calls are ignored. The cannon and wind setters keep working.
 */
namespace DesktopGalleonReborn.Game.Battle;

public sealed class BattleSession
{
    public const float MaximumHull = 100f;
    /// <summary>
    /// One sixth of MaximumHull.
    /// </summary>
    public const float StandardEnemyCannonDamage = 16.666666f;
    public const int MaximumLives = 3;
    public const int TreasureGoldAmount = 300;

    public float PlayerHull { get; private set; } = MaximumHull;
    public int PlayerLives { get; private set; } = MaximumLives;

    public float CannonRechargePercent { get; private set; } = 1f;

    public float WindBoostPercent { get; private set; } = 1f;

    public bool WindBoostActive { get; private set; }

    public BattleWindDirection WindDirection { get; private set; }

    public int GoldEarned { get; private set; }

    public BattleResult Result { get; private set; } = BattleResult.InProgress;

    public float PlayerHullPercent =>
        Math.Clamp(PlayerHull / MaximumHull, 0f, 1f);

    public bool CannonsReady =>
        CannonRechargePercent >= 1f;

    public bool IsBattleActive =>
        Result == BattleResult.InProgress;

    public BattleSession(BattleWindDirection windDirection)
        : this(windDirection, MaximumHull, MaximumLives)
    {
    }

    public BattleSession(BattleWindDirection windDirection, float startingPlayerHull, int startingPlayerLives)
    {
        WindDirection = windDirection;
        // Starting values are clamped, so a starting hull of 150 becomes 100 and a starting life
        // count of 5 becomes 3.
        PlayerHull = Math.Clamp(startingPlayerHull, 0f, MaximumHull);
        PlayerLives = Math.Clamp(startingPlayerLives, 0, MaximumLives);
    }

    public void DamagePlayer(float damageAmount)
    {
        // Hits that land after the hull is already empty are dropped until CompletePlayerLifeLoss
        // refills it.
        if (!IsBattleActive ||
            damageAmount <= 0f ||
            PlayerHull <= 0f)
        {
            return;
        }

        PlayerHull = Math.Clamp(
            PlayerHull - damageAmount,
            0f,
            MaximumHull);

        // Six standard hits from a full hull leave float rounding (about 1E-05), not hull.
        if (PlayerHull < 0.001f)
        {
            PlayerHull = 0f;
        }
    }

    /// <summary>
    /// Does nothing while any hull remains. With one life left, the first empty hull uses that life
    /// and refills to 100. The next empty hull, with zero lives, sets Defeat. So PlayerLives counts
    /// spare lives beyond the current hull.
    /// </summary>
    public void CompletePlayerLifeLoss()
    {
        if (!IsBattleActive || PlayerHull > 0f)
        {
            return;
        }

        if (PlayerLives > 0)
        {
            PlayerLives--;
            PlayerHull = MaximumHull;
            return;
        }

        Result = BattleResult.Defeat;
        PlayerHull = 0f;
    }

    public void RestoreHull(float restoreAmount)
    {
        if (!IsBattleActive || restoreAmount <= 0f)
        {
            return;
        }

        PlayerHull = Math.Clamp(
            PlayerHull + restoreAmount,
            0f,
            MaximumHull);
    }

    public void RestoreOneLife()
    {
        if (!IsBattleActive)
        {
            return;
        }

        // Capped at MaximumLives, so a call at three lives changes nothing.
        PlayerLives = Math.Min(MaximumLives, PlayerLives + 1);
    }

    public void AddTreasureGold()
    {
        if (!IsBattleActive)
        {
            return;
        }

        GoldEarned += TreasureGoldAmount;
    }

    /// <summary>
    /// Not gated on the battle result, unlike hull, life and gold changes.
    /// </summary>
    public void BeginCannonRecharge()
    {
        CannonRechargePercent = 0f;
    }

    public void SetCannonRecharge(float rechargePercent)
    {
        CannonRechargePercent = Math.Clamp(rechargePercent, 0f, 1f);
    }

    public void CompleteCannonRecharge()
    {
        CannonRechargePercent = 1f;
    }

    /// <summary>
    /// Activation is refused while the charge is empty. SetWindBoostCharge also switches the boost
    /// off when the charge reaches zero.
    /// </summary>
    public void SetWindBoostActive(bool active)
    {
        WindBoostActive = active && WindBoostPercent > 0f;
    }

    public void SetWindBoostCharge(float chargePercent)
    {
        WindBoostPercent = Math.Clamp(chargePercent, 0f, 1f);

        if (WindBoostPercent <= 0f)
        {
            WindBoostActive = false;
        }
    }

    /// <summary>
    /// Refills the charge without switching the boost on.
    /// </summary>
    public void FullyRechargeWindBoost()
    {
        WindBoostPercent = 1f;
    }

    public void ChangeWindDirection(BattleWindDirection direction)
    {
        WindDirection = direction;
    }

    public void CompleteVictory()
    {
        if (!IsBattleActive)
        {
            return;
        }

        Result = BattleResult.Victory;
    }
}
