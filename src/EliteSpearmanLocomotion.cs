using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Elite spear thrower: chases the nearest living enemy, or the enemy portal when none is left,
/// and within throwRange throws a piercing EliteSpearProjectile on a cooldown. Damage and the
/// critical hit are rolled when the throw starts and spent by the animation event ThrowSpear.
/// </summary>
public class EliteSpearmanLocomotion : MonoBehaviour
{
    public Transform target;

    [Header("Portal Target")]
    public Transform enemyPortal;
    public string enemyPortalTag = "RedPortal";

    [Header("Movement Optimization")]
    public float pathUpdateTime = 0.5f;
    public float destinationUpdateDistance = 1f;
    public float retargetTime = 1f;
    public float retargetRadius = 100f;

    [Header("Movement")]
    public float rotationSpeed = 10f;

    [Header("Animation Facing Fix")]
    public float walkYawOffset = 0f;
    public float throwYawOffset = 0f;

    [Header("Combat")]
    public float throwRange = 18f;
    public float throwCooldown = 2.5f;
    public LayerMask enemyLayer;
    public LayerMask groundLayer;

    [Header("Damage")]
    public float minDamage = 16f;
    public float maxDamage = 24f;
    public float criticalChance = 0.15f;
    public float criticalMultiplier = 2f;

    [Header("Spear")]
    public GameObject spearPrefab;
    public Transform spearSpawnPoint;
    public GameObject impactVFX;
    [Tooltip("Horizontal speed of the throw; the upward part is worked out so the arc passes through the aim point.")]
    public float spearSpeed = 25f;
    public float spearLifetime = 5f;
    [Tooltip("Height above the target's base that the spear is aimed at.")]
    public float aimHeight = 1f;
    [Min(1)]
    public int maxHits = 3;
    [Range(0f, 1f)]
    public float damageMultiplierPerHit = 0.75f;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    NavMeshAgent agent;
    Animator animator;
    UnitHealth myHealth;

    float pathTimer;
    float throwTimer;
    float retargetTimer;

    float currentDamage;
    bool currentThrowIsCritical;
    bool isThrowing;

    void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        animator = GetComponentInChildren<Animator>();
        myHealth = GetComponent<UnitHealth>();

        // Facing is set by RotateTowards, so the agent must not turn the model as well.
        agent.updateRotation = false;

        pathTimer = Random.Range(0f, pathUpdateTime);
        retargetTimer = Random.Range(0f, retargetTime);
    }

    void Update()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        retargetTimer -= Time.deltaTime;

        if (target == null || TargetIsDead() || retargetTimer <= 0f)
        {
            FindNewTarget();
            retargetTimer = retargetTime;
        }

        // With no living enemy in retargetRadius the portal becomes the target.
        UnitHealth targetHealth = target != null ? FindUnitHealth(target) : FindPortalUnitHealth();

        if (targetHealth == null || targetHealth.IsDead())
        {
            StopMovement();
            return;
        }

        target = targetHealth.transform;
        Vector3 aimPoint = GetAimPoint(targetHealth);

        // A throw already playing finishes before the spearman walks again.
        if (Vector3.Distance(transform.position, aimPoint) > throwRange && !isThrowing)
        {
            MoveTo(aimPoint);
            return;
        }

        StopMovement();
        RotateTowards(aimPoint - transform.position, throwYawOffset);

        throwTimer -= Time.deltaTime;

        if (throwTimer <= 0f && !isThrowing)
        {
            currentThrowIsCritical = Random.value < criticalChance;
            currentDamage = Random.Range(minDamage, maxDamage);

            if (currentThrowIsCritical)
                currentDamage *= criticalMultiplier;

            isThrowing = true;
            animator.SetTrigger("Throw");
            throwTimer = throwCooldown;
        }
    }

    bool TargetIsDead()
    {
        UnitHealth targetHealth = FindUnitHealth(target);
        return targetHealth == null || targetHealth.IsDead();
    }

    void FindNewTarget()
    {
        Collider[] hits = Physics.OverlapSphere(transform.position, retargetRadius, enemyLayer);

        float bestSqrDistance = Mathf.Infinity;
        Transform bestTarget = null;

        foreach (Collider hit in hits)
        {
            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
                health = hit.GetComponentInChildren<UnitHealth>(true);

            if (health == null || health.IsDead() || health == myHealth)
                continue;

            float sqrDistance = (health.transform.position - transform.position).sqrMagnitude;

            if (sqrDistance < bestSqrDistance)
            {
                bestSqrDistance = sqrDistance;
                bestTarget = health.transform;
            }
        }

        target = bestTarget;
    }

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
    /// aimHeight above a unit's position; for a portal, above the point of its collider nearest to
    /// the thrower, so a large portal is reached from its edge.
    /// </summary>
    Vector3 GetAimPoint(UnitHealth health)
    {
        Vector3 point = health.transform.position;

        if (health.CompareTag("BluePortal") || health.CompareTag("RedPortal"))
        {
            Collider col = health.GetComponent<Collider>();

            if (col == null)
                col = health.GetComponentInChildren<Collider>(true);

            if (col != null)
                point = col.ClosestPoint(transform.position);
        }

        point.y = health.transform.position.y + aimHeight;
        return point;
    }

    void MoveTo(Vector3 point)
    {
        agent.isStopped = false;

        pathTimer -= Time.deltaTime;

        if (pathTimer <= 0f)
        {
            if ((point - agent.destination).sqrMagnitude > destinationUpdateDistance * destinationUpdateDistance)
                agent.SetDestination(point);

            pathTimer = pathUpdateTime;
        }

        RotateTowards(agent.steeringTarget - transform.position, walkYawOffset);
        animator.SetFloat("Speed", 1f);
    }

    void StopMovement()
    {
        if (agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
        }

        animator.SetFloat("Speed", 0f);
    }

    /// <summary>
    /// Called by the throw animation event. Launches the spear on an arc through the target's aim
    /// point with the damage rolled when the throw began; nothing is thrown if the target died
    /// since.
    /// </summary>
    public void ThrowSpear()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        UnitHealth targetHealth = FindUnitHealth(target);

        if (targetHealth == null || targetHealth.IsDead() || spearPrefab == null)
            return;

        Vector3 spawnPos = spearSpawnPoint != null
            ? spearSpawnPoint.position
            : transform.position + Vector3.up * 1.5f + transform.forward * 0.5f;

        // Flight time follows from the horizontal speed; the vertical speed then makes up for the
        // height difference and for gravity over that time.
        Vector3 delta = GetAimPoint(targetHealth) - spawnPos;
        Vector3 flat = new Vector3(delta.x, 0f, delta.z);
        float flightTime = Mathf.Max(0.1f, flat.magnitude / spearSpeed);
        Vector3 velocity = flat * (1f / flightTime);
        velocity.y = delta.y / flightTime - 0.5f * Physics.gravity.y * flightTime;

        GameObject spear = Instantiate(spearPrefab, spawnPos, Quaternion.LookRotation(velocity));
        spear.GetComponent<Rigidbody>().linearVelocity = velocity;

        spear.GetComponent<EliteSpearProjectile>().Initialize(
            enemyLayer,
            groundLayer,
            currentDamage,
            spearLifetime,
            impactVFX,
            normalDamageText,
            critTextData,
            currentThrowIsCritical,
            gameObject,
            maxHits,
            damageMultiplierPerHit
        );
    }

    /// <summary>
    /// Animation event at the end of the throw; until it runs the spearman cannot walk or throw
    /// again.
    /// </summary>
    public void EndThrow()
    {
        isThrowing = false;
    }

    void RotateTowards(Vector3 direction, float yawOffset)
    {
        direction.y = 0f;

        if (direction.sqrMagnitude < 0.01f)
            return;

        Quaternion targetRotation = Quaternion.LookRotation(direction) * Quaternion.Euler(0f, yawOffset, 0f);

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );
    }
}
