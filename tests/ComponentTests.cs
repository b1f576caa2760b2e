/*
 * Checks the presentation and helper scripts one at a time. They are: spear and sword effects on
 * spawned units, the attack popup's timed show, health bars and portal readouts, the billboards, a
 * turning demo, and hit sounds. Each test loads the scene and sets up its object. It then advances
 * frames with EngineHost.Step or Run, and compares transforms, UI values or recorded sounds with
 * numbers derived from the scripts' settings. Near compares vectors by distance.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The small presentation and helper scripts, driven through the engine stand-in's frame loop in
/// the battle scene (scripts the scene does not hold go on bare objects in it).
/// </summary>
public class ComponentTests
{
    [Fact]
    public void SpearAdjusterEasesToTheAttackPoseAndBackToItsStartPose()
    {
        Scene.Load();
        GameObject spearman = Scene.Spawn("Red Spearman", new Vector3(0f, 0f, 37.5f));
        SpearAdjuster spear = spearman.GetComponentInChildren<SpearAdjuster>();
        Vector3 startPosition = spear.transform.localPosition;
        Vector3 attackPosition = new Vector3(0f, 1.6f, 1.2f);
        Vector3 attackRotation = new Vector3(0f, 0f, 60f);
        // Set to a value the script must replace. After the first frame, defaultLocalPosition
        // holds the pose the spear actually started in.
        spear.defaultLocalPosition = new Vector3(5f, 5f, 5f);
        // Swipe and stab share one pose, so whichever attack is chosen eases to the same target.
        spear.swipeLocalPosition = spear.extendedStabLocalPosition = attackPosition;
        spear.swipeLocalRotation = spear.extendedStabLocalRotation = attackRotation;

        // The spearman stands at the portal, so its first frame starts an attack.
        EngineHost.Step();
        EngineHost.Step();
        float gap = Vector3.Distance(startPosition, attackPosition);
        float left = Vector3.Distance(spear.transform.localPosition, attackPosition);
        Assert.Equal(startPosition, spear.defaultLocalPosition);
        // After two frames, 10% to 70% of the way is covered, so the spear eases rather than
        // jumping.
        Assert.InRange(left, 0.3f * gap, 0.9f * gap);

        EngineHost.Run(0.5f);
        // Within 0.5 s more the spear reaches the attack pose.
        Near(attackPosition, spear.transform.localPosition, 0.01f);
        Assert.True(Quaternion.Angle(Quaternion.Euler(attackRotation), spear.transform.localRotation) < 1f);

        // Both attack clips end before 1.2 s and put the spear back in its start pose.
        EngineHost.Run(1f);
        Near(startPosition, spear.transform.localPosition, 0.01f);
        Assert.True(Quaternion.Angle(Quaternion.identity, spear.transform.localRotation) < 1f);
    }

    [Fact]
    public void SwordTrailControllerKeepsOneTrailUnderThePointUntilStopped()
    {
        Scene.Load();
        SwordTrailController trail = Scene.Spawn("Red Hero", new Vector3(0f, 0f, -20f)).GetComponent<SwordTrailController>();

        trail.StartSwordTrail();
        GameObject first = trail.swordTrailPoint.GetChild(0).gameObject;
        // A second start replaces the first trail rather than adding to it. The next frame has
        // destroyed the old one.
        trail.StartSwordTrail();
        EngineHost.Step();

        // A destroyed Unity object compares equal to null, so this proves the first trail is gone.
        Assert.True(first == null);
        Assert.Equal(1, trail.swordTrailPoint.childCount);
        Assert.Equal("Sword Trail(Clone)", trail.swordTrailPoint.GetChild(0).name);

        trail.StopSwordTrail();
        // Stopping twice does nothing more than stopping once.
        trail.StopSwordTrail();
        EngineHost.Step();

        Assert.Equal(0, trail.swordTrailPoint.childCount);
    }

    [Fact]
    public void AttackPopupRestartsOnASecondShowAndEndsHidden()
    {
        Scene.Load();
        AttackPopupUI popup = Scene.Find<AttackPopupUI>();
        EngineHost.Step();
        // Before any show, the popup is hidden with scale zero.
        Assert.False(popup.popupImage.gameObject.activeSelf);
        Assert.Equal(Vector3.zero, popup.popupImage.localScale);

        // Delay 0.15 s, slide 0.25 s, bounce about 0.11 s, then 0.8 s at the centre.
        popup.ShowSpinToWin();
        // At 1 s the popup sits in its 0.8 s centre hold, which ends at about 0.15 + 0.25 + 0.11 +
        // 0.8 = 1.31 s.
        EngineHost.Run(1f);
        Assert.True(popup.popupImage.gameObject.activeSelf);
        Assert.Equal(popup.centerX, popup.popupImage.anchoredPosition.x);
        Assert.Equal(Vector3.one, popup.popupImage.localScale);
        Assert.Equal(1f, popup.canvasGroup.alpha);

        // Restarted: still shown after the first run would have ended.
        popup.ShowSpinToWin();
        // This is 2 s after the first show, past 1.31 s. The restarted run, begun at 1 s, is still
        // holding until about 2.31 s.
        EngineHost.Run(1f);
        Assert.True(popup.popupImage.gameObject.activeSelf);
        Assert.Equal(popup.centerX, popup.popupImage.anchoredPosition.x);
        Assert.Equal(1f, popup.canvasGroup.alpha);

        // At 3 s the restarted run has ended, and the popup is reset to hidden, off screen, scale
        // zero and transparent.
        EngineHost.Run(1f);
        Assert.False(popup.popupImage.gameObject.activeSelf);
        Assert.Equal(Vector3.zero, popup.popupImage.localScale);
        Assert.Equal(0f, popup.canvasGroup.alpha);
        Assert.Equal(popup.offScreenX, popup.popupImage.anchoredPosition.x);
    }

    [Fact]
    public void HealthBarShowsDamageAtOnceAndTheEaseBarTrails()
    {
        Scene.Load();
        GameObject portal = GameObject.FindGameObjectWithTag("RedPortal");
        HealthBar bar = portal.transform.Find("Health Bar").GetComponent<HealthBar>();
        EngineHost.Step();
        // Both bars start at the full width of 200.
        Assert.Equal(200f, bar.healthBar.sizeDelta.x);
        Assert.Equal(200f, bar.easeBar.sizeDelta.x);

        // Takes 750 of the portal's 3000 health, leaving 75%.
        portal.GetComponent<UnitHealth>().TakeDamage(750f);
        EngineHost.Step();

        // 75% of the editor width; the ease bar closes deltaTime * lerpSpeed of the gap per frame.
        Assert.Equal(150f, bar.healthBar.sizeDelta.x, 3);
        // Example: the gap is 50, and one 1/60 s frame at lerpSpeed 5 closes 50 * 5 / 60 ≈ 4.17 of
        // it, leaving about 195.83.
        Assert.Equal(200f - 50f * (5f / 60f), bar.easeBar.sizeDelta.x, 2);

        EngineHost.Run(2f);
        // After 2 s the trailing bar has caught up to 150.
        Assert.Equal(150f, bar.easeBar.sizeDelta.x, 1);
    }

    [Fact]
    public void PortalStatsUIShowsEachPortalsRoundedHealthAndDamage()
    {
        Scene.Load();
        PortalStatsUI[] stats = Object.FindObjectsByType<PortalStatsUI>(FindObjectsSortMode.None);
        PortalStatsUI red = stats.Single(s => s.portalHealth.CompareTag("RedPortal"));
        PortalStatsUI blue = stats.Single(s => s.portalHealth.CompareTag("BluePortal"));
        EngineHost.Step();

        // Health becomes 2999.4, which is shown as 2999, while 0.6 damage is shown as 1, so both
        // values round to nearest.
        red.portalHealth.TakeDamage(0.6f);
        EngineHost.Step();

        Assert.Equal("Portal HP : 2999 / 3000", red.portalHPText.text);
        Assert.Equal("Damage Taken : 1", red.damageTakenText.text);
        Assert.Equal("Portal HP : 3000 / 3000", blue.portalHPText.text);
        Assert.Equal("Damage Taken : 0", blue.damageTakenText.text);
    }

    [Fact]
    public void PortalHealthFreezesTimeAtZeroAndIgnoresLaterDamage()
    {
        Scene.Load();
        // A bare PortalHealth starts at 1000 health, as the 400 damage leaving 600 shows.
        PortalHealth portal = new GameObject("Portal").AddComponent<PortalHealth>();
        EngineHost.Step();

        portal.TakeDamage(400f);
        Assert.Equal(600f, portal.currentHealth);
        Assert.Equal(1f, Time.timeScale);

        // Negative damage heals, but only up to the maximum of 1000.
        portal.TakeDamage(-1000f);
        Assert.Equal(1000f, portal.currentHealth);

        portal.TakeDamage(1000f);
        Assert.True(portal.IsDestroyed());
        Assert.Equal(0f, Time.timeScale);
        // This script always reports the Blue portal when it falls.
        Assert.Contains("GAME OVER! Blue portal destroyed.", Scene.Log.ToString());

        // Time scale is restored by hand so later frames run. Once destroyed, the portal stays at
        // 0 even after negative damage.
        Time.timeScale = 1f;
        portal.TakeDamage(-50f);
        Assert.Equal(0f, portal.currentHealth);
    }

    [Fact]
    public void BillboardsFaceTheMainCameraBillboardWithItsRollBillboard2Upright()
    {
        Scene.Load();
        Transform camera = Camera.main.transform;
        // The 25 degree roll tells the two scripts apart: Billboard copies the camera's up vector,
        // while Billboard2 keeps its right vector level.
        camera.rotation = Quaternion.Euler(20f, 30f, 25f);
        Transform label = new GameObject("Label").AddComponent<Billboard2>().transform;
        EngineHost.Step();

        foreach (Billboard bar in Object.FindObjectsByType<Billboard>(FindObjectsSortMode.None))
        {
            Near(camera.forward, bar.transform.forward, 1e-3f);
            Near(camera.up, bar.transform.up, 1e-3f);
        }
        Near(camera.forward, label.forward, 1e-3f);
        Assert.Equal(0f, label.right.y, 3);
        // Billboard2's up vector sits more than 20 degrees off the camera's, so it ignored the
        // roll.
        Assert.True(Vector3.Angle(camera.up, label.up) > 20f);
    }

    [Fact]
    public void DemoTurningAroundTurnsAtSpeedTimesGlobalSpeed()
    {
        Scene.Load();
        Demo_TurningAround demo = new GameObject("Demo").AddComponent<Demo_TurningAround>();
        demo.rotSpeed_Y = 90f;
        demo.globalSpeed = 2f;

        // Example: 90 degrees per second times a global speed of 2, over 0.5 s, gives 90 degrees
        // of yaw.
        EngineHost.Run(0.5f);

        Assert.Equal(90f, demo.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void SpearmanHitsPlayTheMeleeAndCriticalClipsThroughTheHitAliases()
    {
        Scene.Load();
        BattleSoundManager sounds = Scene.Find<BattleSoundManager>();
        GameObject normal = Scene.Spawn("Blue Spearman", new Vector3(-1f, 0f, -37.5f));
        GameObject critical = Scene.Spawn("Blue Spearman", new Vector3(1f, 0f, -37.5f));
        // Chances of 0 and 1 fix which spearman lands a normal hit and which lands a critical one.
        normal.GetComponent<SpearmanLocomotion>().criticalChance = 0f;
        critical.GetComponent<SpearmanLocomotion>().criticalChance = 1f;

        // Both stand at the red portal, which they strike in their first frame.
        EngineHost.Step();

        // Sounds are matched to their spearman by position. The two spearmen stand 2 apart, so the
        // 0.01 radius cannot mix them up.
        EngineHost.Sound normalHit = EngineHost.Sounds.Single(s => Vector3.Distance(s.Position, normal.transform.position) < 0.01f);
        EngineHost.Sound criticalHit = EngineHost.Sounds.Single(s => Vector3.Distance(s.Position, critical.transform.position) < 0.01f);
        Assert.Same(sounds, BattleSoundManager.Instance);
        Assert.Same(sounds.meleeHitSound, normalHit.Clip);
        Assert.Equal(sounds.meleeVolume, normalHit.Volume);
        Assert.Same(sounds.criticalHitSound, criticalHit.Clip);
        Assert.Equal(sounds.criticalVolume, criticalHit.Volume);
    }

    static void Near(Vector3 expected, Vector3 actual, float tolerance)
    {
        Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + ", was " + actual);
    }
}
