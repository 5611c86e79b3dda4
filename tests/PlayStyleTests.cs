/*
 * Checks the per-player style tracker: the crouch share is sampled over simulated time and must
 * follow the crouch flag both ways, utterances raise the speaking rate, reply delay eases toward
 * the latency seen, and a flag read with a missing field or player is false. The crouch test fills
 * static state in PlayStyle, so it clears that at the end.
 */
using LivingDouble;
using UnityEngine;
using Xunit;

public class PlayStyleTests
{
    [Fact]
    public void CrouchShareRisesWhileCrouchedAndFallsWhenStanding()
    {
        // The player list lives on the game director; one is made if none is there.
        GameObject director = GameDirector.instance ? null : new GameObject("Director", typeof(GameDirector));
        GameObject body = new GameObject("Style player");
        PlayerAvatar player = body.AddComponent<PlayerAvatar>();
        try
        {
            PlayStyle.Crouching.SetValue(player, true);
            // 600 steps of 0.1 s are a minute of game time, sampled once a step.
            for (int i = 0; i < 600; i++) { EngineLoop.Step(0.1f); PlayStyle.Sample(); }
            Assert.True(PlayStyle.Of(player).Crouch > 0.8f);
            PlayStyle.Crouching.SetValue(player, false);
            for (int i = 0; i < 600; i++) { EngineLoop.Step(0.1f); PlayStyle.Sample(); }
            Assert.True(PlayStyle.Of(player).Crouch < 0.2f);
        }
        finally
        {
            Object.DestroyImmediate(body);
            // Only a director made here is destroyed; one that already existed is left alone.
            if (director) Object.DestroyImmediate(director);
            PlayStyle.Clear();
        }
    }

    [Fact]
    public void UtterancesRaiseSpeakRate()
    {
        PlayStyle style = new PlayStyle();
        float before = style.SpeakRate;
        style.NoteUtterance();
        style.NoteUtterance();
        // Two utterances must lift the rate more than 1.5 above a fresh tracker's value.
        Assert.True(style.SpeakRate > before + 1.5f);
    }

    [Fact]
    public void ReplyDelayMovesTowardTheLatency()
    {
        PlayStyle style = new PlayStyle();
        style.NoteReply(0.3f);
        // One reply moves the delay only part of the way; thirty more bring it within 0.01 of 0.3.
        Assert.InRange(style.ReplyDelay, 0.31f, 0.89f);
        for (int i = 0; i < 30; i++) style.NoteReply(0.3f);
        Assert.InRange(style.ReplyDelay, 0.29f, 0.31f);
    }

    [Fact]
    public void FlagOfAMissingFieldIsFalse()
    {
        GameObject body = new GameObject("Flag player");
        PlayerAvatar player = body.AddComponent<PlayerAvatar>();
        Assert.False(PlayStyle.Flag(null, player));
        Assert.False(PlayStyle.Flag(PlayStyle.Crouching, null));
        Object.DestroyImmediate(body);
    }
}
