/*
 * Drives the impostor's physical side: picking up, retrying or dropping loot, carrying an item, a
 * fallen player's head or a cart, setting items down (sometimes into a delivery cart), jumping,
 * leaping, tumbling, and pushing doors open or pulling them shut. CarryTick reads `routine` state
 * to decide when a carry starts or ends. FixedUpdate applies the carry forces on the host only,
 * handing off to LowerValuable once `settingDown` is set. StopCarry is the common teardown that
 * clears the carry fields and tells other clients by RPC. Door code shares doorBeam,
 * doorBeamUntil, doorPush and doorPoint: OpenDoorAhead and CloseDoorNear set them, and PushDoor
 * and CloseDoorPhysics apply them every physics step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace LivingDouble
{
    public sealed partial class MimicEnemy : MonoBehaviour
    {
        // --- physics ------------------------------------------------------

        /// <summary>The living player closest to the impostor, other than the one it copies.</summary>
        PlayerAvatar NearestOther()
        {
            // The copied player is excluded and players failing Living are skipped; the strict
            // comparison keeps the earlier player on a tie, and null is returned when no other
            // living player exists.
            PlayerAvatar model = FindModel();
            PlayerAvatar best = null;
            float bestDist = float.PositiveInfinity;
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (!Living(player) || player == model)
                    continue;
                float d = Vector3.Distance(player.transform.position, BodyPosition);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = player;
                }
            }
            return best;
        }

        /// <summary>
        /// With nothing carried this decides whether to grab, retry or search; with something
        /// carried it checks, per `plan`, whether the carry must end or move to its next stage.
        /// </summary>
        void CarryTick()
        {
            if (!carried)
            {
                if (helpItem)
                    return;
                ValuableObject focus = routine.FocusValuable;
                // Being within 3.2 units while inspecting counts as arrived, so a grab can start
                // even if InspectArrived never becomes true.
                bool close = focus && routine.State == Activity.Inspect
                    && Vector3.Distance(focus.transform.position, BodyPosition) < 3.2f;
                if (focus && (routine.InspectArrived || close) && Time.time >= nextCarryCheck)
                {
                    // Throttles grab attempts to one every 3 seconds: an attempt at t=10 blocks
                    // the next until t=13.
                    nextCarryCheck = Time.time + 3f;
                    TryCarry(focus);
                }
                if (focus && routine.State == Activity.Inspect)
                {
                    // Remembers the inspected item so the retry branch below runs once the
                    // inspection ends without a carry.
                    lootTry = focus;
                }
                else if (lootTry && !carried && routine.State != Activity.Hide && !routine.Unmasked)
                {
                    // the inspection ended without a grab: try again from another side
                    ValuableObject item = lootTry;
                    // Cleared at once, so each ended inspection is weighed for a retry only once.
                    lootTry = null;
                    var grab = item.GetComponent<PhysGrabObject>();
                    var impact = item.GetComponent<PhysGrabObjectImpactDetector>();
                    // A retry needs the item not held by a player, not the one just set down, not
                    // in a cart and within 15 units.
                    bool reachable = grab && grab != lastPlaced && grab.playerGrabbing.Count == 0
                        && (!impact || !impact.inCart)
                        && Vector3.Distance(item.transform.position, BodyPosition) < 15f;
                    // Counts consecutive endings on the same item; a different item restarts the
                    // count at 1. With the `<= 2` check below, the third ending on one item gets
                    // no retry.
                    if (item == lootTryItem)
                    {
                        lootTries++;
                    }
                    else
                    {
                        lootTryItem = item;
                        lootTries = 1;
                    }
                    if (reachable && lootTries <= 2
                        && (routine.State == Activity.Look || routine.State == Activity.Idle))
                    {
                        // The second argument is a random-signed value of 70 to 120 in size, for
                        // example -95 or 110.
                        routine.FetchLoot(item, (Random.value < 0.5f ? -1 : 1) * Random.Range(70f, 120f));
                        Plugin.Log("Living Double could not get the loot, tries again from another side ("
                                   + lootTries + ")");
                        // Returning skips this tick's searches for loot, heads and carts, so the
                        // fetch just started is not replaced.
                        return;
                    }
                }
                // Searches run in this order each idle tick: loot, then heads, then a cart.
                LookForLoot();
                LookForHeads();
                LookForCart();
                return;
            }
            if (plan == CarryPlan.Cart)
            {
                // A cart carry ends when a player grabs the cart, the cart drifts more than 4.5
                // units from the body, or the routine leaves or finishes its Carry.
                if (carried.playerGrabbing.Count > 0
                    || Vector3.Distance(carried.rb.position, BodyPosition) > 4.5f
                    || routine.State != Activity.Carry || routine.CarryDone)
                {
                    StopCarry();
                    return;
                }
                if (Time.time >= cartJerkAt)
                {
                    // one sideways jolt that tips loot out of the cart
                    cartJerkAt = float.MaxValue;
                    // The cross product gives a horizontal sideways direction with a random sign.
                    // Multiplying by mass makes the impulse a velocity change of about 4 sideways
                    // and 1.2 up, whatever the cart weighs.
                    Vector3 side = Vector3.Cross(Vector3.up, enemy.transform.forward)
                                   * (Random.value < 0.5f ? 1 : -1);
                    carried.rb.AddForce((side * 4f + Vector3.up * 1.2f) * carried.rb.mass,
                                        ForceMode.Impulse);
                    carried.rb.AddTorque(enemy.transform.forward * 5f, ForceMode.VelocityChange);
                    Plugin.Log("Living Double jerked the cart and spilled loot");
                }
                return;
            }
            if (plan == CarryPlan.HideHead)
            {
                // The head carry ends if a player grabs the head or it drifts more than 4 units
                // away.
                if (carried.playerGrabbing.Count > 0
                    || Vector3.Distance(carried.rb.position, BodyPosition) > 4f)
                {
                    StopCarry();
                    return;
                }
                // First stage: the head is carried as a decoy until headDecoyUntil passes or that
                // carry finishes. Then, once only, the carry is redirected to a level point.
                if (!headDiverted && (Time.time >= headDecoyUntil || routine.CarryDone))
                {
                    headDiverted = true;
                    // At Hint 2 the point is sought 8 to 18 units away, otherwise 20 to 45; with
                    // no point found, WanderPoint is used.
                    LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(BodyPosition,
                        Hint == 2 ? 8 : 20, Hint == 2 ? 18 : 45, false);
                    routine.BeginCarry(point ? point.transform.position : WanderPoint(), 35f,
                                       PlayerSpeeds.Walk * 0.85f);
                    Plugin.Log("Living Double turned away from the extraction with the head");
                    return;
                }
                // The redirected carry is over, so the head's time goes into handledHeads before
                // teardown.
                if (headDiverted && (routine.CarryDone || routine.State != Activity.Carry))
                {
                    Plugin.Log("Living Double hid a fallen player's head");
                    var head = carried ? carried.GetComponent<PlayerDeathHead>() : null;
                    if (head)
                        handledHeads[head] = Time.time;
                    StopCarry();
                }
                return;
            }
            // From here the plan is an ordinary item carry; a player's grab always ends it.
            if (carried.playerGrabbing.Count > 0)
            {
                StopCarry();
                return;
            }
            // While settingDown, FixedUpdate lowers the item via LowerValuable and this only keeps
            // the body facing the drop point.
            if (settingDown)
                routine.FaceWhileSettingDown(setDownPoint);
            if (!settingDown && (routine.State != Activity.Carry || routine.CarryDone
                                 || Vector3.Distance(carried.rb.position, BodyPosition) > 4f))
            {
                // The roll happens at most once per carry, because settingDown is set right after.
                // The chance is 20% at Hint 0 and 10% at Hint 1; it is zero before Phase 1 or at
                // Hint 2. A fumble only happens if the carry is also done.
                bool fumble = routine.Phase > 0 && Hint < 2
                    && Random.value < (Hint == 0 ? 0.2f : 0.1f);
                if (fumble && routine.CarryDone)
                {
                    Rigidbody rb = carried.rb;
                    // Throws the item at 8 units/s along the normalized mix of half forward and
                    // fully down, with a random spin.
                    rb.linearVelocity = (enemy.transform.forward * 0.5f + Vector3.down).normalized * 8f;
                    rb.angularVelocity = Random.insideUnitSphere * 6f;
                    // lastPlaced keeps this item out of the retry check, which skips the last
                    // placed object.
                    lastPlaced = carried;
                    Plugin.Log("Living Double fumbled the loot onto the floor");
                    StopCarry();
                    return;
                }
                settingDown = true;
                setDownAt = Time.time;
                // By default the item is lowered where it is. If a delivery cart's origin is
                // within 3 units of it, the target becomes the cart and its rim height is cached
                // for LowerValuable.
                setDownPoint = carried.rb.worldCenterOfMass;
                intoCart = false;
                if (deliveryCart
                    && Vector3.Distance(setDownPoint, deliveryCart.transform.position) < 3f)
                {
                    setDownPoint = deliveryCart.transform.position;
                    intoCart = true;
                    cartRim = CartRim(deliveryCart);
                }
            }
        }

        /// <summary>Height of the cart's rim, within sane limits above its origin.</summary>
        static float CartRim(PhysGrabCart cart)
        {
            // The result is at least 0.6 above the cart origin. It rises to the top of solid
            // colliders on the cart's own rigidbody, or of any solid collider when the cart has no
            // PhysGrabObject. It is capped at 1.6 above the origin: with the origin at y=0 and a
            // collider top at 2.0, 1.6 is returned.
            float top = cart.transform.position.y + 0.6f;
            var obj = cart.GetComponent<PhysGrabObject>();
            foreach (var c in cart.GetComponentsInChildren<Collider>())
            {
                if (!c || !c.enabled || c.isTrigger)
                    continue;
                if (!obj || c.attachedRigidbody == obj.rb)
                    top = Mathf.Max(top, c.bounds.max.y);
            }
            return Mathf.Min(top, cart.transform.position.y + 1.6f);
        }

        /// <summary>Lowest point of the item's own colliders.</summary>
        static float ItemBottom(Rigidbody rb)
        {
            // Starting from the center of mass means the result is never above it, even if no
            // collider qualifies.
            float bottom = rb.worldCenterOfMass.y;
            foreach (var c in rb.GetComponentsInChildren<Collider>())
            {
                if (c && c.enabled && !c.isTrigger && c.attachedRigidbody == rb)
                    bottom = Mathf.Min(bottom, c.bounds.min.y);
            }
            return bottom;
        }

        /// <summary>
        /// Runs each physics step while setting down: it steers horizontally toward setDownPoint,
        /// descends once close, and ends the carry when the item rests.
        /// </summary>
        void LowerValuable(Rigidbody rb)
        {
            // Landed means something solid lies within 0.09 units below the item's colliders.
            bool landed = rb.SweepTest(Vector3.down, out RaycastHit _, 0.09f,
                                       QueryTriggerInteraction.Ignore);
            Vector3 offset = Vector3.ProjectOnPlane(setDownPoint - rb.worldCenterOfMass, Vector3.up);
            // After 2 seconds (5 when aiming at a cart) the horizontal steering is dropped and the
            // item only descends.
            if (Time.time - setDownAt > (intoCart ? 5f : 2f))
                offset = Vector3.zero;
            // The horizontal speed is twice the offset, capped at 0.65: an offset of 0.2 gives
            // 0.4, and an offset of 1 gives 0.65. Descent at 0.4 starts only within 0.25 units
            // horizontally.
            Vector3 velocity = Vector3.ClampMagnitude(offset * 2f, 0.65f);
            velocity.y = offset.magnitude > 0.25f ? 0f : -0.4f;
            // Over a cart the item first climbs at 1.2 with slow 0.15 sideways motion until its
            // bottom clears the rim by 0.12. It then slides across while drifting slightly upward.
            if (intoCart && offset.magnitude > 0.3f)
            {
                // rise above the rim before sliding over the cart
                if (ItemBottom(rb) < cartRim + 0.12f)
                {
                    velocity = Vector3.ClampMagnitude(offset, 0.15f);
                    velocity.y = 1.2f;
                }
                else
                {
                    velocity.y = 0.1f;
                }
            }
            // A velocity controller with gain 12 that cancels gravity, capped at 30 as an
            // acceleration, so mass does not matter. The torque damps spin.
            Vector3 force = (velocity - rb.linearVelocity) * 12f;
            if (rb.useGravity) force -= Physics.gravity;
            rb.AddForce(Vector3.ClampMagnitude(force, 30f), ForceMode.Acceleration);
            rb.AddTorque(-rb.angularVelocity * 4f, ForceMode.Acceleration);
            // The carry ends when the item has landed near the target and is slow, when it sleeps,
            // or when it is nearly still after 5 seconds.
            bool resting = landed && offset.magnitude < 0.25f && rb.linearVelocity.magnitude < 0.7f;
            if (!resting && !rb.IsSleeping()
                && !(Time.time - setDownAt > 5f && rb.linearVelocity.magnitude < 0.15f))
                return;
            lastPlaced = carried;
            CountHauled(carried);
            Plugin.Log("Living Double set down a valuable");
            StopCarry();
        }

        /// <summary>
        /// Turns collisions on or off between every collider of the enemy body (inactive ones
        /// included) and every collider of the item; it does nothing if either is missing.
        /// </summary>
        void IgnoreItem(PhysGrabObject item, bool ignore)
        {
            EnemyRigidbody body = GameAccess.Body(enemy);
            if (!item || !body)
                return;
            var own = body.GetComponentsInChildren<Collider>(true);
            var theirs = item.GetComponentsInChildren<Collider>(true);
            foreach (var a in own)
            {
                foreach (var b in theirs)
                {
                    if (a && b)
                        Physics.IgnoreCollision(a, b, ignore);
                }
            }
        }

        /// <summary>
        /// Collisions with the released item return one second later rather than in the same step.
        /// </summary>
        IEnumerator RestoreCollisions(PhysGrabObject item)
        {
            yield return new WaitForSeconds(1f);
            IgnoreItem(item, false);
        }

        /// <summary>
        /// Shared teardown for every carry end.
        /// </summary>
        void StopCarry()
        {
            // Only the host restores collisions.
            if (carried && Host)
                StartCoroutine(RestoreCollisions(carried));
            // Wheels are reset only if no player is holding the carried object.
            if (rolledCart && carried && carried.playerGrabbing.Count == 0)
                CartWheels(rolledCart, false);
            // loot that waited for the cart to be brought over gets fetched next
            ValuableObject next = rolledCart ? loadAfterCart : null;
            loadAfterCart = null;
            // Decided before teardown: the waiting loot is fetched only while masked and within 8
            // units.
            bool loadNext = next && routine != null && !routine.Unmasked
                && Vector3.Distance(next.transform.position, BodyPosition) < 8f;
            rolledCart = null;
            carried = null;
            settingDown = false;
            if (routine != null)
                routine.EndCarry();
            if (Online)
                view.RPC("LDCarryRPC", RpcTarget.Others, -1, Vector3.zero);
            if (loadNext)
                routine.FetchLoot(next, 0f);
        }

        /// <summary>
        /// Door, help and grabbed-player physics run on every client each step; PushDoor checks
        /// Host itself. Carry forces run only on the host.
        /// </summary>
        void FixedUpdate()
        {
            PushDoor();
            HelpPhysics();
            if (Host)
                CloseDoorPhysics();
            GrabbedPlayerPhysics();
            if (!carried || !Host)
                return;
            // A stun drops cart and head carries at once; an item carry is set down instead
            // further on.
            if (enemy.IsStunned() && plan != CarryPlan.Item)
            {
                StopCarry();
                return;
            }
            var rb = carried.rb;
            // Kinematic items get no forces.
            if (!rb || rb.isKinematic)
                return;
            // Stolen valuables are fragile; the vanilla enemy cradles them.
            // Baby steps right after the pickup (vanilla's startFragility
            // approach), normal delicacy once it has settled in.
            if (plan != CarryPlan.Cart)
            {
                // carryStartItem and carryStartAt mark when the current item was picked up. The
                // fragility override is 0.05 for the first second and 0.3 after, and any exception
                // from it is swallowed.
                if (carried != carryStartItem)
                {
                    carryStartItem = carried;
                    carryStartAt = Time.time;
                }
                try
                {
                    carried.OverrideFragility(Time.time - carryStartAt < 1f ? 0.05f : 0.3f);
                }
                catch { }
            }
            if (plan == CarryPlan.Item && enemy.IsStunned() && !settingDown)
            {
                settingDown = true;
                setDownAt = Time.time;
                setDownPoint = rb.worldCenterOfMass;
            }
            if (settingDown)
            {
                LowerValuable(rb);
                return;
            }
            if (plan == CarryPlan.Cart)
            {
                CartPhysics(rb);
                return;
            }
            // In front at chest level; heavier items are held lower.
            float heft = Mathf.InverseLerp(1f, 12f, rb.mass);
            Vector3 desired = BodyPosition + enemy.transform.forward * 1.25f
                                        + Vector3.up * (0.25f - 0.2f * heft);
            // Within 4 units of the delivery cart, the target is raised so the item's bottom
            // clears the rim by 0.35.
            if (deliveryCart && Vector3.Distance(BodyPosition, deliveryCart.transform.position) < 4f)
            {
                // above the rim so the carry ends with the item dropping in
                // instead of hitting the outside
                float rim = CartRim(deliveryCart);
                float lift = rim + 0.35f + (rb.worldCenterOfMass.y - ItemBottom(rb));
                desired.y = Mathf.Max(desired.y, lift);
            }
            // gripLocal is the item-space grip point from LocalGrip or from LDCarryRPC.
            Vector3 gripWorld = rb.transform.TransformPoint(gripLocal);
            // A spring on the grip point's position error (gain 34) with damping on its velocity
            // (10), plus gravity compensation.
            Vector3 force = (desired - gripWorld) * 34f - rb.GetPointVelocity(gripWorld) * 10f;
            if (rb.useGravity) force -= Physics.gravity;
            // the cap ramps up over the first moments: a grip too strong for
            // the item yanks it out of the hands; too weak, and a wall slapped
            // mid-carry drops it
            float ramp = Mathf.InverseLerp(0f, 0.8f, Time.time - carryStartAt);
            float cap = Mathf.Lerp(14f, 32f, ramp)
                + (rb.useGravity ? -Physics.gravity.y : 0f);
            // Scaling by mass makes the cap an acceleration limit. Applying the force at the grip
            // point also turns the item so it hangs from there.
            rb.AddForceAtPosition(Vector3.ClampMagnitude(force, cap) * rb.mass, gripWorld,
                                  ForceMode.Force);
            rb.AddTorque(-rb.angularVelocity * 1.8f, ForceMode.Acceleration);
        }

        /// <summary>Where the item is closest to the carrying hand — the grab
        /// point, so the item holds by that side and out of the way.</summary>
        Vector3 LocalGrip(PhysGrabObject item)
        {
            // Without a hand transform the body position is used.
            Vector3 hand = shell != null && shell.Hand ? shell.Hand.position : BodyPosition;
            Vector3 point = item.rb.worldCenterOfMass;
            float best = float.PositiveInfinity;
            foreach (var c in item.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != item.rb)
                    continue;
                Vector3 dir = c.bounds.center - hand;
                // Casts from the hand toward each of the item's own solid colliders and keeps the
                // nearest hit. If none hits, the center of mass is used.
                if (c.Raycast(new Ray(hand, dir.normalized), out RaycastHit h,
                              dir.magnitude + c.bounds.size.magnitude) && h.distance < best)
                {
                    best = h.distance;
                    point = h.point;
                }
            }
            // held where it was grabbed
            return item.rb.transform.InverseTransformPoint(point);
        }

        [PunRPC]
        void LDCarryRPC(int viewId, Vector3 anchor, PhotonMessageInfo info)
        {
            // Carry state is accepted only from the master client.
            if (info.Sender == null || !info.Sender.IsMasterClient)
                return;
            gripLocal = anchor;
            // A negative id means nothing is carried.
            var itemView = viewId < 0 ? null : PhotonView.Find(viewId);
            carried = itemView ? itemView.GetComponent<PhysGrabObject>() : null;
        }

        void DrawBeam()
        {
            var target = BeamTarget;
            if (!target || !target.rb)
            {
                if (beamLine) beamLine.enabled = false;
                return;
            }
            var model = FindModel();
            // The line is created once and restyled whenever the copied player changes.
            if (!beamLine || beamModel != model)
            {
                if (!beamLine)
                {
                    var go = new GameObject("Mimic grab beam");
                    go.transform.SetParent(visuals ? visuals : transform, false);
                    beamLine = go.AddComponent<LineRenderer>();
                    beamLine.positionCount = 12;
                    beamLine.useWorldSpace = true;
                    beamLine.textureMode = LineTextureMode.Tile;
                }
                beamModel = model;
                // the copied player's own grab beam, so it looks exactly like theirs
                var beam = model && model.physGrabber && model.physGrabber.physGrabBeamComponent
                    ? model.physGrabber.physGrabBeamComponent.lineRenderer : null;
                if (beam)
                {
                    // The previous copied material is destroyed before being replaced. The copy
                    // lets the texture offset scroll without touching the player's own material.
                    if (beamLine.sharedMaterial) Object.Destroy(beamLine.sharedMaterial);
                    beamLine.sharedMaterial = beam.sharedMaterial
                        ? new Material(beam.sharedMaterial) : null;
                    beamLine.widthCurve = beam.widthCurve;
                    beamLine.widthMultiplier = beam.widthMultiplier;
                    beamLine.colorGradient = beam.colorGradient;
                    beamLine.textureMode = beam.textureMode;
                }
                else
                {
                    beamLine.widthMultiplier = 0.05f;
                }
            }
            beamLine.enabled = true;
            Vector3 a = shell && shell.Hand ? shell.Hand.position
                : BodyPosition + enemy.transform.forward * 0.35f + Vector3.up * 0.3f;
            // The beam ends at the grip point on the carried item, otherwise at the target's
            // center of mass.
            Vector3 b = target == carried
                ? target.rb.transform.TransformPoint(gripLocal) : target.rb.worldCenterOfMass;
            // The sag is 8% of the span, at most 0.25: a 2-unit beam sags 0.16. The sine keeps
            // both ends fixed and puts the lowest point in the middle.
            Vector3 sag = Vector3.down * Mathf.Min(0.25f, Vector3.Distance(a, b) * 0.08f);
            for (int i = 0; i < beamLine.positionCount; i++)
            {
                float t = (float)i / (beamLine.positionCount - 1);
                beamLine.SetPosition(i, Vector3.Lerp(a, b, t) + sag * Mathf.Sin(t * Mathf.PI));
            }
            if (beamLine.sharedMaterial && beamLine.sharedMaterial.HasProperty("_MainTex"))
            {
                // The texture scrolls at 2 units per second, only on materials with a main
                // texture.
                beamScroll -= Time.deltaTime * 2f;
                beamLine.sharedMaterial.mainTextureOffset = new Vector2(beamScroll, 0f);
            }
        }

        void TumbleRoll()
        {
            // The request is consumed even when a carry or missing stun state stops the tumble.
            if (!routine.WantsTumble)
                return;
            routine.WantsTumble = false;
            if (carried)
                return;
            if (!stunState)
                stunState = GetComponent<EnemyStateStunned>();
            var rb = GameAccess.Rb(GameAccess.Body(enemy));
            if (!stunState || !rb || rb.isKinematic)
                return;
            // the vanilla fall: stumble, tumble, get up
            selfTumbleUntil = Time.time + 2.5f;
            stunState.Set(1.2f);
            rb.AddForce((enemy.transform.forward * 4f + Vector3.up * 1.5f) * rb.mass,
                        ForceMode.Impulse);
        }

        /// <summary>A chest-high obstacle just ahead: furniture, a prop, a jutting corner.</summary>
        bool LowObstacleAhead(Vector3 direction)
        {
            // True when something solid is hit within 0.9 units at 0.3 height while the path is
            // clear for 1 unit at height 1. The low hit must not be the enemy's own body, a door,
            // a player or a walkable slope.
            var rb = GameAccess.Rb(GameAccess.Body(enemy));
            Vector3 pos = enemy.transform.position;
            if (!Physics.Raycast(pos + Vector3.up * 0.3f, direction, out RaycastHit low, 0.9f,
                                 ~0, QueryTriggerInteraction.Ignore))
                return false;
            if (low.rigidbody && low.rigidbody == rb)
                return false;
            if (low.collider.GetComponentInParent<PhysGrabHinge>()
                || low.collider.GetComponentInParent<PlayerAvatar>())
                return false;
            // a slope the agent can walk up is not an obstacle
            if (low.normal.y > 0.6f)
                return false;
            return !Physics.Raycast(pos + Vector3.up * 1f, direction, 1f, ~0,
                                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>Holds open every frame what the impostor's hand is still pushing.</summary>
        void PushDoor()
        {
            // Keeps pushing at the stored offset from the door's position with 14 × mass until
            // doorBeamUntil.
            if (!Host || !doorBeam || !doorBeam.rb || doorBeam.rb.isKinematic
                || Time.time >= doorBeamUntil)
                return;
            if (doorBeam.playerGrabbing.Count > 0)
            {
                doorBeamUntil = 0f;     // a player grabbed it too: they win
                return;
            }
            doorBeam.rb.AddForceAtPosition(doorPush * doorBeam.rb.mass * 14f,
                                           doorBeam.rb.position + doorPoint,
                                           ForceMode.Force);
        }

        void Moves()
        {
            var nav = GameAccess.Agent(GameAccess.Nav(enemy));
            // sqrMagnitude above 0.2 means a desired speed above about 0.45.
            bool moving = nav && nav.enabled && nav.desiredVelocity.sqrMagnitude > 0.2f;
            // A steering target more than 0.5 above the feet and within 2 units triggers a jump,
            // at most once every 4 seconds.
            if (moving && nav.isOnNavMesh && Time.time >= nextStepJump
                && nav.steeringTarget.y - enemy.transform.position.y > 0.5f
                && Vector3.Distance(nav.steeringTarget, enemy.transform.position) < 2f)
            {
                // a low step right ahead (bed, console, crate, thresholds):
                // step onto it instead of bumping and freezing in place
                nextStepJump = Time.time + 4f;
                routine.WantsJump = true;
            }
            // a jutting prop in the way: hop up and over
            if (moving && Time.time >= nextHurdle
                && LowObstacleAhead(nav.desiredVelocity.normalized))
            {
                nextHurdle = Time.time + 2f;
                routine.WantsJump = true;
            }
            if (routine.WantsJump)
            {
                // Cleared before Jump, so a request Jump refuses is dropped rather than retried.
                routine.WantsJump = false;
                Jump();
            }
            // A pending leap runs once and is then cleared.
            if (routine.LeapAt.HasValue)
            {
                Leap(routine.LeapAt.Value);
                routine.LeapAt = null;
            }
            if (moving)
                OpenDoorAhead(nav.desiredVelocity.normalized);
        }

        void Jump()
        {
            // No jumping while carrying; the 1.4-second cooldown is shared with Leap.
            if (Time.time < nextJump || carried)
                return;
            var body = GameAccess.Body(enemy);
            var rb = GameAccess.Rb(body);
            if (!body || !rb || rb.isKinematic)
                return;
            nextJump = Time.time + 1.4f;
            body.DisableFollowPosition(0.55f, 10f);
            body.JumpImpulse();     // the animator's jump trigger
            rb.AddForce((Vector3.up * 4.8f + enemy.transform.forward * 1f) * rb.mass,
                        ForceMode.Impulse);
            if (Plugin.Verbose.Value) Plugin.Log("Living Double jumped");
        }

        /// <summary>
        /// A missing field reads as false; otherwise the field's value is cast to bool.
        /// </summary>
        static bool Flag(FieldInfo f, object o) => f != null && (bool)f.GetValue(o);

        /// <summary>Pulls a door the impostor just crossed shut, if it was left open.</summary>
        void CloseDoorNear(Vector3 around, float radius)
        {
            // Only one door closes at a time, and nothing closes if HingeRest was not found.
            if (!Host || closingDoor || HingeRest == null)
                return;
            PhysGrabHinge best = null;
            // bestDist starts at radius and d must be at most 7, so the nearest hinge within
            // min(radius, 7) of the body wins, measured from BodyPosition, not `around`.
            float bestDist = radius;
            foreach (var c in Physics.OverlapSphere(around, radius, ~0,
                                                    QueryTriggerInteraction.Ignore))
            {
                var hinge = c.GetComponentInParent<PhysGrabHinge>();
                if (!hinge || Flag(HingeClosed, hinge) || Flag(HingeBroken, hinge)
                    || Flag(HingeDead, hinge))
                    continue;
                var obj = hinge.GetComponent<PhysGrabObject>();
                if (!obj || !obj.rb || obj.rb.isKinematic || obj.playerGrabbing.Count > 0)
                    continue;   // a player grabbed it: vanilla handles their door
                float d = Vector3.Distance(hinge.transform.position, BodyPosition);
                if (d <= 7f && d < bestDist)
                {
                    bestDist = d;
                    best = hinge;
                }
            }
            if (!best)
                return;
            // CloseDoorPhysics works on closingDoor for up to 1.4 seconds.
            closingDoor = best;
            closeUntil = Time.time + 1.4f;
            // the door stays in the hand's beam while it closes
            doorBeam = best.GetComponent<PhysGrabObject>();
            doorBeamUntil = closeUntil;
            // The hand only holds it: no push from a door opened earlier.
            doorPush = Vector3.zero;
            var doorView = doorBeam.GetComponent<PhotonView>();
            if (Online && doorView)
                view.RPC("LDDoorRPC", RpcTarget.Others, doorView.ViewID);
            Plugin.Log("Living Double pulls a door shut");
        }

        /// <summary>Turns the door being closed toward its rest rotation until
        /// the hinge reports it closed. Runs on the host.</summary>
        void CloseDoorPhysics()
        {
            if (!closingDoor)
                return;
            var obj = doorBeam;
            if (Time.time >= closeUntil || Flag(HingeClosed, closingDoor) || !obj || !obj.rb
                || obj.playerGrabbing.Count > 0)
            {
                closingDoor = null;
                return;
            }
            // ToAngleAxis gives 0 to 360 degrees, so the angle is folded into -180 to 180 to turn
            // the short way.
            var rest = (Quaternion)HingeRest.GetValue(closingDoor);
            Quaternion delta = rest * Quaternion.Inverse(obj.rb.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f)
                angle -= 360f;
            if (Mathf.Abs(angle) < 2f)
            {
                closingDoor = null;
                return;
            }
            // The turn speed is 5 × the remaining angle in radians, clamped to 7 rad/s: 30° gives
            // about 2.6 rad/s. The loop stops under 2°.
            obj.rb.angularVelocity = axis * Mathf.Clamp(angle * Mathf.Deg2Rad * 5f, -7f, 7f);
        }

        void Leap(Vector3 target)
        {
            var body = GameAccess.Body(enemy);
            var rb = GameAccess.Rb(body);
            if (!body || !rb || rb.isKinematic)
                return;
            // Only the horizontal direction counts; targets within 0.1 units horizontally are
            // ignored.
            Vector3 d = target - BodyPosition;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f)
                return;
            nextJump = Time.time + 1.2f;    // no walking jumps right after a leap
            body.DisableFollowPosition(0.7f, 10f);
            body.JumpImpulse();     // the animator's jump trigger
            // Forward speed is 2.2 × distance clamped to 5–9: 1 unit gives 5, 3 gives 6.6, 5 gives
            // 9, plus 3.2 upward, all as velocity change.
            rb.AddForce((d.normalized * Mathf.Clamp(d.magnitude * 2.2f, 5f, 9f)
                         + Vector3.up * 3.2f) * rb.mass, ForceMode.Impulse);
            Plugin.Log("Living Double leapt at its victim");
        }

        void OpenDoorAhead(Vector3 direction)
        {
            // The 1.2-second throttle is set only when a door is actually pushed.
            if (Time.time < nextDoor)
                return;
            Vector3 point = BodyPosition + direction * 0.9f;
            // Checks a 0.7 sphere 0.9 units ahead; the first usable hinge found is pushed and the
            // loop stops.
            foreach (var c in Physics.OverlapSphere(point, 0.7f, ~0,
                                                    QueryTriggerInteraction.Ignore))
            {
                var hinge = c.GetComponentInParent<PhysGrabHinge>();
                if (hinge == null)
                    continue;
                var obj = hinge.GetComponent<PhysGrabObject>()
                          ?? hinge.GetComponentInParent<PhysGrabObject>();
                if (!obj || !obj.rb || obj.rb.isKinematic || obj.playerGrabbing.Count > 0)
                    continue;
                nextDoor = Time.time + 1.2f;
                // Pushes at the door point nearest a spot 0.3 above the body. The offset from the
                // door's rigidbody is kept so PushDoor pushes at the same spot.
                Vector3 pushPoint = c.ClosestPoint(BodyPosition + Vector3.up * 0.3f);
                obj.rb.AddForceAtPosition(direction * obj.rb.mass * 2.5f, pushPoint,
                                          ForceMode.Impulse);
                doorPush = direction;
                doorPoint = pushPoint - obj.rb.position;
                if (Plugin.Verbose.Value)
                    Plugin.Log("Living Double pushed a door open");
                // the host keeps pushing; the other clients are told which door
                doorBeam = obj;
                doorBeamUntil = Time.time + 0.7f;
                var doorView = obj.GetComponent<PhotonView>();
                if (Online && doorView)
                    view.RPC("LDDoorRPC", RpcTarget.Others, doorView.ViewID);
                break;
            }
        }
    }
}
