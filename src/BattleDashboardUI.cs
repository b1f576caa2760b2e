using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The battle's on-screen dashboard: each team's wave countdown, the units each team has queued
/// from gifts per unit type, and each team's kill total. Every text is set in the Inspector and
/// may be left empty.
/// </summary>
public class BattleDashboardUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so if several instances exist, the last one to wake wins.
    /// </summary>
    public static BattleDashboardUI Instance;

    [Header("Wave Timers")]
    public TMP_Text redTimerText;
    public TMP_Text blueTimerText;

    [Header("Gift Bonus Counts")]
    [Tooltip("One text per unit type, in BattleSpawner2.UnitType order: Hero, Mage, Bomber, Ranger, Spearman, EliteSpearman, Golem.")]
    public TMP_Text[] redBonusTexts = new TMP_Text[7];
    [Tooltip("One text per unit type, in BattleSpawner2.UnitType order: Hero, Mage, Bomber, Ranger, Spearman, EliteSpearman, Golem.")]
    public TMP_Text[] blueBonusTexts = new TMP_Text[7];

    [Header("Kills")]
    public TMP_Text redKillsText;
    public TMP_Text blueKillsText;

    [Header("Pop")]
    public float popScale = 1.4f;
    public float popDuration = 0.25f;

    private int redKills;
    private int blueKills;
    private readonly Dictionary<TMP_Text, Coroutine> popRoutines = new Dictionary<TMP_Text, Coroutine>();

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        ShowKills();
    }

    /// <summary>
    /// Shows the countdown rounded up to whole seconds while active, and nothing while not.
    /// </summary>
    public void SetTimer(string team, float secondsRemaining, bool active)
    {
        TMP_Text text = team == "Blue" ? blueTimerText : redTimerText;

        if (text == null)
            return;

        text.text = active ? "Next Wave : " + Mathf.CeilToInt(secondsRemaining) + "s" : "";
    }

    /// <summary>
    /// A count of zero shows nothing. With pop the text jumps to popScale and shrinks back to
    /// normal size over popDuration.
    /// </summary>
    public void SetBonusCount(string team, BattleSpawner2.UnitType unitType, int value, bool pop)
    {
        TMP_Text[] texts = team == "Blue" ? blueBonusTexts : redBonusTexts;
        int index = (int)unitType;

        if (texts == null || index >= texts.Length || texts[index] == null)
            return;

        TMP_Text text = texts[index];
        text.text = value > 0 ? "+" + value : "";

        if (!pop)
            return;

        // A new pop replaces a running one, so two coroutines never fight over the scale.
        if (popRoutines.TryGetValue(text, out Coroutine running))
            StopCoroutine(running);

        popRoutines[text] = StartCoroutine(Pop(text));
    }

    /// <summary>
    /// Counts one kill for the attacker's team and shows both totals. An attacker of neither team
    /// counts for nobody.
    /// </summary>
    public void RegisterKill(GameObject attacker)
    {
        string team = GetTeam(attacker);

        if (team == "Red")
            redKills++;
        else if (team == "Blue")
            blueKills++;

        ShowKills();
    }

    /// <summary>
    /// Same rule as BattleAnalyticsManager: up the hierarchy, the first node tagged Red or Blue, or
    /// whose name contains red or blue, decides.
    /// </summary>
    private string GetTeam(GameObject obj)
    {
        Transform node = obj.transform;

        while (node != null)
        {
            if (node.CompareTag("Red")) return "Red";
            if (node.CompareTag("Blue")) return "Blue";

            string lower = node.name.ToLowerInvariant();
            if (lower.Contains("red")) return "Red";
            if (lower.Contains("blue")) return "Blue";
            node = node.parent;
        }

        return "";
    }

    private void ShowKills()
    {
        if (redKillsText != null)
            redKillsText.text = "Kills : " + redKills;

        if (blueKillsText != null)
            blueKillsText.text = "Kills : " + blueKills;
    }

    private IEnumerator Pop(TMP_Text text)
    {
        float timer = 0f;

        while (timer < popDuration)
        {
            timer += Time.deltaTime;
            text.transform.localScale = Vector3.one * Mathf.Lerp(popScale, 1f, timer / popDuration);
            yield return null;
        }

        text.transform.localScale = Vector3.one;
        popRoutines.Remove(text);
    }
}
