/*
 * Runs a melee unit on a NavMeshAgent. Each frame it drops a dead target and periodically picks
 * the nearest living UnitHealth on enemyLayer. It then chases that target or stands and attacks
 * it; when the target is portal-tagged, or when there is none, it walks to and strikes a portal.
 * The target is held in BlueGolem and the portal in enemyPortal, and both are rewritten at
 * runtime. Attack methods first roll currentDamage and currentAttackIsCritical, which the hit
 * effect, floating text and sound then read. Portal strikes apply damage at once, while melee
 * damage lands only when DealDamage runs, using the last roll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class RedBasicLocomotion : MonoBehaviour
{
    [Header("Portal Target")]
    public Transform enemyPortal;
    public string enemyPortalTag = "BluePortal";
    public float portalAttackRange = 3f;
    public float portalAttackCooldown = 1.5f;
    public float portalMinDamage = 8f;
    public float portalMaxDamage = 14f;

    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.5f;
    public float destinationUpdateDistance = 1f;
    public float retargetTime = 1f;
    public float retargetRadius = 100f;

    [Header("Animation Distances")]
    public float runDistance = 8f;

    [Header("Combat")]
    public float attackRange = 2f;
    public float attackCooldown = 1.5f;

    [Header("Damage")]
    public float attack1MinDamage = 8f;
    public float attack1MaxDamage = 12f;

    public float attack2MinDamage = 12f;
    public float attack2MaxDamage = 18f;

    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Attack Cone")]
    public float attackRadius = 2.5f;
    public float attackAngle = 90f;
    public LayerMask enemyLayer;
    /// <summary>
    /// Current target of any kind, chosen by FindNewTarget and cleared in Update when its
    /// UnitHealth is missing or dead.
    /// </summary>
    public Transform BlueGolem;

    [Header("Hit VFX")]
    public GameObject normalHitEffectPrefab;
    public GameObject criticalHitEffectPrefab;
    public float hitEffectHeight = 1.2f;
    public float hitEffectDestroyTime = 2f;

    [Header("Hit Audio")]
    public AudioSource audioSource;
    public AudioClip normalHitSound;
    public AudioClip criticalHitSound;
    public float hitSoundVolume = 0.7f;

    /// <summary>
    /// Shared by every instance of this class, so the 0.05 s gap in PlayHitSound limits hit sounds
    /// across all such units together.
    /// </summary>
    private static float lastGlobalSoundTime;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    private NavMeshAgent agent;
    private Animator animator;
    private UnitHealth myHealth;

    private float pathTimer;
    private float attackTimer;
    private float retargetTimer;
    private float portalAttackTimer;
    /// <summary>
    /// Damage and crit flag from the latest roll; DealDamage and the effect, text and sound helpers
    /// read these rather than rolling again.
    /// </summary>
    private float currentDamage;

    private bool currentAttackIsCritical;

    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponent<Animator>();
        myHealth = GetComponent<UnitHealth>();

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        // Random starting offsets spread path and retarget work over frames, so units spawned
        // together do not all repath or search on the same frame.
        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    void Update()
    {
        if (myHealth != null &&
            myHealth.IsDead())
        {
            return;
        }

        // A target whose UnitHealth is gone or dead is dropped and the agent's path cleared, so
        // the unit stops walking toward it before the search below.
        if (BlueGolem != null &&
            TargetIsDead())
        {
            BlueGolem = null;

            if (
                agent != null &&
                agent.enabled
            )
            {
                agent.ResetPath();
            }
        }

        retargetTimer -= Time.deltaTime;

        // With no target the search runs every frame, regardless of retargetTimer; with a target
        // it reruns only when the timer expires, and may switch to a nearer unit.
        if (BlueGolem == null)
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }
        else if (
            retargetTimer <= 0f
        )
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }

        if (BlueGolem != null)
        {
            UnitHealth golemHealth =
                FindUnitHealth(BlueGolem);

            // A target on a portal-tagged object is handled as a portal strike, measured to its
            // collider surface instead of its pivot.
            if (
                golemHealth != null &&
                IsPortal(
                    golemHealth.gameObject
                )
            )
            {
                enemyPortal =
                    golemHealth.transform;

                AttackEnemyPortal();
                return;
            }

            float sqrDistanceToTarget =
                (
                    BlueGolem.position -
                    transform.position
                ).sqrMagnitude;

            // Squared distances avoid a square root: with attackRange 2 the unit attacks within a
            // squared distance of 4.
            if (
                sqrDistanceToTarget >
                attackRange * attackRange
            )
            {
                ChaseTarget(
                    sqrDistanceToTarget,
                    runDistance * runDistance
                );
            }
            else
            {
                AttackTarget();
            }
        }
        else
        {
            // With no living target within retargetRadius, the unit falls back to the portal found
            // by field or tag.
            AttackEnemyPortal();
        }
    }

    /// <summary>
    /// A transform without a findable UnitHealth also counts as dead, so such a target is dropped
    /// on the same frame.
    /// </summary>
    bool TargetIsDead()
    {
        if (BlueGolem == null)
        {
            return true;
        }

        UnitHealth targetHealth =
            FindUnitHealth(BlueGolem);

        if (targetHealth == null)
        {
            return true;
        }

        return targetHealth.IsDead();
    }

    void FindNewTarget()
    {
        // Cleared first so that an empty search leaves no target and Update falls back to the
        // portal.
        BlueGolem = null;

        Collider[] hits =
            Physics.OverlapSphere(
                transform.position,
                retargetRadius,
                enemyLayer
            );

        float closestSqrDistance =
            Mathf.Infinity;

        Transform closestTarget = null;

        foreach (
            Collider hit in hits
        )
        {
            // The collider may sit on a child or a parent of the unit, so UnitHealth is looked up
            // upward first, then downward including inactive children.
            UnitHealth targetHealth =
                hit.GetComponentInParent<UnitHealth>();

            if (
                targetHealth == null
            )
            {
                targetHealth =
                    hit.GetComponentInChildren<UnitHealth>(
                        true
                    );
            }

            if (
                targetHealth == null ||
                targetHealth.IsDead()
            )
            {
                continue;
            }

            // Skips this unit's own UnitHealth in case its colliders fall inside the search
            // sphere.
            if (
                targetHealth ==
                myHealth
            )
            {
                continue;
            }

            // Distance is taken to the UnitHealth object's position, not the collider; with strict
            // less-than, the first of two equally near units is kept.
            float sqrDistance =
                (
                    targetHealth.transform.position -
                    transform.position
                ).sqrMagnitude;

            if (
                sqrDistance <
                closestSqrDistance
            )
            {
                closestSqrDistance =
                    sqrDistance;

                closestTarget =
                    targetHealth.transform;
            }
        }

        BlueGolem = closestTarget;
    }

    void ChaseTarget(
        float sqrDistanceToTarget,
        float runDistanceSqr
    )
    {
        if (BlueGolem == null)
        {
            return;
        }

        agent.isStopped = false;

        pathTimer -= Time.deltaTime;

        // Repaths at most every pathUpdateTime seconds, and only when the target has drifted more
        // than destinationUpdateDistance from the current destination; with 1, a 0.8 m move keeps
        // the old path.
        if (pathTimer <= 0f)
        {
            float targetMovedSqr =
                (
                    BlueGolem.position -
                    agent.destination
                ).sqrMagnitude;

            if (
                targetMovedSqr >
                destinationUpdateDistance *
                destinationUpdateDistance
            )
            {
                agent.SetDestination(
                    BlueGolem.position
                );
            }

            pathTimer =
                pathUpdateTime;
        }

        // Animation speed is 1 beyond runDistance and 0.3 inside it: with runDistance 8, a target
        // 5 m away (25 < 64) gives the slower 0.3.
        animator.SetFloat(
            "Speed",
            sqrDistanceToTarget >
            runDistanceSqr
                ? 1f
                : 0.3f
        );
    }

    void AttackTarget()
    {
        agent.isStopped = true;

        animator.SetFloat(
            "Speed",
            0f
        );

        FaceTarget();

        // attackTimer starts at zero, so the first swing happens on the first frame in range, then
        // one every attackCooldown seconds.
        attackTimer -=
            Time.deltaTime;

        if (attackTimer <= 0f)
        {
            PlayRandomAttack();
            attackTimer =
                attackCooldown;
        }
    }

    void AttackEnemyPortal()
    {
        UnitHealth portalHealth =
            FindPortalUnitHealth();

        if (
            portalHealth == null ||
            portalHealth.IsDead()
        )
        {
            return;
        }

        // Range is measured to the nearest point on the portal's collider, so a large portal is
        // reached at its surface rather than its center.
        Vector3 portalPoint =
            GetClosestPortalPoint(
                portalHealth
            );

        float distanceToPortal =
            Vector3.Distance(
                transform.position,
                portalPoint
            );

        if (
            distanceToPortal >
            portalAttackRange
        )
        {
            // Unlike ChaseTarget, the destination is set every frame while out of range, with no
            // path throttle.
            agent.isStopped = false;

            agent.SetDestination(
                portalPoint
            );

            animator.SetFloat(
                "Speed",
                1f
            );

            return;
        }

        agent.isStopped = true;

        // Clears the path once in range; guarded because ResetPath errors on an agent that is
        // disabled or off the NavMesh.
        if (
            agent.enabled &&
            agent.isOnNavMesh
        )
        {
            agent.ResetPath();
        }

        animator.SetFloat(
            "Speed",
            0f
        );

        FacePosition(
            portalPoint
        );

        portalAttackTimer -=
            Time.deltaTime;

        // Unlike melee, the roll and the damage happen in the same frame, and TakeDamage is called
        // without an attacker object.
        if (portalAttackTimer <= 0f)
        {
            PreparePortalAttack();

            portalHealth.TakeDamage(
                currentDamage
            );

            SpawnHitEffect(
                portalPoint
            );

            SpawnDamageText(
                portalPoint
            );

            PlayHitSound();

            portalAttackTimer =
                portalAttackCooldown;
        }
    }

    /// <summary>
    /// A critical portal hit draws from the portal range and multiplies it (8 to 14, times 2, gives
    /// 16 to 28); non-critical hits draw from the attack1 or attack2 ranges at even odds.
    /// </summary>
    void PreparePortalAttack()
    {
        currentAttackIsCritical =
            Random.value <
            criticalChance;

        if (currentAttackIsCritical)
        {
            float baseDamage =
                Random.Range(
                    portalMinDamage,
                    portalMaxDamage
                );

            currentDamage =
                baseDamage *
                criticalMultiplier;

            animator.SetTrigger(
                "Critical"
            );
        }
        else
        {
            if (
                Random.value <
                0.5f
            )
            {
                currentDamage =
                    Random.Range(
                        attack1MinDamage,
                        attack1MaxDamage
                    );

                animator.SetTrigger(
                    "Attack1"
                );
            }
            else
            {
                currentDamage =
                    Random.Range(
                        attack2MinDamage,
                        attack2MaxDamage
                    );

                animator.SetTrigger(
                    "Attack2"
                );
            }
        }
    }

    Vector3 GetClosestPortalPoint(
        UnitHealth portal
    )
    {
        // Looks for a collider on the UnitHealth object itself, then among its children including
        // inactive ones; if none is found, the pivot position is used.
        Collider portalCollider =
            portal
                .GetComponent<Collider>();

        if (
            portalCollider == null
        )
        {
            portalCollider =
                portal
                    .GetComponentInChildren<
                        Collider
                    >(
                        true
                    );
        }

        if (
            portalCollider != null
        )
        {
            return portalCollider
                .ClosestPoint(
                    transform.position
                );
        }

        return
            portal.transform.position;
    }

    UnitHealth FindPortalUnitHealth()
    {
        // An assigned or cached enemyPortal is used first; otherwise the first object with
        // enemyPortalTag is found and cached in enemyPortal for later frames.
        UnitHealth portalHealth =
            FindUnitHealth(
                enemyPortal
            );

        if (
            portalHealth != null
        )
        {
            return portalHealth;
        }

        // A null or empty tag skips the scene lookup and returns null, which makes
        // AttackEnemyPortal do nothing.
        if (
            !string.IsNullOrEmpty(
                enemyPortalTag
            )
        )
        {
            GameObject portalObject =
                GameObject.FindGameObjectWithTag(
                    enemyPortalTag
                );

            if (
                portalObject != null
            )
            {
                enemyPortal =
                    portalObject.transform;

                return FindUnitHealth(
                    enemyPortal
                );
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the transform, then its parents, then its children including inactive ones, and
    /// returns the first UnitHealth found; a null transform gives null.
    /// </summary>
    UnitHealth FindUnitHealth(
        Transform target
    )
    {
        if (
            target == null
        )
        {
            return null;
        }

        UnitHealth health =
            target.GetComponent<
                UnitHealth
            >();

        if (
            health != null
        )
        {
            return health;
        }

        health =
            target.GetComponentInParent<
                UnitHealth
            >();

        if (
            health != null
        )
        {
            return health;
        }

        return
            target
                .GetComponentInChildren<
                    UnitHealth
                >(
                    true
                );
    }

    bool IsPortal(
        GameObject obj
    )
    {
        // Compares against the two fixed tags, independent of enemyPortalTag.
        return
            obj.CompareTag(
                "BluePortal"
            ) ||
            obj.CompareTag(
                "RedPortal"
            );
    }

    /// <summary>
    /// Chances are 12% critical (attack1 range doubled, 16 to 24 with the defaults); otherwise 60%
    /// Attack1 at 8 to 12 and 40% Attack2 at 12 to 18, about 53% and 35% overall. Only damage and
    /// animation are chosen here; no target is hit.
    /// </summary>
    void PlayRandomAttack()
    {
        currentAttackIsCritical =
            Random.value <
            criticalChance;

        if (currentAttackIsCritical)
        {
            float baseDamage =
                Random.Range(
                    attack1MinDamage,
                    attack1MaxDamage
                );

            currentDamage =
                baseDamage *
                criticalMultiplier;

            animator.SetTrigger(
                "Critical"
            );
        }
        else
        {
            if (
                Random.value <
                0.6f
            )
            {
                currentDamage =
                    Random.Range(
                        attack1MinDamage,
                        attack1MaxDamage
                    );

                animator.SetTrigger(
                    "Attack1"
                );
            }
            else
            {
                currentDamage =
                    Random.Range(
                        attack2MinDamage,
                        attack2MaxDamage
                    );

                animator.SetTrigger(
                    "Attack2"
                );
            }
        }
    }

    /// <summary>
    /// Hits every living UnitHealth whose collider lies inside attackRadius and the forward cone,
    /// using the currentDamage chosen earlier. A unit with several colliders in the cone takes the
    /// damage once, and the golem's own UnitHealth is skipped.
    /// </summary>
    public void DealDamage()
    {
        if (
            myHealth != null &&
            myHealth.IsDead()
        )
        {
            return;
        }

        HashSet<UnitHealth> damaged =
            new HashSet<UnitHealth>();

        Collider[] hits =
            Physics.OverlapSphere(
                transform.position,
                attackRadius,
                enemyLayer
            );

        foreach (
            Collider hit in hits
        )
        {
            // The cone test uses each collider's transform position flattened to the ground plane,
            // so height differences do not change the angle.
            Vector3 dir =
                hit.transform.position -
                transform.position;

            dir.y = 0f;

            float targetAngle =
                Vector3.Angle(
                    transform.forward,
                    dir
                );

            // Compares against half of attackAngle on each side of forward: with 90, the cone
            // spans 45 degrees left and right.
            if (
                targetAngle >
                attackAngle * 0.5f
            )
            {
                continue;
            }

            UnitHealth target =
                hit.GetComponentInParent<
                    UnitHealth
                >();

            if (
                target == null
            )
            {
                target =
                    hit.GetComponentInChildren<
                        UnitHealth
                    >(
                        true
                    );
            }

            // Add comes last, so a unit is recorded only after passing the other checks, and its
            // later colliders fail here.
            if (
                target != null &&
                target != myHealth &&
                !target.IsDead() &&
                damaged.Add(
                    target
                )
            )
            {
                target.TakeDamage(
                    currentDamage,
                    gameObject
                );

                SpawnHitEffect(
                    hit.transform.position
                );

                SpawnDamageText(
                    hit.transform.position
                );

                PlayHitSound();
            }
        }
    }

    private void SpawnHitEffect(
        Vector3 position
    )
    {
        // The prefab follows the crit flag of the most recent roll, as do the text and sound.
        GameObject effectPrefab =
            currentAttackIsCritical
                ? criticalHitEffectPrefab
                : normalHitEffectPrefab;

        if (
            effectPrefab == null
        )
        {
            return;
        }

        GameObject effect =
            Instantiate(
                effectPrefab,
                position +
                Vector3.up *
                hitEffectHeight,
                Quaternion.identity
            );

        Destroy(
            effect,
            hitEffectDestroyTime
        );
    }

    private void SpawnDamageText(
        Vector3 position
    )
    {
        DynamicTextData textData =
            currentAttackIsCritical
                ? critTextData
                : normalDamageText;

        if (
            textData == null
        )
        {
            return;
        }

        // Format 0 rounds to a whole number, so 16.6 shows as 17.
        string damageText =
            currentDamage.ToString(
                "0"
            );

        if (
            currentAttackIsCritical
        )
        {
            damageText =
                "CRIT! " +
                damageText;
        }

        DynamicTextManager.CreateText(
            position +
            Vector3.up * 2f,
            damageText,
            textData
        );
    }

    private void PlayHitSound()
    {
        if (
            audioSource == null
        )
        {
            return;
        }

        // Only about one hit in five gets through: a Random.value above 0.2 returns early.
        if (
            Random.value >
            0.2f
        )
        {
            return;
        }

        if (
            Time.time -
            lastGlobalSoundTime <
            0.05f
        )
        {
            return;
        }

        // The timestamp is taken before the clip check, so a hit with no clip assigned still
        // blocks other sounds for 0.05 s.
        lastGlobalSoundTime =
            Time.time;

        AudioClip clip =
            currentAttackIsCritical
                ? criticalHitSound
                : normalHitSound;

        if (
            clip == null
        )
        {
            return;
        }

        audioSource.PlayOneShot(
            clip,
            hitSoundVolume
        );
    }

    void FaceTarget()
    {
        if (BlueGolem == null)
        {
            return;
        }

        FacePosition(
            BlueGolem.position
        );
    }

    void FacePosition(
        Vector3 position
    )
    {
        Vector3 dir =
            position -
            transform.position;

        dir.y = 0f;

        // Skips turning when the position is within about 0.1 units horizontally, where
        // LookRotation would get a near-zero direction.
        if (
            dir.sqrMagnitude >
            0.01f
        )
        {
            transform.rotation =
                Quaternion.LookRotation(
                    dir
                );
        }
    }

    void OnDrawGizmosSelected()
    {
        // Shows only the DealDamage sphere; the cone and attackRange are not drawn.
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(
            transform.position,
            attackRadius
        );
    }
}
