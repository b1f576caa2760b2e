/*
 * Spawns one hero prefab and then, one at a time, a blue golem at a random NavMesh point at a set
 * distance from it, and measures each fixed step how the hero's NavMeshAgent closes on that golem.
 * FixedUpdate drives a fixed chain: the enemy lifecycle runs first, then the distance refresh,
 * then one-shot milestone observers (detection, path ready, locomotion start, full run, attack
 * range, collider contact). Each observer latches a flag and snapshots the time, positions and
 * distances. Per-step measurements build up in shared fields that BuildKinematicsSummary turns
 * into averages when contact is reached or the golem dies. Events go to the Console and an event
 * CSV, per-step rows go to a sample CSV, and ResetEncounterState clears all per-encounter state
 * before each new golem is measured.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Isolated Red Hero kinematics observer.
/// Attach this script to an empty GameObject.
/// </summary>
public class RedHeroKinematicsTestSpawner : MonoBehaviour
{
    /// <summary>
    /// Prefixes that tag each Console line by kind (setup, milestone event, periodic sample,
    /// warning), so one kind can be filtered out of the log.
    /// </summary>
    private const string LOG = "[RED HERO KINEMATICS] ";
    private const string EVENT_LOG = "[RED HERO EVENT] ";
    private const string SAMPLE_LOG = "[RED HERO SAMPLE] ";
    private const string WARNING_LOG = "[RED HERO WARNING] ";

    [Header("Prefabs")]
    public GameObject redHeroPrefab;
    /// <summary>
    /// SpawnEnemy instantiates this prefab once per encounter; when it is unassigned, each attempt
    /// logs an error and pushes the next attempt back by delayBetweenEnemies.
    /// </summary>
    public GameObject blueBasicGolemPrefab;

    [Header("Spawn Points")]
    public Transform redHeroSpawnPoint;
    /// <summary>
    /// Used only after every random ring candidate has failed; even then it is accepted only if its
    /// NavMesh-snapped position is at least the minimum enemy distance from the hero.
    /// </summary>
    public Transform fallbackBlueSpawnPoint;

    [Header("Enemy Timing")]
    [Min(0f)] public float firstEnemyDelay = 1f;
    [Min(0.1f)] public float delayBetweenEnemies = 4f;

    [Header("Enemy Distance")]
    [Min(5f)] public float minimumEnemyDistance = 35f;
    [Min(6f)] public float maximumEnemyDistance = 60f;
    /// <summary>
    /// Number of random ring candidates tried before the fallback point is used; the radius below
    /// bounds every NavMesh.SamplePosition snap, for the hero spawn as well as the golem.
    /// </summary>
    [Min(1)] public int navMeshSpawnAttempts = 60;
    [Min(0.1f)] public float navMeshSampleRadius = 8f;

    [Header("Natural Detection")]
    [Tooltip("The Hero detects the Golem through its own FindNewTarget logic. The test does not assign the target immediately.")]
    public bool useNaturalHeroDetection = true;
    [Tooltip("When enabled, the test assigns the Golem after the natural-detection timeout.")]
    public bool forceTargetAfterTimeout = true;
    [Min(0.1f)] public float naturalDetectionTimeout = 3f;

    [Header("Stationary Test Target")]
    [Tooltip("Disables the Blue Golem locomotion so only the Red Hero's movement is measured.")]
    public bool keepBlueGolemStationary = true;

    [Header("Scene Isolation")]
    public bool disableBattleSpawner2 = true;

    [Tooltip("Drag turret parents, portal objects, or any other systems that could interfere with this test.")]
    public GameObject[] sceneObjectsToDisable;

    [Tooltip("Deletes previous test children when Play Mode begins.")]
    public bool clearPreviousTestChildren = true;

    [Header("Reference Running Speed")]
    [Tooltip("The NavMeshAgent.speed value captured when the Red Hero is spawned.")]
    public bool enforceSpawnConfiguredSpeedInLongRun = true;
    [Tooltip("Distance above which the test considers the Hero to be in long-running mode.")]
    [Min(1f)] public float longRunMinimumDistance = 10f;
    [Tooltip("Actual velocity ratio needed to mark the first full-running point.")]
    [Range(0.1f, 1f)] public float fullRunVelocityRatio = 0.9f;
    /// <summary>
    /// The number of consecutive qualifying fixed steps needed before full run is marked; a failing
    /// long-range step resets the count.
    /// </summary>
    [Min(1)] public int fullRunRequiredFixedSteps = 3;

    [Header("Locomotion Start")]
    [Tooltip("Minimum measured transform speed for locomotion start.")]
    [Min(0.01f)] public float locomotionStartTransformSpeed = 0.25f;
    [Tooltip("Minimum NavMeshAgent velocity for locomotion start.")]
    [Min(0.01f)] public float locomotionStartAgentSpeed = 0.25f;
    /// <summary>
    /// The number of consecutive qualifying steps needed; at the default of 2 with a 0.02 s step,
    /// the hero must qualify for steps at t and t+0.02.
    /// </summary>
    [Min(1)] public int locomotionStartRequiredFixedSteps = 2;

    [Header("Runtime Distance Variables (Read Only During Play Mode)")]
    [Tooltip("Current transform-origin distance between the Red Hero and the Blue Golem.")]
    public float currentCenterDistance = -1f;
    [Tooltip("Current shortest distance between any Red Hero collider and any Blue Golem collider.")]
    public float currentColliderSurfaceDistance = -1f;
    [Tooltip("Rate at which the centre distance is closing. Positive means the Hero is getting closer; negative means the distance is increasing.")]
    public float currentClosingSpeed;
    [Tooltip("Centre-to-centre distance at enemy spawn.")]
    public float spawnCenterDistance = -1f;
    [Tooltip("Collider-surface distance at enemy spawn.")]
    public float spawnColliderSurfaceDistance = -1f;
    [Tooltip("Centre-to-centre distance when the Hero detects this enemy.")]
    public float detectionCenterDistance = -1f;
    [Tooltip("Collider-surface distance when the Hero detects this enemy.")]
    public float detectionSurfaceDistance = -1f;
    [Tooltip("Centre-to-centre distance when locomotion starts.")]
    public float locomotionStartCenterDistance = -1f;
    [Tooltip("Collider-surface distance when locomotion starts.")]
    public float locomotionStartSurfaceDistance = -1f;
    [Tooltip("Centre-to-centre distance when full running speed is first reached.")]
    public float fullRunCenterDistance = -1f;
    [Tooltip("Collider-surface distance when full running speed is first reached.")]
    public float fullRunSurfaceDistance = -1f;
    [Tooltip("Centre-to-centre distance when attack range is entered.")]
    public float attackRangeCenterDistance = -1f;
    [Tooltip("Collider-surface distance when attack range is entered.")]
    public float attackRangeSurfaceDistance = -1f;
    [Tooltip("Centre-to-centre distance at first real collider contact.")]
    public float contactCenterDistance = -1f;
    [Tooltip("Collider-surface distance at first real collider contact.")]
    public float contactSurfaceDistance = -1f;
    [Tooltip("How much centre distance closed between detection and locomotion start.")]
    public float distanceClosedBeforeLocomotion;
    [Tooltip("How much centre distance closed between locomotion start and collider contact.")]
    public float distanceClosedDuringLocomotion;
    [Tooltip("Average closing speed from locomotion start to collider contact.")]
    public float averageClosingSpeedToContact;

    [Header("Collider Contact")]
    [Tooltip("A surface gap at or below this value is treated as contact when ComputePenetration is not available.")]
    [Min(0f)] public float contactTolerance = 0.03f;
    [Tooltip("Records attack-range entry separately from true collider contact.")]
    public bool recordAttackRangeEntry = true;

    [Header("Sampling")]
    [Tooltip("Writes one CSV sample every FixedUpdate.")]
    public bool writeEveryFixedStepToCsv = true;
    [Tooltip("How often a readable sample is printed to the Console.")]
    [Min(0.05f)] public float consoleSampleInterval = 0.25f;
    [Tooltip("Prints the readable periodic sample lines.")]
    public bool printPeriodicSamples = true;

    [Header("Warnings")]
    [Range(0.05f, 0.95f)] public float slowComparedToSpawnSpeedRatio = 0.7f;
    [Range(0.05f, 1f)] public float strongDesiredVelocityRatio = 0.75f;
    [Min(0.1f)] public float slowConditionWarningTime = 0.75f;
    [Min(0.01f)] public float nextPositionGapWarning = 0.3f;

    [Header("CSV Output")]
    public bool writeCsvFiles = true;
    /// <summary>
    /// Combined with Application.persistentDataPath; each Play session overwrites both files
    /// because the writers open with append disabled.
    /// </summary>
    public string sampleCsvFileName = "RedHeroKinematicsSamples.csv";
    public string eventCsvFileName = "RedHeroKinematicsEvents.csv";

    [Header("Gizmo Markers")]
    public bool drawEventGizmos = true;
    /// <summary>
    /// Radius of the milestone spheres; the estimated contact point uses 65% of it.
    /// </summary>
    [Min(0.05f)] public float gizmoRadius = 0.4f;

    /// <summary>
    /// Child of this object that parents the hero and every golem, so clearing it removes all test
    /// units.
    /// </summary>
    private Transform runtimeContainer;

    /// <summary>
    /// Hero references resolved once in SpawnHero; the Animator may sit on a child, and the
    /// collider list includes inactive children.
    /// </summary>
    private GameObject heroObject;
    private HeroLocomotion heroLocomotion;
    private UnitHealth heroHealth;
    private NavMeshAgent heroAgent;
    private Animator heroAnimator;
    private Collider[] heroColliders;

    /// <summary>
    /// Golem references, replaced on each successful SpawnEnemy; a destroyed golem makes blueObject
    /// compare equal to null, which the lifecycle treats as death.
    /// </summary>
    private GameObject blueObject;
    private UnitHealth blueHealth;
    private RedBasicLocomotion blueLocomotion;
    private NavMeshAgent blueAgent;
    private Collider[] blueColliders;

    /// <summary>
    /// Incremented only on a successful spawn, so the first golem is encounter 1 and failed
    /// attempts use no number.
    /// </summary>
    private int encounterNumber;
    /// <summary>
    /// True while the respawn delay runs; it stops each dead-golem step from pushing nextEnemyTime
    /// further out.
    /// </summary>
    private bool waitingForNextEnemy;
    private float nextEnemyTime;

    /// <summary>
    /// One-shot milestone latches for the current encounter; each goes true at most once and is
    /// cleared only by ResetEncounterState.
    /// </summary>
    private bool enemySpawned;
    private bool enemyDetected;
    private bool pathReady;
    private bool locomotionStarted;
    private bool fullRunReached;
    private bool attackRangeEntered;
    private bool colliderContactReached;
    private bool encounterSummaryWritten;

    /// <summary>
    /// Time.fixedTime values captured when the matching milestone latches.
    /// </summary>
    private float enemySpawnTime;
    private float detectionTime;
    private float pathReadyTime;
    private float locomotionStartTime;
    private float fullRunTime;
    private float attackRangeTime;
    private float contactTime;

    /// <summary>
    /// Snapshot positions used in event records and drawn by OnDrawGizmos.
    /// </summary>
    private Vector3 enemySpawnHeroPoint;
    private Vector3 enemySpawnBluePoint;
    private Vector3 detectionHeroPoint;
    private Vector3 detectionBluePoint;
    private Vector3 locomotionHeroPoint;
    private Vector3 locomotionBluePoint;
    private Vector3 fullRunHeroPoint;
    private Vector3 attackRangeHeroPoint;
    private Vector3 contactHeroPoint;
    private Vector3 contactBluePoint;
    private Vector3 estimatedContactPoint;

    /// <summary>
    /// Smallest gap seen by MeasureFixedStep since detection, starting from infinity; a summary
    /// written before any measurement prints "Infinity".
    /// </summary>
    private float closestSurfaceGap = Mathf.Infinity;
    private float detectionSurfaceGap = -1f;
    private float locomotionStartSpeed;
    private float contactSpeed;
    private Vector3 closestGapHeroPoint;
    private Vector3 closestGapBluePoint;

    /// <summary>
    /// Hero agent settings captured at spawn by CaptureSpawnReference; they are never refreshed, so
    /// every encounter is compared with the first configuration.
    /// </summary>
    private float spawnConfiguredSpeed;
    private float spawnAcceleration;
    private float spawnAngularSpeed;
    private float spawnStoppingDistance;
    private float spawnRadius;
    private int spawnPriority;
    private ObstacleAvoidanceType spawnAvoidance;
    private bool spawnAutoBraking;

    /// <summary>
    /// Baseline for transform speed; it is reset at spawn and at detection, and updated at the end
    /// of each MeasureFixedStep.
    /// </summary>
    private Vector3 previousHeroPosition;
    private float nextConsoleSampleTime;

    /// <summary>
    /// Consecutive-step counters for the locomotion-start and full-run checks.
    /// </summary>
    private int locomotionStartStepCount;
    private int fullRunStepCount;

    /// <summary>
    /// Chase accumulators: path distance since detection, and since locomotion start the path
    /// distance, straight displacement and per-step sums that BuildKinematicsSummary divides by
    /// chaseSampleCount.
    /// </summary>
    private float pathDistanceAfterDetection;
    private float pathDistanceAfterLocomotion;
    private float straightProgressAfterLocomotion;
    private int chaseSampleCount;
    private float sumAgentSpeed;
    private float sumTransformSpeed;
    private float sumDesiredSpeed;
    private float sumAccelerationEstimate;
    /// <summary>
    /// Starts at infinity so the first chase sample always replaces it; the summary prints 0 when
    /// no sample was taken.
    /// </summary>
    private float minimumAgentSpeed = Mathf.Infinity;
    private float maximumAgentSpeed;
    private float previousAgentSpeed;
    private float timeAtOrAboveFullRun;
    /// <summary>
    /// -1 means the agent had no usable path at the last reading; progress speed is then reported
    /// as 0.
    /// </summary>
    private float previousRemainingDistance = -1f;
    private float previousCenterDistance = -1f;
    /// <summary>
    /// Latest MeasureFixedStep outputs that the periodic Console sample reprints; they stay at 0
    /// until detection.
    /// </summary>
    private float lastMeasuredTransformSpeed;
    private float lastMeasuredAgentSpeed;
    private float lastMeasuredDesiredSpeed;
    private float lastEstimatedAcceleration;
    private float lastMeasuredSurfaceGap = Mathf.Infinity;
    /// <summary>
    /// Seconds the slow condition has held without a break; the flag limits the warning to once per
    /// unbroken stretch.
    /// </summary>
    private float slowConditionTimer;
    private bool slowWarningPrinted;

    /// <summary>
    /// Null when CSV output is off or opening failed; both write paths check for null, so logging
    /// then goes to the Console only.
    /// </summary>
    private StreamWriter sampleWriter;
    private StreamWriter eventWriter;
    private string sampleCsvPath;
    private string eventCsvPath;

    /// <summary>
    /// The enum names are written as text into the Console line and into the event column of the
    /// event CSV.
    /// </summary>
    private enum EncounterEventType
    {
        EnemySpawn,
        EnemyDetected,
        DetectionForced,
        PathReady,
        LocomotionStart,
        FullRunReached,
        AttackRangeEntered,
        ColliderContact,
        EnemyDiedBeforeContact,
        EncounterEnded
    }

    /// <summary>
    /// Runs before any Start, so the disabled spawners and scene objects never start alongside the
    /// test.
    /// </summary>
    private void Awake()
    {
        if (disableBattleSpawner2)
        {
            BattleSpawner2[] spawners = FindObjectsByType<BattleSpawner2>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < spawners.Length; i++)
            {
                if (spawners[i] != null)
                    spawners[i].enabled = false;
            }
        }
        // A null list means only the spawner step applies; null entries inside it are skipped.
        if (sceneObjectsToDisable == null) return;

        foreach (GameObject go in sceneObjectsToDisable)
            if (go != null) go.SetActive(false);
    }

    /// <summary>
    /// Order matters: settings are clamped before the spawn ring is used, the container exists
    /// before it is cleared and filled, and the CSVs are open before the first event.
    /// </summary>
    private void Start()
    {
        ValidateSettings();
        CreateRuntimeContainer();
        if (clearPreviousTestChildren) ClearRuntimeContainer();

        OpenCsvFiles();
        // The hero must exist before any golem, because TryGetDistantNavMeshPoint measures the
        // ring from the hero's position.
        SpawnHero();
        // Marks the delay as already running, so the first FixedUpdate, which sees blueObject as
        // null and treats it as dead, does not overwrite firstEnemyDelay with delayBetweenEnemies.
        waitingForNextEnemy = true;
        nextEnemyTime = Time.fixedTime + firstEnemyDelay;
        nextConsoleSampleTime = Time.fixedTime;
    }

    /// <summary>
    /// A missing or dead hero halts everything, including spawning, because the liveness check
    /// comes first.
    /// </summary>
    private void FixedUpdate()
    {
        if (!HeroIsAlive()) return;

        // May spawn a golem inside this call; the checks below then pass and every observer runs
        // in the spawn step.
        UpdateEnemyLifecycle();

        if (!enemySpawned || blueObject == null || blueHealth == null) return;

        // Distances are refreshed first, so every observer that snapshots currentCenterDistance
        // reads this step's value.
        UpdateDistanceVariables();

        ObserveEnemyDetection();
        ObservePathReady();
        // Speed restoration runs before the locomotion and full-run checks, so they read the
        // restored speed in the same step.
        EnforceLongRunConfiguredSpeed();
        ObserveLocomotionStart();
        ObserveFullRun();
        ObserveAttackRangeEntry();

        // Runs after ObserveLocomotionStart, which needs last step's previousHeroPosition before
        // this call overwrites it; on the step locomotion starts, the freshly reset accumulators
        // already take that step as their first sample.
        MeasureFixedStep();

        // Contact is checked after measuring, so the contact step's sample is already in the
        // summary.
        ObserveColliderContact();
        PrintPeriodicSample();
    }

    /// <summary>
    /// Treats a null object, a missing UnitHealth or a dead unit as "no living golem", writes the
    /// closing records once, then waits out the delay and spawns the next golem.
    /// </summary>
    private void UpdateEnemyLifecycle()
    {
        bool blueDead = (blueObject == null || blueHealth == null || blueHealth.IsDead());

        if (blueDead)
        {
            // Skipped when contact already wrote the summary, and before the first spawn, when
            // enemySpawned is false.
            if (enemySpawned && !encounterSummaryWritten)
            {
                if (!colliderContactReached)
                {
                    RecordEvent(EncounterEventType.EnemyDiedBeforeContact,
                        heroObject != null ? heroObject.transform.position : Vector3.zero,
                        blueObject != null ? blueObject.transform.position : Vector3.zero,
                        "ClosestSurfaceGap=" + F(closestSurfaceGap));
                }

                WriteEncounterSummary("Enemy died");
            }

            // The encounter is over, so FixedUpdate stops observing a dead golem that is not yet
            // destroyed.
            enemySpawned = false;

            // Only the first dead step schedules the respawn and clears the hero's target; later
            // steps just wait.
            if (!waitingForNextEnemy)
            {
                waitingForNextEnemy = true;
                nextEnemyTime = Time.fixedTime + delayBetweenEnemies;

                if (heroLocomotion != null)
                    heroLocomotion.target = null;
            }

            // A failed SpawnEnemy reschedules nextEnemyTime itself; after a success, the next step
            // finds a living golem and clears waitingForNextEnemy.
            if (Time.fixedTime >= nextEnemyTime)
                SpawnEnemy();

            return;
        }

        waitingForNextEnemy = false;
    }

    /// <summary>
    /// Places the hero at the spawn point, or at this object when none is set, snapped to the
    /// NavMesh when a point lies within navMeshSampleRadius, and otherwise at the raw position.
    /// </summary>
    private void SpawnHero()
    {
        if (redHeroPrefab == null)
        {
            Debug.LogError($"{LOG}Assign the Red Hero prefab.");
            return;
        }

        Vector3 desired = redHeroSpawnPoint != null ? redHeroSpawnPoint.position : transform.position;
        Vector3 spawn = desired;

        if (NavMesh.SamplePosition(desired, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
            spawn = hit.position;

        heroObject = Instantiate(redHeroPrefab, spawn, redHeroPrefab.transform.rotation, runtimeContainer);
        heroObject.name = "RedHero_KinematicsTest";

        heroLocomotion = heroObject.GetComponent<HeroLocomotion>();
        heroHealth = FindUnitHealth(heroObject);
        heroAgent = heroObject.GetComponent<NavMeshAgent>();
        heroAnimator = heroObject.GetComponent<Animator>();
        if (heroAnimator == null) heroAnimator = heroObject.GetComponentInChildren<Animator>(true);
        heroColliders = heroObject.GetComponentsInChildren<Collider>(true);

        // Clears target and portal references, so the golem is the only thing this test exposes as
        // a goal.
        if (heroLocomotion != null)
        {
            heroLocomotion.target = null;
            heroLocomotion.enemyPortal = null;
            heroLocomotion.enemyPortalTag = string.Empty;
        }

        // Adds a UnitBattleStats component when the prefab has none and gives the hero a fixed
        // name and index 1.
        UnitBattleStats stats = heroObject.GetComponent<UnitBattleStats>();
        if (stats == null) stats = heroObject.AddComponent<UnitBattleStats>();
        stats.unitName = "RedHeroKinematics";
        stats.unitIndex = 1;

        // Captured straight after instantiation, before any fixed step can change the agent's
        // speed.
        CaptureSpawnReference();

        previousHeroPosition = heroObject.transform.position;
        // Seeds the acceleration estimate, so the first measured step compares against the spawn
        // velocity rather than 0.
        previousAgentSpeed = heroAgent != null ? heroAgent.velocity.magnitude : 0f;

        Debug.Log(
            $"{LOG}HERO SPAWNED — STARTING CONFIGURATION IS THE REFERENCE | " +
            $"Position={V(heroObject.transform.position)} | " +
            $"ReferenceSpeed={F(spawnConfiguredSpeed)} | " +
            $"ReferenceAcceleration={F(spawnAcceleration)} | " +
            $"ReferenceAngularSpeed={F(spawnAngularSpeed)} | " +
            $"ReferenceStoppingDistance={F(spawnStoppingDistance)} | " +
            $"ReferenceRadius={F(spawnRadius)} | " +
            $"ReferencePriority={spawnPriority} | " +
            $"ReferenceAvoidance={spawnAvoidance} | " +
            $"ReferenceAutoBraking={spawnAutoBraking}");
    }

    /// <summary>
    /// Without an agent every reference stays 0, and all agent-based checks return early on their
    /// own null tests.
    /// </summary>
    private void CaptureSpawnReference()
    {
        if (heroAgent == null) return;

        spawnConfiguredSpeed = heroAgent.speed;
        spawnAcceleration = heroAgent.acceleration;
        spawnAngularSpeed = heroAgent.angularSpeed;
        spawnStoppingDistance = heroAgent.stoppingDistance;
        spawnRadius = heroAgent.radius;
        spawnPriority = heroAgent.avoidancePriority;
        spawnAvoidance = heroAgent.obstacleAvoidanceType;
        spawnAutoBraking = heroAgent.autoBraking;
    }

    /// <summary>
    /// Each failure path pushes nextEnemyTime forward by delayBetweenEnemies and leaves
    /// enemySpawned false, so the lifecycle keeps retrying.
    /// </summary>
    private void SpawnEnemy()
    {
        if (blueBasicGolemPrefab == null)
        {
            Debug.LogError($"{LOG}Assign the Blue basic Golem prefab.");
            nextEnemyTime = Time.fixedTime + delayBetweenEnemies;
            return;
        }

        if (!TryGetDistantNavMeshPoint(out Vector3 point))
        {
            Debug.LogWarning($"{WARNING_LOG}No valid distant NavMesh point found.");
            nextEnemyTime = Time.fixedTime + delayBetweenEnemies;
            return;
        }

        blueObject = Instantiate(blueBasicGolemPrefab, point, blueBasicGolemPrefab.transform.rotation, runtimeContainer);

        encounterNumber++;
        blueObject.name = $"BlueGolem_KinematicsTest_{encounterNumber}";

        blueHealth = FindUnitHealth(blueObject);
        blueLocomotion = blueObject.GetComponent<RedBasicLocomotion>();
        blueAgent = blueObject.GetComponent<NavMeshAgent>();
        blueColliders = blueObject.GetComponentsInChildren<Collider>(true);

        UnitBattleStats battleStats = blueObject.GetComponent<UnitBattleStats>();
        if (battleStats == null) battleStats = blueObject.AddComponent<UnitBattleStats>();
        battleStats.unitName = "BlueGolemKinematics";
        battleStats.unitIndex = encounterNumber;

        // Freezes the golem so that closing speed reflects only the hero's movement.
        if (keepBlueGolemStationary)
        {
            if (blueLocomotion != null)
                blueLocomotion.enabled = false;

            if (blueAgent != null && blueAgent.enabled && blueAgent.isOnNavMesh)
            {
                blueAgent.isStopped = true;
                if (blueAgent.hasPath) blueAgent.ResetPath();
            }
        }

        // Must come before the snapshots below, because it sets every distance to -1 and
        // enemySpawned to false.
        ResetEncounterState();

        enemySpawned = true;
        enemySpawnTime = Time.fixedTime;
        enemySpawnHeroPoint = heroObject.transform.position;
        enemySpawnBluePoint = blueObject.transform.position;
        // Rebases movement measurement, so the hero's motion before this spawn is not counted.
        previousHeroPosition = heroObject.transform.position;
        previousRemainingDistance = GetRemainingDistance();

        spawnCenterDistance = GetCenterDistance();
        // Uses the same pairwise collider search as contact detection, with the centre distance as
        // a fallback when no enabled collider pair exists.
        spawnColliderSurfaceDistance = GetMinimumSurfaceGap(out _, out _, out _, out _);
        currentCenterDistance = spawnCenterDistance;
        currentColliderSurfaceDistance = spawnColliderSurfaceDistance;
        currentClosingSpeed = 0f;
        // Seeds the closing-speed baseline; the UpdateDistanceVariables call later in this step
        // therefore reports 0, since nothing has moved yet.
        previousCenterDistance = spawnCenterDistance;

        if (!useNaturalHeroDetection && heroLocomotion != null)
            heroLocomotion.target = blueObject.transform;

        RecordEvent(EncounterEventType.EnemySpawn, enemySpawnHeroPoint, enemySpawnBluePoint,
            "CenterDistance=" + F(spawnCenterDistance) +
            " | SurfaceGap=" + F(spawnColliderSurfaceDistance));
    }

    /// <summary>
    /// Latches detection once; a forced assignment logs DetectionForced and then falls through to
    /// the regular EnemyDetected record in the same step.
    /// </summary>
    private void ObserveEnemyDetection()
    {
        if (enemyDetected) return;

        // Compares UnitHealth components rather than transforms, so a target on the golem's child
        // or parent still counts.
        bool detected = HeroTargetsCurrentEnemy();

        if (!detected &&
            forceTargetAfterTimeout &&
            Time.fixedTime - enemySpawnTime >= naturalDetectionTimeout &&
            heroLocomotion != null)
        {
            heroLocomotion.target = blueObject.transform;

            RecordEvent(EncounterEventType.DetectionForced,
                heroObject.transform.position, blueObject.transform.position,
                "NaturalDetectionTimeout=" + F(naturalDetectionTimeout));

            detected = true;
        }

        if (!detected) return;

        enemyDetected = true;
        detectionTime = Time.fixedTime;
        detectionHeroPoint = heroObject.transform.position;
        detectionBluePoint = blueObject.transform.position;
        // Both values come from UpdateDistanceVariables earlier in this step.
        detectionCenterDistance = currentCenterDistance;
        detectionSurfaceGap = currentColliderSurfaceDistance;
        detectionSurfaceDistance = detectionSurfaceGap;
        // Rebasing here means the detection step itself measures zero movement, so transform speed
        // cannot trigger locomotion start in that step; path distance is counted from this point.
        previousHeroPosition = heroObject.transform.position;
        previousRemainingDistance = GetRemainingDistance();

        RecordEvent(EncounterEventType.EnemyDetected, detectionHeroPoint, detectionBluePoint,
            "ReactionFromSpawn=" + F(detectionTime - enemySpawnTime) +
            " | CenterDistance=" + F(detectionCenterDistance) +
            " | SurfaceGap=" + F(detectionSurfaceGap) +
            " | Target=" + GetActualHeroTargetName());
    }

    /// <summary>
    /// Marks the first step after detection where the agent has a computed path and a desired
    /// velocity above 0.01, i.e. where it intends to move along that path.
    /// </summary>
    private void ObservePathReady()
    {
        if (!enemyDetected || pathReady) return;
        if (heroAgent == null || !heroAgent.enabled || !heroAgent.isOnNavMesh) return;
        if (!heroAgent.hasPath || heroAgent.pathPending) return;
        if (heroAgent.desiredVelocity.magnitude <= 0.01f) return;

        pathReady = true;
        pathReadyTime = Time.fixedTime;

        RecordEvent(EncounterEventType.PathReady,
            heroObject.transform.position, blueObject.transform.position,
            "DelayAfterDetection=" + F(pathReadyTime - detectionTime) +
            " | RemainingDistance=" + F(heroAgent.remainingDistance) +
            " | DesiredVelocity=" + F(heroAgent.desiredVelocity.magnitude) +
            " | PathStatus=" + heroAgent.pathStatus);
    }

    /// <summary>
    /// Restores the spawn-time speed each step while the golem is detected and at least
    /// longRunMinimumDistance away; with a threshold of 10, a centre distance of 12 is enforced and
    /// 9 is left alone.
    /// </summary>
    private void EnforceLongRunConfiguredSpeed()
    {
        if (!enforceSpawnConfiguredSpeedInLongRun || heroAgent == null) return;

        if (!enemyDetected || GetCenterDistance() < longRunMinimumDistance)
            return;

        // A 0.001 tolerance stops float rounding from logging a restore on every step.
        if (Mathf.Abs(heroAgent.speed - spawnConfiguredSpeed) <= 0.001f)
            return;

        float previous = heroAgent.speed;
        heroAgent.speed = spawnConfiguredSpeed;

        Debug.LogWarning(
            $"{WARNING_LOG}RUNNING CONFIGURED SPEED RESTORED | " +
            $"Previous={F(previous)} | " +
            $"RestoredReference={F(spawnConfiguredSpeed)} | " +
            $"CenterDistance={F(currentCenterDistance)} | " +
            $"SurfaceDistance={F(currentColliderSurfaceDistance)}");
    }

    /// <summary>
    /// Before detection it only refreshes the baselines; after detection it derives the step's
    /// speeds, updates the chase statistics and the closest gap, checks for slow running and writes
    /// a CSV row.
    /// </summary>
    private void MeasureFixedStep()
    {
        if (!enemyDetected || heroObject == null || heroAgent == null)
        {
            previousHeroPosition = heroObject != null ? heroObject.transform.position : Vector3.zero;
            previousAgentSpeed = heroAgent != null ? heroAgent.velocity.magnitude : 0f;
            return;
        }

        float dt = Time.fixedDeltaTime;
        Vector3 currentPosition = heroObject.transform.position;

        float distanceMoved = Vector3.Distance(previousHeroPosition, currentPosition);
        // Transform speed is distance over the step: 0.1 units in 0.02 s gives 5. The 0.0001 floor
        // guards against a zero step.
        float transformSpeed = distanceMoved / Mathf.Max(0.0001f, dt);
        // A disabled agent or one off the NavMesh reads as 0 for both the velocity and the desired
        // velocity.
        float agentSpeed = heroAgent.enabled && heroAgent.isOnNavMesh ? heroAgent.velocity.magnitude : 0f;
        float desiredSpeed = heroAgent.enabled && heroAgent.isOnNavMesh ? heroAgent.desiredVelocity.magnitude : 0f;
        // Finite difference of agent speed: 4.0 rising to 4.2 over 0.02 s estimates 10.
        float estimatedAcceleration = (agentSpeed - previousAgentSpeed) / Mathf.Max(0.0001f, dt);

        lastMeasuredTransformSpeed = transformSpeed;
        lastMeasuredAgentSpeed = agentSpeed;
        lastMeasuredDesiredSpeed = desiredSpeed;
        lastEstimatedAcceleration = estimatedAcceleration;

        pathDistanceAfterDetection += distanceMoved;

        // Chase statistics cover only locomotion start onward; detection-to-move idling is left
        // out of them.
        if (locomotionStarted)
        {
            pathDistanceAfterLocomotion += distanceMoved;
            straightProgressAfterLocomotion = Vector3.Distance(locomotionHeroPoint, currentPosition);

            chaseSampleCount++;
            sumAgentSpeed += agentSpeed;
            sumTransformSpeed += transformSpeed;
            sumDesiredSpeed += desiredSpeed;
            sumAccelerationEstimate += estimatedAcceleration;

            minimumAgentSpeed = Mathf.Min(minimumAgentSpeed, agentSpeed);
            maximumAgentSpeed = Mathf.Max(maximumAgentSpeed, agentSpeed);

            // Adds the step time whenever agent speed is at or above the full-run threshold, even
            // outside the long-run distance.
            if (agentSpeed >= spawnConfiguredSpeed * fullRunVelocityRatio)
                timeAtOrAboveFullRun += dt;
        }

        float surfaceGap = GetMinimumSurfaceGap(
            out Vector3 instantHeroPoint,
            out Vector3 instantBluePoint,
            out _,
            out _);

        lastMeasuredSurfaceGap = surfaceGap;

        // Keeps the minimum gap and the surface points where it occurred for the end-of-encounter
        // summary.
        if (surfaceGap < closestSurfaceGap)
        {
            closestSurfaceGap = surfaceGap;
            closestGapHeroPoint = instantHeroPoint;
            closestGapBluePoint = instantBluePoint;
        }

        EvaluateSlowCondition(agentSpeed, desiredSpeed);

        if (writeEveryFixedStepToCsv)
            WriteSampleRow(transformSpeed, agentSpeed, desiredSpeed, estimatedAcceleration, surfaceGap);

        // Baselines move forward last, after WriteSampleRow has used the previous remaining
        // distance for progress speed.
        previousHeroPosition = currentPosition;
        previousAgentSpeed = agentSpeed;
        previousRemainingDistance = GetRemainingDistance();
    }

    /// <summary>
    /// Needs locomotionStartRequiredFixedSteps consecutive qualifying steps; one failing step sets
    /// the count back to 0.
    /// </summary>
    private void ObserveLocomotionStart()
    {
        if (!enemyDetected || locomotionStarted || heroAgent == null) return;

        float dt = Mathf.Max(0.0001f, Time.fixedDeltaTime);
        // previousHeroPosition still holds last step's position here, because MeasureFixedStep
        // updates it later in the same FixedUpdate.
        float transformSpeed = Vector3.Distance(previousHeroPosition, heroObject.transform.position) / dt;
        float agentSpeed = heroAgent.enabled && heroAgent.isOnNavMesh ? heroAgent.velocity.magnitude : 0f;

        bool meetsConditions =
            heroAgent.enabled &&
            heroAgent.isOnNavMesh &&
            !heroAgent.isStopped &&
            heroAgent.hasPath &&
            (transformSpeed >= locomotionStartTransformSpeed ||
             agentSpeed >= locomotionStartAgentSpeed);

        if (meetsConditions)
            locomotionStartStepCount++;
        else
            locomotionStartStepCount = 0;

        if (locomotionStartStepCount < locomotionStartRequiredFixedSteps)
            return;

        locomotionStarted = true;
        locomotionStartTime = Time.fixedTime;
        locomotionHeroPoint = heroObject.transform.position;
        locomotionBluePoint = blueObject.transform.position;
        locomotionStartSpeed = agentSpeed;
        locomotionStartCenterDistance = currentCenterDistance;
        locomotionStartSurfaceDistance = currentColliderSurfaceDistance;
        // Detection at 40.0 and locomotion start at 39.2 gives 0.8 closed before moving.
        distanceClosedBeforeLocomotion = detectionCenterDistance - locomotionStartCenterDistance;

        // Restarts the chase statistics; the maximum is seeded with the current speed, and the
        // minimum stays at infinity until MeasureFixedStep fills it in this same step.
        pathDistanceAfterLocomotion = 0f;
        straightProgressAfterLocomotion = 0f;
        chaseSampleCount = 0;
        sumAgentSpeed = 0f;
        sumTransformSpeed = 0f;
        sumDesiredSpeed = 0f;
        sumAccelerationEstimate = 0f;
        minimumAgentSpeed = Mathf.Infinity;
        maximumAgentSpeed = agentSpeed;
        timeAtOrAboveFullRun = 0f;

        RecordEvent(EncounterEventType.LocomotionStart, locomotionHeroPoint, locomotionBluePoint,
            "DelayAfterDetection=" + F(locomotionStartTime - detectionTime) +
            " | AgentSpeed=" + F(agentSpeed) +
            " | DesiredSpeed=" + F(heroAgent.desiredVelocity.magnitude) +
            " | ConfiguredSpeed=" + F(heroAgent.speed) +
            " | CenterDistance=" + F(locomotionStartCenterDistance) +
            " | SurfaceGap=" + F(locomotionStartSurfaceDistance) +
            " | DistanceClosedSinceDetection=" + F(distanceClosedBeforeLocomotion));
    }

    /// <summary>
    /// Runs only after locomotion has started and while the golem is at least
    /// longRunMinimumDistance away; a close-range step returns before the counter, so it neither
    /// adds to nor resets the consecutive count.
    /// </summary>
    private void ObserveFullRun()
    {
        if (!locomotionStarted || fullRunReached || heroAgent == null) return;
        if (GetCenterDistance() < longRunMinimumDistance) return;

        float fullRequiredSpeed = spawnConfiguredSpeed * fullRunVelocityRatio;

        // Both the actual and the desired velocity must reach the threshold, so a hero that
        // briefly overshoots while its desired speed is lower is not counted.
        bool fullRunConditionsMet =
            heroAgent.velocity.magnitude >= fullRequiredSpeed &&
            heroAgent.desiredVelocity.magnitude >= fullRequiredSpeed &&
            !heroAgent.isStopped &&
            heroAgent.hasPath;

        if (fullRunConditionsMet)
            fullRunStepCount++;
        else
            fullRunStepCount = 0;

        if (fullRunStepCount < fullRunRequiredFixedSteps)
            return;

        fullRunReached = true;
        fullRunTime = Time.fixedTime;
        fullRunHeroPoint = heroObject.transform.position;
        fullRunCenterDistance = currentCenterDistance;
        fullRunSurfaceDistance = currentColliderSurfaceDistance;

        RecordEvent(EncounterEventType.FullRunReached, fullRunHeroPoint, blueObject.transform.position,
            "DelayAfterLocomotion=" + F(fullRunTime - locomotionStartTime) +
            " | AgentVelocity=" + F(heroAgent.velocity.magnitude) +
            " | DesiredVelocity=" + F(heroAgent.desiredVelocity.magnitude) +
            " | ReferenceConfiguredSpeed=" + F(spawnConfiguredSpeed) +
            " | Distance=" + F(GetCenterDistance()));
    }

    /// <summary>
    /// Latches the first step where centre distance is at or within the hero's attackRange; it
    /// needs the hero's locomotion component for that range.
    /// </summary>
    private void ObserveAttackRangeEntry()
    {
        if (!recordAttackRangeEntry || attackRangeEntered || heroLocomotion == null)
            return;

        if (GetCenterDistance() > heroLocomotion.attackRange)
            return;

        attackRangeEntered = true;
        attackRangeTime = Time.fixedTime;
        attackRangeHeroPoint = heroObject.transform.position;
        attackRangeCenterDistance = currentCenterDistance;
        attackRangeSurfaceDistance = currentColliderSurfaceDistance;

        RecordEvent(EncounterEventType.AttackRangeEntered, attackRangeHeroPoint, blueObject.transform.position,
            "AttackRange=" + F(heroLocomotion.attackRange) +
            " | CenterDistance=" + F(attackRangeCenterDistance) +
            " | SurfaceGap=" + F(attackRangeSurfaceDistance) +
            " | AgentVelocity=" + F(heroAgent != null ? heroAgent.velocity.magnitude : 0f));
    }

    /// <summary>
    /// Checked on every observed step, even before detection; contact is either a real penetration
    /// or a smallest gap within contactTolerance. With no enabled colliders, the gap falls back to
    /// centre distance.
    /// </summary>
    private void ObserveColliderContact()
    {
        if (colliderContactReached) return;

        bool overlapFound = TryFindColliderContact(
            out Vector3 bestHeroPoint,
            out Vector3 bestBluePoint,
            out Vector3 estimatedPoint,
            out string heroColliderName,
            out string blueColliderName,
            out float penetrationDepth,
            out float minimumGap);

        if (!overlapFound && minimumGap > contactTolerance)
            return;

        colliderContactReached = true;
        contactTime = Time.fixedTime;
        contactHeroPoint = heroObject.transform.position;
        contactBluePoint = blueObject.transform.position;
        estimatedContactPoint = estimatedPoint;
        contactSpeed = heroAgent != null && heroAgent.enabled && heroAgent.isOnNavMesh ? heroAgent.velocity.magnitude : 0f;
        contactCenterDistance = currentCenterDistance;
        // Stores the measured gap, which is at most contactTolerance here; it may be larger than 0
        // even though contact was recorded.
        contactSurfaceDistance = minimumGap;

        // Falls back to 0 when locomotion never started. Example: 39.2 at start and 1.5 at contact
        // gives 37.7.
        distanceClosedDuringLocomotion = locomotionStartCenterDistance >= 0f
            ? locomotionStartCenterDistance - contactCenterDistance
            : 0f;

        float timeFromLocomotion = locomotionStarted ? contactTime - locomotionStartTime : 0f;
        // 37.7 units closed over 7.54 s gives 5.0; a zero or missing interval yields 0.
        averageClosingSpeedToContact = timeFromLocomotion > 0f
            ? distanceClosedDuringLocomotion / timeFromLocomotion
            : 0f;

        string extraDetails =
            "Overlap=" + overlapFound +
            " | PenetrationDepth=" + F(penetrationDepth) +
            " | SurfaceGap=" + F(minimumGap) +
            " | HeroCollider=" + heroColliderName +
            " | BlueCollider=" + blueColliderName +
            " | EstimatedContactPoint=" + V(estimatedPoint) +
            " | ContactCenterDistance=" + F(contactCenterDistance) +
            " | ContactSurfaceDistance=" + F(contactSurfaceDistance) +
            " | DistanceClosedDuringLocomotion=" + F(distanceClosedDuringLocomotion) +
            " | AverageClosingSpeedToContact=" + F(averageClosingSpeedToContact) +
            BuildKinematicsSummary();

        RecordEvent(EncounterEventType.ColliderContact, contactHeroPoint, contactBluePoint, extraDetails);
        // Marks the summary as written, so the later death of this golem adds no second summary.
        WriteEncounterSummary("Collider contact reached");
    }

    /// <summary>
    /// Checks every pair of enabled hero and golem colliders: Physics.ComputePenetration decides
    /// overlap, and the gap is measured between each collider's ClosestPoint toward the other's
    /// bounds centre. Defaults are the object origins and "NONE".
    /// </summary>
    private bool TryFindColliderContact(
        out Vector3 bestHeroPoint,
        out Vector3 bestBluePoint,
        out Vector3 estimatedPoint,
        out string bestHeroColliderName,
        out string bestBlueColliderName,
        out float penetrationDepth,
        out float minimumGap)
    {
        bestHeroPoint = heroObject.transform.position;
        bestBluePoint = blueObject.transform.position;
        estimatedPoint = (bestHeroPoint + bestBluePoint) * 0.5f;
        bestHeroColliderName = "NONE";
        bestBlueColliderName = "NONE";
        penetrationDepth = 0f;
        minimumGap = Mathf.Infinity;

        if (heroColliders == null || blueColliders == null) return false;

        bool overlapFound = false;

        foreach (Collider heroCollider in heroColliders)
        {
            if (heroCollider == null || !heroCollider.enabled) continue;

            foreach (Collider blueCollider in blueColliders)
            {
                if (blueCollider == null || !blueCollider.enabled) continue;

                bool computedPenetration = Physics.ComputePenetration(
                    heroCollider, heroCollider.transform.position, heroCollider.transform.rotation,
                    blueCollider, blueCollider.transform.position, blueCollider.transform.rotation,
                    out Vector3 moveDirection, out float depth);

                // These points are nearest to the other collider's centre, so the resulting gap
                // tracks the surface separation along the centre line rather than searching for
                // the absolute nearest pair.
                Vector3 currentHeroPoint = heroCollider.ClosestPoint(blueCollider.bounds.center);
                Vector3 currentBluePoint = blueCollider.ClosestPoint(heroCollider.bounds.center);
                float currentGap = Vector3.Distance(currentHeroPoint, currentBluePoint);

                if (currentGap < minimumGap)
                {
                    minimumGap = currentGap;
                    bestHeroPoint = currentHeroPoint;
                    bestBluePoint = currentBluePoint;
                    estimatedPoint = (currentHeroPoint + currentBluePoint) * 0.5f;
                    bestHeroColliderName = heroCollider.name;
                    bestBlueColliderName = blueCollider.name;
                }

                // Once any pair overlaps, the deepest pair's points and names replace the
                // closest-gap pair; with ">=", a later pair of equal depth wins.
                if (computedPenetration)
                {
                    overlapFound = true;

                    if (depth >= penetrationDepth)
                    {
                        penetrationDepth = depth;
                        bestHeroPoint = currentHeroPoint;
                        bestBluePoint = currentBluePoint;
                        estimatedPoint = (currentHeroPoint + currentBluePoint) * 0.5f;
                        bestHeroColliderName = heroCollider.name;
                        bestBlueColliderName = blueCollider.name;
                    }
                }
            }
        }

        // No enabled pair was found, so the origin-to-origin distance stands in as the gap.
        if (float.IsPositiveInfinity(minimumGap))
            minimumGap = GetCenterDistance();

        return overlapFound;
    }

    /// <summary>
    /// Returns only the gap from the full pairwise search; every call repeats that loop, including
    /// the penetration tests.
    /// </summary>
    private float GetMinimumSurfaceGap(
        out Vector3 heroPoint,
        out Vector3 bluePoint,
        out string heroColliderName,
        out string blueColliderName)
    {
        TryFindColliderContact(
            out heroPoint,
            out bluePoint,
            out _,
            out heroColliderName,
            out blueColliderName,
            out _,
            out float minimumGap);

        return minimumGap;
    }

    /// <summary>
    /// Times how long the agent has run slowly while still wanting to go fast, and warns once when
    /// that stretch reaches slowConditionWarningTime; any break or a short distance resets it.
    /// </summary>
    private void EvaluateSlowCondition(float agentSpeed, float desiredSpeed)
    {
        if (!locomotionStarted || heroAgent == null ||
            GetCenterDistance() < longRunMinimumDistance)
        {
            slowConditionTimer = 0f;
            slowWarningPrinted = false;
            return;
        }

        bool desiredVelocityIsStrong =
            desiredSpeed >= spawnConfiguredSpeed * strongDesiredVelocityRatio;

        bool agentVelocityIsSlow =
            agentSpeed <= spawnConfiguredSpeed * slowComparedToSpawnSpeedRatio;

        if (desiredVelocityIsStrong && agentVelocityIsSlow)
        {
            // At a 0.02 s step and the default 0.75 s, the warning fires on about the 38th
            // consecutive slow step.
            slowConditionTimer += Time.fixedDeltaTime;

            if (!slowWarningPrinted && slowConditionTimer >= slowConditionWarningTime)
            {
                slowWarningPrinted = true;

                Debug.LogWarning(
                    WARNING_LOG + "SLOW LONG-RUN CONDITION | " +
                    $"Duration={F(slowConditionTimer)} | " +
                    $"ReferenceConfiguredSpeed={F(spawnConfiguredSpeed)} | " +
                    $"AgentVelocity={F(agentSpeed)} | " +
                    $"DesiredVelocity={F(desiredSpeed)} | " +
                    $"Distance={F(GetCenterDistance())} | " +
                    $"NextPositionGap={F(GetNextPositionGap())}");
            }
        }
        else
        {
            slowConditionTimer = 0f;
            slowWarningPrinted = false;
        }
    }

    /// <summary>
    /// Derives the interval, average-speed and acceleration figures from the snapshots and
    /// accumulators; each string starts with " | " so it can be appended to event details, and
    /// intervals for milestones not reached print as -1.
    /// </summary>
    private string BuildKinematicsSummary()
    {
        float detectionToMove = locomotionStarted ? locomotionStartTime - detectionTime : -1f;
        float moveToContact = colliderContactReached && locomotionStarted ? contactTime - locomotionStartTime : -1f;
        float detectionToContact = colliderContactReached && enemyDetected ? contactTime - detectionTime : -1f;

        // Before contact (for example when the golem dies first), this uses the last straight
        // displacement that MeasureFixedStep recorded.
        float straightLineToContact = colliderContactReached && locomotionStarted
            ? Vector3.Distance(locomotionHeroPoint, contactHeroPoint)
            : straightProgressAfterLocomotion;

        // Path speed divides all movement since locomotion start by the elapsed time: 40 units in
        // 8 s gives 5.
        float averagePathSpeed = moveToContact > 0f ? pathDistanceAfterLocomotion / moveToContact : 0f;
        float averageStraightSpeed = moveToContact > 0f ? straightLineToContact / moveToContact : 0f;

        float averageAgentSpeed = chaseSampleCount > 0 ? sumAgentSpeed / chaseSampleCount : 0f;
        float averageTransformSpeed = chaseSampleCount > 0 ? sumTransformSpeed / chaseSampleCount : 0f;
        float averageDesiredSpeed = chaseSampleCount > 0 ? sumDesiredSpeed / chaseSampleCount : 0f;
        float averageMeasuredAcceleration = chaseSampleCount > 0 ? sumAccelerationEstimate / chaseSampleCount : 0f;
        // Net acceleration between the two endpoints: 1.0 at start and 5.0 at contact over 8 s
        // gives 0.5.
        float endpointAverageAcceleration = moveToContact > 0f
            ? (contactSpeed - locomotionStartSpeed) / moveToContact
            : 0f;

        // Closing speed from detection, computed only when both centre distances were measured.
        float detectionToContactClosingSpeed =
            detectionToContact > 0f && detectionCenterDistance >= 0f && contactCenterDistance >= 0f
                ? (detectionCenterDistance - contactCenterDistance) / detectionToContact
                : 0f;

        return
            " | SpawnCenterDistance=" + F(spawnCenterDistance) +
            " | SpawnSurfaceDistance=" + F(spawnColliderSurfaceDistance) +
            " | DetectionCenterDistance=" + F(detectionCenterDistance) +
            " | DetectionSurfaceDistance=" + F(detectionSurfaceDistance) +
            " | LocomotionStartCenterDistance=" + F(locomotionStartCenterDistance) +
            " | LocomotionStartSurfaceDistance=" + F(locomotionStartSurfaceDistance) +
            " | FullRunCenterDistance=" + F(fullRunCenterDistance) +
            " | FullRunSurfaceDistance=" + F(fullRunSurfaceDistance) +
            " | AttackRangeCenterDistance=" + F(attackRangeCenterDistance) +
            " | AttackRangeSurfaceDistance=" + F(attackRangeSurfaceDistance) +
            " | ContactCenterDistance=" + F(contactCenterDistance) +
            " | ContactSurfaceDistance=" + F(contactSurfaceDistance) +
            " | DistanceClosedBeforeLocomotion=" + F(distanceClosedBeforeLocomotion) +
            " | DistanceClosedDuringLocomotion=" + F(distanceClosedDuringLocomotion) +
            " | AverageClosingSpeedToContact=" + F(averageClosingSpeedToContact) +
            " | DetectionToContactClosingSpeed=" + F(detectionToContactClosingSpeed) +
            " | DetectionToLocomotionTime=" + F(detectionToMove) +
            " | LocomotionToContactTime=" + F(moveToContact) +
            " | DetectionToContactTime=" + F(detectionToContact) +
            " | PathDistanceAfterDetection=" + F(pathDistanceAfterDetection) +
            " | PathDistanceAfterLocomotion=" + F(pathDistanceAfterLocomotion) +
            " | StraightDisplacement=" + F(straightLineToContact) +
            " | AveragePathSpeed=" + F(averagePathSpeed) +
            " | AverageStraightSpeed=" + F(averageStraightSpeed) +
            " | AverageAgentSpeed=" + F(averageAgentSpeed) +
            " | AverageTransformSpeed=" + F(averageTransformSpeed) +
            " | AverageDesiredSpeed=" + F(averageDesiredSpeed) +
            " | MinimumAgentSpeed=" + F(float.IsPositiveInfinity(minimumAgentSpeed) ? 0f : minimumAgentSpeed) +
            " | MaximumAgentSpeed=" + F(maximumAgentSpeed) +
            " | LocomotionStartSpeed=" + F(locomotionStartSpeed) +
            " | ContactSpeed=" + F(contactSpeed) +
            " | EndpointAverageAcceleration=" + F(endpointAverageAcceleration) +
            " | MeanSampleAcceleration=" + F(averageMeasuredAcceleration) +
            " | TimeAtOrAboveFullRun=" + F(timeAtOrAboveFullRun) +
            " | ReferenceConfiguredSpeed=" + F(spawnConfiguredSpeed);
    }

    /// <summary>
    /// Prints a readable snapshot at most once per consoleSampleInterval of fixed time; the speed
    /// fields repeat the last MeasureFixedStep values, so they read 0 before detection.
    /// </summary>
    private void PrintPeriodicSample()
    {
        if (!printPeriodicSamples || Time.fixedTime < nextConsoleSampleTime) return;

        nextConsoleSampleTime = Time.fixedTime + consoleSampleInterval;

        Debug.Log(
            SAMPLE_LOG +
            "Encounter=" + encounterNumber +
            " | Detected=" + enemyDetected +
            " | LocomotionStarted=" + locomotionStarted +
            " | FullRunReached=" + fullRunReached +
            " | AttackRangeEntered=" + attackRangeEntered +
            " | Contact=" + colliderContactReached +
            " | HeroPosition=" + V(heroObject.transform.position) +
            " | BluePosition=" + V(blueObject.transform.position) +
            " | CenterDistance=" + F(currentCenterDistance) +
            " | SurfaceGap=" + F(currentColliderSurfaceDistance) +
            " | ClosingSpeed=" + F(currentClosingSpeed) +
            " | ReferenceSpeed=" + F(spawnConfiguredSpeed) +
            " | ConfiguredSpeed=" + F(heroAgent != null ? heroAgent.speed : 0f) +
            " | AgentVelocity=" + F(lastMeasuredAgentSpeed) +
            " | DesiredVelocity=" + F(lastMeasuredDesiredSpeed) +
            " | TransformSpeed=" + F(lastMeasuredTransformSpeed) +
            " | AccelerationSetting=" + F(heroAgent != null ? heroAgent.acceleration : 0f) +
            " | EstimatedAcceleration=" + F(lastEstimatedAcceleration) +
            " | Stopped=" + (heroAgent != null && heroAgent.enabled && heroAgent.isOnNavMesh && heroAgent.isStopped) +
            " | HasPath=" + (heroAgent != null && heroAgent.enabled && heroAgent.isOnNavMesh && heroAgent.hasPath) +
            " | PathPending=" + (heroAgent != null && heroAgent.enabled && heroAgent.isOnNavMesh && heroAgent.pathPending) +
            " | RemainingDistance=" + F(GetRemainingDistance()) +
            " | NextPositionGap=" + F(GetNextPositionGap()) +
            " | AnimatorSpeed=" + F(GetAnimatorSpeedParameter()) +
            " | ApplyRootMotion=" + (heroAnimator != null && heroAnimator.applyRootMotion));
    }

    /// <summary>
    /// The column order must match the header written in OpenCsvFiles. Callers reach this only with
    /// a hero agent present, since MeasureFixedStep returns early without one.
    /// </summary>
    private void WriteSampleRow(
        float transformSpeed,
        float agentSpeed,
        float desiredSpeed,
        float estimatedAcceleration,
        float surfaceGap)
    {
        if (sampleWriter == null) return;

        float remainingDistance = GetRemainingDistance();
        float progressSpeed = 0f;

        // Progress speed is the drop in NavMesh remaining distance per second: 12.0 to 11.9 over
        // 0.02 s gives 5. It stays 0 when either reading is -1.
        if (remainingDistance >= 0f && previousRemainingDistance >= 0f)
            progressSpeed = (previousRemainingDistance - remainingDistance) / Mathf.Max(0.0001f, Time.fixedDeltaTime);

        string row = string.Join(",",
            F(Time.fixedTime),
            encounterNumber,
            enemyDetected,
            locomotionStarted,
            fullRunReached,
            attackRangeEntered,
            colliderContactReached,
            F(heroObject.transform.position.x),
            F(heroObject.transform.position.y),
            F(heroObject.transform.position.z),
            F(blueObject.transform.position.x),
            F(blueObject.transform.position.y),
            F(blueObject.transform.position.z),
            F(currentCenterDistance),
            F(surfaceGap),
            F(currentClosingSpeed),
            F(spawnConfiguredSpeed),
            F(heroAgent.speed),
            F(agentSpeed),
            F(transformSpeed),
            F(desiredSpeed),
            F(estimatedAcceleration),
            F(progressSpeed),
            F(heroAgent.acceleration),
            F(heroAgent.angularSpeed),
            F(heroAgent.stoppingDistance),
            F(heroAgent.radius),
            heroAgent.avoidancePriority,
            heroAgent.obstacleAvoidanceType,
            heroAgent.autoBraking,
            heroAgent.isStopped,
            heroAgent.hasPath,
            heroAgent.pathPending,
            heroAgent.pathStatus,
            F(remainingDistance),
            F(GetNextPositionGap()),
            F(GetAnimatorSpeedParameter()),
            heroAnimator != null && heroAnimator.applyRootMotion,
            GetActualHeroTargetName());

        sampleWriter.WriteLine(row);
        // Flushing each row keeps the file readable while play continues.
        sampleWriter.Flush();
    }

    /// <summary>
    /// Recomputes the centre distance and surface gap at call time; only when an object is gone
    /// does it use the passed points, with the gap reported as -1.
    /// </summary>
    private void RecordEvent(EncounterEventType eventType, Vector3 heroPoint, Vector3 bluePoint, string details)
    {
        float centerDistance = blueObject != null && heroObject != null
            ? GetCenterDistance()
            : Vector3.Distance(heroPoint, bluePoint);

        float surfaceGap = blueObject != null && heroObject != null
            ? GetMinimumSurfaceGap(out _, out _, out _, out _)
            : -1f;

        string message =
            "Encounter=" + encounterNumber +
            " | Event=" + eventType +
            " | Time=" + F(Time.fixedTime) +
            " | HeroPoint=" + V(heroPoint) +
            " | BluePoint=" + V(bluePoint) +
            " | CenterDistance=" + F(centerDistance) +
            " | SurfaceGap=" + F(surfaceGap) +
            " | ActualTarget=" + GetActualHeroTargetName() +
            " | " + details;

        Debug.Log(EVENT_LOG + message);

        if (eventWriter != null)
        {
            // The details field contains vectors formatted with commas, so it and the target name
            // are quoted by EscapeCsv to stay a single CSV field.
            eventWriter.WriteLine(string.Join(",",
                encounterNumber,
                eventType,
                F(Time.fixedTime),
                F(heroPoint.x), F(heroPoint.y), F(heroPoint.z),
                F(bluePoint.x), F(bluePoint.y), F(bluePoint.z),
                F(centerDistance),
                F(surfaceGap),
                EscapeCsv(GetActualHeroTargetName()),
                EscapeCsv(details)));
            eventWriter.Flush();
        }
    }

    /// <summary>
    /// The flag makes this one-shot per encounter, whether contact or death calls it first.
    /// </summary>
    private void WriteEncounterSummary(string reason)
    {
        if (encounterSummaryWritten) return;
        encounterSummaryWritten = true;

        RecordEvent(EncounterEventType.EncounterEnded,
            heroObject != null ? heroObject.transform.position : Vector3.zero,
            blueObject != null ? blueObject.transform.position : Vector3.zero,
            "Reason=" + reason +
            BuildKinematicsSummary() +
            " | ClosestSurfaceGap=" + F(closestSurfaceGap) +
            " | ClosestHeroSurfacePoint=" + V(closestGapHeroPoint) +
            " | ClosestBlueSurfacePoint=" + V(closestGapBluePoint));
    }

    /// <summary>
    /// The target's UnitHealth is searched on itself, its parents and its children before being
    /// compared with the golem's.
    /// </summary>
    private bool HeroTargetsCurrentEnemy()
    {
        if (heroLocomotion == null || heroLocomotion.target == null || blueHealth == null)
            return false;

        return FindUnitHealth(heroLocomotion.target.gameObject) == blueHealth;
    }

    private string GetActualHeroTargetName()
    {
        return heroLocomotion != null && heroLocomotion.target != null ? heroLocomotion.target.name : "NONE";
    }

    /// <summary>
    /// Publishes this step's distances and derives closing speed from the previous step; when the
    /// previous distance is -1, as after a reset, closing speed is 0.
    /// </summary>
    private void UpdateDistanceVariables()
    {
        if (heroObject == null || blueObject == null)
        {
            currentCenterDistance = -1f;
            currentColliderSurfaceDistance = -1f;
            currentClosingSpeed = 0f;
            previousCenterDistance = -1f;
            return;
        }

        float centerDistance = GetCenterDistance();
        float surfaceDistance = GetMinimumSurfaceGap(out _, out _, out _, out _);

        if (previousCenterDistance >= 0f)
            currentClosingSpeed =
                (previousCenterDistance - centerDistance) / Mathf.Max(0.0001f, Time.fixedDeltaTime);
        else
            currentClosingSpeed = 0f;

        currentCenterDistance = centerDistance;
        currentColliderSurfaceDistance = surfaceDistance;
        previousCenterDistance = centerDistance;
    }

    /// <summary>
    /// Returns -1 when either object is missing, so callers can tell "unknown" apart from a real
    /// distance.
    /// </summary>
    private float GetCenterDistance()
    {
        if (heroObject == null || blueObject == null)
            return -1f;

        return Vector3.Distance(heroObject.transform.position, blueObject.transform.position);
    }

    /// <summary>
    /// -1 stands for no usable agent path.
    /// </summary>
    private float GetRemainingDistance()
    {
        if (heroAgent == null || !heroAgent.enabled || !heroAgent.isOnNavMesh || !heroAgent.hasPath)
            return -1f;

        return heroAgent.remainingDistance;
    }

    /// <summary>
    /// Distance between the transform and the agent's simulated nextPosition; a large value means
    /// the two have drifted apart.
    /// </summary>
    private float GetNextPositionGap()
    {
        if (heroAgent == null || heroObject == null)
            return -1f;

        return Vector3.Distance(heroObject.transform.position, heroAgent.nextPosition);
    }

    /// <summary>
    /// Reads the float parameter "Speed" only after confirming that it exists with the float type;
    /// otherwise it returns -1.
    /// </summary>
    private float GetAnimatorSpeedParameter()
    {
        if (heroAnimator == null)
            return -1f;

        foreach (AnimatorControllerParameter parameter in heroAnimator.parameters)
            if (parameter.name == "Speed" && parameter.type == AnimatorControllerParameterType.Float)
                return heroAnimator.GetFloat("Speed");

        return -1f;
    }

    /// <summary>
    /// Tries random horizontal directions at a random radius within the ring, snaps each candidate
    /// to the NavMesh, and accepts the first snapped point that is still at least the inner
    /// distance away.
    /// </summary>
    private bool TryGetDistantNavMeshPoint(out Vector3 result)
    {
        result = Vector3.zero;

        if (heroObject == null) return false;

        // Repeats the settings clamps locally: with 35 and 60, the candidates fall 35 to 60 units
        // from the hero.
        float innerDistance = Mathf.Max(5f, minimumEnemyDistance);
        float outerDistance = Mathf.Max(innerDistance + 1f, maximumEnemyDistance);
        Vector3 center = heroObject.transform.position;

        for (int i = 0; i < navMeshSpawnAttempts; i++)
        {
            Vector2 directionXZ = UnityEngine.Random.insideUnitCircle;
            // insideUnitCircle can return a near-zero vector, which cannot be normalized into a
            // direction, so it is replaced by +X.
            if (directionXZ.sqrMagnitude < 0.001f) directionXZ = Vector2.right;
            directionXZ.Normalize();

            float distance = UnityEngine.Random.Range(innerDistance, outerDistance);
            Vector3 candidate = center + new Vector3(directionXZ.x, 0f, directionXZ.y) * distance;

            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
            {
                // Snapping can pull a candidate inward, so only the inner bound is checked again
                // here.
                if (Vector3.Distance(center, hit.position) >= innerDistance)
                {
                    result = hit.position;
                    return true;
                }
            }
        }

        // The fallback is used only when all random attempts fail, and it is held to the same
        // inner-distance rule.
        if (fallbackBlueSpawnPoint == null) return false;
        if (!NavMesh.SamplePosition(fallbackBlueSpawnPoint.position, out NavMeshHit fallback, navMeshSampleRadius, NavMesh.AllAreas))
            return false;
        if (Vector3.Distance(center, fallback.position) < innerDistance)
            return false;

        result = fallback.position;
        return true;
    }

    /// <summary>
    /// Looks on the object first, then on it and its parents, then in its children including
    /// inactive ones, and returns null when none is found.
    /// </summary>
    private UnitHealth FindUnitHealth(GameObject obj)
    {
        if (obj == null) return null;

        UnitHealth health = obj.GetComponent<UnitHealth>();
        if (health != null) return health;

        health = obj.GetComponentInParent<UnitHealth>();
        if (health != null) return health;

        return obj.GetComponentInChildren<UnitHealth>(true);
    }

    private bool HeroIsAlive()
    {
        return heroObject != null && heroHealth != null && !heroHealth.IsDead();
    }

    /// <summary>
    /// Clears every per-encounter latch, time, snapshot and accumulator; the spawn reference,
    /// encounterNumber and the respawn schedule are left untouched. SpawnEnemy sets enemySpawned
    /// back to true afterward.
    /// </summary>
    private void ResetEncounterState()
    {
        enemySpawned = false;
        enemyDetected = false;
        pathReady = false;
        locomotionStarted = false;
        fullRunReached = false;
        attackRangeEntered = false;
        colliderContactReached = false;
        encounterSummaryWritten = false;

        enemySpawnTime = 0f;
        detectionTime = 0f;
        pathReadyTime = 0f;
        locomotionStartTime = 0f;
        fullRunTime = 0f;
        attackRangeTime = 0f;
        contactTime = 0f;

        detectionHeroPoint = Vector3.zero;
        detectionBluePoint = Vector3.zero;
        locomotionHeroPoint = Vector3.zero;
        locomotionBluePoint = Vector3.zero;
        fullRunHeroPoint = Vector3.zero;
        attackRangeHeroPoint = Vector3.zero;
        contactHeroPoint = Vector3.zero;
        contactBluePoint = Vector3.zero;
        estimatedContactPoint = Vector3.zero;
        currentCenterDistance = -1f;
        currentColliderSurfaceDistance = -1f;
        currentClosingSpeed = 0f;
        spawnCenterDistance = -1f;
        spawnColliderSurfaceDistance = -1f;
        detectionCenterDistance = -1f;
        detectionSurfaceGap = -1f;
        detectionSurfaceDistance = -1f;
        locomotionStartCenterDistance = -1f;
        locomotionStartSurfaceDistance = -1f;
        fullRunCenterDistance = -1f;
        fullRunSurfaceDistance = -1f;
        attackRangeCenterDistance = -1f;
        attackRangeSurfaceDistance = -1f;
        contactCenterDistance = -1f;
        contactSurfaceDistance = -1f;
        distanceClosedBeforeLocomotion = 0f;
        distanceClosedDuringLocomotion = 0f;
        averageClosingSpeedToContact = 0f;
        previousCenterDistance = -1f;
        locomotionStartSpeed = 0f;
        contactSpeed = 0f;
        closestSurfaceGap = Mathf.Infinity;
        closestGapHeroPoint = Vector3.zero;
        closestGapBluePoint = Vector3.zero;
        previousRemainingDistance = -1f;
        lastMeasuredTransformSpeed = 0f;
        lastMeasuredAgentSpeed = 0f;
        lastMeasuredDesiredSpeed = 0f;
        lastEstimatedAcceleration = 0f;
        lastMeasuredSurfaceGap = Mathf.Infinity;
        locomotionStartStepCount = 0;
        fullRunStepCount = 0;

        pathDistanceAfterDetection = 0f;
        pathDistanceAfterLocomotion = 0f;
        straightProgressAfterLocomotion = 0f;
        chaseSampleCount = 0;
        sumAgentSpeed = 0f;
        sumTransformSpeed = 0f;
        sumDesiredSpeed = 0f;
        sumAccelerationEstimate = 0f;
        minimumAgentSpeed = Mathf.Infinity;
        maximumAgentSpeed = 0f;
        timeAtOrAboveFullRun = 0f;
        slowConditionTimer = 0f;
        slowWarningPrinted = false;
    }

    /// <summary>
    /// Reuses an existing child with the container's name, so repeated Starts on this object share
    /// one container.
    /// </summary>
    private void CreateRuntimeContainer()
    {
        Transform existing = transform.Find("Kinematics Test Units");
        if (existing != null)
        {
            runtimeContainer = existing;
            return;
        }

        GameObject go = new GameObject("Kinematics Test Units");
        go.transform.SetParent(transform);
        runtimeContainer = go.transform;
    }

    /// <summary>
    /// Iterates backward by index over the children; Destroy is deferred to the end of the frame.
    /// </summary>
    private void ClearRuntimeContainer()
    {
        if (runtimeContainer == null) return;

        for (int i = runtimeContainer.childCount - 1; i >= 0; i--)
            Destroy(runtimeContainer.GetChild(i).gameObject);
    }

    /// <summary>
    /// Overwrites both files in persistentDataPath and writes the headers; on any exception it
    /// closes whichever writer had opened and leaves both null, so the test continues with Console
    /// output only.
    /// </summary>
    private void OpenCsvFiles()
    {
        if (!writeCsvFiles) return;

        try
        {
            sampleCsvPath = Path.Combine(Application.persistentDataPath, sampleCsvFileName);
            eventCsvPath = Path.Combine(Application.persistentDataPath, eventCsvFileName);
            sampleWriter = new StreamWriter(sampleCsvPath, false, Encoding.UTF8);
            eventWriter = new StreamWriter(eventCsvPath, false, Encoding.UTF8);

            sampleWriter.WriteLine(
                "fixedTime,encounter,detected,locomotionStarted,fullRunReached,attackRangeEntered,colliderContact," +
                "heroX,heroY,heroZ,blueX,blueY,blueZ,centerDistance,surfaceGap,closingSpeed," +
                "referenceConfiguredSpeed,currentConfiguredSpeed,agentVelocity,transformSpeed,desiredVelocity," +
                "estimatedAcceleration,progressSpeed,accelerationSetting,angularSpeed,stoppingDistance,radius," +
                "priority,avoidance,autoBraking,isStopped,hasPath,pathPending,pathStatus," +
                "remainingDistance,nextPositionGap,animatorSpeed,applyRootMotion,actualTarget");

            eventWriter.WriteLine(
                "encounter,event,fixedTime,heroX,heroY,heroZ,blueX,blueY,blueZ,centerDistance,surfaceGap,actualTarget,details");

            sampleWriter.Flush();
            eventWriter.Flush();

            Debug.Log($"{LOG}CSV SAMPLE PATH: {sampleCsvPath}");
            Debug.Log($"{LOG}CSV EVENT PATH: {eventCsvPath}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"{LOG}Could not open CSV files: {ex}");
            CloseCsvFiles();
        }
    }

    /// <summary>
    /// Flushes and disposes each open writer and sets it to null, so a second call does nothing.
    /// </summary>
    private void CloseCsvFiles()
    {
        if (sampleWriter != null)
        {
            sampleWriter.Flush();
            sampleWriter.Dispose();
            sampleWriter = null;
        }

        if (eventWriter != null)
        {
            eventWriter.Flush();
            eventWriter.Dispose();
            eventWriter = null;
        }
    }

    /// <summary>
    /// Quotes the value and doubles embedded quotes, so a value such as He said "go" becomes "He
    /// said ""go""" in the CSV.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value == null) return string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Uses InvariantCulture, so the decimal separator is always a period and never a comma that
    /// would split CSV fields; 1.23456 becomes "1.2346", and non-finite values get readable labels.
    /// </summary>
    private static string F(float value)
    {
        if (float.IsNaN(value)) return "NaN";
        if (float.IsPositiveInfinity(value)) return "Infinity";
        if (float.IsNegativeInfinity(value)) return "-Infinity";
        return value.ToString("0.0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The output contains commas, so CSV fields holding it must be quoted.
    /// </summary>
    private static string V(Vector3 value)
    {
        return "(" + F(value.x) + "," + F(value.y) + "," + F(value.z) + ")";
    }

    /// <summary>
    /// Applies at runtime the same maximum ≥ minimum + 1 rule that OnValidate enforces in the
    /// editor; missing prefabs are only logged, and the spawn methods handle them.
    /// </summary>
    private void ValidateSettings()
    {
        maximumEnemyDistance = Mathf.Max(minimumEnemyDistance + 1f, maximumEnemyDistance);

        if (redHeroPrefab == null)
            Debug.LogError($"{LOG}Red Hero prefab is missing.");

        if (blueBasicGolemPrefab == null)
            Debug.LogError($"{LOG}Blue basic Golem prefab is missing.");
    }

    /// <summary>
    /// Editor clamps that mirror the Min attributes; the maximum enemy distance is clamped after
    /// the minimum so that it compares against the clamped value.
    /// </summary>
    private void OnValidate()
    {
        firstEnemyDelay = Mathf.Max(0f, firstEnemyDelay);
        delayBetweenEnemies = Mathf.Max(0.1f, delayBetweenEnemies);
        minimumEnemyDistance = Mathf.Max(5f, minimumEnemyDistance);
        maximumEnemyDistance = Mathf.Max(minimumEnemyDistance + 1f, maximumEnemyDistance);
        navMeshSpawnAttempts = Mathf.Max(1, navMeshSpawnAttempts);
        navMeshSampleRadius = Mathf.Max(0.1f, navMeshSampleRadius);
        naturalDetectionTimeout = Mathf.Max(0.1f, naturalDetectionTimeout);
        longRunMinimumDistance = Mathf.Max(1f, longRunMinimumDistance);
        fullRunRequiredFixedSteps = Mathf.Max(1, fullRunRequiredFixedSteps);
        locomotionStartRequiredFixedSteps = Mathf.Max(1, locomotionStartRequiredFixedSteps);
        contactTolerance = Mathf.Max(0f, contactTolerance);
        consoleSampleInterval = Mathf.Max(0.05f, consoleSampleInterval);
        slowConditionWarningTime = Mathf.Max(0.1f, slowConditionWarningTime);
        nextPositionGapWarning = Mathf.Max(0.01f, nextPositionGapWarning);
        gizmoRadius = Mathf.Max(0.05f, gizmoRadius);
    }

    /// <summary>
    /// Draws the current encounter's milestone markers: yellow detection sphere with a line to the
    /// golem, cyan locomotion start, green full run, orange attack range, red contact with a
    /// smaller sphere at the estimated contact point.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (!drawEventGizmos) return;

        if (enemyDetected)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(detectionHeroPoint, gizmoRadius);
            Gizmos.DrawLine(detectionHeroPoint, detectionBluePoint);
        }

        if (locomotionStarted)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(locomotionHeroPoint, gizmoRadius);
        }

        if (fullRunReached)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(fullRunHeroPoint, gizmoRadius);
        }

        if (attackRangeEntered)
        {
            Gizmos.color = new Color(1f, 0.5f, 0f);
            Gizmos.DrawSphere(attackRangeHeroPoint, gizmoRadius);
        }

        if (colliderContactReached)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(contactHeroPoint, gizmoRadius);
            Gizmos.DrawSphere(estimatedContactPoint, gizmoRadius * 0.65f);
            Gizmos.DrawLine(contactHeroPoint, contactBluePoint);
        }
    }

    /// <summary>
    /// Releases the CSV files when the object is destroyed, including when Play Mode exits.
    /// </summary>
    private void OnDestroy()
    {
        CloseCsvFiles();
    }
}
