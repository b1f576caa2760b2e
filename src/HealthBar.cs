/*
 * Drives two bars from a UnitHealth: the front bar jumps to the current health fraction, while the
 * second bar trails toward it to show recent change.
 */
using UnityEngine;

public class HealthBar : MonoBehaviour
{
    public UnitHealth unitHealth;

    public RectTransform healthBar;
    public RectTransform easeBar;

    public float lerpSpeed = 5f;

    private float fullWidth;

    void Start()
    {
        // Both bars are sized against this starting width of the front bar.
        fullWidth = healthBar.sizeDelta.x;

        SetBarWidth(healthBar, 1f);
        SetBarWidth(easeBar, 1f);
        
    }

    void Update()
    {
        if (unitHealth == null)
        {
            return;
        }

        float healthPercent =
            unitHealth.currentHealth /
            unitHealth.maxHealth;

        // Immediate damage
        SetBarWidth(healthBar, healthPercent);

        // Delayed damage
        float easePercent =
            Mathf.Lerp(
                easeBar.sizeDelta.x / fullWidth,
                healthPercent,
                Time.deltaTime * lerpSpeed
            );

        // Each frame closes a deltaTime * lerpSpeed share of the gap: at 60 fps and speed 5 that
        // is about 8%, so 1.0 heading to 0.5 becomes about 0.958.
        SetBarWidth(easeBar, easePercent);
    }

    // =========================
    // PRIVATE
    // =========================

    void SetBarWidth(
        RectTransform bar,
        float percent
    )
    {
        percent = Mathf.Clamp01(percent);

        Vector2 size = bar.sizeDelta;

        size.x = fullWidth * percent;

        bar.sizeDelta = size;
    }
}
