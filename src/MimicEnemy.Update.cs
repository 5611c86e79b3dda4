/*
 * Runs the mimic enemy's frame-by-frame behavior. Update reads stun and grab state, then drives
 * the visual shell, sounds and name tag on every client. On the host it hands off to HostTick,
 * which advances the behavior routine on a throttled tick, packs the result into a posture bitmask
 * and broadcasts changes with LDStateRPC. Voice behavior hangs off the same tick: speech heard
 * locally is recorded or forwarded to the master, replies fire through ConversationTurn, and idle
 * chatter is paced by nextVoice. A grab is handled either as a struggle with a timed break-free or
 * as a held-standing mode with a kinematic body.
 */
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LivingDouble
{
    public sealed partial class MimicEnemy : MonoBehaviour
    {
        /// <summary>
        /// Switches the mimic to a player who died recently, at most every 2 s, only online and
        /// with CopyDead enabled, and only while no living player can see it.
        /// </summary>
        private void CheckMourning()
        {
            if (mourning || !Online || !Plugin.CopyDead.Value || Time.time < nextMourning)
            {
                return;
            }
            // The throttle is set before the visibility check, so a frame where the mimic is seen
            // still costs the full 2 s wait.
            nextMourning = Time.time + 2f;
            // Swapping only while unseen within 14 m keeps players from watching the identity
            // change.
            if (SeenByAnyone(14f))
            {
                return;
            }
            foreach (var death in DeathCapture.Deaths)
            {
                // Deaths qualify only 10 to 90 s after they happened. For example, a death at
                // t=100 can be worn from t=110 to t=190. The identity already worn is skipped.
                var since = Time.time - death.Value;
                if (since < 10f || since > 90f || death.Key == identity)
                {
                    continue;
                }
                PlayerAvatar dead = null;
                // There is no break, so if several players share the key, the last match wins.
                foreach (var player in SemiFunc.PlayerGetList())
                {
                    if (KeyOf(player) == death.Key)
                    {
                        dead = player;
                    }
                }
                // Skips a death whose avatar is gone or whose player is alive again.
                if (!dead || Living(dead))
                {
                    continue;
                }
                var taken = false;
                // A death already worn by another mimic is skipped, so no two doubles copy the
                // same fallen player.
                foreach (var other in All)
                {
                    if (other && other != this && other.identity == death.Key)
                    {
                        taken = true;
                    }
                }
                if (taken)
                {
                    continue;
                }
                // The first eligible death in enumeration order is taken. The shell is cleared so
                // it is rebuilt from the new model, and the first line is held back 2 to 5 s.
                identity = death.Key;
                mourning = true;
                if (shell) shell.Clear();
                nextVoice = Time.time + Random.Range(2f, 5f);
                Plugin.Log("Living Double now wears a fallen player");
                return;
            }
        }

        /// <summary>
        /// True when any living player's eye point, 1.4 m above their feet, is closer than range
        /// and the Default-layer linecast to the body hits nothing. Trigger colliders are ignored,
        /// and only Default-layer geometry blocks the view.
        /// </summary>
        private bool SeenByAnyone(float range)
        {
            var at = BodyPosition;
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (!Living(player))
                {
                    continue;
                }
                var eye = player.transform.position + Vector3.up * 1.4f;
                if (Vector3.Distance(eye, at) < range
                    && !Physics.Linecast(eye, at, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs every frame on every client. The host works from live stun and grab data. Clients
        /// read limp from bit 5 (32) and unmasked from bit 4 (16) of the posture value the host
        /// synced.
        /// </summary>
        private void Update()
        {
            // While the mimic is inactive, only the name tag is hidden and nothing else runs.
            if (!enemy || !Active)
            {
                if (nameTag) nameTag.gameObject.SetActive(false);
                return;
            }

            var stunned = enemy.IsStunned();
            var grab = GameAccess.Grab(GameAccess.Body(enemy));
            var held = grab != null && grab.playerGrabbing.Count > 0;
            if (held)
            {
                lastHeldAt = Time.time;
            }
            // On clients, limp and unmasked come entirely from the host's posture bits.
            var limp = Host ? (stunned || held) : ((posture & 32) != 0);
            var unmasked = Host ? (routine != null && routine.Unmasked) : ((posture & 16) != 0);
            if (Host)
            {
                // On the host, a grab does not count as limp while the held-standing mode is
                // active.
                limp = stunned || (held && !standHeld);
            }
            // While the mimic is free, not unmasked and not looked at from behind according to
            // LookingAtBack, grabbing is disabled for 0.3 s. Renewing this every frame keeps it
            // disabled for as long as those conditions hold.
            if (grab != null && !held && !limp && !unmasked && !(LookingAtBack()))
            {
                grab.OverrideGrabDisable(0.3f);
            }
            if (Host) CheckRam();
            if (shell) shell.Stunned = limp;
            if (shell && !shell.Mixer) shell.Mixer = VoiceMixer();
            ReportOwnSpeech();
            // Speech reporting, sound and queued playback run before the host logic, so this
            // frame's heard speech is available to HostTick.
            AvatarShell.SnapshotLiving();
            SoundTouches();
            PlayQueued();
            SyncHealthBar();

            // Only the host runs the routine. Clients only render what it synced.
            if (Host)
            {
                Compact(limp);
                HostTick(stunned, held);
            }

            ShowName();
            if (shell)
            {
                // The shell is built lazily from the model's visuals, retried each frame until
                // Ready and never attempted while stunned.
                if (!shell.Ready && !stunned)
                {
                    var model = FindModel();
                    if (model && model.playerAvatarVisuals)
                    {
                        shell.Build(model);
                    }
                }
                shell.SetAction(state, expression);
                // Posture bits 0 and 1 give the stance. Bit 2 shows the map, but only in Look or
                // Explore. Bit 3 turns on bobbing.
                shell.Posture = posture & 3;
                shell.MapOut = (posture & 4) != 0
                            && (state == Activity.Look || state == Activity.Explore);
                shell.Bobbing = (posture & 8) != 0;
                shell.Carrying = BeamTarget;
                var target = BeamTarget;
                // The carry point is the target rigidbody's center of mass, or null when there is
                // no target or no rigidbody.
                shell.CarryAt = target && target.rb ? target.rb.worldCenterOfMass : null;
                DrawBeam();
            }
            // shownState holds last frame's state, so OnRevealStart fires once, on the frame
            // Reveal begins.
            if (state == Activity.Reveal && shownState != Activity.Reveal)
            {
                OnRevealStart();
            }
            shownState = state;
            TickScream();
            UpdateNameTag();
        }

        /// <summary>
        /// Host-only. Grab and stun are handled every frame. The full routine tick runs only when
        /// nextTick is reached: 0.15 s apart when urgent, 0.4 s otherwise. Posture sync and voice
        /// logic follow every frame.
        /// </summary>
        private void HostTick(bool stunned, bool held)
        {
            var model = FindModel();
            // Mourning ends when the worn dead player's avatar no longer exists.
            if (mourning && !model)
            {
                mourning = false;
            }
            // A model that is missing or dead makes the mimic pick a new identity, unless it is
            // mourning.
            if (!mourning && !Living(model))
            {
                PickIdentity();
                model = FindModel();
            }
            if (!model)
            {
                return;
            }
            // The routine is created on the first frame a model exists, and the first line is at
            // least 6 s away.
            if (routine == null)
            {
                routine = NewRoutine();
                nextVoice = Time.time + 6f;
            }

            // Held standing starts only on the first frame of a grab and then lasts while
            // standHeld holds. A grab that begins while the mimic is stunned or unmasked falls to
            // the struggle branch for its whole length, because wasHeld is already true on the
            // next frame.
            var beamHeld = held && !stunned && !routine.Unmasked && (standHeld || !wasHeld);
            // Leaving held standing restores the body before any other branch touches it.
            if (standHeld && !beamHeld)
            {
                ReleaseStand();
            }
            if (beamHeld)
            {
                StandHeld(model);
            }
            else if (held)
            {
                // The break-free deadline is picked once, when the grab starts, 5 to 7 s later.
                if (!wasHeld)
                {
                    breakAt = Time.time + Random.Range(5f, 7f);
                }
                routine.Hold();
                StopVoice();
                Struggle();
                // Setting wasStunned makes the first tick after release react to the grab.
                wasStunned = true;
            }
            else if (stunned)
            {
                wasStunned = true;
                routine.Hold();
                StopVoice();
            }
            else if (Time.time >= nextTick)
            {
                nextTick = Time.time + (routine.Urgent ? 0.15f : 0.4f);
                // This is the first tick after a stun or struggle. A hurt always makes the mimic
                // flee. Otherwise it grows suspicious unless the stun came from its own tumble or
                // it was knocked. Both flags are cleared either way.
                if (wasStunned)
                {
                    wasStunned = false;
                    // The routine's own tumble through a hazard is not a player knocking us
                    // down and must not read as a clumsiness report.
                    if (!(Time.time < selfTumbleUntil) || hurtPending)
                    {
                        if (hurtPending)
                        {
                            routine.Flee();
                        }
                        else if (!knocked)
                        {
                            routine.Suspect();
                            nextVoice = Time.time + Random.Range(0.8f, 1.6f);
                        }
                    }
                    hurtPending = false;
                    knocked = false;
                }
                // When the director forces enemies to leave, the mimic walks away from the nearest
                // living player, at most every 25 s. With no one alive it walks away from its own
                // position.
                if (SemiFunc.EnemyForceLeave(enemy) && Time.time >= nextFlee)
                {
                    nextFlee = Time.time + 25f;
                    var nearest = NearestLiving();
                    routine.WalkAway(nearest ? nearest.transform.position : BodyPosition);
                }
                // A true result from Disguise means the model changed, so it is fetched again.
                if (Disguise(model))
                {
                    model = FindModel();
                }
                Rejoin();
                // Disguise or Rejoin can leave no model, which ends this tick.
                if (!model)
                {
                    return;
                }
                AvoidOriginal(model);
                CheckMourning();
                // The routine's inputs are refreshed each tick, before Tick reads them.
                routine.Style = PlayStyle.Of(model);
                routine.Model = model;
                routine.Ending = SemiFunc.EnemyDirectorEndingHeadToTruck();
                routine.GatherPoint = GatherPoint(routine.Ending);
                routine.Threat = NearestMonster();
                // Leaving Lure drops any outstanding voice ticket tied to the lure call.
                var wasLure = routine.State == Activity.Lure;
                routine.Tick(PickTarget(model));
                if (wasLure && routine.State != Activity.Lure)
                {
                    ticket = 0;
                }
                ResumeTick();
                SenseEvents();
                CarryTick();
                GrabFallenPlayers();
                AssistTick();
                Trip();
                // The door request is a one-shot: it is consumed and cleared here.
                if (routine.CloseDoorNear != null)
                {
                    CloseDoorNear(routine.CloseDoorNear.Value, 6f);
                    routine.CloseDoorNear = null;
                }
                TumbleRoll();
                Moves();
                // Routine outputs become the synced values. For example, Posture 1 with MapOut and
                // Bobbing gives 1+4+8=13.
                state = routine.State;
                expression = routine.Expression;
                posture = routine.Posture
                        + (routine.MapOut ? 4 : 0)
                        + (routine.Bobbing ? 8 : 0);
            }
            // Runs every frame, not only on ticks, so the body is restored as soon as the grab
            // ends.
            if (!held && standHeld)
            {
                ReleaseStand();
            }
            wasHeld = held;

            // Keeps bits 0 to 3, then sets bit 4 for unmasked and bit 5 for limp. For example, 13
            // while unmasked and stunned becomes 13|16|32=61.
            posture = (posture & 15)
                    | (routine.Unmasked ? 16 : 0)
                    | ((stunned || (held && !standHeld)) ? 32 : 0);
            // The mimic turns only when it is free or standing while held.
            if (!stunned && (!held || standHeld))
            {
                TurnSmoothly();
            }

            // Sends on any change, and otherwise every 3 s as a heartbeat. State and posture go
            // together as state plus 16 times posture: a state of value 2 with posture 61 sends
            // 978.
            if (Online && (Time.time >= nextSync || state != sentState
                                                 || expression != sentExpression
                                                 || identity != sentIdentity
                                                 || posture != sentPosture))
            {
                nextSync = Time.time + 3f;
                sentState = state;
                sentExpression = expression;
                sentIdentity = identity;
                sentPosture = posture;
                view.RPC("LDStateRPC", RpcTarget.Others,
                         identity, (int)state + 16 * posture, expression);
            }

            // Silence, a stun or a struggle cancels any pending voice ticket and reply.
            if (routine.Silent || stunned || (held && !standHeld))
            {
                ticket = 0;
                replyAt = 0f;
                return;
            }

            // A nonzero ticket means a voice request is waiting. Past voiceDeadline it counts as
            // unanswered. The log appears once per identity, because HashSet.Add returns false for
            // repeats.
            if (ticket != 0 && Time.time > voiceDeadline)
            {
                ticket = 0;
                if (silentOwners.Add(identity))
                {
                    Plugin.Log("Living Double: NO answer from " + GameAccess.Name(model) + "'s game to a voice "
                             + "request. Their mod is missing or a different version (theirs: "
                             + (versions.ContainsKey(model.photonView ? model.photonView.OwnerActorNr : -1)
                                    ? versions[model.photonView.OwnerActorNr] : "never reported")
                             + ", host: " + Plugin.Version + ")");
                }
                // A fallback needs all of the following: no lure call made, an owner who has never
                // spoken with voice or answered, 60 s since the last fallback, and a request whose
                // want (bits 4 to 6 of requestedContext) was not hurt.
                if (!CallLureTarget()
                    && !spokeWithVoice.Contains(identity)
                    && !answeredOwners.Contains(identity)
                    && Time.time >= nextFallback
                    && (requestedContext >> 4 & 7) != PhraseBank.WantHurt)
                {
                    nextFallback = Time.time + 60f;
                    Fallback(model);
                }
            }

            // While luring there are no replies and no prompt waits. One call is made per
            // WantsLureCall flag, addressed to the lure target. Returning here skips the
            // conversation logic.
            if (routine.State == Activity.Lure)
            {
                replyAt = 0f;
                awaitAnswerUntil = 0f;
                if (Plugin.VoiceOn.Value && routine.WantsLureCall && !Speaking && ticket == 0)
                {
                    routine.WantsLureCall = false;
                    addressing = ActorOf(routine.LureTarget);
                    Say(model, PhraseBank.Request(
                              Plugin.CtxCalling, PhraseBank.WantPrompt, -1, 0, 0));
                }
                return;
            }

            AttendSpeakers(model);
            TrackTeamTalk();

            ListenForSpeech(model);
            // Another mimic talking within 35 m pushes back a reply due within 0.2 s and an idle
            // line due within 0.5 s, so doubles do not talk over each other.
            bool someoneElse = OtherMimicSpeakingNear(35f);
            if (someoneElse)
            {
                if (replyAt > 0f && Time.time >= replyAt - 0.2f)
                {
                    replyAt = Time.time + Random.Range(0.4f, 0.9f);
                }
                if (Time.time >= nextVoice - 0.5f)
                {
                    nextVoice = Time.time + Random.Range(1.5f, 3.5f);
                }
            }
            // While the mimic itself is speaking, a due reply slips by 0.5 s and a due idle line
            // by 1 s.
            if (Speaking)
            {
                if (replyAt > 0f && Time.time >= replyAt)
                {
                    replyAt = Time.time + 0.5f;
                }
                if (Time.time >= nextVoice)
                {
                    nextVoice = Time.time + 1f;
                }
            }

            // A due reply waits for heard info under 3 s old, polling every 0.15 s until
            // replyGiveUp. After that it answers anyway. ReplyWant then ignores the default info
            // and returns a full answer.
            if (replyAt > 0f && Time.time >= replyAt)
            {
                var gotInfo = heard.TryGetValue(replySpeaker, out Heard info) && Time.time - info.At < 3f;
                if (!gotInfo && Time.time < replyGiveUp)
                {
                    replyAt = Time.time + 0.15f;
                }
                else
                {
                replyAt = 0f;
                lastReplyAt = Time.time;
                var want = ReplyWant(gotInfo, info);
                // assistAck is set when ScheduleReply's speech interpretation succeeded. It asks
                // for a short acknowledgment, though ConversationTurn may still turn it into a
                // closer or a prompt.
                if (assistAck)
                {
                    assistAck = false;
                    want = PhraseBank.WantShortAnswer;
                }
                nextReplyAllowed = Time.time + 2f;
                var ending = ConversationTurn(replySpeaker, gotInfo && info.Question, ref want);
                // After a reply, idle chatter waits at least 6 to 10 s.
                nextVoice = Mathf.Max(nextVoice, Time.time + Random.Range(6f, 10f));
                answering = gotInfo ? info.Print : null;
                if (Plugin.VoiceOn.Value)
                {
                    // An open want uses context 3, and anything else uses the answer context.
                    // NeverSilent is ORed in.
                    Say(model, PhraseBank.Request(
                              want == PhraseBank.WantAny ? 3 : Plugin.CtxAnswer,
                              want, routine.VoiceContext, 0, 0) | PhraseBank.NeverSilent);
                }
                if (ending)
                {
                    routine.EndConversation();
                }
                }
            }

            // Conversation nudges and scenario lines are skipped while another mimic nearby is
            // talking.
            if (!someoneElse)
            {
            ConversationTick(model);
            ScenarioLines(model);
            }

            if (Time.time >= nextVoice)
            {
                // With no listener within 20 m, the line is retried in 4 s instead of spoken.
                if (!AnyoneListening(20f))
                {
                    nextVoice = Time.time + 4f;
                    return;
                }
                if (SomeoneTalkingNear(20f))
                {
                    nextVoice = Time.time + Random.Range(0.8f, 2f);
                    return;
                }
                var style = PlayStyle.Of(model);
                // Pace is seconds between lines. A SpeakRate of 10 gives 60/9 ≈ 6.7 s. A SpeakRate
                // of 1 hits the 1.5 floor and gives 40 s, clamped to 30. Phase 0 stretches this by
                // 1.25, and TeamPace scales it.
                var pace = Mathf.Clamp(60f / Mathf.Max(1.5f, style.SpeakRate * 0.9f), 2f, 30f)
                         * (routine.Phase == 0 ? 1.25f : 1f)
                         * TeamPace();
                // Fast talkers, with a SpeakRate above 8, get a 30% chance of a quick follow-up 1
                // to 2.5 s later. Everyone else waits 0.5 to 1.5 times the pace.
                nextVoice = style.SpeakRate > 8f && Random.value < 0.3f
                    ? Time.time + Random.Range(1f, 2.5f)
                    : Time.time + pace * Random.Range(0.5f, 1.5f);
                var kind = routine.VoiceContext;
                // A recent death replaces the line with a death-context request, unless the mimic
                // is unmasked.
                if (Plugin.SomeoneJustDied() && !routine.Unmasked)
                {
                    kind = PhraseBank.Request(Plugin.CtxDeath, PhraseBank.WantAny, Plugin.CtxDanger, 0, 0);
                }
                // A calling context, or a 25% roll, adds 32 to the request. It also picks an
                // addressee and opens a 5 s window for their answer, which ConversationTick
                // watches.
                if (kind == Plugin.CtxCalling || Random.value < 0.25f)
                {
                    kind += 32;
                    addressing = ActorOf(PickTarget(model));
                    awaitAnswerUntil = Time.time + 5f;
                    promptRepeated = false;
                }
                // When hiding with the target, a danger line is sent after 2.5 to 4.5 s. It is a
                // prompt 40% of the time, and a prompt opens the answer window.
                if (routine.HidingWithSomeone(PickTarget(model)))
                {
                    nextVoice = Time.time + Random.Range(2.5f, 4.5f);
                    var address = Random.value < 0.4f;
                    kind = PhraseBank.Request(
                              Plugin.CtxDanger, address ? PhraseBank.WantPrompt : PhraseBank.WantAny,
                              Plugin.CtxDanger, 0, 0);
                    if (address)
                    {
                        awaitAnswerUntil = Time.time + 5f;
                        promptRepeated = false;
                    }
                }
                // A pending hurt line overrides everything above once, then is cleared.
                if (Time.time < hurtLineUntil)
                {
                    hurtLineUntil = 0f;
                    kind = 55;
                }
                if (CanSpeak(model))
                {
                    Say(model, kind);
                }
            }
        }

        /// <summary>
        /// Unknown speech gets a full answer. A question under 1.8 s gets a short answer 60% of the
        /// time. A statement under 1.5 s always gets a short answer. For example, a 1.2 s statement
        /// gets a short answer, and a 2 s question gets a full one.
        /// </summary>
        private static int ReplyWant(bool knows, Heard info)
        {
            if (!knows)
            {
                return PhraseBank.WantAnswer;
            }
            if (info.Question)
            {
                return info.Seconds < 1.8f && Random.value < 0.6f ? PhraseBank.WantShortAnswer : PhraseBank.WantAnswer;
            }
            return info.Seconds < 1.5f ? PhraseBank.WantShortAnswer : PhraseBank.WantAnswer;
        }

        /// <summary>
        /// VoiceMemory.Finished changes when local capture finishes an utterance, and comparing it
        /// with reportedFinished reports each utterance once. The host stores it under LocalSpeaker
        /// and broadcasts the print. A client sends it to the master only when within 20 m of the
        /// mimic.
        /// </summary>
        private void ReportOwnSpeech()
        {
            var finished = VoiceMemory.Finished;
            if (finished == reportedFinished)
            {
                return;
            }
            reportedFinished = finished;
            var info = new Heard
            {
                At = Time.time,
                Seconds = VoiceMemory.LastSeconds,
                Question = VoiceMemory.LastWasQuestion,
                Print = VoiceMemory.LastPrint,
            };
            if (Plugin.Verbose.Value)
            {
                Plugin.Log("Living Double heard a " + (info.Question ? "question" : "statement")
                         + " (" + info.Seconds.ToString("0.0") + " s)");
            }
            if (Host)
            {
                heard[LocalSpeaker] = info;
                if (Online)
                {
                    view.RPC("LDTriggerRPC", RpcTarget.Others, PhotonNetwork.LocalPlayer.ActorNumber, info.Print);
                }
            }
            else
            {
                var local = PlayerAvatar.instance;
                if (Online && local && Vector3.Distance(local.transform.position, BodyPosition) <= 20f)
                {
                    view.RPC("LDHeardRPC", RpcTarget.MasterClient, info.Question, info.Seconds,
                             info.Print);
                }
            }
        }

        /// <summary>
        /// Only the master acts on this. A print of the wrong size is dropped, and seconds are
        /// clamped to 0 to 10. A valid print is relayed to the others and applied locally. A
        /// question schedules a reply if none is pending, more than 2 s have passed since the last
        /// one, and Answer is enabled.
        /// </summary>
        [PunRPC]
        private void LDHeardRPC(bool question, float seconds, float[] print,
                                PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient || info.Sender == null)
            {
                return;
            }
            if (print != null && print.Length != VoiceMemory.PrintSize)
            {
                print = null;
            }
            heard[info.Sender.ActorNumber] = new Heard
            {
                At = Time.time,
                Seconds = Mathf.Clamp(seconds, 0f, 10f),
                Question = question,
                Print = print,
            };
            if (print != null)
            {
                view.RPC("LDTriggerRPC", RpcTarget.Others, info.Sender.ActorNumber, print);
                TriggerHeard(info.Sender.ActorNumber, print);
            }
            if (question && replyAt <= 0f && Time.time - lastReplyAt > 2f && Plugin.Answer.Value)
            {
                var asker = PlayerOf(info.Sender.ActorNumber);
                if (asker)
                {
                    ScheduleReply(info.Sender.ActorNumber,
                                  Vector3.Distance(asker.transform.position, BodyPosition), false);
                }
            }
        }

        /// <summary>
        /// Each turn extends convoUntil by 8 s, and the closing turn sets it to 0.
        /// </summary>
        private bool InConversation
        {
            get { return Time.time < convoUntil; }
        }

        /// <summary>
        /// A new partner or an expired conversation resets the count and picks a length of 3 to 6,
        /// since the int Range excludes its maximum. Each turn extends the window, schedules a
        /// nudge 3.5 to 5.5 s ahead, clears the prompt wait, faces the speaker and adds trust.
        /// Returns true on the closing turn.
        /// </summary>
        private bool ConversationTurn(int speaker, bool wasQuestion, ref int want)
        {
            if (!InConversation || speaker != convoWith)
            {
                convoWith = speaker;
                convoTurns = 0;
                convoLength = Random.Range(3, 7);
                convoExtended = false;
                lastAskedBack = false;
            }
            convoTurns++;
            convoUntil = Time.time + 8f;
            convoNudgeAt = Time.time + Random.Range(3.5f, 5.5f);
            awaitAnswerUntil = 0f;
            var speakerAvatar = PlayerOf(speaker);
            if (speakerAvatar)
            {
                routine.Converse(speakerAvatar.transform.position + Vector3.up * 1.4f, 8f);
                routine.AddTrust(speakerAvatar, 3f);
            }
            var ending = convoTurns >= convoLength;
            // For example, with a length of 4, a question on turn 4 raises the length to 6. This
            // happens once per conversation.
            if (ending && wasQuestion && !convoExtended)
            {
                // A question asked of us must be answered with it, not walked away
                // from at the length it started with.
                convoExtended = true;
                convoLength += 2;
                ending = false;
            }
            // The closing turn asks for a closer. Otherwise a statement after the first turn has a
            // 45% chance of being asked back, but never twice in a row.
            if (ending)
            {
                want = PhraseBank.WantCloser;
            }
            else if (!wasQuestion && convoTurns > 1 && !lastAskedBack
                && Random.value < 0.45f)
            {
                want = PhraseBank.WantPrompt;
            }
            lastAskedBack = want == PhraseBank.WantPrompt;
            if (lastAskedBack)
            {
                // Addressed by name, so the asked player knows it is them.
                addressing = speaker == LocalSpeaker
                           ? (PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0)
                           : speaker;
            }
            // Ending blocks new unsolicited replies for 6 to 10 s.
            if (ending)
            {
                convoUntil = 0f;
                nextReplyAllowed = Time.time + Random.Range(6f, 10f);
            }
            if (Plugin.Verbose.Value)
            {
                Plugin.Log("Living Double conversation turn " + convoTurns + "/" + convoLength
                         + (wasQuestion ? ", answering a question" : "")
                         + (lastAskedBack ? ", asking back" : "")
                         + (ending ? " (wrapping up)" : ""));
            }
            return ending;
        }

        /// <summary>
        /// Works only when the mimic is idle: voice on, not speaking, no reply pending and no
        /// ticket.
        /// </summary>
        private void ConversationTick(PlayerAvatar model)
        {
            if (!Plugin.VoiceOn.Value || Speaking || replyAt > 0f || ticket != 0)
            {
                return;
            }
            // Setting convoNudgeAt to MaxValue allows one nudge per turn. Half the time the mimic
            // speaks a filler turn, which uses the calling context if ConversationTurn made it a
            // prompt.
            if (InConversation && Time.time >= convoNudgeAt)
            {
                convoNudgeAt = float.MaxValue;
                if (Random.value < 0.5f)
                {
                    var want = PhraseBank.WantAny;
                    var ending = ConversationTurn(convoWith, false, ref want);
                    Say(model, PhraseBank.Request(
                              want == PhraseBank.WantPrompt ? Plugin.CtxCalling : 3,
                              want, routine.VoiceContext, 0, 0) | PhraseBank.NeverSilent);
                    if (ending)
                    {
                        routine.EndConversation();
                    }
                }
                return;
            }
            // An unanswered prompt is repeated at most once, with a 50% chance, and the mimic
            // waits another 5 s.
            if (awaitAnswerUntil > 0f && Time.time >= awaitAnswerUntil)
            {
                awaitAnswerUntil = 0f;
                if (!promptRepeated && Random.value < 0.5f && AnyoneListening(20f)
                    && CanSpeak(model))
                {
                    promptRepeated = true;
                    Say(model, 36);
                    awaitAnswerUntil = Time.time + 5f;
                }
            }
        }

        /// <summary>
        /// The exchange continues when the speaker is the current partner or the mimic is waiting
        /// on its own prompt. Continuing allows 16 m instead of 12, skips the cooldown and claims
        /// the reply with distance 0. New exchanges must win ClaimReply.
        /// </summary>
        private void ScheduleReply(int speaker, float distance, bool late = false)
        {
            if (Host && InterpretSpeech(PlayerOf(speaker)))
            {
                assistAck = true;
            }
            var continuing = (InConversation && speaker == convoWith)
                          || Time.time < awaitAnswerUntil;
            if (distance > (continuing ? 16f : 12f))
            {
                return;
            }
            if (Time.time < nextReplyAllowed && !continuing)
            {
                return;
            }
            if (!continuing && !ClaimReply(speaker, distance))
            {
                return;
            }
            if (continuing)
            {
                ClaimReply(speaker, 0f);
            }
            replySpeaker = speaker;
            var model = FindModel();
            // For example, a ReplyDelay of 1.2 while continuing gives 0.9 s, then 0.72 to 1.125 s
            // after the random factor. Without a model the base is 0.9.
            var delay = model ? Mathf.Clamp(PlayStyle.Of(model).ReplyDelay, 0.3f, 2f) : 0.9f;
            replyAt = Time.time + delay * (late ? 0.3f : 1f) * (continuing ? 0.75f : 1f)
                    * Random.Range(0.8f, 1.25f);
            // The mimic gives up waiting for heard info 0.8 s (continuing) or 1.2 s after replyAt.
            replyGiveUp = replyAt + (continuing ? 0.8f : 1.2f);
        }

        /// <summary>
        /// LocalSpeaker maps to the local avatar. Otherwise this returns the first player whose
        /// view owner matches, or null.
        /// </summary>
        private PlayerAvatar PlayerOf(int speaker)
        {
            if (speaker == LocalSpeaker)
            {
                return PlayerAvatar.instance;
            }
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (player && player.photonView && player.photonView.OwnerActorNr == speaker)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepted only when sent by the master client.
        /// </summary>
        [PunRPC]
        private void LDTriggerRPC(int speakerActor, float[] print, PhotonMessageInfo info)
        {
            if (info.Sender == null || !info.Sender.IsMasterClient)
            {
                return;
            }
            TriggerHeard(speakerActor, print);
        }

        /// <summary>
        /// Drops a print of the wrong size, the local player's own speech, and speakers more than
        /// 20 m from the local avatar. What remains goes to VoiceMemory.HeardOther.
        /// </summary>
        private void TriggerHeard(int speakerActor, float[] print)
        {
            if (print == null || print.Length != VoiceMemory.PrintSize || PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            if (speakerActor == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                return;
            }
            var local = PlayerAvatar.instance;
            var who = PlayerOf(speakerActor);
            if (local && who && Vector3.Distance(local.transform.position, who.transform.position) <= 20f)
            {
                VoiceMemory.HeardOther(print);
            }
        }

        /// <summary>
        /// The give-away runs first, even with voice off, and any exception from the director is
        /// swallowed. After that, at most one line plays per call, in priority order: reaction,
        /// whisper, warning, challenge, noise. Each clears its flag and pushes nextVoice back.
        /// </summary>
        private void ScenarioLines(PlayerAvatar model)
        {
            if (routine != null && routine.WantsGiveAway)
            {
                routine.WantsGiveAway = false;
                var director = EnemyDirector.instance;
                if (director)
                {
                    try { director.SetInvestigate(routine.GiveAwaySpot, 15f, false); } catch { }
                }
                if (Plugin.VoiceOn.Value && !Speaking && ticket == 0)
                {
                    Say(model, PhraseBank.Request(Plugin.CtxDanger, PhraseBank.WantAny, Plugin.CtxDanger, PhraseBank.LoudShout, 0));
                }
                nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
                return;
            }
            if (!Plugin.VoiceOn.Value || routine == null || Speaking || ticket != 0)
            {
                return;
            }
            if (ReactionLine(model))
            {
                return;
            }
            if (routine.WantsWhisper)
            {
                routine.WantsWhisper = false;
                Say(model, PhraseBank.Request(Plugin.CtxDanger, PhraseBank.WantShortAnswer, Plugin.CtxDanger, PhraseBank.LoudQuiet, 0));
                nextVoice = Mathf.Max(nextVoice, Time.time + 4f);
                return;
            }
            if (routine.WantsWarning)
            {
                routine.WantsWarning = false;
                Say(model, PhraseBank.Request(Plugin.CtxDanger, PhraseBank.WantAny, Plugin.CtxDanger, PhraseBank.LoudShout, 0));
                nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
                return;
            }
            if (routine.WantsChallenge)
            {
                routine.WantsChallenge = false;
                if (CanSpeak(model))
                {
                    Say(model, PhraseBank.Request(Plugin.CtxAnswer, PhraseBank.WantPrompt, -1, 0, 0));
                }
                nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
                return;
            }
            if (routine.WantsNoiseLine)
            {
                routine.WantsNoiseLine = false;
                if (CanSpeak(model))
                {
                    Say(model, PhraseBank.Request(1, PhraseBank.WantPrompt, Plugin.CtxDanger, 0, 0));
                }
                nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
            }
        }

        /// <summary>
        /// The trip request is consumed before any checks, so a failed attempt is not retried.
        /// </summary>
        private void Trip()
        {
            var victim = routine.TripVictim;
            if (!victim)
            {
                return;
            }
            var towards = routine.TripTowards;
            routine.TripVictim = null;
            routine.TripTowards = null;
            var tumble = GameAccess.Tumble(victim);
            if (!tumble || towards == null || !Living(victim))
            {
                return;
            }
            var flat = towards.Value - victim.transform.position;
            flat.y = 0f;
            // The push is horizontal only. If the target is within 0.1 m horizontally (squared
            // length 0.01), the enemy's forward direction is used instead.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : enemy.transform.forward;
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(1.8f);
            // The victim tumbles for 1.8 s with a push of 9 toward the target plus 3 upward.
            tumble.TumbleForce(flat * 9f + Vector3.up * 3f);
            Plugin.Log("Living Double tripped " + GameAccess.Name(victim) + " towards a monster");
        }

        /// <summary>
        /// Returns int.MinValue for a null avatar or one without a view, so it matches no real
        /// speaker.
        /// </summary>
        private int SpeakerOf(PlayerAvatar p)
        {
            if (p == PlayerAvatar.instance)
            {
                return LocalSpeaker;
            }
            return p && p.photonView ? p.photonView.OwnerActorNr : int.MinValue;
        }

        /// <summary>
        /// Reacts when the player whose identity it wears is alive, within 9 m and in clear sight.
        /// Nothing happens while mourning, with Hint 2, in Reveal, Hunt or Retreat, or during the
        /// cooldown.
        /// </summary>
        private void AvoidOriginal(PlayerAvatar model)
        {
            if (!Online || Hint == 2 || mourning || !Living(model) || Time.time < nextFlee)
            {
                return;
            }
            if (state == Activity.Reveal || state == Activity.Hunt || state == Activity.Retreat)
            {
                return;
            }
            var eye = model.transform.position + Vector3.up * 1.4f;
            if (Vector3.Distance(eye, BodyPosition) > 9f)
            {
                return;
            }
            if (Physics.Linecast(eye, BodyPosition, LayerMask.GetMask("Default"),
                                 QueryTriggerInteraction.Ignore))
            {
                return;
            }
            // With Hint 0, the first encounter has a 50% chance of a challenge with an 8 s
            // cooldown. Clearing challengedOriginal afterward makes the next encounter a walk-away
            // with a 25 s cooldown.
            if (Hint == 0 && !challengedOriginal && Random.value < 0.5f)
            {
                challengedOriginal = true;
                nextFlee = Time.time + 8f;
                routine.Attend(eye);
                routine.WantsChallenge = true;
                Plugin.Log("Living Double faces the real " + GameAccess.Name(model) + " as if they were the fake");
                return;
            }
            challengedOriginal = false;
            nextFlee = Time.time + 25f;
            routine.WalkAway(model.transform.position);
        }

        /// <summary>
        /// Refreshing the stun to 1.5 s every frame keeps the mimic limp while held. It breaks free
        /// once, at breakAt, which then stays at MaxValue until the next grab sets it.
        /// </summary>
        private void Struggle()
        {
            if (!stunState) stunState = GetComponent<EnemyStateStunned>();
            if (stunState) stunState.Set(1.5f);
            if (Time.time >= breakAt)
            {
                breakAt = float.MaxValue;
                GameAccess.BreakFree(GameAccess.Body(enemy));
                Plugin.Log("Living Double broke free of the grab");
            }
        }

        // Master-side Stand Held body: the mimic treats the held cue as mandatory
        // and stands up where it is. Only its own body Rigidbody is touched,
        // kinematic for the standing window so the pulled grab cannot drag it.
        private void StandHeld(PlayerAvatar model)
        {
            var grab = GameAccess.Grab(GameAccess.Body(enemy));
            var body = GameAccess.Rb(GameAccess.Body(enemy));
            if (!standHeld)
            {
                // The standing window lasts 1.5 to 4 s. The body is frozen only if it was not
                // already kinematic, and madeKinematic records this so ReleaseStand undoes only
                // this change.
                standHeld = true;
                standUntil = Time.time + Random.Range(1.5f, 4f);
                if (body && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                    madeKinematic = true;
                }
                routine.Suspect();
                // The first grabber gains 2 suspicion. The 60% line clears any pending reply
                // before speaking.
                if (grab && grab.playerGrabbing.Count > 0 && grab.playerGrabbing[0])
                {
                    routine.AddSuspicion(grab.playerGrabbing[0].playerAvatar, 2f);
                }
                if (Plugin.VoiceOn.Value && Random.value < 0.6f)
                {
                    replyAt = 0f;
                    Say(model, 69);
                }
                Plugin.Log("Living Double is held standing, like a player in a heal beam");
            }
            // Each frame the routine is held and the mimic faces the grabber's head height.
            routine.Hold();
            if (grab && grab.playerGrabbing.Count > 0 && grab.playerGrabbing[0])
            {
                routine.Attend(grab.playerGrabbing[0].transform.position + Vector3.up * 1.4f);
            }
            // When the window ends, physics is restored and the mimic breaks free. Moving
            // standUntil 0.7 s ahead retries the break every 0.7 s while the grab persists.
            if (Time.time >= standUntil)
            {
                standUntil = Time.time + 0.7f;
                if (madeKinematic && body)
                {
                    body.isKinematic = false;
                    madeKinematic = false;
                }
                GameAccess.BreakFree(GameAccess.Body(enemy));
            }
        }

        /// <summary>
        /// Called when held standing ends or the grab is released. Calling it again is harmless,
        /// because madeKinematic is cleared.
        /// </summary>
        private void ReleaseStand()
        {
            if (madeKinematic)
            {
                var body = GameAccess.Rb(GameAccess.Body(enemy));
                if (body) body.isKinematic = false;
                madeKinematic = false;
            }
            standHeld = false;
        }
    }
}
