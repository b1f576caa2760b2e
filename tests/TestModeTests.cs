/*
 * Exercises the developer test components the battle scene can start with: the staged stress test,
 * the red hero kinematics observer and the plain battle spawner, plus BattleSpawner2's direct live
 * gift spawn. Each test loads the scene with one test component picked and tunes its fields while
 * it is still idle. It then calls Scene.SignIn to switch the component on and polls the log or the
 * engine. Results are checked in the CSV files under Scene.DataPath, parsed by CsvRows, and
 * through Leftovers, which must find no units or projectiles once a run ends. Fields are read by
 * column index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The developer's test components of the battle scene (the staged stress test, the red hero
/// kinematics observer, the plain battle spawner), each picked as the start picks it and switched
/// on as sign-in would, and the spawner's direct live-gift spawn.
/// </summary>
public class TestModeTests
{
    [Fact]
    public void StressTestRunsEachStageToItsEndWritesItsRowAndLeavesNothingBehind()
    {
        // Two stages: two golems per team fought to a finish, then a ranger and a mage per team
        // under a three-second limit that forces a timeout.
        PickStressTest(
            Stage("Golems", 40f, (BattleSpawnerTest.UnitType.Golem, 2)),
            Stage("Shooters", 3f, (BattleSpawnerTest.UnitType.Ranger, 1), (BattleSpawnerTest.UnitType.Mage, 1)));
        Scene.SignIn();

        // The whole plan must finish within sixty seconds, after which the scene's own spawner
        // stays disabled.
        Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Contains("[STRESS TEST COMPLETE]"), 60f));
        Assert.False(Scene.Find<BattleSpawner2>().enabled);
        List<string[]> rows = CsvRows(StressCsv());
        // A header plus one row per stage, each row with 19 fields.
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal(19, r.Length));
        Assert.Equal("Stage", rows[0][0]);
        // The composition field lists type=count pairs.
        Assert.Equal(new[] { "Golems", "Golem=2" }, rows[1].Take(2));
        Assert.Equal(new[] { "2", "2", "2" }, rows[1].Skip(4).Take(3));
        Assert.True(rows[1][7] == "0" || rows[1][8] == "0");
        // A finished stage has one side at zero in fields 7 and 8, and the winner field agrees:
        // Red if field 7 is nonzero, Blue if field 8 is, otherwise Draw.
        Assert.Equal(rows[1][7] != "0" ? "Red" : rows[1][8] != "0" ? "Blue" : "Draw", rows[1][2]);
        // The golem fight ended before its 40-second limit.
        Assert.True(Number(rows[1][3]) < 40f);
        Assert.Equal(new[] { "60.000", "60.000", "16.667" }, rows[1].Skip(9).Take(3));
        // The shooters stage hits its limit. Its quoted composition keeps the comma inside one
        // field.
        Assert.Equal(new[] { "Shooters", "Ranger=1, Mage=1", "Timeout" }, rows[2].Take(3));
        Assert.Equal(new[] { "2", "2", "2", "2", "2" }, rows[2].Skip(4).Take(5));
        // The recorded duration may overshoot the limit by up to a tenth of a second.
        Assert.InRange(Number(rows[2][3]), 3f, 3.1f);
        // Cleanup leaves no units except the portals.
        Assert.DoesNotContain(Leftovers<UnitHealth>(), h => !IsPortal(h));
    }

    [Fact]
    public void StressTestAbortStopsTheRunMidSpawnWithoutARowAndMidFightAsAborted()
    {
        BattleSpawnerTest test = PickStressTest(
            Stage("Throwers", 60f, (BattleSpawnerTest.UnitType.Bomber, 2), (BattleSpawnerTest.UnitType.EliteSpearman, 2)),
            Stage("Never", 60f, (BattleSpawnerTest.UnitType.Golem, 1)));
        // Spawning one unit per batch keeps the first stage still spawning after one step, so the
        // abort lands mid-spawn.
        test.spawnBatchSize = 1;
        Scene.SignIn();
        EngineHost.Step();

        test.AbortStressTest();

        Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Contains("[STRESS TEST ABORTED]"), 1f));
        // An abort during spawning writes no row, so only the header remains, and no stage start
        // is ever logged.
        Assert.Single(CsvRows(StressCsv()));
        Assert.DoesNotContain("[STRESS STAGE START]", Scene.Log.ToString());
        Assert.DoesNotContain(Leftovers<UnitHealth>(), h => !IsPortal(h));

        // The same component is started again for a second run.
        test.StartStressTest();
        // Waiting until bombs and spears are in flight puts the second abort mid-fight.
        Assert.True(Scene.RunUntil(() => Leftovers<BomberProjectile>().Any() && Leftovers<EliteSpearProjectile>().Any(), 30f));
        EngineHost.PressKey(test.abortKey);

        // Three parts mean the abort entry now appears twice in the log.
        Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Split("[STRESS TEST ABORTED]").Length == 3, 1f));
        List<string[]> rows = CsvRows(StressCsv());
        Assert.Equal(2, rows.Count);
        // A mid-fight abort records the stage with the result Aborted, and its field 16 reads 1.
        Assert.Equal(new[] { "Throwers", "Bomber=2, EliteSpearman=2", "Aborted" }, rows[1].Take(3));
        Assert.Equal("1", rows[1][16]);
        // The second stage never starts.
        Assert.DoesNotContain("Never", Scene.Log.ToString());
        Assert.DoesNotContain(Leftovers<UnitHealth>(), h => !IsPortal(h));
        // Projectiles still in flight are cleared along with the units.
        Assert.DoesNotContain(Leftovers<BomberProjectile>(), b => true);
        Assert.DoesNotContain(Leftovers<EliteSpearProjectile>(), s => true);
    }

    [Fact]
    public void KinematicsSpawnerSendsDistantGolemsOneAfterAnotherAndLogsEachEncounter()
    {
        Scene.Load(testComponent: nameof(RedHeroKinematicsTestSpawner));
        RedHeroKinematicsTestSpawner test = Scene.Find<RedHeroKinematicsTestSpawner>();
        // A one-second gap between golems keeps the run short.
        test.delayBetweenEnemies = 1f;
        Scene.SignIn();

        Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Contains("Encounter=2 | Event=EncounterEnded"), 60f));
        // After the component is destroyed, six entries of sceneObjectsToDisable must still be
        // present and inactive.
        UnityEngine.Object.Destroy(test.gameObject);
        EngineHost.Step();
        Assert.Equal(6, test.sceneObjectsToDisable.Count(o => o != null && !o.activeSelf));
        // The log never shows the BATTLESPAWNER2 VERSION ACTIVE line while this component is
        // picked.
        Assert.DoesNotContain("BATTLESPAWNER2 VERSION ACTIVE", Scene.Log.ToString());
        // Both kinematics files start with a header row.
        List<string[]> events = CsvRows(File.ReadAllText(Path.Combine(Scene.DataPath, "RedHeroKinematicsEvents.csv")));
        Assert.Equal("encounter", events[0][0]);
        List<string[]> samples = CsvRows(File.ReadAllText(Path.Combine(Scene.DataPath, "RedHeroKinematicsSamples.csv")));
        Assert.Equal("fixedTime", samples[0][0]);
        float previousEnd = 0f;
        foreach (string encounter in new[] { "1", "2" })
        {
            // Event rows of one encounter, matched on the first field.
            List<string[]> own = events.Where(e => e[0] == encounter).ToList();
            Assert.Equal("EnemySpawn", own.First()[1]);
            Assert.Equal("EncounterEnded", own.Last()[1]);
            // The spawn row's field 9 lies between 35 and 60. Each encounter starts after the
            // previous one ended, so the golems come one at a time.
            Assert.InRange(Number(own.First()[9]), 35f, 60f);
            Assert.True(Number(own.First()[2]) > previousEnd);
            previousEnd = Number(own.Last()[2]);
            // Fields 6 and 8 are identical on every row of the encounter.
            Assert.Single(own.Select(e => e[6] + "," + e[8]).Distinct());
            Assert.Contains(samples, s => s[1] == encounter);
        }
        // The first golem dies before contact, which ends its encounter: no sample follows.
        Assert.Equal("EnemyDiedBeforeContact", events.Where(e => e[0] == "1").SkipLast(1).Last()[1]);
        // Sample field 0 and event field 2 are compared as times on the same clock.
        Assert.DoesNotContain(samples, s => s[1] == "1" && Number(s[0]) > Number(events.Last(e => e[0] == "1")[2]));
    }

    [Fact]
    public void BattleSpawnerSpawnsEachListOnceAimedAtTheEnemyPortalAndALivingEnemy()
    {
        // Picks the plain spawner. The scene's BattleSpawner2 is still found for its spawn points.
        Scene.Load(testComponent: nameof(BattleSpawner));
        BattleSpawner2 scene = Scene.Find<BattleSpawner2>();
        BattleSpawner spawner = Scene.Find<BattleSpawner>();
        Scene.SignIn();

        // A single step is enough for the spawner to place all five units.
        EngineHost.Step();

        UnitBattleStats[] units = UnityEngine.Object.FindObjectsByType<UnitBattleStats>(FindObjectsSortMode.None);
        // Names are sorted, since FindObjectsByType gives no order.
        Assert.Equal(new[] { "BlueMage1", "BlueMage2", "RedGolem1", "RedGolem2", "RedRanger1" },
            units.Select(u => u.FullName).OrderBy(n => n));
        foreach (UnitBattleStats unit in units)
        {
            bool red = unit.unitName.StartsWith("Red");
            Transform spawnPoint = red ? scene.redSpawnPoint : scene.blueSpawnPoint;
            // Each unit starts within two spawn radii of its team's spawn point.
            Assert.True(Vector3.Distance(unit.transform.position, spawnPoint.position) <= 2f * spawner.spawnRadius);
            Transform portal = red ? spawner.bluePortal : spawner.redPortal;
            Transform target;
            // Golems, rangers and mages keep their enemy portal and target in different
            // components, so the branch reads whichever one is present.
            if (unit.GetComponent<RedBasicLocomotion>() != null)
            {
                Assert.Equal(portal, unit.GetComponent<RedBasicLocomotion>().enemyPortal);
                target = unit.GetComponent<RedBasicLocomotion>().BlueGolem;
            }
            else if (unit.GetComponent<RangerLocomotion>() != null)
            {
                Assert.Equal(portal, unit.GetComponent<RangerLocomotion>().enemyPortal);
                target = unit.GetComponent<RangerLocomotion>().target;
            }
            else
            {
                Assert.Equal(portal, unit.GetComponent<MageLocomotion>().enemyPortal);
                target = unit.GetComponent<MageLocomotion>().target;
            }
            Assert.NotNull(target);
            Assert.Equal(red ? "Blue" : "Red", target.tag);
            // The target is a living unit of the other team.
            Assert.False(target.GetComponent<UnitHealth>().IsDead());
        }

        EngineHost.Run(1f);
        // One second later there are still five units, so each list is spawned only once.
        Assert.Equal(5, UnityEngine.Object.FindObjectsByType<UnitBattleStats>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void LiveGiftSpawnFieldsWhatFitsTheTeamsLimitsAndQueuesTheRest()
    {
        Scene.Load();
        BattleSpawner2 spawner = Scene.Find<BattleSpawner2>();
        // Red may field at most three mages and five units in total.
        spawner.maxMagesPerTeam = 3;
        spawner.maxTotalUnitsPerTeam = 5;
        GiftInteractionManager gifts = GiftInteractionManager.Instance;

        // Two blue golems come first. They fit blue's limits, so blue's queue stays empty.
        spawner.SpawnTikTokUnit(false, BattleSpawner2.UnitType.Golem, 2, "Rose");
        // Five red mages are requested. Three fit the mage cap, and the other two go to red's
        // queued bonus.
        spawner.SpawnTikTokUnit(true, BattleSpawner2.UnitType.Mage, 5, "Lion");

        List<MageLocomotion> mages = UnityEngine.Object.FindObjectsByType<MageLocomotion>(FindObjectsSortMode.None).ToList();
        Assert.Equal(3, mages.Count);
        Assert.Equal(2, gifts.redBonus.mage);
        Assert.Equal(0, gifts.blueBonus.basic);
        // The spawned mages are numbered from 1, named RedMage, sent at the blue portal with a
        // blue target, and placed around red's spawn point.
        Assert.Equal(new[] { 1, 2, 3 }, mages.Select(m => m.GetComponent<UnitBattleStats>().unitIndex).OrderBy(i => i));
        Assert.All(mages, m => Assert.Equal("RedMage", m.GetComponent<UnitBattleStats>().unitName));
        Assert.All(mages, m => Assert.Equal(spawner.bluePortal, m.enemyPortal));
        Assert.All(mages, m => Assert.Equal("Blue", m.target.tag));
        Assert.All(mages, m => Assert.True(Vector3.Distance(m.transform.position, spawner.redSpawnPoint.position) <= 2f * spawner.spawnRadius));

        // Red now has three of its five units, so of four golems two fit and two are queued as
        // basic units. The log line records each of these counts.
        spawner.SpawnTikTokUnit(true, BattleSpawner2.UnitType.Golem, 4, "Rose");

        Assert.Equal(2, UnityEngine.Object.FindObjectsByType<RedBasicLocomotion>(FindObjectsSortMode.None).Count(g => g.CompareTag("Red")));
        Assert.Equal(2, gifts.redBonus.basic);
        Assert.Contains("TIKTOK SPAWN | Team=Red | Unit=Golem | Requested=4 | Allowed=2 | Spawned=2 | QueuedForLater=2 | Source=Rose", Scene.Log.ToString());
    }

    /// <summary>
    /// The scene's stress test, picked as the start picks it, with short timings and a custom plan
    /// in place of the built-in one; the caller switches it on, and it starts by itself.
    /// </summary>
    static BattleSpawnerTest PickStressTest(params BattleSpawnerTest.StressStage[] stages)
    {
        Scene.Load(testComponent: nameof(BattleSpawnerTest));
        BattleSpawnerTest test = Scene.Find<BattleSpawnerTest>();
        // The custom stages replace the built-in plan.
        test.useBuiltInStressPlan = false;
        test.customStages = stages.ToList();
        // No delay before the first stage and brief grace and cleanup pauses keep each run within
        // the tests' waits.
        test.spawnRadius = 3f;
        test.firstStageDelay = 0f;
        test.activationGracePeriod = 0.2f;
        test.cleanupPause = 0.2f;
        return test;
    }

    /// <summary>
    /// Builds one stage from a name, a time limit and the number of units of each type that every
    /// team gets.
    /// </summary>
    static BattleSpawnerTest.StressStage Stage(string name, float duration, params (BattleSpawnerTest.UnitType type, int count)[] units)
    {
        return new BattleSpawnerTest.StressStage
        {
            stageName = name,
            maximumDuration = duration,
            unitsPerTeam = units.Select(u => new BattleSpawnerTest.StageUnitAmount { unitType = u.type, countPerTeam = u.count }).ToList()
        };
    }

    static string StressCsv()
    {
        // Single throws unless exactly one stress CSV exists in the data folder.
        return File.ReadAllText(Directory.GetFiles(Scene.DataPath, "*_Stress_*.csv").Single());
    }

    /// <summary>Rows of a CSV text, split at commas outside quotes.</summary>
    static List<string[]> CsvRows(string text)
    {
        List<string[]> rows = new List<string[]>();
        // Blank lines are dropped and a trailing carriage return is trimmed, so either line ending
        // parses alike.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder field = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in line.TrimEnd('\r'))
            {
                if (c == '"')
                {
                    // Quote marks toggle quoted mode and are not kept, so a quoted "Ranger=1,
                    // Mage=1" stays one field. A doubled quote simply toggles twice.
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            // The last field has no comma after it, so it is added once the line ends.
            fields.Add(field.ToString());
            rows.Add(fields.ToArray());
        }
        return rows;
    }

    /// <summary>Live objects of a type outside the scene's prefab root, inactive ones included.</summary>
    static IEnumerable<T> Leftovers<T>() where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(c => c.transform.root.name != "Prefabs");

    /// <summary>
    /// Invariant culture matches the dot decimals the CSV files hold, such as "16.667".
    /// </summary>
    static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Portals are told apart by their portal tags, since they stay through every stage.
    /// </summary>
    static bool IsPortal(UnitHealth health) => health.CompareTag("RedPortal") || health.CompareTag("BluePortal");
}
