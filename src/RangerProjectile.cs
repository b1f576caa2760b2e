/*
 * A homing projectile that, once configured through Initialize, flies each frame toward a point
 * above its target, spins an optional child visual, and on arrival deals damage, shows a damage
 * number and spawns a short-lived hit effect. It destroys itself when its lifetime runs out, when
 * the target or its health is missing, or when the target is already dead. Initialize must run
 * before the first Update, since with lifetime left at zero the first Update destroys it.
 */
using UnityEngine;

public class RangerProjectile : MonoBehaviour
{
    private Transform target;
    private UnitHealth targetHealth;
    private GameObject attacker;

    private float damage;
    private bool isCritical;
    private float speed;
    private float hitDistance;
    private float lifetime;

    private GameObject hitEffectPrefab;
    private DynamicTextData normalDamageText;
    private DynamicTextData critTextData;

    [Header("Visual Spin")]
    public Transform arrowVisual;
    public bool enableSpin = true;
    public float spinSpeed = 1440f;

    public bool spinX = false;
    public bool spinY = false;
    public bool spinZ = true;

    private float timer;

    public void Initialize(
        Transform newTarget,
        float newDamage,
        bool newIsCritical,
        float newSpeed,
        float newHitDistance,
        float newLifetime,
        GameObject newHitEffectPrefab,
        DynamicTextData newNormalDamageText,
        DynamicTextData newCritTextData,
        GameObject newAttacker)
    {
        target = newTarget;
        damage = newDamage;
        isCritical = newIsCritical;
        speed = newSpeed;
        hitDistance = newHitDistance;
        lifetime = newLifetime;
        hitEffectPrefab = newHitEffectPrefab;
        normalDamageText = newNormalDamageText;
        critTextData = newCritTextData;
        attacker = newAttacker;

        // Health is searched on the target, then its parents, then its children including inactive
        // ones; if none is found, the next Update destroys the projectile.
        if (target != null)
        {
            targetHealth = target.GetComponent<UnitHealth>();
        }

        if (targetHealth == null && target != null)
        {
            targetHealth = target.GetComponentInParent<UnitHealth>();
        }

        if (targetHealth == null && target != null)
        {
            targetHealth = target.GetComponentInChildren<UnitHealth>(true);
        }

        // Falls back to the first child as the spinning visual when none is assigned.
        if (arrowVisual == null && transform.childCount > 0)
        {
            arrowVisual = transform.GetChild(0);
        }
    }

    private void Update()
    {
        timer += Time.deltaTime;

        if (timer >= lifetime)
        {
            Destroy(gameObject);
            return;
        }

        if (target == null || targetHealth == null || targetHealth.IsDead())
        {
            Destroy(gameObject);
            return;
        }

        // Aims 1.2 units above the target's pivot; the squared comparison avoids a square root, so
        // a hitDistance of 0.5 hits once the squared distance is at most 0.25.
        Vector3 targetPoint = target.position + Vector3.up * 1.2f;
        Vector3 direction = targetPoint - transform.position;

        if (direction.sqrMagnitude <= hitDistance * hitDistance)
        {
            HitTarget(targetPoint);
            return;
        }

        // Moves speed times frame time along the direction measured before this step; the hit is
        // tested again next frame.
        transform.position += direction.normalized * speed * Time.deltaTime;

        if (direction.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(direction);
        }

        SpinVisual();
    }

    private void SpinVisual()
    {
        if (!enableSpin || arrowVisual == null)
        {
            return;
        }

        Vector3 axis = Vector3.zero;

        if (spinX)
        {
            axis += Vector3.right;
        }

        if (spinY)
        {
            axis += Vector3.up;
        }

        if (spinZ)
        {
            axis += Vector3.forward;
        }

        // Setting more than one axis flag spins about their normalized sum, so X and Z together
        // turn about the diagonal at spinSpeed degrees per second.
        if (axis == Vector3.zero)
        {
            return;
        }

        arrowVisual.Rotate(
            axis.normalized,
            spinSpeed * Time.deltaTime,
            Space.Self
        );
    }

    private void HitTarget(Vector3 hitPosition)
    {
        // Damage and text only apply to a living target, while the effect and self-destruction
        // happen either way.
        if (targetHealth != null && !targetHealth.IsDead())
        {
            targetHealth.TakeDamage(damage, attacker);
            SpawnDamageText(hitPosition);
        }

        if (hitEffectPrefab != null)
        {
            GameObject hitEffect = Instantiate(
                hitEffectPrefab,
                hitPosition,
                Quaternion.identity
            );

            Destroy(hitEffect, 2f);
        }

        Destroy(gameObject);
    }

    private void SpawnDamageText(Vector3 position)
    {
        // A missing text style for the chosen case shows no number.
        DynamicTextData dataToUse = isCritical ? critTextData : normalDamageText;

        if (dataToUse == null)
        {
            return;
        }

        // The format rounds to a whole number, so 12.6 damage shows "13", or "CRIT! 13" on a
        // critical hit.
        string displayText = damage.ToString("0");

        if (isCritical)
        {
            displayText = "CRIT! " + displayText;
        }

        DynamicTextManager.CreateText(
            position + Vector3.up * 0.8f,
            displayText,
            dataToUse
        );
    }
}
