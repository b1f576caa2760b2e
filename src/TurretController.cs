/*
 * Turret behaviour that picks a random living unit within range on the enemy layer, turns its head
 * toward that unit and fires projectiles at a fixed rate. Update drives everything: it counts down
 * a retarget timer and a fire timer, picks a new target when the timer runs out or the current one
 * is gone or dead, then rotates and shoots. Rotation and shooting share one aim point. That point
 * is the target's position raised by a height that depends on whether the target is a hero, and it
 * can be led along the target's velocity by the projectile's estimated flight time. Each shot
 * spawns a projectile and passes it the rolled damage, speed, layers, crit settings and text
 * styles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class TurretController : MonoBehaviour
{
    /// <summary>
    /// Layers searched for targets; also passed to each projectile, which checks the struck unit's
    /// layer against it.
    /// </summary>
    public LayerMask enemyLayer;
    [Header("Targeting")]
    public float range = 25f;
    /// <summary>
    /// Seconds between target picks; when this elapses a living target can be swapped for another
    /// random one.
    /// </summary>
    public float retargetTime = 1f;

    [Header("Aim Height")]
    public float heroAimHeight = 1.4f;

    public float normalUnitAimHeight = 0.75f;

    [Header("Aiming")]
    public bool aimWithPitch = true;
    public float rotationSpeed = 8f;

    [Header("Predictive Aim")]
    public bool usePredictiveAim = true;

    /// <summary>
    /// Multiplier on the lead distance; 1 leads by exactly velocity times estimated flight time.
    /// </summary>
    public float predictionStrength = 1f;

    /// <summary>
    /// Cap on the flight time used for leading; at projectileSpeed 25 it takes effect beyond 37.5
    /// units.
    /// </summary>
    public float maxPredictionTime = 1.5f;

    /// <summary>
    /// Speed assumed along the target's forward axis when it has neither a non-kinematic Rigidbody
    /// nor an active agent on the NavMesh.
    /// </summary>
    public float fallbackTargetSpeed = 4f;

    [Header("Side Target Assist")]
    public bool useSideTargetAssist = true;

    /// <summary>
    /// Added to predictionStrength for targets moving across the line of fire.
    /// </summary>
    public float sideTargetPredictionBonus = 0.35f;

    /// <summary>
    /// In degrees; with 55 the bonus applies when the movement direction is between 55 and 125
    /// degrees from the turret-to-target direction.
    /// </summary>
    public float sideAngleThreshold = 55f;

    /// <summary>
    /// Shots per second; 2 gives one shot every 0.5 s.
    /// </summary>
    public float fireRate = 2f;
    public float projectileSpeed = 25f;
    public float projectileLifetime = 5f;

    /// <summary>
    /// Applied after LookRotation so a model whose length runs along another axis still points
    /// along the shot.
    /// </summary>
    public Vector3 projectileRotationOffsetEuler = new Vector3(90f, 0f, 0f);

    [Header("Damage")]
    public float minDamage = 10f;
    public float maxDamage = 20f;

    [Header("Critical")]
    public float criticalChance = 0.12f;
    public float criticalMultiplier = 2f;

    [Header("Shooting")]
    public GameObject projectilePrefab;
    public GameObject muzzleFlashPrefab;

    [Header("Projectile Collision")]
    public LayerMask groundLayer;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;

    [Header("References")]
    public Transform turretHead;
    public Transform shootPoint;

    /// <summary>
    /// Same correction for the head model, applied after LookRotation in RotateTowardsTarget.
    /// </summary>
    public Vector3 turretRotationOffsetEuler = Vector3.zero;

    /// <summary>
    /// Holds the transform carrying the unit's UnitHealth, which may differ from the collider that
    /// was found.
    /// </summary>
    private Transform currentTarget;
    /// <summary>
    /// Starts at zero and keeps falling while there is no target, so the first frame with a target
    /// fires at once.
    /// </summary>
    private float fireTimer;
    /// <summary>
    /// Starting at zero forces a search on the first Update.
    /// </summary>
    private float retargetTimer;

    private void Update()
    {
        retargetTimer -= Time.deltaTime;
        fireTimer -= Time.deltaTime;

        // Null or dead targets trigger a search at once instead of waiting out the timer. The
        // timer resets even when nothing is found, but a null target repeats the search next
        // frame.
        if (retargetTimer <= 0f || currentTarget == null || TargetIsDead(currentTarget))
        {
            FindRandomTarget();
            retargetTimer = retargetTime;
        }

        if (currentTarget == null)
        {
            return;
        }

        RotateTowardsTarget();

        if (fireTimer <= 0f)
        {
            Shoot();
            // Interval is set from now rather than added to the leftover, so overshoot is dropped.
            // It is reset even when Shoot returned early. A fireRate of zero gives an infinite
            // interval and no further shots.
            fireTimer = 1f / fireRate;
        }
    }

    /// <summary>
    /// A target with no UnitHealth on itself or a parent counts as alive; only a found and dead
    /// health ends it.
    /// </summary>
    private bool TargetIsDead(Transform target)
    {
        if (target == null)
        {
            return true;
        }

        UnitHealth health = target.GetComponent<UnitHealth>();

        if (health == null)
        {
            health = target.GetComponentInParent<UnitHealth>();
        }

        return health != null && health.IsDead();
    }

    /// <summary>
    /// Counts as a hero if either hero locomotion component is on the target or a parent; this
    /// picks the aim height.
    /// </summary>
    private bool TargetIsHero(Transform target)
    {
        if (target == null)
        {
            return false;
        }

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
    /// Returns the turret's own position when nothing is targeted. Example: a target 20 units from
    /// the shoot point with projectileSpeed 25 gives 0.8 s. Moving at 4 units/s sideways with
    /// strength 1 plus a 0.35 bonus, the lead is 4 × 0.8 × 1.35 = 4.32 units.
    /// </summary>
    private Vector3 GetTargetAimPosition()
    {
        if (currentTarget == null)
        {
            return transform.position;
        }

        Vector3 baseAimPoint =
            currentTarget.position + Vector3.up * GetAimHeight();

        if (!usePredictiveAim || shootPoint == null)
        {
            return baseAimPoint;
        }

        Vector3 targetVelocity = GetTargetVelocity(currentTarget);

        float distanceToTarget =
            Vector3.Distance(shootPoint.position, baseAimPoint);

        // Distance is measured to the unled point, so this is an estimate; the Max keeps the
        // divisor positive.
        float estimatedTravelTime =
            distanceToTarget / Mathf.Max(projectileSpeed, 0.01f);

        estimatedTravelTime = Mathf.Clamp(
            estimatedTravelTime,
            0f,
            maxPredictionTime
        );

        float finalPredictionStrength = predictionStrength;

        if (useSideTargetAssist)
        {
            finalPredictionStrength += GetSideTargetBonus(targetVelocity);
        }

        return baseAimPoint + targetVelocity * estimatedTravelTime * finalPredictionStrength;
    }

    /// <summary>
    /// Near-still targets get no bonus: a squared speed of 0.1 or less is about 0.32 units/s.
    /// Targets moving mostly toward or away from the turret get none either.
    /// </summary>
    private float GetSideTargetBonus(Vector3 targetVelocity)
    {
        if (shootPoint == null || currentTarget == null)
        {
            return 0f;
        }

        if (targetVelocity.sqrMagnitude <= 0.1f)
        {
            return 0f;
        }

        Vector3 turretToTarget =
            (currentTarget.position - shootPoint.position).normalized;

        Vector3 targetMoveDirection =
            targetVelocity.normalized;

        float angle =
            Vector3.Angle(turretToTarget, targetMoveDirection);

        // Vector3.Angle lies between 0 and 180, so moving straight away (0) or straight at the
        // turret (180) falls outside the window.
        if (angle >= sideAngleThreshold && angle <= 180f - sideAngleThreshold)
        {
            return sideTargetPredictionBonus;
        }

        return 0f;
    }

    /// <summary>
    /// Velocity source order: a non-kinematic Rigidbody, then an active NavMeshAgent on the
    /// NavMesh, then an assumed forward speed, so a target with neither is still led.
    /// </summary>
    private Vector3 GetTargetVelocity(Transform target)
    {
        if (target == null)
        {
            return Vector3.zero;
        }

        Rigidbody rb = target.GetComponent<Rigidbody>();

        if (rb == null)
        {
            rb = target.GetComponentInParent<Rigidbody>();
        }

        if (rb != null && !rb.isKinematic)
        {
            return rb.linearVelocity;
        }

        NavMeshAgent agent = target.GetComponent<NavMeshAgent>();

        if (agent == null)
        {
            agent = target.GetComponentInParent<NavMeshAgent>();
        }

        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            return agent.velocity;
        }

        return target.forward * fallbackTargetSpeed;
    }

    /// <summary>
    /// Maps each collider in range on enemyLayer to its UnitHealth, looking in parents first and
    /// then in children including inactive ones. Dead units are dropped and one target is picked
    /// uniformly. A unit with several colliders appears once per collider, so it is more likely to
    /// be chosen.
    /// </summary>
    private void FindRandomTarget()
    {
        Collider[] hits = Physics.OverlapSphere(
            transform.position,
            range,
            enemyLayer
        );

        List<Transform> validTargets = new List<Transform>();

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

            validTargets.Add(health.transform);
        }

        if (validTargets.Count == 0)
        {
            currentTarget = null;
            return;
        }

        // The int overload excludes the upper bound, so indices run from 0 to Count-1.
        currentTarget = validTargets[Random.Range(0, validTargets.Count)];
    }

    private void RotateTowardsTarget()
    {
        if (turretHead == null || currentTarget == null)
        {
            return;
        }

        Vector3 aimPosition = GetTargetAimPosition();

        Vector3 direction = aimPosition - turretHead.position;

        // Dropping the vertical part keeps the head level so it turns only around the vertical
        // axis.
        if (!aimWithPitch)
        {
            direction.y = 0f;
        }

        // Skips near-zero directions, where LookRotation has no defined heading.
        if (direction.sqrMagnitude <= 0.01f)
        {
            return;
        }

        Quaternion targetRotation =
            Quaternion.LookRotation(direction.normalized) *
            Quaternion.Euler(turretRotationOffsetEuler);

        // Moves a fraction of the remaining angle each frame, clamped at 1. At 60 fps and speed 8
        // that is about 13 percent, so the head eases in and can trail a fast target.
        turretHead.rotation = Quaternion.Slerp(
            turretHead.rotation,
            targetRotation,
            Time.deltaTime * rotationSpeed
        );
    }

    private void Shoot()
    {
        if (projectilePrefab == null || shootPoint == null || currentTarget == null)
        {
            return;
        }

        // Aims from the shoot point at the same led point no matter where the head faces, so shots
        // can leave before the turn finishes.
        Vector3 aimPosition = GetTargetAimPosition();

        Vector3 direction =
            (aimPosition - shootPoint.position).normalized;

        Quaternion projectileRotation =
            Quaternion.LookRotation(direction) *
            Quaternion.Euler(projectileRotationOffsetEuler);

        GameObject projectileObject = Instantiate(
            projectilePrefab,
            shootPoint.position,
            projectileRotation
        );

        TurretProjectile projectile =
            projectileObject.GetComponent<TurretProjectile>();

        if (projectile == null)
        {
            // Adds the component when the prefab lacks it, so any prefab can be fired.
            projectile = projectileObject.AddComponent<TurretProjectile>();
        }

        // The float overload includes both bounds, so damage ranges from minDamage to maxDamage.
        float rolledDamage = Random.Range(minDamage, maxDamage);

        projectile.Initialize(
            enemyLayer,
            groundLayer,
            rolledDamage,
            projectileSpeed,
            projectileLifetime,
            direction,
            criticalChance,
            criticalMultiplier,
            normalDamageText,
            critTextData
        );

        if (BattleSoundManager.Instance != null)
        {
            BattleSoundManager.Instance.Play(
                BattleSoundType.TurretShot,
                transform.position,
                1f
            );
        }

        if (muzzleFlashPrefab != null)
        {
            GameObject flash = Instantiate(
                muzzleFlashPrefab,
                shootPoint.position,
                Quaternion.LookRotation(direction)
            );

            Destroy(flash, 2f);
        }
    }

    /// <summary>
    /// Editor-only markers: cyan range sphere, red 3-unit ray along shootPoint's forward, and a
    /// yellow sphere and line at the current aim point.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, range);

        if (shootPoint != null)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawRay(shootPoint.position, shootPoint.forward * 3f);
        }

        if (currentTarget != null && shootPoint != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(GetTargetAimPosition(), 0.35f);
            Gizmos.DrawLine(shootPoint.position, GetTargetAimPosition());
        }
    }
}
