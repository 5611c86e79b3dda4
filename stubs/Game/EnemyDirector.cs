// Stand-in for the game's EnemySetup (an enemy's spawn objects) and EnemyDirector (the level's
// enemies: it spawns them at level start from its setups and the ones REPOLib registered, or one at a
// point, and SetInvestigate sends the enemies within a noise's radius to look).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    // The game's own enemies for this level (the host adds them, e.g. the Hunter's setup).
    public List<EnemySetup> enemySetups = new List<EnemySetup>();

    private void Awake() => instance = this;

    // A noise at the position: enemies within the radius go to look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (EnemyParent parent in enemiesSpawned.ToArray())
        {
            if (!parent || !parent.Spawned || !parent.Enemy) continue;
            EnemyHunter hunter = parent.Enemy.GetComponent<EnemyHunter>();
            if (hunter && Vector3.Distance(parent.Enemy.transform.position, position) <= radius) hunter.Investigate(position);
        }
    }

    // Host API: one more enemy from its prefab (the game's Resources path), spawned at the point (after
    // its spawn state placed it).
    public EnemyParent SpawnEnemy(string prefab, Vector3 position)
    {
        EnemyParent parent = PhotonNetwork.InstantiateRoomObject(prefab, position, Quaternion.identity).GetComponent<EnemyParent>();
        enemiesSpawned.Add(parent);
        parent.Spawn();
        if (parent.Enemy) parent.Enemy.EnemyTeleported(position);
        System.Console.WriteLine($"[Enemies] {parent.enemyName} spawned at {position.ToString("F1")}");
        return parent;
    }

    // Host API, at level start: `count` setups drawn at random from its own and the registered
    // ones, each spawned at a level point with no player within 15 m.
    public List<EnemyParent> SpawnLevelEnemies(int count)
    {
        var spawned = new List<EnemyParent>();
        var pool = new List<EnemySetup>(enemySetups);
        pool.AddRange(RegisteredSetups);
        pool.RemoveAll(s => !s || s.spawnObjects == null || s.spawnObjects.Count == 0);
        List<LevelPoint> points = SemiFunc.LevelPoints();
        for (int i = 0; i < count && pool.Count > 0 && points.Count > 0; i++)
        {
            EnemySetup setup = pool[Random.Range(0, pool.Count)];
            LevelPoint point = SemiFunc.LevelPointAwayFromPlayers(points[Random.Range(0, points.Count)].transform.position, 15f);
            if (!point) break;
            foreach (PrefabRef prefab in setup.spawnObjects)
            {
                if (prefab == null || !prefab.Prefab) continue;
                GameObject obj = PhotonNetwork.InstantiateRoomObject(prefab.PrefabName, point.transform.position, Quaternion.identity);
                EnemyParent parent = obj.GetComponent<EnemyParent>();
                if (!parent) continue;
                enemiesSpawned.Add(parent);
                parent.Spawn();
                spawned.Add(parent);
                System.Console.WriteLine($"[Enemies] {parent.enemyName} spawned at {point.name}");
            }
        }
        return spawned;
    }
}
