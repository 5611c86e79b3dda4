// Stand-in for REPOLib: NetworkPrefabs keeps network prefabs under their ids, Enemies registers an
// enemy with the game's enemy director and spawns one at a point, EnemyContent (REPOLib.Objects.Sdk)
// carries an enemy's setup and spawn objects. Also the small part of the game's PrefabRef and
// EnemyDirector that these need.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

// Game class (global namespace): a reference to a registered network prefab.
public partial class PrefabRef
{
    public string PrefabName { get; internal set; }
    public GameObject Prefab { get; internal set; }
}

// Game class: the setups REPOLib handed to the enemy director, which picks from them at level start.
public partial class EnemyDirector
{
    internal static readonly List<EnemySetup> RegisteredSetups = new List<EnemySetup>();
}

namespace REPOLib.Objects.Sdk
{
    public partial class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static partial class NetworkPrefabs
    {
        internal static readonly Dictionary<string, PrefabRef> Registered = new Dictionary<string, PrefabRef>();

        // A later prefab under the same id replaces the earlier one.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || !prefab) return null;
            return Registered[prefabId] = new PrefabRef { PrefabName = prefabId, Prefab = prefab };
        }
    }

    public static partial class Enemies
    {
        public static void RegisterEnemy(EnemyContent content)
        {
            EnemySetup setup = content.Setup;
            setup.spawnObjects ??= new List<PrefabRef>();
            foreach (GameObject obj in content.SpawnObjects)
            {
                PrefabRef prefab = NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + obj.name, obj);
                if (prefab != null) setup.spawnObjects.Add(prefab);
            }
            if (!EnemyDirector.RegisteredSetups.Contains(setup)) EnemyDirector.RegisteredSetups.Add(setup);
        }

        // Instantiates each spawn object of the setup at the point; unless spawnDespawned, each
        // EnemyParent spawns at once. The director counts them among its spawned enemies.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var parents = new List<EnemyParent>();
            foreach (PrefabRef prefab in enemySetup.spawnObjects)
            {
                if (prefab == null || !prefab.Prefab) continue;
                GameObject obj = Photon.Pun.PhotonNetwork.InstantiateRoomObject(prefab.PrefabName, position, rotation);
                EnemyParent parent = obj.GetComponent<EnemyParent>() ?? obj.GetComponentInChildren<EnemyParent>(true);
                if (!parent) continue;
                EnemyDirector director = EnemyDirector.instance;
                if (director && !director.enemiesSpawned.Contains(parent)) director.enemiesSpawned.Add(parent);
                if (!spawnDespawned) parent.Spawn();
                parents.Add(parent);
            }
            return parents;
        }
    }
}
