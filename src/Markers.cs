using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LivingDouble
{
    /// <summary>
    /// Reads private game members by name. AccessTools gives null for a name that does not exist,
    /// and the accessor using it then throws.
    /// </summary>
    internal static class GameAccess
    {
        private static readonly FieldInfo parent = AccessTools.Field(typeof(Enemy), "EnemyParent");
        private static readonly FieldInfo body = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo nav = AccessTools.Field(typeof(Enemy), "NavMeshAgent");
        private static readonly FieldInfo agent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
        private static readonly FieldInfo hurt = AccessTools.Field(typeof(EnemyHealth), "hurtColor");
        private static readonly FieldInfo grabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        private static readonly FieldInfo rigid = AccessTools.Field(typeof(EnemyRigidbody), "rb");
        private static readonly MethodInfo shake = AccessTools.Method(typeof(EnemyRigidbody), "GrabReleaseShake");
        private static readonly FieldInfo playerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        private static readonly FieldInfo tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");

        internal static EnemyParent Parent(Enemy e) { return (EnemyParent)parent.GetValue(e); }
        internal static EnemyRigidbody Body(Enemy e) { return (EnemyRigidbody)body.GetValue(e); }
        internal static EnemyNavMeshAgent Nav(Enemy e) { return (EnemyNavMeshAgent)nav.GetValue(e); }
        internal static UnityEngine.AI.NavMeshAgent Agent(EnemyNavMeshAgent n) { return (UnityEngine.AI.NavMeshAgent)agent.GetValue(n); }

        // The override the hurt flash also uses.
        internal static Color HurtColor(EnemyHealth h) { return (Color)hurt.GetValue(h); }
        // The physics object it is lifted with, and the body under it.
        internal static PhysGrabObject Grab(EnemyRigidbody b) { return b ? (PhysGrabObject)grabObject.GetValue(b) : null; }
        /// <summary>
        /// Unity's truth test treats a destroyed component as missing, so these return null for it.
        /// </summary>
        internal static Rigidbody Rb(EnemyRigidbody b) { return b ? (Rigidbody)rigid.GetValue(b) : null; }
        // The same reaction a freed enemy has: wriggling off releases it from the grabs on it.
        internal static void BreakFree(EnemyRigidbody b) { if (b) shake.Invoke(b, null); }
        internal static string Name(PlayerAvatar p) { return !p ? null : playerName.GetValue(p) as string; }
        internal static PlayerTumble Tumble(PlayerAvatar p) { return !p ? null : tumble.GetValue(p) as PlayerTumble; }
    }

    /// <summary>
    /// Recent chat lines per player, with their locale, and how often each player chats.
    /// </summary>
    internal static class ChatMemory
    {
        /// <summary>
        /// Only this many of the most recent distinct lines are kept per player.
        /// </summary>
        private const int PerPlayer = 15;

        // Forgets every line and every pace.
        internal static void Clear() { lines.Clear(); lastAt.Clear(); pace.Clear(); }

        // How long their own messages usually run between.
        readonly static Dictionary<int, float> lastAt = new Dictionary<int, float>();
        /// <summary>
        /// Seconds between messages, smoothed. It stays at 120 until a second message arrives.
        /// </summary>
        readonly static Dictionary<int, float> pace = new Dictionary<int, float>();
        internal static float Pace(int player)
        {
            float p; return pace.TryGetValue(player, out p) ? p : 120f;
        }

        internal static void Add(int player, string text, string locale)
        {
            if (string.IsNullOrEmpty(text)) return;

            // How long they usually wait between things they say. Taken from every
            // message, kept or not: the ones that repeat happen quickly and are what
            // this is for, and they would otherwise be dropped here as repeats before
            // anything could be learned from them.
            float when;
            if (lastAt.TryGetValue(player, out when))
            {
                // Held to 10-400 s, so one very long or very short gap has a bounded effect.
                float gap = Mathf.Clamp(Time.time - when, 10f, 400f);
                float had;
                // Each gap weighs 0.3, so a pace of 120 and a 20 s gap give 90.
                pace[player] = pace.TryGetValue(player, out had) ? had * 0.7f + gap * 0.3f : gap;
            }
            lastAt[player] = Time.time;

            text = text.Trim();
            // Commands and single characters are dropped, but only after the pace was updated.
            if (text.Length < 2 || text.StartsWith("/")) return;
            // Cut before comparing, so long lines that agree in their first 100 characters count
            // as the same.
            if (text.Length > 100) text = text.Substring(0, 100);
            List<Line> said;
            if (!lines.TryGetValue(player, out said)) lines[player] = said = new List<Line>();
            // A repeated line moves to the newest place, and its use count starts again.
            said.RemoveAll(delegate (Line l) { return l.Text == text; });
            said.Add(new Line { Text = text, Locale = locale });
            while (said.Count > PerPlayer) said.RemoveAt(0);
        }

        /// <summary>A line this player said, with the locale it was said in.</summary>
        internal static bool Pick(int player, out string text, out string locale)
        {
            text = locale = null;
            List<Line> said;
            if (!lines.TryGetValue(player, out said) || said.Count == 0) return false;
            // Random, leaning a little towards recent lines and away from ones already used.
            Line best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < said.Count; i++)
            {
                // Each use costs 0.8 against a random spread of 1. Position adds 0.03 per place,
                // at most 0.42 over 15 lines.
                float score = UnityEngine.Random.value - said[i].Uses * 0.8f + i * 0.03f;
                if (score > bestScore) { bestScore = score; best = said[i]; }
            }
            // Counts as a use even if the caller never shows the line.
            best.Uses++;
            text = best.Text;
            locale = best.Locale;
            return true;
        }

        private sealed class Line { public string Text; public string Locale; public int Uses; }
        private readonly static Dictionary<int, List<Line>> lines = new Dictionary<int, List<Line>>();
    }

    /// <summary>Remembers what each player says in chat.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak")]
    static class ChatCapture
    {
        static void Postfix(PlayerAvatar __instance, string _message, string _localeCode)
        {
            // Nothing is stored before the setting exists, or while it is off.
            if (Plugin.UseChat == null || !Plugin.UseChat.Value) return;
            ChatMemory.Add(MimicEnemy.KeyOf(__instance), _message, _localeCode);
        }
    }

    /// <summary>
    /// When each player died, for the line where they react to it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    static class DeathCapture
    {
        /// <summary>
        /// Keyed by MimicEnemy.KeyOf, in game seconds. A later death overwrites an earlier one.
        /// </summary>
        static void Postfix(PlayerAvatar __instance) { Deaths[MimicEnemy.KeyOf(__instance)] = Time.time; }
        internal static readonly Dictionary<int, float> Deaths = new Dictionary<int, float>();
    }

    /// <summary>
    /// The name over their head.
    /// </summary>
    public sealed class MimicNameTag : WorldSpaceUIChild
    {
        /// <summary>
        /// Null when the game's prefab or its text is missing.
        /// </summary>
        internal static MimicNameTag Create(string name)
        {
            WorldSpaceUIParent parent = WorldSpaceUIParent.instance;
            if (!parent || !parent.playerNamePrefab) return null;

            GameObject obj = UnityEngine.Object.Instantiate(parent.playerNamePrefab, parent.transform.position, parent.transform.rotation, parent.transform);
            WorldSpaceUIPlayerName shown = obj.GetComponent<WorldSpaceUIPlayerName>();
            if (!shown || !shown.text) { UnityEngine.Object.Destroy(obj); return null; }

            TextMeshProUGUI text = shown.text;
            // Removed at once so the game's label no longer drives this text, while its text
            // object is reused.
            UnityEngine.Object.DestroyImmediate(shown);
            MimicNameTag tag = obj.AddComponent<MimicNameTag>();
            tag.text = text;
            text.text = name;
            // Starts fully transparent until Show is called.
            text.color = new Color(1f, 1f, 1f, 0f);
            return tag;
        }

        private TextMeshProUGUI text;

        internal void SetName(string name)
        {
            if (text && text.text != name) text.text = name;
        }

        // Shown for a moment after they say something aloud, otherwise invisible.
        internal Vector3 Target;
        /// <summary>
        /// Half a second of visibility per call, and calling again restarts it.
        /// </summary>
        internal void Show() { showTimer = 0.5f; }
        private float showTimer;

        protected override void Update()
        {
            // Places the tag at Target before the base positions it.
            if (WorldPosition != null) WorldPosition.SetValue(this, Target);
            base.Update();

            if (!text) return;
            Camera camera = Camera.main;
            // Larger when close: 15 at 5 m, 12 at 8 m.
            if (camera) text.fontSize = 20f - Vector3.Distance(Target, camera.transform.position);

            float dt = Time.deltaTime;
            // Fades in to half opacity while shown, out quickly otherwise.
            if (showTimer > 0f)
            {
                showTimer -= dt;
                // Fades in at a quarter of the rate it fades out.
                text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0.5f), dt * 5f);
            }
            else text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0f), dt * 20f);
        }

        private static readonly FieldInfo WorldPosition = AccessTools.Field(typeof(WorldSpaceUIChild), "worldPosition");
    }

    /// <summary>
    /// One word being spoken, shown over whoever it comes out of. Each word gets its
    /// own label, which fades with distance and once the voice stops speaking.
    /// </summary>
    public sealed class MimicBubble : WorldSpaceUIChild
    {
        /// <summary>
        /// Null without the prefab, its text or something to follow.
        /// </summary>
        internal static MimicBubble Create(TTSVoice voice, Transform follow, string word)
        {
            WorldSpaceUIParent parent = WorldSpaceUIParent.instance;
            if (!parent || !parent.TTSPrefab || !follow) return null;

            GameObject obj = UnityEngine.Object.Instantiate(parent.TTSPrefab, parent.transform.position, parent.transform.rotation, parent.transform);
            TextMeshProUGUI text = obj.GetComponentInChildren<TextMeshProUGUI>(true);
            WorldSpaceUITTS tts = obj.GetComponent<WorldSpaceUITTS>();
            // The game's TTS label is removed so only this component drives the text.
            if (tts) UnityEngine.Object.DestroyImmediate(tts);
            if (!text) { UnityEngine.Object.Destroy(obj); return null; }

            MimicBubble bubble = obj.AddComponent<MimicBubble>();
            bubble.text = text;
            bubble.follow = follow;
            bubble.voice = voice;
            bubble.position = follow.position;
            text.text = word;
            text.color = new Color(1f, 1f, 0f, 0f);
            // Placed over the speaker from the start instead of at the parent's position.
            if (WorldPosition != null) WorldPosition.SetValue(bubble, follow.position);
            return bubble;
        }

        private TextMeshProUGUI text;
        private Transform follow;
        private TTSVoice voice;
        private Vector3 position;
        private float alpha;
        private float intro;
        /// <summary>
        /// Seconds the word stays yellow before turning white.
        /// </summary>
        private float flash = 0.1f;
        private Color color = Color.yellow;
        private static readonly FieldInfo WorldPosition = AccessTools.Field(typeof(WorldSpaceUIChild), "worldPosition");
        private static readonly FieldInfo Speaking = AccessTools.Field(typeof(TTSVoice), "isSpeaking");
        private bool ending;

        /// <summary>Lets the word fade out.</summary>
        internal void End() { ending = true; }

        protected override void Update()
        {
            float dt = Time.deltaTime;

            // Fully visible within 5 m of the camera, gone at 20 m, and only while
            // the voice is speaking and the speaker is active.
            bool speaking = voice && Speaking != null && (bool)Speaking.GetValue(voice);
            float show = 0f;
            Camera camera = Camera.main;
            if (!ending && follow && speaking && follow.gameObject.activeInHierarchy)
            {
                // 1 within 5 m and 0 at 20 m and beyond, so 12.5 m gives 0.5. Without a camera the
                // word is fully shown.
                show = camera ? Mathf.Clamp01(1f - (Vector3.Distance(camera.transform.position, follow.position) - 5f) / 15f) : 1f;
            }

            // Removes itself once faded out and the word is over.
            alpha = Mathf.Lerp(alpha, show, 30f * dt);
            // Destroyed only once nearly invisible, no longer meant to show, and either ended or
            // no longer spoken.
            if (alpha < 0.01f && show == 0f && (ending || !speaking)) { UnityEngine.Object.Destroy(gameObject); return; }

            // Follows smoothly rather than snapping to the speaker.
            if (follow) position = Vector3.Lerp(position, follow.position, 10f * dt);
            // Over its first quarter second the word rises by 0.025.
            intro = Mathf.Clamp01(intro + dt * 4f);
            if (WorldPosition != null)
                WorldPosition.SetValue(this, position + Vector3.up * intro * 0.025f);

            // Starts yellow and turns white after a short flash.
            if (flash > 0f) flash -= dt; else color = Color.Lerp(color, Color.white, 20f * dt);
            if (text) text.color = new Color(color.r, color.g, color.b, alpha);

            base.Update();
        }
    }

    /// <summary>
    /// What is said audibly is said over the head of whoever is speaking.
    /// </summary>
    [HarmonyPatch(typeof(TTSVoice), "VoiceText")]
    static class MimicWordCapture
    {
        /// <summary>
        /// __0 is the text passed to VoiceText. Only voices registered in Owners with a live mimic
        /// react.
        /// </summary>
        static void Postfix(TTSVoice __instance, string __0)
        {
            if (__instance && Owners.TryGetValue(__instance, out MimicEnemy mimic) && mimic)
                mimic.OnSpokenWord(__instance, __0);
        }

        /// <summary>
        /// A voice shows words only once it is registered here with its mimic.
        /// </summary>
        internal static readonly Dictionary<TTSVoice, MimicEnemy> Owners = new Dictionary<TTSVoice, MimicEnemy>();
    }
}
