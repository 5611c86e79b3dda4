// Stand-in for the game's settings and session managers (GameplayManager, DataDirector,
// SessionManager, StatsManager), its input keys and its camera shakes: each manager keeps its
// `instance` and the values the plug-in reads by name; the host sets them.
using System.Collections.Generic;
using UnityEngine;

public enum InputKey { PushToTalk }

public partial class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    // The "show player names" setting.
    public bool playerNames = true;
    private void Awake() => instance = this;
}

public partial class DataDirector : MonoBehaviour
{
    public enum Setting { PushToTalk }
    public static DataDirector instance;
    public bool toggleMute;
    // Host API: the settings as the game's menu would store them (PushToTalk: 1 on, 0 off).
    public readonly Dictionary<Setting, int> settings = new Dictionary<Setting, int>();
    private void Awake() => instance = this;
    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out int v) ? v : 0;
}

public partial class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    // The microphone device chosen in the settings (null or empty: the default one).
    public string micDeviceCurrent;
    private void Awake() => instance = this;
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string saveFileCurrent = "";
    private void Awake() => instance = this;
}

// A camera shake near a point: the closer the local camera, the stronger, fading over `time`.
public partial class CameraShake : MonoBehaviour
{
    public float Strength { get; private set; }
    private float fadeRate;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        Camera cam = Camera.main;
        float d = cam ? Vector3.Distance(cam.transform.position, position) : distanceMax;
        float s = strength * (1f - Mathf.InverseLerp(distanceMin, distanceMax, d));
        if (s <= Strength) return;
        Strength = s;
        fadeRate = s / Mathf.Max(0.01f, time);
    }

    private void Update() => Strength = Mathf.MoveTowards(Strength, 0f, fadeRate * Time.deltaTime);
}

public partial class CameraImpact : CameraShake { }
