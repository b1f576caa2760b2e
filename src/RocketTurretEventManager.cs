using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Starts the rocket turrets' live events. Every likesPerActivation likes open a global barrage on
/// every registered turret; each new follower sends one free turret's scripted barrage at one
/// enemy.
/// </summary>
public class RocketTurretEventManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so if several instances exist, the last one to wake wins.
    /// </summary>
    public static RocketTurretEventManager Instance;

    [Header("Like Event")]
    [Tooltip("Every time this many more likes have arrived, all rocket turrets start a barrage.")]
    [Min(1)] public int likesPerActivation = 50;
    [Tooltip("Seconds each rocket turret stays active after a like activation.")]
    public float activationDuration = 5f;
    [Tooltip("First seconds of the activation in which turrets ignore their range and cycle through every enemy.")]
    public float unrestrictedDuration = 5f;
    [Tooltip("Seconds the rocket alarm loops after a like activation.")]
    public float alarmDuration = 5f;

    [Header("Follower Barrage")]
    [Min(1)] public int followerRocketCount = 6;
    [Tooltip("Seconds the turret aims at the target before the first rocket.")]
    public float followerAimDuration = 1f;
    public float followerTimeBetweenRockets = 0.15f;

    private readonly List<RocketTurretController> turrets = new List<RocketTurretController>();
    private readonly List<RocketTurretController> freeTurrets = new List<RocketTurretController>();
    private readonly List<UnitHealth> barrageTargets = new List<UnitHealth>();

    private int likesSinceLastActivation;

    private void Awake()
    {
        Instance = this;

        // Turrets enabled before this manager woke found no Instance in their OnEnable, so they
        // are collected here.
        RocketTurretController[] existingTurrets =
            FindObjectsByType<RocketTurretController>(FindObjectsSortMode.None);

        for (int index = 0; index < existingTurrets.Length; index++)
        {
            RegisterTurret(existingTurrets[index]);
        }
    }

    public void RegisterTurret(RocketTurretController turret)
    {
        if (turret == null || turrets.Contains(turret))
            return;

        turrets.Add(turret);
    }

    public void UnregisterTurret(RocketTurretController turret)
    {
        turrets.Remove(turret);
    }

    /// <summary>
    /// Counts likes; each full likesPerActivation starts one activation, so 120 likes at 50 give
    /// two and leave 20 toward the next.
    /// </summary>
    public void AddLikes(int count)
    {
        if (count <= 0)
            return;

        likesSinceLastActivation += count;

        while (likesSinceLastActivation >= likesPerActivation)
        {
            likesSinceLastActivation -= likesPerActivation;
            StartLikeActivation();
        }
    }

    private void StartLikeActivation()
    {
        for (int index = 0; index < turrets.Count; index++)
        {
            turrets[index].ActivateFor(activationDuration, unrestrictedDuration);
        }

        if (BattleSoundManager.Instance != null)
        {
            BattleSoundManager.Instance.PlayGlobalLoopFor(BattleSoundType.RocketAlarm, alarmDuration);
        }

        BattleAnalyticsManager.ReportLikeRocketActivation();
    }

    /// <summary>
    /// Picks a random turret that is not already in a barrage and a random living enemy of that
    /// turret. Nothing happens when every turret is busy or the chosen turret has no enemy.
    /// </summary>
    public void OnNewFollower(string followerName)
    {
        freeTurrets.Clear();

        for (int index = 0; index < turrets.Count; index++)
        {
            if (!turrets[index].IsScriptedOverrideActive)
            {
                freeTurrets.Add(turrets[index]);
            }
        }

        if (freeTurrets.Count == 0)
            return;

        RocketTurretController turret = freeTurrets[Random.Range(0, freeTurrets.Count)];

        barrageTargets.Clear();

        UnitHealth[] allUnits = FindObjectsByType<UnitHealth>(FindObjectsSortMode.None);

        for (int index = 0; index < allUnits.Length; index++)
        {
            if (turret.ConsidersEnemy(allUnits[index]))
            {
                barrageTargets.Add(allUnits[index]);
            }
        }

        if (barrageTargets.Count == 0)
            return;

        UnitHealth target = barrageTargets[Random.Range(0, barrageTargets.Count)];

        if (BattleSoundManager.Instance != null)
        {
            BattleSoundManager.Instance.PlayGlobalOneShot(BattleSoundType.FollowerBarrageMachine);
        }

        BattleAnalyticsManager.ReportFollowerBarrageStarted(followerName, turret.name, target.name, GetTargetType(target));

        StartCoroutine(RunFollowerBarrage(followerName, turret, target));
    }

    private IEnumerator RunFollowerBarrage(string followerName, RocketTurretController turret, UnitHealth target)
    {
        // Started here, the turret's barrage marks it busy at once, so a second follower in the
        // same frame picks another turret.
        yield return StartCoroutine(turret.RunFollowerBarrage(
            target.transform,
            followerRocketCount,
            followerAimDuration,
            followerTimeBetweenRockets));

        BattleAnalyticsManager.ReportFollowerBarrageFinished(followerName);
    }

    /// <summary>
    /// Uses the unit type analytics gave the unit at spawn, or Unknown for units spawned without
    /// one.
    /// </summary>
    private string GetTargetType(UnitHealth target)
    {
        BattleAnalyticsIdentity identity = target.GetComponent<BattleAnalyticsIdentity>();

        if (identity == null || string.IsNullOrWhiteSpace(identity.unitType))
            return "Unknown";

        return identity.unitType;
    }
}
