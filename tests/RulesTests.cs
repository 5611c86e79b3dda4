/*
 * Checks two rules directly: how a request packs its fields into one number, and that the bank's
 * limit is clamped to 30 through 60.
 */
using System.Reflection;
using LivingDouble;
using Xunit;

public class RulesTests
{
    [Fact]
    public void RequestPacksContextWantTopicAsItsCommentSays()
    {
        Assert.Equal(403, PhraseBank.Request(3, PhraseBank.WantAnswer, 2));
        // A negative topic is stored as 0; loudness and length sit at bits 12 and 14.
        Assert.Equal(3 + (2 << 12) + (1 << 14), PhraseBank.Request(3, PhraseBank.WantAny, -1, 2, 1));
    }

    [Fact]
    public void SetLimitClampsTo30To60()
    {
        var bank = (PhraseBank)typeof(VoiceMemory).GetField("phrases", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        VoiceMemory.SetLimit(100);
        Assert.Equal(60, bank.Limit);
        VoiceMemory.SetLimit(5);
        Assert.Equal(30, bank.Limit);
        // Leaves the limit at 60 for the tests that follow.
        VoiceMemory.SetLimit(60);
    }
}
