// Stand-in for Unity's player loop, Time, coroutines and message dispatch. The host (example/ or
// a test) calls EngineLoop.Step with a fixed time step: FixedUpdate and physics, Start, Update,
// coroutines, LateUpdate, OnGUI, then the destroy queue, as one Unity frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private float resumeAt;
        private Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready => !done && Time.time >= resumeAt && (waitingFor == null || waitingFor.done);

        // Runs the routine to its next yield.
        internal void Step()
        {
            waitingFor = null;
            while (!done && stack.Count > 0)
            {
                if (!owner) { done = true; break; }
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case Coroutine c: waitingFor = c; return;
                    default: resumeAt = 0f; return;
                }
            }
            done = true;
            owner?.routines.Remove(this);
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Cache[(type, name)] = m;
        }

        internal static void Send(Component target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> DestroyQueue = new List<(Object, float)>();

        // Hooks for the physics and navigation stand-ins, run in FixedUpdate and before Update.
        internal static event Action PhysicsStep;
        internal static event Action NavigationStep;
        // Hook for the host, run at the end of each frame.
        public static event Action FrameEnded;

        internal static void Register(MonoBehaviour mb) { if (!Live.Contains(mb)) Live.Add(mb); }
        internal static void Unregister(MonoBehaviour mb) => Live.Remove(mb);
        internal static void QueueDestroy(Object obj, float at) => DestroyQueue.Add((obj, at));

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            // Unity runs FixedUpdate zero or more times a frame on its own fixed step; here it
            // runs exactly once per frame, and the fixed step is overwritten with the frame's
            // step.
            Time.fixedDeltaTime = dt;
            // Time has no timeScale here, so game time and unscaled time always advance by the
            // same amount.
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;

            MonoBehaviour[] live = Live.ToArray();
            foreach (MonoBehaviour mb in live) if (Running(mb)) Messages.Send(mb, "FixedUpdate");
            PhysicsStep?.Invoke();

            // Unity calls Start before a script's first FixedUpdate; here a behaviour registered
            // since the last frame first gets FixedUpdate in the pass above and only then Start.
            foreach (MonoBehaviour mb in Live.ToArray())
                if (Running(mb) && !mb.started) { mb.started = true; Messages.Send(mb, "Start"); }
            NavigationStep?.Invoke();
            foreach (MonoBehaviour mb in Live.ToArray()) if (Running(mb)) Messages.Send(mb, "Update");
            foreach (MonoBehaviour mb in Live.ToArray())
                foreach (Coroutine co in mb.routines.ToArray())
                    if (co.Ready && Running(mb)) co.Step();
            foreach (MonoBehaviour mb in Live.ToArray()) if (Running(mb)) Messages.Send(mb, "LateUpdate");
            GUI.RunFrame(Live.Where(Running).ToArray());

            FlushDestroyed();
            FrameEnded?.Invoke();
        }

        private static bool Running(MonoBehaviour mb) => mb && mb.activated;

        internal static void FlushDestroyed()
        {
            for (int i = 0; i < DestroyQueue.Count; i++)
            {
                var (obj, at) = DestroyQueue[i];
                if (at > Time.time + 1e-4f) continue;
                DestroyQueue.RemoveAt(i--);
                if (obj) obj.DestroyNow();
            }
        }

        // Host API: a new world for the next run of a host (tests): every object in the scene goes,
        // kept ones included; the game's assets stay.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.transform.parent == null && !go.isAsset) go.DestroyNow();
            DestroyQueue.Clear();
            Live.Clear();
        }

        // Unloads the scene: every object that was not kept with DontDestroyOnLoad goes.
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && go.transform.parent == null && !go.isAsset && !go.keepOnLoad) go.DestroyNow();
        }
    }
}
