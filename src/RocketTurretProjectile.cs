using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rocket fired by RocketTurretController. Flies straight and explodes once, on touching an
/// enemy-layer unit or the ground or when its lifetime runs out, damaging every living enemy in
/// the explosion radius.
/// </summary>
public class RocketTurretProjectile : MonoBehaviour
{
    [Header("Rotation")]
    public bool alignToTravelDirection = true;
    public Vector3 rotationOffsetEuler = Vector3.zero;

    private LayerMask enemyLayer;
    private LayerMask groundLayer;
    private float damage;
    private float explosionRadius;
    private float speed;
    private float lifetime;

    private Vector3 travelDirection;

    private float criticalChance;
    private float criticalMultiplier;

    private DynamicTextData normalDamageText;
    private DynamicTextData critTextData;

    private GameObject explosionVFX;
    private float explosionVFXDestroyTime;
    private AudioClip explosionSound;
    private float explosionVolume;

    private GameObject attacker;

    private float lifeTimer;
    private bool hasExploded;

    private readonly HashSet<UnitHealth> damagedTargets = new HashSet<UnitHealth>();

    /// <summary>
    /// Must be called right after Instantiate; until then speed and direction are zero and Update
    /// moves nothing. The attacker is credited with the damage, so analytics files it under the
    /// turret that fired.
    /// </summary>
    public void Initialize(
        LayerMask newEnemyLayer,
        LayerMask newGroundLayer,
        float newDamage,
        float newExplosionRadius,
        float newSpeed,
        float newLifetime,
        Vector3 newTravelDirection,
        float newCriticalChance,
        float newCriticalMultiplier,
        DynamicTextData newNormalDamageText,
        DynamicTextData newCritTextData,
        GameObject newExplosionVFX,
        float newExplosionVFXDestroyTime,
        AudioClip newExplosionSound,
        float newExplosionVolume,
        GameObject newAttacker
    )
    {
        enemyLayer = newEnemyLayer;
        groundLayer = newGroundLayer;
        damage = newDamage;
        explosionRadius = newExplosionRadius;
        speed = newSpeed;
        lifetime = newLifetime;

        travelDirection = newTravelDirection.normalized;

        criticalChance = newCriticalChance;
        criticalMultiplier = newCriticalMultiplier;
        normalDamageText = newNormalDamageText;
        critTextData = newCritTextData;

        explosionVFX = newExplosionVFX;
        explosionVFXDestroyTime = newExplosionVFXDestroyTime;
        explosionSound = newExplosionSound;
        explosionVolume = newExplosionVolume;

        attacker = newAttacker;

        lifeTimer = 0f;

        FaceTravelDirection();
    }

    private void Update()
    {
        if (hasExploded)
        {
            return;
        }

        transform.position += travelDirection * speed * Time.deltaTime;

        // A rocket that reaches the end of its lifetime explodes where it is instead of vanishing.
        lifeTimer += Time.deltaTime;

        if (lifeTimer >= lifetime)
        {
            Explode();
        }
    }

    private void FaceTravelDirection()
    {
        if (!alignToTravelDirection)
        {
            return;
        }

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
        if (hasExploded)
        {
            return;
        }

        // Unity layer mask test: bit N of the mask matches layer N.
        if (((1 << other.gameObject.layer) & groundLayer) != 0)
        {
            Explode();
            return;
        }

        // Dead units and hits without health let the rocket pass through.
        UnitHealth health = other.GetComponentInParent<UnitHealth>();

        if (health == null || health.IsDead())
        {
            return;
        }

        // As in TurretProjectile, the health owner's layer decides whether the unit is an enemy.
        if (((1 << health.gameObject.layer) & enemyLayer) == 0)
        {
            return;
        }

        Explode();
    }

    /// <summary>
    /// Runs once. Each living enemy in the radius takes one hit with its own critical roll, even
    /// when it has several colliders inside the sphere.
    /// </summary>
    private void Explode()
    {
        if (hasExploded)
        {
            return;
        }

        hasExploded = true;

        Vector3 explosionPosition = transform.position;

        Collider[] hits = Physics.OverlapSphere(
            explosionPosition,
            explosionRadius,
            enemyLayer
        );

        damagedTargets.Clear();

        foreach (Collider hit in hits)
        {
            if (hit == null)
            {
                continue;
            }

            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
            {
                health = hit.GetComponentInChildren<UnitHealth>(true);
            }

            if (health == null || health.IsDead() || damagedTargets.Contains(health))
            {
                continue;
            }

            if (((1 << health.gameObject.layer) & enemyLayer) == 0)
            {
                continue;
            }

            damagedTargets.Add(health);

            bool isCritical = Random.value < criticalChance;
            float finalDamage = damage;

            if (isCritical)
            {
                finalDamage *= criticalMultiplier;
            }

            health.TakeDamage(finalDamage, attacker);
            SpawnDamageText(health.transform.position, finalDamage, isCritical);
        }

        SpawnExplosionVFX(explosionPosition);
        PlayExplosionSound(explosionPosition);

        Destroy(gameObject);
    }

    private void SpawnDamageText(Vector3 position, float damageAmount, bool isCritical)
    {
        DynamicTextData textData =
            isCritical ? critTextData : normalDamageText;

        if (textData == null)
        {
            return;
        }

        // Rounds to a whole number for display only; the applied damage keeps its fraction.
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

    private void SpawnExplosionVFX(Vector3 position)
    {
        if (explosionVFX == null)
        {
            return;
        }

        GameObject explosionObject = Instantiate(
            explosionVFX,
            position,
            Quaternion.identity
        );

        Destroy(explosionObject, explosionVFXDestroyTime);
    }

    private void PlayExplosionSound(Vector3 position)
    {
        if (BattleSoundManager.Instance == null)
        {
            return;
        }

        if (explosionSound != null)
        {
            BattleSoundManager.Instance.PlayCustom(
                BattleSoundType.RocketExplosion,
                explosionSound,
                position,
                explosionVolume);
        }
        else
        {
            // Without a clip of its own, the manager's Rocket Explosion Sound plays at its base
            // volume.
            BattleSoundManager.Instance.Play(
                BattleSoundType.RocketExplosion,
                position,
                1f);
        }
    }
}
