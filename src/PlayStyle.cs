using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LivingDouble
{
    /// <summary>
    /// How one player plays: posture shares, how often they jump and tumble, how much they talk
    /// and how fast they answer. The host samples it; the mimic wearing that player copies it.
    /// </summary>
    internal sealed class PlayStyle
    {
        // The avatar's own state flags, read by name. A missing field stays null, and Flag then
        // gives false.
        internal static readonly FieldInfo Crouching = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
        internal static readonly FieldInfo Crawling = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
        internal static readonly FieldInfo Sprinting = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
        internal static readonly FieldInfo Tumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        internal static readonly FieldInfo Grounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");

        private static readonly Dictionary<PlayerAvatar, PlayStyle> styles = new Dictionary<PlayerAvatar, PlayStyle>();

        /// <summary>
        /// Posture shares settle over about 30 s, jump and tumble rates and the talk rate over
        /// about a minute.
        /// </summary>
        private const float ShareTime = 30f, RateTime = 60f;

        // Share of the time (0 to 1) spent crouched, crawling or sprinting.
        internal float Crouch, Crawl, Sprint;
        // Starts per second. For example, a jump every 20 s settles at 0.05.
        internal float Jump, Tumble;
        /// <summary>
        /// Seconds between someone else's turn and this player's answer. 0.9 s until a reply is
        /// seen.
        /// </summary>
        internal float ReplyDelay = 0.9f;

        private float talk, talkAt;
        private bool seen, wasGrounded, wasTumbling;

        /// <summary>
        /// Utterances per minute: each one adds 1 and the sum fades with e^(-t/60), so a steady
        /// six a minute reads about 6, and a silent player falls back toward 0.
        /// </summary>
        internal float SpeakRate => talk * Mathf.Exp(-(Time.time - talkAt) / RateTime);

        // A missing player gets a fresh neutral style that is not kept.
        internal static PlayStyle Of(PlayerAvatar player)
        {
            if (!player)
            {
                return new PlayStyle();
            }
            if (!styles.TryGetValue(player, out PlayStyle style))
            {
                styles[player] = style = new PlayStyle();
            }
            return style;
        }

        internal static void Clear()
        {
            styles.Clear();
        }

        internal static bool Flag(FieldInfo field, PlayerAvatar player)
        {
            return field != null && player && (bool)field.GetValue(player);
        }

        internal void NoteUtterance()
        {
            talk = SpeakRate + 1f;
            talkAt = Time.time;
        }

        // Each reply moves the delay a quarter of the way to its latency.
        internal void NoteReply(float latency)
        {
            ReplyDelay = Mathf.Lerp(ReplyDelay, latency, 0.25f);
        }

        /// <summary>
        /// One frame of every living player. Dead players keep their style unchanged.
        /// </summary>
        internal static void Sample()
        {
            float dt = Time.deltaTime;
            float share = 1f - Mathf.Exp(-dt / ShareTime);
            float fade = Mathf.Exp(-dt / RateTime);
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(player))
                {
                    continue;
                }
                PlayStyle style = Of(player);
                style.Crouch += ((Flag(Crouching, player) ? 1f : 0f) - style.Crouch) * share;
                style.Crawl += ((Flag(Crawling, player) ? 1f : 0f) - style.Crawl) * share;
                style.Sprint += ((Flag(Sprinting, player) ? 1f : 0f) - style.Sprint) * share;

                // A jump starts when the player leaves the ground without tumbling, a tumble when
                // the tumble flag comes on. Each start adds 1 / 60, and the rates fade like
                // SpeakRate, so they read as starts per second over the last minute or so. The
                // first frame of a player has nothing to compare with and counts no start.
                bool grounded = Grounded == null || Flag(Grounded, player);
                bool tumbling = Flag(Tumbling, player);
                style.Jump *= fade;
                style.Tumble *= fade;
                if (style.seen && style.wasGrounded && !grounded && !tumbling)
                {
                    style.Jump += 1f / RateTime;
                }
                if (style.seen && !style.wasTumbling && tumbling)
                {
                    style.Tumble += 1f / RateTime;
                }
                style.seen = true;
                style.wasGrounded = grounded;
                style.wasTumbling = tumbling;
            }
        }
    }
}
