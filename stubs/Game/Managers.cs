// Stand-in for the game's managers (global namespace): RunManager (the run: main menu or a level,
// levels completed; it changes the scene), LevelGenerator (the level's points and the truck's,
// whether generation is done), RoundDirector (the extraction state and the haul) and GameDirector
// (the players in the level and the camera shakes).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class RunManager : MonoBehaviour
{
    public enum Stage { MainMenu, Level }

    public static RunManager instance;
    public Stage stage = Stage.MainMenu;
    // Read by name.
    private int levelsCompleted;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // Host API: leaves the scene for a level (the next one if this one was completed) or for the
    // main menu, which ends the run. The host then builds the new level.
    public void ChangeLevel(bool completedLevel, bool toMainMenu)
    {
        if (completedLevel) levelsCompleted++;
        if (toMainMenu) levelsCompleted = 0;
        stage = toMainMenu ? Stage.MainMenu : Stage.Level;
        SceneManager.LoadScene(toMainMenu ? "Main Menu" : "Level " + (levelsCompleted + 1));
    }
}

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    // Host API: set once the level is built.
    public bool Generated;
    public LevelPoint LevelPathTruck;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
        foreach (LevelPoint point in FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
            if (!LevelPathPoints.Contains(point)) LevelPathPoints.Add(point);
    }
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    // Read by name.
    internal bool extractionPointActive;
    internal ExtractionPoint extractionPointCurrent;
    internal int extractionHaulGoal, currentHaul;
    internal int extractionPointsCompleted;
    // Every extraction point is done: the players head to the truck.
    internal bool allExtractionPointsCompleted;

    private void Awake() => instance = this;
}

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraImpact CameraImpact;

    private void Awake()
    {
        instance = this;
        foreach (PlayerAvatar player in FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (!PlayerList.Contains(player)) PlayerList.Add(player);
        if (!CameraShake) CameraShake = gameObject.AddComponent<CameraShake>();
        if (!CameraImpact) CameraImpact = gameObject.AddComponent<CameraImpact>();
    }
}
