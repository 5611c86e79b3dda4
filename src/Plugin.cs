/*
 * Registers a BepInEx plugin that binds its settings, migrates older config files, builds the
 * mimic enemy through REPOLib and applies every Harmony patch in the assembly. Update runs each
 * frame and tracks run and level boundaries. At those boundaries it clears or keeps voice and chat
 * memory and reloads the config at each level start. During a level it drives the solo microphone
 * and writes a context code to VoiceMemory.Situation through CaptureContext. On the host it
 * schedules extra mimic spawns. The fields levelActive, extraSpawnAt, extraSpawnDone and
 * spawnedThisLevel are shared by Update, ExtraSpawn, LevelEnded and SaveSettings, and other
 * classes read the static config entries.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LivingDouble
{
    [BepInPlugin("repo.livingdouble", "MIMIC REPO", Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Version = "1.0.2";
        /// <summary>
        /// Set in Awake; until then Log and SaveSettings return without doing anything.
        /// </summary>
        private static Plugin instance;

        internal const string EnemyName = "Living Double";
        /// <summary>
        /// CaptureContext writes these codes to VoiceMemory.Situation, and it also writes the
        /// literal values 0, 2 and 3, so these constants must stay distinct from those three.
        /// </summary>
        internal const int CtxAnswer = 5, CtxDanger = 6, CtxCalling = 4, CtxHurt = 7, CtxDeath = 8, CtxExtract = 9;

        internal static ConfigEntry<int> Damage, Peace, Health, MaxPerLevel, GrabPlayers, Tier;
        internal static ConfigEntry<float> ExtraSpawnChance;
        internal static ConfigEntry<bool> NaturalSpawn, VoiceOn, RecordSolo, KeepBank, Verbose, Answer, UseChat, CopyDead;
        internal static ConfigEntry<string> Hints, MenuLanguage;

        /// <summary>
        /// Reflection handle to a private field; it is null if the field name is not found, and
        /// LevelNumber then falls back to 1.
        /// </summary>
        private static readonly FieldInfo LevelsDone = AccessTools.Field(typeof(RunManager), "levelsCompleted");

        /// <summary>
        /// Filled by RegisterEnemy and left null if the template fails to build; ExtraSpawn treats
        /// a null Setup or an empty spawnObjects list as nothing it can spawn.
        /// </summary>
        internal static EnemySetup Setup;

        private Harmony patcher;
        private SoloMicrophone soloMic;
        /// <summary>
        /// Room name (or "solo") plus the save name; each level start compares it with the previous
        /// key to tell a continuing run from a new one.
        /// </summary>
        private string runKey;
        private bool levelActive, extraSpawnDone;
        /// <summary>
        /// Counts the successful manual spawns in the current level; LevelEnded resets it to zero.
        /// </summary>
        private int spawnedThisLevel;
        /// <summary>
        /// Time.time of the next extra-spawn attempt; ExtraSpawn, Update and SaveSettings all move
        /// it.
        /// </summary>
        private float extraSpawnAt;

        // --- live context sampling ---
        private float nextContext, nextListeners;
        /// <summary>
        /// Mirrors VoiceMemory.Finished; a mismatch means another of my own phrases has finished
        /// transmitting since the last frame.
        /// </summary>
        private int seenFinished;
        private bool ownAnswered;
        private int loggedBank = -1;
        private static readonly FieldInfo SaveName =
        AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
        /// <summary>
        /// Each player's talking state from the previous frame, so CaptureContext can detect when a
        /// player starts or stops talking; this class never removes entries.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, bool> wasTalking = new Dictionary<PlayerAvatar, bool>();
        /// <summary>
        /// Time.time when a player within 20 m last stopped talking; it opens the 2.5 s answer
        /// context.
        /// </summary>
        internal static float LastHeardOther;
        internal static float LevelStartedAt;
        private static readonly FieldInfo PlayerHealthNow = AccessTools.Field(typeof(PlayerHealth), "health");
        /// <summary>
        /// Completed levels plus one, so a run with two finished levels reports 3; it gives 1 when
        /// RunManager is absent, the field is missing or the conversion throws.
        /// </summary>
        internal static int LevelNumber
        {
            get
            {
                try
                {
                    return RunManager.instance && LevelsDone != null
                    ? System.Convert.ToInt32(LevelsDone.GetValue(RunManager.instance)) + 1 : 1;
                }
                catch { return 1; }
            }
        }

        /// <summary>
        /// Also true while Hints is still unbound (null), so Difficulty works even before Awake has
        /// run.
        /// </summary>
        internal static bool AutoDifficulty =>
        Hints == null || string.Equals(Hints.Value, "Auto", System.StringComparison.OrdinalIgnoreCase);

        // Auto difficulty by level: first level easy, second medium, from the third hard.
        internal static string Difficulty
        {
            get
            {
                // A non-Auto setting is returned as the configured text, in whatever case it was
                // typed.
                if (!AutoDifficulty)
                {
                    return Hints.Value;
                }
                int n = LevelNumber;
                return n <= 1 ? "Easy" : (n == 2 ? "Medium" : "Hard");
            }
        }

        // my own health as of last frame, for sensing pain
        private int lastOwnHealth = -1;
        /// <summary>
        /// Starting at -100 keeps the 2.5 s hurt window and the reply windows closed until a real
        /// event sets these times.
        /// </summary>
        private float hurtAt = -100f;
        // my own phrase has finished transmitting; I wait for a reaction
        private float ownFinishAt = -100f;
        /// <summary>
        /// Starts true so that no unanswered judgment happens before my first phrase has finished.
        /// </summary>
        private bool ownJudged = true;

        internal static void Log(string message)
        {
            if (instance)
            {
                instance.Logger.LogInfo(message);
            }
        }

        private void Awake()
        {
            instance = this;
            // All entries are bound before patching and before the enemy is built, so
            // RegisterEnemy and the Harmony patches see them set.
            Damage = Config.Bind("Encounter", "Damage", 35, "Damage of a single blow; a lone victim can take two in one ambush.");
            Peace = Config.Bind("Encounter", "MinimumPeaceSeconds", 0,
                "Extra minimum peaceful time before an unprovoked reveal.");
            Health = Config.Bind("Encounter", "HitPoints", 200,
                "Hit points (vanilla Hunter has 250). Standing it still dies to about eight hits; "
                + "knocked down it takes full damage.");
            Hints = Config.Bind("Encounter", "HintDifficulty", "Auto",
                "Auto, Easy, Medium or Hard: how often the mimic slips up. "
                + "Auto: first level easy, second medium, from the third hard.");
            MenuLanguage = Config.Bind("Interface", "MenuLanguage", "Auto",
                "Language of the F8 menu: Auto (system language) or English, Russian, Ukrainian, "
                + "German, French, Spanish, Portuguese, Polish, Turkish.");
            Tier = Config.Bind("Spawning", "DifficultyTier", 2, "1, 2 or 3. Game spawn tier; also sets the orb size dropped on death.");
            NaturalSpawn = Config.Bind("Spawning", "NaturalSpawn", false, "Let the game's enemy director pick the mimic like any other enemy.");
            ExtraSpawnChance = Config.Bind("Spawning", "ExtraSpawnChance", 1f, "Chance (0 to 1) per level to add one more mimic on top of the director's pick.");
            MaxPerLevel = Config.Bind("Spawning", "MaxPerLevel", 1, "Upper limit for the extra spawn (0 to 3).");
            GrabPlayers = Config.Bind("Body", "PlayersToLiftKnockedDown", 2,
                "How many players it takes to lift the knocked-down mimic (1 to 4); one player can still drag it.");
            VoiceOn = Config.Bind("Voice", "Enabled", true, "Allow local capture and playback of mimic speech.");
            RecordSolo = Config.Bind("Voice", "RecordSoloMicrophone", true, "Replay local microphone phrases during solo levels.");
            KeepBank = Config.Bind("Voice", "KeepUntilRunEnds", false, "Preserve phrases across levels in the same run.");
            Answer = Config.Bind("Voice", "AnswerWhenSpokenTo", true,
                "Reply with a recorded phrase shortly after a nearby player stops talking.");
            UseChat = Config.Bind("Voice", "UseChatLines", true,
                "Repeat lines a player typed in text chat, in their TTS voice, when no recording is available.");
            CopyDead = Config.Bind("Encounter", "CopyDeadPlayers", true,
                "Some time after a player dies, an unseen mimic takes their look and voice (multiplayer).");
            ConfigEntry<int> bankSize =
            Config.Bind("Voice", "PhraseBankLines", 60,
                "Maximum phrases kept per player (30 to 60), short cut-out words included (up to 20).");
            Verbose = Config.Bind("Diagnostics", "Verbose", false, "Log extra details.");
            ConfigEntry<int> cfgVersion =
            Config.Bind("Diagnostics", "ConfigVersion", 0,
                "Internal: settings migration marker. Do not change.");
            // A fresh file also reads 0 here, so a new install passes through both migration
            // steps; in that case the first step only rewrites values that are already at their
            // defaults.
            if (cfgVersion.Value < 1)
            {
                // one-time, from the quick test build: one mimic per level, chance from the slider
                cfgVersion.Value = 1;
                ExtraSpawnChance.Value = 1f;
                if (MaxPerLevel.Value < 1)
                {
                    MaxPerLevel.Value = 1;
                }
                Config.Save();
                Logger.LogInfo("Living Double: spawn settings reset to one mimic per level (old config).");
            }
            // Only an explicit "Medium" (in any case) becomes "Auto"; Easy and Hard are kept as
            // chosen.
            if (cfgVersion.Value < 2)
            {
                cfgVersion.Value = 2;
                if (string.Equals(Hints.Value, "Medium", System.StringComparison.OrdinalIgnoreCase))
                {
                    Hints.Value = "Auto";  // new default, adapts by level
                }
                Config.Save();
            }

            VoiceMemory.SetLimit(bankSize.Value);
            // The limit is applied once at load time and again whenever the bank-size setting
            // changes.
            bankSize.SettingChanged += (s, e) => VoiceMemory.SetLimit(bankSize.Value);
            // The lambda reads soloMic when it fires, not when it is subscribed, so the field
            // assigned a few lines below is used. Toggling voice clears the per-level bank,
            // forgets the stored phrases and stops the solo microphone.
            VoiceOn.SettingChanged += (s, e) => { VoiceMemory.Reset(); VoiceMemory.Forget(); soloMic.Stop(); };

            gameObject.AddComponent<ModMenu>();  // in-game settings, F8

            soloMic = new SoloMicrophone(Logger);
            patcher = new Harmony("repo.livingdouble");
            // PatchAll applies every Harmony patch class in this assembly under this id, and
            // UnpatchSelf in OnDestroy removes only those patches.
            patcher.PatchAll(typeof(Plugin).Assembly);

            // Every active-scene change counts as a level end, alongside Update's own check, so
            // one transition can call LevelEnded twice; each call only clears state and resets
            // flags.
            SceneManager.activeSceneChanged += (a, b) => LevelEnded();
            // A failed build is logged and the plugin still finishes loading, with Setup left
            // null.
            try
            {
                RegisterEnemy();
            }
            catch (System.Exception error)
            {
                Logger.LogError($"Living Double could not build its enemy: {error}");
            }
            Logger.LogInfo($"Living Double {Version} ready");
        }

        private void OnDestroy()
        {
            patcher?.UnpatchSelf();
        }

        /// <summary>
        /// Wraps the built template in an EnemySetup and an EnemyContent by setting their private
        /// fields. With NaturalSpawn on, it hands the content to REPOLib so the game's director can
        /// pick it, and it adds no prefab here. Otherwise it registers only the network prefab and
        /// puts it into Setup.spawnObjects, which ExtraSpawn uses for manual spawns.
        /// </summary>
        private void RegisterEnemy()
        {
            GameObject root = MimicTemplate.Build(Logger);
            if (!root)
            {
                // With no template, Setup stays null and every ExtraSpawn call returns false.
                return;
            }

            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - Living Double";
            Setup.spawnObjects = new List<PrefabRef>();

            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = EnemyName;
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { root });

            if (NaturalSpawn.Value)
            {
                Enemies.RegisterEnemy(content);
                return;
            }

            PrefabRef prefab = NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + root.name, root);
            if (prefab != null)
            {
                Setup.spawnObjects.Add(prefab);
            }
        }

        /// <summary>
        /// Stops the solo microphone and clears per-level voice state and death records. With
        /// KeepBank off, it trims each player's bank to the strongest lines and clears chat memory;
        /// with KeepBank on, both are kept for the next level. The cleared flags make the next
        /// gameplay frame start a new level.
        /// </summary>
        private void LevelEnded()
        {
            soloMic.Stop();
            VoiceMemory.Reset();
            DeathCapture.Deaths.Clear();
            if (!KeepBank.Value)
            {
                VoiceMemory.KeepBest();  // keep only the strongest lines per player
                ChatMemory.Clear();
            }
            levelActive = extraSpawnDone = false;
            spawnedThisLevel = 0;
        }

        private string lastSaveKey;

        // back to the menu or a new save file: a new run
        private void Update()
        {
            // On reaching the main menu, all voice, chat and play-style memory is dropped once.
            // Setting runKey to null stops this from repeating every frame and makes the next
            // level start count as a new run.
            if (RunManager.instance && SemiFunc.IsMainMenu() && runKey != null)
            {
                VoiceMemory.Forget();
                ChatMemory.Clear();
                PlayStyle.Clear();
                runKey = null;
            }
            // Counts as gameplay only after level generation is done and the current level is a
            // real level; in any other state an active level is closed.
            bool gameplay = RunManager.instance && LevelGenerator.Instance && SemiFunc.LevelGenDone()
            && SemiFunc.RunIsLevel();

            if (!gameplay)
            {
                if (levelActive)
                {
                    LevelEnded();
                }
                return;
            }

            if (!levelActive)
            {
                // This runs once, on the first gameplay frame of each level.
                levelActive = true;
                LevelStartedAt = Time.time;
                // settings saved outside the game take effect at the next level
                try
                {
                    Config.Reload();
                }
                catch (System.Exception error)
                {
                    Logger.LogWarning($"Config reload failed: {error.Message}");
                }
                // The key is the room name in multiplayer or "solo", a slash, then the save name.
                // The same key as the last level keeps the bank; a different room or save forgets
                // it.
                string key = (SemiFunc.IsMultiplayer() && PhotonNetwork.CurrentRoom != null
                ? PhotonNetwork.CurrentRoom.Name : "solo") + "/"
                + (StatsManager.instance && SaveName != null
                ? SaveName.GetValue(StatsManager.instance) as string : "");
                if (key != runKey)
                {
                    VoiceMemory.Forget();  // new run, new phrases
                    ChatMemory.Clear();
                    runKey = key;
                }
                // The first extra-spawn attempt in each level comes 25 s after the level starts.
                extraSpawnAt = Time.time + 25f;
            }

            bool multiplayer = SemiFunc.IsMultiplayer();
            // Multiplayer needs only VoiceOn; solo play also needs RecordSolo.
            bool recordingOn = VoiceOn.Value && (multiplayer || RecordSolo.Value);
            VoiceMemory.Enabled = recordingOn;
            // solo only: the mod runs the microphone itself (multiplayer uses the game's)
            if (!multiplayer && RecordSolo.Value && VoiceOn.Value)
            {
                soloMic.Tick(MimicEnemy.AnySpeaking);
            }
            CaptureContext();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                PlayStyle.Sample();  // a guessing host's own style
            }

            // loggedBank starts at -1, so the bank is logged on the first gameplay frame even when
            // it is empty, and after that only when its count changes.
            int count = VoiceMemory.Count;
            if (count != loggedBank)
            {
                loggedBank = count;
                Logger.LogInfo($"Voice bank: {VoiceMemory.Summary}");
            }

            // Only the host or a single player spawns. A false result with extraSpawnAt unchanged
            // means a retry 3 s later; a new time set by ExtraSpawn for the next mimic is kept;
            // true ends attempts for this level.
            if (!extraSpawnDone && Time.time >= extraSpawnAt && SemiFunc.IsMasterClientOrSingleplayer())
            {
                float before = extraSpawnAt;
                extraSpawnDone = ExtraSpawn();
                if (extraSpawnAt == before)
                {
                    extraSpawnAt = Time.time + 3f;  // level not mature yet: try again shortly
                }
            }
        }

        /// <summary>
        /// Returns true when the level needs no more attempts and false to try again. With
        /// MaxPerLevel 2 and chance 1, the first call spawns one, and max(1,1)=1 &lt; 2, so it
        /// schedules the next attempt 20–40 s later and returns false. The next call spawns the
        /// second mimic, max(2,2) is not below 2, and it returns true.
        /// </summary>
        private bool ExtraSpawn()
        {
            if (Setup == null || Setup.spawnObjects.Count == 0)
            {
                return false;
            }
            // The setting is clamped, so 5 becomes 3 and a negative value becomes 0; want 0
            // returns true at once because exist is never negative.
            int want = Mathf.Clamp(MaxPerLevel.Value, 0, 3);
            int exist = 0;
            foreach (MimicEnemy mimic in MimicEnemy.All)
            {
                if (mimic)
                {
                    exist++;
                }
            }
            // The maximum is used rather than the sum, so a mimic spawned by this code that is not
            // yet listed in All is not counted twice.
            exist = Mathf.Max(exist, spawnedThisLevel);   // also counts ones still pending
            if (exist >= want || ExtraSpawnChance.Value <= 0f)
            {
                return true;
            }
            // The chance is rolled only before the first manual spawn of a level. With a chance of
            // 0.3 and a roll of 0.5, no mimic is added this level; a second mimic in the same
            // level is never re-rolled.
            if (spawnedThisLevel == 0 && ExtraSpawnChance.Value < 1f && Random.value >= ExtraSpawnChance.Value)
            {
                return true;  // rolled "none this level"
            }
            PlayerAvatar hero = PlayerAvatar.instance;
            if (!hero)
            {
                return false;
            }
            // Prefers a level point 20–45 m from the local player; the fallback accepts any point
            // at least 15 m away.
            LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(hero.transform.position, 20f, 45f, false);
            if (!point)
            {
                point = SemiFunc.LevelPointGet(hero.transform.position, 15f, 999f);  // cramped levels
            }
            if (!point)
            {
                // Returning false without moving extraSpawnAt makes Update retry 3 s later.
                return false;
            }
            List<EnemyParent> spawned = Enemies.SpawnEnemy(Setup, point.transform.position, Quaternion.identity, false);
            bool ok = spawned != null && spawned.Count > 0;
            if (ok)
            {
                spawnedThisLevel++;
            }
            Logger.LogInfo($"Mimic spawn {(ok ? $"placed ({System.Math.Max(exist + 1, spawnedThisLevel)} of {want})" : "failed")}");
            if (ok && System.Math.Max(exist + 1, spawnedThisLevel) < want)
            {
                extraSpawnAt = Time.time + Random.Range(20f, 40f);  // the next one, later
                return false;
            }
            return ok;
        }

        /// <summary>
        /// Collects the owner actor numbers of living players within 15 m, other than the local
        /// player, and replaces VoiceMemory.Listeners with the new array on every call (twice a
        /// second from CaptureContext).
        /// </summary>
        private static void UpdateListeners(PlayerAvatar me)
        {
            List<int> within = new List<int>();
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player && player != me && MimicEnemy.Living(player) && player.photonView
                && player.photonView.Owner != null
                && Vector3.Distance(player.transform.position, me.transform.position) < 15f)
                {
                    within.Add(player.photonView.OwnerActorNr);
                }
            }
            VoiceMemory.Listeners = within.ToArray();
        }

        // within the last ~8 seconds
        internal static bool SomeoneJustDied()
        {
            // Deaths holds Time.time stamps per key and is cleared at every level end, so only
            // deaths from the current level can count.
            foreach (KeyValuePair<int, float> entry in DeathCapture.Deaths)
            {
                if (Time.time - entry.Value < 8f)
                {
                    return true;
                }
            }
            return false;
        }

        // heading to the truck, at the truck, or holding the door
        private static bool HeadingOut(PlayerAvatar me)
        {
            // During the director's head-to-truck ending this is true at any distance; otherwise
            // it needs an active extraction point within 10 m.
            if (SemiFunc.EnemyDirectorEndingHeadToTruck())
            {
                return true;
            }
            RoundDirector director = RoundDirector.instance;
            if (!director || ExtractionOn == null || (bool)ExtractionOn.GetValue(director) == false)
            {
                return false;
            }
            ExtractionPoint point = ExtractionAt.GetValue(director) as ExtractionPoint;
            return point && Vector3.Distance(point.transform.position, me.transform.position) < 10f;
        }

        /// <summary>
        /// Runs every gameplay frame. The judgment of my own phrase, the talking-edge tracking and
        /// the health check run on each frame. A recent hurt overrides everything else, and the
        /// remaining context checks are throttled to four times a second.
        /// </summary>
        private void CaptureContext()
        {
            if (!PlayerAvatar.instance)
            {
                return;
            }
            PlayerAvatar me = PlayerAvatar.instance;

            // my own phrase has just finished transmitting: an immediate answer counts,
            // silence for a while means the moment was missed (unanswered bank entry)
            if (VoiceMemory.Finished != seenFinished)
            {
                seenFinished = VoiceMemory.Finished;
                ownFinishAt = Time.time;
                ownAnswered = false;
                ownJudged = false;
            }
            if (!ownJudged && !ownAnswered
            && Time.time - ownFinishAt > 4f && Time.time - ownFinishAt < 6f
            && !VoiceMemory.Talking)
            {
                ownJudged = true;
                if (SemiFunc.IsMultiplayer())
                {
                    VoiceMemory.MarkLastUnanswered();
                }
            }

            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!player || player == me)
                {
                    continue;
                }
                PlayerVoiceChat voice = VoiceChatOf.GetValue(player) as PlayerVoiceChat;
                // A missing isTalking field or a missing voice component reads as not talking.
                bool talking = voice && Talking != null && (bool)Talking.GetValue(voice);
                bool had = wasTalking.TryGetValue(player, out bool previous);
                bool near = Vector3.Distance(player.transform.position, me.transform.position) < 20f;
                // A player within 20 m who stops talking opens the answer context. `had` requires
                // an earlier entry, so a player's first tracked frame never counts as an edge.
                if (had && previous && !talking && near)
                {
                    LastHeardOther = Time.time;
                }
                // A nearby player who starts talking within 2.5 s of my phrase ending is credited
                // with answering it. A start between 2.5 and 4 s only suppresses the unanswered
                // mark; for example, a start at 3 s credits no one.
                if (had && !previous && talking && near && Time.time - ownFinishAt < 2.5f)
                {
                    VoiceMemory.MarkLastAnswered(player.photonView ? player.photonView.OwnerActorNr : 0);
                    ownAnswered = true;
                }
                if (had && !previous && talking && near && Time.time - ownFinishAt < 4f)
                {
                    ownAnswered = true;  // started up during the wait
                }
                wasTalking[player] = talking;
            }

            // pain: my own health dropped
            PlayerHealth health = me.playerHealth;
            if (health && PlayerHealthNow != null)
            {
                int now = (int)PlayerHealthNow.GetValue(health);
                // lastOwnHealth starts at -1, so the first reading never counts as a drop.
                if (lastOwnHealth >= 0 && now < lastOwnHealth)
                {
                    hurtAt = Time.time;
                }
                lastOwnHealth = now;
            }
            // The hurt context lasts 2.5 s and skips both the throttle and the listener refresh.
            if (Time.time - hurtAt < 2.5f)
            {
                VoiceMemory.Situation = CtxHurt;
                return;
            }

            if (Time.time < nextContext)
            {
                return;
            }
            nextContext = Time.time + 0.25f;

            if (Time.time >= nextListeners)
            {
                nextListeners = Time.time + 0.5f;
                UpdateListeners(me);
            }

            // priority: someone just died > answer > another enemy nearby > something valuable nearby > players close > extraction heading
            if (SomeoneJustDied())
            {
                VoiceMemory.Situation = CtxDeath;
                return;
            }
            if (Time.time - LastHeardOther < 2.5f)
            {
                VoiceMemory.Situation = CtxAnswer;
                return;
            }
            EnemyDirector director = EnemyDirector.instance;
            if (director && director.enemiesSpawned != null)
            {
                foreach (EnemyParent parent in director.enemiesSpawned)
                {
                    // Only parents flagged as spawned are checked, and mimics are excluded, so
                    // only another kind of enemy within 12 m gives the danger context.
                    if (!parent || (bool)SpawnedFlag.GetValue(parent) == false)
                    {
                        continue;
                    }
                    if (EnemyOf.GetValue(parent) is Enemy enemy && enemy && !enemy.GetComponent<MimicEnemy>()
                    && Vector3.Distance(enemy.transform.position, me.transform.position) < 12f)
                    {
                        VoiceMemory.Situation = CtxDanger;
                        return;
                    }
                }
            }

            PhysGrabber grabber = me.physGrabber;
            // Carrying a valuable, or aiming at one within 5 m, gives the work context.
            if (grabber && grabber.grabbedObjectTransform
            && grabber.grabbedObjectTransform.GetComponentInParent<ValuableObject>())
            {
                VoiceMemory.Situation = 2;  // work
                return;
            }

            Camera camera = grabber && GrabCamera != null ? GrabCamera.GetValue(grabber) as Camera : null;
            if (camera && Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 5f)
            && hit.collider.GetComponentInParent<ValuableObject>())
            {
                VoiceMemory.Situation = 2;
                return;
            }

            bool playersClose = false;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // A living player within 5 m wins at once, ahead of the heading-out check; one
                // within 15 m only rules out the calling context.
                if (player == me || !MimicEnemy.Living(player))
                {
                    continue;
                }
                float distance = Vector3.Distance(player.transform.position, me.transform.position);
                if (distance < 5f)
                {
                    VoiceMemory.Situation = 3;
                    return;
                }
                if (distance < 15f)
                {
                    playersClose = true;
                }
            }
            if (HeadingOut(me))
            {
                VoiceMemory.Situation = CtxExtract;  // heading to the truck / holding the door
                return;
            }
            // The calling context applies only in multiplayer with no living player within 15 m;
            // otherwise the code is 0.
            VoiceMemory.Situation = SemiFunc.IsMultiplayer() && !playersClose ? CtxCalling : 0;
        }

        /// <summary>
        /// Static initializers run before the class is first used, so these handles are ready even
        /// though they are declared after the methods that read them.
        /// </summary>
        private static readonly FieldInfo GrabCamera = AccessTools.Field(typeof(PhysGrabber), "playerCamera");
        private static readonly FieldInfo ExtractionOn = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo ExtractionAt = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo Talking = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");
        private static readonly FieldInfo VoiceChatOf = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
        private static readonly FieldInfo SpawnedFlag = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo EnemyOf = AccessTools.Field(typeof(EnemyParent), "Enemy");

        /// <summary>
        /// Saves the config and writes a confirmation line to the log. During a level it reopens
        /// extra spawning and moves the next attempt to within 5 s at most, so a new MaxPerLevel
        /// takes effect in the current level. For example, an attempt due in 30 s moves to 5 s,
        /// while one already due stays as it is.
        /// </summary>
        internal static void SaveSettings()
        {
            if (!instance)
            {
                return;
            }
            instance.Config.Save();
            if (instance.levelActive)
            {
                // a run already in progress: the next check re-reads the config
                // instead of waiting for the next level
                instance.extraSpawnDone = false;
                instance.extraSpawnAt = Mathf.Min(instance.extraSpawnAt, Time.time + 5f);
            }
            // confirms in the log that the settings were saved
            instance.Logger.LogInfo(
            $"Settings changed in game: difficulty {Hints.Value}, mimics {MaxPerLevel.Value}, "
            + $"voice {VoiceOn.Value}, answers {Answer.Value}, damage {Damage.Value}, health {Health.Value}");
        }
    }
}
