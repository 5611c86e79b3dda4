/*
 * Drives an enemy that passes itself off as a player: this part watches the other players and the
 * round, and turns what it sees into movement, faces and queued voice lines. Reflection handles
 * read private game state such as player health, voice chat, cart contents and the haul goal.
 * SenseEvents samples every player four times a second and compares each sample with the last one;
 * a change calls a React method, which turns the routine toward the spot and may queue a delayed
 * line through SayAfter. ReactionLine later speaks routine requests before that queued line.
 * CartSense and DidEnough decide when it pushes a loaded cart to extraction, ResumeTick returns it
 * to its target after hiding, and TrackTeamTalk feeds SomeoneTalkingNear and TeamPace.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LivingDouble;

public sealed partial class MimicEnemy : MonoBehaviour
{
    private ParticleSystem[] deathEffects = new ParticleSystem[0];
    int identity = -1;
    int lastLure = -1;

    /// <summary>
    /// Handles to private game fields, looked up once. Each can be null if the field is not found,
    /// and the uses in this part check for that before calling GetValue.
    /// </summary>
    static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    static readonly FieldInfo VoiceChat = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
    static readonly FieldInfo VoiceSource = AccessTools.Field(typeof(PlayerVoiceChat), "audioSource");
    static readonly FieldInfo Talking = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");
    internal static readonly List<MimicEnemy> All = new();
    static readonly FieldInfo ParentSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
    static readonly FieldInfo NamesSetting = AccessTools.Field(typeof(GameplayManager), "playerNames");

    readonly Dictionary<int, float> talkStarted = new();
    float lastHeldAt = -100f;
    float lastRammedAt = -100f;
    readonly Dictionary<PlayerAvatar, Vector3> lastPlayerPos = new();
    readonly Dictionary<PlayerAvatar, int> rammingFrames = new();
    int lastHealth = int.MaxValue;
    float lastHurt = -100f;

    /// <summary>
    /// Ten groups of short chat lines; the outer index selects a group and the inner index selects
    /// one line from it.
    /// </summary>
    static readonly string[][] ChatLines =
    {
        new[] { "го", "ну чё", "пошли дальше", "тут пусто", "ок", "давай" },
        new[] { "чё тут", "куда дальше?", "где выход?", "так", "хм" },
        new[] { "тут лут", "о, смотри", "это дорогое?", "несу", "помоги поднять", "аккуратно" },
        new[] { "я тут", "я за тобой", "подожди", "пошли вместе", "ага" },
        new[] { "где все?", "ау", "вы где?", "слышите?", "эй" },
        new[] { "да", "ага", "не", "щас", "ок", "норм", "хз" },
        new[] { "беги!", "тут монстр", "осторожно", "тихо", "валим" },
        new[] { "ай", "больно", "блин" },
        new[] { "он умер?", "блин...", "кто умер?", "капец" },
        new[] { "к грузовику", "пошли сдавать", "всё, уходим", "го на выход" },
    };

    readonly Dictionary<int, Heard> heard = new();
    int replySpeaker = int.MinValue;
    int convoWith = int.MinValue;
    float lastReplyAt = -100f;

    /// <summary>
    /// Whether each player was talking at the last TrackTeamTalk pass; SomeoneTalkingNear reads it
    /// together with talkEnded.
    /// </summary>
    readonly Dictionary<PlayerAvatar, bool> talkingNow = new();
    readonly Dictionary<PlayerAvatar, float> talkEnded = new();
    float lastTalkEndAt = -100f;
    int lastTalkEndKey = int.MinValue;
    static readonly Dictionary<int, KeyValuePair<MimicEnemy, float>> replyClaims = new();
    static readonly Dictionary<int, float> replyClaimDistance = new();
    readonly HashSet<int> spokeWithVoice = new();
    readonly HashSet<int> usedStock = new();
    readonly HashSet<int> silentOwners = new();
    readonly HashSet<int> answeredOwners = new();
    /// <summary>
    /// Times at which any player finished speaking, oldest first. TrackTeamTalk drops entries older
    /// than 120 s and TeamPace counts the rest.
    /// </summary>
    readonly Queue<float> teamLines = new();

    static readonly FieldInfo LowPassFetch = AccessTools.Field(typeof(AudioLowPassLogic), "Fetch");
    static readonly HashSet<AudioSource> Muffled = new();
    static readonly FieldInfo TumbleOf = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    float lastDisguiseChange = -100f;
    float lastEmotionAt = -100f;
    int lastMood = -1;

    /// <summary>
    /// Sentinel for "no jerk scheduled": while cartJerkAt holds float.MaxValue, a check of
    /// Time.time &gt;= cartJerkAt can never pass.
    /// </summary>
    const float SnapBackNotBefore = float.MaxValue;
    float cartJerkAt = SnapBackNotBefore;

    static readonly FieldInfo HealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
    static readonly Dictionary<int, int> timesWorn = new();
    static int lastWorn = int.MinValue;
    readonly List<float[]> recentLines = new();
    int sentIdentity = -2;
    Activity sentState = (Activity)(-1);
    int sentHealthPercent = -1;

    static readonly FieldInfo ExtractionActive = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
    static readonly FieldInfo ExtractionCurrent = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");

    static readonly FieldInfo EnemyOfParent = AccessTools.Field(typeof(EnemyParent), "Enemy");
    static readonly Dictionary<int, string> versions = new();
    /// <summary>
    /// Layer mask for the Default and Wall layers, built once.
    /// </summary>
    static readonly int WallMask = LayerMask.GetMask("Default", "Wall");
    static readonly FieldInfo DollarValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    static readonly FieldInfo CartColliders = AccessTools.Field(typeof(PhysGrabCart), "capsuleColliders");
    static readonly FieldInfo CartSlippery = AccessTools.Field(typeof(PhysGrabCart), "physMaterialSlippery");
    static readonly FieldInfo CartNormal = AccessTools.Field(typeof(PhysGrabCart), "physMaterialNormal");
    static readonly FieldInfo HeadInExtraction = AccessTools.Field(typeof(PlayerDeathHead), "inExtractionPoint");
    static readonly FieldInfo HeadInTruck = AccessTools.Field(typeof(PlayerDeathHead), "inTruck");
    static readonly FieldInfo HingeClosed = AccessTools.Field(typeof(PhysGrabHinge), "closed");
    static readonly FieldInfo HingeBroken = AccessTools.Field(typeof(PhysGrabHinge), "broken");
    static readonly FieldInfo HingeDead = AccessTools.Field(typeof(PhysGrabHinge), "dead");
    static readonly FieldInfo HingeRest = AccessTools.Field(typeof(PhysGrabHinge), "restRotation");
    /// <summary>
    /// Last sampled health, tumble state, alive state and position of each player. SenseEvents
    /// reacts only to a change between two samples, so a player's first sample never triggers a
    /// reaction.
    /// </summary>
    readonly Dictionary<PlayerAvatar, int> seenHealth = new();
    readonly Dictionary<PlayerAvatar, bool> seenTumbling = new();
    readonly Dictionary<PlayerAvatar, bool> seenAlive = new();
    readonly Dictionary<PlayerAvatar, Vector3> seenAt = new();
    readonly Dictionary<PlayerDeathHead, float> handledHeads = new();

    /// <summary>
    /// Five groups of word stems, one group per mood.
    /// </summary>
    static readonly string[][] MoodWords =
    {
        new[] { "angry", "mad", "rage", "annoy" },
        new[] { "sad", "cry", "upset" },
        new[] { "happy", "smile", "joy", "laugh", "glad" },
        new[] { "surpris", "shock", "scare", "fear", "afraid", "wide" },
        new[] { "suspic", "squint", "sly", "sus", "doubt" },
    };

    static readonly FieldInfo GrabbedObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
    static readonly FieldInfo CartItems = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
    static readonly FieldInfo HaulGoal = AccessTools.Field(typeof(RoundDirector), "extractionHaulGoal");
    static readonly FieldInfo HaulNow = AccessTools.Field(typeof(RoundDirector), "currentHaul");
    static readonly FieldInfo HealthOf = AccessTools.Field(typeof(PlayerHealth), "health");

    void CartSense()
    {
        // Runs at most once every 3 s. teamCart is cleared and rebuilt on every pass, so it stays
        // null if no player is pushing a cart nearby.
        if (Time.time < nextCartSense) return;
        nextCartSense = Time.time + 3f;
        teamCart = null;
        foreach (var cart in FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
        {
            var cartObj = cart ? cart.GetComponent<PhysGrabObject>() : null;
            if (!cartObj) continue;
            // A cart held by a player within 30 m counts as the team's cart and is never taken. If
            // there are several, the last one found wins.
            if (cartObj.playerGrabbing.Count > 0 &&
                Vector3.Distance(cart.transform.position, BodyPosition) < 30f)
            {
                teamCart = cart;
                continue;
            }
            // If the items field is missing or is not a collection, the count is 0 and the cart
            // can never qualify.
            var cartItems = CartItems != null ? CartItems.GetValue(cart) as System.Collections.ICollection : null;
            var cartItemCount = cartItems != null ? cartItems.Count : 0;
            bool endingHeadToTruck = SemiFunc.EnemyDirectorEndingHeadToTruck();
            // Reads as ending || (no earlier rolls && share not done && no living player within 8
            // m). During the ending phase the extra gates fall away, and a cart can be taken even
            // with players close by.
            bool gateLift = endingHeadToTruck
                || extractionRolls <= 0 && !DidEnough
                    && !PlayerNear(cart.transform.position, 8f);
            if (cartItemCount >= 2 && cartObj.playerGrabbing.Count == 0 && gateLift &&
                GatherPoint(false).HasValue && cartTarget == null &&
                CartWorthExtracting(cart, cartItems) &&
                Vector3.Distance(cart.transform.position, BodyPosition) < 20f)
            {
                // The roll repeats on every 3 s pass while all gates hold, so at 15% a qualifying
                // cart is taken after about 20 s on average.
                float keenness = endingHeadToTruck ? 0.35f : 0.15f;
                if (UnityEngine.Random.value < keenness)
                {
                    extractionRolls++;
                    // lastCartWorth was set a moment earlier by CartWorthExtracting, so the cart's
                    // value counts toward its share before the cart arrives.
                    hauledByMe += lastCartWorth;
                    cartTarget = cart;
                    // The stand spot is 1.1 m from the cart on the level side facing the body.
                    // Example: body 3 m east of the cart gives a spot 1.1 m east of it.
                    cartSpot = cart.transform.position + Vector3.ProjectOnPlane(
                        BodyPosition - cart.transform.position, Vector3.up).normalized * 1.1f;
                    cartToExtraction = true;
                    routine.Fetch(cartSpot, 0f);
                    Plugin.Log("Living Double takes the loaded cart to the extraction");
                    return;
                }
            }
        }
    }

    // Its own share of the round's haul goal, drawn once the goal is known.
    internal bool DidEnough
    {
        // shareLimit is drawn only once, the first time a positive goal can be read, and then
        // stays fixed. Example: goal 10000 gives a share somewhere between 2500 and 4500.
        get
        {
            if (shareLimit <= 0)
            {
                float goal = 0f;
                var director = RoundDirector.instance;
                if (director && HaulGoal != null)
                {
                    try { goal = Convert.ToSingle(HaulGoal.GetValue(director)); }
                    catch { }
                }
                // Until the goal is known, the share counts as not done, so CartSense's first gate
                // stays open.
                if (goal <= 0f) return false; // no contract figure yet
                shareLimit = goal * UnityEngine.Random.Range(0.25f, 0.45f);
            }
            // During the ending phase this always returns false, whatever has been hauled.
            return hauledByMe >= shareLimit && !SemiFunc.EnemyDirectorEndingHeadToTruck();
        }
    }

    void CountHauled(PhysGrabObject item)
    {
        // Only valuables add to the tally; any other object adds nothing.
        var valuable = item ? item.GetComponent<ValuableObject>() : null;
        if (valuable) hauledByMe += ValueOf(valuable);
        if (Plugin.Verbose.Value)
            Plugin.Log("Living Double has hauled " + hauledByMe.ToString("0") + " of its share " + shareLimit.ToString("0"));
    }

    /// <summary>
    /// Only living players count, and the range is strict: a player exactly at range is not near.
    /// </summary>
    static bool PlayerNear(Vector3 at, float range)
    {
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (Living(player) && Vector3.Distance(player.transform.position, at) < range)
                return true;
        }
        return false;
    }

    bool CartWorthExtracting(PhysGrabCart cart, System.Collections.ICollection items)
    {
        // In the ending phase every cart qualifies. The worth is not weighed here, so
        // lastCartWorth keeps whatever it held before.
        if (SemiFunc.EnemyDirectorEndingHeadToTruck()) return true;
        var director = RoundDirector.instance;
        if (!director || HaulGoal == null || HaulNow == null || items == null) return false;
        float goal, now;
        try
        {
            goal = Convert.ToSingle(HaulGoal.GetValue(director));
            now = Convert.ToSingle(HaulNow.GetValue(director));
        }
        catch { return false; }
        // A goal that is already met (need <= 0) refuses every cart.
        float need = goal - now;
        if (need <= 0) return false;
        float worth = 0f;
        // Entries that are not Components, or that have no ValuableObject, add nothing.
        foreach (var item in items)
        {
            var comp = item as Component;
            var valuableHere = comp ? comp.GetComponent<ValuableObject>() : null;
            if (valuableHere) worth += ValueOf(valuableHere);
        }
        lastCartWorth = worth;
        if (Plugin.Verbose.Value)
            Plugin.Log("Living Double weighs the cart: " + worth.ToString("0") + " in it, " + need.ToString("0") + " still needed");
        // Accepts a cart worth at least 95% of what is still needed. Example: goal 10000 and haul
        // 6000 give need 4000, so a cart worth 3800 passes and one worth 3799 does not.
        return worth >= need * 0.95f;
    }

    /// <summary>
    /// There is one pending slot: a second call before the line is spoken replaces the first
    /// request and its time.
    /// </summary>
    void SayAfter(int request, float delay)
    {
        reactLinePending = true;
        reactLine = request;
        reactLineAt = Time.time + delay;
    }

    void SenseEvents()
    {
        if (Time.time < nextEventPoll || routine == null) return;
        // Polls four times a second at most; every player check below runs on that same beat.
        nextEventPoll = Time.time + 0.25f;

        if (routine.ShowEmotionSoon)
        {
            routine.ShowEmotionSoon = false;
            // A negative index means the disguise has no matching mood, and then no emotion is
            // shown.
            int idx = MoodIndex(FindModel(), UnityEngine.Random.value < 0.5f ? MoodSuspicious : MoodAngry);
            if (idx >= 0) routine.ShowEmotion(10000 + idx + 128 * idx, 2.5f);
        }
        if (routine.WantsSlipAway)
        {
            routine.WantsSlipAway = false;
            var near = NearestLiving();
            // With no living player it walks away from its own position. wantNewFace marks that it
            // should come back with another disguise.
            routine.WalkAway(near ? near.transform.position : BodyPosition);
            wantNewFace = true;
            wantNewFaceSince = Time.time;
            Plugin.Log("Living Double was crowded too long: walks off to come back as somebody else");
        }

        // Reactions are blocked while it is unmasked or holding someone, but the samples below are
        // still updated. That way an event that happens during that time does not fire later.
        bool allowReact = !routine.Unmasked && heldPlayer == null;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p == heldPlayer) continue;
            bool living = Living(p);
            float d = Vector3.Distance(p.transform.position, BodyPosition);

            if (allowReact && seenAlive.TryGetValue(p, out var was) && was && !living)
            {
                // The death spot is the last position recorded while the player was alive, and
                // that spot must be within 25 m.
                if (!seenAt.TryGetValue(p, out var at)) at = p.transform.position;
                if (Vector3.Distance(at, BodyPosition) < 25f)
                    ReactToDeath(p, at);
            }
            seenAlive[p] = living;
            // A dead player's health is forgotten, so after a revive the new health is not
            // compared with the health before death. Their last position is kept.
            if (!living) { seenHealth.Remove(p); continue; }
            seenAt[p] = p.transform.position;

            // If the health field cannot be read, everyone reads as 100 and the hurt check never
            // fires.
            int health = HealthOf != null && p.playerHealth ? (int)HealthOf.GetValue(p.playerHealth) : 100;
            // Health must drop by more than 4 between two samples. Example: 100 to 95 fires (95 <
            // 96), but 100 to 96 does not.
            if (allowReact && seenHealth.TryGetValue(p, out var had) && health < had - 4 && d < 15f)
                ReactToHurt(p, d);
            seenHealth[p] = health;

            bool tumbling = PlayStyle.Flag(PlayStyle.Tumbling, p);
            // Fires only on the change from upright to tumbling, within 10 m.
            if (allowReact && seenTumbling.TryGetValue(p, out var wasTumbling)
                && !wasTumbling && tumbling && d < 10f)
                ReactToFall(p, d);
            seenTumbling[p] = tumbling;
        }
    }

    void ReactToHurt(PlayerAvatar p, float d)
    {
        // The 4 s cooldown is shared with falls and deaths. It is set before React, so a refused
        // React still uses it up.
        if (Time.time < nextEventReaction || UnityEngine.Random.value > 0.65f) return;
        nextEventReaction = Time.time + 4f;
        // Flinching is only possible beyond 5 m; closer up it only looks.
        bool flinch = d > 5f && UnityEngine.Random.value < 0.4f;
        if (!routine.React(p.transform.position + Vector3.up * 1.3f,
                UnityEngine.Random.Range(0.25f, 0.6f), UnityEngine.Random.Range(1.4f, 2.4f), flinch)) return;
        // No line is queued when React refuses.
        if (UnityEngine.Random.value < 0.5f)
            SayAfter(PhraseBank.Request(Plugin.CtxDanger, PhraseBank.WantPrompt, Plugin.CtxHurt, 0, 0), UnityEngine.Random.Range(0.5f, 1f));
        Plugin.Log("Living Double reacts: " + GameAccess.Name(p) + " got hurt");
    }

    void ReactToFall(PlayerAvatar p, float d)
    {
        if (Time.time < nextEventReaction || UnityEngine.Random.value > 0.7f) return;
        nextEventReaction = Time.time + 4f;
        // Yelling only happens when the fallen player is more than 2.5 m away.
        bool yell = d > 2.5f && UnityEngine.Random.value < 0.35f;
        if (!routine.React(p.transform.position + Vector3.up * 0.5f,
                UnityEngine.Random.Range(0.2f, 0.5f), UnityEngine.Random.Range(1.2f, 2f), yell)) return;
        if (UnityEngine.Random.value < 0.25f)
            SayAfter(PhraseBank.Request(0, PhraseBank.WantPrompt, -1, 0, 0), UnityEngine.Random.Range(0.6f, 1.2f));
        Plugin.Log("Living Double reacts: " + GameAccess.Name(p) + " fell over");
    }

    void ReactToDeath(PlayerAvatar p, Vector3 at)
    {
        // Deaths skip the cooldown check and always try to react, then hold off other event
        // reactions for 6 s.
        nextEventReaction = Time.time + 6f;
        if (!routine.React(at + Vector3.up * 0.3f, UnityEngine.Random.Range(0.5f, 1.1f), UnityEngine.Random.Range(3f, 4.5f), true, true)) return;
        if (UnityEngine.Random.value < 0.7f)
            SayAfter(PhraseBank.Request(Plugin.CtxDeath, PhraseBank.WantAny, Plugin.CtxDanger, 0, 0), UnityEngine.Random.Range(0.8f, 1.6f));
        Plugin.Log("Living Double reacts: " + GameAccess.Name(p) + " died");
    }

    internal void ReactToBreak(PhysGrabObject item, Vector3 at)
    {
        if (routine == null || routine.Unmasked || Time.time < nextBreakReaction) return;
        float d = Vector3.Distance(at, BodyPosition);
        bool ownLoot = item && item == carried;
        // A break of the item it carries gets a reaction from any distance. Other breaks count
        // only within 14 m.
        if (!ownLoot && d > 14f) return;
        // Breaks farther than 14 m return before this line, so they do not start the 5 s break
        // cooldown.
        nextBreakReaction = Time.time + 5f;
        if (!ownLoot && UnityEngine.Random.value > 0.85f) return;

        PlayerAvatar holder = null;
        // The holder is the first grabber listed; its own loot never has a holder here.
        if (!ownLoot && item && item.playerGrabbing.Count > 0 && item.playerGrabbing[0])
            holder = item.playerGrabbing[0].playerAvatar;
        // Yelling happens only for an unheld item of someone else's at 3–10 m, with a 30% chance.
        bool yell = !ownLoot && !holder && d > 3f && d < 10f && UnityEngine.Random.value < 0.3f;
        Vector3 faceAt = holder ? holder.transform.position + Vector3.up * 1.4f : at;
        routine.React(faceAt, UnityEngine.Random.Range(0.15f, 0.4f), UnityEngine.Random.Range(1.2f, 2.2f), yell);

        int idx = MoodIndex(FindModel(), UnityEngine.Random.value < 0.6f ? MoodAngry : MoodSad);
        if (idx >= 0) routine.ShowEmotion(10000 + idx + 128 * idx, 2f);

        // If a holder exists but the 50% roll fails, control falls through to the second roll.
        // That roll succeeds 85% of the time for its own loot and 50% otherwise.
        if (holder && UnityEngine.Random.value < 0.5f)
            SayAfter(PhraseBank.Request(Plugin.CtxAnswer, PhraseBank.WantPrompt, Plugin.CtxHurt, 0, 0), UnityEngine.Random.Range(0.5f, 1f));
        else if (UnityEngine.Random.value < (ownLoot ? 0.85f : 0.5f))
            SayAfter(PhraseBank.Request(Plugin.CtxHurt, PhraseBank.WantShortAnswer, -1, 0, 0), UnityEngine.Random.Range(0.3f, 0.7f));
        if (Plugin.Verbose.Value) Plugin.Log("Living Double reacts: loot broke" + (ownLoot ? " (its own)" : ""));
    }

    internal void ReactToExtraction()
    {
        // Celebrates only when a living player is within 25 m to see it.
        if (routine == null || routine.Unmasked) return;
        var near = NearestLiving();
        if (!near || Vector3.Distance(near.transform.position, BodyPosition) > 25f) return;
        routine.Celebrate();
        if (UnityEngine.Random.value < 0.5f)
            SayAfter(PhraseBank.Request(Plugin.CtxExtract, PhraseBank.WantAny, -1, 0, 0), UnityEngine.Random.Range(0.4f, 1f));
        Plugin.Log("Living Double reacts: extraction done");
    }

    void ResumeTick()
    {
        // Edges are found by comparing with lastRoutineState. This must run every tick, or a pass
        // through Hide can be missed.
        var state = routine.State;
        // Remember what it was about to do, the moment it goes to hide.
        if (state == Activity.Hide && lastRoutineState != Activity.Hide)
        {
            // The loot to resume is the valuable it was focused on, or else the valuable it
            // carried alone. The cart is its cart target, or else the cart it was rolling loot to.
            resumeLoot = routine.FocusValuable;
            if (!resumeLoot && carried && plan == CarryPlan.Light)
                resumeLoot = carried.GetComponent<ValuableObject>();
            resumeCart = cartTarget ? cartTarget
                : (carried && plan == CarryPlan.Cart ? rolledCart : null);
            resumeHeavy = heavyGoal ? heavyGoal : loadAfterCart;
            resumeAt = 0f;
            if (Plugin.Verbose.Value && (resumeLoot || resumeCart))
                Plugin.Log("Living Double remembers what it was doing before hiding");
        }
        // ...and come back to it once it stops hiding, if it still can.
        if (state != Activity.Hide && lastRoutineState == Activity.Hide)
        {
            // A resume is scheduled only if a loot or cart target was remembered; the heavy goal
            // alone does not schedule one.
            if (resumeLoot || resumeCart)
                resumeAt = Time.time + UnityEngine.Random.Range(2.5f, 5f);
        }
        lastRoutineState = state;

        if (resumeAt <= 0f || Time.time < resumeAt) return;
        // Resuming is one-shot: the memory is cleared here even if the checks below stop it from
        // acting.
        resumeAt = 0f;
        var backLoot = resumeLoot; var backCart = resumeCart; var backHeavy = resumeHeavy;
        resumeLoot = null; resumeCart = null; resumeHeavy = null;
        bool wants = state == Activity.Look || state == Activity.Lead || state == Activity.Accompany
            || state == Activity.Trail;
        // It resumes only from a calm state while its hands are free, it is still masked and no
        // threat is known.
        if (!wants || carried || helpItem || routine.Unmasked || routine.Threat.HasValue) return;

        // A cart is preferred over loot. The cart must be within 30 m and not grabbed by anyone.
        var resumeCartObj = backCart ? backCart.GetComponent<PhysGrabObject>() : null;
        if (resumeCartObj && resumeCartObj.playerGrabbing.Count == 0 &&
            Vector3.Distance(backCart.transform.position, BodyPosition) < 30f)
        {
            heavyGoal = backHeavy;
            var sideRaw = Vector3.ProjectOnPlane(BodyPosition - backCart.transform.position, Vector3.up);
            // When the body is right above the cart the flat offset has almost no length, so it
            // stands behind itself instead.
            if (sideRaw.sqrMagnitude < 0.01f)
                sideRaw = -enemy.transform.forward;
            cartSpot = backCart.transform.position + sideRaw.normalized * 1.1f;
            cartTarget = backCart;
            routine.Fetch(cartSpot, 0f);
            Plugin.Log("Living Double goes back to the cart it was going for");
        }
        else
        {
            var lootObj = backLoot ? backLoot.GetComponent<PhysGrabObject>() : null;
            var impact = backLoot ? backLoot.GetComponent<PhysGrabObjectImpactDetector>() : null;
            if (lootObj && lootObj.playerGrabbing.Count == 0
                && !(impact && impact.inCart) // it was put away again: don't undo that
                && Vector3.Distance(backLoot.transform.position, BodyPosition) < 25f)
            {
                routine.FetchLoot(backLoot, 0f);
                Plugin.Log("Living Double goes back for the loot it left when it hid");
            }
        }
    }

    bool TalkingNow(PlayerAvatar p)
    {
        // The local player's talking state comes from VoiceMemory; other players' state is read
        // from their voice chat. A missing field reads as not talking.
        if (p == PlayerAvatar.instance) return VoiceMemory.Talking;
        var chat = VoiceChat != null ? VoiceChat.GetValue(p) as PlayerVoiceChat : null;
        return chat && Talking != null && (bool)Talking.GetValue(chat);
    }

    void TrackTeamTalk()
    {
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p) continue;
            // Dead players count as silent, so dying mid-sentence records the end of a line.
            bool now = Living(p) && TalkingNow(p);
            talkingNow.TryGetValue(p, out var was);
            if (was && !now)
            {
                talkEnded[p] = Time.time;
                // Times are enqueued in rising order, so the loop below only needs to check the
                // front of the queue.
                teamLines.Enqueue(Time.time);
            }
            talkingNow[p] = now;
        }
        while (teamLines.Count > 0 && Time.time - teamLines.Peek() > 120f) teamLines.Dequeue();
    }

    bool SomeoneTalkingNear(float range)
    {
        foreach (var pair in talkingNow)
        {
            var p = pair.Key;
            if (!p || Vector3.Distance(p.transform.position, BodyPosition) > range) continue;
            // Still talking, or talked within the last instant.
            if (pair.Value || (talkEnded.TryGetValue(p, out var ended)
                && Time.time - ended < 0.7f))
                return true;
        }
        return false;
    }

    float TeamPace()
    {
        // For the first minute of a level the pace stays neutral.
        if (Time.time - Plugin.LevelStartedAt < 60f) return 1f;
        int alive = 0;
        foreach (var p in SemiFunc.PlayerGetList()) if (Living(p)) alive++;
        // Lines in the last 120 s are halved to give a per-minute rate, then divided per living
        // player. Example: 6 lines with 3 alive gives 1, so the result is 1.3. Quieter teams get
        // larger values, up to 1.9.
        float perPlayer = teamLines.Count / 2f / Mathf.Max(1, alive);
        if (perPlayer < 0.5f) return 1.9f;
        if (perPlayer < 1.5f) return 1.3f;
        if (perPlayer > 6f) return 0.7f;
        return 1f;
    }

    int LoudnessFor(int situation)
    {
        // A known threat within 12 m forces quiet speech, whatever the situation.
        if (routine != null && routine.Threat.HasValue &&
            Vector3.Distance(routine.Threat.Value, BodyPosition) < 12f)
            return PhraseBank.LoudQuiet;
        float nearest = float.PositiveInfinity;
        var model = FindModel();
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!Living(p)) continue;
            // In multiplayer, the player FindModel returns does not count toward the nearest
            // distance.
            if (p == model && SemiFunc.IsMultiplayer()) continue;
            nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, BodyPosition));
        }
        // It shouts only in situations Plugin.CtxCalling, 0 or 3, and only when the nearest
        // counted player is 15–40 m away. With nobody counted the distance stays infinite and the
        // volume is normal.
        if (nearest > 15f && nearest < 40f &&
            (situation == Plugin.CtxCalling || situation == 0 || situation == 3))
            return PhraseBank.LoudShout;
        return PhraseBank.LoudNormal;
    }

    bool ReactionLine(PlayerAvatar model)
    {
        // Requests from the routine are handled in a fixed order: relief, defend, catch-up call,
        // bob line, then the pending reaction. Each flag is cleared before speaking, and at most
        // one line is sent per call.
        if (routine.WantsRelief)
        {
            routine.WantsRelief = false;
            Say(model, PhraseBank.Request(Plugin.CtxDanger, PhraseBank.WantShortAnswer, -1, PhraseBank.LoudQuiet, 0));
            // Each spoken line pushes nextVoice at least 3 s ahead, but never pulls it earlier.
            nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
            return true;
        }
        if (routine.WantsDefend)
        {
            routine.WantsDefend = false;
            Say(model, PhraseBank.Request(Plugin.CtxAnswer, PhraseBank.WantAnswer, -1, 0, 0));
            nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
            return true;
        }
        if (routine.WantsCatchUpCall)
        {
            routine.WantsCatchUpCall = false;
            Say(model, PhraseBank.Request(Plugin.CtxCalling, PhraseBank.WantAny, -1, PhraseBank.LoudShout, 0));
            nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
            return true;
        }
        if (routine.WantsBobLine)
        {
            routine.WantsBobLine = false;
            Say(model, PhraseBank.Request(Plugin.CtxAnswer, PhraseBank.WantShortAnswer, -1, 0, 0));
            nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
            return true;
        }
        if (!reactLinePending || Time.time < reactLineAt) return false;
        reactLinePending = false;
        // The pending line is cleared even when it is dropped. Dropping happens if it comes due
        // more than 3 s late or after it has been unmasked.
        if (Time.time - reactLineAt > 3f || routine.Unmasked) return false; // too late to mean anything now
        Say(model, reactLine);
        nextVoice = Mathf.Max(nextVoice, Time.time + 3f);
        return true;
    }
}
