// Stand-in for the game's loadable assets (what Resources.Load finds): the Hunter enemy prefab,
// built once as an asset outside the scene, and the player avatar prefab (PlayerAvatar.BuildPrefab).
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

internal static class GameAssets
{
    private static GameObject hunter;

    internal static Object Load(string path)
    {
        // Only these two paths resolve in this stub, and any other path gives null. Unity's
        // Resources.Load returns whatever asset sits at that path under a Resources folder.
        switch (path)
        {
            case "Enemies/Enemy - Hunter": return hunter ? hunter : hunter = BuildHunter();
            case "PlayerAvatar": return PlayerAvatar.BuildPrefab();
            default: return null;
        }
    }

    // A child of the asset; its components are added once it is in the asset, so none of them wakes.
    private static GameObject Child(Transform parent, string name, Vector3 localPosition, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.layer = parent.gameObject.layer;
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    // A 2 m tall Hunter: its parent with the Enable part (off until it spawns) and the Always Active part.
    private static GameObject BuildHunter()
    {
        GameObject root = GameObject.Asset("Enemy - Hunter");
        EnemyParent parent = root.AddComponent<EnemyParent>();
        root.AddComponent<PhotonView>();
        parent.enemyName = "Hunter";
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;

        GameObject enable = Child(root.transform, "Enable", Vector3.zero);
        enable.SetActive(false);
        parent.EnableObject = enable;

        GameObject controller = Child(enable.transform, "Controller", Vector3.zero, typeof(Enemy), typeof(EnemyHealth),
            typeof(EnemyStateSpawn), typeof(EnemyStateDespawn), typeof(EnemyStateStunned), typeof(NavMeshAgent),
            typeof(EnemyNavMeshAgent), typeof(PhotonView), typeof(EnemyHunter));
        controller.GetComponent<EnemyHealth>().health = 250;
        NavMeshAgent agent = controller.GetComponent<NavMeshAgent>();
        agent.speed = 3f;
        agent.radius = 0.5f;
        agent.height = 2f;
        Transform follow = Child(controller.transform, "Follow", Vector3.up).transform;

        GameObject body = Child(enable.transform, "Rigidbody", Vector3.up, typeof(Rigidbody), typeof(PhysGrabObject),
            typeof(PhotonView), typeof(EnemyRigidbody));
        body.layer = LayerMask.NameToLayer("PhysGrabObject");
        body.GetComponent<Rigidbody>().mass = 5f;
        EnemyRigidbody enemyBody = body.GetComponent<EnemyRigidbody>();
        enemyBody.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        enemyBody.grabForceNeeded.name = "Grab Force Hunter";
        enemyBody.grabForceNeeded.amount = 3f;
        enemyBody.followTarget = follow;
        var capsule = Child(body.transform, "Capsule Collider", Vector3.zero, typeof(CapsuleCollider)).GetComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 2f;
        Child(body.transform, "Player Collision", Vector3.down * 0.7f);
        Child(body.transform, "Visuals Follow", Vector3.down);
        Child(body.transform, "Center", Vector3.up * 0.2f);
        Child(body.transform, "Audio Source Humming", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>().loop = true;

        GameObject visuals = Child(enable.transform, "[VISUALS]", Vector3.zero, typeof(EnemyHunterAnim), typeof(Animator));
        GameObject mesh = Child(visuals.transform, "Mesh", Vector3.up, typeof(MeshFilter), typeof(MeshRenderer));
        mesh.transform.localScale = new Vector3(0.8f, 1f, 0.8f);
        mesh.GetComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Capsule);
        mesh.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Hunter" };
        enemyBody.visuals = visuals.transform;
        enemyBody.visualsFollow = body.transform.Find("Visuals Follow");

        Child(enable.transform, "Hurt Collider", Vector3.up + Vector3.forward, typeof(BoxCollider)).GetComponent<BoxCollider>().isTrigger = true;
        Child(enable.transform, "Shoot Line", Vector3.up * 1.5f, typeof(LineRenderer));

        GameObject always = Child(root.transform, "Always Active", Vector3.zero);
        Child(Child(always.transform, "Death Effect", Vector3.up).transform, "Particles", Vector3.zero, typeof(ParticleSystem));
        return root;
    }
}
