/*
 * Every frame writes the portal's current and maximum health, and its total damage taken, into two
 * labels as rounded whole numbers. A label left unassigned is skipped.
 */
using UnityEngine;
using TMPro;

public class PortalStatsUI : MonoBehaviour
{
    public UnitHealth portalHealth;
    public TMP_Text portalHPText;
    public TMP_Text damageTakenText;

    void Update()
    {
        if (portalHealth == null) return;

        if (portalHPText != null)
        {
            portalHPText.text =
                "Portal HP : " +
                Mathf.RoundToInt(portalHealth.currentHealth) +
                " / " +
                Mathf.RoundToInt(portalHealth.maxHealth);
        }

        if (damageTakenText != null)
        {
            damageTakenText.text =
                "Damage Taken : " +
                Mathf.RoundToInt(portalHealth.totalDamageTaken);
        }
    }
}
