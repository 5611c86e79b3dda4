// Stand-in for the game's PhysGrabber (a player's grab beam: grabbing a physics object, holding it
// in front of the player's camera (a cart on its wheels), letting go) and PhysGrabBeam (the beam's line).
using System;
using System.Linq;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal Camera playerCamera;
    internal PhysGrabObject grabbedPhysGrabObject;
    public bool grabbed;
    public Transform grabbedObjectTransform;
    public PhysGrabBeam physGrabBeamComponent;
    public Sound startSound, stopSound, loopSound;
    private const float HoldDistance = 1.5f;

    // Host API: grab this object (the local player is shown its prompt).
    public void Grab(PhysGrabObject target)
    {
        if (!target || (playerAvatar && playerAvatar.isDisabled)) return;
        if (target.GrabDisabled && !target.playerGrabbing.Contains(this))
        {
            Console.WriteLine($"[Grab] {(playerAvatar ? playerAvatar.playerName : name)} can't take hold of {target.name}");
            return;
        }
        Release();
        grabbed = true;
        grabbedPhysGrabObject = target;
        grabbedObjectTransform = target.transform;
        if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
        if (physGrabBeamComponent) physGrabBeamComponent.lineRenderer.enabled = true;
        startSound?.Play(transform.position, 1f, 1f, 1f, 1f);
        Console.WriteLine($"[Grab] {(playerAvatar ? playerAvatar.playerName : name)} grabs {target.name}");
    }

    private const float Reach = 4f;
    private PhysGrabObject aimedAt;

    // The local player is shown the grab prompt of what they aim at within reach; an enemy's
    // prompt carries its name and the enemy flag.
    private void Update()
    {
        if (!playerAvatar || !playerAvatar.isLocal || !ItemInfoUI.instance) return;
        Transform eye = playerCamera ? playerCamera.transform : transform;
        PhysGrabObject target = null;
        foreach (RaycastHit hit in Physics.RaycastAll(eye.position, eye.forward, Reach, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            PhysGrabObject found = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (found && !hit.collider.transform.IsChildOf(playerAvatar.transform)) { target = found; break; }
        }
        if (target == aimedAt) return;
        aimedAt = target;
        if (!target || grabbed) return;
        var enemy = target.GetComponentInParent<EnemyParent>();
        ItemInfoUI.instance.ItemInfoText(enemy ? enemy.enemyName : target.name, (bool)enemy);
    }

    // Host API: let go (also when the object is gone or no longer lists this grabber).
    public void Release()
    {
        if (!grabbed) return;
        PhysGrabObject held = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
        if (held) held.playerGrabbing.Remove(this);
        if (physGrabBeamComponent) physGrabBeamComponent.lineRenderer.enabled = false;
        stopSound?.Play(transform.position, 1f, 1f, 1f, 1f);
        Console.WriteLine($"[Grab] {(playerAvatar ? playerAvatar.playerName : name)} lets go" + (held ? " of " + held.name : ""));
    }

    // The held object is pulled toward a point in front of the camera.
    private void FixedUpdate()
    {
        if (!grabbed) return;
        if (!grabbedPhysGrabObject || !grabbedPhysGrabObject.playerGrabbing.Contains(this)) { Release(); return; }
        Transform eye = playerCamera ? playerCamera.transform : transform;
        Vector3 hold = eye.position + eye.forward * HoldDistance;
        Rigidbody rb = grabbedPhysGrabObject.rb;
        if (rb && grabbedPhysGrabObject.GetComponent<PhysGrabCart>()) hold.y = rb.worldCenterOfMass.y;
        if (rb && !rb.isKinematic) rb.linearVelocity = Vector3.ClampMagnitude((hold - rb.worldCenterOfMass) * 8f, 6f);
        LineRenderer line = physGrabBeamComponent ? physGrabBeamComponent.lineRenderer : null;
        if (line && line.positionCount >= 2)
        {
            line.SetPosition(0, transform.position);
            line.SetPosition(line.positionCount - 1, grabbedObjectTransform.position);
        }
    }
}

public partial class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
}
