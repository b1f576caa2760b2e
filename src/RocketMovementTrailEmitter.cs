/*
 * Emits trail particles from this object's ParticleSystem in proportion to how far a watched
 * rocket, or this emitter, moved since the last frame. Awake sets the system so it never emits on
 * its own, which leaves LateUpdate's explicit Emit calls as the only source of particles. OnEnable
 * finds the rocket, falling back to the parent, seeds the previous positions and starts the
 * system. LateUpdate measures the frame's travel, emits, logs start and stop changes, and stores
 * the new positions. Movement logs are throttled by debugLogInterval.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public sealed class RocketMovementTrailEmitter : MonoBehaviour
{
    [Header("Movement Detection")]
    [Tooltip("Drag the Rocket here. If empty, the direct parent is used.")]
    [SerializeField] private Transform rocketTransform;

    [Tooltip("Minimum movement needed to trigger the trail.")]
    [SerializeField, Min(0.0f)] private float minimumMovementDistance = 0.001f;

    [Header("Emission")]
    [Tooltip("Particles emitted per world-space unit travelled.")]
    [SerializeField, Min(0.1f)] private float particlesPerWorldUnit = 30f;

    [Tooltip("Maximum number emitted during one frame.")]
    [SerializeField, Min(1)] private int maximumParticlesPerFrame = 100;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;
    [SerializeField] private bool drawDebugMovementLine = true;

    [Tooltip("Seconds between movement debug messages.")]
    [SerializeField, Min(0.1f)] private float debugLogInterval = 0.5f;

    private ParticleSystem trailParticleSystem;

    /// <summary>
    /// Both positions come from the previous LateUpdate, so every distance measured is per frame.
    /// </summary>
    private Vector3 previousRocketPosition;
    private Vector3 previousEmitterPosition;

    /// <summary>
    /// Used only to log the change between moving and stopped once, rather than every frame.
    /// </summary>
    private bool wasMoving;
    private float nextDebugLogTime;

    /// <summary>
    /// Editor callback that runs when the component is added or reset, filling in the parent ahead
    /// of time.
    /// </summary>
    private void Reset()
    {
        if (transform.parent != null)
        {
            rocketTransform = transform.parent;
        }
    }

    private void Awake()
    {
        trailParticleSystem = GetComponent<ParticleSystem>();

        if (rocketTransform == null)
        {
            rocketTransform = transform.parent;
        }

        ConfigureParticleSystem();
    }

    private void OnEnable()
    {
        if (trailParticleSystem == null)
        {
            trailParticleSystem = GetComponent<ParticleSystem>();
        }

        if (rocketTransform == null)
        {
            rocketTransform = transform.parent;
        }

        // With no assigned rocket and no parent, the component turns itself off so LateUpdate
        // never reads a null transform.
        if (rocketTransform == null)
        {
            Debug.LogError("[RocketMovementTrailEmitter] No Rocket Transform assigned!", this);
            enabled = false;
            return;
        }

        // Seeding here means that if the object moved while disabled, the gap is not counted as
        // travel on the first frame after re-enabling.
        previousRocketPosition = rocketTransform.position;
        previousEmitterPosition = transform.position;

        wasMoving = false;
        // Lets the first movement log fire at once.
        nextDebugLogTime = Time.time;

        // Start waiting emitter immediately.
        trailParticleSystem.Play(true);

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RocketMovementTrailEmitter] READY\n" +
                "Watching Rocket: " + rocketTransform.name + "\n" +
                "Emitting from: " + transform.name + "\n" +
                $"Rocket world position: {rocketTransform.position}\n" +
                $"Emitter world position: {transform.position}",
                this
            );
        }
    }

    /// <summary>
    /// Runs after every Update, so the positions include movement made earlier in this frame.
    /// </summary>
    private void LateUpdate()
    {
        if (rocketTransform == null)
        {
            return;
        }

        Vector3 currentRocketPosition = rocketTransform.position;
        Vector3 currentEmitterPosition = transform.position;

        float rocketDistance = Vector3.Distance(previousRocketPosition, currentRocketPosition);
        float emitterDistance = Vector3.Distance(previousEmitterPosition, currentEmitterPosition);

        // Using the larger distance catches both the rocket moving and the emitter moving relative
        // to it; rocket 0.02 and emitter 0.03 give 0.03.
        float travelledDistance = Mathf.Max(rocketDistance, emitterDistance);

        bool isMoving = travelledDistance >= minimumMovementDistance;

        if (isMoving)
        {
            EmitTrailParticles(travelledDistance);

            if (!wasMoving && enableDebugLogs)
            {
                Debug.Log(
                    "[RocketMovementTrailEmitter] ROCKET MOVEMENT STARTED!\n" +
                    $"Rocket distance: {rocketDistance:F5}\n" +
                    $"Emitter distance: {emitterDistance:F5}",
                    this
                );
            }

            if (drawDebugMovementLine)
            {
                Debug.DrawLine(
                    previousEmitterPosition,
                    currentEmitterPosition,
                    Color.green,
                    0.25f
                );
            }
        }
        else if (wasMoving && enableDebugLogs)
        {
            Debug.Log(
                "[RocketMovementTrailEmitter] Rocket movement stopped.",
                this
            );
        }

        // Stored even on still frames, so small moves below the threshold are thrown away, not
        // added up into one later emission.
        previousRocketPosition = currentRocketPosition;
        previousEmitterPosition = currentEmitterPosition;
        wasMoving = isMoving;
    }

    private void EmitTrailParticles(float travelledDistance)
    {
        // Rounds up, so 0.01 units at 30 per unit (0.3) still gives 1 particle; the result is then
        // held between 1 and maximumParticlesPerFrame.
        int emittedAmount = Mathf.CeilToInt(travelledDistance * particlesPerWorldUnit);

        emittedAmount = Mathf.Max(1, emittedAmount);
        emittedAmount = Mathf.Min(emittedAmount, maximumParticlesPerFrame);

        trailParticleSystem.Emit(emittedAmount);

        // Throttled so a moving rocket logs at most once per debugLogInterval seconds.
        if (enableDebugLogs && Time.time >= nextDebugLogTime)
        {
            Debug.Log(
                "[RocketMovementTrailEmitter] MOVEMENT DETECTED\n" +
                $"Emitted: {emittedAmount} particle(s)\n" +
                $"Travelled distance: {travelledDistance:F5}\n" +
                $"Alive particles: {trailParticleSystem.particleCount}",
                this
            );

            nextDebugLogTime = Time.time + debugLogInterval;
        }
    }

    private void ConfigureParticleSystem()
    {
        // Zero rates over time and over distance leave the explicit Emit calls in LateUpdate as
        // the only source of particles.
        ParticleSystem.EmissionModule emission = trailParticleSystem.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 0f;

        ParticleSystem.MainModule main = trailParticleSystem.main;
        // World simulation space leaves particles where they were born instead of dragging them
        // along with the rocket, which draws the trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        ParticleSystem.TrailModule trails = trailParticleSystem.trails;

        // Trail world space is set only if trails were already turned on; this code never turns
        // the trails module on.
        if (trails.enabled)
        {
            trails.worldSpace = true;
        }
    }
}
