using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;

namespace LivingDouble;

// The Living Double itself. It stands in for one player in the level and runs
// the plans in MimicRoutine. The host runs the AI and the physics; everyone sees
// the avatar it is wearing.
public sealed partial class MimicEnemy : MonoBehaviour
{
    // A door or window only the Double has wrenched loose, carried over RPC so
    // everyone else sees the beam on it for a moment.
    [PunRPC]
    void LDDoorRPC(int viewId, PhotonMessageInfo info)
    {
        // Only the master client may set the door beam; it shows for 0.7 s.
        if (info.Sender == null || !info.Sender.IsMasterClient) return;
        var pv = PhotonView.Find(viewId);
        doorBeam = pv ? pv.GetComponent<PhysGrabObject>() : null;
        doorBeamUntil = Time.time + 0.7f;
    }

    /// <summary>
    /// Priority runs: carried item, help item, held player, then a door beam still in its window.
    /// </summary>
    PhysGrabObject BeamTarget => carried ? carried
        : helpItem ? helpItem
        : heldPlayerGrab ? heldPlayerGrab
        : Time.time < doorBeamUntil ? doorBeam : null;

    // Worn faces age in the world. The Double trades up to a living teammate when
    // it runs off on its own, when the real one is close, and after an unwitnessed
    // kill (Plugin.CopyDead).
    void NoteVictim(PlayerAvatar player)
    {
        victim = player;
        victimCheckAt = Time.time + 1f;
        victimGiveUp = Time.time + 25f;
        // The victim is excluded, so only other players within 25 m at this moment count as
        // witnesses.
        victimWitnessed = SeenByOthers(player, 25f);
    }

    bool Disguise(PlayerAvatar model)
    {
        if (!Online) return false;

        // Taking over a victim comes first and is not throttled.
        if (TakeOverVictim()) return true;

        // Wants a different face after wearing one a long time or with too much
        // suspicion. Checked only every ten seconds.
        if (!wantNewFace && routine != null && !routine.Unmasked && Time.time >= nextWish)
        {
            nextWish = Time.time + 10f;
            // The urge grows by one per 300 s worn plus 0.15 per point of suspicion. For example,
            // 200 s worn with suspicion 3 gives 0.67 + 0.45 = 1.12, which passes, and then there
            // is a 50% chance at each ten-second check.
            float need = (Time.time - wornSince) / 300f + routine.SuspicionTotal * 0.15f;
            if (need >= 1f && Random.value < 0.5f)
            {
                wantNewFace = true;
                wantNewFaceSince = Time.time;
                Plugin.Log("Living Double wants a new face (worn " + (Time.time - wornSince).ToString("0")
                           + " s, suspicion " + routine.SuspicionTotal.ToString("0") + ")");
            }
        }

        // Only break away with something to become; after a minute without a free
        // face it keeps the one it has.
        if (wantNewFace && routine != null && !routine.Unmasked
            && state != Activity.Hunt && state != Activity.Reveal)
        {
            if (Time.time - wantNewFaceSince > 60f)
            {
                wantNewFace = false;
                Plugin.Log("Living Double keeps its face (nobody to become)");
            }
            else if (!SeenByAnyone(18f))
            {
                PlayerAvatar live = NearestLiving();
                PlayerAvatar swap = live ? AbsentTeammate(live) : null;
                if (swap)
                {
                    wantNewFace = false;
                    Wear(swap, false, "being hurt or wanting a change (ran off and changed)");
                    rejoinPending = true;
                    return true;
                }
            }
        }

        // Everything above runs every call; only the real-one-nearby check below is limited to
        // every 2 s.
        if (Time.time < nextDisguiseCheck) return false;
        nextDisguiseCheck = Time.time + 2f;

        if (Hint == 2) return false;
        if (routine == null || routine.Unmasked) return false;
        if (state == Activity.Hunt || state == Activity.Reveal) return false;
        // The right face died out there alone, so it stays.
        if (mourning && !Living(model)) return false;

        // Not again so soon after the last change.
        if (Time.time - lastDisguiseChange < 15f) return false;
        PlayerAvatar near = NearestLiving();
        if (!near) return false;
        if (!Compromised(model, near)) return false;
        PlayerAvatar real = AbsentTeammate(near);
        if (!real) return false;
        if (SeenByAnyone(20f)) return false;
        Wear(real, false, "the real one was close");
        return true;
    }

    // What blows the disguise: the worn player is gone, is the one nearby, stands
    // close to the nearest player, or can see the Double itself.
    bool Compromised(PlayerAvatar model, PlayerAvatar near)
    {
        if (!Living(model)) return true;
        // Comparing as UnityEngine.Object uses Unity's equality, so destroyed avatars compare
        // correctly.
        if (model == near) return true;
        if (Vector3.Distance(model.transform.position, near.transform.position) < 18f) return true;
        return Sees(model, 25f);
    }

    PlayerAvatar AbsentTeammate(PlayerAvatar near)
    {
        // Prefer a teammate further away from the one just seen: trading to
        // someone standing next to them would give it straight back.
        PlayerAvatar best = null;
        // Every candidate is at least 18 m from near, so any positive score beats the start. For
        // example, 30 m from near and 20 m from the Double scores 30 + 10 = 40.
        float bestScore = 0f;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Living(p) || p == near) continue;
            if (!p.playerAvatarVisuals) continue;
            if (KeyOf(p) == identity) continue;

            // Someone who already has a Double stood in for them is not a free
            // face, even if nobody is looking at that copy.
            bool taken = false;
            foreach (var other in All)
            {
                // This skips itself so its own identity does not mark a face as taken.
                if (!other || other == this) continue;
                if (other.identity == KeyOf(p)) { taken = true; break; }
            }
            if (taken) continue;
            float dist = Vector3.Distance(p.transform.position, near.transform.position);
            if (dist < 18f) continue;
            if (Sees(p, 25f)) continue;         // never trade onto someone who can see it
            float score = dist + 0.5f * Vector3.Distance(p.transform.position, BodyPosition);
            if (score > bestScore) { bestScore = score; best = p; }
        }
        return best;
    }

    // After an unwitnessed kill the Double takes on the victim's face, once the
    // victim is dead and nobody is looking.
    bool TakeOverVictim()
    {
        // The first check waits 1 s after the kill.
        if (!victim || Time.time < victimCheckAt) return false;
        // Give up after 25 s, if someone else saw the kill, or if copying the dead is switched
        // off.
        if (Time.time > victimGiveUp || victimWitnessed || !Plugin.CopyDead.Value)
        {
            victim = null;
            return false;
        }
        if (Living(victim))
        {
            victim = null; // back with us, nothing happened out there
            return false;
        }
        // Someone can see it right now: try again in a second.
        if (SeenByAnyone(20f))
        {
            victimCheckAt = Time.time + 1f;
            return false;
        }
        // Keep the victim before clearing the field, since Wear needs it.
        PlayerAvatar who = victim;
        victim = null;
        Wear(who, true, "an unwitnessed kill");
        rejoinPending = true;
        return true;
    }

    // The only place a face is put on, so records, reasons and the mourning flag
    // never fall out of step with what is worn.
    void Wear(PlayerAvatar p, bool dead, string why)
    {
        identity = KeyOf(p);
        mourning = dead;
        wornSince = Time.time;
        if (routine != null) routine.ForgetSuspicion();
        ticket = 0;
        lastDisguiseChange = Time.time;
        int worn;
        // TryGetValue leaves worn at 0 for a new face, so the first wear records 1.
        timesWorn.TryGetValue(identity, out worn);
        timesWorn[identity] = worn + 1;
        lastWorn = identity;
        if (shell) shell.Clear();
        // This only pushes the next voice line later, 3 to 6 s out at least, and never brings it
        // earlier.
        nextVoice = Mathf.Max(nextVoice, Time.time + Random.Range(3f, 6f));
        Plugin.Log("Living Double now wears " + GameAccess.Name(p) + (dead ? " (dead)" : "")
                   + " because of " + why);
    }

    // Rejoins the group after a face change, once nothing else is going on.
    void Rejoin()
    {
        if (!rejoinPending || routine == null || routine.Unmasked)
        {
            return;
        }
        // The flag stays set here, so the rejoin is retried once the hunt, reveal or retreat ends.
        if (state == Activity.Hunt || state == Activity.Reveal || state == Activity.Retreat)
        {
            return;
        }
        rejoinPending = false;
        routine.Rejoin();
    }

    PlayerAvatar NearestLiving()
    {
        PlayerAvatar best = null;
        // Players beyond 30 m are ignored; with nobody closer the result is null.
        float bestDist = 30f;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Living(p)) continue;
            float d = Vector3.Distance(p.transform.position, BodyPosition);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    // Whether the player has a clear line from eye height to the Double in range.
    bool Sees(PlayerAvatar p, float range)
    {
        Vector3 eye = p.transform.position + Vector3.up * 1.4f;
        if (Vector3.Distance(eye, BodyPosition) >= range) return false;
        // Only the Default layer blocks the line and triggers are ignored, so geometry on other
        // layers does not hide the Double.
        return !Physics.Linecast(eye, BodyPosition, LayerMask.GetMask("Default"),
                                 QueryTriggerInteraction.Ignore);
    }

    bool SeenByOthers(PlayerAvatar except, float range)
    {
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Living(p) || p == except) continue;
            if (Sees(p, range)) return true;
        }
        return false;
    }


    // A player lying on the ground may be picked up: to slam them during a hunt,
    // or as horseplay while calm. The host drives the physics for everyone.
    static bool Tumbling(PlayerAvatar p) => PlayStyle.Flag(PlayStyle.Tumbling, p);

    void GrabFallenPlayers()
    {
        if (heldPlayer != null)
        {
            // A missing tumble gives 99, well past the 4.5 m limit.
            float dist = heldTumble ? Vector3.Distance(heldTumble.transform.position, BodyPosition) : 99f;
            // The 0.8 s grace keeps a freshly grabbed player held before the tumbling flag shows
            // up.
            bool done = !Living(heldPlayer) || !heldTumble
                        || (!Tumbling(heldPlayer) && Time.time - grabbedPlayerAt > 0.8f)
                        || Time.time >= holdPlayerUntil
                        || carried || enemy.IsStunned() || dist > 4.5f;
            if (done) ReleasePlayer();
            else routine.Hold();
            return;
        }

        if (carried || routine == null || Time.time < nextPlayerGrab) return;

        // Only during a hunt, or while calmly standing by without a lure target.
        bool hunting = routine.State == Activity.Hunt;
        bool idle = !routine.LureTarget && !routine.Unmasked
                    && (state == Activity.Trail || state == Activity.Observe || state == Activity.Look
                        || state == Activity.Accompany || state == Activity.Idle);
        if (!hunting && !idle) return;

        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Living(p) || !Tumbling(p)) continue;
            // With a lure target, only that player is grabbed.
            if (routine.LureTarget != null && p != routine.LureTarget) continue;
            PlayerTumble tumble = GameAccess.Tumble(p);
            if (!tumble) continue;
            if (Vector3.Distance(tumble.transform.position, BodyPosition) > 3f) continue;
            // The cooldown is set before the 40% roll, so a failed horseplay roll still waits 15
            // to 30 s; a hunt retries after 3 s.
            nextPlayerGrab = Time.time + (hunting ? 3f : Random.Range(15f, 30f));
            if (!hunting && Random.value > 0.4f) return;
            GrabPlayer(p, tumble, hunting);
            return;
        }
    }

    void GrabPlayer(PlayerAvatar p, PlayerTumble tumble, bool hunting)
    {
        heldPlayer = p;
        heldTumble = tumble;
        heldPlayerGrab = tumble.GetComponent<PhysGrabObject>()
                         ?? tumble.GetComponentInParent<PhysGrabObject>();
        grabbedPlayerAt = Time.time;
        slamAtEnd = hunting;
        float hold = hunting ? Random.Range(1.6f, 2.4f) : Random.Range(2.5f, 5f);
        holdPlayerUntil = Time.time + hold;
        // A random phase offset makes each grab's swinging differ.
        holdPhase = Random.value * 10f;
        // Keep them tumbling the whole time they are held.
        tumble.TumbleOverrideTime(hold + 0.6f);
        var grabPV = heldPlayerGrab ? heldPlayerGrab.GetComponent<PhotonView>() : null;
        if (Online && grabPV != null)
        {
            view.RPC(nameof(LDCarryRPC), RpcTarget.Others, grabPV.ViewID,
                heldPlayerGrab.rb.transform.InverseTransformPoint(heldPlayerGrab.rb.worldCenterOfMass));
        }
        Plugin.Log("Living Double grabbed a fallen player" + (hunting ? " to slam them" : " (horseplay)"));
    }

    void ReleasePlayer()
    {
        if (heldPlayer && heldTumble && slamAtEnd && Living(heldPlayer))
        {
            heldTumble.TumbleForce(Vector3.down * 14f + enemy.transform.forward * 4f);
            // Damage is half the setting but at least 5. For example, 30 gives 15 and 6 gives 5.
            heldPlayer.playerHealth.HurtOther(Mathf.Max(5, Plugin.Damage.Value / 2),
                BodyPosition, false, SemiFunc.EnemyGetIndex(enemy), false);
            Plugin.Log("Living Double slammed the fallen player down");
        }
        heldPlayer = null;
        heldTumble = null;
        heldPlayerGrab = null;
        // A view id of -1 tells other clients to drop the beam target, unless it now holds an item.
        if (Online && !carried) view.RPC(nameof(LDCarryRPC), RpcTarget.Others, -1, Vector3.zero);
    }

    void GrabbedPlayerPhysics()
    {
        // This is host only, and a push happens at most every 0.12 s.
        if (!Host || heldPlayer == null || !heldTumble || Time.time < nextTumblePush) return;
        nextTumblePush = Time.time + 0.12f;
        float phase = Time.time + holdPhase;
        Vector3 side = Vector3.Cross(Vector3.up, enemy.transform.forward);
        // The ternary binds before the addition, so a hunting grab holds steady at 1.4 m while a
        // calm one bobs between 0.45 and 1.35 m.
        float height = slamAtEnd ? 1.4f : 0.9f + 0.45f * Mathf.Sin(phase * 4f);
        Vector3 goal = BodyPosition + enemy.transform.forward * 1.4f + Vector3.up * height
                              + side * Mathf.Sin(phase * 2f) * 0.5f;
        if (!slamAtEnd && routine != null && routine.Threat.HasValue)
        {
            // Show the threat: hold them out in front, towards it.
            Vector3 toThreat = Vector3.ProjectOnPlane(routine.Threat.Value - BodyPosition, Vector3.up).normalized;
            // If the threat is straight above or below, the projection is zero and the goal sits
            // directly above the Double.
            goal = BodyPosition + toThreat * 1.6f + Vector3.up * 0.7f;
        }
        Vector3 delta = goal - heldTumble.transform.position;
        // The gain is 3 per metre of error, capped at 5, plus a constant 1 upward. For example, 1
        // m off pushes with 3 and 2 m off with the full 5.
        heldTumble.TumbleForce(Vector3.ClampMagnitude(delta * 3f, 5f) + Vector3.up * 1.0f);
    }

    // Which of the worn player's expressions matches the mood, found by the words
    // in the expression's name.
    int MoodIndex(PlayerAvatar model, int mood)
    {
        List<ExpressionSettings> list =
            model != null && model.playerExpression != null ? model.playerExpression.expressions : null;
        if (list == null) return -1;

        // The expression names are logged once per instance, and only when verbose.
        if (!moodNamesLogged && Plugin.Verbose.Value)
        {
            moodNamesLogged = true;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) sb.Append(list[i].expressionName).Append(", ");
            Plugin.Log("Living Double knows these emotions: " + sb);
        }

        for (int i = 0; i < list.Count; i++)
        {
            // Names are lower-cased, so a mood word matches only if written in lower case; the
            // first expression in list order wins.
            string name = list[i] != null && list[i].expressionName != null ? list[i].expressionName.ToLowerInvariant() : "";
            foreach (string word in MoodWords[mood])
                if (name.Contains(word)) return i;
        }
        return -1;
    }

    // What kind of emotion the current moment calls for, as a word from the game.
    // Weighted so it is shown sometimes rather than every single thing it says.
    void EmoteFor(int request, float seconds)
    {
        if (!Host || routine == null || routine.Unmasked) return;

        // The request packs two fields: the low four bits are the context and bits 4 to 6 the
        // want. For example, 37 gives context 5 and want 2.
        int context = request & 15;
        int want = (request >> 4) & 7;

        int wanted;
        float chance;
        // The first matching branch wins, so want 3 or context 7 overrides everything below it.
        if (want == PhraseBank.WantHurt || context == Plugin.CtxHurt) { wanted = Random.value < 0.6f ? MoodAngry : MoodSad; chance = 0.8f; }
        else if (context == Plugin.CtxDanger)   { wanted = MoodScared; chance = 0.6f; }
        else if (context == Plugin.CtxDeath)   { wanted = Random.value < 0.7f ? MoodSad : MoodScared; chance = 0.7f; }
        else if (want == PhraseBank.WantPrompt)    { wanted = Random.value < 0.6f ? MoodSuspicious : MoodScared; chance = 0.35f; }
        else if (want == PhraseBank.WantCloser)    { wanted = MoodHappy; chance = 0.35f; }
        else if (want == PhraseBank.WantAnswer || want == PhraseBank.WantShortAnswer) { wanted = MoodHappy; chance = 0.25f; }
        else                  { wanted = Random.value < 0.6f ? MoodHappy : MoodSuspicious; chance = 0.12f; }

        // The reductions stack. For example, a 0.35 chance within 8 s of the last emotion and with
        // the same mood drops to 0.35 × 0.3 × 0.5 ≈ 0.05.
        if (Time.time - lastEmotionAt < 8f) chance *= 0.3f;
        if (wanted == lastMood) chance *= 0.5f;
        if (Random.value > chance) return;

        int index = MoodIndex(FindModel(), wanted);
        if (index < 0) return;
        lastEmotionAt = Time.time;
        lastMood = wanted;
        routine.ShowEmotion(10000 + index + 128 * index, seconds + 0.5f);
        if (Plugin.Verbose.Value)
            Plugin.Log("Living Double shows emotion " + wanted + " while talking");
    }

    // Keeps the last few voice lines that are long enough to reuse.
    void RememberLine(float[] samples)
    {
        // Lines under 4000 samples are dropped; only the three newest are kept.
        if (samples == null || samples.Length < 4000) return;
        recentLines.Add(samples);
        while (recentLines.Count > 3) recentLines.RemoveAt(0);
    }

    // Its own sounds: the hum of the beam it holds things with, custom cues, and
    // a glitched version of its own voice.
    AudioSource MakeSource(string name, float maxDistance)
    {
        var go = new GameObject(name);
        // The source hangs 1.1 m up on the visuals when present, else on this object.
        go.transform.SetParent(visuals ? visuals : transform, false);
        go.transform.localPosition = Vector3.up * 1.1f;
        var src = go.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.minDistance = 2f;
        src.maxDistance = maxDistance;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        return src;
    }

    // Beam sounds every frame, plus a cue when a hunt or a lure begins.
    void SoundTouches()
    {
        BeamSound();
        // Cues play only on entering a state; soundState remembers the last one.
        if (state != soundState)
        {
            if (state == Activity.Hunt) PlayCustom("chase", 0.6f);
            if (state == Activity.Lure) PlayCustom("lure", 0.35f);
            soundState = state;
            nextScrap = Time.time + Random.Range(1.5f, 3f);
        }
        // Now and then during a chase, a scrap of one of its lines.
        if (state == Activity.Hunt && Plugin.VoiceOn.Value && Time.time >= nextScrap)
        {
            nextScrap = Time.time + Random.Range(2.5f, 5f);
            ChaseScrap();
        }
    }

    // The worn player's own grab beam sounds: start and stop, and the hum while held.
    void BeamSound()
    {
        PlayerAvatar model = FindModel();
        PhysGrabber grabber = model ? model.physGrabber : null;
        bool on = BeamTarget != null && !enemy.IsStunned();
        // Start and stop cues play only on a change and only with a grabber. beamOn updates either
        // way, so a change missed without a grabber is not replayed.
        if (on != beamOn && grabber)
        {
            Sound cue = on ? grabber.startSound : grabber.stopSound;
            if (cue != null)
            {
                try { cue.Play(BodyPosition, 1f, 1f, 1f, 1f); }
                catch { }
            }
        }
        beamOn = on;

        if (!beamHum) beamHum = MakeSource("Mimic beam hum", 14f);
        if (on)
        {
            // The hum is set up only when it starts, from the first loop sound, with volume
            // clamped to 0.05–0.6 and a non-positive pitch treated as 1.
            if (!beamHum.isPlaying && grabber && grabber.loopSound != null
                && grabber.loopSound.Sounds != null && grabber.loopSound.Sounds.Length > 0)
            {
                beamHum.clip = grabber.loopSound.Sounds[0];
                beamHum.loop = true;
                beamHum.volume = Mathf.Clamp(grabber.loopSound.Volume, 0.05f, 0.6f);
                beamHum.pitch = grabber.loopSound.Pitch > 0f ? grabber.loopSound.Pitch : 1f;
                if (grabber.loopSound.Source && grabber.loopSound.Source.outputAudioMixerGroup)
                    beamHum.outputAudioMixerGroup = grabber.loopSound.Source.outputAudioMixerGroup;
                beamHum.Play();
            }
        }
        else if (beamHum.isPlaying)
        {
            beamHum.Stop();
        }
    }

    // The end of its last line, slowed, crushed and ring-modulated, when the mask tears.
    void TearMask()
    {
        if (recentLines.Count == 0) return;
        float[] line = recentLines[recentLines.Count - 1];
        int take = Mathf.Min(line.Length, 4000);
        int start = line.Length - take;
        // Each source sample is written twice, doubling the length and halving the pitch at the
        // fixed 16000 Hz rate. For example, 4000 samples become 8000, which is 0.5 s.
        int length = take * 2;
        float[] output = new float[length];
        for (int i = 0; i < length; i++)
        {
            float s = line[start + i / 2];
            // This quantises to steps of 1/6 for the crushed sound.
            s = Mathf.Round(s * 6f) / 6f;
            s *= Mathf.Sin(345.5752f * i / VoiceMemory.Rate);
            // The fade runs over 200 samples at each end, and the last sample is always zero.
            float fade = Mathf.Min(1f, Mathf.Min(i, length - i - 1) / 200f);
            output[i] = Mathf.Clamp(s * 2.2f, -1f, 1f) * fade;
        }
        PlayGlitch(output, 0.75f, 1f);
    }

    // A short, sped-up scrap of one of its lines, sometimes reversed, during a chase.
    void ChaseScrap()
    {
        if (recentLines.Count == 0) return;
        float[] line = recentLines[Random.Range(0, recentLines.Count)];
        // A scrap is 0.15 to 0.3 s at 16000 Hz (2400 to 4800 samples), capped by the line's
        // length.
        int length = Mathf.Min(line.Length, (int)(VoiceMemory.Rate * Random.Range(0.15f, 0.3f)));
        // The integer Random.Range excludes its maximum, so Max(1) keeps the range valid when the
        // scrap spans the whole line.
        int start = Random.Range(0, Mathf.Max(1, line.Length - length));
        bool reversed = Random.value < 0.3f;
        float[] output = new float[length];
        for (int i = 0; i < length; i++)
        {
            float fade = Mathf.Min(1f, Mathf.Min(i, length - i - 1) / 120f);
            output[i] = line[start + (reversed ? length - 1 - i : i)] * fade;
        }
        PlayGlitch(output, 0.6f, Random.Range(1.45f, 1.85f));
    }

    void PlayGlitch(float[] samples, float volume, float pitch)
    {
        if (!glitch) glitch = MakeSource("Mimic glitch voice", 24f);
        AudioMixerGroup mixer = VoiceMixer();
        if (mixer) glitch.outputAudioMixerGroup = mixer;
        // This is a mono clip at 16000 Hz, so every buffer passed in must be at that rate.
        AudioClip clip = AudioClip.Create("Mimic glitch", samples.Length, 1, VoiceMemory.Rate, false);
        clip.SetData(samples, 0);
        glitch.pitch = pitch;
        glitch.PlayOneShot(clip, volume);
        // The clip is destroyed once playback ends plus 0.5 s. For example, 8000 samples at pitch
        // 1 last 0.5 s, so it goes after 1 s.
        Object.Destroy(clip, samples.Length / (float)VoiceMemory.Rate / pitch + 0.5f);
    }

    void PlayCustom(string name, float volume)
    {
        AudioClip clip = CustomSound.Load(name);
        if (!clip) return;
        if (!glitch) glitch = MakeSource("Mimic glitch voice", 24f);
        // The glitch source is shared with PlayGlitch, which leaves its own pitch set, so it is
        // reset here.
        glitch.pitch = 1f;
        glitch.PlayOneShot(clip, volume);
    }

    // What a player holds with their beam, read from the grabber's private field.
    static PhysGrabObject HeldBy(PlayerAvatar p)
    {
        // The held object comes through reflection; null means not grabbing or the field was not
        // found.
        if (!p || !p.physGrabber || !p.physGrabber.grabbed || GrabbedObject == null) return null;
        return GrabbedObject.GetValue(p.physGrabber) as PhysGrabObject;
    }

    static bool Heavy(PhysGrabObject item)
    {
        // Heavy means a non-kinematic valuable over 4 in mass.
        return item && item.rb && !item.rb.isKinematic && item.rb.mass > 4f
               && item.GetComponent<ValuableObject>();
    }

    // Free to help: not unmasked, holding nothing and nobody, in a quiet state.
    bool Calmly
    {
        get
        {
            if (routine == null || routine.Unmasked || carried || heldPlayer) return false;
            Activity current = routine.State;
            return current == Activity.Idle || current == Activity.Look || current == Activity.Accompany
                   || current == Activity.Trail || current == Activity.Observe || current == Activity.Inspect;
        }
    }

    // A nearby teammate spoke: help with what they haul, or fetch what they look at.
    bool InterpretSpeech(PlayerAvatar speaker)
    {
        if (!speaker || !Living(speaker) || !Calmly) return false;
        if (Vector3.Distance(speaker.transform.position, BodyPosition) > 12f) return false;

        PhysGrabObject held = HeldBy(speaker);
        // Skipping the item already being helped with avoids restarting the 25 s window.
        if (Heavy(held) && helpItem != held)
        {
            StartHelping(speaker, held, "asked while hauling");
            return true;
        }

        ValuableObject loot = LookedAtLoot(speaker);
        if (loot)
        {
            routine.FetchLoot(loot, 0f);
            Plugin.Log("Living Double understood \"take that\" and goes for the item "
                       + GameAccess.Name(speaker) + " looks at");
            return true;
        }
        return false;
    }

    // The free, light valuable near the Double that lies closest to where the
    // speaker is facing.
    ValuableObject LookedAtLoot(PlayerAvatar speaker)
    {
        Vector3 eye = speaker.transform.position + Vector3.up * 1.4f;
        Vector3 facing = speaker.transform.forward;
        ValuableObject best = null;
        // Only loot within 25° of the speaker's facing counts; the closest angle wins.
        float bestAngle = 25f;
        foreach (ValuableObject loot in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (!loot || Vector3.Distance(loot.transform.position, BodyPosition) > 8f) continue;
            PhysGrabObject grab = loot.GetComponent<PhysGrabObject>();
            // Loot already held by a player, without a body, or over 12 in mass is left alone.
            if (!grab || grab.playerGrabbing.Count > 0 || !grab.rb || grab.rb.mass > 12f) continue;
            PhysGrabObjectImpactDetector impact = loot.GetComponent<PhysGrabObjectImpactDetector>();
            if (impact && impact.inCart) continue;
            float angle = Vector3.Angle(facing, Vector3.ProjectOnPlane(loot.transform.position - eye, Vector3.up));
            if (angle < bestAngle) { bestAngle = angle; best = loot; }
        }
        return best;
    }

    void StartHelping(PlayerAvatar partner, PhysGrabObject item, string why)
    {
        helpWith = partner;
        helpItem = item;
        helpUntil = Time.time + 25f;
        // Grip on the far side of the item from the partner.
        Vector3 away = Vector3.ProjectOnPlane(item.rb.worldCenterOfMass - partner.transform.position, Vector3.up);
        // If the partner is within 0.1 m horizontally of the centre, the world forward direction
        // stands in for the away direction.
        Vector3 grip = item.rb.worldCenterOfMass + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 0.3f;
        // The grip is stored in local space so it follows the item as it turns.
        helpGrip = item.rb.transform.InverseTransformPoint(grip);
        var itemPV = item.GetComponent<PhotonView>();
        if (Online && itemPV)
            view.RPC(nameof(LDCarryRPC), RpcTarget.Others, itemPV.ViewID, helpGrip);
        Plugin.Log("Living Double helps " + GameAccess.Name(partner) + " carry something heavy (" + why + ")");
    }

    void StopHelping()
    {
        if (!helpItem)
        {
            helpWith = null;
            return;
        }
        helpItem = null;
        helpWith = null;
        if (Online && !carried) view.RPC(nameof(LDCarryRPC), RpcTarget.Others, -1, Vector3.zero);
    }

    // Keeps helping while the partner still holds the item, or offers help to
    // someone who has been hauling something heavy for a while.
    void AssistTick()
    {
        if (helpItem)
        {
            bool still = helpWith && Living(helpWith) && HeldBy(helpWith) == helpItem;
            // Help ends when the partner lets go or dies, after 25 s, on unmasking, or when a
            // threat appears.
            if (!still || Time.time > helpUntil || routine.Unmasked || routine.Threat.HasValue)
            {
                StopHelping();
                return;
            }
            routine.AssistAt = helpItem.rb.worldCenterOfMass;
            return;
        }
        routine.AssistAt = null;
        if (!Calmly) return;

        PlayerAvatar hauler = null;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (Living(p) && Heavy(HeldBy(p)) && Vector3.Distance(p.transform.position, BodyPosition) < 10f)
            {
                hauler = p;
                break;
            }
        }
        // The waiting time restarts whenever the first hauler found changes; the list order
        // decides who that is.
        if (hauler != heavyHolder)
        {
            heavyHolder = hauler;
            heavySince = Time.time;
        }
        // The item must be hauled for over 3 s, and at most one offer is made each 20 s; the
        // cooldown is spent even when the 45% roll fails.
        if (hauler && Time.time - heavySince > 3f && Time.time >= nextHelpOffer)
        {
            nextHelpOffer = Time.time + 20f;
            if (Random.value < 0.45f) StartHelping(hauler, HeldBy(hauler), "unasked");
        }
        CartSense();
    }

    // Carries half the item's weight at the grip and damps its motion there.
    void HelpPhysics()
    {
        // This is host only; kinematic items are not pushed.
        if (!Host || !helpItem || !helpItem.rb || helpItem.rb.isKinematic) return;
        Rigidbody body = helpItem.rb;
        Vector3 grip = body.transform.TransformPoint(helpGrip);
        // The lift holds half the weight. For example, mass 10 under standard gravity gets about
        // 49 N upward.
        Vector3 lift = -Physics.gravity * body.mass * 0.5f;
        Vector3 damp = -body.GetPointVelocity(grip) * body.mass * 0.8f;
        // Clamping y to zero or below means damping only brakes upward motion and never adds lift
        // beyond the half weight.
        damp.y = Mathf.Min(damp.y, 0f);
        body.AddForceAtPosition(lift + damp, grip, ForceMode.Force);
    }
}
