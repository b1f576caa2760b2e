/*
 * Runs a NavMeshAgent archer that targets the nearest living UnitHealth on enemyLayer, stands and
 * shoots within shootRange, and otherwise walks closer. When no unit is found, or the chosen
 * target carries a portal tag, it attacks the enemy portal instead and measures range to the
 * portal collider's surface. Each shot has two steps: ShootTarget or AttackEnemyPortal rolls the
 * damage and sets isShooting, then the public FireArrow spawns a RangerProjectile aimed at target,
 * and EndShoot clears isShooting. If the target was inside minimumSafeDistance while the shot was
 * set up, EndShoot starts a short retreat, and ShootTarget lets it finish before standing still.
 */
using UnityEngine;
using UnityEngine.AI;

public class RangerLocomotion : MonoBehaviour
{
    /// <summary>
    /// AttackEnemyPortal also sets this to the portal, because FireArrow only aims at target.
    /// </summary>
    public Transform target;

    [Header("Portal Target")]
    public Transform enemyPortal;
    public string enemyPortalTag = "RedPortal";
    /// <summary>
    /// Measured to the nearest point of the portal's collider, not to its center.
    /// </summary>
    public float portalAttackRange = 30f;
    public float portalMinDamage = 8f;
    public float portalMaxDamage = 14f;
    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.5f;
    public float destinationUpdateDistance = 1f;
    public float retargetTime = 1f;
    public float retargetRadius = 100f;

    [Header("Movement")]
    public float rotationSpeed = 10f;

    [Header("Ranger Spacing")]
    public float minimumSafeDistance = 10f;
    /// <summary>
    /// Length of one retreat step, and also the NavMesh search radius around its end point.
    /// </summary>
    public float retreatDistance = 3f;

    [Header("Combat")]
    public float shootRange = 30f;
    public float shootCooldown = 1.5f;

    [Header("References")]
    public Animator animator;
    public Transform projectileSpawnPoint;
    public GameObject projectilePrefab;
    public GameObject projectileHitEffectPrefab;

    [Header("Damage")]
    public float minDamage = 6f;
    public float maxDamage = 10f;
    public float criticalChance = 0.15f;
    public float criticalMultiplier = 2f;

    [Header("Projectile")]
    public float projectileSpeed = 35f;
    public float projectileHitDistance = 0.6f;
    public float projectileLifetime = 5f;

    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip shootSound;
    public float shootSoundVolume = 0.6f;
    public float shootSoundChance = 0.25f;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    /// <summary>
    /// Shared by all rangers, so the 0.05 s throttle in PlayShootSound spans every archer; starting
    /// at -999 lets the first sound through.
    /// </summary>
    static float lastGlobalShootSoundTime = -999f;

    [Header("Targeting")]
    public LayerMask enemyLayer;
    [Header("Animation Facing Fix")]
    public float walkYawOffset = 0f;
    public float shootYawOffset = 90f;

    [Header("Debug")]
    public bool drawAimDebug = false;
    public float debugRayHeight = 1.5f;
    public float debugRayLength = 5f;

    NavMeshAgent agent;
    UnitHealth myHealth;

    float pathTimer = 0f;
    float shootTimer = 0f;
    float retargetTimer = 0f;

    float currentDamage = 0f;
    bool currentShotIsCritical = false;
    /// <summary>
    /// True from the Shoot trigger until EndShoot; blocks new shots and blocks MoveToTarget.
    /// </summary>
    bool isShooting = false;
    /// <summary>
    /// Set in ShootTarget and used up once by EndShoot.
    /// </summary>
    bool shouldRetreatAfterShot = false;
    /// <summary>
    /// True only while a path set by RetreatFromTarget is still being followed.
    /// </summary>
    bool isRetreating = false;

    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        myHealth = GetComponent<UnitHealth>();

        if (animator == null)
            animator = GetComponentInChildren<Animator>();

        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();

        // VERY IMPORTANT:
        // Ranger handles its own facing, so NavMeshAgent must not rotate the visual model.
        if (agent != null)
            agent.updateRotation = false;

        // Random offsets keep many rangers from repathing and retargeting on the same frame.
        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    void Update()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        // A dead target is dropped and its path cleared at once; the agent checks avoid calling
        // ResetPath on a disabled agent or one that is off the NavMesh.
        if (target != null && TargetIsDead())
        {
            target = null;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();
        }

        retargetTimer -= Time.deltaTime;

        // With no target, a search runs every frame until one is found; otherwise it runs once per
        // retargetTime.
        if (target == null)
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }
        else if (retargetTimer <= 0f)
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }

        if (target == null)
        {
            AttackEnemyPortal();
            return;
        }

        UnitHealth targetHealth = FindUnitHealth(target);

        // A portal picked up by the layer search goes to the portal routine, which uses surface
        // distance and portal damage.
        if (targetHealth != null && IsPortal(targetHealth.gameObject))
        {
            enemyPortal = targetHealth.transform;
            AttackEnemyPortal();
            return;
        }

        float sqrDistanceToTarget =
            (target.position - transform.position).sqrMagnitude;

        float shootRangeSqr = shootRange * shootRange;

        // In range, the archer always goes through ShootTarget, even mid-shot; out of range, it
        // only walks when not shooting, so a shot in progress finishes where it stands.
        if (sqrDistanceToTarget <= shootRangeSqr)
        {
            ShootTarget(sqrDistanceToTarget);
            return;
        }

        if (!isShooting)
        {
            MoveToTarget();
        }
    }

    /// <summary>
    /// A target with no UnitHealth on itself, a parent or a child counts as dead, so Update drops
    /// it.
    /// </summary>
    bool TargetIsDead()
    {
        if (target == null)
            return true;

        UnitHealth targetHealth = FindUnitHealth(target);

        if (targetHealth == null)
            return true;

        return targetHealth.IsDead();
    }

    /// <summary>
    /// Clears target first, so the result is null when nothing qualifies. For each hit, UnitHealth
    /// is searched up the parents and then in the children, inactive ones included; dead units and
    /// the archer's own health are skipped, and the nearest by squared distance wins.
    /// </summary>
    void FindNewTarget()
    {
        target = null;

        Collider[] hits = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        float bestSqrDistance = Mathf.Infinity;
        Transform bestTarget = null;

        for (int i = 0; i < hits.Length; i++)
        {
            UnitHealth health = hits[i].GetComponentInParent<UnitHealth>();

            if (health == null)
                health = hits[i].GetComponentInChildren<UnitHealth>(true);

            if (health == null)
                continue;

            if (health.IsDead())
                continue;

            if (health == myHealth)
                continue;

            Transform candidate = health.transform;

            float sqrDistance =
                (candidate.position - transform.position).sqrMagnitude;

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
        if (target == null || agent == null)
            return;

        // Any approach cancels a retreat in progress.
        isRetreating = false;
        agent.isStopped = false;
        FaceMovementDirection(walkYawOffset);

        pathTimer -= Time.deltaTime;

        // Repaths every pathUpdateTime, and only if the target drifted more than
        // destinationUpdateDistance from the current destination; with 1, a drift of 0.8 keeps the
        // path.
        if (pathTimer <= 0f)
        {
            float sqrDistanceToDestination =
                (target.position - agent.destination).sqrMagnitude;

            if (sqrDistanceToDestination > destinationUpdateDistance * destinationUpdateDistance)
            {
                agent.SetDestination(target.position);
            }

            pathTimer = pathUpdateTime;
        }

        if (animator != null)
            animator.SetFloat("Speed", 1f);
    }

    void ShootTarget(float sqrDistanceToTarget)
    {
        // A retreat that EndShoot started runs to its point before the archer stands still again.
        isRetreating = isRetreating && (agent.pathPending || agent.remainingDistance > agent.stoppingDistance);

        if (!isRetreating)
            StopMovement();
        FaceTargetSmooth(shootYawOffset);

        float minimumSafeDistanceSqr =
            minimumSafeDistance * minimumSafeDistance;

        // With minimumSafeDistance 10 the limit is 100 squared; a target 8 away (64) flags a
        // retreat, which happens only when EndShoot runs.
        if (sqrDistanceToTarget < minimumSafeDistanceSqr)
        {
            shouldRetreatAfterShot = true;
        }

        // The cooldown runs during the shot animation, so shootCooldown counts from the start of
        // the shot.
        shootTimer -= Time.deltaTime;

        if (shootTimer <= 0f && !isShooting)
        {
            PrepareShot();
            isShooting = true;

            if (animator != null)
                animator.SetTrigger("Shoot");

            shootTimer = shootCooldown;
        }
    }

    /// <summary>
    /// Finds the portal and makes it both enemyPortal and target, so FireArrow aims at it. Range is
    /// measured to the closest point on the portal's collider. Out of range the archer walks there;
    /// in range it stands and uses the same shootTimer and isShooting as unit shots, with portal
    /// damage.
    /// </summary>
    void AttackEnemyPortal()
    {
        UnitHealth portalHealth = FindPortalUnitHealth();

        if (portalHealth == null || portalHealth.IsDead())
        {
            StopMovement();
            return;
        }

        enemyPortal = portalHealth.transform;
        target = portalHealth.transform;

        Vector3 attackPoint = GetClosestPortalPoint(portalHealth);

        float distanceToPortal = Vector3.Distance(transform.position, attackPoint);

        if (distanceToPortal > portalAttackRange)
        {
            // The destination is set every frame here, without the pathTimer throttle used for
            // units.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = false;
                agent.SetDestination(attackPoint);
            }

            FacePosition(attackPoint, walkYawOffset);

            if (animator != null)
                animator.SetFloat("Speed", 1f);

            return;
        }

        StopMovement();
        FacePosition(attackPoint, shootYawOffset);

        shootTimer -= Time.deltaTime;

        if (shootTimer <= 0f && !isShooting)
        {
            PreparePortalShot();
            isShooting = true;

            if (animator != null)
                animator.SetTrigger("Shoot");

            shootTimer = shootCooldown;
        }
    }

    /// <summary>
    /// Tries the assigned enemyPortal first, then the first object with enemyPortalTag, which it
    /// stores in enemyPortal; returns null when neither leads to a UnitHealth.
    /// </summary>
    UnitHealth FindPortalUnitHealth()
    {
        UnitHealth health = FindUnitHealth(enemyPortal);

        if (health != null)
            return health;

        if (!string.IsNullOrEmpty(enemyPortalTag))
        {
            GameObject found = GameObject.FindGameObjectWithTag(enemyPortalTag);

            if (found != null)
            {
                enemyPortal = found.transform;
                return FindUnitHealth(enemyPortal);
            }
        }

        return null;
    }

    /// <summary>
    /// Looks on the object, then its parents, then its children including inactive ones, and
    /// returns the first one found.
    /// </summary>
    UnitHealth FindUnitHealth(Transform objectTransform)
    {
        if (objectTransform == null)
            return null;

        UnitHealth health = objectTransform.GetComponent<UnitHealth>();

        if (health != null)
            return health;

        health = objectTransform.GetComponentInParent<UnitHealth>();

        if (health != null)
            return health;

        return objectTransform.GetComponentInChildren<UnitHealth>(true);
    }

    /// <summary>
    /// ClosestPoint gives the point on the collider nearest the archer, so a wide portal is reached
    /// at its edge; with no collider on the portal or its children, the center is used.
    /// </summary>
    Vector3 GetClosestPortalPoint(UnitHealth portal)
    {
        Collider portalCollider = portal.GetComponent<Collider>();

        if (portalCollider == null)
            portalCollider = portal.GetComponentInChildren<Collider>(true);

        if (portalCollider != null)
            return portalCollider.ClosestPoint(transform.position);

        return portal.transform.position;
    }

    /// <summary>
    /// Both portal tags count, whichever side the archer is on.
    /// </summary>
    bool IsPortal(GameObject obj)
    {
        return obj.CompareTag("BluePortal") || obj.CompareTag("RedPortal");
    }

    /// <summary>
    /// Steps retreatDistance straight away from the target on the ground plane and snaps that point
    /// to the NavMesh within the same radius; with 3, a target due north sends the archer to the
    /// nearest mesh point about 3 to the south. Portals never cause a retreat.
    /// </summary>
    void RetreatFromTarget()
    {
        if (target == null || agent == null)
            return;

        UnitHealth targetHealth = FindUnitHealth(target);

        if (targetHealth != null && IsPortal(targetHealth.gameObject))
            return;

        agent.isStopped = false;

        Vector3 directionFromTarget = transform.position - target.position;
        directionFromTarget.y = 0;

        if (directionFromTarget.sqrMagnitude < 0.01f)
            return;

        Vector3 retreatTarget =
            transform.position + directionFromTarget.normalized * retreatDistance;

        if (NavMesh.SamplePosition(retreatTarget, out NavMeshHit hit, retreatDistance, NavMesh.AllAreas))
        {
            // isRetreating follows whether the path request was accepted, so after a failed
            // request ShootTarget is free to stop the agent.
            isRetreating = agent.SetDestination(hit.position);
        }

        FaceTargetSmooth(shootYawOffset);

        if (animator != null)
            animator.SetFloat("Speed", 1f);
    }

    void StopMovement()
    {
        // The enabled and isOnNavMesh checks keep isStopped and ResetPath from being called on an
        // agent that cannot take them.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }

        if (animator != null)
            animator.SetFloat("Speed", 0f);
    }

    void PrepareShot()
    {
        currentShotIsCritical = Random.value < criticalChance;
        currentDamage = Random.Range(minDamage, maxDamage);

        if (currentShotIsCritical)
            currentDamage *= criticalMultiplier;
    }

    /// <summary>
    /// Same roll as PrepareShot over the portal damage range: 8 to 14 by default, up to 28 on a
    /// critical.
    /// </summary>
    void PreparePortalShot()
    {
        currentShotIsCritical = Random.value < criticalChance;
        currentDamage = Random.Range(portalMinDamage, portalMaxDamage);

        if (currentShotIsCritical)
            currentDamage *= criticalMultiplier;
    }

    /// <summary>
    /// Spawns the arrow for a shot that started earlier, using the damage rolled at that time; it
    /// aims at target, which is the portal during portal attacks. Nothing spawns if the archer or
    /// the target is dead.
    /// </summary>
    public void FireArrow()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        if (target == null || TargetIsDead())
            return;

        // The sound plays even when projectilePrefab is null.
        PlayShootSound();

        if (projectilePrefab == null)
            return;

        // Without a spawn point, the arrow starts 1.2 up and 0.5 ahead.
        Vector3 spawnPos = projectileSpawnPoint != null
            ? projectileSpawnPoint.position
            : transform.position + Vector3.up * 1.2f + transform.forward * 0.5f;

        GameObject projectileGO =
            Instantiate(projectilePrefab, spawnPos, Quaternion.identity);

        RangerProjectile proj =
            projectileGO.GetComponent<RangerProjectile>();

        // A prefab without RangerProjectile gets one added, so Initialize always has a component
        // to call.
        if (proj == null)
            proj = projectileGO.AddComponent<RangerProjectile>();

        proj.Initialize(
            target,
            currentDamage,
            currentShotIsCritical,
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
    /// Clears isShooting so the archer can move and shoot again, and runs a flagged retreat at most
    /// once per shot.
    /// </summary>
    public void EndShoot()
    {
        isShooting = false;

        if (shouldRetreatAfterShot)
        {
            shouldRetreatAfterShot = false;
            RetreatFromTarget();
        }
    }

    /// <summary>
    /// Prefers the shared BattleSoundManager; only without it does the local AudioSource play, and
    /// then only on a shootSoundChance roll and no sooner than 0.05 s after any ranger's last local
    /// sound.
    /// </summary>
    void PlayShootSound()
    {
        if (BattleSoundManager.Instance != null)
        {
            BattleSoundManager.Instance.Play(
                BattleSoundType.ArrowShot,
                transform.position,
                1f
            );

            return;
        }

        if (audioSource == null)
            return;

        if (shootSound == null)
            return;

        // With 0.25, about one shot in four gets past this roll.
        if (Random.value > shootSoundChance)
            return;

        float minimumTimeBetweenArrowSounds = 0.05f;

        if (Time.time - lastGlobalShootSoundTime < minimumTimeBetweenArrowSounds)
            return;

        lastGlobalShootSoundTime = Time.time;
        audioSource.PlayOneShot(shootSound, shootSoundVolume);
    }

    void FaceMovementDirection(float yawOffset)
    {
        if (agent == null)
            return;

        Vector3 direction = agent.steeringTarget - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    void FaceTargetSmooth(float yawOffset)
    {
        if (target == null)
            return;

        Vector3 direction = target.position - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    /// <summary>
    /// Used for portal attacks, where the aim point is a collider surface point rather than a
    /// transform.
    /// </summary>
    void FacePosition(Vector3 position, float yawOffset)
    {
        Vector3 direction = position - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude < 0.01f)
            return;

        RotateTowards(direction, yawOffset);
    }

    /// <summary>
    /// Adds the yaw offset to the look rotation and eases toward it by deltaTime times
    /// rotationSpeed each frame; callers filter out directions shorter than 0.1, so LookRotation
    /// never gets a zero vector.
    /// </summary>
    void RotateTowards(Vector3 direction, float yawOffset)
    {
        Quaternion baseRotation = Quaternion.LookRotation(direction);
        Quaternion rotationFix = Quaternion.Euler(0f, yawOffset, 0f);
        Quaternion targetRotation = baseRotation * rotationFix;

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );

        // Red is the actual forward and green the aim direction without the offset.
        if (drawAimDebug)
        {
            Vector3 start = transform.position + Vector3.up * debugRayHeight;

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
