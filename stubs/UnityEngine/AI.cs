// Stand-in for Unity's navigation (UnityEngine.AI): the walkable ground is the plane y = 0, and
// an agent walks straight toward its destination at its speed, with acceleration and stopping
// distance, turning toward its motion. There is no avoidance.
namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance,
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored here and every point straight above or below is on the ground plane,
        /// unlike Unity, which finds the nearest point on the baked NavMesh and only within the
        /// areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var ground = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            float distance = Mathf.Abs(sourcePosition.y);
            bool found = distance <= maxDistance;
            hit = new NavMeshHit { position = found ? ground : Vector3.zero, distance = found ? distance : Mathf.Infinity, hit = found };
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float radius = 0.5f;
        public float stoppingDistance;
        public bool autoBraking = true;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public int avoidancePriority = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        Vector3 destinationValue;
        Vector3 nextPositionValue;
        Vector3 velocityValue;
        bool hasPathValue;
        bool stopped;
        bool placed;

        internal override void Enabled()
        {
            nextPositionValue = Ground(transform.position);
            transform.position = nextPositionValue;
            placed = true;
        }

        static Vector3 Ground(Vector3 p) => new Vector3(p.x, 0f, p.z);

        public bool isOnNavMesh => enabled && placed && gameObject.activeInHierarchy && !destroyed;
        public bool hasPath => hasPathValue;
        /// <summary>
        /// Paths are ready at once in this stub, so this is always false, unlike Unity, where a
        /// path can still be computing for some frames after SetDestination.
        /// </summary>
        public bool pathPending => false;
        /// <summary>
        /// Always PathComplete here, unlike Unity, which reports PathPartial or PathInvalid when
        /// the destination can't be reached.
        /// </summary>
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public bool isStopped
        {
            get => stopped;
            set => stopped = value;
        }

        public Vector3 destination
        {
            // As in Unity: with no path the agent's own position on the NavMesh is returned.
            get => hasPathValue ? destinationValue : nextPositionValue;
            set => SetDestination(value);
        }

        public Vector3 velocity
        {
            get => velocityValue;
            set => velocityValue = value;
        }

        public Vector3 nextPosition
        {
            get => nextPositionValue;
            set => nextPositionValue = Ground(value);
        }

        public Vector3 steeringTarget => hasPathValue ? destinationValue : nextPositionValue;

        public float remainingDistance => hasPathValue ? Vector3.Distance(nextPositionValue, destinationValue) : 0f;

        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPathValue || stopped) return Vector3.zero;
                Vector3 to = destinationValue - nextPositionValue;
                return to.sqrMagnitude < 1e-8f ? Vector3.zero : to.normalized * speed;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            destinationValue = Ground(target);
            hasPathValue = true;
            return true;
        }

        public void ResetPath()
        {
            hasPathValue = false;
            velocityValue = Vector3.zero;
        }

        /// <summary>
        /// Always succeeds in this stub, even far from the ground, unlike Unity, which returns
        /// false when no NavMesh is near the new position.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            nextPositionValue = Ground(newPosition);
            transform.position = nextPositionValue;
            velocityValue = Vector3.zero;
            hasPathValue = false;
            placed = true;
            return true;
        }

        internal void Tick(float dt)
        {
            if (updatePosition) nextPositionValue = Ground(transform.position);
            Vector3 desired = Vector3.zero;
            if (hasPathValue && !stopped)
            {
                Vector3 to = destinationValue - nextPositionValue;
                float dist = to.magnitude;
                if (dist > Mathf.Max(stoppingDistance, 0.01f))
                {
                    float target = speed;
                    if (autoBraking)
                    {
                        target = Mathf.Min(speed, System.MathF.Sqrt(2f * acceleration * Mathf.Max(0f, dist - stoppingDistance)) + 0.1f);
                    }
                    desired = to / dist * target;
                }
            }
            velocityValue = Vector3.MoveTowards(velocityValue, desired, acceleration * dt);
            if (stopped && desired == Vector3.zero) velocityValue = Vector3.zero;
            Vector3 step = velocityValue * dt;
            if (hasPathValue)
            {
                float left = Vector3.Distance(nextPositionValue, destinationValue);
                if (step.magnitude > left) step = step.normalized * left;
            }
            nextPositionValue += step;
            if (updatePosition) transform.position = new Vector3(nextPositionValue.x, transform.position.y, nextPositionValue.z);
            if (updateRotation && velocityValue.sqrMagnitude > 1e-4f)
            {
                Quaternion face = Quaternion.LookRotation(new Vector3(velocityValue.x, 0f, velocityValue.z));
                transform.rotation = Quaternion.RotateTowards(transform.rotation, face, angularSpeed * dt);
            }
        }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
}
