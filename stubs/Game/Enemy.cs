// Stand-in for the game's enemy parts (global namespace): Enemy (the controller that ties them
// together), EnemyParent (spawning and despawning the "Enable" child, in every game of a room),
// EnemyHealth (Hurt, hurt flash,
// death), the spawn/despawn/stunned states, EnemyNavMeshAgent (the controller's navigation), and the
// Hunter's own brain and animation parts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { Light, Medium, Heavy }

public partial class Enemy : MonoBehaviour
{
    public EnemyType Type = EnemyType.Medium;
    public bool SightingStinger = true, EnemyNearMusic = true;
    public Transform KillLookAtTransform, CenterTransform;
    // Read by name: the parts of this enemy.
    internal EnemyParent EnemyParent;
    internal EnemyRigidbody Rigidbody;
    internal EnemyNavMeshAgent NavMeshAgent;
    private EnemyStateStunned stunned;

    private void Awake()
    {
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>(true);
        if (!Rigidbody) Rigidbody = (EnemyParent ? EnemyParent.transform : transform).GetComponentInChildren<EnemyRigidbody>(true);
        if (!NavMeshAgent) NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        stunned = GetComponent<EnemyStateStunned>();
        if (!CenterTransform && Rigidbody) CenterTransform = Rigidbody.transform.Find("Center") ?? Rigidbody.transform;
    }

    public bool IsStunned() => stunned && stunned.stunned;

    // Puts the controller on the navmesh at the point and the body with it.
    public void EnemyTeleported(Vector3 position)
    {
        if (NavMeshAgent) NavMeshAgent.Warp(position);
        else transform.position = position;
        if (Rigidbody) Rigidbody.Teleport();
    }
}

public partial class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName = "Enemy";
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 120f, SpawnedTimeMax = 240f, DespawnedTimeMin = 60f, DespawnedTimeMax = 120f;
    // The part that exists only while spawned.
    public GameObject EnableObject;
    // Read by name.
    internal bool Spawned;
    internal Enemy Enemy;
    // Its spawned time is over: it should walk off, and despawns 20 s later.
    internal bool forceLeave;
    private float spawnedTimer, despawnedTimer;

    private void Awake()
    {
        if (!EnableObject) EnableObject = transform.Find("Enable")?.gameObject;
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
    }

    // Activates the enemy and runs its spawn state (in each game of the room).
    internal void Spawn() => GetComponent<PhotonView>().RPC(nameof(SpawnRPC), RpcTarget.All);

    [PunRPC]
    private void SpawnRPC()
    {
        Spawned = true;
        forceLeave = false;
        spawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (EnableObject) EnableObject.SetActive(true);
        EnemyStateSpawn state = Enemy ? Enemy.GetComponent<EnemyStateSpawn>() : null;
        if (state) state.OnSpawn.Invoke();
    }

    // Runs its despawn state and deactivates it; it comes back after its despawned time.
    public void Despawn()
    {
        if (Spawned) GetComponent<PhotonView>().RPC(nameof(DespawnRPC), RpcTarget.All);
    }

    [PunRPC]
    private void DespawnRPC()
    {
        Spawned = false;
        forceLeave = false;
        despawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        EnemyStateDespawn state = Enemy ? Enemy.GetComponent<EnemyStateDespawn>() : null;
        if (state) state.OnDespawn.Invoke();
        if (EnableObject) EnableObject.SetActive(false);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            spawnedTimer -= Time.deltaTime;
            forceLeave = spawnedTimer <= 0f;
            if (spawnedTimer <= -20f) Despawn();
        }
        else if (despawnedTimer > 0f)
        {
            despawnedTimer -= Time.deltaTime;
            if (despawnedTimer <= 0f && SemiFunc.RunIsLevel()) Spawn();
        }
    }
}

public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    // Read by name.
    internal int healthCurrent;
    internal Color hurtColor = Color.red;
    // Materials that flash with hurtColor ("_ColorOverlayAmount") when hurt.
    internal List<Material> instancedMaterials = new List<Material>();
    public UnityEvent onHurt = new UnityEvent(), onDeathStart = new UnityEvent(), onDeath = new UnityEvent(),
        onObjectHurt = new UnityEvent();
    internal bool dead;
    private float flash;

    // Full health each time it spawns (its object is activated).
    private void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        flash = 1f;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeathStart.Invoke();
        onDeath.Invoke();
    }

    private void Update()
    {
        if (flash <= 0f) return;
        flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
        foreach (Material material in instancedMaterials)
            if (material) material.SetFloat("_ColorOverlayAmount", flash);
    }
}

public partial class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public partial class EnemyStateDespawn : MonoBehaviour
{
    public UnityEvent OnDespawn = new UnityEvent();
}

public partial class EnemyStateStunned : MonoBehaviour
{
    public UnityEvent onStunnedStart = new UnityEvent(), onStunnedEnd = new UnityEvent();
    internal bool stunned;
    private float stunTimer;

    // Stunned for at least this long from now.
    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        if (stunned) return;
        stunned = true;
        onStunnedStart.Invoke();
    }

    private void Update()
    {
        if (!stunned) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f) return;
        stunned = false;
        stunTimer = 0f;
        onStunnedEnd.Invoke();
    }

    private void OnDisable()
    {
        stunned = false;
        stunTimer = 0f;
    }
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    // Read by name.
    internal NavMeshAgent Agent;
    private Enemy enemy;
    private float defaultSpeed, defaultAcceleration, overrideUntil = -1f;

    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        enemy = GetComponent<Enemy>();
        defaultSpeed = Agent.speed;
        defaultAcceleration = Agent.acceleration;
    }

    private void Update()
    {
        if (overrideUntil >= 0f && Time.time >= overrideUntil)
        {
            Agent.speed = defaultSpeed;
            Agent.acceleration = defaultAcceleration;
            overrideUntil = -1f;
        }
        // A stunned enemy does not walk.
        Agent.isStopped = enemy && enemy.IsStunned();
    }

    // Speed and acceleration for the next `time` seconds, then back to its own.
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        Agent.speed = speed;
        Agent.acceleration = acceleration;
        overrideUntil = Time.time + time;
    }

    public void SetDestination(Vector3 destination) => Agent.SetDestination(destination);
    public Vector3 GetDestination() => Agent.destination;
    public void ResetPath() => Agent.ResetPath();
    public bool IsStopped() => Agent.isStopped;
    public void Warp(Vector3 position) => Agent.Warp(position);

    // The navmesh reaches to within `range` of the target (the level's walkable floor is one piece).
    public bool CanReach(Vector3 target, float range) =>
        Agent.isOnNavMesh && NavMesh.SamplePosition(target, out NavMeshHit _, range, Agent.areaMask);
}

// The Hunter's brain: it goes to its spawn point when it spawns and walks to the noises it hears.
public partial class EnemyHunter : MonoBehaviour
{
    private Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
        if (spawn) spawn.OnSpawn.AddListener(() => SemiFunc.EnemySpawn(enemy));
    }

    internal void Investigate(Vector3 position)
    {
        if (enemy && enemy.NavMeshAgent && !enemy.IsStunned()) enemy.NavMeshAgent.SetDestination(position);
    }
}

// The Hunter's animation driver (nothing is drawn here).
public partial class EnemyHunterAnim : MonoBehaviour { }
