/*
 * Covers the voice end to end and the rules under it: speech reaches the bank only through an
 * open, unmuted microphone, a line closes after a pause and keeps its situation, the mimic replays
 * kept lines, and chat lines stand in word by word when no recording is there. The lower tests
 * feed raw 16 kHz samples to VoiceMemory and build PhraseBank and ChatMemory directly to check
 * line cutting, merging, limits, pruning, choosing and chat filtering. Tests that touch the static
 * memories reset or clear them.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LivingDouble;
using UnityEngine;
using Xunit;
using static HostRun;

// The voice: players speak WAV files (tests/data, made with espeak-ng) and type chat lines through
// the example host; the mimic keeps their lines and says them back.
public class VoiceTests
{
    // Once the mimic has come, Alice stands two metres from it.
    private static HostRun NearMimic(HostRun run)
    {
        // Waits well past the 25 s extra spawn before looking for the mimic.
        run.Run("wait 44");
        // Picks the first mimic still alive and active; its rigidbody is found even while
        // inactive.
        Transform body = MimicEnemy.All.First(m => m && m.gameObject.activeInHierarchy)
            .GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true).transform;
        // The offset is (2, -1), about 2.2 m from the body.
        run.Run(FormattableString.Invariant($"move Alice {body.position.x + 2f} {body.position.z - 1f}"));
        return run;
    }

    // Alice alone in a level.
    private static HostRun Start()
    {
        var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 1");
        return run;
    }

    [Fact]
    public void TalkGoesThroughTheSoloMicrophoneUnlessMutedOrPushToTalkIsNotHeld()
    {
        // Each case gives mute, push-to-talk and the lines expected: a plain run keeps one, a
        // muted one opens no microphone, and push-to-talk keeps nothing while the key is not held.
        foreach (var (mute, ptt, kept) in new[] { (false, false, 1), (true, false, 0), (false, true, 0) })
        {
            using var run = new HostRun(mute: mute, pushToTalk: ptt);
            string said = run.Run("player Alice 0 0", "level", "wait 1", "talk Alice " + Wav("found"), "wait 3", "status");
            Assert.Equal(!mute, said.Contains("Solo microphone opened"));
            Assert.Contains($"voice bank: {kept} lines", said);
            if (ptt) Assert.Contains("voice bank: 1 lines", run.Run("ptt on", "talk Alice " + Wav("found"), "wait 3", "ptt off", "status"));
        }
    }

    [Fact]
    public void ASentenceThenSilenceIsKeptInTheSituationItBeganIn()
    {
        using var run = Start();
        // Two seconds after the talk the line is not closed yet; one more second closes it.
        Assert.DoesNotContain("Voice bank: 1 lines", run.Run("talk Alice " + Wav("found"), "wait 2"));
        Assert.Contains("Voice bank: 1 lines (", run.Run("wait 1"));
        // Said calmly, it is no cry of pain; said just after being hurt, it is.
        Assert.Null(VoiceMemory.Take(PhraseBank.Request(7, PhraseBank.WantHurt, -1)));
        string hurt = run.Run("hurt Alice 10", "talk Alice " + Wav("over"), "wait 2", "status");
        Assert.Contains("Voice bank: 2 lines (", hurt);
        Assert.Contains("[Status] voice bank: 2 lines", hurt);
        Assert.NotNull(VoiceMemory.Take(PhraseBank.Request(7, PhraseBank.WantHurt, -1)));
    }

    [Fact]
    public void TheMimicSaysKeptLinesBackAndNothingWithVoiceOff()
    {
        using var run = NearMimic(Start());
        string said = run.Run("talk Alice " + Wav("found"), "wait 4", "talk Alice " + Wav("anyone"), "wait 4",
            "talk Alice " + Wav("over"), "wait 4");
        Assert.Contains("Living Double said a recorded phrase", said);
        Assert.Contains("[Audio] Mimic mouth plays \"Borrowed voice\"", said);
        Plugin.VoiceOn.Value = false;
        // Turning the voice off empties the bank at once, before any frame runs.
        Assert.Equal(0, VoiceMemory.Count);
        said = run.Run("talk Alice " + Wav("found"), "wait 30", "status");
        Assert.Contains("voice bank: 0 lines", said);
        Assert.DoesNotContain("Borrowed voice", said);
    }

    [Fact]
    public void LevelEndKeepsTheBestLinesAndForgetsChatAndANewRunForgetsAll()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 1", "talk Alice " + Wav("found"), "wait 3", "talk Alice " + Wav("over"), "wait 3",
            "chat Alice see you at the truck", "level", "wait 1");
        // Both voice lines survive the level change, while the chat line is gone.
        Assert.Equal(2, VoiceMemory.Count);
        Assert.False(ChatMemory.Pick(0, out _, out _));
        // The menu and then a level start a new run, which forgets every line.
        Assert.Contains("Voice bank: 0 lines", run.Run("menu", "wait 1", "level", "wait 1"));
    }

    [Fact]
    public void WithNoRecordingTheMimicSpeaksAChatLineWordByWordInBubbles()
    {
        using var run = Start();
        Plugin.UseChat.Value = false;
        run.Run("chat Alice nobody keeps this");
        Assert.False(ChatMemory.Pick(0, out _, out _));
        Plugin.UseChat.Value = true;
        Plugin.Hints.Value = "Hard";
        NearMimic(run).Run("chat Alice over here you guys");
        // Each word shows in a bubble while it is spoken.
        string shown = "";
        // Polls every 0.1 s for up to a minute; the alpha must have a nonzero digit after the
        // point, so the bubble is partly visible, neither 0 nor 1.
        for (int i = 0; i < 600 && !Regex.IsMatch(shown, "\\[World\\] MimicBubble \"(over|here|you|guys)\" alpha 0\\.[0-9]*[1-9]"); i++)
            shown = run.Run("wait 0.1", "screen");
        Assert.Matches("\\[World\\] MimicBubble \"(over|here|you|guys)\" alpha 0\\.[0-9]*[1-9]", shown);
        Assert.Contains("Living Double repeated one of their own chat messages", run.Output);
        run.Run("wait 2");
        foreach (string word in new[] { "over", "here", "you", "guys" }) Assert.Contains("[TTS] Mimic TTS: " + word, run.Output);
    }

    [Fact]
    public void TheRevealScreamsWithItsLastVoiceLine()
    {
        using var run = NearMimic(Start());
        run.Run("talk Alice " + Wav("found"), "wait 4", "talk Alice " + Wav("anyone"), "wait 4");
        Assert.True(run.WaitFor("[Audio] Mimic scream plays", 200f));
        // Takes the length of the last borrowed line played; the scream must play a clip of that
        // same length.
        string lastLine = Regex.Matches(run.Output, "Mimic mouth plays \"Borrowed voice\" \\(([0-9.]+) s\\)").Last().Groups[1].Value;
        Assert.Contains($"[Audio] Mimic scream plays \"Borrowed voice\" ({lastLine} s)", run.Output);
    }

    // --- the rules VoiceMemory, PhraseBank and ChatMemory rest on ---

    private static float[] Samples(string name)
    {
        byte[] b = File.ReadAllBytes(Wav(name));
        // Skips a 44-byte WAV header and reads 16-bit samples, dividing by 32768 to put them
        // between -1 and just under 1.
        var s = new float[(b.Length - 44) / 2];
        for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, 44 + 2 * i) / 32768f;
        return s;
    }

    // Feeds 16 kHz mono sound to the recorder in 20 ms frames.
    private static void Feed(float[] sound, bool transmitting = true)
    {
        for (int at = 0; at < sound.Length; at += 320)
            VoiceMemory.Feed(null, sound.Skip(at).Take(320).ToArray(), transmitting, 16000, 1);
    }

    private static float[] Silence(float seconds) => new float[(int)(seconds * 16000)];

    // Whole lines kept, words cut from them not counted.
    private static int Whole()
    {
        Match m = Regex.Match(VoiceMemory.Summary, "^(\\d+) lines \\((\\d+) words");
        // Summary starts with the lines kept and the words cut from them; 5 lines and 2 words give
        // 3 whole lines.
        return int.Parse(m.Groups[1].Value) - int.Parse(m.Groups[2].Value);
    }

    [Fact]
    public void ALineNeedsSpeechThenSilenceAndOneOverTenSecondsIsCut()
    {
        VoiceMemory.Reset();
        VoiceMemory.Forget();
        VoiceMemory.Enabled = true;
        Feed(Silence(1f), false);
        Feed(Samples("found"));
        Feed(Silence(0.6f), false);
        // After 0.6 s of silence the line is still open and 0.3 s more closes it, so the closing
        // pause lies between 0.6 and 0.9 s.
        Assert.Equal(0, VoiceMemory.Count);
        Feed(Silence(0.3f), false);
        Assert.Equal(1, Whole());

        // Eleven seconds of sentences with short pauses: cut at the last pause, the rest skipped.
        VoiceMemory.Forget();
        float[] sentence = Samples("anyone").Concat(Silence(0.3f)).ToArray();
        // Integer division rounds down, so the added repeat takes the total past 11 s; a 1.5 s
        // sentence gives 7 + 1 = 8 repeats, 12 s.
        for (int i = 0; i < 11 * 16000 / sentence.Length + 1; i++) Feed(sentence);
        Feed(Silence(1f), false);
        Assert.Equal(1, Whole());
        // The cut falls at the last pause before ten seconds, so the line lasts 8.5 to 10 s.
        Assert.InRange(VoiceMemory.LastSeconds, 8.5f, 10f);

        // Ten seconds of one unbroken sound, a short pause and more of it: nothing is kept.
        VoiceMemory.Forget();
        // A steady sine of amplitude 0.2 with no pause in it, 16000 samples a second.
        float[] tone = Enumerable.Range(0, 10 * 16000).Select(i => 0.2f * Mathf.Sin(i * 0.08f)).ToArray();
        Feed(tone);
        // 0.1 s is shorter than the 0.6 s that did not close a line, so the sound offers no pause
        // to cut at.
        Feed(Silence(0.1f), false);
        Feed(tone.Take(16000).ToArray());
        Feed(Silence(1f), false);
        Assert.Equal(0, VoiceMemory.Count);
        VoiceMemory.Reset();
    }

    private static float[] Print(float length, float tone) =>
        new[] { length, tone, 0f, 0f, 0f, 0f, 0f, 1f, tone, 1f, tone, 1f, tone, 1f, tone, 0f };

    private static int[] Lengths(PhraseBank bank) =>
        ((IList)typeof(PhraseBank).GetField("entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bank))
        .Cast<object>().Select(e => ((byte[])e.GetType().GetField("Audio").GetValue(e)).Length).ToArray();

    [Fact]
    public void ASimilarLineMergesFragmentsAreCappedAndTheLimitDropsTheOldest()
    {
        var bank = new PhraseBank();
        Assert.True(bank.Add(new byte[16000], 0, false, null, 0, null, Print(0.25f, 0f), false));
        // Add returns false for a print close to the first one; the tone-1 print is far enough off
        // to be added.
        Assert.False(bank.Add(new byte[18000], 0, false, null, 0, null, Print(0.27f, 0.05f), false));
        Assert.True(bank.Add(new byte[20000], 0, false, null, 0, null, Print(0.27f, 1f), false));
        Assert.Equal((2, 1), (bank.Count, bank.Signatures));

        for (int i = 0; i < 25; i++) bank.Add(new byte[4000 + i], 0, false, null, 0, null, null, true);
        // 25 fragments go in and only 20 stay.
        Assert.Equal(20, bank.Fragments);
        // The last whole line is the one marked (and so taken as a prompt), not a fragment after it.
        bank.MarkLastAnswered(2);
        Assert.Equal(1, bank.Addressed);
        Assert.Equal(20000, bank.Take(PhraseBank.Request(0, PhraseBank.WantPrompt, -1)).Length);

        var full = new PhraseBank { Limit = 3 };
        for (int i = 1; i <= 4; i++) full.Add(new byte[1000 * i], 0, false, null, 0, null, null, false);
        // With a limit of 3 the fourth add drops the oldest, the 1000-byte line.
        Assert.Equal(new[] { 2000, 3000, 4000 }, Lengths(full));
    }

    [Fact]
    public void KeepBestKeepsAnsweredAndRepeatedLinesAndThreeOthersAContext()
    {
        var bank = new PhraseBank();
        bank.Add(new byte[16000], 0, false, Print(0.5f, 0f), 0, null, Print(0.25f, 0f), false);
        bank.Add(new byte[30000], 0, false, null, 0, null, Print(0.5f, 1f), false);
        bank.Add(new byte[30000], 0, false, null, 0, null, Print(0.5f, 1f), false);
        for (int i = 0; i < 5; i++) bank.Add(new byte[50000 + 8000 * i], 0, false, null, 0, null, null, false);
        bank.KeepBest();
        // The test expects five of the lines to stay, with one learned pair and one signature.
        Assert.Equal((5, 1, 1), (bank.Count, bank.LearnedPairs, bank.Signatures));
    }

    // A bank of lines: context, seconds, loudness, prompt.
    private static PhraseBank Bank(params (int context, float seconds, int loud, bool prompt)[] lines)
    {
        var bank = new PhraseBank();
        // 16000 bytes for each second of line, so 1.5 s gives 24000.
        foreach (var l in lines) bank.Add(new byte[(int)(l.seconds * 16000)], l.context, l.prompt, null, l.loud, null, null, false);
        return bank;
    }

    [Fact]
    public void TakeHonoursWantLoudnessLengthAndNeverSilent()
    {
        Assert.Null(Bank((0, 1f, 0, false)).Take(PhraseBank.Request(7, PhraseBank.WantHurt, -1)));
        // Results are told apart by byte length: only the context-7 line, 16000 bytes, fits.
        Assert.Equal(16000, Bank((0, 1.5f, 0, false), (7, 1f, 0, false)).Take(PhraseBank.Request(7, PhraseBank.WantHurt, -1)).Length);
        Assert.Null(Bank((0, 1f, 0, false)).Take(PhraseBank.Request(0, PhraseBank.WantPrompt, -1)));
        // (int)(1.0001 × 16000) is 16001, so that length marks the prompt line.
        Assert.Equal(16001, Bank((0, 1f, 0, false), (0, 1.0001f, 0, true)).Take(PhraseBank.Request(0, PhraseBank.WantPrompt, -1)).Length);

        // A shout request picks the shouted line and a normal request the plain one.
        Assert.Equal(16001, Bank((0, 1.0001f, PhraseBank.Shout, false), (0, 1f, 0, false)).Take(PhraseBank.Request(0, 0, -1, PhraseBank.LoudShout)).Length);
        Assert.Equal(16000, Bank((0, 1.0001f, PhraseBank.Shout, false), (0, 1f, 0, false)).Take(PhraseBank.Request(0, 0, -1, PhraseBank.LoudNormal)).Length);
        // A short request picks the 0.8 s line, 12800 bytes, over the 2.5 s one.
        Assert.Equal(12800, Bank((0, 0.8f, 0, false), (0, 2.5f, 0, false)).Take(PhraseBank.Request(0, 0, -1, 0, PhraseBank.LengthShort)).Length);

        // Nothing closes context 9; never silent, the short quiet line is said instead.
        Assert.Null(Bank((3, 1f, 0, false), (3, 3f, 0, false)).Take(PhraseBank.Request(9, PhraseBank.WantCloser, -1)));
        // NeverSilent is OR'ed into the request, and the lines are listed in swapped order so that
        // the pick cannot come from order alone.
        Assert.Equal(16000, Bank((3, 3f, 0, false), (3, 1f, 0, false)).Take(PhraseBank.Request(9, PhraseBank.WantCloser, -1) | PhraseBank.NeverSilent).Length);
    }

    [Fact]
    public void ChatMemoryDropsCommandsAndKeepsFifteenLinesAPlayer()
    {
        ChatMemory.Clear();
        ChatMemory.Add(7, "/kill", "en");
        ChatMemory.Add(7, "k", "en");
        // Neither the slash command nor the one-letter line is kept.
        Assert.False(ChatMemory.Pick(7, out _, out _));
        for (int i = 0; i < 20; i++) ChatMemory.Add(7, "line " + i, "en");
        var lines = (IDictionary)typeof(ChatMemory).GetField("lines", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Reads the private per-player lists; of 20 lines only 15 are held.
        Assert.Equal(15, ((ICollection)lines[7]).Count);
        for (int i = 0; i < 30; i++)
        {
            Assert.True(ChatMemory.Pick(7, out string text, out _));
            Assert.True(int.Parse(text.Substring(5)) >= 5, text);
        }
        ChatMemory.Clear();
    }
}
