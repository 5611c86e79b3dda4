// Stand-in for the game's player parts: the visuals rig (PlayerAvatarVisuals, arms, talk
// animation, eyes, expressions with their eye settings), the flashlight and map tool, and the
// head a dead player leaves behind (PlayerDeathHead). They hold what the plug-in copies; the
// prefab (PlayerAvatarPrefab.cs) fills them in.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform animBotRoot, meshParent;
    public Transform headSideTransform, headUpTransform, leanTransform, tiltTransform, legTwistTransform, bodyTopSideTransform;
    public PlayerEyes playerEyes;
}

public partial class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
    public float rotationMaxAngle = 30f;
}

public partial class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose, flashlightPose;
}

public partial class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform, rightArmParentTransform;
    public Vector3 basePose, mapPose, grabberPose;
}

public partial class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft, eyeRight;
}

[Serializable]
public partial class EyeSettings
{
    public float upperLidClosedPercent, lowerLidClosedPercent, upperLidAngle, lowerLidAngle;
    public float pupilOffsetRotationX, pupilOffsetRotationY;
}

[Serializable]
public partial class ExpressionSettings
{
    public string expressionName;
    public EyeSettings leftEye, rightEye;
    public float headTiltAmount;
}

public partial class PlayerExpression : MonoBehaviour
{
    public List<ExpressionSettings> expressions = new List<ExpressionSettings>();
    public GameObject eyelidLeft, eyelidRight;
    public Transform eyelidLeftScale, eyelidRightScale;
    public Transform leftUpperEyelidRotationX, leftUpperEyeLidRotationZ, leftLowerEyelidRotationX, leftLowerEyelidRotationZ;
    public Transform rightUpperEyelidRotationX, rightUpperEyelidRotationZ, rightLowerEyelidRotationX, rightLowerEyelidRotationZ;
    public Transform pupilLeftRotationOffset, pupilRightRotationOffset;
}

public partial class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public Light spotlight;
    public Sound lightOnAudio, lightOffAudio;
}

public partial class MapToolController : MonoBehaviour
{
    // Host API: whether the player holds the map up.
    public bool Active;
    public Transform FollowTransformClient, VisualTransform, LocalShadowsParent;
    public MeshRenderer DisplayMesh, MainUnitMesh;
    public Material DisplayMaterialClient;
    public Sound SoundStart, SoundStop;

    // The tablet shows while Active, with its sound on each change.
    private void Update()
    {
        if (!VisualTransform || VisualTransform.gameObject.activeSelf == Active) return;
        VisualTransform.gameObject.SetActive(Active);
        (Active ? SoundStart : SoundStop)?.Play(transform.position, 1f, 1f, 1f, 1f);
    }
}

// A dead player's head: a physics object others can carry (to the extraction point or the truck).
public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    // Read by name: whether it lies within an extraction point's radius, or within 3 m of the truck.
    internal bool inExtractionPoint, inTruck;

    private void Update()
    {
        LevelPoint truck = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathTruck : null;
        inTruck = truck && Vector3.Distance(transform.position, truck.transform.position) < 3f;
        inExtractionPoint = false;
        foreach (ExtractionPoint point in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            inExtractionPoint |= Vector3.Distance(transform.position, point.transform.position) <= point.radius;
    }
}
