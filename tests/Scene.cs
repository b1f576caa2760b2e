using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Loads the battle scene for a test as the example does (BattleScene), in a fresh engine world
/// with its own data folder and a captured log.
/// </summary>
public static class Scene
{
    public static StringWriter Log;
    public static string DataPath;

    /// <summary>The scene, with the developer's test component picked as the start's --test picks it.</summary>
    public static void Load(int seed = 1, string testComponent = null)
    {
        EngineHost.Reset();
        Log = new StringWriter();
        EngineHost.Log = Log;
        DataPath = Directory.CreateTempSubdirectory("battle-tests").FullName;
        EngineHost.PersistentDataPath = DataPath;
        UnityEngine.Random.InitState(seed);
        BattleScene.TestComponent = testComponent;
        BattleScene.Register();
        EngineHost.LoadScene(BattleScene.Name);
    }

    public static T Find<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();

    /// <summary>The spawner, enabled as sign-in would.</summary>
    public static BattleSpawner2 StartSpawner()
    {
        SignIn();
        return Find<BattleSpawner2>();
    }

    /// <summary>Switches on what sign-in switches on (AccountUI.enableAfterSignIn), as sign-in would.</summary>
    public static void SignIn()
    {
        foreach (Behaviour behaviour in Find<AccountUI>().enableAfterSignIn) behaviour.enabled = true;
    }

    /// <summary>A prefab of the scene's inactive prefab root, such as "Red Golem" or "Bomb".</summary>
    public static GameObject Prefab(string name) =>
        UnityEngine.Object
            .FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == name && t.parent != null && t.parent.name == "Prefabs").gameObject;

    /// <summary>A copy of a scene prefab, as the spawners make them.</summary>
    public static GameObject Spawn(string prefabName, Vector3 position) =>
        UnityEngine.Object.Instantiate(Prefab(prefabName), position, Quaternion.identity);

    /// <summary>Switches off the plain turrets, which would also shoot the units a test places.</summary>
    public static void SilencePlainTurrets()
    {
        foreach (TurretController turret in UnityEngine.Object.FindObjectsByType<TurretController>(FindObjectsSortMode.None))
        {
            turret.enabled = false;
        }
    }

    /// <summary>Steps frames until the condition holds or the game seconds run out.</summary>
    public static bool RunUntil(Func<bool> condition, float maxSeconds)
    {
        for (float t = 0f; t < maxSeconds && !condition(); t += EngineHost.FrameTime) EngineHost.Step();
        return condition();
    }

    /// <summary>Steps frames paced to the clock, for replies that come over the network.</summary>
    public static bool RunUntilReal(Func<bool> condition, double realSeconds = 10)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && clock.Elapsed.TotalSeconds < realSeconds)
        {
            EngineHost.Step();
            System.Threading.Thread.Sleep(2);
        }
        return condition();
    }
}
