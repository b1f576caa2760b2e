/*
 * Runs a spearman unit: it picks the nearest living unit on enemyLayer, chases it with a
 * NavMeshAgent, and when it is in range starts a random swipe or extended stab on a cooldown.
 * Damage for those attacks is applied later by the public DealDamage, using currentDamage and
 * currentAttackIsCritical as rolled by PlayRandomAttack. When no unit is found, or the target is a
 * portal, it switches to portal mode: it finds the portal through the field or the tag, walks to
 * the nearest point of its collider, and damages it directly on a separate cooldown. The isSwiping
 * and isExtendedStabbing flags pick the facing offset and keep the spear pose until EndSwipe or
 * EndExtendedStab clears them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class SpearmanLocomotion : MonoBehaviour
{
    public Transform target;

    [Header("Weapon")]
    public SpearAdjuster spearAdjuster;

    [Header("Portal Target")]
    public Transform enemyPortal;
    public string enemyPortalTag = "RedPortal";
    public float portalAttackRange = 3.5f;
    public float portalAttackCooldown = 1.6f;
    public float portalMinDamage = 8f;
    public float portalMaxDamage = 14f;
    /// <summary>
    /// Starts at zero, so the first portal strike lands as soon as the unit is in range.
    /// </summary>
    float portalAttackTimer;
    /// <summary>
    /// Used both by the target search and by the DealDamage cone.
    /// </summary>
    public LayerMask enemyLayer;

    [Header("Hit VFX")]
    public GameObject normalHitEffectPrefab;
    public GameObject criticalHitEffectPrefab;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.5f;
    /// <summary>
    /// The target must drift this far from the agent's current destination before a new path is
    /// requested.
    /// </summary>
    public float destinationUpdateDistance = 1f;
    public float retargetTime = 1f;
    public float retargetRadius = 100f;

    [Header("Animation Distances")]
    public float runDistance = 8f;

    [Header("Combat")]
    public float attackRange = 3f;
    public float attackCooldown = 1.6f;

    [Header("Damage")]
    public float swipeMinDamage = 7f;
    public float swipeMaxDamage = 11f;

    public float extendedStabMinDamage = 12f;
    public float extendedStabMaxDamage = 18f;

    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Attack Cone")]
    public float attackRadius = 3.2f;
    public float attackAngle = 80f;
    public float hitEffectHeight = 1.2f;
    public float hitEffectDestroyTime = 2f;

    [Header("Animation Facing Fix")]
    public float walkYawOffset = 0f;
    public float swipeYawOffset = 0f;
    public float extendedStabYawOffset = 0f;

    public float rotationSpeed = 10f;

    NavMeshAgent agent;
    Animator animator;
    UnitHealth myHealth;

    float pathTimer;
    float attackTimer;
    float retargetTimer;

    /// <summary>
    /// These two values are rolled per attack and read by DealDamage, the hit VFX, the floating
    /// text and the sound.
    /// </summary>
    float currentDamage;
    bool currentAttackIsCritical;

    bool isSwiping;
    bool isExtendedStabbing;

    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponent<Animator>();
        myHealth = GetComponent<UnitHealth>();

        if (spearAdjuster == null)
            spearAdjuster = GetComponentInChildren<SpearAdjuster>();

        if (spearAdjuster != null)
            spearAdjuster.SetDefault();

        // Random starting timers spread path and retarget work across frames for units spawned
        // together.
        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    void Update()
    {
        // A dead unit does nothing at all here, including stopping its agent.
        if (myHealth != null && myHealth.IsDead())
            return;

        // TargetIsDead is also true when the target no longer has a UnitHealth anywhere in its
        // hierarchy.
        if (target != null && TargetIsDead())
        {
            target = null;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.ResetPath();
        }

        retargetTimer -= Time.deltaTime;

        // With no target the search runs at once; otherwise it runs every retargetTime seconds, so
        // a closer unit can take over.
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
            // Nothing alive in range, so the unit falls back to the portal.
            AttackEnemyPortal();
            return;
        }

        UnitHealth targetHealth = FindUnitHealth(target);

        // Portals are skipped by DealDamage, so a portal picked by the search is handled through
        // the direct portal attack instead.
        if (targetHealth != null && IsPortal(targetHealth.gameObject))
        {
            enemyPortal = targetHealth.transform;
            AttackEnemyPortal();
            return;
        }

        // Squared distances avoid a square root: an attackRange of 3 is compared as 9.
        float sqrDistanceToTarget = (target.position - transform.position).sqrMagnitude;
        float sqrAttackRange = attackRange * attackRange;
        float sqrRunDistance = runDistance * runDistance;

        if (sqrDistanceToTarget > sqrAttackRange)
        {
            ChaseTarget(sqrDistanceToTarget, sqrRunDistance);
        }
        else
        {
            AttackTarget();
        }
    }

    bool TargetIsDead()
    {
        if (target == null)
            return true;

        UnitHealth targetHealth = FindUnitHealth(target);

        if (targetHealth == null)
            return true;

        return targetHealth.IsDead();
    }

    void FindNewTarget()
    {
        target = null;

        // The search covers retargetRadius, and each call allocates a new result array.
        Collider[] hits = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        float bestSqrDistance = Mathf.Infinity;
        Transform bestTarget = null;

        foreach (Collider hit in hits)
        {
            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
                health = hit.GetComponentInChildren<UnitHealth>(true);

            if (health == null || health.IsDead())
                continue;

            if (health == myHealth)
                continue;

            // Distance is measured to the unit's UnitHealth transform, not to the collider that
            // was found.
            float sqrDistance = (health.transform.position - transform.position).sqrMagnitude;

            if (sqrDistance < bestSqrDistance)
            {
                bestSqrDistance = sqrDistance;
                bestTarget = health.transform;
            }
        }

        target = bestTarget;
    }

    void ChaseTarget(float sqrDistanceToTarget, float runDistanceSqr)
    {
        if (target == null)
            return;

        // Clears the stop that AttackTarget or the portal attack may have set.
        agent.isStopped = false;

        FaceMovementDirection(walkYawOffset);

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            // For example, if the target moved 0.6 from the last destination and the threshold is
            // 1, no new path is requested.
            Vector3 destinationDifference = target.position - agent.destination;

            if (destinationDifference.sqrMagnitude > destinationUpdateDistance * destinationUpdateDistance)
                agent.SetDestination(target.position);

            pathTimer = pathUpdateTime;
        }

        // Run speed beyond runDistance, walk inside it: with 8 the squared limit is 64, so a
        // target 10 away (100) gives 1.
        animator.SetFloat("Speed", sqrDistanceToTarget > runDistanceSqr ? 1f : 0.3f);

        // The default pose is restored only when no attack animation is still in progress.
        if (!isSwiping && !isExtendedStabbing && spearAdjuster != null)
            spearAdjuster.SetDefault();
    }

    void AttackTarget()
    {
        agent.isStopped = true;
        animator.SetFloat("Speed", 0f);

        if (isSwiping)
            FaceTarget(swipeYawOffset);
        else if (isExtendedStabbing)
            FaceTarget(extendedStabYawOffset);
        else
            FaceTarget(walkYawOffset);

        attackTimer -= Time.deltaTime;

        // The cooldown counts down only while the unit is in range, so time spent chasing does not
        // shorten it.
        if (attackTimer <= 0f)
        {
            // This only starts the animation and rolls damage; units are hurt when DealDamage
            // runs.
            PlayRandomAttack();
            attackTimer = attackCooldown;
        }
    }

    void AttackEnemyPortal()
    {
        UnitHealth portalHealth = FindPortalUnitHealth();
        if (portalHealth == null || portalHealth.IsDead())
        {
            StopMovementAndResetSpear();
            return;
        }

        enemyPortal = portalHealth.transform;
        // Setting target to the portal makes later Updates come back here until the retarget timer
        // expires, and a nearer living unit can then replace it.
        target = portalHealth.transform;
        // Aiming at the collider's closest point lets the unit stop at the edge of a large portal
        // rather than walk toward its centre.
        Vector3 portalPoint = GetClosestPortalPoint(portalHealth);
        float distanceToPortal = Vector3.Distance(transform.position, portalPoint);
        float sqrRunDistance = runDistance * runDistance;

        if (distanceToPortal > portalAttackRange)
        {
            ChasePortal(portalPoint, distanceToPortal * distanceToPortal, sqrRunDistance);
            return;
        }

        agent.isStopped = true;

        if (agent.enabled && agent.isOnNavMesh)
            agent.ResetPath();

        animator.SetFloat("Speed", 0f);

        if (isSwiping)
            FacePosition(portalPoint, swipeYawOffset);
        else if (isExtendedStabbing)
            FacePosition(portalPoint, extendedStabYawOffset);
        else
            FacePosition(portalPoint, walkYawOffset);

        portalAttackTimer -= Time.deltaTime;

        if (portalAttackTimer <= 0f)
        {
            // PlayRandomAttack supplies the animation and the crit roll; its rolled damage is then
            // replaced by the portal range and the crit multiplier is applied again, for example a
            // roll of 10 becomes 20 on a crit.
            PlayRandomAttack();

            currentDamage = Random.Range(portalMinDamage, portalMaxDamage);

            if (currentAttackIsCritical)
                currentDamage *= criticalMultiplier;

            // Portal damage is applied here right away, not through DealDamage.
            portalHealth.TakeDamage(currentDamage, gameObject);
            SpawnHitEffect(portalPoint);
            SpawnDamageText(portalPoint);
            PlayHitSound();

            portalAttackTimer = portalAttackCooldown;
        }
    }

    void ChasePortal(Vector3 portalPoint, float sqrDistanceToPortal, float runDistanceSqr)
    {
        agent.isStopped = false;

        FacePosition(portalPoint, walkYawOffset);

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            Vector3 destinationDifference = portalPoint - agent.destination;

            if (destinationDifference.sqrMagnitude > destinationUpdateDistance * destinationUpdateDistance)
                agent.SetDestination(portalPoint);

            pathTimer = pathUpdateTime;
        }

        animator.SetFloat("Speed", sqrDistanceToPortal > runDistanceSqr ? 1f : 0.3f);

        if (!isSwiping && !isExtendedStabbing && spearAdjuster != null)
            spearAdjuster.SetDefault();
    }

    /// <summary>
    /// The assigned portal is checked first; the scene-wide tag search runs only when that yields
    /// no UnitHealth.
    /// </summary>
    UnitHealth FindPortalUnitHealth()
    {
        UnitHealth health = FindUnitHealth(enemyPortal);

        if (health != null)
            return health;

        if (!string.IsNullOrEmpty(enemyPortalTag))
        {
            GameObject portalObj = GameObject.FindGameObjectWithTag(enemyPortalTag);
            if (portalObj != null)
            {
                enemyPortal = portalObj.transform;
                return FindUnitHealth(enemyPortal);
            }
        }

        return null;
    }

    /// <summary>
    /// Looks on the transform itself, then its parents, then its children, including inactive ones.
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
    /// Uses a collider on the portal or any child, including inactive ones, and falls back to the
    /// portal's pivot when there is none.
    /// </summary>
    Vector3 GetClosestPortalPoint(UnitHealth portal)
    {
        Collider col = portal.GetComponent<Collider>();

        if (col == null)
            col = portal.GetComponentInChildren<Collider>(true);

        if (col != null)
            return col.ClosestPoint(transform.position);

        return portal.transform.position;
    }

    bool IsPortal(GameObject obj)
    {
        // These tags are fixed here and do not depend on enemyPortalTag.
        return obj.CompareTag("BluePortal") || obj.CompareTag("RedPortal");
    }

    void PlayRandomAttack()
    {
        // Two independent rolls: one picks swipe or stab with equal odds, the other decides the
        // crit.
        float randomValue = Random.value;

        isSwiping = false;
        isExtendedStabbing = false;

        currentAttackIsCritical = Random.value < criticalChance;

        if (randomValue < 0.5f)
        {
            currentDamage = Random.Range(swipeMinDamage, swipeMaxDamage);
            isSwiping = true;

            if (spearAdjuster != null)
                spearAdjuster.SetSwipe();

            animator.SetTrigger("Swipe");
        }
        else
        {
            currentDamage = Random.Range(extendedStabMinDamage, extendedStabMaxDamage);
            isExtendedStabbing = true;

            if (spearAdjuster != null)
                spearAdjuster.SetExtendedStab();

            animator.SetTrigger("ExtendedStab");
        }

        // For example, a stab rolled at 15 becomes 30 on a crit with a multiplier of 2.
        if (currentAttackIsCritical)
            currentDamage *= criticalMultiplier;
    }

    /// <summary>
    /// Called from animation events. Hits every living enemy within the cone, using the damage
    /// rolled in PlayRandomAttack; a unit with several colliders in the cone is damaged once. The
    /// spearman itself and portals, which AttackEnemyPortal damages directly, are skipped.
    /// </summary>
    public void DealDamage()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        // Allocated on every call; it ensures each unit is damaged once even when several of its
        // colliders lie in the cone.
        HashSet<UnitHealth> damaged = new HashSet<UnitHealth>();
        Collider[] hits = Physics.OverlapSphere(transform.position, attackRadius, enemyLayer);

        foreach (Collider hit in hits)
        {
            // The direction goes to the collider's transform and is flattened, so the angle is
            // horizontal; an attackAngle of 80 allows 40 degrees each side of forward.
            Vector3 direction = hit.transform.position - transform.position;
            direction.y = 0;

            float angle = Vector3.Angle(transform.forward, direction);

            if (angle <= attackAngle * 0.5f)
            {
                UnitHealth health = hit.GetComponentInParent<UnitHealth>();

                if (health == null)
                    health = hit.GetComponentInChildren<UnitHealth>(true);

                if (health != null && health != myHealth && !IsPortal(health.gameObject) &&
                    !health.IsDead() && damaged.Add(health))
                {
                    health.TakeDamage(currentDamage, gameObject);
                    // Effects and text appear at the collider's transform, not at the unit's root.
                    SpawnHitEffect(hit.transform.position);
                    SpawnDamageText(hit.transform.position);
                    PlayHitSound();
                }
            }
        }
    }

    public void EndSwipe()
    {
        // Clearing the flag lets the chase logic restore the default pose from then on.
        isSwiping = false;

        if (spearAdjuster != null)
            spearAdjuster.SetDefault();
    }

    public void EndExtendedStab()
    {
        isExtendedStabbing = false;

        if (spearAdjuster != null)
            spearAdjuster.SetDefault();
    }

    void SpawnHitEffect(Vector3 position)
    {
        // The crit roll of the current attack chooses the prefab, in the same way it chooses the
        // text style and sound.
        GameObject prefab = currentAttackIsCritical
            ? criticalHitEffectPrefab
            : normalHitEffectPrefab;

        if (prefab == null)
            return;

        Vector3 effectPosition = position + Vector3.up * hitEffectHeight;

        GameObject effect = Instantiate(
            prefab,
            effectPosition,
            Quaternion.identity
        );

        Destroy(effect, hitEffectDestroyTime);
    }

    void SpawnDamageText(Vector3 position)
    {
        DynamicTextData textData = currentAttackIsCritical
            ? critTextData
            : normalDamageText;

        if (textData == null)
            return;

        // The damage is rounded to a whole number for display, for example 13.4 is shown as 13.
        string text = currentDamage.ToString("0");

        if (currentAttackIsCritical)
            text = "CRIT! " + text;

        DynamicTextManager.CreateText(position + Vector3.up * 2f, text, textData);
    }

    void PlayHitSound()
    {
        if (BattleSoundManager.Instance == null)
            return;

        // The sound plays at the spearman's position, not at the hit point.
        BattleSoundManager.Instance.Play(
            currentAttackIsCritical ? BattleSoundType.Critical : BattleSoundType.Hit,
            transform.position
        );
    }

    void StopMovementAndResetSpear()
    {
        // ResetPath needs an enabled agent on the NavMesh, so both are checked first.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }

        if (animator != null)
            animator.SetFloat("Speed", 0f);

        if (spearAdjuster != null)
            spearAdjuster.SetDefault();
    }

    void FaceMovementDirection(float yawOffset)
    {
        if (agent == null)
            return;

        // steeringTarget is the next corner on the path, so the unit faces along its route rather
        // than straight at the target.
        Vector3 direction = agent.steeringTarget - transform.position;
        direction.y = 0;

        // A squared length of 0.01 (0.1 units) is the minimum, which keeps LookRotation from
        // getting a zero vector.
        if (direction.sqrMagnitude > 0.01f)
            RotateTowards(direction, yawOffset);
    }

    void FaceTarget(float yawOffset)
    {
        if (target == null)
            return;

        Vector3 direction = target.position - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude > 0.01f)
            RotateTowards(direction, yawOffset);
    }

    void FacePosition(Vector3 position, float yawOffset)
    {
        Vector3 direction = position - transform.position;
        direction.y = 0;

        if (direction.sqrMagnitude > 0.01f)
            RotateTowards(direction, yawOffset);
    }

    void RotateTowards(Vector3 direction, float yawOffset)
    {
        // The yaw offset is applied after the look rotation to line up animations whose forward
        // differs from the model's; Slerp with a rotationSpeed of 10 at 60 fps turns about a sixth
        // of the remaining angle each frame.
        Quaternion targetRotation = Quaternion.LookRotation(direction);
        targetRotation *= Quaternion.Euler(0f, yawOffset, 0f);

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );
    }

    void OnDrawGizmosSelected()
    {
        // Red shows the melee cone radius and magenta the portal attack range.
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRadius);

        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, portalAttackRange);
    }
}
