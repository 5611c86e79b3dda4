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
        var run = new HostRun(seed: int.Parse(Environment.GetEnvironmentVariable("LVSEED") ?? "1")); Plugin.Verbose.Value = true;
        run.Run(players.Length > 0 ? players : new[] { "player Alice 0 0" });
        run.Run("level", "wait 26");
        return run;
    }

    private static Vector3 Mimic() =>
        MimicEnemy.All.Single().GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true).transform.position;

    // "X Z" of the point that far from p.
    private static string Near(Vector3 p, float dx, float dz) => FormattableString.Invariant($"{p.x + dx} {p.z + dz}");

    // Runs the commands over and over until the line shows, at most that many times.
    private static string Until(HostRun run, string line, int tries, params string[] commands)
    {
        for (int i = 0; i < tries && !run.Output.Contains(line); i++) run.Run(commands);
        foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) run.Run("#") ; 
        string extra = string.Join("\n", UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Select(o => $"[DBG] {o.name} at {o.transform.position} rot {o.transform.rotation.eulerAngles} inCart {(o.GetComponent<PhysGrabObjectImpactDetector>() ? o.GetComponent<PhysGrabObjectImpactDetector>().inCart : false)}"));
        System.IO.File.WriteAllText("/tmp/lvt_" + Environment.GetEnvironmentVariable("LVSEED") + "_" + new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name + ".txt", run.Output + extra);
        return run.Output;
    }

    private static PhysGrabObjectImpactDetector Loot() =>
        UnityEngine.Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None).Single();

    [Fact]
    public void ItSpotsLootAndPutsItInTheCart()
    {
        using var run = Level();
        Vector3 m = Mimic();
        // The cart is off where it does not go, too far to go and push it.
        run.Run("valuable " + Near(m, 3f, 0f) + " 1500 3", "cart " + Near(m, -30f, -25f));
        string log = Until(run, "Living Double set down a valuable", 30, "wait 2");
        Assert.Contains("Living Double spotted loot", log);
        Assert.Contains("Living Double picked up loot (mass 3.0), taking it to the cart", log);
        Assert.Contains("Living Double set down a valuable", log);
        Assert.True(Loot().inCart);
    }

    [Fact]
    public void ItPushesACart()
    {
        using var run = Level();
        run.Run("cart " + Near(Mimic(), 4f, 0f));
        string log = Until(run, "Living Double pushes the cart", 40, "wait 2");
        Assert.Contains("Living Double goes to push the cart", log);
        Assert.Contains("Living Double pushes the cart", log);
    }

    [Fact]
    public void ItHeavesHeavyLootIntoACart()
    {
        using var run = Level();
        Vector3 m = Mimic();
        run.Run("valuable " + Near(m, 3f, 0f) + " 1500 20", "cart " + Near(m, 3f, 2.5f));
        Until(run, "Living Double heaves something heavy into the cart (20)", 40, "wait 2");
        string log = Until(run, "Living Double set down a valuable", 10, "wait 2");
        Assert.Contains("Living Double heaves something heavy into the cart (20)", log);
        Assert.True(Loot().inCart);
    }

    [Fact]
    public void ItTakesADeadPlayersHeadAndHidesIt()
    {
        using var run = Level("player Alice 0 0", "player Bob 0 3");
        run.Run("move Bob " + Near(Mimic(), 5f, 0f), "wait 1", "hurt Bob 100");
        string log = Until(run, "Living Double hid a fallen player's head", 30, "wait 2");
        Assert.Contains("Living Double goes for Bob's head", log);
        Assert.Contains("Living Double picked up a fallen player's head (pretending to help)", log);
        Assert.Contains("Living Double hid a fallen player's head", log);
    }

    [Fact]
    public void ItPullsADoorShutAsItLuresAPlayer()
    {
        // At the level's end the mimic waits by the truck with Alice and Bob; then the one it does
        // not wear steps behind a wall beside it, whose door stands open, and the other leaves.
        using var run = Level("player Alice 1 2", "player Bob 2 2");
        run.Run("face Alice 0 0", "face Bob 0 0", "ending", "wait 30");
        Vector3 m = Mimic();
        string lured = Regex.Match(run.Run("status"), @"wears (\w+)").Groups[1].Value == "Bob" ? "Alice" : "Bob";
        string other = lured == "Bob" ? "Alice" : "Bob";
        run.Run("door " + Near(m, -2.7f, -4.3f) + " -90", $"move {lured} " + Near(m, 1.8f, -10.8f),
            $"face {lured} " + Near(m, 0f, 0f), $"move {other} 30 30");
        string log = Until(run, "Living Double pulls a door shut", 10, "wait 2");
        Assert.Contains($"Living Double calls {lured} and waits out of sight", log);
        Assert.Contains("Living Double pulls a door shut", log);
        run.Run("wait 2");
        Assert.True(UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Single().closed);
    }

    [Fact]
    public void ItHidesWhenAnotherEnemyComesNear()
    {
        using var run = Level();
        Plugin.Verbose.Value = true;
        run.Run("wait 2", "enemy " + Near(Mimic(), 4f, -8f), "wait 1");
        Assert.Contains("[Enemies] Hunter spawned at", run.Output);
        Assert.Contains(" -> Hide", run.Output);
        Assert.Contains("state Hide", run.Run("status"));
    }

    [Fact]
    public void ItGathersAtTheTruckAtTheLevelsEnd()
    {
        using var run = Level("player Alice 20 20");
        run.Run("ending");
        Assert.Contains("[Round] the level ends: everyone heads to the truck", run.Output);
        Until(run, "state Gather", 20, "wait 1", "status");
        run.Run("wait 10");
        // By the truck, at the middle of the level.
        Assert.InRange(new Vector2(Mimic().x, Mimic().z).magnitude, 0f, 3f);
        Assert.Contains("state Gather", run.Run("status"));
    }

    [Fact]
    public void ItCarriesLootToTheExtractionAndCelebratesWhenItCompletes()
    {
        using var run = Level();
        Vector3 m = Mimic();
        run.Run("extraction " + Near(m, 0f, 10f), "valuable " + Near(m, 3f, 0f) + " 1500 3", "move Alice " + Near(m, 3f, 12f));
        Until(run, "Living Double set down a valuable", 40, "wait 2");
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
        run.Run("valuable " + Near(Mimic(), 4f, 0f) + " 1000 2", "break");
        Assert.Contains("[Break] Valuable 1 breaks: -$500, $500 left", run.Output);
        string log = Until(run, "Living Double reacts: loot broke", 8, "wait 6", "break");
        Assert.Contains("Living Double reacts: loot broke", log);
    }

    [Fact]
    public void ItGoesToSeeANoise()
    {
        using var run = Level();
        string log = Until(run, "Living Double goes to see what made that noise", 12, "noise " + Near(Mimic(), 8f, 0f) + " 20", "wait 9");
        Assert.Contains("Living Double goes to see what made that noise", log);
    }

    [Fact]
    public void ItHelpsAPlayerCarrySomethingHeavy()
    {
        using var run = Level();
        Vector3 m = Mimic();
        run.Run("move Alice " + Near(m, 3f, 0f), "valuable " + Near(m, 3f, 1f) + " 800 8", "carry Alice");
        Assert.Contains("[Grab] Alice grabs Valuable 1", run.Output);
        string log = Until(run, "Living Double helps Alice carry something heavy (unasked)", 30, "wait 5");
        Assert.Contains("Living Double helps Alice carry something heavy (unasked)", log);
    }
}
