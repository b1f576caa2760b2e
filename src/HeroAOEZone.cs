using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Damage area left by the red hero's super attack: every tickRate seconds for duration it hits
/// each living enemy within radius with its own damage and critical roll, then destroys itself.
/// </summary>
public class HeroAOEZone : MonoBehaviour
{
    private LayerMask enemyLayer;
    private float duration;
    private float radius;
    private float minDamagePerTick;
    private float maxDamagePerTick;
    private float criticalChance;
    private float criticalMultiplier;
    private float tickRate;

    private DynamicTextData normalText;
    private DynamicTextData critText;

    private float timer;
    private float tickTimer;

    /// <summary>
    /// Must be called right after the zone is created; until then its duration is zero and the
    /// next Update removes it.
    /// </summary>
    public void Initialize(
        LayerMask newEnemyLayer,
        float newDuration,
        float newRadius,
        float newMinDamagePerTick,
        float newMaxDamagePerTick,
        float newCriticalChance,
        float newCriticalMultiplier,
        float newTickRate,
        DynamicTextData newNormalText,
        DynamicTextData newCritText)
    {
        enemyLayer = newEnemyLayer;
        duration = newDuration;
        radius = newRadius;
        minDamagePerTick = newMinDamagePerTick;
        maxDamagePerTick = newMaxDamagePerTick;
        criticalChance = newCriticalChance;
        criticalMultiplier = newCriticalMultiplier;
        tickRate = newTickRate;
        normalText = newNormalText;
        critText = newCritText;
    }

    private void Update()
    {
        timer += Time.deltaTime;
        tickTimer += Time.deltaTime;

        if (tickTimer >= tickRate)
        {
            tickTimer -= tickRate;
            DamageEnemies();
        }

        if (timer >= duration)
            Destroy(gameObject);
    }

    private void DamageEnemies()
    {
        // A unit with several colliders in the zone is hit once per tick.
        HashSet<UnitHealth> damaged = new HashSet<UnitHealth>();

        foreach (Collider hit in Physics.OverlapSphere(transform.position, radius, enemyLayer))
        {
            UnitHealth health = hit.GetComponentInParent<UnitHealth>();

            if (health == null)
                health = hit.GetComponentInChildren<UnitHealth>(true);

            if (health == null || health.IsDead() || !damaged.Add(health))
                continue;

            bool isCritical = Random.value < criticalChance;
            float damage = Random.Range(minDamagePerTick, maxDamagePerTick);

            if (isCritical)
                damage *= criticalMultiplier;

            health.TakeDamage(damage);
            SpawnDamageText(health.transform.position, damage, isCritical);
        }
    }

    private void SpawnDamageText(Vector3 position, float damageAmount, bool isCritical)
    {
        DynamicTextData textData = isCritical ? critText : normalText;

        if (textData == null)
            return;

        string message = damageAmount.ToString("0");

        if (isCritical)
            message = "CRIT! " + message;

        DynamicTextManager.CreateText(position + Vector3.up * 2f, message, textData);
    }
}
