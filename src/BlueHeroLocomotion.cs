/*
 * Drives a hero unit that picks the nearest living unit with a UnitHealth on enemyLayer, chases it
 * on the NavMesh and starts randomized attack animations once in range. With no unit target, it
 * walks to the enemy portal and damages it directly on a separate cooldown. Update is a per-frame
 * state machine: while an attack or root-motion clip runs, it only holds the agent and turns
 * toward the target until EndRootMotionAttack and EndAttack release it, or until maxAttackLockTime
 * runs out. Unit damage comes from the public Hit methods, which sweep an overlap sphere, filter
 * by angle and spawn effects, floating text and sounds for each unit hit. The target, enemyPortal
 * and timer fields are shared and rewritten by several of these methods.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class BlueHeroLocomotion : MonoBehaviour
{
    public Transform target;
    /// <summary>
    /// Used only by FindPortalUnitHealth as a fallback tag search; IsPortal checks its own two
    /// fixed tags regardless of this value.
    /// </summary>
    public string enemyPortalTag = "RedPortal";

    [Header("Portal Target")]
    public Transform enemyPortal;
    public float portalAttackRange = 3.5f;
    public float portalAttackCooldown = 1.8f;
    public float portalMinDamage = 20f;
    public float portalMaxDamage = 35f;
    public float portalCriticalChance = 0.18f;
    public float portalCriticalMultiplier = 2f;
    /// <summary>
    /// Starts at zero, so the first portal strike lands on the first frame in range; it is
    /// decremented only inside AttackEnemyPortal while in range.
    /// </summary>
    private float portalAttackTimer;

    [Header("Hit Sounds")]
    public AudioSource audioSource;
    public AudioClip hit45Sound;
    public AudioClip hit120Sound;
    public AudioClip hit180Sound;
    public AudioClip hit360Sound;
    public AudioClip hitNormalSound;
    public float hitSoundVolume = 0.8f;
    /// <summary>
    /// Shared by target search and damage sweeps; any living UnitHealth on these layers other than
    /// the hero's own counts as an enemy, with no further team check.
    /// </summary>
    public LayerMask enemyLayer;

    [Header("Hit Type VFX")]
    public GameObject hit45VFX;
    public GameObject hit120VFX;
    public GameObject hit180VFX;
    public GameObject hit360VFX;
    public GameObject hitNormalVFX;
    public Transform attackVFXSpawnPoint;

    [Header("Hit VFX")]
    public GameObject normalHitEffectPrefab;
    public GameObject criticalHitEffectPrefab;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    [Header("Movement")]
    public float attackRange = 3f;
    public float runDistance = 8f;
    public float pathUpdateTime = 0.5f;
    public float retargetRadius = 100f;
    public float retargetTime = 1f;
    public float rotationSpeed = 10f;
    public float attackCooldown = 1.8f;

    [Header("Damage")]
    public float minDamage = 10f;
    public float maxDamage = 18f;
    public float comboMinDamage = 16f;
    public float comboMaxDamage = 28f;
    public float criticalChance = 0.18f;
    public float criticalMultiplier = 2f;

    [Header("Hit Zones")]
    public float normalRadius = 3f;
    public float comboRadius = 4f;
    public float normalAttackAngle = 90f;
    public float attackVFXDestroyTime = 3f;

    [Header("Animation")]
    public float animatorSpeedSmoothTime = 0.12f;

    [Header("Safety")]
    public float maxAttackLockTime = 5f;
    public float hitEffectHeight = 1.2f;
    public float hitEffectDestroyTime = 2f;

    private NavMeshAgent agent;
    private Animator animator;
    private UnitHealth myHealth;

    private float pathTimer;
    private float retargetTimer;
    private float attackTimer;
    /// <summary>
    /// Seconds spent in the current attack lock, compared against maxAttackLockTime.
    /// </summary>
    private float attackLockTimer;

    private bool isAttacking;
    /// <summary>
    /// True between StartRootMotionAttack and EndRootMotionAttack, while the animator rather than
    /// the agent moves the transform.
    /// </summary>
    private bool rootMotionActive;

    // Units already damaged by the current hit, so several colliders of one enemy count once.
    private readonly HashSet<UnitHealth> damagedThisHit = new HashSet<UnitHealth>();

    private void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponent<Animator>();
        myHealth = GetComponent<UnitHealth>();

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        // A hero spawned off the mesh is warped to the nearest NavMesh point within 5 units; if
        // none is found, the agent stays off-mesh and every movement method skips it.
        if (agent != null && !agent.isOnNavMesh)
        {
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                agent.Warp(hit.position);
            }
        }

        // Random starting phases spread repathing and retargeting of heroes spawned together over
        // different frames.
        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    private void Update()
    {
        if (myHealth != null && myHealth.IsDead())
        {
            return;
        }

        // Returning here freezes attackTimer and retargetTimer too, so the cooldown only counts
        // down after the lock ends; with attackCooldown 1.8 the next attack comes 1.8 s after
        // EndAttack, not after the swing started.
        if (isAttacking || rootMotionActive)
        {
            HandleAttackLock();
            return;
        }

        attackTimer -= Time.deltaTime;
        retargetTimer -= Time.deltaTime;

        if (target != null && TargetIsDead())
        {
            target = null;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
        }

        // With no target, the search runs at once; otherwise it reruns every retargetTime seconds,
        // so a closer unit can replace the current one.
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

        // A portal picked as the nearest target goes through the portal path, which uses the
        // collider's closest point and portalAttackRange instead of the pivot and attackRange.
        if (targetHealth != null && IsPortal(targetHealth.gameObject))
        {
            enemyPortal = targetHealth.transform;
            AttackEnemyPortal();
            return;
        }

        // Measured to the target's pivot, so very large units may be engaged from farther than
        // their surface.
        float distance = Vector3.Distance(transform.position, target.position);

        if (distance > attackRange)
        {
            ChaseTarget(distance);
        }
        else
        {
            StopMovement();
            FaceTarget();

            if (attackTimer <= 0f)
            {
                PlayRandomAttack();
            }
        }
    }

    /// <summary>
    /// Portal damage is applied here directly rather than by the Hit methods; PlayRandomAttack is
    /// called only for the animation, and because it sets isAttacking the following frames go into
    /// the attack lock until EndAttack.
    /// </summary>
    private void AttackEnemyPortal()
    {
        UnitHealth portalHealth = FindPortalUnitHealth();

        if (portalHealth == null || portalHealth.IsDead())
        {
            StopMovement();
            return;
        }

        // Setting target to the portal makes the next Update route straight back here through the
        // portal check, and lets FaceTarget and HandleAttackLock aim at the portal.
        enemyPortal = portalHealth.transform;
        target = portalHealth.transform;

        // Measuring to the closest point on the collider lets a wide portal be attacked from its
        // edge rather than its center.
        Vector3 closestPoint = GetClosestPortalPoint(portalHealth);
        float distance = Vector3.Distance(transform.position, closestPoint);

        if (distance > portalAttackRange)
        {
            ChasePortal(closestPoint, distance);
        }
        else
        {
            StopMovement();
            FacePosition(closestPoint);

            // Frozen during the attack lock as well, since Update returns early then.
            portalAttackTimer -= Time.deltaTime;

            if (portalAttackTimer <= 0f)
            {
                // Example: Random.Range(20, 35) gives, say, 30; a critical roll under 0.18 doubles
                // it to 60.
                bool isCritical = Random.value < portalCriticalChance;
                float damage = Random.Range(portalMinDamage, portalMaxDamage);

                if (isCritical)
                {
                    damage *= portalCriticalMultiplier;
                }

                portalHealth.TakeDamage(damage, gameObject);

                SpawnHitEffect(closestPoint, isCritical);
                SpawnDamageText(closestPoint, damage, isCritical);
                PlayHitSound(isCritical);

                PlayRandomAttack();

                portalAttackTimer = portalAttackCooldown;
                attackTimer = attackCooldown;
            }
        }
    }

    private void ChasePortal(Vector3 portalPoint, float distance)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = false;
        FacePosition(portalPoint);

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            agent.SetDestination(portalPoint);
            pathTimer = pathUpdateTime;
        }

        // Animator Speed 1 beyond runDistance (8) and 0.5 closer, so the blend switches between
        // run and walk.
        SetAnimatorSpeed(distance > runDistance ? 1f : 0.5f);
    }

    /// <summary>
    /// A target without any UnitHealth in itself, its parents or children is treated as dead, so it
    /// gets dropped.
    /// </summary>
    private bool TargetIsDead()
    {
        if (target == null)
        {
            return true;
        }

        UnitHealth health = FindUnitHealth(target);

        if (health == null)
        {
            return true;
        }

        return health.IsDead();
    }

    private void FindNewTarget()
    {
        target = null;

        Collider[] hits = Physics.OverlapSphere(
            transform.position,
            retargetRadius,
            enemyLayer
        );

        float closestSqrDistance = Mathf.Infinity;
        Transform closestTarget = null;

        foreach (Collider hit in hits)
        {
            // Looked up in parents first, then children, so colliders on child parts or on the
            // root both resolve to their unit.
            UnitHealth targetHealth = hit.GetComponentInParent<UnitHealth>();

            if (targetHealth == null)
            {
                targetHealth = hit.GetComponentInChildren<UnitHealth>(true);
            }

            if (targetHealth == null)
            {
                continue;
            }

            if (targetHealth.IsDead())
            {
                continue;
            }

            if (targetHealth == myHealth)
            {
                continue;
            }

            // Squared distance avoids a square root; on a tie the earlier collider stays chosen.
            float sqrDistance = (targetHealth.transform.position - transform.position).sqrMagnitude;

            if (sqrDistance < closestSqrDistance)
            {
                closestSqrDistance = sqrDistance;
                closestTarget = targetHealth.transform;
            }
        }

        // Null when nothing valid is in range, which sends Update to the portal path.
        target = closestTarget;
    }

    private void ChaseTarget(float distance)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = false;
        // Faces the agent's next path corner rather than the target, so the hero turns along the
        // path around obstacles.
        FaceMovementDirection();

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            agent.SetDestination(target.position);
            pathTimer = pathUpdateTime;
        }

        SetAnimatorSpeed(distance > runDistance ? 1f : 0.5f);
    }

    /// <summary>
    /// Starts the lock and cooldown, then picks a trigger from cumulative thresholds: four basic
    /// moves at 16% each, DoubleCapokick 12%, then 8%, 8% and 4% for the next three, and 1% each
    /// for Combo1 to Combo4. Example: Random.value 0.70 falls between 0.64 and 0.76 and fires
    /// DoubleCapokick.
    /// </summary>
    private void PlayRandomAttack()
    {
        isAttacking = true;
        attackLockTimer = 0f;
        attackTimer = attackCooldown;

        if (animator != null)
        {
            animator.SetFloat("Blend", Random.Range(0f, 1f));
        }

        float randomAttack = Random.value;

        if (randomAttack < 0.16f)
        {
            animator.SetTrigger("CapoKick");
        }
        else if (randomAttack < 0.32f)
        {
            animator.SetTrigger("longslash");
        }
        else if (randomAttack < 0.48f)
        {
            animator.SetTrigger("NormallKick");
        }
        else if (randomAttack < 0.64f)
        {
            animator.SetTrigger("JumpSlash");
        }
        else if (randomAttack < 0.76f)
        {
            animator.SetTrigger("DoubleCapokick");
        }
        else if (randomAttack < 0.84f)
        {
            animator.SetTrigger("JumpSlashCombo");
        }
        else if (randomAttack < 0.92f)
        {
            animator.SetTrigger("StabtoSlashCombo");
        }
        else if (randomAttack < 0.96f)
        {
            animator.SetTrigger("DoubleSwordCombo");
        }
        else if (randomAttack < 0.97f)
        {
            animator.SetTrigger("Combo1");
        }
        else if (randomAttack < 0.98f)
        {
            animator.SetTrigger("Combo2");
        }
        else if (randomAttack < 0.99f)
        {
            animator.SetTrigger("Combo3");
        }
        else
        {
            animator.SetTrigger("Combo4");
        }
    }

    /// <summary>
    /// Runs every frame of the lock, pinning the agent and turning toward the target or the portal;
    /// after maxAttackLockTime (5 s) it forces both end methods, in case the clip's end events
    /// never arrive.
    /// </summary>
    private void HandleAttackLock()
    {
        attackLockTimer += Time.deltaTime;

        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }

        if (target != null)
        {
            FaceTarget();
        }
        else
        {
            FacePortal();
        }

        if (attackLockTimer >= maxAttackLockTime)
        {
            EndRootMotionAttack();
            EndAttack();
        }
    }

    /// <summary>
    /// Hands movement to the animator: the agent stops writing position and rotation, so it does
    /// not fight the root motion.
    /// </summary>
    public void StartRootMotionAttack()
    {
        rootMotionActive = true;

        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
            agent.updatePosition = false;
            agent.updateRotation = false;
        }

        if (animator != null)
        {
            animator.applyRootMotion = true;
        }

        if (target != null)
        {
            FaceTarget();
        }
        else
        {
            FacePortal();
        }
    }

    public void EndRootMotionAttack()
    {
        if (animator != null)
        {
            animator.applyRootMotion = false;
        }

        if (agent != null && agent.enabled)
        {
            // Root motion may have carried the hero away from the agent's stored position; warping
            // first resyncs the agent to the nearest mesh point before updatePosition is turned
            // back on, which would otherwise pull the transform back to a stale position.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                agent.Warp(hit.position);
            }

            agent.updatePosition = true;
            agent.updateRotation = true;
            // Stays stopped until ChaseTarget or ChasePortal sets isStopped false on a later
            // frame.
            agent.isStopped = true;
        }

        rootMotionActive = false;
    }

    /// <summary>
    /// Animation event that releases the attack lock; also ends root motion in case
    /// EndRootMotionAttack was not called.
    /// </summary>
    public void EndAttack()
    {
        isAttacking = false;

        if (rootMotionActive)
        {
            EndRootMotionAttack();
        }

        // Reset here so a forced end from HandleAttackLock does not carry time into the next lock.
        attackLockTimer = 0f;

        SetAnimatorSpeed(0f);
    }

    /// <summary>
    /// Narrow 45° cone at normalRadius with normal damage; Hit120 and Hit180 use comboRadius and
    /// combo damage, Hit360 hits all around, and HitNormal uses normalAttackAngle.
    /// </summary>
    public void Hit45()
    {
        PlayAttackTypeVFX(hit45VFX);
        PlayHitTypeSound(hit45Sound);
        DealConeDamage(45f, normalRadius, false);
    }

    public void Hit120()
    {
        PlayAttackTypeVFX(hit120VFX);
        PlayHitTypeSound(hit120Sound);
        DealConeDamage(120f, comboRadius, true);
    }

    public void Hit180()
    {
        PlayAttackTypeVFX(hit180VFX);
        PlayHitTypeSound(hit180Sound);
        DealConeDamage(180f, comboRadius, true);
    }

    public void Hit360()
    {
        PlayAttackTypeVFX(hit360VFX);
        PlayHitTypeSound(hit360Sound);
        DealCircleDamage(comboRadius, true);
    }

    public void HitNormal()
    {
        PlayAttackTypeVFX(hitNormalVFX);
        PlayHitTypeSound(hitNormalSound);
        DealConeDamage(normalAttackAngle, normalRadius, false);
    }

    /// <summary>
    /// The angle is the full cone width, compared by its half: with 120, enemies up to 60° off the
    /// flattened forward are hit. The test uses each collider's pivot, so a collider whose pivot
    /// lies outside the cone is skipped.
    /// </summary>
    private void DealConeDamage(float angle, float radius, bool comboDamage)
    {
        // Cleared per swing, so each unit can take damage once per Hit call but again on the next
        // one.
        damagedThisHit.Clear();

        Collider[] hits = Physics.OverlapSphere(
            transform.position,
            radius,
            enemyLayer
        );

        foreach (Collider hit in hits)
        {
            Vector3 direction = hit.transform.position - transform.position;
            direction.y = 0f;

            // A collider pivot within 0.1 units of the hero has no usable direction and is
            // skipped.
            if (direction.sqrMagnitude < 0.01f)
            {
                continue;
            }

            float enemyAngle = Vector3.Angle(transform.forward, direction);

            if (enemyAngle > angle * 0.5f)
            {
                continue;
            }

            DamageEnemy(hit, comboDamage);
        }
    }

    /// <summary>
    /// Same sweep as the cone version without the angle test.
    /// </summary>
    private void DealCircleDamage(float radius, bool comboDamage)
    {
        damagedThisHit.Clear();

        Collider[] hits = Physics.OverlapSphere(
            transform.position,
            radius,
            enemyLayer
        );

        foreach (Collider hit in hits)
        {
            DamageEnemy(hit, comboDamage);
        }
    }

    private void DamageEnemy(Collider hit, bool comboDamage)
    {
        UnitHealth enemyHealth = hit.GetComponentInParent<UnitHealth>();

        if (enemyHealth == null)
        {
            enemyHealth = hit.GetComponentInChildren<UnitHealth>(true);
        }

        if (enemyHealth == null)
        {
            return;
        }

        // The hero itself, and a portal, which AttackEnemyPortal damages directly, are skipped.
        if (enemyHealth.IsDead() || enemyHealth == myHealth || IsPortal(enemyHealth.gameObject) ||
            !damagedThisHit.Add(enemyHealth))
        {
            return;
        }

        bool isCritical = Random.value < criticalChance;

        // Example: combo damage of 16 to 28, doubled on a critical roll, reaches up to 56 per
        // unit.
        float damage = comboDamage
            ? Random.Range(comboMinDamage, comboMaxDamage)
            : Random.Range(minDamage, maxDamage);

        if (isCritical)
        {
            damage *= criticalMultiplier;
        }

        enemyHealth.TakeDamage(damage, gameObject);

        // Effects use the hit collider's position, not the unit root's.
        SpawnHitEffect(hit.transform.position, isCritical);
        SpawnDamageText(hit.transform.position, damage, isCritical);
        PlayHitSound(isCritical);
    }

    private void PlayAttackTypeVFX(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }

        // Without a spawn point, effects appear 1 unit above the hero's pivot.
        Vector3 spawnPosition = attackVFXSpawnPoint != null
            ? attackVFXSpawnPoint.position
            : transform.position + Vector3.up;

        // Spawned with the hero's rotation so directional swing effects line up with the attack.
        GameObject vfx = Instantiate(
            prefab,
            spawnPosition,
            transform.rotation
        );

        Destroy(vfx, attackVFXDestroyTime);
    }

    private void PlayHitTypeSound(AudioClip clip)
    {
        if (clip == null)
        {
            return;
        }

        // PlayClipAtPoint is the fallback when no AudioSource exists; it plays from a temporary
        // source at the hero's position.
        if (audioSource != null)
        {
            audioSource.PlayOneShot(clip, hitSoundVolume);
        }
        else
        {
            AudioSource.PlayClipAtPoint(
                clip,
                transform.position,
                hitSoundVolume
            );
        }
    }

    private void SpawnHitEffect(Vector3 position, bool isCritical)
    {
        GameObject prefab = isCritical
            ? criticalHitEffectPrefab
            : normalHitEffectPrefab;

        if (prefab == null)
        {
            return;
        }

        // Raised by hitEffectHeight so the effect appears near body height instead of at the feet.
        Vector3 spawnPosition = position + Vector3.up * hitEffectHeight;

        GameObject effect = Instantiate(
            prefab,
            spawnPosition,
            Quaternion.identity
        );

        Destroy(effect, hitEffectDestroyTime);
    }

    private void SpawnDamageText(Vector3 position, float damage, bool isCritical)
    {
        DynamicTextData textData = isCritical
            ? critTextData
            : normalDamageText;

        if (textData == null)
        {
            return;
        }

        // The "0" format rounds to a whole number: 27.6 shows as "28", and a crit of 55.2 as
        // "CRIT! 55".
        string text = damage.ToString("0");

        if (isCritical)
        {
            text = "CRIT! " + text;
        }

        DynamicTextManager.CreateText(
            position + Vector3.up * 2f,
            text,
            textData
        );
    }

    /// <summary>
    /// Skipped silently when no BattleSoundManager instance exists in the scene.
    /// </summary>
    private void PlayHitSound(bool isCritical)
    {
        if (BattleSoundManager.Instance == null)
        {
            return;
        }

        BattleSoundManager.Instance.Play(
            isCritical
                ? BattleSoundType.Critical
                : BattleSoundType.Hit,
            transform.position,
            1f
        );
    }

    /// <summary>
    /// Tries the cached enemyPortal first, then the tag search, caching the found object in
    /// enemyPortal; the search returns one object, so with several tagged portals only that one is
    /// used.
    /// </summary>
    private UnitHealth FindPortalUnitHealth()
    {
        UnitHealth targetHealth = FindUnitHealth(enemyPortal);

        if (targetHealth != null)
        {
            return targetHealth;
        }

        if (!string.IsNullOrEmpty(enemyPortalTag))
        {
            GameObject portalObject = GameObject.FindGameObjectWithTag(enemyPortalTag);

            if (portalObject != null)
            {
                enemyPortal = portalObject.transform;
                return FindUnitHealth(enemyPortal);
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the object itself, then its parent chain, then children including inactive ones,
    /// returning null for a null transform.
    /// </summary>
    private UnitHealth FindUnitHealth(Transform objectTransform)
    {
        if (objectTransform == null)
        {
            return null;
        }

        UnitHealth health = objectTransform.GetComponent<UnitHealth>();

        if (health != null)
        {
            return health;
        }

        health = objectTransform.GetComponentInParent<UnitHealth>();

        if (health != null)
        {
            return health;
        }

        return objectTransform.GetComponentInChildren<UnitHealth>(true);
    }

    /// <summary>
    /// Falls back to a child collider, then to the portal's pivot when it has no collider at all.
    /// </summary>
    private Vector3 GetClosestPortalPoint(UnitHealth portal)
    {
        Collider portalCollider = portal.GetComponent<Collider>();

        if (portalCollider == null)
        {
            portalCollider = portal.GetComponentInChildren<Collider>(true);
        }

        if (portalCollider != null)
        {
            return portalCollider.ClosestPoint(transform.position);
        }

        return portal.transform.position;
    }

    /// <summary>
    /// Both teams' portal tags count, so either portal is kept out of sweep damage and routed to
    /// portal logic.
    /// </summary>
    private bool IsPortal(GameObject obj)
    {
        return obj.CompareTag("BluePortal") || obj.CompareTag("RedPortal");
    }

    private void StopMovement()
    {
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }

        SetAnimatorSpeed(0f);
    }

    private void SetAnimatorSpeed(float value)
    {
        if (animator == null)
        {
            return;
        }

        // Damped toward the value over animatorSpeedSmoothTime, so stopping eases the blend down
        // instead of snapping.
        animator.SetFloat(
            "Speed",
            value,
            animatorSpeedSmoothTime,
            Time.deltaTime
        );
    }

    private void FaceMovementDirection()
    {
        if (agent == null)
        {
            return;
        }

        Vector3 direction = agent.steeringTarget - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    private void FaceTarget()
    {
        if (target == null)
        {
            return;
        }

        UnitHealth targetHealth = FindUnitHealth(target);

        // Portals are faced by their closest collider point, matching the point AttackEnemyPortal
        // measures to.
        if (targetHealth != null && IsPortal(targetHealth.gameObject))
        {
            FacePosition(GetClosestPortalPoint(targetHealth));
            return;
        }

        Vector3 direction = target.position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    private void FacePortal()
    {
        UnitHealth portal = FindPortalUnitHealth();

        if (portal == null)
        {
            return;
        }

        FacePosition(GetClosestPortalPoint(portal));
    }

    private void FacePosition(Vector3 position)
    {
        Vector3 direction = position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    /// <summary>
    /// The Slerp fraction is deltaTime times rotationSpeed, an easing that covers a share of the
    /// remaining angle each frame: at 60 fps and speed 10 about 17%.
    /// </summary>
    private void RotateTowards(Vector3 direction)
    {
        Quaternion targetRotation = Quaternion.LookRotation(direction);

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );
    }

    /// <summary>
    /// Shows normalRadius in red, comboRadius in cyan and portalAttackRange in yellow around the
    /// selected hero.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, normalRadius);

        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, comboRadius);

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, portalAttackRange);
    }
}
