/*
 * Keeps a unit's health and handles damage and death. TakeDamage removes health, records only the
 * damage actually taken, and reports it to BattleAnalyticsManager. It also credits the attacker's
 * UnitBattleStats as damage to a hero or to a unit. When health reaches zero, the fatal attacker
 * gets a kill and Die runs once. Die reports the death, credits the dashboard kill, submits this
 * unit's own stats and plays a sound. It then stops navigation and collision, starts the death
 * animation and destroys the object after despawnDelay.
 */
using UnityEngine;
using UnityEngine.AI;

public class UnitHealth : MonoBehaviour
{
    [Header("Health")]
    public float maxHealth = 100f;
    public float currentHealth;

    [Header("Death")]
    public float despawnDelay = 5f;

    [Header("Death Audio")]
    public AudioClip deathSound;
    public float deathVolume = 0.7f;

    [Header("Statistics")]
    public float totalDamageTaken;

    private Animator animator;
    private NavMeshAgent agent;
    private Collider unitCollider;
    private AudioSource audioSource;
    /// <summary>
    /// Keeps the most recent non-null attacker, so the dashboard kill still goes to them even if
    /// the fatal hit carried no attacker.
    /// </summary>
    private GameObject lastAttacker;

    private bool isDead;

    void Start()
    {
        currentHealth = maxHealth;

        animator = GetComponentInChildren<Animator>();
        agent = GetComponent<NavMeshAgent>();
        unitCollider = GetComponent<Collider>();
        audioSource = GetComponent<AudioSource>();

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
    }

    public void TakeDamage(float damage)
    {
        TakeDamage(damage, null);
    }

    public void TakeDamage(float damage, GameObject attacker)
    {
        // Hits after death are ignored, and so is zero or negative damage, so damage can never
        // heal.
        if (isDead || damage <= 0f) return;

        if (attacker != null)
        {
            lastAttacker = attacker;
        }

        // With 30 health and a 50 hit, actualDamage is 30 and health becomes 0, so overkill is
        // never counted in totals or stats.
        float actualDamage = Mathf.Min(damage, currentHealth);
        totalDamageTaken += actualDamage;

        currentHealth = Mathf.Clamp(currentHealth - damage, 0f, maxHealth);

        BattleAnalyticsManager.ReportDamage(this, actualDamage, attacker);

        UnitBattleStats attackerStats = FindAttackerStats(attacker);
        if (attackerStats != null)
        {
            attackerStats.AddDamage(actualDamage);

            // The target counts as a hero when it has either hero locomotion component; every
            // other target counts as a unit.
            bool isHero = GetComponent<HeroLocomotion>() != null || GetComponent<BlueHeroLocomotion>() != null;
            if (isHero)
            {
                attackerStats.AddDamageToHero(actualDamage);
            }
            else
            {
                attackerStats.AddDamageToUnit(actualDamage);
            }
        }

        // The kill goes to the attacker of this hit only, while the dashboard kill in Die uses
        // lastAttacker.
        if (currentHealth <= 0f)
        {
            if (attackerStats != null)
            {
                attackerStats.AddKill();
            }

            Die();
        }
    }

    /// <summary>
    /// Finds stats on the attacker itself first, then its parents, then its children, so the
    /// attacker can be any object in that hierarchy.
    /// </summary>
    private UnitBattleStats FindAttackerStats(GameObject attacker)
    {
        if (attacker == null) return null;

        UnitBattleStats stats = attacker.GetComponent<UnitBattleStats>();

        if (stats == null)
            stats = attacker.GetComponentInParent<UnitBattleStats>();

        if (stats == null)
            stats = attacker.GetComponentInChildren<UnitBattleStats>();

        return stats;
    }

    private void Die()
    {
        // Guards against a second death so analytics, stats and the destroy call happen only once.
        if (isDead) return;

        isDead = true;

        BattleAnalyticsManager.ReportDeath(this);
        RegisterDashboardKill();

        UnitBattleStats myStats = GetComponent<UnitBattleStats>();
        if (myStats != null)
        {
            myStats.SubmitFinalStats();
        }

        Debug.Log(gameObject.name + " died!");

        PlayDeathSound();

        // Only touches the agent when it is active and on a NavMesh, since Unity rejects path
        // calls on an agent that is not placed on one.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.ResetPath();
            agent.enabled = false;
        }

        if (unitCollider != null)
        {
            // With the collider off, the body no longer blocks or collides with other units while
            // it waits to be destroyed.
            unitCollider.enabled = false;
        }

        if (animator != null)
        {
            // Zeroing speed and clearing pending attack triggers stops a queued attack from
            // playing in place of the death animation.
            animator.SetFloat("Speed", 0f);

            SafeResetTrigger("Shoot");
            SafeResetTrigger("Attack1");
            SafeResetTrigger("Attack2");
            SafeResetTrigger("Critical");

            SafeSetTrigger("Die");
        }

        // The body stays for despawnDelay seconds so the death animation can play.
        Destroy(gameObject, despawnDelay);
    }

    private void RegisterDashboardKill()
    {
        if (lastAttacker == null || BattleDashboardUI.Instance == null) return;

        // Portal deaths are left out of the dashboard kill count.
        if (CompareTag("BluePortal") || CompareTag("RedPortal")) return;

        BattleDashboardUI.Instance.RegisterKill(lastAttacker);
    }

    /// <summary>
    /// Checks the controller's parameters first, so a missing trigger is skipped quietly instead of
    /// making the Animator warn.
    /// </summary>
    private void SafeResetTrigger(string triggerName)
    {
        if (animator == null) return;

        foreach (AnimatorControllerParameter param in animator.parameters)
        {
            if (param.name == triggerName && param.type == AnimatorControllerParameterType.Trigger)
            {
                animator.ResetTrigger(triggerName);
                return;
            }
        }
    }

    private void SafeSetTrigger(string triggerName)
    {
        if (animator == null) return;

        foreach (AnimatorControllerParameter param in animator.parameters)
        {
            if (param.name == triggerName && param.type == AnimatorControllerParameterType.Trigger)
            {
                animator.SetTrigger(triggerName);
                return;
            }
        }
    }

    /// <summary>
    /// Skipped when there is no sound manager; the sound plays at the unit's position.
    /// </summary>
    private void PlayDeathSound()
    {
        if (BattleSoundManager.Instance == null)
            return;

        BattleSoundManager.Instance.Play(
            BattleSoundType.Death,
            transform.position,
            1f
        );
    }

    public bool IsDead()
    {
        return isDead;
    }
}
