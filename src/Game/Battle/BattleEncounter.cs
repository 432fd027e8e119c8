/*
 * Holds the enemies of one battle as an ordered list of spawn definitions, plus a cursor into that
 * list. Callers read CurrentEnemy, spawn it, and then call MarkCurrentEnemyAsSpawned to move on to
 * the next entry. The static factories build fixed campaign battles for each island and battle
 * number. CreateBattle picks a factory by island name and then by number, and CreateFreePlayWave
 * rolls a random wave of two to four enemies. Spawn conditions and delays travel inside the
 * definitions and are not read here, so "complete" only means every entry has been handed out.
 */
namespace DesktopGalleonReborn.Game.Battle;

public sealed class BattleEncounter
{
    /// <summary>
    /// Private copy of the definitions taken in the constructor, kept in spawn order. Later changes
    /// to the sequence the caller passed in do not reach it.
    /// </summary>
    private readonly List<EnemySpawnDefinition> enemies;

    public string IslandName { get; }

    public int BattleNumber { get; }

    /// <summary>
    /// Index of the next definition to spawn. It runs from 0 up to EnemyCount and stops there,
    /// because MarkCurrentEnemyAsSpawned never moves it past the end.
    /// </summary>
    public int CurrentEnemyIndex { get; private set; }

    public int EnemyCount => enemies.Count;

    public IReadOnlyList<EnemySpawnDefinition> EnemyDefinitions => enemies;

    /// <summary>
    /// True once the cursor has passed the last definition. An encounter built from an empty
    /// sequence is therefore true, and complete, straight from construction.
    /// </summary>
    public bool AllEnemiesHaveSpawned => CurrentEnemyIndex >= enemies.Count;

    /// <summary>
    /// Completion means every enemy has been spawned, not that every enemy is destroyed.
    /// Destruction is not tracked by this class.
    /// </summary>
    public bool IsComplete => AllEnemiesHaveSpawned;

    /// <summary>
    /// Returns null once complete, so the indexer below never reads past the end. For example, with
    /// three definitions and three marks the index is 3, and this returns null.
    /// </summary>
    public EnemySpawnDefinition? CurrentEnemy
    {
        get
        {
            if (IsComplete)
            {
                return null;
            }

            return enemies[CurrentEnemyIndex];
        }
    }

    /// <summary>
    /// Same value as CurrentEnemy: the definition at the cursor is the one still waiting to spawn.
    /// </summary>
    public EnemySpawnDefinition? NextEnemyDefinition => CurrentEnemy;

    public BattleEncounter(
        string islandName,
        int battleNumber,
        IEnumerable<EnemySpawnDefinition> enemyDefinitions)
    {
        IslandName = islandName;
        BattleNumber = battleNumber;

        // Copying to a list allows indexed access by CurrentEnemyIndex and fixes the count for the
        // encounter's life.
        enemies = new List<EnemySpawnDefinition>(enemyDefinitions);

        CurrentEnemyIndex = 0;
    }

    /// <summary>
    /// Advances the cursor by one. At the end it returns without changing anything, so extra calls
    /// after the last spawn are harmless and the index stays equal to EnemyCount.
    /// </summary>
    public void MarkCurrentEnemyAsSpawned()
    {
        if (AllEnemiesHaveSpawned)
        {
            return;
        }

        CurrentEnemyIndex++;
    }

    /// <summary>
    /// Three white interceptors. The first appears at once, and each later one waits until the one
    /// before it is destroyed, so only one is on the field at a time.
    /// </summary>
    public static BattleEncounter CreatePortRoyalBattle1()
    {
        return new BattleEncounter(
            islandName: "Port Royal",
            battleNumber: 1,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// Same three definitions as battle 1, differing only in the battle number recorded.
    /// </summary>
    public static BattleEncounter CreatePortRoyalBattle2()
    {
        return new BattleEncounter(
            islandName: "Port Royal",
            battleNumber: 2,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// A white interceptor first. The second, black-sailed interceptor arrives when the previous
    /// enemy's hull is low, so two can overlap. The third waits for any enemy to be destroyed.
    /// </summary>
    public static BattleEncounter CreatePortRoyalBattle3()
    {
        return new BattleEncounter(
            islandName: "Port Royal",
            battleNumber: 3,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.White,
                    spawnCondition: EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.Black,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyLowHull,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.Black,
                    spawnCondition: EnemySpawnCondition.AnyEnemyDestroyed,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// Maps battle numbers 1 to 3 to the factories above. Any other number throws
    /// ArgumentOutOfRangeException, and CreateBattle passes that exception on to its caller.
    /// </summary>
    public static BattleEncounter CreatePortRoyalBattle(int battleNumber)
    {
        return battleNumber switch
        {
            1 => CreatePortRoyalBattle1(),
            2 => CreatePortRoyalBattle2(),
            3 => CreatePortRoyalBattle3(),
            _ => throw new ArgumentOutOfRangeException(
                nameof(battleNumber),
                battleNumber,
                "That Port Royal battle has not been implemented yet.")
        };
    }

    /// <summary>
    /// A black interceptor is followed by three white galleons. Each galleon waits for the previous
    /// enemy to be destroyed.
    /// </summary>
    public static BattleEncounter CreateTortugaBattle1()
    {
        return new BattleEncounter(
            islandName: "Tortuga",
            battleNumber: 1,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Interceptor,
                    EnemySailColor.Black,
                    EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.White,
                    EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.White,
                    EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.White,
                    EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// A black interceptor, then a white galleon that arrives on the previous enemy's low hull,
    /// then a black galleon after any enemy is destroyed.
    /// </summary>
    public static BattleEncounter CreateTortugaBattle2()
    {
        return new BattleEncounter(
            islandName: "Tortuga",
            battleNumber: 2,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Interceptor,
                    EnemySailColor.Black,
                    EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.White,
                    EnemySpawnCondition.PreviousEnemyLowHull,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.Black,
                    EnemySpawnCondition.AnyEnemyDestroyed,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// Three galleons in white, black and red sails. Each of the last two is triggered when the one
    /// before it reaches low hull, so they can overlap on the field.
    /// </summary>
    public static BattleEncounter CreateTortugaBattle3()
    {
        return new BattleEncounter(
            islandName: "Tortuga",
            battleNumber: 3,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.White,
                    EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.Black,
                    EnemySpawnCondition.PreviousEnemyLowHull,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    EnemyShip.EnemyShipType.Galleon,
                    EnemySailColor.Red,
                    EnemySpawnCondition.PreviousEnemyLowHull,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// Maps battle numbers 1 to 3 to the Tortuga factories. Any other number throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static BattleEncounter CreateTortugaBattle(int battleNumber)
    {
        return battleNumber switch
        {
            1 => CreateTortugaBattle1(),
            2 => CreateTortugaBattle2(),
            3 => CreateTortugaBattle3(),
            _ => throw new ArgumentOutOfRangeException(
                nameof(battleNumber),
                battleNumber,
                "That Tortuga battle has not been implemented yet.")
        };
    }

    /// <summary>
    /// Uses the island name "Del Fuego". That is one of the two names CreateBattle and
    /// CampaignProgress accept for this island.
    /// </summary>
    public static BattleEncounter CreatePadresDelFuegoBattle1()
    {
        return new BattleEncounter(
            islandName: "Del Fuego",
            battleNumber: 1,
            enemyDefinitions: new[]
            {
                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Interceptor,
                    sailColor: EnemySailColor.Red,
                    spawnCondition: EnemySpawnCondition.Immediately,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Galleon,
                    sailColor: EnemySailColor.Black,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                    spawnDelaySeconds: 0.25f),

                new EnemySpawnDefinition(
                    enemyType: EnemyShip.EnemyShipType.Galleon,
                    sailColor: EnemySailColor.Red,
                    spawnCondition: EnemySpawnCondition.PreviousEnemyLowHull,
                    spawnDelaySeconds: 0.25f)
            });
    }

    /// <summary>
    /// Maps battle numbers 1 to 3 to the Del Fuego factories. The factories for battles 2 and 3 are
    /// declared after this method, which C# allows.
    /// </summary>
    public static BattleEncounter CreatePadresDelFuegoBattle(int battleNumber)
    {
        return battleNumber switch
        {
            1 => CreatePadresDelFuegoBattle1(),
            2 => CreatePadresDelFuegoBattle2(),
            3 => CreatePadresDelFuegoBattle3(),
            _ => throw new ArgumentOutOfRangeException(
                nameof(battleNumber),
                battleNumber,
                "That Del Fuego battle has not been implemented yet.")
        };
    }

    /// <summary>
    /// Six enemies. Three interceptors appear together at the start, and a fourth arrives when the
    /// last remaining enemy has low hull. It is followed by a black galleon after the previous
    /// enemy is destroyed, then a red galleon on the previous enemy's low hull.
    /// </summary>
    public static BattleEncounter CreatePadresDelFuegoBattle2()
{
    return new BattleEncounter(
        islandName: "Del Fuego",
        battleNumber: 2,
        enemyDefinitions: new[]
        {
            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.Black,
                spawnCondition: EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.White,
                spawnCondition: EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.LastRemainingEnemyLowHull,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Galleon,
                sailColor: EnemySailColor.Black,
                spawnCondition: EnemySpawnCondition.PreviousEnemyDestroyed,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Galleon,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.PreviousEnemyLowHull,
                spawnDelaySeconds: 0.25f)
        });
}

/// <summary>
/// An interceptor and a ghost ship start together. A red galleon then arrives when any active enemy
/// has low hull or is destroyed, and a final interceptor follows once any enemy is destroyed.
/// </summary>
public static BattleEncounter CreatePadresDelFuegoBattle3()
{
    return new BattleEncounter(
        islandName: "Del Fuego",
        battleNumber: 3,
        enemyDefinitions: new[]
        {
            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.GhostShip,
                sailColor: EnemySailColor.White,
                spawnCondition: EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Galleon,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.AnyActiveEnemyLowHullOrDestroyed,
                spawnDelaySeconds: 0.25f),

            new EnemySpawnDefinition(
                enemyType: EnemyShip.EnemyShipType.Interceptor,
                sailColor: EnemySailColor.Red,
                spawnCondition: EnemySpawnCondition.AnyEnemyDestroyed,
                spawnDelaySeconds: 0.25f)
        });
}
/// <summary>
/// Builds a random wave whose enemies all use the Immediately condition, so the whole wave is
/// released at once. Each enemy still carries its 0.25 second delay.
/// </summary>
public static BattleEncounter CreateFreePlayWave()
{
    // Next(100) yields 0 to 99. A roll of 0 to 44 gives two enemies (45%), 45 to 84 gives three
    // (40%), and 85 to 99 gives four (15%).
    int roll = Random.Shared.Next(100);

    int enemyCount =
        roll switch
        {
            < 45 => 2,
            < 85 => 3,
            _ => 4
        };

    var enemies =
        new List<EnemySpawnDefinition>();

    // Each slot is rolled on its own, so a wave can hold repeated type and colour pairs.
    for (int i = 0; i < enemyCount; i++)
    {
        var enemy =
            GetRandomFreePlayEnemy();

        enemies.Add(
            new EnemySpawnDefinition(
                enemy.Type,
                enemy.Color,
                EnemySpawnCondition.Immediately,
                spawnDelaySeconds: 0.25f));
    }

    // Recorded as "Free Play" battle 1. CreateBattle has no case for this name, and
    // CampaignProgress.CompleteBattle maps it to 0 and ignores it.
    return new BattleEncounter(
        "Free Play",
        1,
        enemies);
}

/// <summary>
/// Weighted pick from a roll of 0 to 999. White interceptor 9%, black interceptor 11%, red
/// interceptor 13%, white galleon 18%, black galleon 22%, red galleon 26.9%, and ghost ship 0.1%.
/// </summary>
private static
    (EnemyShip.EnemyShipType Type,
     EnemySailColor Color)
    GetRandomFreePlayEnemy()
{
    int roll =
        Random.Shared.Next(1000);

    // Each threshold is checked in order, so a branch's share is the gap from the previous
    // threshold. For example, the black interceptor covers rolls 90 to 199: 110 of 1000.
    if (roll < 90)
    {
        return (
            EnemyShip.EnemyShipType.Interceptor,
            EnemySailColor.White);
    }

    if (roll < 200)
    {
        return (
            EnemyShip.EnemyShipType.Interceptor,
            EnemySailColor.Black);
    }

    if (roll < 330)
    {
        return (
            EnemyShip.EnemyShipType.Interceptor,
            EnemySailColor.Red);
    }

    if (roll < 510)
    {
        return (
            EnemyShip.EnemyShipType.Galleon,
            EnemySailColor.White);
    }

    if (roll < 730)
    {
        return (
            EnemyShip.EnemyShipType.Galleon,
            EnemySailColor.Black);
    }

    // This covers rolls 730 to 998, which leaves only a roll of exactly 999 for the ghost ship
    // below.
    if (roll < 999)
    {
        return (
            EnemyShip.EnemyShipType.Galleon,
            EnemySailColor.Red);
    }

    return (
        EnemyShip.EnemyShipType.GhostShip,
        EnemySailColor.White);
}
/// <summary>
/// Matches the island name exactly and case-sensitively. "Del Fuego" and "Padres del Fuego" both
/// build the same battles, and any other name throws. The battle number is checked by the island's
/// own dispatcher, which throws for values outside 1 to 3.
/// </summary>
public static BattleEncounter CreateBattle(
    string islandName,
    int battleNumber)
{
    return islandName switch
    {
        "Port Royal" =>
            CreatePortRoyalBattle(
                battleNumber),

        "Tortuga" =>
            CreateTortugaBattle(
                battleNumber),

        "Del Fuego" =>
            CreatePadresDelFuegoBattle(
                battleNumber),

        "Padres del Fuego" =>
            CreatePadresDelFuegoBattle(
                battleNumber),

        _ =>
            throw new ArgumentOutOfRangeException(
                nameof(islandName),
                islandName,
                "That campaign island has not been implemented.")
    };
}
}
