/*
 * Spawns the red and blue teams from per-team prefab lists at random NavMesh points around each
 * spawn point, then wires every spawned unit to its opponents. Start spawns both teams first and
 * only then assigns targets, because each unit's initial target is drawn from the other team's
 * spawned list. Each unit gets a UnitBattleStats component if it lacks one, and its stats are
 * named; whichever supported locomotion component it has receives the enemy portal and a random
 * living enemy as its target. Units that find no NavMesh are skipped, so a team can end up with
 * fewer units than requested.
 */
using System.Collections.Generic;
using UnityEngine;

public class BattleSpawner : MonoBehaviour
{
    /// <summary>
    /// One inspector row: the prefab to spawn, how many copies to make, and the base name given to
    /// each copy's stats.
    /// </summary>
    [System.Serializable]
    public class UnitSpawnData
    {
        public string unitName;
        public GameObject prefab;
        public int count = 1;
    }

    [Header("Red Team Units")]
    public List<UnitSpawnData> redUnitsToSpawn = new List<UnitSpawnData>();

    [Header("Blue Team Units")]
    public List<UnitSpawnData> blueUnitsToSpawn = new List<UnitSpawnData>();

    [Header("Spawn Points")]
    public Transform redSpawnPoint;
    public Transform blueSpawnPoint;

    [Header("Portals")]
    public Transform redPortal;
    public Transform bluePortal;

    [Header("Spawn Settings")]
    public float spawnRadius = 5f;

    [Header("Debug")]
    public bool debugSpawner = true;

    /// <summary>
    /// Units actually spawned per team; filled during spawning and read when assigning initial
    /// targets.
    /// </summary>
    private List<GameObject> redUnits = new List<GameObject>();
    private List<GameObject> blueUnits = new List<GameObject>();

    void Start()
    {
        SpawnTeams();
        AssignInitialTargets();
    }

    void SpawnTeams()
    {
        // Red units are sent toward the blue portal and blue units toward the red one.
        SpawnTeam(
            redUnitsToSpawn,
            redSpawnPoint,
            redUnits,
            bluePortal,
            "BluePortal",
            "Red"
        );

        SpawnTeam(
            blueUnitsToSpawn,
            blueSpawnPoint,
            blueUnits,
            redPortal,
            "RedPortal",
            "Blue"
        );
    }

    void SpawnTeam(
        List<UnitSpawnData> unitsToSpawn,
        Transform spawnPoint,
        List<GameObject> spawnedUnits,
        Transform enemyPortal,
        string enemyPortalTag,
        string teamName
    )
    {
        // A team without a spawn point spawns nothing; entries with no prefab are skipped, and a
        // count of 0 or less spawns none.
        if (spawnPoint == null)
        {
            return;
        }

        foreach (UnitSpawnData unitData in unitsToSpawn)
        {
            if (unitData.prefab == null)
            {
                continue;
            }

            for (int i = 0; i < unitData.count; i++)
            {
                GameObject unit = SpawnOnNavMesh(unitData.prefab, spawnPoint.position);

                if (unit == null)
                {
                    continue;
                }

                // Add/get shared stats component for every spawned unit
                UnitBattleStats stats = unit.GetComponent<UnitBattleStats>();

                if (stats == null)
                {
                    stats = unit.AddComponent<UnitBattleStats>();
                }

                stats.unitName = unitData.unitName;
                // The index is 1-based and restarts for each entry; attempts that found no NavMesh
                // still use up a number, so if the second of three copies fails, the others are
                // numbered 1 and 3.
                stats.unitIndex = i + 1;

                if (debugSpawner)
                {
                    Debug.Log("Created stats for " + stats.FullName + " | Team: " + teamName);
                }

                spawnedUnits.Add(unit);

                // Point the unit's locomotion at the enemy portal.
                AssignPortalToUnit(unit, enemyPortal, enemyPortalTag);
            }
        }
    }

    GameObject SpawnOnNavMesh(GameObject prefab, Vector3 center)
    {
        // The offset comes from a unit sphere scaled by spawnRadius, with y reset to the center's
        // height, so it lies on a flat disc; with radius 5 the point is up to 5 units away
        // horizontally.
        Vector3 randomPoint = center + Random.insideUnitSphere * spawnRadius;
        randomPoint.y = center.y;

        UnityEngine.AI.NavMeshHit hit;

        // SamplePosition looks for the nearest NavMesh point within spawnRadius of that random
        // point, across all areas; if none is found, the caller skips this copy. The prefab's own
        // rotation is kept.
        if (UnityEngine.AI.NavMesh.SamplePosition(randomPoint, out hit, spawnRadius, UnityEngine.AI.NavMesh.AllAreas))
        {
            return Instantiate(prefab, hit.position, prefab.transform.rotation);
        }

        return null;
    }

    void AssignPortalToUnit(GameObject unit, Transform enemyPortal, string enemyPortalTag)
    {
        // Locomotion types are tried in a fixed order and the first one found on the unit wins; a
        // unit with none of them keeps no portal reference, and nothing is logged.
        RedBasicLocomotion redBasic = unit.GetComponent<RedBasicLocomotion>();
        if (redBasic != null)
        {
            redBasic.enemyPortal = enemyPortal;
            redBasic.enemyPortalTag = enemyPortalTag;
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

        EliteSpearmanLocomotion eliteSpearman = unit.GetComponent<EliteSpearmanLocomotion>();
        if (eliteSpearman != null)
        {
            eliteSpearman.enemyPortal = enemyPortal;
            eliteSpearman.enemyPortalTag = enemyPortalTag;
            return;
        }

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
            return;
        }
    }

    /// <summary>
    /// Each unit draws its own random target independently, so several units can share one target;
    /// if the other team has no living unit with UnitHealth, the target is null.
    /// </summary>
    void AssignInitialTargets()
    {
        // Red units attack Blue
        foreach (GameObject redUnit in redUnits)
        {
            Transform target = GetRandomAliveUnit(blueUnits);
            AssignTargetToUnit(redUnit, target);
        }

        // Blue units attack Red
        foreach (GameObject blueUnit in blueUnits)
        {
            Transform target = GetRandomAliveUnit(redUnits);
            AssignTargetToUnit(blueUnit, target);
        }
    }

    Transform GetRandomAliveUnit(List<GameObject> units)
    {
        // Destroyed entries read as null and are skipped; units without a UnitHealth component can
        // never be chosen.
        List<GameObject> alive = new List<GameObject>();

        foreach (GameObject unit in units)
        {
            if (unit == null)
            {
                continue;
            }

            UnitHealth health = unit.GetComponent<UnitHealth>();

            if (health != null && !health.IsDead())
            {
                alive.Add(unit);
            }
        }

        if (alive.Count == 0)
        {
            return null;
        }

        return alive[Random.Range(0, alive.Count)].transform;
    }

    void AssignTargetToUnit(GameObject unit, Transform target)
    {
        // Uses the same lookup order as AssignPortalToUnit; RedBasicLocomotion takes its target
        // through the BlueGolem field rather than a field named target.
        RedBasicLocomotion redBasic = unit.GetComponent<RedBasicLocomotion>();
        if (redBasic != null)
        {
            redBasic.BlueGolem = target;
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

        EliteSpearmanLocomotion eliteSpearman = unit.GetComponent<EliteSpearmanLocomotion>();
        if (eliteSpearman != null)
        {
            eliteSpearman.target = target;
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
        {
            hero.target = target;
            return;
        }
    }
}
