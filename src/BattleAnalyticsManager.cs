/*
 * Collects combat, engagement and performance figures for a whole play session and writes them as
 * a text summary, several CSV files and an append-only event log in a per-session folder. The
 * first instance to wake registers itself. Gameplay code reaches it only through static Report,
 * Begin and Complete methods, which do nothing when no instance exists. Each damage or death call
 * resolves the objects involved into a CombatDescriptor, using an identity component, a turret
 * controller, or tag and name inference. It then folds the amount into per-type, per-attacker,
 * per-wave and attacker-by-target tallies that live for the life of the object. Every save
 * rebuilds all report files from those tallies, and saves happen on a timer, on a key press, at
 * battle end, on quit and on destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Overnight battle telemetry for Golem Brawl.
///
/// Put this on a dedicated root GameObject, not on TikTokSystems. It survives
/// scene reloads so one file collects the entire session.
/// </summary>
public class BattleAnalyticsManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake. The static entry points read it and drop their calls
    /// while it is null, so gameplay code works whether or not the manager is in the scene.
    /// </summary>
    public static BattleAnalyticsManager Instance;

    [Header("Persistence")]
    [Tooltip("This manager must be placed on its own root GameObject. Do not put it on TikTokSystems because it survives scene reloads.")]
    public bool surviveSceneReloads = true;
    /// <summary>
    /// Both scheduling points also read this through Mathf.Max(5f, ...), so a value below 5 set
    /// from code still gives a 5-second period. For example, 2 becomes 5.
    /// </summary>
    [Min(5f)] public float autoSaveInterval = 60f;
    [Tooltip("Print a compact summary to the Unity Console when F8 is pressed.")]
    public KeyCode printSummaryKey = KeyCode.F8;
    /// <summary>
    /// Full path of the per-session folder. It stays null until Awake has run on the live instance.
    /// </summary>
    public string SessionFolder { get { return sessionFolder; } }
    [Tooltip("Force all CSV and summary files to be written when F9 is pressed.")]
    public KeyCode forceSaveKey = KeyCode.F9;

    [Header("Console Logging")]
    public bool logBattleStarts = true;
    public bool logWaveStarts = true;
    public bool logPortalResults = true;
    public bool logSavePathAtStartup = true;
    [Tooltip("Do not enable this for an overnight run unless debugging a short test. One console entry per hit will create severe spam.")]
    public bool logEveryDamageHit = false;

    [Header("Performance Sampling")]
    public bool trackPerformance = true;

    [Header("Reports")]
    [Min(1f)] public int topEntriesInSummary = 10;

    /// <summary>
    /// Every formatted decimal and date goes through this culture, so decimals always use '.' and
    /// cannot clash with the CSV comma separator.
    /// </summary>
    private readonly CultureInfo invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Session start time to whole seconds, with no colons, so it also serves as the folder name.
    /// </summary>
    private string sessionId;
    private string sessionFolder;
    /// <summary>
    /// Target file of AppendMajorEvent. Awake recreates it with a header, and after that it is only
    /// appended to.
    /// </summary>
    private string eventLogPath;
    private DateTime sessionStartedUtc;
    /// <summary>
    /// Compared with Time.realtimeSinceStartup, which is not affected by timeScale, so autosaves
    /// keep running while the game is paused.
    /// </summary>
    private float nextAutoSaveTime;
    private float nextCompactSummaryTime;
    /// <summary>
    /// Starts at 1 so that 0 can mean "no wave" everywhere. BeginWave returns 0 without an
    /// instance, and every wave lookup is guarded by waveId &gt; 0.
    /// </summary>
    private int nextWaveId = 1;
    /// <summary>
    /// Source of the Spawn-N ids. It never resets, so ids stay distinct across battles and scene
    /// loads within the session.
    /// </summary>
    private int nextSpawnId = 1;
    /// <summary>
    /// Session battle counter copied from battlesStarted, not the number the spawner passes in.
    /// Waves, spawns, portal events and portal-damage labels are stamped with it, and it keeps its
    /// last value after a battle completes.
    /// </summary>
    private int currentBattleNumber;
    /// <summary>
    /// Lets CompleteBattleInternal close and save a battle at most once, and lets
    /// BeginBattleInternal close an unfinished battle first.
    /// </summary>
    private bool battleActive;
    private DateTime currentBattleStartedUtc;

    // Main session aggregates.
    private long totalLikes;
    private long totalGiftEvents;
    private long totalGiftItems;
    private long totalGiftCoins;
    private long totalFollowers;
    private long totalShares;
    private long totalLikeRocketActivations;
    /// <summary>
    /// Started and finished barrages are printed side by side. A gap between the two counts shows
    /// barrages whose finish was not reported.
    /// </summary>
    private long totalFollowerBarragesStarted;
    private long totalFollowerBarragesFinished;

    private int battlesStarted;
    private int battlesCompleted;
    /// <summary>
    /// Also part of the fallback runtime key in GetTargetRuntimeKey, so instance ids from different
    /// scene loads produce different keys.
    /// </summary>
    private int sceneLoads;
    private int portalDestructions;
    private int redPortalDestructions;
    private int bluePortalDestructions;
    /// <summary>
    /// Raised only by ReportSimultaneousPortalDestruction and independent of portalDestructions,
    /// which counts each ReportPortalDestroyed call.
    /// </summary>
    private int simultaneousPortalDestructions;

    /// <summary>
    /// Sum of every accepted hit. The summary shows unknownAttackerDamage as a percentage of this
    /// total.
    /// </summary>
    private double totalDamageRecorded;
    private double unknownAttackerDamage;

    // Performance aggregates. These are sampled each frame, so the memory cost
    // is constant even for a full eight-hour test.
    private long sampledFrames;
    /// <summary>
    /// Sum of unscaled frame times. Average FPS is sampledFrames divided by this, which weights
    /// each frame by its duration.
    /// </summary>
    private double sampledUnscaledSeconds;
    private float worstFrameMilliseconds;
    /// <summary>
    /// float.MaxValue means no frame has been sampled yet; the summary prints N/A for it.
    /// </summary>
    private float lowestSampledFps = float.MaxValue;
    /// <summary>
    /// These three counters are written from the threaded log callback and read by the summary
    /// writer, both under logCounterLock.
    /// </summary>
    private int warningCount;
    private int errorCount;
    private int exceptionCount;

    // Combat breakdowns.
    private readonly Dictionary<string, double> damageDealtByType = new Dictionary<string, double>();
    /// <summary>
    /// Keyed by target type, while damageDealtByType is keyed by attacker type.
    /// </summary>
    private readonly Dictionary<string, double> damageTakenByType = new Dictionary<string, double>();
    private readonly Dictionary<string, double> heroDamageByAttackerType = new Dictionary<string, double>();
    private readonly Dictionary<string, double> portalDamageByAttackerType = new Dictionary<string, double>();
    /// <summary>
    /// Keyed by attacker display name. Wave units get the battle and wave appended, so the same
    /// unit name in different waves gets separate entries.
    /// </summary>
    private readonly Dictionary<string, double> portalDamageByAttackerInstance = new Dictionary<string, double>();
    /// <summary>
    /// Keyed by turret display name only, so turrets that share a name share one total.
    /// </summary>
    private readonly Dictionary<string, double> turretDamageByName = new Dictionary<string, double>();
    private readonly Dictionary<string, int> killsByAttackerType = new Dictionary<string, int>();
    private readonly Dictionary<string, int> deathsByTargetType = new Dictionary<string, int>();
    private readonly Dictionary<string, int> spawnedByType = new Dictionary<string, int>();
    /// <summary>
    /// Keys have the form attackerType, a tab character, then targetType, for example Mage, tab,
    /// Golem. WriteDamageMatrixReport splits the key back apart on that tab.
    /// </summary>
    private readonly Dictionary<string, double> damageMatrix = new Dictionary<string, double>();

    private readonly Dictionary<string, GiftStats> giftStats = new Dictionary<string, GiftStats>();
    /// <summary>
    /// Keyed by CombatDescriptor.instanceKey. An entry is created on that attacker's first hit, and
    /// its descriptive fields are not updated after that.
    /// </summary>
    private readonly Dictionary<string, AttackerStats> attackerStats = new Dictionary<string, AttackerStats>();
    /// <summary>
    /// Every wave ever started stays here for the whole session, so waves.csv always lists the full
    /// history.
    /// </summary>
    private readonly Dictionary<int, WaveStats> waves = new Dictionary<int, WaveStats>();
    /// <summary>
    /// Kept in call order, and the portal report writes the events in this order.
    /// </summary>
    private readonly List<PortalEvent> portalEvents = new List<PortalEvent>();

    /// <summary>
    /// Overwritten on every hit, so a kill is credited to whoever landed the last recorded hit. The
    /// entry is removed once the target's death is recorded.
    /// </summary>
    private readonly Dictionary<string, DamageSourceSnapshot> lastDamageSourceByTarget = new Dictionary<string, DamageSourceSnapshot>();
    /// <summary>
    /// Runtime keys whose death has already been counted. Entries stay for the whole session, so a
    /// later death report with the same key is ignored.
    /// </summary>
    private readonly HashSet<string> reportedDeaths = new HashSet<string>();

    // HandleUnityLog can be called from Unity's logging path, so it must stay tiny and lock-protected.
    private readonly object logCounterLock = new object();

    private void Awake()
    {
        // A second copy, for example one brought in again by a scene reload, destroys its whole
        // GameObject and returns before touching Instance or subscribing to events. Only the first
        // copy ever writes files.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // DontDestroyOnLoad works only on root objects. Without this call, the next scene load
        // would destroy the manager, and OnDestroy would unsubscribe and clear Instance.
        if (surviveSceneReloads)
            DontDestroyOnLoad(gameObject);

        sessionStartedUtc = DateTime.UtcNow;
        sessionId = sessionStartedUtc.ToString("yyyy-MM-dd_HH-mm-ss", invariant);
        sessionFolder = Path.Combine(Application.persistentDataPath, "GolemBrawlAnalytics", sessionId);
        // CreateDirectory also creates the parent folders, and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(sessionFolder);
        eventLogPath = Path.Combine(sessionFolder, "major_events.log");
        // WriteAllText truncates any existing file of the same name, so the log starts out holding
        // only this header.
        File.WriteAllText(eventLogPath, "GOLEM BRAWL ANALYTICS SESSION\nStarted UTC: " +
            sessionStartedUtc.ToString("O", invariant) + "\n");

        // First autosave deadline, measured on the same unscaled clock that Update checks.
        nextAutoSaveTime = Time.realtimeSinceStartup + Mathf.Max(5f, autoSaveInterval);

        SceneManager.sceneLoaded += HandleSceneLoaded;
        // The threaded variant can call HandleUnityLog from threads other than the main thread,
        // which is why the counters it touches are locked.
        Application.logMessageReceivedThreaded += HandleUnityLog;

        AppendMajorEvent("SESSION_START", "Scene=" + SceneManager.GetActiveScene().name);

        if (logSavePathAtStartup)
            Debug.Log("[ANALYTICS] Overnight analytics online.\nReports folder: " + sessionFolder +
                      "\nF8 = print summary | F9 = force save");
    }

    private void Start()
    {
        ValidateDedicatedGameObject();
    }

    private void ValidateDedicatedGameObject()
    {
        // A root object holding only this manager has exactly two components, its Transform and
        // this one. Any third component triggers the warning.
        if (GetComponents<Component>().Length > 2)
        {
            Debug.LogWarning("[ANALYTICS] BattleAnalyticsManager should be on its own root GameObject. " +
                             "It survives scene reloads, so placing it on TikTokSystems would also preserve every component on TikTokSystems and could duplicate the UDP receiver.");
        }

        // A child object is not kept across reloads by DontDestroyOnLoad, so the session would not
        // survive a scene change.
        if (transform.parent != null)
        {
            Debug.LogWarning("[ANALYTICS] BattleAnalyticsManager should be a root GameObject, not a child.");
        }
    }

    private void Update()
    {
        if (trackPerformance)
            SamplePerformance();

        // The next deadline is set from the current time, not from the old deadline, so a long
        // stall produces one save instead of a burst of catch-up saves.
        if (Time.realtimeSinceStartup >= nextAutoSaveTime)
        {
            SaveAllReports("AutoSave");
            nextAutoSaveTime = Time.realtimeSinceStartup + Mathf.Max(5f, autoSaveInterval);
        }

        // GetKeyDown is true only on the frame the key goes down, so holding F8 or F9 prints or
        // saves once.
        if (Input.GetKeyDown(printSummaryKey))
            PrintCompactSummary();

        if (Input.GetKeyDown(forceSaveKey))
            SaveAllReports("Manual F9");
    }

    private void SamplePerformance()
    {
        float delta = Time.unscaledDeltaTime;
        // A zero delta would produce an infinite FPS value, so such frames are skipped entirely.
        if (delta <= 0f)
            return;

        sampledFrames++;
        sampledUnscaledSeconds += delta;

        float milliseconds = delta * 1000f;
        if (milliseconds > worstFrameMilliseconds)
            worstFrameMilliseconds = milliseconds;

        // Instantaneous rate from a single frame. For example, a 50 ms frame gives 20 FPS and sets
        // the worst frame to 50.0 ms if that is the slowest so far.
        float fps = 1f / delta;
        if (fps < lowestSampledFps)
            lowestSampledFps = fps;
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Also changes every fallback runtime key created after this load, because
        // GetTargetRuntimeKey embeds this count.
        sceneLoads++;
        AppendMajorEvent("SCENE_LOADED", "Scene=" + scene.name + " | Count=" + sceneLoads);
    }

    private void HandleUnityLog(string condition, string stackTrace, LogType type)
    {
        lock (logCounterLock)
        {
            // Only warnings, errors, asserts and exceptions are counted; asserts count as errors.
            // Plain logs, including this manager's own Debug.Log output, fall through the switch
            // uncounted.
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
    }

    /// <summary>
    /// This and the static entry points below forward to the live instance and do nothing when
    /// there is none.
    /// </summary>
    public static void BeginBattle(int battleNumber)
    {
        if (Instance != null)
            Instance.BeginBattleInternal(battleNumber);
    }

    public static int BeginWave(string team, string archetype, string reason)
    {
        // Returns 0 without an instance. Callers pass that id on to RegisterSpawn, where 0 matches
        // no wave.
        if (Instance == null)
            return 0;

        return Instance.BeginWaveInternal(team, archetype, reason);
    }

    public static void RegisterSpawn(
        GameObject unit,
        string team,
        BattleSpawner2.UnitType unitType,
        int waveId,
        string archetype,
        string spawnReason)
    {
        // The enum is passed by its member name. RegisterSpawnInternal compares that name with the
        // literal "Hero" to set isHero.
        if (Instance != null)
            Instance.RegisterSpawnInternal(unit, team, unitType.ToString(), waveId, archetype, spawnReason);
    }

    public static void ReportDamage(UnitHealth target, float effectiveDamage, GameObject attacker)
    {
        if (Instance != null)
            Instance.RecordDamageInternal(target, effectiveDamage, attacker);
    }

    public static void ReportDeath(UnitHealth target)
    {
        if (Instance != null)
            Instance.RecordDeathInternal(target);
    }

    public static void ReportLikes(int count)
    {
        // Non-positive counts are ignored. Likes only add to the total and are never written to
        // the event log.
        if (Instance != null && count > 0)
            Instance.totalLikes += count;
    }

    public static void ReportGift(string giftName, int repeatCount, int coinValue, string team, string mappedUnitType, bool accepted)
    {
        if (Instance != null)
            Instance.RecordGiftInternal(giftName, repeatCount, coinValue, team, mappedUnitType, accepted);
    }

    public static void ReportFollow(string followerName, int count)
    {
        // Counts of zero or less are dropped before the total or the event log changes.
        if (Instance == null || count <= 0)
            return;

        Instance.totalFollowers += count;
        Instance.AppendMajorEvent("FOLLOW_RECEIVED", "Name=" + followerName + " | Count=" + count + " | Total=" + Instance.totalFollowers);
    }

    public static void ReportShare(int count = 1)
    {
        // Defaults to one share per call, and non-positive counts are ignored.
        if (Instance != null && count > 0)
            Instance.totalShares += count;
    }

    public static void ReportLikeRocketActivation()
    {
        if (Instance == null)
            return;

        // The running count doubles as the activation number written to the event log.
        Instance.totalLikeRocketActivations++;
        Instance.AppendMajorEvent("LIKE_ROCKET_EVENT", "Activation=" + Instance.totalLikeRocketActivations);
    }

    public static void ReportFollowerBarrageStarted(string followerName, string turretName, string targetName, string targetType)
    {
        if (Instance == null)
            return;

        // The number written to the log is the running count after this increment, so the first
        // barrage logs Number=1.
        Instance.totalFollowerBarragesStarted++;
        Instance.AppendMajorEvent("FOLLOWER_BARRAGE_START",
            "Follower=" + followerName + " | Turret=" + turretName + " | Target=" + targetName +
            " | TargetType=" + targetType + " | Number=" + Instance.totalFollowerBarragesStarted);
    }

    public static void ReportFollowerBarrageFinished(string followerName)
    {
        if (Instance == null)
            return;

        Instance.totalFollowerBarragesFinished++;
        Instance.AppendMajorEvent("FOLLOWER_BARRAGE_FINISH",
            "Follower=" + followerName + " | Number=" + Instance.totalFollowerBarragesFinished);
    }

    public static void ReportPortalDestroyed(GameObject portal, string result)
    {
        if (Instance != null)
            Instance.RecordPortalDestroyedInternal(portal, result);
    }

    public static void ForceSave(string reason)
    {
        // Saves immediately on demand, using the same full write path as autosaves.
        if (Instance != null)
            Instance.SaveAllReports(reason);
    }

    private void BeginBattleInternal(int battleNumber)
    {
        // Closing the previous battle first counts it as completed and triggers a full save before
        // the new battle starts.
        if (battleActive)
            CompleteBattleInternal("New battle began before previous completion");

        // The caller's number is only logged as SpawnerBattle. The session counter numbers battles
        // 1, 2, 3 and so on across reloads. For example, if the spawner restarts at 1 after a
        // reload, the third battle still logs SessionBattle=3 with SpawnerBattle=1.
        int spawnerNumber = battleNumber;
        battlesStarted++;
        currentBattleNumber = battlesStarted;
        battleActive = true;
        currentBattleStartedUtc = DateTime.UtcNow;

        AppendMajorEvent("BATTLE_START",
            "SessionBattle=" + currentBattleNumber +
            " | SpawnerBattle=" + spawnerNumber +
            " | TotalStarts=" + battlesStarted);

        if (logBattleStarts)
            Debug.Log("[ANALYTICS] BATTLE START | Battle=" + currentBattleNumber + " | SessionStarts=" + battlesStarted);
    }

    private int BeginWaveInternal(string team, string archetype, string reason)
    {
        // Post-increment returns the current id and reserves the next one, so the first wave is 1.
        int waveId = nextWaveId++;
        // Text fields go through Clean, so blanks become Unknown. The wave takes
        // currentBattleNumber even when no battle is active: 0 before the first battle, or the
        // last battle's number afterwards.
        WaveStats wave = new WaveStats
        {
            waveId = waveId,
            battleNumber = currentBattleNumber,
            team = Clean(team),
            archetype = Clean(archetype),
            reason = Clean(reason),
            startedUtc = DateTime.UtcNow
        };

        // Indexer assignment, so if an id ever repeated, the newer wave would replace the older
        // one.
        waves[waveId] = wave;

        AppendMajorEvent("WAVE_START",
            "Wave=" + waveId +
            " | Battle=" + currentBattleNumber +
            " | Team=" + wave.team +
            " | Archetype=" + wave.archetype +
            " | Reason=" + wave.reason);

        if (logWaveStarts)
            Debug.Log("[ANALYTICS] WAVE START | Wave=" + waveId +
                      " | Battle=" + currentBattleNumber +
                      " | Team=" + wave.team +
                      " | Archetype=" + wave.archetype +
                      " | Reason=" + wave.reason);

        return waveId;
    }

    private void RegisterSpawnInternal(
        GameObject unit,
        string team,
        string unitType,
        int waveId,
        string archetype,
        string spawnReason)
    {
        if (unit == null)
            return;

        // Adding the identity here is what later lets DescribeObject and GetTargetRuntimeKey
        // resolve this unit by id instead of by inference.
        BattleAnalyticsIdentity identity = unit.GetComponent<BattleAnalyticsIdentity>();
        if (identity == null)
            identity = unit.AddComponent<BattleAnalyticsIdentity>();

        UnitBattleStats battleStats = unit.GetComponent<UnitBattleStats>();
        // The display name is unitName followed directly by unitIndex, so Mage and 3 give Mage3.
        // Objects without the stats component use their GameObject name.
        string displayName = battleStats != null ? battleStats.unitName + battleStats.unitIndex : unit.name;

        // Any id already on the component is replaced. A re-registered object gets a fresh id, its
        // earlier stats stay under the old key, and its next death counts again because
        // reportedDeaths holds the old id.
        identity.analyticsId = "Spawn-" + nextSpawnId++;
        identity.displayName = string.IsNullOrWhiteSpace(displayName) ? unit.name : displayName;
        identity.team = Clean(team);
        identity.unitType = Clean(unitType);
        identity.waveId = waveId;
        identity.battleNumber = currentBattleNumber;
        identity.archetype = Clean(archetype);
        identity.spawnReason = Clean(spawnReason);
        // Compared before Clean, so the string must be exactly "Hero". The enum name from
        // RegisterSpawn meets this.
        identity.isHero = unitType == "Hero";
        identity.spawnedAtRealtime = Time.realtimeSinceStartup;

        IncrementInt(spawnedByType, identity.unitType, 1);

        // Spawns with wave 0, or with a wave id not in the dictionary, count only in the
        // session-wide spawnedByType.
        if (waveId > 0 && waves.TryGetValue(waveId, out WaveStats wave))
        {
            wave.spawnCount++;
            IncrementInt(wave.spawnedByType, identity.unitType, 1);
        }
    }

    private void RecordDamageInternal(UnitHealth target, float effectiveDamage, GameObject attacker)
    {
        // NaN needs its own test because NaN <= 0 is false. Infinite values are rejected so they
        // cannot make every total infinite.
        if (target == null || effectiveDamage <= 0f || float.IsNaN(effectiveDamage) || float.IsInfinity(effectiveDamage))
            return;

        // Target and attacker get different key prefixes when DescribeObject falls back to
        // inference, so one object seen in both roles yields two keys.
        CombatDescriptor targetDescriptor = DescribeObject(target.gameObject, false);
        CombatDescriptor attackerDescriptor = DescribeObject(attacker, true);

        double amount = effectiveDamage;
        totalDamageRecorded += amount;

        // Unknown means the attacker was null or its type could not be inferred. The hit still
        // counts in every other tally under the Unknown type.
        if (attackerDescriptor.isUnknown)
            unknownAttackerDamage += amount;

        AddDouble(damageDealtByType, attackerDescriptor.unitType, amount);
        AddDouble(damageTakenByType, targetDescriptor.unitType, amount);

        // For example, a Ranger hitting a Hero adds to the key Ranger, tab, Hero.
        string matrixKey = attackerDescriptor.unitType + "\t" + targetDescriptor.unitType;
        AddDouble(damageMatrix, matrixKey, amount);

        // Creates the attacker's record on its first hit. Later hits only add to the numeric
        // fields.
        AttackerStats attackerRecord = GetOrCreateAttackerStats(attackerDescriptor);
        attackerRecord.totalDamage += amount;

        // The hero and portal branches are independent, so a descriptor carrying both flags adds
        // to both.
        if (targetDescriptor.isHero)
        {
            attackerRecord.heroDamage += amount;
            AddDouble(heroDamageByAttackerType, attackerDescriptor.unitType, amount);
        }

        if (targetDescriptor.isPortal)
        {
            attackerRecord.portalDamage += amount;
            AddDouble(portalDamageByAttackerType, attackerDescriptor.unitType, amount);
            // For example, Ranger2 from wave 7 hitting a portal during battle 3 is labelled
            // "Ranger2 [Battle 3, Wave 7]". Turrets and units without a wave keep the bare name.
            // The battle is the one current at the time of the hit.
            string label = attackerDescriptor.displayName;
            if (!attackerDescriptor.isTurret && attackerDescriptor.waveId > 0)
                label += " [Battle " + currentBattleNumber + ", Wave " + attackerDescriptor.waveId + "]";
            AddDouble(portalDamageByAttackerInstance, label, amount);
        }

        if (attackerDescriptor.isTurret)
            AddDouble(turretDamageByName, attackerDescriptor.displayName, amount);

        // Per-wave totals credit the attacker's wave, so damage that wave units take is not
        // counted here.
        if (attackerDescriptor.waveId > 0 && waves.TryGetValue(attackerDescriptor.waveId, out WaveStats wave))
        {
            wave.totalDamage += amount;
            AddDouble(wave.damageByInstance, attackerDescriptor.displayName, amount);
            AddDouble(wave.damageByType, attackerDescriptor.unitType, amount);
        }

        // Keyed by the target's runtime key rather than its descriptor key, so RecordDeathInternal
        // can find the entry from the UnitHealth alone.
        string runtimeKey = GetTargetRuntimeKey(target);
        lastDamageSourceByTarget[runtimeKey] = new DamageSourceSnapshot
        {
            attackerKey = attackerDescriptor.instanceKey,
            attackerDisplayName = attackerDescriptor.displayName,
            attackerType = attackerDescriptor.unitType,
            waveId = attackerDescriptor.waveId
        };

        if (logEveryDamageHit)
        {
            Debug.Log("[ANALYTICS HIT] Attacker=" + attackerDescriptor.displayName +
                      " (" + attackerDescriptor.unitType + ") -> Target=" + targetDescriptor.displayName +
                      " (" + targetDescriptor.unitType + ") | Damage=" + amount.ToString("0.0", invariant) +
                      " | Wave=" + attackerDescriptor.waveId);
        }
    }

    private void RecordDeathInternal(UnitHealth target)
    {
        if (target == null)
            return;

        string runtimeKey = GetTargetRuntimeKey(target);
        // HashSet.Add returns false for a key already present, so repeated death reports for one
        // unit count only once.
        if (!reportedDeaths.Add(runtimeKey))
            return;

        CombatDescriptor targetDescriptor = DescribeObject(target.gameObject, false);
        // Deaths are counted by the target's type whether or not any hit was recorded on it.
        IncrementInt(deathsByTargetType, targetDescriptor.unitType, 1);

        // A death with no recorded hit still counts in deathsByTargetType, but no kill is credited
        // to anyone.
        if (lastDamageSourceByTarget.TryGetValue(runtimeKey, out DamageSourceSnapshot source))
        {
            IncrementInt(killsByAttackerType, source.attackerType, 1);

            // Every recorded hit creates an AttackerStats entry under the same key that the
            // snapshot holds, so the kill normally reaches attacker_instances.csv.
            if (attackerStats.TryGetValue(source.attackerKey, out AttackerStats killerStats))
                killerStats.kills++;

            if (source.waveId > 0 && waves.TryGetValue(source.waveId, out WaveStats wave))
            {
                wave.kills++;
                IncrementInt(wave.killsByType, source.attackerType, 1);
            }
        }

        // Clearing the snapshot stops a later hit-free death report under the same key from
        // reusing it; reportedDeaths already blocks a second count.
        lastDamageSourceByTarget.Remove(runtimeKey);
    }

    private AttackerStats GetOrCreateAttackerStats(CombatDescriptor descriptor)
    {
        // One dictionary lookup. On a miss, the record is seeded from this first descriptor and
        // stored under its instanceKey.
        if (!attackerStats.TryGetValue(descriptor.instanceKey, out AttackerStats stats))
        {
            stats = new AttackerStats
            {
                instanceKey = descriptor.instanceKey,
                displayName = descriptor.displayName,
                team = descriptor.team,
                unitType = descriptor.unitType,
                waveId = descriptor.waveId,
                isTurret = descriptor.isTurret
            };
            attackerStats[descriptor.instanceKey] = stats;
        }
        return stats;
    }

    private void RecordGiftInternal(string giftName, int repeatCount, int coinValue, string team, string mappedUnitType, bool accepted)
    {
        // For example, repeatCount 0 with coinValue 150 counts as one item worth 150, and
        // repeatCount 5 with coinValue -3 counts five items worth 0.
        int repeats = Mathf.Max(1, repeatCount);
        int safeCoinValue = Mathf.Max(0, coinValue);
        giftName = string.IsNullOrWhiteSpace(giftName) ? "Unknown Gift" : giftName.Trim();

        totalGiftEvents++;
        totalGiftItems += repeats;
        // Cast to long before multiplying, so the product cannot overflow int.
        totalGiftCoins += (long)safeCoinValue * repeats;

        // Keyed by the trimmed name and case-sensitive, so "Rose " and "Rose" share a row but
        // "rose" gets its own.
        if (!giftStats.TryGetValue(giftName, out GiftStats stats))
        {
            stats = new GiftStats { giftName = giftName };
            giftStats[giftName] = stats;
        }

        stats.eventCount++;
        stats.itemCount += repeats;
        stats.totalCoinValue += (long)safeCoinValue * repeats;
        // Only the most recent mapping is kept, and each new event overwrites it.
        stats.lastMappedTeam = Clean(team);
        stats.lastMappedUnitType = Clean(mappedUnitType);

        // Every event lands in exactly one of these two counters, so together they equal
        // eventCount.
        if (accepted)
            stats.acceptedEvents++;
        else
            stats.rejectedEvents++;
    }

    private void RecordPortalDestroyedInternal(GameObject portal, string result)
    {
        // A null portal is still counted, under the name Unknown Portal and the team Unknown.
        string portalName = portal != null ? portal.name : "Unknown Portal";
        // The team comes only from the portal's own tag or name. A portal with neither counts
        // toward the total but toward neither colour.
        string portalTeam = InferPortalTeam(portal);

        portalDestructions++;
        if (portalTeam == "Red")
            redPortalDestructions++;
        else if (portalTeam == "Blue")
            bluePortalDestructions++;

        portalEvents.Add(new PortalEvent
        {
            utc = DateTime.UtcNow,
            battleNumber = currentBattleNumber,
            portalName = portalName,
            portalTeam = portalTeam,
            result = Clean(result)
        });

        // The event log gets result as passed in, while the stored event holds the cleaned value,
        // so blank results read Unknown only in the CSV.
        AppendMajorEvent("PORTAL_DESTROYED",
            "Battle=" + currentBattleNumber +
            " | Portal=" + portalName +
            " | PortalTeam=" + portalTeam +
            " | Result=" + result +
            " | Total=" + portalDestructions);

        if (logPortalResults)
            Debug.Log("[ANALYTICS] PORTAL DESTROYED | Battle=" + currentBattleNumber +
                      " | Portal=" + portalName + " | Team=" + portalTeam +
                      " | TotalDestroyed=" + portalDestructions);
    }

    public static void ReportSimultaneousPortalDestruction()
    {
        // Only adds to the counter. No event log line or portal event is written for it.
        if (Instance != null)
            Instance.simultaneousPortalDestructions++;
    }

    public static void CompleteBattle(string reason)
    {
        if (Instance != null)
            Instance.CompleteBattleInternal(reason);
    }

    private void CompleteBattleInternal(string reason)
    {
        // Makes repeated completion calls harmless: only the first call after a start is counted
        // and saved.
        if (!battleActive)
            return;

        battleActive = false;
        battlesCompleted++;

        // Wall-clock UTC duration, so it includes any time spent paused.
        double duration = (DateTime.UtcNow - currentBattleStartedUtc).TotalSeconds;
        AppendMajorEvent("BATTLE_END",
            "Battle=" + currentBattleNumber +
            " | DurationSeconds=" + duration.ToString("0.0", invariant) +
            " | Reason=" + reason);

        // Every completed battle rewrites the full report set, so the files on disk are at most
        // one battle behind.
        SaveAllReports("BattleEnd: " + reason);
    }

    private CombatDescriptor DescribeObject(GameObject value, bool attacker)
    {
        // A null object becomes a fixed Unknown descriptor. Its key depends only on the role, so
        // all null attackers share one record.
        if (value == null)
            return CombatDescriptor.Unknown(attacker ? "Unknown Attacker" : "Unknown Target");

        // The identity is searched on the object first, then its parents, then its children
        // including inactive ones. The first one found wins.
        BattleAnalyticsIdentity identity = value.GetComponent<BattleAnalyticsIdentity>();
        if (identity == null)
            identity = value.GetComponentInParent<BattleAnalyticsIdentity>();
        if (identity == null)
            identity = value.GetComponentInChildren<BattleAnalyticsIdentity>(true);

        if (identity != null)
        {
            return new CombatDescriptor
            {
                instanceKey = string.IsNullOrWhiteSpace(identity.analyticsId) ? identity.displayName : identity.analyticsId,
                displayName = CleanOrFallback(identity.displayName, value.name),
                team = CleanOrFallback(identity.team, InferTeam(value)),
                unitType = CleanOrFallback(identity.unitType, InferUnitType(value)),
                waveId = identity.waveId,
                isPortal = identity.isPortal,
                isHero = identity.isHero || identity.unitType == "Hero",
                isTurret = identity.isTurret,
                isUnknown = false
            };
        }

        // Turrets are looked up on the object and its parents, not its children. Every turret is
        // keyed by its name, so same-named turrets merge into one record.
        RocketTurretController turret = value.GetComponent<RocketTurretController>();
        if (turret == null)
            turret = value.GetComponentInParent<RocketTurretController>();

        if (turret != null)
        {
            return new CombatDescriptor
            {
                instanceKey = "Turret|" + turret.name,
                displayName = turret.name,
                team = InferTeam(turret.gameObject),
                unitType = "RocketTurret",
                waveId = 0,
                isPortal = false,
                isHero = false,
                isTurret = true,
                isUnknown = false
            };
        }

        UnitBattleStats stats = value.GetComponent<UnitBattleStats>();
        if (stats == null)
            stats = value.GetComponentInParent<UnitBattleStats>();

        // Same name rule as RegisterSpawnInternal: unitName followed by unitIndex, or the
        // GameObject name if no stats component is found.
        string statsName = stats != null ? stats.unitName + stats.unitIndex : value.name;
        string unitType = InferUnitType(value);
        bool portal = IsPortal(value);
        bool hero = unitType == "Hero";
        bool unknown = unitType == "Unknown";

        // The key includes the instance id, so two objects with the same name stay separate, and a
        // role prefix, so one object used as both attacker and target gets two keys.
        return new CombatDescriptor
        {
            instanceKey = (attacker ? "Attacker|" : "Target|") + value.GetInstanceID() + "|" + statsName,
            displayName = CleanOrFallback(statsName, value.name),
            team = InferTeam(value),
            unitType = portal ? "Portal" : unitType,
            waveId = 0,
            isPortal = portal,
            isHero = hero,
            isTurret = false,
            isUnknown = unknown
        };
    }

    private string InferUnitType(GameObject value)
    {
        if (value == null)
            return "Unknown";

        Transform t = value.transform;

        // Checks run in this fixed order and the first match wins. Because both parents and
        // children are searched, a hierarchy holding more than one locomotion type takes the
        // earliest type in this list.
        if (t.GetComponentInParent<HeroLocomotion>() != null ||
            t.GetComponentInParent<BlueHeroLocomotion>() != null ||
            t.GetComponentInChildren<HeroLocomotion>(true) != null ||
            t.GetComponentInChildren<BlueHeroLocomotion>(true) != null)
            return "Hero";

        if (t.GetComponentInParent<EliteSpearmanLocomotion>() != null ||
            t.GetComponentInChildren<EliteSpearmanLocomotion>(true) != null)
            return "EliteSpearman";

        if (t.GetComponentInParent<BomberLocomotion>() != null ||
            t.GetComponentInChildren<BomberLocomotion>(true) != null)
            return "Bomber";

        if (t.GetComponentInParent<MageLocomotion>() != null ||
            t.GetComponentInChildren<MageLocomotion>(true) != null)
            return "Mage";

        if (t.GetComponentInParent<RangerLocomotion>() != null ||
            t.GetComponentInChildren<RangerLocomotion>(true) != null)
            return "Ranger";

        if (t.GetComponentInParent<SpearmanLocomotion>() != null ||
            t.GetComponentInChildren<SpearmanLocomotion>(true) != null)
            return "Spearman";

        if (t.GetComponentInParent<RedBasicLocomotion>() != null ||
            t.GetComponentInChildren<RedBasicLocomotion>(true) != null)
            return "Golem";

        // The name fallback uses case-insensitive substring matches. For example,
        // "Bomber_Red(Clone)" lowers to "bomber_red(clone)" and returns Bomber.
        string lower = value.name.ToLowerInvariant();
        if (lower.Contains("hero")) return "Hero";
        // Tested before the plain "spear" rule below, because "elitespearman" also contains
        // "spear".
        if (lower.Contains("elite") && lower.Contains("spear")) return "EliteSpearman";
        if (lower.Contains("bomber")) return "Bomber";
        if (lower.Contains("mage")) return "Mage";
        if (lower.Contains("ranger")) return "Ranger";
        if (lower.Contains("spear")) return "Spearman";
        // "basic" also maps to Golem, matching the RedBasicLocomotion rule above.
        if (lower.Contains("golem") || lower.Contains("basic")) return "Golem";
        if (lower.Contains("portal")) return "Portal";
        return "Unknown";
    }

    private string InferTeam(GameObject value)
    {
        if (value == null)
            return "Unknown";

        Transform node = value.transform;
        // Walks from the object up to the root. At each level the tags are tried before the name,
        // and the nearest level with any match decides.
        while (node != null)
        {
            if (node.CompareTag("Red")) return "Red";
            if (node.CompareTag("Blue")) return "Blue";
            if (node.CompareTag("RedPortal")) return "Red";
            if (node.CompareTag("BluePortal")) return "Blue";

            string lower = node.name.ToLowerInvariant();
            // A plain substring test, so any name containing "red" or "blue" in any case counts.
            // For example, "Shredder" lowers to "shredder" and returns Red.
            if (lower.Contains("red")) return "Red";
            if (lower.Contains("blue")) return "Blue";
            node = node.parent;
        }

        return "Unknown";
    }

    private string InferPortalTeam(GameObject portal)
    {
        // Unlike InferTeam, this looks only at the portal object itself, not its parents.
        if (portal == null)
            return "Unknown";

        if (portal.CompareTag("RedPortal")) return "Red";
        if (portal.CompareTag("BluePortal")) return "Blue";

        string lower = portal.name.ToLowerInvariant();
        if (lower.Contains("red")) return "Red";
        if (lower.Contains("blue")) return "Blue";
        return "Unknown";
    }

    private bool IsPortal(GameObject value)
    {
        if (value == null)
            return false;

        Transform node = value.transform;
        // Any ancestor with a portal tag, or with a name containing "portal", marks the object as
        // part of a portal, so child colliders under a portal root count too.
        while (node != null)
        {
            if (node.CompareTag("RedPortal") || node.CompareTag("BluePortal"))
                return true;

            if (node.name.ToLowerInvariant().Contains("portal"))
                return true;

            node = node.parent;
        }

        return false;
    }

    private string GetTargetRuntimeKey(UnitHealth target)
    {
        if (target == null)
            return "NullTarget";

        // Searches the object and its parents only, while DescribeObject also searches children.
        BattleAnalyticsIdentity identity = target.GetComponent<BattleAnalyticsIdentity>();
        if (identity == null)
            identity = target.GetComponentInParent<BattleAnalyticsIdentity>();

        // A blank id falls through to the fallback key below.
        if (identity != null && !string.IsNullOrWhiteSpace(identity.analyticsId))
            return identity.analyticsId;

        // Older spawned prefabs may not yet have an identity, so fall back to
        // scene-load-and-instance IDs rather than risking ID reuse across scenes.
        return "SceneLoad-" + sceneLoads + "|Instance-" + target.GetInstanceID();
    }

    public void SaveAllReports(string reason)
    {
        // One try block covers every writer. An exception in one file skips the files after it for
        // this save and is logged as an error, which HandleUnityLog also counts in errorCount.
        try
        {
            // Recreates the folder before writing if it was removed during the session.
            Directory.CreateDirectory(sessionFolder);
            WriteSummaryReport(reason);
            WriteUnitTypeReport();
            WriteAttackerReport();
            WriteWaveReport();
            WriteGiftReport();
            WriteDamageMatrixReport();
            WriteTurretReport();
            WritePortalReport();
            // Logged only after every file was written, so a REPORT_SAVED line marks a complete
            // save.
            AppendMajorEvent("REPORT_SAVED", "Reason=" + reason);
            Debug.Log("[ANALYTICS] Reports saved. | Reason=" + reason + "\nFolder: " + sessionFolder);
        }
        catch (Exception ex)
        {
            Debug.LogError("[ANALYTICS] Failed to save reports: " + ex);
        }
    }

    private void WriteSummaryReport(string reason)
    {
        StringBuilder text = new StringBuilder();
        // Measured in UTC wall-clock time, so the session duration includes pauses.
        TimeSpan sessionSpan = DateTime.UtcNow - sessionStartedUtc;

        text.AppendLine("GOLEM BRAWL OVERNIGHT ANALYTICS");
        text.AppendLine("================================");
        text.AppendLine("Session ID: " + sessionId);
        text.AppendLine("Started UTC: " + sessionStartedUtc.ToString("O", invariant));
        text.AppendLine("Saved UTC: " + DateTime.UtcNow.ToString("O", invariant));
        text.AppendLine("Save reason: " + reason);
        text.AppendLine("Session duration: " + FormatDuration(sessionSpan.TotalSeconds));
        text.AppendLine("Reports folder: " + sessionFolder);
        text.AppendLine();

        text.AppendLine("ENGAGEMENT");
        text.AppendLine("----------");
        text.AppendLine("Total likes: " + totalLikes);
        text.AppendLine("Gift events: " + totalGiftEvents);
        text.AppendLine("Gift items including repeats: " + totalGiftItems);
        text.AppendLine("Gift coin value total: " + totalGiftCoins);
        text.AppendLine("Followers detected: " + totalFollowers);
        text.AppendLine("Shares: " + totalShares);
        text.AppendLine("50-like rocket activations: " + totalLikeRocketActivations);
        text.AppendLine("Follower barrages started / finished: " + totalFollowerBarragesStarted +
                        " / " + totalFollowerBarragesFinished);

        AppendTopGiftSummary(text);
        text.AppendLine();

        text.AppendLine("BATTLES AND PORTALS");
        text.AppendLine("-------------------");
        text.AppendLine("Battles started / completed: " + battlesStarted + " / " + battlesCompleted);
        text.AppendLine("Scene loads after analytics startup: " + sceneLoads);
        text.AppendLine("Portal destructions total: " + portalDestructions);
        text.AppendLine("Red portal destroyed: " + redPortalDestructions);
        text.AppendLine("Blue portal destroyed: " + bluePortalDestructions);
        text.AppendLine("Simultaneous portal destruction events: " + simultaneousPortalDestructions);
        text.AppendLine();

        text.AppendLine("DAMAGE COVERAGE");
        text.AppendLine("---------------");
        text.AppendLine("Total effective damage recorded: " + totalDamageRecorded.ToString("0.0", invariant));
        // For example, 250 unknown out of 1000 total prints 25.0%. With no damage at all it prints
        // 0.0% instead of dividing by zero.
        double unknownPercent = totalDamageRecorded > 0 ? unknownAttackerDamage / totalDamageRecorded * 100.0 : 0.0;
        text.AppendLine("Damage with unknown attacker: " + unknownAttackerDamage.ToString("0.0", invariant) +
                        " (" + unknownPercent.ToString("0.0", invariant) + "%)");
        text.AppendLine();

        AppendTopDoubleSection(text, "TOP DAMAGE-DEALING UNIT TYPES", damageDealtByType);
        AppendTopDoubleSection(text, "DAMAGE TAKEN BY TARGET TYPE", damageTakenByType);
        AppendTopDoubleSection(text, "WHO DAMAGES HEROES MOST", heroDamageByAttackerType);
        // Ranked per attacker instance, with battle and wave labels, not per type. The per-type
        // portal totals appear in unit_type_balance.csv.
        AppendTopDoubleSection(text, "WHO DAMAGES PORTALS MOST", portalDamageByAttackerInstance);
        AppendTopDoubleSection(text, "ROCKET TURRET DAMAGE", turretDamageByName);
        AppendTopIntSection(text, "KILLS BY UNIT TYPE", killsByAttackerType);
        AppendTopIntSection(text, "DEATHS BY UNIT TYPE", deathsByTargetType);
        AppendDamageEfficiency(text);
        text.AppendLine();

        text.AppendLine("PERFORMANCE");
        text.AppendLine("-----------");
        // Duration-weighted: frames of 10 ms and 30 ms give 2 / 0.04 s = 50 FPS, not 66.7, the
        // mean of their instantaneous rates.
        double averageFps = sampledUnscaledSeconds > 0 ? sampledFrames / sampledUnscaledSeconds : 0.0;
        text.AppendLine("Average sampled FPS: " + averageFps.ToString("0.0", invariant));
        text.AppendLine("Lowest instantaneous sampled FPS: " + (lowestSampledFps == float.MaxValue ? "N/A" : lowestSampledFps.ToString("0.0", invariant)));
        text.AppendLine("Worst frame: " + worstFrameMilliseconds.ToString("0.0", invariant) + " ms");
        // Same lock as HandleUnityLog, so the three counters are read as one consistent set.
        lock (logCounterLock)
        {
            text.AppendLine("Unity warnings / errors / exceptions: " +
                            warningCount + " / " + errorCount + " / " + exceptionCount);
        }
        text.AppendLine();
        text.AppendLine("See waves.csv for the top dealer and top unit type from every wave.");

        // Overwrites the previous summary, so the file always reflects the latest save.
        File.WriteAllText(Path.Combine(sessionFolder, "summary.txt"), text.ToString());
    }

    private void WriteUnitTypeReport()
    {
        // Union of the keys from every per-type tally, so a type that only took damage, or only
        // died, still gets a row with zeros in the other columns.
        HashSet<string> types = new HashSet<string>(spawnedByType.Keys);
        foreach (string key in damageDealtByType.Keys) types.Add(key);
        foreach (string key in damageTakenByType.Keys) types.Add(key);
        foreach (string key in heroDamageByAttackerType.Keys) types.Add(key);
        foreach (string key in portalDamageByAttackerType.Keys) types.Add(key);
        foreach (string key in killsByAttackerType.Keys) types.Add(key);
        foreach (string key in deathsByTargetType.Keys) types.Add(key);

        using (StreamWriter csv = NewCsvWriter("unit_type_balance.csv"))
        {
            csv.WriteLine("unit_type,spawned,damage_dealt,damage_taken,average_damage_per_spawn,damage_to_heroes,damage_to_portals,kills,deaths");
            // One row per type, sorted alphabetically.
            foreach (string type in types.OrderBy(value => value))
            {
                int spawned = GetInt(spawnedByType, type);
                double dealt = GetDouble(damageDealtByType, type);
                // For example, 4 spawns dealing 130 damage give 32.5. Types with no recorded
                // spawns show 0 instead of dividing by zero.
                double average = spawned > 0 ? dealt / spawned : 0.0;
                csv.WriteLine(
                    Csv(type) + "," +
                    spawned + "," +
                    Number(dealt) + "," +
                    Number(GetDouble(damageTakenByType, type)) + "," +
                    Number(average) + "," +
                    Number(GetDouble(heroDamageByAttackerType, type)) + "," +
                    Number(GetDouble(portalDamageByAttackerType, type)) + "," +
                    GetInt(killsByAttackerType, type) + "," +
                    GetInt(deathsByTargetType, type));
            }
        }
    }

    private void WriteAttackerReport()
    {
        using (StreamWriter csv = NewCsvWriter("attacker_instances.csv"))
        {
            csv.WriteLine("analytics_id,display_name,team,unit_type,wave_id,total_damage,hero_damage,portal_damage,kills,is_turret");
            // Highest total damage first. Turrets and unknown attackers appear alongside spawned
            // units.
            foreach (AttackerStats stats in attackerStats.Values.OrderByDescending(value => value.totalDamage))
            {
                csv.WriteLine(
                    Csv(stats.instanceKey) + "," +
                    Csv(stats.displayName) + "," +
                    Csv(stats.team) + "," +
                    Csv(stats.unitType) + "," +
                    stats.waveId + "," +
                    Number(stats.totalDamage) + "," +
                    Number(stats.heroDamage) + "," +
                    Number(stats.portalDamage) + "," +
                    stats.kills + "," +
                    stats.isTurret);
            }
        }
    }

    private void WriteWaveReport()
    {
        using (StreamWriter csv = NewCsvWriter("waves.csv"))
        {
            csv.WriteLine("wave_id,battle_number,team,archetype,reason,started_utc,spawn_count,total_damage,kills,top_dealer,top_dealer_damage,top_unit_type,top_unit_type_damage");
            // Sorted by wave id, which is the order the waves started in.
            foreach (WaveStats wave in waves.Values.OrderBy(value => value.waveId))
            {
                // TopEntry yields None and 0 for a wave whose units dealt no damage, so every wave
                // still gets a full row.
                KeyValuePair<string, double> topInstance = TopEntry(wave.damageByInstance);
                KeyValuePair<string, double> topType = TopEntry(wave.damageByType);
                csv.WriteLine(
                    wave.waveId + "," +
                    wave.battleNumber + "," +
                    Csv(wave.team) + "," +
                    Csv(wave.archetype) + "," +
                    Csv(wave.reason) + "," +
                    Csv(wave.startedUtc.ToString("O", invariant)) + "," +
                    wave.spawnCount + "," +
                    Number(wave.totalDamage) + "," +
                    wave.kills + "," +
                    Csv(topInstance.Key) + "," +
                    Number(topInstance.Value) + "," +
                    Csv(topType.Key) + "," +
                    Number(topType.Value));
            }
        }
    }

    private void WriteGiftReport()
    {
        using (StreamWriter csv = NewCsvWriter("gifts.csv"))
        {
            csv.WriteLine("gift_name,event_count,item_count,total_coin_value,accepted_events,rejected_events,last_team,last_unit_type");
            // Most items first, counting repeats, which matches the favourite-gift ranking in the
            // summary.
            foreach (GiftStats gift in giftStats.Values.OrderByDescending(value => value.itemCount))
            {
                csv.WriteLine(
                    Csv(gift.giftName) + "," +
                    gift.eventCount + "," +
                    gift.itemCount + "," +
                    gift.totalCoinValue + "," +
                    gift.acceptedEvents + "," +
                    gift.rejectedEvents + "," +
                    Csv(gift.lastMappedTeam) + "," +
                    Csv(gift.lastMappedUnitType));
            }
        }
    }

    private void WriteDamageMatrixReport()
    {
        using (StreamWriter csv = NewCsvWriter("damage_matrix.csv"))
        {
            csv.WriteLine("attacker_type,target_type,damage");
            // Largest attacker-to-target flows first.
            foreach (KeyValuePair<string, double> pair in damageMatrix.OrderByDescending(value => value.Value))
            {
                // Split always returns at least one element, so the Unknown fallbacks only matter
                // for a key that has no tab.
                string[] parts = pair.Key.Split('\t');
                string attackerType = parts.Length > 0 ? parts[0] : "Unknown";
                string targetType = parts.Length > 1 ? parts[1] : "Unknown";
                csv.WriteLine(Csv(attackerType) + "," + Csv(targetType) + "," + Number(pair.Value));
            }
        }
    }

    private void WriteTurretReport()
    {
        using (StreamWriter csv = NewCsvWriter("turrets.csv"))
        {
            csv.WriteLine("turret_name,total_damage,hero_damage,portal_damage,kills");
            foreach (KeyValuePair<string, double> pair in turretDamageByName.OrderByDescending(value => value.Value))
            {
                // Linear search: the first turret record whose display name matches supplies the
                // hero, portal and kill columns. If none matches, those columns print zeros.
                AttackerStats stats = attackerStats.Values.FirstOrDefault(value => value.isTurret && value.displayName == pair.Key);
                csv.WriteLine(
                    Csv(pair.Key) + "," +
                    Number(pair.Value) + "," +
                    Number(stats != null ? stats.heroDamage : 0.0) + "," +
                    Number(stats != null ? stats.portalDamage : 0.0) + "," +
                    (stats != null ? stats.kills.ToString() : "0"));
            }
        }
    }

    private void WritePortalReport()
    {
        using (StreamWriter csv = NewCsvWriter("portal_results.csv"))
        {
            csv.WriteLine("utc,battle_number,portal_name,portal_team,result");
            // Written in the order the destructions were reported.
            foreach (PortalEvent evt in portalEvents)
            {
                csv.WriteLine(
                    Csv(evt.utc.ToString("O", invariant)) + "," +
                    evt.battleNumber + "," +
                    Csv(evt.portalName) + "," +
                    Csv(evt.portalTeam) + "," +
                    Csv(evt.result));
            }
        }
    }

    private void AppendTopGiftSummary(StringBuilder text)
    {
        text.AppendLine("Favorite gifts by item count:");
        // Ranked by item count, repeats included, and capped at the configured size.
        List<GiftStats> gifts = giftStats.Values.OrderByDescending(value => value.itemCount)
            .Take(Mathf.Max(1, topEntriesInSummary)).ToList();
        if (gifts.Count == 0)
            text.AppendLine("  None yet");
        else
            foreach (GiftStats gift in gifts)
                text.AppendLine("  " + gift.giftName + " | Items=" + gift.itemCount +
                                " | Events=" + gift.eventCount + " | Coins=" + gift.totalCoinValue);
    }

    private void AppendTopDoubleSection(StringBuilder text, string title, Dictionary<string, double> values)
    {
        text.AppendLine(title);
        // The underline is as long as the title.
        text.AppendLine(new string('-', title.Length));
        // The largest values come first.
        List<KeyValuePair<string, double>> top = values.OrderByDescending(pair => pair.Value)
            .Take(Mathf.Max(1, topEntriesInSummary)).ToList();

        if (top.Count == 0)
        {
            text.AppendLine("  No data");
            text.AppendLine();
            return;
        }

        foreach (KeyValuePair<string, double> pair in top)
            text.AppendLine("  " + pair.Key + ": " + pair.Value.ToString("0.0", invariant));
        text.AppendLine();
    }

    private void AppendTopIntSection(StringBuilder text, string title, Dictionary<string, int> values)
    {
        text.AppendLine(title);
        text.AppendLine(new string('-', title.Length));
        // Same ranking and layout as AppendTopDoubleSection, for integer counts.
        List<KeyValuePair<string, int>> top = values.OrderByDescending(pair => pair.Value)
            .Take(Mathf.Max(1, topEntriesInSummary)).ToList();

        if (top.Count == 0)
        {
            text.AppendLine("  No data");
            text.AppendLine();
            return;
        }

        foreach (KeyValuePair<string, int> pair in top)
            text.AppendLine("  " + pair.Key + ": " + pair.Value);
        text.AppendLine();
    }

    private void AppendDamageEfficiency(StringBuilder text)
    {
        text.AppendLine("DAMAGE EFFICIENCY PER SPAWN");
        text.AppendLine("---------------------------");
        // Only spawned types appear, ranked by damage per spawn, so a type with few strong spawns
        // can outrank one with a larger total. With no spawns, the section is just its heading.
        foreach (string type in spawnedByType.Keys
            .OrderByDescending(type =>
            {
                int spawned = GetInt(spawnedByType, type);
                if (spawned <= 0) return 0.0;
                return GetDouble(damageDealtByType, type) / spawned;
            })
            .ToList()
            .Take(Mathf.Max(1, topEntriesInSummary)))
        {
            int spawned = GetInt(spawnedByType, type);
            double dealt = GetDouble(damageDealtByType, type);
            double average = spawned > 0 ? dealt / spawned : 0.0;
            text.AppendLine("  " + type + " | Spawned=" + spawned +
                            " | TotalDamage=" + dealt.ToString("0.0", invariant) +
                            " | DamagePerSpawn=" + average.ToString("0.0", invariant));
        }
    }

    public void PrintCompactSummary()
    {
        // Reads the live tallies and writes no files. TopEntry supplies None and 0 for empty
        // tallies.
        KeyValuePair<string, double> topType = TopEntry(damageDealtByType);
        KeyValuePair<string, double> topPortalSource = TopEntry(portalDamageByAttackerInstance);
        // Null when no gift has been recorded, which prints as None below.
        GiftStats favoriteGift = giftStats.Values.OrderByDescending(value => value.itemCount).FirstOrDefault();

        double averageFps = sampledUnscaledSeconds > 0 ? sampledFrames / sampledUnscaledSeconds : 0.0;
        Debug.Log(
            "[ANALYTICS SUMMARY]\n" +
            "Likes=" + totalLikes + " | GiftItems=" + totalGiftItems + " | Followers=" + totalFollowers + "\n" +
            "TopDamageType=" + topType.Key + " (" + topType.Value.ToString("0", invariant) + ")\n" +
            "TopPortalDealer=" + topPortalSource.Key + " (" + topPortalSource.Value.ToString("0", invariant) + ")\n" +
            "FavoriteGift=" + (favoriteGift != null ? favoriteGift.giftName + " x" + favoriteGift.itemCount : "None") + "\n" +
            "PortalsDestroyed=" + portalDestructions + " | AvgFPS=" + averageFps.ToString("0.0", invariant) + "\n" +
            "Reports=" + sessionFolder
        );
    }

    private StreamWriter NewCsvWriter(string fileName)
    {
        // false overwrites any existing file, and UTF8Encoding(false) writes no byte-order mark.
        // Callers wrap the writer in using, which flushes and closes the file.
        return new StreamWriter(Path.Combine(sessionFolder, fileName), false, new UTF8Encoding(false));
    }

    private void AppendMajorEvent(string eventType, string details)
    {
        try
        {
            // Opens, appends and closes the file on every call, so each line is on disk as soon as
            // the call returns.
            File.AppendAllText(eventLogPath,
                DateTime.UtcNow.ToString("O", invariant) + " | " + eventType + " | " + details + "\n");
        }
        catch
        {
            // Never allow analytics logging to disturb a live stream.
        }
    }

    private static void AddDouble(Dictionary<string, double> values, string key, double amount)
    {
        // Blank or null keys are folded into Unknown. A missing key starts at the amount.
        key = string.IsNullOrWhiteSpace(key) ? "Unknown" : key;
        if (values.ContainsKey(key))
            values[key] += amount;
        else
            values[key] = amount;
    }

    private static void IncrementInt(Dictionary<string, int> values, string key, int amount)
    {
        // Same Unknown folding as AddDouble, for integer counters.
        key = string.IsNullOrWhiteSpace(key) ? "Unknown" : key;
        if (values.ContainsKey(key))
            values[key] += amount;
        else
            values[key] = amount;
    }

    private static double GetDouble(Dictionary<string, double> values, string key)
    {
        // Unlike AddDouble, this does not map blank keys to Unknown, so callers must pass keys
        // exactly as stored.
        return values.TryGetValue(key, out double value) ? value : 0.0;
    }

    private static int GetInt(Dictionary<string, int> values, string key)
    {
        return values.TryGetValue(key, out int value) ? value : 0;
    }

    private static KeyValuePair<string, double> TopEntry(Dictionary<string, double> values)
    {
        // Returns the pair None and 0 for an empty dictionary, so callers need no empty check.
        if (values.Count == 0)
            return new KeyValuePair<string, double>("None", 0.0);

        // Otherwise returns the entry with the largest value.
        return values.OrderByDescending(pair => pair.Value).First();
    }

    private string Number(double value)
    {
        // Up to three decimals, trailing zeros dropped, with '.' as the separator. For example,
        // 12.34567 gives 12.346 and 5.0 gives 5.
        return value.ToString("0.###", invariant);
    }

    private string Csv(string value)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (!value.Contains(",") && !value.Contains("\"") && !value.Contains("\n") && !value.Contains("\r"))
            return value;

        // Quotes a field only when it holds a comma, a quote or a line break, and doubles any
        // inner quotes. For example, Big "Red" Golem becomes "Big ""Red"" Golem" with the outer
        // quotes added.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private string Clean(string value)
    {
        // Blank or null becomes Unknown; otherwise the value is trimmed, so "  Red " and "Red"
        // group together.
        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
    }

    private string CleanOrFallback(string value, string fallback)
    {
        // The fallback is cleaned too, so two blank inputs still give Unknown.
        return string.IsNullOrWhiteSpace(value) ? Clean(fallback) : value.Trim();
    }

    private string FormatDuration(double seconds)
    {
        // Negative input is clamped, so it prints 00:00:00.
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0.0, seconds));
        // Hours use TotalHours so they can pass 24. For example, 93784 seconds prints as 26:03:04.
        return string.Format(invariant, "{0:00}:{1:00}:{2:00}",
            (int)span.TotalHours, span.Minutes, span.Seconds);
    }

    private void OnApplicationQuit()
    {
        // When the application quits, OnDestroy normally runs afterwards and saves again, so the
        // last reason on disk is AnalyticsManagerDestroyed.
        SaveAllReports("ApplicationQuit");
    }

    private void OnDestroy()
    {
        // Copies destroyed in Awake never subscribed to anything, so only the registered instance
        // unsubscribes, saves and clears Instance.
        if (Instance != this)
            return;

        SceneManager.sceneLoaded -= HandleSceneLoaded;
        Application.logMessageReceivedThreaded -= HandleUnityLog;
        SaveAllReports("AnalyticsManagerDestroyed");
        Instance = null;
    }

    /// <summary>
    /// Running totals for one gift name. acceptedEvents plus rejectedEvents always equals
    /// eventCount.
    /// </summary>
    private class GiftStats
    {
        public string giftName;
        public long eventCount;
        public long itemCount;
        public long totalCoinValue;
        public long acceptedEvents;
        public long rejectedEvents;
        public string lastMappedTeam;
        public string lastMappedUnitType;
    }

    /// <summary>
    /// One record per attacker key. The descriptive fields are fixed at the first hit, and the
    /// numeric ones accumulate.
    /// </summary>
    private class AttackerStats
    {
        public string instanceKey;
        public string displayName;
        public string team;
        public string unitType;
        public int waveId;
        public double totalDamage;
        public double heroDamage;
        public double portalDamage;
        public int kills;
        public bool isTurret;
    }

    /// <summary>
    /// A class, so the reference that TryGetValue returns can be updated in place inside the waves
    /// dictionary.
    /// </summary>
    private class WaveStats
    {
        public int waveId;
        public int battleNumber;
        public string team;
        public string archetype;
        public string reason;
        public DateTime startedUtc;
        public int spawnCount;
        public double totalDamage;
        public int kills;
        public readonly Dictionary<string, int> spawnedByType = new Dictionary<string, int>();
        public readonly Dictionary<string, double> damageByInstance = new Dictionary<string, double>();
        public readonly Dictionary<string, double> damageByType = new Dictionary<string, double>();
        public readonly Dictionary<string, int> killsByType = new Dictionary<string, int>();
    }

    /// <summary>
    /// One entry per ReportPortalDestroyed call, stamped with the battle current at that moment.
    /// </summary>
    private class PortalEvent
    {
        public DateTime utc;
        public int battleNumber;
        public string portalName;
        public string portalTeam;
        public string result;
    }

    /// <summary>
    /// Built fresh for every damage or death call and copied by value. instanceKey is the key used
    /// in attackerStats.
    /// </summary>
    private struct CombatDescriptor
    {
        public string instanceKey;
        public string displayName;
        public string team;
        public string unitType;
        public int waveId;
        public bool isPortal;
        public bool isHero;
        public bool isTurret;
        public bool isUnknown;

        /// <summary>
        /// Used only for a null object. The key is built from the role text, so all null attackers
        /// share Unknown|Unknown Attacker and their damage accumulates in one record.
        /// </summary>
        public static CombatDescriptor Unknown(string displayName)
        {
            return new CombatDescriptor
            {
                instanceKey = "Unknown|" + displayName,
                displayName = displayName,
                team = "Unknown",
                unitType = "Unknown",
                waveId = 0,
                isPortal = false,
                isHero = false,
                isTurret = false,
                isUnknown = true
            };
        }
    }

    /// <summary>
    /// Holds strings and a wave id rather than a reference to the attacker, so kill credit still
    /// works after the attacker object is gone.
    /// </summary>
    private struct DamageSourceSnapshot
    {
        public string attackerKey;
        public string attackerDisplayName;
        public string attackerType;
        public int waveId;
    }
}
