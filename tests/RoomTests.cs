/*
 * Plays scripted two-player rooms through the host run and checks what the plug-in does in
 * multiplayer: speech kept in both frame formats, voice, question, state, health and hit messages
 * sent to the other clients, a fallen player being worn, the name tag on Medium, answered and
 * unanswered marks and contexts in the line bank, and the run key. Commands go in as text through
 * Run; assertions read the whole output, the text returned by the last commands, or private
 * fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LivingDouble;
using UnityEngine;
using Xunit;

// In a room (--room R): the local player is actor 1 and the master, the others are other clients;
// what the plug-in sends them is printed, what reaches this client runs.
public class RoomTests
{
    /// <summary>
    /// Builds a talk command that plays one of the test WAV files as the named player's speech.
    /// </summary>
    private static string Talk(string who, string wav) => $"talk {who} {HostRun.Wav(wav)}";

    private static Vector3 Body(MimicEnemy m) => HostRun.Body(m).position;

    [Fact]
    public void TheLocalPlayersSpeechIsKeptThroughFloatAndShortVoiceFrames()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 4");
        Assert.True(SemiFunc.IsMultiplayer());
        run.Run(Talk("Alice", "found"), "wait 3");
        Assert.Equal(1, VoiceMemory.Count);
        // From here voice arrives in short frames; the bank must still grow to two lines.
        run.Run("frames short", Talk("Alice", "anyone"), "wait 3");
        Assert.Equal(2, VoiceMemory.Count);
    }

    [Fact]
    public void AMimicWearingTheLocalPlayerSaysTheirLinesThroughLDVoiceRPC()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "level", "wait 4", Talk("Alice", "found"), "wait 3", Talk("Alice", "anyone"), "wait 3",
            Talk("Alice", "over"), "wait 3");
        Assert.True(run.WaitFor("Living Double wears Alice", 30f));
        // Bob joins once it wears Alice, and she speaks to it: it answers.
        run.Run("player Bob 3 0");
        // At most ten rounds of meeting at 4 m and speaking, stopping as soon as the voice message
        // has been sent.
        for (int i = 0; i < 10 && !run.Output.Contains("LDVoiceRPC"); i++) { run.Meet("Alice", 4f); run.Run(Talk("Alice", "over"), "wait 4"); }
        Assert.Contains("[Photon] RPC LDVoiceRPC -> Others", run.Output);
        Assert.Contains("[Audio] Mimic mouth plays \"Borrowed voice\"", run.Output);
    }

    [Fact]
    public void AMimicWearingAnotherPlayerAsksTheirGameAndFallsBackToTheirChatLine()
    {
        using var run = new HostRun(room: "R");
        // Bob's chat line is kept first, so there is a line to fall back on when his game gives no
        // answer.
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 1", "chat Bob come over here quick", "wait 29");
        run.Meet("Alice", 6f);
        Assert.True(run.WaitFor("Living Double: NO answer from Bob's game", 20f));
        // #02 is Bob; the question goes to his client alone, not to all others.
        Assert.Contains("[Photon] RPC LDAskRPC -> #02 'Bob'", run.Output);
        // quick is the last word of Bob's chat line, so seeing it means the line was spoken
        // through to its end.
        Assert.True(run.WaitFor("[TTS] Mimic TTS: quick", 5f));
    }

    [Fact]
    public void APlayerWhoDiesIsLaterWornByAnUnseenMimic()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 30", "hurt Bob 100", "wait 9");
        // Nine seconds after the death no one is worn yet; the wear is then awaited for up to 80
        // s.
        Assert.DoesNotContain("now wears a fallen player", run.Output);
        Assert.True(run.WaitFor("Living Double now wears a fallen player", 80f));
        Assert.Contains("wears Bob", run.Run("wait 1", "status"));
    }

    [Fact]
    public void FacingAMimicOnMediumShowsItsNameTagWhenPlayerNamesAreOn()
    {
        using var run = new HostRun(room: "R");
        // Easy, or with the setting off, there is no tag at all.
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 30");
        run.Meet("Alice", 6f);
        run.Run("wait 0.5");
        Assert.DoesNotContain("MimicNameTag", run.Run("screen"));
        // The second level raises the automatic difficulty to Medium, the case this test is about.
        run.Run("level", "names off", "wait 30");
        run.Meet("Alice", 6f);
        run.Run("wait 0.5");
        Assert.DoesNotContain("MimicNameTag", run.Run("screen"));
        run.Run("names on");
        // An alpha from 0.1 to 0.9 means the tag is drawn and visible, whichever player the mimic
        // wears.
        const string shown = "\\[World\\] MimicNameTag \"(Alice|Bob)\" alpha 0\\.[1-9]";
        string screen = "";
        for (int i = 0; i < 10 && !Regex.IsMatch(screen, shown); i++) { run.Meet("Alice", 6f); screen = run.Run("wait 0.4", "screen"); }
        Assert.Matches(shown, screen);
    }

    [Fact]
    public void AnotherPlayerTalkingRightAfterALineMarksItAnsweredAndSilenceUnanswered()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 4", Talk("Alice", "found"), "wait 2.5", Talk("Bob", "over"),
            "wait 3", Talk("Alice", "anyone"), "wait 8", Talk("Alice", "over"), "wait 5", Talk("Bob", "found"), "wait 3");
        string bank = run.Run("bank");
        // #2 is Bob, whose line began 2.5 s after Alice's.
        Assert.Matches("line 1: [0-9.]+ s, context [0-9], prompt, answered by #2\n", bank);
        // Silence leaves a line unanswered; another player starting too late to answer still keeps
        // it from being marked.
        Assert.Matches("line 2: [0-9.]+ s, context [0-9], unanswered\n", bank);
        Assert.Matches("line 3: [0-9.]+ s, context [0-9]\n", bank);
    }

    [Fact]
    public void StateHealthAndHitsAreSentToTheOtherClients()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "player Bob 50 50", "level", "wait 150");
        // Past the early phase, Alice stands alone beside it with her back turned until it strikes.
        for (int i = 0; i < 100 && !run.Output.Contains("LDHitRPC"); i++)
        {
            run.Meet("Alice", 2f);
            // Reflects the mimic's position through Alice: with her at (0, 0) and it at (1, 0) she
            // faces (-1, 0), her back to it.
            Vector3 away = 2f * PlayerAvatar.instance.transform.position - Body(MimicEnemy.All.First(m => m));
            // Invariant formatting keeps the decimal point a dot whatever the culture, so the
            // command parses.
            run.Run(FormattableString.Invariant($"face Alice {away.x} {away.z}"), "wait 2");
        }
        Assert.Contains("[Photon] RPC LDHitRPC -> Others", run.Output);
        Assert.Contains("[Photon] RPC LDStateRPC -> Others", run.Output);
        Assert.Contains("[Photon] RPC LDHealthRPC -> Others", run.Output);
    }

    [Fact]
    public void TheCallingContextHoldsWithNobodyNear()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "player Bob 40 0", "level", "wait 4", Talk("Alice", "found"), "wait 3", "move Bob 10 0", "wait 1",
            Talk("Alice", "anyone"), "wait 3");
        string bank = run.Run("bank");
        // With Bob 40 m away the first line is kept in context 4; after he moves to 10 m another
        // line is in context 0.
        Assert.Contains("line 1: 1.5 s, context 4", bank);
        Assert.Matches("line [0-9]: [0-9.]+ s, context 0", bank);
    }

    [Fact]
    public void TheRunKeyIsTheRoomsNameAndTheSave()
    {
        using var run = new HostRun(room: "R");
        run.Run("player Alice 0 0", "save A", "level", "wait 4", Talk("Alice", "found"), "wait 3", "level", "wait 1");
        // The key joins the room name and the save name; the bank survives a new level in the same
        // save and empties under another save.
        Assert.Equal("R/A", Example.Host.Private(run.Host.Plugin, "runKey"));
        Assert.Equal(1, VoiceMemory.Count);
        run.Run("save B", "level", "wait 1");
        Assert.Equal("R/B", Example.Host.Private(run.Host.Plugin, "runKey"));
        Assert.Equal(0, VoiceMemory.Count);
    }
}
