// Stand-in for the game's world-space UI (WorldSpaceUIParent with its name-tag and TTS-word
// prefabs, WorldSpaceUIChild and its kinds) and ItemInfoUI, the prompt shown for what the local
// player grabs. Nothing is drawn: a child sits at its world position, the prompt is printed.
using TMPro;
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject playerNamePrefab;
    public GameObject TTSPrefab;
    private static GameObject nameAsset, ttsAsset;

    private void Awake()
    {
        instance = this;
        if (!nameAsset)
        {
            nameAsset = GameObject.Asset("Player Name");
            nameAsset.AddComponent<WorldSpaceUIPlayerName>().text = nameAsset.AddComponent<TextMeshProUGUI>();
            ttsAsset = GameObject.Asset("TTS");
            ttsAsset.AddComponent<WorldSpaceUITTS>();
            var label = new GameObject("Text");
            label.transform.SetParent(ttsAsset.transform, false);
            label.AddComponent<TextMeshProUGUI>();
        }
        if (!playerNamePrefab) playerNamePrefab = nameAsset;
        if (!TTSPrefab) TTSPrefab = ttsAsset;
    }
}

public partial class WorldSpaceUIChild : MonoBehaviour
{
    internal Vector3 worldPosition;

    // The UI follows its world position (the game projects it onto the screen).
    protected virtual void Update() => transform.position = worldPosition;
}

public partial class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public TextMeshProUGUI text;
}

public partial class WorldSpaceUITTS : WorldSpaceUIChild { }

public partial class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(string message, bool enemy)
    {
        System.Console.WriteLine($"[ItemInfo] {message}{(enemy ? " (enemy)" : "")}");
    }
}
