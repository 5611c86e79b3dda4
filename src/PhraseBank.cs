/*
 * Keeps a bank of recorded voice clips, each tagged with a context, a loudness, prompt and closer
 * flags, an optional print of the clip and an optional print of what it answered, and picks one
 * per request. Add merges a clip into an existing entry when it is close in length and print, or
 * appends it after making room. MarkLastAnswered and MarkLastUnanswered annotate the last
 * non-fragment entry added. Take scores every entry against a packed request and returns the
 * winner's audio or null. KeepBest prunes to the most useful lines and forgets who heard what.
 * Entries stay in insertion order, oldest first, which the age score and the removal rules rely
 * on.
 */
using System;
using System.Collections.Generic;

namespace LivingDouble
{
    /// <summary>
    /// What they could have answered, from moments they were there for.
    /// </summary>
    internal sealed class PhraseBank
    {
        /// <summary>
        /// The kind of line a request is after.
        /// </summary>
        internal const int WantAny = 0, WantAnswer = 1, WantPrompt = 2, WantHurt = 3, WantShortAnswer = 4, WantCloser = 5;

        /// <summary>
        /// The loudness a request is after.
        /// </summary>
        internal const int LoudNormal = 0, LoudQuiet = 1, LoudShout = 2;

        /// <summary>
        /// Packs context, want, topic, loudness and length into one request value.
        /// </summary>
        internal static int Request(int context, int want, int topic, int loud = LoudNormal, int length = LengthAny)
        {
            // Bits 0-3 hold context, 4-6 want, 7-11 topic plus one (0 means no topic), 12-13
            // loudness and 14-15 length; Take decodes the same layout. Context and topic above 15
            // wrap. For example, Request(3, WantPrompt, 5, LoudShout, LengthShort) gives 3 + 32 +
            // 768 + 8192 + 16384 = 25379, and Take reads topic back as ((25379 >> 7) & 31) - 1 =
            // 5.
            return (context & 15) + ((want & 7) << 4) + ((topic < 0 ? 0 : (topic & 15) + 1) << 7) +
                   ((loud & 3) << 12) + ((length & 3) << 14);
        }

        /// <summary>
        /// Loudness as stored on an entry, which differs from the Loud request codes above.
        /// </summary>
        internal const int Whisper = -1, Normal = 0, Shout = 1;

        internal const int LengthAny = 0, LengthShort = 1, LengthNotLong = 2, LengthLonger = 3;

        /// <summary>
        /// Falls back to a short, quiet line rather than saying nothing.
        /// </summary>
        internal const int NeverSilent = 1 << 16;

        /// <summary>
        /// Cap on single-word fragment entries, enforced separately from Limit.
        /// </summary>
        private const int MaxFragments = 20;
        /// <summary>
        /// Dividing a clip's byte length by this gives the seconds used in every length rule below.
        /// </summary>
        private const double sampleRate = VoiceMemory.Rate;
        /// <summary>
        /// Five minutes in TickCount milliseconds, during which a listener counts as having heard a
        /// line.
        /// </summary>
        private const int Remember = 300000;
        /// <summary>
        /// Cap on the total kept by KeepBest once the protected lines are in.
        /// </summary>
        private const int BestOf = 40;

        /// <summary>
        /// Similarity between the heard print and the chosen line's answer print, set by the last
        /// Take and zero when it returned nothing or had no print to compare.
        /// </summary>
        internal static float LastMatch;

        public int Count { get { return entries.Count; } }

        public void Clear()
        {
            entries.Clear();
            // The repeat checks in Take compare against turn, so LastUse values on removed entries
            // must not outlive it.
            turn = 0;
            last = null;
        }

        /// <summary>
        /// Recordings of us answering someone, as opposed to us opening (Opener) or
        /// falling quiet. Whoever is prompting is hearing human speech here.
        /// </summary>
        public int LearnedPairs
        {
            get
            {
                int n = 0;
                foreach (Entry e in entries) if (e.Answers != null) n++;
                return n;
            }
        }

        public bool Add(byte[] audio, int context, bool prompt, float[] answers, int loudness, int[] listeners, float[] print, bool fragment)
        {
            int now = Environment.TickCount;

            // A recording that sounds like one already kept replaces it and counts as a repeat.
            if (!fragment && print != null)
                foreach (Entry same in entries)
                {
                    if (same.Fragment || same.Print == null) continue;
                    // A clip within 0.35 s of an existing one and at least 0.82 similar replaces
                    // that entry's audio in place. The entry keeps its position and original
                    // context, its flags are ORed in, and false tells the caller nothing new was
                    // added.
                    double delta = Math.Abs(same.Audio.Length - audio.Length) / sampleRate;
                    if (delta > 0.35 || VoiceMemory.Similarity(same.Print, print) < 0.82f) continue;
                    same.Audio = audio;
                    same.Repeats++;
                    same.Prompt |= prompt;
                    if (answers != null) same.Answers = answers;
                    same.Loudness = Math.Max(same.Loudness, loudness);
                    same.Added = now;
                    if (listeners != null) foreach (int who in listeners) same.HeardBy[who] = now;
                    last = same;
                    return false;
                }

            // Fragments are capped on their own; the oldest one makes room.
            if (fragment)
            {
                int kept = 0;
                foreach (Entry old in entries) if (old.Fragment) kept++;
                // Find returns the first fragment, which is the oldest because entries are kept in
                // insertion order.
                if (kept >= MaxFragments) entries.Remove(entries.Find(delegate (Entry x) { return x.Fragment; }));
            }

            while (entries.Count >= Math.Max(1, Limit)) RemoveOldest();

            Entry entry = new Entry { Audio = audio, Context = context, Prompt = prompt, Answers = answers, Loudness = loudness, Added = now, Print = print, Fragment = fragment };
            if (listeners != null) foreach (int who in listeners) entry.HeardBy[who] = now;
            entries.Add(entry);
            // Fragments never become last, so answered and unanswered marks only ever land on
            // whole lines.
            if (!fragment) last = entry;
            return true;
        }

        public int Fragments
        {
            get { int n = 0; foreach (Entry e in entries) if (e.Fragment) n++; return n; }
        }

        public int Signatures
        {
            get { int n = 0; foreach (Entry e in entries) if (e.Repeats > 0) n++; return n; }
        }

        /// <summary>
        /// The player answered what we just said, within four seconds of it. Counted
        /// per speaker, so a line can later be chosen for whoever answered it.
        /// </summary>
        public void MarkLastAnswered(int byActor)
        {
            // Only counts when the last line was added under four seconds ago. Any answer makes it
            // a prompt, but only actors above zero are tallied per speaker.
            if (last == null || Environment.TickCount - last.Added >= 4000) return;
            last.Prompt = true;
            if (byActor > 0) { int n; last.AnsweredBy.TryGetValue(byActor, out n); last.AnsweredBy[byActor] = n + 1; }
        }

        /// <summary>Lines that someone has answered.</summary>
        public int Addressed { get { int n = 0; foreach (Entry e in entries) if (e.AnsweredBy.Count > 0) n++; return n; } }

        public void MarkLastUnanswered()
        {
            // A line that got no reply becomes a closer unless an earlier reply already made it a
            // prompt.
            if (last != null && !last.Prompt) last.Closer = true;
        }

        /// <summary>
        /// Makes room: a fragment first once the bank holds more than eight lines, then a
        /// plain line from the older half, otherwise the oldest line.
        /// </summary>
        private void RemoveOldest()
        {
            int fragment = entries.FindIndex(delegate (Entry x) { return x.Fragment; });
            // With eight or fewer entries, fragments are spared and the plain-line rules below
            // apply.
            if (fragment >= 0 && entries.Count > 8) { entries.RemoveAt(fragment); return; }
            // Never answered, never a closer, never repeated.
            for (int i = 0; i < entries.Count / 2; i++)
                if (entries[i].Answers == null && !entries[i].Closer && entries[i].Repeats == 0) { entries.RemoveAt(i); return; }
            // Reached when every entry in the older half is answered, a closer or repeated.
            entries.RemoveAt(0);
        }

        /// <summary>
        /// Keep the lines that were said well, cut the rest, and remember nothing about who heard them.
        /// </summary>
        public void KeepBest()
        {
            List<Entry> keep = new List<Entry>();
            List<Entry> rest = new List<Entry>();
            // Answered, closer and repeated lines are kept unconditionally; the rest compete.
            foreach (Entry e in entries) (e.Answers != null || e.Closer || e.Repeats > 0 ? keep : rest).Add(e);
            // Sorts descending by uses, plus one for any line that was not said at normal
            // loudness.
            rest.Sort(delegate (Entry a, Entry b) { return (b.Uses + (b.Loudness == Normal ? 0 : 1)).CompareTo(a.Uses + (a.Loudness == Normal ? 0 : 1)); });

            // Of the rest, at most three lines per context and ten fragments.
            Dictionary<int, int> perContext = new Dictionary<int, int>();
            int words = 0;
            foreach (Entry e in rest)
            {
                // The check counts protected lines too, so if forty or more are protected, nothing
                // from the rest survives.
                if (keep.Count >= BestOf) break;
                if (e.Fragment) { if (words < 10) { keep.Add(e); words++; } continue; }
                int n; perContext.TryGetValue(e.Context, out n);
                if (n >= 3) continue;
                perContext[e.Context] = n + 1;
                keep.Add(e);
            }

            foreach (Entry e in keep)
            {
                e.HeardBy.Clear();
                e.LastUse = 0;
                e.Uses = 0;
                // Backdated a minute so the twenty-second freshness penalty in Take does not hit
                // every kept line at once.
                e.Added = Environment.TickCount - 60000;
            }
            entries.Clear();
            entries.AddRange(keep);
            turn = 0;
            last = null;
        }

        /// <summary>
        /// The best-scoring line for a request, or null when nothing fits.
        /// </summary>
        public byte[] Take(int request, float[] heard = null, int[] listeners = null, int addressee = 0)
        {
            LastMatch = 0f;
            LastWhy = "";
            if (entries.Count == 0) return null;

            // Decodes the layout packed by Request; bit 16, NeverSilent, is read separately below.
            int context = request & 15, want = (request >> 4) & 7, topic = ((request >> 7) & 31) - 1,
                loud = (request >> 12) & 3, length = (request >> 14) & 3;
            int now = Environment.TickCount;
            // Advances on every call, including calls that return null, so an entry's distance
            // since it was last used is measured in requests.
            turn++;
            Entry best = null, matching = null, quiet = null;
            double bestScore = double.MinValue, matchScore = double.MinValue, quietScore = double.MinValue;
            bool neverSilent = (request & NeverSilent) != 0;

            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                int since = turn - entry.LastUse;
                double seconds = entry.Audio.Length / sampleRate;
                // Peaks at 1.6 s and falls to zero at 3.9 s or more. For example, a 2.75 s clip
                // gives 1 - 1.15 / 2.3 = 0.5, worth 0.15.
                double midLength = 1.0 - Math.Min(1.0, Math.Abs(seconds - 1.6) / 2.3);
                double age = (double)i / entries.Count;
                // Random noise of up to 1.6 outweighs the small length and age terms but not the
                // larger bonuses and penalties below.
                double score = random.NextDouble() * 1.6 + 0.3 * midLength + 0.25 * age;

                bool fits = entry.Context == context || (topic >= 0 && entry.Context == topic);
                if (entry.Context == context) score += 2.0;
                if (topic >= 0 && entry.Context == topic) score += 1.2;

                // An answer goes with the question it matches, whatever the situation is.
                float matched = heard != null && entry.Answers != null ? VoiceMemory.Similarity(heard, entry.Answers) : 0f;
                // Similarity above 0.55 scales up to +9 at a perfect match, so 0.8 adds 9 × 0.25 /
                // 0.45 = 5, and any such match counts as fitting.
                if (matched > 0.55f) { score += 9f * (matched - 0.55f) / 0.45f; fits = true; }

                if (want != WantAny) switch (want)
                {
                    case WantShortAnswer: case WantAnswer:
                        if (entry.Context == Plugin.CtxAnswer) { score += 1.5; fits = true; }
                        if (entry.Prompt) score -= 3.0;
                        // A 1.0 s clip gains 2, a 2.6 s clip loses 1, and anything from 3.6 s up
                        // loses the maximum of 2.
                        if (want == WantShortAnswer) score += seconds < 1.6 ? 2.0 : -Math.Min(2.0, seconds - 1.6);
                        break;
                    case WantPrompt:
                        score += entry.Prompt ? 3.0 : -1.0;
                        fits = entry.Prompt;
                        break;
                    case WantCloser:
                        score += entry.Closer ? 3.0 : 0.0;
                        if (entry.Prompt) score -= 3.0;
                        fits = entry.Closer || (fits && !entry.Prompt);
                        break;
                    case WantHurt:
                        score += entry.Context == Plugin.CtxHurt ? 4.0 : entry.Context == Plugin.CtxDanger ? 1.5 : -2.0;
                        fits = (entry.Context == Plugin.CtxHurt || entry.Context == Plugin.CtxDanger) && entry.Loudness != Whisper;
                        break;
                }

                switch (loud)
                {
                    case LoudNormal: if (entry.Loudness == Shout) score -= 3.0; break;
                    case LoudQuiet: score += entry.Loudness == Whisper ? 2.5 : entry.Loudness == Shout ? -4.0 : 0.0; break;
                    case LoudShout: score += entry.Loudness == Shout ? 2.0 : (entry.Loudness == Whisper ? -1.5 : 0.0); break;
                }

                switch (length)
                {
                    case LengthShort: score += seconds < 1.1 ? 2.0 : (seconds > 2.0 ? -2.5 : 0.0); break;
                    case LengthNotLong: if (seconds > 2.8) score -= 3.0; break;
                    case LengthLonger: score += seconds > 1.8 ? 1.0 : 0; if (entry.Fragment) score -= 1.5; break;
                }

                if (entry.Repeats > 0 && entry.Uses < 2) score += 0.6;

                // Said to whoever they are talking to right now. Said to someone else,
                // and not to them, rather than it being remembered equally.
                if (addressee > 0 && entry.AnsweredBy.Count > 0)
                {
                    int mine;
                    // A line this addressee answered twice gains 3 + 2 = 5; a line only others
                    // answered loses 1.5.
                    if (entry.AnsweredBy.TryGetValue(addressee, out mine)) { score += 3 + Math.Min(3, mine); fits = true; }
                    else score -= 1.5;
                }

                // A single word on its own makes a poor prompt, closer or cry.
                if (entry.Fragment && (want == WantPrompt || want == WantCloser || want == WantHurt)) score -= 4.0;

                if (listeners != null && listeners.Length > 0)
                {
                    int alreadyHeard = 0;
                    foreach (int who in listeners)
                    {
                        int when;
                        if (entry.HeardBy.TryGetValue(who, out when) && now - when < Remember) alreadyHeard++;
                    }
                    // Unheard by every current listener gains 1; otherwise each listener who heard
                    // it in the last five minutes costs 3, up to 6.
                    if (alreadyHeard == 0) score += 1.0;
                    else score -= Math.Min(6, 3 * alreadyHeard);
                }

                // Lines under twenty seconds old are held back while the bank has more than two
                // entries.
                if (entries.Count > 2 && now - entry.Added < 20000) score -= 8.0;

                if (entry.LastUse == 0) score += 1.2;
                else
                {
                    score -= entry.Uses * 0.9;
                    int reach = Math.Min(3, entries.Count - 1);
                    // Since turn has already advanced, a line used on the previous call has since
                    // = 1. With ten entries, reach is 3, so that line loses 4 + 2 × 2 = 8, and one
                    // used three calls ago loses 4.
                    if (since <= reach) score -= 4.0 + 2.0 * (reach - since);
                }

                if (score > bestScore) { bestScore = score; best = entry; }
                if (fits && score > matchScore) { matchScore = score; matching = entry; }
                // Tracks a fallback: short, not a prompt, not shouted, not a hurt line.
                if (seconds < 1.8 && !entry.Prompt && entry.Loudness != Shout && entry.Context != Plugin.CtxHurt && score > quietScore)
                { quietScore = score; quiet = entry; }
            }

            if (matching == null)
            {
                // The quiet fallback stands in only when NeverSilent is set and the request is not
                // for a hurt line.
                if (neverSilent && quiet != null && want != WantHurt) matching = quiet;
            }
            if (matching != null) best = matching;
            else if (want == WantHurt || want == WantPrompt || want == WantCloser || (want == WantAny && entries.Count >= 12 && random.NextDouble() > 0.3))
            {
                LastWhy = "no fitting line";
                return null;
            }

            // With under four entries, the line picked on the previous call is refused rather than
            // played twice in a row.
            if (best.LastUse != 0 && best.LastUse == turn - 1 && entries.Count < 4)
            {
                LastWhy = "would repeat";
                return null;
            }

            best.LastUse = turn;
            best.Uses++;
            if (listeners != null) foreach (int who in listeners) best.HeardBy[who] = now;
            if (heard != null && best.Answers != null) LastMatch = VoiceMemory.Similarity(heard, best.Answers);
            return best.Audio;
        }
        /// <summary>
        /// The reason for the last null from Take, or empty when it returned a line.
        /// </summary>
        internal static string LastWhy = "";

        private sealed class Entry
        {
            public byte[] Audio;
            public int Context;
            public int LastUse;
            public int Uses;
            public int Added;
            public int Loudness;
            public int Repeats;
            public bool Prompt, Closer, Fragment;
            public float[] Answers;
            public float[] Print;
            /// <summary>
            /// Listener key mapped to the TickCount when they last heard this line.
            /// </summary>
            public Dictionary<int, int> HeardBy = new Dictionary<int, int>();
            /// <summary>
            /// Actor key mapped to how many times they answered this line.
            /// </summary>
            public Dictionary<int, int> AnsweredBy = new Dictionary<int, int>();
        }

        /// <summary>
        /// Oldest first; the age score, fragment eviction and RemoveOldest all depend on this
        /// order.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        private readonly Random random = new Random();
        /// <summary>
        /// Add treats zero or less as one, so the bank always holds at least the new entry.
        /// </summary>
        internal int Limit = 60;
        /// <summary>
        /// The most recent non-fragment entry added or matched, which the answered and unanswered
        /// marks apply to.
        /// </summary>
        private Entry last;
        private int turn;
    }
}
