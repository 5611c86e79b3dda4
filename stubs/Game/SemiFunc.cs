// Stand-in for the game's SemiFunc: questions about the run, the level, the players and the enemies,
// answered from the managers' state (RunManager, LevelGenerator, GameDirector, EnemyDirector,
// RoundDirector) and Photon; level points picked by distance; held input keys.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static partial class SemiFunc
{
    private static readonly HashSet<InputKey> held = new HashSet<InputKey>();

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsMainMenu() => RunManager.instance && RunManager.instance.stage == RunManager.Stage.MainMenu;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.stage == RunManager.Stage.Level;
    public static bool LevelGenDone() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    // Host API: a key held down (true) or let go (false).
    public static void InputSet(InputKey key, bool down)
    {
        if (down) held.Add(key);
        else held.Remove(key);
    }
    public static bool InputHold(InputKey key) => held.Contains(key);

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Wall", "PhysGrabObject");

    // The level's points that still exist.
    internal static List<LevelPoint> LevelPoints()
    {
        var points = new List<LevelPoint>();
        if (LevelGenerator.Instance)
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints) if (point) points.Add(point);
        return points;
    }

    // Distance from the position to the nearest living player (infinite without one).
    private static float PlayerDistance(Vector3 position)
    {
        float best = float.PositiveInfinity;
        foreach (PlayerAvatar player in PlayerGetList())
            if (player && !player.isDisabled) best = Mathf.Min(best, Vector3.Distance(player.transform.position, position));
        return best;
    }

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance) =>
        LevelPoints().FindAll(point =>
        {
            float d = Vector3.Distance(point.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        });

    // A random level point between the distances from the position.
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        List<LevelPoint> points = LevelPointGetWithinDistance(position, minDistance, maxDistance);
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }

    // Of the level points whose nearest living player is between the distances, the one nearest the
    // position.
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        LevelPoint best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (LevelPoint point in LevelPoints())
        {
            if (startRoomOnly && !point.inStartRoom) continue;
            float players = PlayerDistance(point.transform.position);
            float d = Vector3.Distance(point.transform.position, position);
            if (players < minDistance || players > maxDistance || d >= bestDistance) continue;
            best = point;
            bestDistance = d;
        }
        return best;
    }

    // The level point nearest the position with no living player within minDistance.
    internal static LevelPoint LevelPointAwayFromPlayers(Vector3 position, float minDistance) =>
        LevelPointGetPlayerDistance(position, minDistance, float.PositiveInfinity, false);

    // Puts a spawning enemy at the level point nearest it with no living player within 15 m.
    public static bool EnemySpawn(Enemy enemy)
    {
        LevelPoint point = enemy ? LevelPointAwayFromPlayers(enemy.transform.position, 15f) : null;
        if (!point) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    // Its place among the director's spawned enemies, or -1.
    public static int EnemyGetIndex(Enemy enemy) =>
        EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    // Where to walk off to: of the level points over 15 m from the enemy, the one farthest from the
    // living players.
    public static bool EnemyLeavePoint(Enemy enemy, ref Vector3 position)
    {
        LevelPoint best = null;
        float bestScore = -1f;
        foreach (LevelPoint point in LevelPoints())
        {
            if (!enemy || Vector3.Distance(point.transform.position, enemy.transform.position) < 15f) continue;
            float score = PlayerDistance(point.transform.position);
            if (score > bestScore) { best = point; bestScore = score; }
        }
        if (!best) return false;
        position = best.transform.position;
        return true;
    }

    public static bool EnemyForceLeave(Enemy enemy) => enemy && enemy.EnemyParent && enemy.EnemyParent.forceLeave;

    // Every extraction is done and the round heads for the truck.
    public static bool EnemyDirectorEndingHeadToTruck() =>
        RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted;
}
