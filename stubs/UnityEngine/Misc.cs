// Stand-in for UnityEngine.Debug, Application (systemLanguage), SystemLanguage, UnityEngine.Random, UnityEngine.SceneManagement
// (SceneManager, Scene), UnityEngine.Events (UnityEvent, UnityAction) and the one
// UnityEngine.UI name a plug-in file imports. Debug prints as BepInEx shows Unity's log; Random is
// a seeded xorshift128; SceneManager.LoadScene is how the host changes level.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] " + exception);
    }

    /// <summary>
    /// Only these languages exist in this stub, so any other language gives Unknown, and the
    /// numbers behind the names differ from Unity's much longer SystemLanguage enum, where English,
    /// for one, is not 0.
    /// </summary>
    public enum SystemLanguage { English, French, German, Polish, Portuguese, Russian, Spanish, Turkish, Ukrainian, Unknown }

    public static partial class Application
    {
        // The language of the process's UI culture, Unknown when it is none of the above.
        public static SystemLanguage systemLanguage
        {
            get
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                if (!culture.IsNeutralCulture) culture = culture.Parent;
                return Enum.TryParse(culture.EnglishName, out SystemLanguage l) ? l : SystemLanguage.Unknown;
            }
        }
    }

    public static partial class Random
    {
        private static uint s0, s1, s2, s3;
        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }
        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            return s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
        }

        // 0..1, both ends included.
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
            return minInclusive - (int)(Next() % (uint)(minInclusive - maxExclusive));
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public override string ToString() => name;
    }

    public static partial class SceneManager
    {
        private static Scene active = new Scene { name = "Main" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;

        // For the host: unloads the scene (every object not kept with DontDestroyOnLoad), makes
        // the named scene active and raises activeSceneChanged(old, new).
        public static void LoadScene(string sceneName)
        {
            // The switch happens at once, before LoadScene returns, whereas Unity's LoadScene
            // finishes only on the next frame.
            EngineLoop.UnloadScene();
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    // Markers.cs imports UnityEngine.UI; this base of UI graphics is the namespace's one name here.
    public partial class Graphic : MonoBehaviour { }
}
