/*
 * Drives a hero unit that uses a NavMeshAgent to chase the nearest living enemy on enemyLayer and,
 * once in range, fires a randomly chosen attack trigger on its Animator. When it has no enemy it
 * walks to an enemy portal and damages it directly on its own cooldown. Flags for attacking, super
 * attacking, root motion and spinning decide each frame whether Update runs the spin loop, holds
 * still in an attack lock, or does normal locomotion. Public entry points set and clear those
 * flags and deal slash or spin damage. Agent settings cached at Awake or Start are restored in
 * OnDisable, and collisions ignored during a spin are restored by EndSpin or OnDisable.
 */
using System.Collections.Generic; // Lists, HashSet, and collections used for combat ignoring and analysis
using UnityEngine; // Core Unity gameplay, transforms, physics, and component APIs
using UnityEngine.AI; // NavMeshAgent pathfinding used by this movement script

/// <summary>
/// Most members check for a missing NavMeshAgent or Animator. Without an Animator, PlayRandomAttack
/// clears the attack state at once instead of waiting for animation callbacks.
/// </summary>
public class HeroLocomotion : MonoBehaviour
{
    [Header("UI Attack Popup")]
    public AttackPopupUI attackPopupUI;

    [Header("Portal Target")]
    public string enemyPortalTag = "BluePortal";
    /// <summary>
    /// Overwritten when the current target turns out to be a portal, or when a portal is found by
    /// tag.
    /// </summary>
    public Transform enemyPortal;
    /// <summary>
    /// Measured to the closest point on the portal's collider, not to its pivot, so large portals
    /// are reached at their surface.
    /// </summary>
    public float portalAttackRange = 3.5f;
    public float portalAttackCooldown = 1.8f;
    public float portalMinDamage = 25f;
    public float portalMaxDamage = 45f;
    public float portalCriticalChance = 0.18f;
    public float portalCriticalMultiplier = 2f;
    /// <summary>
    /// Counts down only on frames spent in portal range. It starts at zero, so the first in-range
    /// frame strikes at once.
    /// </summary>
    private float portalAttackTimer;

    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.50f;
    public float destinationUpdateDistance = 1f;
    /// <summary>
    /// Update runs FindNewTarget on this interval even while the current target lives, so the hero
    /// switches to a nearer enemy when one appears.
    /// </summary>
    public float retargetTime = 1f;
    /// <summary>
    /// Radius of the OverlapSphere used both for targeting and for choosing which colliders a spin
    /// passes through.
    /// </summary>
    public float retargetRadius = 100f;
    [Header("Movement")]
    [Tooltip("Controlled world-space run speed. The old first-run double-motion measured roughly 6.5 units/second, so this recreates that speed using NavMesh only.")]
    public float movementSpeed = 6.5f;
    [Tooltip("How quickly the NavMeshAgent reaches movementSpeed.")]
    public float movementAcceleration = 25f;
    [Tooltip("How quickly the Hero can turn while moving.")]
    public float movementAngularSpeed = 720f;
    [Tooltip("Disabling Auto Braking prevents the agent from slowing far before attack range.")]
    public bool disableAutoBrakingWhileChasing = true;

    public float runDistance = 8f;
    public float walkDistance = 4f;

    public float rotationSpeed = 10f;
    /// <summary>
    /// Damp time handed to Animator.SetFloat, so the Speed parameter eases toward each new value
    /// over several frames.
    /// </summary>
    public float animatorSpeedSmoothTime = 0.12f;
    [Tooltip("Velocity below this is treated as idle by the locomotion Blend Tree.")]
    public float minimumMovingVelocity = 0.08f;

    public LayerMask enemyLayer;

    [Header("Combat")]
    public float attackRange = 2.8f;
    public float attackCooldown = 1.7f;
    [Header("Attack Safety")]
    public float maxAttackLockTime = 4f;
    private float attackLockTimer;


    [Header("Normal Slash")]
    public float normalMinDamage = 12f;
    public float normalMaxDamage = 18f;
    public float normalCriticalChance = 0.15f;
    public float normalCriticalMultiplier = 2f;

    [Header("Side Slash")]
    public float sideSlashMinDamage = 14f;
    public float sideSlashMaxDamage = 22f;
    public float sideSlashCriticalChance = 0.15f;
    public float sideSlashCriticalMultiplier = 2f;

    [Header("Side Jump Slash")]
    public float sideJumpMinDamage = 18f;
    public float sideJumpMaxDamage = 28f;
    public float sideJumpCriticalChance = 0.18f;
    public float sideJumpCriticalMultiplier = 2f;

    [Header("Super Slash")]
    public float superSlashMinDamage = 24f;
    public float superSlashMaxDamage = 36f;
    public float superSlashCriticalChance = 0.22f;
    public float superSlashCriticalMultiplier = 2f;

    [Header("Attack Cone")]
    public float attackRadius = 3.2f;
    /// <summary>
    /// Full width of the cone, split evenly: 100 allows enemies up to 50 degrees either side of
    /// forward.
    /// </summary>
    public float attackAngle = 100f;

    [Header("Spin To Win")]
    public float spinRadius = 4f;
    public float spinMinDamagePerTick = 6f;
    public float spinMaxDamagePerTick = 10f;
    public float spinCriticalChance = 0.15f;
    public float spinCriticalMultiplier = 2f;
    /// <summary>
    /// Spin damage interval in seconds. HandleSpinToWin resets the tick timer to at least 0.05.
    /// </summary>
    public float spinTickRate = 0.25f;
    public float spinDuration = 3f;
    public float spinMoveSpeed = 4.5f;
    /// <summary>
    /// Interval between FindNewTarget calls while spinning. It is shorter than retargetTime by
    /// default so the spin keeps hunting the nearest enemy.
    /// </summary>
    public float spinRetargetTime = 0.25f;

    [Header("Super Attack")]
    public GameObject explosionPrefab;
    public GameObject aoeZonePrefab;
    public Transform superAttackSpawnPoint;

    /// <summary>
    /// Reload value for superTimer. PlayRandomAttack only picks the super attack once the timer
    /// reaches zero.
    /// </summary>
    public float superAttackCooldown = 10f;
    public float superAOEDuration = 5f;
    public float superAOERadius = 5f;
    public float superAOEMinDamagePerTick = 8f;
    public float superAOEMaxDamagePerTick = 14f;
    public float superAOECriticalChance = 0.18f;
    public float superAOECriticalMultiplier = 2f;
    /// <summary>
    /// These super AOE values are passed unchanged to HeroAOEZone.Initialize in CastSuperAttack.
    /// </summary>
    public float superAOETickRate = 0.5f;

    [Header("Move Cue VFX + Sound")]
    public Transform moveCueSpawnPoint;
    public AudioSource audioSource;

    public GameObject normalSlashCueVFX;
    public AudioClip normalSlashCueSound;

    public GameObject sideSlashCueVFX;
    public AudioClip sideSlashCueSound;

    public GameObject sideJumpSlashCueVFX;
    public AudioClip sideJumpSlashCueSound;

    public GameObject superSlashCueVFX;
    public AudioClip superSlashCueSound;

    public GameObject spinToWinCueVFX;
    public AudioClip spinToWinCueSound;

    public GameObject superAttackCueVFX;
    public AudioClip superAttackCueSound;

    public float moveCueDestroyTime = 2f;
    public float moveCueVolume = 0.8f;

    [Header("Hit VFX")]
    public GameObject normalHitEffectPrefab;
    public GameObject criticalHitEffectPrefab;
    public float hitEffectHeight = 1.2f;
    public float hitEffectDestroyTime = 2f;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    private NavMeshAgent agent;
    private Animator animator;

    /// <summary>
    /// Excluded from targets and damage. When it reports death, Update and DealDamage do nothing.
    /// </summary>
    private UnitHealth myHealth;
    private Collider myCollider;

    /// <summary>
    /// Public and reassigned by FindNewTarget. It can hold a portal, which Update then hands to the
    /// portal routine.
    /// </summary>
    public Transform target;

    /// <summary>
    /// Per-instance countdown timers. Start seeds them with random offsets.
    /// </summary>
    private float pathTimer;
    private float attackTimer;
    private float retargetTimer;
    private float superTimer;

    /// <summary>
    /// Enemy colliders whose collisions with myCollider were turned off for a spin, kept so exactly
    /// those can be turned back on.
    /// </summary>
    private readonly List<Collider> ignoredEnemyColliders = new List<Collider>();

    private enum HeroAttackType
    {
        None,
        NormalSlash,
        SideSlash,
        SideJumpSlash,
        SuperSlash,
        SpinToWin,
        SuperAttack
    }

    /// <summary>
    /// SuperAttack and SpinToWin are excluded from DealDamage. SuperAttack's damage comes from the
    /// zone spawned in CastSuperAttack, and SpinToWin's from SpinDamageTick.
    /// </summary>
    private HeroAttackType currentAttackType = HeroAttackType.None;
    /// <summary>
    /// Any one of isAttacking, isSuperAttacking or rootMotionActive sends Update into
    /// HandleAttackLock. isSpinning takes priority over all three.
    /// </summary>
    private bool isAttacking = false;
    private bool isSpinning = false;
    private bool isSuperAttacking = false;
    private bool rootMotionActive = false;

    private float spinTimer;
    private float spinTickTimer;
    private float spinRetargetTimer;

    /// <summary>
    /// Agent values captured once, by Awake or else by Start, and written back in OnDisable.
    /// agentSettingsCached stops a second capture from recording already-modified values.
    /// </summary>
    private bool originalAgentUpdatePosition;
    private bool originalAgentUpdateRotation;
    /// <summary>
    /// Divisor for normalizing agent velocity into the blend tree's 0 to 1 Speed.
    /// </summary>
    private float normalAgentSpeed;
    private float prefabAgentSpeed;
    private float originalAgentAcceleration;
    private float originalAgentAngularSpeed;
    private bool originalAgentAutoBraking;
    private ObstacleAvoidanceType originalAvoidanceType;
    private bool agentSettingsCached;

    /// <summary>
    /// Caches the agent's prefab settings before ApplyNormalAgentSettings overwrites them, and
    /// turns root motion off so the agent alone moves the hero at spawn.
    /// </summary>
    void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponent<Animator>();

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>(true);
        }

        if (agent != null)
        {
            originalAgentUpdatePosition = agent.updatePosition;
            originalAgentUpdateRotation = agent.updateRotation;
            // Kept apart from normalAgentSpeed so OnDisable restores the speed set on the
            // prefab, not movementSpeed. The 0.01 floor keeps later divisions by speed safe.
            prefabAgentSpeed = Mathf.Max(0.01f, agent.speed);
            originalAgentAcceleration = agent.acceleration;
            originalAgentAngularSpeed = agent.angularSpeed;
            originalAgentAutoBraking = agent.autoBraking;
            originalAvoidanceType = agent.obstacleAvoidanceType;
            normalAgentSpeed = Mathf.Max(0.01f, movementSpeed);
            ApplyNormalAgentSettings();
            agentSettingsCached = true;
        }

        if (animator != null)
        {
            animator.applyRootMotion = false;
            animator.speed = 1f;
        }
    }

    /// <summary>
    /// Repeats the component lookups from Awake, caches agent settings only if Awake could not, and
    /// resolves the health, collider, audio and popup references that the rest of the class reads.
    /// </summary>
    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponent<Animator>();

        if (animator == null)
        {
            animator = GetComponentInChildren<Animator>(true);
        }

        myHealth = GetComponent<UnitHealth>();
        myCollider = GetComponent<Collider>();

        if (myCollider == null)
        {
            myCollider = GetComponentInChildren<Collider>(true);
        }

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (agent != null)
        {
            if (!agentSettingsCached)
            {
                originalAgentUpdatePosition = agent.updatePosition;
                originalAgentUpdateRotation = agent.updateRotation;
                prefabAgentSpeed = Mathf.Max(0.01f, agent.speed);
                originalAgentAcceleration = agent.acceleration;
                originalAgentAngularSpeed = agent.angularSpeed;
                originalAgentAutoBraking = agent.autoBraking;
                originalAvoidanceType = agent.obstacleAvoidanceType;
                agentSettingsCached = true;
            }

            normalAgentSpeed = Mathf.Max(0.01f, movementSpeed);
            ApplyNormalAgentSettings();
        }

        if (animator != null)
        {
            animator.applyRootMotion = false;
            animator.speed = 1f;
            SetAnimatorSpeed(0f);
        }

        // Random initial offsets spread repathing, retargeting and super readiness across heroes
        // spawned on the same frame. They also mean the first super can be ready before a full
        // cooldown has passed.
        pathTimer = Random.Range(0f, Mathf.Max(0.05f, pathUpdateTime));
        retargetTimer = Random.Range(0f, Mathf.Max(0.05f, retargetTime));
        superTimer = Random.Range(0f, Mathf.Max(0.05f, superAttackCooldown));

        if (attackPopupUI == null)
        {
            attackPopupUI = FindFirstObjectByType<AttackPopupUI>();
        }
    }

    /// <summary>
    /// Priority each frame: do nothing if dead, then run the spin loop, then hold the attack lock,
    /// and only then do normal targeting, chasing and attacking.
    /// </summary>
    void Update()
    {
        if (myHealth != null && myHealth.IsDead())
        {
            return;
        }

        if (isSpinning)
        {
            HandleSpinToWin();
            return;
        }

        if (isAttacking || isSuperAttacking || rootMotionActive)
        {
            HandleAttackLock();
            return;
        }

        // Reapplied every normal frame so speed and braking set for a spin or attack never linger
        // into plain locomotion.
        EnsureNormalLocomotionMode();

        // These timers tick only in normal mode, so attack cooldown, super readiness and
        // retargeting are paused during attack locks and spins.
        attackTimer -= Time.deltaTime;
        superTimer -= Time.deltaTime;
        retargetTimer -= Time.deltaTime;

        // A dead or health-less target is dropped and its path cleared, and retargetTimer is
        // zeroed so the block below searches again on this same frame.
        if (target != null && TargetIsDead())
        {
            target = null;
            retargetTimer = 0f;
            ResetAgentPathSafely();
        }

        if (target == null || retargetTimer <= 0f)
        {
            FindNewTarget();
            retargetTimer = Mathf.Max(0.05f, retargetTime);
        }

        if (target != null)
        {
            UnitHealth targetHealth = FindUnitHealth(target);

            // A portal found as the nearest target is chased and attacked through the portal
            // routine instead of the unit attack path.
            if (targetHealth != null && IsPortal(targetHealth.gameObject))
            {
                enemyPortal = targetHealth.transform;
                AttackEnemyPortal();
                return;
            }
        }

        if (target == null)
        {
            AttackEnemyPortal();
            return;
        }

        // Pivot-to-pivot distance, so large enemies must be approached to within attackRange of
        // their centre.
        float distance = Vector3.Distance(target.position, transform.position);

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
                AttackTarget();
            }
        }
    }

    /// <summary>
    /// The cooldown restarts when the animation is triggered, but it only counts down again after
    /// the attack lock ends.
    /// </summary>
    void AttackTarget()
    {
        PlayRandomAttack();
        attackTimer = attackCooldown;
    }

    /// <summary>
    /// Moves to the closest point on the portal collider and, in range, applies damage straight to
    /// the portal's UnitHealth; DealDamage skips portals. The random attack played here sets
    /// isAttacking, so later frames stay in HandleAttackLock until the animation ends it.
    /// </summary>
    void AttackEnemyPortal()
    {
        UnitHealth portalHealth = FindPortalUnitHealth();

        if (portalHealth == null || portalHealth.IsDead())
        {
            StopMovement();
            return;
        }

        Vector3 closestPortalPoint = GetClosestPortalPoint(portalHealth);

        float distance = Vector3.Distance(transform.position, closestPortalPoint);

        if (distance > portalAttackRange)
        {
            ChasePortal(closestPortalPoint, distance);
        }
        else
        {
            StopMovement();
            FacePosition(closestPortalPoint);

            portalAttackTimer -= Time.deltaTime;

            if (portalAttackTimer <= 0f)
            {
                // Example: a roll of 30 on a critical with multiplier 2 deals 60. The float form
                // of Random.Range can return both ends of the range.
                bool isCritical = Random.value < portalCriticalChance;
                float damage = Random.Range(portalMinDamage, portalMaxDamage);

                if (isCritical)
                {
                    damage *= portalCriticalMultiplier;
                }

                portalHealth.TakeDamage(damage, gameObject);

                SpawnHitEffect(closestPortalPoint, isCritical);
                SpawnDamageText(closestPortalPoint, damage, isCritical);
                PlayHitSound(isCritical);

                PlayRandomAttack();
                portalAttackTimer = portalAttackCooldown;
                attackTimer = attackCooldown;
            }
        }
    }

    /// <summary>
    /// Unlike ChaseTarget, this turns toward the portal point itself each frame instead of toward
    /// the agent's next corner.
    /// </summary>
    void ChasePortal(Vector3 portalPosition, float distance)
    {
        if (!EnsureAgentUsable("ChasePortal"))
        {
            return;
        }

        agent.isStopped = false;
        FacePosition(portalPosition);

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            if ((portalPosition - agent.destination).sqrMagnitude > destinationUpdateDistance * destinationUpdateDistance)
            {
                SetDestinationSafely(portalPosition, "Portal");
            }

            pathTimer = Mathf.Max(0.05f, pathUpdateTime);
        }

        ApplyChaseSpeed(distance, portalAttackRange, "Portal");
    }

    /// <summary>
    /// Lookup order: the cached enemyPortal first, then the first active object carrying
    /// enemyPortalTag. Null when neither yields a UnitHealth.
    /// </summary>
    UnitHealth FindPortalUnitHealth()
    {
        UnitHealth portalHealth = FindUnitHealth(enemyPortal);

        if (portalHealth != null)
        {
            return portalHealth;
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
    /// Collider.ClosestPoint returns the hero's own position when the hero is inside the collider,
    /// which gives a distance of zero. Without any collider, the portal's pivot is used.
    /// </summary>
    Vector3 GetClosestPortalPoint(UnitHealth portal)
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
    /// Searches the object, then its parents, then its children including inactive ones, so a hit
    /// collider on any part of a unit resolves to that unit's health.
    /// </summary>
    UnitHealth FindUnitHealth(Transform objectTransform)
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
    /// Recognizes either portal tag, so a portal of either colour is treated as a portal whatever
    /// enemyPortalTag says.
    /// </summary>
    bool IsPortal(GameObject obj)
    {
        return obj.CompareTag("BluePortal") || obj.CompareTag("RedPortal");
    }

    /// <summary>
    /// Starts an attack lock and picks the move from one uniform roll. With the super ready, a roll
    /// under 0.10 gives SuperAttack and 0.10 to 0.30 gives NormalSlash; with it on cooldown
    /// NormalSlash takes 0 to 0.30. SideSlash takes the next 0.25, and SideJumpSlash, SuperSlash
    /// and SpinToWin 0.15 each. Example: 0.62 gives SideJumpSlash.
    /// </summary>
    void PlayRandomAttack()
    {
        attackLockTimer = 0f;
        isAttacking = true;

        float roll = Random.value;
        string attackName;
        GameObject cueVfx;
        AudioClip cueSound;

        if (superTimer <= 0f && roll < 0.10f)
        {
            currentAttackType = HeroAttackType.SuperAttack;
            isSuperAttacking = true;
            attackName = "SuperAttack";
            cueVfx = superAttackCueVFX;
            cueSound = superAttackCueSound;
            superTimer = superAttackCooldown;
        }
        else if (roll < 0.30f)
        {
            currentAttackType = HeroAttackType.NormalSlash;
            attackName = "NormalSlash";
            cueVfx = normalSlashCueVFX;
            cueSound = normalSlashCueSound;
        }
        else if (roll < 0.55f)
        {
            currentAttackType = HeroAttackType.SideSlash;
            attackName = "SideSlash";
            cueVfx = sideSlashCueVFX;
            cueSound = sideSlashCueSound;
        }
        else if (roll < 0.70f)
        {
            currentAttackType = HeroAttackType.SideJumpSlash;
            attackName = "SideJumpSlash";
            cueVfx = sideJumpSlashCueVFX;
            cueSound = sideJumpSlashCueSound;
        }
        else if (roll < 0.85f)
        {
            currentAttackType = HeroAttackType.SuperSlash;
            attackName = "SuperSlash";
            cueVfx = superSlashCueVFX;
            cueSound = superSlashCueSound;
        }
        else
        {
            // SpinToWin leaves isAttacking set; the spin loop itself starts only when StartSpin
            // runs and clears the attack flags.
            currentAttackType = HeroAttackType.SpinToWin;
            attackName = "SpinToWin";
            cueVfx = spinToWinCueVFX;
            cueSound = spinToWinCueSound;

            if (attackPopupUI != null)
            {
                attackPopupUI.ShowSpinToWin();
            }
        }

        // With no Animator nothing could later end the attack, so the state is cleared at once and
        // no cue plays.
        if (animator == null)
        {
            EndAttack();
            return;
        }

        PlayMoveCue(cueVfx, cueSound, attackName);
        // The Animator needs triggers named exactly like these strings.
        animator.SetTrigger(attackName);
    }

    /// <summary>
    /// Spawns the cue effect at moveCueSpawnPoint, or 1.2 units above the pivot, and plays the clip
    /// on the hero's AudioSource. Without an AudioSource, PlayClipAtPoint creates a temporary one
    /// at the hero.
    /// </summary>
    void PlayMoveCue(GameObject vfxPrefab, AudioClip soundClip, string moveName)
    {
        Vector3 cuePosition = moveCueSpawnPoint != null
            ? moveCueSpawnPoint.position
            : transform.position + (Vector3.up * 1.2f);

        if (vfxPrefab != null)
        {
            GameObject spawnedVfx = Instantiate(vfxPrefab, cuePosition, transform.rotation);
            Destroy(spawnedVfx, moveCueDestroyTime);
        }

        if (soundClip != null)
        {
            if (audioSource != null)
            {
                audioSource.PlayOneShot(soundClip, moveCueVolume);
            }
            else
            {
                AudioSource.PlayClipAtPoint(soundClip, transform.position, moveCueVolume);
            }
        }
    }

    /// <summary>
    /// Because of the damping, one call moves Speed only part of the way. The value settles only
    /// when this is called on successive frames.
    /// </summary>
    void SetAnimatorSpeed(float speedValue)
    {
        if (animator == null)
        {
            return;
        }

        animator.SetFloat("Speed", speedValue, animatorSpeedSmoothTime, Time.deltaTime);
    }

    /// <summary>
    /// Derives the blend value from real agent velocity. Example: 3.25 units per second at 6.5
    /// normal speed gives 0.5. Below minimumMovingVelocity it is forced to 0, and in any attack,
    /// spin or stopped state it is 0.
    /// </summary>
    void UpdateLocomotionAnimationFromVelocity()
    {
        if (animator == null || agent == null)
        {
            return;
        }

        bool movementCanDriveBlend =
            agent.enabled &&
            agent.isOnNavMesh &&
            !agent.isStopped &&
            !rootMotionActive &&
            !isAttacking &&
            !isSuperAttacking &&
            !isSpinning;

        if (!movementCanDriveBlend)
        {
            SetAnimatorSpeed(0f);
            return;
        }

        float actualSpeed = agent.velocity.magnitude;
        float normalized = normalAgentSpeed > 0.01f
            ? actualSpeed / normalAgentSpeed
            : 0f;

        if (actualSpeed < minimumMovingVelocity)
        {
            normalized = 0f;
        }

        SetAnimatorSpeed(Mathf.Clamp01(normalized));
    }

    /// <summary>
    /// Called on nearly every normal frame, so it overwrites any speed set elsewhere, such as
    /// spinMoveSpeed, unless that value is applied again afterwards.
    /// </summary>
    void ApplyNormalAgentSettings()
    {
        if (agent == null) return;

        agent.updatePosition = originalAgentUpdatePosition;
        agent.updateRotation = originalAgentUpdateRotation;

        float targetSpeed = Mathf.Max(0.01f, movementSpeed);
        agent.speed = targetSpeed;
        normalAgentSpeed = agent.speed;

        agent.acceleration = Mathf.Max(0.01f, movementAcceleration);
        agent.angularSpeed = Mathf.Max(0.01f, movementAngularSpeed);

        // When auto braking is enabled, the agent decelerates around
        // the destination and arrives much earlier than stoppingDistance.
        // Disable it so the hero continues until chase range is reached.
        agent.autoBraking = !disableAutoBrakingWhileChasing && originalAgentAutoBraking;
    }

    void EnsureNormalLocomotionMode()
    {
        if (animator != null)
        {
            animator.applyRootMotion = false;
            animator.speed = 1f;
        }

        ApplyNormalAgentSettings();
    }

    /// <summary>
    /// While locked the agent is held with its path cleared and the hero keeps turning toward its
    /// target or portal.
    /// </summary>
    void HandleAttackLock()
    {
        attackLockTimer += Time.deltaTime;

        StopAgentSafely(true);

        if (!rootMotionActive)
        {
            SetAnimatorSpeed(0f);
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
            // Safety recovery if an animation event is missed.
            EndRootMotionAttack();
            EndAttack();
        }
    }

    /// <summary>
    /// A target without a reachable UnitHealth counts as dead, so Update drops it.
    /// </summary>
    bool TargetIsDead()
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

    /// <summary>
    /// Reused across calls so no new set is allocated each search. damagedThisHit is shared by
    /// DealDamage and SpinDamageTick, and each clears it first.
    /// </summary>
    private readonly HashSet<UnitHealth> evaluatedTargets = new HashSet<UnitHealth>();
    private readonly HashSet<UnitHealth> damagedThisHit = new HashSet<UnitHealth>();

    /// <summary>
    /// Picks the living UnitHealth nearest by its transform position, excluding the hero's own.
    /// Portals on enemyLayer are candidates too.
    /// </summary>
    void FindNewTarget()
    {
        target = null;
        evaluatedTargets.Clear();

        Collider[] hits = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        float closestDistanceSqr = Mathf.Infinity;
        Transform bestTarget = null;

        // Multiple colliders can belong to the same enemy.
        // Deduplicate by UnitHealth before scoring.
        foreach (Collider hit in hits)
        {
            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
            {
                health = hit.GetComponentInChildren<UnitHealth>(true);
            }

            if (health == null)
            {
                continue;
            }

            if (health.IsDead())
            {
                continue;
            }

            if (health == myHealth)
            {
                continue;
            }

            if (!evaluatedTargets.Add(health))
            {
                continue;
            }

            // Squared distance avoids a square root per candidate.
            float distanceSqr = (health.transform.position - transform.position).sqrMagnitude;

            if (distanceSqr < closestDistanceSqr)
            {
                closestDistanceSqr = distanceSqr;
                bestTarget = health.transform;
            }
        }

        target = bestTarget;
    }

    /// <summary>
    /// Repaths on the pathUpdateTime throttle and turns toward the agent's next steering corner
    /// rather than the target.
    /// </summary>
    void ChaseTarget(float distance)
    {
        if (target == null || !EnsureAgentUsable("ChaseTarget"))
        {
            return;
        }

        agent.isStopped = false;

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            if ((target.position - agent.destination).sqrMagnitude > destinationUpdateDistance * destinationUpdateDistance)
            {
                SetDestinationSafely(target.position, "Unit target");
            }

            pathTimer = Mathf.Max(0.05f, pathUpdateTime);
        }

        FaceMovementDirection();
        ApplyChaseSpeed(distance, attackRange, "Unit");
    }

    // Called by Animation Event at the start of an attack.
    public void StartRootMotionAttack()
    {
        if (!isAttacking && !isSuperAttacking && currentAttackType == HeroAttackType.None)
        {
            if (animator != null)
            {
                animator.applyRootMotion = false;
            }

            rootMotionActive = false;
            return;
        }

        if (rootMotionActive)
        {
            return;
        }

        rootMotionActive = true;

        if (EnsureAgentUsable("StartRootMotionAttack"))
        {
            StopAgentSafely(true);
            // With syncing off the animation moves the transform, and the agent's internal
            // position stays behind until EndRootMotionAttack warps it.
            agent.updatePosition = false;
            agent.updateRotation = false;
        }

        if (animator != null)
        {
            animator.speed = 1f;
            animator.applyRootMotion = true;
            SetAnimatorSpeed(0f);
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

    // Called by Animation Event near the end of an attack.
    public void EndRootMotionAttack()
    {
        if (!rootMotionActive && (animator == null || !animator.applyRootMotion))
        {
            return;
        }

        rootMotionActive = false;

        if (animator != null)
        {
            animator.applyRootMotion = false;
            animator.speed = 1f;
        }

        if (agent != null)
        {
            // Ensure NavMeshAgent position resumes exactly where the animated model stopped.
            if (agent.enabled && NavMesh.SamplePosition(transform.position, out NavMeshHit navMeshHit, 3f, NavMesh.AllAreas))
            {
                // Snaps to the nearest NavMesh point within 3 units. If none is found, no warp
                // happens.
                agent.Warp(navMeshHit.position);
            }

            ApplyNormalAgentSettings();
            StopAgentSafely(true);
        }

        SetAnimatorSpeed(0f);
    }

    /// <summary>
    /// Deals damage for the four slash types only. It hits every living non-portal unit on
    /// enemyLayer within attackRadius whose direction, flattened to the ground, lies inside the
    /// cone. Example: with 100 degrees, an enemy 45 degrees off forward is hit and one 60 degrees
    /// off is not.
    /// </summary>
    public void DealDamage()
    {
        if (myHealth != null && myHealth.IsDead())
        {
            return;
        }

        if (!isAttacking || currentAttackType == HeroAttackType.None || currentAttackType == HeroAttackType.SuperAttack || currentAttackType == HeroAttackType.SpinToWin)
        {
            return;
        }

        damagedThisHit.Clear();

        Collider[] hits = Physics.OverlapSphere(transform.position, attackRadius, enemyLayer);

        foreach (Collider hit in hits)
        {
            UnitHealth enemyHealth = hit.GetComponentInParent<UnitHealth>();

            if (enemyHealth == null)
            {
                enemyHealth = hit.GetComponentInChildren<UnitHealth>(true);
            }

            if (enemyHealth == null)
            {
                continue;
            }

            if (enemyHealth.IsDead())
            {
                continue;
            }

            // A portal takes its damage directly in AttackEnemyPortal, not from the slash.
            if (enemyHealth == myHealth || IsPortal(enemyHealth.gameObject))
            {
                continue;
            }

            // Multiple colliders can belong to the same enemy. Damage once per hit only.
            if (!damagedThisHit.Add(enemyHealth))
            {
                continue;
            }

            Vector3 directionToEnemy = enemyHealth.transform.position - transform.position;
            directionToEnemy.y = 0f;

            float angle = Vector3.Angle(transform.forward, directionToEnemy);

            if (angle > attackAngle * 0.5f)
            {
                continue;
            }

            DamageRoll roll = RollDamageForCurrentAttack();

            enemyHealth.TakeDamage(roll.damage, gameObject);

            Vector3 hitPosition = enemyHealth.transform.position;

            SpawnHitEffect(hitPosition, roll.isCritical);
            SpawnDamageText(hitPosition, roll.damage, roll.isCritical);
            PlayHitSound(roll.isCritical);
        }
    }

    /// <summary>
    /// Pairs a rolled damage value with its critical flag so callers can pick hit effects and text.
    /// </summary>
    struct DamageRoll
    {
        public float damage;
        public bool isCritical;

        public DamageRoll(float newDamage, bool newIsCritical)
        {
            damage = newDamage;
            isCritical = newIsCritical;
        }
    }

    /// <summary>
    /// NormalSlash, and any type without its own branch, uses the normal slash values.
    /// </summary>
    DamageRoll RollDamageForCurrentAttack()
    {
        float minDamage = normalMinDamage;
        float maxDamage = normalMaxDamage;
        float criticalChance = normalCriticalChance;
        float criticalMultiplier = normalCriticalMultiplier;

        if (currentAttackType == HeroAttackType.SideSlash)
        {
            minDamage = sideSlashMinDamage;
            maxDamage = sideSlashMaxDamage;
            criticalChance = sideSlashCriticalChance;
            criticalMultiplier = sideSlashCriticalMultiplier;
        }
        else if (currentAttackType == HeroAttackType.SideJumpSlash)
        {
            minDamage = sideJumpMinDamage;
            maxDamage = sideJumpMaxDamage;
            criticalChance = sideJumpCriticalChance;
            criticalMultiplier = sideJumpCriticalMultiplier;
        }
        else if (currentAttackType == HeroAttackType.SuperSlash)
        {
            minDamage = superSlashMinDamage;
            maxDamage = superSlashMaxDamage;
            criticalChance = superSlashCriticalChance;
            criticalMultiplier = superSlashCriticalMultiplier;
        }

        bool isCritical = Random.value < criticalChance;

        float baseDamage = Random.Range(minDamage, maxDamage);

        if (isCritical)
        {
            baseDamage *= criticalMultiplier;
        }

        return new DamageRoll(baseDamage, isCritical);
    }

    /// <summary>
    /// Switches from the attack lock to the spin loop. Clearing the attack flags is what lets
    /// Update reach HandleSpinToWin.
    /// </summary>
    public void StartSpin()
    {
        if (BattleCameraDirector.Instance != null)
        {
            BattleCameraDirector.Instance.ForceFocus(transform, BattleCameraDirector.Instance.specialMoveFocusTime);
        }

        attackLockTimer = 0f;
        currentAttackType = HeroAttackType.SpinToWin;

        isAttacking = false;
        isSuperAttacking = false;
        rootMotionActive = false;

        isSpinning = true;
        spinTimer = spinDuration;
        spinTickTimer = 0f;
        spinRetargetTimer = 0f;

        // Prevent the Hero rigidbody/capsule from pushing nearby enemies
        // and interrupting their pathing/movement while Spin is active.
        EnableSpinPassThrough();

        if (agent != null)
        {
            // Order matters: ApplyNormalAgentSettings resets speed, so spinMoveSpeed must be set
            // after it.
            ApplyNormalAgentSettings();
            agent.speed = spinMoveSpeed;
            // Turned off so the agent steers straight through the crowd during the spin, matching
            // the collision pass-through.
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            if (EnsureAgentUsable("StartSpin"))
            {
                agent.isStopped = false;
            }
        }

        if (animator != null)
        {
            animator.applyRootMotion = false;
            SetAnimatorSpeed(1f);
        }
    }

    /// <summary>
    /// Ends on spinDuration, not on the attack lock timeout. Destinations are set every frame
    /// without the path throttle. spinTickTimer starts at zero, so the first tick lands on the
    /// first frame; with 3 seconds and 0.25 ticks that gives roughly 12 to 13 ticks.
    /// </summary>
    void HandleSpinToWin()
    {
        spinTimer -= Time.deltaTime;
        spinTickTimer -= Time.deltaTime;
        spinRetargetTimer -= Time.deltaTime;

        if (target == null || TargetIsDead() || spinRetargetTimer <= 0f)
        {
            FindNewTarget();
            spinRetargetTimer = Mathf.Max(0.05f, spinRetargetTime);
        }

        if (target != null)
        {
            UnitHealth targetHealth = FindUnitHealth(target);

            if (targetHealth != null && IsPortal(targetHealth.gameObject))
            {
                enemyPortal = targetHealth.transform;
                // A portal target is dropped here so the else branch below chases the portal's
                // nearest point, while the spin itself never damages portals.
                target = null;
            }
        }

        if (target != null)
        {
            FaceTarget();

            if (EnsureAgentUsable("Spin target chase"))
            {
                agent.isStopped = false;
                SetDestinationSafely(target.position, "Spin unit target");
            }
        }
        else
        {
            UnitHealth portalHealth = FindPortalUnitHealth();

            if (portalHealth != null)
            {
                Vector3 closestPortalPoint = GetClosestPortalPoint(portalHealth);
                FacePosition(closestPortalPoint);

                if (EnsureAgentUsable("Spin portal chase"))
                {
                    agent.isStopped = false;
                    SetDestinationSafely(closestPortalPoint, "Spin portal");
                }
            }
        }

        if (spinTickTimer <= 0f)
        {
            SpinDamageTick();
            spinTickTimer = Mathf.Max(0.05f, spinTickRate);
        }

        if (spinTimer <= 0f)
        {
            EndSpin();
        }
    }

    /// <summary>
    /// Unlike DealDamage there is no cone: every living non-portal unit within spinRadius is hit
    /// once per tick.
    /// </summary>
    void SpinDamageTick()
    {
        damagedThisHit.Clear();

        Collider[] hits = Physics.OverlapSphere(transform.position, spinRadius, enemyLayer);

        foreach (Collider hit in hits)
        {
            UnitHealth enemyHealth = hit.GetComponentInParent<UnitHealth>();

            if (enemyHealth == null)
            {
                enemyHealth = hit.GetComponentInChildren<UnitHealth>(true);
            }

            if (enemyHealth == null)
            {
                continue;
            }

            if (enemyHealth.IsDead())
            {
                continue;
            }

            // As with a slash, a portal takes its damage directly in AttackEnemyPortal.
            if (enemyHealth == myHealth || IsPortal(enemyHealth.gameObject))
            {
                continue;
            }

            // Multiple colliders can belong to the same enemy. Damage once per tick only.
            if (!damagedThisHit.Add(enemyHealth))
            {
                continue;
            }

            bool isCritical = Random.value < spinCriticalChance;

            float damage = Random.Range(spinMinDamagePerTick, spinMaxDamagePerTick);

            if (isCritical)
            {
                damage *= spinCriticalMultiplier;
            }

            enemyHealth.TakeDamage(damage, gameObject);

            Vector3 hitPosition = enemyHealth.transform.position;

            SpawnHitEffect(hitPosition, isCritical);
            SpawnDamageText(hitPosition, damage, isCritical);
            PlayHitSound(isCritical);
        }
    }

    /// <summary>
    /// Resets every attack flag and restores agent settings. Obstacle avoidance must be restored
    /// separately because ApplyNormalAgentSettings never touches it.
    /// </summary>
    public void EndSpin()
    {
        isSpinning = false;
        isAttacking = false;
        isSuperAttacking = false;
        rootMotionActive = false;
        currentAttackType = HeroAttackType.None;
        attackLockTimer = 0f;

        DisableSpinPassThrough();

        if (agent != null)
        {
            ApplyNormalAgentSettings();
            agent.obstacleAvoidanceType = originalAvoidanceType;
            StopAgentSafely(true);
        }

        SetAnimatorSpeed(0f);
    }

    /// <summary>
    /// Only colliders inside retargetRadius when the spin starts are ignored, and only against
    /// myCollider; enemies arriving later still collide.
    /// </summary>
    void EnableSpinPassThrough()
    {
        ignoredEnemyColliders.Clear();

        if (myCollider == null)
        {
            return;
        }

        Collider[] enemies = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        foreach (Collider enemyCollider in enemies)
        {
            if (enemyCollider == null)
            {
                continue;
            }

            Physics.IgnoreCollision(myCollider, enemyCollider, true);
            ignoredEnemyColliders.Add(enemyCollider);
        }
    }

    /// <summary>
    /// Also run from OnDisable, so collisions are restored even if a spin is cut short.
    /// </summary>
    void DisableSpinPassThrough()
    {
        if (myCollider == null)
        {
            return;
        }

        foreach (Collider col in ignoredEnemyColliders)
        {
            if (col != null)
            {
                Physics.IgnoreCollision(myCollider, col, false);
            }
        }

        ignoredEnemyColliders.Clear();
    }

    /// <summary>
    /// Spawns the explosion and an AOE zone at superAttackSpawnPoint, or 1.5 units ahead. The zone,
    /// given a HeroAOEZone if it has none, receives every damage setting. The super attack flags
    /// are cleared later by EndAttack.
    /// </summary>
    public void CastSuperAttack()
    {
        Vector3 spawnPos = superAttackSpawnPoint != null
            ? superAttackSpawnPoint.position
            : transform.position + (transform.forward * 1.5f);

        if (explosionPrefab != null)
        {
            GameObject explosion = Instantiate(explosionPrefab, spawnPos, Quaternion.identity);
            Destroy(explosion, 3f);
        }

        if (aoeZonePrefab != null)
        {
            GameObject zone = Instantiate(aoeZonePrefab, spawnPos, Quaternion.identity);

            HeroAOEZone zoneScript = zone.GetComponent<HeroAOEZone>();

            if (zoneScript == null)
            {
                zoneScript = zone.AddComponent<HeroAOEZone>();
            }

            zoneScript.Initialize(
                enemyLayer,
                superAOEDuration,
                superAOERadius,
                superAOEMinDamagePerTick,
                superAOEMaxDamagePerTick,
                superAOECriticalChance,
                superAOECriticalMultiplier,
                superAOETickRate,
                normalDamageText,
                critTextData
            );
        }

        if (BattleSoundManager.Instance != null)
        {
            BattleSoundManager.Instance.Play(
                BattleSoundType.Explosion,
                spawnPos,
                1f
            );
        }
    }

    // Called by Animation Event at the end of any attack.
    public void EndAttack()
    {
        if (rootMotionActive || (animator != null && animator.applyRootMotion))
        {
            // Fallback in case the dedicated End Root Motion event ever fails.
            EndRootMotionAttack();
        }

        isAttacking = false;
        isSuperAttacking = false;
        rootMotionActive = false;
        attackLockTimer = 0f;
        currentAttackType = HeroAttackType.None;

        EnsureNormalLocomotionMode();
        SetAnimatorSpeed(0f);
    }

    /// <summary>
    /// Spawned hitEffectHeight above the given point and destroyed after hitEffectDestroyTime. A
    /// missing prefab skips it.
    /// </summary>
    void SpawnHitEffect(Vector3 position, bool isCritical)
    {
        GameObject effectToSpawn = isCritical
            ? criticalHitEffectPrefab
            : normalHitEffectPrefab;

        if (effectToSpawn == null)
        {
            return;
        }

        Vector3 effectPosition = position + Vector3.up * hitEffectHeight;

        GameObject effect = Instantiate(
            effectToSpawn,
            effectPosition,
            Quaternion.identity
        );

        Destroy(effect, hitEffectDestroyTime);
    }

    void SpawnDamageText(Vector3 position, float damage, bool isCritical)
    {
        DynamicTextData dataToUse = isCritical
            ? critTextData
            : normalDamageText;

        if (dataToUse == null)
        {
            return;
        }

        // Rounds to a whole number: 37.6 shows as "38", and a critical shows as "CRIT! 38".
        string text = damage.ToString("0");

        if (isCritical)
        {
            text = "CRIT! " + text;
        }

        DynamicTextManager.CreateText(
            position + Vector3.up * 2f,
            text,
            dataToUse
        );
    }

    /// <summary>
    /// Played at the hero's own position rather than where the hit landed.
    /// </summary>
    void PlayHitSound(bool isCritical)
    {
        if (BattleSoundManager.Instance == null)
        {
            return;
        }

        BattleSoundManager.Instance.Play(
            isCritical
                ? BattleSoundType.EnemyCritical
                : BattleSoundType.EnemyHit,
            transform.position,
            1f
        );
    }

    /// <summary>
    /// Restores normal agent settings, halts the agent with its path cleared and eases the blend
    /// Speed toward idle.
    /// </summary>
    void StopMovement()
    {
        if (agent != null)
        {
            ApplyNormalAgentSettings();
            StopAgentSafely(true);
        }

        SetAnimatorSpeed(0f);
    }

    void FaceMovementDirection()
    {
        if (!EnsureAgentUsable("FaceMovementDirection"))
        {
            return;
        }

        Vector3 direction = agent.steeringTarget - transform.position;
        direction.y = 0f;

        // 0.01 squared means turning stops within 0.1 units, which avoids a zero-length
        // LookRotation.
        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    void FaceTarget()
    {
        if (target == null)
        {
            return;
        }

        Vector3 direction = target.position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    void FacePortal()
    {
        UnitHealth portalHealth = FindPortalUnitHealth();

        if (portalHealth == null)
        {
            return;
        }

        Vector3 closestPortalPoint = GetClosestPortalPoint(portalHealth);
        FacePosition(closestPortalPoint);
    }

    void FacePosition(Vector3 position)
    {
        Vector3 direction = position - transform.position;
        direction.y = 0f;

        if (direction.sqrMagnitude > 0.01f)
        {
            RotateTowards(direction);
        }
    }

    /// <summary>
    /// Turns a fraction of the way each frame: with rotationSpeed 10 at 60 frames per second about
    /// 0.17 of the remaining angle, and Slerp caps the fraction at 1.
    /// </summary>
    void RotateTowards(Vector3 direction)
    {
        Quaternion targetRotation = Quaternion.LookRotation(direction);

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );
    }

    /// <summary>
    /// Reapplies the normal settings, then lets actual agent velocity drive the blend tree.
    /// </summary>
    void ApplyChaseSpeed(float distance, float stopRange, string destinationType)
    {
        if (agent == null) return;

        ApplyNormalAgentSettings();

        // The NavMeshAgent owns movement. The blend tree Speed parameter
        // follows the agent's actual velocity.
        UpdateLocomotionAnimationFromVelocity();
    }

    /// <summary>
    /// isStopped and ResetPath require an agent on the NavMesh, hence the check.
    /// </summary>
    void StopAgentSafely(bool resetPath)
    {
        if (!EnsureAgentUsable("StopAgent"))
        {
            return;
        }

        agent.isStopped = true;

        if (resetPath && agent.hasPath)
        {
            agent.ResetPath();
        }
    }

    void ResetAgentPathSafely()
    {
        if (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath)
        {
            agent.ResetPath();
        }
    }

    /// <summary>
    /// Puts the prefab's speed back rather than movementSpeed, along with every other cached agent
    /// value.
    /// </summary>
    void OnDisable()
    {
        DisableSpinPassThrough();

        if (animator != null)
        {
            animator.applyRootMotion = false;
        }

        if (agent != null && agentSettingsCached)
        {
            agent.updatePosition = originalAgentUpdatePosition;
            agent.updateRotation = originalAgentUpdateRotation;
            agent.speed = prefabAgentSpeed;
            agent.acceleration = originalAgentAcceleration;
            agent.angularSpeed = originalAgentAngularSpeed;
            agent.autoBraking = originalAgentAutoBraking;
            agent.obstacleAvoidanceType = originalAvoidanceType;
        }
    }

    /// <summary>
    /// Runs on Inspector edits. walkDistance is kept 0.1 above attackRange, so attackRange 2.8
    /// forces at least 2.9, and runDistance is kept at or above walkDistance.
    /// </summary>
    void OnValidate()
    {
        pathUpdateTime = Mathf.Max(0.05f, pathUpdateTime);
        retargetTime = Mathf.Max(0.05f, retargetTime);
        destinationUpdateDistance = Mathf.Max(0.01f, destinationUpdateDistance);

        attackRange = Mathf.Max(0.1f, attackRange);
        walkDistance = Mathf.Max(attackRange + 0.1f, walkDistance);
        runDistance = Mathf.Max(walkDistance, runDistance);

        movementSpeed = Mathf.Max(0.1f, movementSpeed);
        movementAcceleration = Mathf.Max(0.1f, movementAcceleration);
        movementAngularSpeed = Mathf.Max(1f, movementAngularSpeed);
        minimumMovingVelocity = Mathf.Max(0.01f, minimumMovingVelocity);

        maxAttackLockTime = Mathf.Max(0.5f, maxAttackLockTime);
        spinTickRate = Mathf.Max(0.05f, spinTickRate);
        spinRetargetTime = Mathf.Max(0.05f, spinRetargetTime);
        superAOETickRate = Mathf.Max(0.05f, superAOETickRate);
    }

    /// <summary>
    /// True only when the agent exists, is enabled and is placed on a NavMesh, which the agent's
    /// path and stop calls require.
    /// </summary>
    bool EnsureAgentUsable(string context)
    {
        return agent != null && agent.enabled && agent.isOnNavMesh;
    }

    /// <summary>
    /// Returns false when the agent is unusable, otherwise the result of SetDestination.
    /// </summary>
    bool SetDestinationSafely(Vector3 destination, string context)
    {
        if (!EnsureAgentUsable(context))
        {
            return false;
        }

        return agent.SetDestination(destination);
    }
}
