using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bomb lobbed by a BomberLocomotion: flies on an arc to the point it was thrown at and explodes
/// there, damaging every living enemy within explosionRadius once, each with its own damage and
/// critical roll, credited to the bomber.
/// </summary>
public class BomberProjectile : MonoBehaviour
{
    [Header("Flight")]
    public float speed = 14f;
    public float arcHeight = 3f;

    [Header("Explosion")]
    public float explosionRadius = 4f;
    public GameObject explosionVFX;
    public float explosionVFXDestroyTime = 3f;

    private Vector3 startPosition;
    private Vector3 landingPoint;
    private float flightTime;
    private float timer;

    private LayerMask enemyLayer;
    private float minDamage;
    private float maxDamage;
    private float criticalChance;
    private float criticalMultiplier;

    private DynamicTextData normalDamageText;
    private DynamicTextData critTextData;
    private GameObject attacker;

    /// <summary>
    /// Must be called right after Instantiate; the flight starts from the bomb's position at that
    /// moment.
    /// </summary>
    public void Initialize(
        Vector3 newLandingPoint,
        LayerMask newEnemyLayer,
        float newMinDamage,
        float newMaxDamage,
        float newCriticalChance,
        float newCriticalMultiplier,
        DynamicTextData newNormalDamageText,
        DynamicTextData newCritTextData,
        GameObject newAttacker)
    {
        startPosition = transform.position;
        landingPoint = newLandingPoint;
        enemyLayer = newEnemyLayer;
        minDamage = newMinDamage;
        maxDamage = newMaxDamage;
        criticalChance = newCriticalChance;
        criticalMultiplier = newCriticalMultiplier;
        normalDamageText = newNormalDamageText;
        critTextData = newCritTextData;
        attacker = newAttacker;

        flightTime = Mathf.Max(0.1f, Vector3.Distance(startPosition, landingPoint) / speed);
    }

    private void Update()
    {
        timer += Time.deltaTime;

        // The straight line to the landing point is lifted by a parabola that peaks at arcHeight
        // halfway and is zero at both ends.
        float t = Mathf.Clamp01(timer / flightTime);
        transform.position = Vector3.Lerp(startPosition, landingPoint, t) + Vector3.up * (arcHeight * 4f * t * (1f - t));

        if (t >= 1f)
            Explode();
    }

    private void Explode()
    {
        // A unit with several colliders in the blast is damaged once.
        HashSet<UnitHealth> damaged = new HashSet<UnitHealth>();

        foreach (Collider hit in Physics.OverlapSphere(transform.position, explosionRadius, enemyLayer))
        {
            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
                health = hit.GetComponentInChildren<UnitHealth>(true);

            if (health == null || health.IsDead() || !damaged.Add(health))
                continue;

            bool isCritical = Random.value < criticalChance;
            float damage = Random.Range(minDamage, maxDamage);

            if (isCritical)
                damage *= criticalMultiplier;

            health.TakeDamage(damage, attacker);
            SpawnDamageText(health.transform.position, damage, isCritical);
        }

        if (explosionVFX != null)
        {
            GameObject vfx = Instantiate(explosionVFX, transform.position, Quaternion.identity);
            Destroy(vfx, explosionVFXDestroyTime);
        }

        if (BattleSoundManager.Instance != null)
            BattleSoundManager.Instance.Play(BattleSoundType.Explosion, transform.position);

        Destroy(gameObject);
    }

    private void SpawnDamageText(Vector3 position, float damageAmount, bool isCritical)
    {
        DynamicTextData textData = isCritical ? critTextData : normalDamageText;

        if (textData == null)
            return;

        string message = damageAmount.ToString("0");

        if (isCritical)
            message = "CRIT! " + message;

        DynamicTextManager.CreateText(position + Vector3.up * 2f, message, textData);
    }
}
