// Stand-in for WereCleaner's Assembly-CSharp: the level timer, the player and an NPC that sees the
// player, behind the members that the SackTrainer runner reads, writes and patches, and a Level
// that the stand-in host loads as the game's scene.
using System.Collections.Generic;
using UnityEngine;

public class LevelMetadata
{
    public bool IsDarylCleanup { get; set; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public float timer = 240f;
    public float startTime = 300f;
    public bool stopTimer;
    public LevelMetadata levelMetadata = new LevelMetadata();
    public bool isInPregame { get; set; }

    private void Update()
    {
        if (!stopTimer && !isInPregame && timer > 0f) timer -= Time.deltaTime;
    }
}

public class Player : MonoBehaviour
{
    public static Player instance;
    public float maxSpeed = 4f;
}

public class NPCDetection : MonoBehaviour
{
    private readonly Dictionary<Component, float> detectedItems = new Dictionary<Component, float>();
    public bool spotted;

    // The player is always in this NPC's sight.
    private void UpdateDetectionList() => detectedItems[Player.instance] = 1f;

    private void Update()
    {
        detectedItems.Clear();
        UpdateDetectionList();
        spotted = detectedItems.Count > 0;
    }
}

public static class Level
{
    private static NPCDetection npc;

    public static void Load()
    {
        GameManager.instance = new GameObject().AddComponent<GameManager>();
        Player.instance = new GameObject().AddComponent<Player>();
        npc = new GameObject().AddComponent<NPCDetection>();
    }

    public static string State() => "spotted=" + npc.spotted;
}
