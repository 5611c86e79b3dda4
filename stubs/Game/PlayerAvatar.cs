// Stand-in for the game's PlayerAvatar: a player in the level with its parts (visuals, health,
// voice, grabber, tumble, tools), its name and posture, chat spoken through its TTS voice and death
// by PlayerDeathRPC; in a room, the other games hear the chat through ChatMessageRPC. The host
// spawns players from the prefab (PlayerAvatarPrefab.cs) with Spawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    internal string playerName = "Player";
    internal bool isDisabled;
    public bool isLocal;
    // Posture, read by name; the host sets them (SetPosture), tumbling sets isTumbling.
    public bool isCrouching, isCrawling, isSprinting, isTumbling, isGrounded = true;
    // The expressions the player holds now (index into PlayerExpression.expressions -> weight).
    public Dictionary<int, float> playerExpressions = new Dictionary<int, float>();

    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerExpression playerExpression;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    internal PlayerTumble tumble;
    internal PlayerVoiceChat voiceChat;
    public MapToolController mapToolController;
    public FlashlightController flashlightController;
    public Camera localCamera;
    public PlayerDeathHead deathHead;

    public Sound standToCrouchSound, crouchToStandSound, crouchToCrawlSound, crawlToCrouchSound;
    public Sound tumbleStartSound, tumbleStopSound, jumpSound, landSound, deathSound, footstepSound;

    // Host API: a player from the prefab at a point; the local one gets the camera and listener.
    public static PlayerAvatar Spawn(string name, Vector3 position, bool local)
    {
        var avatar = Instantiate(BuildPrefab(), position, Quaternion.identity).GetComponent<PlayerAvatar>();
        avatar.name = "Player " + name;
        avatar.playerName = name;
        if (local) avatar.SetLocal();
        return avatar;
    }

    // Host API: this is the player at this computer.
    public void SetLocal()
    {
        if (instance && instance != this)
        {
            instance.isLocal = false;
            if (instance.localCamera) instance.localCamera.gameObject.SetActive(false);
        }
        instance = this;
        isLocal = true;
        PlayerVoiceChat.instance = voiceChat;
        if (localCamera) localCamera.gameObject.SetActive(true);
    }

    // Host API: standing (all false), crouching, crawling or sprinting.
    public void SetPosture(bool crouching, bool crawling, bool sprinting)
    {
        isCrouching = crouching || crawling;
        isCrawling = crawling;
        isSprinting = sprinting && !isCrouching;
    }

    private void Awake() => Join();
    private void OnEnable() => Join();

    private void Join()
    {
        var list = GameDirector.instance ? GameDirector.instance.PlayerList : null;
        if (list != null && !list.Contains(this)) list.Add(this);
    }

    private void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    // A chat line, spoken aloud by the player's TTS voice.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSpeak(string _message, string _localeCode)
    {
        if (voiceChat && voiceChat.ttsVoice) voiceChat.ttsVoice.TTSSpeakNow(_message, isCrouching, _localeCode);
    }

    // A chat line the player typed, spoken in every game of the room.
    [PunRPC]
    public void ChatMessageRPC(string _message, string _localeCode) => ChatMessageSpeak(_message, _localeCode);

    // Death on every client: the body goes, its head is let go where it fell, given to the room's
    // master (whose enemies carry it) by the game that owns it.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        if (isDisabled) return;
        isDisabled = true;
        Console.WriteLine($"[Player] {playerName} died" + (enemyIndex >= 0 ? $" (enemy {enemyIndex})" : ""));
        deathSound?.Play(transform.position, 1f, 1f, 1f, 1f);
        if (tumble) tumble.TumbleRequest(false, false);
        if (voiceChat) { voiceChat.isTalking = false; if (voiceChat.ttsVoice) voiceChat.ttsVoice.StopAndClearVoice(); }
        if (physGrabber) physGrabber.Release();
        foreach (Collider c in GetComponents<Collider>()) c.enabled = false;
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(false);
        var head = deathHead;
        head.transform.SetParent(null, true);
        head.transform.SetPositionAndRotation(transform.position + Vector3.up * 0.4f, transform.rotation);
        head.name = playerName + " Death Head";
        head.playerAvatar = this;
        head.gameObject.SetActive(true);
        var headView = head.GetComponent<PhotonView>();
        if (headView.IsMine) headView.TransferOwnership(PhotonNetwork.MasterClient);
    }

    public void Footstep(Materials.SoundType soundType, Vector3 position)
    {
        footstepSound?.Play(position, soundType == Materials.SoundType.Heavy ? 1.5f : 1f, 1f, 1f, 1f);
    }
}
