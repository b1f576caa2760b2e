/*
 * Checks the rocket turret events triggered by likes and new followers, the rockets they fire, and
 * the plain turret. Results are read from turret state, recorded sound plays, enemy damage totals
 * and the analytics session files. RocketTurretEventManager is the entry point: tests call
 * AddLikes or OnNewFollower and then step or poll the engine. Plain turrets are silenced wherever
 * their shots would mix with rocket damage. Events are counted by splitting the major events log
 * on a keyword.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rocket turrets' live events (likes, follower barrages), their rockets, and the plain turret.</summary>
public class RocketTests
{
    /// <summary>
    /// The rocket turret carrying the team's tag. Single throws unless exactly one such turret
    /// exists.
    /// </summary>
    static RocketTurretController RocketTurret(string team) =>
        Object.FindObjectsByType<RocketTurretController>(FindObjectsSortMode.None).Single(t => t.CompareTag(team));

    /// <summary>
    /// Reads the whole major events log of the current session again on each call, so new entries
    /// show up.
    /// </summary>
    static string MajorEvents() =>
        File.ReadAllText(Path.Combine(BattleAnalyticsManager.Instance.SessionFolder, "major_events.log"));

    /// <summary>
    /// Counts non-overlapping occurrences: "A x B x" split at "x" gives three parts, so two
    /// occurrences.
    /// </summary>
    static int Count(string text, string word) => text.Split(word).Length - 1;

    [Fact]
    public void FiftyLikesFireBothRocketTurretsAndLoopTheAlarm()
    {
        Scene.Load();
        Scene.SilencePlainTurrets();
        UnitHealth blue = Scene.Spawn("Blue Golem", new Vector3(8f, 0f, -22f)).GetComponent<UnitHealth>();
        UnitHealth red = Scene.Spawn("Red Golem", new Vector3(8f, 0f, 22f)).GetComponent<UnitHealth>();
        // High health keeps both golems alive through the barrage, so damage keeps landing on
        // them.
        blue.maxHealth = red.maxHealth = 10000f;
        EngineHost.Step();
        AudioSource alarm = BattleSoundManager.Instance.GetComponent<AudioSource>();

        // Exactly fifty likes make one full batch, which starts the event on both teams' turrets
        // at once.
        RocketTurretEventManager.Instance.AddLikes(50);

        Assert.True(RocketTurret("Red").IsEventActive && RocketTurret("Blue").IsEventActive);
        Assert.True(alarm.isPlaying && alarm.loop);
        Assert.Equal("Rocket Alarm", alarm.clip.name);

        // Rockets must reach the golems on both sides within four seconds, and their explosion
        // sound must be recorded.
        Assert.True(Scene.RunUntil(() => blue.totalDamageTaken > 0f && red.totalDamageTaken > 0f, 4f));
        Assert.Contains(EngineHost.Sounds, s => s.Clip.name == "Rocket Explosion");

        // After alarmDuration, the alarm stops and the event ends on both turrets together.
        EngineHost.Run(RocketTurretEventManager.Instance.alarmDuration);
        Assert.False(alarm.isPlaying);
        Assert.False(RocketTurret("Red").IsEventActive || RocketTurret("Blue").IsEventActive);

        // F9 followed by one step writes the session's turret table. The second field of each
        // rocket turret's row must then be positive.
        EngineHost.PressKey(KeyCode.F9);
        EngineHost.Step();
        string[] rows = File.ReadAllLines(Path.Combine(BattleAnalyticsManager.Instance.SessionFolder, "turrets.csv"));
        foreach (string turret in new[] { "Red Rocket Turret", "Blue Rocket Turret" })
        {
            string row = rows.Single(r => r.StartsWith(turret + ","));
            // Invariant culture parses the dot decimal regardless of the machine's locale.
            Assert.True(float.Parse(row.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture) > 0f, row);
        }
        Assert.Contains("LIKE_ROCKET_EVENT", MajorEvents());
    }

    [Fact]
    public void FollowerBarrageSendsOneTurretsRocketsAtOneEnemy()
    {
        Scene.Load();
        Scene.SilencePlainTurrets();
        UnitHealth[] units =
        {
            Scene.Spawn("Blue Golem", new Vector3(2f, 0f, -22f)).GetComponent<UnitHealth>(),
            Scene.Spawn("Blue Golem", new Vector3(14f, 0f, -22f)).GetComponent<UnitHealth>(),
            Scene.Spawn("Red Golem", new Vector3(2f, 0f, 22f)).GetComponent<UnitHealth>(),
            Scene.Spawn("Red Golem", new Vector3(14f, 0f, 22f)).GetComponent<UnitHealth>(),
        };
        EngineHost.Step();

        // A single follower takes one turret only.
        RocketTurretEventManager.Instance.OnNewFollower("fan");

        RocketTurretController[] busy = Object.FindObjectsByType<RocketTurretController>(FindObjectsSortMode.None)
            .Where(t => t.IsScriptedOverrideActive).ToArray();
        Assert.Single(busy);
        // The barrage ends by itself within five seconds, having played exactly
        // followerRocketCount shot sounds.
        Assert.True(Scene.RunUntil(() => !busy[0].IsScriptedOverrideActive, 5f));
        Assert.Equal(RocketTurretEventManager.Instance.followerRocketCount,
            EngineHost.Sounds.Count(s => s.Clip.name == "Rocket Turret Shot"));

        EngineHost.Run(2f);
        // Every rocket lands on one golem, and it belongs to the other team. ConsidersEnemy may no
        // longer hold once that golem has died.
        UnitHealth hit = Assert.Single(units, u => u.totalDamageTaken > 0f);
        Assert.True(busy[0].ConsidersEnemy(hit) || hit.IsDead());
        Assert.NotEqual(busy[0].tag, hit.tag);

        string log = MajorEvents();
        // The start entry names the follower and the chosen turret. The finish entry names the
        // follower.
        Assert.Contains("FOLLOWER_BARRAGE_START | Follower=fan | Turret=" + busy[0].name, log);
        Assert.Contains("FOLLOWER_BARRAGE_FINISH | Follower=fan", log);
    }

    [Fact]
    public void PlainTurretShootsEnemiesInRangeEachShotHittingOne()
    {
        Scene.Load();
        TurretController turret = Object.FindObjectsByType<TurretController>(FindObjectsSortMode.None).Single(t => t.CompareTag("Red"));
        // Fixed damage of 10 and no critical roll make each hit worth exactly 10.
        turret.minDamage = turret.maxDamage = 10f;
        turret.criticalChance = 0f;
        // Two enemies on one spot: the shot enters both in the same physics step.
        UnitHealth[] enemies = new[] { Scene.Spawn("Blue Golem", new Vector3(-8f, 0f, -18f)), Scene.Spawn("Blue Golem", new Vector3(-8f, 0f, -18f)) }
            .Select(g => g.GetComponent<UnitHealth>()).ToArray();

        Assert.True(Scene.RunUntil(() => enemies.Sum(e => e.totalDamageTaken) > 0f, 3f));
        // The wait stops at the first damage, and a total of exactly 10 shows that the shot hit
        // one of the two overlapping golems, not both.
        Assert.Equal(10f, enemies.Sum(e => e.totalDamageTaken));
        Assert.Contains(EngineHost.Sounds, s => s.Clip.name == "Turret Shot");
    }

    [Fact]
    public void LikesStartOneActivationPerFullFiftyAndCarryTheRest()
    {
        Scene.Load();
        EngineHost.Step();
        RocketTurretEventManager likes = RocketTurretEventManager.Instance;

        // 49 likes fall one short of a batch, so nothing starts.
        likes.AddLikes(49);
        Assert.Equal(0, Count(MajorEvents(), "LIKE_ROCKET_EVENT"));
        Assert.False(RocketTurret("Red").IsEventActive);

        // The fiftieth like completes the batch and starts one activation on both turrets.
        likes.AddLikes(1);
        Assert.Equal(1, Count(MajorEvents(), "LIKE_ROCKET_EVENT"));
        Assert.True(RocketTurret("Red").IsEventActive && RocketTurret("Blue").IsEventActive);

        // 120 more make 170 in all: three full batches, so two more activations, with 20 likes
        // carried over.
        likes.AddLikes(120);
        Assert.Equal(3, Count(MajorEvents(), "LIKE_ROCKET_EVENT"));

        // 20 + 29 = 49 carried. Zero and negative amounts neither fire nor lower the carry, since
        // a single further like then fires the fourth activation.
        likes.AddLikes(29);
        likes.AddLikes(0);
        likes.AddLikes(-40);
        Assert.Equal(3, Count(MajorEvents(), "LIKE_ROCKET_EVENT"));
        likes.AddLikes(1);
        Assert.Equal(4, Count(MajorEvents(), "LIKE_ROCKET_EVENT"));
    }

    [Fact]
    public void BusyTurretIsNotPickedForASecondFollower()
    {
        Scene.Load();
        Scene.Spawn("Blue Golem", new Vector3(8f, 0f, -22f));
        Scene.Spawn("Red Golem", new Vector3(8f, 0f, 22f));
        EngineHost.Step();
        RocketTurretEventManager events = RocketTurretEventManager.Instance;

        // Two followers take the two turrets, one each.
        events.OnNewFollower("a");
        events.OnNewFollower("b");
        Assert.True(RocketTurret("Red").IsScriptedOverrideActive && RocketTurret("Blue").IsScriptedOverrideActive);

        // With both turrets busy, the third follower starts nothing and is not logged.
        events.OnNewFollower("c");
        string log = MajorEvents();
        Assert.Equal(2, Count(log, "FOLLOWER_BARRAGE_START"));
        Assert.DoesNotContain("Follower=c", log);
    }

    [Fact]
    public void RocketExplosionHurtsEnemiesInItsRadiusOnly()
    {
        Scene.Load();
        RocketTurretController turret = RocketTurret("Red");
        UnitHealth near = Scene.Spawn("Blue Golem", new Vector3(30f, 0f, 1.5f)).GetComponent<UnitHealth>();
        UnitHealth far = Scene.Spawn("Blue Golem", new Vector3(30f, 0f, 6f)).GetComponent<UnitHealth>();
        UnitHealth friend = Scene.Spawn("Red Golem", new Vector3(31f, 0f, 0f)).GetComponent<UnitHealth>();
        EngineHost.Step();

        // A rocket placed by hand just above the origin, given 15 damage, the turret's
        // explosionRadius and layers, and the turret's object.
        GameObject rocket = Object.Instantiate(turret.projectilePrefab, new Vector3(30f, 0.5f, 0f), Quaternion.identity);
        rocket.GetComponent<RocketTurretProjectile>().Initialize(turret.enemyLayer, turret.groundLayer, 15f, turret.explosionRadius,
            0f, 0f, Vector3.forward, 0f, 2f, null, null, null, 0f, null, 0f, turret.gameObject);
        EngineHost.Step();

        // The enemy 1.5 units away takes the full 15, the one 6 away takes nothing, the red golem
        // takes nothing, and the rocket is gone after a single step.
        Assert.Equal(15f, near.totalDamageTaken);
        Assert.Equal(0f, far.totalDamageTaken);
        Assert.Equal(0f, friend.totalDamageTaken);
        Assert.True(rocket == null);
    }
}
