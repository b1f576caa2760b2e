/*
 * Mixes battle sound effects through one singleton that maps each sound type to a clip and a base
 * volume. Positional sounds go through Play or PlayCustom, then CanPlayType, then PlayInternal.
 * CanPlayType drops turret and rocket sounds that arrive inside their minimum interval.
 * PlayInternal counts sounds in a one-second window that Update resets, and quiets, rather than
 * drops, sounds past the per-second budget. Two non-spatial sources skip both throttles. One takes
 * event one-shots, and the other loops the alarm for a set time through a coroutine.
 */
using UnityEngine;

public class BattleSoundManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake to run. Any later instance destroys its whole GameObject.
    /// </summary>
    public static BattleSoundManager Instance;

    [Header("Sound Clips")]
    public AudioClip meleeHitSound;
    public AudioClip criticalHitSound;
    public AudioClip arrowShotSound;

    public AudioClip turretShotSound;

    public AudioClip mageCastSound;

    public AudioClip bombThrowSound;
    public AudioClip explosionSound;

    public AudioClip deathSound;

    [Header("Rocket Sound Clips")]
    [Tooltip("Used by RocketTurretController when the turret itself has no Rocket Shot Sound override assigned.")]
    public AudioClip rocketTurretShotSound;

    [Tooltip("Used by RocketTurretProjectile when the projectile itself has no Explosion Sound override assigned.")]
    public AudioClip rocketExplosionSound;

    [Tooltip("A warning siren/alarm used during the five-second global rocket barrage.")]
    public AudioClip rocketAlarmSound;

    [Tooltip("Mechanical preparation sound played when a new follower barrage starts.")]
    public AudioClip followerBarrageMachineSound;

    [Header("Base Volumes")]
    public float meleeVolume = 0.35f;
    public float criticalVolume = 0.65f;
    public float arrowVolume = 0.25f;
    public float turretShotVolume = 0.1f;
    public float mageVolume = 0.65f;
    public float bombThrowVolume = 0.65f;
    public float explosionVolume = 0.9f;
    public float deathVolume = 0.45f;

    [Header("Rocket Base Volumes")]
    public float rocketTurretShotVolume = 0.2f;
    public float rocketExplosionVolume = 0.85f;
    [Range(0f, 1f)] public float rocketAlarmVolume = 0.75f;
    [Range(0f, 1f)] public float followerBarrageMachineVolume = 0.80f;

    [Header("Crowd Control")]
    [Min(1)] public int maxLoudSoundsPerSecond = 12;
    [Range(0f, 1f)] public float crowdedVolumeMultiplier = 0.25f;

    [Header("Normal Turret Sound Control")]
    [Min(0f)]
    public float turretMinSoundInterval = 0.08f;

    [Header("Rocket Sound Control")]
    [Tooltip("Global interval shared by every rocket turret. This prevents many three-shot bursts from creating an unbearable wall of sound.")]
    [Min(0f)]
    public float rocketTurretMinSoundInterval = 0.06f;

    [Tooltip("Global interval shared by rocket explosions only. Grenade explosions still use the normal Explosion sound category.")]
    [Min(0f)]
    public float rocketExplosionMinSoundInterval = 0.05f;

    /// <summary>
    /// Starting far in the past makes the first sound of each throttled category pass its interval
    /// check.
    /// </summary>
    private float lastTurretSoundTime = -999f;
    private float lastRocketTurretSoundTime = -999f;
    private float lastRocketExplosionSoundTime = -999f;

    private AudioSource globalAlarmSource;
    private AudioSource globalEventSource;
    private Coroutine globalAlarmRoutine;
    private int soundsThisSecond;
    /// <summary>
    /// Accumulates scaled frame time, so while Time.timeScale is 0 the window never resets.
    /// </summary>
    private float secondTimer;

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // Only the surviving instance sets up its sources, so a duplicate never creates a
            // child before it is destroyed.
            ConfigureGlobalAlarmSource();
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    void ConfigureGlobalAlarmSource()
    {
        // The alarm reuses this GameObject's AudioSource if one exists. Event one-shots get their
        // own child source.
        globalAlarmSource = GetComponent<AudioSource>();
        if (globalAlarmSource == null)
        {
            globalAlarmSource = gameObject.AddComponent<AudioSource>();
        }

        globalAlarmSource.playOnAwake = false;
        globalAlarmSource.loop = false;
        globalAlarmSource.spatialBlend = 0f; // 2D, always audible regardless of camera distance.
        globalAlarmSource.dopplerLevel = 0f;

        // Each call adds another child object. The PlayGlobal methods call this again if the event
        // or alarm source is missing.
        GameObject eventObject = new GameObject("Global Event Audio");
        eventObject.transform.SetParent(transform, false);
        globalEventSource = eventObject.AddComponent<AudioSource>();
        globalEventSource.playOnAwake = false;
        globalEventSource.loop = false;
        globalEventSource.spatialBlend = 0f;
        globalEventSource.dopplerLevel = 0f;
    }

    void Update()
    {
        secondTimer += Time.deltaTime;

        if (secondTimer >= 1f)
        {
            soundsThisSecond = 0;
            // Resets to zero instead of subtracting one second, so the leftover fraction of a
            // frame is dropped and windows can run slightly past one second.
            secondTimer = 0f;
        }
    }

    public void Play(BattleSoundType type, Vector3 position, float extraVolume = 1f)
    {
        // The clip is checked before CanPlayType, so an unassigned clip does not use up its
        // category's interval.
        AudioClip clip = GetClip(type);

        if (clip == null)
            return;

        if (!CanPlayType(type))
            return;

        // Example: ArrowShot with extraVolume 2 gives 0.25 × 2 = 0.5. A negative factor becomes 0,
        // and PlayInternal then returns without counting the sound.
        float volume = GetVolume(type) * Mathf.Max(0f, extraVolume);
        PlayInternal(clip, position, volume);
    }

    // Plays a clip supplied at the call site instead of one of the shared clips
    // assigned to this manager. controlType decides which sound-control budget it
    // counts against; volume replaces the type's base volume entirely.
    public void PlayCustom(BattleSoundType controlType, AudioClip customClip, Vector3 position, float volume)
    {
        if (customClip == null)
            return;

        if (!CanPlayType(controlType))
            return;

        PlayInternal(customClip, position, Mathf.Max(0f, volume));
    }

    /// <summary>
    /// Ignores position, the per-type intervals and the per-second budget. Example: Explosion with
    /// multiplier 1.5 gives 0.9 × 1.5 = 1.35, which is clamped to 1.
    /// </summary>
    public void PlayGlobalOneShot(BattleSoundType type, float volumeMultiplier = 1f)
    {
        AudioClip clip = GetClip(type);
        if (clip == null)
            return;

        if (globalEventSource == null)
            ConfigureGlobalAlarmSource();

        globalEventSource.PlayOneShot(clip, Mathf.Clamp01(GetVolume(type) * Mathf.Max(0f, volumeMultiplier)));
    }

    public void PlayGlobalLoopFor(BattleSoundType type, float duration)
    {
        AudioClip clip = GetClip(type);
        if (clip == null || duration <= 0f)
            return;

        if (globalAlarmSource == null)
            ConfigureGlobalAlarmSource();

        // Only one alarm loop runs at a time. A new call cancels the old coroutine, and the new
        // routine's Stop replaces the clip that was playing.
        if (globalAlarmRoutine != null)
            StopCoroutine(globalAlarmRoutine);

        globalAlarmRoutine = StartCoroutine(PlayGlobalLoopRoutine(clip, GetVolume(type), duration));
    }

    System.Collections.IEnumerator PlayGlobalLoopRoutine(AudioClip clip, float volume, float duration)
    {
        globalAlarmSource.Stop();
        globalAlarmSource.clip = clip;
        globalAlarmSource.volume = Mathf.Clamp01(volume);
        globalAlarmSource.loop = true;
        globalAlarmSource.Play();

        // Realtime waiting keeps the loop length independent of Time.timeScale, with a floor of
        // 0.01 s.
        yield return new WaitForSecondsRealtime(Mathf.Max(0.01f, duration));

        globalAlarmSource.Stop();
        globalAlarmSource.clip = null;
        globalAlarmSource.loop = false;
        globalAlarmRoutine = null;
    }

    /// <summary>
    /// Each throttled type keeps its own last-played time. A rejected call leaves that time
    /// unchanged. Example: with a 0.08 s interval and a last sound at 1.00, a call at 1.05 is
    /// dropped, and one at 1.09 plays and sets the time to 1.09.
    /// </summary>
    bool CanPlayType(BattleSoundType type)
    {
        switch (type)
        {
            case BattleSoundType.TurretShot:
                if (Time.time - lastTurretSoundTime < turretMinSoundInterval)
                {
                    return false;
                }

                lastTurretSoundTime = Time.time;
                return true;

            case BattleSoundType.RocketTurretShot:
                if (Time.time - lastRocketTurretSoundTime < rocketTurretMinSoundInterval)
                {
                    return false;
                }

                lastRocketTurretSoundTime = Time.time;
                return true;

            case BattleSoundType.RocketExplosion:
                if (Time.time - lastRocketExplosionSoundTime < rocketExplosionMinSoundInterval)
                {
                    return false;
                }

                lastRocketExplosionSoundTime = Time.time;
                return true;

            default:
                return true;
        }
    }

    void PlayInternal(AudioClip clip, Vector3 position, float volume)
    {
        if (clip == null || volume <= 0f)
            return;

        // The Max guards against a budget of zero. With the default of 12, the counter reaches 12
        // after twelve sounds, so the thirteenth plays at 25% of its volume.
        if (soundsThisSecond >= Mathf.Max(1, maxLoudSoundsPerSecond))
        {
            volume *= crowdedVolumeMultiplier;
        }

        // Quieted sounds still count, so every later sound in the same window is also quieted.
        soundsThisSecond++;

        // Creates a temporary positioned audio source for each sound, so these sounds cannot be
        // stopped through this manager.
        AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(volume));
    }

    AudioClip GetClip(BattleSoundType type)
    {
        switch (type)
        {
            case BattleSoundType.MeleeHit: return meleeHitSound;
            case BattleSoundType.CriticalHit: return criticalHitSound;
            case BattleSoundType.ArrowShot: return arrowShotSound;
            case BattleSoundType.TurretShot: return turretShotSound;
            case BattleSoundType.MageCast: return mageCastSound;
            case BattleSoundType.BombThrow: return bombThrowSound;
            case BattleSoundType.Explosion: return explosionSound;
            case BattleSoundType.Death: return deathSound;
            case BattleSoundType.RocketTurretShot: return rocketTurretShotSound;
            case BattleSoundType.RocketExplosion: return rocketExplosionSound;
            case BattleSoundType.RocketAlarm: return rocketAlarmSound;
            case BattleSoundType.FollowerBarrageMachine: return followerBarrageMachineSound;
            // An unmapped type yields null, which makes Play, PlayGlobalOneShot and
            // PlayGlobalLoopFor return silently.
            default: return null;
        }
    }

    float GetVolume(BattleSoundType type)
    {
        switch (type)
        {
            case BattleSoundType.MeleeHit: return meleeVolume;
            case BattleSoundType.CriticalHit: return criticalVolume;
            case BattleSoundType.ArrowShot: return arrowVolume;
            case BattleSoundType.TurretShot: return turretShotVolume;
            case BattleSoundType.MageCast: return mageVolume;
            case BattleSoundType.BombThrow: return bombThrowVolume;
            case BattleSoundType.Explosion: return explosionVolume;
            case BattleSoundType.Death: return deathVolume;
            case BattleSoundType.RocketTurretShot: return rocketTurretShotVolume;
            case BattleSoundType.RocketExplosion: return rocketExplosionVolume;
            case BattleSoundType.RocketAlarm: return rocketAlarmVolume;
            case BattleSoundType.FollowerBarrageMachine: return followerBarrageMachineVolume;
            default: return 0.5f;
        }
    }
}
