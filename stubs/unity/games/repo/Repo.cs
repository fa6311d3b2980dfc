// Stand-in for R.E.P.O.'s Assembly-CSharp: plain state behind the members that the SackTrainer
// runner reads, writes and invokes, and a Level that the stand-in host loads as the game's scene.
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum LobbyType { Private, Public }

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public LobbyType lobbyType;
    internal static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public static class SemiFunc
{
    public static bool IsMasterClient() => true;
    public static bool RunIsLevel() => true;
    public static bool LevelGenDone() => true;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal = true;
    public bool deadSet;
    public PlayerHealth playerHealth;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 25f;

    // Running spends energy.
    private void Update() => EnergyCurrent = Math.Max(0f, EnergyCurrent - 2f * Time.deltaTime);
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 40;
    public int maxHealth = 100;
    public float invincibleTimer;
    public bool godMode;

    public void Heal(int amount, bool effect) => health = Math.Min(maxHealth, health + amount);
    public void InvincibleSet(float time) => invincibleTimer = time;
    private void Update() => invincibleTimer -= Time.deltaTime;
}

public static class Level
{
    public static void Load()
    {
        GameManager.instance = new GameObject().AddComponent<GameManager>();
        GameObject player = new GameObject();
        PlayerController.instance = player.AddComponent<PlayerController>();
        PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
        PlayerAvatar.instance.playerHealth = player.AddComponent<PlayerHealth>();
    }

    /// <summary>
    /// "public" moves the run to a public lobby; "private" to a private one that this player hosts
    /// in a hidden room.
    /// </summary>
    public static void Event(string name)
    {
        GameManager.multiplayer = true;
        GameManager.instance.lobbyType = name == "public" ? LobbyType.Public : LobbyType.Private;
        PhotonNetwork.CurrentRoom = new Room { IsVisible = name == "public" };
    }
}
