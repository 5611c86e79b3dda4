/*
 * Runs the example host through solo levels and checks the start-up and gameplay jobs as a player
 * sees them: a one-time config migration, automatic difficulty by level with config reload, timed
 * extra spawns, natural spawns, wearing and roaming, attacks, hit filtering and capping, grabbing,
 * and noise. Most tests steer Alice with text commands, poll the output in bounded loops, and read
 * private health through the host's reflection helper.
 */
using System;
using System.IO;
using System.Linq;
using LivingDouble;
using UnityEngine;
using Xunit;
using static HostRun;

// The start: the example host loads the plug-in and runs levels; each job as a player sees it.
public class StartTests
{
    /// <summary>
    /// Reads the private current health, since the tests need its exact value after each hit.
    /// </summary>
    private static int Health(MimicEnemy m) => (int)Example.Host.Private(m.GetComponent<EnemyHealth>(), "healthCurrent");

    [Fact]
    public void AwakeReadiesThePluginAndMigratesAFreshConfigOnce()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ld_awake_" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var first = new HostRun(configDir: dir))
            {
                Assert.Contains("Living Double enemy template built from the Hunter body", first.Output);
                Assert.Contains("Living Double 1.0.2 ready", first.Output);
                Assert.Contains("spawn settings reset to one mimic per level", first.Output);
            }
            // The first run writes the migration version, so a second run on the same folder skips
            // the reset.
            Assert.Contains("ConfigVersion = 2", File.ReadAllText(Path.Combine(dir, "repo.livingdouble.cfg")));
            using (var second = new HostRun(configDir: dir))
            {
                Assert.Contains("Living Double 1.0.2 ready", second.Output);
                Assert.DoesNotContain("spawn settings reset", second.Output);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void LevelsSetAutoDifficultyAndReloadTheEditedConfig()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 1");
        Assert.Equal("Easy", Plugin.Difficulty);
        string file = Path.Combine(run.ConfigDir, "repo.livingdouble.cfg");
        // The file is edited between levels; the next level must read the new damage back in.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Damage = 35", "Damage = 50"));
        run.Run("level", "wait 1");
        Assert.Equal("Medium", Plugin.Difficulty);
        Assert.Equal(50, Plugin.Damage.Value);
        run.Run("level", "wait 1");
        // The first, second and third levels give Easy, Medium and Hard; the main menu sets Easy
        // again.
        Assert.Equal("Hard", Plugin.Difficulty);
        run.Run("menu", "wait 1");
        Assert.True(SemiFunc.IsMainMenu());
        Assert.Equal("Easy", Plugin.Difficulty);
    }

    [Fact]
    public void ExtraSpawnPlacesAMimic20To45MetresAwayAfter25Seconds()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 24");
        // Nothing is placed after 24 s, and it must come within the next 2 s, so close to 25 s.
        Assert.DoesNotContain("Mimic spawn placed", run.Output);
        Assert.True(run.WaitFor("Mimic spawn placed (1 of 1)", 2f));
        float distance = Vector3.Distance(Body(Mimic()).position, PlayerAvatar.instance.transform.position);
        // Two metres of slack on each side of the 20 to 45 m band.
        Assert.InRange(distance, 18f, 47f);
        Assert.Contains("Living Double spawned as", run.Output);
    }

    [Fact]
    public void MaxPerLevelTwoPlacesTheSecondMimicLater()
    {
        using var run = new HostRun();
        Plugin.MaxPerLevel.Value = 2;
        run.Run("player Alice 0 0", "level");
        Assert.True(run.WaitFor("Mimic spawn placed (1 of 2)", 27f));
        run.Run("wait 19");
        // The second placement has not happened 19 s after the first but comes within 22 s more.
        Assert.DoesNotContain("(2 of 2)", run.Output);
        Assert.True(run.WaitFor("Mimic spawn placed (2 of 2)", 22f));
    }

    [Fact]
    public void NoExtraSpawnWhenTheChanceIsZero()
    {
        using var run = new HostRun();
        Plugin.ExtraSpawnChance.Value = 0f;
        run.Run("player Alice 0 0", "level", "wait 60");
        Assert.DoesNotContain("Mimic spawn placed", run.Output);
        // The predicate uses Unity's object truth test, so any mimic still alive fails the
        // assertion.
        Assert.DoesNotContain(MimicEnemy.All, m => m);
    }

    [Fact]
    public void NaturalSpawnLetsTheEnemyDirectorPickTheMimic()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ld_natural_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Written before the run, so the plug-in starts with natural spawning on and a per-level
        // maximum of 0.
        File.WriteAllText(Path.Combine(dir, "repo.livingdouble.cfg"), "[Spawning]\nNaturalSpawn = true\nMaxPerLevel = 0\n");
        try
        {
            using var run = new HostRun(configDir: dir);
            run.Run("player Alice 0 0", "level", "wait 2");
            Assert.Contains("[Enemies] Living Double spawned at", run.Output);
            Assert.Contains("Living Double spawned as", run.Output);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void TheMimicWearsTheLeastWornPlayerAndRoams()
    {
        using var run = new HostRun();
        // 26 s is just past the 25 s extra spawn.
        run.Run("player Alice 0 0", "player Bob 4 0", "level", "wait 26");
        Assert.Contains("Living Double wears", run.Output);
        Vector3 start = Body(Mimic()).position;
        string first = run.Run("status");
        run.Run("wait 30");
        // Over 30 s it must move more than 3 m from where it stood.
        Assert.True(Vector3.Distance(start, Body(Mimic()).position) > 3f);
        Assert.Matches("state (Observe|Explore|Look|Accompany|Trail|Inspect)", first);
        Assert.NotNull(Mimic().GetComponentInParent<EnemyParent>().GetComponentInChildren<SkinnedMeshRenderer>());
    }

    [Fact]
    public void ALonePlayerIsAttackedWithTheConfiguredDamage()
    {
        using var run = new HostRun();
        Plugin.Damage.Value = 20;
        run.Run("player Alice 0 0", "level", "wait 30");
        // A lone player who looks at it from afar and turns their back on it when it comes close.
        for (int i = 0; i < 160 && !run.Output.Contains("[Health] Alice -20"); i++)
        {
            Vector3 at = Body(Mimic()).position;
            // Alice stays at the origin, so within 5 m she faces away from the mimic, and farther
            // off she faces it; with it at (3, 0) she faces (-3, 0).
            if (at.magnitude < 5f) at = -at;
            run.Run(FormattableString.Invariant($"face Alice {at.x} {at.z}"), "wait 2.5");
        }
        Assert.Contains("[Health] Alice -20", run.Output);
        Assert.Contains("Mimic shriek", run.Output);
    }

    [Fact]
    public void HitsAreFilteredCappedKnockItDownAndKillIt()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 30");
        MimicEnemy mimic = Mimic();
        // Damage with no player's item near is dropped.
        mimic.GetComponent<EnemyHealth>().Hurt(40, Vector3.forward);
        Assert.Equal(200, Health(mimic));
        run.Run("hit 10");
        Assert.Equal(190, Health(mimic));
        Assert.Contains("cries out and runs", run.Output);
        // Above an eighth of its 200 hit points a hit is capped at 25, and 25 or more knocks it down.
        run.Run("wait 5", "hit 60");
        // The 60 is capped to 25, leaving 165.
        Assert.Equal(165, Health(mimic));
        Assert.Contains("was knocked down (a heavy hit)", run.Output);
        // From 165, six capped hits leave 15, below an eighth, so the seventh hit of 30 is not
        // capped and kills it, well inside ten rounds.
        for (int i = 0; i < 10 && Health(mimic) > 0; i++) run.Run("hit 30", "wait 0.5");
        Assert.Contains("Living Double died", run.Output);
    }

    [Fact]
    public void GrabbedFromBehindItStandsHeldThenBreaksAway()
    {
        using var run = new HostRun(seed: 3);
        run.Run("player Alice 0 0", "level", "wait 40");
        MimicEnemy mimic = Mimic();
        Transform shell = mimic.GetComponentInParent<EnemyParent>().GetComponentInChildren<AvatarShell>().transform;
        // From the front a calm mimic won't be held: the player steps behind it first.
        for (int i = 0; i < 10 && !run.Output.Contains("held standing"); i++)
        {
            // A point 2.5 m behind the way the shell faces.
            Vector3 behind = Body(mimic).position - shell.forward * 2.5f;
            // A failed grab is released and followed by 2 s before the next try.
            if (!run.Run(FormattableString.Invariant($"move Alice {behind.x} {behind.z}"), "grab", "wait 0.1").Contains("held standing"))
                run.Run("release", "wait 2");
        }
        Assert.Contains("held standing", run.Output);
        // Its standing window runs out and it shakes the player off.
        Assert.Contains("Alice lets go of", run.Run("wait 6"));
    }

    [Fact]
    public void ANoiseIsHandedToTheMimic()
    {
        using var run = new HostRun();
        run.Run("player Alice 0 0", "level", "wait 30");
        for (int i = 0; i < 12 && !run.Output.Contains("goes to see what made that noise"); i++)
        {
            Vector3 at = Body(Mimic()).position + new Vector3(8f, 0f, 0f);
            // A noise of 15 placed 8 m from the mimic along x, with 9 s to react each round.
            run.Run(FormattableString.Invariant($"noise {at.x} {at.z} 15"), "wait 9");
        }
        Assert.Contains("goes to see what made that noise", run.Output);
    }
}
