/*
 * Runs the per-instance core of a disguised enemy that wears a player's identity, speaks through
 * its own 3D audio sources and reacts to being hurt, rammed or knocked over. Every instance
 * registers itself in the shared All collection on Awake and leaves it on destroy, so the static
 * queries and the reply arbitration can see the other mimics. Spawn resets per-life state on every
 * client. The host alone then picks the face and builds the MimicRoutine, whose Hit callback comes
 * back into OnHit. Hurt handling is host-side: FilterHurt caps and filters incoming damage, and
 * OnHurt counts it, spreads suspicion and decides whether to flee or change face. Hit effects
 * reach the other clients through an RPC that only the master client may send.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace LivingDouble
{
    // The Mimic enemy made alive. Host-owned brain that switches between disguised social plays and short spikes of combat.
    public sealed partial class MimicEnemy : MonoBehaviour
    {
        const int ChatSlots = 8;
        const int LocalSpeaker = -1;

        /// <summary>
        /// Returns the body position of the first other active mimic strictly within radius of the
        /// point, or null if there is none. Mimics are compared by their Enemy, so passing the
        /// caller's own Enemy excludes it.
        /// </summary>
        internal static Vector3? OtherMimicNear(Enemy self, Vector3 at, float radius)
        {
            foreach (MimicEnemy mimic in All)
                if (mimic && mimic.enemy != self && mimic.Active && Vector3.Distance(mimic.BodyPosition, at) < radius)
                    return mimic.BodyPosition;
            return null;
        }

        /// <summary>
        /// Measures from this mimic's own body position and skips itself. Destroyed entries left in
        /// All are skipped by the Unity null check.
        /// </summary>
        bool OtherMimicSpeakingNear(float range)
        {
            foreach (MimicEnemy other in All)
                if (other && other != this && other.Speaking && Vector3.Distance(other.BodyPosition, BodyPosition) < range)
                    return true;
            return false;
        }

        /// <summary>
        /// Decides which mimic may answer a given speaker. A rival claim blocks this one only if it
        /// is under 3 seconds old and was made from an equal or shorter distance. For example, if A
        /// claimed at 4 m one second ago, B asking at 6 m gets false, while B at 3 m takes the
        /// claim over. A mimic that already holds the claim simply refreshes its time and distance.
        /// </summary>
        bool ClaimReply(int speaker, float distance)
        {
            KeyValuePair<MimicEnemy, float> claim;
            float claimedDistance;
            if (replyClaims.TryGetValue(speaker, out claim) && claim.Key && claim.Key != this && Time.time - claim.Value < 3f &&
                replyClaimDistance.TryGetValue(speaker, out claimedDistance) && claimedDistance <= distance)
                return false;
            // Both maps are written together, so the distance check above always matches the
            // current claimant.
            replyClaims[speaker] = new KeyValuePair<MimicEnemy, float>(this, Time.time);
            replyClaimDistance[speaker] = distance;
            return true;
        }

        /// <summary>
        /// True while any registered mimic counts as speaking under the Speaking rule.
        /// </summary>
        internal static bool AnySpeaking
        {
            get
            {
                foreach (MimicEnemy mimic in All)
                    if (mimic && mimic.Speaking) return true;
                return false;
            }
        }

        Enemy enemy;
        PhotonView view;
        AvatarShell shell;
        Transform visuals;
        AudioSource mouth;
        TTSVoice tts;
        PlayerAvatar ttsModel;   // whose character represents the voice right now
        const int MoodAngry = 0, MoodSad = 1, MoodHappy = 2, MoodScared = 3, MoodSuspicious = 4;
        MimicRoutine routine;
        MimicNameTag nameTag;
        int expression, ticket;
        int requestedContext;
        int heardEnds;
        float[] answering;
        int addressing;
        float nextTyped, nextStockLine, nextFallback, nextChatLine;
        byte[] queuedClip;
        MimicBubble bubble;
        Transform bubbleAnchor;

        // [host] carrying items
        PhysGrabObject carried;       // the item currently being carried
        CarryPlan plan;
        Vector3 carryDestination;
        float nextCarryCheck;
        float selfTumbleUntil;
        bool settingDown;
        Vector3 setDownPoint;
        float setDownAt;
        PhysGrabObject lastPlaced;

        // Loading into a cart
        PhysGrabCart deliveryCart;
        LineRenderer beamLine;
        PlayerAvatar beamModel;
        float beamScroll;

        // [host] rolling a loose cart along
        ValuableObject heavyGoal;
        float nextHeavyCart;
        PhysGrabCart cartTarget;
        PhysGrabCart rolledCart;
        float nextCartLook;
        Vector3 cartSpot;

        PlayerDeathHead headTarget;
        float headDecoyUntil, nextHeadLook;
        bool headDiverted;
        float nextLootLook;

        // [host] working a cart's rim and dropping items into it
        bool intoCart;
        float cartRim;
        ValuableObject lootTry, lootTryItem;
        int lootTries;
        ValuableObject loadAfterCart;
        PhysGrabObject carryStartItem;
        float carryStartAt;
        Vector3 gripLocal;

        // [host] not clambering over everything it sees
        float nextJump, nextDoor;
        float doorBeamUntil, nextStepJump;
        float nextHurdle;
        Vector3 doorPush, doorPoint;
        PhysGrabObject doorBeam;
        PhysGrabHinge closingDoor;
        float closeUntil;
        float nextDisguiseCheck;
        float victimCheckAt, victimGiveUp;
        PlayerAvatar victim;
        bool victimWitnessed, rejoinPending;
        PlayerAvatar heldPlayer;
        PlayerTumble heldTumble;
        PhysGrabObject heldPlayerGrab;
        float holdPlayerUntil, nextPlayerGrab, grabbedPlayerAt, nextTumblePush, holdPhase;
        bool slamAtEnd, moodNamesLogged;
        AudioSource beamHum, glitch;
        bool beamOn;
        Activity soundState;
        string shownName;
        float mouthUntil;
        float breakAt, nextReplyAllowed;
        AudioSource scream;
        AudioClip lastVoice;
        /// <summary>
        /// Deadline for the reveal scream. Zero means no scream is running, and TickScream then
        /// does nothing.
        /// </summary>
        float screamStopAt;
        Activity state, shownState;
        int sentExpression, posture, sentPosture;
        /// <summary>
        /// Looked up lazily by Compact. Together with compact it makes repeated calls with the same
        /// state cost nothing.
        /// </summary>
        CapsuleCollider capsule;
        bool compact;
        float nextTick, nextSync;
        float speechUntil;
        float nextVoice, voiceDeadline, replyAt, nextLookCheck, nextFlee;
        float nextMourning;
        bool wasStunned, wasHeld, mourning;
        bool knocked;
        bool hurtPending;
        /// <summary>
        /// Damage total and hit count for the current run of hits. OnHurt clears both after 10
        /// seconds without damage.
        /// </summary>
        int hurtSum, hurtCount;
        float wornSince, wantNewFaceSince, nextWish, replyGiveUp, hurtLineUntil;
        bool wantNewFace;
        int convoTurns, convoLength;
        float convoUntil, convoNudgeAt;
        float awaitAnswerUntil;
        bool promptRepeated, convoExtended;
        bool lastAskedBack;
        bool challengedOriginal;
        /// <summary>
        /// Fetched on first use by KnockDown or Flinch rather than in Awake.
        /// </summary>
        EnemyStateStunned stunState;
        int reportedFinished;
        bool standHeld;
        bool madeKinematic;
        float standUntil;
        static UnityEngine.Audio.AudioMixerGroup voiceMixer;

        float nextScrap;
        PhysGrabObject helpItem;
        PlayerAvatar helpWith;
        Vector3 helpGrip;
        float helpUntil, nextHelpOffer;
        float heavySince;
        PlayerAvatar heavyHolder;
        bool assistAck;
        float nextCartSense;
        PhysGrabCart teamCart;
        bool cartToExtraction;
        float hauledByMe, shareLimit, lastCartWorth;
        int extractionRolls;
        Activity lastRoutineState;
        ValuableObject resumeLoot, resumeHeavy;
        PhysGrabCart resumeCart;
        float resumeAt;
        float nextEventPoll, nextEventReaction, nextBreakReaction;
        bool reactLinePending;
        int reactLine;
        float reactLineAt;

        /// <summary>
        /// Master client or single player. Every host-only branch below gates on this.
        /// </summary>
        bool Host => SemiFunc.IsMasterClientOrSingleplayer();
        static bool Online => SemiFunc.IsMultiplayer();
        /// <summary>
        /// Stays true for one extra second after speechUntil. For example, with speechUntil at 10.0
        /// the mimic still counts as speaking at 10.8.
        /// </summary>
        bool Speaking => (mouth && mouth.isPlaying) || Time.time < speechUntil + 1f || Time.time < mouthUntil;

        /// <summary>
        /// Requires the enemy, its parent and the parent's spawned flag, which is read through the
        /// ParentSpawned reflection field.
        /// </summary>
        bool Active => enemy && GameAccess.Parent(enemy) && (bool)ParentSpawned.GetValue(GameAccess.Parent(enemy));

        Vector3 BodyPosition
        {
            get
            {
                EnemyRigidbody body = GameAccess.Body(enemy);
                // Without a rigidbody it falls back to 0.75 m above its own transform.
                return body ? body.transform.position : transform.position + Vector3.up * 0.75f;
            }
        }


        /// <summary>
        /// Maps the difficulty setting case-insensitively: "Easy" gives 2, "Hard" gives 0, and
        /// anything else, including null, gives 1.
        /// </summary>
        static int Hint
        {
            get
            {
                var d = Plugin.Difficulty;
                return string.Equals(d, "Easy", StringComparison.OrdinalIgnoreCase) ? 2 : string.Equals(d, "Hard", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            }
        }

        internal static bool Living(PlayerAvatar p) => p && !(bool)Disabled.GetValue(p);

        /// <summary>
        /// Player key used for identities and wear counts. It is -1 for a missing player, or for a
        /// missing view when online. Offline every player maps to 0, which FindModel resolves to
        /// the local player.
        /// </summary>
        internal static int KeyOf(PlayerAvatar p)
        {
            if (!p) return -1;
            if (!Online) return 0;
            if (!p.photonView) return -1;
            return p.photonView.ViewID;
        }

        /// <summary>
        /// Registers in All before anything else so the static queries find it. It expects a parent
        /// holding "[VISUALS]" and a grandparent, because both lookups dereference
        /// transform.parent.
        /// </summary>
        void Awake()
        {
            All.Add(this);
            enemy = GetComponent<Enemy>();
            view = GetComponent<PhotonView>();
            visuals = transform.parent.Find("[VISUALS]");
            shell = visuals ? visuals.GetComponent<AvatarShell>() : null;
            var health = GetComponent<EnemyHealth>();
            if (shell) shell.Health = health;

            Transform death = transform.parent.parent.Find("Mimic Death Effect");
            if (death) deathEffects = death.GetComponentsInChildren<ParticleSystem>(true);

            // The EnemyHealth component must exist, since its events are wired without a null
            // check.
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
            GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);

            var body = transform.parent.GetComponentInChildren<EnemyRigidbody>(true);
            if (body) body.onGrabbed.AddListener(OnGrabbed);

            // The voice. One source for dialogue so talking interrupts itself.
            var voice = new GameObject("Mimic mouth");
            // Falls back to this object when there are no visuals, so the mouth always has a
            // parent.
            voice.transform.SetParent(visuals ? visuals : transform, false);
            voice.transform.localPosition = Vector3.up * 1.2f;
            mouth = voice.AddComponent<AudioSource>();
            // Fully 3D with linear falloff from 2 m to 22 m and no doppler shift.
            mouth.spatialBlend = 1f; mouth.minDistance = 2f; mouth.maxDistance = 22f;
            mouth.rolloffMode = AudioRolloffMode.Linear; mouth.dopplerLevel = 0f;
            mouth.playOnAwake = false;
            // No dialogue in the first 8 seconds after Awake.
            nextVoice = Time.time + 8f;

            // A second voice for the scream. It cuts in instead of waiting.
            var screamSource = new GameObject("Mimic scream");
            // Parented to the mouth so the scream comes from the same point and moves with it.
            screamSource.transform.SetParent(voice.transform, false);
            scream = screamSource.AddComponent<AudioSource>();
            scream.spatialBlend = 1f; scream.minDistance = 3f; scream.maxDistance = 28f;
            scream.rolloffMode = AudioRolloffMode.Linear; scream.dopplerLevel = 0f;
            scream.playOnAwake = false;
        }

        // Through the wall with everything else, once the listener exists.
        static void Muffle(AudioSource source)
        {
            Muffled.RemoveWhere(s => !s);
            if (!source || !AudioListenerFollow.instance || Muffled.Contains(source)) return;
            Muffled.Add(source);
            var logic = source.GetComponent<AudioLowPassLogic>();
            if (!source.GetComponent<AudioLowPassFilter>()) source.gameObject.AddComponent<AudioLowPassFilter>();
            if (!logic) logic = source.gameObject.AddComponent<AudioLowPassLogic>();
            try
            {
                if (LowPassFetch != null) LowPassFetch.SetValue(logic, true);
                logic.Setup();
            }
            catch (Exception e) { Plugin.Log("Voice muffling unavailable: " + e.Message); }
        }

        /// <summary>
        /// Hands the shell the mouth, scream and TTS sources. The TTS slot is null when there is no
        /// voice component.
        /// </summary>
        void UpdateTalkSources()
        {
            if (!shell) return;
            var tvoice = tts ? tts.GetComponent<AudioSource>() : null;
            shell.TalkSources = new[] { mouth, scream, tvoice };
        }

        /// <summary>
        /// Builds the routine from the current plugin settings and sends its hits back into OnHit.
        /// </summary>
        MimicRoutine NewRoutine() => new MimicRoutine(enemy, Plugin.Damage.Value, Plugin.Peace.Value, Plugin.Difficulty)
        {
            Hit = OnHit
        };

        /// <summary>
        /// Stops normal speech and shakes the camera on every call. The scream plays only when a
        /// voice clip has been heard and voice is enabled.
        /// </summary>
        void OnRevealStart()
        {
            StopVoice();
            Vector3 at = BodyPosition;
            if (GameDirector.instance) GameDirector.instance.CameraShake.ShakeDistance(4f, 3f, 12f, at, 0.6f);
            if (!lastVoice || !Plugin.VoiceOn.Value) return;
            TearMask();
            MatchScream();
            Muffle(scream);
            UpdateTalkSources();
            scream.clip = lastVoice;
            // Pitch is 0.45 to 0.6. The start offset leaves 1.5 s of clip: a 4 s clip starts
            // somewhere between 0 and 2.5 s, and a clip under 1.5 s starts at 0.
            scream.pitch = UnityEngine.Random.Range(0.45f, 0.6f);
            scream.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, lastVoice.length - 1.5f));
            scream.Play();
            // TickScream stops it 1.3 s from now.
            screamStopAt = Time.time + 1.3f;
        }

        /// <summary>
        /// Uses the mouth's mixer group so the scream is mixed like speech, at a fixed 0.3 volume.
        /// </summary>
        void MatchScream()
        {
            scream.outputAudioMixerGroup = mouth.outputAudioMixerGroup;
            scream.volume = 0.3f;
        }

        // Wobbles the scream's pitch until it's time to stop
        void TickScream()
        {
            if (screamStopAt <= 0f) return;
            // Each step drifts by -0.12 to +0.1, so the pitch tends downward and stays clamped
            // between 0.3 and 0.75.
            if (scream.isPlaying) scream.pitch = Mathf.Clamp(scream.pitch + UnityEngine.Random.Range(-0.12f, 0.1f), 0.3f, 0.75f);
            // Resetting to zero lets the early return skip all later calls.
            if (Time.time >= screamStopAt) { scream.Stop(); screamStopAt = 0f; }
        }

        /// <summary>
        /// Damage is credited to this enemy's index. The push direction is horizontal from the body
        /// to the player. If the player is within about 0.1 m horizontally, the enemy's forward
        /// direction is used instead.
        /// </summary>
        void OnHit(PlayerAvatar player, int damage)
        {
            Vector3 from = BodyPosition;
            player.playerHealth.HurtOther(damage, from, false, SemiFunc.EnemyGetIndex(enemy), false);

            Vector3 away = (player.transform.position - from); away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : enemy.transform.forward;
            PlayerTumble tumble = GameAccess.Tumble(player);
            if (tumble)
            {
                // Forces a 1.6 s tumble with a 14 m/s-scale horizontal push, a 5 unit lift and a
                // random spin.
                tumble.TumbleRequest(true, false);
                tumble.TumbleOverrideTime(1.6f);
                tumble.TumbleForce(away * 14f + Vector3.up * 5f);
                tumble.TumbleTorque(UnityEngine.Random.insideUnitSphere * 12f);
            }

            Rigidbody body = GameAccess.Rb(GameAccess.Body(enemy));
            // Adds an impulse of four times its own mass along the same direction, but only when
            // the body is not kinematic.
            if (body && !body.isKinematic) body.AddForce(away * body.mass * 4f, ForceMode.Impulse);

            // Online, the RPC goes to all clients including the host, so the effects play exactly
            // once per client. Offline they play directly.
            if (Online) view.RPC("LDHitRPC", RpcTarget.All);
            else HitEffects();
            NoteVictim(player);

            Plugin.Log("Living Double hit a player");
        }

        [PunRPC]
        void LDHitRPC(PhotonMessageInfo info)
        {
            // Drops the RPC unless the master client sent it.
            if (info.Sender == null || !info.Sender.IsMasterClient) return;
            HitEffects();
        }

        void HitEffects()
        {
            if (shell) shell.PlayHit();
            if (GameDirector.instance) GameDirector.instance.CameraImpact.ShakeDistance(8f, 2f, 7f, BodyPosition, 0.2f);
        }

        /// <summary>
        /// Unregisters from All and destroys the mouth's current clip together with the name tag
        /// and bubble objects.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (mouth && mouth.clip) Destroy(mouth.clip);
            if (nameTag) Destroy(nameTag.gameObject);
            if (bubble) Destroy(bubble.gameObject);
            if (tts) MimicWordCapture.Owners.Remove(tts);
        }

        /// <summary>
        /// Runs on every client. It resets the hurt tracking, identity and state, and clears the
        /// routine, so non-hosts never hold one. lastHealth set to int.MaxValue is a marker that
        /// HealthNow swaps for maximum health.
        /// </summary>
        void OnSpawn()
        {
            lastHealth = int.MaxValue; hurtSum = 0; hurtCount = 0; hurtPending = false;
            if (shell) shell.Clear();
            identity = -1; mourning = false; routine = null;
            state = Activity.Observe;
            SayHello();
            // Moving to a spawn point, choosing a face and building the routine happen only on the
            // host.
            if (!Host) return;
            if (!SemiFunc.EnemySpawn(enemy)) Plugin.Log("Living Double: no spawn point found, staying where it is");
            PickIdentity();
            routine = NewRoutine();
            nextVoice = Time.time + 6f; nextSync = 0f;
            Plugin.Log("Living Double spawned as " + DescribeIdentity());
        }

        // Shrinks or restores the body's capsule.
        void Compact(bool on)
        {
            if (on == compact) return;
            if (!capsule)
            {
                EnemyRigidbody body = GameAccess.Body(enemy);
                Transform cap = body ? body.transform.Find("Capsule Collider") : null;
                capsule = cap ? cap.GetComponent<CapsuleCollider>() : null;
                if (!capsule) return; // collapsed now; try again once it has stood up
            }
            compact = on;
            capsule.height = on ? 0.95f : 1.5f;
            capsule.radius = on ? 0.42f : 0.33f;
        }

        void OnGrabbed()
        {
        }

        /// <summary>
        /// Host only, and only after spawn has built a routine. Each hit counts as at least 1 even
        /// when health did not change. For example, lastHealth 100 and now 88 gives took 12.
        /// </summary>
        void OnHurt()
        {
            if (!Host || routine == null) return;
            int now = HealthNow();
            int took = Mathf.Max(1, lastHealth - now);
            lastHealth = now;
            if (Time.time - lastHurt > 10f) { hurtSum = 0; hurtCount = 0; }
            lastHurt = Time.time; hurtSum += took; hurtCount++;
            // React now, speak shortly after.
            hurtLineUntil = Time.time + 4f;
            // Moves the next line to 0.8 to 1.6 s from now unless one is already due sooner.
            nextVoice = Mathf.Min(nextVoice, Time.time + UnityEngine.Random.Range(0.8f, 1.6f));
            // Whoever's nearest gets the blame.
            PlayerAvatar nearest = NearestLiving();
            // Adds 3 suspicion to the nearest living player within 6 m.
            if (nearest && Vector3.Distance(nearest.transform.position, BodyPosition) < 6f) routine.AddSuspicion(nearest, 3f);

            // While stunned, the reaction is deferred through hurtPending instead of flinching
            // now.
            if (enemy.IsStunned()) { hurtPending = true; return; }
            Flinch();
            if (!routine.Unmasked)
            {
                routine.Flee();
                EnemyHealth health = GetComponent<EnemyHealth>();
                float pct = health && HealthCurrent != null ? (int)HealthCurrent.GetValue(health) / (float)Mathf.Max(1, health.health) : 1f;
                // It wants a new face after 60 s in the current one, on a second hit within the
                // window, or below 60% health. For example, 55 of 100 gives 0.55 and triggers it.
                // Without the health field the percentage counts as 1.
                if (Time.time - wornSince > 60f || hurtCount >= 2 || pct < 0.6f) { wantNewFace = true; wantNewFaceSince = Time.time; }
                Plugin.Log("Living Double was hit, cries out and runs" + (wantNewFace ? " (will change face)" : ""));
            }
        }

        // Capped so a single hit takes at most an eighth of its health
        internal int FilterHurt(int damage, Vector3 direction)
        {
            if (enemy && !PlayerCaused()) { if (Plugin.Verbose.Value) Plugin.Log("Living Double ignored " + damage + " self-inflicted damage"); return 0; }
            if (!enemy || enemy.IsStunned()) return damage;
            EnemyHealth health = GetComponent<EnemyHealth>();
            int cap = Mathf.Max(1, Mathf.CeilToInt((health ? health.health : 100) / 8f));
            if (damage >= 25) KnockDown(direction, "a heavy hit");
            return Mathf.Min(damage, cap);
        }

        // Only damage from something a player is holding or has sent flying counts.
        bool PlayerCaused()
        {
            if (Time.time - lastHeldAt < 3f) return true;
            Rigidbody self = GameAccess.Rb(GameAccess.Body(enemy));
            foreach (Collider c in Physics.OverlapSphere(BodyPosition, 2.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                PhysGrabObject item = c.GetComponentInParent<PhysGrabObject>();
                if (item && item.rb && item.rb != self && item != carried && (item.playerGrabbing.Count > 0 || item.rb.linearVelocity.magnitude > 2f)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only starts a knockdown when a stun state exists and it is not already stunned. The stun
        /// lasts 3 to 4.5 s, and the impulse is horizontal times 3 plus 1.5 up, scaled by mass.
        /// </summary>
        internal void KnockDown(Vector3 direction, string why)
        {
            if (!stunState) stunState = GetComponent<EnemyStateStunned>();
            if (!stunState || enemy.IsStunned()) return;
            stunState.Set(UnityEngine.Random.Range(3f, 4.5f));
            knocked = true;
            Rigidbody body = GameAccess.Rb(GameAccess.Body(enemy));
            if (body && !body.isKinematic)
            {
                direction.y = 0f;
                // A near-zero direction pushes it backward.
                if (direction.sqrMagnitude < 0.01f) direction = -enemy.transform.forward;
                body.AddForce((direction.normalized * 3f + Vector3.up * 1.5f) * body.mass, ForceMode.Impulse);
            }
            Plugin.Log("Living Double was knocked down (" + why + ")");
        }

        /// <summary>
        /// The local camera's 6 m ray must hit this body's own rigidbody. The hit must lie behind
        /// its facing, with a dot product below -0.3 (more than about 107 degrees from forward),
        /// and not more than 0.1 m below the body origin.
        /// </summary>
        bool LookingAtBack()
        {
            Camera cam = Camera.main;
            EnemyRigidbody body = GameAccess.Body(enemy);
            Rigidbody rb = GameAccess.Rb(body);
            if (!cam || !rb) return false;
            RaycastHit hit;
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 6f, ~0, QueryTriggerInteraction.Ignore)) return false;
            if (hit.rigidbody != rb) return false;
            Vector3 self = body.transform.position;
            Vector3 toHit = hit.point - self; toHit.y = 0f;
            Vector3 face = shell ? shell.transform.forward : enemy.transform.forward; face.y = 0f;
            return toHit.sqrMagnitude > 0.0001f && face.sqrMagnitude > 0.0001f && Vector3.Dot(toHit.normalized, face.normalized) < -0.3f && hit.point.y > self.y - 0.1f;
        }

        // A player running into it for several frames knocks it down
        void CheckRam()
        {
            // A zero deltaTime, as when paused, is skipped so the velocity division cannot divide
            // by zero.
            if (enemy.IsStunned() || Time.deltaTime <= 0f) return;
            Vector3 at = BodyPosition;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!Living(p)) continue;
                Vector3 now = p.transform.position + Vector3.up * 0.7f;
                Vector3 before;
                bool known = lastPlayerPos.TryGetValue(p, out before);
                lastPlayerPos[p] = now;
                // The first frame a player is seen only records a position, because velocity needs
                // two samples.
                if (!known) { rammingFrames.Remove(p); continue; }
                Vector3 velocity = (now - before) / Time.deltaTime;
                Vector3 towards = at - now;
                float speed = velocity.magnitude;
                // Counts as ramming at 4.5 to 14 m/s while heading within 60 degrees of the body.
                // Any frame that fails this resets the count.
                bool movingAtIt = speed > 4.5f && speed < 14f && Vector3.Dot(velocity.normalized, towards.normalized) > 0.5f;
                int frames; rammingFrames.TryGetValue(p, out frames);
                rammingFrames[p] = movingAtIt ? frames + 1 : 0;
                // It needs 4 consecutive ramming frames within 1.3 m. For example, a player
                // closing at 6 m/s for four frames knocks it down. Only the first such player is
                // handled per call.
                if (towards.magnitude > 1.3f || rammingFrames[p] < 4) continue;
                rammingFrames[p] = 0;
                lastRammedAt = Time.time;
                KnockDown(velocity, "rammed by a player");
                return;
            }
        }

        /// <summary>
        /// Reads current health through the reflection field, falling back to maximum health, and
        /// returns 0 without a health component. The first call after spawn replaces the
        /// int.MaxValue marker with maximum health.
        /// </summary>
        int HealthNow()
        {
            EnemyHealth health = GetComponent<EnemyHealth>();
            if (!health) return 0;
            int now = HealthCurrent != null ? (int)HealthCurrent.GetValue(health) : health.health;
            if (lastHealth == int.MaxValue) lastHealth = health.health;
            return now;
        }

        // A small shove, so a hit registers as a reaction rather than nothing at all.
        void Flinch()
        {
            if (!stunState) stunState = GetComponent<EnemyStateStunned>();
            Rigidbody body = GameAccess.Rb(GameAccess.Body(enemy));
            if (body && !body.isKinematic)
            {
                // Fixing y at 0.2 before normalizing gives the random shove a slight lift on top
                // of a mostly sideways push.
                Vector3 side = UnityEngine.Random.insideUnitSphere; side.y = 0.2f;
                body.AddForce(side.normalized * body.mass * 1.2f, ForceMode.Impulse);
            }
            Plugin.Log("Living Double flinched (" + hurtSum + " damage so far)");
        }

        /// <summary>
        /// Effects and sound play on every client. The death sound is the worn player's own, and
        /// only the host despawns the enemy.
        /// </summary>
        void OnDeath()
        {
            StopVoice();

            foreach (ParticleSystem fx in deathEffects) if (fx) fx.Play();

            PlayerAvatar model = FindModel();
            Vector3 at = enemy.CenterTransform ? enemy.CenterTransform.position : transform.position;
            if (model && model.deathSound != null) model.deathSound.Play(at, 0.3f, 0.75f, 1f, 1f);
            if (GameDirector.instance)
            {
                GameDirector.instance.CameraShake.ShakeDistance(5f, 3f, 10f, at, 0.5f);
                GameDirector.instance.CameraImpact.ShakeDistance(5f, 3f, 10f, at, 0.05f);
            }

            if (Host) GameAccess.Parent(enemy).Despawn();
            Plugin.Log("Living Double died");
        }

        /// <summary>
        /// Returns null with no identity, the local player offline, and otherwise the player whose
        /// view ID equals the identity.
        /// </summary>
        PlayerAvatar FindModel()
        {
            if (identity < 0) return null;
            if (!Online) return PlayerAvatar.instance;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p && p.photonView && p.photonView.ViewID == identity) return p;
            return null;
        }

        string DescribeIdentity()
        {
            PlayerAvatar model = FindModel();
            if (!model) return "nobody";
            if (!Online) return "the local player";
            return "player view " + identity;
        }

        /// <summary>
        /// Candidates are living players with visuals. With none, identity becomes -1. The
        /// Fisher-Yates shuffle means that, since only a strictly lower weight replaces the pick,
        /// ties go to a random candidate.
        /// </summary>
        void PickIdentity()
        {
            mourning = false;
            wornSince = Time.time;
            var visible = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList()) if (Living(p) && p.playerAvatarVisuals) visible.Add(p);
            if (visible.Count == 0) { identity = -1; return; }
            // Shuffled first, so ties don't always go to the first in the list.
            for (int i = visible.Count - 1; i > 0; i--)
            {
                int pick = UnityEngine.Random.Range(0, i + 1);
                PlayerAvatar swap = visible[i]; visible[i] = visible[pick]; visible[pick] = swap;
            }
            // Lowest weight wins, so whoever's been worn least comes first.
            PlayerAvatar pickedPlayer = null;
            int best = int.MaxValue;
            foreach (PlayerAvatar p in visible)
            {
                int key = KeyOf(p);
                int times; timesWorn.TryGetValue(key, out times);
                // For example: A worn twice weighs 20, B never worn but last worn weighs 1000, and
                // C worn once and also worn by another mimic weighs 510, so A is chosen.
                int weight = times * 10;
                if (key == lastWorn) weight += visible.Count > 1 ? 1000 : 0;   // not the last face worn, when there's anyone else to choose
                foreach (MimicEnemy other in All) { if (other && other != this && other.identity == key) weight += 500; }
                if (weight < best) { best = weight; pickedPlayer = p; }
            }
            identity = KeyOf(pickedPlayer);
            int worn; timesWorn.TryGetValue(identity, out worn);
            // The wear count and last-worn key feed the weights of later picks.
            timesWorn[identity] = worn + 1;
            lastWorn = identity;
            Plugin.Log("Living Double wears " + GameAccess.Name(pickedPlayer) + " (worn " + (worn + 1) + " times this session)");
            if (shell) shell.Clear();
        }
    }
}
