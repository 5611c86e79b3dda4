using System;
using System.Linq;
using System.Text.RegularExpressions;
using LivingDouble;
using UnityEngine;
using Xunit;

// The level's world from the example host: what the mimic does with loot, carts, doors, heads,
// other enemies and extraction. Things are put where the mimic is; chance steps are waited out.
public class WorldTests
{
    // A level with Alice in it and the mimic come 25 s in.
    private static HostRun Level(params string[] players)
    {
        var run = new HostRun();
        run.Run(players.Length > 0 ? players : new[] { "player Alice 0 0" });
        run.Run("level", "wait 26");
        return run;
    }

    private static Vector3 Mimic() => HostRun.Body(HostRun.Mimic()).position;

    // "X Z" of the point that far from p.
    private static string Near(Vector3 p, float dx, float dz) => FormattableString.Invariant($"{p.x + dx} {p.z + dz}");

    private static PhysGrabObjectImpactDetector Loot() =>
        UnityEngine.Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None).Single();

    [Fact]
    public void ItSpotsLootAndPutsItInTheCart()
    {
        using var run = Level();
        Vector3 m = Mimic();
        // Alice holds the cart, so it does not push it off.
        run.Run("move Alice " + Near(m, 7f, 4f), "cart " + Near(m, 7f, 5.5f), "carry Alice", "valuable " + Near(m, 3f, 0f) + " 1500 3");
        Assert.Contains("[Grab] Alice grabs Cart", run.Output);
        Assert.True(run.WaitFor("Living Double set down a valuable", 120));
        Assert.Contains("Living Double picked up loot (mass 3.0), taking it to the cart", run.Output);
        Assert.True(Loot().inCart);
    }

    [Fact]
    public void ItPushesACart()
    {
        using var run = Level();
        run.Run("cart " + Near(Mimic(), 4f, 0f));
        Assert.True(run.WaitFor("Living Double pushes the cart", 80));
        Assert.Contains("Living Double goes to push the cart", run.Output);
    }

    [Fact]
    public void ItHeavesHeavyLootIntoACart()
    {
        using var run = Level();
        Vector3 m = Mimic();
        // Alice holds the cart beside the loot, so it does not push it off.
        run.Run("move Alice " + Near(m, 3f, 5f), "face Alice " + Near(m, 3f, 0f), "cart " + Near(m, 3f, 3.5f), "carry Alice",
            "valuable " + Near(m, 3f, 0f) + " 1500 20");
        Assert.True(run.WaitFor("Living Double heaves something heavy into the cart (20)", 120));
    }

    [Fact]
    public void ItTakesADeadPlayersHeadAndHidesIt()
    {
        using var run = Level("player Alice 0 0", "player Bob 0 3");
        run.Run("move Bob " + Near(Mimic(), 5f, 0f), "wait 1", "hurt Bob 100");
        Assert.True(run.WaitFor("Living Double hid a fallen player's head", 60));
        Assert.Contains("Living Double goes for Bob's head", run.Output);
        Assert.Contains("Living Double picked up a fallen player's head (pretending to help)", run.Output);
    }

    [Fact]
    public void ItPullsADoorShutAsItLuresAPlayer()
    {
        // At the level's end the mimic waits by the truck with Alice and Bob; then the one it does
        // not wear steps behind a wall beside it, whose door stands open, and the other leaves.
        using var run = Level("player Alice 0 4.5", "player Bob 1.5 4.5");
        run.Run("face Alice 0 0", "face Bob 0 0", "ending", "wait 30");
        Vector3 m = Mimic();
        string lured = Regex.Match(run.Run("status"), @"wears (\w+)").Groups[1].Value == "Bob" ? "Alice" : "Bob";
        string other = lured == "Bob" ? "Alice" : "Bob";
        run.Run("door " + Near(m, -2.2f, -3.8f) + " -90", $"move {lured} " + Near(m, 1.8f, -10.8f),
            $"face {lured} " + Near(m, 0f, 0f), $"move {other} 30 30");
        Assert.True(run.WaitFor("Living Double pulls a door shut", 20));
        Assert.Contains($"Living Double calls {lured} and waits out of sight", run.Output);
        run.Run("wait 2");
        Assert.True(UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Single().closed);
    }

    [Fact]
    public void ItHidesWhenAnotherEnemyComesNear()
    {
        using var run = Level();
        run.Run("wait 2", "enemy " + Near(Mimic(), 4f, -8f), "wait 1");
        Assert.Contains("[Enemies] Hunter spawned at", run.Output);
        Assert.Contains("state Hide", run.Run("status"));
    }

    [Fact]
    public void ItGathersAtTheTruckAtTheLevelsEnd()
    {
        using var run = Level("player Alice 20 20");
        Assert.Contains("[Round] the level ends: everyone heads to the truck", run.Run("ending", "wait 15"));
        // By the truck, at the middle of the level.
        Assert.InRange(new Vector2(Mimic().x, Mimic().z).magnitude, 0f, 5f);
        Assert.Contains("state Gather", run.Run("status"));
    }

    [Fact]
    public void ItCarriesLootToTheExtractionAndCelebratesWhenItCompletes()
    {
        using var run = Level();
        Vector3 m = Mimic();
        // Alice stays by the loot, away from the extraction, where it would wait with her.
        run.Run("extraction " + Near(m, 0f, 12f), "valuable " + Near(m, 3f, 0f) + " 1500 3", "move Alice " + Near(m, 6f, -3f));
        Assert.True(run.WaitFor("Living Double set down a valuable", 120));
        string log = run.Run("extract", "wait 1");
        Assert.Contains("Living Double picked up loot (mass 3.0), taking it to the extraction", run.Output);
        Assert.Contains("[Extraction] Extraction Point extracted $1500 of $2000", log);
        Assert.Contains("Living Double reacts: extraction done", log);
    }

    [Fact]
    public void ItReactsToLootBreaking()
    {
        using var run = Level();
        Plugin.Verbose.Value = true;
        // Loot breaks by Alice near where it is, a while after the last, until it reacts (it lets
        // some go by).
        for (int i = 0; i < 8 && !run.Output.Contains("Living Double reacts: loot broke"); i++)
        {
            Vector3 m = Mimic();
            run.Run("valuable " + Near(m, 4f, 0f) + " 1000 2", "move Alice " + Near(m, 4.5f, 0f), "break", "wait 6");
        }
        Assert.Contains("[Break] Valuable 1 breaks: -$500, $500 left", run.Output);
        Assert.Contains("Living Double reacts: loot broke", run.Output);
    }

    [Fact]
    public void ItGoesToSeeANoise()
    {
        using var run = Level();
        // A noise 8 m from where it is now, each time the last one has been let go.
        for (int i = 0; i < 12 && !run.Output.Contains("Living Double goes to see what made that noise"); i++)
            run.Run("noise " + Near(Mimic(), 8f, 0f) + " 20", "wait 9");
        Assert.Contains("Living Double goes to see what made that noise", run.Output);
    }

    [Fact]
    public void ItHelpsAPlayerCarrySomethingHeavy()
    {
        // Bob stands by, so Alice is not alone with it.
        using var run = Level("player Alice 0 0", "player Bob 0 3");
        Vector3 m = Mimic();
        run.Run("move Alice " + Near(m, 3f, 0f), "move Bob " + Near(m, 5f, 2f), "valuable " + Near(m, 3f, 1f) + " 800 8", "carry Alice");
        Assert.Contains("[Grab] Alice grabs Valuable 1", run.Output);
        Assert.True(run.WaitFor("Living Double helps Alice carry something heavy (unasked)", 250));
    }
}
