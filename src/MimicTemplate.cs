using System;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace LivingDouble;

// Builds the Living Double's enemy template from the game's Hunter enemy. The Hunter's
// own behaviour, animation, visuals and attack parts are removed, and a Mimic controller
// and AvatarShell visuals are added. The template sits under an inactive, persistent
// parent so it is never initialised as a live enemy.
internal static class MimicTemplate
{
    internal static GameObject Build(ManualLogSource log)
    {
        GameObject source = Resources.Load<GameObject>("Enemies/Enemy - Hunter");
        // Without the Hunter prefab the caller gets null and no template exists.
        if (!source)
        {
            log.LogError("Hunter prefab not found; Living Double disabled.");
            return null;
        }

        GameObject parking = new GameObject("Living Double templates");
        UnityEngine.Object.DontDestroyOnLoad(parking);
        // Deactivate the parent before instantiating so the clone starts inactive and none of its
        // Awake or OnEnable code runs on the template.
        parking.SetActive(false);
        GameObject root = UnityEngine.Object.Instantiate(source, parking.transform);
        root.name = "Enemy - Living Double";
        Transform rootTransform = root.transform;
        EnemyParent parent = root.GetComponent<EnemyParent>();
        parent.enemyName = Plugin.EnemyName;
        parent.enemyNameLocalized = null;
        // Difficulty tier from the config; long spawned times, shorter despawned times.
        parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.Tier.Value - 1, 0, 2);
        parent.SpawnedTimeMin = 360f;
        parent.SpawnedTimeMax = 600f;
        parent.DespawnedTimeMin = 90f;
        parent.DespawnedTimeMax = 180f;

        Transform always = rootTransform.Find("Always Active");
        if (always)
        {
            Transform deathEffect = always.Find("Death Effect");
            if (deathEffect)
            {
                // Move the death effect out first, since destroying "Always Active" would take its
                // children with it.
                deathEffect.SetParent(rootTransform, true);
                deathEffect.name = "Mimic Death Effect";
            }
            UnityEngine.Object.DestroyImmediate(always.gameObject);
        }

        Transform enable = rootTransform.Find("Enable");
        // "Enable" and its Controller, Rigidbody and [VISUALS] children are used unguarded and
        // must exist.
        Transform controller = enable.Find("Controller");
        Transform body = enable.Find("Rigidbody");
        Transform visuals = enable.Find("[VISUALS]");

        // Remove the Hunter's Hurt Collider and Shoot Line.
        KillChild(enable, "Hurt Collider");
        KillChild(enable, "Shoot Line");

        Kill<EnemyHunter>(controller);
        Kill<EnemyHunterAnim>(visuals);
        Kill<Animator>(visuals);
        // Walk backwards because DestroyImmediate removes each child at once and shifts the later
        // indices.
        for (int i = visuals.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(visuals.GetChild(i).gameObject);
        }
        // Hunter humming loop removed.
        KillChild(body, "Audio Source Humming");

        // Player-sized body geometry, with the controller's follow point raised to match.
        body.localPosition = new Vector3(0f, 0.75f, 0f);
        Transform follow = controller.Find("Follow");
        if (follow) follow.localPosition = new Vector3(0f, 0.75f, 0f);
        Transform capsule = body.Find("Capsule Collider");
        if (capsule)
        {
            capsule.localPosition = Vector3.zero;
            CapsuleCollider cc = capsule.GetComponent<CapsuleCollider>();
            cc.radius = 0.33f;
            cc.height = 1.5f;
            cc.center = Vector3.zero;
        }
        Transform collision = body.Find("Player Collision");
        if (collision) collision.localPosition = new Vector3(0f, -0.5f, 0f);
        Transform followVis = body.Find("Visuals Follow");
        if (followVis) followVis.localPosition = new Vector3(0f, -0.75f, 0f);
        Transform center = body.Find("Center");
        if (center) center.localPosition = new Vector3(0f, 0.1f, 0f);
        // A chest-height look-at point for the enemy's kill look-at.
        Transform aim = new GameObject("Kill Look At").transform;
        aim.SetParent(body, false);
        aim.localPosition = new Vector3(0f, 0.55f, 0.1f);

        // Grab force scales with the configured number of players needed to hold it.
        EnemyRigidbody rb = body.GetComponent<EnemyRigidbody>();
        if (rb.grabForceNeeded)
        {
            // Work on a copy so the Hunter's own GrabForce asset keeps its amount.
            GrabForce grab = UnityEngine.Object.Instantiate(rb.grabForceNeeded);
            // Three players keeps the Hunter's amount; one gives a third and four gives four
            // thirds.
            grab.amount = rb.grabForceNeeded.amount * Mathf.Clamp(Plugin.GrabPlayers.Value, 1, 4) / 3;
            rb.grabForceNeeded = grab;
        }
        // Fresh events drop listeners still pointing at the removed Hunter parts.
        rb.onGrabbed = new UnityEvent();
        rb.stunFromFall = false;

        Enemy enemy = controller.GetComponent<Enemy>();
        enemy.Type = EnemyType.Medium;
        enemy.SightingStinger = false;
        enemy.EnemyNearMusic = false;
        enemy.KillLookAtTransform = aim;

        EnemyHealth health = controller.GetComponent<EnemyHealth>();
        // Configured health is held between 1 and 5000.
        health.health = Mathf.Clamp(Plugin.Health.Value, 1, 5000);
        health.onHurt = new UnityEvent();
        health.onDeath = new UnityEvent();
        health.onDeathStart = new UnityEvent();
        health.onObjectHurt = new UnityEvent();

        // Clear the state events inherited from the Hunter.
        EnemyStateSpawn spawn = controller.GetComponent<EnemyStateSpawn>();
        spawn.OnSpawn = new UnityEvent();
        EnemyStateDespawn despawn = controller.GetComponent<EnemyStateDespawn>();
        if (despawn) despawn.OnDespawn = new UnityEvent();
        EnemyStateStunned stunned = controller.GetComponent<EnemyStateStunned>();
        if (stunned)
        {
            stunned.onStunnedStart = new UnityEvent();
            stunned.onStunnedEnd = new UnityEvent();
        }

        // Size the agent to the player-sized body; the agent does not rotate the enemy.
        NavMeshAgent agent = controller.GetComponent<NavMeshAgent>();
        if (agent)
        {
            agent.radius = 0.35f;
            agent.height = 1.5f;
            agent.baseOffset = 0f;
            agent.updateRotation = false;
        }

        visuals.gameObject.AddComponent<AvatarShell>();
        controller.gameObject.AddComponent<MimicEnemy>();

        // Drop missing observed components left over from the Hunter prefab.
        foreach (PhotonView pv in root.GetComponentsInChildren<PhotonView>(true))
        {
            if (pv.ObservedComponents != null)
            {
                // Components destroyed above leave entries that compare equal to null, and these
                // are removed here.
                pv.ObservedComponents.RemoveAll(c => c == null);
            }
        }

        log.LogInfo("Living Double enemy template built from the Hunter body");
        return root;
    }

    /// <summary>
    /// Does nothing when the transform or the component is absent.
    /// </summary>
    private static void Kill<T>(Transform on) where T : Component
    {
        T c = on ? on.GetComponent<T>() : null;
        if (c) UnityEngine.Object.DestroyImmediate(c);
    }

    /// <summary>
    /// Does nothing when the parent or the named child is absent.
    /// </summary>
    private static void KillChild(Transform parent, string name)
    {
        Transform t = parent ? parent.Find(name) : null;
        if (t) UnityEngine.Object.DestroyImmediate(t.gameObject);
    }
}
