/*
 * Builds and drives a visual double of a player's avatar under this component's object. Build
 * copies the player's transform hierarchy and body renderers, taking them from a pose snapshot
 * recorded while the player lived if the player is now dead. It adds an Animator running the
 * player's controller, plus face, eye, arm, jaw, flashlight, map-tablet, health-bar and eye-glow
 * pieces. Each LateUpdate eases the drawn feet and heading behind the object's real movement,
 * turns that motion into animator parameters, footsteps and movement sounds, and overrides joints
 * for expressions, glances, arm poses and the tablet. Other code steers it by writing the internal
 * fields and calling SetAction, whose Reveal and Hunt states ramp a monster pose with red eye
 * lights, flicker and reveal and hit sounds. SnapshotLiving must run periodically for dead players
 * to be rebuilt as they looked alive, and Clear tears the body down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace LivingDouble
{
    /// <summary>
    /// Nothing is drawn until Build succeeds, because LateUpdate returns at once while shell is
    /// null. State shared across instances is limited to the static snapshot tables and the
    /// usePoses/useRenderers pair used during one Build.
    /// </summary>
    public sealed class AvatarShell : MonoBehaviour
    {
        /// <summary>
        /// Root of the copied body tree under this transform. It is set last in Build, so a build
        /// that finds no visible renderer leaves it null and HasModel false.
        /// </summary>
        Transform shell;
        Transform head;
        Eye left;
        Eye right;
        /// <summary>
        /// The player's own expression list, assigned by reference rather than copied. LateUpdate
        /// indexes it with wrap-around.
        /// </summary>
        List<ExpressionSettings> expressions;
        Animator animator;
        /// <summary>
        /// The player's Animator. Build reads its avatar and controller, and uses its GameObject to
        /// find where in the copy the new Animator goes.
        /// </summary>
        Animator original;
        /// <summary>
        /// Eased feet position of the previous frame. Its difference to visualFeet gives the
        /// per-frame movement that speed and climb are smoothed from.
        /// </summary>
        Vector3 lastFeet;
        /// <summary>
        /// Local position of the copied root after Build has lifted it onto the ground. The stun
        /// lift adds to this value each frame rather than to the current position.
        /// </summary>
        Vector3 restPosition;
        PlayerAvatar model;
        /// <summary>
        /// Horizontal distance walked since the last footstep; a step sounds once it passes 0.9 m.
        /// </summary>
        float stepDistance;
        float climb;
        /// <summary>
        /// Time until which Ready stays true without a body. Build sets it one second ahead before
        /// any early return, so a failed build still counts as ready for that second.
        /// </summary>
        float retry;
        float speed;
        /// <summary>
        /// Packed expression value from SetAction, clamped to 0..26383 and unpacked into two
        /// expression indices in LateUpdate.
        /// </summary>
        int expression;
        Activity state;
        bool sprinting;
        bool wasAirborne;
        bool wasTumbling;
        /// <summary>
        /// Stun lift from 0 to 1, moved at 4 per second, so the 0.35 m lift takes a quarter second
        /// to rise or fall.
        /// </summary>
        float curl;
        /// <summary>
        /// Written from outside. A stun snaps the eased feet and starts the tumble animations and
        /// sounds.
        /// </summary>
        internal bool Stunned;
        internal bool Carrying;
        internal bool Bobbing;
        internal UnityEngine.Audio.AudioMixerGroup Mixer;
        /// <summary>
        /// Body posture, read by the animator flags, sounds, flashlight and animation speed: 0
        /// standing, 1 crouching, 2 crawling.
        /// </summary>
        internal int Posture;
        /// <summary>
        /// Enemy health whose instanced-material list receives the copy's overlay materials. It
        /// must be set before Build for the hurt flash to be hooked.
        /// </summary>
        internal EnemyHealth Health;
        /// <summary>
        /// Snapshot chosen by Build for the player being copied, or null. It is static because the
        /// static CopyTree and the renderer loop read it during that one Build, which resets both
        /// at its start.
        /// </summary>
        static Dictionary<Transform, Pose> usePoses;
        static Dictionary<Renderer, Surface> useRenderers;
        /// <summary>
        /// Earliest time for the next SnapshotLiving pass.
        /// </summary>
        static float nextSnapshot;
        /// <summary>
        /// Last living pose of each player's visual transforms, keyed by player. Entries are
        /// overwritten by each snapshot and dropped only by the wholesale clear in SnapshotLiving.
        /// </summary>
        static readonly Dictionary<PlayerAvatar, Dictionary<Transform, Pose>> alivePoses
            = new Dictionary<PlayerAvatar, Dictionary<Transform, Pose>>();
        static readonly Dictionary<PlayerAvatar, Dictionary<Renderer, Surface>> aliveRenderers
            = new Dictionary<PlayerAvatar, Dictionary<Renderer, Surface>>();
        /// <summary>
        /// Feet position the body is drawn at, eased toward this transform's position.
        /// </summary>
        Vector3 visualFeet;
        Quaternion visualHeading;
        /// <summary>
        /// Animator Moving flag with hysteresis; stillSince is the last time the body counted as
        /// moving.
        /// </summary>
        bool walking;
        float stillSince;

        /// <summary>
        /// Copied eyelid and pupil joints of one eye. Any of them may be null when the player's rig
        /// lacks that joint or it has no copy.
        /// </summary>
        sealed class Eye
        {
            internal Transform upperX, upperZ;
            internal Transform lowerX, lowerZ;
            internal Transform pupil;

            /// <summary>
            /// Blends two eye settings by blend and eases each joint toward the result at rate 8
            /// per second. This is frame-rate independent: at 60 fps each frame covers 1 -
            /// e^(-8/60), about 12.5% of the remaining turn.
            /// </summary>
            internal void Apply(EyeSettings a, EyeSettings b, float blend)
            {
                // If either side is missing, all joints stay where they are.
                if (a == null || b == null) return;
                Rotate(upperX, Vector3.right, Mathf.Lerp(a.upperLidClosedPercent, b.upperLidClosedPercent, blend));
                Rotate(lowerX, Vector3.right, Mathf.Lerp(a.lowerLidClosedPercent, b.lowerLidClosedPercent, blend));
                Rotate(upperZ, Vector3.forward, Mathf.Lerp(a.upperLidAngle, b.upperLidAngle, blend));
                Rotate(lowerZ, Vector3.forward, Mathf.Lerp(a.lowerLidAngle, b.lowerLidAngle, blend));
                if (pupil)
                    pupil.localRotation = Quaternion.Slerp(pupil.localRotation,
                        Quaternion.Euler(Mathf.Lerp(a.pupilOffsetRotationX, b.pupilOffsetRotationX, blend),
                                         Mathf.Lerp(a.pupilOffsetRotationY, b.pupilOffsetRotationY, blend), 0f),
                        1f - Mathf.Exp(-8f * Time.deltaTime));
            }
        }

        /// <summary>
        /// One renderer's state in a living snapshot: whether it was on, its mesh and materials,
        /// and for skinned meshes the live bone array and root bone. CopyRenderer remaps these to
        /// the copy.
        /// </summary>
        sealed class Surface
        {
            internal bool Enabled;
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Transform[] Bones;
            internal Transform Root;
        }

        /// <summary>
        /// Local transform values and activeSelf of one visual transform at snapshot time.
        /// </summary>
        struct Pose
        {
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
            public bool Active;
        }

        /// <summary>
        /// Eases a joint toward an absolute angle about one local axis measured from identity, not
        /// toward an offset from its current rotation. Null joints are skipped.
        /// </summary>
        static void Rotate(Transform joint, Vector3 axis, float degrees)
        {
            if (joint) joint.localRotation = Quaternion.Slerp(joint.localRotation,
                Quaternion.AngleAxis(degrees, axis), 1f - Mathf.Exp(-8f * Time.deltaTime));
        }

        /// <summary>
        /// Entering Reveal from another state stamps revealStart, which times the growth in
        /// Monster, and plays the reveal sound; setting Reveal again while in it does neither. The
        /// seed is clamped, so -5 becomes 0 and 30000 becomes 26383.
        /// </summary>
        internal void SetAction(Activity action, int seed)
        {
            if (state != Activity.Reveal && action == Activity.Reveal)
            {
                revealStart = Time.time;
                PlayReveal();
            }
            state = action;
            expression = Mathf.Clamp(seed, 0, 26383);
        }

        /// <summary>
        /// Created on the first PlayReveal or PlayHit and reused for every later sound of this
        /// component.
        /// </summary>
        AudioSource signal;

        /// <summary>
        /// On first use this sets up the 3D source (linear fade from 4 m to 32 m, no Doppler) and
        /// synthesizes both clips. Each play picks, in order, a custom clip named reveal, the
        /// game's reveal sound at its own volume, or the synthesized screech.
        /// </summary>
        void PlayReveal()
        {
            if (!signal)
            {
                signal = gameObject.AddComponent<AudioSource>();
                signal.spatialBlend = 1f;
                signal.minDistance = 4f;
                signal.maxDistance = 32f;
                signal.rolloffMode = AudioRolloffMode.Linear;
                signal.dopplerLevel = 0f;
                signal.playOnAwake = false;
                sting = BuildScream();
                hit = BuildHit();
            }
            // The mixer is reassigned on every play so a Mixer set after the source was created
            // still applies.
            if (Mixer) signal.outputAudioMixerGroup = Mixer;
            var game = GameSounds.Reveal;
            var custom = CustomSound.Load("reveal");
            if (custom) signal.PlayOneShot(custom, 0.55f);
            else if (game) signal.PlayOneShot(game, GameSounds.RevealVolume);
            else signal.PlayOneShot(sting, 0.55f);
        }

        /// <summary>
        /// Uses the same choice order as PlayReveal with the hit clips. Without a source it runs
        /// PlayReveal for the setup and then stops the source, cutting the reveal sound that setup
        /// just started.
        /// </summary>
        internal void PlayHit()
        {
            if (!signal) { PlayReveal(); signal.Stop(); }
            if (Mixer) signal.outputAudioMixerGroup = Mixer;
            var custom = CustomSound.Load("hit");
            var game = GameSounds.Hit;
            if (custom) signal.PlayOneShot(custom, 0.6f);
            else if (game) signal.PlayOneShot(game, GameSounds.HitVolume);
            else signal.PlayOneShot(hit, 0.6f);
        }

        // A falling screech with noise on top, fading out over 1.5 seconds.
        static AudioClip BuildScream()
        {
            // 33075 samples at 22050 Hz give 1.5 s. Pitch glides from 950 Hz to 170 Hz along t^0.7
            // with a ±6% vibrato at 9 Hz; at t = 0.75 s, 0.5^0.7 ≈ 0.616, so f ≈ 950 - 780·0.616 ≈
            // 470 Hz. The fixed seed makes every generated clip identical.
            const int rate = 22050;
            var samples = new float[33075];
            var noise = new System.Random(7);
            float phase = 0f, phase2 = 0f, phase3 = 0f, smoother = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                float f = Mathf.Lerp(950f, 170f, Mathf.Pow(t / 1.5f, 0.7f))
                    * (1f + 0.06f * Mathf.Sin(t * 2f * Mathf.PI * 9f));
                // Three phase accumulators run at the base pitch, 1.3% above it and near half of
                // it. phase % 1 turns each into a sawtooth from -1 to 1.
                phase += f / rate;
                phase2 += f * 1.013f / rate;
                phase3 += f * 0.497f / rate;
                float sawtooth = (phase % 1) * 2 - 1 + (phase2 % 1) * 2 - 1 + 0.6f * (phase3 % 1 * 2 - 1);
                // A one-pole low-pass on white noise keeps 60% of the last value. breath, which
                // decays as e^(-7t), makes the noise louder early.
                smoother = smoother * 0.6f + (float)(noise.NextDouble() * 2 - 1) * 0.4f;
                float breath = Mathf.Exp(-t * 7f);
                // The envelope has a 30 ms fade-in and a linear fade over the last 0.5 s; at t =
                // 1.25 s the second factor is 0.5, and at 1.5 s it is 0.
                float envelope = Mathf.Clamp01(t / 0.03f) * Mathf.Clamp01((1.5f - t) / 0.5f);
                float raw = (sawtooth * 0.45f + smoother * (0.5f + 1.2f * breath)) * envelope * 1.6f;
                // tanh softly limits peaks before scaling to 0.6, so no sample exceeds ±0.6.
                samples[i] = (float)Math.Tanh(raw) * 0.6f;
            }
            var clip = AudioClip.Create("Mimic shriek", samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static AudioClip BuildHit()
        {
            // 7717 samples at 22050 Hz last about 0.35 s. The clip is a sine sweeping from 120 Hz
            // toward 45 Hz under an e^(-14t) decay, plus a noise click that decays faster at
            // e^(-40t), limited by tanh to ±0.9.
            const int rate = 22050;
            var samples = new float[7717];
            var noise = new System.Random(3);
            float phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)rate;
                phase += Mathf.Lerp(120f, 45f, t / 0.35f) / rate;
                float envelope = Mathf.Exp(-t * 14f);
                float raw = (Mathf.Sin(phase * 2 * Mathf.PI) * 1.4f
                    + (float)(noise.NextDouble() * 2 - 1) * Mathf.Exp(-t * 40f)) * envelope * 1.5f;
                samples[i] = (float)Math.Tanh(raw) * 0.9f;
            }
            var clip = AudioClip.Create("Mimic hit", samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Clips made with AudioClip.Create are runtime assets, so they are destroyed here together
        /// with the component.
        /// </summary>
        void OnDestroy()
        {
            if (sting) Destroy(sting);
            if (hit) Destroy(hit);
        }

        public bool HasModel => shell != null;
        /// <summary>
        /// True with a body, or for one second after each Build call even if it made none.
        /// </summary>
        public bool Ready => shell || Time.time < retry;

        /// <summary>
        /// The tablet is parented to this transform, not to the shell, so it needs its own destroy.
        /// It is deactivated first because Destroy only takes effect at the end of the frame.
        /// Copied material instances are taken out of the enemy health's flash list before they are
        /// destroyed.
        /// </summary>
        public void Clear()
        {
            if (tablet)
            {
                tablet.gameObject.SetActive(false);
                Destroy(tablet.gameObject);
                tablet = null;
            }
            if (shell) Destroy(shell.gameObject);
            shell = null;
            healthMaterials.Clear();
            // Read through reflection; this is null when Health or the field is missing, and then
            // the materials are only destroyed.
            var flashing = Health && HurtMaterials != null ? HurtMaterials.GetValue(Health) as List<Material> : null;
            foreach (var material in instanced) { flashing?.Remove(material); Destroy(material); }
            instanced.Clear();
            original = animator = null;
            left = right = null;
            head = null;
            expressions = null;
            retry = speed = 0f;
            sprinting = false;
        }

        // The living snapshot: poses and renderers of every living player,
        // taken every few seconds, so a dead player's body can be rebuilt
        // the way it looked while alive.
        internal static void SnapshotLiving()
        {
            // Throttled to one pass every 3 s. Entries are otherwise only overwritten, so a table
            // of more than 12 players is emptied whole; that also drops the snapshots of players
            // who are dead at that moment.
            if (Time.time < nextSnapshot) return;
            nextSnapshot = Time.time + 3f;
            if (alivePoses.Count > 12)
            {
                alivePoses.Clear();
                aliveRenderers.Clear();
            }
            // Only living players are recorded, so a dead player keeps the last snapshot taken
            // while alive.
            foreach (var player in SemiFunc.PlayerGetList())
                if (MimicEnemy.Living(player)) Snapshot(player);
        }

        internal static void Snapshot(PlayerAvatar player)
        {
            // Records the local pose and activeSelf of every transform under the player's visuals,
            // inactive ones included, plus the state of each body renderer that has a mesh. Both
            // tables replace the player's previous entries.
            if (!player || !player.playerAvatarVisuals) return;
            var poses = new Dictionary<Transform, Pose>();
            foreach (var t in player.playerAvatarVisuals.GetComponentsInChildren<Transform>(true))
                poses[t] = new Pose { Position = t.localPosition, Rotation = t.localRotation,
                    Scale = t.localScale, Active = t.gameObject.activeSelf };
            var surfaces = new Dictionary<Renderer, Surface>();
            foreach (var r in player.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
            {
                if (!BodyRenderer(r, player.playerAvatarVisuals)) continue;
                var skinned = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                Mesh mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                // Renderers without a mesh are left out, so Build falls back to their live state.
                if (!mesh) continue;
                surfaces[r] = new Surface { Enabled = r.enabled, Mesh = mesh,
                    Materials = r.sharedMaterials,
                    Bones = skinned ? skinned.bones : null,
                    Root = skinned ? skinned.rootBone : null };
            }
            alivePoses[player] = poses;
            aliveRenderers[player] = surfaces;
        }

        static Transform CopyTree(Transform source, Transform parent,
            Dictionary<Transform, Transform> map)
        {
            // Copies one node as an empty GameObject with the same name and recurses through all
            // its children; no components are copied. Each source→copy pair goes into map, which
            // Build and the rig and face setup use to find copies. The root is recognised by map
            // holding one entry after the add, and keeps the zero local pose that SetParent(...,
            // false) gives it.
            var copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            map.Add(source, copy);
            // The root keeps the shell's own pose; its children take the
            // living snapshot's pose where there is one.
            if (map.Count > 1 && usePoses != null && usePoses.TryGetValue(source, out var pose))
            {
                copy.localPosition = pose.Position;
                copy.localRotation = pose.Rotation;
                copy.localScale = pose.Scale;
                copy.gameObject.SetActive(pose.Active);
            }
            else if (map.Count > 1)
            {
                copy.localPosition = source.localPosition;
                copy.localRotation = source.localRotation;
                copy.localScale = source.localScale;
                copy.gameObject.SetActive(source.gameObject.activeSelf);
            }
            // Recursion depth equals the depth of the visual hierarchy.
            for (int i = 0; i < source.childCount; i++)
                CopyTree(source.GetChild(i), copy, map);
            return copy;
        }

        // Only the body's renderers: those under the animated root or the
        // mesh parent, or skinned to bones of the animated root.
        static bool BodyRenderer(Renderer source, PlayerAvatarVisuals visual)
        {
            // Without animBotRoot every renderer counts as body.
            if (!visual.animBotRoot
                || source.transform.IsChildOf(visual.animBotRoot.transform)) return true;
            if (visual.meshParent && source.transform.IsChildOf(visual.meshParent.transform))
                return true;
            var skinned = source as SkinnedMeshRenderer;
            return skinned && skinned.rootBone && skinned.rootBone.IsChildOf(visual.animBotRoot.transform);
        }

        static Renderer CopyRenderer(Renderer source, Dictionary<Transform, Transform> map,
            Surface saved)
        {
            var copy = map[source.transform].gameObject;
            // The skinned path is taken when the snapshot's mesh, or else the live mesh, exists.
            // Each bone is mapped to its copy, and a missing bone or one outside the copied tree
            // becomes null. The snapshot's bone array is cloned first so remapping does not
            // overwrite the stored source bones.
            if (source is SkinnedMeshRenderer skinned && (saved != null ? saved.Mesh : skinned.sharedMesh))
            {
                var renderer = copy.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = saved != null ? saved.Mesh : skinned.sharedMesh;
                var bones = saved != null ? (Transform[])saved.Bones.Clone() : skinned.bones;
                for (int b = 0; b < bones.Length; b++)
                    bones[b] = bones[b] && map.TryGetValue(bones[b], out var joint) ? joint : null;
                renderer.bones = bones;
                var root = saved != null ? saved.Root : skinned.rootBone;
                if (root && map.TryGetValue(root, out var rootCopy)) renderer.rootBone = rootCopy;
                // Local bounds come from the live renderer, and updateWhenOffscreen keeps the skin
                // updated while off screen.
                renderer.localBounds = skinned.localBounds;
                renderer.updateWhenOffscreen = true;
                // Blend-shape weights are copied only when the copy uses the live mesh, since a
                // snapshot mesh may have a different set of shapes.
                if (skinned.sharedMesh == renderer.sharedMesh)
                    for (int w = 0; w < renderer.sharedMesh.blendShapeCount; w++)
                        renderer.SetBlendShapeWeight(w, skinned.GetBlendShapeWeight(w));
                return renderer;
            }
            // Mesh renderers get a MeshFilter with the snapshot or live mesh. Any other renderer
            // type, or one without a mesh, yields null, and Build skips it.
            var filter = source.GetComponent<MeshFilter>();
            var mesh = saved != null ? saved.Mesh : (filter ? filter.sharedMesh : null);
            if (source is MeshRenderer && mesh)
            {
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                return copy.AddComponent<MeshRenderer>();
            }
            return null;
        }

        static Transform Joint(Dictionary<Transform, Transform> map, Transform source)
        {
            // Returns the copy of source in map, or null when source is null or outside the copied
            // tree.
            return source && map.TryGetValue(source, out var joint) ? joint : null;
        }

        public void Build(PlayerAvatar player)
        {
            // Order matters here. retry is set first so every early return still counts, and the
            // Animator poses the copy before the bounds are measured. The lift comes before
            // restPosition is taken, head is found before BuildRig resets it, and shell is
            // assigned last so LateUpdate only runs on a finished body.
            retry = Time.time + 1f;
            model = player;
            var visual = player.playerAvatarVisuals;
            original = visual.GetComponentInChildren<Animator>(true);
            // A player without an Animator or controller gets no body.
            if (!original || !original.runtimeAnimatorController) return;
            var map = new Dictionary<Transform, Transform>();
            bool dead = !MimicEnemy.Living(player);
            // Reset on every build so one player's snapshot is never applied to another. A dead
            // player without a snapshot is copied from its current state.
            usePoses = null;
            useRenderers = null;
            if (dead && alivePoses.ContainsKey(player))
            {
                usePoses = alivePoses[player];
                useRenderers = aliveRenderers[player];
            }
            if (Plugin.Verbose.Value)
                Plugin.Log("Living Double builds the body of " + GameAccess.Name(player)
                    + (dead ? usePoses != null ? " (dead, from the living snapshot)"
                        : " (dead, NO snapshot)" : ""));
            // The copied root takes the visuals' world scale as its local scale, so under an
            // unscaled parent the copy matches the player's size.
            var root = CopyTree(visual.transform, transform, map);
            root.localScale = visual.transform.lossyScale;
            // The Animator sits on the copy of the original Animator's object, so the controller's
            // relative bone paths resolve in the copy. Rebind and Update(0) pose it at once,
            // before the bounds below are measured.
            animator = map[original.transform].gameObject.AddComponent<Animator>();
            animator.avatar = original.avatar;
            animator.runtimeAnimatorController = original.runtimeAnimatorController;
            animator.applyRootMotion = false;
            // The copy carries no scripts to receive animation events, so events are not fired.
            animator.fireEvents = false;
            // The copy always animates, also off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.Rebind();
            animator.Update(0f);
            var bounds = new Bounds();
            bool any = false;
            var block = new MaterialPropertyBlock();
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!BodyRenderer(renderer, visual)) continue;
                Surface saved = null;
                if (useRenderers != null) useRenderers.TryGetValue(renderer, out saved);
                var copy = CopyRenderer(renderer, map, saved);
                if (!copy) continue;
                // Enabled state and materials come from the snapshot when one exists for this
                // renderer, otherwise from the live renderer.
                copy.enabled = saved?.Enabled ?? renderer.enabled;
                copy.sharedMaterials = saved?.Materials ?? renderer.sharedMaterials;
                // Both hooks work on material instances of the copy. The health-bar hook picks its
                // slots by comparing shared materials to the player's health material.
                HookHealthBar(player, renderer, copy);
                RegisterHurtFlash(copy);
                // Property blocks are copied whole, then per material slot where the live renderer
                // has a non-empty one. GetPropertyBlock overwrites the block on each read, so one
                // block serves them all.
                renderer.GetPropertyBlock(block);
                copy.SetPropertyBlock(block);
                for (int slot = 0; slot < renderer.sharedMaterials.Length; slot++)
                {
                    renderer.GetPropertyBlock(block, slot);
                    if (!block.isEmpty) copy.SetPropertyBlock(block, slot);
                }
                // Only visible parts count toward the ground height.
                if (copy.enabled && copy.gameObject.activeInHierarchy)
                {
                    var cover = copy.bounds;
                    // Skinned meshes are measured by their baked vertices,
                    // the rest by their renderer bounds.
                    if (copy is SkinnedMeshRenderer skin)
                    {
                        var baked = new Mesh();
                        skin.BakeMesh(baked);
                        foreach (var vertex in baked.vertices)
                        {
                            var point = skin.transform.TransformPoint(vertex);
                            if (any) bounds.Encapsulate(point);
                            else { bounds = new Bounds(point, Vector3.zero); any = true; }
                        }
                        Destroy(baked);
                    }
                    else if (any) bounds.Encapsulate(cover);
                    else { bounds = cover; any = true; }
                }
            }
            if (!any)
            {
                Destroy(root.gameObject);
                return;
            }
            // Lifts the root so the lowest visible point sits at this transform's height. With
            // this object at y = 5 and the lowest vertex at 4.8, the root rises by 0.2 in local
            // units.
            root.localPosition = Vector3.up * (transform.position.y - bounds.min.y);
            var playerExpression = player.playerExpression;
            // The face rig is set up only when the player has at least one expression.
            // LateUpdate's expression blend likewise needs a non-empty list.
            if (playerExpression && playerExpression.expressions != null && playerExpression.expressions.Count > 0)
            {
                expressions = playerExpression.expressions;
                left = new Eye { upperX = Joint(map, playerExpression.leftUpperEyelidRotationX),
                    upperZ = Joint(map, playerExpression.leftUpperEyeLidRotationZ),
                    lowerX = Joint(map, playerExpression.leftLowerEyelidRotationX),
                    lowerZ = Joint(map, playerExpression.leftLowerEyelidRotationZ),
                    pupil = Joint(map, playerExpression.pupilLeftRotationOffset) };
                right = new Eye { upperX = Joint(map, playerExpression.rightUpperEyelidRotationX),
                    upperZ = Joint(map, playerExpression.rightUpperEyelidRotationZ),
                    lowerX = Joint(map, playerExpression.rightLowerEyelidRotationX),
                    lowerZ = Joint(map, playerExpression.rightLowerEyelidRotationZ),
                    pupil = Joint(map, playerExpression.pupilRightRotationOffset) };
                // Eyelid objects are switched on and their scale joints reset to one, so the lid
                // rotations from Eye.Apply show whatever state the snapshot held.
                foreach (var eyelid in new[] { playerExpression.eyelidLeft, playerExpression.eyelidRight })
                {
                    var joint = eyelid ? Joint(map, eyelid.transform) : null;
                    if (joint) joint.gameObject.SetActive(true);
                }
                foreach (var scale in new[] { playerExpression.eyelidLeftScale, playerExpression.eyelidRightScale })
                {
                    var joint = Joint(map, scale);
                    if (joint) joint.localScale = Vector3.one;
                }
                head = Joint(map, visual.headSideTransform);
            }
            // Each of these setup steps maps joints of the live player into the copy;
            // BuildFlashlight also needs root for its default anchor.
            BuildEyes(visual, map);
            BuildTalk(visual, map);
            BuildRig(visual, map);
            BuildFlashlight(player, map, root);
            BuildMapTool(player, map);
            // restPosition and restScale are taken after the lift; the stun lift and the monster pose both
            // work from them.
            restPosition = root.localPosition;
            restScale = root.localScale;
            lastFeet = transform.position;
            visualFeet = lastFeet;
            visualHeading = transform.rotation;
            shell = root;
            // One red point light is created per found pupil, off and at zero intensity. Monster
            // switches and drives them through eyeLights.
            var glows = new List<Light>();
            if (left != null && right != null)
                foreach (var joint in new[] { left.pupil, right.pupil })
                {
                    if (!joint) continue;
                    var glow = new GameObject("Mimic eye glow").AddComponent<Light>();
                    glow.transform.SetParent(joint, false);
                    glow.type = LightType.Point;
                    glow.color = new Color(1f, 0.08f, 0.04f);
                    glow.range = 1.4f;
                    glow.intensity = 0f;
                    glow.shadows = LightShadows.None;
                    glow.enabled = false;
                    glows.Add(glow);
                }
            eyeLights = glows.ToArray();
        }

        /// <summary>
        /// -1 marks that no posture has been heard yet, so the first frame plays no transition.
        /// </summary>
        int heardPosture = -1;
        bool heardStunned;
        bool heardMap;

        // The sounds the player's own movement makes (crouching, crawling,
        // tumbling, the map tool), played for the copy through the same
        // game sounds.
        void BodySounds()
        {
            // Plays a sound for each change since the last frame. A jump from 0 straight to 2
            // plays only stand-to-crouch, because crouch-to-crawl needs the previous posture to be
            // 1; likewise 2 to 0 plays only crouch-to-stand.
            if (!model) return;
            if (heardPosture >= 0 && Posture != heardPosture)
            {
                if (heardPosture == 0 && Posture >= 1) PlayerSound(model.standToCrouchSound);
                else if (heardPosture >= 1 && Posture == 0) PlayerSound(model.crouchToStandSound);
                if (heardPosture == 1 && Posture == 2) PlayerSound(model.crouchToCrawlSound);
                else if (heardPosture == 2 && Posture == 1) PlayerSound(model.crawlToCrouchSound);
            }
            heardPosture = Posture;
            if (Stunned != heardStunned)
                PlayerSound(Stunned ? model.tumbleStartSound : model.tumbleStopSound);
            heardStunned = Stunned;
            // The tablet counts as out once past half its show amount.
            bool map = tabletShow > 0.5f;
            if (map != heardMap && model.mapToolController)
                PlayerSound(map ? model.mapToolController.SoundStart : model.mapToolController.SoundStop);
            heardMap = map;
        }

        void PlayerSound(Sound sound)
        {
            // Muted once the monster pose is past halfway. Each sound plays 0.6 m above the feet,
            // and any exception from the game's sound call is swallowed.
            if (sound == null || monster > 0.5f) return;
            try { sound.Play(transform.position + Vector3.up * 0.6f, 1f, 1f, 1f, 1f); }
            catch { }
        }

        /// <summary>
        /// World position of the copied head joint, or null without a body or head.
        /// </summary>
        internal Vector3? HeadPosition => shell && head ? head.position : (Vector3?)null;

        // The health bar: the copy's instances of the game's health material
        // are collected when the body is built and driven from HealthRatio,
        // with the amount property and the gradient colour of PlayerHealth.
        static readonly FieldInfo HealthMaterialOf = AccessTools.Field(typeof(PlayerHealth), "healthMaterial");
        /// <summary>
        /// Private game fields are read by reflection. AccessTools.Field yields null when a field
        /// is not found, and every use checks for that.
        /// </summary>
        static readonly FieldInfo HealthAmountOf = AccessTools.Field(typeof(PlayerHealth), "healthMaterialAmount");
        static readonly FieldInfo VoiceChatOf = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        static readonly FieldInfo TalkingOf = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");
        static readonly FieldInfo MapActive = AccessTools.Field(typeof(MapToolController), "Active");
        /// <summary>
        /// Health fraction written from outside; it is clamped to 0..1 when shown.
        /// </summary>
        internal float HealthRatio = 1f;
        readonly List<Material> healthMaterials = new List<Material>();
        /// <summary>
        /// -1 lies outside 0..1, so the first ShowHealth after a hook always writes.
        /// </summary>
        float shownHealth = -1f;
        int healthAmountId;
        Gradient healthGradient;

        void HookHealthBar(PlayerAvatar player, Renderer source, Renderer copy)
        {
            // Each material slot of the copy holding the player's health material is replaced by
            // an instance, and that instance is kept for ShowHealth; copy.materials instances the
            // whole array once. The value read from the private amount field is used as the shader
            // property identifier, and the gradient comes from the player's health.
            var health = player ? player.playerHealth : null;
            if (!health || HealthMaterialOf == null || HealthAmountOf == null) return;
            var material = HealthMaterialOf.GetValue(health) as Material;
            if (!material) return;
            var materials = copy.sharedMaterials;
            Material[] instances = null;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != material) continue;
                instances = instances ?? copy.materials;
                healthMaterials.Add(instances[i]);
            }
            if (instances == null) return;
            healthAmountId = (int)HealthAmountOf.GetValue(health);
            healthGradient = health.healthMaterialColor;
            shownHealth = -1f;
        }

        void ShowHealth()
        {
            // Does nothing without health materials, or when the ratio moved less than 0.001 since
            // the last write. The amount runs from 0.98 at zero health to 0 at full, where it is
            // pushed to -0.5; half health gives 0.49. The gradient colour at the ratio goes to the
            // albedo and emission colours, keeping each one's alpha.
            if (healthMaterials.Count == 0) return;
            float ratio = Mathf.Clamp01(HealthRatio);
            if (Mathf.Abs(ratio - shownHealth) < 0.001f) return;
            shownHealth = ratio;
            float amount = Mathf.Lerp(0.98f, 0f, ratio);
            if (amount <= 0f) amount = -0.5f;
            Color colour = healthGradient != null ? healthGradient.Evaluate(ratio) : Color.green;
            foreach (var material in healthMaterials)
            {
                if (!material) continue;
                material.SetFloat(healthAmountId, amount);
                foreach (var property in new[] { "_AlbedoColor", "_EmissionColor" })
                    if (material.HasProperty(property))
                    {
                        var c = colour; c.a = material.GetColor(property).a;
                        material.SetColor(property, c);
                    }
            }
        }

        // Getting hit: the copy's overlay materials are added to the enemy
        // health's own list of instanced materials, so the game flashes them
        // together with the enemy.
        static readonly FieldInfo HurtMaterials = AccessTools.Field(typeof(EnemyHealth), "instancedMaterials");
        /// <summary>
        /// Reflection handle on the enemy health's private list of instanced materials.
        /// </summary>
        AudioClip sting;
        AudioClip hit;
        // The copies' material instances, destroyed with the body.
        readonly List<Material> instanced = new List<Material>();

        void RegisterHurtFlash(Renderer copy)
        {
            // Every material instance of the copy is kept in instanced so Clear can destroy it.
            // Those with an overlay colour get the enemy's hurt colour at overlay amount 0 and
            // join the enemy's list. Without Health or the list, nothing is instanced here.
            if (!Health || HurtMaterials == null) return;
            var list = HurtMaterials.GetValue(Health) as List<Material>;
            if (list == null) return;
            var materials = copy.materials;
            instanced.AddRange(materials);
            foreach (var material in materials)
                if (material && material.HasProperty("_ColorOverlay"))
                {
                    material.SetColor("_ColorOverlay", GameAccess.HurtColor(Health));
                    if (material.HasProperty("_ColorOverlayAmount")) material.SetFloat("_ColorOverlayAmount", 0f);
                    list.Add(material);
                }
        }

        /// <summary>
        /// Scale of the copied root after Build; Monster stretches the body from it and restores
        /// it.
        /// </summary>
        Vector3 restScale = Vector3.one;
        Light[] eyeLights = new Light[0];

        void LateUpdate()
        {
            // LateUpdate runs after the Animator has evaluated this frame, so the joint rotations
            // written below override the animated pose. The animator parameters set here take
            // effect on its next update. frame is floored at 1 ms so values divided by it stay
            // finite.
            if (!shell) return;
            ShowHealth();
            float frame = Mathf.Max(0.001f, Time.deltaTime);
            // The body is drawn at its own eased feet and heading, which
            // follow the shell's position and turn; a stun or a jump of more
            // than 1.5 m snaps them.
            var current = transform.position;
            if (Stunned || Vector3.Distance(current, visualFeet) > 1.5f)
            {
                visualFeet = current;
                visualHeading = transform.rotation;
            }
            else
            {
                // Moves under 1.8 cm are ignored so small jitter does not shift the body.
                // Otherwise the feet close 1 - e^(-16·frame) of the gap, about 23% per frame at 60
                // fps. The heading turns only when forward has a horizontal part.
                if (Vector3.Distance(visualFeet, current) > 0.018f)
                    visualFeet = Vector3.Lerp(visualFeet, current, 1f - Mathf.Exp(-16f * frame));
                var heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                if (heading.sqrMagnitude > 0.001f)
                    visualHeading = Quaternion.Slerp(visualHeading, Quaternion.LookRotation(heading),
                        1f - Mathf.Exp(-12f * frame));
            }
            // Velocity is taken from the eased feet, not the raw position, so a snap shows up as
            // one large frame of movement.
            var delta = visualFeet - lastFeet;
            var flat = new Vector3(delta.x, 0f, delta.z);
            speed = Mathf.Lerp(speed, flat.magnitude / frame, 1f - Mathf.Exp(-10f * frame));
            climb = Mathf.Lerp(climb, delta.y / frame, 1f - Mathf.Exp(-10f * frame));
            lastFeet = visualFeet;
            // Being stunned, or rising or falling faster than 1.6 m/s, counts as airborne.
            bool airborne = Stunned || Mathf.Abs(climb) > 1.6f;
            // Each frame adds at most 0.3 m to the step distance. A step sounds every 0.9 m on the
            // ground outside Reveal, and is heavy once speed passes the midpoint of walk and
            // sprint speed.
            stepDistance += Mathf.Min(0.3f, flat.magnitude);
            if (stepDistance > 0.9f && !airborne && model && state != Activity.Reveal)
            {
                stepDistance = 0f;
                model.Footstep(speed > (PlayerSpeeds.Walk + PlayerSpeeds.Sprint) * 0.5f ? Materials.SoundType.Heavy : Materials.SoundType.Medium,
                    transform.position + Vector3.up * 0.15f);
            }
            // Hysteresis: walking starts above 0.4 m/s, continues above 0.22 m/s, and survives
            // 0.15 s of standing before Moving turns off, so brief stops do not flicker the
            // animation.
            bool moving = !airborne && speed > (walking ? 0.22f : 0.4f);
            if (moving) stillSince = Time.time;
            walking = moving || (walking && Time.time - stillSince < 0.15f);
            animator.SetBool("Moving", walking);
            bool run = !airborne && speed > (PlayerSpeeds.Walk + PlayerSpeeds.Sprint) * 0.5f;
            // The sprint trigger fires only on the frame sprinting begins.
            if (run && !sprinting) animator.SetTrigger("SprintingImpulse");
            sprinting = run;
            animator.SetBool("Sprinting", run);
            // Inspecting counts only while it is nearly still.
            bool inspecting = state == Activity.Inspect && speed < 0.45f;
            animator.SetBool("Crawling", !airborne && Posture == 2);
            animator.SetBool("Crouching", !airborne && (Posture >= 1 || Bobbing));
            animator.SetBool("Grabbing", Carrying || tabletShow > 0.3f);
            // A stun lifts the body and plays the tumble animations.
            curl = Mathf.MoveTowards(curl, Stunned ? 1f : 0f, frame * 4f);
            // The lift is added to restPosition, so the shell's local position is reset every
            // frame before the feet offset is applied further down.
            shell.localPosition = restPosition + Vector3.up * 0.35f * curl;
            if (Stunned && !wasTumbling) animator.SetTrigger("TumblingImpulse");
            animator.SetBool("Tumbling", Stunned);
            // TumblingMove is on while stunned and moving faster than 0.5 m/s across or
            // vertically.
            animator.SetBool("TumblingMove", Stunned
                && ((flat.magnitude / frame) > 0.5f || Mathf.Abs(climb) > 0.5f));
            wasTumbling = Stunned;
            // Jumping excludes stun. The jump trigger and jump sound fire on the first airborne
            // frame while rising, and the land sound on the first frame back on the ground unless
            // stunned.
            bool jumping = airborne && !Stunned;
            if (jumping && !wasAirborne && climb > 0f)
            {
                animator.SetTrigger("JumpingImpulse");
                PlayerSound(model ? model.jumpSound : null);
            }
            if (!jumping && wasAirborne && !Stunned)
                PlayerSound(model ? model.landSound : null);
            animator.SetBool("Jumping", jumping && climb > 0f);
            animator.SetBool("Falling", jumping && climb <= 0f);
            wasAirborne = jumping;
            // Monster runs before the face and rig code. Those skip their head and eyelid work
            // while monster is 0.05 or more, leaving those joints to Monster.
            Monster(frame);
            BodySounds();
            // Expressions are blended only for a packed value of 10000 or more, and only while the
            // monster pose is nearly off.
            if (expression < 10000 && monster < 0.05f)
            {
                // Below 10000 the face rests: the lids open and the head
                // straightens.
                foreach (var eye in new[] { left, right })
                    if (eye != null)
                    {
                        Rotate(eye.upperX, Vector3.right, 0f);
                        Rotate(eye.lowerX, Vector3.right, 0f);
                        Rotate(eye.upperZ, Vector3.forward, 0f);
                        Rotate(eye.lowerZ, Vector3.forward, 0f);
                    }
                headTilt = Spring(headTilt, 0f, 8f, frame);
            }
            else if (expressions != null && expressions.Count > 0 && monster < 0.05f)
            {
                // Unpacking subtracts 10000; the remainder by 128 is the from index and the
                // quotient the to index, so 10259 gives 259, from 3 and to 2. Both wrap by the
                // list count: with 3 expressions, the largest value 26383 (16383, giving 127 and
                // 127) uses index 1 for both.
                int fromIndex = expression >= 10000 ? (expression - 10000) % 128 : expression;
                int toIndex = expression >= 10000 ? (expression - 10000) / 128 : expression / 17;
                var from = expressions[fromIndex % expressions.Count];
                var to = expressions[toIndex % expressions.Count];
                // The blend leans toward the second expression while looking or inspecting (0.65),
                // otherwise 0.25.
                float blend = state == Activity.Look || inspecting ? 0.65f : 0.25f;
                left.Apply(from.leftEye, to.leftEye, blend);
                right.Apply(from.rightEye, to.rightEye, blend);
                headTilt = Spring(headTilt, Mathf.Lerp(from.headTiltAmount, to.headTiltAmount, blend), 8f, frame);
            }
            Rig(frame, airborne);
            // The body is moved to the eased feet and turned to the eased
            // heading.
            shell.position += visualFeet - current;
            shell.rotation = visualHeading * shell.localRotation;
            // The tablet and eyes come last, so they aim from this frame's final head and body
            // pose.
            MapTool(frame);
            EyesLook(frame);
        }

        Vector3? glanceAt;
        float glanceYaw;
        float glancePitch;
        float nextGlance;
        float nextLootScan;
        readonly List<Vector3> lootNearby = new List<Vector3>();

        // Where it looks next: at the nearest living player, at a valuable
        // nearby, or off to one side. Standing still it glances more often.
        void PickGlance()
        {
            // Called from Rig whenever nextGlance passes. It schedules the next pick, sooner when
            // still, and draws a pitch. One roll then sets the target: the nearest living player
            // within 9 m, a valuable within 8 m, a side glance of 30 to 70 degrees, or a small yaw
            // within 12 degrees.
            bool still = speed < 0.3f;
            nextGlance = Time.time + (still ? UnityEngine.Random.Range(0.6f, 1.8f) : UnityEngine.Random.Range(0.9f, 2.5f));
            glanceAt = null;
            glancePitch = UnityEngine.Random.Range(-6f, 8f);
            // Valuables within 8 m, refreshed every two seconds.
            if (Time.time >= nextLootScan)
            {
                nextLootScan = Time.time + 2f;
                lootNearby.Clear();
                foreach (var item in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                    if (item && Vector3.Distance(item.transform.position, transform.position) < 8f)
                        lootNearby.Add(item.transform.position);
            }
            // Close to someone, a roll below 0.65 looks at them for 1.5 to 3 s, which also makes
            // the loot band unreachable; otherwise only below 0.22. Loot takes the rest below 0.4,
            // and the side glance the rest below 0.85 (still) or 0.65 (moving). Moving with
            // someone 6 m off and a roll of 0.3, a nearby valuable is looked at, or else the side
            // glance.
            float roll = UnityEngine.Random.value;
            Vector3? someone = null;
            float nearest = 9f;
            foreach (var other in SemiFunc.PlayerGetList())
                if (MimicEnemy.Living(other))
                {
                    float d = Vector3.Distance(other.transform.position, transform.position);
                    if (d < nearest)
                    {
                        nearest = d;
                        someone = other.transform.position + Vector3.up * 1.5f;
                    }
                }
            // Standing close to someone, it looks at them more often and
            // for longer.
            bool close = still && someone.HasValue && nearest < 4f;
            if (someone.HasValue && roll < (close ? 0.65f : 0.22f))
            {
                glanceAt = someone;
                nextGlance = Time.time + (close ? UnityEngine.Random.Range(1.5f, 3f) : UnityEngine.Random.Range(0.7f, 1.6f));
            }
            else if (roll < 0.4f && lootNearby.Count > 0)
                glanceAt = lootNearby[UnityEngine.Random.Range(0, lootNearby.Count)];
            else if (roll < (still ? 0.85f : 0.65f))
            {
                // The side glance picks a random side and has a 25% chance of a new pitch between
                // -25 and 25 degrees.
                glanceYaw = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(30f, 70f);
                glancePitch = UnityEngine.Random.value < 0.25f ? UnityEngine.Random.Range(-25f, 25f) : glancePitch;
            }
            else
                glanceYaw = UnityEngine.Random.Range(-12f, 12f);
        }

        /// <summary>
        /// Copied eyeball joints and their rest rotations in parent space.
        /// </summary>
        Transform eyeL, eyeR;
        Quaternion eyeRestL = Quaternion.identity, eyeRestR = Quaternion.identity;
        Transform torch;
        Light beam;
        float beamIntensity;
        float nextFlicker;

        void BuildEyes(PlayerAvatarVisuals visual, Dictionary<Transform, Transform> map)
        {
            // Eye copies are looked up from the player's eye component. When an eye has a parent,
            // the rest rotation read from the copy is replaced by the rotation that points it
            // along this object's build-time forward, expressed in the parent's space.
            eyeL = eyeR = null;
            var pair = visual.playerEyes;
            if (!pair) return;
            eyeL = Joint(map, pair.eyeLeft);
            eyeR = Joint(map, pair.eyeRight);
            if (eyeL) eyeRestL = eyeL.localRotation;
            if (eyeR) eyeRestR = eyeR.localRotation;
            // The rest rotation of each eye points along the shell's forward.
            var aim = Quaternion.LookRotation(transform.forward, transform.up);
            if (eyeL && eyeL.parent) eyeRestL = Quaternion.Inverse(eyeL.parent.rotation) * aim;
            if (eyeR && eyeR.parent) eyeRestR = Quaternion.Inverse(eyeR.parent.rotation) * aim;
        }

        // The eyes look at whoever is talking nearby, at the open tablet,
        // at the glance target, or along the head's look direction. The
        // turn is capped.
        void EyesLook(float dt)
        {
            // Later targets win. First comes the glance point (or the main camera when that point
            // is within 1.2 m of it), otherwise a point 5 m ahead along the look yaw and pitch.
            // Next, the first living player in list order talking within 6 m (the local player
            // meaning the camera). Last, the open tablet.
            if (!eyeL && !eyeR) return;
            var origin = head ? head.position : transform.position + Vector3.up * 1.1f;
            Vector3 target;
            var camera = Camera.main;
            if (glanceAt.HasValue)
            {
                target = glanceAt.Value;
                if (camera && Vector3.Distance(target, camera.transform.position) < 1.2f)
                    target = camera.transform.position;
            }
            else
                target = origin + Quaternion.Euler(lookPitch, lookYaw, 0f)
                    * Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 5f;
            foreach (var other in SemiFunc.PlayerGetList())
            {
                if (!MimicEnemy.Living(other)) continue;
                var voiceChat = VoiceChatOf != null ? VoiceChatOf.GetValue(other) as PlayerVoiceChat : null;
                if (voiceChat && TalkingOf != null && (bool)TalkingOf.GetValue(voiceChat)
                    && Vector3.Distance(other.transform.position, transform.position) < 6f)
                {
                    target = other == PlayerAvatar.instance && camera
                        ? camera.transform.position : other.transform.position + Vector3.up * 1.5f;
                    break;
                }
            }
            if (tablet && tabletShow > 0.3f) target = tablet.position;
            AimEye(eyeL, eyeRestL, target, dt);
            AimEye(eyeR, eyeRestR, target, dt);
        }

        /// <summary>
        /// Turns the eye from its rest direction toward the target by at most 35 degrees, then
        /// eases at rate 18. ToAngleAxis gives 0..360, so angles over 180 are folded to negative
        /// before clamping; a target 90 degrees off gets a 35 degree turn. Targets closer than 1 cm
        /// are ignored.
        /// </summary>
        static void AimEye(Transform eye, Quaternion rest, Vector3 target, float dt)
        {
            if (!eye || !eye.parent) return;
            var restWorld = eye.parent.rotation * rest;
            var wanted = target - eye.position;
            if (wanted.sqrMagnitude < 0.0001f) return;
            var forward = restWorld * Vector3.forward;
            var turn = Quaternion.FromToRotation(forward, wanted.normalized);
            turn.ToAngleAxis(out float angle, out var axis);
            if (angle > 180f) angle -= 360f;
            angle = Mathf.Clamp(angle, -35f, 35f);
            var aimed = Quaternion.AngleAxis(angle, axis) * restWorld;
            eye.rotation = Quaternion.Slerp(eye.rotation, aimed, 1f - Mathf.Exp(-18f * dt));
        }

        Transform leftArm;
        Transform rightArm;
        Transform lean;
        Transform tilt;
        Transform legTwist;
        Transform headUp;
        Transform bodySide;
        Vector3 leftBase;
        Vector3 leftTorch;
        Vector3 rightBase;
        Vector3 rightMap;
        Vector3 rightGrab;
        float yawRate;
        float lastYaw;
        float leanPitch;
        float tiltRoll;
        float lookYaw;
        float lookPitch;
        float headTilt;
        internal Transform Hand;
        Transform srcLeft;
        Transform srcRight;
        Transform srcRightParent;
        Transform rightParent;
        Quaternion learnLeft;
        Quaternion learnIdle;
        Quaternion learnIdleParent;
        Quaternion learnMap;
        Quaternion learnMapParent;
        Quaternion learnGrab;
        Quaternion learnGrabParent;
        bool hasLeft;
        bool hasIdle;
        bool hasMap;
        bool hasGrab;
        internal Vector3? CarryAt;
        Quaternion aimFix = Quaternion.identity;

        // The deepest transform under the root, taken as the hand.
        static Transform Deepest(Transform root)
        {
            // Depth is counted in parent steps up to root. Ties keep the first node found, a root
            // without children returns itself, and null in gives null out.
            if (!root) return null;
            var deepest = root;
            int most = 0;
            foreach (var node in root.GetComponentsInChildren<Transform>(true))
            {
                int depth = 0;
                for (var up = node; up && up != root; up = up.parent) depth++;
                if (depth > most)
                {
                    most = depth;
                    deepest = node;
                }
            }
            return deepest;
        }

        void BuildRig(PlayerAvatarVisuals visual, Dictionary<Transform, Transform> map)
        {
            // Finds the live arm components and maps their arms, the arm parent, and the lean,
            // tilt, leg-twist, head-up and body-side joints into the copy. It then resets them:
            // body joints and head to identity, arms to their base poses, and learned arm poses
            // forgotten. Rig writes absolute rotations on these joints each frame.
            bodySide = null;
            leftArm = rightArm = lean = tilt = legTwist = headUp = null;
            var leftSource = visual.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            if (leftSource && leftSource.leftArmTransform)
            {
                leftArm = Joint(map, leftSource.leftArmTransform);
                leftBase = leftSource.basePose;
                leftTorch = leftSource.flashlightPose;
            }
            var rightSource = visual.GetComponentInChildren<PlayerAvatarRightArm>(true);
            if (rightSource && rightSource.rightArmTransform)
            {
                rightArm = Joint(map, rightSource.rightArmTransform);
                rightBase = rightSource.basePose;
                rightMap = rightSource.mapPose;
                rightGrab = rightSource.grabberPose;
            }
            // Hand is the deepest node under the copied right arm; carrying aim and tablet holding
            // use it.
            Hand = Deepest(rightArm);
            srcLeft = leftSource ? leftSource.leftArmTransform : null;
            srcRight = rightSource ? rightSource.rightArmTransform : null;
            srcRightParent = rightSource ? rightSource.rightArmParentTransform : null;
            rightParent = srcRightParent ? Joint(map, srcRightParent) : null;
            hasLeft = hasIdle = hasMap = hasGrab = false;
            lean = Joint(map, visual.leanTransform);
            tilt = Joint(map, visual.tiltTransform);
            legTwist = Joint(map, visual.legTwistTransform);
            headUp = Joint(map, visual.headUpTransform);
            bodySide = Joint(map, visual.bodyTopSideTransform);
            foreach (var joint in new[] { lean, tilt, legTwist, headUp, bodySide })
                if (joint) joint.localRotation = Quaternion.identity;
            if (head) head.localRotation = Quaternion.identity;
            if (leftArm) leftArm.localRotation = Quaternion.Euler(leftBase);
            if (rightArm) rightArm.localRotation = Quaternion.Euler(rightBase);
            lastYaw = transform.eulerAngles.y;
        }

        // The arm rotations of the model's own body, remembered per pose
        // (grabbing, holding the map, idle).
        void LearnArms()
        {
            // Samples the live player's right arm each frame into one of three slots: grabbing,
            // map open, or idle. The left arm is always sampled. Once a slot is filled, Rig uses
            // that learned rotation instead of the configured pose for that state.
            if (!model || !model.playerAvatarVisuals) return;
            bool grabbing = model.physGrabber && model.physGrabber.grabbed;
            var tool = model.mapToolController;
            bool mapping = tool && MapActive != null && (bool)MapActive.GetValue(tool);
            var arm = srcRight ? srcRight.localRotation : Quaternion.identity;
            var armParent = srcRightParent ? srcRightParent.localRotation : Quaternion.identity;
            if (srcRight)
            {
                if (grabbing)
                {
                    learnGrab = arm;
                    learnGrabParent = armParent;
                    hasGrab = true;
                }
                else if (mapping)
                {
                    learnMap = arm;
                    learnMapParent = armParent;
                    hasMap = true;
                }
                else
                {
                    learnIdle = arm;
                    learnIdleParent = armParent;
                    hasIdle = true;
                }
            }
            if (srcLeft)
            {
                learnLeft = srcLeft.localRotation;
                hasLeft = true;
            }
        }

        /// <summary>
        /// A frame-rate-independent exponential approach: with speed 6 at 60 fps it moves 1 -
        /// e^(-0.1), about 9.5% of the gap, per frame.
        /// </summary>
        static float Spring(float current, float target, float speed, float dt)
            => Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * dt));

        void Rig(float dt, bool airborne)
        {
            // Yaw rate is in degrees per second, with DeltaAngle handling the wrap at 360. Turning
            // plays only when calm, not walking, and turning faster than 60 degrees per second.
            float yaw = transform.eulerAngles.y;
            yawRate = Spring(yawRate, Mathf.DeltaAngle(lastYaw, yaw) / dt, 10f, dt);
            lastYaw = yaw;
            bool calm = !airborne && monster < 0.05f;
            animator.SetBool("Turning", calm && !walking && Mathf.Abs(yawRate) > 60f);
            // Lean is 2.2 degrees per m/s up to 9, so 3 m/s leans 6.6 degrees. Roll into turns is
            // -0.02 of the yaw rate, scaled by speed up to 1 m/s and kept within 4 degrees; 90
            // degrees per second at full speed gives -1.8. Both relax to zero when not calm.
            leanPitch = Spring(leanPitch, calm ? Mathf.Clamp(speed * 2.2f, 0f, 9f) : 0f, 6f, dt);
            tiltRoll = Spring(tiltRoll, calm ? Mathf.Clamp(-yawRate * 0.02f * Mathf.Clamp01(speed), -4f, 4f) : 0f, 6f, dt);
            if (lean) lean.localRotation = Quaternion.Euler(leanPitch, 0f, 0f);
            if (tilt) tilt.localRotation = Quaternion.Euler(0f, 0f, tiltRoll);
            if (legTwist)
                legTwist.localRotation = Quaternion.Euler(0f, walking ? Mathf.Clamp(-yawRate * 0.02f, -5f, 5f) : 0f, 0f);
            if (Time.time >= nextGlance) PickGlance();
            float yawTarget = glanceYaw;
            float pitchTarget = glancePitch;
            // A glance point becomes yaw and pitch relative to a point 1.4 m above the feet, in
            // this object's space, clamped to 70 and 35 degrees.
            if (glanceAt.HasValue)
            {
                var offset = transform.InverseTransformPoint(glanceAt.Value)
                    - transform.InverseTransformPoint(transform.position + Vector3.up * 1.4f);
                yawTarget = Mathf.Clamp(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, -70f, 70f);
                pitchTarget = Mathf.Clamp(-Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg,
                    -35f, 35f);
            }
            // The open tablet replaces the glance with straight ahead and a pitch toward 25
            // degrees scaled by how far it is out. When not calm, straight ahead replaces both.
            if (tabletShow > 0.01f)
            {
                yawTarget = 0f;
                pitchTarget = 25f * tabletShow;
            }
            if (!calm)
            {
                yawTarget = 0f;
                pitchTarget = 0f;
            }
            lookYaw = Spring(lookYaw, yawTarget, 6f, dt);
            lookPitch = Spring(lookPitch, pitchTarget, 6f, dt);
            // The look yaw is shared, 35% on the upper body and 65% on the head, with the head
            // also rolled by headTilt. While the monster pose is on, the head is left to Monster.
            if (bodySide) bodySide.localRotation = Quaternion.Euler(0f, lookYaw * 0.35f, 0f);
            if (headUp) headUp.localRotation = Quaternion.Euler(lookPitch, 0f, 0f);
            if (head && monster < 0.05f) head.localRotation = Quaternion.Euler(0f, lookYaw * 0.65f, headTilt);
            LearnArms();
            float follow = 1f - Mathf.Exp(-10f * dt);
            var leftPose = torch && torch.gameObject.activeInHierarchy ? leftTorch : leftBase;
            var leftAim = hasLeft ? learnLeft : Quaternion.Euler(leftPose);
            Quaternion rightAim, parentAim;
            bool learned;
            // The right arm target is chosen in order: carrying, tablet out past 0.3, then idle;
            // learned rotations win over configured poses. The arm parent turns only when its pose
            // was learned, since the learn fields hold no rotation before that.
            if (Carrying)
            {
                rightAim = hasGrab ? learnGrab : Quaternion.Euler(rightGrab);
                parentAim = learnGrabParent;
                learned = hasGrab;
            }
            else if (tabletShow > 0.3f)
            {
                rightAim = hasMap ? learnMap : Quaternion.Euler(rightMap);
                parentAim = learnMapParent;
                learned = hasMap;
            }
            else
            {
                rightAim = hasIdle ? learnIdle : Quaternion.Euler(rightBase);
                parentAim = learnIdleParent;
                learned = hasIdle;
            }
            if (leftArm) leftArm.localRotation = Quaternion.Slerp(leftArm.localRotation, leftAim, follow);
            if (rightArm) rightArm.localRotation = Quaternion.Slerp(rightArm.localRotation, rightAim, follow);
            if (rightParent && learned)
                rightParent.localRotation = Quaternion.Slerp(rightParent.localRotation, parentAim, follow);
            // Carrying, the right arm is turned so the hand points at what
            // it carries, within a limited pitch.
            if (Carrying && rightArm && Hand && CarryAt.HasValue)
            {
                // The vertical offset to the target is clamped to at most 0.9 times the horizontal
                // distance below and 0.35 times above; at 1 m across, the height stays within -0.9
                // to 0.35 m. Each frame the arm turns by the fraction 1 - e^(-12·dt) of the
                // rotation taking the hand direction onto it. The correction rotation then returns
                // to identity, so it holds nothing between frames.
                var reach = Hand.position - rightArm.position;
                var wanted = CarryAt.Value - rightArm.position;
                float across = new Vector3(wanted.x, 0f, wanted.z).magnitude;
                wanted.y = Mathf.Clamp(wanted.y, -across * 0.9f, across * 0.35f);
                if (reach.sqrMagnitude > 0.0001f && wanted.sqrMagnitude > 0.0001f)
                {
                    aimFix = Quaternion.Slerp(aimFix, Quaternion.FromToRotation(reach, wanted),
                        1f - Mathf.Exp(-12f * dt));
                    rightArm.rotation = aimFix * rightArm.rotation;
                    aimFix = Quaternion.identity;
                }
            }
        }

        Transform jaw;
        float jawMax;
        float loudness;
        /// <summary>
        /// Audio sources whose output moves the jaw, assigned from outside.
        /// </summary>
        internal AudioSource[] TalkSources = new AudioSource[0];
        /// <summary>
        /// Reused buffer of 256 output samples for measuring loudness.
        /// </summary>
        readonly float[] samples = new float[256];

        void BuildTalk(PlayerAvatarVisuals visual, Dictionary<Transform, Transform> map)
        {
            // Maps the player's talk-animation joint and keeps its maximum angle. Without one, jaw
            // stays null and Talk only tracks loudness.
            jaw = null;
            var talk = visual.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
            if (!talk || !talk.objectToRotate) return;
            jaw = Joint(map, talk.objectToRotate.transform);
            jawMax = talk.rotationMaxAngle;
        }

        // The jaw opens with the loudness of whatever the talk sources play.
        void Talk(float dt)
        {
            // Loudness is the RMS of the latest 256 output samples of channel 0, the highest over
            // all playing sources, eased at rate 25. The jaw stays shut below 0.005 and opens in
            // proportion up to full at 0.25, so an RMS of 0.1 opens it to 40% of jawMax. The jaw
            // itself eases at rate 100.
            float level = 0f;
            foreach (var source in TalkSources)
                if (source && source.isPlaying)
                {
                    source.GetOutputData(samples, 0);
                    float sum = 0f;
                    for (int i = 0; i < samples.Length; i++)
                        sum += samples[i] * samples[i];
                    level = Mathf.Max(level, Mathf.Sqrt(sum / samples.Length));
                }
            loudness = Mathf.Lerp(loudness, level, 1f - Mathf.Exp(-25f * dt));
            if (!jaw) return;
            float angle = loudness < 0.005f ? 0f : Mathf.Lerp(0f, jawMax, loudness * 4f);
            jaw.localRotation = Quaternion.Slerp(jaw.localRotation, Quaternion.Euler(angle, 0f, 0f),
                1f - Mathf.Exp(-100f * dt));
        }

        void BuildFlashlight(PlayerAvatar player, Dictionary<Transform, Transform> map, Transform root)
        {
            // The flashlight copy hangs from the copy of the controller's follow point, or from a
            // fixed spot on the root when that point has no copy. Mesh and spotlight keep their
            // offsets from the controller through CopyPath. An intensity of 0.01 or less is
            // replaced by 1.5 so the copy shines even if the player's light was dim at build time.
            torch = null;
            beam = null;
            var controller = player.flashlightController;
            if (!controller) return;
            var anchor = controller.FollowTransformClient
                ? Joint(map, controller.FollowTransformClient) : null;
            torch = new GameObject("Mimic flashlight").transform;
            if (anchor) torch.SetParent(anchor, false);
            else
            {
                torch.SetParent(root, false);
                torch.localPosition = new Vector3(0.25f, 1.05f, 0.3f);
            }
            if (controller.mesh) CopyMesh(controller.mesh, controller.transform, torch);
            if (controller.spotlight)
            {
                var light = controller.spotlight;
                var spotCopy = CopyPath(light.transform, controller.transform, torch);
                beam = spotCopy.gameObject.AddComponent<Light>();
                beam.type = light.type;
                beam.color = light.color;
                beam.range = light.range;
                beam.spotAngle = light.spotAngle;
                beam.innerSpotAngle = light.innerSpotAngle;
                beam.cookie = light.cookie;
                beam.shadows = light.shadows;
                beam.renderMode = light.renderMode;
                beam.cullingMask = light.cullingMask;
                beam.bounceIntensity = light.bounceIntensity;
                beamIntensity = light.intensity > 0.01f ? light.intensity : 1.5f;
                beam.intensity = beamIntensity;
            }
        }

        static void CopyMesh(MeshRenderer source, Transform sourceRoot, Transform targetRoot)
        {
            // Copies a mesh renderer, with its shared mesh and materials, at its path below the
            // source root; nothing is added when there is no mesh.
            var filter = source.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return;
            var target = CopyPath(source.transform, sourceRoot, targetRoot);
            target.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            target.gameObject.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
        }

        // Copies the chain of transforms from sourceRoot down to node under
        // targetRoot, with their local poses.
        static Transform CopyPath(Transform node, Transform sourceRoot, Transform targetRoot)
        {
            // Recurses up to sourceRoot and builds the chain back down. A node not under
            // sourceRoot recurses until the parent is null, so its whole ancestor chain is copied.
            // Each call makes new nodes, so two meshes under one parent get separate parent
            // copies.
            if (!node || node == sourceRoot) return targetRoot;
            var up = CopyPath(node.parent, sourceRoot, targetRoot);
            var copy = new GameObject(node.name).transform;
            copy.SetParent(up, false);
            copy.localPosition = node.localPosition;
            copy.localRotation = node.localRotation;
            copy.localScale = node.localScale;
            return copy;
        }

        internal bool MapOut;
        Transform tablet;
        bool tabletLogged;
        float tabletShow;
        Transform tabletHold;
        Vector3 tabletFacing = Vector3.up;
        Vector3 tabletUp = Vector3.forward;

        // The tablet is copied from the game's own map tool; three plain
        // slabs are the fallback when there is nothing to copy.
        void BuildMapTool(PlayerAvatar player, Dictionary<Transform, Transform> map)
        {
            // Replaces any previous tablet with one under this object's transform, not the shell,
            // which is why Clear destroys it separately. The slab version puts its screen on top,
            // matching the upward facing set below. Either way the tablet starts hidden at zero
            // scale until MapTool shows it.
            if (tablet) Destroy(tablet.gameObject);
            tablet = null;
            var controller = player.mapToolController;
            tablet = new GameObject("Mimic map tablet").transform;
            tablet.SetParent(transform, false);
            tabletLogged = false;
            tabletShow = 0f;
            tabletHold = controller && controller.FollowTransformClient
                ? Joint(map, controller.FollowTransformClient) : null;
            if (controller && controller.VisualTransform && BuildRealTablet(controller))
            {
                tablet.localScale = Vector3.zero;
                tablet.gameObject.SetActive(false);
                return;
            }
            tabletFacing = Vector3.up;
            tabletUp = Vector3.forward;
            var shellMaterial = controller && controller.MainUnitMesh
                ? controller.MainUnitMesh.sharedMaterial : null;
            var screenMaterial = controller
                ? (controller.DisplayMaterialClient
                    ? controller.DisplayMaterialClient
                    : controller.DisplayMesh ? controller.DisplayMesh.sharedMaterial : null)
                : null;
            Slab(tablet, "Tablet body", new Vector3(0.34f, 0.035f, 0.25f), Vector3.zero,
                shellMaterial, new Color(0.15f, 0.15f, 0.17f));
            Slab(tablet, "Tablet screen", new Vector3(0.28f, 0.01f, 0.19f),
                new Vector3(0f, 0.02f, 0.005f), screenMaterial, new Color(0.1f, 0.8f, 0.35f));
            Slab(tablet, "Tablet stick", new Vector3(0.03f, 0.03f, 0.16f),
                new Vector3(0.12f, 0f, -0.18f), shellMaterial, new Color(0.15f, 0.15f, 0.17f));
            if (Plugin.Verbose.Value)
                Plugin.Log("Living Double built the map tablet ("
                    + (shellMaterial ? "game body material" : "plain body") + ", "
                    + (screenMaterial ? "game map screen" : "plain screen") + ")");
            tablet.localScale = Vector3.zero;
            tablet.gameObject.SetActive(false);
        }

        // The map tool's visual meshes are copied under a pivot, fitted to
        // 0.4 m across, and the screen's facing and up are worked out from
        // the bounds of the whole and of the display.
        bool BuildRealTablet(MapToolController tool)
        {
            // Only mesh renderers with a mesh are copied, and those under the local-shadows parent
            // are left out. The display gets the client display material, and no copy casts
            // shadows. It returns false and removes the pivot when nothing was copied or the
            // bounds are empty.
            var pivot = new GameObject("Tablet pivot").transform;
            pivot.SetParent(tablet, false);
            int count = 0;
            Transform displayCopy = null;
            foreach (var renderer in tool.VisualTransform.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                if (tool.LocalShadowsParent
                    && renderer.transform.IsChildOf(tool.LocalShadowsParent.transform)) continue;
                var copyTransform = CopyPath(renderer.transform, tool.VisualTransform, pivot);
                var copyFilter = copyTransform.gameObject.AddComponent<MeshFilter>();
                copyFilter.sharedMesh = filter.sharedMesh;
                var copyRenderer = copyTransform.gameObject.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer == tool.DisplayMesh && tool.DisplayMaterialClient
                    ? new[] { tool.DisplayMaterialClient } : renderer.sharedMaterials;
                copyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (renderer == tool.DisplayMesh) displayCopy = copyTransform;
                count++;
            }
            if (count == 0)
            {
                Destroy(pivot.gameObject);
                return false;
            }
            // Children copied with near-zero scale are set to one, so every copied part is
            // measured and drawn.
            foreach (var child in pivot.GetComponentsInChildren<Transform>(true))
                if (child != pivot && child.localScale.sqrMagnitude < 0.0001f)
                    child.localScale = Vector3.one;
            // The tablet is placed at the world origin, unrotated, with a scale that divides out
            // the parent's world scale. The renderer bounds below are therefore in unscaled metres
            // around the origin.
            tablet.position = Vector3.zero;
            tablet.rotation = Quaternion.identity;
            var parent = transform.lossyScale;
            tablet.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(parent.x)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(parent.y)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(parent.z)));
            var bounds = new Bounds();
            bool any = false;
            foreach (var renderer in pivot.GetComponentsInChildren<Renderer>(true))
            {
                if (any) bounds.Encapsulate(renderer.bounds);
                else { bounds = renderer.bounds; any = true; }
            }
            if (!any || bounds.size.magnitude < 0.0001f)
            {
                Destroy(pivot.gameObject);
                return false;
            }
            // Scales the model so its largest side is 0.4 m and centres it on the tablet origin; a
            // model 0.8 m long gets a fit of 0.5.
            float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            float fit = 0.4f / largest;
            pivot.localScale = Vector3.one * fit;
            pivot.localPosition = -bounds.center * fit;
            // The thinnest axis of the bounds is taken as the screen's
            // normal, turned toward the side the display sits on.
            var size = bounds.size;
            // Ties for the thinnest axis go to x, then y, then z.
            int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            Vector3 facing = thin == 0 ? Vector3.right : thin == 1 ? Vector3.up : Vector3.forward;
            float flip = 1f;
            // The facing flips when the display's centre lies on the negative side of the thin
            // axis.
            if (displayCopy)
            {
                var display = displayCopy.GetComponent<Renderer>();
                if (display)
                    flip = Vector3.Dot(display.bounds.center - bounds.center, facing) < 0f ? -1f : 1f;
            }
            tabletFacing = facing * flip;
            // Up is first the shorter of the two other axes; the display's
            // offset from the whole then decides it where there is one.
            var alongH = thin == 0 ? Vector3.up : Vector3.right;
            var alongL = thin == 2 ? Vector3.up : Vector3.forward;
            // For a size of (0.3, 0.02, 0.2) the thin axis is y, so facing is up. Of x (0.3) and z
            // (0.2), the shorter, z, becomes up.
            float sizeH = Vector3.Scale(size, alongH).magnitude;
            float sizeL = Vector3.Scale(size, alongL).magnitude;
            tabletUp = sizeH < sizeL ? alongH : alongL;
            var displayRenderer = displayCopy
                ? displayCopy.GetComponent<Renderer>() : null;
            // With a display, its own thinnest axis, pointing away from the whole's centre,
            // becomes the facing. If the display centre sits more than 2% of the largest side
            // off-centre across that face (1.6 cm for 0.8 m), up becomes the axis pointing most
            // along that offset. Up is reversed at the end.
            if (displayRenderer)
            {
                var displayBounds = displayRenderer.bounds;
                var displaySize = displayBounds.size;
                int displayThin = displaySize.x <= displaySize.y && displaySize.x <= displaySize.z ? 0
                    : displaySize.y <= displaySize.z ? 1 : 2;
                var along = displayThin == 0 ? Vector3.right : displayThin == 1 ? Vector3.up : Vector3.forward;
                float sign = Vector3.Dot(displayBounds.center - bounds.center, along) < 0f ? -1f : 1f;
                var faceNormal = along * sign;
                var displayOffset = Vector3.ProjectOnPlane(displayBounds.center - bounds.center, faceNormal);
                if (displayOffset.magnitude > 0.02f * largest)
                {
                    var screenUp = displayOffset.normalized;
                    // The axis across the face that points most along the
                    // display's offset.
                    var chosen = Vector3.zero;
                    float best = 0f;
                    var candidates = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (var candidate in candidates)
                    {
                        // Skips the axis along the face normal. Of the rest, the largest positive
                        // dot with the offset wins, and none wins if every dot is zero or
                        // negative.
                        if (Mathf.Abs(Vector3.Dot(candidate, faceNormal)) >= 0.5f) continue;
                        if (Vector3.Dot(candidate, screenUp) <= best) continue;
                        best = Vector3.Dot(candidate, screenUp);
                        chosen = candidate;
                    }
                    if (chosen != Vector3.zero)
                    {
                        tabletFacing = faceNormal;
                        tabletUp = chosen;
                    }
                }
                else
                {
                    // No offset to go by: up is kept unless it lies along
                    // the face normal.
                    tabletFacing = faceNormal;
                    if (Mathf.Abs(Vector3.Dot(tabletUp, faceNormal)) > 0.5f)
                        tabletUp = Vector3.ProjectOnPlane(Vector3.forward, faceNormal).sqrMagnitude > 0.1f
                            ? Vector3.ProjectOnPlane(Vector3.forward, faceNormal).normalized : Vector3.up;
                }
                tabletUp = -tabletUp;
                if (Plugin.Verbose.Value)
                    Plugin.Log("Living Double tablet screen faces " + tabletFacing + ", up " + tabletUp);
            }
            if (Plugin.Verbose.Value)
                Plugin.Log("Living Double copied the real map tablet (" + count + " meshes, "
                    + size.ToString("F2") + " -> 0.40 m)");
            return true;
        }

        static void Slab(Transform parent, string name, Vector3 size, Vector3 at,
            Material material, Color fallback)
        {
            // Makes a cube without its collider, sized in metres under parent, that casts no
            // shadows. With no material, the fallback colour is set on an instanced material.
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = name;
            var collider = slab.GetComponent<Collider>();
            if (collider) Destroy(collider);
            slab.transform.SetParent(parent, false);
            slab.transform.localPosition = at;
            slab.transform.localScale = size;
            var renderer = slab.GetComponent<MeshRenderer>();
            if (material) renderer.sharedMaterial = material;
            else renderer.material.color = fallback;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Held out in front, below the head, with the screen turned toward
        // the face.
        void MapTool(float dt)
        {
            // Shows only with MapOut and while not carrying, stunned or in the monster pose,
            // sliding in and out over 0.25 s. The eased show amount sets its size. As it opens it
            // moves from a low point 0.45 m up and 0.2 m ahead toward the hold point.
            if (!tablet) return;
            bool show = MapOut && !Carrying && !Stunned && monster < 0.05f;
            tabletShow = Mathf.MoveTowards(tabletShow, show ? 1f : 0f, dt * 4f);
            tablet.gameObject.SetActive(tabletShow > 0.01f);
            if (tabletShow <= 0.01f) return;
            float ease = Mathf.SmoothStep(0f, 1f, tabletShow);
            // The scale is divided by the body's own scale.
            var scale = transform.lossyScale;
            tablet.localScale = new Vector3(ease / Mathf.Max(0.0001f, Mathf.Abs(scale.x)),
                ease / Mathf.Max(0.0001f, Mathf.Abs(scale.y)),
                ease / Mathf.Max(0.0001f, Mathf.Abs(scale.z)));
            var ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var headPoint = head ? head.position : transform.position + Vector3.up * 1.1f;
            float bob = Mathf.Sin(Time.time * 1.7f) * 0.01f;
            // Below and in front of the head, or at the copied hold point or
            // the hand when they are close to that.
            var hold = headPoint - Vector3.up * 0.38f + ahead * 0.38f;
            // The copied hold point is used when within 0.5 m of the default spot. Otherwise a
            // hand within 0.5 m pulls the spot 70% toward it.
            if (tabletHold && Vector3.Distance(tabletHold.position, hold) < 0.5f) hold = tabletHold.position;
            else if (Hand && Vector3.Distance(Hand.position, hold) < 0.5f) hold = Vector3.Lerp(hold, Hand.position, 0.7f);
            var loose = transform.position + Vector3.up * 0.45f + ahead * 0.2f;
            tablet.position = Vector3.Lerp(loose, hold, ease);
            var aim = (headPoint - tablet.position).normalized;
            var upDir = Vector3.Lerp(Vector3.up, ahead, 0.5f).normalized;
            // The inverse LookRotation turns the model's screen normal onto local forward and its
            // up onto local up. The outer LookRotation then points that forward at the head, with
            // up tipped halfway toward ahead. The bob adds at most 2 degrees of pitch.
            tablet.rotation = Quaternion.LookRotation(aim, upDir)
                * Quaternion.Euler(bob * 200f, 0f, 0f)
                * Quaternion.Inverse(Quaternion.LookRotation(tabletFacing, tabletUp));
            // When verbose, logs the open tablet's bounds once per build.
            if (!tabletLogged && ease > 0.99f && Plugin.Verbose.Value)
            {
                var bounds = new Bounds(tablet.position, Vector3.zero);
                foreach (var part in tablet.GetComponentsInChildren<Renderer>())
                    bounds.Encapsulate(part.bounds);
                Plugin.Log("Living Double open tablet bounds " + bounds.size.ToString("F2")
                    + " m, distance from face " + Vector3.Distance(tablet.position, headPoint).ToString("F2") + " m");
                tabletLogged = true;
            }
        }

        bool torchLit;
        bool torchLitKnown;
        float flicker = 1f;

        void Flashlight()
        {
            if (!torch) return;
            // Lit only while standing, not stunned and not turning into the
            // monster.
            bool lit = Posture == 0 && !Stunned && monster < 0.6f;
            if (lit != torchLit && model && model.flashlightController)
            {
                // The game's own click; silent on the first frame.
                var sound = lit ? model.flashlightController.lightOnAudio
                    : model.flashlightController.lightOffAudio;
                if (sound != null && torchLitKnown)
                    try { sound.Play(torch.position, 1f, 1f, 1f, 1f); } catch { }
            }
            torchLit = lit;
            torchLitKnown = true;
            torch.gameObject.SetActive(lit);
            if (!beam) return;
            // Calm flicker gives a 15% chance every 4 to 12 s of dropping to 0.4, then recovers
            // toward 1 at 4 per second. Above 0.01 monster it is redrawn every 30 to 90 ms as 0 or
            // 0.3 to 1.2, with no recovery. The beam also fades out with 1 - monster.
            if (Time.time >= nextFlicker)
            {
                nextFlicker = Time.time + (monster > 0.01f ? UnityEngine.Random.Range(0.03f, 0.09f) : UnityEngine.Random.Range(4f, 12f));
                flicker = monster > 0.01f
                    ? (UnityEngine.Random.value < 0.5f ? 0f : UnityEngine.Random.Range(0.3f, 1.2f))
                    : (UnityEngine.Random.value < 0.15f ? 0.4f : 1f);
            }
            else if (monster <= 0.01f)
                flicker = Mathf.MoveTowards(flicker, 1f, Time.deltaTime * 4f);
            beam.intensity = beamIntensity * flicker * (1f - monster);
            // The beam points along this object's forward, tipped down by 0.2 units of up.
            beam.transform.rotation = Quaternion.LookRotation(transform.forward - Vector3.up * 0.2f);
        }

        float monster;
        float revealStart;
        float nextTwitch;
        float eyeGlow;
        float headTwitch;

        void Monster(float dt)
        {
            // Drives the jaw and flashlight each frame. Reveal and Hunt raise monster at 4 per
            // second (full in 0.25 s), and any other state lowers it at 1.2 per second (about 0.83
            // s).
            Talk(dt);
            Flashlight();
            bool alert = state == Activity.Reveal || state == Activity.Hunt;
            monster = Mathf.MoveTowards(monster, alert ? 1f : 0f, dt * (alert ? 4f : 1.2f));
            // Animation speed is movement relative to the posture's nominal speed, clamped to
            // 0.6..1.4, halved with the tablet out, then raised by up to 70% in monster pose.
            // Moving at 1.5 times walk speed gives 1.4, and 2.38 at full monster. Below 0.18 m/s,
            // or when stunned, the ratio stays 1.
            float ratio = 1f;
            if (!Stunned && speed > 0.18f)
            {
                float full = sprinting ? PlayerSpeeds.Sprint
                    : Posture == 2 ? PlayerSpeeds.Crawl : Posture == 1 ? PlayerSpeeds.Crouch
                    : PlayerSpeeds.Walk;
                ratio = Mathf.Clamp(speed / Mathf.Max(0.1f, full), 0.6f, 1.4f);
                if (tabletShow > 0.3f) ratio *= 0.5f;
            }
            if (animator) animator.speed = ratio * (1f + 0.7f * monster);
            // Eye lights rise at 4 and fall at 6 per second, peaking at intensity 6 with a 15%
            // flutter.
            eyeGlow = Mathf.MoveTowards(eyeGlow, alert ? 1f : 0f, dt * (alert ? 4f : 6f));
            foreach (var light in eyeLights)
                if (light)
                {
                    light.enabled = eyeGlow > 0.01f;
                    light.intensity = 6f * eyeGlow * (0.85f + 0.15f * Mathf.Sin(Time.time * 23f));
                }
            // With the pose fully gone, the shell returns to its rest scale with no tilt. The head
            // and eyelids are then left to LateUpdate's face handling.
            if (monster <= 0.001f)
            {
                shell.localScale = restScale;
                shell.localRotation = Quaternion.identity;
                return;
            }
            bool reveal = state == Activity.Reveal;
            float seen = Time.time - revealStart;
            // On Reveal, growth waits 0.18 s after revealStart and then ramps to full over 0.08 s.
            // Hunt and the fading pose use full growth.
            float grow = reveal ? (seen < 0.18f ? 0f : Mathf.Clamp01((seen - 0.18f) / 0.08f)) : 1f;
            // Outside Reveal, the head twitch is redrawn every 1.2 to 2.5 s within 8 degrees;
            // during Reveal it is held at zero.
            if (!reveal && Time.time >= nextTwitch)
            {
                nextTwitch = Time.time + UnityEngine.Random.Range(1.2f, 2.5f);
                headTwitch = UnityEngine.Random.Range(-8f, 8f);
            }
            else if (reveal) headTwitch = 0f;
            // At full strength the body is 8% taller and 3% narrower, pitched forward 20 degrees
            // in Hunt or 10 otherwise, blended by monster. The head rolls toward 38 degrees plus
            // the twitch, and the eyelids are eased open.
            float strength = monster * grow;
            shell.localScale = Vector3.Scale(restScale, new Vector3(1f - 0.03f * strength,
                1f + 0.08f * strength, 1f - 0.03f * strength));
            var pose = Quaternion.Euler(state == Activity.Hunt ? 20f : 10f * grow, 0f, 0f);
            shell.localRotation = Quaternion.Slerp(Quaternion.identity, pose, monster);
            if (head) head.localRotation = Quaternion.Slerp(head.localRotation,
                Quaternion.Euler(0f, 0f, (38f + headTwitch) * monster * grow), 1f - Mathf.Exp(-30f * dt));
            foreach (var eye in new[] { left, right })
                if (eye != null)
                {
                    Rotate(eye.upperX, Vector3.right, 0f);
                    Rotate(eye.lowerX, Vector3.right, 0f);
                    Rotate(eye.upperZ, Vector3.forward, 0f);
                    Rotate(eye.lowerZ, Vector3.forward, 0f);
                }
        }
    }
}
