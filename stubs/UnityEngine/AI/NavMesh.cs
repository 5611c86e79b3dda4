// Stand-in for UnityEngine.AI (NavMesh, NavMeshHit, NavMeshAgent): the walkable surface is the top
// face of the areas the host declares with NavMesh.AddWalkable (the level's floor). SamplePosition
// projects a point onto it; an agent walks a straight path to its destination on it in the engine
// loop's navigation step, with speed, acceleration, braking and stopping distance.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public static partial class NavMesh
    {
        private static readonly List<Bounds> Areas = new List<Bounds>();

        // Host API: the top face of area (y = area.max.y, over its x/z extent) becomes walkable.
        public static void AddWalkable(Bounds area) => Areas.Add(area);
        public static void ClearWalkable() => Areas.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
            foreach (Bounds a in Areas)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, a.min.x, a.max.x), a.max.y, Mathf.Clamp(sourcePosition.z, a.min.z, a.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if ((areaMask & 1) != 0 && d <= maxDistance && d < hit.distance)
                    hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = 1, hit = true };
            }
            return hit.hit;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance;
        public float radius = 0.5f, height = 2f, baseOffset;
        public bool updateRotation = true, autoBraking = true, isStopped;
        public int areaMask = -1;
        private Vector3 target, moving, steering;
        private bool placed, routed, pending;

        public bool isOnNavMesh => placed && isActiveAndEnabled;
        public bool hasPath => routed;
        public bool pathPending => pending;
        public Vector3 destination { get => target; set => SetDestination(value); }
        public Vector3 velocity => moving;
        public Vector3 steeringTarget => routed ? target : Feet;
        public Vector3 desiredVelocity => routed && !isStopped ? Desired() : Vector3.zero;
        public float remainingDistance => routed ? Vector3.Distance(Feet, target) : 0f;

        private Vector3 Feet => transform.position - Vector3.up * baseOffset;

        internal override void OnEnabled() { EngineLoop.NavigationStep += Step; Place(transform.position - Vector3.up * baseOffset); }
        internal override void OnDisabled() { EngineLoop.NavigationStep -= Step; ResetPath(); placed = false; }

        // The path is made in the next navigation step, when the destination is projected onto the surface.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            this.target = target;
            pending = true;
            return true;
        }

        public void ResetPath()
        {
            routed = pending = false;
            moving = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            ResetPath();
            return Place(newPosition);
        }

        private bool Place(Vector3 at)
        {
            placed = NavMesh.SamplePosition(at, out NavMeshHit hit, Mathf.Max(height, 1f), areaMask);
            if (placed) transform.position = hit.position + Vector3.up * baseOffset;
            return placed;
        }

        // Full speed toward the destination, braking to stop there.
        private Vector3 Desired()
        {
            Vector3 to = target - Feet;
            float left = to.magnitude;
            if (left <= Mathf.Max(stoppingDistance, 1e-3f)) return Vector3.zero;
            float max = autoBraking ? Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * Mathf.Max(0f, left - stoppingDistance))) : speed;
            return to / left * max;
        }

        private void Step()
        {
            if (!this || !isActiveAndEnabled) return;
            float dt = Time.deltaTime;
            if (!Place(Feet)) return;
            if (pending)
            {
                pending = false;
                routed = NavMesh.SamplePosition(target, out NavMeshHit end, float.PositiveInfinity, areaMask);
                if (routed) target = end.position;
            }
            if (!routed) return;

            moving = Vector3.MoveTowards(moving, desiredVelocity, acceleration * dt);
            Vector3 step = moving * dt;
            float left = remainingDistance;
            if (step.magnitude > left) step = step.normalized * left;
            Place(Feet + step);
            Vector3 flat = new Vector3(moving.x, 0f, moving.z);
            if (updateRotation && flat.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            // Reaching the destination itself ends the path; stopping short of it keeps it.
            if (remainingDistance < 1e-3f) { routed = false; moving = Vector3.zero; }
        }
    }
}
