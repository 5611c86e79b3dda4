// Stand-in for the game's world objects (global namespace): PhysGrabObject (a physics object players
// grab), PhysGrabObjectImpactDetector (hard impacts: value lost as breaks, enemies hurt, a noise;
// whether it lies in a cart), PhysGrabCart (what lies in its basket and rides along, its wheel
// colliders and their materials), PhysGrabHinge (a door turning about its hinge), ValuableObject,
// ExtractionPoint (counts the haul within its radius, completes at the goal), LevelPoint and
// Materials' sound types. Host API builders make loot, carts, doorways and extraction points as the
// game has them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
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

    // A loose object about to strike something at over 3 m/s (this physics step): a valuable breaks
    // (loses value), a struck enemy is hurt by its momentum, and the enemy director hears it.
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
        if (valuable) Break(valuable.dollarValueCurrent * Mathf.Clamp01(impact * 0.02f * grab.Fragility), hit.point);
        EnemyRigidbody body = hit.collider ? hit.collider.GetComponentInParent<EnemyRigidbody>() : null;
        EnemyHealth health = body && body.enemy ? body.enemy.GetComponent<EnemyHealth>() : null;
        if (health) health.Hurt(Mathf.RoundToInt(impact * rb.mass * 2f), v / speed);
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(hit.point, Mathf.Clamp(impact * 2f, 5f, 20f));
    }
}

public partial class PhysGrabObjectImpactDetector
{
    // A piece of it breaks at the point: a valuable loses that much of its value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint)
    {
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable) valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        System.Console.WriteLine($"[Break] {name} breaks: -${valueLost:0}" + (valuable ? $", ${valuable.dollarValueCurrent:0} left" : ""));
    }

    // Host API: the held object strikes an enemy; the game's impact hurts it with that damage.
    public void ImpactEnemy(EnemyHealth health, int damage, Vector3 direction)
    {
        if (health) health.Hurt(damage, direction);
    }
}

public partial class PhysGrabCart : MonoBehaviour
{
    public Transform handlePoint;
    // The basket in the cart's own space, above its bottom, and its sides.
    public Bounds basket = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(1.15f, 1f, 1.55f));
    public List<Collider> basketSides = new List<Collider>();
    // Read by name: the wheel colliders and the materials they roll (slippery) or stand (normal) on.
    internal List<CapsuleCollider> capsuleColliders = new List<CapsuleCollider>();
    internal List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    internal PhysicsMaterial physMaterialNormal, physMaterialSlippery;
    private PhysGrabObject self;
    private Vector3 lastPosition;
    private Quaternion lastRotation;
    // What is let through the sides now.
    private readonly HashSet<PhysGrabObject> passing = new HashSet<PhysGrabObject>();

    // Host API: a cart as the game has one: a grabbable basket on four wheels with a handle at the back.
    public static PhysGrabCart Build(Vector3 at)
    {
        var go = new GameObject("Cart") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.position = at + Vector3.up * 0.01f;
        Collider Part(string name, Vector3 center, Vector3 size)
        {
            GameObject part = Shape.Child(go, name, center);
            part.transform.localScale = size;
            return part.GetComponent<Collider>();
        }
        Part("Bottom", new Vector3(0f, 0.35f, 0f), new Vector3(1.2f, 0.1f, 1.6f));
        Collider[] sides =
        {
            Part("Left", new Vector3(-0.6f, 0.6f, 0f), new Vector3(0.05f, 0.5f, 1.6f)),
            Part("Right", new Vector3(0.6f, 0.6f, 0f), new Vector3(0.05f, 0.5f, 1.6f)),
            Part("Front", new Vector3(0f, 0.6f, 0.8f), new Vector3(1.2f, 0.5f, 0.05f)),
            Part("Back", new Vector3(0f, 0.6f, -0.8f), new Vector3(1.2f, 0.5f, 0.05f)),
        };
        for (int i = 0; i < 4; i++)
        {
            var wheel = new GameObject("Wheel") { layer = go.layer };
            wheel.transform.SetParent(go.transform, false);
            wheel.transform.localPosition = new Vector3(i % 2 == 0 ? -0.45f : 0.45f, 0.15f, i < 2 ? -0.6f : 0.6f);
            CapsuleCollider capsule = wheel.AddComponent<CapsuleCollider>();
            capsule.radius = 0.15f;
            capsule.height = 0.3f;
            capsule.direction = 0;
        }
        var handle = new GameObject("Handle Point").transform;
        handle.SetParent(go.transform, false);
        handle.localPosition = new Vector3(0f, 0.9f, -1f);
        go.AddComponent<Rigidbody>().mass = 6f;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        PhysGrabCart cart = go.AddComponent<PhysGrabCart>();
        cart.handlePoint = handle;
        cart.basketSides.AddRange(sides);
        return cart;
    }

    private void Awake()
    {
        self = GetComponent<PhysGrabObject>();
        if (capsuleColliders.Count == 0) capsuleColliders.AddRange(GetComponentsInChildren<CapsuleCollider>(true));
        if (!physMaterialNormal) physMaterialNormal = new PhysicsMaterial("Cart Normal");
        if (!physMaterialSlippery) physMaterialSlippery = new PhysicsMaterial("Cart Slippery");
        lastPosition = transform.position;
        lastRotation = transform.rotation;
    }

    // What lay in the basket rides along with the cart's last move and turn. Then the basket is
    // looked over again: loot over it passes its sides (the physics counts them by their world
    // boxes, which cover the basket once the cart turns) to land on its bottom, and lies in the cart.
    private void FixedUpdate()
    {
        bool moved = transform.position != lastPosition || transform.rotation != lastRotation;
        foreach (PhysGrabObject item in itemsInCart)
        {
            if (item && item.rb && moved && item.playerGrabbing.Count == 0)
                item.rb.MovePosition(transform.position + transform.rotation * (Quaternion.Inverse(lastRotation) * (item.rb.position - lastPosition)));
            if (item && item.impactDetector) item.impactDetector.inCart = false;
        }
        lastPosition = transform.position;
        lastRotation = transform.rotation;
        itemsInCart.Clear();
        foreach (PhysGrabObject item in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (!item || item == self) continue;
            Vector3 p = transform.InverseTransformPoint(item.rb ? item.rb.worldCenterOfMass : item.transform.position);
            bool over = Mathf.Abs(p.x - basket.center.x) <= basket.extents.x && Mathf.Abs(p.z - basket.center.z) <= basket.extents.z
                        && p.y >= basket.min.y && p.y <= basket.max.y + 1.5f;
            if (over != passing.Contains(item))
            {
                foreach (Collider own in item.GetComponentsInChildren<Collider>())
                    foreach (Collider side in basketSides) Physics.IgnoreCollision(own, side, over);
                if (over) passing.Add(item); else passing.Remove(item);
            }
            if (!over || p.y > basket.max.y) continue;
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

    // Host API: a doorway as the game has one: a grabbable door hinged at its left edge in a gap in
    // a 10 m stretch of wall across the x axis, standing open that many degrees (0: closed).
    public static PhysGrabHinge Build(Vector3 at, float openAngle)
    {
        var doorway = new GameObject("Doorway");
        doorway.transform.position = at;
        Shape.Child(doorway, "Wall", new Vector3(-2.8f, 1.2f, 0f)).transform.localScale = new Vector3(4.4f, 2.4f, 0.2f);
        Shape.Child(doorway, "Wall", new Vector3(2.8f, 1.2f, 0f)).transform.localScale = new Vector3(4.4f, 2.4f, 0.2f);
        var door = new GameObject("Door") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        door.transform.SetParent(doorway.transform, false);
        door.transform.localPosition = new Vector3(-0.6f, 0.05f, 0f);
        Shape.Child(door, "Panel", new Vector3(0.6f, 1f, 0f)).transform.localScale = new Vector3(1.15f, 2f, 0.08f);
        door.AddComponent<Rigidbody>().mass = 10f;
        door.AddComponent<PhotonView>();
        door.AddComponent<PhysGrabObject>();
        PhysGrabHinge hinge = door.AddComponent<PhysGrabHinge>();
        door.transform.rotation = Quaternion.AngleAxis(Mathf.Clamp(openAngle, -hinge.openAngleMax, hinge.openAngleMax), Vector3.up) * hinge.restRotation;
        return hinge;
    }

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        restRotation = transform.rotation;
        anchor = transform.position;
        if (rb) rb.useGravity = false;
    }

    // The door stays on its hinge (its origin) and turns about the vertical only (a push anywhere
    // on it turns it about the hinge), up to openAngleMax either way, slowing as it swings; within
    // 3 degrees of rest it is closed, and one swinging shut or coming to rest there latches.
    private void FixedUpdate()
    {
        if (!rb || broken || dead) return;
        Vector3 arm = Vector3.ProjectOnPlane(rb.worldCenterOfMass - anchor, Vector3.up);
        float pushed = arm.sqrMagnitude > 0.01f ? Vector3.Cross(arm, rb.linearVelocity).y / arm.sqrMagnitude : 0f;
        rb.position = anchor;
        rb.linearVelocity = Vector3.zero;
        Vector3 rest = Vector3.ProjectOnPlane(restRotation * Vector3.forward, Vector3.up);
        Vector3 now = Vector3.ProjectOnPlane(rb.rotation * Vector3.forward, Vector3.up);
        float angle = Vector3.SignedAngle(rest, now, Vector3.up);
        float spin = (rb.angularVelocity.y + pushed) * (1f - 2f * Time.fixedDeltaTime);
        if (Mathf.Abs(angle) > openAngleMax)
        {
            angle = Mathf.Sign(angle) * openAngleMax;
            if (spin * angle > 0f) spin = 0f;
        }
        if (Mathf.Abs(angle) < 3f && (spin * angle < 0f || Mathf.Abs(spin) < 0.05f)) angle = spin = 0f;
        rb.rotation = Quaternion.AngleAxis(angle, Vector3.up) * restRotation;
        rb.angularVelocity = new Vector3(0f, spin, 0f);
        closed = Mathf.Abs(angle) < 3f;
    }
}

public partial class ValuableObject : MonoBehaviour
{
    // Read by name.
    public float dollarValueCurrent = 1000f;

    // Host API: loot as the game has it: a grabbable box on the floor, its size growing with its mass.
    public static ValuableObject Build(string name, Vector3 at, float dollars, float mass)
    {
        float size = Mathf.Clamp(0.18f * Mathf.Pow(mass, 1f / 3f), 0.15f, 0.6f);
        GameObject go = Shape.Child(null, name, at + Vector3.up * (size / 2f + 0.01f));
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValueCurrent = dollars;
        return valuable;
    }
}

// Boxes the builders put together.
internal static class Shape
{
    // A box (mesh and collider) placed under the parent at its local point, on the parent's layer.
    internal static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        if (parent)
        {
            go.layer = parent.layer;
            go.transform.SetParent(parent.transform, false);
        }
        go.transform.localPosition = localPosition;
        return go;
    }
}

public partial class ExtractionPoint : MonoBehaviour
{
    public int haulGoal = 2000;
    public float radius = 2.5f;

    // Host API: an extraction point at the spot.
    public static ExtractionPoint Build(Vector3 at)
    {
        var go = new GameObject("Extraction Point");
        go.transform.position = at;
        return go.AddComponent<ExtractionPoint>();
    }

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

    // The valuables within its radius and their worth.
    private float Haul(List<ValuableObject> inside)
    {
        float haul = 0f;
        foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (Vector3.Distance(v.transform.position, transform.position) <= radius) { inside.Add(v); haul += v.dollarValueCurrent; }
        return haul;
    }

    // While active it counts the haul; at the goal it completes.
    private void Update()
    {
        RoundDirector round = RoundDirector.instance;
        if (!round || !round.extractionPointActive || round.extractionPointCurrent != this) return;
        round.currentHaul = Mathf.RoundToInt(Haul(new List<ValuableObject>()));
        if (round.currentHaul >= round.extractionHaulGoal) CompleteExtraction();
    }

    // The active extraction completes: it takes the haul within its radius and closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompleteExtraction()
    {
        RoundDirector round = RoundDirector.instance;
        var inside = new List<ValuableObject>();
        round.currentHaul = Mathf.RoundToInt(Haul(inside));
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
