/*
 * Decides, step by step, what one mimic enemy does next. The owning code calls Tick with a player,
 * or null, and Tick works through a fixed priority order: hiding from Threat, a lure in progress,
 * an assist spot, pending reactions, returning after splitting off, stuck handling, the strike,
 * stalk and lure checks, and finally a switch on State. Begin is the only place State changes, and
 * it also resets until, begun, speed and, outside Explore, Posture, so every transition goes
 * through it; Route and Stop drive the nav agent and feed Arrived. Per-player trust and suspicion,
 * scaled by the difficulty hint and the level Phase, decide when a Trusted player may be struck.
 * Speech, jumps, tumbles, trips and door closing happen elsewhere: this class raises the Wants
 * flags and sets nullable points such as TripTowards and CloseDoorNear for the owning code to act
 * on, and reports where to face through LookAt and WalkLook.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LivingDouble
{
    /// <summary>
    /// What the double is doing. It walks the level between points on its own, looks at things,
    /// keeps near the players, hides from monsters, and turns on a lone player it has come to trust.
    /// </summary>
    internal sealed class MimicRoutine
    {
        /// <summary>
        /// The enemy it drives. Its transform supplies Feet and the forward direction used for
        /// facing, sidesteps and fallback directions throughout.
        /// </summary>
        private readonly Enemy enemy;
        /// <summary>
        /// Navigation wrapper taken once in the constructor. Route, Stop, speed overrides and
        /// destination reads all go through it, or through the NavMeshAgent that GameAccess.Agent
        /// returns for it.
        /// </summary>
        private readonly EnemyNavMeshAgent nav;
        /// <summary>
        /// Point it faces while in Look, or in Inspect once arrived. Look, Fetch, Inspect, StareAt,
        /// Converse and the Look scan in Tick all set it.
        /// </summary>
        private Vector3 focus;
        /// <summary>
        /// Player it was last near. Tick replaces it, and resets socialTime, whenever it is handed
        /// a different player or that player is more than 9 m away.
        /// </summary>
        private PlayerAvatar companion;
        private float socialTime;
        private float nextExpression;
        /// <summary>
        /// Time the current state is due to end. Begin sets it from the duration, and Hunt hits,
        /// Converse and EndConversation move it.
        /// </summary>
        private float until;
        /// <summary>
        /// Time the current state began. Hunt speed steps, speed tapering, the Retreat arrival
        /// check and the empty-gather check measure from it.
        /// </summary>
        private float begun;
        /// <summary>
        /// Damage dealt per hit, clamped to 0..500 in the constructor.
        /// </summary>
        private readonly int damage;
        /// <summary>
        /// Earliest time it may strike: construction time plus the peaceful seconds, with negative
        /// values counted as zero.
        /// </summary>
        private readonly float eligible;
        /// <summary>
        /// stuckSince, stuckGoal and progress drive stuck handling in Tick: progress is the last
        /// position it moved 0.35 m away from, stuckSince when that happened, and stuckGoal the
        /// destination saved before a sidestep.
        /// </summary>
        private float stuckSince;
        private Vector3 stuckGoal;
        private Vector3 progress;
        /// <summary>
        /// When set, a Hunt hit calls this with the player and damage instead of hurting the player
        /// directly.
        /// </summary>
        internal System.Action<PlayerAvatar, int> Hit;
        /// <summary>
        /// The Wants flags are only raised here for the owning code to act on; this class clears
        /// none of them except WantsLureCall in Begin and WantsWarning in the freeze and
        /// hide-with-someone paths.
        /// </summary>
        internal bool WantsChallenge;
        internal bool WantsWarning;
        internal bool WantsLureCall;
        internal bool WantsNoiseLine;
        private float nextNoise;
        /// <summary>
        /// Point near which a door should be shut. Set when luring starts, on reveal, when stalking
        /// starts and once inside a closet.
        /// </summary>
        internal Vector3? CloseDoorNear;
        /// <summary>
        /// Grows by 0.4 each Tick while it is within 6 m of a player who has nobody else within 7
        /// m, and drops to 0 otherwise.
        /// </summary>
        private float aloneWith;
        private float nextLure;
        private float nextLureCall;
        private float nextStalk;
        private float nextTrip;
        /// <summary>
        /// TripTowards and TripVictim name a player to be pushed and the monster position to push
        /// them toward. They are set when fleeing starts or while hiding, and not cleared here.
        /// </summary>
        internal Vector3? TripTowards;
        /// <summary>
        /// While set, Tick keeps it 1.6 m from this spot facing it. Only hiding, a lure in progress
        /// and a pending pounce or unmasked state take priority over this.
        /// </summary>
        internal Vector3? AssistAt;
        internal PlayerAvatar TripVictim;
        /// <summary>
        /// pouncePending holds a pounce between Pounce and the Reveal that Tick starts once the
        /// clock passes pounceAt.
        /// </summary>
        private bool pouncePending;
        private float pounceAt;
        /// <summary>
        /// ambushAt opens the window that Suspect arms and ambushGiveUp closes it 30 s later. 0 in
        /// ambushAt means no ambush is armed.
        /// </summary>
        private float ambushAt;
        private float ambushGiveUp;
        /// <summary>
        /// Next time a Hunt hit may land. Reset to 0 on reveal so the first contact hits at once.
        /// </summary>
        private float nextStrike;
        private int huntHits;
        /// <summary>
        /// Time of the last successful Route, set to 0 by Stop. Arrived stays false for 0.8 s after
        /// it.
        /// </summary>
        private float routedAt;
        /// <summary>
        /// Until this time ShowEmotion's expression is held, and random expression changes wait.
        /// </summary>
        private float emotionUntil;
        /// <summary>
        /// Player habits used for gait, crouch, tumble and jump odds. It may be null, in which case
        /// fixed fallbacks apply.
        /// </summary>
        internal PlayStyle Style;
        /// <summary>
        /// Its own posture: 0 standing, 1 crouched, 2 crawling. Posture returns the copied posture
        /// instead while mirrorUntil is ahead.
        /// </summary>
        private int posture;
        internal bool WantsTumble;
        internal bool WantsJump;
        internal Vector3? LeapAt;
        private float nextLeap;
        private float nextTumbleRoll;
        /// <summary>
        /// Centre of the area it is going over after reaching a new place, and how many more points
        /// around it to visit there.
        /// </summary>
        private Vector3 sweepCenter;
        private int sweepLeft;
        /// <summary>
        /// walkLookAt and walkLookUntil hold the glance PlanWalkLook picked, and nextWalkLook paces
        /// new picks.
        /// </summary>
        private Vector3 walkLookAt;
        private float walkLookUntil;
        private float nextWalkLook;
        /// <summary>
        /// nextFidget paces WaitAround's fidgets, stepUntil ends a small step, and fidgetLook with
        /// fidgetLookUntil holds a glance.
        /// </summary>
        private float nextFidget;
        private float stepUntil;
        private float fidgetLookUntil;
        /// <summary>
        /// Next time Tick checks for another mimic close by: 3 s between checks, 15 s after it
        /// walked away from one.
        /// </summary>
        private float nextApart;
        private Vector3 fidgetLook;
        private float nextScan;
        /// <summary>
        /// Time the map is put away; 0 when the map is not out. Begin clears it, so only Roam and
        /// Look set it after their Begin.
        /// </summary>
        private float mapUntil;
        /// <summary>
        /// Time a bob ends; Bobbing reads it.
        /// </summary>
        private float bobUntil;
        /// <summary>
        /// stareSince, starer and nextChallenge track a player staring straight at it in Habits.
        /// </summary>
        private float stareSince;
        /// <summary>
        /// pauseUntil, resumeTo and paused hold Hesitate's brief stop and the destination it goes
        /// back to.
        /// </summary>
        private float pauseUntil;
        private float nextChallenge;
        private PlayerAvatar starer;
        private Vector3 resumeTo;
        private bool paused;
        /// <summary>
        /// bobBackAt is when CrouchSpam's answering bob starts, 0 when none is due; nextBobBack
        /// spaces them 6 s apart.
        /// </summary>
        private float bobBackAt;
        private float nextBobBack;
        private float nextDefend;
        internal bool WantsDefend;
        internal bool WantsSlipAway;
        internal bool WantsCatchUpCall;
        internal bool WantsBobLine;
        internal bool ShowEmotionSoon;
        internal Vector3? Threat;
        /// <summary>
        /// Threat position when hiding began. Hiding faces it and scores spots from it, and keeps
        /// using it once Threat is cleared.
        /// </summary>
        private Vector3 threatSeen;
        /// <summary>
        /// Posture to take once at the hiding spot.
        /// </summary>
        private int hidePosture;
        /// <summary>
        /// Whether the chosen spot hides it from sight: a closet, or a nook with posture above 0.
        /// Covered spots are abandoned only when the monster sees it within 6 m, open ones whenever
        /// the monster is within 12 m.
        /// </summary>
        private bool hideCovered;
        /// <summary>
        /// FindNook reports the side of its chosen spot with low cover through coverDir;
        /// candidateCover is scratch for the spot being scored; hideCoverDir is the value BeginHide
        /// keeps for facing.
        /// </summary>
        private Vector3 coverDir;
        private Vector3 candidateCover;
        private Vector3 hideCoverDir;
        /// <summary>
        /// 0 while a threat is known, otherwise the time it vanished. HideTick ends hiding 5 s
        /// after that.
        /// </summary>
        private float threatGoneAt;
        /// <summary>
        /// Door position of the closet it is hiding in, with doorShut keeping the shut request to
        /// once per hide.
        /// </summary>
        private Vector3? hideDoor;
        private bool doorShut;
        /// <summary>
        /// Crouched player it is hiding beside, or null.
        /// </summary>
        private PlayerAvatar hideBuddy;
        /// <summary>
        /// float.MaxValue means giving the buddy away is armed and gets its 4 to 9 s timer on
        /// arrival; PositiveInfinity means never, since the clock can never pass it.
        /// </summary>
        private float giveAwayAt;
        internal bool WantsWhisper;
        internal bool WantsGiveAway;
        internal Vector3 GiveAwaySpot;
        /// <summary>
        /// Until this time the Look scan leaves focus alone, so a stare is not turned aside.
        /// </summary>
        private float holdFocusUntil;
        /// <summary>
        /// Point a pending or running reaction is about.
        /// </summary>
        private Vector3 reactPoint;
        internal bool WantsRelief;
        /// <summary>
        /// Point Face set, returned by LookAt when no attention is active. Route clears it.
        /// </summary>
        private Vector3? look;
        /// <summary>
        /// attention and attentionUntil hold a short glance that wins over look in LookAt while it
        /// is free to turn.
        /// </summary>
        private Vector3 attention;
        private float attentionUntil;
        /// <summary>
        /// Set by EndConversation so the default branch roams as soon as the shortened Look ends.
        /// </summary>
        private bool wrapUp;
        /// <summary>
        /// Player whose posture it copies, with the last posture seen on them, the copied posture
        /// and how long the copy lasts.
        /// </summary>
        private PlayerAvatar mirrorOf;
        private int mirrorPosture;
        private int mirrorSeen;
        private float mirrorUntil;
        /// <summary>
        /// Time the pending posture copy applies.
        /// </summary>
        private float mirrorAt;
        /// <summary>
        /// Next time Mirror may look where the watcher is looking.
        /// </summary>
        private float nextGaze;
        /// <summary>
        /// Group centre at the previous Trail step, used to tell whether the group moved.
        /// </summary>
        private Vector3 lastCentroid;
        /// <summary>
        /// peekBack is where it backs off to once seen while peeking; peekSeen records that it was
        /// seen.
        /// </summary>
        private Vector3 peekBack;
        private bool peekSeen;
        /// <summary>
        /// Whether the one ambush allowed per gather has been used.
        /// </summary>
        private bool gatherAmbushTried;
        /// <summary>
        /// Whether the watcher was grounded on the last Mirror step, so a jump is copied only on
        /// the step they leave the ground.
        /// </summary>
        private bool mirrorGrounded = true;
        /// <summary>
        /// Last greet time per player. Greet waits at least 40 s before greeting the same player
        /// again.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> greeted = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// -1 when no copied posture is waiting, otherwise the posture to take at mirrorAt.
        /// </summary>
        private int mirrorPending = -1;
        /// <summary>
        /// 2 on Easy, 0 on Hard and 1 for any other value, compared ignoring case. Higher values
        /// give higher trust thresholds, lower trip, shove and give-away odds, and longer delays
        /// before copying.
        /// </summary>
        private int hint => string.Equals(Plugin.Difficulty, "Easy", System.StringComparison.OrdinalIgnoreCase) ? 2 : string.Equals(Plugin.Difficulty, "Hard", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1;

        /// <summary>
        /// Changed only in Begin.
        /// </summary>
        public Activity State { get; private set; }
        /// <summary>
        /// Values 1 to 9999 are random rolls, 10000 and above are copied gesture codes from
        /// MirrorGestures, and anything else comes from ShowEmotion.
        /// </summary>
        public int Expression { get; private set; }

        /// <summary>
        /// True in the states where it keeps quiet: revealing, hunting, retreating, peeking and
        /// stalking.
        /// </summary>
        internal bool Silent =>
            State == Activity.Reveal || State == Activity.Hunt || State == Activity.Retreat || State == Activity.Peek || State == Activity.Stalk;

        /// <summary>Which voice line it uses for what it is doing. 0 is none of the special ones.</summary>
        internal int VoiceContext
        {
            get
            {
                // Look gives 1, Inspect and Carry 2, Accompany and Trail 3. The remaining cases
                // return named Plugin contexts, and any other state gives 0.
                switch (State)
                {
                    case Activity.Look:
                        return 1;
                    case Activity.Inspect:
                    case Activity.Carry:
                        return 2;
                    case Activity.Accompany:
                    case Activity.Trail:
                        return 3;
                    case Activity.Isolate:
                        return Plugin.CtxCalling;
                    case Activity.Gather:
                        // CtxExtract only while the level is ending. Otherwise gathering uses the
                        // same context as Isolate and Lure.
                        return Ending ? Plugin.CtxExtract : Plugin.CtxCalling;
                    case Activity.Hide:
                        return Plugin.CtxDanger;
                    case Activity.Lure:
                        return Plugin.CtxCalling;
                    case Activity.Stalk:
                        return Plugin.CtxDanger;
                    default:
                        return 0;
                }
            }
        }

        // Falls back to the enemy's position when there is no body.
        private Vector3 Body => GameAccess.Body(enemy) ? GameAccess.Body(enemy).transform.position : enemy.transform.position;
        /// <summary>
        /// Root position of the enemy, used for navigation targets and level points. Body is used
        /// for sight lines and for distances to players.
        /// </summary>
        private Vector3 Feet => enemy.transform.position;

        /// <summary>
        /// Move speed for the current state, set by Begin and adjusted in Tick. While it is 0, Tick
        /// leaves the agent's speed as it is.
        /// </summary>
        private float speed = 1.8f;
        /// <summary>
        /// Trust per player, built by staying near them while calm. The entry of a player killed in
        /// a hunt is removed.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> trust = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// Suspicion per player, raised by outside calls and by long stares. On Hard and Normal a
        /// value of 5 or more also makes a player Trusted.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> suspicion = new Dictionary<PlayerAvatar, float>();

        /// <summary>
        /// Starts in Observe for 4 s at speed 0, so the first Ticks only face the player until they
        /// come within 5 m or the time runs out; then it roams.
        /// </summary>
        public MimicRoutine(Enemy enemy, int damage, int peaceful, string difficulty)
        {
            this.enemy = enemy;
            nav = GameAccess.Nav(enemy);
            this.damage = Mathf.Clamp(damage, 0, 500);
            eligible = Time.time + Mathf.Max(0, peaceful);
            Begin(Activity.Observe, 4f, 0f);
        }

        /// <summary>
        /// Reveals almost at once with only 0.2 s of stillness. It is still refused during the hunt
        /// cooldown, or while revealing, hunting or already pouncing.
        /// </summary>
        internal void Expose()
        {
            Pounce(0.2f);
        }

        /// <summary>
        /// Ignores null or destroyed players. Amounts simply add, with no cap, and a negative
        /// amount lowers trust.
        /// </summary>
        internal void AddTrust(PlayerAvatar p, float amount)
        {
            if (!p)
            {
                return;
            }

            trust[p] = TrustOf(p) + amount;
        }

        private float TrustOf(PlayerAvatar p)
        {
            // 0 for a null player or one with no entry.
            return p && trust.TryGetValue(p, out float value) ? value : 0f;
        }

        /// <summary>
        /// Ignores null or destroyed players; otherwise adds to the running value and, with verbose
        /// logging, logs the new total.
        /// </summary>
        internal void AddSuspicion(PlayerAvatar p, float amount)
        {
            if (!p)
            {
                return;
            }

            // current stays 0 when the player has no entry.
            suspicion.TryGetValue(p, out float current);
            suspicion[p] = current + amount;
            if (Plugin.Verbose.Value)
            {
                Plugin.Log($"Living Double: {GameAccess.Name(p)} is suspicious ({current + amount:0})");
            }
        }

        private float SuspicionOf(PlayerAvatar p)
        {
            // 0 for a null player or one with no entry.
            return p && suspicion.TryGetValue(p, out float value) ? value : 0f;
        }

        /// <summary>
        /// Sum over every player with an entry, 0 when there are none.
        /// </summary>
        internal float SuspicionTotal
        {
            get
            {
                float total = 0f;
                foreach (float value in suspicion.Values)
                {
                    total += value;
                }

                return total;
            }
        }

        internal void ForgetSuspicion() => suspicion.Clear();

        /// <summary>
        /// Non-public fields read by reflection through Harmony's AccessTools. Each is null when
        /// the field is not found, and every use here checks for that first.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Gestures = AccessTools.Field(typeof(PlayerAvatar), "playerExpressions");
        private static readonly System.Reflection.FieldInfo DoorBroken = AccessTools.Field(typeof(PhysGrabHinge), "broken");
        private static readonly System.Reflection.FieldInfo DoorDead = AccessTools.Field(typeof(PhysGrabHinge), "dead");

        /// <summary>
        /// -1 so the first read of Phase always logs.
        /// </summary>
        private int loggedPhase = -1;

        /// <summary>
        /// 0 early, 1 middle, 2 late. Early it is the one the players rely on, late it is the one
        /// that relies on surprise.
        /// </summary>
        internal int Phase
        {
            get
            {
                // Seconds since the level started, as recorded by Plugin.
                float elapsed = Time.time - Plugin.LevelStartedAt;
                // Example: 100 s in gives 0, 200 s gives 1 and 600 s gives 2; Ending gives 2 at
                // any time.
                int value = Ending || elapsed > 540f ? 2 : elapsed < 150f ? 0 : 1;
                // Logs only when the phase changes, although Phase is read many times each Tick.
                if (value != loggedPhase)
                {
                    loggedPhase = value;
                    Plugin.Log("Living Double enters the " + (value == 1 ? "middle" : value == 0 ? "early (helpful)" : "late (bold)") + " phase");
                }

                return value;
            }
        }

        /// <summary>
        /// All three must hold: the peaceful period is over, the cooldown Retreat sets after a hunt
        /// has passed, and it is past the early phase.
        /// </summary>
        private bool CanStrike(float now) => now >= eligible && now >= huntCooldown && Phase > 0;

        // Late in the level it needs half the trust and half the time alone.
        private float Bold => Phase == 2 ? 0.5f : 1f;

        /// <summary>
        /// The trust needed is 24 on Easy, 14 on Normal and 8 on Hard, times Bold. Example: Normal
        /// in the late phase needs 14 × 0.5 = 7.
        /// </summary>
        private bool Trusted(PlayerAvatar p) => TrustOf(p) >= (hint == 2 ? 24f : hint == 1 ? 14f : 8f) * Bold || (hint < 2 && SuspicionOf(p) >= 5f);

        /// <summary>
        /// Time a copied jump is due, 0 when none is.
        /// </summary>
        private float mirrorJumpAt;

        /// <summary>
        /// A noise it heard close by. It turns toward the noise, and sometimes goes to see what
        /// made it.
        /// </summary>
        internal void HeardNoise(Vector3 at)
        {
            // Only while calm, not pouncing and not gathering; a noise it accepts starts an 8 s
            // pause before the next one counts.
            float now = Time.time;
            if (!Calm || pouncePending || now < nextNoise || State == Activity.Gather)
            {
                return;
            }

            float range = Vector3.Distance(at, Body);
            // Noises closer than 2 m or further than 25 m are ignored, and they do not start the 8
            // s pause.
            if (range > 25f || range < 2f)
            {
                return;
            }

            nextNoise = now + 8f;
            // A short glance at a point half a metre above the noise.
            attention = at + Vector3.up * 0.5f;
            attentionUntil = now + UnityEngine.Random.Range(1.2f, 2.2f);
            if (UnityEngine.Random.value < 0.3f)
            {
                WantsNoiseLine = true;
            }

            // Between 3 and 18 m it walks over 40% of the time. Otherwise, while exploring, half
            // the time it stops and looks toward the noise for 1.2 to 2.2 s.
            if (range > 3f && range < 18f && UnityEngine.Random.value < 0.4f)
            {
                Fetch(at, 0f);
                Plugin.Log("Living Double goes to see what made that noise");
            }
            else if (State == Activity.Explore && UnityEngine.Random.value < 0.5f)
            {
                Stop();
                Begin(Activity.Look, UnityEngine.Random.Range(1.2f, 2.2f), 0f);
                // Set after Begin so the Look faces the noise rather than nothing.
                focus = at;
            }
        }

        /// <summary>
        /// Player being lured. Begin keeps it only through Lure, a Look started while a pounce is
        /// pending, Reveal and Hunt, and clears it on any other state.
        /// </summary>
        internal PlayerAvatar LureTarget { get; private set; }

        private void BeginLure(PlayerAvatar target)
        {
            // It stops and crouches where it stands; the first call is requested at once, later
            // ones every 4 to 7 s from Tick, and the lure gives up after 20 s.
            Stop();
            Begin(Activity.Lure, 20f, 0f);
            LureTarget = target;
            nextLureCall = Time.time + UnityEngine.Random.Range(4f, 7f);
            WantsLureCall = true;
            Posture = 1;
            // Asks for a door to be shut near its own spot.
            CloseDoorNear = Body;
            Plugin.Log("Living Double calls " + GameAccess.Name(target) + " and waits out of sight");
        }

        /// <summary>Whether anyone could see what it does next.</summary>
        private bool WitnessNearby(PlayerAvatar target)
        {
            // Anyone within 7 m of the target counts as a witness straight away; otherwise only
            // another living player within 7 m of the double with a clear line to it.
            if (!Isolated(target))
            {
                return true;
            }

            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p != target && MimicEnemy.Living(p) && Vector3.Distance(Body, p.transform.position) < 7f && CanSee(p))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CanSee(PlayerAvatar p)
        {
            // Line from 1.4 m above the player's feet to its body, blocked only by colliders on
            // the Default layer and never by triggers.
            Vector3 eyes = p.transform.position + Vector3.up * 1.4f;
            return !Physics.Linecast(eyes, Body, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// It drifts off to a part of the level that is away from the given point rather than
        /// staying next to it.
        /// </summary>
        internal void WalkAway(Vector3 from)
        {
            // Refused while not calm, while pouncing or while gathering.
            if (!Calm || pouncePending || State == Activity.Gather)
            {
                return;
            }

            // Begin comes first so that Route's routedAt belongs to this Explore.
            Begin(Activity.Explore, UnityEngine.Random.Range(10f, 16f), PlayerSpeeds.Walk);
            Posture = 0;
            // Tries level points 10 to 25 m away, best placed away from the given point; if none
            // can be reached it roams normally.
            if (!RouteAwayFrom(from, 10f, 25f))
            {
                Roam();
            }
        }

        /// <summary>
        /// Drops the unmasked flag and tries to trail the group, falling back to roaming when the
        /// group is too near, too far or absent.
        /// </summary>
        internal void Rejoin()
        {
            Unmasked = false;
            if (!BeginTrail())
            {
                Roam();
            }
        }

        /// <summary>
        /// Ignored while revealing or hunting; otherwise any pending pounce is cancelled before it
        /// leaves.
        /// </summary>
        internal void Flee()
        {
            if (State == Activity.Hunt || State == Activity.Reveal)
            {
                return;
            }

            pouncePending = false;
            Leave();
        }

        private void Pounce(float stillness)
        {
            // A second call while revealing, hunting or already pending does nothing, so stillness
            // and pounceAt are not pushed back.
            if (State == Activity.Reveal || State == Activity.Hunt || pouncePending)
            {
                return;
            }

            // Refused during the 8 s cooldown Retreat sets.
            if (Time.time < huntCooldown)
            {
                return;
            }

            provoked = true;
            pouncePending = true;
            pounceAt = Time.time + stillness;
            Stop();
            // Look lasts 0.5 s longer than the stillness, so it is still in Look when Tick turns
            // the pending pounce into Reveal; Begin keeps LureTarget for this Look.
            Begin(Activity.Look, stillness + 0.5f, 0f);
        }

        /// <summary>
        /// True from a pounce until the hunt ends.
        /// </summary>
        internal bool Urgent => pouncePending || State == Activity.Reveal || State == Activity.Hunt;

        internal void Suspect()
        {
            // Arms an ambush: from 5 to 12 s from now until 30 s after that, Tick pounces on a
            // player within 5 m who is alone or not facing it.
            ambushAt = Time.time + UnityEngine.Random.Range(5f, 12f);
            ambushGiveUp = ambushAt + 30f;
        }

        internal void Leave()
        {
            // A second call while already retreating does nothing, so the 20 s timer is not
            // restarted.
            if (State == Activity.Retreat)
            {
                return;
            }

            Begin(Activity.Retreat, 20f, PlayerSpeeds.Sprint);
            Vector3 leavePoint = default;
            // When no leave point is found it still sprints in Retreat, with whatever path it
            // already had.
            if (SemiFunc.EnemyLeavePoint(enemy, ref leavePoint))
            {
                Route(leavePoint);
            }
        }

        private void Retreat()
        {
            // Leaving company: social time and the provoked flag are reset.
            socialTime = 0f;
            provoked = false;
            Begin(Activity.Retreat, 7f, PlayerSpeeds.Sprint);

            // Away from where the nearby players are, on average.
            Vector3 from = Feet;
            // Average position of living players within 20 m. Example: players at x = 2 and x = 6
            // give x = 4, so it runs from x = 4; with nobody near it runs from its own feet.
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (MimicEnemy.Living(p) && Vector3.Distance(p.transform.position, Feet) < 20f)
                {
                    sum += p.transform.position;
                    count++;
                }
            }

            if (count > 0)
            {
                from = sum / count;
            }

            // 8 s before it can pounce again.
            huntCooldown = Time.time + 8f;
            Vector3 leavePoint = default;
            NavMeshAgent agent = GameAccess.Agent(nav);
            string how = "far point";
            // Three fallbacks in turn: the best level point 10 to 25 m away, then the enemy leave
            // point, then a straight line.
            if (!RouteAwayFrom(from, 10f, 25f))
            {
                how = "leave point";
                if (!SemiFunc.EnemyLeavePoint(enemy, ref leavePoint) || !Route(leavePoint))
                {
                    // 8 m directly away from the players' average, or opposite its own facing when
                    // it stands on that average; the partial route accepts a target it cannot
                    // fully reach.
                    Vector3 away = Vector3.ProjectOnPlane(Feet - from, Vector3.up);
                    if (away.sqrMagnitude < 0.01f)
                    {
                        away = -enemy.transform.forward;
                    }

                    how = Route(Feet + away.normalized * 8f, true) ? "straight away" : "NO ROUTE";
                }
            }

            // Logs which route worked and the agent's state, which helps when a retreat goes
            // nowhere.
            Plugin.Log("Living Double retreats (" + how
                + ", agent " + (agent && agent.enabled ? "on" : "off")
                + (agent && agent.enabled && agent.isOnNavMesh ? ", on navmesh" : ", off navmesh")
                + ", stopped " + nav.IsStopped() + ")");
        }

        private bool RouteAwayFrom(Vector3 danger, float min, float max)
        {
            // Level points within min..max metres of its feet.
            List<LevelPoint> points = SemiFunc.LevelPointGetWithinDistance(Feet, min, max);
            if (points == null || points.Count == 0)
            {
                return false;
            }

            // A copy, so the list SemiFunc returned is not changed.
            List<LevelPoint> ranked = new List<LevelPoint>(points);
            ranked.RemoveAll(p => !p);
            // Highest score first, ignoring destroyed points.
            ranked.Sort((a, b) => Score(b, danger).CompareTo(Score(a, danger)));
            // Only the best six are tried, to limit reachability checks.
            for (int i = 0; i < Mathf.Min(6, ranked.Count); i++)
            {
                if (Route(ranked[i].transform.position))
                {
                    return true;
                }
            }

            return false;
        }

        private float Score(LevelPoint p, Vector3 danger)
        {
            // Far from the danger counts most, and each metre it has to walk costs 0.3. Example: a
            // point 20 m from danger and 10 m away scores 17; one 15 m from danger and 3 m away
            // scores 14.1.
            return Vector3.Distance(p.transform.position, danger) - 0.3f * Vector3.Distance(p.transform.position, Feet);
        }

        private bool FarPointFrom(Vector3 danger, float min, float max, out Vector3 best)
        {
            best = Feet;
            float bestScore = float.NegativeInfinity;
            List<LevelPoint> points = SemiFunc.LevelPointGetWithinDistance(Feet, min, max);
            if (points == null)
            {
                return false;
            }

            foreach (LevelPoint point in points)
            {
                if (!point)
                {
                    continue;
                }

                float score = Score(point, danger);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = point.transform.position;
                }
            }

            return bestScore > float.NegativeInfinity;
        }

        private static bool Isolated(PlayerAvatar target)
        {
            // True when no other living player is within 7 m of the target; whether the target
            // itself is alive is not checked here.
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p && p != target && MimicEnemy.Living(p) && Vector3.Distance(p.transform.position, target.transform.position) < 7f)
                {
                    return false;
                }
            }

            return true;
        }

        private bool Route(Vector3 point, bool partial = false)
        {
            // A partial route may snap to the navmesh up to 6 m from the point, a full one only
            // 2.5 m.
            float reach = partial ? 6f : 2.5f;
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, reach, GameAccess.Agent(nav).areaMask))
            {
                return false;
            }

            // A full route also requires the snapped point to be reachable within 1 m; partial
            // routes skip this.
            if (!partial && !nav.CanReach(hit.position, 1f))
            {
                return false;
            }

            // Clears the point set by Face, so LookAt returns null unless attention is active.
            LookAt = null;
            nav.SetDestination(hit.position);
            // Starts the 0.8 s window in which Arrived reports false.
            routedAt = Time.time;
            return true;
        }

        private void Stop()
        {
            nav.ResetPath();
            // With routedAt at 0, Arrived no longer waits and reads the agent at once.
            routedAt = 0f;
        }

        private bool Arrived
        {
            get
            {
                // A route set moments ago is not read as finished before the agent has had time to
                // take it up.
                if (Time.time - routedAt < 0.8f)
                {
                    return false;
                }

                NavMeshAgent agent = GameAccess.Agent(nav);
                // Also true when the agent is disabled or off the navmesh, so states waiting for
                // arrival do not wait forever.
                return !agent.enabled || !agent.isOnNavMesh
                    || (!agent.pathPending && (!agent.hasPath || agent.remainingDistance <= agent.stoppingDistance + 0.45f));
            }
        }

        private void Begin(Activity state, float duration, float moveSpeed)
        {
            // A Lure call request never survives into another state.
            if (state != Activity.Lure)
            {
                WantsLureCall = false;
            }

            // Keeping LureTarget through the pounce, Reveal and Hunt makes Tick chase the lured
            // player rather than the one it is handed.
            if (state != Activity.Lure && !(state == Activity.Look && pouncePending) && state != Activity.Reveal && state != Activity.Hunt)
            {
                LureTarget = null;
            }

            // Explore is left alone because Roam picks the gait, and its posture, before Begin
            // runs; Inspect crouches with a chance of Crouch × 2 clamped to 0.03..0.4, or 0.05
            // without a Style.
            if (state != Activity.Explore)
            {
                Posture = state == Activity.Inspect
                    && UnityEngine.Random.value < Mathf.Clamp(Style != null ? Style.Crouch * 2f : 0.05f, 0.03f, 0.4f) ? 1 : 0;
            }

            // Any map left out from the previous state is put away.
            mapUntil = 0f;
            if (Plugin.Verbose.Value && state != State)
            {
                Plugin.Log("Living Double: " + State + " -> " + state
                    + (companion ? " (near " + GameAccess.Name(companion) + ", trust " + TrustOf(companion).ToString("0") + ")" : ""));
            }

            // The only place State changes.
            State = state;
            until = Time.time + duration;
            begun = Time.time;
            speed = moveSpeed;
            // A new random expression from 1 to 9999, unless ShowEmotion is holding one.
            if (Time.time >= emotionUntil)
            {
                Expression = UnityEngine.Random.Range(1, 10000);
            }
        }

        /// <summary>
        /// Holds this expression for the given seconds: Begin, Greet and MirrorGestures leave it
        /// alone until then.
        /// </summary>
        internal void ShowEmotion(int expression, float seconds)
        {
            Expression = expression;
            emotionUntil = Time.time + seconds;
            nextExpression = emotionUntil;
        }

        /// <summary>0 standing, 1 crouched, 2 crawling. A copied posture wins while it lasts.</summary>
        internal int Posture
        {
            // A posture copied by Mirror wins while mirrorUntil is ahead; setting Posture only
            // changes its own posture underneath.
            get => Time.time < mirrorUntil ? mirrorPosture : posture;
            private set => posture = value;
        }

        private float PickGait()
        {
            // Without a Style it uses a PlayStyle built with its defaults.
            PlayStyle style = Style ?? new PlayStyle();
            float roll = UnityEngine.Random.value;
            Posture = 0;
            // Example: with Crawl 0.1 and Crouch 0.2, a roll below 0.08 crawls, one below 0.28
            // crouches, and anything higher walks or sprints.
            if (roll < style.Crawl * 0.8f)
            {
                Posture = 2;
                return PlayerSpeeds.Crawl;
            }

            if (roll < style.Crawl * 0.8f + style.Crouch)
            {
                Posture = 1;
                return PlayerSpeeds.Crouch;
            }

            // Sprint odds are Sprint × 1.2 clamped to 0.05..0.7.
            return UnityEngine.Random.value < Mathf.Clamp(style.Sprint * 1.2f, 0.05f, 0.7f) ? PlayerSpeeds.Sprint : PlayerSpeeds.Walk;
        }

        internal bool Unmasked { get; private set; }

        private void Roam()
        {
            // Roaming always means it is back in disguise.
            Unmasked = false;
            // PickGait runs before Begin, and Begin leaves Posture alone for Explore, so the
            // gait's posture stands.
            Begin(Activity.Explore, UnityEngine.Random.Range(9f, 19f), PickGait());

            // Sometimes it walks slowly with the map out.
            if (Posture == 0 && UnityEngine.Random.value < 0.35f)
            {
                // 35% of standing roams have the map out for 4 to 8 s at 0.55 × walking speed;
                // Tick restores walking speed when the map goes away.
                mapUntil = Time.time + UnityEngine.Random.Range(4f, 8f);
                speed = PlayerSpeeds.Walk * 0.55f;
            }

            // Tumble odds are Tumble × 3 capped at 0.25, with at least 25 s between tumbles, and
            // only while standing.
            if (Style != null && Posture == 0 && Time.time >= nextTumbleRoll && UnityEngine.Random.value < Mathf.Clamp(Style.Tumble * 3f, 0f, 0.25f))
            {
                WantsTumble = true;
                nextTumbleRoll = Time.time + 25f;
            }

            // A ±10% spread so consecutive roams differ in pace.
            speed *= UnityEngine.Random.Range(0.9f, 1.1f);
            // Candidate level points 5 to 26 m from its feet.
            List<LevelPoint> points = SemiFunc.LevelPointGetWithinDistance(Feet, 5f, 26f);

            // After reaching a new area it goes over a few points around it before moving on.
            bool sweeping = sweepLeft > 0 && Vector3.Distance(Feet, sweepCenter) < 16f;
            // It is sweeping while points of the current area remain and it is still within 16 m
            // of that area's centre.
            if (points != null && points.Count > 0)
            {
                // A 6% chance, outside sweeps, to prefer points behind it.
                bool turnBack = !sweeping && UnityEngine.Random.value < 0.06f;
                Vector3 ahead = Vector3.ProjectOnPlane(enemy.transform.forward, Vector3.up).normalized;
                List<LevelPoint> candidates = new List<LevelPoint>();
                Dictionary<LevelPoint, float> scores = new Dictionary<LevelPoint, float>();
                foreach (LevelPoint point in points)
                {
                    if (!point)
                    {
                        continue;
                    }

                    Vector3 offset = Vector3.ProjectOnPlane(point.transform.position - Feet, Vector3.up);
                    float range = offset.magnitude;
                    // Cosine between its facing and the point: 1 straight ahead, -1 straight
                    // behind.
                    float along = range > 0.01f ? Vector3.Dot(offset / range, ahead) : 0f;
                    // 0 for a point just visited, rising to 1 over 120 s; unvisited points count
                    // as 1.
                    float fresh = visited.TryGetValue(point, out float seenAt) ? Mathf.Clamp01((Time.time - seenAt) / 120f) : 1f;
                    // Fresh points, points ahead and points about 13 m away win. Example: an
                    // unvisited point 13 m straight ahead scores 4.5 plus up to 1.5 random; one
                    // visited 60 s ago and 13 m behind scores about 0.
                    float score = 3f * fresh + 1.5f * (turnBack ? -along : along) - 0.08f * Mathf.Abs(range - 13f) + UnityEngine.Random.Range(0f, 1.5f);
                    if (sweeping)
                    {
                        float fromCenter = Vector3.Distance(point.transform.position, sweepCenter);
                        // During a sweep it prefers points about 7 m away, with +2 inside 11 m of
                        // the centre and -6 outside.
                        score = 3f * fresh - 0.3f * Mathf.Abs(range - 7f) + UnityEngine.Random.Range(0f, 1.5f) + (fromCenter < 11f ? 2f : -6f);
                    }

                    scores[point] = score;
                    candidates.Add(point);
                }

                // Highest score first.
                candidates.Sort((a, b) => scores[b].CompareTo(scores[a]));
                // Only the best five are tried.
                for (int i = 0; i < Mathf.Min(5, candidates.Count); i++)
                {
                    Vector3 target = candidates[i].transform.position;
                    Vector3 side = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(target - Feet, Vector3.up).normalized);
                    // First a point up to 1.2 m to either side so paths vary, then the point
                    // itself.
                    if (!Route(target + side * UnityEngine.Random.Range(-1.2f, 1.2f)) && !Route(target))
                    {
                        continue;
                    }

                    // Recorded only once a route to it succeeded.
                    visited[candidates[i]] = Time.time;
                    if (turnBack && Plugin.Verbose.Value)
                    {
                        Plugin.Log("Living Double turns back as if it forgot something");
                    }

                    // A sweep point uses up one of the remaining ones without starting a new area.
                    if (sweeping)
                    {
                        sweepLeft--;
                        return;
                    }

                    // A new area: its centre and 2 to 4 points to go over around it.
                    sweepCenter = target;
                    sweepLeft = UnityEngine.Random.Range(2, 5);
                    if (Plugin.Verbose.Value)
                    {
                        Plugin.Log("Living Double heads for a new area and will go over it");
                    }

                    return;
                }
            }

            // No point found or none reachable: it stops and looks around instead.
            Look();
        }

        /// <summary>Where it glances while walking, if anywhere.</summary>
        internal Vector3? WalkLook => Time.time < walkLookUntil && Calm && !pouncePending ? walkLookAt : (Vector3?)null;

        /// <summary>
        /// Chooses the glance that WalkLook reports. It runs only while calm and not pouncing,
        /// every 1.2 to 3.5 s, and half of those times it chooses nothing.
        /// </summary>
        private void PlanWalkLook(PlayerAvatar player, float distance, float now)
        {
            if (!Calm || pouncePending || now < nextWalkLook)
            {
                return;
            }

            nextWalkLook = now + UnityEngine.Random.Range(1.2f, 3.5f);
            if (UnityEngine.Random.value > 0.5f)
            {
                return;
            }

            Vector3 ahead = Vector3.ProjectOnPlane(enemy.transform.forward, Vector3.up).normalized;
            // A player within 7 m gets a 1 to 2.4 s look at head height 45% of the time.
            if (player && distance < 7f && UnityEngine.Random.value < 0.45f)
            {
                walkLookAt = player.transform.position + Vector3.up * 1.4f;
                walkLookUntil = now + UnityEngine.Random.Range(1f, 2.4f);
                return;
            }

            // Otherwise a glance 45 to 100° to a random side, 5 m ahead and 1.2 m up.
            walkLookAt = Feet + Quaternion.Euler(0f, (UnityEngine.Random.value < 0.5f ? -1 : 1) * UnityEngine.Random.Range(45f, 100f), 0f) * ahead * 5f + Vector3.up * 1.2f;
            walkLookUntil = now + UnityEngine.Random.Range(0.6f, 1.6f);
        }

        // Fidgeting in place while it waits: a hop, a bob, a small step or a look around.
        private void WaitAround(PlayerAvatar player, float now)
        {
            // Each fidget roll: below 0.06 jumps, below 0.25 bobs, below 0.42 takes a small step
            // if one can be routed, below 0.75 looks around, and otherwise does nothing.
            if (now >= nextFidget)
            {
                nextFidget = now + UnityEngine.Random.Range(1.5f, 4f);
                float roll = UnityEngine.Random.value;
                Vector3 ahead = Vector3.ProjectOnPlane(enemy.transform.forward, Vector3.up).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, ahead);
                if (roll < 0.06f)
                {
                    WantsJump = true;
                }
                else if (roll < 0.25f)
                {
                    bobUntil = now + UnityEngine.Random.Range(0.6f, 1.2f);
                }
                else if (roll < 0.42f && Route(Feet + side * UnityEngine.Random.Range(-1.2f, 1.2f) + ahead * UnityEngine.Random.Range(-0.6f, 0.6f)))
                {
                    stepUntil = now + 1.2f;
                }
                else if (roll < 0.75f)
                {
                    fidgetLook = Feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-140f, 140f), 0f) * ahead * 4f;
                    fidgetLookUntil = now + UnityEngine.Random.Range(0.8f, 1.8f);
                }
            }

            // Any path it has is dropped once the 1.2 s step is over; this also keeps it still
            // between fidgets.
            if (now >= stepUntil)
            {
                Stop();
            }

            // A fidget glance wins over facing the player.
            if (now < fidgetLookUntil)
            {
                Face(fidgetLook);
                return;
            }

            if (player)
            {
                Face(player.transform.position);
            }
        }

        /// <summary>
        /// 60% of looks bring out the map for 5 to 8 s; the rest last 1 to 2 s plus 0.6 s per hint
        /// level.
        /// </summary>
        private void Look()
        {
            bool map = UnityEngine.Random.value < 0.6f;
            float seconds = map ? UnityEngine.Random.Range(5f, 8f) : UnityEngine.Random.Range(1f, 2f) + hint * 0.6f;
            Begin(Activity.Look, seconds, 0f);
            // The map is out for 55 to 70% of the look.
            mapUntil = map ? Time.time + seconds * UnityEngine.Random.Range(0.55f, 0.7f) : 0f;
            Stop();
            // Faces a point 4 m away within 100° of its facing.
            focus = Feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-100f, 100f), 0f) * enemy.transform.forward * 4f;
        }

        /// <summary>
        /// True only in Look or Explore before mapUntil.
        /// </summary>
        internal bool MapOut => (State == Activity.Look || State == Activity.Explore) && Time.time < mapUntil;

        internal bool Bobbing => Time.time < bobUntil;

        /// <summary>
        /// The states in which it acts as an ordinary teammate; trust, mirroring, habits and most
        /// reactions run only in these.
        /// </summary>
        private bool Calm =>
            State == Activity.Explore || State == Activity.Look || State == Activity.Accompany || State == Activity.Trail
            || State == Activity.Observe || State == Activity.Gather;

        /// <summary>
        /// Records the greeting first so the 40 s gap holds, then jumps 20% of the time and
        /// otherwise bobs for 0.9 to 1.6 s.
        /// </summary>
        private void Greet(PlayerAvatar p, float now)
        {
            greeted[p] = now;
            if (UnityEngine.Random.value < 0.2f)
            {
                WantsJump = true;
            }
            else
            {
                bobUntil = now + UnityEngine.Random.Range(0.9f, 1.6f);
            }

            // Skipped while ShowEmotion holds an expression.
            if (Time.time >= emotionUntil)
            {
                Expression = UnityEngine.Random.Range(1, 10000);
            }

            Attend(p.transform.position + Vector3.up * 1.4f);
            // While exploring it stops for a 2 s look at them.
            if (State == Activity.Explore)
            {
                Stop();
                Begin(Activity.Look, 2f, 0f);
            }
        }

        // Someone crouching up and down at it while facing it gets a bob back.
        private void CrouchSpam(PlayerAvatar p, float d, bool facing, float now)
        {
            // Counts crouch changes with a decay of 0.2 per call. Example: four changes on four
            // calls give 1, 1.8, 2.6, then 3.4, which reaches 3.
            bool crouching = PlayStyle.Flag(PlayStyle.Crouching, p);
            crouchToggles.TryGetValue(p, out float toggles);
            toggles = Mathf.Max(0f, toggles - 0.2f);
            if (lastCrouch.TryGetValue(p, out bool was) && was != crouching)
            {
                toggles++;
            }

            lastCrouch[p] = crouching;
            crouchToggles[p] = toggles;
            // Answers only within 8 m when the player faces within about 41° of it, at most once
            // per 6 s.
            if (toggles >= 3f && d < 8f && facing && now >= nextBobBack)
            {
                crouchToggles[p] = 0f;
                nextBobBack = now + 6f;
                // The bob starts 0.3 to 0.7 s later plus 0.2 s per hint level; Habits starts it.
                bobBackAt = now + UnityEngine.Random.Range(0.3f, 0.7f) + 0.2f * hint;
                Attend(p.transform.position + Vector3.up * 1.2f);
                if (UnityEngine.Random.value < 0.25f)
                {
                    WantsBobLine = true;
                }
            }
        }

        /// <summary>
        /// One behavior step for the given player, who may be null. Earlier branches return before
        /// later ones, so the order here is the priority.
        /// </summary>
        public void Tick(PlayerAvatar player)
        {
            float now = Time.time;

            // Running from a monster: freezing, hiding next to a crouched teammate, running to a
            // teammate, or hiding in a closet or nook.
            if (State == Activity.Hide || (Threat.HasValue && !Unmasked && State != Activity.Retreat))
            {
                // Only when hiding starts: the choice of how to hide runs once, and after that
                // HideTick alone drives it until it leaves Hide.
                if (State != Activity.Hide)
                {
                    pouncePending = false;
                    // 99 stands for no player so the trip check fails.
                    float playerDistance = player ? Vector3.Distance(player.transform.position, Body) : 99f;

                    // Trip odds are 0 on Easy, 0.12 on Normal and 0.25 on Hard, at most once per
                    // 120 s, only for a player within 4 m and after the early phase.
                    float tripChance = hint == 2 ? 0f : hint == 1 ? 0.12f : 0.25f;
                    if (player && playerDistance < 4f && Threat.HasValue && Phase > 0 && now >= nextTrip && UnityEngine.Random.value < tripChance)
                    {
                        nextTrip = now + 120f;
                        TripTowards = Threat.Value;
                        TripVictim = player;
                    }
                    else
                    {
                        // Without a trip it asks for a warning; the freeze and hide-with-someone
                        // paths take that back.
                        WantsWarning = true;
                    }

                    // A trip skips freezing and buddy hiding and goes straight to a hiding spot.
                    if (TripVictim)
                    {
                        BeginHide();
                    }
                    else if (!BeginFreeze() && !BeginHideWithSomeone(now) && !BeginRunToTeam())
                    {
                        BeginHide();
                    }
                }

                // Always sprint-capable while hiding, even when frozen.
                nav.OverrideAgent(PlayerSpeeds.Sprint, 20f, 0.45f);
                HideTick(now);
                return;
            }

            // It called someone to where it is hiding, and reveals when they come close.
            if (!ReferenceEquals(LureTarget, null))
            {
                // From here on the lured player replaces the given one, so the pounce, Reveal and
                // Hunt that follow chase the lured player. The test uses the plain C# reference
                // rather than Unity's destroyed-object check, so a destroyed target still enters
                // this block.
                player = LureTarget;

                // The lure or its pounce is dropped if the target is gone, someone could see, or a
                // monster is near; unmasked it retreats, otherwise it goes back to roaming.
                if (!MimicEnemy.Living(player) || ((State == Activity.Lure || pouncePending) && (WitnessNearby(player) || Threat.HasValue)))
                {
                    pouncePending = false;
                    if (Unmasked)
                    {
                        Retreat();
                    }
                    else
                    {
                        Roam();
                    }

                    return;
                }

                // Outside Lure, for example during Reveal or Hunt, it falls through with the lured
                // player in hand.
                if (State == Activity.Lure)
                {
                    if (now >= until)
                    {
                        Roam();
                        return;
                    }

                    Face(player.transform.position);
                    // Pounces only within 4.5 m and with a clear line from the player to it.
                    if (Vector3.Distance(Body, player.transform.position) < 4.5f && CanSee(player))
                    {
                        Pounce(0.3f);
                        return;
                    }

                    // Repeats the call every 4 to 7 s while waiting.
                    if (now >= nextLureCall)
                    {
                        nextLureCall = now + UnityEngine.Random.Range(4f, 7f);
                        WantsLureCall = true;
                    }

                    return;
                }
            }

            // While it is assisting at a spot it stays close beside it and faces it.
            if (AssistAt.HasValue && !Unmasked && !pouncePending)
            {
                // Started once; its 30 s duration does not end the assist, since this block
                // returns before any state check.
                if (State != Activity.Accompany)
                {
                    Begin(Activity.Accompany, duration: 30f, moveSpeed: PlayerSpeeds.Walk);
                }

                Vector3 spot = AssistAt.Value;
                // The side of the spot it is already on, or behind itself when standing right on
                // it.
                Vector3 away = Vector3.ProjectOnPlane(Body - spot, Vector3.up);
                if (away.sqrMagnitude < 0.01f)
                {
                    away = -enemy.transform.forward;
                }

                Vector3 near = spot + away.normalized * 1.6f;
                // It walks only when more than 1.2 m off its place beside the spot and otherwise
                // stands still.
                if (Vector3.Distance(Feet, near) > 1.2f)
                {
                    speed = PlayerSpeeds.Walk;
                    nav.OverrideAgent(speed, 20f, 0.6f);
                    Route(near, true);
                }
                else
                {
                    Stop();
                }

                Face(spot);
                return;
            }

            // Something happened nearby. It stares at it, or goes over to look.
            if (ReactTick(now))
            {
                return;
            }

            // It wandered off on its own a little while ago and is catching up again.
            if (SplitReturn(now))
            {
                return;
            }

            // When hunting it runs fast at first and slows down over time.
            if (State == Activity.Hunt)
            {
                // Example: 1 s into the hunt it moves at 6.5, at 3 s at 5.2, and from 4 s on at
                // 3.2.
                speed = now - begun < 1.5f ? 6.5f : now - begun < 4f ? 5.2f : 3.2f;
            }
            else if (speed > PlayerSpeeds.Walk * 1.3f && now - begun > 4f)
            {
                // Any state other than Hunt that started faster than 1.3 × walking speed drops to
                // walking speed once it is more than 4 s old.
                speed = PlayerSpeeds.Walk;
            }

            // Once it puts the map away it walks at normal speed again.
            if (State == Activity.Explore && mapUntil > 0f && now >= mapUntil && speed > 0f && speed < PlayerSpeeds.Walk * 0.6f)
            {
                speed = PlayerSpeeds.Walk;
            }

            if (speed > 0f)
            {
                // While a copied crouch or crawl lasts its speed is capped at crouching or
                // crawling speed.
                nav.OverrideAgent(Time.time < mirrorUntil
                    ? Mathf.Min(speed, mirrorPosture == 2 ? PlayerSpeeds.Crawl : PlayerSpeeds.Crouch)
                    : speed, 20f, 0.6f);
            }

            // Infinity when there is no player, so every distance check fails.
            float distance = player ? Vector3.Distance(Body, player.transform.position) : float.PositiveInfinity;
            bool arrived = Arrived;

            // Social time counts only for continuous company with the same player.
            if (player != companion || distance > 9f)
            {
                companion = player;
                socialTime = 0f;
            }

            if (player && distance < 6f && (State == Activity.Accompany || State == Activity.Look))
            {
                // Copies gestures only within 6 m while accompanying or looking.
                socialTime += 0.4f;
                MirrorGestures(player, now);
            }

            // Being near a person while calm builds their trust in it.
            if (player && distance < 8f && Calm && !pouncePending)
            {
                // Example: staying 4 m away adds 0.6 per Tick, so on Normal, with a threshold of
                // 14, about 24 calm Ticks make a player Trusted.
                AddTrust(player, distance < 5f ? 0.6f : 0.3f);
            }

            // Stuck checks run only while it has somewhere to go and a speed.
            if (!arrived && speed > 0f)
            {
                // Moving 0.35 m from the last recorded spot counts as progress and resets the
                // stages.
                if (Vector3.Distance(progress, Body) > 0.35f)
                {
                    progress = Body;
                    stuckSince = now;
                    stuckStage = 0;
                }
                else
                {
                    float jammed = now - stuckSince;

                    // Stage 1: after 1 s without progress it asks to jump.
                    if (stuckStage == 0 && jammed > 1f)
                    {
                        stuckStage = 1;
                        WantsJump = true;
                    }
                    else if (stuckStage == 1 && jammed > 2f)
                    {
                        // Stage 2: after 2 s it saves its destination and sidesteps 1.6 m to a
                        // random side and slightly back.
                        stuckStage = 2;

                        // It steps sideways around the obstacle and then carries on.
                        stuckGoal = nav.GetDestination();
                        Vector3 sideways = Vector3.Cross(Vector3.up, enemy.transform.forward)
                            * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                        Route(Feet + sideways * 1.6f - enemy.transform.forward * 0.4f, partial: true);
                        // Resumes the saved destination 0.9 s later.
                        unstickAt = now + 0.9f;
                    }
                    else if (stuckStage >= 2 && jammed > 4f)
                    {
                        // After 4 s with no progress it gives up on the route and roams, except
                        // while hunting.
                        stuckSince = now;
                        stuckStage = 0;
                        if (State != Activity.Hunt)
                        {
                            Roam();
                            return;
                        }
                    }
                }
            }
            else
            {
                // Arrived or stopped is not stuck. Stage 2 is kept so the resume step below still
                // runs when the sidestep finishes.
                stuckSince = now;
                if (stuckStage < 2)
                {
                    stuckStage = 0;
                }
            }

            // Stage 3 means it has gone back to the saved destination; progress resets the stages.
            if (stuckStage == 2 && unstickAt > 0f && now >= unstickAt)
            {
                unstickAt = 0f;
                stuckStage = 3;
                Route(stuckGoal, partial: true);
            }

            // These three run on every Tick that gets this far, before any state handling.
            Habits(now);
            Mirror(now);
            PlanWalkLook(player, distance, now);

            // Two of them close together: this one walks away.
            if (Calm && now >= nextApart && State != Activity.Gather)
            {
                // Checks every 3 s; after walking away from another mimic within 7 m it waits 15
                // s.
                nextApart = now + 3f;
                Vector3? other = MimicEnemy.OtherMimicNear(enemy, Body, 7f);
                if (other != null)
                {
                    nextApart = now + 15f;
                    WalkAway(other.Value);
                    return;
                }
            }

            if (pouncePending)
            {
                // It faces the player while holding still.
                if (player)
                {
                    Face(player.transform.position);
                }

                // It holds still for a moment before revealing.
                if (now < pounceAt)
                {
                    return;
                }

                // The reveal: unmasked, a door shut near it, hunt counters reset, then 0.9 s of
                // Reveal before Hunt.
                pouncePending = false;
                Unmasked = true;
                CloseDoorNear = Body;
                huntHits = 0;
                nextStrike = 0f;
                Begin(Activity.Reveal, 0.9f, 0f);
                return;
            }

            if (ambushAt > 0f && now >= ambushAt)
            {
                // Past its 30 s window the ambush is dropped without acting.
                if (now > ambushGiveUp)
                {
                    ambushAt = 0f;
                }
                else if (player && distance < 5f)
                {
                    // A dot below 0.2 means it stands more than about 78° off the player's facing.
                    if (Isolated(player) || Vector3.Dot(player.transform.forward, (Body - player.transform.position).normalized) < 0.2f)
                    {
                        ambushAt = 0f;
                        Pounce(0.5f);
                        return;
                    }
                }
            }

            // How long it has been next to one person on their own.
            bool soleCompany = player && Isolated(player);
            // Counts only within 6 m of a player who has nobody else within 7 m.
            if (soleCompany && distance < 6f)
            {
                aloneWith += 0.4f;
            }
            else
            {
                aloneWith = 0f;
            }

            // Below 0.4 means more than about 66° off the player's facing.
            bool behindThem = player && Vector3.Dot(player.transform.forward, (Body - player.transform.position).normalized) < 0.4f;
            // The player counts as busy while holding something.
            bool grabbing = player && player.physGrabber && player.physGrabber.grabbed;

            // A lone, trusting player who turns away or grabs something, or who has been alone
            // with it long enough, gets struck.
            if (player && CanStrike(now) && Calm && Trusted(player) && distance < 5f && soleCompany
                && (((behindThem || grabbing) && UnityEngine.Random.value < (Phase == 2 ? 1.0f : 0.85f))
                    || aloneWith > 14f * Bold))
            {
                // Strikes when the player turns away or grabs something, with 85% odds (100%
                // late), or after long enough alone; in either case it must be within 5 m of a
                // lone, trusting player.
                aloneWith = 0f;
                Plugin.Log("Living Double strikes a trusting player (trust " + TrustOf(player).ToString("0") + ")");
                Pounce(0.5f);
                return;
            }

            // A quieter way to attack someone than surprising them in the open: it works
            // around behind them first.
            if (player && CanStrike(now) && Calm && Trusted(player) && soleCompany
                && behindThem && distance >= 5f && distance < 12f && !Threat.HasValue
                && now >= nextStalk && UnityEngine.Random.value < 0.6f)
            {
                // Stalking at most every 30 s, or every 15 s late, and only from 5 to 12 m behind.
                nextStalk = now + 30f * Bold;
                Begin(Activity.Stalk, 14f, PlayerSpeeds.Crouch);
                Posture = 1;
                // Asks for a door to be shut near the player.
                CloseDoorNear = player.transform.position;
                Plugin.Log("Living Double stalks a lone player from behind");
                return;
            }

            // Out of sight of a lone player, it calls them over.
            if (player && CanStrike(now) && Calm && now >= nextLure && Trusted(player)
                && soleCompany && distance > 6f && distance < 16f && !CanSee(player) && !Threat.HasValue
                && UnityEngine.Random.value < 0.25f)
            {
                // Luring at most every 60 s, or every 30 s late, with 25% odds from 6 to 16 m and
                // out of the player's sight.
                nextLure = now + 60f * Bold;
                BeginLure(player);
                return;
            }

            // The level is about to end and it has somewhere to be first.
            if (Ending && GatherPoint.HasValue && State != Activity.Gather
                && State != Activity.Carry && State != Activity.Hunt && State != Activity.Reveal && State != Activity.Retreat)
            {
                // Not from Carry, Hunt, Reveal or Retreat, which finish first.
                BeginGather();
                return;
            }

            switch (State)
            {
                // Faces the player until they come within 5 m or the time runs out.
                case Activity.Observe:
                    if (player)
                    {
                        Face(player.transform.position);
                    }

                    if (distance < 5f || now >= until)
                    {
                        Roam();
                    }

                    break;

                case Activity.Retreat:
                    // Ends on time, or once arrived more than 2.5 s in, so a route that finishes
                    // instantly does not end the retreat at once.
                    if (now >= until || (arrived && now - begun > 2.5f))
                    {
                        Roam();
                    }

                    break;

                case Activity.Carry:
                    // Only raises CarryDone; the owning code ends the carry through EndCarry.
                    if (arrived || now >= until)
                    {
                        CarryDone = true;
                    }

                    break;
                case Activity.Trail:
                    // Trail ends on time even while the group is moving.
                    if (now >= until)
                    {
                        Roam();
                        break;
                    }

                    TrailTick();
                    break;
                case Activity.Peek:
                    PeekTick(player, now);
                    break;
                case Activity.Gather:
                    GatherTick(player, distance, now);
                    break;
                case Activity.Stalk:
                    // Gives up if the player is gone or has company, the time runs out, or a
                    // monster is near.
                    if (!player || !soleCompany || now >= until || Threat.HasValue)
                    {
                        Posture = 0;
                        Roam();
                        break;
                    }

                    // Someone turned and looked at it on the way around. It stops stalking
                    // and walks alongside as a normal teammate would.
                    Vector3 fromPlayer = Body - player.transform.position;
                    // Above 0.6 means within about 53° of the player's facing.
                    bool seesIt = Vector3.Dot(player.transform.forward, fromPlayer.normalized) > 0.6f;
                    if (seesIt && distance < 10f)
                    {
                        Posture = 0;
                        Begin(Activity.Accompany, UnityEngine.Random.Range(6f, 10f), PlayerSpeeds.Walk);
                        Plugin.Log("Living Double was seen stalking and acts normal");
                        break;
                    }

                    // Within 4.5 m unseen it pounces after 0.25 s of stillness.
                    if (distance < 4.5f)
                    {
                        Pounce(0.25f);
                        break;
                    }

                    Posture = 1;
                    // Keeps heading for a point 1.2 m behind the player, crouched.
                    Route(player.transform.position - player.transform.forward * 1.2f, partial: true);
                    break;
                case Activity.Isolate:
                    // Gives up once the player has company or after its 12 s.
                    if (!player || !Isolated(player) || now >= until)
                    {
                        Roam();
                        break;
                    }

                    // Pounces only once it has finished walking and is within 4 m.
                    if (distance < 4f && arrived)
                    {
                        Pounce(0.6f);
                    }

                    break;

                case Activity.Reveal:
                    if (player)
                    {
                        Face(player.transform.position);
                    }

                    // Waits out the 0.9 s reveal.
                    if (now < until)
                    {
                        break;
                    }

                    // A player more than 9 m away gets away and it retreats; otherwise the hunt
                    // starts at full speed toward them.
                    if (!player || distance > 9f)
                    {
                        Retreat();
                    }
                    else
                    {
                        Begin(Activity.Hunt, 7f, 6.5f);
                        if (player)
                        {
                            Route(player.transform.position);
                        }
                    }

                    break;

                case Activity.Hunt:
                    // The hunt ends on time, when the player is gone, or when they are more than
                    // 12 m away.
                    if (now >= until || !player || distance > 12f)
                    {
                        Retreat();
                        break;
                    }

                    // One hit per 0.7 s at most, and only within reach with a clear line.
                    if (now >= nextStrike && CanTouch(player))
                    {
                        if (Hit != null)
                        {
                            Hit(player, damage);
                        }
                        else
                        {
                            // Without a Hit handler it hurts the player through their health
                            // component, giving its own position and enemy index.
                            player.playerHealth.HurtOther(damage, Body, false, SemiFunc.EnemyGetIndex(enemy), false);
                        }
                        huntHits++;

                        // A few hits is enough, and it breaks off if someone else has come
                        // close to the player.
                        if (huntHits >= 4 || !MimicEnemy.Living(player)
                            || (huntHits >= 2 && !Isolated(player)))
                        {
                            // A player it killed loses all trust, so their entry does not linger.
                            if (!MimicEnemy.Living(player))
                            {
                                trust.Remove(player);
                            }

                            // It breaks off after four hits, a kill, or two hits once someone else
                            // is within 7 m of the player.
                            Retreat();
                        }
                        else
                        {
                            // After each hit the hunt lasts at least 3 more seconds.
                            nextStrike = now + 0.7f;
                            until = Mathf.Max(until, now + 3f);
                        }
                    }
                    else if (now >= nextLeap && distance > 1.9f && distance < 4.5f && now - begun > 0.3f)
                    {
                        // A short hop then straight back to running, a second or two apart.
                        nextLeap = now + UnityEngine.Random.Range(1.6f, 2.6f);
                        // Leaps between 1.9 and 4.5 m, to a point 0.4 m ahead of the player, at
                        // most every 1.6 to 2.6 s and not in the first 0.3 s.
                        LeapAt = player.transform.position + player.transform.forward * 0.4f;
                        Route(player.transform.position);
                    }
                    else
                    {
                        // Otherwise it keeps re-routing to the player every Tick.
                        Route(player.transform.position);
                    }

                    break;

                default:
                    // After a conversation ends it roams as soon as the short Look is over.
                    if (wrapUp && now >= until)
                    {
                        wrapUp = false;
                        Roam();
                        break;
                    }

                    // Walking around, it hops now and then like a player does.
                    if ((State == Activity.Explore || State == Activity.Trail) && !arrived
                        && Posture == 0 && UnityEngine.Random.value < (Style != null ? Mathf.Clamp(Style.Jump * 0.3f, 0.002f, 0.02f) : 0.004f))
                    {
                        // Random hops while moving and standing, with per-Tick odds of Jump × 0.3
                        // clamped to 0.002..0.02, or 0.004 without a Style.
                        WantsJump = true;
                    }

                    // A brief stop in Explore uses this Tick.
                    if (Hesitate(now))
                    {
                        break;
                    }

                    // On reaching a roam point it inspects something 70% of the time when one is
                    // near, and otherwise looks around.
                    if (State == Activity.Explore && arrived)
                    {
                        if (UnityEngine.Random.value < 0.7f && Inspect())
                        {
                            break;
                        }

                        Look();
                        break;
                    }

                    if (now >= until)
                    {
                        // Trusted here also needs the peaceful time over and the phase past early.
                        bool trusted = player && now >= eligible && Phase > 0 && Trusted(player);

                        // Half the time a trusted lone player within 6 m gets an isolating walk.
                        if (trusted && distance < 6f && Isolated(player) && UnityEngine.Random.value < 0.5f)
                        {
                            socialTime = 0f;
                            Roam();
                            // Roam has just routed if it found a point, and Arrived is false for
                            // 0.8 s after a route, so Isolate starts only when a route was set;
                            // after Roam's fallback to Look, Stop zeroes routedAt and Arrived is
                            // true.
                            if (!Arrived)
                            {
                                Begin(Activity.Isolate, duration: 12f, moveSpeed: PlayerSpeeds.Walk);
                            }
                        }
                        else if (GatherPoint.HasValue && (Ending || TeamNear(GatherPoint.Value, 12f)) && UnityEngine.Random.value < 0.45f)
                        {
                            // Gathers with 45% odds when the level is ending or someone is within
                            // 12 m of the gather point.
                            BeginGather();
                        }
                        else if ((State == Activity.Accompany || State == Activity.Trail) && !trusted && SplitOff(player, distance, now))
                        {
                            // it went off to the next room on its own for a bit
                        }
                        else if (State != Activity.Accompany && distance < (trusted ? 25 : 18) && UnityEngine.Random.value < (trusted ? 0.8f : 0.55f))
                        {
                            // Joining a player up to 25 m away when trusted (80%), otherwise up to
                            // 18 m (55%).
                            Begin(Activity.Accompany, duration: UnityEngine.Random.Range(7f, 14f), moveSpeed: PlayerSpeeds.Walk);
                        }
                        else if (State != Activity.Trail && UnityEngine.Random.value < 0.5f && BeginTrail())
                        {
                        }
                        else if (State != Activity.Peek && distance < 25f && UnityEngine.Random.value < 0.12f && BeginPeek(player))
                        {
                        }
                        else if (State != Activity.Inspect && UnityEngine.Random.value < 0.5f && Inspect())
                        {
                        }
                        else
                        {
                            // Nothing else taken: it roams.
                            Roam();
                        }

                        break;
                    }

                    if (State == Activity.Accompany)
                    {
                        if (!player)
                        {
                            Roam();
                            break;
                        }

                        // Now and then something catches its eye and it falls behind for a moment.
                        if (distance > 6f && distance < 14f && now >= nextDistract && UnityEngine.Random.value < 0.2f)
                        {
                            // At most once every 35 to 60 s, when the player is 6 to 14 m ahead,
                            // with 20% odds.
                            nextDistract = now + UnityEngine.Random.Range(35f, 60f);
                            float seconds = UnityEngine.Random.Range(1.5f, 3.2f);
                            Vector3 ahead = Vector3.ProjectOnPlane(enemy.transform.forward, Vector3.up).normalized;
                            // Stares at a point 3 m out within 120° of its facing and up to 1.2 m
                            // up, without kneeling.
                            StareAt(Feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-120f, 120f), 0f) * ahead * 3f
                                + Vector3.up * UnityEngine.Random.Range(0f, 1.2f), seconds, false);
                            // SplitReturn sends it back to this player when the stare ends.
                            splitFrom = player;
                            splitBackAt = now + seconds;
                            if (Plugin.Verbose.Value)
                            {
                                Plugin.Log("Living Double gets distracted and falls behind");
                            }

                            break;
                        }

                        // It walks beside the player, and waits around when it is close.
                        if (distance > 3f)
                        {
                            // Its place is 1.7 m to the player's right; it re-routes only when
                            // that place has moved 1.5 m from its destination or it has arrived.
                            Vector3 beside = player.transform.position + player.transform.right * 1.7f;
                            if (Vector3.Distance(beside, nav.GetDestination()) > 1.5f || arrived)
                            {
                                Route(beside);
                            }
                        }
                        else
                        {
                            // Within 3 m it stops and fidgets.
                            WaitAround(player, now);
                        }
                    }

                    if (State == Activity.Look && !MapOut && now >= nextScan && now >= holdFocusUntil)
                    {
                        // Without the map and outside a held stare it turns to a new point within
                        // 110° every 0.8 to 1.7 s.
                        nextScan = now + UnityEngine.Random.Range(0.8f, 1.7f);
                        focus = Feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-110f, 110f), 0f) * enemy.transform.forward * 4f;
                    }

                    // Inspect only turns to its focus once there.
                    if (State == Activity.Look || (State == Activity.Inspect && arrived))
                    {
                        Face(focus);
                    }

                    break;
            }
        }
        /// <summary>
        /// Time before which it cannot pounce or strike; Retreat sets it 8 s ahead.
        /// </summary>
        private float huntCooldown;

        /// <summary>
        /// Set outside when the level is ending; it brings forward the late phase and changes
        /// gathering.
        /// </summary>
        internal bool Ending;

        /// <summary>Where the team is due to leave. When this is set and the level is about to end, it heads here.</summary>
        internal Vector3? GatherPoint;

        /// <summary>Whoever it copied.</summary>
        internal PlayerAvatar Model;

        private void BeginGather()
        {
            // Aims for a spot up to 2 m off the gather point on each axis, falling back to the
            // point itself.
            Vector3 where = GatherPoint.Value + new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-2f, 2f));
            // 90 s at sprint when the level is ending, otherwise 25 s at walking speed.
            Begin(Activity.Gather, duration: Ending ? 90f : 25f, moveSpeed: Ending ? PlayerSpeeds.Sprint : PlayerSpeeds.Walk);
            // Allows one ambush per gather.
            gatherAmbushTried = false;

            if (!Route(where))
            {
                Route(GatherPoint.Value);
            }
        }

        /// <summary>
        /// True when any living player is within range of the point.
        /// </summary>
        private static bool TeamNear(Vector3 point, float range)
        {
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (MimicEnemy.Living(p) && Vector3.Distance(p.transform.position, point) < range)
                {
                    return true;
                }
            }

            return false;
        }

        private void GatherTick(PlayerAvatar player, float distance, float now)
        {
            // Ends on time or when the gather point is cleared.
            if (!GatherPoint.HasValue || now >= until)
            {
                Roam();
                return;
            }

            // Nobody has come to the gathering point. Unless the level is ending it stops
            // waiting there.
            if (!Ending && now - begun > 6f && !TeamNear(GatherPoint.Value, 15f))
            {
                // When the level is not ending it waits 6 s, then leaves if nobody is within 15 m
                // of the point.
                Roam();
                return;
            }

            // Someone has wandered over on their own while it waits for the others.
            if (Ending && !gatherAmbushTried && player && now >= eligible && now >= huntCooldown
                && Isolated(player) && Vector3.Distance(player.transform.position, GatherPoint.Value) < 8f && distance < 14f)
            {
                // Within 4.5 m it pounces after 0.4 s; further off, up to 14 m, it walks up to
                // them first.
                if (distance < 4.5f)
                {
                    gatherAmbushTried = true;
                    Plugin.Log("Living Double ambushes a lone player at the truck");
                    Pounce(0.4f);
                }
                else
                {
                    Route(player.transform.position);
                }
            }
            else
            {
                // While still on the way, and not in a fidget step, it keeps walking.
                if (!Arrived && now >= stepUntil)
                {
                    return;
                }

                WaitAround(player, now);

                // One more chance at the gather point: a player within 5 m who is alone or not
                // facing it, pounced on half the time; the single try is used up either way.
                if (Ending && !gatherAmbushTried && player && distance < 5f && now >= eligible)
                {
                    if (Isolated(player) || Vector3.Dot(player.transform.forward, (Body - player.transform.position).normalized) < 0.2f)
                    {
                        gatherAmbushTried = true;
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            Pounce(0.6f);
                        }
                    }
                }
            }
        }

        /// <summary>The valuable it is looking at or was sent for.</summary>
        internal ValuableObject FocusValuable { get; private set; }

        /// <summary>Whether it is standing at the thing it is inspecting.</summary>
        internal bool InspectArrived => State == Activity.Inspect && Arrived;

        /// <summary>Whether it is in the middle of going over to look at something it noticed.</summary>
        internal bool Fetching => State == Activity.Inspect && Time.time < until && FocusValuable == null;

        /// <summary>Walks over to the valuable it was sent for.</summary>
        internal void FetchLoot(ValuableObject v, float swing = 0f)
        {
            // Fetch clears FocusValuable, so it is set after the call.
            Fetch(v.transform.position, swing);
            FocusValuable = v;
        }

        /// <summary>Walks over to look at something it noticed.</summary>
        internal void Fetch(Vector3 at, float swing = 0f)
        {
            // Only FetchLoot sets a valuable, so everything else clears any left over from before.
            FocusValuable = null;
            // The point it faces when it arrives.
            focus = at;
            // Approach side: where it stands now relative to the point, or behind itself when on
            // top of it.
            Vector3 side = Vector3.ProjectOnPlane(Feet - at, Vector3.up);
            if (side.sqrMagnitude < 0.01f)
            {
                side = -enemy.transform.forward;
            }

            // It can approach from an angle rather than head on.
            if (swing != 0f)
            {
                // Example: a swing of 90 turns the approach a quarter turn around the point.
                side = Quaternion.Euler(0f, swing, 0f) * side;
            }

            // Stops 1 m short of the point; failing that it goes to the point by a partial route.
            if (!Route(at + side.normalized * 1.0f))
            {
                Route(at, partial: true);
            }

            // Time allowed: distance divided by walking speed, plus 4 s.
            Begin(Activity.Inspect, Vector3.Distance(Feet, at) / PlayerSpeeds.Walk + 4f, moveSpeed: PlayerSpeeds.Walk);
        }

        /// <summary>It has reached where it was carrying something to, or ran out of time.</summary>
        internal bool CarryDone { get; private set; }

        /// <summary>Stands still facing the spot while it sets a valuable down.</summary>
        internal void FaceWhileSettingDown(Vector3 spot)
        {
            // Drops its path so it stays put.
            Stop();
            Face(spot);
        }

        internal void BeginCarry(Vector3 destination, float duration, float pace)
        {
            // CarryDone is reset before Begin so a previous carry's result does not leak in.
            CarryDone = false;
            carryGoal = destination;
            Begin(Activity.Carry, duration, pace);
            // Set after Begin, which would otherwise roll Inspect-style posture; a carry is done
            // standing.
            Posture = 0;
            // A full route first, then a partial one; with neither the carry is reported done at
            // once.
            if (!Route(destination) && !Route(destination, partial: true))
            {
                CarryDone = true;
            }
        }

        internal void EndCarry()
        {
            // Clears the carry result and the valuable; it roams only if it is still carrying.
            CarryDone = false;
            FocusValuable = null;
            if (State == Activity.Carry)
            {
                Roam();
            }
        }

        private Vector3 carryGoal;

        /// <summary>Stands still where it is, rather than walking off.</summary>
        internal void Hold()
        {
            // Also clears the facing point, so LookAt returns null unless attention is active.
            Stop();
            LookAt = null;
        }

        private bool CanTouch(PlayerAvatar player)
        {
            // Reachable when within 1.9 m horizontally and 1.4 m vertically, measuring to 0.7 m
            // above the player's feet. Example: 1.5 m apart with its body 0.5 m higher counts, if
            // nothing on the Default layer is between.
            Vector3 from = Body;
            Vector3 to = player.transform.position + Vector3.up * 0.7f;
            Vector3 a = new Vector3(from.x, 0f, from.z);
            Vector3 b = new Vector3(to.x, 0f, to.z);

            if (Vector3.Distance(a, b) < 1.9f && Mathf.Abs(from.y - to.y) < 1.4f)
            {
                // Not through a wall or floor.
                return !Physics.Linecast(from, to, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            }

            return false;
        }

        /// <summary>
        /// Last gesture code seen and the one waiting to be shown at replyAt.
        /// </summary>
        private int previousGesture;
        private int pendingGesture;
        private bool provoked;

        /// <summary>
        /// Last crouch state and decaying toggle count per player, for CrouchSpam.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, bool> lastCrouch = new Dictionary<PlayerAvatar, bool>();
        private readonly Dictionary<PlayerAvatar, float> crouchToggles = new Dictionary<PlayerAvatar, float>();

        // Points it has been to recently, and when, so it does not cover the same ground twice.
        private readonly Dictionary<LevelPoint, float> visited = new Dictionary<LevelPoint, float>();
        /// <summary>
        /// nextGlanceBack paces looks back at the monster while running to hide.
        /// </summary>
        private float nextGlanceBack;
        /// <summary>
        /// True while holding still instead of running from a monster.
        /// </summary>
        private bool frozen;
        /// <summary>
        /// Earliest time HideTick may pick a new hiding spot, 2.5 s after the last re-pick.
        /// </summary>
        private float nextEscapeRoute;
        /// <summary>
        /// Allows one shove roll per hide.
        /// </summary>
        private bool shovedThisHide;
        /// <summary>
        /// Time a copied gesture is shown.
        /// </summary>
        private float replyAt;
        /// <summary>
        /// Time the sidestep around an obstacle gives way to the saved destination, 0 when none is
        /// due.
        /// </summary>
        private float unstickAt;
        /// <summary>
        /// 0 moving, 1 jumped, 2 sidestepping, 3 back on the saved route.
        /// </summary>
        private int stuckStage;
        // Something happened nearby. It stares at it, or goes over to look and kneels there.
        private bool reactPending;
        /// <summary>
        /// reactGo walks over before staring, reactKneel crouches while staring, and kneelOnArrive
        /// makes the walked-over reaction kneel on arrival.
        /// </summary>
        private bool reactGo;
        private bool reactKneel;
        private bool kneelOnArrive;
        private float reactAt;
        private float reactSeconds;

        // Hiding next to a crouched teammate, and giving them away to the monster later.
        private void HideWithSomeoneTick(float now)
        {
            // Does nothing when it is not hiding with anyone.
            if (!hideBuddy)
            {
                return;
            }

            // The buddy is dropped once dead, or once it has got there, more than 5 m away. From
            // then on the normal hiding rules apply.
            if (!MimicEnemy.Living(hideBuddy) || Arrived && Vector3.Distance(hideBuddy.transform.position, Body) > 5f)
            {
                // From then on it hides by the normal rules, and the hideDoor and hideCoverDir
                // checks in HideTick apply again.
                hideBuddy = null;
                return;
            }

            // Nothing happens until it has got there.
            if (!Arrived)
            {
                // The give-away timer starts only after arrival.
                return;
            }

            // MaxValue means armed; the 4 to 9 s wait starts now.
            if (giveAwayAt == float.MaxValue)
            {
                giveAwayAt = now + UnityEngine.Random.Range(4f, 9f);
            }

            // Waits until the timer is up and a monster is known within 22 m.
            if (now < giveAwayAt || !Threat.HasValue || Vector3.Distance(Threat.Value, Body) > 22f)
            {
                return;
            }

            // Marks it done so it happens once.
            giveAwayAt = float.MaxValue;
            WantsGiveAway = true;
            // The buddy's position at the moment of the give-away.
            GiveAwaySpot = hideBuddy.transform.position;
            Plugin.Log("Living Double gives away " + GameAccess.Name(hideBuddy) + "'s hiding spot");
            hideBuddy = null;
            // It leaves the buddy and looks for a spot of its own.
            BeginHide(); // and has to find another hiding spot itself afterward
        }

        // Whether the monster has line of sight to it.
        private bool MonsterSees(Vector3 monster)
        {
            // Line from 1.2 m above the monster's position to its body, blocked only by
            // Default-layer colliders.
            return !Physics.Linecast(monster + Vector3.up * 1.2f, Body, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        }

        private bool BeginFreeze()
        {
            // Freezes only with a monster within 10 m that has no line to it, with 55% odds.
            if (!Threat.HasValue || Vector3.Distance(Threat.Value, Body) > 10f
                || MonsterSees(Threat.Value) || UnityEngine.Random.value > 0.55f)
            {
                return false;
            }

            threatSeen = Threat.Value;
            shovedThisHide = false;
            threatGoneAt = 0f;
            hideBuddy = null;
            // Speed 0 and a Stop: it stays exactly where it is.
            Begin(Activity.Hide, duration: UnityEngine.Random.Range(15f, 25f), moveSpeed: 0f);
            Stop();
            frozen = true;
            hideCovered = false;
            hideDoor = null;
            // Crouched 65% of the time, otherwise standing.
            hidePosture = UnityEngine.Random.value < 0.65f ? 1 : 0;
            // A frozen double stays quiet.
            WantsWarning = false;
            Plugin.Log("Living Double freezes, a monster is close but has not seen it");
            return true;
        }

        // Runs to a teammate who is not near the monster nor in its direction.
        private bool BeginRunToTeam()
        {
            // Runs to the team with 45% odds.
            if (!Threat.HasValue || UnityEngine.Random.value > 0.45f)
            {
                return false;
            }

            PlayerAvatar nearby = null;
            float best = 30f;
            Vector3 towardMonster = Vector3.ProjectOnPlane(Threat.Value - Body, Vector3.up);
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(p))
                {
                    continue;
                }

                float d = Vector3.Distance(p.transform.position, Body);

                // Someone is already right next to it.
                if (d < 6f)
                {
                    // Someone within 6 m already: it does not run at all.
                    return false;
                }

                // Skips players 30 m or more away or further than the best so far, players within
                // 8 m of the monster, and players within 55° of the monster's direction.
                if (d >= best
                    || Vector3.Distance(p.transform.position, Threat.Value) < 8f
                    || Vector3.Angle(Vector3.ProjectOnPlane(p.transform.position - Body, Vector3.up), towardMonster) < 55f)
                {
                    continue;
                }

                best = d;
                nearby = p;
            }

            if (!nearby)
            {
                return false;
            }

            threatSeen = Threat.Value;
            shovedThisHide = false;
            threatGoneAt = 0f;
            hideBuddy = null;
            frozen = false;
            hideCovered = false;
            hideDoor = null;
            Begin(Activity.Hide, duration: UnityEngine.Random.Range(15f, 22f), moveSpeed: PlayerSpeeds.Sprint);
            // Aims for 1.5 m from that player on its own side of them.
            Vector3 behind = nearby.transform.position
                + Vector3.ProjectOnPlane(Body - nearby.transform.position, Vector3.up).normalized * 1.5f;
            // Returns false if no route; it is already in Hide, and Tick's next choice overrides
            // that.
            if (!Route(behind, partial: true))
            {
                return false;
            }

            hidePosture = 0;
            Plugin.Log("Living Double runs to " + GameAccess.Name(nearby) + " from a monster");
            return true;
        }

        private void HideTick(float now)
        {
            // A buddy, if any, is handled first.
            HideWithSomeoneTick(now);

            // How long the monster has been gone.
            if (Threat.HasValue)
            {
                // A known threat keeps the gone time at 0; the first Tick without one records when
                // it vanished.
                threatGoneAt = 0f;
            }
            else if (threatGoneAt == 0f)
            {
                threatGoneAt = now;
            }

            // Five seconds without a threat ends hiding.
            if (threatGoneAt > 0f && now - threatGoneAt >= 5f)
            {
                hideBuddy = null;
                frozen = false;
                // Decided before Begin, which resets Posture.
                bool crouching = Posture > 0 && UnityEngine.Random.value < 0.6f;
                Stop();

                // It looks back at where the monster was for a moment before carrying on,
                // sometimes still crouched.
                Begin(Activity.Look, UnityEngine.Random.Range(2f, 3.5f), 0f);
                focus = threatSeen;
                if (crouching)
                {
                    // Restored after Begin so it can stay crouched while looking back.
                    Posture = 1;
                }

                if (UnityEngine.Random.value < 0.55f)
                {
                    // 55% of the time it shows relief.
                    WantsRelief = true;
                }

                return;
            }

            // Frozen: it does not run unless the monster is right on top of it or sees it close by.
            if (frozen)
            {
                // Bolts when its time is up, when the monster sees it within 9 m, or when it is
                // within 3.5 m.
                if (Threat.HasValue && (now >= until
                    || (MonsterSees(Threat.Value) && Vector3.Distance(Threat.Value, Body) < 9f)
                    || Vector3.Distance(Threat.Value, Body) < 3.5f))
                {
                    Plugin.Log("Living Double was spotted while frozen and bolts");
                    BeginHide();
                    return;
                }

                // Otherwise it holds its posture, stands still and watches the monster or where it
                // was last seen.
                Posture = hidePosture;
                Stop();
                Face(Threat.HasValue ? Threat.Value : threatSeen);
                return;
            }

            // Glancing back at the monster on the way.
            if (!Arrived && Threat.HasValue && now >= nextGlanceBack)
            {
                // While running it looks back at the monster for 0.45 s every 1.2 to 2.6 s.
                nextGlanceBack = now + UnityEngine.Random.Range(1.2f, 2.6f);
                attention = Threat.Value + Vector3.up * 1.2f;
                attentionUntil = now + 0.45f;
            }

            // Whether the monster is about to find it where it is.
            bool aboutToBeFound = hideCovered
                ? (Threat.HasValue ? MonsterSees(Threat.Value) && Vector3.Distance(Feet, Threat.Value) < 6f
                                    : MonsterSees(threatSeen) && Vector3.Distance(Feet, threatSeen) < 6f)
                : Vector3.Distance(Feet, Threat.HasValue ? Threat.Value : threatSeen) < 12f;

            // Re-picks a spot only without a buddy, with a monster known, and at most every 2.5 s.
            if (!hideBuddy && Threat.HasValue && now >= nextEscapeRoute)
            {
                // An open spot is abandoned when its time runs out; any spot is abandoned once
                // reached if it is about to be found.
                if ((now >= until && !hideCovered) || (Arrived && aboutToBeFound))
                {
                    nextEscapeRoute = now + 2.5f;
                    BeginHide();
                }
            }

            // The rest applies only at the spot.
            if (!Arrived)
            {
                return;
            }

            Posture = hidePosture;
            Stop();

            // In a closet it faces the door and shuts it once.
            if (hideDoor.HasValue && !hideBuddy)
            {
                Face(hideDoor.Value);
                // Asks once per hide for the closet door to be shut.
                if (!doorShut)
                {
                    doorShut = true;
                    CloseDoorNear = hideDoor.Value;
                    Plugin.Log("Living Double shuts itself in the closet");
                }
            }
            else if (hideCoverDir != Vector3.zero && !hideBuddy)
            {
                // In a nook with side cover it faces that side.
                Face(Feet + hideCoverDir * 3f);
            }
            else
            {
                Face(Threat.HasValue ? Threat.Value : threatSeen);
            }

            // With the monster close it may push a player right next to it toward the monster.
            if (!shovedThisHide && Threat.HasValue && Vector3.Distance(Threat.Value, Body) < 9f)
            {
                // With a monster within 9 m, a player within 2.5 m may be pushed toward it.
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (!MimicEnemy.Living(p) || Vector3.Distance(p.transform.position, Body) > 2.5f)
                    {
                        continue;
                    }

                    // The single roll per hide is used up even when it fails.
                    shovedThisHide = true;
                    // Shove odds are 0.4 on Hard, 0.25 on Normal and 0.1 on Easy.
                    if (UnityEngine.Random.value >= (hint == 0 ? 0.4f : hint == 1 ? 0.25f : 0.1f))
                    {
                        break;
                    }

                    TripVictim = p;
                    TripTowards = Threat.Value;
                    break;
                }
            }
        }

        /// <summary>True while it is hiding, arrived, close to this player.</summary>
        internal bool HidingWithSomeone(PlayerAvatar player)
        {
            // True only at its hiding spot, for a player within 6 m.
            return State == Activity.Hide && Arrived && player
                && Vector3.Distance(player.transform.position, Body) < 6f;
        }

        private bool Inspect()
        {
            // Takes the first collider within 9 m that belongs to a valuable it can route to.
            foreach (Collider col in Physics.OverlapSphere(Feet, 9f))
            {
                ValuableObject valuable = col.GetComponentInParent<ValuableObject>();
                if (!valuable)
                {
                    continue;
                }

                // Set before the route check, so a failed route leaves it pointing at the last
                // valuable tried.
                FocusValuable = valuable;
                focus = valuable.transform.position;
                Vector3 back = Vector3.ProjectOnPlane(Feet - focus, Vector3.up).normalized;
                // Stops 1.2 m short, on the side it is coming from.
                if (Route(focus + back * 1.2f))
                {
                    // Time allowed: distance divided by walking speed plus 3.5 to 5.5 s.
                    Begin(Activity.Inspect, Vector3.Distance(Feet, focus) / PlayerSpeeds.Walk + UnityEngine.Random.Range(3.5f, 5.5f), PlayerSpeeds.Walk);
                    return true;
                }
            }

            return false;
        }

        internal bool React(Vector3 at, float delay, float seconds, bool goThere, bool kneel = false)
        {
            // Refused while a reaction is already waiting, unmasked, pouncing or hiding.
            if (reactPending || Unmasked || pouncePending || State == Activity.Hide)
            {
                return false;
            }

            // Accepted when calm, inspecting or carrying.
            if (!Calm && State != Activity.Inspect && State != Activity.Carry)
            {
                return false;
            }

            // Only stored here; ReactTick acts on it after the delay.
            reactPending = true;
            reactAt = Time.time + delay;
            reactPoint = at;
            reactSeconds = seconds;
            reactGo = goThere;
            reactKneel = kneel;
            return true;
        }

        internal void Celebrate()
        {
            // Only while calm and in disguise.
            if (Unmasked || pouncePending || !Calm)
            {
                return;
            }

            bobUntil = Time.time + UnityEngine.Random.Range(1.2f, 2.2f);
            if (UnityEngine.Random.value < 0.35f)
            {
                WantsJump = true;
            }
        }

        private bool ReactTick(float now)
        {
            // A walked-over reaction kneels on arrival, and is dropped if it left Inspect on the
            // way.
            if (kneelOnArrive)
            {
                if (State != Activity.Inspect)
                {
                    kneelOnArrive = false;
                }
                else if (Arrived)
                {
                    kneelOnArrive = false;
                    StareAt(reactPoint, reactSeconds, true);
                    return true;
                }
            }

            // Nothing before the delay is up.
            if (!reactPending || now < reactAt)
            {
                return false;
            }

            reactPending = false;
            // Dropped if it has since been unmasked, started a pounce or started hiding.
            if (Unmasked || pouncePending || State == Activity.Hide)
            {
                return false;
            }

            // Busy: it only glances over.
            if (!Calm)
            {
                // When busy it only glances over, for at most 1.5 s.
                attention = reactPoint;
                attentionUntil = now + Mathf.Min(reactSeconds, 1.5f);
                return false;
            }

            // Walks over only when asked and more than 3 m away; nearer it stares from where it
            // stands.
            if (reactGo && Vector3.Distance(Feet, reactPoint) > 3f)
            {
                Fetch(reactPoint, 0f);
                // Set after Fetch, which set walking speed, so it hurries at 0.85 × sprint.
                speed = PlayerSpeeds.Sprint * 0.85f;
                kneelOnArrive = true;
                attention = reactPoint;
                attentionUntil = now + 1.2f;
                if (Plugin.Verbose.Value)
                {
                    Plugin.Log("Living Double goes over to see what happened");
                }

                return true;
            }

            StareAt(reactPoint, reactSeconds, reactKneel);
            return true;
        }

        /// <summary>
        /// Stops and looks at the point for the given seconds with the map away; the scan in Tick
        /// leaves the focus alone for that long.
        /// </summary>
        private void StareAt(Vector3 at, float seconds, bool kneel)
        {
            Stop();
            Begin(Activity.Look, seconds, 0f);
            mapUntil = 0f;
            focus = at;
            attention = at;
            attentionUntil = Time.time + seconds;
            holdFocusUntil = Time.time + seconds;
            if (kneel)
            {
                // Crouches to kneel.
                Posture = 1;
            }
        }

        private void Face(Vector3 point)
        {
            // Only stores the point; LookAt reports it.
            look = point;
        }

        /// <summary>Where it looks. Something that caught its attention wins while it is calm.</summary>
        internal Vector3? LookAt
        {
            get
            {
                // While hunting, revealing, peeking, carrying or pouncing, attention does not
                // override the facing point.
                bool free = State != Activity.Hunt && State != Activity.Reveal && State != Activity.Peek && State != Activity.Carry && !pouncePending;
                return free && Time.time < attentionUntil ? attention : look;
            }
            // Only Route and Hold set it, both to null.
            private set => look = value;
        }

        internal void Attend(Vector3 speaker)
        {
            attention = speaker;
            // Max, so a shorter glance never cuts off a longer one.
            attentionUntil = Mathf.Max(attentionUntil, Time.time + 1.6f);
        }

        internal void Converse(Vector3 speaker, float seconds)
        {
            // Ignored while not calm or pouncing, and while gathering or trailing.
            if (!Calm || pouncePending || State == Activity.Gather || State == Activity.Trail)
            {
                return;
            }

            float now = Time.time;
            attention = speaker;
            attentionUntil = now + seconds;
            wrapUp = false;
            // Starts a Look for the conversation, or stretches an existing one to last at least
            // that long.
            if (State != Activity.Look)
            {
                Begin(Activity.Look, seconds, 0f);
            }
            else
            {
                until = Mathf.Max(until, now + seconds);
            }

            mapUntil = 0f;
            focus = speaker;
            Stop();
        }

        internal void EndConversation()
        {
            // Only a Look is shortened to 1.2 to 2.2 s; wrapUp then makes the default branch roam
            // when it ends.
            if (State != Activity.Look)
            {
                return;
            }

            wrapUp = true;
            until = Time.time + UnityEngine.Random.Range(1.2f, 2.2f);
        }

        private static int PostureOf(PlayerAvatar p)
        {
            // Crawling wins over crouching.
            if (PlayStyle.Flag(PlayStyle.Crawling, p))
            {
                return 2;
            }

            return PlayStyle.Flag(PlayStyle.Crouching, p) ? 1 : 0;
        }

        // The closest player within 10 m who can see it.
        private PlayerAvatar Watcher()
        {
            // Distance is measured from the players' eyes, and only players under 10 m with a
            // clear line are considered.
            PlayerAvatar nearest = null;
            float best = 10f;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(p))
                {
                    continue;
                }

                Vector3 eyes = p.transform.position + Vector3.up * 1.4f;
                float d = Vector3.Distance(eyes, Body);
                if (d >= best)
                {
                    continue;
                }

                if (!Physics.Linecast(eyes, Body, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    best = d;
                    nearest = p;
                }
            }

            return nearest;
        }

        // Copies the posture and jumps of whoever is watching it, a little late, and looks
        // where they look.
        private void Mirror(float now)
        {
            // Copying stops entirely while not calm, while pouncing or while gathering.
            if (!Calm || pouncePending || State == Activity.Gather)
            {
                mirrorUntil = 0f;
                mirrorOf = null;
                return;
            }

            PlayerAvatar watcher = Watcher();
            // A new watcher starts from their current posture without copying it; losing the
            // watcher shortens an active copy to 1 to 3 s.
            if (watcher != mirrorOf)
            {
                mirrorOf = watcher;
                mirrorPending = -1;
                if (watcher)
                {
                    mirrorSeen = PostureOf(watcher);
                }
                else if (mirrorUntil > now)
                {
                    mirrorUntil = now + UnityEngine.Random.Range(1f, 3f);
                }
            }

            if (!watcher)
            {
                return;
            }

            int seen = PostureOf(watcher);
            // A change of posture is copied 0.5 to 1.2 s later plus 0.3 s per hint level.
            if (seen != mirrorSeen)
            {
                mirrorSeen = seen;
                mirrorPending = seen;
                mirrorAt = now + UnityEngine.Random.Range(0.5f, 1.2f) + 0.3f * hint;
            }

            if (mirrorPending >= 0 && now >= mirrorAt)
            {
                // Standing up ends the copy; a crouch or crawl is copied 85% of the time and lasts
                // up to 30 s.
                if (mirrorPending == 0)
                {
                    mirrorUntil = 0f;
                }
                else if (UnityEngine.Random.value < 0.85f)
                {
                    mirrorPosture = mirrorPending;
                    mirrorUntil = now + 30f;
                }

                mirrorPending = -1;
            }

            // Without the grounded field the watcher always counts as grounded, so no jumps are
            // copied.
            bool grounded = PlayStyle.Grounded == null || (bool)PlayStyle.Grounded.GetValue(watcher);
            // A jump, not a tumble, is copied 35% of the time, 0.4 to 1 s later plus 0.2 s per
            // hint level.
            if (mirrorGrounded && !grounded && !PlayStyle.Flag(PlayStyle.Tumbling, watcher) && UnityEngine.Random.value < 0.35f)
            {
                mirrorJumpAt = now + UnityEngine.Random.Range(0.4f, 1f) + 0.2f * hint;
            }

            mirrorGrounded = grounded;
            if (mirrorJumpAt > 0f && now >= mirrorJumpAt)
            {
                mirrorJumpAt = 0f;
                // The copied jump happens only while standing.
                if (Posture == 0)
                {
                    WantsJump = true;
                }
            }

            // Not while exploring; every 1.5 to 3 s, a watcher within 8 m facing away from it
            // makes it look 6 m ahead of them half the time.
            if (now >= nextGaze && State != Activity.Explore)
            {
                nextGaze = now + UnityEngine.Random.Range(1.5f, 3f);
                Vector3 toSelf = (Body - watcher.transform.position).normalized;
                if (Vector3.Distance(watcher.transform.position, Body) < 8f && Vector3.Dot(watcher.transform.forward, toSelf) < 0.4f && UnityEngine.Random.value < 0.5f)
                {
                    Attend(watcher.transform.position + watcher.transform.forward * 6f + Vector3.up * 1.2f);
                }
            }
        }

        /// <summary>
        /// Average position of living players other than Model; false when there are none.
        /// </summary>
        private bool Group(out Vector3 centroid)
        {
            centroid = Vector3.zero;
            int count = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (MimicEnemy.Living(p) && p != Model)
                {
                    centroid += p.transform.position;
                    count++;
                }
            }

            if (count == 0)
            {
                return false;
            }

            centroid /= count;
            return true;
        }

        private bool BeginTrail()
        {
            // Trails only when the group centre is 6 to 35 m away.
            if (!Group(out Vector3 centroid) || Vector3.Distance(centroid, Body) > 35f || Vector3.Distance(centroid, Body) < 6f)
            {
                return false;
            }

            Begin(Activity.Trail, UnityEngine.Random.Range(20f, 35f), PlayerSpeeds.Walk);
            lastCentroid = centroid;
            return true;
        }

        // Follows the group at a distance, and stops to watch it while it stands still.
        private void TrailTick()
        {
            if (!Group(out Vector3 centroid))
            {
                Roam();
                return;
            }

            // The group counts as moving when its centre shifted more than 0.4 m since the last
            // step.
            bool moved = Vector3.Distance(centroid, lastCentroid) > 0.4f;
            lastCentroid = centroid;
            float range = Vector3.Distance(centroid, Body);
            // Sprints when more than 18 m behind.
            speed = range > 18f ? PlayerSpeeds.Sprint : PlayerSpeeds.Walk;
            if (moved || range > 13f)
            {
                // A point 9 m from the centre on its own side; it re-routes when that point
                // drifted more than 2 m or it has arrived.
                Vector3 behind = centroid + Vector3.ProjectOnPlane(Body - centroid, Vector3.up).normalized * 9f;
                if (Vector3.Distance(behind, nav.GetDestination()) > 2f || Arrived)
                {
                    Route(behind);
                }
            }
            else
            {
                // While the group stands still within 13 m it stops and watches.
                Stop();
                Face(centroid);
            }
        }

        // Goes to a point the player can see from a distance and watches them from there.
        private bool BeginPeek(PlayerAvatar player)
        {
            if (!player)
            {
                return false;
            }

            // A level point 9 to 16 m from the player.
            LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(player.transform.position, 9f, 16f, false);
            if (!point)
            {
                return false;
            }

            Vector3 eyes = player.transform.position + Vector3.up * 1.4f;
            // Rejected when a Default-layer collider blocks the line between eye heights at the
            // point and at the player.
            if (Physics.Linecast(point.transform.position + Vector3.up * 1.4f, eyes, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (!Route(point.transform.position))
            {
                return false;
            }

            Begin(Activity.Peek, 18f, PlayerSpeeds.Walk);
            // Not yet seen on this peek.
            peekSeen = false;
            return true;
        }

        private void PeekTick(PlayerAvatar player, float now)
        {
            if (!player || now >= until)
            {
                Roam();
                return;
            }

            // Once seen it backs off, then roams on arrival.
            if (peekSeen)
            {
                if (Arrived)
                {
                    Roam();
                }

                return;
            }

            if (!Arrived)
            {
                return;
            }

            Face(player.transform.position);
            Vector3 eyes = player.transform.position + Vector3.up * 1.4f;
            Vector3 toSelf = Body - eyes;
            // Seen when within 18 m, inside about 22° of the player's facing, with a clear line.
            bool seen = toSelf.magnitude < 18f && Vector3.Dot(player.transform.forward, toSelf.normalized) > 0.93f
                && !Physics.Linecast(eyes, Body, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            if (!seen)
            {
                return;
            }

            // Spotted: it crouches and backs away out of view.
            peekSeen = true;
            speed = PlayerSpeeds.Crouch;
            // 6 m further along the line from the player through it.
            peekBack = Body + Vector3.ProjectOnPlane(toSelf, Vector3.up).normalized * 6f;
            if (!Route(peekBack))
            {
                Roam();
            }
        }

        // Copies the gestures of the player next to it, after a short delay.
        private void MirrorGestures(PlayerAvatar player, float now)
        {
            // Nothing changes while ShowEmotion holds an expression.
            if (now < emotionUntil)
            {
                return;
            }

            Dictionary<int, float> gestures = Gestures == null ? null : Gestures.GetValue(player) as Dictionary<int, float>;
            int first = -1;
            int second = -1;
            if (gestures != null)
            {
                foreach (KeyValuePair<int, float> gesture in gestures)
                {
                    // Only gestures with a value above 0 and keys 0 to 127; at most the first two
                    // found count.
                    if (gesture.Value <= 0f || gesture.Key < 0 || gesture.Key >= 128)
                    {
                        continue;
                    }

                    if (first < 0)
                    {
                        first = gesture.Key;
                    }
                    else
                    {
                        second = gesture.Key;
                        break;
                    }
                }
            }

            // Example: gestures 3 and 5 give 10000 + 3 + 640 = 10643; gesture 3 alone gives 10000
            // + 3 + 384 = 10387; none gives 0.
            int current = first < 0 ? 0 : 10000 + first + 128 * (second < 0 ? first : second);
            if (current != previousGesture)
            {
                previousGesture = current;
                pendingGesture = current;
                // A change is answered 0.55 s later plus 0.4 s per hint level.
                replyAt = now + 0.55f + 0.4f * hint;
            }

            if (pendingGesture != 0 && now >= replyAt)
            {
                Expression = pendingGesture;
                pendingGesture = 0;
                // A copied gesture stays at least 2 s before random changes resume.
                nextExpression = now + 2f;
            }

            // Otherwise a random expression every 2.8 to 5.5 s.
            if (now >= nextExpression)
            {
                Expression = UnityEngine.Random.Range(1, 10000);
                nextExpression = now + UnityEngine.Random.Range(2.8f, 5.5f);
            }
        }

        /// <summary>
        /// nextSplit spaces split-offs; splitBackAt and splitFrom say when to catch up and with
        /// whom.
        /// </summary>
        private float nextSplit;
        private float splitBackAt;
        private PlayerAvatar splitFrom;

        private bool SplitReturn(float now)
        {
            // Waits until the time is up, and needs to be calm and not gathering.
            if (!splitFrom || now < splitBackAt || !Calm || State == Activity.Gather)
            {
                return false;
            }

            PlayerAvatar from = splitFrom;
            // Cleared before the checks, so each split gets a single catch-up attempt.
            splitFrom = null;
            if (!MimicEnemy.Living(from))
            {
                return false;
            }

            float d = Vector3.Distance(from.transform.position, Body);
            // More than 45 m away it gives up on them.
            if (d > 45f)
            {
                return false;
            }

            // Sprints when more than 10 m away, and aims for 1.7 m to their right.
            Begin(Activity.Accompany, UnityEngine.Random.Range(8f, 14f), d > 10f ? PlayerSpeeds.Sprint : PlayerSpeeds.Walk);
            Route(from.transform.position + from.transform.right * 1.7f, true);
            // More than 12 m away it calls out 40% of the time.
            if (d > 12f && UnityEngine.Random.value < 0.4f)
            {
                WantsCatchUpCall = true;
            }

            if (Plugin.Verbose.Value)
            {
                Plugin.Log("Living Double catches up with " + GameAccess.Name(from));
            }

            return true;
        }

        /// <summary>
        /// Walks off to a point a little way from whoever it has been with and stays there
        /// briefly. It comes back on its own shortly after.
        /// </summary>
        private bool SplitOff(PlayerAvatar player, float distance, float now)
        {
            // Only within 8 m, not during the cooldown, and with 15% odds.
            if (!player || distance > 8f || now < nextSplit || UnityEngine.Random.value > 0.15f)
            {
                return false;
            }

            // The cooldown of 60 to 100 s starts even if no point is found.
            nextSplit = now + UnityEngine.Random.Range(60f, 100f);
            LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(player.transform.position, 10f, 20f, false);
            if (!point || !Route(point.transform.position))
            {
                return false;
            }

            Begin(Activity.Explore, UnityEngine.Random.Range(8f, 12f), PlayerSpeeds.Walk);
            splitFrom = player;
            // It catches up 12 to 20 s later; its Explore lasts 8 to 12 s.
            splitBackAt = now + UnityEngine.Random.Range(12f, 20f);
            Plugin.Log("Living Double wanders off to the next room on its own for a bit");
            return true;
        }

        /// <summary>
        /// Does something normal-looking rather than only walking and inspecting things: it
        /// greets people who face it, and reacts to being stared at.
        /// </summary>
        private void Habits(float now)
        {
            // A bob answering crouch spam, once its delay is up.
            if (now >= bobBackAt && bobBackAt > 0f)
            {
                bobBackAt = 0f;
                bobUntil = now + UnityEngine.Random.Range(1f, 1.8f);
            }

            // Outside calm it forgets who was staring.
            if (!Calm || pouncePending)
            {
                starer = null;
                return;
            }

            Crowded(now);

            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                // Model is skipped in multiplayer only.
                if (!MimicEnemy.Living(p) || (p == Model && SemiFunc.IsMultiplayer()))
                {
                    continue;
                }

                Vector3 toSelf = Body - (p.transform.position + Vector3.up * 1.4f);
                float d = toSelf.magnitude;
                // Facing means within about 26° of the player's facing, measured from their eyes.
                bool facing = Vector3.Dot(p.transform.forward, toSelf.normalized) > 0.9f;

                // Crouch spam is tracked for every player each call, with a looser 41° facing
                // test.
                CrouchSpam(p, d, Vector3.Dot(p.transform.forward, toSelf.normalized) > 0.75f, now);

                // Greets a player within 7 m who faces it, with 60% odds, at most once per 40 s;
                // one greeting ends the pass.
                if (d < 7f && facing && (!greeted.TryGetValue(p, out float greetedAt) || now - greetedAt > 40f) && UnityEngine.Random.value < 0.6f)
                {
                    Greet(p, now);
                    return;
                }

                // Someone is staring straight at it.
                if (d < 10f && Vector3.Dot(p.transform.forward, toSelf.normalized) > 0.96f)
                {
                    // A new starer restarts the stare clock; a stare is inside about 16° within 10
                    // m.
                    if (starer != p)
                    {
                        starer = p;
                        stareSince = now;
                    }

                    Attend(p.transform.position + Vector3.up * 1.4f);

                    // After 2.5 s of staring it may bob, which restarts the clock.
                    if (now - stareSince > 2.5f && !Bobbing && UnityEngine.Random.value < 0.25f)
                    {
                        bobUntil = now + 1f;
                        stareSince = now;
                    }

                    // Stared at long enough, it says something about it.
                    if (now - stareSince > 3.5f && now >= nextChallenge && d < 6f)
                    {
                        // After 3.5 s within 6 m it challenges them, at most every 25 s, and they
                        // gain 1 suspicion.
                        nextChallenge = now + 25f;
                        WantsChallenge = true;
                        AddSuspicion(p, 1f);
                    }

                    // Only the first starer found is handled.
                    return;
                }
            }

            starer = null;
        }

        // Two or more players close by and looking at it at once.
        private float crowdSince;

        private void Crowded(float now)
        {
            int seeingIt = 0;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(p) || (p == Model && SemiFunc.IsMultiplayer()))
                {
                    continue;
                }

                Vector3 toSelf = Body - (p.transform.position + Vector3.up * 1.4f);
                // Counts living players within 4 m facing within about 32° of it.
                if (toSelf.magnitude < 4f && Vector3.Dot(p.transform.forward, toSelf.normalized) > 0.85f)
                {
                    seeingIt++;
                }
            }

            // Fewer than two resets the crowd clock.
            if (seeingIt < 2)
            {
                crowdSince = 0f;
                return;
            }

            if (crowdSince == 0f)
            {
                crowdSince = now;
            }

            // After 1.5 s it asks to defend itself and show an emotion, at most every 20 s.
            if (now - crowdSince > 1.5f && now >= nextDefend)
            {
                nextDefend = now + 20f;
                WantsDefend = true;
                ShowEmotionSoon = true;
            }

            // On the hard setting, surrounded long enough, it slips away.
            if (hint == 0 && now - crowdSince > 7f && Phase > 0)
            {
                // On Hard, after 7 s crowded past the early phase, it asks to slip away and
                // restarts the clock.
                crowdSince = 0f;
                WantsSlipAway = true;
            }
        }

        /// <summary>
        /// Next time it may get distracted while accompanying, 35 to 60 s apart.
        /// </summary>
        private float nextDistract;

        // While it is on the move it sometimes stops for a moment and looks around.
        private bool Hesitate(float now)
        {
            // Only in Explore; any other state cancels a pause.
            if (State != Activity.Explore)
            {
                paused = false;
                return false;
            }

            if (paused)
            {
                if (now < pauseUntil)
                {
                    return true;
                }

                paused = false;
                // After the pause it resumes the saved destination; this Tick is still used up.
                Route(resumeTo);
                return true;
            }

            // While moving, 5% of Ticks start a pause of 0.6 to 1.5 s looking within 120° of its
            // facing.
            if (!Arrived && UnityEngine.Random.value < 0.05f)
            {
                paused = true;
                resumeTo = nav.GetDestination();
                pauseUntil = now + UnityEngine.Random.Range(0.6f, 1.5f);
                Stop();
                Face(Feet + Quaternion.Euler(0f, UnityEngine.Random.Range(-120f, 120f), 0f) * enemy.transform.forward * 4f);
                return true;
            }

            return false;
        }

        private bool BeginHide()
        {
            // Needs Threat to be set; every caller in Tick and HideTick has checked that or a
            // state it implies.
            threatSeen = Threat.Value;
            shovedThisHide = false;
            hideBuddy = null;
            frozen = false;
            hideCovered = false;
            hideDoor = null;
            // Sprinting hide for 18 to 28 s.
            Begin(Activity.Hide, UnityEngine.Random.Range(18f, 28f), PlayerSpeeds.Sprint);
            threatGoneAt = 0f;
            hideDoor = null;
            doorShut = false;

            // A closet first when there is one, then a nook, then just away.
            if (UnityEngine.Random.value < 0.7f && FindCloset(threatSeen, out Vector3 inside, out Vector3 doorAt) && Route(inside))
            {
                // Tried 70% of the time: a closet found, and reachable, gets crouching 60% of the
                // time.
                hideDoor = doorAt;
                hideCovered = true;
                hidePosture = UnityEngine.Random.value < 0.6f ? 1 : 0;
                hideCoverDir = Vector3.zero;
                Plugin.Log("Living Double runs to hide in a closet behind a door");
            }
            else if (FindNook(threatSeen, out Vector3 nook, out hidePosture) && Route(nook))
            {
                // A nook counts as covered when its posture is above 0, i.e. with overhead or side
                // cover.
                hideCovered = hidePosture > 0;
                hidePosture = Mathf.Max(1, hidePosture); // it is behind something, so it at least crouches
                hideCoverDir = coverDir;
                if (hideCoverDir != Vector3.zero)
                {
                    // Side cover means lying down and facing that side.
                    hidePosture = 2;
                }
            }
            else
            {
                // No closet or nook: it runs from the threat to a level point 8 to 25 m away,
                // crouched.
                hideCovered = false;
                hideDoor = null;
                hideCoverDir = Vector3.zero;
                hidePosture = 1;
                if (!RouteAwayFrom(threatSeen, 8f, 25f))
                {
                    // If even that fails it stays put for 6 s.
                    Begin(Activity.Hide, duration: 6f, moveSpeed: 0f);
                    Stop();
                }
            }

            // Always true, since some form of hiding always starts.
            return true;
        }

        /// <summary>An enclosed spot behind a door, away from where the monster is.</summary>
        private bool FindCloset(Vector3 danger, out Vector3 inside, out Vector3 doorAt)
        {
            // Zeros when none is found.
            inside = doorAt = Vector3.zero;
            int wall = LayerMask.GetMask("Default");
            float best = float.NegativeInfinity;
            // A door with several colliders is checked once.
            HashSet<PhysGrabHinge> seen = new HashSet<PhysGrabHinge>();

            foreach (Collider col in Physics.OverlapSphere(Feet, 16f, ~0, QueryTriggerInteraction.Ignore))
            {
                PhysGrabHinge hinge = col.GetComponentInParent<PhysGrabHinge>();
                if (!hinge || !seen.Add(hinge))
                {
                    continue;
                }

                // Doors flagged broken or dead are skipped.
                if (DoorBroken != null && (bool)DoorBroken.GetValue(hinge)
                    || DoorDead != null && (bool)DoorDead.GetValue(hinge))
                {
                    continue;
                }

                PhysGrabObject door = hinge.GetComponent<PhysGrabObject>();
                // The door's rigidbody must exist, not be kinematic and not be held.
                if (!door || !door.rb || door.rb.isKinematic || door.playerGrabbing.Count > 0)
                {
                    continue; // one somebody is holding is no use
                }

                Vector3 at = door.rb.worldCenterOfMass;
                // Doors within 7 m of the monster are skipped.
                if (Vector3.Distance(at, danger) < 7f)
                {
                    continue; // too close to the monster
                }

                Transform t = hinge.transform;
                // Each of the four horizontal faces of the hinge may open onto the closet.
                Vector3[] faces = { t.forward, -t.forward, t.right, -t.right };
                foreach (Vector3 face in faces)
                {
                    Vector3 outside = Vector3.ProjectOnPlane(face, Vector3.up);
                    if (outside.sqrMagnitude < 0.2f)
                    {
                        continue; // mostly vertical, not really a door face
                    }

                    outside.Normalize();
                    // The floor point 1.1 m out from the door's centre of mass on that face,
                    // within 0.8 m.
                    if (!NavMesh.SamplePosition(at + outside * 1.1f, out NavMeshHit threshold, 0.8f, GameAccess.Agent(nav).areaMask))
                    {
                        continue;
                    }

                    Vector3 closet = threshold.position;
                    // Rejected when within 1.5 m of itself or 7 m of the monster.
                    if (Vector3.Distance(closet, Feet) < 1.5f || Vector3.Distance(closet, danger) < 7f)
                    {
                        continue;
                    }

                    // Walls on most sides, the door on the remaining one, and a ceiling above.
                    int walls = 0;
                    // Eight directions, 45° apart, at 0.9 m height.
                    for (int step = 0; step < 8; step++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;
                        // Directions within about 53° of the way back to the door, three of the
                        // eight, count as closed without a ray.
                        if (Vector3.Dot(dir, -outside) > 0.6f)
                        {
                            walls++; // the way back out to the door itself
                        }
                        else if (Physics.Raycast(closet + Vector3.up * 0.9f, dir, 2.4f, wall, QueryTriggerInteraction.Ignore))
                        {
                            walls++;
                        }
                    }

                    // At least 6 of 8 closed, which means at least 3 walls within 2.4 m among the
                    // other five, and a ceiling within 3 m.
                    if (walls < 6 || !Physics.Raycast(closet + Vector3.up * 0.5f, Vector3.up, 3f, wall, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // Example: 7 closed sides, 15 m from the monster and 10 m away scores 14 + 15
                    // - 3 = 26.
                    float score = walls * 2f + Mathf.Min(Vector3.Distance(closet, danger), 18f)
                        - 0.3f * Vector3.Distance(closet, Feet);
                    // Only a better score is checked for reachability.
                    if (score <= best || !nav.CanReach(closet, 1f))
                    {
                        continue;
                    }

                    best = score;
                    inside = closet;
                    doorAt = at;
                }
            }

            // True when any closet scored.
            return best > float.NegativeInfinity;
        }

        /// <summary>A point with cover, away from where the monster is coming from.</summary>
        private bool FindNook(Vector3 danger, out Vector3 best, out int posture)
        {
            // Defaults are its own feet, standing, and no side cover.
            best = Feet;
            posture = 0;
            coverDir = Vector3.zero;
            candidateCover = Vector3.zero;
            float bestScore = float.NegativeInfinity;
            int defaultMask = LayerMask.GetMask("Default");
            // Direction away from the monster, or behind itself when on top of it.
            Vector3 away = Vector3.ProjectOnPlane(Feet - danger, Vector3.up);
            if (away.sqrMagnitude < 0.01f)
            {
                away = -enemy.transform.forward;
            }
            away.Normalize();

            // 48 random probes, each within 120° of that direction and 3 to 16 m out.
            for (int attempt = 0; attempt < 48; attempt++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-120f, 120f), 0f) * away;
                Vector3 probe = Feet + dir * UnityEngine.Random.Range(3f, 16f);
                // Each probe snaps to the navmesh within 2 m or is skipped.
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 2f, GameAccess.Agent(nav).areaMask))
                {
                    continue;
                }

                Vector3 spot = hit.position;
                candidateCover = Vector3.zero;
                float clear = Vector3.Distance(spot, danger);
                // Spots within 7 m of the monster are skipped, as are spots within 3 m of it while
                // the monster is within 12 m.
                if (clear < 7f || (Vector3.Distance(spot, Feet) < 3f && clear < 12f))
                {
                    continue; // too close to what it is hiding from, or not far enough from where it stands
                }

                // Base score: distance from the monster up to 18, minus 0.25 per metre to walk.
                float score = Mathf.Min(clear, 18f) - 0.25f * Vector3.Distance(spot, Feet);

                // A low ceiling right above the point.
                int spotPosture = 0;
                // A ceiling up to 1.9 m above 0.25 m over the floor adds 16.
                if (Physics.Raycast(spot + Vector3.up * 0.25f, Vector3.up, out RaycastHit ceiling, 1.9f, defaultMask, QueryTriggerInteraction.Ignore))
                {
                    score += 16f;
                    // A hit under 0.85 m means crawling, otherwise crouching; under 1.3 m adds 4
                    // more.
                    spotPosture = ceiling.distance < 0.85f ? 2 : 1;
                    if (ceiling.distance < 1.3f)
                    {
                        score += 4f; // it wants to be under it, not merely near it
                    }
                }
                else
                {
                    // No ceiling overhead: something low just to one side counts too.
                    Vector3 facing = Vector3.zero;
                    // Without a ceiling, a low overhead 0.7 m to one side that is open at floor
                    // level adds 12 when under 0.9 m, else 7.
                    foreach (Vector3 side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                    {
                        if (Physics.Raycast(spot + side * 0.7f + Vector3.up * 0.2f, Vector3.up, out RaycastHit cover, 1.3f, defaultMask, QueryTriggerInteraction.Ignore)
                            && !Physics.Raycast(spot + Vector3.up * 0.3f, side, 0.6f, defaultMask, QueryTriggerInteraction.Ignore))
                        {
                            facing = side;
                            score += cover.distance < 0.9f ? 12f : 7f;
                            spotPosture = cover.distance < 0.9f ? 2 : 1;
                            break;
                        }
                    }

                    // Remember which side the cover is on.
                    if (facing != Vector3.zero)
                    {
                        // Kept only until the spot is scored.
                        candidateCover = facing;
                    }
                    else
                    {
                        candidateCover = Vector3.zero;
                    }
                }

                // Something between the monster and the spot, and walls around it.
                if (Physics.Linecast(danger + Vector3.up * 1.0f, spot + Vector3.up * 0.6f, defaultMask, QueryTriggerInteraction.Ignore))
                {
                    // +5 when a Default-layer collider blocks the line from the monster to the
                    // spot.
                    score += 5f;
                }

                // Walls within 1 m in four directions.
                int walls = 0;
                foreach (Vector3 side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                {
                    if (Physics.Raycast(spot + Vector3.up * 0.5f, side, 1f, defaultMask, QueryTriggerInteraction.Ignore))
                    {
                        walls++;
                    }
                }

                if (walls >= 2)
                {
                    score += 2f;
                }

                if (walls >= 3)
                {
                    // Three or more walls add 8 in total, two add 2. Example: 12 base, ceiling at
                    // 0.7 m for 20, blocked for 5 and three walls for 8 gives 45, crawling.
                    score += 6f;
                }

                // Only a better score is checked for reachability.
                if (score <= bestScore || !nav.CanReach(spot, 1f))
                {
                    candidateCover = Vector3.zero;
                    continue;
                }

                bestScore = score;
                best = spot;
                posture = spotPosture;
                coverDir = candidateCover;
                candidateCover = Vector3.zero;
            }

            if (bestScore > float.NegativeInfinity && Plugin.Verbose.Value)
            {
                Plugin.Log("Living Double hides in a nook (" + (posture == 2 ? "lying" : posture == 1 ? "crouched" : "standing") + ", score " + bestScore.ToString("0") + ")");
            }

            // True when any probe scored.
            return bestScore > float.NegativeInfinity;
        }

        private bool BeginHideWithSomeone(float now)
        {
            // A previous buddy is dropped even when this refuses.
            hideBuddy = null;
            // Tried 75% of the time.
            if (!Threat.HasValue || UnityEngine.Random.value > 0.75f)
            {
                return false;
            }

            PlayerAvatar nearCrouched = null;
            float best = 16f;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(p))
                {
                    continue;
                }

                // Only crouching living players count.
                bool crouched = PlayStyle.Crouching != null && (bool)PlayStyle.Crouching.GetValue(p);
                if (!crouched)
                {
                    continue;
                }

                float d = Vector3.Distance(p.transform.position, Body);
                // The nearest under 16 m that is not within 4 m of the monster.
                if (d >= best || Vector3.Distance(p.transform.position, Threat.Value) < 4f)
                {
                    continue;
                }

                best = d;
                nearCrouched = p;
            }

            if (!nearCrouched)
            {
                return false;
            }

            // A spot just beside them, on the side away from the monster.
            Vector3 away = Vector3.ProjectOnPlane(nearCrouched.transform.position - Threat.Value, Vector3.up);
            // Sideways from the line between monster and player, to a random side.
            Vector3 side = Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward);
            if (UnityEngine.Random.value < 0.5f)
            {
                side = -side;
            }

            // 0.9 m to that side and 0.3 m further from the monster, snapped to the navmesh within
            // 1.2 m.
            Vector3 spot = nearCrouched.transform.position + side * 0.9f + (away.sqrMagnitude > 0.01f ? away.normalized * 0.3f : Vector3.zero);
            if (!NavMesh.SamplePosition(spot, out NavMeshHit hit, 1.2f, GameAccess.Agent(nav).areaMask))
            {
                return false;
            }

            threatSeen = Threat.Value;
            shovedThisHide = false;
            threatGoneAt = 0f;
            frozen = false;
            hideCovered = false;
            hideDoor = null;
            // Hides for 20 to 30 s; when the route fails it returns false with Hide already begun,
            // and Tick's next choice overrides that.
            Begin(Activity.Hide, duration: UnityEngine.Random.Range(20f, 30f), moveSpeed: PlayerSpeeds.Sprint);
            if (!Route(hit.position, true))
            {
                return false;
            }

            hideBuddy = nearCrouched;
            // Crouches beside them.
            hidePosture = 1;

            // It whispers rather than shouting a warning.
            WantsWarning = false;
            WantsWhisper = true;

            // Give-away odds are 0 early and 0 on Easy, otherwise 0.3 on Normal and 0.5 on Hard.
            // Example: late on Hard a roll of 0.4 arms it.
            float chance = Phase == 0 ? 0f : hint == 2 ? 0f : hint == 1 ? 0.3f : 0.5f;
            giveAwayAt = UnityEngine.Random.value < chance ? float.MaxValue : float.PositiveInfinity; // timed once it has arrived, or never
            Plugin.Log("Living Double squeezes in to hide next to " + GameAccess.Name(nearCrouched));
            return true;
        }
    }
}
