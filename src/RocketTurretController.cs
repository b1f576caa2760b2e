/*
 * Runs a turret that turns its head toward enemy-layer units and fires explosive projectiles in
 * timed bursts. When event-controlled, it acts only between ActivateFor and DeactivateTurret or
 * the window's expiry, and it registers with RocketTurretEventManager when one exists. Each Update
 * counts down the retarget and fire timers, drops invalid targets, picks a new one with
 * FindTarget, rotates, and starts a FireBurst coroutine. An early unrestricted phase scans the
 * whole scene and cycles through enemies; later, only in-range enemies are picked at random.
 * RunFollowerBarrage sets an override flag that suspends this loop while it fires its own rockets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class RocketTurretController : MonoBehaviour
{
    [Header("Event Activation")]
    [Tooltip("When enabled, this turret only fires while the rocket-like event is active.")]
    public bool eventControlled = true;
    [Tooltip("Useful for testing the turret without triggering the like event.")]
    public bool startActiveForTesting = false;
    [Tooltip("During the first unrestricted seconds, ignore normal range and cycle through every valid enemy this turret considers hostile.")]
    public bool cycleTargetsDuringUnrestrictedPhase = true;
    public LayerMask enemyLayer;

    [Header("Targeting")]
    public float range = 25f;
    public float retargetTime = 0.5f;
    [Tooltip("Safety limit for the temporary unrestricted targeting phase.")]
    public float unrestrictedSearchDistance = 10000f;

    [Header("References")]
    public Transform turretHead;
    public Transform shootPoint;

    [Header("Aim Height")]
    public float heroAimHeight = 1.4f;
    public float normalUnitAimHeight = 0.75f;

    [Header("Aiming")]
    public bool aimWithPitch = true;
    public float rotationSpeed = 8f;
    public Vector3 turretRotationOffsetEuler = Vector3.zero;

    [Header("Predictive Aim")]
    public bool usePredictiveAim = true;
    public float predictionStrength = 1f;
    public float maxPredictionTime = 1.5f;
    public float fallbackTargetSpeed = 4f;

    [Header("Side Target Assist")]
    public bool useSideTargetAssist = true;
    public float sideTargetPredictionBonus = 0.35f;
    public float sideAngleThreshold = 55f;

    [Header("Burst Shooting")]
    public GameObject projectilePrefab;
    public GameObject muzzleFlashPrefab;
    [Tooltip("Number of three-shot bursts started per second.")]
    public float fireRate = 1f;
    [Min(1)] public int shotsPerBurst = 3;
    [Min(0f)] public float timeBetweenBurstShots = 0.12f;
    [Tooltip("After a burst, choose another target. During the unrestricted phase this helps the turret cycle through the enemy army.")]
    public bool retargetAfterEveryBurst = true;
    public float projectileSpeed = 25f;
    public float projectileLifetime = 5f;

    [Header("Rocket Shot Audio")]
    [Tooltip("Optional per-turret override. When empty, BattleSoundManager uses its Rocket Turret Shot Sound.")]
    public AudioClip rocketShotSound;
    [Range(0f, 1f)] public float rocketShotVolume = 0.2f;

    [Header("Explosion Damage")]
    public float minDamage = 10f;
    public float maxDamage = 20f;
    [Min(0.1f)] public float explosionRadius = 3f;

    [Header("Explosion Effects")]
    public GameObject explosionVFX;
    [Min(0f)] public float explosionVFXDestroyTime = 3f;
    public AudioClip explosionSound;
    [Range(0f, 1f)] public float explosionVolume = 0.8f;

    [Header("Projectile Collision")]
    public LayerMask groundLayer;

    [Header("Critical")]
    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    [Header("Debug")]
    public bool logActivationChanges = false;

    /// <summary>
    /// Cleared when it stops being valid, after a burst if retargetAfterEveryBurst is set, and on
    /// activation or deactivation outside a barrage, so the next Update searches again.
    /// </summary>
    private Transform currentTarget;
    /// <summary>
    /// Counts down to the next burst and is reset to 1/fireRate when a burst starts. For example,
    /// fireRate 2 gives a 0.5 s interval.
    /// </summary>
    private float fireTimer;
    /// <summary>
    /// Counts down to the next periodic FindTarget call, even while the current target is still
    /// valid.
    /// </summary>
    private float retargetTimer;

    private bool eventActive;
    /// <summary>
    /// Absolute Time.time stamp at which Update deactivates an event-controlled turret.
    /// </summary>
    private float eventEndsAt;
    /// <summary>
    /// Absolute Time.time stamp ending the scene-wide targeting phase. A value of 0 means
    /// range-limited targeting from the start.
    /// </summary>
    private float unrestrictedRangeEndsAt;

    /// <summary>
    /// Blocks Update from starting a second FireBurst while one is still waiting between shots.
    /// </summary>
    private bool burstInProgress;
    /// <summary>
    /// Kept so StopBurst can stop the running coroutine by handle.
    /// </summary>
    private Coroutine burstRoutine;

    // Used only by the dedicated Follower-Army barrage. Normal gameplay can leave
    // this turret in its regular event/visibility mode. The barrage temporarily
    // overrides target selection without sharing or hijacking the normal
    // Like Event phase lifecycle.
    private bool scriptedOverrideActive;
    private Transform scriptedTarget;
    /// <summary>
    /// Last aim point of the barrage, reused for the remaining rockets if the scripted target is
    /// destroyed mid-barrage.
    /// </summary>
    private Vector3 scriptedLastAimPosition;
    [Header("Follower Barrage Override")]
    [Tooltip("Extra height used when the follower barrage locks onto a target.")]
    public float scriptedBarrageAimHeight = 1.1f;

    /// <summary>
    /// Scratch list that FindTarget rebuilds on every call. The cursor below indexes into it.
    /// </summary>
    private readonly List<Transform> validTargets = new List<Transform>();
    /// <summary>
    /// Stops one unit from being added several times when more than one of its colliders hits the
    /// overlap sphere.
    /// </summary>
    private readonly HashSet<UnitHealth> uniqueTargetHealth = new HashSet<UnitHealth>();
    /// <summary>
    /// Starts at -1 so the first increment in FindTarget selects index 0.
    /// </summary>
    private int unrestrictedTargetCursor = -1;

    public bool IsEventActive => eventActive;
    public bool IsScriptedOverrideActive => scriptedOverrideActive;
    /// <summary>
    /// True only while the event is active and before unrestrictedRangeEndsAt. Standalone mode sets
    /// that stamp to 0, so it stays false there until ActivateFor is called.
    /// </summary>
    private bool UnrestrictedRangeActive => eventActive && Time.time < unrestrictedRangeEndsAt;

    private void Awake()
    {
        // Standalone mode is helpful for balancing/testing the turret without the Like event.
        eventActive = !eventControlled || startActiveForTesting;

        if (eventActive)
        {
            // An infinite end time means the expiry check in Update never deactivates this turret.
            eventEndsAt = float.PositiveInfinity;
            unrestrictedRangeEndsAt = 0f;
        }
    }

    private void OnEnable()
    {
        // If no manager instance exists at enable time, the turret is not registered here.
        if (RocketTurretEventManager.Instance != null)
        {
            RocketTurretEventManager.Instance.RegisterTurret(this);
        }
    }

    private void OnDisable()
    {
        if (RocketTurretEventManager.Instance != null)
        {
            RocketTurretEventManager.Instance.UnregisterTurret(this);
        }

        // Clears burstInProgress so bursts can start again once the turret is re-enabled.
        StopBurst();
    }

    /// <summary>
    /// Opens an active window measured from now. For example, at Time.time 10, ActivateFor(8, 3)
    /// ends at 18 with the unrestricted phase until 13. The total is at least 0.1 s. On a turret
    /// that is not event-controlled, the end time has no effect because Update checks expiry only
    /// for event-controlled turrets, but the unrestricted phase still applies.
    /// </summary>
    public void ActivateFor(float totalDuration, float unrestrictedDuration)
    {
        eventActive = true;
        eventEndsAt = Time.time + Mathf.Max(0.1f, totalDuration);
        unrestrictedRangeEndsAt = Time.time + Mathf.Clamp(unrestrictedDuration, 0f, totalDuration);

        // During a barrage, the scripted lock and its timers are left untouched.
        if (!scriptedOverrideActive)
        {
            currentTarget = null;
            retargetTimer = 0f;
            fireTimer = 0f;
            unrestrictedTargetCursor = -1;
        }

        if (logActivationChanges)
        {
            Debug.Log(name + " activated | Duration=" + totalDuration + " | UnrestrictedRange=" + unrestrictedDuration);
        }
    }

    public void DeactivateTurret()
    {
        // Standalone turrets ignore deactivation, so they keep firing indefinitely.
        if (!eventControlled)
            return;

        eventActive = false;
        eventEndsAt = 0f;
        unrestrictedRangeEndsAt = 0f;

        // A running barrage keeps its target, because RunFollowerBarrage resets this state itself
        // when it finishes.
        if (!scriptedOverrideActive)
        {
            currentTarget = null;
            retargetTimer = 0f;
            fireTimer = 0f;
            StopBurst();
        }

        if (logActivationChanges)
        {
            Debug.Log(name + " deactivated.");
        }
    }

    private void Update()
    {
        // While a barrage runs, Update only turns the head toward the scripted target. Timers,
        // expiry checks and normal bursts are all skipped.
        if (scriptedOverrideActive)
        {
            if (scriptedTarget != null)
            {
                currentTarget = scriptedTarget;
                RotateTowardsTarget();
            }

            return;
        }

        if (eventControlled && !eventActive)
            return;

        if (eventControlled && eventActive && Time.time >= eventEndsAt)
        {
            DeactivateTurret();
            return;
        }

        retargetTimer -= Time.deltaTime;
        fireTimer -= Time.deltaTime;

        // If we are already targeting someone who is no longer appropriate for the
        // current mode, drop that target. This supports the transition:
        // first unrestricted map coverage, then normal range-limited targeting.
        if (currentTarget != null && !TargetIsValidForCurrentMode(currentTarget))
        {
            currentTarget = null;
        }

        if (retargetTimer <= 0f || currentTarget == null)
        {
            FindTarget();
            // The floor of 0.05 s stops a retargetTime of 0 from rebuilding the target list every
            // frame.
            retargetTimer = Mathf.Max(0.05f, retargetTime);
        }

        if (currentTarget == null)
        {
            return;
        }

        RotateTowardsTarget();

        // Every fire interval releases one three-shot burst.
        // Therefore turret damage/second = FireRate x ShotsPerBurst x average rocket damage.
        if (!burstInProgress && fireTimer <= 0f)
        {
            burstRoutine = StartCoroutine(FireBurst());
            // The interval counts from the burst's start. If a burst outlasts it, the next one
            // waits for burstInProgress to clear.
            fireTimer = 1f / Mathf.Max(0.01f, fireRate);
        }
    }

    /// <summary>
    /// Returns true when the unit is alive and either its own object or any child collider,
    /// including inactive ones, is on enemyLayer.
    /// </summary>
    public bool ConsidersEnemy(UnitHealth health)
    {
        if (health == null || health.IsDead())
            return false;

        // Keep the targeting rule aligned with the existing Normal Unit turret:
        // the turret explicitly chooses only the configured enemy layer.
        if (LayerBelongsToMask(health.gameObject.layer, enemyLayer))
            return true;

        Collider[] childColliders = health.GetComponentsInChildren<Collider>(true);

        for (int index = 0; index < childColliders.Length; index++)
        {
            Collider col = childColliders[index];

            if (col != null && LayerBelongsToMask(col.gameObject.layer, enemyLayer))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Started as a coroutine. It locks onto target for aimDuration, then fires rocketCount rockets
    /// spaced by timeBetweenRockets, and finally clears the override and zeroes both timers so
    /// Update retargets and may fire on the next frame. Null target or a non-positive count ends it
    /// immediately.
    /// </summary>
    public System.Collections.IEnumerator RunFollowerBarrage(Transform target, int rocketCount, float aimDuration, float timeBetweenRockets)
    {
        if (target == null || rocketCount <= 0)
            yield break;

        scriptedOverrideActive = true;
        scriptedTarget = target;
        currentTarget = target;
        // Any normal burst in flight is stopped so its shots don't mix with the barrage.
        StopBurst();

        float aimTimer = 0f;
        // Aiming ends early if the target is destroyed, and the rockets then follow at the last
        // recorded aim point.
        while (aimTimer < Mathf.Max(0f, aimDuration) && scriptedTarget != null)
        {
            aimTimer += Time.deltaTime;
            currentTarget = scriptedTarget;
            scriptedLastAimPosition = GetScriptedTargetAimPosition(scriptedTarget);
            RotateTowardsPosition(scriptedLastAimPosition);
            yield return null;
        }

        for (int rocketIndex = 0; rocketIndex < rocketCount; rocketIndex++)
        {
            if (scriptedTarget != null)
            {
                currentTarget = scriptedTarget;
                scriptedLastAimPosition = GetScriptedTargetAimPosition(scriptedTarget);
            }

            // Each rotation is one Slerp step, not a snap. ShootOnceAtPosition takes its direction
            // from shootPoint to the aim point, so rockets head there even if the head hasn't
            // finished turning.
            RotateTowardsPosition(scriptedLastAimPosition);
            ShootOnceAtPosition(scriptedLastAimPosition);

            if (rocketIndex < rocketCount - 1)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, timeBetweenRockets));
            }
        }

        scriptedOverrideActive = false;
        scriptedTarget = null;
        currentTarget = null;
        retargetTimer = 0f;
        fireTimer = 0f;
    }

    /// <summary>
    /// Unlike GetTargetAimPosition, this uses no velocity lead: heroes get heroAimHeight, and
    /// everything else gets scriptedBarrageAimHeight.
    /// </summary>
    private Vector3 GetScriptedTargetAimPosition(Transform target)
    {
        if (target == null)
            return scriptedLastAimPosition;

        float aimHeight = TargetIsHero(target) ? heroAimHeight : scriptedBarrageAimHeight;
        return target.position + Vector3.up * aimHeight;
    }

    /// <summary>
    /// Checks the turret's state before each shot. The burst stops when the event ends, and an
    /// invalid target is replaced mid-burst. The wait is skipped after the last shot, so 3 shots
    /// 0.12 s apart span 0.24 s.
    /// </summary>
    private System.Collections.IEnumerator FireBurst()
    {
        burstInProgress = true;

        int shotsToFire = Mathf.Max(1, shotsPerBurst);

        for (int shotIndex = 0; shotIndex < shotsToFire; shotIndex++)
        {
            if (eventControlled && !eventActive)
                break;

            if (currentTarget == null || !TargetIsValidForCurrentMode(currentTarget))
            {
                FindTarget();

                // No valid replacement ends the burst early. The cleanup below still runs and
                // frees the turret for the next interval.
                if (currentTarget == null)
                    break;
            }

            RotateTowardsTarget();
            ShootOnce();

            if (shotIndex < shotsToFire - 1)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, timeBetweenBurstShots));
            }
        }

        burstInProgress = false;
        burstRoutine = null;

        // A burst is the current target engagement. After its three shots, allow the
        // next decision to choose a new enemy. This is especially important during the
        // unrestricted cycling phase, where one turret should eventually account for the
        // whole enemy army instead of repeatedly replaying shots at one old target.
        if (retargetAfterEveryBurst)
        {
            currentTarget = null;
            retargetTimer = 0f;
        }
    }

    /// <summary>
    /// The flag is cleared even with no stored routine, so a stale burstInProgress can't block
    /// firing.
    /// </summary>
    private void StopBurst()
    {
        if (burstRoutine != null)
        {
            StopCoroutine(burstRoutine);
        }

        burstRoutine = null;
        burstInProgress = false;
    }

    /// <summary>
    /// Distance is measured to the resolved UnitHealth's transform, not the passed transform. In
    /// the unrestricted phase the limit is the larger of range and unrestrictedSearchDistance, so a
    /// short search distance can never shrink normal range.
    /// </summary>
    private bool TargetIsValidForCurrentMode(Transform target)
    {
        UnitHealth targetHealth = GetTargetHealth(target);

        if (targetHealth == null || targetHealth.IsDead())
            return false;

        if (!LayerBelongsToMask(targetHealth.gameObject.layer, enemyLayer))
            return false;

        float distance = Vector3.Distance(transform.position, targetHealth.transform.position);

        if (UnrestrictedRangeActive)
        {
            float maxDistance = Mathf.Max(range, unrestrictedSearchDistance);
            return distance <= maxDistance;
        }

        return distance <= range;
    }

    /// <summary>
    /// Looks on the target itself first, then its parents, then its children, including inactive
    /// ones.
    /// </summary>
    private UnitHealth GetTargetHealth(Transform target)
    {
        if (target == null)
            return null;

        UnitHealth health = target.GetComponent<UnitHealth>();

        if (health == null)
        {
            health = target.GetComponentInParent<UnitHealth>();
        }

        if (health == null)
        {
            health = target.GetComponentInChildren<UnitHealth>(true);
        }

        return health;
    }

    private bool LayerBelongsToMask(int layer, LayerMask mask)
    {
        // Tests the layer's bit. For example, layer 8 gives 1<<8 = 256, which must be set in the
        // mask.
        return (mask.value & (1 << layer)) != 0;
    }

    private bool TargetIsHero(Transform target)
    {
        if (target == null)
            return false;

        // A target counts as a hero if either locomotion type sits on it or on any parent.
        return target.GetComponent<HeroLocomotion>() != null ||
               target.GetComponent<BlueHeroLocomotion>() != null ||
               target.GetComponentInParent<HeroLocomotion>() != null ||
               target.GetComponentInParent<BlueHeroLocomotion>() != null;
    }

    private float GetAimHeight()
    {
        if (TargetIsHero(currentTarget))
        {
            return heroAimHeight;
        }

        return normalUnitAimHeight;
    }

    /// <summary>
    /// Leads a moving target. For example, with the aim point 25 m from the muzzle and
    /// projectileSpeed 25, the flight time is 1 s. A velocity of 4 m/s sideways with strength 1
    /// plus a 0.35 side bonus moves the point 5.4 m ahead. Flight time is capped at
    /// maxPredictionTime.
    /// </summary>
    private Vector3 GetTargetAimPosition()
    {
        if (currentTarget == null)
            return transform.position;

        Vector3 directAimPosition =
            currentTarget.position + Vector3.up * GetAimHeight();

        // Flight time is estimated from the muzzle-to-target distance and projectile speed.
        if (!usePredictiveAim)
        {
            return directAimPosition;
        }

        if (shootPoint == null)
        {
            return directAimPosition;
        }

        Vector3 targetVelocity =
            GetTargetVelocity(currentTarget);

        // The flight time is measured to the unpredicted point, which is a single estimate rather
        // than an iterative intercept solution.
        float estimatedFlightTime =
            Vector3.Distance(shootPoint.position, directAimPosition) / Mathf.Max(projectileSpeed, 0.01f);

        estimatedFlightTime =
            Mathf.Clamp(estimatedFlightTime, 0f, maxPredictionTime);

        // Small directional boost:
        // side movement often feels unfair because base projectiles fly slower than
        // modern units. This keeps normal lead prediction but slightly increases
        // predicted arrival position when the target is moving across the turret.
        float effectivePredictionStrength =
            predictionStrength;

        if (useSideTargetAssist)
        {
            effectivePredictionStrength +=
                GetSideTargetBonus(targetVelocity);
        }

        Vector3 predictedPosition =
            directAimPosition + targetVelocity * estimatedFlightTime * effectivePredictionStrength;

        return predictedPosition;
    }

    /// <summary>
    /// Compares the line of sight with the movement direction. With the threshold at 55, angles
    /// from 55 to 125 degrees earn the bonus, while targets moving mostly toward or away from the
    /// turret do not.
    /// </summary>
    private float GetSideTargetBonus(Vector3 targetVelocity)
    {
        if (shootPoint == null || currentTarget == null)
            return 0f;

        // An sqrMagnitude of 0.1 is about 0.32 m/s. Slower targets get no bonus and are never
        // normalized.
        if (targetVelocity.sqrMagnitude <= 0.1f)
            return 0f;

        Vector3 toTargetDirection =
            (currentTarget.position - shootPoint.position).normalized;

        Vector3 moveDirection =
            targetVelocity.normalized;

        float angle =
            Vector3.Angle(toTargetDirection, moveDirection);

        // Near 90 degrees means the target is crossing the turret's line.
        // At those angles, give the interception point a little extra forward bias.
        if (angle >= sideAngleThreshold && angle <= 180f - sideAngleThreshold)
        {
            return sideTargetPredictionBonus;
        }

        return 0f;
    }

    /// <summary>
    /// Velocity source order is a non-kinematic Rigidbody first, then an active on-mesh
    /// NavMeshAgent, then facing times fallbackTargetSpeed. A stationary unit without either still
    /// gets led forward.
    /// </summary>
    private Vector3 GetTargetVelocity(Transform target)
    {
        if (target == null)
            return Vector3.zero;

        Rigidbody rb =
            target.GetComponent<Rigidbody>();

        if (rb == null)
        {
            rb = target.GetComponentInParent<Rigidbody>();
        }

        // Kinematic bodies are skipped and fall through to the agent check.
        if (rb != null && !rb.isKinematic)
        {
            return rb.linearVelocity;
        }

        NavMeshAgent agent =
            target.GetComponent<NavMeshAgent>();

        if (agent == null)
        {
            agent = target.GetComponentInParent<NavMeshAgent>();
        }

        // A disabled or off-mesh agent is skipped and falls through to the facing fallback.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            return agent.velocity;
        }

        // Fallback:
        // Some enemies move by changing transform.position directly.
        // In that case, at least aim forward from their facing direction.
        return target.forward * fallbackTargetSpeed;
    }

    /// <summary>
    /// Rebuilds the candidate list from scratch. It uses a scene-wide scan during the unrestricted
    /// phase and an overlap sphere otherwise, and sets currentTarget to null when nothing
    /// qualifies.
    /// </summary>
    private void FindTarget()
    {
        validTargets.Clear();
        uniqueTargetHealth.Clear();

        if (UnrestrictedRangeActive)
        {
            CollectUnrestrictedTargets();
        }
        else
        {
            CollectTargetsInsideRange();
        }

        if (validTargets.Count == 0)
        {
            currentTarget = null;
            return;
        }

        if (UnrestrictedRangeActive && cycleTargetsDuringUnrestrictedPhase)
        {
            // The cursor persists between calls while the list can shrink or reorder, hence the
            // wrap check. For example, with 3 targets the picks run 0, 1, 2, 0. The list is
            // unsorted, so the cycle follows whatever order the scene query returns.
            unrestrictedTargetCursor++;

            if (unrestrictedTargetCursor >= validTargets.Count)
            {
                unrestrictedTargetCursor = 0;
            }

            currentTarget = validTargets[unrestrictedTargetCursor];
            return;
        }

        // Outside the temporary coverage phase, choose a random enemy
        // inside the configured range.
        currentTarget = validTargets[Random.Range(0, validTargets.Count)];
    }

    /// <summary>
    /// Scans every UnitHealth in the scene and leaves the dead, layer and distance filtering to
    /// TryAddTarget.
    /// </summary>
    private void CollectUnrestrictedTargets()
    {
        UnitHealth[] allUnits = FindObjectsByType<UnitHealth>(FindObjectsSortMode.None);
        float maxDistance = Mathf.Max(range, unrestrictedSearchDistance);
        float maxDistanceSqr = maxDistance * maxDistance;

        for (int index = 0; index < allUnits.Length; index++)
        {
            TryAddTarget(allUnits[index], maxDistanceSqr);
        }
    }

    private void CollectTargetsInsideRange()
    {
        // The query is limited to enemyLayer colliders within range of the turret's own position.
        Collider[] hits = Physics.OverlapSphere(
            transform.position,
            range,
            enemyLayer
        );

        float rangeSqr = range * range;

        for (int index = 0; index < hits.Length; index++)
        {
            Collider col = hits[index];

            if (col == null)
                continue;

            UnitHealth hp = col.GetComponentInParent<UnitHealth>();

            if (hp == null)
            {
                hp = col.GetComponentInChildren<UnitHealth>(true);
            }

            // TryAddTarget rechecks distance against the unit's pivot, so a unit whose collider
            // reaches into the sphere while its pivot lies outside it is rejected.
            TryAddTarget(hp, rangeSqr);
        }
    }

    /// <summary>
    /// Adds a living, unique enemy-layer unit within the given squared distance. Comparing squares
    /// avoids a square root. For example, a range of 25 becomes 625.
    /// </summary>
    private void TryAddTarget(UnitHealth hp, float maxDistanceSquared)
    {
        if (hp == null || hp.IsDead() || uniqueTargetHealth.Contains(hp))
            return;

        if (!LayerBelongsToMask(hp.gameObject.layer, enemyLayer))
            return;

        if ((hp.transform.position - transform.position).sqrMagnitude > maxDistanceSquared)
            return;

        uniqueTargetHealth.Add(hp);
        validTargets.Add(hp.transform);
    }

    private void RotateTowardsTarget()
    {
        if (currentTarget == null)
            return;

        RotateTowardsPosition(GetTargetAimPosition());
    }

    /// <summary>
    /// Slerps by deltaTime × rotationSpeed of the remaining angle each frame, about 0.13 at 60 fps
    /// with speed 8. The Euler offset is applied after LookRotation so the head can sit at a fixed
    /// angle to the aim line.
    /// </summary>
    private void RotateTowardsPosition(Vector3 aimPosition)
    {
        if (turretHead == null)
            return;

        Vector3 direction =
            aimPosition - turretHead.position;

        if (!aimWithPitch)
        {
            direction.y = 0f;
        }

        // Aim points within about 0.1 m of the head are skipped, since LookRotation needs a usable
        // direction.
        if (direction.sqrMagnitude <= 0.01f)
            return;

        Quaternion targetRotation =
            Quaternion.LookRotation(direction.normalized) * Quaternion.Euler(turretRotationOffsetEuler);

        turretHead.rotation =
            Quaternion.Slerp(
                turretHead.rotation,
                targetRotation,
                Time.deltaTime * rotationSpeed
            );
    }

    private void ShootOnce()
    {
        if (currentTarget == null)
            return;

        ShootOnceAtPosition(GetTargetAimPosition());
    }

    /// <summary>
    /// Spawns one projectile toward aimPosition, rolls its damage between minDamage and maxDamage,
    /// and hands all explosion settings over through Initialize, followed by sound and flash.
    /// </summary>
    private void ShootOnceAtPosition(Vector3 aimPosition)
    {
        if (projectilePrefab == null || shootPoint == null)
            return;

        Vector3 shootDirection =
            (aimPosition - shootPoint.position).normalized;

        // normalized yields zero for a near-zero vector, so this catches an aim point on the shoot
        // point itself.
        if (shootDirection.sqrMagnitude <= 0.01f)
            return;

        GameObject projGO =
            Instantiate(
                projectilePrefab,
                shootPoint.position,
                Quaternion.identity
            );

        RocketTurretProjectile proj =
            projGO.GetComponent<RocketTurretProjectile>();

        if (proj == null)
        {
            // A prefab without the projectile script still works, because the script is added at
            // runtime.
            proj = projGO.AddComponent<RocketTurretProjectile>();
        }

        float damage =
            Random.Range(minDamage, maxDamage);

        float estimatedFlightTime =
            Vector3.Distance(shootPoint.position, aimPosition) / Mathf.Max(projectileSpeed, 0.01f) + 0.75f;

        float safeLifetime =
            Mathf.Max(projectileLifetime, estimatedFlightTime);

        proj.Initialize(
            enemyLayer,
            groundLayer,
            damage,
            explosionRadius,
            projectileSpeed,
            safeLifetime,
            shootDirection,
            criticalChance,
            criticalMultiplier,
            normalDamageText,
            critTextData,
            explosionVFX,
            explosionVFXDestroyTime,
            explosionSound,
            explosionVolume,
            gameObject
        );

        PlayRocketShotSound();

        if (muzzleFlashPrefab != null)
        {
            GameObject flash =
                Instantiate(
                    muzzleFlashPrefab,
                    shootPoint.position,
                    Quaternion.LookRotation(shootDirection)
                );

            Destroy(flash, 2f);
        }
    }

    /// <summary>
    /// With a sound manager present, a per-turret clip plays at rocketShotVolume, and otherwise the
    /// manager's default plays at volume 1. Without a manager, only a per-turret clip plays, and
    /// none means silence.
    /// </summary>
    private void PlayRocketShotSound()
    {
        Vector3 sourcePosition = shootPoint != null ? shootPoint.position : transform.position;

        if (BattleSoundManager.Instance != null)
        {
            if (rocketShotSound != null)
            {
                BattleSoundManager.Instance.PlayCustom(
                    BattleSoundType.RocketTurretShot,
                    rocketShotSound,
                    sourcePosition,
                    rocketShotVolume);
            }
            else
            {
                BattleSoundManager.Instance.Play(
                    BattleSoundType.RocketTurretShot,
                    sourcePosition,
                    1f);
            }
            return;
        }

        if (rocketShotSound != null)
        {
            AudioSource.PlayClipAtPoint(rocketShotSound, sourcePosition, rocketShotVolume);
        }
    }

    /// <summary>
    /// Draws the range in cyan, the shoot point's forward ray in red, and the current predicted aim
    /// point in yellow.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, range);

        if (shootPoint != null)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawRay(
                shootPoint.position,
                shootPoint.forward * 3f
            );
        }

        if (currentTarget != null && shootPoint != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(GetTargetAimPosition(), 0.35f);
            Gizmos.DrawLine(shootPoint.position, GetTargetAimPosition());
        }
    }
}
