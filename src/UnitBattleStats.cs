/*
 * Collects one unit's combat totals as other code reports them: damage, split into damage to
 * heroes and to other units, and kills. SubmitFinalStats sends them once to BattleStatsReporter
 * together with the unit's lifetime. Lifetime is counted from Start.
 */
using UnityEngine;

public class UnitBattleStats : MonoBehaviour
{
    public string unitName;
    public int unitIndex;

    public float damageDealt;
    public float damageToHeroes;
    public float damageToUnits;
    public int kills;

    public float spawnTime;
    public float lifeTimeSeconds;

    private bool submitted;

    /// <summary>
    /// "Ranger" with index 3 gives "Ranger3"; an empty or null unitName falls back to the
    /// GameObject's name.
    /// </summary>
    public string FullName
    {
        get
        {
            if (string.IsNullOrEmpty(unitName))
                return gameObject.name;

            return unitName + unitIndex;
        }
    }

    void Start()
    {
        spawnTime = Time.time;
    }

    public void AddDamage(float damage)
    {
        damageDealt += damage;
    }

    public void AddDamageToHero(float damage)
    {
        damageToHeroes += damage;
    }

    public void AddDamageToUnit(float damage)
    {
        damageToUnits += damage;
    }

    public void AddKill()
    {
        kills++;
    }

    public void SubmitFinalStats()
    {
        // Later calls do nothing, so the unit's stats are reported once even if death code calls
        // this again.
        if (submitted) return;
        submitted = true;

        lifeTimeSeconds = Time.time - spawnTime;

        BattleStatsReporter.RegisterFinalStats(
            FullName,
            damageDealt,
            damageToHeroes,
            damageToUnits,
            kills,
            lifeTimeSeconds
        );
    }
}
