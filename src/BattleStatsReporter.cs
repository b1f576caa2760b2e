/*
 * Keeps one stats record per registered unit in a static list and logs them all, sorted by damage,
 * on a timer. Start empties the list and schedules the first log; Update then logs and reschedules
 * at a fixed interval. Records stay in the list after each log, so every report repeats all units
 * registered since the last Start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BattleStatsReporter : MonoBehaviour
{
    [Header("Timing")]
    public float firstReportTime = 100f;
    public float reportInterval = 120f;

    /// <summary>
    /// Static, so RegisterFinalStats works without a reporter instance, and every reporter shares
    /// and clears the same list.
    /// </summary>
    private static List<StatRecord> finalStats =
        new List<StatRecord>();

    private float nextReportTime;

    public class StatRecord
    {
        public string name;
        public float damage;
        public float damageToHeroes;
        public float damageToUnits;
        public int kills;
        public float lifetime;
    }

    void Start()
    {
        finalStats.Clear();

        // With the defaults the first report comes 100 s after Start, then every 120 s.
        nextReportTime =
            Time.time + firstReportTime;

        Debug.Log("BATTLE STATS REPORTER ONLINE");
    }

    void Update()
    {
        if (Time.time < nextReportTime)
            return;

        DumpFinalStats();

        // Counts from the current time rather than the missed target, so a late frame pushes later
        // reports back.
        nextReportTime =
            Time.time + reportInterval;

    }

    public static void RegisterFinalStats(
        string name,
        float damage,
        float damageToHeroes,
        float damageToUnits,
        int kills,
        float lifetime
    )
    {
        finalStats.Add(new StatRecord
        {
            name = name,
            damage = damage,
            damageToHeroes = damageToHeroes,
            damageToUnits = damageToUnits,
            kills = kills,
            lifetime = lifetime
        });
    }

    public static void DumpFinalStats()
    {
        string result =
            "\n===== DEAD UNIT STATS =====\n";

        foreach (var record in finalStats
            .OrderByDescending(r => r.damage))
        {
            // "0" rounds to whole numbers, so 12.6 prints as 13; lifetime keeps one decimal.
            result +=
                record.name +
                " | DMG: " + record.damage.ToString("0") +
                " | HeroDMG: " + record.damageToHeroes.ToString("0") +
                " | UnitDMG: " + record.damageToUnits.ToString("0") +
                " | Kills: " + record.kills +
                " | Life: " + record.lifetime.ToString("0.0") + "s\n";
        }

        result +=
            "===========================";

        Debug.Log(result);
    }
}
