// Stand-in for UnityEngine.Rigidbody: mass, velocities, forces by ForceMode, kinematic moves and a
// simple integrator run in the engine loop's physics step. A body falls with gravity and moves its
// Transform; its colliders' world box is swept against the other solid colliders (the level's
// floor, walls, other bodies as fixed obstacles), stopping and sliding there with friction. It is
// no full collision solver: nothing is pushed back and shapes count by their world bounds.
using System.Linq;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        /// <summary>
        /// One friction value serves every contact, since no physic material is read. There is no
        /// linear drag; only spin is damped.
        /// </summary>
        private const float Friction = 0.6f, AngularDamping = 0.05f, SleepSpeed = 0.1f, SleepAfter = 0.3f;

        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        private Vector3 velocity, spin, pendingVelocity, pendingSpin;
        private float stillFor;

        public Vector3 linearVelocity { get => velocity; set { velocity = value; WakeUp(); } }
        public Vector3 angularVelocity { get => spin; set { spin = value; WakeUp(); } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass
        {
            get
            {
                Collider[] own = Solids();
                if (own.Length == 0) return transform.position;
                Vector3 sum = Vector3.zero;
                foreach (Collider c in own) sum += c.bounds.center;
                return sum / own.Length;
            }
        }

        internal override void OnEnabled() => EngineLoop.PhysicsStep += Step;
        internal override void OnDisabled() => EngineLoop.PhysicsStep -= Step;

        /// <summary>
        /// Sleep comes after SleepAfter seconds with both speeds under SleepSpeed, not from Unity's
        /// mass-normalised energy compared with sleepThreshold.
        /// </summary>
        public bool IsSleeping() => stillFor >= SleepAfter;
        public void WakeUp() => stillFor = 0f;

        /// <summary>
        /// The pose changes at once, whereas Unity applies MovePosition and MoveRotation during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; WakeUp(); }
        public void MoveRotation(Quaternion rotation) { transform.rotation = rotation; WakeUp(); }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            pendingVelocity += Change(force, mode, mass);
            WakeUp();
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            pendingSpin += Change(torque, mode, Inertia());
            WakeUp();
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(spin, worldPoint - worldCenterOfMass);

        // Moves the body's colliders (their world box) along direction and reports the first solid hit.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(Box(), direction.normalized, maxDistance, queryTriggerInteraction, out hitInfo);

        private static Vector3 Change(Vector3 amount, ForceMode mode, float massOrInertia)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount / massOrInertia * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / massOrInertia;
                default: return amount;
            }
        }

        // A solid box's inertia averaged over its three axes.
        private float Inertia()
        {
            Vector3 e = Box().extents;
            return mass * Mathf.Max(0.001f, e.sqrMagnitude * 2f / 9f);
        }

        private Collider[] Solids() =>
            GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this).ToArray();

        private Bounds Box()
        {
            Collider[] own = Solids();
            if (own.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = own[0].bounds;
            foreach (Collider c in own) b.Encapsulate(c.bounds);
            return b;
        }

        private bool Blocks(Collider c, Collider[] own) =>
            c.attachedRigidbody != this && !own.Any(o => Physics.GetIgnoreCollision(o, c));

        private bool Sweep(Bounds box, Vector3 dir, float distance, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            Collider[] own = Solids();
            foreach (Collider c in Physics.Candidates(Physics.AllLayers, q))
            {
                if (!Blocks(c, own)) continue;
                Bounds ob = c.bounds;
                // A box that starts inside the other is not stopped by it (only touching counts).
                if (!Physics.Slab(box.center, dir, ob.min - box.extents, ob.max + box.extents, out float t, out _, out Vector3 n)
                    || t < -1e-3f || t > distance || (found && t >= hit.distance)) continue;
                t = Mathf.Max(0f, t);
                hit = new RaycastHit { distance = t, normal = n, collider = c, point = c.ClosestPoint(box.center + dir * t) };
                found = true;
            }
            return found;
        }

        private void Shift(Vector3 by) => transform.position += by;

        private void Step()
        {
            if (!this || isKinematic) return;
            float dt = Time.fixedDeltaTime;
            if (IsSleeping() && pendingVelocity == Vector3.zero && pendingSpin == Vector3.zero) return;
            velocity += pendingVelocity;
            spin += pendingSpin;
            pendingVelocity = pendingSpin = Vector3.zero;
            if (useGravity) velocity += Physics.gravity * dt;
            spin *= 1f / (1f + AngularDamping * dt);

            if (spin.sqrMagnitude > 1e-12f)
            {
                Vector3 com = worldCenterOfMass;
                Quaternion turn = Quaternion.AngleAxis(spin.magnitude * dt * Mathf.Rad2Deg, spin.normalized);
                transform.rotation = turn * transform.rotation;
                transform.position = com + turn * (transform.position - com);
            }

            Bounds box = Box();
            bool grounded = Settle(ref box);
            Vector3 delta = velocity * dt;
            for (int i = 0; i < 3 && delta.sqrMagnitude > 1e-12f; i++)
            {
                float len = delta.magnitude;
                Vector3 dir = delta / len;
                if (!Sweep(box, dir, len, QueryTriggerInteraction.Ignore, out RaycastHit hit)) { Shift(delta); break; }
                Shift(dir * hit.distance);
                box.center += dir * hit.distance;
                Vector3 n = hit.normal;
                // Stop the motion into the surface, and let friction slow the sliding along it.
                float into = Mathf.Min(0f, Vector3.Dot(velocity, n));
                velocity -= n * into;
                Vector3 along = Vector3.ProjectOnPlane(velocity, n);
                velocity += Vector3.MoveTowards(along, Vector3.zero, -into * Friction) - along;
                delta = Vector3.ProjectOnPlane(dir * (len - hit.distance), n);
                if (n.y > 0.7f) grounded = true;
            }
            if (grounded) spin *= 1f / (1f + 5f * dt);

            bool still = velocity.magnitude < SleepSpeed && spin.magnitude < SleepSpeed;
            stillFor = still ? stillFor + dt : 0f;
        }

        // Rests the body on the first solid below that it sinks into slightly (after turning or a
        // move from outside), by lifting it out.
        private bool Settle(ref Bounds box)
        {
            float lift = 0f;
            Collider[] own = Solids();
            foreach (Collider c in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (!Blocks(c, own)) continue;
                Bounds ob = c.bounds;
                float sink = ob.max.y - box.min.y;
                if (sink > 0f && sink < 0.3f && box.center.y > ob.max.y && box.max.x > ob.min.x && box.min.x < ob.max.x
                    && box.max.z > ob.min.z && box.min.z < ob.max.z)
                    lift = Mathf.Max(lift, sink);
            }
            if (lift <= 0f) return false;
            Shift(Vector3.up * lift);
            box.center += Vector3.up * lift;
            if (velocity.y < 0f) velocity.y = 0f;
            return true;
        }
    }
}
