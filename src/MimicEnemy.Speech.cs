/*
 * Drives a mimic enemy's turning, floating name tag and voice, all read from live game state.
 * TurnSmoothly and UpdateNameTag follow her movement and the local camera. ListenForSpeech and
 * AttendSpeakers watch players' voice activity, while Say packs a request number from context,
 * want, loudness and length bits. Say then takes a clip from the local VoiceMemory, or asks the
 * copied player's client through LDAskRPC under a random ticket; the host checks the answer in
 * LDReplyRPC or LDNoLineRPC and broadcasts it with LDVoiceRPC. Shared fields such as ticket,
 * voiceDeadline, answering, addressing, replyAt and queuedClip carry a request across these calls.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace LivingDouble;

public sealed partial class MimicEnemy : MonoBehaviour
{
    /// <summary>
    /// Turns only her yaw toward where she moves, or where the routine wants her to look, capped in
    /// degrees per second; with neither a motion nor a look target she keeps her heading.
    /// </summary>
    private void TurnSmoothly()
    {
        NavMeshAgent agent = GameAccess.Agent(GameAccess.Nav(enemy));
        // modest turns; sprint speed turns fast enough to read as snapping
        Vector3 toward;
        float maxDegrees;
        // A squared speed of 0.1 is about 0.32 units per second; slower drift counts as standing
        // still, so a LookAt target takes over.
        if (agent != null && agent.enabled && agent.velocity.sqrMagnitude > 0.1f)
        {
            toward = agent.velocity;
            maxDegrees = 540f;
            // strafing while bent toward a friend; straighten out whenever she runs
            Vector3? walkLook = routine?.WalkLook;
            // The walk-look point wins only below 80% of sprint speed; at sprint speed she always
            // faces her travel direction.
            if (walkLook.HasValue && agent.velocity.magnitude < PlayerSpeeds.Sprint * 0.8f)
            {
                Vector3 face = Vector3.ProjectOnPlane(walkLook.Value - enemy.transform.position, Vector3.up);
                // Allows up to 105 degrees between the look point and travel, so she may sidestep
                // or step slightly backward; a point further round is ignored and she faces where
                // she goes.
                if (face.sqrMagnitude > 0.01f && Vector3.Angle(face, Vector3.ProjectOnPlane(toward, Vector3.up)) <= 105f)
                {
                    toward = face;
                    maxDegrees = 420f;
                }
            }
        }
        else if (routine?.LookAt != null)
        {
            toward = routine.LookAt.Value - enemy.transform.position;
            maxDegrees = 420f;
        }
        else
        {
            return;
        }
        // Flattening keeps the body upright: a target above or below her would otherwise tilt her.
        toward = Vector3.ProjectOnPlane(toward, Vector3.up);
        // Guards against a near-zero direction, which LookRotation cannot turn into a heading.
        if (toward.sqrMagnitude < 0.01f)
        {
            return;
        }
        // The step scales with frame time: at 60 frames per second, 540 degrees per second gives
        // about 9 degrees per frame.
        enemy.transform.rotation = Quaternion.RotateTowards(
            enemy.transform.rotation, Quaternion.LookRotation(toward), maxDegrees * Time.deltaTime);
    }

    /// <summary>
    /// Copies the copied player's name onto the enemy's parent and the name tag, only when it
    /// changed; shownName is also what IsMimicLabel and UpdateNameTag test.
    /// </summary>
    private void ShowName()
    {
        PlayerAvatar model = FindModel();
        string name = GameAccess.Name(model);
        // An empty name is skipped, so shownName keeps the last real name rather than blanking the
        // tag.
        if (string.IsNullOrEmpty(name) || name == shownName)
        {
            return;
        }
        shownName = name;
        EnemyParent parent = GameAccess.Parent(enemy);
        if (parent)
        {
            parent.enemyName = name;
        }
        if (nameTag)
        {
            nameTag.SetName(name);
        }
    }

    // Does this floating-text line belong to one of our avatars?
    internal static bool IsMimicLabel(string text)
    {
        // Linear exact-match scan over every live instance; destroyed entries and instances with
        // no name yet never match.
        for (int i = 0; i < All.Count; i++)
        {
            if (All[i] && All[i].shownName != null && All[i].shownName == text)
            {
                return true;
            }
        }
        return false;
    }

    private void UpdateNameTag()
    {
        // The tag needs Hint below 2, a shell with a model, a known name and online play, and then
        // the game's names setting, read by reflection, must also allow it.
        bool visible = Hint < 2 && shell && shell.HasModel && shownName != null && Online;
        if (visible && GameplayManager.instance && NamesSetting != null && !(bool)NamesSetting.GetValue(GameplayManager.instance))
        {
            visible = false;
        }
        if (!visible)
        {
            if (nameTag)
            {
                nameTag.gameObject.SetActive(false);
            }
            return;
        }
        // The tag is created lazily on first need and reused after; if creation fails, the next
        // call tries again.
        if (!nameTag)
        {
            nameTag = MimicNameTag.Create(shownName);
            if (!nameTag)
            {
                return;
            }
        }
        if (!nameTag.gameObject.activeSelf)
        {
            nameTag.gameObject.SetActive(true);
        }
        Vector3? head = shell ? shell.HeadPosition : null;
        // Sits 0.35 units over the head when the shell reports one, else 1.1 units over her body
        // position.
        nameTag.Target = head.HasValue ? head.Value + Vector3.up * 0.35f : BodyPosition + Vector3.up * 1.1f;
        // The look check runs at most every 0.25 seconds, after positioning, so the tag still
        // follows her every frame.
        if (Time.time < nextLookCheck)
        {
            return;
        }
        nextLookCheck = Time.time + 0.25f;
        Camera lens = Camera.main;
        if (!lens)
        {
            return;
        }
        Vector3 to = BodyPosition - lens.transform.position;
        if (to.magnitude > 15f)
        {
            return;
        }
        // With a unit forward vector the cross product's length is her distance from the view ray;
        // 0.5 units at 10 units away is a cone of about 2.9 degrees.
        float offAxis = Vector3.Cross(lens.transform.forward, to).magnitude;
        if (Vector3.Dot(lens.transform.forward, to) <= 0f || offAxis > 0.5f)
        {
            return;
        }
        // The grabbable-object layer is removed from the vision mask, so a carried item between
        // camera and body does not block the check.
        if (Physics.Linecast(lens.transform.position, BodyPosition,
            SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("PhysGrabObject"),
            QueryTriggerInteraction.Ignore))
        {
            return;
        }
        nameTag.Show();
    }

    /// <summary>
    /// Chooses whom her line is addressed to: the lure target while it lives, else the nearest
    /// living player other than the one she copies, else the copied player itself.
    /// </summary>
    private PlayerAvatar PickTarget(PlayerAvatar model)
    {
        if (routine != null && Living(routine.LureTarget))
        {
            return routine.LureTarget; // she is calling someone over; say it to them
        }
        // otherwise talk to the living player nearest to her, other than the one she copies
        PlayerAvatar nearest = null;
        float nearestSqr = float.PositiveInfinity;
        foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
        {
            if (!Living(candidate) || candidate == model)
            {
                continue;
            }
            // Squared distances keep the ordering without a square root.
            float d = (enemy.transform.position - candidate.transform.position).sqrMagnitude;
            if (d < nearestSqr)
            {
                nearestSqr = d;
                nearest = candidate;
            }
        }
        return nearest ? nearest : model;
    }

    // Someone talking nearby keeps her glance on them, like watching a friend talk.
    private void AttendSpeakers(PlayerAvatar model)
    {
        // Offline, only the local player's own recording state counts; online, other players'
        // voice-chat talking flags are read by reflection.
        if (!Online)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (VoiceMemory.Talking && me && Vector3.Distance(me.transform.position, BodyPosition) < 10f)
            {
                routine.Attend(me.transform.position + Vector3.up * 1.4f);
            }
            return;
        }
        // The first talking player within 10 units in list order gets her glance, not the closest
        // one; the copied player is never attended.
        foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
        {
            if (!Living(candidate) || candidate == model || Vector3.Distance(candidate.transform.position, BodyPosition) > 10f)
            {
                continue;
            }
            PlayerVoiceChat voice = VoiceChat.GetValue(candidate) as PlayerVoiceChat;
            if (voice && (bool)Talking.GetValue(voice))
            {
                routine.Attend(candidate.transform.position + Vector3.up * 1.4f);
                return;
            }
        }
    }

    // Someone just stopped talking -> her reply line is queued (skip tiny "mm" bursts)
    private void ListenForSpeech(PlayerAvatar model)
    {
        // Turns the end of someone's speech into at most one pending reply, and feeds PlayStyle
        // with each utterance and any quick answer.
        if (!Plugin.Answer.Value)
        {
            return;
        }
        if (!Online)
        {
            // singleplayer: her own local recording state marks the real player's turn
            int ends = VoiceMemory.SpeechEnds;
            // SpeechEnds is a counter; several ends between two calls collapse into a single
            // reply.
            if (ends == heardEnds)
            {
                return;
            }
            heardEnds = ends;
            if (PlayerAvatar.instance)
            {
                PlayStyle.Of(PlayerAvatar.instance).NoteUtterance();
            }
            PlayerAvatar me = PlayerAvatar.instance;
            if (me && replyAt <= 0f)
            {
                ScheduleReply(speaker: LocalSpeaker, Vector3.Distance(me.transform.position, BodyPosition), late: true);
            }
            return;
        }
        foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
        {
            if (!Living(candidate))
            {
                continue;
            }
            PlayerVoiceChat voice = VoiceChat.GetValue(candidate) as PlayerVoiceChat;
            if (!voice)
            {
                continue;
            }
            // talkStarted holds, per player key, the start time of a turn still in progress; a key
            // present means that player was talking last call.
            int key = KeyOf(candidate);
            bool talking = (bool)Talking.GetValue(voice);
            bool tracked = talkStarted.TryGetValue(key, out float startedAt);
            if (talking && !tracked)
            {
                // a turn begins: a quick reply to the previous one is a rapid answer
                talkStarted[key] = Time.time;
                PlayStyle speakerStyle = PlayStyle.Of(candidate);
                speakerStyle.NoteUtterance();
                // Example: one player stops at 10.0 s and another starts at 12.5 s, giving
                // NoteReply(2.5); the same speaker resuming, or a gap of 4 s or more, does not
                // count.
                if (lastTalkEndKey != key && Time.time - lastTalkEndAt < 4f)
                {
                    speakerStyle.NoteReply(Time.time - lastTalkEndAt);
                }
            }
            else if (!talking && tracked)
            {
                lastTalkEndAt = Time.time;
                lastTalkEndKey = key;
                talkStarted.Remove(key);
                // A turn of 0.5 s or less never gets an answer, and nothing is scheduled while
                // replyAt already holds a pending reply.
                if (Time.time - startedAt > 0.5f && replyAt <= 0f)
                {
                    ScheduleReply(SpeakerOf(candidate), Vector3.Distance(candidate.transform.position, BodyPosition), late: false);
                }
            }
        }
    }

    // the nearest non-mimic monster within reach; beyond arm's length it must be in clear view
    private Vector3? NearestMonster()
    {
        // Starts from a 17-unit limit, so only monsters nearer than that qualify; unspawned
        // parents, herself and other mimics are skipped.
        EnemyDirector director = EnemyDirector.instance;
        if (!director || director.enemiesSpawned == null)
        {
            return null;
        }
        Vector3? chosen = null;
        float best = 17f;
        foreach (EnemyParent parent in director.enemiesSpawned)
        {
            if (!parent || !(bool)ParentSpawned.GetValue(parent))
            {
                continue;
            }
            Enemy other = EnemyOfParent.GetValue(parent) as Enemy;
            if (!other || other == enemy || other.GetComponent<MimicEnemy>())
            {
                continue;
            }
            Vector3 at = other.CenterTransform ? other.CenterTransform.position : other.transform.position;
            float d = Vector3.Distance(at, BodyPosition);
            if (d >= best)
            {
                continue;
            }
            // Within 3 units a monster counts even behind a wall; beyond that the line to its
            // centre must miss WallMask.
            if (d > 3f)
            {
                if (Physics.Linecast(BodyPosition, at,
                    WallMask, QueryTriggerInteraction.Ignore))
                {
                    continue; // a wall hides it
                }
            }
            best = d;
            chosen = at;
        }
        return chosen;
    }

    // Where her group can collect: the truck at the end, else the round's active
    // extraction point; null when there is neither.
    private static Vector3? GatherPoint(bool ending)
    {
        // The truck is used only when ending is true; otherwise, or without a truck, the active
        // extraction point found through reflected round fields.
        if (ending && LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
        {
            return LevelGenerator.Instance.LevelPathTruck.transform.position;
        }
        RoundDirector round = RoundDirector.instance;
        if (round && ExtractionActive != null && (bool)ExtractionActive.GetValue(round))
        {
            ExtractionPoint point = ExtractionCurrent.GetValue(round) as ExtractionPoint;
            if (point)
            {
                return point.transform.position;
            }
        }
        return null;
    }

    // her "put it down here": the active extraction point, else the nearest one
    private Vector3? DropPoint()
    {
        // Passes false so the truck is never chosen; without an active extraction point, falls
        // back to the nearest one within 80 units, scanning every ExtractionPoint in the scene.
        Vector3? gather = GatherPoint(false); // prefer the stable gather point
        if (gather.HasValue)
        {
            return gather;
        }
        Vector3? best = null;
        float bestDistance = 80f;
        foreach (ExtractionPoint point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
        {
            if (!point)
            {
                continue;
            }
            float d = Vector3.Distance(point.transform.position, BodyPosition);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = point.transform.position;
            }
        }
        return best;
    }

    /// <summary>
    /// When the local player is within 20 units, pushes Plugin.LastHeardOther to three seconds from
    /// now.
    /// </summary>
    private void MarkHeard()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me && Vector3.Distance(me.transform.position, BodyPosition) < 20f)
        {
            Plugin.LastHeardOther = Time.time + 3f;
        }
    }

    /// <summary>
    /// Caches the microphone mixer group in a static field; a null result is not cached, so later
    /// calls search again.
    /// </summary>
    private static AudioMixerGroup VoiceMixer()
    {
        if (voiceMixer)
        {
            return voiceMixer;
        }
        PlayerVoiceChat local = PlayerVoiceChat.instance;
        if (local && local.mixerMicrophoneSound)
        {
            return voiceMixer = local.mixerMicrophoneSound;
        }
        // FindObjectsOfTypeAll also sees inactive voice objects, so a mixer can be found before
        // any local voice is active.
        foreach (PlayerVoiceChat voice in Resources.FindObjectsOfTypeAll<PlayerVoiceChat>())
        {
            if (voice.mixerMicrophoneSound)
            {
                return voiceMixer = voice.mixerMicrophoneSound;
            }
        }
        return null;
    }

    // Is any living person close enough to hear her speak?
    private bool AnyoneListening(float range)
    {
        foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
        {
            if (Living(candidate) && Vector3.Distance(candidate.transform.position, BodyPosition) < range)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Speaking is allowed freely offline, while mourning, at Hint 2, or when the copied player is
    /// dead; otherwise only while that player is more than 15 units away.
    /// </summary>
    private bool CanSpeak(PlayerAvatar model)
    {
        if (!Plugin.VoiceOn.Value)
        {
            return false;
        }
        // more real when she does not talk in front of her victim (skipped alone or while hunting)
        if (!Online || mourning || Hint == 2 || !Living(model))
        {
            return true;
        }
        return Vector3.Distance(model.transform.position, BodyPosition) > 15f;
    }

    /// <summary>
    /// Returns 0 when the avatar or its network view is missing.
    /// </summary>
    private static int ActorOf(PlayerAvatar p)
    {
        return p && p.photonView ? p.photonView.OwnerActorNr : 0;
    }

    private void Say(PlayerAvatar model, int request)
    {
        // answering and addressing are cleared before any early return, so they affect only this
        // one request.
        var print = answering; // this speech was a reply (time + pitch of the line she answered)
        answering = null;
        int addressee = addressing; // set when she answered one person in a crowd
        addressing = 0;
        // bits 12-13: loudness; bits 14-15: length (0 any, 1 short, 2 not long, 3 longer)
        if ((request >> 12 & 3) == 0)
        {
            // The low 4 bits hold the context, bits 4-6 the want, bits 12-13 the loudness and
            // bits 14-15 the length. Adding n * 4096 writes n into bits 12-13 only because
            // this block runs when they are still 0; a value above 3 would carry into bits 14-15.
            int context = request & 15;
            if (context == Plugin.CtxDanger || context == Plugin.CtxHurt) // her own call across the level: reads loud
            {
                request += PhraseBank.LoudShout * 4096;
            }
            else
            {
                request += LoudnessFor(context) * 4096;
            }
            // Hiding keeps bits 0-11 and forces loudness 1. This also wipes bits 14-15, so this
            // step must stay before the length block below, which then fills them again.
            if (routine != null && routine.State == Activity.Hide) // she is in hiding and barely audible
            {
                request = (request & 4095) + PhraseBank.LoudQuiet * 4096;
            }
        }
        // A length already set by the caller is kept; this block fills it only when bits 14-15 are
        // zero.
        if ((request >> 14 & 3) == 0)
        {
            int context = request & 15;
            int want = request >> 4 & 7;
            int length = PhraseBank.LengthAny;
            Activity current = routine != null ? routine.State : default(Activity);
            // Danger, hurt, hiding, or asking for a short answer force short lines; prompts get
            // not-long ones; open talk while accompanying, looking, or idle prefers longer ones.
            if (context == Plugin.CtxDanger || context == Plugin.CtxHurt || current == Activity.Hide || want == PhraseBank.WantShortAnswer)
            {
                length = PhraseBank.LengthShort;
            }
            else if (want == PhraseBank.WantPrompt)
            {
                length = PhraseBank.LengthNotLong;
            }
            else if (want == PhraseBank.WantAny && (current == Activity.Accompany || current == Activity.Look || current == default(Activity)))
            {
                length = PhraseBank.LengthLonger;
            }
            // Adding length * 16384 writes bits 14-15. For example, context 6 with no other flags
            // gives 6 + 2 * 4096 + 1 * 16384 = 24582.
            request += length * 16384;
        }
        int[] listeners = ListenersFor(model);
        // While a ticket is pending and its 4-second deadline has not passed, new requests are
        // dropped; after the deadline a stale ticket is overwritten.
        if (ticket != 0 && Time.time < voiceDeadline)
        {
            return; // a line is already being fetched
        }
        // requestedContext is kept so Fallback can pick a stock line from its low 4 bits.
        requestedContext = request;
        if (!Online)
        {
            byte[] own = VoiceMemory.Take(requestedContext, print, null, 0);
            if (own != null)
            {
                Play(own);
                Plugin.Log($"Living Double said a recorded phrase (bank {VoiceMemory.Count})");
                return;
            }
            if (CallLureTarget())
            {
                return;
            }
            // With 10 or more lines in the bank, or a hurt want, she stays silent instead of using
            // a fallback.
            if (VoiceMemory.Count >= 10 || (request >> 4 & 7) == PhraseBank.WantHurt)
            {
                Plugin.Log("Living Double stayed silent (no fitting line)");
                return;
            }
            // Fallback chance shrinks as the bank grows: 3 lines gives 70%, an empty bank always.
            if (Random.value < 1f - VoiceMemory.Count / 10f)
            {
                Fallback(model);
            }
            return;
        }
        // The ticket is never 0, since 0 means no request is pending.
        ticket = Random.Range(1, int.MaxValue);
        voiceDeadline = Time.time + 4f;
        // Without a network owner no one can answer, so the ticket is cleared at once.
        Player owner = model.photonView ? model.photonView.Owner : null;
        if (owner == null)
        {
            ticket = 0;
            if (!CallLureTarget())
            {
                Fallback(model);
            }
            return;
        }
        // The clip goes to every client through LDVoiceRPC, which plays only what the master
        // client sent.
        if (owner.IsLocal) // the host's own mimic, playing the host: skip the network round trip
        {
            ticket = 0;
            byte[] own = VoiceMemory.Take(requestedContext, print, listeners, addressee);
            LogLearned();
            if (own != null)
            {
                spokeWithVoice.Add(identity);
                view.RPC(nameof(LDVoiceRPC), RpcTarget.All, own);
                return;
            }
            if (CallLureTarget())
            {
                return;
            }
            // Same fallback rule as offline, in one condition.
            if (VoiceMemory.Count < 10 && (request >> 4 & 7) != PhraseBank.WantHurt && Random.value < 1f - VoiceMemory.Count / 10f)
            {
                Fallback(model);
            }
            return;
        }
        // Only the copied player's client is asked; a missing print is sent as an empty array,
        // which the receiver treats as no print.
        view.RPC(nameof(LDAskRPC), owner, ticket, requestedContext, print ?? new float[0], listeners, addressee);
    }

    // whoever is near enough to hear her say a call, for the bank's left/right dimension
    private int[] ListenersFor(PlayerAvatar model)
    {
        if (!Online)
        {
            return null;
        }
        List<int> actors = new List<int>();
        foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
        {
            if (Living(candidate) && candidate != model && candidate.photonView &&
                Vector3.Distance(candidate.transform.position, BodyPosition) < 20f)
            {
                actors.Add(candidate.photonView.OwnerActorNr);
            }
        }
        return actors.ToArray();
    }

    // Reaction to a noise she caught: goes to find it instead of carrying on as if deaf
    internal void HeardNoise(Vector3 at, float radius)
    {
        // Reach is the larger of the noise radius and 12: a radius-5 noise is heard up to 12 units
        // away, a radius-30 noise up to 30.
        if (routine == null || !Active || Vector3.Distance(at, BodyPosition) > Mathf.Max(radius, 12f))
        {
            return;
        }
        routine.HeardNoise(at);
    }

    /// <summary>
    /// Reads PhraseBank.LastWhy and LastMatch, which describe the latest Take, so it is called
    /// right after Take.
    /// </summary>
    private static void LogLearned()
    {
        if (Plugin.Verbose.Value && PhraseBank.LastWhy.Length > 0)
        {
            Plugin.Log("Living Double kept quiet: " + PhraseBank.LastWhy);
        }
        if (Plugin.Verbose.Value && PhraseBank.LastMatch > 0.55f)
        {
            Plugin.Log($"Living Double answered with a learned reply " +
                $"(match {PhraseBank.LastMatch:0.00}, {VoiceMemory.LearnedPairs} learned)");
        }
    }

    /// <summary>
    /// Used when no recording fits: first a player's own chat message, else a rare stock line.
    /// </summary>
    private void Fallback(PlayerAvatar model)
    {
        // 1) chat voice: someone's own typed message, in their own voice, their own words
        if (Plugin.UseChat.Value && Time.time >= nextTyped && ChatMemory.Pick(identity, out string words, out string locale))
        {
            // The next chat line waits at least 45 seconds, longer if the player's pace says so:
            // pace 60 gives 48 to 84 seconds.
            nextTyped = Time.time + Mathf.Max(45f, ChatMemory.Pace(identity) * Random.Range(0.8f, 1.4f));
            if (Online)
            {
                // A null locale is sent as an empty string.
                view.RPC(nameof(LDChatRPC), RpcTarget.All, words, locale ?? "");
            }
            else
            {
                SpeakText(words, locale);
            }
            Plugin.Log("Living Double repeated one of their own chat messages");
            return;
        }
        // 2) last resort when the bank is nearly empty: a borrowed sample line (rare)
        if (Time.time < nextStockLine || Random.value > 0.15f)
        {
            return;
        }
        // The cooldown is set before the repeat check, so drawing an already used index still
        // spends it.
        nextStockLine = Time.time + 240f;
        int index = PickLure(requestedContext & 15);
        if (usedStock.Contains(index))
        {
            return;
        }
        usedStock.Add(index);
        // The index encodes row * ChatSlots + slot, decoded here to log the line.
        Plugin.Log("Living Double typed a chat line in their chat voice: " + ChatLines[index / ChatSlots][index % ChatSlots]);
        if (Online)
        {
            view.RPC(nameof(LDLureRPC), RpcTarget.All, index);
        }
        else
        {
            SpeakLure(index);
        }
    }

    /// <summary>
    /// Callers return without a fallback when this holds.
    /// </summary>
    private bool CallLureTarget()
    {
        return routine != null && routine.State == Activity.Lure && Living(routine.LureTarget);
    }

    // A simple call she types as she goes, never the same one twice in a row.
    private int PickLure(int context)
    {
        // A context outside the table falls back to row 0.
        int row = context >= 0 && context < ChatLines.Length ? context : 0;
        int count = ChatLines[row].Length;
        int pick = Random.Range(0, count);
        // Example: with 3 lines and the last pick at slot 2, drawing 2 again moves to slot 0; a
        // row with one line still repeats.
        if (row * ChatSlots + pick == lastLure)
        {
            pick = (pick + 1) % count;
        }
        return lastLure = row * ChatSlots + pick;
    }

    private static bool ValidLure(int index)
    {
        // The index >= 0 test matters: a negative index gives a row at or below 0, which would
        // pass the row bound.
        int row = index / ChatSlots, slot = index % ChatSlots;
        return index >= 0 && row < ChatLines.Length && slot < ChatLines[row].Length;
    }

    // Host-side listener: the real player (on their own device) answers with their recording
    [PunRPC]
    private void LDAskRPC(int askTicket, int request, float[] print, int[] listeners, int addressee, PhotonMessageInfo info)
    {
        // Runs on the copied player's client; only the master client may ask, and only while the
        // voice option is on.
        if (info.Sender == null || !info.Sender.IsMasterClient || !Plugin.VoiceOn.Value)
        {
            return;
        }
        // A print of any length other than PrintSize is dropped to null before it reaches Take.
        byte[] line = VoiceMemory.Take(request, print?.Length == VoiceMemory.PrintSize ? print : null, listeners, addressee);
        LogLearned();
        if (line != null)
        {
            view.RPC(nameof(LDReplyRPC), RpcTarget.MasterClient, askTicket, line);
        }
        else
        {
            view.RPC(nameof(LDNoLineRPC), RpcTarget.MasterClient, askTicket, VoiceMemory.Count,
                PhraseBank.LastWhy.Length > 0 ? PhraseBank.LastWhy : "empty bank");
        }
    }

    [PunRPC]
    private void LDNoLineRPC(int noTicket, int bank, string why, PhotonMessageInfo info)
    {
        // Only the host's current ticket is honoured, so a late answer to an older request is
        // ignored.
        if (!PhotonNetwork.IsMasterClient || noTicket != ticket)
        {
            return;
        }
        ticket = 0;
        answeredOwners.Add(identity);
        if (CallLureTarget())
        {
            return;
        }
        // Fallback uses the remote bank size for its chance and is held back 3 to 6 seconds by
        // nextChatLine.
        if (bank < 10 && Random.value < 1f - bank / 10f && Time.time >= nextChatLine)
        {
            nextChatLine = Time.time + Random.Range(3f, 6f);
            PlayerAvatar model = FindModel();
            if (model)
            {
                Fallback(model);
            }
        }
        if (Plugin.Verbose.Value)
        {
            Plugin.Log($"Living Double: {GameAccess.Name(FindModel())} has no fitting line " +
                $"({bank} lines, {why})");
        }
    }

    // tell the host which version this client runs
    private void SayHello()
    {
        // Only online, non-host clients send their version, and only to the master client.
        if (!Online || Host || PhotonNetwork.LocalPlayer == null)
        {
            return;
        }
        view.RPC(nameof(LDHelloRPC), RpcTarget.MasterClient, Plugin.Version);
    }

    [PunRPC]
    private void LDHelloRPC(string version, PhotonMessageInfo info)
    {
        if (!PhotonNetwork.IsMasterClient || info.Sender == null)
        {
            return;
        }
        // Stored per actor number; a later hello from the same actor replaces the entry.
        versions[info.Sender.ActorNumber] = version;
        Plugin.Log($"Living Double: {info.Sender.NickName} runs version {version}" +
            (version == Plugin.Version ? " (same as host)" : " — DIFFERENT from the host (" + Plugin.Version + "): their mimic voice will not work"));
    }

    [PunRPC]
    private void LDReplyRPC(int replyTicket, byte[] clip, PhotonMessageInfo info)
    {
        // The master client accepts only the pending ticket and only before its 4-second deadline.
        if (!PhotonNetwork.IsMasterClient || ticket == 0 || replyTicket != ticket || Time.time > voiceDeadline)
        {
            return;
        }
        PlayerAvatar model = FindModel();
        // The sender must own the network view of the avatar she currently copies.
        if (!model || !model.photonView || info.Sender == null || model.photonView.OwnerActorNr != info.Sender.ActorNumber)
        {
            return; // only the mimicked player may answer
        }
        // Clips under 4000 bytes or above VoiceMemory.Capacity are refused, and the ticket stays
        // pending until the deadline.
        if (clip == null || clip.Length < 4000 || clip.Length > VoiceMemory.Capacity)
        {
            return;
        }
        // Ticket cleared before the broadcast, so a duplicate reply with the same ticket is
        // rejected.
        ticket = 0;
        spokeWithVoice.Add(identity);
        answeredOwners.Add(identity);
        view.RPC(nameof(LDVoiceRPC), RpcTarget.All, clip);
    }

    [PunRPC]
    private void LDVoiceRPC(byte[] clip, PhotonMessageInfo info)
    {
        if (info.Sender == null || !info.Sender.IsMasterClient)
        {
            return; // only the host may make her speak
        }
        // Same size window as the host applies in LDReplyRPC, checked again on every receiver.
        if (clip == null || clip.Length < 4000 || clip.Length > VoiceMemory.Capacity)
        {
            return; // not a real recording: nothing to play
        }
        Play(clip);
    }

    [PunRPC]
    private void LDLureRPC(int index, PhotonMessageInfo info)
    {
        if (info.Sender == null || !info.Sender.IsMasterClient)
        {
            return;
        }
        // The index is range-checked before SpeakLure uses it.
        if (ValidLure(index))
        {
            SpeakLure(index);
        }
    }

    [PunRPC]
    private void LDChatRPC(string text, string locale, PhotonMessageInfo info)
    {
        // Empty texts and texts over 120 characters are ignored.
        if (info.Sender == null || !info.Sender.IsMasterClient || string.IsNullOrEmpty(text) || text.Length > 120)
        {
            return;
        }
        SpeakText(text, locale);
    }

    [PunRPC]
    private void LDStateRPC(int id, int statePosture, int face, PhotonMessageInfo info)
    {
        if (info.Sender == null || !info.Sender.IsMasterClient)
        {
            return;
        }
        // A new identity means a different copied player, so the shell's current look is cleared.
        if (id != identity)
        {
            identity = id;
            if (shell)
            {
                shell.Clear();
            }
        }
        // statePosture packs state + 16 * posture: 37 gives state 5 and posture 2; posture is
        // clamped to 0-63.
        state = (Activity)Mathf.Clamp(statePosture % 16, 0, 15);
        posture = Mathf.Clamp(statePosture / 16, 0, 63);
        expression = face;
        // Revealing or hunting cuts off any line she is saying.
        if (state == Activity.Reveal || state == Activity.Hunt)
        {
            StopVoice();
        }
    }

    private void SyncHealthBar()
    {
        // Only the host reads real health; other clients get the percentage through LDHealthRPC.
        if (!shell || !Host)
        {
            return;
        }
        EnemyHealth health = GetComponent<EnemyHealth>();
        if (!health || HealthCurrent == null)
        {
            return;
        }
        // Max health is at least 1 to avoid division by zero; current 150 of 200 gives 75, ratio
        // 0.75.
        int maxHealth = Mathf.Max(1, health.health);
        int percent = Mathf.Clamp(Mathf.RoundToInt(100f * (int)HealthCurrent.GetValue(health) / maxHealth), 0, 100);
        shell.HealthRatio = percent / 100f; // the host draws its own bar from this too
        // The RPC is sent only when the whole percent changes, and never offline.
        if (percent == sentHealthPercent || !Online)
        {
            return;
        }
        sentHealthPercent = percent;
        view.RPC(nameof(LDHealthRPC), RpcTarget.Others, percent);
    }

    [PunRPC]
    private void LDHealthRPC(int percent, PhotonMessageInfo info)
    {
        if (info.Sender == null || !info.Sender.IsMasterClient)
        {
            return;
        }
        // The percent is clamped again, so an out-of-range value cannot push the bar past empty or
        // full.
        if (shell)
        {
            shell.HealthRatio = Mathf.Clamp(percent, 0, 100) / 100f;
        }
    }

    private void PlayQueued()
    {
        // Waits until her audio source is idle; the queue holds a single clip.
        if (queuedClip == null || !mouth || mouth.isPlaying)
        {
            return;
        }
        // The queue is cleared before Play.
        byte[] clip = queuedClip;
        queuedClip = null;
        Play(clip);
    }

    private void StopVoice()
    {
        queuedClip = null;
        if (mouth && mouth.isPlaying)
        {
            mouth.Stop();
        }
        // Text-to-speech is stopped only while its expected end is still ahead.
        if (tts && Time.time < speechUntil)
        {
            tts.StopAndClearVoice();
        }
        speechUntil = 0f;
    }

    /// <summary>
    /// Routes her audio source through the copied player's voice mixer group, spectate groups
    /// swapped for live ones, and copies 3D falloff so she fades with distance like a real voice.
    /// </summary>
    private void MatchVoice(PlayerAvatar model)
    {
        PlayerVoiceChat voice = model ? VoiceChat.GetValue(model) as PlayerVoiceChat : null;
        if (!voice)
        {
            voice = PlayerVoiceChat.instance;
        }
        if (!voice)
        {
            // With no voice object at all, only the mixer group is set and no 3D settings are
            // copied.
            foreach (PlayerVoiceChat found in Resources.FindObjectsOfTypeAll<PlayerVoiceChat>())
            {
                if (found.mixerMicrophoneSound)
                {
                    mouth.outputAudioMixerGroup = found.mixerMicrophoneSound;
                    break;
                }
            }
            return;
        }
        AudioSource theirs = VoiceSource.GetValue(voice) as AudioSource;
        AudioMixerGroup route = theirs ? theirs.outputAudioMixerGroup : null;
        if (!route || route == voice.mixerMicrophoneSpectate)
        {
            route = voice.mixerMicrophoneSound;
        }
        mouth.outputAudioMixerGroup = route;
        if (tts)
        {
            AudioSource ttsSource = tts.GetComponent<AudioSource>();
            if (ttsSource && voice.mixerTTSSound && (!ttsSource.outputAudioMixerGroup ||
                ttsSource.outputAudioMixerGroup == voice.mixerTTSSpectate))
            {
                ttsSource.outputAudioMixerGroup = voice.mixerTTSSound;
            }
        }
        // If the copied voice source is missing or mostly 2D, any living player's voice source
        // with spatial blend of at least 0.5 lends its distance settings.
        if (!theirs || theirs.spatialBlend < 0.5f)
        {
            theirs = null;
            foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
            {
                PlayerVoiceChat otherVoice = Living(candidate) ? VoiceChat.GetValue(candidate) as PlayerVoiceChat : null;
                AudioSource source = otherVoice ? VoiceSource.GetValue(otherVoice) as AudioSource : null;
                if (source && source.spatialBlend >= 0.5f)
                {
                    theirs = source;
                    break;
                }
            }
        }
        if (!theirs)
        {
            return;
        }
        mouth.spatialBlend = theirs.spatialBlend;
        mouth.spread = theirs.spread;
        mouth.dopplerLevel = theirs.dopplerLevel;
        mouth.rolloffMode = theirs.rolloffMode;
        mouth.minDistance = theirs.minDistance;
        mouth.maxDistance = theirs.maxDistance;
        // A custom rolloff curve is not covered by the fields above, so it is copied separately.
        if (theirs.rolloffMode == AudioRolloffMode.Custom)
        {
            mouth.SetCustomCurve(AudioSourceCurveType.CustomRolloff, theirs.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
    }
}
