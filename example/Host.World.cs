/*
 * Adds the host's commands for the level's things and events: placing loot, carts, doors,
 * extraction points and enemies, carrying and breaking loot, completing an extraction and ending
 * the level. Networked things go through Thing, which instantiates a room object by a kind name.
 * The builders registered here under those same names make the object in each game of the room
 * from the position and the data array, so the order in which Thing's callers pack data must match
 * the order in which the builders unpack it. Most commands check for a level through At or Level
 * first, so outside a level they fail with an error.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    // The level's things (loot, carts, doorways, other enemies, extraction points) and the game's
    // events around them (a player grabbing loot, an extraction completing, loot breaking, the
    // level's end).
    public sealed partial class Host
    {
        partial void AddWorldCommands()
        {
            // The level's things are in every game of the room, built there as here.
            PhotonNetwork.Builders["Valuable"] = (at, turn, data) => ValuableObject.Build((string)data[0], at, (float)data[1], (float)data[2]).gameObject;
            PhotonNetwork.Builders["Cart"] = (at, turn, data) => PhysGrabCart.Build(at).gameObject;
            // The hinge's parent is returned, so the whole door is the object the room tracks;
            // data[0] is the door command's optional third number, 0 when left out.
            PhotonNetwork.Builders["Door"] = (at, turn, data) => PhysGrabHinge.Build(at, (float)data[0]).transform.parent.gameObject;
            PhotonNetwork.Builders["Extraction"] = (at, turn, data) =>
            {
                ExtractionPoint point = ExtractionPoint.Build(at);
                // Activated as it is built, so the point is live in every game without a further
                // step.
                point.Activate();
                return point.gameObject;
            };
            // valuable X Z DOLLARS MASS; Valuable rejects a negative value or a mass of 0 or less.
            commands["valuable"] = a => Valuable(At(a), Float(a, 2), Float(a, 3));
            commands["cart"] = a => Placed(Thing("Cart", At(a)).transform);
            commands["door"] = a => Placed(Thing("Door", At(a), a.Length > 2 ? Float(a, 2) : 0f).transform);
            // Spawned through the enemy director rather than Thing, at the floor point from X and
            // Z.
            commands["enemy"] = a => EnemyDirector.instance.SpawnEnemy("Enemies/Enemy - Hunter", At(a));
            commands["extraction"] = a =>
            {
                var point = Thing("Extraction", At(a)).GetComponent<ExtractionPoint>();
                Placed(point, $" (haul goal ${point.haulGoal})");
            };
            commands["carry"] = a => Carry(Avatar(a));
            commands["extract"] = a =>
            {
                // The level check comes first, so outside a level the error reads 'no level'.
                Level();
                (RoundDirector.instance.extractionPointCurrent ?? throw new InvalidOperationException("no active extraction point")).CompleteExtraction();
            };
            commands["break"] = a =>
            {
                // A hard knock: half its value breaks off.
                PhysGrabObjectImpactDetector loot = Loot(Local.transform.position);
                // Breaks off half of the current value at the loot's own position, so loot worth
                // $300 breaks for $150.
                loot.Break(loot.GetComponent<ValuableObject>().dollarValueCurrent / 2f, loot.transform.position);
            };
            commands["ending"] = a =>
            {
                Level();
                RoundDirector.instance.allExtractionPointsCompleted = true;
                Console.WriteLine("[Round] the level ends: everyone heads to the truck");
            };
        }

        // A point on the floor from the X and Z arguments, in a level.
        private Vector3 At(string[] a)
        {
            // The numbers are parsed before the level check, so a missing or bad argument is
            // reported even outside a level; Y is 0, the top of the floor BuildLevel lays.
            Vector3 at = new Vector3(Float(a, 0), 0f, Float(a, 1));
            Level();
            return at;
        }

        private static void Level()
        {
            // Both the run must be in a level and a level generator must exist; Unity's bool test
            // on the generator also fails once it is destroyed.
            if (!SemiFunc.RunIsLevel() || !LevelGenerator.Instance) throw new InvalidOperationException("no level");
        }

        private static GameObject Thing(string kind, Vector3 at, params object[] data) =>
            PhotonNetwork.InstantiateRoomObject(kind, at, Quaternion.identity, 0, data);

        private static void Placed(Component thing, string more = "") =>
            Console.WriteLine($"[World] {thing.name} at {thing.transform.position.ToString("F1")}{more}");

        private void Valuable(Vector3 at, float dollars, float mass)
        {
            if (dollars < 0f || mass <= 0f) throw new ArgumentException("dollars must be 0 or more and mass above 0");
            // The new loot's number is one more than the loot now in the scene, so with two
            // already placed the name is 'Valuable 3'.
            int n = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length + 1;
            // Dollars print whole and mass with at most one decimal, so 250 and 2.5 print as
            // '($250, mass 2.5)'.
            Placed(Thing("Valuable", at, "Valuable " + n, dollars, mass).transform, string.Format(Inv, " (${0:0}, mass {1:0.#})", dollars, mass));
        }

        // The loot nearest the point.
        private static PhysGrabObjectImpactDetector Loot(Vector3 near) =>
            UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                .OrderBy(v => Vector3.Distance(v.transform.position, near))
                .Select(v => v.GetComponent<PhysGrabObjectImpactDetector>()).FirstOrDefault(d => d)
            ?? throw new InvalidOperationException("no loot in the level");

        // The player's grab beam takes hold of the nearest loot or cart within reach.
        private static void Carry(PlayerAvatar player)
        {
            Vector3 at = player.transform.position;
            // Only loot and carts count, and only within 4 m of the player's position; the nearest
            // wins, and none in range throws.
            PhysGrabObject thing = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
                .Where(o => (o.GetComponent<ValuableObject>() || o.GetComponent<PhysGrabCart>()) && Vector3.Distance(o.transform.position, at) <= 4f)
                .OrderBy(o => Vector3.Distance(o.transform.position, at)).FirstOrDefault();
            player.physGrabber.Grab(thing ? thing : throw new InvalidOperationException("no loot or cart within 4 m"));
        }
    }
}
