/*
 * Drives a thrown spear that can pierce up to maxHits enemy units, striking each at most once,
 * with damage shrinking by a fixed factor on every hit, and that either sticks into the ground or
 * is destroyed when it reaches ground. Initialize supplies the layers, damage and attacker, and
 * must run before the first FixedUpdate, because both masks otherwise stay at zero and the sweeps
 * find nothing. Each FixedUpdate sphere-casts from the previous physics position to the current
 * one, first against enemies (nearest first) and then against ground, so a fast spear cannot pass
 * between targets. OnTriggerEnter feeds the same TryHitEnemy path as the sweep. Update counts the
 * lifetime and turns the spear to face its velocity until it sticks.
 */
using System.Collections.Generic;
using UnityEngine;

public class EliteSpearProjectile : MonoBehaviour
{
    public GameObject impactVFX;
    public float hitDamage = 18f;
    public float lifetime = 5f;

    [Header("Floating Text")]
    public DynamicTextData normalDamageText;
    public DynamicTextData critTextData;
    public bool isCriticalHit;

    [Header("Piercing")]
    [Min(1)]
    public int maxHits = 3;

    [Range(0f, 1f)]
    public float damageMultiplierPerHit = 0.75f;

    [Header("Enemy Sweep")]
    [Tooltip("Radius used to sweep between physics frames so fast spears do not tunnel through enemies.")]
    [Min(0.01f)]
    public float enemySweepRadius = 0.14f;

    [Header("Ground Detection")]
    public float groundCheckRadius = 0.25f;
    public float groundStickOffset = 0.05f;
    public bool stickOnGroundHit = true;

    [Header("Ground Safety")]
    public float ignoreGroundCheckTime = 0.15f;
    public float minimumTravelDistanceBeforeGroundCheck = 1.5f;

    [Header("Debug")]
    public bool debugGroundCheck = false;

    [Header("Rotation Fix")]
    public Vector3 rotationOffsetEuler = new Vector3(90f, 0f, 0f);
    public bool alignToVelocity = true;

    /// <summary>
    /// These masks are set only through Initialize; at their zero default, both sweeps match no
    /// layer.
    /// </summary>
    private LayerMask enemyLayer;
    private LayerMask groundLayer;

    private Rigidbody rb;
    private Collider spearCollider;
    private Vector3 lastPosition;
    private Vector3 spawnPosition;
    /// <summary>
    /// Holds every unit already struck, so a unit with several colliders, or one reported by both
    /// the sweep and the trigger, takes damage once.
    /// </summary>
    private readonly HashSet<UnitHealth> hitEnemies = new HashSet<UnitHealth>();
    /// <summary>
    /// Fixed buffer reused by SphereCastNonAlloc; if more than 32 colliders lie along one step, the
    /// rest are not reported.
    /// </summary>
    private readonly RaycastHit[] enemySweepHits = new RaycastHit[32];
    private float timer;
    private int hitCount;
    private bool stuckToGround;

    private GameObject attacker;
    private UnitHealth attackerHealth;

    public void Initialize(
        LayerMask newEnemyLayer,
        LayerMask newGroundLayer,
        float newDamage,
        float newLifetime,
        GameObject newImpactVFX,
        DynamicTextData newNormalDamageText,
        DynamicTextData newCritTextData,
        bool newIsCriticalHit,
        GameObject newAttacker,
        int newMaxHits,
        float newDamageMultiplierPerHit)
    {
        enemyLayer = newEnemyLayer;
        groundLayer = newGroundLayer;
        hitDamage = newDamage;
        lifetime = newLifetime;
        impactVFX = newImpactVFX;
        normalDamageText = newNormalDamageText;
        critTextData = newCritTextData;
        isCriticalHit = newIsCriticalHit;
        attacker = newAttacker;
        // At least one hit is allowed, and the multiplier is clamped to 0..1 so damage never grows
        // along the pierce.
        maxHits = Mathf.Max(1, newMaxHits);
        damageMultiplierPerHit = Mathf.Clamp01(newDamageMultiplierPerHit);
        // Resolved once here so TryHitEnemy can skip the thrower's own unit.
        attackerHealth = FindUnitHealth(attacker);
    }

    void Start()
    {
        rb = GetComponent<Rigidbody>();
        spearCollider = GetComponent<Collider>();
        // Seeding lastPosition here makes the first sweep cover only the movement after Start.
        lastPosition = transform.position;
        spawnPosition = transform.position;

        if (spearCollider != null)
            spearCollider.isTrigger = true;

        if (rb != null)
        {
            rb.useGravity = true;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }

    void Update()
    {
        // The same timer also holds back ground checks during the first ignoreGroundCheckTime
        // seconds.
        timer += Time.deltaTime;
        if (timer >= lifetime)
        {
            Destroy(gameObject);
            return;
        }

        // Once stuck, the rigidbody is stopped, so the spear keeps the orientation it had at
        // impact.
        if (!stuckToGround)
            AlignToVelocity();
    }

    void FixedUpdate()
    {
        if (stuckToGround)
            return;

        Vector3 currentPosition = transform.position;
        // Enemies are swept before ground, so a spear that passes through a unit and into the
        // floor in one step still damages the unit.
        CheckEnemiesBetweenFrames(currentPosition);

        // A spent spear already has Destroy queued, and this return keeps it from also sticking or
        // spawning ground VFX in the same step.
        if (hitCount >= maxHits)
            return;

        CheckGroundBetweenFrames(currentPosition);

        lastPosition = currentPosition;
    }

    void CheckEnemiesBetweenFrames(Vector3 currentPosition)
    {
        Vector3 movement = currentPosition - lastPosition;
        float distance = movement.magnitude;

        // Skips a step with almost no movement, where the normalized direction would be
        // meaningless.
        if (distance <= 0.001f)
            return;

        // The cast reaches 0.05 past the current position and includes trigger colliders, so units
        // with trigger hitboxes are found too.
        int total = Physics.SphereCastNonAlloc(
            lastPosition,
            enemySweepRadius,
            movement.normalized,
            enemySweepHits,
            distance + 0.05f,
            enemyLayer,
            QueryTriggerInteraction.Collide
        );

        // Sorting nearest first means that when maxHits runs out, the units struck are the first
        // ones along the path.
        SortSweepHitsByDistance(total);

        for (int i = 0; i < total; i++)
        {
            Collider hitCollider = enemySweepHits[i].collider;
            if (hitCollider == null)
                continue;

            // A collider already overlapping the sphere at the start of the cast comes back with a
            // zero point, so the closest point to the spear is used instead.
            Vector3 hitPoint = enemySweepHits[i].point != Vector3.zero
                ? enemySweepHits[i].point
                : hitCollider.ClosestPoint(currentPosition);

            TryHitEnemy(hitCollider, hitPoint);

            if (hitCount >= maxHits)
                return;
        }
    }

    /// <summary>
    /// In-place insertion sort by distance over the first hitTotal entries, for example distances
    /// 2.0, 0.5, 1.2 become 0.5, 1.2, 2.0, with no allocation.
    /// </summary>
    void SortSweepHitsByDistance(int hitTotal)
    {
        for (int i = 1; i < hitTotal; i++)
        {
            RaycastHit currentHit = enemySweepHits[i];
            int previousIndex = i - 1;

            while (previousIndex >= 0 && enemySweepHits[previousIndex].distance > currentHit.distance)
            {
                enemySweepHits[previousIndex + 1] = enemySweepHits[previousIndex];
                previousIndex--;
            }

            enemySweepHits[previousIndex + 1] = currentHit;
        }
    }

    void CheckGroundBetweenFrames(Vector3 currentPosition)
    {
        // Both guards keep a spear thrown near the ground from sticking at its own launch point.
        if (timer < ignoreGroundCheckTime)
            return;

        // Straight-line distance from the spawn point, not the length of the path flown.
        if (Vector3.Distance(spawnPosition, currentPosition) < minimumTravelDistanceBeforeGroundCheck)
            return;

        Vector3 movement = currentPosition - lastPosition;
        float distance = movement.magnitude;

        if (distance <= 0.001f)
            return;

        // Only the first ground hit along the step is used; trigger colliders on ground layers are
        // ignored, and the cast reaches 0.2 past the current position.
        if (!Physics.SphereCast(
            lastPosition,
            groundCheckRadius,
            movement.normalized,
            out RaycastHit hit,
            distance + 0.2f,
            groundLayer,
            QueryTriggerInteraction.Ignore))
        {
            return;
        }

        if (debugGroundCheck)
        {
            Debug.Log(
                gameObject.name +
                " hit ground: " +
                hit.collider.name +
                " | Layer: " +
                LayerMask.LayerToName(hit.collider.gameObject.layer)
            );
        }

        StickToGround(hit);
    }

    void StickToGround(RaycastHit hit)
    {
        if (!stickOnGroundHit)
        {
            // With sticking disabled, a ground hit removes the spear without impact VFX.
            Destroy(gameObject);
            return;
        }

        stuckToGround = true;

        // Lifts the spear slightly off the surface along its normal, for example 0.05 units above
        // a flat floor.
        transform.position = hit.point + hit.normal * groundStickOffset;

        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.useGravity = false;
            // Made kinematic so physics no longer moves it, and the collider is disabled so no
            // further trigger hits occur; the lifetime check in Update still destroys it later.
            rb.isKinematic = true;
        }

        if (spearCollider != null)
            spearCollider.enabled = false;

        SpawnImpactVFX(hit.point);
    }

    void AlignToVelocity()
    {
        if (!alignToVelocity || rb == null)
            return;

        Vector3 velocity = rb.linearVelocity;

        // Below a squared speed of 0.1 (about 0.32 units per second) the direction is unreliable,
        // so rotation is left unchanged.
        if (velocity.sqrMagnitude > 0.1f)
        {
            Quaternion lookRotation = Quaternion.LookRotation(velocity.normalized);
            // The offset is applied after the look rotation, so it acts in the spear's own frame.
            transform.rotation = lookRotation * Quaternion.Euler(rotationOffsetEuler);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (other == null)
            return;

        // The closest point on the other collider to the spear's centre stands in for the contact
        // point.
        Vector3 hitPoint = other.ClosestPoint(transform.position);
        TryHitEnemy(other, hitPoint);
    }

    bool TryHitEnemy(Collider other, Vector3 hitPoint)
    {
        // A spent spear waits for its deferred Destroy; trigger callbacks still arriving until then
        // must not strike past maxHits.
        if (other == null || hitCount >= maxHits)
            return false;

        // The collider's own layer must be in enemyLayer, even when the UnitHealth sits on a
        // parent.
        if ((enemyLayer & (1 << other.gameObject.layer)) == 0)
            return false;

        UnitHealth health = other.GetComponentInParent<UnitHealth>();

        if (health == null)
            health = other.GetComponentInChildren<UnitHealth>(true);

        if (health == null || health.IsDead())
            return false;

        // The thrower is never damaged by its own spear.
        if (health == attackerHealth)
            return false;

        // Add returns false for a unit already struck by this spear.
        if (!hitEnemies.Add(health))
            return false;

        // Exponential falloff by hits already landed: with 18 damage and 0.75, hits deal 18, 13.5
        // and 10.125.
        float finalDamage = hitDamage * Mathf.Pow(damageMultiplierPerHit, hitCount);
        health.TakeDamage(finalDamage, attacker);
        SpawnDamageText(hitPoint, finalDamage);
        SpawnImpactVFX(hitPoint);
        // Incremented after the damage is computed, so the first hit uses exponent 0 and deals
        // full damage.
        hitCount++;

        if (BattleSoundManager.Instance != null)
            BattleSoundManager.Instance.Play(isCriticalHit ? BattleSoundType.Critical : BattleSoundType.Hit, hitPoint);

        // Destroy takes effect after this frame, which is why the hitCount guard at the top of
        // this method is still needed.
        if (hitCount >= maxHits)
            Destroy(gameObject);

        return true;
    }

    /// <summary>
    /// Checks the object itself, then its parents, then its children, including inactive ones.
    /// </summary>
    UnitHealth FindUnitHealth(GameObject obj)
    {
        if (obj == null)
            return null;

        UnitHealth ownHealth = obj.GetComponent<UnitHealth>();
        if (ownHealth != null)
            return ownHealth;

        UnitHealth parentHealth = obj.GetComponentInParent<UnitHealth>();
        if (parentHealth != null)
            return parentHealth;

        return obj.GetComponentInChildren<UnitHealth>(true);
    }

    void SpawnDamageText(Vector3 position, float damageAmount)
    {
        DynamicTextData textData = isCriticalHit ? critTextData : normalDamageText;

        if (textData == null)
            return;

        // Rounds to a whole number, for example 10.125 is shown as 10.
        string text = damageAmount.ToString("0");

        if (isCriticalHit)
            text = "CRIT! " + text;

        // The text appears two units above the hit point.
        DynamicTextManager.CreateText(position + Vector3.up * 2f, text, textData);
    }

    void SpawnImpactVFX(Vector3 position)
    {
        if (impactVFX == null)
            return;

        GameObject vfx = Instantiate(impactVFX, position, Quaternion.identity);
        // The impact effect is removed after two seconds.
        Destroy(vfx, 2f);
    }

    void OnDrawGizmosSelected()
    {
        // Red shows the ground-check radius and yellow the enemy-sweep radius.
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, groundCheckRadius);

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, enemySweepRadius);
    }
}
