// Stand-in for the game's EnemyRigidbody (an enemy's physical body, which follows its controller's
// Follow point unless stunned, held or told not to, and which players can grab) and GrabForce (how
// much grab strength lifting it needs). The body also carries the [VISUALS] along at its "Visuals
// Follow" point.
using UnityEngine;
using UnityEngine.Events;

public partial class GrabForce : ScriptableObject
{
    public float amount = 1f;
}

public partial class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Transform followTarget, visuals, visualsFollow;
    public GrabForce grabForceNeeded;
    public bool stunFromFall = true;
    public UnityEvent onGrabbed = new UnityEvent();
    // Read by name.
    internal PhysGrabObject physGrabObject;
    internal Rigidbody rb;
    private float followDisabledUntil = -10f, followResetSpeed = 20f;
    private bool wasGrabbed;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (!enemy) enemy = transform.parent.GetComponentInChildren<Enemy>(true);
        if (!followTarget && enemy) followTarget = enemy.transform.Find("Follow") ?? enemy.transform;
        if (!visualsFollow) visualsFollow = transform.Find("Visuals Follow");
        if (!visuals) visuals = transform.parent.Find("[VISUALS]");
    }

    private void FixedUpdate()
    {
        bool grabbed = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
        if (grabbed && !wasGrabbed) onGrabbed.Invoke();
        wasGrabbed = grabbed;
        if (!rb || rb.isKinematic || !followTarget || !enemy) return;
        if (grabbed || enemy.IsStunned())
        {
            // Limp: the controller is brought to where the body lies.
            Vector3 apart = Vector3.ProjectOnPlane(rb.position - enemy.transform.position, Vector3.up);
            if (apart.magnitude > 0.5f && enemy.NavMeshAgent) enemy.NavMeshAgent.Warp(rb.position);
            return;
        }
        if (Time.time < followDisabledUntil) return;
        Vector3 to = followTarget.position - rb.position;
        if (to.magnitude > 3f)
        {
            // Far apart (after a leap or a fall): the controller comes to the body, or else the body to it.
            if (enemy.NavMeshAgent) enemy.NavMeshAgent.Warp(rb.position);
            if ((followTarget.position - rb.position).magnitude > 3f) Teleport();
            return;
        }
        // For a second after following was off, it comes back at most at the reset speed.
        float cap = Time.time < followDisabledUntil + 1f ? followResetSpeed : 20f;
        rb.linearVelocity = Vector3.ClampMagnitude(to / Time.fixedDeltaTime, cap);
        rb.angularVelocity = Vector3.zero;
        rb.MoveRotation(followTarget.rotation);
    }

    private void LateUpdate()
    {
        if (visuals && visualsFollow) visuals.SetPositionAndRotation(visualsFollow.position, visualsFollow.rotation);
    }

    // The body leaves the follow point to its own physics for this long.
    public void DisableFollowPosition(float time, float resetSpeed)
    {
        followDisabledUntil = Time.time + time;
        followResetSpeed = resetSpeed;
    }

    // A jump's push up.
    public void JumpImpulse()
    {
        if (rb && !rb.isKinematic) rb.AddForce(Vector3.up * 1f, ForceMode.VelocityChange);
    }

    // Wriggles free: every player holding it lets go.
    private void GrabReleaseShake()
    {
        if (physGrabObject)
        {
            foreach (PhysGrabber grabber in physGrabObject.playerGrabbing.ToArray())
                if (grabber) grabber.Release();
            physGrabObject.playerGrabbing.Clear();
        }
        if (rb && !rb.isKinematic) rb.AddTorque(Random.insideUnitSphere * 4f, ForceMode.VelocityChange);
    }

    // Straight to the follow point, at rest.
    internal void Teleport()
    {
        if (!rb || !followTarget) return;
        rb.position = followTarget.position;
        rb.rotation = followTarget.rotation;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }
}
