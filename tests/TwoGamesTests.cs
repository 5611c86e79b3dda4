using System;
using System.Text.RegularExpressions;
using Xunit;

// Two games in one room, each in its own process (the master and a game that joined it): every
// answer comes from the plug-in in the other game.
public class TwoGamesTests
{
    private static string Talk(string who, string wav) => $"talk {who} {HostRun.Wav(wav)}";

    [Fact]
    public void TheJoinersGameSaysHello()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        master.Run("player Alice 0 0", "level");
        Assert.True(master.WaitFor("Living Double: Bob runs version 1.0.2 (same as host)", 40f));
        Assert.Contains("[Photon] RPC LDHelloRPC -> MasterClient", joiner.Output);
    }

    [Fact]
    public void TheJoinersOwnLineAnswersTheHostAndAnEmptyBankFallsBackToTheirChat()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        master.Run("player Alice 0 0", "level", "wait 1");
        joiner.Run("chat Bob come over here quick");
        Assert.Contains("wears Bob", master.Run("wait 29"));
        // Nothing in Bob's bank: his game says so, and the mimic wearing him says his chat line in
        // both games.
        for (int i = 0; i < 15 && !master.Output.Contains("[TTS] Mimic TTS: quick"); i++) { master.Meet("Alice", 6f); master.Run("wait 2"); }
        Assert.Contains("[Photon] RPC LDNoLineRPC -> MasterClient", joiner.Output);
        Assert.Contains("[TTS] Mimic TTS: quick", master.Output);
        Assert.Contains("[TTS] Mimic TTS: quick", joiner.Output);
        // Once Bob has said something, his game answers with it, and both games play it.
        joiner.Run(Talk("Bob", "found"));
        master.Run("wait 3");
        for (int i = 0; i < 30 && !joiner.Output.Contains("Borrowed voice"); i++) { master.Meet("Alice", 6f); master.Run("wait 2"); }
        Assert.Contains("[Photon] RPC LDReplyRPC -> MasterClient", joiner.Output);
        Assert.Contains("[Audio] Mimic mouth plays \"Borrowed voice\"", joiner.Output);
        Assert.Contains("[Audio] Mimic mouth plays \"Borrowed voice\"", master.Output);
    }

    [Fact]
    public void SpeechHeardInTheJoinersGameTeachesTheMasterAnAnswerAndGetsAReply()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        master.Run("player Alice 0 0", "level", "wait 30");
        // Bob asks beside the mimic, and Alice answers within 3 s.
        for (int i = 0; i < 6 && !master.Output.Contains("1 learned answers"); i++)
        {
            var (x, z) = joiner.Mimic();
            joiner.Run(FormattableString.Invariant($"move Bob {x + 3} {z}"), FormattableString.Invariant($"face Bob {x} {z}"), Talk("Bob", "anyone"));
            master.Run(FormattableString.Invariant($"move Alice {x + 5} {z}"), "wait 2", Talk("Alice", "found"), "wait 5");
        }
        Assert.Contains("[Photon] RPC LDHeardRPC -> MasterClient", joiner.Output);
        Assert.Contains("learned answers", master.Output);
        Assert.Matches("voice bank: 1 lines .*, 1 learned answers", master.Run("bank"));
        // The mimic wearing Bob answered his question with his own line, asked of his game.
        Assert.Contains("[Audio] Mimic mouth plays \"Borrowed voice\"", joiner.Output);
    }

    [Fact]
    public void TheJoinerTalkingRightAfterTheMastersLineMarksItAnswered()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        master.Run("player Alice 0 0", "level", "wait 4", Talk("Alice", "found"), "wait 2.5");
        joiner.Run(Talk("Bob", "over"));
        master.Run("wait 3");
        Assert.Matches("line 1: [0-9.]+ s, context [0-9], prompt, answered by #2\n", master.Run("bank"));
    }

    [Fact]
    public void TheJoinerSeesTheMastersMimic()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        master.Run("player Alice 0 0", "level", "wait 26", "cart -12 -16");
        // It pushes the cart: the joiner's game has built Bob's body on it, and shows its state,
        // its posture and the cart it holds.
        for (int i = 0; i < 60 && !master.Run("wait 1").Contains("holds Cart"); i++) { }
        const string shown = @"state \w+ posture \d wears Bob health [0-9%]+ holds Cart";
        Assert.Matches(shown, joiner.Run());
        Assert.Equal(Regex.Match(master.Run(), @"state \w+ posture \d").Value, Regex.Match(joiner.Run(), @"state \w+ posture \d").Value);
        // A hit on it lowers the health the joiner's game shows.
        master.Run("hit 30", "wait 1");
        Assert.Matches(@"health [1-9][0-9]?%", joiner.Run());
        // Later, alone with Alice, it strikes her: the joiner's game plays its hit.
        joiner.Run("move Bob 50 50");
        master.Run("wait 120");
        for (int i = 0; i < 100 && !master.Output.Contains("LDHitRPC"); i++)
        {
            master.Meet("Alice", 2f);
            var (x, z) = master.Mimic();
            master.Run(FormattableString.Invariant($"face Alice {x + 4} {z}"), "wait 2");
        }
        Assert.Contains("[Photon] RPC LDHitRPC -> Others", master.Output);
        Assert.Contains("plays \"Mimic hit\"", joiner.Output);
    }

    [Fact]
    public void TheMastersMimicCarriesTheHeadTheJoinersFallenPlayerLeftInBothGames()
    {
        using var master = RoomGame.Master();
        using var joiner = master.Joiner();
        joiner.Run("player Lena -20 -12");
        master.Run("player Kai 10 10", "level", "wait 26");
        joiner.Run("hurt Lena 100");
        for (int i = 0; i < 60 && !master.Run("wait 1").Contains("holds Lena Death Head"); i++) { }
        Assert.Contains("goes for Lena's head", master.Output);
        Assert.Contains("holds Lena Death Head", joiner.Run());
        // The head is the master's once Lena's game let it go, so her game does not pull it back
        // out of the mimic's grip: it is carried off at the first try.
        Assert.True(master.WaitFor("hid a fallen player's head", 60f));
        Assert.Single(Regex.Matches(master.Output, "picked up a fallen player's head"));
    }

    [Fact]
    public void OnlyTheOpenRoomCanBeJoinedAndTheMasterChangesTheLevel()
    {
        using var master = RoomGame.Master();
        using (RoomGame stranger = master.Joiner("Q"))
            Assert.Contains("error: no room Q on port", stranger.Ended());
        using var joiner = master.Joiner();
        joiner.Run("player Bob 3 0");
        Assert.Contains("error: level: the master changes the level", joiner.Run("level"));
        master.Run("player Alice 0 0", "level", "wait 30");
        Assert.Contains("[Status] mimic 1", joiner.Run());
        master.Run("menu", "wait 1");
        Assert.Contains("[Status] no mimic", joiner.Run());
    }
}
