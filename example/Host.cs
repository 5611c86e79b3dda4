/*
 * Runs the plug-in under a typed command loop. The constructor fills the command table, sets up
 * the room and the game's managers, loads the plug-in and steps one frame. Execute maps each
 * line's first word to a command, and every command that lets time pass does it through Frame,
 * which steps the engine by the fixed Step and ends the network frame. The roster of players
 * outlives levels, while the avatars map is rebuilt by each level and emptied by the menu; the
 * first roster entry is always the local player. Level and menu changes start on the master and
 * reach a joined game through a raised event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using LivingDouble;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Example
{
    /// <summary>
    /// Settings from the command line; a null Room means no room, and Join makes this game follow a
    /// master instead of opening a room.
    /// </summary>
    public sealed class HostOptions
    {
        public string ConfigDir = "BepInEx/config";
        /// <summary>
        /// Seeds Unity's random generator once, in the constructor.
        /// </summary>
        public int Seed = 1;
        public string Room;
        // The loopback port the master opens its room on, or that a game joining it (Join) reaches.
        public int Port;
        public bool Join, Mute, PushToTalk;
    }

    /// <summary>
    /// The host's part: what BepInEx's chainloader and the game do around the plug-in. It loads the
    /// plug-in onto a GameObject, runs the frame loop at a fixed step, builds each level on a flat
    /// floor and turns the players' typed commands into the game's input.
    /// </summary>
    public sealed partial class Host
    {
        /// <summary>
        /// Seconds per frame: 50 frames make one second of game time.
        /// </summary>
        public const float Step = 0.02f;
        private const string MicDevice = "Example microphone";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly HostOptions options;
        // The players in join order, with where they stand; the first is the local player.
        private readonly List<(string name, Vector3 at)> roster = new List<(string, Vector3)>();
        /// <summary>
        /// Names to the avatar built in the current level; the Player builder fills it in every
        /// game and each level change clears it. Keys ignore case.
        /// </summary>
        private readonly Dictionary<string, PlayerAvatar> avatars = new Dictionary<string, PlayerAvatar>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The room player each later roster name plays as; SpawnPlayer hands that name's avatar
        /// over to it.
        /// </summary>
        private readonly Dictionary<string, Photon.Realtime.Player> actors = new Dictionary<string, Photon.Realtime.Player>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Action<string[]>> commands;
        public Component Plugin { get; private set; }
        /// <summary>
        /// False until the first level is built, so the first ChangeLevel starts the run and later
        /// ones count the last level as completed.
        /// </summary>
        private bool inLevel;
        /// <summary>
        /// The crowbar Hit builds on first use and keeps for later hits.
        /// </summary>
        private GameObject item;

        public Host(HostOptions options)
        {
            this.options = options;
            // Keys are lowercase because Execute lowers the first word before the lookup.
            commands = new Dictionary<string, Action<string[]>>
            {
                ["wait"] = a => Wait(Float(a, 0)),
                ["level"] = a => StartLevel(),
                ["menu"] = a => GoToMenu(),
                ["player"] = a => Join(a[0], Float(a, 1), Float(a, 2)),
                ["move"] = a => Avatar(a).transform.position = new Vector3(Float(a, 1), 0f, Float(a, 2)),
                ["face"] = a => Face(Avatar(a), Float(a, 1), Float(a, 2)),
                ["hurt"] = a => Hurt(Avatar(a), Int(a, 1)),
                ["hit"] = a => Hit(Int(a, 0)),
                ["grab"] = a => Grab(true),
                ["release"] = a => Grab(false),
                ["noise"] = a => EnemyDirector.instance.SetInvestigate(At(a), Float(a, 2)),
                ["status"] = a => Status(),
                ["crouch"] = a => { var p = Avatar(a); p.SetPosture(OnOff(a, 1), false, false); },
                ["crawl"] = a => { var p = Avatar(a); p.SetPosture(OnOff(a, 1), OnOff(a, 1), false); },
                ["sprint"] = a => { var p = Avatar(a); bool on = OnOff(a, 1); p.SetPosture(!on && p.isCrouching, !on && p.isCrawling, on); },
                ["jump"] = a => Jump(Avatar(a)),
                ["tumble"] = a => Avatar(a).tumble.TumbleRequest(true, true),
                ["key"] = a => Input.Press(Enum.Parse<KeyCode>(Arg(a, 0), true)),
                ["click"] = a => GUI.Click(string.Join(" ", a)),
                ["screen"] = a => { foreach (string line in GUI.Screen()) Console.WriteLine("[Screen] " + line); WorldTexts(); },
            };

            // The other parts add their commands once the table exists; an indexer assignment with
            // a name already here replaces that entry.
            AddVoiceCommands();
            AddWorldCommands();
            AddRoomCommands();

            // Leaves any room this process was already in, so the room options below start from
            // none.
            if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
            // Set before LoadPlugin, so the plug-in reads its config from this folder.
            BepInEx.Paths.ConfigPath = options.ConfigDir;
            UnityEngine.Random.InitState(options.Seed);
            // Added before the plug-in loads, so the device is there from the plug-in's start.
            Microphone.AddDevice(MicDevice);
            // Runs in every game of the room for each player instance, so each game's avatars map
            // learns every avatar under its player name.
            PhotonNetwork.Builders["Player"] = (at, turn, data) =>
            {
                PlayerAvatar avatar = PlayerAvatar.Spawn((string)data[0], at, false);
                avatars[avatar.playerName] = avatar;
                return avatar.gameObject;
            };
            // Any event whose first item is not 'level' sends this game to the menu.
            PhotonNetwork.EventReceived = e => { if ((string)e[0] == "level") NextLevel(); else ToMenu(); };
            // A joining game reaches the master's room on Port; a master opens Room and, given a
            // Port, also listens on it.
            if (options.Join) PhotonNetwork.JoinRoom(options.Room, options.Port);
            else if (options.Room != null) PhotonNetwork.OpenRoom(options.Room);
            if (options.Port > 0 && !options.Join) PhotonNetwork.Listen(options.Port);

            // The game's persistent managers, in the main menu.
            var game = new GameObject("Game");
            game.AddComponent<RunManager>();
            // Each manager gets a GameObject of its own, kept across scene loads.
            foreach (Type manager in new[] { typeof(StatsManager), typeof(DataDirector), typeof(SessionManager), typeof(GameplayManager), typeof(WorldSpaceUIParent), typeof(ItemInfoUI) })
            {
                var go = new GameObject(manager.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(manager);
            }
            VoiceSettings();
            LoadPlugin();
            // The first frame, before a game that joined a room runs in step with the master.
            EngineLoop.Step(Step);
        }

        // As the chainloader does: the [BepInPlugin] type of the plug-in's assembly, once its hard
        // dependencies are loaded, on a GameObject of its own.
        private void LoadPlugin()
        {
            // REPOLib counts as loaded, so a plug-in needing it as a hard dependency still loads;
            // any other hard dependency stops that plug-in with an error line.
            var loaded = new HashSet<string> { "REPOLib" };
            // Scans the assembly that holds MimicEnemy.
            Assembly assembly = typeof(MimicEnemy).Assembly;
            foreach (Type type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                // A type needs both the attribute and a BaseUnityPlugin base to load.
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Console.WriteLine($"[Error  :   BepInEx] {info.Name} needs {string.Join(", ", missing)}; not loaded");
                    continue;
                }
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                // Each plug-in type found gets its own manager object; Plugin holds the last one
                // added.
                Plugin = manager.AddComponent(type);
            }
        }

        partial void AddVoiceCommands();
        partial void AddWorldCommands();
        partial void AddRoomCommands();

        public void Execute(string line)
        {
            // A null separator splits on any whitespace and empty entries drop, so '  move  Ann 1
            // 2' gives four words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped, so command scripts can carry
            // comments.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var run))
            {
                Console.WriteLine($"error: unknown command '{words[0]}'");
                return;
            }
            try
            {
                run(words.Skip(1).ToArray());
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException
                                      || e is KeyNotFoundException || e is InvalidOperationException)
            {
                // Only these kinds, which bad arguments and a missing level, player or mimic
                // raise, become an error line and let the loop go on; any other exception leaves
                // Execute uncaught and reaches Main.
                Console.WriteLine($"error: {words[0]}: {e.Message}");
            }
        }

        // One frame; a game that joined a room runs it on the master's tick.
        public void Frame()
        {
            // A joined game blocks here until the master's next tick, so it runs a frame for each
            // of the master's.
            if (options.Join) PhotonNetwork.AwaitTick();
            RunFrame();
        }

        private static void RunFrame()
        {
            // Engine step, then the network's end of frame; Frame and Idle both run it.
            EngineLoop.Step(Step);
            PhotonNetwork.EndFrame();
        }

        // While waiting for input: the room's network, and the master's frames in a game that joined.
        public void Idle()
        {
            // Service reports whether a frame is due, and Idle then runs it without waiting for a
            // tick.
            if (PhotonNetwork.Service()) RunFrame();
        }

        public void Wait(float seconds)
        {
            // NaN fails every comparison, so it needs its own test.
            if (seconds < 0f || float.IsNaN(seconds)) throw new ArgumentException("seconds must be 0 or more");
            // Seconds round to whole frames: 0.5 runs 25 frames and 1 runs 50.
            for (int i = Mathf.RoundToInt(seconds / Step); i > 0; i--) Frame();
        }

        // The first level starts the run; each later one counts the last as completed. In a room the
        // master changes the level, and the game that joined follows.
        public void StartLevel()
        {
            // Only the master may change the level; the event is raised before the master's own
            // change.
            Master();
            PhotonNetwork.RaiseEvent(new object[] { "level" });
            NextLevel();
        }

        private void NextLevel()
        {
            // inLevel as the first argument: false for the first level, true for every later one.
            RunManager.instance.ChangeLevel(inLevel, false);
            BuildLevel();
            inLevel = true;
        }

        public void GoToMenu()
        {
            Master();
            PhotonNetwork.RaiseEvent(new object[] { "menu" });
            ToMenu();
        }

        private void Master()
        {
            if (!PhotonNetwork.IsMasterClient) throw new InvalidOperationException("the master changes the level");
        }

        private void ToMenu()
        {
            // Going to the menu also drops the avatars and the walkable area, so commands no
            // longer reach avatars from the old level.
            RunManager.instance.ChangeLevel(false, true);
            avatars.Clear();
            NavMesh.ClearWalkable();
            inLevel = false;
        }

        // A flat, walkable floor 120 m square with level points every 8 m and the truck at the
        // middle, then the players where they last stood.
        private void BuildLevel()
        {
            // Starts from an empty avatars map and walkable area, since each level builds its
            // avatars anew.
            avatars.Clear();
            NavMesh.ClearWalkable();
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            // A cube 120 m square and 1 m thick, lowered half a metre so its top lies at y = 0,
            // where At and Join put things.
            floor.transform.localScale = new Vector3(120f, 1f, 120f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            NavMesh.AddWalkable(floor.GetComponent<Collider>().bounds);
            LevelPoint truck = null;
            // x and z each run from -48 to 48 in steps of 8, 13 values each, so 169 points with
            // (0,0) among them as the truck.
            for (int x = -48; x <= 48; x += 8)
                for (int z = -48; z <= 48; z += 8)
                {
                    var point = new GameObject($"Level Point {x},{z}").AddComponent<LevelPoint>();
                    point.transform.position = new Vector3(x, 0f, z);
                    if (x == 0 && z == 0) truck = point;
                }
            var level = new GameObject("Level");
            level.AddComponent<GameDirector>();
            level.AddComponent<EnemyDirector>();
            level.AddComponent<RoundDirector>();
            var generator = level.AddComponent<LevelGenerator>();
            truck.name = "Truck";
            generator.LevelPathTruck = truck;
            // Every roster player is spawned, in join order, before the generator is marked as
            // generated.
            foreach (var (name, at) in roster) SpawnPlayer(name, at);
            generator.Generated = true;
            // The game's enemy director (the master's) picks its level's enemies from its setups.
            if (PhotonNetwork.IsMasterClient) EnemyDirector.instance.SpawnLevelEnemies(1);
        }

        private void Join(string name, float x, float z)
        {
            // Names must be unique, ignoring case.
            if (roster.Any(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"{name} has joined already");
            var at = new Vector3(x, 0f, z);
            roster.Add((name, at));
            // The first to join names the local Photon player.
            if (roster.Count == 1) PhotonNetwork.LocalPlayer.NickName = name;
            // In a room, each later player gets a player of its own, which its avatar is handed to
            // when spawned.
            if (options.Room != null && roster.Count > 1) actors[name] = PhotonNetwork.AddPlayer(name);
            // Outside a level the player only waits in the roster; the next BuildLevel spawns
            // them.
            if (inLevel) SpawnPlayer(name, at);
        }

        private void SpawnPlayer(string name, Vector3 at)
        {
            // In every game of the room, as the game instantiates each player's avatar.
            var avatar = PhotonNetwork.Instantiate("Player", at, Quaternion.identity, 0, new object[] { name }).GetComponent<PlayerAvatar>();
            // Only the first roster name becomes the local avatar.
            if (roster[0].name == name) avatar.SetLocal();
            // Names with a room player pass the avatar's view to that player; the first name never
            // has one.
            if (actors.TryGetValue(name, out var actor)) avatar.photonView.TransferOwnership(actor);
        }

        internal PlayerAvatar Avatar(string[] a)
        {
            // Unity's bool test also rejects an avatar that has been destroyed.
            if (!avatars.TryGetValue(Arg(a, 0), out PlayerAvatar avatar) || !avatar)
                throw new ArgumentException($"no player '{Arg(a, 0)}' in the level");
            return avatar;
        }

        /// <summary>
        /// The first roster name's avatar; before a level, or once that avatar is gone, it throws.
        /// </summary>
        private PlayerAvatar Local => roster.Count > 0 && avatars.TryGetValue(roster[0].name, out var p) && p ? p
            : throw new InvalidOperationException("no local player in the level");

        // The player turns toward the point; the local player's eyes look at it at chest height.
        private static void Face(PlayerAvatar avatar, float x, float z)
        {
            Vector3 d = new Vector3(x, 0f, z) - avatar.transform.position;
            d.y = 0f;
            // Under 1 mm of horizontal distance the body keeps its rotation, since LookRotation
            // would have no direction.
            if (d.sqrMagnitude > 1e-6f) avatar.transform.rotation = Quaternion.LookRotation(d);
            // Only the local avatar's camera turns, and only if a main camera exists; it aims at
            // the point 1 m above the floor.
            Transform eye = avatar == PlayerAvatar.instance && Camera.main ? Camera.main.transform : null;
            if (eye) eye.rotation = Quaternion.LookRotation(new Vector3(x, 1f, z) - eye.position);
        }

        private static void Hurt(PlayerAvatar avatar, int damage)
        {
            if (damage <= 0) throw new ArgumentException("damage must be above 0");
            // Hurts the avatar at its own position.
            avatar.playerHealth.HurtOther(damage, avatar.transform.position, false, -1, false);
        }

        private void Jump(PlayerAvatar avatar)
        {
            // Off the ground for half a second.
            avatar.isGrounded = false;
            // Grounded stays off for the 25 frames Wait runs, then comes back on.
            Wait(0.5f);
            avatar.isGrounded = true;
        }

        private MimicEnemy NearestMimic(Vector3 to)
        {
            MimicEnemy best = null;
            // Skips destroyed and inactive mimics; distance is measured from each one's rigidbody,
            // not from its root.
            foreach (MimicEnemy m in MimicEnemy.All)
                if (m && m.gameObject.activeInHierarchy && (!best || Vector3.Distance(Body(m).position, to) < Vector3.Distance(Body(best).position, to)))
                    best = m;
            return best ? best : throw new InvalidOperationException("no mimic in the level");
        }

        /// <summary>
        /// The rigidbody child of the enemy's EnemyParent, found even if inactive; distances,
        /// facing and hits all use it.
        /// </summary>
        private static Transform Body(MimicEnemy m) => m.GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true).transform;

        // The local player swings an item held in its grabber into the nearest mimic; the game's
        // impact hurts the enemy with that damage.
        private void Hit(int damage)
        {
            if (damage <= 0) throw new ArgumentException("damage must be above 0");
            PlayerAvatar me = Local;
            MimicEnemy mimic = NearestMimic(me.transform.position);
            Transform body = Body(mimic);
            // The crowbar is built on the first hit and kept in item for later ones.
            if (!item)
            {
                item = GameObject.CreatePrimitive(PrimitiveType.Cube);
                item.name = "Crowbar";
                item.transform.localScale = new Vector3(0.1f, 0.1f, 0.8f);
                item.AddComponent<Rigidbody>().mass = 1f;
                item.AddComponent<PhysGrabObject>();
                item.AddComponent<PhysGrabObjectImpactDetector>();
            }
            // Held 1.2 m up and 0.6 m ahead, grabbed, then given one frame before the swing.
            item.transform.position = me.transform.position + Vector3.up * 1.2f + me.transform.forward * 0.6f;
            me.physGrabber.Grab(item.GetComponent<PhysGrabObject>());
            Frame();
            Vector3 direction = body.position - me.transform.position;
            direction.y = 0f;
            // Placed 0.3 m short of the body along the flat line from the player before the impact
            // is dealt.
            item.transform.position = body.position - direction.normalized * 0.3f;
            item.GetComponent<PhysGrabObjectImpactDetector>().ImpactEnemy(mimic.GetComponent<EnemyHealth>(), damage, direction.normalized);
            Frame();
            // One more frame runs after the impact, then the grabber lets go.
            me.physGrabber.Release();
        }

        private void Grab(bool hold)
        {
            PlayerAvatar me = Local;
            if (!hold)
            {
                me.physGrabber.Release();
                return;
            }
            MimicEnemy mimic = NearestMimic(me.transform.position);
            Transform body = Body(mimic);
            // The player looks at its body, and takes hold once the body lets them (a calm mimic
            // only lets itself be grabbed from behind).
            Face(me, body.position.x, body.position.z);
            PhysGrabObject target = body.GetComponent<EnemyRigidbody>().physGrabObject;
            // Waits at most 25 frames, half a second, for the body to allow a grab, then grabs
            // either way.
            for (int i = 0; i < 25 && target.GrabDisabled; i++) Frame();
            me.physGrabber.Grab(target);
        }

        public void Status()
        {
            int n = 0;
            foreach (MimicEnemy m in MimicEnemy.All)
            {
                if (!m) continue;
                n++;
                // Only the master's mimic has a routine; a joined game reads the fields the
                // master's mimic sent instead.
                var routine = Private(m, "routine") as MimicRoutine;
                var health = m.GetComponent<EnemyHealth>();
                AvatarShell shell = m.GetComponentInParent<EnemyParent>().GetComponentInChildren<AvatarShell>(true);
                // A game that joined a room shows what the master's mimic sent it, and whose body it built.
                bool sent = !PhotonNetwork.IsMasterClient;
                PlayerAvatar model = routine != null ? routine.Model : sent && shell.HasModel ? Private(shell, "model") as PlayerAvatar : null;
                string state = !m.gameObject.activeInHierarchy ? "despawned" : routine != null ? States[(int)routine.State]
                    : sent ? States[Convert.ToInt32(Private(m, "state"))] : "-";
                // The mask keeps the low two bits, so a sent posture prints as 0 to 3.
                int posture = routine != null ? routine.Posture : sent ? (int)Private(m, "posture") & 3 : 0;
                // Reads the non-public BeamTarget property; null when the mimic holds nothing.
                var holds = m.GetType().GetProperty("BeamTarget", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m) as PhysGrabObject;
                // A joined game prints health as a percentage of the sent ratio, 0.75 as 75%; the
                // master prints the current hit points.
                Console.WriteLine(string.Format(Inv, "[Status] mimic {0} at {1} facing {2} state {3} posture {4} wears {5} health {6}{7}",
                    n, Body(m).position.ToString("F1"), shell.transform.forward.ToString("F1"), state, posture, model ? model.playerName : "nobody",
                    sent ? string.Format(Inv, "{0:0}%", shell.HealthRatio * 100f) : Private(health, "healthCurrent"), holds ? " holds " + holds.name : ""));
            }
            if (n == 0) Console.WriteLine("[Status] no mimic");
            Console.WriteLine("[Status] voice bank: " + VoiceMemory.Summary);
        }

        // The activities by value (Idle, Wander and Lead are other names for Observe and Explore).
        private static readonly string[] States = { "Observe", "Explore", "Look", "Inspect", "Carry", "Accompany", "Trail", "Peek",
            "Isolate", "Stalk", "Lure", "Gather", "Hide", "Reveal", "Hunt", "Retreat" };

        internal static object Private(object target, string field)
        {
            // Walks up the base types because DeclaredOnly finds only fields declared on each type
            // itself, so a private field of a base class is reached this way.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            // Null when no type in the chain has the field.
            return null;
        }

        /// <summary>
        /// Arguments count from 1 in the message, so a missing index 0 reads 'missing argument 1'.
        /// </summary>
        private static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new ArgumentException($"missing argument {i + 1}");
        /// <summary>
        /// Invariant culture, so '1.5' parses the same in every locale; NumberStyles.Float also
        /// accepts exponents such as '1e2'.
        /// </summary>
        private static float Float(string[] a, int i) => float.Parse(Arg(a, i), NumberStyles.Float, Inv);
        private static int Int(string[] a, int i) => int.Parse(Arg(a, i), NumberStyles.Integer, Inv);
        /// <summary>
        /// Case is ignored, so ON works; any word but on or off is an error.
        /// </summary>
        private static bool OnOff(string[] a, int i) => Arg(a, i).ToLowerInvariant() switch
        {
            "on" => true,
            "off" => false,
            _ => throw new ArgumentException("say on or off")
        };
    }
}
