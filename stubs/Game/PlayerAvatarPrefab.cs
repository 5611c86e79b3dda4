// Stand-in for the game's player avatar prefab (served as the asset "PlayerAvatar"): the body
// rig with its skinned mesh and health-bar material, eyes, eyelids and expressions, arms, talking
// jaw, flashlight, map tool, voice with its TTS prefab, grab beam, physics body (grabbable while
// it tumbles) and the local camera; and, hidden until death, the head a dead player leaves
// (PlayerAvatar.deathHead), so that it comes with the avatar's network views.
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerAvatar
{
    private static GameObject prefab;

    internal static GameObject BuildPrefab()
    {
        if (prefab) return prefab;
        GameObject root = GameObject.Asset("PlayerAvatar");
        root.layer = LayerMask.NameToLayer("Player");
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.photonView = root.AddComponent<PhotonView>();
        var rb = root.AddComponent<Rigidbody>();
        rb.mass = 3f;
        rb.isKinematic = true;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up * 0.9f;
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        root.AddComponent<PhysGrabObject>();
        avatar.tumble = root.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        avatar.tumble.rb = rb;

        var bodyMat = new Material(Shader.Create("Player Avatar", "_AlbedoColor", "_EmissionColor", "_ColorOverlay", "_ColorOverlayAmount")) { name = "Player Body" };
        bodyMat.SetColor("_AlbedoColor", new Color(0.8f, 0.3f, 0.2f));
        var healthMat = new Material(Shader.Create("Player Health", "_AlbedoColor", "_EmissionColor", "_HealthAmount")) { name = "Player Health" };
        healthMat.SetColor("_AlbedoColor", Color.green);
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerHealth.healthMaterial = healthMat;
        avatar.playerHealth.healthMaterialColor = new Gradient();
        avatar.playerHealth.healthMaterialColor.SetKeys(
            new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.yellow, 0.5f), new GradientColorKey(Color.green, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });

        // The rig: hips, lean, tilt, torso, head, eyes, jaw and arms under the animated root.
        Transform visuals = Node("Visuals", root.transform, Vector3.zero);
        var vis = visuals.gameObject.AddComponent<PlayerAvatarVisuals>();
        vis.playerAvatar = avatar;
        avatar.playerAvatarVisuals = vis;
        Transform bot = vis.animBotRoot = Node("ANIM BOT", visuals, Vector3.zero);
        var animator = bot.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "Player Animator" };
        animator.avatar = new Avatar { name = "Player Rig" };
        Transform hips = Node("Hips", bot, Vector3.up * 0.9f);
        vis.legTwistTransform = Node("Leg Twist", hips, Vector3.zero);
        Transform lean = vis.leanTransform = Node("Lean", hips, Vector3.zero);
        Transform tilt = vis.tiltTransform = Node("Tilt", lean, Vector3.zero);
        Transform top = vis.bodyTopSideTransform = Node("Body Top Side", tilt, Vector3.up * 0.3f);
        Transform headUp = vis.headUpTransform = Node("Head Up", top, Vector3.up * 0.2f);
        Transform head = vis.headSideTransform = Node("Head Side", headUp, Vector3.up * 0.2f);
        Shape(PrimitiveType.Sphere, "Head Mesh", head, Vector3.zero, Vector3.one * 0.45f, bodyMat);

        var expression = avatar.playerExpression = visuals.gameObject.AddComponent<PlayerExpression>();
        Transform eyesNode = Node("Eyes", head, new Vector3(0f, 0.05f, 0.2f));
        var eyes = vis.playerEyes = eyesNode.gameObject.AddComponent<PlayerEyes>();
        var black = new Material(Shader.Find("Standard")) { name = "Pupil", color = Color.black };
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? " L" : " R";
            Transform eye = Node("Eye" + s, eyesNode, new Vector3(side == 0 ? -0.09f : 0.09f, 0f, 0f));
            Transform pupil = Node("Pupil" + s, eye, Vector3.zero);
            Shape(PrimitiveType.Sphere, "Pupil Mesh" + s, pupil, Vector3.forward * 0.04f, Vector3.one * 0.05f, black);
            Transform lids = Node("Eyelids" + s, eye, Vector3.zero);
            Transform scale = Node("Eyelid Scale" + s, lids, Vector3.zero);
            Transform upperX = Node("Upper Lid X" + s, scale, Vector3.zero), upperZ = Node("Upper Lid Z" + s, upperX, Vector3.zero);
            Transform lowerX = Node("Lower Lid X" + s, scale, Vector3.zero), lowerZ = Node("Lower Lid Z" + s, lowerX, Vector3.zero);
            if (side == 0)
            {
                eyes.eyeLeft = eye; expression.pupilLeftRotationOffset = pupil;
                expression.eyelidLeft = lids.gameObject; expression.eyelidLeftScale = scale;
                expression.leftUpperEyelidRotationX = upperX; expression.leftUpperEyeLidRotationZ = upperZ;
                expression.leftLowerEyelidRotationX = lowerX; expression.leftLowerEyelidRotationZ = lowerZ;
            }
            else
            {
                eyes.eyeRight = eye; expression.pupilRightRotationOffset = pupil;
                expression.eyelidRight = lids.gameObject; expression.eyelidRightScale = scale;
                expression.rightUpperEyelidRotationX = upperX; expression.rightUpperEyelidRotationZ = upperZ;
                expression.rightLowerEyelidRotationX = lowerX; expression.rightLowerEyelidRotationZ = lowerZ;
            }
        }
        expression.expressions.Add(Expression("Angry", 30f, 0f, -20f, 0f, 0f, 0f, 0f));
        expression.expressions.Add(Expression("Sad", 40f, 0f, 15f, 0f, 10f, 0f, 10f));
        expression.expressions.Add(Expression("Happy", 0f, 40f, 0f, 10f, 0f, 0f, -5f));
        expression.expressions.Add(Expression("Surprised", -10f, -10f, 0f, 0f, 0f, 0f, 0f));
        expression.expressions.Add(Expression("Suspicious", 45f, 30f, 5f, 0f, 0f, 15f, 6f));

        Transform jaw = Node("Jaw", head, new Vector3(0f, -0.1f, 0.1f));
        var talk = visuals.gameObject.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = jaw.gameObject;
        talk.rotationMaxAngle = 25f;

        var leftArm = visuals.gameObject.AddComponent<PlayerAvatarLeftArm>();
        Transform armL = leftArm.leftArmTransform = Node("Arm L", Node("Arm L Parent", top, new Vector3(-0.3f, 0.1f, 0f)), Vector3.zero);
        leftArm.basePose = new Vector3(0f, 0f, -10f);
        leftArm.flashlightPose = new Vector3(-70f, 0f, 0f);
        Transform torchAt = Node("Flashlight Follow", Node("Hand L", armL, Vector3.down * 0.5f), Vector3.forward * 0.1f);
        var rightArm = visuals.gameObject.AddComponent<PlayerAvatarRightArm>();
        Transform armRParent = rightArm.rightArmParentTransform = Node("Arm R Parent", top, new Vector3(0.3f, 0.1f, 0f));
        Transform armR = rightArm.rightArmTransform = Node("Arm R", armRParent, Vector3.zero);
        rightArm.basePose = new Vector3(0f, 0f, 10f);
        rightArm.mapPose = new Vector3(-60f, -20f, 0f);
        rightArm.grabberPose = new Vector3(-85f, 0f, 0f);
        Transform mapAt = Node("Map Follow", Node("Hand R", armR, Vector3.down * 0.5f), Vector3.forward * 0.1f);

        // The skinned body, bound to the rig, wearing the body and health-bar materials.
        Transform meshParent = vis.meshParent = Node("Mesh", visuals, Vector3.zero);
        Transform bodyNode = Node("Body", meshParent, Vector3.up * 0.65f);
        bodyNode.localScale = new Vector3(0.6f, 0.65f, 0.5f);
        var skin = bodyNode.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Mesh.Primitive(PrimitiveType.Capsule);
        skin.bones = new[] { hips, lean, tilt, top, headUp, head, armL, armR };
        skin.rootBone = hips;
        skin.sharedMaterials = new[] { bodyMat, healthMat };

        // Flashlight and map tool, held in the hands.
        var flashlight = avatar.flashlightController = Node("Flashlight", root.transform, new Vector3(-0.3f, 1f, 0.3f)).gameObject.AddComponent<FlashlightController>();
        flashlight.FollowTransformClient = torchAt;
        flashlight.mesh = Shape(PrimitiveType.Cylinder, "Flashlight Mesh", flashlight.transform, Vector3.zero, new Vector3(0.05f, 0.1f, 0.05f), bodyMat);
        flashlight.spotlight = Node("Spot Light", flashlight.transform, Vector3.forward * 0.1f).gameObject.AddComponent<Light>();
        flashlight.spotlight.type = LightType.Spot;
        flashlight.spotlight.range = 15f;
        flashlight.spotlight.spotAngle = 60f;
        flashlight.spotlight.intensity = 2f;
        flashlight.lightOnAudio = Tone("Flashlight On", 1800f, 0.05f);
        flashlight.lightOffAudio = Tone("Flashlight Off", 1400f, 0.05f);

        var map = avatar.mapToolController = Node("Map Tool", root.transform, new Vector3(0.3f, 1f, 0.3f)).gameObject.AddComponent<MapToolController>();
        map.FollowTransformClient = mapAt;
        map.VisualTransform = Node("Visual", map.transform, Vector3.zero);
        var casing = new Material(Shader.Find("Standard")) { name = "Map Tool", color = new Color(0.15f, 0.15f, 0.17f) };
        map.DisplayMaterialClient = new Material(Shader.Find("Standard")) { name = "Map Display", color = new Color(0.1f, 0.8f, 0.35f) };
        map.MainUnitMesh = Shape(PrimitiveType.Cube, "Main Unit", map.VisualTransform, Vector3.zero, new Vector3(0.34f, 0.035f, 0.25f), casing);
        map.DisplayMesh = Shape(PrimitiveType.Cube, "Display", map.VisualTransform, new Vector3(0f, 0.02f, 0.005f), new Vector3(0.28f, 0.01f, 0.19f), casing);
        map.LocalShadowsParent = Node("Local Shadows", map.VisualTransform, Vector3.zero);
        Shape(PrimitiveType.Cube, "Shadow", map.LocalShadowsParent, Vector3.zero, new Vector3(0.34f, 0.01f, 0.25f), casing);
        map.VisualTransform.gameObject.SetActive(false);
        map.SoundStart = Tone("Map Start", 700f, 0.2f);
        map.SoundStop = Tone("Map Stop", 500f, 0.2f);

        // Voice: the microphone source and the TTS voice made from its prefab.
        var voice = avatar.voiceChat = Node("Voice", root.transform, Vector3.zero).gameObject.AddComponent<PlayerVoiceChat>();
        avatar.photonView.ObservedComponents.Add(voice);
        voice.playerAvatar = avatar;
        voice.mixerMicrophoneSound = new AudioMixerGroup("Microphone Sound");
        voice.mixerMicrophoneSpectate = new AudioMixerGroup("Microphone Spectate");
        voice.mixerTTSSound = new AudioMixerGroup("TTS Sound");
        voice.mixerTTSSpectate = new AudioMixerGroup("TTS Spectate");
        voice.audioSource = Source(voice.gameObject, voice.mixerMicrophoneSound);
        GameObject tts = GameObject.Asset("TTS Voice");
        Source(tts, voice.mixerTTSSound);
        var ttsVoice = tts.AddComponent<TTSVoice>();
        ttsVoice.voices = new Speech[2];
        for (int i = 0; i < 2; i++) ttsVoice.voices[i] = Node("Speech " + i, tts.transform, Vector3.zero).gameObject.AddComponent<Speech>();
        voice.TTSprefab = tts;

        // The grab beam, aimed from the camera.
        Transform eyeNode = Node("Camera", root.transform, Vector3.up * 1.5f);
        eyeNode.gameObject.tag = "MainCamera";
        avatar.localCamera = eyeNode.gameObject.AddComponent<Camera>();
        eyeNode.gameObject.AddComponent<AudioListenerFollow>();
        eyeNode.gameObject.SetActive(false);
        var grabber = avatar.physGrabber = Node("Grabber", root.transform, new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        grabber.playerCamera = avatar.localCamera;
        grabber.physGrabBeamComponent = Node("Beam", grabber.transform, Vector3.zero).gameObject.AddComponent<PhysGrabBeam>();
        var line = grabber.physGrabBeamComponent.lineRenderer = grabber.physGrabBeamComponent.gameObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.widthMultiplier = 0.05f;
        line.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Grab Beam", color = new Color(0.3f, 0.7f, 1f) };
        line.enabled = false;
        grabber.startSound = Tone("Grab Start", 900f, 0.15f);
        grabber.stopSound = Tone("Grab Stop", 600f, 0.15f);
        grabber.loopSound = Tone("Grab Loop", 220f, 1f);
        grabber.loopSound.Source = Source(grabber.gameObject, null);
        grabber.loopSound.Source.loop = true;

        avatar.standToCrouchSound = Tone("Stand To Crouch", 300f, 0.2f);
        avatar.crouchToStandSound = Tone("Crouch To Stand", 350f, 0.2f);
        avatar.crouchToCrawlSound = Tone("Crouch To Crawl", 250f, 0.2f);
        avatar.crawlToCrouchSound = Tone("Crawl To Crouch", 280f, 0.2f);
        avatar.tumbleStartSound = Tone("Tumble Start", 200f, 0.3f);
        avatar.tumbleStopSound = Tone("Tumble Stop", 240f, 0.3f);
        avatar.jumpSound = Tone("Jump", 400f, 0.15f);
        avatar.landSound = Tone("Land", 120f, 0.15f);
        avatar.deathSound = Tone("Death", 90f, 1f);
        avatar.footstepSound = Tone("Footstep", 80f, 0.08f);

        avatar.deathHead = BuildDeathHead(root.transform, bodyMat);
        return prefab = root;
    }

    private static PlayerDeathHead BuildDeathHead(Transform avatar, Material material)
    {
        GameObject head = Node("Death Head", avatar, Vector3.up * 0.4f).gameObject;
        head.SetActive(false);
        head.layer = LayerMask.NameToLayer("PhysGrabObject");
        head.AddComponent<Rigidbody>().mass = 1f;
        head.AddComponent<SphereCollider>().radius = 0.22f;
        head.AddComponent<PhotonView>();
        head.AddComponent<PhysGrabObject>();
        Shape(PrimitiveType.Sphere, "Head Mesh", head.transform, Vector3.zero, Vector3.one * 0.45f, material);
        return head.AddComponent<PlayerDeathHead>();
    }

    private static Transform Node(string name, Transform parent, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    private static MeshRenderer Shape(PrimitiveType type, string name, Transform parent, Vector3 at, Vector3 size, Material material)
    {
        Transform t = Node(name, parent, at);
        t.localScale = size;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        var r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        return r;
    }

    private static ExpressionSettings Expression(string name, float upperClosed, float lowerClosed, float upperAngle,
        float lowerAngle, float pupilX, float pupilY, float tilt)
    {
        EyeSettings Eye(float sign) => new EyeSettings
        {
            upperLidClosedPercent = upperClosed, lowerLidClosedPercent = lowerClosed,
            upperLidAngle = upperAngle * sign, lowerLidAngle = lowerAngle * sign,
            pupilOffsetRotationX = pupilX, pupilOffsetRotationY = pupilY
        };
        return new ExpressionSettings { expressionName = name, leftEye = Eye(1f), rightEye = Eye(-1f), headTiltAmount = tilt };
    }

    private static AudioSource Source(GameObject on, AudioMixerGroup mixer)
    {
        var source = on.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 25f;
        source.outputAudioMixerGroup = mixer;
        return source;
    }

    // A short tone that fades out, as a one-clip Sound.
    private static Sound Tone(string name, float hz, float seconds)
    {
        const int rate = 16000;
        var samples = new float[(int)(rate * seconds)];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = 0.4f * Mathf.Sin(2f * Mathf.PI * hz * i / rate) * (1f - i / (float)samples.Length);
        var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return new Sound { Sounds = new[] { clip } };
    }
}
