/*
 * Drives a NavMeshAgent mage that walks toward the nearest living enemy on enemyLayer, stops
 * within castRange to cast, and falls back to walking to and attacking enemyPortal when no enemy
 * is found. Update picks the branch each frame. A cast happens in two steps: CastTarget or
 * AttackEnemyPortal rolls the damage and sets isCasting, then the public CastSpell spawns a
 * RangerProjectile carrying that damage, and EndCast clears isCasting. Facing is done by hand
 * through RotateTowards, with a separate yaw offset for walking and for casting.
 */
using UnityEngine;
using UnityEngine.AI;

public class MageLocomotion : MonoBehaviour
{
    /// <summary>
    /// Current unit to attack; FindNewTarget replaces it, and while it is null Update runs the
    /// portal branch instead.
    /// </summary>
    public Transform target;

    [Header("Portal Target")]
    public Transform enemyPortal;
    public string enemyPortalTag = "RedPortal";
    public float portalAttackRange = 20f;
    public float portalAttackCooldown = 2.2f;
    public float portalMinDamage = 12f;
    public float portalMaxDamage = 20f;

    /// <summary>
    /// Cooldown for portal casts, kept apart from castTimer; it only counts down while the mage
    /// stands in portal range.
    /// </summary>
    float portalAttackTimer = 0f;

    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.5f;
    public float destinationUpdateDistance = 1f;
    public float retargetTime = 1f;
    public float retargetRadius = 100f;

    [Header("Movement")]
    public float rotationSpeed = 10f;

    [Header("Mage Spacing")]
    public float minimumSafeDistance = 14f;
    public float retreatDistance = 10f;

    [Header("Combat")]
    public float castRange = 28f;
    public float castCooldown = 2.2f;

    [Header("References")]
    public Animator animator;
    public Transform projectileSpawnPoint;
    public GameObject projectilePrefab;
    public GameObject projectileHitEffectPrefab;

    [Header("Damage")]
    public float minDamage = 10f;
    public float maxDamage = 16f;
    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Projectile")]
    public float projectileSpeed = 30f;
    public float projectileHitDistance = 0.8f;
    public float projectileLifetime = 6f;

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip castSound;
    public float castSoundVolume = 0.6f;
    public float castSoundChance = 0.25f;

    static float lastGlobalCastSoundTime;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    [Header("Targeting")]
    public LayerMask enemyLayer;

    [Header("Animation Facing Fix")]
    public float walkYawOffset = 0f;
    /// <summary>
    /// Yaw in degrees added on top of the look direction while casting; at 90 the transform ends up
    /// a quarter turn about its up axis away from the line to the target.
    /// </summary>
    public float castYawOffset = 90f;

    [Header("Debug")]
    public bool drawAimDebug = true;
    public float debugRayHeight = 1.5f;
    public float debugRayLength = 5f;

    NavMeshAgent agent;
    UnitHealth myHealth;

    float pathTimer = 0f;
    float castTimer = 0f;
    float retargetTimer = 0f;

    /// <summary>
    /// Rolled when a cast starts and read later by CastSpell, so they must be set before CastSpell
    /// runs; the unit path and the portal path both write them.
    /// </summary>
    float currentDamage;
    bool currentCastIsCritical;
    /// <summary>
    /// True from the Cast trigger until EndCast; while it is set, Update keeps calling CastTarget
    /// even when the target is out of range, and no new cast starts.
    /// </summary>
    bool isCasting = false;

    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        myHealth = GetComponent<UnitHealth>();

        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();

        // RotateTowards turns the transform, so the agent must not rotate it as well.
        if (agent != null)
            agent.updateRotation = false;

        // Random start offsets spread the repaths and retargets of many mages over different
        // frames; with pathUpdateTime 0.5, each mage first repaths somewhere in the first half
        // second.
        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    void Update()
    {
        // A dead mage does nothing, not even retargeting.
        if (myHealth != null && myHealth.IsDead())
            return;

        // A missing or dead target is replaced at once; otherwise the nearest enemy is rechecked
        // once every retargetTime seconds.
        retargetTimer -= Time.deltaTime;

        if (target == null || TargetIsDead())
        {
            FindNewTarget();
        }
        else if (retargetTimer <= 0f)
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }

        // No living enemy within retargetRadius, so the portal becomes the goal.
        if (target == null)
        {
            AttackEnemyPortal();
            return;
        }

        // Squared distances avoid a square root: castRange 28 gives 784, so a target 30 away (900)
        // is chased unless a cast is under way.
        float sqrDistanceToTarget =
            (target.position - transform.position).sqrMagnitude;

        float castRangeSqr = castRange * castRange;

        if (sqrDistanceToTarget > castRangeSqr && !isCasting)
        {
            MoveToTarget();
        }
        else
        {
            CastTarget();
        }
    }

    /// <summary>
    /// Null counts as dead; a target with no UnitHealth counts as alive.
    /// </summary>
    bool TargetIsDead()
    {
        if (target == null)
            return true;

        UnitHealth targetHealth = target.GetComponent<UnitHealth>();
        return targetHealth != null && targetHealth.IsDead();
    }

    /// <summary>
    /// Picks the nearest living UnitHealth among the colliders on enemyLayer within retargetRadius
    /// and stores that UnitHealth's transform rather than the collider's; if none qualifies, target
    /// becomes null.
    /// </summary>
    void FindNewTarget()
    {
        Collider[] hits = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        float bestSqrDistance = Mathf.Infinity;
        Transform bestTarget = null;

        for (int i = 0; i < hits.Length; i++)
        {
            UnitHealth health = hits[i].GetComponentInParent<UnitHealth>();

            if (health == null)
                continue;

            if (health.IsDead())
                continue;

            Transform candidate = health.transform;

            float sqrDistance =
                (candidate.position - transform.position).sqrMagnitude;

            // Strict less-than keeps the first of several equally distant candidates.
            if (sqrDistance < bestSqrDistance)
            {
                bestSqrDistance = sqrDistance;
                bestTarget = candidate;
            }
        }

        target = bestTarget;
    }

    void MoveToTarget()
    {
        agent.isStopped = false;
        FaceMovementDirection(walkYawOffset);

        pathTimer -= Time.deltaTime;

        // Repaths at most once per pathUpdateTime, and only when the target has drifted more than
        // destinationUpdateDistance from the current destination; with 1, a drift of 0.8 (0.64
        // squared) keeps the old path.
        if (pathTimer <= 0f)
        {
            float sqrDistanceToDestination =
                (target.position - agent.destination).sqrMagnitude;

            if (sqrDistanceToDestination >
                destinationUpdateDistance * destinationUpdateDistance)
            {
                agent.SetDestination(target.position);
            }

            pathTimer = pathUpdateTime;
        }

        if (animator != null)
            animator.SetFloat("Speed", 1f);
    }

    /// <summary>
    /// Moves straight away from the target on the ground plane by retreatDistance, snapped to the
    /// nearest NavMesh point within that same radius; if sampling fails the agent keeps its old
    /// destination but still turns and plays the walk animation.
    /// </summary>
    void RetreatFromTarget()
    {
        if (target == null)
            return;

        agent.isStopped = false;

        Vector3 directionFromTarget = transform.position - target.position;
        directionFromTarget.y = 0;

        // Skips normalizing a near-zero vector when the mage stands on the target.
        if (directionFromTarget.sqrMagnitude < 0.01f)
            return;

        Vector3 retreatTarget =
            transform.position + directionFromTarget.normalized * retreatDistance;

        if (NavMesh.SamplePosition(retreatTarget, out NavMeshHit hit, retreatDistance, NavMesh.AllAreas))
        {
            agent.SetDestination(hit.position);
        }

        FaceTargetSmooth(castYawOffset);

        if (animator != null)
            animator.SetFloat("Speed", 1f);
    }

    void CastTarget()
    {
        // Stops the agent and clears its path every frame while in range, so the mage stands still
        // during the cast.
        agent.isStopped = true;
        agent.ResetPath();

        if (animator != null)
            animator.SetFloat("Speed", 0f);

        FaceTargetSmooth(castYawOffset);

        // The cooldown keeps running while the cast plays, so castCooldown is measured from the
        // start of the cast, not from EndCast.
        castTimer -= Time.deltaTime;

        if (castTimer <= 0f && !isCasting)
        {
            PrepareCast();
            isCasting = true;

            if (animator != null)
                animator.SetTrigger("Cast");

            castTimer = castCooldown;
        }
    }

    /// <summary>
    /// Uses the same two-step cast as CastTarget, but with portal damage and portalAttackTimer, and
    /// measures range between the two centers.
    /// </summary>
    void AttackEnemyPortal()
    {
        if (enemyPortal == null)
        {
            StopMovement();
            return;
        }

        UnitHealth portalHealth = enemyPortal.GetComponent<UnitHealth>();

        if (portalHealth == null || portalHealth.IsDead())
        {
            StopMovement();
            return;
        }

        float distanceToPortal =
            Vector3.Distance(transform.position, enemyPortal.position);

        if (distanceToPortal > portalAttackRange)
        {
            // A cast in progress leaves the agent as it is for this frame.
            if (!isCasting)
            {
                agent.isStopped = false;
                FacePortal(walkYawOffset);

                pathTimer -= Time.deltaTime;

                // The portal is a fixed point, so the destination is reset on each timer tick
                // without a drift test.
                if (pathTimer <= 0f)
                {
                    agent.SetDestination(enemyPortal.position);
                    pathTimer = pathUpdateTime;
                }

                if (animator != null)
                    animator.SetFloat("Speed", 1f);
            }

            return;
        }

        agent.isStopped = true;
        agent.ResetPath();

        if (animator != null)
            animator.SetFloat("Speed", 0f);

        FacePortal(castYawOffset);

        portalAttackTimer -= Time.deltaTime;

        if (portalAttackTimer <= 0f && !isCasting)
        {
            currentCastIsCritical = Random.value < criticalChance;
            // The critical multiplier applies after the roll: a roll of 16 with multiplier 2 deals
            // 32.
            currentDamage = Random.Range(portalMinDamage, portalMaxDamage);

            if (currentCastIsCritical)
                currentDamage *= criticalMultiplier;

            isCasting = true;

            if (animator != null)
                animator.SetTrigger("Cast");

            portalAttackTimer = portalAttackCooldown;
        }
    }

    void FacePortal(float yawOffset)
    {
        if (enemyPortal == null)
            return;

        Vector3 direction = enemyPortal.position - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    /// <summary>
    /// Only stops the agent and keeps its path, unlike CastTarget, which also resets the path.
    /// </summary>
    void StopMovement()
    {
        if (agent != null)
            agent.isStopped = true;

        if (animator != null)
            animator.SetFloat("Speed", 0f);
    }

    /// <summary>
    /// Float Random.Range can return any value from minDamage to maxDamage, both ends included.
    /// </summary>
    void PrepareCast()
    {
        currentCastIsCritical = Random.value < criticalChance;
        currentDamage = Random.Range(minDamage, maxDamage);

        if (currentCastIsCritical)
            currentDamage *= criticalMultiplier;
    }

    /// <summary>
    /// Spawns the projectile for a cast that started earlier, using the damage rolled at that time.
    /// A living unit target takes priority over the portal; if neither is alive, nothing spawns and
    /// no sound plays.
    /// </summary>
    public void CastSpell()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        bool hasUnitTarget = target != null && !TargetIsDead();

        UnitHealth targetPortal = enemyPortal != null
            ? enemyPortal.GetComponent<UnitHealth>()
            : null;

        bool hasPortalTarget =
            targetPortal != null &&
            !targetPortal.IsDead();

        if (!hasUnitTarget && !hasPortalTarget)
            return;

        Transform realTarget = hasUnitTarget
            ? target
            : enemyPortal;

        // The sound plays even when projectilePrefab is null.
        PlayCastSound();

        if (projectilePrefab == null)
            return;

        // Without a spawn point, the projectile starts 1.5 up and 0.5 ahead of the mage.
        Vector3 spawnPos = projectileSpawnPoint != null
            ? projectileSpawnPoint.position
            : transform.position + Vector3.up * 1.5f + transform.forward * 0.5f;

        GameObject projectileGO =
            Instantiate(projectilePrefab, spawnPos, Quaternion.identity);

        RangerProjectile proj =
            projectileGO.GetComponent<RangerProjectile>();

        // A prefab without RangerProjectile gets one added, so Initialize always has a component
        // to call.
        if (proj == null)
            proj = projectileGO.AddComponent<RangerProjectile>();

        proj.Initialize(
            realTarget,
            currentDamage,
            currentCastIsCritical,
            projectileSpeed,
            projectileHitDistance,
            projectileLifetime,
            projectileHitEffectPrefab,
            normalDamageText,
            critTextData,
            gameObject
        );
    }

    /// <summary>
    /// Clearing isCasting lets Update move again and lets the next cast start; until this runs, the
    /// mage stays in the casting branch.
    /// </summary>
    public void EndCast()
    {
        isCasting = false;
    }

    /// <summary>
    /// Sound goes only through the shared BattleSoundManager; with no instance, the cast is silent.
    /// </summary>
    void PlayCastSound()
    {
        if (BattleSoundManager.Instance == null)
            return;

        BattleSoundManager.Instance.Play(
            BattleSoundType.MageCast,
            transform.position,
            1f
        );
    }

    /// <summary>
    /// Faces the next corner of the agent's path (steeringTarget) rather than the final target.
    /// </summary>
    void FaceMovementDirection(float yawOffset)
    {
        if (agent == null)
            return;

        Vector3 direction =
            agent.steeringTarget - transform.position;

        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    void FaceTargetSmooth(float yawOffset)
    {
        if (target == null)
            return;

        Vector3 direction =
            target.position - transform.position;

        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    /// <summary>
    /// The Slerp factor is deltaTime times rotationSpeed: at 60 fps and speed 10 it is about 0.17,
    /// closing roughly a sixth of the remaining angle each frame. Callers drop directions shorter
    /// than 0.1, so LookRotation never gets a zero vector.
    /// </summary>
    void RotateTowards(Vector3 direction, float yawOffset)
    {
        Quaternion baseRotation =
            Quaternion.LookRotation(direction);

        Quaternion rotationFix =
            Quaternion.Euler(0f, yawOffset, 0f);

        Quaternion targetRotation =
            baseRotation * rotationFix;

        transform.rotation =
            Quaternion.Slerp(
                transform.rotation,
                targetRotation,
                Time.deltaTime * rotationSpeed
            );

        // Red shows the actual forward and green the aim direction without the offset; once
        // turning settles they differ by the yaw offset.
        if (drawAimDebug)
        {
            Vector3 start =
                transform.position + Vector3.up * debugRayHeight;

            Debug.DrawRay(
                start,
                transform.forward * debugRayLength,
                Color.red
            );

            Debug.DrawRay(
                start,
                direction.normalized * debugRayLength,
                Color.green
            );
        }
    }
}
