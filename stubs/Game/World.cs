// Stand-in for the game's world objects (global namespace): PhysGrabObject (a physics object players
// grab), PhysGrabObjectImpactDetector (hard impacts: value lost, enemies hurt, a noise; whether it
// lies in a cart), PhysGrabCart (what lies in its basket, its wheel colliders and their materials),
// PhysGrabHinge (a door turning about its hinge), ValuableObject, ExtractionPoint (takes the haul
// within its radius once the goal is met), LevelPoint and Materials' sound types.
using System.Collections.Generic;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private Rigidbody body;
    private PhysGrabObjectImpactDetector detector;
    private float grabDisabledUntil = -1f, fragility = 1f, fragilityUntil = -1f;

    public Rigidbody rb => body ? body : body = GetComponent<Rigidbody>();
    internal PhysGrabObjectImpactDetector impactDetector => detector ? detector : detector = GetComponent<PhysGrabObjectImpactDetector>();
    // How easily impacts harm it now (1 unless overridden this moment).
    internal float Fragility => Time.time < fragilityUntil ? fragility : 1f;
    // Nobody can start a grab while this holds.
    internal bool GrabDisabled => Time.time < grabDisabledUntil;

    // Nobody can take hold of it for this long; a hold already on it stays.
    public void OverrideGrabDisable(float time)
    {
        if (playerGrabbing.Count == 0) grabDisabledUntil = Time.time + time;
    }

    // Its fragility for the moment (callers repeat it every frame to keep it).
    public void OverrideFragility(float value)
    {
        fragility = value;
        fragilityUntil = Time.time + 0.1f;
    }

    private void FixedUpdate()
    {
        if (Time.time >= grabDisabledUntil) return;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray()) if (grabber) grabber.Release();
        playerGrabbing.Clear();
    }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    private PhysGrabObject grab;
    private float quietUntil;

    // A loose object about to strike something at over 3 m/s (this physics step): a valuable loses
    // value, a struck enemy is hurt by its momentum, and the enemy director hears it.
    private void FixedUpdate()
    {
        if (!grab) grab = GetComponent<PhysGrabObject>();
        Rigidbody rb = grab ? grab.rb : null;
        if (!rb || rb.isKinematic || Time.time < quietUntil || grab.playerGrabbing.Count > 0) return;
        Vector3 v = rb.linearVelocity;
        float speed = v.magnitude;
        if (speed <= 3f || !rb.SweepTest(v / speed, out RaycastHit hit, speed * Time.fixedDeltaTime + 0.05f, QueryTriggerInteraction.Ignore)) return;
        float impact = -Vector3.Dot(v, hit.normal);
        if (impact <= 3f) return;
        quietUntil = Time.time + 0.2f;
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable) valuable.dollarValueCurrent *= 1f - Mathf.Clamp01(impact * 0.02f * grab.Fragility);
        EnemyRigidbody body = hit.collider ? hit.collider.GetComponentInParent<EnemyRigidbody>() : null;
        EnemyHealth health = body && body.enemy ? body.enemy.GetComponent<EnemyHealth>() : null;
        if (health) health.Hurt(Mathf.RoundToInt(impact * rb.mass * 2f), v / speed);
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(hit.point, Mathf.Clamp(impact * 2f, 5f, 20f));
    }
}

public partial class PhysGrabObjectImpactDetector
{
    // Host API: the held object strikes an enemy; the game's impact hurts it with that damage.
    public void ImpactEnemy(EnemyHealth health, int damage, Vector3 direction)
    {
        if (health) health.Hurt(damage, direction);
    }
}

public partial class PhysGrabCart : MonoBehaviour
{
    public Transform handlePoint;
    // The basket over the cart's origin (width, height, length in its own axes).
    public Vector3 basketSize = new Vector3(0.8f, 0.8f, 1.2f);
    // Read by name: the wheel colliders and the materials they roll (slippery) or stand (normal) on.
    internal List<CapsuleCollider> capsuleColliders = new List<CapsuleCollider>();
    internal List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    internal PhysicsMaterial physMaterialNormal, physMaterialSlippery;
    private PhysGrabObject self;

    private void Awake()
    {
        self = GetComponent<PhysGrabObject>();
        if (capsuleColliders.Count == 0) capsuleColliders.AddRange(GetComponentsInChildren<CapsuleCollider>(true));
        if (!physMaterialNormal) physMaterialNormal = new PhysicsMaterial("Cart Normal");
        if (!physMaterialSlippery) physMaterialSlippery = new PhysicsMaterial("Cart Slippery");
    }

    private void FixedUpdate()
    {
        foreach (PhysGrabObject item in itemsInCart) if (item && item.impactDetector) item.impactDetector.inCart = false;
        itemsInCart.Clear();
        foreach (PhysGrabObject item in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (!item || item == self) continue;
            Vector3 p = transform.InverseTransformPoint(item.rb ? item.rb.worldCenterOfMass : item.transform.position);
            if (Mathf.Abs(p.x) > basketSize.x / 2f || p.y < 0f || p.y > basketSize.y || Mathf.Abs(p.z) > basketSize.z / 2f) continue;
            itemsInCart.Add(item);
            if (item.impactDetector) item.impactDetector.inCart = true;
        }
    }
}

public partial class PhysGrabHinge : MonoBehaviour
{
    public float openAngleMax = 110f;
    // Read by name.
    internal bool closed = true, broken, dead;
    internal Quaternion restRotation;
    private Vector3 anchor;
    private Rigidbody rb;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        restRotation = transform.rotation;
        anchor = transform.position;
        if (rb) rb.useGravity = false;
    }

    // The door stays on its hinge (its origin) and turns about the vertical only, up to
    // openAngleMax either way, slowing as it swings; within 3 degrees of rest it is closed.
    private void FixedUpdate()
    {
        if (!rb || broken || dead) return;
        rb.position = anchor;
        rb.linearVelocity = Vector3.zero;
        Vector3 rest = Vector3.ProjectOnPlane(restRotation * Vector3.forward, Vector3.up);
        Vector3 now = Vector3.ProjectOnPlane(rb.rotation * Vector3.forward, Vector3.up);
        float angle = Vector3.SignedAngle(rest, now, Vector3.up);
        float spin = rb.angularVelocity.y * (1f - 2f * Time.fixedDeltaTime);
        if (Mathf.Abs(angle) > openAngleMax)
        {
            angle = Mathf.Sign(angle) * openAngleMax;
            if (spin * angle > 0f) spin = 0f;
        }
        rb.rotation = Quaternion.AngleAxis(angle, Vector3.up) * restRotation;
        rb.angularVelocity = new Vector3(0f, spin, 0f);
        closed = Mathf.Abs(angle) < 3f;
    }
}

public partial class ValuableObject : MonoBehaviour
{
    // Read by name.
    public float dollarValueCurrent = 1000f;
}

public partial class ExtractionPoint : MonoBehaviour
{
    public int haulGoal = 2000;
    public float radius = 2.5f;

    // Host API: this becomes the round's active extraction point, with its haul goal.
    public void Activate()
    {
        RoundDirector round = RoundDirector.instance;
        if (!round) return;
        round.extractionPointActive = true;
        round.extractionPointCurrent = this;
        round.extractionHaulGoal = haulGoal;
        round.currentHaul = 0;
    }

    // While active it counts the valuables within its radius; at the goal it takes them and closes.
    private void Update()
    {
        RoundDirector round = RoundDirector.instance;
        if (!round || !round.extractionPointActive || round.extractionPointCurrent != this) return;
        var inside = new List<ValuableObject>();
        float haul = 0f;
        foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (Vector3.Distance(v.transform.position, transform.position) <= radius) { inside.Add(v); haul += v.dollarValueCurrent; }
        round.currentHaul = Mathf.RoundToInt(haul);
        if (round.currentHaul < round.extractionHaulGoal) return;
        foreach (ValuableObject v in inside) Destroy(v.gameObject);
        round.extractionPointActive = false;
        round.extractionPointCurrent = null;
        round.extractionPointsCompleted++;
        round.allExtractionPointsCompleted = round.extractionPointsCompleted >= FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length;
        System.Console.WriteLine($"[Extraction] {name} extracted ${round.currentHaul} of ${round.extractionHaulGoal}");
    }
}

public partial class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;

    private void Awake()
    {
        LevelGenerator generator = LevelGenerator.Instance;
        if (generator && !generator.LevelPathPoints.Contains(this)) generator.LevelPathPoints.Add(this);
    }
}

public partial class Materials : MonoBehaviour
{
    public enum SoundType { Light, Medium, Heavy }
}
