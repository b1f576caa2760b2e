/*
 * Moves a projectile in a straight line along the direction given at Initialize, at constant
 * speed, by shifting its transform each frame, and removes it after its lifetime. A trigger
 * contact with the ground layer destroys it with an impact effect. A contact with a living unit
 * whose health object is on the enemy layer applies damage with a possible critical multiplier,
 * shows a floating number, then destroys it the same way. Initialize must be called right after
 * spawning; until then speed is zero and it does not move.
 */
using UnityEngine;

public class TurretProjectile : MonoBehaviour
{
    [Header("Rotation")]
    public bool alignToTravelDirection = true;
    public Vector3 rotationOffsetEuler = new Vector3(90f, 0f, 0f);

    [Header("Impact")]
    public GameObject impactVFX;
    public float impactVFXDestroyTime = 2f;

    private LayerMask enemyLayer;
    private LayerMask groundLayer;
    private float damage;
    private float speed;
    private float lifetime;

    private float criticalChance;
    private float criticalMultiplier;

    private DynamicTextData normalDamageText;
    private DynamicTextData critTextData;

    private Vector3 travelDirection;

    // Set on the first impact; Destroy is deferred, so later triggers this step must not hit again.
    private bool spent;

    public void Initialize(
        LayerMask newEnemyLayer,
        LayerMask newGroundLayer,
        float newDamage,
        float newSpeed,
        float newLifetime,
        Vector3 newTravelDirection,
        float newCriticalChance,
        float newCriticalMultiplier,
        DynamicTextData newNormalDamageText,
        DynamicTextData newCritTextData
    )
    {
        enemyLayer = newEnemyLayer;
        groundLayer = newGroundLayer;
        damage = newDamage;
        speed = newSpeed;
        lifetime = newLifetime;

        // Normalized so the distance per frame depends only on speed.
        travelDirection = newTravelDirection.normalized;

        criticalChance = newCriticalChance;
        criticalMultiplier = newCriticalMultiplier;
        normalDamageText = newNormalDamageText;
        critTextData = newCritTextData;

        FaceTravelDirection();

        Destroy(gameObject, lifetime);
    }

    private void Update()
    {
        transform.position += travelDirection * speed * Time.deltaTime;
        FaceTravelDirection();
    }

    private void FaceTravelDirection()
    {
        if (!alignToTravelDirection)
        {
            return;
        }

        // Skips near-zero directions, where LookRotation has no heading; the rotation then stays
        // as spawned.
        if (travelDirection.sqrMagnitude <= 0.01f)
        {
            return;
        }

        transform.rotation =
            Quaternion.LookRotation(travelDirection) *
            Quaternion.Euler(rotationOffsetEuler);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (spent)
        {
            return;
        }

        // Shifts the collider's layer into a bit and tests it against the mask. Ground is checked
        // before any unit lookup.
        if (((1 << other.gameObject.layer) & groundLayer) != 0)
        {
            spent = true;
            SpawnImpact();
            Destroy(gameObject);
            return;
        }

        // Colliders with no living UnitHealth above them are ignored and the projectile keeps
        // flying.
        UnitHealth health = other.GetComponentInParent<UnitHealth>();

        if (health == null || health.IsDead())
        {
            return;
        }

        // The layer test uses the health object's layer, not the struck collider's.
        if (((1 << health.gameObject.layer) & enemyLayer) == 0)
        {
            return;
        }

        // Random.value lies between 0 and 1, so a chance of 0.12 crits about 12 percent of hits;
        // 15 damage then becomes 30.
        bool isCritical = Random.value < criticalChance;
        float finalDamage = damage;

        if (isCritical)
        {
            finalDamage *= criticalMultiplier;
        }

        // Marked spent before damage is applied, so another trigger in the same step cannot hit
        // again.
        spent = true;
        health.TakeDamage(finalDamage);
        SpawnDamageText(other.transform.position, finalDamage, isCritical);

        SpawnImpact();
        Destroy(gameObject);
    }

    private void SpawnDamageText(Vector3 position, float damageAmount, bool isCritical)
    {
        // Nothing is shown when the style matching the hit type is unassigned.
        DynamicTextData textData =
            isCritical ? critTextData : normalDamageText;

        if (textData == null)
        {
            return;
        }

        // Rounds to a whole number, so 14.6 shows as "15" and a crit reads "CRIT! 30". The text
        // goes 2 units above the struck collider's object.
        string message = damageAmount.ToString("0");

        if (isCritical)
        {
            message = "CRIT! " + message;
        }

        DynamicTextManager.CreateText(
            position + Vector3.up * 2f,
            message,
            textData
        );
    }

    /// <summary>
    /// Spawns the impact effect unrotated at the projectile's position and removes it after
    /// impactVFXDestroyTime.
    /// </summary>
    private void SpawnImpact()
    {
        if (impactVFX == null)
        {
            return;
        }

        GameObject impactObject = Instantiate(
            impactVFX,
            transform.position,
            Quaternion.identity
        );

        Destroy(impactObject, impactVFXDestroyTime);
    }
}
