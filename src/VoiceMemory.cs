using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace LivingDouble;

/// Remembers what the player said over voice chat, so the mod can play short stretches of it
/// back in the player's own voice. Every processed microphone frame is handed to 'Feed',
/// brought down to 16 kHz mono and kept μ-law encoded, and whatever ends in a long enough
/// pause is judged as a line of speech.
///
/// The short and the float variant of the frame arrive through different methods, so there
/// is one postfix for each.
internal static class VoiceMemory
{
    /// <summary>
    /// Every length, pause and threshold below counts samples at this rate, so 1600 samples are a
    /// tenth of a second.
    /// </summary>
    internal const int Rate = 16000;
    /// <summary>
    /// Ten seconds at 16 kHz is 160000 samples, and the buffer holds one μ-law byte per sample.
    /// </summary>
    internal const int Capacity = Rate * 10;
    /// Length of the sound print: length, 6 pitch bands, 8 spectrum bands, and whether the
    /// end rises - compared by 'Similarity'.
    internal const int PrintSize = 16;

    private static readonly byte[] buffer = new byte[Capacity];
    private static readonly object gate = new();
    private static readonly PhraseBank phrases = new();
    /// Actors who heard the line being recorded - stored with it.
    internal static int[] Listeners = Array.Empty<int>();
    /// <summary>
    /// Half the capacity, because the pitch search averages the line down to 8 kHz before filling
    /// it.
    /// </summary>
    private static readonly float[] work = new float[Capacity / 2];
    /// <summary>
    /// Pitch estimates of one line, one per 50 ms window. The count is capped at this length, and
    /// 'sorted' must be at least as long because 'Median' copies into it.
    /// </summary>
    private static readonly float[] pitches = new float[402];
    private static readonly float[] sorted = new float[402];
    /// Sound print of the line most recently finished.
    internal static float[] LastPrint = new float[PrintSize];
    private static int triggerTick = int.MinValue;

    internal static volatile bool Enabled;
    /// The situation the mod currently wants a line for - noted when a line of speech begins.
    internal static volatile int Situation;
    private static int firstSituation;
    private static int count;
    private static int quiet;
    private static int fraction;
    private static int voiced;
    private static int crossings;
    private static int gap;
    private static float previous;
    private static float peak;
    private static double energy;
    /// Running average of the RMS of the lines kept.
    private static double averageLoudness;
    /// Lines of speech that completed, whether or not they were kept - diagnostic only.
    internal static volatile int SpeechEnds;
    private static float acc;
    private static int accCount;
    /// Lines whose sound print was made - counted alongside 'SpeechEnds'.
    internal static volatile int Finished;
    /// Whether the last completed line's end rose - the line was spoken as a question.
    internal static volatile bool LastWasQuestion;
    /// Length of the last completed line in seconds, trailing pause included - 0 before one.
    internal static float LastSeconds;
    private static bool skipping;
    private static int skipQuiet;
    /// Sound print of another player's speech, heard last - see 'HeardOther'.
    private static float[] trigger;
    private static int startTick;
    /// Spread of the last completed line's pitches, from the tenth to the ninetieth
    /// percentile, relative to their median - 0 when there were too few voiced frames to say.
    internal static float LastSpread;

    internal static void SetLimit(int limit)
    {
        // Clamped to 30..60, so a request of 100 becomes 60 and one of 5 becomes 30.
        lock (gate) phrases.Limit = Math.Max(30, Math.Min(60, limit));
    }

    /// Whether anything has been said since the last 'Forget'.
    internal static bool HasClip
    {
        get { lock (gate) return phrases.Count > 0; }
    }

    /// Lines kept right now.
    internal static int Count
    {
        get { lock (gate) return phrases.Count; }
    }

    /// Pulls a line for the situation asked about, matched against what was heard.
    internal static byte[] Take(int situation, float[] heard = null, int[] listeners = null, int addressee = 0)
    {
        lock (gate) return phrases.Take(situation, heard, listeners, addressee);
    }

    /// See PhraseBank.KeepBest.
    internal static void KeepBest()
    {
        lock (gate) phrases.KeepBest();
    }

    /// What is kept, in one line of text.
    internal static string Summary
    {
        get
        {
            lock (gate)
                return phrases.Count + " lines (" + phrases.Fragments + " words, "
                    + phrases.Signatures + " signature"
                    + ", " + phrases.Addressed + " calls by name, " + phrases.LearnedPairs + " learned answers)";
        }
    }

    internal static int LearnedPairs
    {
        get { lock (gate) return phrases.LearnedPairs; }
    }

    internal static void Forget()
    {
        lock (gate) phrases.Clear();
    }

    /// Stops recording and drops anything recorded but not finished, along with what was
    /// measured of it.
    internal static void Reset()
    {
        lock (gate)
        {
            Enabled = false;
            Array.Clear(buffer, 0, buffer.Length);
            gap = crossings = voiced = fraction = quiet = count = 0;
            previous = peak = 0; energy = 0;
        }
    }

    /// Whether there is a line being recorded.
    internal static bool Talking => count > 0;

    /// See 'PhraseBank.MarkLastAnswered'.
    internal static void MarkLastAnswered(int byActor)
    {
        lock (gate) phrases.MarkLastAnswered(byActor);
    }

    /// See 'PhraseBank.MarkLastUnanswered'.
    internal static void MarkLastUnanswered()
    {
        lock (gate) phrases.MarkLastUnanswered();
    }

    /// Throws away a recording in progress without keeping anything, and skips the rest of
    /// the speech it belonged to.
    internal static void Drop()
    {
        lock (gate)
        {
            if (count > 0) { skipping = true; skipQuiet = 0; }
            gap = crossings = voiced = quiet = count = 0;
            previous = peak = 0; energy = 0;
        }
    }

    /// More than ten seconds was said with nothing finishing it. Keeps what came before the
    /// last pause and skips the rest of the speech; with no pause, all of it is dropped.
    private static void Overflow()
    {
        // A fifth of a second of near-silence counts as a pause.
        const int QuietRun = 320 * 10;
        // Only pauses from the second second on are searched, so a kept part is always over two
        // seconds long.
        var from = Rate * 2;
        var run = 0;
        var found = -1;
        // The scan runs backwards, so the pause found is the last one in the buffer.
        for (var i = Capacity - 1; i >= from; i--)
        {
            if (Math.Abs(DecodeOne(buffer[i])) >= 0.008f) { run = 0; continue; }
            if (++run < QuietRun) continue;
            // The quiet run was counted backwards and begins at 'i'. Cutting 800 samples later
            // keeps 0.05 s of the pause, so a run starting at 100000 cuts at 100800.
            found = i + Rate / 20;
            break;
        }
        if (found < 0) { Drop(); return; }
        // Finish then sees a line of 'found' samples with no trailing quiet to trim, measured
        // again over those samples alone.
        count = found;
        quiet = 0;
        voiced = crossings = 0;
        previous = peak = 0; energy = 0;
        for (var i = 0; i < found; i++)
        {
            var value = DecodeOne(buffer[i]);
            if (Math.Abs(value) >= 0.008f) voiced++;
            if (value * previous < 0) crossings++;
            previous = value;
            peak = Math.Max(peak, Math.Abs(value));
            energy += value * value;
        }
        Finish();
        // Set after 'Finish', which clears the measures but leaves skipping alone. Speech still
        // going on is ignored until half a second of silence.
        skipping = true;
        skipQuiet = 0;
    }

    /// Decides whether what just ended was a line of speech, and keeps it if so.
    private static void Finish()
    {
        // A line keeps up to 0.15 s of the silence that ended it.
        var length = count - quiet + Math.Min(quiet, Rate * 15 / 100);

        // Length, intonation and sound print of the line.
        if (count > 0 && voiced >= Rate / 10)
        {
            // This runs for every line with 0.1 s of voiced samples. The test for keeping asks for
            // 0.125 s, so a kept line always has a fresh print, question flag and length.
            SpeechEnds++;
            LastSeconds = length / (float)Rate;
            // A fresh zeroed print. A line too short for 'RisingEnd' (a third of a second or less)
            // keeps only its length and question flag.
            LastPrint = new float[PrintSize];
            LastSpread = 0f;
            LastWasQuestion = length > Rate / 3 && RisingEnd(buffer, length);
            // Written after 'RisingEnd', whose 'BuildPrint' replaces the whole array.
            LastPrint[0] = Math.Min(1f, LastSeconds / 4f);
            LastPrint[PrintSize - 1] = LastWasQuestion ? 1 : 0;
            Finished++;
        }

        // Long, voiced and loud enough, and not hiss - too many zero crossings.
        if (length >= Rate * 3 / 10 && voiced >= Rate / 8 && peak > 0.024f
            && energy / Math.Max(1, length) > 0.00009
            && crossings < length * 0.43)
        {
            // To get here a line must last at least 0.3 s (4800 samples) and have 0.125 s voiced.
            // It must also peak above 0.024, have a mean square above 0.00009 (RMS about 0.0095),
            // and cross zero on fewer than 43 of every 100 samples.
            var phrase = new byte[length];
            Array.Copy(buffer, phrase, phrase.Length);
            // Milliseconds from Environment.TickCount. The other player's print counts only if it
            // came less than three seconds before this line started.
            var age = startTick - triggerTick;
            var heard = trigger != null && age >= 0 && age < 3000 ? trigger : null;
            var rms = Math.Sqrt(energy / Math.Max(1, length));
            var averageRms = averageLoudness;
            // A line somewhat louder than usual with a wide pitch spread counts as stressed.
            var spokenAbove = averageRms > 0 && LastSpread > 0.45f && rms > averageRms * 1.25;
            // With a running average of 0.05, an RMS above 0.09 is loud (1) and one below 0.025 is
            // soft (-1). Above 0.0625 with a pitch spread over 0.45 is also loud. The first kept
            // line is always 0.
            var loudness = averageRms <= 0 ? 0 : rms > averageRms * 1.8 || spokenAbove ? 1 : rms < averageRms * 0.5 ? -1 : 0;
            // The first kept line seeds the average, and after that each line weighs a tenth.
            averageLoudness = averageRms <= 0 ? rms : averageRms * 0.9 + rms * 0.1;

            // Words are cut only from a line the bank accepted.
            if (phrases.Add(phrase, firstSituation, LastWasQuestion, heard, loudness, Listeners, LastPrint, false))
                AddWords(phrase, loudness);
            // A heard print answers at most one line.
            if (heard != null) trigger = null;
        }

        // 'gap', 'fraction', 'acc' and 'skipping' are left as they are, so the downsampling keeps
        // its phase across lines.
        crossings = voiced = quiet = count = 0;
        previous = peak = 0; energy = 0;
    }

    // --- Intonation and sound print --------------------------------------------------------

    /// Finds the pitch of every voiced 20 ms window by autocorrelation, builds the sound print
    /// from it, and says whether the end of the line rises.
    private static bool RisingEnd(byte[] data, int length)
    {
        // Pairs of samples averaged - 8 kHz is plenty for a voice's pitch.
        var n = length / 2;
        // Averaging pairs halves the rate, so a line of 16000 samples gives 8000 values. Windows
        // and lags below count these 8 kHz samples.
        for (var i = 0; i < n; i++) work[i] = (DecodeOne(data[2 * i]) + DecodeOne(data[2 * i + 1])) / 2f;

        var pitchCount = 0;
        // In 8 kHz samples, 320 is 40 ms, and a lag of 40 means a 200 Hz pitch.
        const int WindowSize = 320;       // 40 ms
        const int hop = 400;              // 50 ms
        const int LagLow = 20;            // 400 Hz
        const int LagHigh = 115;          // 70 Hz
        // The largest lag must still fall inside the line, so a window needs more than 435
        // half-rate samples (about 54 ms) of line.
        for (var start = 0; start + WindowSize + LagHigh < n; start += hop)
        {
            // Windows quieter than an RMS of 0.02 (mean square 0.0004) give no pitch.
            double energy = 0;
            for (var i = 0; i < WindowSize; i++) energy += work[start + i] * work[start + i];
            if (energy / WindowSize < 0.0004) continue;                       // silence or breath

            double best = 0; var bestLag = 0;
            for (var lag = LagLow; lag <= LagHigh; lag++)
            {
                double cross = 0, lagEnergy = 0;
                for (var i = 0; i < WindowSize; i++)
                {
                    var shift = work[start + i + lag];
                    cross += work[start + i] * shift;
                    lagEnergy += shift * shift;
                }
                // Dividing by the square root of the energy product removes amplitude from
                // the comparison.
                var score = cross / Math.Sqrt(energy * lagEnergy + 1e-12);
                if (score > best) { best = score; bestLag = lag; }
            }
            // Only a clear periodicity (normalised correlation above 0.55) gives a pitch of 8000
            // Hz over the lag, e.g. 200 Hz for a lag of 40. Windows beyond the array's length are
            // dropped.
            if (best > 0.55 && pitchCount < pitches.Length) pitches[pitchCount++] = Rate / 2f / bestLag;
        }

        BuildPrint(n, pitchCount);

        // The last quarter of the pitches against the rest - a line whose end is lifted was
        // spoken as a question; a plain statement falls or stays level.
        LastSpread = 0;
        if (pitchCount >= 8)
        {
            // Computed before the 'Median' calls below, which reuse 'sorted'.
            Array.Copy(pitches, sorted, pitchCount);
            Array.Sort(sorted, 0, pitchCount);
            var median = sorted[pitchCount / 2];
            // With 20 pitches this is (sorted[18] - sorted[2]) / sorted[10].
            LastSpread = median > 0 ? (sorted[pitchCount * 9 / 10] - sorted[pitchCount / 10]) / median : 0;
        }
        if (pitchCount < 8) return false;
        // At least three windows form the tail, so 8 pitches split 5 and 3, and 40 split 30 and
        // 10.
        var tailLength = Math.Max(3, pitchCount / 4);
        var head = Median(pitches, 0, pitchCount - tailLength);
        var tail = Median(pitches, pitchCount - tailLength, tailLength);
        float end = 0;
        for (var i = pitchCount - tailLength; i < pitchCount; i++) end = Math.Max(end, pitches[i]);
        // With a head of 200 Hz, a tail median above 224 Hz makes a question. So does a highest
        // tail pitch between 260 and 440 Hz.
        return tail > head * 1.12f || (end > head * 1.3f && end < head * 2.2f);
    }

    private static void BuildPrint(int n, int found)
    {
        // Slot 0 is length, 1-6 the pitch contour, 7-14 the loudness per eighth, and 15 is left
        // for the rising end.
        var array = new float[PrintSize];

        // Length, 1 at four seconds and beyond - 'n' counts samples at half the rate.
        array[0] = Math.Min(1f, n / (Rate / 2f) / 4f);

        // Pitch contour: the average pitch of each sixth of the voiced windows against the
        // line's median, magnified three times and limited to -1..1.
        var median = found > 0 ? Median(pitches, 0, found) : 0f;
        // With 12 windows each sixth holds two. With fewer than six, sixths reuse windows, since
        // each takes at least one.
        for (var band = 0; band < 6 && found > 0; band++)
        {
            var from = band * found / 6;
            var through = Math.Max(from + 1, (band + 1) * found / 6);
            float sum = 0; var taken = 0;
            for (var frame = from; frame < through && frame < found; frame++) { sum += pitches[frame]; taken++; }
            // A sixth averaging 220 Hz against a 200 Hz median gives (1.1 - 1) * 3 = 0.3. Without
            // a median every contour slot stays 0.
            array[1 + band] = taken > 0 && median > 0 ? Math.Max(-1f, Math.Min(1f, (sum / taken / median - 1f) * 3f)) : 0f;
        }

        // Spectrum: loudness of each eighth of the line, against its loudest eighth - so the
        // shape of the words counts, not the speaker's level.
        var loudest = 0.000001f;
        // 'loudest' starts just above zero, so a silent line yields zeros instead of a division by
        // zero.
        var bands = new float[8];
        for (var band = 0; band < 8; band++)
        {
            var from = band * n / 8;
            var through = (band + 1) * n / 8;
            double energy = 0;
            for (var i = from; i < through; i++) energy += work[i] * work[i];
            bands[band] = (float)Math.Sqrt(energy / Math.Max(1, through - from));
            loudest = Math.Max(loudest, bands[band]);
        }
        // The loudest eighth is always 1.
        for (var band = 0; band < 8; band++) array[7 + band] = bands[band] / loudest;

        LastPrint = array;
    }

    /// How alike two sound prints are, 1 for identical and falling towards 0. Length weighs
    /// most, then whether the end rises, then the loudness over time; the pitch contour,
    /// which changes between repetitions of the same words, weighs least.
    internal static float Similarity(float[] a, float[] b)
    {
        // A missing or short print matches nothing.
        if (a == null || b == null || a.Length < PrintSize || b.Length < PrintSize) return 0;
        float sumSq = 0;
        // Two prints that differ only in length, by 0.25, give 6 * 0.0625 = 0.375 and exp(-0.3) ≈
        // 0.74. A differing rising end alone gives exp(-1.2) ≈ 0.30.
        sumSq += 6 * (a[0] - b[0]) * (a[0] - b[0]);                       // length
        for (var i = 1; i <= 6; i++) sumSq += 0.5f * (a[i] - b[i]) * (a[i] - b[i]);      // pitch
        for (var i = 7; i <= 14; i++) sumSq += 0.8f * (a[i] - b[i]) * (a[i] - b[i]);   // spectrum
        sumSq += 1.5f * (a[15] - b[15]) * (a[15] - b[15]);                // rising end
        return (float)Math.Exp(-sumSq * 0.8f);
    }

    /// Notes the print of another player's speech as it is heard - a line of this player's
    /// that starts within three seconds of it is kept as the answer to it.
    internal static void HeardOther(float[] print)
    {
        if (print == null || print.Length < PrintSize) return;
        // The array is kept as passed, not copied.
        lock (gate) { trigger = print; triggerTick = Environment.TickCount; }
    }

    // --- words --------------------------------------------

    /// Keeps the first and the last word of a line as fragments of their own. Words are
    /// parted by 0.22 s of near-silence; a word must last a quarter of a second and, with
    /// its margins, no more than 1.2 seconds.
    private static void AddWords(byte[] phrase, int loudness)
    {
        // 3520 samples, 0.22 s, of consecutive near-silence part two words.
        const int WordQuiet = 320 * 11;
        const int MinWord = Rate / 4;
        const int MaxWord = Rate * 12 / 10;
        var starts = new List<int>();
        var ends = new List<int>();
        var run = 0;
        // 'at' is the first loud sample of the open word, and -1 between words.
        var at = -1;
        for (var i = 0; i < phrase.Length; i++)
        {
            var silent = Math.Abs(DecodeOne(phrase[i])) < 0.008f;
            if (!silent) { if (at < 0) at = i; run = 0; continue; }
            // Fires once per quiet run, exactly when it reaches 0.22 s, and only if a word is
            // open. Silence before the first word is ignored.
            if (++run != WordQuiet || at < 0) continue;
            // 'starts' gets where the word began, and 'ends' where its silence began, which is
            // where the word ended.
            starts.Add(at); ends.Add(i - run + 1); at = -1;
        }
        // A word still open at the end of the line ends with it.
        if (at >= 0) { starts.Add(at); ends.Add(phrase.Length); }
        // A single word is not kept. With exactly two, each is tried once.
        if (starts.Count < 2) return;

        foreach (var i in new[] { 0, starts.Count - 1 })
        {
            // Margins are 640 samples (0.04 s) before the word and 1600 (0.1 s) after it, clipped
            // to the line.
            var first = Math.Max(0, starts[i] - Rate / 25);
            var last = Math.Min(phrase.Length, ends[i] + Rate / 10);
            var length = last - first;
            // The word itself must last 4000 samples (0.25 s), and with margins no more than 19200
            // (1.2 s).
            if (ends[i] - starts[i] < MinWord || length > MaxWord) continue;
            var word = new byte[length]; Array.Copy(phrase, first, word, 0, word.Length);
            phrases.Add(word, firstSituation, false, null, loudness, Listeners, null, true);
        }
    }

    private static float Median(float[] values, int from, int length)
    {
        // Copies into the shared 'sorted', overwriting it. An empty range gives 0.
        if (length <= 0) return 0;
        Array.Copy(values, from, sorted, 0, length);
        Array.Sort(sorted, 0, length);
        return sorted[length / 2];
    }

    // --- μ-law encoding ----------

    private static float DecodeOne(byte b)
    {
        // Standard G.711 μ-law with bits stored inverted and the 0x84 bias taken back off. It is
        // the inverse of 'Encode', and 0xFF decodes to exactly 0.
        var magnitude = ~b & 0xFF;
        var sample = ((magnitude & 0x0F) * 8 + 0x84 << ((magnitude >> 4) & 7)) - 0x84;
        return ((magnitude & 0x80) != 0 ? -sample : sample) / 32768f;
    }

    /// Called for every microphone frame; 'transmitting' says whether it carries the
    /// player's voice.
    internal static void Feed(short[] pcm, float[] floats, bool transmitting, int rate, int channels)
    {
        // Frames below 16 kHz are ignored, since downsampling only averages. 'Enabled' is checked
        // again under the lock because 'Reset' may clear it in between.
        if (!Enabled || rate < Rate || channels < 1) return;
        lock (gate)
        {
            if (!Enabled) return;
            // Counts interleaved samples of all channels. 'floats' must be set whenever 'pcm' is
            // null.
            var samples = pcm != null ? pcm.Length : floats.Length;

            if (!transmitting)
            {
                // A frame without voice counts towards the silence that ends skipping...
                if (skipping)
                {
                    // Scaled to 16 kHz per channel, so 960 samples of mono 48 kHz add 320.
                    skipQuiet += (int)((long)(samples / channels) * Rate / rate);
                    if (skipQuiet >= Rate / 2) skipping = false;
                }
                // ...and towards the pause that finishes a line.
                if (count > 0)
                {
                    gap += (int)((long)(samples / channels) * Rate / rate);
                    // Silence already inside the line counts with the gap, and 0.8 s (12800
                    // samples) finishes it. 'gap' is cleared first so that silence is not written
                    // in afterwards.
                    if (quiet + gap >= Rate * 8 / 10) { gap = 0; Finish(); }
                }
                return;
            }

            // A pause between voiced frames is written into the line, at most half a second
            // of it.
            if (gap > 0 && count > 0)
            {
                // Limited to half a second and to the room left, so a gap of 12000 samples writes
                // 8000.
                var n = Math.Min(gap, Math.Min(Rate / 2, Capacity - count));
                // Encodes to the byte that decodes to 0, so the padding reads as near-silence to
                // 'Overflow' and 'AddWords'.
                var pause = Encode(0f);
                for (var i = 0; i < n; i++) buffer[count++] = pause;
                quiet += n;
                if (count >= Capacity) { gap = 0; Overflow(); }
            }
            gap = 0;

            for (var i = 0; i < samples; i += channels)
            {
                // The first channel, averaged down to 16 kHz.
                acc += pcm != null ? pcm[i] / 32768f : floats[i];
                // Input samples are summed until an output is due. At 48 kHz every third input
                // gives one sample averaging three, and at 44.1 kHz two and three alternate. 'acc'
                // and 'fraction' carry over between frames.
                accCount++;

                fraction += Rate;
                if (fraction < rate) continue;
                fraction -= rate;
                var value = acc / accCount; acc = 0; accCount = 0;
                var below = Math.Abs(value) < 0.008f;

                // The rest of a dropped or cut-off speech is skipped until half a second of
                // silence.
                if (skipping)
                {
                    // Only an unbroken half second of near-silence ends skipping, and any louder
                    // sample restarts the count.
                    skipQuiet = below ? skipQuiet + 1 : 0;
                    if (skipQuiet >= Rate / 2) skipping = false;
                    continue;
                }

                // A line starts with the first sample that is not near-silent, and takes the
                // situation of that moment.
                if (count == 0 && below) continue;
                // Leading near-silence is never stored.
                if (count == 0)
                {
                    firstSituation = Situation;
                    startTick = Environment.TickCount;
                }

                quiet = below ? quiet + 1 : 0;
                if (!below) voiced++;
                if (value * previous < 0) crossings++;
                previous = value;
                peak = Math.Max(peak, Math.Abs(value));
                energy += value * value;
                buffer[count++] = Encode(value);
                // At exactly full capacity 'Overflow' ends the line. Otherwise 0.8 s of quiet
                // finishes it.
                if (count == Capacity) Overflow();
                else if (quiet >= Rate * 8 / 10) Finish();
            }
        }
    }

    private static byte Encode(float value)
    {
        // Clipped to 32635 so the biased level stays below 0x8000 and the exponent search can
        // start at bit 14.
        var level = Math.Min(32635, (int)(Math.Abs(value) * 32768f)) + 0x84;
        var exponent = 7;
        // The exponent is the highest set bit, from 14 down to 7, minus 7. The bias always sets
        // bit 7. For example, 0 gives level 0x84, exponent 0, mantissa 0 and the byte 0xFF.
        for (var mask = 0x4000; exponent > 0 && (level & mask) == 0; exponent--, mask >>= 1) { }
        return (byte)~((value < 0 ? 0x80 : 0) | (exponent << 4) | ((level >> (exponent + 3)) & 0x0F));
    }

    /// Decodes a kept clip, fading both ends over 64 samples so it does not start or stop
    /// with a click.
    internal static float[] Decode(byte[] data)
    {
        var result = new float[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var magnitude = ~data[i] & 0xFF;
            var sample = ((magnitude & 0x0F) * 8 + 0x84 << ((magnitude >> 4) & 7)) - 0x84;
            // The fade is 0 at both end samples and 0.5 at 32 from either end. Clips of 128
            // samples or fewer never reach full level.
            var fade = Math.Min(1f, Math.Min(i, data.Length - i - 1) / 64f);
            result[i] = ((magnitude & 0x80) != 0 ? -sample : sample) * fade / 32768f;
        }
        return result;
    }

    /// The method of the game's local voice processor that receives each processed frame of
    /// the given sample type.
    internal static MethodBase Frame(Type samples)
    {
        // The nested processor type is looked up by name, with the frame's parameters (samples,
        // bool).
        return AccessTools.Method(AccessTools.Inner(typeof(PlayerVoiceChat), "LocalVoicePlaybackProcessor"),
            "ProcessedFrame", new[] { samples, typeof(bool) });
    }
}

/// Hands every processed frame of short samples to the recorder - a frame counts as speech
/// only while it is transmitted and capture is on.
[HarmonyPatch]
internal static class ShortFrame
{
    private static MethodBase TargetMethod() => VoiceMemory.Frame(typeof(short[]));

    /// <summary>
    /// '__0' and '__1' are the frame and its flag. The triple-underscore parameters are the
    /// processor's fields of those names.
    /// </summary>
    private static void Postfix(short[] __0, bool __1, bool ___captureEnabled, int ___samplingRate, int ___channels)
    {
        VoiceMemory.Feed(__0, null, __1 && ___captureEnabled, ___samplingRate, ___channels);
    }
}

/// <summary>
/// Same as 'ShortFrame', for frames of float samples.
/// </summary>
[HarmonyPatch]
internal static class FloatFrame
{
    private static MethodBase TargetMethod() => VoiceMemory.Frame(typeof(float[]));

    private static void Postfix(float[] __0, bool __1, bool ___captureEnabled, int ___samplingRate, int ___channels)
    {
        VoiceMemory.Feed(null, __0, __1 && ___captureEnabled, ___samplingRate, ___channels);
    }
}
