// Stand-in for Subnautica's (and Below Zero's) Assembly-CSharp: the player and its health, oxygen
// and survival components, behind the members that the SackTrainer runner reads, writes and
// invokes, and a Level that the stand-in host loads as the game's scene.
using System;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player main;
}

public class LiveMixin : MonoBehaviour
{
    public float health = 40f;
    public float maxHealth = 100f;
    public bool invincible;

    public void AddHealth(float amount) => health = Math.Min(maxHealth, health + amount);
}

public class OxygenManager : MonoBehaviour
{
    private float oxygen = 20f;

    public float GetOxygenAvailable() => oxygen;
    public float GetOxygenCapacity() => 45f;
    public void AddOxygen(float amount) => oxygen = Math.Min(GetOxygenCapacity(), oxygen + amount);
    // Under water, oxygen runs out.
    private void Update() => oxygen = Math.Max(0f, oxygen - Time.deltaTime);
}

public class Survival : MonoBehaviour
{
    public float food = 30f;
    public float water = 25f;
}

public static class Level
{
    public static void Load()
    {
        GameObject player = new GameObject();
        Player.main = player.AddComponent<Player>();
        player.AddComponent<LiveMixin>();
        player.AddComponent<OxygenManager>();
        player.AddComponent<Survival>();
    }
}
