/*
 * Runs a staged combat load test in a Unity scene, one stage after another. For each stage it
 * spawns the requested units per team inactive on the NavMesh around two spawn points, points them
 * at the enemy portal and at random enemy units, activates them in batches, and then records frame
 * times, memory peaks, GC counts and log message counts until one side has no living units, the
 * time limit passes or an abort is requested. After each stage it destroys the tracked units and
 * known projectiles, logs a summary and can append a CSV row. The coroutines and Update share
 * state through the fields: the unit lists, and metric counters that Update only fills while
 * stageMeasuring is true.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Profiling;

public class BattleSpawnerTest : MonoBehaviour
{
    /// <summary>
    /// Selects which prefab pair a spawn uses and tags each spawned unit, so per-type counts such
    /// as the live bomber total can be read back from unitTypes.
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

    /// <summary>
    /// One prefab pair per unit type; GetPrefabData returns the first entry whose type matches, so
    /// a later duplicate entry for the same type is never used.
    /// </summary>
    [Serializable]
    public class UnitPrefabData
    {
        public UnitType unitType;
        public GameObject redPrefab;
        public GameObject bluePrefab;
    }

    /// <summary>
    /// How many units of one type each team gets in a stage; red and blue always receive the same
    /// count.
    /// </summary>
    [Serializable]
    public class StageUnitAmount
    {
        public UnitType unitType;

        [Min(0)]
        public int countPerTeam;
    }

    /// <summary>
    /// A stage ends when a team has no living units or after maximumDuration seconds of real time,
    /// measured from the moment metrics start rather than from spawning.
    /// </summary>
    [Serializable]
    public class StressStage
    {
        /// <summary>
        /// Used in every log line and in the CSV Stage column; a blank name is replaced by "Stage
        /// N" in RunStage.
        /// </summary>
        public string stageName = "Stress Stage";

        [Min(1f)]
        public float maximumDuration = 60f;

        public List<StageUnitAmount> unitsPerTeam = new List<StageUnitAmount>();
    }

    [Header("Spawn Points")]
    public Transform redSpawnPoint;
    public Transform blueSpawnPoint;

    [Header("Unit Prefabs")]
    [Tooltip("Assign the same Red and Blue prefabs used by the normal battle spawner.")]
    public List<UnitPrefabData> unitPrefabs = new List<UnitPrefabData>();

    /// <summary>
    /// Red units are given the blue portal and blue units the red portal in
    /// AssignPortalsToAllUnits.
    /// </summary>
    [Header("Portals")]
    [Tooltip("Used only as the fallback target after enemy units are gone.")]
    public Transform redPortal;
    public Transform bluePortal;

    [Header("Test Plan")]
    public bool startAutomatically = true;
    /// <summary>
    /// When true, customStages is ignored and the plan from BuildBuiltInPlan is used.
    /// </summary>
    public bool useBuiltInStressPlan = true;
    public List<StressStage> customStages = new List<StressStage>();

    /// <summary>
    /// Used both as the radius of the random disc around the spawn point and as the largest
    /// distance NavMesh.SamplePosition may move a candidate point.
    /// </summary>
    [Header("Spawn Load")]
    [Min(1f)]
    public float spawnRadius = 15f;

    /// <summary>
    /// Number of random points tried per unit; when all of them miss the NavMesh the unit is
    /// skipped and the team ends up with fewer units than requested.
    /// </summary>
    [Min(1)]
    public int navMeshSpawnAttempts = 30;

    /// <summary>
    /// Shared by spawning, which yields after this many spawn attempts, and by activation, which
    /// turns on up to this many units per team each frame.
    /// </summary>
    [Min(1)]
    public int spawnBatchSize = 20;

    /// <summary>
    /// When false, all spawning and activation of a stage happens inside a single frame.
    /// </summary>
    public bool yieldOneFrameBetweenBatches = true;

    [Header("Stage Timing")]
    [Min(0f)]
    public float firstStageDelay = 1f;

    /// <summary>
    /// Wait after activation and before metrics are reset, so the activation spike stays out of the
    /// stage numbers.
    /// </summary>
    [Min(0f)]
    public float activationGracePeriod = 1.5f;

    [Min(0f)]
    public float cleanupPause = 3f;

    /// <summary>
    /// Seconds between alive counts; the win check is throttled because each count looks up
    /// UnitHealth on every tracked unit.
    /// </summary>
    [Min(0.05f)]
    public float winnerCheckInterval = 0.5f;

    [Header("Metrics")]
    [Min(0.5f)]
    public float consoleLogInterval = 5f;

    public bool writeCsvReport = true;
    /// <summary>
    /// Read only in OnEnable, so changing it while the component is enabled has no effect until the
    /// next enable.
    /// </summary>
    public bool countWarningsAndErrors = true;

    [Header("Cleanup")]
    public bool cleanupKnownProjectiles = true;

    [Header("Manual Control")]
    public bool enableAbortKey = true;
    public KeyCode abortKey = KeyCode.F8;

    /// <summary>
    /// Every unit spawned in the current stage, including ones destroyed in combat, which then
    /// compare equal to null; cleared in CleanupStage.
    /// </summary>
    private readonly List<GameObject> redUnits = new List<GameObject>();
    private readonly List<GameObject> blueUnits = new List<GameObject>();
    /// <summary>
    /// Maps each spawned unit to its type for CountAliveByType; the keys cover both teams.
    /// </summary>
    private readonly Dictionary<GameObject, UnitType> unitTypes = new Dictionary<GameObject, UnitType>();
    /// <summary>
    /// Cleared and refilled on every target assignment, holding the transforms of one team's
    /// non-null units.
    /// </summary>
    private readonly List<Transform> redTargetCache = new List<Transform>();
    private readonly List<Transform> blueTargetCache = new List<Transform>();
    /// <summary>
    /// Raw unscaled frame times of the current stage in seconds, kept for the 1% low calculation;
    /// the list still grows past its initial capacity.
    /// </summary>
    private readonly List<float> stageFrameTimes = new List<float>(12000);

    private Coroutine testRoutine;
    private bool testRunning;
    private bool abortRequested;

    /// <summary>
    /// Gate for per-frame sampling in Update; set only by ResetStageMetrics and cleared when a
    /// stage ends or is cleaned up.
    /// </summary>
    private bool stageMeasuring;
    private int stageFrameCount;
    private float stageFrameTimeTotal;
    private float stageWorstFrameMs;
    /// <summary>
    /// The interval fields cover only the frames since the last console log line and are zeroed by
    /// LogMetrics.
    /// </summary>
    private int intervalFrameCount;
    private float intervalFrameTime;
    private float intervalWorstFrameMs;
    private float nextConsoleLogTime;
    /// <summary>
    /// Highest memory readings seen during the stage, seeded with the current values when
    /// measurement starts.
    /// </summary>
    private long peakAllocatedBytes;
    private long peakReservedBytes;
    private long peakMonoBytes;
    /// <summary>
    /// Running totals over the whole lifetime of the component; per-stage figures are these minus
    /// the stageStart snapshots.
    /// </summary>
    private int warningCount;
    private int errorCount;
    private int exceptionCount;
    private int stageStartWarnings;
    private int stageStartErrors;
    private int stageStartExceptions;
    private int stageStartGCCollections;

    private string currentStageName = "None";
    private int currentStageIndex = -1;
    private string csvPath;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Subscribes to the global log stream so that warnings, errors and exceptions logged during a
    /// stage can be counted.
    /// </summary>
    private void OnEnable()
    {
        if (countWarningsAndErrors)
            Application.logMessageReceived += HandleLogMessage;
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, so this is also fine when counting was
    /// turned off.
    /// </summary>
    private void OnDisable()
    {
        Application.logMessageReceived -= HandleLogMessage;
    }

    /// <summary>
    /// The CSV file and its header are created before any stage runs, so each stage summary only
    /// has to append one row.
    /// </summary>
    private void Start()
    {
        if (!ValidateSetup())
            return;

        if (writeCsvReport)
            CreateCsvReport();

        Debug.Log("[STRESS TEST READY] Standalone BattleSpawnerTest active. Make sure BattleSpawner2 is disabled. Camera shake and all combat effects are unchanged.");

        if (startAutomatically)
            StartStressTest();
    }

    /// <summary>
    /// The abort key is polled here because the stage coroutines only read the abortRequested flag.
    /// </summary>
    private void Update()
    {
        if (enableAbortKey && testRunning && Input.GetKeyDown(abortKey))
            AbortStressTest();

        if (!stageMeasuring)
            return;

        // Unscaled time keeps the FPS figures independent of Time.timeScale; a zero delta, as when
        // time is paused, would skew the averages and is skipped.
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0f)
            return;

        stageFrameCount++;
        stageFrameTimeTotal += dt;
        stageFrameTimes.Add(dt);

        // Worked example: a dt of 0.025 s is 25 ms, which becomes the new worst frame if it beats
        // both the stage and window maxima.
        float frameMs = dt * 1000f;
        if (frameMs > stageWorstFrameMs)
            stageWorstFrameMs = frameMs;

        intervalFrameCount++;
        intervalFrameTime += dt;
        if (frameMs > intervalWorstFrameMs)
            intervalWorstFrameMs = frameMs;

        // Memory is sampled every measured frame so short peaks between console logs are still
        // caught.
        SampleMemoryPeaks();
    }

    [ContextMenu("Start Stress Test")]
    public void StartStressTest()
    {
        // testRunning is set on the coroutine's first step, which Unity runs inside
        // StartCoroutine, so a second call in the same frame is also rejected.
        if (testRunning)
        {
            Debug.LogWarning("[STRESS] Test is already running.");
            return;
        }

        if (!ValidateSetup())
            return;

        abortRequested = false;
        testRoutine = StartCoroutine(RunStressTest());
    }

    [ContextMenu("Abort Stress Test")]
    public void AbortStressTest()
    {
        if (!testRunning)
            return;

        abortRequested = true;
        Debug.LogWarning("[STRESS] Abort requested. Current stage will be cleaned up.");
    }

    private IEnumerator RunStressTest()
    {
        testRunning = true;

        // The built-in plan is rebuilt on each run, while customStages is used as the same list
        // instance.
        List<StressStage> stages = useBuiltInStressPlan ? BuildBuiltInPlan() : customStages;

        if (stages == null || stages.Count == 0)
        {
            Debug.LogError("[STRESS] No stages are configured.");
            testRunning = false;
            yield break;
        }

        Debug.Log($"[STRESS TEST START] Stages={stages.Count} | Expected worst-case duration is roughly 16-20 minutes. | AbortKey={abortKey}");

        if (firstStageDelay > 0f)
            yield return new WaitForSecondsRealtime(firstStageDelay);

        // Each stage is followed by CleanupStage even when it was aborted midway, so no units from
        // one stage carry into the next or stay behind after an abort.
        for (int i = 0; i < stages.Count; i++)
        {
            if (abortRequested)
                break;

            currentStageIndex = i;
            yield return RunStage(stages[i], i + 1, stages.Count);
            yield return CleanupStage();

            // The pause between stages is skipped on abort so the test ends right after cleanup.
            if (!abortRequested && cleanupPause > 0f)
                yield return new WaitForSecondsRealtime(cleanupPause);
        }

        // Clears the gate again in case the last stage ended in a way that left it set.
        stageMeasuring = false;

        if (abortRequested)
            Debug.LogWarning("[STRESS TEST ABORTED] Cleanup complete.");
        else
            Debug.Log($"[STRESS TEST COMPLETE] All stages finished.{(writeCsvReport ? " CSV=" + csvPath : "")}");

        currentStageName = "None";
        currentStageIndex = -1;
        testRunning = false;
        testRoutine = null;
    }

    /// <summary>
    /// Order is spawn everything inactive, wire portals and targets, activate in batches, wait,
    /// reset metrics, then poll each frame for a winner or a timeout. If an abort arrives during
    /// spawning the method returns before metrics are started, so no summary and no CSV row are
    /// written for that stage.
    /// </summary>
    private IEnumerator RunStage(StressStage stage, int displayedIndex, int totalStages)
    {
        currentStageName = string.IsNullOrWhiteSpace(stage.stageName) ? $"Stage {displayedIndex}" : stage.stageName;

        Debug.Log($"\n[STRESS STAGE PREPARE] {displayedIndex}/{totalStages} | {currentStageName} | PerTeam={FormatComposition(stage)} | MaxDuration={stage.maximumDuration.ToString("0.0", Invariant)}s");

        // Sum of all positive counts, e.g. Bomber 10 plus Golem 50 gives 60 per team; it is logged
        // beside the real spawn totals, which may be lower.
        int requestedPerTeam = GetRequestedCountPerTeam(stage);
        int redSpawned = 0;
        int blueSpawned = 0;

        foreach (StageUnitAmount amount in stage.unitsPerTeam)
        {
            if (abortRequested)
                yield break;

            if (amount == null || amount.countPerTeam <= 0)
                continue;

            // Red is spawned before blue for each entry; the callback adds the number actually
            // placed into the local total, since an iterator method cannot take ref or out
            // parameters.
            yield return SpawnInactiveUnits(
                true,
                amount.unitType,
                amount.countPerTeam,
                spawned => redSpawned += spawned);

            if (abortRequested)
                yield break;

            yield return SpawnInactiveUnits(
                false,
                amount.unitType,
                amount.countPerTeam,
                spawned => blueSpawned += spawned);
        }

        // Portals and targets are set while units are still inactive, so every unit already has
        // them when it is turned on.
        AssignPortalsToAllUnits();
        AssignTargetsToAllUnits();
        yield return ActivateTeamsInBatches();

        // After one frame every activated unit has had Start run, and targets are then picked
        // again from the lists as they stand at that point.
        yield return null;
        AssignTargetsToAllUnits();

        if (activationGracePeriod > 0f)
            yield return new WaitForSecondsRealtime(activationGracePeriod);

        // Metrics start only here, after spawning, activation and the grace period, so those
        // frames are left out of the FPS, memory and log counts.
        ResetStageMetrics();
        Debug.Log($"[STRESS STAGE START] {currentStageName} | RequestedPerTeam={requestedPerTeam} | SpawnedRed={redSpawned} | SpawnedBlue={blueSpawned} | TotalActive={redSpawned + blueSpawned}");

        float stageStartTime = Time.realtimeSinceStartup;
        float nextWinnerCheck = stageStartTime + winnerCheckInterval;
        string result = "Timeout";
        int finalRedAlive = 0;
        int finalBlueAlive = 0;

        while (!abortRequested)
        {
            float now = Time.realtimeSinceStartup;
            float elapsed = now - stageStartTime;

            // nextConsoleLogTime was set by ResetStageMetrics to start plus consoleLogInterval, so
            // the first line appears one interval into the stage.
            if (now >= nextConsoleLogTime)
            {
                LogMetrics(elapsed);
                nextConsoleLogTime = now + consoleLogInterval;
            }

            if (now >= nextWinnerCheck)
            {
                finalRedAlive = CountAliveUnits(redUnits);
                finalBlueAlive = CountAliveUnits(blueUnits);

                // Zero alive on both sides is a draw; otherwise the team that still has living
                // units wins, e.g. red 0 and blue 12 gives "Blue".
                if (finalRedAlive <= 0 || finalBlueAlive <= 0)
                {
                    if (finalRedAlive <= 0 && finalBlueAlive <= 0)
                        result = "Draw";
                    else if (finalRedAlive <= 0)
                        result = "Blue";
                    else
                        result = "Red";

                    break;
                }

                nextWinnerCheck = now + winnerCheckInterval;
            }

            // Checked after the winner check, so a wipeout found in the same frame as the time
            // limit is reported as a win, not a timeout.
            if (elapsed >= stage.maximumDuration)
            {
                result = "Timeout";
                finalRedAlive = CountAliveUnits(redUnits);
                finalBlueAlive = CountAliveUnits(blueUnits);
                break;
            }

            // One poll per frame; Update keeps sampling frames while this loop waits.
            yield return null;
        }

        stageMeasuring = false;

        // An abort overrides whatever result was set in the loop, and the alive counts stay at
        // their last sampled values.
        if (abortRequested)
            result = "Aborted";

        float duration = Time.realtimeSinceStartup - stageStartTime;
        LogStageSummary(stage, result, duration, requestedPerTeam, redSpawned, blueSpawned, finalRedAlive, finalBlueAlive);
    }

    /// <summary>
    /// Places up to requestedCount units for one team and type, reports the number actually placed
    /// through onComplete, and reports 0 when the prefab data or the team's prefab is missing.
    /// </summary>
    private IEnumerator SpawnInactiveUnits(bool redTeam, UnitType unitType, int requestedCount, Action<int> onComplete)
    {
        UnitPrefabData data = GetPrefabData(unitType);

        if (data == null)
        {
            Debug.LogWarning($"[STRESS SPAWN] Missing prefab data for {unitType}");
            onComplete?.Invoke(0);
            yield break;
        }

        GameObject prefab = redTeam ? data.redPrefab : data.bluePrefab;

        if (prefab == null)
        {
            Debug.LogWarning($"[STRESS SPAWN] Missing {(redTeam ? "Red" : "Blue")} {unitType} prefab.");
            onComplete?.Invoke(0);
            yield break;
        }

        Transform spawnPoint = redTeam ? redSpawnPoint : blueSpawnPoint;
        List<GameObject> teamList = redTeam ? redUnits : blueUnits;

        int spawned = 0;
        int sinceYield = 0;

        for (int i = 0; i < requestedCount; i++)
        {
            if (abortRequested)
                break;

            // Returns null when every NavMesh sample attempt fails; such a unit is not counted or
            // tracked.
            GameObject unit = SpawnInactiveOnNavMesh(prefab, spawnPoint.position);

            if (unit != null)
            {
                teamList.Add(unit);
                unitTypes[unit] = unitType;

                var stats = unit.GetComponent<UnitBattleStats>();
                if (stats == null)
                    stats = unit.AddComponent<UnitBattleStats>();

                // Names look like "RedGolem"; unitIndex is 1-based and counts only successful
                // spawns within this call, so it starts again at 1 for each stage entry.
                stats.unitName = (redTeam ? "Red" : "Blue") + unitType;
                stats.unitIndex = spawned + 1;
                spawned++;
            }

            // Attempts are counted, not successes, so failed placements also lead to a yield; with
            // a batch size of 20 and 75 units the loop yields after 20, 40 and 60.
            sinceYield++;
            if (yieldOneFrameBetweenBatches && sinceYield >= spawnBatchSize)
            {
                sinceYield = 0;
                yield return null;
            }
        }

        onComplete?.Invoke(spawned);
    }

    /// <summary>
    /// Picks a random point in a horizontal disc around center and snaps it to the nearest NavMesh
    /// position within spawnRadius; the unit takes the prefab's own rotation and is deactivated
    /// right after it is created.
    /// </summary>
    private GameObject SpawnInactiveOnNavMesh(GameObject prefab, Vector3 center)
    {
        for (int attempt = 0; attempt < navMeshSpawnAttempts; attempt++)
        {
            Vector2 circle = UnityEngine.Random.insideUnitCircle * spawnRadius;
            Vector3 candidate = center + new Vector3(circle.x, 0f, circle.y);

            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, spawnRadius, NavMesh.AllAreas))
            {
                GameObject unit = Instantiate(prefab, hit.position, prefab.transform.rotation);
                unit.SetActive(false);
                return unit;
            }
        }

        return null;
    }

    /// <summary>
    /// Alternates one batch of red and one batch of blue per frame so neither team gets a head
    /// start; e.g. 75 per team with batches of 20 takes four rounds.
    /// </summary>
    private IEnumerator ActivateTeamsInBatches()
    {
        int redIndex = 0;
        int blueIndex = 0;

        while (redIndex < redUnits.Count || blueIndex < blueUnits.Count)
        {
            for (int i = 0; i < spawnBatchSize && redIndex < redUnits.Count; i++)
            {
                GameObject unit = redUnits[redIndex++];
                if (unit != null)
                    unit.SetActive(true);
            }

            for (int i = 0; i < spawnBatchSize && blueIndex < blueUnits.Count; i++)
            {
                GameObject unit = blueUnits[blueIndex++];
                if (unit != null)
                    unit.SetActive(true);
            }

            if (yieldOneFrameBetweenBatches)
                yield return null;
        }
    }

    /// <summary>
    /// Red units head for the blue portal and blue units for the red one; the tag string is passed
    /// along with the transform.
    /// </summary>
    private void AssignPortalsToAllUnits()
    {
        foreach (GameObject unit in redUnits)
            AssignPortalToUnit(unit, bluePortal, "BluePortal");

        foreach (GameObject unit in blueUnits)
            AssignPortalToUnit(unit, redPortal, "RedPortal");
    }

    /// <summary>
    /// Both caches are rebuilt before either team is assigned, so each side draws from the other's
    /// current units.
    /// </summary>
    private void AssignTargetsToAllUnits()
    {
        BuildTargetCache(redUnits, redTargetCache);
        BuildTargetCache(blueUnits, blueTargetCache);

        AssignTargets(redUnits, blueTargetCache);
        AssignTargets(blueUnits, redTargetCache);
    }

    private void BuildTargetCache(List<GameObject> sourceUnits, List<Transform> cache)
    {
        cache.Clear();

        foreach (GameObject unit in sourceUnits)
        {
            if (unit != null)
                cache.Add(unit.transform);
        }
    }

    /// <summary>
    /// With no enemies the method returns early and units keep whatever target they already had;
    /// otherwise each unit gets an independent random pick, so several may share a target.
    /// </summary>
    private void AssignTargets(List<GameObject> units, List<Transform> enemyTargets)
    {
        if (enemyTargets.Count == 0)
            return;

        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            // The integer overload of Random.Range excludes its upper bound, so the index stays
            // inside the list.
            Transform selectedTarget = enemyTargets[UnityEngine.Random.Range(0, enemyTargets.Count)];
            AssignTargetToUnit(unit, selectedTarget);
        }
    }

    /// <summary>
    /// Checks the known locomotion components in a fixed order and sets only the first one found,
    /// so a unit carrying both BlueHeroLocomotion and HeroLocomotion is updated through
    /// BlueHeroLocomotion alone; units with none are left unchanged.
    /// </summary>
    private void AssignPortalToUnit(GameObject unit, Transform enemyPortal, string portalTag)
    {
        if (unit == null)
            return;

        RedBasicLocomotion red = unit.GetComponent<RedBasicLocomotion>();
        if (red != null)
        {
            red.enemyPortal = enemyPortal;
            red.enemyPortalTag = portalTag;
            return;
        }

        RangerLocomotion ranger = unit.GetComponent<RangerLocomotion>();
        if (ranger != null)
        {
            ranger.enemyPortal = enemyPortal;
            ranger.enemyPortalTag = portalTag;
            return;
        }

        BomberLocomotion bomber = unit.GetComponent<BomberLocomotion>();
        if (bomber != null)
        {
            bomber.enemyPortal = enemyPortal;
            bomber.enemyPortalTag = portalTag;
            return;
        }

        MageLocomotion mage = unit.GetComponent<MageLocomotion>();
        if (mage != null)
        {
            mage.enemyPortal = enemyPortal;
            mage.enemyPortalTag = portalTag;
            return;
        }

        SpearmanLocomotion spearman = unit.GetComponent<SpearmanLocomotion>();
        if (spearman != null)
        {
            spearman.enemyPortal = enemyPortal;
            spearman.enemyPortalTag = portalTag;
            return;
        }

        EliteSpearmanLocomotion eliteSpearman = unit.GetComponent<EliteSpearmanLocomotion>();
        if (eliteSpearman != null)
        {
            eliteSpearman.enemyPortal = enemyPortal;
            eliteSpearman.enemyPortalTag = portalTag;
            return;
        }

        BlueHeroLocomotion blueHero = unit.GetComponent<BlueHeroLocomotion>();
        if (blueHero != null)
        {
            blueHero.enemyPortal = enemyPortal;
            blueHero.enemyPortalTag = portalTag;
            return;
        }

        HeroLocomotion hero = unit.GetComponent<HeroLocomotion>();
        if (hero != null)
        {
            hero.enemyPortal = enemyPortal;
            hero.enemyPortalTag = portalTag;
        }
    }

    /// <summary>
    /// Same lookup order as AssignPortalToUnit; callers skip null units, so there is no null check
    /// here. RedBasicLocomotion takes its target through the BlueGolem field.
    /// </summary>
    private void AssignTargetToUnit(GameObject unit, Transform selectedTarget)
    {
        RedBasicLocomotion red = unit.GetComponent<RedBasicLocomotion>();
        if (red != null)
        {
            red.BlueGolem = selectedTarget;
            return;
        }

        RangerLocomotion ranger = unit.GetComponent<RangerLocomotion>();
        if (ranger != null)
        {
            ranger.target = selectedTarget;
            return;
        }

        BomberLocomotion bomber = unit.GetComponent<BomberLocomotion>();
        if (bomber != null)
        {
            bomber.target = selectedTarget;
            return;
        }

        MageLocomotion mage = unit.GetComponent<MageLocomotion>();
        if (mage != null)
        {
            mage.target = selectedTarget;
            return;
        }

        SpearmanLocomotion spearman = unit.GetComponent<SpearmanLocomotion>();
        if (spearman != null)
        {
            spearman.target = selectedTarget;
            return;
        }

        EliteSpearmanLocomotion eliteSpearman = unit.GetComponent<EliteSpearmanLocomotion>();
        if (eliteSpearman != null)
        {
            eliteSpearman.target = selectedTarget;
            return;
        }

        BlueHeroLocomotion blueHero = unit.GetComponent<BlueHeroLocomotion>();
        if (blueHero != null)
        {
            blueHero.target = selectedTarget;
            return;
        }

        HeroLocomotion hero = unit.GetComponent<HeroLocomotion>();
        if (hero != null)
            hero.target = selectedTarget;
    }

    /// <summary>
    /// Destroys everything tracked for the stage plus any active bomber and elite spear
    /// projectiles, then waits a frame so the deferred destroys finish before the next stage
    /// spawns.
    /// </summary>
    private IEnumerator CleanupStage()
    {
        stageMeasuring = false;

        // Counted before the lists are cleared so the log can report how many units were tracked
        // for destruction.
        int redTracked = redUnits.Count;
        int blueTracked = blueUnits.Count;

        // Destroy only takes effect at the end of the frame, so units are deactivated first to
        // stop them acting in the meantime.
        DisableAndDestroy(redUnits);
        DisableAndDestroy(blueUnits);

        redUnits.Clear();
        blueUnits.Clear();
        redTargetCache.Clear();
        blueTargetCache.Clear();
        unitTypes.Clear();

        int bombsDestroyed = 0;
        int spearsDestroyed = 0;

        if (cleanupKnownProjectiles)
        {
            // FindObjectsOfType returns only active objects by default, so inactive projectiles
            // are not found here.
            foreach (BomberProjectile projectile in
                     FindObjectsOfType<BomberProjectile>())
            {
                if (projectile == null)
                    continue;

                bombsDestroyed++;
                projectile.gameObject.SetActive(false);
                Destroy(projectile.gameObject);
            }

            foreach (EliteSpearProjectile projectile in
                     FindObjectsOfType<EliteSpearProjectile>())
            {
                if (projectile == null)
                    continue;

                spearsDestroyed++;
                projectile.gameObject.SetActive(false);
                Destroy(projectile.gameObject);
            }
        }

        yield return null;

        Debug.Log(
            $"[STRESS CLEANUP] Stage={currentStageName} | UnitsRequestedForDestroy={redTracked + blueTracked} | BombsDestroyed={bombsDestroyed} | SpearsDestroyed={spearsDestroyed}");
    }

    private void DisableAndDestroy(List<GameObject> units)
    {
        foreach (GameObject unit in units)
        {
            if (unit == null)
                continue;

            unit.SetActive(false);
            Destroy(unit);
        }
    }

    /// <summary>
    /// Clears the per-stage counters and snapshots the running log and GC totals so later reports
    /// show only what happened during this stage.
    /// </summary>
    private void ResetStageMetrics()
    {
        stageFrameCount = 0;
        stageFrameTimeTotal = 0f;
        stageWorstFrameMs = 0f;
        stageFrameTimes.Clear();

        intervalFrameCount = 0;
        intervalFrameTime = 0f;
        intervalWorstFrameMs = 0f;

        // Peaks start at the current readings, so a stage's peak is never below its starting
        // memory.
        peakAllocatedBytes = Profiler.GetTotalAllocatedMemoryLong();
        peakReservedBytes = Profiler.GetTotalReservedMemoryLong();
        peakMonoBytes = Profiler.GetMonoUsedSizeLong();

        stageStartWarnings = warningCount;
        stageStartErrors = errorCount;
        stageStartExceptions = exceptionCount;
        stageStartGCCollections = GetTotalGCCollections();

        nextConsoleLogTime = Time.realtimeSinceStartup + consoleLogInterval;
        stageMeasuring = true;
    }

    /// <summary>
    /// Keeps the highest value of each of the three memory readings independently; they may come
    /// from different frames.
    /// </summary>
    private void SampleMemoryPeaks()
    {
        long allocated = Profiler.GetTotalAllocatedMemoryLong();
        long reserved = Profiler.GetTotalReservedMemoryLong();
        long mono = Profiler.GetMonoUsedSizeLong();

        if (allocated > peakAllocatedBytes)
            peakAllocatedBytes = allocated;

        if (reserved > peakReservedBytes)
            peakReservedBytes = reserved;

        if (mono > peakMonoBytes)
            peakMonoBytes = mono;
    }

    /// <summary>
    /// Writes one console line per interval: live counts, projectile counts, whole-stage and window
    /// FPS, current memory and the log deltas since the stage began, then starts a new window.
    /// </summary>
    private void LogMetrics(float elapsed)
    {
        int redAlive = CountAliveUnits(redUnits);
        int blueAlive = CountAliveUnits(blueUnits);
        int activeAgents = CountActiveNavMeshAgents();
        int bomberCount = CountAliveByType(UnitType.Bomber);
        int bombCount = FindObjectsOfType<BomberProjectile>().Length;
        int spearCount = FindObjectsOfType<EliteSpearProjectile>().Length;
        // FPS is frames over seconds, e.g. 300 frames in 5.0 s gives 60.0; with no frames yet it
        // reports 0.
        float averageFps = stageFrameTimeTotal > 0f ? stageFrameCount / stageFrameTimeTotal : 0f;
        float windowAverageFps = intervalFrameTime > 0f ? intervalFrameCount / intervalFrameTime : 0f;
        long allocated = Profiler.GetTotalAllocatedMemoryLong();
        long reserved = Profiler.GetTotalReservedMemoryLong();
        long mono = Profiler.GetMonoUsedSizeLong();
        int gcDelta = GetTotalGCCollections() - stageStartGCCollections;

        Debug.Log(
            $"[STRESS] Stage={currentStageName} | Time={elapsed.ToString("0.0", Invariant)}s | AliveRed={redAlive} | AliveBlue={blueAlive} | Agents={activeAgents} | Bombers={bomberCount} | Bombs={bombCount} | Spears={spearCount} | AvgFPS={averageFps.ToString("0.0", Invariant)} | WindowFPS={windowAverageFps.ToString("0.0", Invariant)} | WorstFrameMS={stageWorstFrameMs.ToString("0.0", Invariant)} | WindowWorstMS={intervalWorstFrameMs.ToString("0.0", Invariant)} | AllocMB={BytesToMB(allocated)} | ReservedMB={BytesToMB(reserved)} | MonoMB={BytesToMB(mono)} | GC={gcDelta} | Warnings={warningCount - stageStartWarnings} | Errors={errorCount - stageStartErrors} | Exceptions={exceptionCount - stageStartExceptions}");

        intervalFrameCount = 0;
        intervalFrameTime = 0f;
        intervalWorstFrameMs = 0f;
    }

    /// <summary>
    /// Takes a final memory sample so the peaks include the last frame, then logs the summary and,
    /// if enabled, appends the same figures to the CSV.
    /// </summary>
    private void LogStageSummary(StressStage stage, string result, float duration, int requestedPerTeam, int redSpawned, int blueSpawned, int finalRedAlive, int finalBlueAlive)
    {
        SampleMemoryPeaks();

        float averageFps = stageFrameTimeTotal > 0f ? stageFrameCount / stageFrameTimeTotal : 0f;
        float onePercentLowFps = CalculateOnePercentLowFPS();
        int warnings = warningCount - stageStartWarnings;
        int errors = errorCount - stageStartErrors;
        int exceptions = exceptionCount - stageStartExceptions;
        int gcCollections = GetTotalGCCollections() - stageStartGCCollections;

        Debug.Log(
            $"\n[STRESS STAGE SUMMARY]\n" +
            $"Stage={currentStageName}\n" +
            $"Result={result}\n" +
            $"Duration={duration.ToString("0.0", Invariant)}s\n" +
            $"RequestedPerTeam={requestedPerTeam}\n" +
            $"SpawnedRed={redSpawned}\n" +
            $"SpawnedBlue={blueSpawned}\n" +
            $"FinalAliveRed={finalRedAlive}\n" +
            $"FinalAliveBlue={finalBlueAlive}\n" +
            $"AverageFPS={averageFps.ToString("0.0", Invariant)}\n" +
            $"OnePercentLowFPS={onePercentLowFps.ToString("0.0", Invariant)}\n" +
            $"WorstFrameMS={stageWorstFrameMs.ToString("0.0", Invariant)}\n" +
            $"PeakAllocatedMB={BytesToMB(peakAllocatedBytes)}\n" +
            $"PeakReservedMB={BytesToMB(peakReservedBytes)}\n" +
            $"PeakMonoMB={BytesToMB(peakMonoBytes)}\n" +
            $"GCCollections={gcCollections}\n" +
            $"Warnings={warnings}\n" +
            $"Errors={errors}\n" +
            $"Exceptions={exceptions}");

        if (writeCsvReport)
        {
            AppendCsvRow(
                stage,
                result,
                duration,
                requestedPerTeam,
                redSpawned,
                blueSpawned,
                finalRedAlive,
                finalBlueAlive,
                averageFps,
                onePercentLowFps,
                stageWorstFrameMs,
                peakAllocatedBytes,
                peakReservedBytes,
                peakMonoBytes,
                gcCollections,
                warnings,
                errors,
                exceptions);
        }
    }

    /// <summary>
    /// Averages the slowest 1% of frames and inverts the result; e.g. 3000 frames keeps the 30
    /// longest, and an average of 0.05 s among them gives 20 FPS. With fewer than 100 frames the
    /// single worst frame is used.
    /// </summary>
    private float CalculateOnePercentLowFPS()
    {
        if (stageFrameTimes.Count == 0)
            return 0f;

        List<float> sorted = new List<float>(stageFrameTimes);
        sorted.Sort((a, b) => b.CompareTo(a));

        int count = Mathf.Max(1, Mathf.CeilToInt(sorted.Count * 0.01f));
        double total = 0d;

        for (int i = 0; i < count; i++)
            total += sorted[i];

        double averageWorstFrame = total / count;

        return averageWorstFrame > 0d ? (float)(1d / averageWorstFrame) : 0f;
    }

    /// <summary>
    /// A unit counts as alive only if it is active in the hierarchy and has a UnitHealth that is
    /// not dead; a unit without UnitHealth is never counted.
    /// </summary>
    private int CountAliveUnits(List<GameObject> units)
    {
        int alive = 0;

        foreach (GameObject obj in units)
        {
            if (obj == null || !obj.activeInHierarchy)
                continue;

            UnitHealth health = FindUnitHealth(obj);

            if (health != null && !health.IsDead())
                alive++;
        }

        return alive;
    }

    /// <summary>
    /// Walks the type map instead of the team lists, so the result covers both teams together.
    /// </summary>
    private int CountAliveByType(UnitType type)
    {
        int alive = 0;

        foreach (KeyValuePair<GameObject, UnitType> pair in unitTypes)
        {
            GameObject obj = pair.Key;

            if (obj == null || pair.Value != type || !obj.activeInHierarchy)
                continue;

            UnitHealth health = FindUnitHealth(obj);

            if (health != null && !health.IsDead())
                alive++;
        }

        return alive;
    }

    private int CountActiveNavMeshAgents()
    {
        int count = 0;

        foreach (GameObject unit in redUnits)
            count += IsActiveAgent(unit) ? 1 : 0;

        foreach (GameObject unit in blueUnits)
            count += IsActiveAgent(unit) ? 1 : 0;

        return count;
    }

    /// <summary>
    /// An agent counts only when its object is active, the agent component is enabled and it is
    /// placed on the NavMesh.
    /// </summary>
    private bool IsActiveAgent(GameObject unit)
    {
        if (unit == null || !unit.activeInHierarchy)
            return false;

        NavMeshAgent agent = unit.GetComponent<NavMeshAgent>();
        return agent != null && agent.enabled && agent.isOnNavMesh;
    }

    /// <summary>
    /// Looks on the object, then its parents, then its children including inactive ones, and
    /// returns the first UnitHealth found.
    /// </summary>
    private UnitHealth FindUnitHealth(GameObject obj)
    {
        if (obj == null)
            return null;

        UnitHealth health = obj.GetComponent<UnitHealth>();

        if (health != null)
            return health;

        health = obj.GetComponentInParent<UnitHealth>();

        if (health != null)
            return health;

        return obj.GetComponentInChildren<UnitHealth>(true);
    }

    private UnitPrefabData GetPrefabData(UnitType unitType)
    {
        return unitPrefabs.Find(data => data != null && data.unitType == unitType);
    }

    /// <summary>
    /// Thirteen stages: golem-only stages growing from 75 to 250 per team, one stage for each other
    /// single type, then three mixed bomber and golem stages; longer fights get longer limits.
    /// </summary>
    private List<StressStage> BuildBuiltInPlan()
    {
        List<StressStage> stages = new List<StressStage>();

        stages.Add(CreateStage("Golem 75v75", 60f, CreateAmount(UnitType.Golem, 75)));
        stages.Add(CreateStage("Golem 125v125", 75f, CreateAmount(UnitType.Golem, 125)));
        stages.Add(CreateStage("Golem 175v175", 90f, CreateAmount(UnitType.Golem, 175)));
        stages.Add(CreateStage("Golem 225v225", 105f, CreateAmount(UnitType.Golem, 225)));
        stages.Add(CreateStage("Golem 250v250", 120f, CreateAmount(UnitType.Golem, 250)));

        stages.Add(CreateStage("Ranger 40v40", 60f, CreateAmount(UnitType.Ranger, 40)));
        stages.Add(CreateStage("Mage 30v30", 60f, CreateAmount(UnitType.Mage, 30)));
        stages.Add(CreateStage("Spearman 40v40", 60f, CreateAmount(UnitType.Spearman, 40)));
        stages.Add(CreateStage("Elite Spearman 20v20", 60f, CreateAmount(UnitType.EliteSpearman, 20)));
        stages.Add(CreateStage("Hero 10v10", 75f, CreateAmount(UnitType.Hero, 10)));

        stages.Add(CreateStage("Bomber 10 + Golem 50 per team", 75f, CreateAmount(UnitType.Bomber, 10), CreateAmount(UnitType.Golem, 50)));
        stages.Add(CreateStage("Bomber 20 + Golem 50 per team", 75f, CreateAmount(UnitType.Bomber, 20), CreateAmount(UnitType.Golem, 50)));
        stages.Add(CreateStage("Bomber 30 + Golem 75 per team", 75f, CreateAmount(UnitType.Bomber, 30), CreateAmount(UnitType.Golem, 75)));

        return stages;
    }

    /// <summary>
    /// Always creates a new list, so the field initializer's list is replaced and the stage owns
    /// only the amounts passed in.
    /// </summary>
    private StressStage CreateStage(string name, float duration, params StageUnitAmount[] amounts)
    {
        StressStage stage = new StressStage
        {
            stageName = name,
            maximumDuration = duration,
            unitsPerTeam = new List<StageUnitAmount>()
        };

        stage.unitsPerTeam.AddRange(amounts);
        return stage;
    }

    private StageUnitAmount CreateAmount(UnitType type, int count)
    {
        return new StageUnitAmount
        {
            unitType = type,
            countPerTeam = count
        };
    }

    /// <summary>
    /// Negative counts add nothing, since [Min(0)] is only enforced in the Inspector.
    /// </summary>
    private int GetRequestedCountPerTeam(StressStage stage)
    {
        int count = 0;

        foreach (StageUnitAmount amount in stage.unitsPerTeam)
        {
            if (amount != null)
                count += Mathf.Max(0, amount.countPerTeam);
        }

        return count;
    }

    /// <summary>
    /// Produces text such as "Bomber=10, Golem=50", skipping empty entries; a stage with nothing to
    /// spawn gives an empty string.
    /// </summary>
    private string FormatComposition(StressStage stage)
    {
        List<string> parts = new List<string>();

        foreach (StageUnitAmount amount in stage.unitsPerTeam)
        {
            if (amount == null || amount.countPerTeam <= 0)
                continue;

            parts.Add($"{amount.unitType}={amount.countPerTeam}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Checks every required reference and logs each missing one before returning; it also raises a
    /// batch size or attempt count below 1 up to 1 by writing to the fields.
    /// </summary>
    private bool ValidateSetup()
    {
        bool valid = true;

        if (redSpawnPoint == null)
        {
            Debug.LogError("[STRESS] Red Spawn Point is missing.");
            valid = false;
        }

        if (blueSpawnPoint == null)
        {
            Debug.LogError("[STRESS] Blue Spawn Point is missing.");
            valid = false;
        }

        if (unitPrefabs == null || unitPrefabs.Count == 0)
        {
            Debug.LogError("[STRESS] Unit Prefabs list is empty.");
            valid = false;
        }

        if (spawnBatchSize <= 0)
            spawnBatchSize = 1;

        if (navMeshSpawnAttempts <= 0)
            navMeshSpawnAttempts = 1;

        return valid;
    }

    /// <summary>
    /// Assert messages count as errors. Messages this component logs itself, such as the abort
    /// warning, are counted too when they arrive during a stage.
    /// </summary>
    private void HandleLogMessage(string condition, string stackTrace, LogType type)
    {
        switch (type)
        {
            case LogType.Warning:
                warningCount++;
                break;

            case LogType.Error:
            case LogType.Assert:
                errorCount++;
                break;

            case LogType.Exception:
                exceptionCount++;
                break;
        }
    }

    /// <summary>
    /// Sums the collection counts of generations 0 to 2; only the difference between two calls is
    /// ever reported.
    /// </summary>
    private int GetTotalGCCollections()
    {
        return GC.CollectionCount(0) + GC.CollectionCount(1) + GC.CollectionCount(2);
    }

    /// <summary>
    /// Converts bytes to mebibytes with one decimal, e.g. 52428800 bytes gives "50.0".
    /// </summary>
    private string BytesToMB(long bytes)
    {
        return (bytes / 1024f / 1024f).ToString("0.0", Invariant);
    }

    private void CreateCsvReport()
    {
        try
        {
            // The file name carries a local timestamp so each run gets its own report under
            // persistentDataPath; the column order here must match the row built in AppendCsvRow.
            csvPath = Path.Combine(Application.persistentDataPath, "GolemBrawl_Stress_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", Invariant) + ".csv");
            File.WriteAllText(csvPath, "Stage,Composition,Result,DurationSeconds,RequestedPerTeam,SpawnedRed,SpawnedBlue,FinalAliveRed,FinalAliveBlue,AverageFPS,OnePercentLowFPS,WorstFrameMS,PeakAllocatedMB,PeakReservedMB,PeakMonoMB,GCCollections,Warnings,Errors,Exceptions" + Environment.NewLine);
            Debug.Log("[STRESS CSV] " + csvPath);
        }
        catch (Exception e)
        {
            // On failure CSV output is switched off for the rest of the session, so later stages
            // do not try to append to a missing path.
            writeCsvReport = false;
            Debug.LogWarning("[STRESS CSV] Could not create report: " + e.Message);
        }
    }

    private void AppendCsvRow(
        StressStage stage,
        string result,
        float duration,
        int requestedPerTeam,
        int redSpawned,
        int blueSpawned,
        int finalRedAlive,
        int finalBlueAlive,
        float averageFps,
        float onePercentLowFps,
        float worstFrameMs,
        long peakAllocated,
        long peakReserved,
        long peakMono,
        int gcCollections,
        int warnings,
        int errors,
        int exceptions)
    {
        // Text fields go through Csv so that commas and quotes inside them do not shift columns,
        // and decimals use the invariant culture so the separator is always a point.
        try
        {
            string row =
                Csv(currentStageName) + "," +
                Csv(FormatComposition(stage)) + "," +
                Csv(result) + "," +
                duration.ToString("0.000", Invariant) + "," +
                requestedPerTeam + "," +
                redSpawned + "," +
                blueSpawned + "," +
                finalRedAlive + "," +
                finalBlueAlive + "," +
                averageFps.ToString("0.000", Invariant) + "," +
                onePercentLowFps.ToString("0.000", Invariant) + "," +
                worstFrameMs.ToString("0.000", Invariant) + "," +
                (peakAllocated / 1024f / 1024f).ToString("0.000", Invariant) + "," +
                (peakReserved / 1024f / 1024f).ToString("0.000", Invariant) + "," +
                (peakMono / 1024f / 1024f).ToString("0.000", Invariant) + "," +
                gcCollections + "," +
                warnings + "," +
                errors + "," +
                exceptions + Environment.NewLine;

            // Each stage is appended right away, so the completed stages are already on disk if
            // the run stops early.
            File.AppendAllText(csvPath, row);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[STRESS CSV] Could not append stage: " + e.Message);
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, e.g. Stage "A" becomes "Stage ""A""";
    /// null becomes an empty quoted field.
    /// </summary>
    private string Csv(string value)
    {
        if (value == null)
            return "\"\"";

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private void OnDestroy()
    {
        // Stops the running test coroutine when the component is destroyed.
        if (testRoutine != null)
            StopCoroutine(testRoutine);
    }
}
