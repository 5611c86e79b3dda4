// Stand-in for the game's PlayerHealth (health that hurting lowers, death at 0 through
// PlayerAvatar.PlayerDeathRPC, the health bar material on the body) and PlayerTumble (the player
// falling over as a loose physics body that forces push and that gets up when its time is over).
using System;
using Photon.Pun;
using UnityEngine;

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal int health = 100;
    // The body's health bar: its material, the shader property of the bar's amount, its colours.
    internal Material healthMaterial;
    internal int healthMaterialAmount;
    public Gradient healthMaterialColor;

    private void Awake() => healthMaterialAmount = Shader.PropertyToID("_HealthAmount");

    // Hurt by something other than the player's own doing (an enemy with that index, or -1).
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool ignoreInvulnerable)
    {
        if (damage <= 0 || health <= 0 || (playerAvatar && playerAvatar.isDisabled)) return;
        int left = health - damage;
        // Saving grace: a blow that would kill someone above 10 health leaves them at 1.
        if (savingGrace && left <= 0 && health > 10) left = 1;
        health = Mathf.Max(0, left);
        Console.WriteLine($"[Health] {(playerAvatar ? playerAvatar.playerName : name)} -{damage} -> {health}");
        if (health > 0 || !playerAvatar) return;
        if (playerAvatar.photonView) playerAvatar.photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
        else playerAvatar.PlayerDeathRPC(enemyIndex);
    }
}

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    private bool tumbling, held;
    private float endAt;

    // Falls over (or asks to get up). A request from the player's own input lasts until they ask
    // to get up; otherwise the fall lasts at least a second, or its override time.
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (!_isTumbling) { held = false; if (Time.time >= endAt) SetTumbling(false); return; }
        if (playerAvatar && playerAvatar.isDisabled) return;
        held = _playerInput;
        endAt = Mathf.Max(endAt, Time.time + 1f);
        SetTumbling(true);
    }

    // Keeps the fall going for at least this long from now.
    public void TumbleOverrideTime(float _time) => endAt = Mathf.Max(endAt, Time.time + _time);

    public void TumbleForce(Vector3 _force) { if (tumbling && rb) rb.AddForce(_force, ForceMode.Impulse); }
    public void TumbleTorque(Vector3 _torque) { if (tumbling && rb) rb.AddTorque(_torque, ForceMode.Impulse); }

    private void SetTumbling(bool on)
    {
        if (tumbling == on) return;
        tumbling = on;
        if (playerAvatar)
        {
            playerAvatar.isTumbling = on;
            (on ? playerAvatar.tumbleStartSound : playerAvatar.tumbleStopSound)?.Play(transform.position, 1f, 1f, 1f, 1f);
        }
        if (!rb) return;
        rb.isKinematic = !on;
        if (on) { rb.WakeUp(); return; }
        // Back on its feet: upright, facing where it faced.
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        Vector3 ahead = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up);
        rb.transform.rotation = ahead.sqrMagnitude > 0.001f ? Quaternion.LookRotation(ahead) : Quaternion.identity;
    }

    private void Update()
    {
        if (tumbling && !held && Time.time >= endAt) SetTumbling(false);
    }
}
