/*
 * Drives the dashboard through the gift manager, combat, the wave spawner and the camera, then
 * reads back the text fields or camera pose that each team sees. Each test loads a fresh scene and
 * acts only through public entry points such as gifts, damage and animator triggers. It then
 * advances the engine with EngineHost or polls with Scene.RunUntil before asserting. Bonus texts
 * are indexed by casting BattleSpawner2.UnitType to int, so the text arrays follow that enum's
 * order.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The battle dashboard (gift counts, kills, wave timers), the gift mapping and the camera's special-move focus.</summary>
public class DashboardTests
{
    [Fact]
    public void GiftShowsItsTeamsCountAndConsumeBonusClearsIt()
    {
        Scene.Load();
        EngineHost.Step();
        BattleDashboardUI dashboard = BattleDashboardUI.Instance;
        // Only heroes are gifted here, so every other unit type's slot in both arrays must stay
        // blank.
        int hero = (int)BattleSpawner2.UnitType.Hero;

        GiftInteractionManager.Instance.OnGift("Lion", "Red");
        GiftInteractionManager.Instance.OnGift("Lion", "Red");

        // Two red hero gifts add up to "+2" in red's hero slot alone. Slots with nothing queued
        // show an empty string, not "+0".
        Assert.Equal("+2", dashboard.redBonusTexts[hero].text);
        Assert.Equal("", dashboard.blueBonusTexts[hero].text);
        Assert.Equal("", dashboard.redBonusTexts[(int)BattleSpawner2.UnitType.Golem].text);

        // Consuming red's bonus hands the queued units over, so the counter text returns to empty.
        GiftInteractionManager.Instance.ConsumeBonus("Red");

        Assert.Equal("", dashboard.redBonusTexts[hero].text);
    }

    [Fact]
    public void KillCountsForTheAttackersTeamButAPortalsDeathDoesNot()
    {
        Scene.Load();
        BattleDashboardUI dashboard = BattleDashboardUI.Instance;
        GameObject blue = Scene.Spawn("Blue Spearman", new Vector3(0f, 0f, 1.5f));
        // One point of health means any hit of at least one point kills the spearman, placed 1.5
        // units from the golem so contact comes quickly.
        blue.GetComponent<UnitHealth>().maxHealth = 1f;
        GameObject red = Scene.Spawn("Red Golem", new Vector3(0f, 0f, 0f));

        Assert.True(Scene.RunUntil(() => blue.GetComponent<UnitHealth>().IsDead(), 10f));

        // The kill is credited to the killer's team (red), not to the victim's.
        Assert.Equal("Kills : 1", dashboard.redKillsText.text);
        Assert.Equal("Kills : 0", dashboard.blueKillsText.text);

        UnitHealth redPortal = GameObject.FindGameObjectWithTag("RedPortal").GetComponent<UnitHealth>();
        // A blue golem is passed as the attacker, and the huge damage kills the portal outright,
        // yet neither team's kill count moves.
        redPortal.TakeDamage(100000f, Scene.Spawn("Blue Golem", new Vector3(0f, 0f, -36f)));

        Assert.True(redPortal.IsDead());
        Assert.Equal("Kills : 0", dashboard.blueKillsText.text);
        Assert.Equal("Kills : 1", dashboard.redKillsText.text);
    }

    [Fact]
    public void SpawnerTimerShowsWhenATeamFallsBelowItsAlivePercent()
    {
        Scene.Load();
        BattleSpawner2 spawner = Scene.StartSpawner();
        BattleDashboardUI dashboard = BattleDashboardUI.Instance;
        // Living units of a team, found by tag afresh on each call so that units that have died
        // drop out.
        UnitHealth[] Units(string team) => Object.FindObjectsByType<UnitHealth>(FindObjectsSortMode.None)
            .Where(h => h.CompareTag(team) && !h.IsDead()).ToArray();

        Assert.True(Scene.RunUntil(() => Units("Red").Length > 0 && Units("Blue").Length > 0, 3f));
        EngineHost.Step();
        // With both teams at full strength, no wave timer is shown.
        Assert.Equal("", dashboard.redTimerText.text);

        // Heroes first, so the survivors are never heroes only (which calls an emergency wave instead).
        UnitHealth[] red = Units("Red").OrderBy(h => h.GetComponent<HeroLocomotion>() == null).ToArray();
        // Kills enough red units that floor(count × timerStartsAtAlivePercent) remain alive. With
        // 7 units and 0.5, floor(3.5) = 3 stay and 4 are killed.
        int toKill = red.Length - Mathf.FloorToInt(red.Length * spawner.timerStartsAtAlivePercent);
        foreach (UnitHealth unit in red.Take(toKill))
        {
            unit.TakeDamage(100000f);
        }

        // The timer can appear some frames after the deaths, so the test polls for up to five
        // seconds. Blue lost no one and shows no timer.
        Assert.True(Scene.RunUntil(() => dashboard.redTimerText.text != "", 5f));
        Assert.StartsWith("Next Wave : ", dashboard.redTimerText.text);
        Assert.Equal("", dashboard.blueTimerText.text);
    }

    [Fact]
    public void RedHeroSpinTurnsTheCameraToTheHeroAndBack()
    {
        Scene.Load();
        Transform camera = Camera.main.transform;
        Quaternion home = camera.rotation;
        GameObject hero = Scene.Spawn("Red Hero", new Vector3(30f, 0f, -20f));
        EngineHost.Step();

        // The trigger the hero's attack roll plays for a spin; its clip fires StartSpin.
        hero.GetComponent<Animator>().SetTrigger("SpinToWin");
        // One second lets the spin clip reach StartSpin and the camera settle on the hero.
        EngineHost.Run(1f);

        // Direction from the camera to a point focusHeight above the hero. A dot product above
        // 0.99 means the camera looks almost straight at that point, and the angle check proves it
        // really turned.
        Vector3 toHero = (hero.transform.position + Vector3.up * BattleCameraDirector.Instance.focusHeight - camera.position).normalized;
        Assert.True(Vector3.Dot(camera.forward, toHero) > 0.99f);
        Assert.True(Quaternion.Angle(home, camera.rotation) > 10f);

        // After specialMoveFocusTime more, the camera must be back within 0.01 degrees of its
        // starting rotation.
        EngineHost.Run(BattleCameraDirector.Instance.specialMoveFocusTime);

        Assert.True(Quaternion.Angle(home, camera.rotation) < 0.01f);
    }

    [Fact]
    public void GiftsMapByCoinTierOrByName()
    {
        Scene.Load();
        GiftInteractionManager gifts = GiftInteractionManager.Instance;

        // Tier edges: each pair is the last value of one tier and the first of the next.
        foreach (int coins in new[] { 0, 1, 4, 5, 29, 30, 49, 50, 99, 100, 348, 349, 499, 500, 10000 })
        {
            gifts.OnGift("Rose", coins, "Blue");
        }
        // Fifteen ascending coin values yield 3 basic units and 2 of every other type: three
        // values below the first edge, then one pair for each later tier.
        WaveBonus tiers = gifts.ConsumeBonus("Blue");
        Assert.Equal((3, 2, 2, 2, 2, 2, 2), (tiers.basic, tiers.spearman, tiers.ranger, tiers.mage, tiers.bomber, tiers.eliteSpearman, tiers.hero));

        // By name when tiers are off, and always with the name-only overload; names are exact.
        gifts.useCoinValueTiers = false;
        foreach (string name in new[] { "Rose", "Finger Heart", "Doughnut", "Donut", "TikTok", "Music Note", "Cap", "Money Gun", "Shell of a Warrior", "Lion", "lion", "Galaxy" })
        {
            // Every name is sent with a coin value that would otherwise select a tier, so turning
            // tiers off leaves the name alone to decide.
            gifts.OnGift(name, 1000, "Red");
        }
        gifts.useCoinValueTiers = true;
        gifts.OnGift("Finger Heart", "Red");
        WaveBonus names = gifts.ConsumeBonus("Red");
        // The counts sum to thirteen, one unit for each of the thirteen gifts, and no bomber. The
        // last gift used the name-only overload with tiers back on and was still mapped by name.
        Assert.Equal((3, 2, 2, 2, 0, 3, 1), (names.basic, names.spearman, names.ranger, names.mage, names.bomber, names.eliteSpearman, names.hero));
    }

    [Fact]
    public void UnknownTeamIsIgnoredAndConsumeBonusHandsOverACopy()
    {
        Scene.Load();
        EngineHost.Step();
        GiftInteractionManager gifts = GiftInteractionManager.Instance;
        int mage = (int)BattleSpawner2.UnitType.Mage;

        // A team other than "Red" or "Blue", including lower-case "red", is ignored: no bonus is
        // queued and no text is shown.
        gifts.OnGift("TikTok", "Green");
        gifts.OnGift("TikTok", "red");
        Assert.Equal(0, gifts.redBonus.mage + gifts.blueBonus.mage);
        Assert.Equal("", BattleDashboardUI.Instance.redBonusTexts[mage].text);

        gifts.OnGift("TikTok", "Blue");
        gifts.OnGift("TikTok", "Blue");
        // Consuming an unknown team's bonus returns an empty bonus and leaves blue's queue
        // untouched.
        WaveBonus unknown = gifts.ConsumeBonus("Green");
        Assert.Equal(0, unknown.mage);
        Assert.Equal(2, gifts.blueBonus.mage);

        WaveBonus taken = gifts.ConsumeBonus("Blue");
        Assert.Equal(2, taken.mage);
        Assert.Equal(0, gifts.blueBonus.mage);
        // The returned bonus is a separate object. The team's live bonus is reset to zero.
        Assert.NotSame(gifts.blueBonus, taken);

        // A later gift changes only the live bonus. The taken copy keeps its 2, and the text
        // restarts at "+1".
        gifts.OnGift("TikTok", "Blue");
        Assert.Equal(2, taken.mage);
        Assert.Equal("+1", BattleDashboardUI.Instance.blueBonusTexts[mage].text);
    }
}
