/*
 * Holds a portal's hit points, which Start fills to maxHealth. TakeDamage lowers them, and when
 * they reach zero DestroyPortal marks the portal destroyed and freezes game time.
 */
using UnityEngine;

public class PortalHealth : MonoBehaviour
{
    [Header("Portal Health")]
    public float maxHealth = 1000f;
    public float currentHealth;

    [Header("Game End")]
    public string losingTeamName = "Blue";

    private bool isDestroyed;

    private void Start()
    {
        currentHealth = maxHealth;
    }

    public void TakeDamage(float damage)
    {
        if (isDestroyed) return;

        currentHealth -= damage;
        // Clamping keeps HP in 0..maxHealth. For example, 1000 HP hit for 1200 reads 0, and
        // negative damage heals only up to max.
        currentHealth = Mathf.Clamp(currentHealth, 0f, maxHealth);

        Debug.Log(gameObject.name + " portal took " + damage + " damage. HP: " + currentHealth);

        if (currentHealth <= 0f)
        {
            DestroyPortal();
        }
    }

    private void DestroyPortal()
    {
        isDestroyed = true;

        Debug.Log("GAME OVER! " + losingTeamName + " portal destroyed.");
        Time.timeScale = 0f;
    }

    public bool IsDestroyed()
    {
        return isDestroyed;
    }
}
