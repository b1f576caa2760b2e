/*
 * Places units by spawning them through the scene's BattleSpawner2 live gift spawn and warping
 * their agents. The engine then runs, and the tests check damage totals on UnitHealth, per-unit
 * and per-type credit in the analytics files, and timing against the attacks' own fields. Target
 * golems are frozen by disabling their RedBasicLocomotion. Damage ranges and critical chances are
 * pinned wherever an exact total is asserted. Spawn finds the new units by comparing
 * UnitBattleStats before and after the call, so every requested unit must appear at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

/// <summary>
/// The elite spearman's spear, the bomber's bomb, the red hero's super attack zone and the mage's
/// portal bolt in the scene that BattleScene builds, with units spawned by BattleSpawner2 as gifts
/// spawn them; then the damage, critical and timing rules of those attacks.
/// </summary>
public class UnitTests
{
    [Fact]
    public void SpearBombAndHeroZoneHitTheirEnemiesAndAreCreditedUnderTheirTypes()
    {
        Scene.Load();
        EliteSpearmanLocomotion spearman = Red<EliteSpearmanLocomotion>(BattleSpawner2.UnitType.EliteSpearman, new Vector3(-30f, 0f, -8f));
        BomberLocomotion bomber = Red<BomberLocomotion>(BattleSpawner2.UnitType.Bomber, new Vector3(0f, 0f, -8f));
        HeroLocomotion hero = Red<HeroLocomotion>(BattleSpawner2.UnitType.Hero, new Vector3(30f, 0f, -2f));
        // A long cooldown limits each thrower to a single throw.
        spearman.throwCooldown = bomber.throwCooldown = 100f;
        // The last golem overlaps the spear as it makes its third and last hit.
        UnitHealth[] line = BlueGolems(new Vector3(-30f, 0f, 0f), new Vector3(-30f, 0f, 1f), new Vector3(-30f, 0f, 2f), new Vector3(-30f, 0f, 3f), new Vector3(-30f, 0f, 2.2f));
        // Three golems around the blast point and a fourth 7 units off, outside the blast.
        UnitHealth[] blast = BlueGolems(new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 1.5f), new Vector3(-2f, 0f, 1f), new Vector3(0f, 0f, 7f));
        // One golem inside the hero's zone and one 9 units off, outside it.
        UnitHealth[] zone = BlueGolems(new Vector3(30f, 0f, 1f), new Vector3(30f, 0f, 9f));

        // The hero casts, then stands still, so only its zone deals damage.
        hero.CastSuperAttack();
        hero.enabled = false;
        // The zone is found right after the cast. Unity's overloaded null check turns true once
        // the zone destroys itself, which ends the wait.
        HeroAOEZone aoe = Object.FindFirstObjectByType<HeroAOEZone>();
        Assert.NotNull(aoe);
        Assert.True(Scene.RunUntil(() => aoe == null, hero.superAOEDuration + 0.1f));

        float first = line[0].totalDamageTaken;
        // The first hit is a single roll, from minDamage up to a critical maxDamage.
        Assert.InRange(first, spearman.minDamage, spearman.maxDamage * spearman.criticalMultiplier);
        // Each later hit multiplies the first one's damage by damageMultiplierPerHit again: first,
        // first×m, then first×m².
        Assert.Equal(first * spearman.damageMultiplierPerHit, line[1].totalDamageTaken, 0.01f);
        Assert.Equal(first * spearman.damageMultiplierPerHit * spearman.damageMultiplierPerHit, line[2].totalDamageTaken, 0.01f);
        // The spear makes only three hits, so the fourth golem and the overlapping fifth take
        // nothing.
        Assert.All(line.Skip(3), h => Assert.Equal(0f, h.totalDamageTaken));
        Assert.All(blast.Take(3), h => Assert.InRange(h.totalDamageTaken, bomber.minDamage, bomber.maxDamage * bomber.criticalMultiplier));
        Assert.Equal(0f, blast[3].totalDamageTaken);
        // A total above one critical maximum tick proves that the zone struck more than once.
        Assert.True(zone[0].totalDamageTaken > hero.superAOEMaxDamagePerTick * hero.superAOECriticalMultiplier);
        Assert.Equal(0f, zone[1].totalDamageTaken);

        // Each unit is paired with its targets and the type name it is credited under.
        var credited = new[] { (spearman.gameObject, line, "EliteSpearman"), (bomber.gameObject, blast, "Bomber") };
        // Forces the analytics files to be written before they are read.
        BattleAnalyticsManager.ForceSave("Test");
        Dictionary<string, Dictionary<string, string>> balance = ReadCsv("unit_type_balance.csv");
        foreach ((GameObject unit, UnitHealth[] targets, string type) in credited)
        {
            float dealt = unit.GetComponent<UnitBattleStats>().damageDealt;
            // A unit's damageDealt equals the damage its targets took. The balance table shows one
            // spawn and the same total for its type.
            Assert.Equal(targets.Sum(h => h.totalDamageTaken), dealt, 0.01f);
            Assert.Equal("1", balance[type]["spawned"]);
            Assert.Equal(dealt, float.Parse(balance[type]["damage_dealt"], System.Globalization.CultureInfo.InvariantCulture), 0.01f);
        }
    }

    [Fact]
    public void MageWithNoUnitTargetBoltsTheEnemyPortalAndIsCredited()
    {
        Scene.Load();
        MageLocomotion mage = Red<MageLocomotion>(BattleSpawner2.UnitType.Mage, new Vector3(0f, 0f, 24f));
        // The search radius stops short of the portal's collider, so the mage finds no target.
        mage.retargetRadius = 5f;
        UnitHealth portal = GameObject.FindGameObjectWithTag("BluePortal").GetComponent<UnitHealth>();

        // After three seconds of polling the target is still null, so the damage came from the
        // no-target path.
        Assert.True(Scene.RunUntil(() => portal.totalDamageTaken > 0f, 3f));

        Assert.Null(mage.target);
        // Portal damage uses the mage's portal range, up to a critical maximum, and all of it is
        // credited to the mage.
        Assert.InRange(portal.totalDamageTaken, mage.portalMinDamage, mage.portalMaxDamage * mage.criticalMultiplier);
        Assert.Equal(portal.totalDamageTaken, mage.GetComponent<UnitBattleStats>().damageDealt);
    }

    [Fact]
    public void PortalStrikesDealOnlyTheirDirectDamageNotTheirClipsToo()
    {
        // A seed with which the hero's first strike plays a slash.
        Scene.Load(seed: 3);
        Scene.SilencePlainTurrets();
        HeroLocomotion hero = Red<HeroLocomotion>(BattleSpawner2.UnitType.Hero, new Vector3(-1f, 0f, 37.5f));
        SpearmanLocomotion spearman = Red<SpearmanLocomotion>(BattleSpawner2.UnitType.Spearman, new Vector3(1f, 0f, 37.5f));
        // A fixed 10 per portal strike, no criticals and a long cooldown allow one strike each
        // within the run.
        hero.portalMinDamage = hero.portalMaxDamage = spearman.portalMinDamage = spearman.portalMaxDamage = 10f;
        hero.portalCriticalChance = spearman.criticalChance = 0f;
        hero.portalAttackCooldown = spearman.portalAttackCooldown = 100f;
        UnitHealth portal = GameObject.FindGameObjectWithTag("BluePortal").GetComponent<UnitHealth>();

        // Each strikes the portal once, then its attack clip plays its damage event.
        EngineHost.Run(2f);

        // Two strikes of 10 each: the clips' damage events add nothing to the portal.
        Assert.Equal(20f, portal.totalDamageTaken);
    }

    [Fact]
    public void MeleeHitsStrikeAnEnemyOfSeveralCollidersOnceAndNeverTheAttacker()
    {
        Scene.Load();
        SpearmanLocomotion spearman = Red<SpearmanLocomotion>(BattleSpawner2.UnitType.Spearman, new Vector3(0f, 0f, -8f));
        BlueHeroLocomotion blueHero = Spawn(false, BattleSpawner2.UnitType.Hero, new Vector3(20f, 0f, -8f))[0].GetComponent<BlueHeroLocomotion>();
        blueHero.enabled = false;
        // All melee damage is fixed at 10 without criticals, so a single hit reads exactly 10.
        spearman.swipeMinDamage = spearman.swipeMaxDamage = spearman.extendedStabMinDamage = spearman.extendedStabMaxDamage = 10f;
        blueHero.comboMinDamage = blueHero.comboMaxDamage = 10f;
        spearman.criticalChance = blueHero.criticalChance = 0f;
        // The spearman's own collider is on the layer it attacks, a case its target search allows for.
        spearman.enemyLayer |= 1 << spearman.gameObject.layer;
        UnitHealth blueGolem = BlueGolems(new Vector3(0f, 0f, -6.5f))[0];
        UnitHealth redGolem = RedGolems(new Vector3(20f, 0f, -6.5f))[0];
        // A second collider on each golem means an overlap finds it twice. The hit must still
        // count once.
        blueGolem.gameObject.AddComponent<SphereCollider>();
        redGolem.gameObject.AddComponent<SphereCollider>();

        Assert.True(Scene.RunUntil(() => blueGolem.totalDamageTaken > 0f, 2f));
        // The disabled blue hero swings only through this direct call.
        blueHero.Hit360();

        // The blue golem takes one hit of 10, the spearman takes none from its own swing, and the
        // red golem takes one hit from the blue hero.
        Assert.Equal(10f, blueGolem.totalDamageTaken);
        Assert.Equal(0f, spearman.GetComponent<UnitHealth>().totalDamageTaken);
        Assert.Equal(10f, redGolem.totalDamageTaken);
    }

    [Fact]
    public void BlueHerosEndAttackGivesMovementBackToTheAgentWhenRootMotionWasNotEnded()
    {
        Scene.Load();
        BlueHeroLocomotion hero = Spawn(false, BattleSpawner2.UnitType.Hero, new Vector3(0f, 0f, 20f))[0].GetComponent<BlueHeroLocomotion>();
        EngineHost.Step();

        // EndAttack comes straight after the root motion start, with nothing in between to end
        // root motion.
        hero.StartRootMotionAttack();
        hero.EndAttack();

        NavMeshAgent agent = hero.GetComponent<NavMeshAgent>();
        // The agent drives position and rotation again, and root motion is off.
        Assert.True(agent.updatePosition && agent.updateRotation);
        Assert.False(hero.GetComponent<Animator>().applyRootMotion);
    }

    [Fact]
    public void RangerBacksAwayAfterAShotAtAnEnemyInsideItsSafeDistance()
    {
        Scene.Load();
        RangerLocomotion ranger = Red<RangerLocomotion>(BattleSpawner2.UnitType.Ranger, new Vector3(0f, 0f, -8f));
        // The golem stands 6 units in front. The ranger must hurt it and end up more than 8.5
        // units away.
        UnitHealth golem = BlueGolems(new Vector3(0f, 0f, -2f))[0];

        Assert.True(Scene.RunUntil(() => Vector3.Distance(ranger.transform.position, golem.transform.position) > 8.5f, 3f));
        Assert.True(golem.totalDamageTaken > 0f);
    }

    [Fact]
    public void CriticalRollsMultiplySpearBombAndZoneDamageAndFriendsAreSpared()
    {
        Scene.Load();
        EliteSpearmanLocomotion spearman = Red<EliteSpearmanLocomotion>(BattleSpawner2.UnitType.EliteSpearman, new Vector3(-20f, 0f, -8f));
        BomberLocomotion bomber = Red<BomberLocomotion>(BattleSpawner2.UnitType.Bomber, new Vector3(0f, 0f, -3f));
        HeroLocomotion hero = Red<HeroLocomotion>(BattleSpawner2.UnitType.Hero, new Vector3(20f, 0f, -2f));
        UnitHealth[] friends = RedGolems(new Vector3(1f, 0f, 1f), new Vector3(21f, 0f, 0f));
        // A fixed base of 10 and certain criticals at ×3 make every first hit worth 30.
        spearman.minDamage = spearman.maxDamage = bomber.minDamage = bomber.maxDamage = 10f;
        hero.superAOEMinDamagePerTick = hero.superAOEMaxDamagePerTick = 10f;
        spearman.criticalChance = bomber.criticalChance = hero.superAOECriticalChance = 1f;
        spearman.criticalMultiplier = bomber.criticalMultiplier = hero.superAOECriticalMultiplier = 3f;
        UnitHealth[] line = BlueGolems(new Vector3(-20f, 0f, 0f), new Vector3(-20f, 0f, 1f));
        UnitHealth[] blast = BlueGolems(new Vector3(0f, 0f, 0f), new Vector3(-1.5f, 0f, 1f));
        UnitHealth inZone = BlueGolems(new Vector3(20f, 0f, 1f))[0];
        hero.CastSuperAttack();
        hero.enabled = false;

        // The first zone tick alone brings the golem to 30.
        Assert.True(Scene.RunUntil(() => inZone.totalDamageTaken > 0f, 1f));
        Assert.Equal(30f, inZone.totalDamageTaken);
        Assert.True(Scene.RunUntil(() => line[1].totalDamageTaken > 0f && blast[0].totalDamageTaken > 0f, 2f));
        // The spear's second hit is 22.5, three quarters of 30, so the per-hit multiplier works on
        // the critical damage.
        Assert.Equal((30f, 22.5f), (line[0].totalDamageTaken, line[1].totalDamageTaken));
        Assert.All(blast, h => Assert.Equal(30f, h.totalDamageTaken));
        // The bomber stands in its own blast, and one friend each in the blast and the zone.
        Assert.Equal(0f, bomber.GetComponent<UnitHealth>().totalDamageTaken);
        // The friends stand one in the blast and one in the zone, and neither is hurt.
        Assert.All(friends, h => Assert.Equal(0f, h.totalDamageTaken));
    }

    [Fact]
    public void ZoneTicksEveryTickRateForItsDurationThenDestroysItself()
    {
        Scene.Load();
        HeroLocomotion hero = Red<HeroLocomotion>(BattleSpawner2.UnitType.Hero, Vector3.zero);
        // A fixed 10 per tick with no criticals, and 1000 health so the golem survives every tick.
        hero.superAOEMinDamagePerTick = hero.superAOEMaxDamagePerTick = 10f;
        hero.superAOECriticalChance = 0f;
        UnitHealth golem = BlueGolems(new Vector3(0f, 0f, 3f))[0];
        golem.maxHealth = 1000f;
        hero.CastSuperAttack();
        hero.enabled = false;
        HeroAOEZone zone = Object.FindFirstObjectByType<HeroAOEZone>();

        var ticks = new List<float>();
        float time = 0f;
        // Steps one frame at a time, stopping once the zone is destroyed or a second past its
        // duration.
        while (zone != null && time < hero.superAOEDuration + 1f)
        {
            float before = golem.totalDamageTaken;
            EngineHost.Step();
            time += EngineHost.FrameTime;
            if (golem.totalDamageTaken > before)
            {
                // Each tick adds exactly 10, and at most one tick lands per frame.
                Assert.Equal(before + 10f, golem.totalDamageTaken);
                ticks.Add(time);
            }
        }

        // The tolerance is just over one frame, since ticks and the end fall on frame boundaries.
        float frame = EngineHost.FrameTime * 1.01f;
        // The zone lives for superAOEDuration. A duration of 3 with a tick rate of 0.5 would need
        // round(6) = 6 ticks, the first at 0.5 and each following one 0.5 later.
        Assert.Equal(hero.superAOEDuration, time, frame);
        Assert.Equal((int)Mathf.Round(hero.superAOEDuration / hero.superAOETickRate), ticks.Count);
        Assert.Equal(hero.superAOETickRate, ticks[0], frame);
        Assert.All(ticks.Zip(ticks.Skip(1)), p => Assert.Equal(hero.superAOETickRate, p.Second - p.First, frame));
    }

    [Fact]
    public void SpearPastItsLastEnemySticksInTheGroundHarmlessUntilItsLifetimeEnds()
    {
        Scene.Load();
        EliteSpearmanLocomotion spearman = Red<EliteSpearmanLocomotion>(BattleSpawner2.UnitType.EliteSpearman, new Vector3(0f, 0f, -8f));
        // A long cooldown means a single spear.
        spearman.throwCooldown = 100f;
        // The second golem stands off to the side, away from the spear's path.
        UnitHealth[] golems = BlueGolems(new Vector3(0f, 0f, 0f), new Vector3(15f, 0f, 20f));

        Assert.True(Scene.RunUntil(() => Object.FindFirstObjectByType<EliteSpearProjectile>() != null, 2f));
        EliteSpearProjectile spear = Object.FindFirstObjectByType<EliteSpearProjectile>();
        // The throw time, used for the lifetime check at the end.
        float thrownAt = Time.time;
        Rigidbody body = spear.GetComponent<Rigidbody>();
        // The spear's body turns kinematic once it sticks in the ground.
        Assert.True(Scene.RunUntil(() => body.isKinematic, 2f));

        Vector3 stuckAt = spear.transform.position;
        Assert.True(golems[0].totalDamageTaken > 0f);
        // The spear sticks beyond the first golem at z 0, at height groundStickOffset.
        Assert.True(stuckAt.z > 0f);
        Assert.Equal(spear.groundStickOffset, stuckAt.y, 0.01f);
        // The second golem is warped onto the stuck spear. A second later the spear has not moved
        // and has dealt no damage.
        golems[1].GetComponent<NavMeshAgent>().Warp(stuckAt);
        EngineHost.Run(1f);
        Assert.Equal(stuckAt, spear.transform.position);
        Assert.Equal(0f, golems[1].totalDamageTaken);

        Assert.True(Scene.RunUntil(() => spear == null, spearman.spearLifetime));
        // The spear is destroyed spearLifetime after the throw, within 0.05 seconds.
        Assert.Equal(spearman.spearLifetime, Time.time - thrownAt, 0.05f);
    }

    /// <summary>
    /// Spawns one red unit of the type as a gift spawn does, before any enemy is on the field, and
    /// puts it at the position.
    /// </summary>
    static T Red<T>(BattleSpawner2.UnitType type, Vector3 position) where T : Component
    {
        return Spawn(true, type, position)[0].GetComponent<T>();
    }

    /// <summary>Blue golems spawned as a gift spawn does, standing still at the positions.</summary>
    static UnitHealth[] BlueGolems(params Vector3[] positions)
    {
        return Stand(Spawn(false, BattleSpawner2.UnitType.Golem, positions));
    }

    /// <summary>Red golems spawned as a gift spawn does, standing still at the positions.</summary>
    static UnitHealth[] RedGolems(params Vector3[] positions)
    {
        return Stand(Spawn(true, BattleSpawner2.UnitType.Golem, positions));
    }

    static UnitHealth[] Stand(List<GameObject> golems)
    {
        // Golems of both teams carry RedBasicLocomotion, and disabling it keeps them where they
        // were warped.
        golems.ForEach(g => g.GetComponent<RedBasicLocomotion>().enabled = false);
        return golems.Select(g => g.GetComponent<UnitHealth>()).ToArray();
    }

    static List<GameObject> Spawn(bool red, BattleSpawner2.UnitType type, params Vector3[] positions)
    {
        // A snapshot of the existing units, so the new ones can be picked out after the spawn.
        var before = new HashSet<UnitBattleStats>(Object.FindObjectsByType<UnitBattleStats>(FindObjectsSortMode.None));
        // Requests one unit per position under the source name "Test".
        Scene.Find<BattleSpawner2>().SpawnTikTokUnit(red, type, positions.Length, "Test");
        List<GameObject> units = Object.FindObjectsByType<UnitBattleStats>(FindObjectsSortMode.None)
            .Where(s => !before.Contains(s)).Select(s => s.gameObject).ToList();
        // Every requested unit must spawn at once, with none queued for later.
        Assert.Equal(positions.Length, units.Count);
        for (int i = 0; i < units.Count; i++)
        {
            // Warp moves each agent straight to its position without pathing.
            units[i].GetComponent<NavMeshAgent>().Warp(positions[i]);
        }
        return units;
    }

    /// <summary>A saved analytics CSV as rows keyed by their first column, each a column-to-value map.</summary>
    static Dictionary<string, Dictionary<string, string>> ReadCsv(string fileName)
    {
        // The file is read from the current analytics session folder.
        string[] lines = File.ReadAllLines(Path.Combine(BattleAnalyticsManager.Instance.SessionFolder, fileName));
        string[] header = lines[0].Split(',');
        // A plain comma split with no quote handling. The first field is the key, so a duplicate
        // key makes ToDictionary throw, and Zip stops at the shorter of header and row.
        return lines.Skip(1).Select(l => l.Split(','))
            .ToDictionary(v => v[0], v => header.Zip(v).ToDictionary(p => p.First, p => p.Second));
    }
}
