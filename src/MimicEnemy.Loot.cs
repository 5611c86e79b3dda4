/*
 * Gives the mimic its voice and its hands. Recorded lines play on the mouth source through a fresh
 * AudioClip, and text is spoken by a TTS voice that EnsureTts builds from the companion's prefab.
 * Timed Look* scans choose loot, carts or heads and hand the routine a Fetch. Once he is close,
 * TryCarry, TryPushCart and TryCarryHead fill the shared carry state (plan, carried, gripLocal,
 * settingDown), start routine.BeginCarry and send LDCarryRPC so the other clients mirror the grab.
 * Each of those three grab paths first needs ClearReach to confirm a line of sight.
 */
using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace LivingDouble;

public sealed partial class MimicEnemy : MonoBehaviour {
    // Plays a recorded line through his mouth, or queues it while he is still talking.
    private void Play(byte[] clip) {
        // A line that arrives while voice is off, while he is inactive or while he is stunned is
        // dropped, not queued.
        if (Plugin.VoiceOn.Value && Active && !enemy.IsStunned()) {
            if (mouth.isPlaying) {
                // Only one line waits: a newer clip overwrites any earlier queued one.
                queuedClip = clip;
                return;
            }
            MatchVoice(FindModel());
            var sound = VoiceMemory.Decode(clip);
            RememberLine(sound);
            mouth.pitch = 1f;
            // Every line builds a new AudioClip, so the previous one must be stopped and destroyed
            // here or clips would pile up.
            if (mouth.clip) {
                mouth.Stop();
                Destroy(mouth.clip);
            }

            // lastVoice can still point to a clip that is no longer on the mouth; it is destroyed
            // unless it is the one just handled.
            if (lastVoice && lastVoice != mouth.clip) {
                Destroy(lastVoice);
            }

            // Mono and not streamed; the sample count is the decoded length at VoiceMemory.Rate.
            mouth.clip = AudioClip.Create("Borrowed voice", sound.Length, 1, VoiceMemory.Rate, false);
            mouth.clip.SetData(sound, 0);
            lastVoice = mouth.clip;
            Muffle(mouth);
            UpdateTalkSources();
            mouth.Play();
            // Talking time is the clip duration plus one second of slack. For example, 48000
            // samples at a rate of 16000 keeps mouthUntil three seconds past the clip's start,
            // four with the slack.
            mouthUntil = Time.time + sound.Length / (float)VoiceMemory.Rate + 1f;
            // The emote gets the bare duration, without the slack added to mouthUntil.
            EmoteFor(requestedContext, sound.Length / (float)VoiceMemory.Rate);
            MarkHeard();
        }
    }

    // Builds the speaking voice: the companion's own prefab, so his words sound like his.
    private void EnsureTts(PlayerAvatar model) {
        // The voice is rebuilt only when none exists or the model has changed; otherwise the
        // existing one is kept.
        if (tts && ttsModel == model) {
            return;
        }
        if (tts) {
            // Unregisters the old voice before destroying it, so word callbacks stop mapping it to
            // this mimic.
            MimicWordCapture.Owners.Remove(tts);
            Destroy(tts.gameObject);
        }

        tts = null;
        ttsModel = model;
        // A null model, or a missing voice-chat value, leaves chat null and leads to the fallback
        // voice below.
        var chat = model ? VoiceChat.GetValue(model) as PlayerVoiceChat : null;
        var parent = visuals ? visuals : transform;
        if (chat && chat.TTSprefab) {
            // Clones the companion's own TTS prefab under the visuals (or this transform), 1.2
            // units up, so it sounds from about head height.
            var made = Instantiate(chat.TTSprefab, parent);
            made.name = "Mimic TTS";
            made.transform.localPosition = Vector3.up * 1.2f;
            tts = made.GetComponent<TTSVoice>();
            var hisVoice = made.GetComponent<AudioSource>();
            var hisOutput = chat.ttsAudioSource;
            if (hisVoice) {
                // Copies the mixer group and 3D falloff from the companion's TTS source, so
                // distance and volume behave like the real player's voice.
                if (chat.mixerTTSSound) {
                    hisVoice.outputAudioMixerGroup = chat.mixerTTSSound;
                }

                if (hisOutput) {
                    hisVoice.pitch = hisOutput.pitch;
                    hisVoice.spatialBlend = hisOutput.spatialBlend;
                    hisVoice.rolloffMode = hisOutput.rolloffMode;
                    hisVoice.minDistance = hisOutput.minDistance;
                    hisVoice.maxDistance = hisOutput.maxDistance;
                    if (hisOutput.rolloffMode == AudioRolloffMode.Custom) {
                        hisVoice.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                                hisOutput.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                    }
                } else {
                    // With no source to copy from, the voice is fully 3D and fades out by 24
                    // units.
                    hisVoice.spatialBlend = 1f;
                    hisVoice.maxDistance = 24f;
                }
            }
        }

        // Fallback for a missing prefab or a prefab with no TTSVoice. The object is built
        // inactive, so the components' Awake only runs at SetActive(true), after the voice array
        // has been filled.
        if (!tts) {
            var parked = new GameObject("Mimic speech");
            parked.SetActive(false);
            parked.transform.SetParent(parent, false);
            parked.transform.localPosition = Vector3.up * 1.2f;
            var parkedVoice = parked.AddComponent<AudioSource>();
            parkedVoice.spatialBlend = 1f;
            parkedVoice.dopplerLevel = 0f;
            parkedVoice.rolloffMode = AudioRolloffMode.Linear;
            parkedVoice.minDistance = 2f;
            parkedVoice.maxDistance = 24f;
            parkedVoice.playOnAwake = false;
            tts = parked.AddComponent<TTSVoice>();
            // Two synth channels, each on its own child object.
            tts.voices = new Strobotnik.Klattersynth.Speech[2];
            for (var slot = 0; slot < tts.voices.Length; slot++) {
                var made = new GameObject("Speech channel");
                made.transform.SetParent(parked.transform, false);
                tts.voices[slot] = made.AddComponent<Strobotnik.Klattersynth.Speech>();
            }

            parked.SetActive(true);
        }
    }

    // Speaks text on the companion's own text-to-speech voice.
    private void SpeakText(string text, string locale) {
        // Uses the same gate as Play: no speech while voice is off, while he is inactive or while
        // he is stunned.
        if (Plugin.VoiceOn.Value && Active && !enemy.IsStunned()) {
            EnsureTts(FindModel());
            if (tts) {
                MatchVoice(FindModel());
                // Registers this mimic as the owner of the voice, so OnSpokenWord calls from it
                // reach this mimic.
                MimicWordCapture.Owners[tts] = this;
                Muffle(tts.GetComponent<AudioSource>());
                UpdateTalkSources();
                // Estimates speaking time as one second plus 0.08 s per character. A 50-character
                // line gives 5 seconds.
                speechUntil = Time.time + 1f + text.Length * 0.08f;
                MarkHeard();
                // A null or empty locale falls back to "ru".
                tts.TTSSpeakNow(text, false, string.IsNullOrEmpty(locale) ? "ru" : locale);
            }
        }
    }

    // From the game's own voice component, at the very word it was picked for.
    internal void OnSpokenWord(TTSVoice voice, string word) {
        // Hint 2 turns off word bubbles.
        if (Hint != 2 && !string.IsNullOrEmpty(word) && Active) {
            // The anchor is created once, on first use, 1.75 units up on the visuals.
            if (!bubbleAnchor) {
                bubbleAnchor = new GameObject("Mimic bubble anchor").transform;
                bubbleAnchor.SetParent(visuals ? visuals : transform, false);
                bubbleAnchor.localPosition = Vector3.up * 1.75f;
            }

            // The previous bubble is ended, so only the current word shows.
            if (bubble) {
                bubble.End();
            }

            bubble = MimicBubble.Create(voice, bubbleAnchor, word);
        }
    }

    /// <summary>
    /// Treats the index as flattened: row index / ChatSlots, slot index % ChatSlots. With ChatSlots
    /// 4, index 9 picks row 2, slot 1.
    /// </summary>
    private void SpeakLure(int index) {
        if (ValidLure(index)) {
            SpeakText(ChatLines[index / ChatSlots][index % ChatSlots], "ru");
        }
    }

    // Items with the game's own weight check, so physics accepts the lift; furniture
    // never, since it is heavier than the check allows and mods over-report mass.
    private void TryCarry(ValuableObject valuable) {
        // The mass cap is 30 when a movable cart is within 5 m of the item and 12 otherwise.
        var item = valuable ? valuable.GetComponent<PhysGrabObject>() : null;
        var nearCart = item ? CartNear(item.transform.position, 5f) : null;
        var cap = nearCart ? 30f : 12f;
        // Checks run in order and the first one that fails names the reason; the in-cart and wall
        // checks follow.
        var reason = !item || !item.rb ? "no body"
                         : item.rb.isKinematic ? "fixed"
                         : item.playerGrabbing.Count > 0 ? "someone holds it"
                         : item.rb.mass > cap ? "too heavy (" + item.rb.mass.ToString("0") + ")"
                         : null;
        var impactDetector = valuable ? valuable.GetComponent<PhysGrabObjectImpactDetector>() : null;
        if (reason is null && impactDetector && impactDetector.inCart) {
            reason = "already in the cart";
        }
        // Reaching here with no reason means item and its rigidbody both exist.
        if (reason is null && !ClearReach(item.rb)) {
            reason = "a wall in the way";
        }
        if (reason is not null) {
            if (Plugin.Verbose.Value) {
                Plugin.Log("Living Double left the loot: " + reason);
            }

            // If the only problem is weight (more than 12 with no cart within 5 m), he fetches a
            // cart instead. For example, mass 20 away from carts is "too heavy (20)" and leads to
            // BringCartTo. The same item beside a cart passes the cap of 30. A wall in the way
            // never triggers the fetch.
            if (reason != "a wall in the way" && item && item.rb && !item.rb.isKinematic && item.playerGrabbing.Count == 0
                && item.rb.mass > 12f && !nearCart) {
                BringCartTo(valuable);
            }

            return;
        }

        // A heavy item can only get here when nearCart is set, since without a cart the cap of 12
        // already rejected it.
        var heavy = item.rb.mass > 12f;
        if (heavy) {
            // Skips the item he last set down, and any carry while the routine has a threat.
            if (item == lastPlaced || routine.Threat is not null) {
                return;
            }

            plan = CarryPlan.Deliver;
            carryDestination = nearCart.transform.position;
            // Stop a step short of the cart, on his own side of it.
            var toward = Vector3.ProjectOnPlane(BodyPosition - carryDestination, Vector3.up);
            // The stop point is 0.9 m from the cart toward his own side; when he stands right over
            // it, the point is behind him instead.
            var spot = carryDestination + (toward.sqrMagnitude > 0.01f ? toward.normalized : -enemy.transform.forward) * 0.9f;
            routine.BeginCarry(spot, 12f, PlayerSpeeds.Walk * 0.45f);
            // If the routine reports the carry done at once, it is closed and nothing is picked
            // up.
            if (routine.CarryDone) {
                routine.EndCarry();
                return;
            }

            // Carry state is set only after BeginCarry succeeded; the RPC sends the item's view id
            // and grip so others attach it the same way.
            deliveryCart = nearCart;
            carried = item;
            lootTry = null;
            gripLocal = LocalGrip(item);
            IgnoreItem(item, true);
            settingDown = false;
            var viewItem = item.GetComponent<PhotonView>();
            if (Online && viewItem) {
                view.RPC("LDCarryRPC", RpcTarget.Others, viewItem.ViewID, gripLocal);
            }

            Plugin.Log("Living Double heaves something heavy into the cart (" + item.rb.mass.ToString("0") + ")");
            return;
        }

        if (item == lastPlaced || routine.Threat is not null) {
            return;
        }

        // The crew's cart if there is one, else the nearest cart within reach.
        var cart = teamCart;
        // A range of 0 means no other cart can beat teamCart; without one, the nearest cart within
        // 60 m wins.
        var range = teamCart ? 0f : 60f;
        foreach (var other in FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) {
            var dist = Vector3.Distance(other.transform.position, BodyPosition);
            if (dist < range) {
                range = dist;
                cart = other;
            }
        }

        var near = NearestOther();
        if (!near) {
            near = PlayerAvatar.instance;
        }

        var drop = DropPoint();
        // Picks the destination in order: a cart more than 3.5 m away, else the drop point more
        // than 4 m away, else the nearest player more than 4 m away. Anything closer counts as
        // already reached.
        if (cart && Vector3.Distance(BodyPosition, cart.transform.position) > 3.5f) {
            carryDestination = cart.transform.position;
        } else if (drop.HasValue && Vector3.Distance(BodyPosition, drop.Value) > 4f) {
            cart = null;
            carryDestination = drop.Value;
        } else if (near && Vector3.Distance(BodyPosition, near.transform.position) > 4f) {
            cart = null;
            carryDestination = near.transform.position;
        } else {
            // Already at the crew with nowhere to set it down either.
            if (Plugin.Verbose.Value) {
                Plugin.Log("Living Double left the loot: nowhere to take it");
            }

            return;
        }

        // He stops 1.6 m short of a cart, or 2 m short of a drop point or player, on his side of
        // it.
        var stop = cart ? 1.6f : 2f;
        plan = CarryPlan.Deliver;
        // Hold off a step to the side rather than walking into the crew.
        var stopPoint = carryDestination;
        var away = Vector3.ProjectOnPlane(BodyPosition - carryDestination, Vector3.up);
        if (stop > 0f && away.sqrMagnitude > 0.01f) {
            stopPoint += away.normalized * stop;
        }

        var valueFactor = ValueOf(valuable) > 4000f ? 0.85f : 1f;
        // Speed falls from 0.85 to 0.55 of walking pace as mass rises from 1 to 12, with a further
        // 0.85 for value over 4000. Mass 6.5 gives 0.70; with value 5000 it gives 0.595.
        routine.BeginCarry(stopPoint, 30f, PlayerSpeeds.Walk * valueFactor * Mathf.Lerp(0.85f, 0.55f, Mathf.InverseLerp(1f, 12f, item.rb.mass)));
        if (routine.CarryDone) {
            routine.EndCarry();
            return;
        }

        deliveryCart = cart;
        carried = item;
        lootTry = null;
        gripLocal = LocalGrip(item);
        IgnoreItem(item, true);
        settingDown = false;
        var viewLoot = item.GetComponent<PhotonView>();
        if (Online && viewLoot) {
            view.RPC("LDCarryRPC", RpcTarget.Others, viewLoot.ViewID, gripLocal);
        }

        Plugin.Log("Living Double picked up loot (mass " + item.rb.mass.ToString("0.0") + "), taking it "
                   + (cart ? "to the cart" : drop.HasValue && carryDestination == drop.Value ? "to the extraction" : "to a player")
                   + " " + Vector3.Distance(BodyPosition, carryDestination).ToString("0") + " m away");
    }

    // Enemies phase through walls and physics pulls things through them, so nothing is
    // ever grabbed out of line of sight.
    private bool ClearReach(Rigidbody target) {
        // A missing target counts as out of reach.
        if (!target) {
            return false;
        }

        var eyes = BodyPosition + Vector3.up * 0.5f;
        var aim = target.worldCenterOfMass;
        var to = aim - eyes;
        var distance = to.magnitude;
        // Anything closer than 0.6 m counts as reachable without a ray, which also keeps the
        // division below away from zero.
        if (distance < 0.6f) {
            return true;
        }

        var body = GameAccess.Body(enemy);
        // Ray from a point 0.5 up from his body to the target's centre of mass, ignoring triggers.
        foreach (var hit in Physics.RaycastAll(eyes, to / distance, distance, WallMask, QueryTriggerInteraction.Ignore)) {
            // A hit blocks only when it is not the target, not part of his own body's hierarchy,
            // static or kinematic, and not on a hinge. Loose dynamic objects and hinged parts do
            // not block.
            if (hit.collider && hit.rigidbody != target && hit.collider.attachedRigidbody != target
                && (!body || !hit.collider.transform.IsChildOf(body.transform.root))
                && (!hit.collider.attachedRigidbody || hit.collider.attachedRigidbody.isKinematic)
                && !hit.collider.GetComponentInParent<PhysGrabHinge>()) {
                return false;
            }
        }

        return true;
    }

    // The valuable's dollar value, or nothing when it cannot be read.
    private static float ValueOf(ValuableObject v) {
        // A missing valuable, or a missing reflected field, gives 0.
        if (!v || DollarValue is null) {
            return 0f;
        }

        try {
            // Any failure reading or converting the value also gives 0, so scoring then goes by
            // distance alone.
            return Convert.ToSingle(DollarValue.GetValue(v));
        } catch {
            return 0f;
        }
    }

    /// <summary>
    /// Returns the nearest non-kinematic cart strictly within range; range shrinks to each closer
    /// find. Returns null when none qualifies.
    /// </summary>
    private PhysGrabCart CartNear(Vector3 at, float range) {
        PhysGrabCart best = null;
        foreach (var cart in FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) {
            var body = cart ? cart.GetComponent<PhysGrabObject>() : null;
            if (body && body.rb && !body.rb.isKinematic) {
                var dist = Vector3.Distance(cart.transform.position, at);
                if (dist < range) {
                    range = dist;
                    best = cart;
                }
            }
        }

        return best;
    }

    // Something too heavy to carry by hand goes into a cart, so he fetches the nearest one first.
    private void BringCartTo(ValuableObject v) {
        // Skipped while the cooldown runs, while a cart is already targeted, or once he is
        // unmasked.
        if (Time.time < nextHeavyCart || cartTarget || routine.Unmasked) {
            return;
        }

        // The 20 s cooldown starts before the search, so a failed search also waits.
        nextHeavyCart = Time.time + 20f;
        var cart = CartNear(BodyPosition, 30f);
        // A cart a player is holding is left alone.
        if (!cart || cart.GetComponent<PhysGrabObject>().playerGrabbing.Count > 0) {
            return;
        }

        // The item is remembered so TryPushCart can steer the cart to it.
        heavyGoal = v;
        var away = Vector3.ProjectOnPlane(BodyPosition - cart.transform.position, Vector3.up);
        if (away.sqrMagnitude < 0.01f) {
            away = -enemy.transform.forward;
        }

        // He walks to a spot 1.1 m from the cart on his own side; standing over it uses the point
        // behind him.
        cartSpot = cart.transform.position + away.normalized * 1.1f;
        cartTarget = cart;
        routine.Fetch(cartSpot, 0f);
        Plugin.Log("Living Double goes to get the cart for something too heavy to carry");
    }

    private void LookForCart() {
        // Checked at most every 4 s, and never once unmasked.
        if (Time.time >= nextCartLook && !routine.Unmasked) {
            nextCartLook = Time.time + 4f;
            var routineState = routine.State;
            if (cartTarget) {
                // Close enough (2.2 m to the spot or 2.4 m to the cart) means he grabs it. A fetch
                // the routine has already left drops the target.
                if (Vector3.Distance(cartSpot, BodyPosition) < 2.2f || Vector3.Distance(cartTarget.transform.position, BodyPosition) < 2.4f) {
                    TryPushCart(cartTarget);
                    cartTarget = null;
                } else if (!routine.Fetching) {
                    cartTarget = null;
                }
            } else if ((routineState == Activity.Wander || routineState == Activity.Look || routineState == Activity.Accompany || routineState == Activity.Trail)
                       && UnityEngine.Random.value <= (DidEnough ? 0.05f : 0.35f)) {
                foreach (var cart in FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) {
                    var body = cart ? cart.GetComponent<PhysGrabObject>() : null;
                    // Takes the first free, movable cart within 25 m in search order, which is not
                    // necessarily the nearest.
                    if (body && body.rb && !body.rb.isKinematic && body.playerGrabbing.Count <= 0
                        && Vector3.Distance(cart.transform.position, BodyPosition) <= 25f) {
                        var away = Vector3.ProjectOnPlane(BodyPosition - cart.transform.position, Vector3.up);
                        if (away.sqrMagnitude < 0.01f) {
                            away = -enemy.transform.forward;
                        }

                        // 30% of the time he heads for the handle point when the cart has one.
                        cartSpot = cart.handlePoint && UnityEngine.Random.value < 0.3f ? cart.handlePoint.position : cart.transform.position + away.normalized * 1.1f;
                        cartTarget = cart;
                        routine.Fetch(cartSpot, 0f);
                        Plugin.Log("Living Double goes to push the cart");
                        break;
                    }
                }
            }
        }
    }

    // The nearest valuable not yet in a cart, more than a few steps away.
    private Vector3? NearestLoose(float range) {
        // Loot within 3 m is skipped, so an item right beside him is never chosen; range shrinks
        // to each closer find.
        Vector3? best = null;
        foreach (var found in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) {
            if (found) {
                var impactDetector = found.GetComponent<PhysGrabObjectImpactDetector>();
                if (!impactDetector || !impactDetector.inCart) {
                    var dist = Vector3.Distance(found.transform.position, BodyPosition);
                    if (dist < range && dist > 3f) {
                        range = dist;
                        best = found.transform.position;
                    }
                }
            }
        }

        return best;
    }

    private void TryPushCart(PhysGrabCart cart) {
        var item = cart.GetComponent<PhysGrabObject>();
        // Gives up if the cart is missing a body, is kinematic, or is held by a player.
        if (!item || !item.rb || item.rb.isKinematic || item.playerGrabbing.Count > 0) {
            return;
        }

        if (!ClearReach(item.rb)) {
            if (Plugin.Verbose.Value) {
                Plugin.Log("Living Double: the cart is behind a wall, not grabbing it");
            }

            return;
        }

        plan = CarryPlan.Cart;
        carried = item;
        rolledCart = cart;
        // Swaps the cart to its rolling material while he pushes it.
        CartWheels(cart, true);
        gripLocal = LocalGrip(item);
        IgnoreItem(item, true);
        settingDown = false;
        // Goal order: 3 m short of the heavy item on his side, else the drop point when the cart
        // is meant for extraction, else the nearest loose loot within 30 m. A null result falls
        // back to the nearest player or a wander point.
        Vector3? goal = heavyGoal
                            ? heavyGoal.transform.position + Vector3.ProjectOnPlane(BodyPosition - heavyGoal.transform.position, Vector3.up).normalized * 3f
                            : cartToExtraction ? DropPoint() : NearestLoose(30f);
        // The heavy item moves to loadAfterCart, and the one-shot flags are cleared so the next
        // push starts fresh.
        loadAfterCart = heavyGoal;
        heavyGoal = null;
        cartToExtraction = false;
        var near = NearestOther();
        var destination = goal ?? (near ? near.transform.position : WanderPoint());
        routine.BeginCarry(destination, UnityEngine.Random.Range(15f, 25f), PlayerSpeeds.Walk * 0.75f);
        // A jerk is scheduled 4 to 10 s ahead only after phase 0 and with Hint below 2: a 25%
        // chance at Hint 0, 12% at Hint 1. MaxValue means never.
        cartJerkAt = routine.Phase > 0 && Hint < 2 && UnityEngine.Random.value < (Hint == 0 ? 0.25f : 0.12f)
                         ? Time.time + UnityEngine.Random.Range(4f, 10f)
                         : float.MaxValue;
        var viewCart = item.GetComponent<PhotonView>();
        if (Online && viewCart) {
            view.RPC("LDCarryRPC", RpcTarget.Others, viewCart.ViewID, gripLocal);
        }

        Plugin.Log("Living Double pushes the cart");
    }

    // Swaps the cart's collider material between its rolling and its normal one.
    private static void CartWheels(PhysGrabCart cart, bool rolling) {
        // The materials and collider list are read by reflection; if any is missing, nothing
        // changes.
        if (!cart || CartColliders is null) {
            return;
        }

        var field = rolling ? CartSlippery : CartNormal;
        var material = field is not null ? field.GetValue(cart) as PhysicsMaterial : null;
        var colliders = CartColliders.GetValue(cart) as IEnumerable;
        if (!material || colliders is null) {
            return;
        }

        foreach (var entry in colliders) {
            var collider = entry as Collider;
            if (collider) {
                // Assigns the shared material on each collider, leaving the cart's own instance
                // untouched.
                collider.sharedMaterial = material;
            }
        }
    }

    // Steers the pushed cart toward a point just ahead of him.
    private void CartPhysics(Rigidbody rb) {
        var heading = Vector3.ProjectOnPlane(enemy.transform.forward, Vector3.up).normalized;
        // The target point is 1.7 m ahead of his body along his flat heading.
        var point = BodyPosition + heading * 1.7f;
        var toPoint = Vector3.ProjectOnPlane(point - rb.position, Vector3.up);
        // Desired speed is five times the offset, capped at 4.5 m/s. A 0.5 m gap asks for 2.5 m/s;
        // a 1 m gap hits the cap.
        var want = Vector3.ClampMagnitude(toPoint * 5f, 4.5f);
        var v = rb.linearVelocity;
        // Horizontal velocity changes by at most 40 m/s² times the physics step, so the cart eases
        // toward the desired speed.
        var lateral = Vector3.MoveTowards(new Vector3(v.x, 0, v.z), want, 40f * Time.fixedDeltaTime);
        // Upward speed is capped at 1 m/s so the cart can't hop; falling is untouched.
        rb.linearVelocity = new Vector3(lateral.x, Mathf.Min(v.y, 1f), lateral.z);
        var current = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up);
        // The facing is flipped when it points away from him, so the cart can be pushed from
        // either end.
        if (Vector3.Dot(current, heading) < 0) {
            current = -current;
        }

        // Gentler turning once the cart is nearly at the point.
        var steer = Vector3.SignedAngle(current, heading, Vector3.up);
        if (toPoint.magnitude < 0.25f) {
            steer *= 0.3f;
        }

        var spin = rb.angularVelocity;
        // Yaw rate is 0.06 per degree of error, clamped to 2.5. A 30 degree error gives 1.8;
        // within 0.25 m it is cut to 30%.
        rb.angularVelocity = new Vector3(spin.x, Mathf.Clamp(steer * 0.06f, -2.5f, 2.5f), spin.z);
    }

    // Now and then he goes for a dead player's head lying nearby.
    private void LookForHeads() {
        // Checked every 2 s, and never once unmasked.
        if (Time.time >= nextHeadLook && !routine.Unmasked) {
            nextHeadLook = Time.time + 2f;
            var routineState = routine.State;
            var free = routineState == Activity.Wander || routineState == Activity.Look || routineState == Activity.Accompany
                       || routineState == Activity.Trail || routineState == Activity.Inspect;
            // Leaving the free states drops any head target.
            if (!free) {
                headTarget = null;
            } else if (headTarget) {
                var headItem = headTarget.GetComponent<PhysGrabObject>();
                // Within 2.2 m he tries the grab; a fetch the routine has dropped clears the
                // target instead.
                if (headItem && Vector3.Distance(headItem.transform.position, BodyPosition) < 2.2f) {
                    TryCarryHead(headTarget);
                    headTarget = null;
                } else if (!routine.Fetching) {
                    headTarget = null;
                }
            } else {
                foreach (var head in FindObjectsByType<PlayerDeathHead>(FindObjectsSortMode.None)) {
                    // A head qualifies when its owner is dead, it was not handled in the last 180
                    // s, and it is neither in extraction nor in the truck.
                    if (head && head.gameObject.activeInHierarchy && head.playerAvatar && !Living(head.playerAvatar)
                        && (!handledHeads.TryGetValue(head, out var at) || Time.time - at >= 180f)
                        && !(HeadInExtraction is not null && HeadInExtraction.GetValue(head) is true)
                        && !(HeadInTruck is not null && HeadInTruck.GetValue(head) is true)) {
                        var headItem = head.GetComponent<PhysGrabObject>();
                        if (headItem && headItem.playerGrabbing.Count <= 0 && Vector3.Distance(headItem.transform.position, BodyPosition) <= 15f) {
                            // This ends the whole scan for this check rather than trying the next
                            // head, so there is a 30% chance per qualifying check of taking
                            // nothing.
                            if (UnityEngine.Random.value > 0.7f) {
                                // Sometimes he lets it be for now.
                                break;
                            }

                            headTarget = head;
                            routine.Fetch(headItem.transform.position, 0f);
                            Plugin.Log("Living Double goes for " + GameAccess.Name(head.playerAvatar) + "'s head");
                            break;
                        }
                    }
                }
            }
        }
    }

    // Now and then he picks a loose valuable nearby, weighing its value against the walk.
    private void LookForLoot() {
        if (Time.time >= nextLootLook && !routine.Unmasked) {
            // Rechecked every 4 to 8 s, and never once unmasked.
            nextLootLook = Time.time + UnityEngine.Random.Range(4f, 8f);
            var routineState = routine.State;
            if ((routineState == Activity.Wander || routineState == Activity.Look || routineState == Activity.Accompany || routineState == Activity.Trail)
                && UnityEngine.Random.value <= (DidEnough ? 0.08f : 0.45f)) {
                ValuableObject pick = null;
                var pickRange = 15f;
                var pickScore = 0f;
                var spareCart = CartNear(BodyPosition, 30f);
                foreach (var found in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) {
                    if (found) {
                        var body = found.GetComponent<PhysGrabObject>();
                        if (body && body != lastPlaced && body.rb && !body.rb.isKinematic && body.playerGrabbing.Count <= 0
                            // A mountain needs the machinery, not a man.
                            && (body.rb.mass <= 12f || (spareCart && body.rb.mass <= 30f))) {
                            var impactDetector = found.GetComponent<PhysGrabObjectImpactDetector>();
                            if (!impactDetector || !impactDetector.inCart) {
                                var dist = Vector3.Distance(found.transform.position, BodyPosition);
                                if (dist < 15f) {
                                    // Score rises with value and falls with distance, with 20%
                                    // jitter. Value 0 at 2 m and value 1000 at 12 m both score 100
                                    // before the jitter.
                                    var score = (500f + ValueOf(found)) / (dist + 3f) * UnityEngine.Random.Range(0.8f, 1.2f);
                                    if (score > pickScore) {
                                        pickScore = score;
                                        // pickRange is only used in the log.
                                        pickRange = dist;
                                        pick = found;
                                    }
                                }
                            }
                        }
                    }
                }

                if (pick) {
                    routine.FetchLoot(pick, 0f);
                    Plugin.Log("Living Double spotted loot " + pickRange.ToString("0") + " m away and goes for it");
                }
            }
        }
    }

    private void TryCarryHead(PlayerDeathHead head) {
        var item = head.GetComponent<PhysGrabObject>();
        // Needs a free, movable head in clear sight; otherwise nothing happens.
        if (item && item.rb && !item.rb.isKinematic && item.playerGrabbing.Count <= 0 && ClearReach(item.rb)) {
            plan = CarryPlan.HideHead;
            headDiverted = false;
            // Sets a decoy window 4 to 8 s long for this carry.
            headDecoyUntil = Time.time + UnityEngine.Random.Range(4f, 8f);
            var drop = DropPoint();
            carried = item;
            gripLocal = LocalGrip(item);
            IgnoreItem(item, true);
            settingDown = false;
            // He carries to the drop point, or to a wander point when there is none.
            routine.BeginCarry(drop ?? WanderPoint(), 20f, PlayerSpeeds.Walk * 0.9f);
            var viewHead = item.GetComponent<PhotonView>();
            if (Online && viewHead) {
                view.RPC("LDCarryRPC", RpcTarget.Others, viewHead.ViewID, gripLocal);
            }

            Plugin.Log("Living Double picked up a fallen player's head (pretending to help)");
        }
    }

    private Vector3 WanderPoint() {
        // Picks a random level point between 8 and 18 m away; with none found, he goes 6 m
        // straight ahead.
        var points = SemiFunc.LevelPointGetWithinDistance(BodyPosition, 8f, 18f);
        if (points is not null && points.Count > 0) {
            var point = points[UnityEngine.Random.Range(0, points.Count)];
            if (point) {
                return point.transform.position;
            }
        }

        return BodyPosition + enemy.transform.forward * 6f;
    }
}
