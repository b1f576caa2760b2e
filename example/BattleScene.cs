/*
 * Builds the whole battle scene from code each time the scene loads. Register names the three
 * layers and hands Build to EngineHost under the scene name, and Build then creates every object
 * and wires the references between them. Prefabs and animator controllers come first, under an
 * inactive root. One loop per team then places that side's portal, health bar, dashboard texts,
 * spawn point, turrets and seven unit prefabs, filling per-team arrays indexed by
 * BattleSpawner2.UnitType. Those arrays feed the spawner and the test components, and the account
 * panel comes last, given the one behaviour it enables after sign-in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TMPro;

/// <summary>
/// The battle scene, built in code as the editor would have saved it: ground, portals, spawn
/// points, the spawner with a red and a blue prefab for every unit type, projectile prefabs,
/// turrets, the managers each on its own root object, the account with its panel, the live feed,
/// the camera, the portal UI and the developer's test components. Tests build their scenes with
/// this same code.
/// </summary>
public static class BattleScene
{
    /// <summary>
    /// The key under which Register hands Build to EngineHost, so loading the scene by this name is
    /// what runs Build.
    /// </summary>
    public const string Name = "Battle";

    /// <summary>
    /// Each team sits on its own layer so that the other side can find it through a one-bit mask;
    /// ground has a layer of its own for the turrets' and the elite spearman's ground mask.
    /// </summary>
    public const int RedLayer = 8;
    public const int BlueLayer = 9;
    public const int GroundLayer = 10;

    /// <summary>
    /// The account website (the stand-in in stubs/Services), on this machine.
    /// </summary>
    public static string WebsiteUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The live-event relay (the stand-in in stubs/Services), on this machine.
    /// </summary>
    public static string RelayHost = "127.0.0.1";
    /// <summary>
    /// Build copies WebsiteUrl, RelayHost and RelayPort into the account and live feed components,
    /// so a change to any of them reaches only scenes built after it.
    /// </summary>
    public static int RelayPort = 5090;

    /// <summary>
    /// The developer's test component that sign-in switches on in BattleSpawner2's place:
    /// "BattleSpawnerTest", "RedHeroKinematicsTestSpawner" or "BattleSpawner"; null for the battle.
    /// </summary>
    public static string TestComponent;

    /// <summary>
    /// Names the layers (a project setting, so not part of the scene) and registers the builder,
    /// which SceneManager.LoadScene runs again on every reload.
    /// </summary>
    public static void Register()
    {
        // Build only assigns these layer numbers to objects and never names them, so the names
        // exist only through these calls.
        EngineHost.SetLayerName(RedLayer, "Red Team");
        EngineHost.SetLayerName(BlueLayer, "Blue Team");
        EngineHost.SetLayerName(GroundLayer, "Ground");
        // Build is passed as a delegate and not called, so nothing is created here, and each load
        // builds new objects, prefabs and ScriptableObjects.
        EngineHost.RegisterScene(Name, Build);
    }

    /// <summary>
    /// The order of steps matters. Prefabs and controllers must exist before the team loop assigns
    /// them. The team loop fills redUnits, blueUnits and the spawner's portal and spawn point
    /// fields before the test components copy them. The picked test component must be known before
    /// the account panel is told what to enable.
    /// </summary>
    public static void Build()
    {
        // The analytics manager comes first, so it counts everything the scene does; on a reload
        // its copy destroys itself and the surviving one carries on.
        new GameObject("Battle Analytics").AddComponent<BattleAnalyticsManager>();

        // LayerMask is made from the shifted int, so with the constants above the masks are 256,
        // 512 and 1024, each selecting one layer; layer numbers must stay within 0 to 31, as C#
        // takes an int shift count modulo 32.
        LayerMask redMask = 1 << RedLayer;
        LayerMask blueMask = 1 << BlueLayer;
        LayerMask groundMask = 1 << GroundLayer;

        // Only one damage-text asset and one crit-text asset are made, and every turret and unit
        // of both teams references them, so a change to either reaches all of them.
        DynamicTextData damageText = ScriptableObject.CreateInstance<DynamicTextData>();
        damageText.name = "Damage Text";
        DynamicTextData critText = ScriptableObject.CreateInstance<DynamicTextData>();
        critText.name = "Crit Text";

        // The box is 200 by 200 and 1 thick, with its centre half a unit down, so its top face
        // lies at height zero, where the portals, spawn points and turrets stand.
        GameObject ground = new GameObject("Ground");
        ground.layer = GroundLayer;
        BoxCollider groundCollider = ground.AddComponent<BoxCollider>();
        groundCollider.size = new Vector3(200f, 1f, 200f);
        groundCollider.center = new Vector3(0f, -0.5f, 0f);

        GameObject camera = new GameObject("Main Camera");
        // Unity's Camera.main finds the camera by the MainCamera tag.
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        // The camera stands above the red side (negative z) and looks at the origin, midway
        // between the portals at z minus and plus 40.
        camera.transform.position = new Vector3(0f, 35f, -70f);
        camera.transform.LookAt(Vector3.zero);

        // ----- Prefabs: under an inactive root, so they never run.

        Transform prefabs = new GameObject("Prefabs").transform;
        // The root is switched off before any prefab is added, so every prefab lives in an
        // inactive hierarchy, and the spawners reference these objects as templates.
        prefabs.gameObject.SetActive(false);

        GameObject arrow = Prefab(prefabs, "Arrow");
        arrow.AddComponent<RangerProjectile>();

        GameObject magicBolt = Prefab(prefabs, "Magic Bolt");
        magicBolt.AddComponent<RangerProjectile>();

        GameObject eliteSpear = Prefab(prefabs, "Elite Spear");
        // A trigger capsule with a default Rigidbody, which is not kinematic and uses gravity,
        // unlike the turret shot and the rocket below.
        eliteSpear.AddComponent<CapsuleCollider>().isTrigger = true;
        eliteSpear.AddComponent<Rigidbody>();
        eliteSpear.AddComponent<EliteSpearProjectile>();

        GameObject bomb = Prefab(prefabs, "Bomb");
        bomb.AddComponent<BomberProjectile>();

        GameObject turretShot = Prefab(prefabs, "Turret Shot");
        turretShot.AddComponent<SphereCollider>().isTrigger = true;
        Rigidbody turretShotBody = turretShot.AddComponent<Rigidbody>();
        // Kinematic and gravity-free, so physics neither drops nor pushes the shot; the Rigidbody
        // is still needed because Unity raises trigger events only when at least one of the pair
        // has one.
        turretShotBody.isKinematic = true;
        turretShotBody.useGravity = false;
        turretShot.AddComponent<TurretProjectile>();

        GameObject rocket = Prefab(prefabs, "Rocket");
        rocket.AddComponent<SphereCollider>().isTrigger = true;
        Rigidbody rocketBody = rocket.AddComponent<Rigidbody>();
        rocketBody.isKinematic = true;
        rocketBody.useGravity = false;
        rocket.AddComponent<RocketTurretProjectile>();
        // The trail emitter sits on a child at the rocket's origin, with its own ParticleSystem on
        // the same child.
        GameObject rocketTrail = Child(rocket, "Trail", Vector3.zero);
        rocketTrail.AddComponent<ParticleSystem>();
        rocketTrail.AddComponent<RocketMovementTrailEmitter>();

        GameObject swordTrail = Prefab(prefabs, "Sword Trail");
        GameObject heroZone = Prefab(prefabs, "Hero AOE Zone");
        heroZone.AddComponent<HeroAOEZone>();

        // ----- Animator controllers: each clip fires the receivers its unit's script expects.

        RuntimeAnimatorController golemAnimator = Controller();
        // In every Trigger call the event times stay below the number given before them: here
        // DealDamage is at 0.4 against 1.0, then 0.5 against 1.2 and 0.6 against 1.4.
        golemAnimator.Trigger("Attack1", 1.0f, (0.4f, "DealDamage"));
        golemAnimator.Trigger("Attack2", 1.2f, (0.5f, "DealDamage"));
        golemAnimator.Trigger("Critical", 1.4f, (0.6f, "DealDamage"));

        RuntimeAnimatorController spearmanAnimator = Controller();
        // Each spearman clip ends with its own End receiver, placed after DealDamage and just
        // before the clip's length.
        spearmanAnimator.Trigger("Swipe", 1.0f, (0.4f, "DealDamage"), (0.9f, "EndSwipe"));
        spearmanAnimator.Trigger("ExtendedStab", 1.2f, (0.5f, "DealDamage"), (1.1f, "EndExtendedStab"));

        RuntimeAnimatorController eliteSpearmanAnimator = Controller();
        eliteSpearmanAnimator.Trigger("Throw", 1.2f, (0.5f, "ThrowSpear"), (1.1f, "EndThrow"));

        RuntimeAnimatorController rangerAnimator = Controller();
        rangerAnimator.Trigger("Shoot", 1.0f, (0.5f, "FireArrow"), (0.9f, "EndShoot"));

        RuntimeAnimatorController mageAnimator = Controller();
        mageAnimator.Trigger("Cast", 1.2f, (0.6f, "CastSpell"), (1.1f, "EndCast"));

        RuntimeAnimatorController bomberAnimator = Controller();
        bomberAnimator.Trigger("Throw", 1.2f, (0.5f, "ThrowBomb"), (1.1f, "EndThrow"));

        RuntimeAnimatorController redHeroAnimator = Controller();
        // The four slashes share one event list, so each one runs the same order: start root
        // motion, start trail, deal damage, stop trail, end root motion, end attack.
        foreach (string slash in new[] { "NormalSlash", "SideSlash", "SideJumpSlash", "SuperSlash" })
        {
            redHeroAnimator.Trigger(slash, 1.2f,
                (0.1f, "StartRootMotionAttack"), (0.2f, "StartSwordTrail"), (0.5f, "DealDamage"),
                (0.7f, "StopSwordTrail"), (1.0f, "EndRootMotionAttack"), (1.1f, "EndAttack"));
        }
        redHeroAnimator.Trigger("SpinToWin", 0.3f, (0.1f, "StartSpin"));
        redHeroAnimator.Trigger("SuperAttack", 1.5f, (0.8f, "CastSuperAttack"), (1.4f, "EndAttack"));

        RuntimeAnimatorController blueHeroAnimator = Controller();
        // Blend is added on top of the Speed float that every Controller already has.
        blueHeroAnimator.Float("Blend");
        string[] blueMoves = { "CapoKick", "longslash", "NormallKick", "JumpSlash", "DoubleCapokick", "JumpSlashCombo",
            "StabtoSlashCombo", "DoubleSwordCombo", "Combo1", "Combo2", "Combo3", "Combo4" };
        // blueHits runs parallel to blueMoves, so move i fires hit i: CapoKick fires HitNormal and
        // Combo4 fires Hit360. Both arrays must keep the same length and order, since the loop
        // indexes blueHits by blueMoves' index.
        string[] blueHits = { "HitNormal", "Hit45", "HitNormal", "Hit45", "Hit120", "Hit120",
            "Hit180", "Hit180", "Hit360", "Hit360", "Hit360", "Hit360" };
        for (int i = 0; i < blueMoves.Length; i++)
        {
            blueHeroAnimator.Trigger(blueMoves[i], 1.2f, (0.5f, blueHits[i]), (1.1f, "EndAttack"));
        }

        // ----- The spawner, disabled until sign-in (AccountUI enables it).

        BattleSpawner2 spawner = new GameObject("Battle Spawner").AddComponent<BattleSpawner2>();
        // Unlike the test components, the spawner's object stays active and only the component is
        // off, so the account panel only has to enable it.
        spawner.enabled = false;

        BattleRestartManager restart = new GameObject("Battle Restart Manager").AddComponent<BattleRestartManager>();
        GameObject portalUI = new GameObject("Portal UI");
        portalUI.AddComponent<RectTransform>();
        GameObject dashboardUI = new GameObject("Battle Dashboard");
        dashboardUI.AddComponent<RectTransform>();
        BattleDashboardUI dashboard = dashboardUI.AddComponent<BattleDashboardUI>();

        // Seven slots, indexed by casting the unit type to int, as are the bonus texts below. This
        // assumes UnitType has exactly seven values numbered 0 to 6; any other value throws
        // IndexOutOfRangeException where the loops index by type.
        GameObject[] redUnits = new GameObject[7];
        GameObject[] blueUnits = new GameObject[7];
        // What the kinematics test switches off, so that only its hero and golems act.
        List<GameObject> portalsAndTurrets = new List<GameObject>();

        // Red goes first, then blue. With side at -1 for red, the red portal stands at z -40 and
        // its spawn point at -30, and the blue ones at +40 and +30.
        foreach (bool red in new[] { true, false })
        {
            string team = red ? "Red" : "Blue";
            int layer = red ? RedLayer : BlueLayer;
            // Each side aims at the other's layer: red units and turrets get blueMask, blue ones
            // get redMask.
            LayerMask enemyMask = red ? blueMask : redMask;
            float side = red ? -1f : 1f;

            // Portal: tagged for the units' searches, on its team's layer for the enemy's attacks.
            GameObject portal = new GameObject(team + " Portal");
            portal.tag = team + "Portal";
            portal.layer = layer;
            portal.transform.position = new Vector3(0f, 0f, 40f * side);
            BoxCollider portalCollider = portal.AddComponent<BoxCollider>();
            portalCollider.size = new Vector3(6f, 6f, 2f);
            // The box is 6 high and centred at 3, so it stands on the ground from height 0 to 6.
            portalCollider.center = new Vector3(0f, 3f, 0f);
            UnitHealth portalHealth = portal.AddComponent<UnitHealth>();
            // Only portals get a maxHealth here; Unit never sets one, so unit prefabs keep
            // UnitHealth's own default.
            portalHealth.maxHealth = 3000f;

            // The bar floats 8 above the portal's origin, clear of the 6-high collider.
            GameObject bar = Child(portal, "Health Bar", new Vector3(0f, 8f, 0f));
            bar.AddComponent<Billboard>();
            HealthBar healthBar = bar.AddComponent<HealthBar>();
            healthBar.unitHealth = portalHealth;
            // Ease and Fill are both 200 by 20 children of the bar, and Fill is created second.
            healthBar.easeBar = Rect(bar, "Ease", new Vector2(200f, 20f));
            healthBar.healthBar = Rect(bar, "Fill", new Vector2(200f, 20f));

            // Dashboard texts: the wave countdown, the kills, and a gift count per unit type.
            TMP_Text timerText = Text(dashboardUI, team + " Timer");
            TMP_Text killsText = Text(dashboardUI, team + " Kills");
            TMP_Text[] bonusTexts = new TMP_Text[7];
            foreach (BattleSpawner2.UnitType type in Enum.GetValues<BattleSpawner2.UnitType>())
            {
                // Each text is named after team and type, e.g. "Red Golem Bonus", and is stored at
                // that type's index.
                bonusTexts[(int)type] = Text(dashboardUI, team + " " + type + " Bonus");
            }

            GameObject stats = Child(portalUI, team + " Portal Stats", Vector3.zero);
            PortalStatsUI portalStats = stats.AddComponent<PortalStatsUI>();
            portalStats.portalHealth = portalHealth;
            portalStats.portalHPText = Text(stats, "Portal HP");
            portalStats.damageTakenText = Text(stats, "Damage Taken");

            Transform spawnPoint = new GameObject(team + " Spawn Point").transform;
            spawnPoint.position = new Vector3(0f, 0f, 30f * side);

            // This is the only place the per-team objects reach the spawner, the restart manager
            // and the dashboard. The test components below copy the spawner's portal and spawn
            // point fields, so these must be set first.
            if (red)
            {
                spawner.redPortal = portal.transform;
                spawner.redSpawnPoint = spawnPoint;
                restart.redPortal = portal;
                dashboard.redTimerText = timerText;
                dashboard.redKillsText = killsText;
                dashboard.redBonusTexts = bonusTexts;
            }
            else
            {
                spawner.bluePortal = portal.transform;
                spawner.blueSpawnPoint = spawnPoint;
                restart.bluePortal = portal;
                dashboard.blueTimerText = timerText;
                dashboard.blueKillsText = killsText;
                dashboard.blueBonusTexts = bonusTexts;
            }

            // Turrets: a plain one and a rocket one beside the portal.
            GameObject turret = new GameObject(team + " Turret");
            // Turrets carry the bare team tag, the same one Unit gives units, not the portal tag.
            turret.tag = team;
            // The plain turret stands 8 to the left and the rocket turret 8 to the right, 5 nearer
            // the centre than the portal: at z -35 for red and +35 for blue.
            turret.transform.position = new Vector3(-8f, 0f, 35f * side);
            TurretController turretController = turret.AddComponent<TurretController>();
            turretController.enemyLayer = enemyMask;
            turretController.groundLayer = groundMask;
            turretController.projectilePrefab = turretShot;
            turretController.turretHead = Child(turret, "Head", new Vector3(0f, 2f, 0f)).transform;
            // The shoot point is a child of the head, 1 forward in the head's local space, so it
            // follows the head's rotation.
            turretController.shootPoint = Child(turretController.turretHead.gameObject, "Shoot Point", new Vector3(0f, 0f, 1f)).transform;
            turretController.normalDamageText = damageText;
            turretController.critTextData = critText;

            GameObject rocketTurret = new GameObject(team + " Rocket Turret");
            rocketTurret.tag = team;
            rocketTurret.transform.position = new Vector3(8f, 0f, 35f * side);
            RocketTurretController rocketController = rocketTurret.AddComponent<RocketTurretController>();
            rocketController.enemyLayer = enemyMask;
            rocketController.groundLayer = groundMask;
            rocketController.projectilePrefab = rocket;
            rocketController.turretHead = Child(rocketTurret, "Head", new Vector3(0f, 2f, 0f)).transform;
            rocketController.shootPoint = Child(rocketController.turretHead.gameObject, "Shoot Point", new Vector3(0f, 0f, 1f)).transform;
            rocketController.normalDamageText = damageText;
            rocketController.critTextData = critText;
            // Both teams add their portal and two turrets, so the list ends with six objects,
            // which the kinematics test receives.
            portalsAndTurrets.AddRange(new[] { portal, turret, rocketTurret });

            // Unit prefabs, indexed by BattleSpawner2.UnitType.
            GameObject[] units = red ? redUnits : blueUnits;

            RedBasicLocomotion golem = Unit<RedBasicLocomotion>(prefabs, red, BattleSpawner2.UnitType.Golem, golemAnimator);
            golem.enemyLayer = enemyMask;
            golem.normalDamageText = damageText;
            golem.critTextData = critText;
            units[(int)BattleSpawner2.UnitType.Golem] = golem.gameObject;

            SpearmanLocomotion spearman = Unit<SpearmanLocomotion>(prefabs, red, BattleSpawner2.UnitType.Spearman, spearmanAnimator);
            spearman.enemyLayer = enemyMask;
            spearman.normalDamageText = damageText;
            spearman.critTextData = critText;
            // The spear's offset is local to the unit, since Child sets the local position after
            // parenting.
            spearman.spearAdjuster = Child(spearman.gameObject, "Spear", new Vector3(0.4f, 1.2f, 0.3f)).AddComponent<SpearAdjuster>();
            units[(int)BattleSpawner2.UnitType.Spearman] = spearman.gameObject;

            EliteSpearmanLocomotion eliteSpearman = Unit<EliteSpearmanLocomotion>(prefabs, red, BattleSpawner2.UnitType.EliteSpearman, eliteSpearmanAnimator);
            eliteSpearman.enemyLayer = enemyMask;
            eliteSpearman.groundLayer = groundMask;
            eliteSpearman.spearPrefab = eliteSpear;
            eliteSpearman.normalDamageText = damageText;
            eliteSpearman.critTextData = critText;
            units[(int)BattleSpawner2.UnitType.EliteSpearman] = eliteSpearman.gameObject;

            RangerLocomotion ranger = Unit<RangerLocomotion>(prefabs, red, BattleSpawner2.UnitType.Ranger, rangerAnimator);
            ranger.enemyLayer = enemyMask;
            ranger.projectilePrefab = arrow;
            ranger.normalDamageText = damageText;
            ranger.critTextData = critText;
            units[(int)BattleSpawner2.UnitType.Ranger] = ranger.gameObject;

            MageLocomotion mage = Unit<MageLocomotion>(prefabs, red, BattleSpawner2.UnitType.Mage, mageAnimator);
            mage.enemyLayer = enemyMask;
            mage.projectilePrefab = magicBolt;
            mage.normalDamageText = damageText;
            mage.critTextData = critText;
            units[(int)BattleSpawner2.UnitType.Mage] = mage.gameObject;

            BomberLocomotion bomber = Unit<BomberLocomotion>(prefabs, red, BattleSpawner2.UnitType.Bomber, bomberAnimator);
            bomber.enemyLayer = enemyMask;
            bomber.bombPrefab = bomb;
            bomber.normalDamageText = damageText;
            bomber.critTextData = critText;
            units[(int)BattleSpawner2.UnitType.Bomber] = bomber.gameObject;

            // The hero slot is the only one where the two teams get different scripts and
            // controllers. Only the red hero has an AOE zone and a SwordTrailController.
            if (red)
            {
                HeroLocomotion hero = Unit<HeroLocomotion>(prefabs, true, BattleSpawner2.UnitType.Hero, redHeroAnimator);
                hero.enemyLayer = enemyMask;
                hero.aoeZonePrefab = heroZone;
                hero.normalDamageText = damageText;
                hero.critTextData = critText;
                SwordTrailController trail = hero.gameObject.AddComponent<SwordTrailController>();
                trail.swordTrailPoint = Child(hero.gameObject, "Sword Tip", new Vector3(0.5f, 1.5f, 0.8f)).transform;
                trail.swordTrailPrefab = swordTrail;
                units[(int)BattleSpawner2.UnitType.Hero] = hero.gameObject;
            }
            else
            {
                BlueHeroLocomotion hero = Unit<BlueHeroLocomotion>(prefabs, false, BattleSpawner2.UnitType.Hero, blueHeroAnimator);
                hero.enemyLayer = enemyMask;
                hero.normalDamageText = damageText;
                hero.critTextData = critText;
                units[(int)BattleSpawner2.UnitType.Hero] = hero.gameObject;
            }
        }

        // ----- The developer's test components, each switched off on its own object. The one that
        // TestComponent names is active, and sign-in switches it on in the spawner's place.

        BattleSpawnerTest stressTest = PlaceTestComponent<BattleSpawnerTest>();
        // These are copied from the spawner's fields, which the team loop set, so the stress test
        // uses the same portals and spawn points.
        stressTest.redSpawnPoint = spawner.redSpawnPoint;
        stressTest.blueSpawnPoint = spawner.blueSpawnPoint;
        stressTest.redPortal = spawner.redPortal;
        stressTest.bluePortal = spawner.bluePortal;

        // One pass fills both lists. The stress test's own UnitType is found by name through
        // Enum.Parse, which throws ArgumentException if a name is missing, so the two enums must
        // keep the same member names.
        foreach (BattleSpawner2.UnitType type in Enum.GetValues<BattleSpawner2.UnitType>())
        {
            spawner.unitPrefabs.Add(new BattleSpawner2.UnitPrefabData
            {
                unitType = type,
                redPrefab = redUnits[(int)type],
                bluePrefab = blueUnits[(int)type]
            });
            stressTest.unitPrefabs.Add(new BattleSpawnerTest.UnitPrefabData
            {
                unitType = Enum.Parse<BattleSpawnerTest.UnitType>(type.ToString()),
                redPrefab = redUnits[(int)type],
                bluePrefab = blueUnits[(int)type]
            });
        }

        RedHeroKinematicsTestSpawner kinematicsTest = PlaceTestComponent<RedHeroKinematicsTestSpawner>();
        kinematicsTest.redHeroPrefab = redUnits[(int)BattleSpawner2.UnitType.Hero];
        kinematicsTest.blueBasicGolemPrefab = blueUnits[(int)BattleSpawner2.UnitType.Golem];
        kinematicsTest.redHeroSpawnPoint = spawner.redSpawnPoint;
        kinematicsTest.fallbackBlueSpawnPoint = spawner.blueSpawnPoint;
        // Turned into an array only after both teams were added, so it holds both portals and all
        // four turrets.
        kinematicsTest.sceneObjectsToDisable = portalsAndTurrets.ToArray();

        BattleSpawner firstSpawner = PlaceTestComponent<BattleSpawner>();
        // The first spawner is given two red golems, one red ranger and two blue mages.
        firstSpawner.redUnitsToSpawn.Add(new BattleSpawner.UnitSpawnData { unitName = "RedGolem", prefab = redUnits[(int)BattleSpawner2.UnitType.Golem], count = 2 });
        firstSpawner.redUnitsToSpawn.Add(new BattleSpawner.UnitSpawnData { unitName = "RedRanger", prefab = redUnits[(int)BattleSpawner2.UnitType.Ranger], count = 1 });
        firstSpawner.blueUnitsToSpawn.Add(new BattleSpawner.UnitSpawnData { unitName = "BlueMage", prefab = blueUnits[(int)BattleSpawner2.UnitType.Mage], count = 2 });
        firstSpawner.redSpawnPoint = spawner.redSpawnPoint;
        firstSpawner.blueSpawnPoint = spawner.blueSpawnPoint;
        firstSpawner.redPortal = spawner.redPortal;
        firstSpawner.bluePortal = spawner.bluePortal;

        // A component's name is its GameObject's name, and PlaceTestComponent names each holder
        // after its type. So "BattleSpawner" matches only the first spawner and never
        // BattleSpawner2, whose object is "Battle Spawner". If TestComponent is null or matches
        // nothing, picked is null.
        Behaviour picked = Array.Find(new Behaviour[] { stressTest, kinematicsTest, firstSpawner }, b => b.name == TestComponent);

        // ----- The other managers, each on its own root object.

        BattleSoundManager sound = new GameObject("Battle Sound Manager").AddComponent<BattleSoundManager>();
        // Each sound field gets a blank clip named after its use.
        sound.meleeHitSound = Clip("Melee Hit");
        sound.criticalHitSound = Clip("Critical Hit");
        sound.arrowShotSound = Clip("Arrow Shot");
        sound.turretShotSound = Clip("Turret Shot");
        sound.mageCastSound = Clip("Mage Cast");
        sound.bombThrowSound = Clip("Bomb Throw");
        sound.explosionSound = Clip("Explosion");
        sound.deathSound = Clip("Death");
        sound.rocketTurretShotSound = Clip("Rocket Turret Shot");
        sound.rocketExplosionSound = Clip("Rocket Explosion");
        sound.rocketAlarmSound = Clip("Rocket Alarm");
        sound.followerBarrageMachineSound = Clip("Follower Barrage Machine");

        // These three managers get no fields set here; each only gets a root object of its own.
        new GameObject("Gift Interaction Manager").AddComponent<GiftInteractionManager>();
        new GameObject("Battle Stats Reporter").AddComponent<BattleStatsReporter>();
        new GameObject("Rocket Turret Event Manager").AddComponent<RocketTurretEventManager>();

        new GameObject("Battle Camera Director").AddComponent<BattleCameraDirector>();

        GameObject attackPopup = new GameObject("Attack Popup");
        attackPopup.AddComponent<RectTransform>();
        AttackPopupUI popup = attackPopup.AddComponent<AttackPopupUI>();
        popup.canvasGroup = attackPopup.AddComponent<CanvasGroup>();
        // The popup image is a 600 by 200 child, and its CanvasGroup sits on the popup object
        // itself.
        popup.popupImage = Rect(attackPopup, "Spin To Win", new Vector2(600f, 200f));

        // ----- Live feed, account and the account panel.

        GameObject systems = new GameObject("TikTokSystems");
        TikTokLiveFeed feed = systems.AddComponent<TikTokLiveFeed>();
        feed.relayHost = RelayHost;
        feed.relayPort = RelayPort;

        GolemBrawlAccount account = new GameObject("Account").AddComponent<GolemBrawlAccount>();
        account.websiteUrl = WebsiteUrl;
        // The account and the panel below are given the same feed object, so both work on one
        // connection.
        account.feed = feed;

        GameObject panel = new GameObject("Account UI");
        AccountUI accountUI = panel.AddComponent<AccountUI>();
        accountUI.account = account;
        accountUI.feed = feed;
        // Exactly one behaviour waits for sign-in: the picked test component, or else the battle
        // spawner. PlaceTestComponent already left the picked holder active, so enabling the
        // component is enough.
        accountUI.enableAfterSignIn = new Behaviour[] { picked != null ? picked : spawner };
    }

    /// <summary>
    /// A unit prefab under the prefab root: tagged and layered for its team, with UnitHealth, a
    /// NavMeshAgent, a capsule collider, an Animator playing the given controller, and its
    /// locomotion script, which the caller then sets up.
    /// </summary>
    static T Unit<T>(Transform prefabs, bool red, BattleSpawner2.UnitType type, RuntimeAnimatorController controller)
        where T : Component
    {
        // The name joins the team and the enum name, e.g. "Red EliteSpearman"; the tag is the bare
        // team name that the turrets share.
        GameObject unit = Prefab(prefabs, (red ? "Red " : "Blue ") + type);
        unit.tag = red ? "Red" : "Blue";
        unit.layer = red ? RedLayer : BlueLayer;

        CapsuleCollider body = unit.AddComponent<CapsuleCollider>();
        // With radius 0.5, height 2 and centre 1, the capsule spans 0 to 2 above the unit's
        // origin, resting on the ground's top face.
        body.radius = 0.5f;
        body.height = 2f;
        body.center = new Vector3(0f, 1f, 0f);

        unit.AddComponent<NavMeshAgent>();
        // One controller instance per unit type is passed for both teams, so red and blue units of
        // that type share it; only the heroes have separate ones.
        unit.AddComponent<Animator>().runtimeAnimatorController = controller;
        unit.AddComponent<UnitHealth>();

        // The locomotion script is added last, once collider, agent, animator and health already
        // exist on the object.
        return unit.AddComponent<T>();
    }

    /// <summary>
    /// A test component on its own object, switched off. The object is active only when
    /// TestComponent names the component, so that no other one wakes.
    /// </summary>
    static T PlaceTestComponent<T>() where T : Behaviour
    {
        GameObject holder = new GameObject(typeof(T).Name);
        // TestComponent holds one name, so at most one of the three holders is active.
        holder.SetActive(typeof(T).Name == TestComponent);
        T component = holder.AddComponent<T>();
        // Even the active holder's component starts off, and it waits for the account panel to
        // enable it after sign-in.
        component.enabled = false;
        return component;
    }

    /// <summary>
    /// Every unit controller has the Speed float and the Die trigger that UnitHealth sets.
    /// </summary>
    static RuntimeAnimatorController Controller()
    {
        RuntimeAnimatorController controller = new RuntimeAnimatorController();
        controller.Float("Speed");
        // Die is given a length of 2 and no receivers.
        controller.Trigger("Die", 2f);
        return controller;
    }

    static GameObject Prefab(Transform prefabs, string name)
    {
        GameObject prefab = new GameObject(name);
        // With worldPositionStays false the local position stays zero, so every prefab sits at the
        // prefab root's origin.
        prefab.transform.SetParent(prefabs, false);
        return prefab;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        // Set after parenting, so it is relative to the parent: a Head at (0, 2, 0) is 2 above its
        // turret wherever the turret stands.
        child.transform.localPosition = localPosition;
        return child;
    }

    static RectTransform Rect(GameObject parent, string name, Vector2 size)
    {
        RectTransform rect = Child(parent, name, Vector3.zero).AddComponent<RectTransform>();
        rect.sizeDelta = size;
        return rect;
    }

    static TextMeshProUGUI Text(GameObject parent, string name)
    {
        // Text children get no position or size here; they sit at their parent's origin.
        return Child(parent, name, Vector3.zero).AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// A blank placeholder clip; nothing is heard here, the sound is only recorded.
    /// </summary>
    static AudioClip Clip(string name)
    {
        return new AudioClip { name = name };
    }
}
