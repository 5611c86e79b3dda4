using System;
using System.Linq;
using LivingDouble;
using UnityEngine;
using Xunit;
using static HostRun;

// The reveal, the hunt, hiding and the copied body: the parts issue 8 joined and mended.
public class SlipsTests
{
    // The local player stands 2.5 m from the mimic and looks at it.
    private static string FaceMimic(HostRun run, float side)
    {
        Vector3 at = Body(Mimic()).position;
        return run.Run(FormattableString.Invariant($"move Alice {at.x + side} {at.z}"), FormattableString.Invariant($"face Alice {at.x} {at.z}"), "wait 0.1");
    }

    [Fact]
    public void TheGrabPromptShowsAsAPlayersExceptOnEasy()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 30");
        Plugin.Hints.Value = "Medium";
        Assert.Contains("[ItemInfo] Alice\n", FaceMimic(run, 2.5f).Replace("\r", ""));
        Plugin.Hints.Value = "Easy";
        run.Run("face Alice 40 40", "wait 0.1");
        Assert.Contains("[ItemInfo] Alice (enemy)", FaceMimic(run, -2.5f));
    }

    [Fact]
    public void TheCopiedHealthBarFollowsTheMimicsHealth()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 30");
        Material[] copied = Mimic().GetComponentInParent<EnemyParent>().GetComponentsInChildren<AvatarShell>(true)
            .SelectMany(s => s.GetComponentsInChildren<Renderer>(true)).SelectMany(r => r.sharedMaterials).Where(m => m).ToArray();
        run.Run("hit 20", "wait 0.5");
        // 180 of 200 hit points: the bar's amount is 0.98 * (1 - 0.9).
        Assert.Contains(copied, m => Mathf.Abs(m.GetFloat("_HealthAmount") - 0.098f) < 0.01f);
    }

    [Fact]
    public void TheRevealTearsItsLastLineAndTheHuntPlaysScrapsOfIt()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 45");
        Vector3 at = Body(Mimic()).position;
        string wav = Wav("found");
        run.Run(FormattableString.Invariant($"move Alice {at.x + 2f} {at.z - 1f}"), "talk Alice " + wav, "wait 8");
        Assert.Contains("said a recorded phrase", run.Output);
        for (int i = 0; i < 1000 && !run.Output.Contains("Mimic glitch voice plays"); i++)
        {
            at = Body(Mimic()).position - PlayerAvatar.instance.transform.position;
            if (at.magnitude < 5f) at = -at;
            at += PlayerAvatar.instance.transform.position;
            run.Run(FormattableString.Invariant($"face Alice {at.x} {at.z}"), "wait 0.5");
        }
        // The tear is the end of the line, 4000 samples played twice at 16 kHz.
        Assert.Contains("Mimic glitch voice plays \"Mimic glitch\" (0.50 s)", run.Output);
        // Kept 8 m off, the hunt runs on without a hit, and a scrap plays 1.5 to 3 s into it.
        for (int i = 0; i < 16; i++)
        {
            run.Meet("Alice", 8f);
            run.Run("wait 0.25");
        }
        Assert.Matches(@"Mimic glitch voice plays ""Mimic glitch"" \(0\.[1-3]\d s\)", run.Output);
    }

    [Fact]
    public void ItHidesBesideACrouchedTeammateAndGivesThemAwayOnlyPastEasyAndTheEarlyPhase()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "player Bob 3 0", "level", "wait 40");
        Vector3 at = Body(Mimic()).position;
        run.Run(FormattableString.Invariant($"move Alice {at.x + 2f} {at.z}"), FormattableString.Invariant($"move Bob {at.x} {at.z + 2f}"),
            "crouch Bob on", FormattableString.Invariant($"enemy {at.x - 12f} {at.z}"), "wait 2");
        for (int i = 0; i < 10 && !run.Output.Contains("squeezes in to hide next to Bob"); i++)
            run.Run(FormattableString.Invariant($"enemy {at.x - 12f} {at.z + i}"), "wait 3");
        Assert.Contains("squeezes in to hide next to Bob", run.Output);
        Assert.Equal("Easy", Plugin.Difficulty);
        Assert.DoesNotContain("gives away", run.Run("wait 25"));

        // On Hard in the middle phase it runs to a teammate crouched 11 m off and, in half such
        // hides, gives them away once there, so hides are set up until one does.
        run.Run("wait 60");
        Plugin.Hints.Value = "Hard";
        for (int i = 0; i < 30 && !run.Output.Contains("gives away Bob's hiding spot"); i++)
        {
            at = Body(Mimic()).position;
            run.Run(FormattableString.Invariant($"move Alice {at.x + 30f} {at.z + 30f}"), FormattableString.Invariant($"move Bob {at.x} {at.z + 11f}"),
                FormattableString.Invariant($"enemy {at.x - 10f} {at.z + 4f}"), "wait 12");
        }
        Assert.Contains("gives away Bob's hiding spot", run.Output);
    }
}
