using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Bomb thrower: chases the nearest living enemy, or the enemy portal when none is left, and
/// within throwRange lobs a BomberProjectile at it on a cooldown. The bomb leaves the hand at the
/// animation event ThrowBomb and rolls its own damage on each enemy it catches.
/// </summary>
public class BomberLocomotion : MonoBehaviour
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
    public float throwRange = 14f;
    public float throwCooldown = 3f;
    public LayerMask enemyLayer;

    [Header("Damage")]
    public float minDamage = 14f;
    public float maxDamage = 22f;
    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Bomb")]
    public GameObject bombPrefab;
    public Transform bombSpawnPoint;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    NavMeshAgent agent;
    Animator animator;
    UnitHealth myHealth;

    float pathTimer;
    float throwTimer;
    float retargetTimer;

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
        Vector3 landingPoint = GetLandingPoint(targetHealth);

        // A throw already playing finishes before the bomber walks again.
        if (Vector3.Distance(transform.position, landingPoint) > throwRange && !isThrowing)
        {
            MoveTo(landingPoint);
            return;
        }

        StopMovement();
        RotateTowards(landingPoint - transform.position, throwYawOffset);

        throwTimer -= Time.deltaTime;

        if (throwTimer <= 0f && !isThrowing)
        {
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
    /// A unit's own position; for a portal, the point of its collider nearest to the bomber, so a
    /// large portal is bombed at its edge.
    /// </summary>
    Vector3 GetLandingPoint(UnitHealth health)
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

        point.y = health.transform.position.y;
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
    /// Called by the throw animation event. The bomb flies to where the target stands now;
    /// nothing is thrown if the target died since the throw began.
    /// </summary>
    public void ThrowBomb()
    {
        if (myHealth != null && myHealth.IsDead())
            return;

        UnitHealth targetHealth = FindUnitHealth(target);

        if (targetHealth == null || targetHealth.IsDead() || bombPrefab == null)
            return;

        Vector3 spawnPos = bombSpawnPoint != null
            ? bombSpawnPoint.position
            : transform.position + Vector3.up * 1.5f + transform.forward * 0.5f;

        GameObject bomb = Instantiate(bombPrefab, spawnPos, Quaternion.identity);

        bomb.GetComponent<BomberProjectile>().Initialize(
            GetLandingPoint(targetHealth),
            enemyLayer,
            minDamage,
            maxDamage,
            criticalChance,
            criticalMultiplier,
            normalDamageText,
            critTextData,
            gameObject
        );

        if (BattleSoundManager.Instance != null)
            BattleSoundManager.Instance.Play(BattleSoundType.BombThrow, transform.position);
    }

    /// <summary>
    /// Animation event at the end of the throw; until it runs the bomber cannot walk or throw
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
