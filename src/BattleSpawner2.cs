/*
 * Runs Red-versus-Blue battles in Unity. Each battle picks an archetype per team, with the second
 * picker often taking a counter. It spawns both armies on the NavMesh near their spawn points and
 * sends every unit toward the enemy portal and a random living enemy. When autoLoopBattles is on,
 * a coroutine ticks every battleCheckInterval seconds: it prunes destroyed units, ends the battle
 * once a portal's UnitHealth is dead, and sends a whole next-archetype wave to a team whose
 * population timer expires or that is wiped or left with only heroes. All spawning goes through
 * SpawnUnitGroup under per-type and per-team living-unit caps, and gift bonus or direct-spawn
 * units that do not fit or fail placement are handed back to GiftInteractionManager.AddBonus. The
 * team lists and the unit-type dictionary are shared by every step, and waves and timers are
 * reported to BattleAnalyticsManager and BattleDashboardUI.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TMPro;

public class BattleSpawner2 : MonoBehaviour
{
    private const string SPAWNER_VERSION = "NEXT-WAVE SPLIT LOGIC v18 - GIFTS + ROCKET LIKE EVENT";

    /// <summary>
    /// Maps one UnitType to its red and blue prefab. GetPrefabData takes the first entry whose
    /// unitType matches, so later duplicates are never used. A missing entry or null prefab makes
    /// SpawnUnitGroup log a warning and spawn nothing for that type.
    /// </summary>
    [System.Serializable]
    public class UnitPrefabData
    {
        public UnitType unitType;
        public GameObject redPrefab;
        public GameObject bluePrefab;
    }

    /// <summary>
    /// One roster line of an archetype. count is scaled by armyFraction and rounded, and any
    /// positive count yields at least one unit. The same type may appear on several lines;
    /// GetExpectedCounts adds them together.
    /// </summary>
    [System.Serializable]
    public class ArchetypeUnitData
    {
        public UnitType unitType;
        public int count;
    }

    /// <summary>
    /// A named army composition. archetypeId is the key for mirror avoidance and counter lookups,
    /// so ids should be unique: GetArchetype returns the first match, and counter ids that match
    /// nothing are dropped during counter picking.
    /// </summary>
    [System.Serializable]
    public class BattleArchetype
    {
        public string archetypeId;
        public ArchetypeTier tier;

        public List<ArchetypeUnitData> units = new List<ArchetypeUnitData>();

        public List<string> counterArchetypeIds = new List<string>();
    }

    /// <summary>
    /// Tier drawn by RollTier from the three chance weights before a random archetype is chosen;
    /// counter picks skip the tier roll entirely.
    /// </summary>
    public enum ArchetypeTier
    {
        Standard,
        Rare,
        Legendary
    }

    /// <summary>
    /// NewEmptyCountDict gives a new value a zero entry automatically. GetUnitLimit sends unknown
    /// values to maxTotalUnitsPerTeam, FormatCounts prints only these seven, and type resolution,
    /// portal and target assignment know only the listed locomotion scripts.
    /// </summary>
    public enum UnitType
    {
        Hero,
        Mage,
        Bomber,
        Ranger,
        Spearman,
        EliteSpearman,
        Golem
    }

    [Header("Unit Prefabs")]
    public List<UnitPrefabData> unitPrefabs = new List<UnitPrefabData>();

    [Header("Spawn Points")]
    public Transform redSpawnPoint;
    public Transform blueSpawnPoint;

    /// <summary>
    /// Each team's units are sent to the opposite portal. The battle ends when either portal's
    /// UnitHealth reports dead, so a null portal, or one without UnitHealth anywhere on it, its
    /// parents or children, never ends the battle.
    /// </summary>
    [Header("Portals")]
    public Transform redPortal;
    public Transform bluePortal;

    [Header("Archetypes")]
    public bool useBuiltInArchetypes = true;
    public List<BattleArchetype> archetypes = new List<BattleArchetype>();

    [Header("Spawn Settings")]
    public float spawnRadius = 5f;
    /// <summary>
    /// Placement tries per unit. If every try misses, the unit counts as failed; zero or less means
    /// no unit can ever spawn.
    /// </summary>
    public int navMeshSpawnAttempts = 12;

    /// <summary>
    /// With useBattlefieldLimits off, GetAvailableSpawnSlots returns int.MaxValue, and neither the
    /// per-type caps nor the team total apply.
    /// </summary>
    [Header("Per-Team Battlefield Limits")]
    [Tooltip("Limits apply independently to Red and Blue. Gift units that do not fit remain queued for later waves.")]
    public bool useBattlefieldLimits = true;

    /// <summary>
    /// The team total is checked only while useBattlefieldLimits is also on. The smaller of the
    /// per-type slots and the total slots is used.
    /// </summary>
    [Tooltip("Also apply one combined living-unit limit per team.")]
    public bool useTotalTeamLimit = true;

    [Tooltip("Maximum total living units allowed for one team at the same time.")]
    [Min(1)] public int maxTotalUnitsPerTeam = 100;
    /// <summary>
    /// Per-type caps count the living units of one team only; Min(1) keeps each cap at one or more
    /// in the inspector.
    /// </summary>
    [Min(1)] public int maxHeroesPerTeam = 10;
    [Min(1)] public int maxMagesPerTeam = 25;
    [Min(1)] public int maxBombersPerTeam = 15;
    [Min(1)] public int maxRangersPerTeam = 40;
    [Min(1)] public int maxSpearmenPerTeam = 40;
    [Min(1)] public int maxEliteSpearmenPerTeam = 20;
    [Min(1)] public int maxGolemsPerTeam = 75;

    [Header("Round Loop")]
    public bool autoLoopBattles = true;
    public float firstBattleDelay = 1f;
    public float timeBetweenBattles = 4f;
    /// <summary>
    /// Grace period after a battle's starting spawn before the first tick.
    /// </summary>
    public float minimumBattleDurationBeforeCheck = 3f;
    /// <summary>
    /// Seconds between ticks and also the amount removed from each wave timer per tick, so the
    /// timers count tick steps rather than measured time.
    /// </summary>
    public float battleCheckInterval = 1f;

    /// <summary>
    /// Even when false, StartSingleBattle still destroys the previous battle's units before
    /// spawning new ones.
    /// </summary>
    public bool destroyRemainingUnitsBetweenBattles = true;

    [Header("Population Timer")]
    public bool usePopulationTimer = true;
    /// <summary>
    /// Fraction of the baseline alive count at or below which a team's wave timer starts. Example:
    /// a baseline of 20 with 0.60 starts the timer at 12 or fewer alive.
    /// </summary>
    [Range(0.05f, 1f)] public float timerStartsAtAlivePercent = 0.60f;
    public float waveSpawnTimerDuration = 30f;

    [Header("Emergency Full Wave")]
    public bool spawnImmediatelyWhenTeamWiped = true;
    public bool spawnWhenOnlyHeroesRemain = true;
    /// <summary>
    /// Counts timer and emergency waves per battle and is reset by StartSingleBattle; the starting
    /// wave is not counted.
    /// </summary>
    public int maxReinforcementWavesPerTeam = 999;

    [Header("Tier Chances")]
    [Range(0f, 100f)] public float standardChance = 85f;
    [Range(0f, 100f)] public float rareChance = 14f;
    [Range(0f, 100f)] public float legendaryChance = 1f;

    [Header("Battle Logic")]
    public bool randomizeFirstPicker = true;
    public bool redPicksFirst = true;
    /// <summary>
    /// Only the second picker of the starting pair uses counters; next-wave archetypes are always
    /// random picks.
    /// </summary>
    public bool useCounterPick = true;
    /// <summary>
    /// Applies to random picks only, and only while more than one candidate remains in the rolled
    /// tier.
    /// </summary>
    public bool avoidMirrorMatchups = true;

    [Header("Debug")]
    public bool debugSpawner = true;
    public bool debugWaveCounts = true;

    /// <summary>
    /// Every unit spawned for a team this battle, alive or dead. Destroyed entries are pruned by
    /// CleanupNullReferences, and ClearCurrentBattleUnits empties the lists.
    /// </summary>
    private readonly List<GameObject> redUnits = new List<GameObject>();
    private readonly List<GameObject> blueUnits = new List<GameObject>();
    /// <summary>
    /// Type recorded at spawn for each unit. TryResolveUnitType checks it first, and analytics
    /// registration reads it. Entries for destroyed units are removed in CleanupNullReferences.
    /// </summary>
    private readonly Dictionary<GameObject, UnitType> unitTypeLookup = new Dictionary<GameObject, UnitType>();
    /// <summary>
    /// Reused lists of living unit transforms per team, rebuilt right before each target
    /// assignment.
    /// </summary>
    private readonly List<Transform> cachedRedTargets = new List<Transform>();
    private readonly List<Transform> cachedBlueTargets = new List<Transform>();
    /// <summary>
    /// Scratch list so destroyed keys can be removed after enumerating unitTypeLookup, since a
    /// Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<GameObject> staleUnitTypeKeys = new List<GameObject>();

    /// <summary>
    /// Archetype used by each team's most recent wave, which the next random pick avoids.
    /// </summary>
    private BattleArchetype redCurrentArchetype;
    private BattleArchetype blueCurrentArchetype;

    /// <summary>
    /// Archetype the next timer or emergency wave will use. It is drawn one wave ahead and promoted
    /// by SpawnFullNextWave.
    /// </summary>
    private BattleArchetype redNextArchetype;
    private BattleArchetype blueNextArchetype;

    /// <summary>
    /// Baseline alive count for the population percent. It is taken after the starting wave and
    /// after each next wave, and survivors are included.
    /// </summary>
    private int redOriginalUnitCount;
    private int blueOriginalUnitCount;

    private int redReinforcementWavesUsed;
    private int blueReinforcementWavesUsed;

    private int battleNumber;
    private int battleTick;
    private bool battleRunning;

    /// <summary>
    /// Remaining seconds per team, counted down only while the matching active flag is set.
    /// </summary>
    private float redWaveTimer;
    private float blueWaveTimer;
    private bool redTimerActive;
    private bool blueTimerActive;

    /// <summary>
    /// Archetypes must exist before the first pick, so BuildDefaultArchetypesIfNeeded runs before
    /// either the loop or the single battle.
    /// </summary>
    private void Start()
    {
        Debug.Log("BATTLESPAWNER2 VERSION ACTIVE | " + SPAWNER_VERSION);

        BuildDefaultArchetypesIfNeeded();

        if (autoLoopBattles)
        {
            StartCoroutine(BattleLoop());
        }
        else
        {
            StartSingleBattle();
        }
    }

    /// <summary>
    /// Each pass waits while the component is disabled, starts a battle, waits the grace period,
    /// then ticks until a portal dies. battleRunning is set false only here, so a portal death is
    /// the only way a battle ends. Timer waves are handled before emergency checks, so a team
    /// refilled by its timer on this tick is counted with its new units.
    /// </summary>
    private IEnumerator BattleLoop()
    {
        yield return new WaitForSeconds(firstBattleDelay);

        while (true)
        {
            while (!enabled) yield return null;
            StartSingleBattle();

            yield return new WaitForSeconds(minimumBattleDurationBeforeCheck);

            while (battleRunning)
            {
                while (!enabled) yield return null;
                battleTick++;

                // Pruning first keeps the lists and the type dictionary free of destroyed units
                // for the rest of the tick.
                CleanupNullReferences();

                if (PortalIsDead(redPortal) || PortalIsDead(bluePortal))
                {
                    battleRunning = false;
                    break;
                }

                UpdatePopulationTimers();
                CheckEmergencyFullWaves();

                yield return new WaitForSeconds(battleCheckInterval);
            }

            // Removes the finished battle's units before the pause; without this they stay on the
            // field until the next StartSingleBattle clears them.
            if (destroyRemainingUnitsBetweenBattles)
            {
                ClearCurrentBattleUnits();
            }

            yield return new WaitForSeconds(timeBetweenBattles);
        }
    }

    /// <summary>
    /// The order of steps matters. Counters and timers reset, the old units are cleared, the
    /// starting archetypes are picked, and the next archetypes are drawn avoiding each team's
    /// current one. Both teams then spawn, and the baselines come from what actually appeared.
    /// AssignInitialTargets runs last because Red spawned while Blue's list was still empty, so
    /// SpawnArchetypeTeam found no targets for Red's units.
    /// </summary>
    private void StartSingleBattle()
    {
        battleNumber++;
        battleTick = 0;
        BattleAnalyticsManager.BeginBattle(battleNumber);

        redReinforcementWavesUsed = 0;
        blueReinforcementWavesUsed = 0;

        ResetTimerOnly("Red");
        ResetTimerOnly("Blue");

        ClearCurrentBattleUnits();

        PickStartingArchetypes();

        redNextArchetype = PickRandomArchetype(redCurrentArchetype);
        blueNextArchetype = PickRandomArchetype(blueCurrentArchetype);

        UpdateTimerUI();

        SpawnFullCurrentWave("Red");
        SpawnFullCurrentWave("Blue");

        // Baselines use living units rather than archetype sizes, so units lost to limits or
        // failed placement do not skew the percent.
        redOriginalUnitCount = CountAliveUnits(redUnits);
        blueOriginalUnitCount = CountAliveUnits(blueUnits);

        AssignInitialTargets();

        battleRunning = true;
    }

    /// <summary>
    /// Turns each team's alive percent into a countdown. A team whose baseline is zero reads 0
    /// percent, so its timer starts on the first tick. Example: with duration 30 and interval 1,
    /// the tick that starts the timer already lowers it to 29, and the wave spawns on the thirtieth
    /// tick.
    /// </summary>
    private void UpdatePopulationTimers()
    {
        if (!usePopulationTimer)
            return;

        int redAlive = CountAliveUnits(redUnits);
        int blueAlive = CountAliveUnits(blueUnits);

        float redPercent = redOriginalUnitCount > 0 ? (float)redAlive / redOriginalUnitCount : 0f;
        float bluePercent = blueOriginalUnitCount > 0 ? (float)blueAlive / blueOriginalUnitCount : 0f;

        // A timer starts only once and keeps running even if the percent later rises above the
        // threshold, until a wave resets it.
        if (!redTimerActive && redPercent <= timerStartsAtAlivePercent)
        {
            redTimerActive = true;
            redWaveTimer = waveSpawnTimerDuration;
        }

        if (!blueTimerActive && bluePercent <= timerStartsAtAlivePercent)
        {
            blueTimerActive = true;
            blueWaveTimer = waveSpawnTimerDuration;
        }

        if (redTimerActive)
        {
            redWaveTimer -= battleCheckInterval;

            // SpawnFullNextWave resets the timer only when it spawns. After
            // maxReinforcementWavesPerTeam it returns early, so the timer stays at or below zero
            // and every later tick calls it again.
            if (redWaveTimer <= 0f)
            {
                SpawnFullNextWave("Red");
            }
        }

        if (blueTimerActive)
        {
            blueWaveTimer -= battleCheckInterval;

            if (blueWaveTimer <= 0f)
            {
                SpawnFullNextWave("Blue");
            }
        }

        UpdateTimerUI();
    }

    /// <summary>
    /// Promotes the prepared next archetype to current, draws a fresh next one avoiding it, and
    /// spawns the full wave plus any gift bonus. The baseline is reset to the team's whole living
    /// count. Example: 8 survivors plus 16 new units give 24, so with 0.60 the timer restarts at 14
    /// or fewer alive.
    /// </summary>
    private void SpawnFullNextWave(string teamName)
    {
        if (teamName == "Red")
        {
            // The cap is checked before anything changes, so a capped team keeps its next
            // archetype and no gift bonus is consumed.
            if (redReinforcementWavesUsed >= maxReinforcementWavesPerTeam)
                return;

            redReinforcementWavesUsed++;

            redCurrentArchetype = redNextArchetype;
            redNextArchetype = PickRandomArchetype(redCurrentArchetype);

            SpawnArchetypeTeam(
                archetype: redCurrentArchetype,
                isRedTeam: true,
                spawnPoint: redSpawnPoint,
                spawnedUnits: redUnits,
                enemyPortal: bluePortal,
                enemyPortalTag: "BluePortal",
                teamName: "Red",
                armyFraction: 1f,
                consumeGiftBonus: true,
                spawnReason: "FULL TIMER WAVE"
            );

            redOriginalUnitCount = CountAliveUnits(redUnits);
            ResetTimerOnly("Red");
        }
        else if (teamName == "Blue")
        {
            if (blueReinforcementWavesUsed >= maxReinforcementWavesPerTeam)
                return;

            blueReinforcementWavesUsed++;

            blueCurrentArchetype = blueNextArchetype;
            blueNextArchetype = PickRandomArchetype(blueCurrentArchetype);

            SpawnArchetypeTeam(
                archetype: blueCurrentArchetype,
                isRedTeam: false,
                spawnPoint: blueSpawnPoint,
                spawnedUnits: blueUnits,
                enemyPortal: redPortal,
                enemyPortalTag: "RedPortal",
                teamName: "Blue",
                armyFraction: 1f,
                consumeGiftBonus: true,
                spawnReason: "FULL TIMER WAVE"
            );

            blueOriginalUnitCount = CountAliveUnits(blueUnits);
            ResetTimerOnly("Blue");
        }
    }

    /// <summary>
    /// Spawns the opening wave from the current archetype. Unlike SpawnFullNextWave, it counts
    /// nothing toward the reinforcement cap and leaves baselines and timers to StartSingleBattle.
    /// Any bonus waiting in GiftInteractionManager joins this wave.
    /// </summary>
    private void SpawnFullCurrentWave(string teamName)
    {
        if (teamName == "Red")
        {
            SpawnArchetypeTeam(
                archetype: redCurrentArchetype,
                isRedTeam: true,
                spawnPoint: redSpawnPoint,
                spawnedUnits: redUnits,
                enemyPortal: bluePortal,
                enemyPortalTag: "BluePortal",
                teamName: "Red",
                armyFraction: 1f,
                consumeGiftBonus: true,
                spawnReason: "STARTING FULL WAVE"
            );
        }
        else if (teamName == "Blue")
        {
            SpawnArchetypeTeam(
                archetype: blueCurrentArchetype,
                isRedTeam: false,
                spawnPoint: blueSpawnPoint,
                spawnedUnits: blueUnits,
                enemyPortal: redPortal,
                enemyPortalTag: "RedPortal",
                teamName: "Blue",
                armyFraction: 1f,
                consumeGiftBonus: true,
                spawnReason: "STARTING FULL WAVE"
            );
        }
    }

    /// <summary>
    /// A team needs a wave when nobody is alive or, if spawnWhenOnlyHeroesRemain is on, when every
    /// living unit is a hero. Each team that needs one gets a full next wave at once, bypassing its
    /// timer, which SpawnFullNextWave then resets. Alive counts are taken before either spawn.
    /// </summary>
    private void CheckEmergencyFullWaves()
    {
        if (!spawnImmediatelyWhenTeamWiped)
            return;

        int redAlive = CountAliveUnits(redUnits);
        int blueAlive = CountAliveUnits(blueUnits);

        bool redNeedsWave =
            redAlive <= 0 ||
            (spawnWhenOnlyHeroesRemain && TeamHasOnlyHeroesAlive(redUnits));

        bool blueNeedsWave =
            blueAlive <= 0 ||
            (spawnWhenOnlyHeroesRemain && TeamHasOnlyHeroesAlive(blueUnits));

        if (redNeedsWave)
            SpawnFullNextWave("Red");

        if (blueNeedsWave)
            SpawnFullNextWave("Blue");

        // When both teams refill, Red spawned against an empty or heroes-only Blue, so every unit
        // on both sides is re-aimed across the full enemy army.
        if (redNeedsWave && blueNeedsWave)
            AssignInitialTargets();
    }

    /// <summary>
    /// Spawns one wave for a team. Roster lines come first, each limited by the slots left at that
    /// moment, then gift bonus units fill what remains. All units created by the call are
    /// collected, registered with analytics by their recorded type and then aimed at the enemy's
    /// living units; units already on the field keep their targets. A null archetype or spawn point
    /// returns before any analytics wave is opened.
    /// </summary>
    private void SpawnArchetypeTeam(
        BattleArchetype archetype,
        bool isRedTeam,
        Transform spawnPoint,
        List<GameObject> spawnedUnits,
        Transform enemyPortal,
        string enemyPortalTag,
        string teamName,
        float armyFraction,
        bool consumeGiftBonus,
        string spawnReason)
    {
        if (archetype == null || spawnPoint == null)
            return;

        int waveId = BattleAnalyticsManager.BeginWave(teamName, archetype.archetypeId, spawnReason);

        // Numbering continues from the highest unitIndex already on the field for each type.
        Dictionary<UnitType, int> indexes = GetCurrentUnitIndexes(spawnedUnits);
        // Expected counts feed only the debug log and follow the same rounding as the loop below.
        Dictionary<UnitType, int> expectedCounts = GetExpectedCounts(archetype, armyFraction);
        Dictionary<UnitType, int> spawnedCounts = NewEmptyCountDict();
        List<GameObject> spawnedThisCall = new List<GameObject>();

        // Archetype units that exceed the per-team field limits are skipped;
        // gift bonus units that do not fit stay queued for later waves.
        List<GameObject> enemyUnitsForTargeting = isRedTeam ? blueUnits : redUnits;

        foreach (ArchetypeUnitData data in archetype.units)
        {
            // Mathf.RoundToInt sends halves to the even number. Example: count 6 with fraction
            // 0.25 gives 1.5, rounded to 2, while count 1 gives 0 and is lifted to 1. Every shown
            // caller passes 1, so count is used as is.
            int requestedNow = Mathf.RoundToInt(data.count * armyFraction);

            if (data.count > 0 && requestedNow <= 0)
                requestedNow = 1;

            // Slots are recomputed per line because earlier lines have already used part of the
            // team total. Example: Royal Guard asks for 8 EliteSpearmen; with 15 alive and a cap
            // of 20 only 5 are allowed, and the other 3 are dropped, not queued.
            int availableSlots = GetAvailableSpawnSlots(spawnedUnits, data.unitType);
            int allowedNow = Mathf.Min(requestedNow, availableSlots);

            int actuallySpawned = SpawnUnitGroup(
                unitType: data.unitType,
                count: allowedNow,
                armyName: archetype.archetypeId,
                isRedTeam: isRedTeam,
                spawnPoint: spawnPoint,
                spawnedUnits: spawnedUnits,
                enemyPortal: enemyPortal,
                enemyPortalTag: enemyPortalTag,
                teamName: teamName,
                indexes: indexes,
                newlySpawnedUnits: spawnedThisCall
            );

            // Records what actually appeared, which can fall below allowedNow when NavMesh
            // placement fails.
            spawnedCounts[data.unitType] += actuallySpawned;

            int skippedByLimit = requestedNow - allowedNow;

            if (debugSpawner && skippedByLimit > 0)
            {
                Debug.Log(
                    "ARCHETYPE FIELD LIMIT | Team=" + teamName +
                    " | Archetype=" + archetype.archetypeId +
                    " | Unit=" + data.unitType +
                    " | Requested=" + requestedNow +
                    " | Allowed=" + allowedNow +
                    " | Skipped=" + skippedByLimit +
                    " | AliveType=" + CountAliveUnitsByType(spawnedUnits, data.unitType) +
                    " | AliveTotal=" + CountAliveUnits(spawnedUnits)
                );
            }
        }

        // Bonus units go after the roster, so they only use slots the archetype left free. The
        // bonus field basic maps to Golem. Anything SpawnGiftBonusGroup cannot place goes back
        // through AddBonus.
        if (consumeGiftBonus && GiftInteractionManager.Instance != null)
        {
            WaveBonus bonus = GiftInteractionManager.Instance.ConsumeBonus(teamName);

            if (bonus != null)
            {
                spawnedCounts[UnitType.Golem] += SpawnGiftBonusGroup(
                    UnitType.Golem, bonus.basic, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.Spearman] += SpawnGiftBonusGroup(
                    UnitType.Spearman, bonus.spearman, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.Ranger] += SpawnGiftBonusGroup(
                    UnitType.Ranger, bonus.ranger, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.Bomber] += SpawnGiftBonusGroup(
                    UnitType.Bomber, bonus.bomber, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.Mage] += SpawnGiftBonusGroup(
                    UnitType.Mage, bonus.mage, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.EliteSpearman] += SpawnGiftBonusGroup(
                    UnitType.EliteSpearman, bonus.eliteSpearman, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

                spawnedCounts[UnitType.Hero] += SpawnGiftBonusGroup(
                    UnitType.Hero, bonus.hero, archetype.archetypeId, isRedTeam, spawnPoint,
                    spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);
            }
        }

        // Type comes from unitTypeLookup, filled by SpawnUnitGroup, so each unit is reported with
        // the type it was spawned as.
        foreach (GameObject unit in spawnedThisCall)
        {
            UnitType type;
            if (unit != null && unitTypeLookup.TryGetValue(unit, out type))
                BattleAnalyticsManager.RegisterSpawn(unit, teamName, type, waveId, archetype.archetypeId, spawnReason);
        }

        AssignTargetsToUnits(spawnedThisCall, enemyUnitsForTargeting);

        if (debugWaveCounts)
        {
            Debug.Log(
                spawnReason + " | Team=" + teamName +
                " | Archetype=" + archetype.archetypeId +
                " | Fraction=" + armyFraction +
                "\nEXPECTED: " + FormatCounts(expectedCounts) +
                "\nSPAWNED:  " + FormatCounts(spawnedCounts) +
                "\nALIVE NOW: " + CountAliveUnits(spawnedUnits)
            );
        }
    }

    /// <summary>
    /// Spawns one type of a gift bonus and returns the count placed. Units over the limit and units
    /// whose placement failed both go back through AddBonus. Example: 10 Golems requested, 4 slots,
    /// 3 placed gives limitedNow 6 and failedSpawn 1, so 7 are handed back and 3 is returned.
    /// </summary>
    private int SpawnGiftBonusGroup(
        UnitType unitType, int requestedCount,
        string archetypeId, bool isRedTeam, Transform spawnPoint,
        List<GameObject> spawnedUnits, Transform enemyPortal, string enemyPortalTag,
        string teamName, Dictionary<UnitType, int> indexes, List<GameObject> newlySpawnedUnits)
    {
        if (requestedCount <= 0)
            return 0;

        // These before-counts are read only by the deferral log.
        int aliveBeforeType = CountAliveUnitsByType(spawnedUnits, unitType);
        int aliveTotalBefore = CountAliveUnits(spawnedUnits);
        int availableSlots = GetAvailableSpawnSlots(spawnedUnits, unitType);
        int allowedNow = Mathf.Min(requestedCount, availableSlots);
        int limitedNow = requestedCount - allowedNow;

        // Spawn only the units that fit under the per-team living limits.
        int actuallySpawned = SpawnUnitGroup(
            unitType, allowedNow, archetypeId + " Gift Bonus", isRedTeam, spawnPoint,
            spawnedUnits, enemyPortal, enemyPortalTag, teamName, indexes, newlySpawnedUnits);

        int failedSpawn = allowedNow - actuallySpawned;
        int returnToQueue = limitedNow + failedSpawn;

        if (returnToQueue > 0 && GiftInteractionManager.Instance != null)
            GiftInteractionManager.Instance.AddBonus(teamName, unitType, returnToQueue);

        if (debugSpawner && limitedNow > 0)
        {
            Debug.Log(
                "GIFT FIELD LIMIT DEFERRED | Team=" + teamName +
                " | Unit=" + unitType +
                " | Queued=" + requestedCount +
                " | AliveTypeBefore=" + aliveBeforeType +
                " | AliveTotalBefore=" + aliveTotalBefore +
                " | AllowedNow=" + allowedNow +
                " | DeferredToLaterWaves=" + limitedNow);
        }

        if (failedSpawn > 0)
        {
            Debug.LogWarning(
                "GIFT SPAWN RETRY QUEUED | Team=" + teamName +
                " | Unit=" + unitType +
                " | AllowedByLimit=" + allowedNow +
                " | Spawned=" + actuallySpawned +
                " | SpawnFailed=" + failedSpawn +
                " | ReturnedToQueue=" + returnToQueue);
        }

        return actuallySpawned;
    }

    /// <summary>
    /// Every spawn path goes through here. Each requested unit gets one SpawnOnNavMesh attempt
    /// sequence, and a miss is skipped without using an index, so the result can be below count. A
    /// placed unit gets UnitBattleStats, added if the prefab lacks one, named team plus type (e.g.
    /// RedMage) with the next index for its type. It is then recorded in unitTypeLookup and the
    /// team list, collected for the caller and sent toward the enemy portal.
    /// </summary>
    private int SpawnUnitGroup(
        UnitType unitType,
        int count,
        string armyName,
        bool isRedTeam,
        Transform spawnPoint,
        List<GameObject> spawnedUnits,
        Transform enemyPortal,
        string enemyPortalTag,
        string teamName,
        Dictionary<UnitType, int> indexes,
        List<GameObject> newlySpawnedUnits)
    {
        if (count <= 0)
            return 0;

        UnitPrefabData data = GetPrefabData(unitType);

        if (data == null)
        {
            Debug.LogWarning("Missing prefab data for " + unitType);
            return 0;
        }

        GameObject prefab = isRedTeam ? data.redPrefab : data.bluePrefab;

        if (prefab == null)
        {
            Debug.LogWarning("Missing prefab for " + teamName + " " + unitType);
            return 0;
        }

        // Dictionaries from NewEmptyCountDict already hold every type; this covers any other
        // dictionary passed in.
        if (!indexes.ContainsKey(unitType))
            indexes[unitType] = 0;

        int spawnedCount = 0;

        for (int i = 0; i < count; i++)
        {
            GameObject unit = SpawnOnNavMesh(prefab, spawnPoint.position);

            if (unit == null)
                continue;

            indexes[unitType]++;

            UnitBattleStats stats = unit.GetComponent<UnitBattleStats>();
            if (stats == null)
                stats = unit.AddComponent<UnitBattleStats>();

            stats.unitName = teamName + unitType;
            stats.unitIndex = indexes[unitType];
            unitTypeLookup[unit] = unitType;

            spawnedUnits.Add(unit);
            if (newlySpawnedUnits != null)
                newlySpawnedUnits.Add(unit);
            AssignPortalToUnit(unit, enemyPortal, enemyPortalTag);
            spawnedCount++;

            // Target assignment is deferred until SpawnArchetypeTeam has registered
            // this call's spawned units.
        }

        return spawnedCount;
    }

    /// <summary>
    /// Returns the smaller of the type slots and the total slots, clamped at zero. Example: Ranger
    /// cap 40 with 35 alive gives 5 type slots, and 98 of 100 team units alive gives 2 total slots,
    /// so 2 is returned.
    /// </summary>
    private int GetAvailableSpawnSlots(List<GameObject> teamUnits, UnitType unitType)
    {
        if (!useBattlefieldLimits)
            return int.MaxValue;

        int aliveThisType = CountAliveUnitsByType(teamUnits, unitType);
        int limitForThisType = GetUnitLimit(unitType);

        int typeSlots = Mathf.Max(0, limitForThisType - aliveThisType);

        if (!useTotalTeamLimit)
            return typeSlots;

        int aliveTotal = CountAliveUnits(teamUnits);
        int totalSlots = Mathf.Max(0, maxTotalUnitsPerTeam - aliveTotal);

        return Mathf.Min(typeSlots, totalSlots);
    }

    /// <summary>
    /// The default branch only matters for a UnitType value added without a matching case.
    /// </summary>
    private int GetUnitLimit(UnitType unitType)
    {
        switch (unitType)
        {
            case UnitType.Hero:
                return maxHeroesPerTeam;

            case UnitType.Mage:
                return maxMagesPerTeam;

            case UnitType.Bomber:
                return maxBombersPerTeam;

            case UnitType.Ranger:
                return maxRangersPerTeam;

            case UnitType.Spearman:
                return maxSpearmenPerTeam;

            case UnitType.EliteSpearman:
                return maxEliteSpearmenPerTeam;

            case UnitType.Golem:
                return maxGolemsPerTeam;

            default:
                return maxTotalUnitsPerTeam;
        }
    }

    /// <summary>
    /// Counts units with a living UnitHealth whose type resolves to unitType. Units with no
    /// UnitHealth, or no resolvable type, use no per-type slots.
    /// </summary>
    private int CountAliveUnitsByType(List<GameObject> units, UnitType unitType)
    {
        int count = 0;

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            UnitHealth health = FindUnitHealth(unit);

            if (health == null || health.IsDead())
                continue;

            UnitType currentType;
            if (!TryResolveUnitType(unit, out currentType))
                continue;

            if (currentType == unitType)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Same rounding and minimum-of-one rule as SpawnArchetypeTeam, with repeated types summed.
    /// </summary>
    private Dictionary<UnitType, int> GetExpectedCounts(BattleArchetype archetype, float fraction)
    {
        Dictionary<UnitType, int> counts = NewEmptyCountDict();

        foreach (ArchetypeUnitData data in archetype.units)
        {
            int expected = Mathf.RoundToInt(data.count * fraction);

            if (data.count > 0 && expected <= 0)
                expected = 1;

            counts[data.unitType] += expected;
        }

        return counts;
    }

    /// <summary>
    /// Pre-filling every enum value lets callers use += and indexers without checking for keys.
    /// </summary>
    private Dictionary<UnitType, int> NewEmptyCountDict()
    {
        Dictionary<UnitType, int> counts = new Dictionary<UnitType, int>();

        foreach (UnitType type in System.Enum.GetValues(typeof(UnitType)))
            counts[type] = 0;

        return counts;
    }

    private string FormatCounts(Dictionary<UnitType, int> counts)
    {
        return
            "Hero="      + counts[UnitType.Hero] +
            " | Mage="   + counts[UnitType.Mage] +
            " | Bomber=" + counts[UnitType.Bomber] +
            " | Ranger=" + counts[UnitType.Ranger] +
            " | Spearman=" + counts[UnitType.Spearman] +
            " | Elite="  + counts[UnitType.EliteSpearman] +
            " | Golem="  + counts[UnitType.Golem];
    }

    /// <summary>
    /// Stops and refills the timer, so it starts again only when UpdatePopulationTimers next finds
    /// the percent at or below the threshold. Baselines are left as they are.
    /// </summary>
    private void ResetTimerOnly(string teamName)
    {
        if (teamName == "Red")
        {
            redTimerActive = false;
            redWaveTimer = waveSpawnTimerDuration;
        }
        else if (teamName == "Blue")
        {
            blueTimerActive = false;
            blueWaveTimer = waveSpawnTimerDuration;
        }

        UpdateTimerUI();
    }

    /// <summary>
    /// Both teams are pushed on every call, with negative remaining times clamped to zero.
    /// </summary>
    private void UpdateTimerUI()
    {
        if (BattleDashboardUI.Instance == null)
            return;

        BattleDashboardUI.Instance.SetTimer("Red", Mathf.Max(0f, redWaveTimer), redTimerActive);
        BattleDashboardUI.Instance.SetTimer("Blue", Mathf.Max(0f, blueWaveTimer), blueTimerActive);
    }

    /// <summary>
    /// The first picker draws at random with nothing to avoid. The second either counters that pick
    /// or draws at random while avoiding it. Random.value above 0.5 makes Red pick first.
    /// </summary>
    private void PickStartingArchetypes()
    {
        bool redGoesFirst = redPicksFirst;

        if (randomizeFirstPicker)
            redGoesFirst = UnityEngine.Random.value > 0.5f;

        if (redGoesFirst)
        {
            redCurrentArchetype = PickRandomArchetype(null);
            blueCurrentArchetype = useCounterPick ? PickCounterArchetype(redCurrentArchetype) : PickRandomArchetype(redCurrentArchetype);
        }
        else
        {
            blueCurrentArchetype = PickRandomArchetype(null);
            redCurrentArchetype = useCounterPick ? PickCounterArchetype(blueCurrentArchetype) : PickRandomArchetype(blueCurrentArchetype);
        }
    }

    /// <summary>
    /// Rolls a tier and takes that tier's archetypes, or all archetypes if the tier has none. When
    /// mirrors are avoided and more than one candidate exists, any candidate sharing avoid's id is
    /// removed. If the rolled tier holds only the archetype to avoid, it stays and a mirror
    /// results.
    /// </summary>
    private BattleArchetype PickRandomArchetype(BattleArchetype avoid)
    {
        ArchetypeTier tier = RollTier();

        List<BattleArchetype> candidates = archetypes.FindAll(a => a.tier == tier);

        if (candidates.Count == 0)
            candidates = new List<BattleArchetype>(archetypes);

        if (avoidMirrorMatchups && avoid != null && candidates.Count > 1)
            candidates.RemoveAll(a => a.archetypeId == avoid.archetypeId);

        // Removal can empty the list only when every candidate shares avoid's id; then all
        // archetypes become candidates again, mirrors included.
        if (candidates.Count == 0)
            candidates = new List<BattleArchetype>(archetypes);

        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Picks a point in the summed weights and walks the bands. Example: with 85, 14 and 1, a roll
    /// of 90 passes Standard, drops to 5 and lands in Rare, while 99.5 drops to 14.5 and becomes
    /// Legendary.
    /// </summary>
    private ArchetypeTier RollTier()
    {
        float total = standardChance + rareChance + legendaryChance;

        // All weights at zero fall back to Standard.
        if (total <= 0f)
            return ArchetypeTier.Standard;

        float roll = UnityEngine.Random.Range(0f, total);

        if (roll < standardChance)
            return ArchetypeTier.Standard;

        roll -= standardChance;

        if (roll < rareChance)
            return ArchetypeTier.Rare;

        return ArchetypeTier.Legendary;
    }

    /// <summary>
    /// Chooses uniformly among the enemy's counters that resolve by id, ignoring the tier roll and
    /// mirror avoidance. With no resolvable counters, it falls back to a random pick avoiding the
    /// enemy. An id listed twice doubles its chance.
    /// </summary>
    private BattleArchetype PickCounterArchetype(BattleArchetype enemy)
    {
        if (enemy == null || enemy.counterArchetypeIds.Count == 0)
            return PickRandomArchetype(enemy);

        List<BattleArchetype> counters = new List<BattleArchetype>();

        foreach (string id in enemy.counterArchetypeIds)
        {
            BattleArchetype archetype = GetArchetype(id);

            if (archetype != null)
                counters.Add(archetype);
        }

        if (counters.Count == 0)
            return PickRandomArchetype(enemy);

        return counters[UnityEngine.Random.Range(0, counters.Count)];
    }

    private BattleArchetype GetArchetype(string id)
    {
        return archetypes.Find(a => a.archetypeId == id);
    }

    /// <summary>
    /// Tries up to navMeshSpawnAttempts random points around center and instantiates at the first
    /// NavMesh hit, using the prefab's own rotation. Returns null when every attempt misses.
    /// </summary>
    private GameObject SpawnOnNavMesh(GameObject prefab, Vector3 center)
    {
        for (int i = 0; i < navMeshSpawnAttempts; i++)
        {
            Vector3 randomPoint = center + UnityEngine.Random.insideUnitSphere * spawnRadius;
            // Keeping the spawn point's height means insideUnitSphere only spreads units
            // horizontally.
            randomPoint.y = center.y;

            if (NavMesh.SamplePosition(randomPoint, out NavMeshHit hit, spawnRadius, NavMesh.AllAreas))
            {
                GameObject unit = Instantiate(prefab, hit.position, prefab.transform.rotation);
                // Activated explicitly so an inactive prefab still yields an active unit.
                unit.SetActive(true);
                return unit;
            }
        }

        return null;
    }

    private UnitPrefabData GetPrefabData(UnitType type)
    {
        return unitPrefabs.Find(u => u.unitType == type);
    }

    /// <summary>
    /// Highest unitIndex per type among current units. Example: Mages with indexes 1, 2 and 5 give
    /// 5, so the next Mage is 6; after ClearCurrentBattleUnits the list is empty and numbering
    /// restarts at 1. Units lacking UnitBattleStats or a resolvable type are ignored.
    /// </summary>
    private Dictionary<UnitType, int> GetCurrentUnitIndexes(List<GameObject> units)
    {
        Dictionary<UnitType, int> indexes = NewEmptyCountDict();

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            UnitBattleStats stats = unit.GetComponent<UnitBattleStats>();
            UnitType type;

            if (stats != null && TryResolveUnitType(unit, out type))
                indexes[type] = Mathf.Max(indexes[type], stats.unitIndex);
        }

        return indexes;
    }

    /// <summary>
    /// The type stored at spawn wins. Otherwise the locomotion components are checked in this
    /// order, EliteSpearman ahead of Spearman, and the first match decides. An unknown unit returns
    /// false with Golem only as a placeholder, and callers skip it.
    /// </summary>
    private bool TryResolveUnitType(GameObject unit, out UnitType unitType)
    {
        if (unitTypeLookup.TryGetValue(unit, out unitType))
            return true;

        if (unit.GetComponent<HeroLocomotion>() != null || unit.GetComponent<BlueHeroLocomotion>() != null)
        {
            unitType = UnitType.Hero;
            return true;
        }

        if (unit.GetComponent<EliteSpearmanLocomotion>() != null)
        {
            unitType = UnitType.EliteSpearman;
            return true;
        }

        if (unit.GetComponent<SpearmanLocomotion>() != null)
        {
            unitType = UnitType.Spearman;
            return true;
        }

        if (unit.GetComponent<MageLocomotion>() != null)
        {
            unitType = UnitType.Mage;
            return true;
        }

        if (unit.GetComponent<BomberLocomotion>() != null)
        {
            unitType = UnitType.Bomber;
            return true;
        }

        if (unit.GetComponent<RangerLocomotion>() != null)
        {
            unitType = UnitType.Ranger;
            return true;
        }

        if (unit.GetComponent<RedBasicLocomotion>() != null)
        {
            unitType = UnitType.Golem;
            return true;
        }

        unitType = UnitType.Golem;
        return false;
    }

    /// <summary>
    /// Sets the enemy portal and tag on the first locomotion script found in this order. A unit
    /// with none of these scripts gets no portal.
    /// </summary>
    private void AssignPortalToUnit(GameObject unit, Transform enemyPortal, string enemyPortalTag)
    {
        if (unit == null)
            return;

        RedBasicLocomotion golem = unit.GetComponent<RedBasicLocomotion>();

        if (golem != null)
        {
            golem.enemyPortal = enemyPortal;
            golem.enemyPortalTag = enemyPortalTag;
            return;
        }

        RangerLocomotion ranger = unit.GetComponent<RangerLocomotion>();

        if (ranger != null)
        {
            ranger.enemyPortal = enemyPortal;
            ranger.enemyPortalTag = enemyPortalTag;
            return;
        }

        BomberLocomotion bomber = unit.GetComponent<BomberLocomotion>();

        if (bomber != null)
        {
            bomber.enemyPortal = enemyPortal;
            bomber.enemyPortalTag = enemyPortalTag;
            return;
        }

        MageLocomotion mage = unit.GetComponent<MageLocomotion>();

        if (mage != null)
        {
            mage.enemyPortal = enemyPortal;
            mage.enemyPortalTag = enemyPortalTag;
            return;
        }

        SpearmanLocomotion spearman = unit.GetComponent<SpearmanLocomotion>();

        if (spearman != null)
        {
            spearman.enemyPortal = enemyPortal;
            spearman.enemyPortalTag = enemyPortalTag;
            return;
        }

        EliteSpearmanLocomotion elite = unit.GetComponent<EliteSpearmanLocomotion>();

        if (elite != null)
        {
            elite.enemyPortal = enemyPortal;
            elite.enemyPortalTag = enemyPortalTag;
            return;
        }

        // Blue hero has its own locomotion script and is checked before the generic Hero branch.
        BlueHeroLocomotion blueHero = unit.GetComponent<BlueHeroLocomotion>();

        if (blueHero != null)
        {
            blueHero.enemyPortal = enemyPortal;
            blueHero.enemyPortalTag = enemyPortalTag;
            return;
        }

        HeroLocomotion hero = unit.GetComponent<HeroLocomotion>();

        if (hero != null)
        {
            hero.enemyPortal = enemyPortal;
            hero.enemyPortalTag = enemyPortalTag;
        }
    }

    /// <summary>
    /// Rebuilds both caches and gives every living unit of each team a random living enemy. Runs
    /// after the opening spawn and after a wave for both teams.
    /// </summary>
    private void AssignInitialTargets()
    {
        BuildAliveTargetList(redUnits, cachedRedTargets);
        BuildAliveTargetList(blueUnits, cachedBlueTargets);

        AssignTargetsFromCache(redUnits, cachedBlueTargets);
        AssignTargetsFromCache(blueUnits, cachedRedTargets);
    }

    /// <summary>
    /// The enemy list is matched to its cache by reference, so any list other than redUnits uses
    /// Blue's cache.
    /// </summary>
    private void AssignTargetsToUnits(List<GameObject> unitsToAssign, List<GameObject> enemyUnits)
    {
        List<Transform> enemyTargets = enemyUnits == redUnits ? cachedRedTargets : cachedBlueTargets;
        BuildAliveTargetList(enemyUnits, enemyTargets);
        AssignTargetsFromCache(unitsToAssign, enemyTargets);
    }

    /// <summary>
    /// Only units with a UnitHealth that is not dead become targets.
    /// </summary>
    private void BuildAliveTargetList(List<GameObject> units, List<Transform> targetList)
    {
        targetList.Clear();

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            UnitHealth health = FindUnitHealth(unit);

            if (health != null && !health.IsDead())
                targetList.Add(unit.transform);
        }
    }

    /// <summary>
    /// With no living enemies it returns, and units keep any target they had. Each living unit
    /// draws on its own, so several can share one target.
    /// </summary>
    private void AssignTargetsFromCache(List<GameObject> unitsToAssign, List<Transform> possibleTargets)
    {
        if (possibleTargets.Count == 0)
            return;

        foreach (GameObject unit in unitsToAssign)
        {
            if (unit == null)
                continue;

            UnitHealth health = FindUnitHealth(unit);

            if (health == null || health.IsDead())
                continue;

            Transform target = possibleTargets[UnityEngine.Random.Range(0, possibleTargets.Count)];
            AssignTargetToUnit(unit, target);
        }
    }

    /// <summary>
    /// Same component order as AssignPortalToUnit. RedBasicLocomotion stores its target in
    /// BlueGolem on both teams.
    /// </summary>
    private void AssignTargetToUnit(GameObject unit, Transform target)
    {
        if (unit == null)
            return;

        RedBasicLocomotion golem = unit.GetComponent<RedBasicLocomotion>();

        if (golem != null)
        {
            golem.BlueGolem = target;
            return;
        }

        RangerLocomotion ranger = unit.GetComponent<RangerLocomotion>();

        if (ranger != null)
        {
            ranger.target = target;
            return;
        }

        BomberLocomotion bomber = unit.GetComponent<BomberLocomotion>();

        if (bomber != null)
        {
            bomber.target = target;
            return;
        }

        MageLocomotion mage = unit.GetComponent<MageLocomotion>();

        if (mage != null)
        {
            mage.target = target;
            return;
        }

        SpearmanLocomotion spearman = unit.GetComponent<SpearmanLocomotion>();

        if (spearman != null)
        {
            spearman.target = target;
            return;
        }

        EliteSpearmanLocomotion elite = unit.GetComponent<EliteSpearmanLocomotion>();

        if (elite != null)
        {
            elite.target = target;
            return;
        }

        BlueHeroLocomotion blueHero = unit.GetComponent<BlueHeroLocomotion>();

        if (blueHero != null)
        {
            blueHero.target = target;
            return;
        }

        HeroLocomotion hero = unit.GetComponent<HeroLocomotion>();

        if (hero != null)
            hero.target = target;
    }

    /// <summary>
    /// Prunes destroyed units from both teams and the type dictionary on every call. It must not be
    /// called while redUnits, blueUnits or unitTypeLookup is being enumerated.
    /// </summary>
    private int CountAliveUnits(List<GameObject> units)
    {
        CleanupNullReferences();

        int count = 0;

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            UnitHealth health = FindUnitHealth(unit);

            if (health != null && !health.IsDead())
                count++;
        }

        return count;
    }

    /// <summary>
    /// Looks on the object, then its parents, then its children including inactive ones; the first
    /// UnitHealth found decides.
    /// </summary>
    private UnitHealth FindUnitHealth(GameObject obj)
    {
        if (obj == null)
            return null;

        UnitHealth exact = obj.GetComponent<UnitHealth>();

        if (exact != null)
            return exact;

        UnitHealth parent = obj.GetComponentInParent<UnitHealth>();

        if (parent != null)
            return parent;

        return obj.GetComponentInChildren<UnitHealth>(true);
    }

    /// <summary>
    /// Null portals and portals without UnitHealth read as alive.
    /// </summary>
    private bool PortalIsDead(Transform portal)
    {
        if (portal == null)
            return false;

        UnitHealth health = FindUnitHealth(portal.gameObject);

        return health != null && health.IsDead();
    }

    /// <summary>
    /// Uses the hero locomotion components directly rather than unitTypeLookup. An empty team
    /// returns false, a case CheckEmergencyFullWaves covers with its own alive check.
    /// </summary>
    private bool TeamHasOnlyHeroesAlive(List<GameObject> units)
    {
        int aliveCount = 0;
        int heroCount = 0;

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            UnitHealth health = FindUnitHealth(unit);

            if (health == null || health.IsDead())
                continue;

            aliveCount++;

            if (unit.GetComponent<HeroLocomotion>() != null || unit.GetComponent<BlueHeroLocomotion>() != null)
                heroCount++;
        }

        return aliveCount > 0 && aliveCount == heroCount;
    }

    /// <summary>
    /// Unity's null comparison is true for destroyed objects, so this drops units destroyed by
    /// other scripts.
    /// </summary>
    private void CleanupNullReferences()
    {
        redUnits.RemoveAll(u => u == null);
        blueUnits.RemoveAll(u => u == null);

        staleUnitTypeKeys.Clear();

        foreach (KeyValuePair<GameObject, UnitType> kvp in unitTypeLookup)
        {
            if (kvp.Key == null)
                staleUnitTypeKeys.Add(kvp.Key);
        }

        foreach (GameObject staleKey in staleUnitTypeKeys)
            unitTypeLookup.Remove(staleKey);
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, but the lists are cleared now, so counts read
    /// zero at once. Recorded types and target caches are dropped too.
    /// </summary>
    private void ClearCurrentBattleUnits()
    {
        foreach (GameObject unit in redUnits)
        {
            if (unit != null)
                Destroy(unit);
        }

        foreach (GameObject unit in blueUnits)
        {
            if (unit != null)
                Destroy(unit);
        }

        redUnits.Clear();
        blueUnits.Clear();
        unitTypeLookup.Clear();
        cachedRedTargets.Clear();
        cachedBlueTargets.Clear();
    }

    /// <summary>
    /// Public entry that spawns a given number of one type for a team outside the wave flow. It
    /// applies the same limits as waves, registers the units under their own analytics wave and
    /// aims only the new units at random living enemies. Units over the limit or failing placement
    /// are handed to AddBonus. The summary log here is not gated by debugSpawner.
    /// </summary>
    public void SpawnTikTokUnit(bool forRedTeam, UnitType unitType, int count, string sourceName)
    {
        if (count <= 0)
            return;

        Transform spawnPoint = forRedTeam ? redSpawnPoint : blueSpawnPoint;
        Transform enemyPortal = forRedTeam ? bluePortal : redPortal;
        string enemyPortalTag = forRedTeam ? "BluePortal" : "RedPortal";
        string teamName = forRedTeam ? "Red" : "Blue";

        List<GameObject> teamUnits = forRedTeam ? redUnits : blueUnits;
        List<GameObject> enemyUnits = forRedTeam ? blueUnits : redUnits;
        List<GameObject> spawnedThisCall = new List<GameObject>();

        Dictionary<UnitType, int> indexes = GetCurrentUnitIndexes(teamUnits);

        int availableSlots = GetAvailableSpawnSlots(teamUnits, unitType);
        int allowedNow = Mathf.Min(count, availableSlots);
        int limitedNow = count - allowedNow;

        // The analytics wave is opened even when no unit fits.
        int waveId = BattleAnalyticsManager.BeginWave(teamName, "TikTok " + sourceName, "DIRECT TIKTOK SPAWN");
        int actuallySpawned = SpawnUnitGroup(unitType, allowedNow, "TikTok " + sourceName, forRedTeam, spawnPoint, teamUnits, enemyPortal, enemyPortalTag, teamName, indexes, spawnedThisCall);

        foreach (GameObject unitObj in spawnedThisCall)
        {
            if (unitObj != null)
                BattleAnalyticsManager.RegisterSpawn(unitObj, teamName, unitType, waveId, "TikTok " + sourceName, "DIRECT TIKTOK SPAWN");
        }

        AssignTargetsToUnits(spawnedThisCall, enemyUnits);

        int failedSpawn = allowedNow - actuallySpawned;
        int returnToQueue = limitedNow + failedSpawn;

        if (returnToQueue > 0 && GiftInteractionManager.Instance != null)
            GiftInteractionManager.Instance.AddBonus(teamName, unitType, returnToQueue);

        if (limitedNow > 0)
        {
            Debug.Log(
                "DIRECT TIKTOK FIELD LIMIT | Team=" + teamName +
                " | Unit=" + unitType +
                " | Requested=" + count +
                " | AllowedNow=" + allowedNow +
                " | DeferredToNextWaves=" + limitedNow +
                " | Source=" + sourceName);
        }

        if (failedSpawn > 0)
        {
            Debug.LogWarning(
                "DIRECT TIKTOK SPAWN FAILED | Team=" + teamName +
                " | Unit=" + unitType +
                " | Failed=" + failedSpawn +
                " | ReturnedToNextWaveQueue");
        }

        Debug.Log(
            "TIKTOK SPAWN | Team=" + teamName +
            " | Unit=" + unitType +
            " | Requested=" + count +
            " | Allowed=" + allowedNow +
            " | Spawned=" + actuallySpawned +
            " | QueuedForLater=" + returnToQueue +
            " | Source=" + sourceName
        );
    }

    // ============================================================
    // BUILT-IN ARCHETYPES
    // ============================================================

    private void BuildDefaultArchetypesIfNeeded()
    {
        // The inspector list is kept only when useBuiltInArchetypes is false and the list has
        // entries. Otherwise it is cleared and refilled, so with the flag on, any inspector
        // archetypes are discarded.
        if (!useBuiltInArchetypes && archetypes.Count > 0)
            return;

        // Seven Standard, four Rare and five Legendary archetypes follow. With weights 85, 14 and
        // 1, a random pick lands on a given Standard one roughly 12% of the time and a given
        // Legendary one about 0.2%. Every counter id below names an archetype defined here.
        archetypes.Clear();

        // ------------------------------------------------------------
        // TOP 10 COMP WAVE ARCHETYPES
        // ------------------------------------------------------------

        AddArchetype(
            "Balanced Army", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Mage, 2),
                NewUnit(UnitType.Bomber, 2),
                NewUnit(UnitType.Spearman, 2),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 4)
            },
            new List<string> { "Chaos Legion", "Ranger Wall", "Fortress" }
        );

        AddArchetype(
            "Mage Kingdom", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Mage, 6),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 4)
            },
            new List<string> { "Anti-Mage Force", "Assassin Squad", "Ranger Wall" }
        );

        AddArchetype(
            "Bomber Brigade", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Bomber, 4),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 5)
            },
            new List<string> { "Ranger Wall", "Hero Legion", "Assassin Squad" }
        );

        AddArchetype(
            "Ranger Wall", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Ranger, 8),
                NewUnit(UnitType.Golem, 6)
            },
            new List<string> { "Bomber Brigade", "Apocalypse", "Champions of the Realm" }
        );

        AddArchetype(
            "Spear Phalanx", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Spearman, 6),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 4)
            },
            new List<string> { "Mage Kingdom", "Artillery Corps", "Glass Cannon" }
        );

        // Swarm Army is Legendary although listed in the first group; tier, not position, sets how
        // often it is drawn.
        AddArchetype(
            "Swarm Army", ArchetypeTier.Legendary,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Golem, 10),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Spearman, 2)
            },
            new List<string> { "Bomber Brigade", "Glass Cannon", "Apocalypse" }
        );

        AddArchetype(
            "Anti-Mage Force", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.EliteSpearman, 4),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 4)
            },
            new List<string> { "Fortress", "Royal Guard", "Spear Phalanx" }
        );

        // With a single counter, a counter pick against Chaos Legion always yields Balanced Army.
        AddArchetype(
            "Chaos Legion", ArchetypeTier.Standard,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.Mage, 3),
                NewUnit(UnitType.Bomber, 3),
                NewUnit(UnitType.Ranger, 3),
                NewUnit(UnitType.Spearman, 3),
                NewUnit(UnitType.Golem, 3)
            },
            new List<string> { "Balanced Army" }
        );

        AddArchetype(
            "Hero Legion", ArchetypeTier.Rare,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 3),
                NewUnit(UnitType.Mage, 3),
                NewUnit(UnitType.Ranger, 2),
                NewUnit(UnitType.Golem, 6)
            },
            new List<string> { "Royal Guard", "Anti-Mage Force", "Spear Phalanx" }
        );

        AddArchetype(
            "Fortress", ArchetypeTier.Rare,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 1),
                NewUnit(UnitType.Golem, 8),
                NewUnit(UnitType.Spearman, 6),
                NewUnit(UnitType.Ranger, 2)
            },
            new List<string> { "Mage Kingdom", "Artillery Corps", "Glass Cannon" }
        );

        // ------------------------------------------------------------
        // EXTRA UNIQUE CUSTOM ARCHETYPES
        // ------------------------------------------------------------

        AddArchetype(
            "Assassin Squad", ArchetypeTier.Rare,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 3),
                NewUnit(UnitType.EliteSpearman, 4),
                NewUnit(UnitType.Ranger, 4),
                NewUnit(UnitType.Golem, 2)
            },
            new List<string> { "Swarm Army", "Fortress", "Spear Phalanx" }
        );

        AddArchetype(
            "Artillery Corps", ArchetypeTier.Rare,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 1),
                NewUnit(UnitType.Mage, 8),
                NewUnit(UnitType.Bomber, 2),
                NewUnit(UnitType.Golem, 2)
            },
            new List<string> { "Assassin Squad", "Champions of the Realm", "Hero Legion" }
        );

        AddArchetype(
            "Glass Cannon", ArchetypeTier.Legendary,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 1),
                NewUnit(UnitType.Mage, 5),
                NewUnit(UnitType.Bomber, 5),
                NewUnit(UnitType.Ranger, 2)
            },
            new List<string> { "Assassin Squad", "Ranger Wall", "Hero Legion" }
        );

        AddArchetype(
            "Champions of the Realm", ArchetypeTier.Legendary,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 4),
                NewUnit(UnitType.EliteSpearman, 4),
                NewUnit(UnitType.Ranger, 4)
            },
            new List<string> { "Royal Guard", "Fortress", "Apocalypse" }
        );

        AddArchetype(
            "Apocalypse", ArchetypeTier.Legendary,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 3),
                NewUnit(UnitType.Bomber, 8),
                NewUnit(UnitType.Mage, 6)
            },
            new List<string> { "Assassin Squad", "Champions of the Realm", "Hero Legion" }
        );

        AddArchetype(
            "Royal Guard", ArchetypeTier.Legendary,
            new List<ArchetypeUnitData>
            {
                NewUnit(UnitType.Hero, 2),
                NewUnit(UnitType.EliteSpearman, 8),
                NewUnit(UnitType.Golem, 4)
            },
            new List<string> { "Mage Kingdom", "Artillery Corps", "Apocalypse" }
        );
    }

    /// <summary>
    /// Builds one roster line; counts here are full-wave sizes before armyFraction scaling.
    /// </summary>
    private ArchetypeUnitData NewUnit(UnitType unitType, int count)
    {
        return new ArchetypeUnitData
        {
            unitType = unitType,
            count = count
        };
    }

    /// <summary>
    /// The passed lists are stored by reference, and the archetype is appended after any already
    /// present.
    /// </summary>
    private void AddArchetype(
        string id,
        ArchetypeTier tier,
        List<ArchetypeUnitData> units,
        List<string> counters)
    {
        BattleArchetype archetype = new BattleArchetype
        {
            archetypeId = id,
            tier = tier,
            units = units,
            counterArchetypeIds = counters
        };

        archetypes.Add(archetype);
    }
}
