/*
 * Watches two portals and, once either is found destroyed, reports the outcome to
 * BattleAnalyticsManager and reloads a scene after a real-time delay. Start caches each portal's
 * UnitHealth and records which portals were assigned, then Update polls them every frame until
 * restartStarted is set. The key-press and context-menu tests damage a random living portal, and
 * the same polling then detects that portal's death.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class BattleRestartManager : MonoBehaviour
{
    [Header("Portals")]
    [Tooltip("Assign the root GameObject of the red portal.")]
    public GameObject redPortal;

    [Tooltip("Assign the root GameObject of the blue portal.")]
    public GameObject bluePortal;

    [Tooltip("Leave empty to reload the currently active scene. Otherwise enter the exact scene name.")]
    public string sceneToReload;

    [Header("Restart")]
    [Min(0f)]
    public float restartDelay = 3f;

    [Tooltip("Reset Time.timeScale before reloading, useful if another system paused the battle.")]
    public bool resetTimeScale = true;

    [Header("Test")]
    public KeyCode randomPortalKillKey = KeyCode.P;
    [Min(1f)]
    public float testKillDamage = 9999999f;

    [Header("Debug")]
    public bool logRestartEvents = true;

    private UnitHealth redPortalHealth;
    private UnitHealth bluePortalHealth;
    /// <summary>
    /// Recorded once in Start so that a portal reference that later reads as null counts as
    /// destroyed, while one that was never assigned never triggers a restart.
    /// </summary>
    private bool redPortalWasAssigned;
    private bool bluePortalWasAssigned;
    private bool restartStarted;

    private void Start()
    {
        CachePortalHealth();
        redPortalWasAssigned = redPortal != null;
        bluePortalWasAssigned = bluePortal != null;

        if (redPortal == null || bluePortal == null)
        {
            Debug.LogError("BattleRestartManager requires both Red Portal and Blue Portal references.");
        }
    }

    private void Update()
    {
        // Once a restart is scheduled, polling stops, so the battle is reported and completed only
        // once.
        if (restartStarted)
        {
            return;
        }

        if (Input.GetKeyDown(randomPortalKillKey))
        {
            KillRandomLivingPortal();
        }

        CheckForDestroyedPortal();
    }

    private void CachePortalHealth()
    {
        redPortalHealth = FindPortalHealth(redPortal);
        bluePortalHealth = FindPortalHealth(bluePortal);
    }

    private UnitHealth FindPortalHealth(GameObject portal)
    {
        if (portal == null)
        {
            return null;
        }

        // Searches the portal itself, then its children including inactive ones, then its parents;
        // the first UnitHealth found wins, and null is returned if there is none.
        UnitHealth health = portal.GetComponent<UnitHealth>();
        if (health == null)
        {
            health = portal.GetComponentInChildren<UnitHealth>(true);
        }
        if (health == null)
        {
            health = portal.GetComponentInParent<UnitHealth>();
        }

        return health;
    }

    private void CheckForDestroyedPortal()
    {
        // A portal counts as destroyed if its object is gone or its health reports dead; a portal
        // with no UnitHealth can only end the battle by its object being destroyed.
        bool redWasDestroyed = redPortalWasAssigned &&
            (redPortal == null ||
            (redPortalHealth != null && redPortalHealth.IsDead()));

        bool blueWasDestroyed = bluePortalWasAssigned &&
            (bluePortal == null ||
            (bluePortalHealth != null && bluePortalHealth.IsDead()));

        if (!redWasDestroyed && !blueWasDestroyed)
        {
            return;
        }

        // Each destroyed portal is reported, with a reason naming both portals when both fell in
        // the same check; for example, red dead and blue alive gives one report, the reason Red
        // portal destroyed, and that same string passed to CompleteBattle and BeginRestart.
        if (redWasDestroyed)
        {
            BattleAnalyticsManager.ReportPortalDestroyed(
                redPortal,
                blueWasDestroyed ? "Both portals destroyed" : "Red portal destroyed");
        }
        if (blueWasDestroyed)
        {
            BattleAnalyticsManager.ReportPortalDestroyed(
                bluePortal,
                redWasDestroyed ? "Both portals destroyed" : "Blue portal destroyed");
        }
        if (redWasDestroyed && blueWasDestroyed)
        {
            BattleAnalyticsManager.ReportSimultaneousPortalDestruction();
        }

        string reason = redWasDestroyed && blueWasDestroyed
            ? "Both portals destroyed"
            : redWasDestroyed ? "Red portal destroyed" : "Blue portal destroyed";
        BattleAnalyticsManager.CompleteBattle(reason);

        BeginRestart(reason);
    }

    private void KillRandomLivingPortal()
    {
        List<UnitHealth> livingPortals = new List<UnitHealth>();
        if (redPortal != null && redPortalHealth != null && !redPortalHealth.IsDead())
        {
            livingPortals.Add(redPortalHealth);
        }
        if (bluePortal != null && bluePortalHealth != null && !bluePortalHealth.IsDead())
        {
            livingPortals.Add(bluePortalHealth);
        }

        if (livingPortals.Count == 0)
        {
            Debug.LogWarning("TEST PORTAL KILL FAILED: no living portal with UnitHealth was found.");
            return;
        }

        // Random.Range with integers excludes the upper bound, so with two living portals the
        // index is 0 or 1.
        UnitHealth chosenPortal = livingPortals[Random.Range(0, livingPortals.Count)];
        if (logRestartEvents)
        {
            Debug.Log("TEST: P key randomly killed portal: " + chosenPortal.name);
        }
        chosenPortal.TakeDamage(testKillDamage, gameObject);
    }

    private void BeginRestart(string reason)
    {
        if (restartStarted)
        {
            return;
        }

        restartStarted = true;

        if (logRestartEvents)
        {
            Debug.Log("BATTLE ENDED | Reason=" + reason + " | RestartIn=" + restartDelay + " seconds");
        }

        StartCoroutine(RestartBattleRoutine());
    }

    private IEnumerator RestartBattleRoutine()
    {
        // A real-time wait, so the delay still elapses if another system set Time.timeScale to 0;
        // a negative delay is clamped to an immediate reload.
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, restartDelay));

        // Time.timeScale and AudioListener.pause are global and survive a scene load, so they are
        // restored here to start the new battle unpaused.
        if (resetTimeScale)
        {
            Time.timeScale = 1f;
        }

        AudioListener.pause = false;

        // A blank or whitespace-only name falls back to the active scene; analytics are saved
        // before LoadScene tears the current scene down.
        string target = string.IsNullOrWhiteSpace(sceneToReload)
            ? SceneManager.GetActiveScene().name
            : sceneToReload;
        BattleAnalyticsManager.ForceSave("Before scene reload");
        SceneManager.LoadScene(target);
    }

    [ContextMenu("TEST: Kill Random Portal")]
    private void ContextKillRandomPortal()
    {
        if (!Application.isPlaying)
        {
            Debug.LogWarning("Enter Play Mode before testing portal destruction.");
            return;
        }

        KillRandomLivingPortal();
    }
}
