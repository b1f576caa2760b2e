/*
 * Runs real battles in the loaded scene, then checks the finer rules the battle rests on. The
 * battle checks cover wave spawning, kills, portal damage, the reload after a portal falls, and
 * the report files the analytics manager writes to its session folder. The finer checks cover
 * damage crediting, the simultaneous portal ending and the dead-unit report. Tests that need
 * fighting call BeginFirstBattle. Team lists living units by the name prefix on their stats, and
 * Portal finds each side's portal health by tag. Keys are pressed through EngineHost: P kills a
 * portal, F9 saves the reports and F8 logs the totals.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The battle loop, the portal fall and restart, and the analytics reports, through the scene that
/// BattleScene builds; then the health, restart and stats rules the battle rests on.
/// </summary>
public class BattleTests
{
    [Fact]
    public void SceneLoadsWithSpawnerWaitingForSignIn()
    {
        Scene.Load();
        // Two seconds would let an enabled spawner act. Before sign-in, only portals may have
        // health.
        EngineHost.Run(2f);

        Assert.False(Scene.Find<BattleSpawner2>().enabled);
        Assert.Contains("BATTLE STATS REPORTER ONLINE", Scene.Log.ToString());
        Assert.DoesNotContain(Object.FindObjectsByType<UnitHealth>(FindObjectsSortMode.None), h => !IsPortal(h));
    }

    [Fact]
    public void SpawnerFieldsBothArchetypeWavesThatKillEachOtherAndHitAPortal()
    {
        Scene.Load();
        BattleSpawner2 spawner = Scene.StartSpawner();
        // A short first-battle delay lets the first wave appear within the 1 s wait below.
        spawner.firstBattleDelay = 0.1f;

        Assert.True(Scene.RunUntil(() => Team("Red").Count > 0, 1f));

        foreach (string team in new[] { "Red", "Blue" })
        {
            // The archetype id is cut from the first "STARTING FULL WAVE" line for the team: the
            // text after "Archetype=" up to the next " |".
            string archetypeId = Scene.Log.ToString().Split('\n')
                .First(l => l.StartsWith("STARTING FULL WAVE | Team=" + team + " |"))
                .Split("Archetype=")[1].Split(" |")[0];
            BattleSpawner2.BattleArchetype archetype = spawner.archetypes.Single(a => a.archetypeId == archetypeId);
            // The living team size must equal the archetype's summed unit counts, so every listed
            // unit spawned exactly once.
            Assert.Equal(archetype.units.Sum(u => u.count), Team(team).Count);
        }

        UnitHealth redPortal = Portal("RedPortal");
        UnitHealth bluePortal = Portal("BluePortal");
        bool redKilled = false;
        bool blueKilled = false;
        Assert.True(Scene.RunUntil(() =>
        {
            // The flags latch with |= because a unit that scored a kill may die and drop out of
            // Team before the other conditions hold.
            redKilled |= Team("Red").Any(s => s.kills > 0);
            blueKilled |= Team("Blue").Any(s => s.kills > 0);
            return redKilled && blueKilled && (redPortal.totalDamageTaken > 0f || bluePortal.totalDamageTaken > 0f);
        }, 90f));
        // In 90 s the waves damage a portal but do not destroy either one.
        Assert.False(redPortal.IsDead() || bluePortal.IsDead());
    }

    [Fact]
    public void FallenPortalIsReportedSavedAndSceneReloadsKeepingAnalytics()
    {
        Scene.Load();
        BeginFirstBattle();
        BattleAnalyticsManager analytics = BattleAnalyticsManager.Instance;
        BattleRestartManager restart = Scene.Find<BattleRestartManager>();
        // Shortened so that the reload happens inside the Run below.
        restart.restartDelay = 0.5f;
        string folder = analytics.SessionFolder;
        Assert.StartsWith(Scene.DataPath, folder);

        EngineHost.PressKey(KeyCode.P);
        EngineHost.Step();

        Assert.Contains("TEST: P key randomly killed portal", Scene.Log.ToString());
        // P kills one portal at random, so the fallen side is read back rather than fixed.
        string fallen = Portal("RedPortal").IsDead() ? "Red" : "Blue";
        Assert.Contains("BATTLE ENDED | Reason=" + fallen + " portal destroyed", Scene.Log.ToString());
        string[] summary = File.ReadAllLines(Path.Combine(folder, "summary.txt"));
        Assert.Contains("Save reason: BattleEnd: " + fallen + " portal destroyed", summary);
        Assert.Contains("Battles started / completed: 1 / 1", summary);
        Assert.Contains(fallen + " portal destroyed: 1", summary);
        foreach (string csv in new[] { "unit_type_balance.csv", "attacker_instances.csv", "waves.csv", "gifts.csv",
            "damage_matrix.csv", "turrets.csv", "portal_results.csv" })
        {
            Assert.True(File.Exists(Path.Combine(folder, csv)), csv);
        }
        // The portal_results row carries 1, the fallen portal's name, its team and the end reason,
        // joined by commas.
        Assert.Contains(",1," + fallen + " Portal," + fallen + "," + fallen + " portal destroyed",
            File.ReadAllText(Path.Combine(folder, "portal_results.csv")));

        EngineHost.Run(restart.restartDelay + 0.5f);

        // A destroyed Unity object converts to false. So the old restart manager went with the
        // reload, and the next line shows a new one exists.
        Assert.False(restart);
        Assert.NotNull(Scene.Find<BattleRestartManager>());
        Assert.False(Portal("RedPortal").IsDead() || Portal("BluePortal").IsDead());
        Assert.Empty(Team("Red"));
        // The analytics manager survives the reload as the only instance and keeps the same
        // session folder.
        Assert.Same(analytics, BattleAnalyticsManager.Instance);
        Assert.Same(analytics, Assert.Single(Object.FindObjectsByType<BattleAnalyticsManager>(FindObjectsSortMode.None)));
        // The reload triggered a save of the reports before the scene unloaded.
        Assert.Contains("Save reason: Before scene reload", File.ReadAllLines(Path.Combine(folder, "summary.txt")));

        // The first load counts too: the manager subscribes in Awake, before sceneLoaded is raised.
        EngineHost.PressKey(KeyCode.F9);
        EngineHost.Step();
        summary = File.ReadAllLines(Path.Combine(folder, "summary.txt"));
        Assert.Contains("Save reason: Manual F9", summary);
        // Two scene loads: the first one plus the reload after the portal fell.
        Assert.Contains("Scene loads after analytics startup: 2", summary);
        Assert.Contains("Portal destructions total: 1", summary);

        EngineHost.PressKey(KeyCode.F8);
        EngineHost.Step();
        Assert.Contains("PortalsDestroyed=1 |", Scene.Log.ToString());
        Assert.Contains("Reports=" + folder, Scene.Log.ToString());
    }

    [Fact]
    public void UnitHealthCountsOnlyRemovedHealthAndCreditsTheKillToTheHitsAttacker()
    {
        Scene.Load();
        BeginFirstBattle();
        UnitBattleStats redHero = Team("Red").First(s => s.GetComponent<HeroLocomotion>());
        // A non-hero Red unit, which gets the kill below.
        UnitBattleStats red = Team("Red").First(s => !s.GetComponent<HeroLocomotion>());
        UnitBattleStats blueHero = Team("Blue").First(s => s.GetComponent<BlueHeroLocomotion>());
        UnitHealth target = Team("Blue").First(s => !s.GetComponent<BlueHeroLocomotion>()).GetComponent<UnitHealth>();

        target.TakeDamage(0f, red.gameObject);
        target.TakeDamage(-10f, red.gameObject);
        // Zero and negative damage neither heal the target nor count as damage dealt.
        Assert.Equal(100f, target.currentHealth);
        Assert.Equal(0f, red.damageDealt);

        // A hit from a child of the unit (its sword tip) is credited to the unit.
        target.TakeDamage(30f, redHero.transform.Find("Sword Tip").gameObject);
        target.TakeDamage(50f, red.gameObject);
        target.TakeDamage(50f, red.gameObject);
        Assert.True(target.IsDead());
        // Damage taken is capped at the health actually removed. 30 + 50 leaves 20, so the last 50
        // counts as 20: red dealt 70, not 100, and took the kill.
        Assert.Equal(100f, target.totalDamageTaken);
        Assert.Equal((30f, 30f, 0f, 0), (redHero.damageDealt, redHero.damageToUnits, redHero.damageToHeroes, redHero.kills));
        Assert.Equal((70f, 70f, 0f, 1), (red.damageDealt, red.damageToUnits, red.damageToHeroes, red.kills));

        target.TakeDamage(40f, redHero.gameObject);
        // Hits on a dead unit change nothing.
        Assert.Equal(100f, target.totalDamageTaken);
        Assert.Equal((30f, 0), (redHero.damageDealt, redHero.kills));

        UnitHealth hero = blueHero.GetComponent<UnitHealth>();
        hero.TakeDamage(25f, red.gameObject);
        // A hit on a hero adds to damageToHeroes as well as to damageDealt: 70 + 25 = 95.
        Assert.Equal((95f, 70f, 25f), (red.damageDealt, red.damageToUnits, red.damageToHeroes));

        // The final blow without an attacker credits no one, though an earlier hit had one.
        hero.TakeDamage(200f);
        Assert.True(hero.IsDead());
        Assert.Equal(1, red.kills);
    }

    [Fact]
    public void RestartManagerReportsBothPortalsFallingTogetherOnce()
    {
        Scene.Load();
        BeginFirstBattle();

        // 3000 is a portal's full health, as shown by PortalStatsUI, so both portals die in the
        // same frame.
        Portal("RedPortal").TakeDamage(3000f);
        Portal("BluePortal").TakeDamage(3000f);
        EngineHost.Run(1f);
        EngineHost.PressKey(KeyCode.F9);
        EngineHost.Step();

        string log = Scene.Log.ToString();
        // Both deaths together produce one battle end, not two.
        Assert.Single(log.Split('\n'), l => l.StartsWith("BATTLE ENDED | Reason=Both portals destroyed"));
        string folder = BattleAnalyticsManager.Instance.SessionFolder;
        // Skip(1) drops the header. There is one row per portal, and both name the shared reason.
        string[] results = File.ReadAllLines(Path.Combine(folder, "portal_results.csv")).Skip(1).ToArray();
        Assert.Equal(2, results.Length);
        Assert.All(results, r => Assert.EndsWith(",Both portals destroyed", r));
        string[] summary = File.ReadAllLines(Path.Combine(folder, "summary.txt"));
        Assert.Contains("Simultaneous portal destruction events: 1", summary);
        Assert.Contains("Battles started / completed: 1 / 1", summary);
    }

    [Fact]
    public void StatsReporterDumpsDeadUnitsByDamageDealt()
    {
        Scene.Load();
        // An early first report makes the dump appear within the 1 s wait below.
        Scene.Find<BattleStatsReporter>().firstReportTime = 1f;
        BeginFirstBattle();
        List<UnitBattleStats> reds = Team("Red").Where(s => !s.GetComponent<HeroLocomotion>()).Take(2).ToList();
        UnitHealth blue = Team("Blue").First().GetComponent<UnitHealth>();
        // This unit only serves as the attacker that kills both Red units.
        UnitBattleStats blueKiller = Team("Blue").Last();

        blue.TakeDamage(10f, reds[0].gameObject);
        blue.TakeDamage(40f, reds[1].gameObject);
        reds[0].GetComponent<UnitHealth>().TakeDamage(500f, blueKiller.gameObject);
        reds[1].GetComponent<UnitHealth>().TakeDamage(500f, blueKiller.gameObject);

        Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Contains("===== DEAD UNIT STATS ====="), 1f));
        string[] lines = Scene.Log.ToString().Split('\n');
        // The dump is ordered by damage dealt, highest first. InRange also fails when either line
        // is missing, because FindIndex then returns -1.
        int first = System.Array.FindIndex(lines, l => l.StartsWith(reds[1].FullName + " | DMG: 40 |"));
        int second = System.Array.FindIndex(lines, l => l.StartsWith(reds[0].FullName + " | DMG: 10 |"));
        Assert.InRange(first, 0, second - 1);
    }

    /// <summary>Starts the spawner and returns once the first waves are on the field and started.</summary>
    private static void BeginFirstBattle()
    {
        // Mirrors the delay used in the spawner test, so Red appears within 1 s. The extra step
        // lets the new units run a frame.
        Scene.StartSpawner().firstBattleDelay = 0.1f;
        Assert.True(Scene.RunUntil(() => Team("Red").Count > 0, 1f));
        EngineHost.Step();
    }

    /// <summary>
    /// Matches on the unitName prefix, not the tag, and leaves out units whose health reports dead
    /// even while their object remains.
    /// </summary>
    private static List<UnitBattleStats> Team(string team) =>
        Object.FindObjectsByType<UnitBattleStats>(FindObjectsSortMode.None)
            .Where(s => s.unitName.StartsWith(team) && !s.GetComponent<UnitHealth>().IsDead()).ToList();

    private static UnitHealth Portal(string tag) => GameObject.FindGameObjectWithTag(tag).GetComponent<UnitHealth>();

    private static bool IsPortal(UnitHealth health) => health.CompareTag("RedPortal") || health.CompareTag("BluePortal");
}
