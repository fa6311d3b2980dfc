/*
 * Connects a local command channel to a running game by reflection, for one game profile chosen at
 * start-up. Initialize picks that profile's command letters, installs any Harmony hooks the
 * profile needs, opens the channel with Apply as its handler, and adds Update to the Unity player
 * loop. Update runs every frame, and at most every 0.15 real seconds it re-applies the assist
 * refill and polls the channel. Apply sends each command character to the profile's handler, which
 * finds game objects by reflection, changes health, supplies, timer or speed, and returns a reply
 * that starts with "ready|" or is a word such as "world", "solo" or "error". God mode and assist
 * live in shared static fields that GodState, AssistState, ClearGodMode and the hooks all read and
 * write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

internal static class SackTrainerRunner
{
    /// <summary>
    /// DeclaredOnly means lookups that pass these flags do not find members inherited from a base
    /// class.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static |
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// These are only read for the "parsecs" profile; each one is topped up, and its count goes
    /// into the reply in this order.
    /// </summary>
    private static readonly string[] MaterialIds = { "resource_chemical", "resource_mineral", "resource_power" };

    private static LocalGameChannel channel;
    private static string profile;
    private static bool background;
    /// <summary>
    /// Real-time timestamp; Update skips polling until Time.realtimeSinceStartup reaches it.
    /// </summary>
    private static float nextPoll;
    private static ManualLogSource logger;
    /// <summary>
    /// The player whose max speed was last captured, with that captured base speed; speed changes
    /// and the reported multiplier are always measured against this base.
    /// </summary>
    private static UnityEngine.Object wereCleanerPlayer;
    private static float wereCleanerSpeed;
    /// <summary>
    /// Result of InstallGodHooks; while it is false, GodState returns an empty suffix and god mode
    /// cannot be turned on.
    /// </summary>
    private static bool godHooksReady;
    private static bool godEnabled;
    private static bool assistEnabled;
    /// <summary>
    /// The object and bool field that god mode forced to true, and the field's earlier value, which
    /// ClearGodMode writes back.
    /// </summary>
    private static UnityEngine.Object godTarget;
    private static FieldInfo godField;
    private static bool godPrevious;
    private static MethodInfo repoMultiplayer;
    private static MethodInfo repoHost;
    private static FieldInfo repoGame;
    private static FieldInfo repoLobby;
    private static PropertyInfo repoRoom;
    private static PropertyInfo repoRoomVisible;
    private static FieldInfo wereTimer;
    private static FieldInfo wereStopped;
    private static FieldInfo wereLevel;
    private static PropertyInfo werePregame;
    private static PropertyInfo wereCleanup;
    private static Type werePlayerType;
    private static PropertyInfo crewDeath;
    private static PropertyInfo crewCaptainLoses;
    private static PropertyInfo crewCaptain;

    /// <summary>
    /// Must run before anything else, because it sets the profile and logger that every other
    /// method reads and hooks the scene and quit events. The channel directory is separate for each
    /// process id under local application data.
    /// </summary>
    internal static void Initialize(string game, int pid, ManualLogSource log)
    {
        profile = game;
        logger = log;
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SackTrainer", "Live", pid.ToString());
        // Each known profile picks its own command letters and unknown profiles share the last
        // set; "gd" is appended before they reach the channel.
        string commands = profile == "repo" ? "qaeirjuv" : profile == "werecleaner" ? "qabfnruv" : profile == "parsecs" ? "qafkmrl" : profile == "seconds" ? "qafkwrl" : "qaofwruv";
        // Hooks are installed before the channel is built, so the reflected fields that Apply
        // relies on are set first.
        godHooksReady = InstallGodHooks();
        channel = new LocalGameChannel(directory, profile, commands + "gd", Apply, error => logger.LogWarning(error), null);
        // The old value is kept so Shutdown can restore it; forcing true keeps the player loop,
        // and so the polling, running while the window is unfocused.
        background = Application.runInBackground;
        Application.runInBackground = true;
        InstallLoop();
        // InstallLoop runs again on every scene load; its duplicate check keeps the loop to a
        // single entry.
        SceneManager.sceneLoaded += (_, __) => InstallLoop();
        // Any forced god flag is restored and assist is switched off, so neither carries into the
        // next scene.
        SceneManager.activeSceneChanged += (_, __) => { ClearGodMode(); assistEnabled = false; };
        Application.quitting += Shutdown;
        logger.LogInfo("Puente de SackTrainer listo para " + profile);
    }

    /// <summary>
    /// Appends Update as a child of the Update phase of the current player loop, and returns
    /// without change if an entry of this type is already there or no Update phase exists.
    /// </summary>
    private static void InstallLoop()
    {
        PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
        for (int i = 0; i < root.subSystemList.Length; i++)
        {
            PlayerLoopSystem child = root.subSystemList[i];
            if (child.type != typeof(UnityEngine.PlayerLoop.Update)) continue;
            List<PlayerLoopSystem> systems = new List<PlayerLoopSystem>(child.subSystemList);
            if (systems.Exists(system => system.type == typeof(SackTrainerRunner))) return;
            systems.Add(new PlayerLoopSystem { type = typeof(SackTrainerRunner), updateDelegate = Update });
            // PlayerLoopSystem is a struct, so the edited child must be written back into the root
            // array and the root set again for the change to take effect.
            child.subSystemList = systems.ToArray();
            root.subSystemList[i] = child;
            PlayerLoop.SetPlayerLoop(root);
            return;
        }
    }

    private static void Shutdown()
    {
        // A null channel means Initialize never finished, so there is nothing to restore.
        if (channel == null) return;
        Application.runInBackground = background;
        ClearGodMode();
        channel.Close();
        logger.LogInfo("Puente de SackTrainer cerrado.");
    }

    private static void Update()
    {
        // This check is not throttled, so repo god mode is dropped on the first frame that
        // RepoAllowed fails, before any poll.
        if (godEnabled && profile == "repo" && !RepoAllowed(repoGame?.GetValue(null) as UnityEngine.Object)) ClearGodMode();
        if (channel == null || Time.realtimeSinceStartup < nextPoll) return;
        // Example: a poll at 10.00 s allows the next one at 10.15 s, whatever the frame rate.
        nextPoll = Time.realtimeSinceStartup + 0.15f;
        // Assist repeats the energy refill ('e') on repo or the oxygen refill ('o') elsewhere on
        // every poll. A reply without "ready|" or any exception turns assist off. Werecleaner is
        // left out because its assist works through the KeepClock hook.
        if (assistEnabled && profile != "werecleaner")
        {
            try { char command = profile == "repo" ? 'e' : 'o'; if (!Apply(command).StartsWith("ready|", StringComparison.Ordinal)) assistEnabled = false; }
            catch (Exception error) { assistEnabled = false; logger.LogWarning(error); }
        }
        channel.Poll();
    }

    /// <summary>
    /// Profiles without their own case, including "parsecs" and "seconds", fall through to
    /// Supplies.
    /// </summary>
    private static string Apply(char command)
    {
        switch (profile)
        {
            case "repo": return Repo(command);
            case "werecleaner": return Timer(command);
            case "subnautica": case "belowzero": return Subnautica(command);
            default: return Supplies(command);
        }
    }

    /// <summary>
    /// Returns whether the profile's reflected members and patches are ready. For repo it only
    /// looks up members and patches nothing. Profiles with no branch here return true with nothing
    /// patched. Type.GetType with throwOnError set throws on a missing type; the catch then removes
    /// every patch under this Harmony id and returns false.
    /// </summary>
    private static bool InstallGodHooks()
    {
        Harmony harmony = new Harmony("sacktrainer.live.godmode");
        try
        {
            if (profile == "repo")
            {
                Type gameType = Type.GetType("GameManager, Assembly-CSharp", true);
                repoGame = gameType.GetField("instance", Members);
                repoMultiplayer = gameType.GetMethod("Multiplayer", Members);
                repoLobby = gameType.GetField("lobbyType", Members);
                repoHost = Type.GetType("SemiFunc, Assembly-CSharp", true).GetMethod("IsMasterClient", Members);
                // This lookup does not throw, so without Photon repoRoom stays null and
                // RepoAllowed refuses private multiplayer sessions.
                repoRoom = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking")?.GetProperty("CurrentRoom", Members);
                repoRoomVisible = repoRoom?.PropertyType.GetProperty("IsVisible", Members);
                return repoMultiplayer != null && repoGame != null;
            }
            if (profile == "werecleaner")
            {
                Type gameType = Type.GetType("GameManager, Assembly-CSharp", true);
                Type detectionType = Type.GetType("NPCDetection, Assembly-CSharp", true);
                werePlayerType = Type.GetType("Player, Assembly-CSharp", true);
                wereTimer = AccessTools.Field(gameType, "timer");
                wereStopped = AccessTools.Field(gameType, "stopTimer");
                wereLevel = AccessTools.Field(gameType, "levelMetadata");
                werePregame = AccessTools.Property(gameType, "isInPregame");
                wereCleanup = AccessTools.Property(wereLevel.FieldType, "IsDarylCleanup");
                if (wereTimer == null || wereStopped == null || werePregame == null || wereCleanup == null) return false;
                // KeepClock runs as a prefix before each GameManager.Update, and HideFromNpc as a
                // postfix after each detection list update.
                harmony.Patch(AccessTools.Method(gameType, "Update"), prefix: Hook("KeepClock"));
                harmony.Patch(AccessTools.Method(detectionType, "UpdateDetectionList"), postfix: Hook("HideFromNpc"));
            }
            if (profile == "parsecs" || profile == "seconds")
            {
                Type characterType = Type.GetType("RG.Parsecs.Survival.RuntimeCharacterData, Assembly-CSharp-firstpass", true);
                Type statusType = Type.GetType("RG.Parsecs.Survival.CharacterStatus, Assembly-CSharp-firstpass", true);
                crewDeath = AccessTools.Property(statusType, "IsDead");
                crewCaptainLoses = AccessTools.Property(statusType, "EndsGameIfCaptainHasIt");
                crewCaptain = AccessTools.Property(characterType, "IsCaptain");
                if (crewDeath == null || crewCaptainLoses == null || crewCaptain == null) return false;
                // The patch targets the AddStatus overload that takes exactly one CharacterStatus
                // argument.
                harmony.Patch(AccessTools.Method(characterType, "AddStatus", new Type[] { statusType }), prefix: Hook("ProtectCrew"));
            }
            return true;
        }
        catch (Exception error) { harmony.UnpatchAll(harmony.Id); logger.LogWarning(error); return false; }
    }

    /// <summary>
    /// Wraps a static method of this class, found by name, so Harmony can use it as a patch.
    /// </summary>
    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(AccessTools.Method(typeof(SackTrainerRunner), name));
    }

    /// <summary>
    /// Harmony prefix on AddStatus; returning false skips the original call. With god mode on, it
    /// blocks a status whose IsDead is true, and a status that ends the game for a captain when the
    /// character is the captain. Example: not dead, IsCaptain true, EndsGameIfCaptainHasIt true
    /// gives false, so the status is never added.
    /// </summary>
    private static bool ProtectCrew(object __instance, object __0)
    {
        return !godEnabled || __0 == null || (!(bool)crewDeath.GetValue(__0, null) &&
            (!(bool)crewCaptain.GetValue(__instance, null) || !(bool)crewCaptainLoses.GetValue(__0, null)));
    }

    /// <summary>
    /// Harmony prefix on GameManager.Update that adds this frame's deltaTime to the timer when god
    /// mode or assist is on. It does nothing while the timer is stopped, in pregame, on a cleanup
    /// level, or at zero or below. It returns void, so the original Update still runs.
    /// </summary>
    private static void KeepClock(object __instance)
    {
        if (!(godEnabled || assistEnabled) || (bool)wereStopped.GetValue(__instance) ||
            (bool)werePregame.GetValue(__instance, null)) return;
        object level = wereLevel.GetValue(__instance);
        if (level != null && !(bool)wereCleanup.GetValue(level, null) && (float)wereTimer.GetValue(__instance) > 0f)
            wereTimer.SetValue(__instance, (float)wereTimer.GetValue(__instance) + Time.deltaTime);
    }

    /// <summary>
    /// Harmony postfix that removes the player from the NPC's detected items while god mode is on.
    /// </summary>
    private static void HideFromNpc(IDictionary ___detectedItems)
    {
        if (!godEnabled || ___detectedItems == null) return;
        object player = null;
        foreach (object key in ___detectedItems.Keys)
        {
            Component component = key as Component;
            // The second test uses Unity's bool operator, so destroyed components are skipped. The
            // loop breaks before Remove because a dictionary cannot change while it is being
            // enumerated.
            if (component != null && component && component.GetComponent(werePlayerType) != null) { player = key; break; }
        }
        if (player != null) ___detectedItems.Remove(player);
    }

    private static void ClearGodMode()
    {
        // The old value is written back only if the field is still true; with no target, only the
        // flags are reset.
        if (godTarget && (bool)godField.GetValue(godTarget)) godField.SetValue(godTarget, godPrevious);
        godTarget = null; godField = null; godEnabled = false;
    }

    /// <summary>
    /// 'g' turns god mode on and 'd' turns it off; any other command only reports the state. A
    /// target with a missing or non-bool field returns an empty suffix. With no target, god mode is
    /// just the flag the hooks read.
    /// </summary>
    private static string GodState(char command, UnityEngine.Object target = null, FieldInfo field = null)
    {
        if (!godHooksReady || (target && (field == null || field.FieldType != typeof(bool)))) return "";
        // Moving to a different target first restores the old one, so at most one field is ever
        // forced.
        if (godTarget && godTarget != target) ClearGodMode();
        if (command == 'd') ClearGodMode();
        if (command == 'g' && !godEnabled)
        {
            // Example: godMode is false, so 'g' saves false, sets it true and replies "|god:1"; a
            // later 'd' writes false back.
            if (target) { godPrevious = (bool)field.GetValue(target); field.SetValue(target, true); godField = field; godTarget = target; }
            godEnabled = true;
        }
        // If the game has reset the forced field to false, god mode is dropped, so the reply shows
        // the real state.
        if (godTarget && !(bool)godField.GetValue(godTarget)) ClearGodMode();
        return godEnabled ? "|god:1" : "|god:0";
    }

    /// <summary>
    /// Needs an end-of-day manager in the scene, item and crew managers, and at least one living
    /// crew member; any gap returns "world". The reply lists food, then water unless the profile is
    /// "parsecs", then for "parsecs" the three material counts, then the god suffix and no assist
    /// suffix.
    /// </summary>
    private static string Supplies(char command)
    {
        Type dayType = Type.GetType("RG.Parsecs.Survival.EndOfDayManager, Assembly-CSharp-firstpass");
        Type itemType = Type.GetType("RG.Parsecs.Survival.ItemManager, Assembly-CSharp-firstpass");
        Type crewType = Type.GetType("RG.Parsecs.Survival.CharacterManager, Assembly-CSharp-firstpass");
        if (dayType == null || itemType == null || crewType == null) return "error";
        if (UnityEngine.Object.FindObjectOfType(dayType) == null) return "world";
        UnityEngine.Object items = UnityEngine.Object.FindObjectOfType(itemType);
        UnityEngine.Object crew = UnityEngine.Object.FindObjectOfType(crewType);
        if (items == null || crew == null) return "world";
        object roster = crewType.GetMethod("GetCharacterList").Invoke(crew, null);
        if (roster == null || (int)roster.GetType().GetMethod("GetLiveCharactersCount").Invoke(roster, null) <= 0) return "world";
        string[] inventory = profile == "parsecs" ? new[] { "item_food" } : new[] { "item_food", "item_water" };
        // List order sets the reply order, and index 0 (food) is the entry that 'f' refills, while
        // the others respond to 'w'.
        List<(object item, object runtime, PropertyInfo amount, MethodInfo add)> storage = new List<(object, object, PropertyInfo, MethodInfo)>();
        foreach (var itemId in inventory)
        {
            object item = itemType.GetMethod("GetItem").Invoke(items, new object[] { itemId });
            object runtime = item?.GetType().GetProperty("RuntimeData")?.GetValue(item, null);
            PropertyInfo amount = runtime?.GetType().GetProperty("Amount");
            MethodInfo add = item?.GetType().GetMethod("Add", new[] { typeof(float) });
            if (runtime == null || amount == null || add == null) return "world";
            storage.Add((item, runtime, amount, add));
        }
        object resources = null;
        MethodInfo addResource = null;
        var materials = new List<(object entry, FieldInfo amount, object key)>();
        if (profile == "parsecs")
        {
            resources = itemType.GetMethod("GetPlayerResources").Invoke(items, null);
            MethodInfo find = resources?.GetType().GetMethod("GetGameResourceById");
            addResource = resources?.GetType().GetMethod("AddResource");
            if (find == null || addResource == null) return "world";
            foreach (string id in MaterialIds)
            {
                object entry = find.Invoke(resources, new object[] { id });
                FieldInfo amount = entry?.GetType().GetField("Amount", Members);
                object key = entry?.GetType().GetField("Resource", Members)?.GetValue(entry);
                if (amount == null || key == null) return "world";
                materials.Add((entry, amount, key));
            }
        }
        // 'k', 'l' and 'r' make sure a medkit is present: a numeric Amount is raised to 5, while a
        // flag-only kit gets one Add() call and returns "error" if it is still unavailable.
        if (command == 'k' || command == 'l' || command == 'r')
        {
            object medkit = itemType.GetMethod("GetItem").Invoke(items, new object[] { "item_medkit" });
            object runtime = medkit?.GetType().GetProperty("RuntimeData")?.GetValue(medkit, null);
            if (runtime == null) return "error";
            PropertyInfo meds = runtime.GetType().GetProperty("Amount");
            if (meds != null)
            {
                float value = (float)meds.GetValue(runtime, null);
                if (value < 5f) medkit.GetType().GetMethod("Add", new[] { typeof(float) }).Invoke(medkit, new object[] { 5f - value });
            }
            else
            {
                PropertyInfo available = runtime.GetType().GetProperty("IsAvailable");
                if (available == null) return "error";
                if (!(bool)available.GetValue(runtime, null))
                    medkit.GetType().GetMethod("Add", Type.EmptyTypes).Invoke(medkit, null);
                if (!(bool)available.GetValue(runtime, null)) return "error";
            }
        }
        // Example: with 'a', food at 12 gets Add(8) to reach 20; food at 30 is left alone, since
        // refills never lower a value.
        int target = command == 'l' ? 50 : 20;
        List<string> states = new List<string>();
        foreach (var (entry, runtime, amount, add) in storage)
        {
            float value = (float)amount.GetValue(runtime, null);
            // 'a', 'l' and 'r' refill every entry, while 'f' or 'w' refill only the entry matching
            // its position.
            if ((command == 'a' || command == 'l' || command == 'r' || command == (storage.IndexOf((entry, runtime, amount, add)) == 0 ? 'f' : 'w')) && value < target) add.Invoke(entry, new object[] { target - value });
            states.Add(((float)amount.GetValue(runtime, null)).ToString("0.##", CultureInfo.InvariantCulture));
        }
        foreach (var material in materials)
        {
            int value = (int)material.amount.GetValue(material.entry);
            // Materials also respond to 'm'; example: 7 units with 'a' calls AddResource(key, 13).
            if ((command == 'a' || command == 'l' || command == 'm' || command == 'r') && value < target) addResource.Invoke(resources, new object[] { material.key, target - value });
            states.Add(((int)material.amount.GetValue(material.entry)).ToString(CultureInfo.InvariantCulture));
        }
        return "ready|" + string.Join("|", states.ToArray()) + GodState(command);
    }

    /// <summary>
    /// Returns "world" and turns assist off when there is no game instance, the game is in pregame,
    /// or the timer is stopped. 'r' raises the timer to at least startTime, 'a' adds 60 seconds and
    /// 'b' adds 180. Example: 45 with 'b' becomes 225 and is reported as 225.
    /// </summary>
    private static string Timer(char command)
    {
        Type gameType = Type.GetType("GameManager, Assembly-CSharp");
        UnityEngine.Object game = gameType?.GetField("instance", Members)?.GetValue(null) as UnityEngine.Object;
        if (game == null || (bool)gameType.GetProperty("isInPregame", Members).GetValue(game, null) ||
            (bool)gameType.GetField("stopTimer", Members).GetValue(game)) { assistEnabled = false; return "world"; }
        FieldInfo field = gameType.GetField("timer", Members);
        float seconds = (float)field.GetValue(game);
        if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return "world";
        if (command == 'r')
        {
            object started = gameType.GetField("startTime", Members)?.GetValue(game);
            if (!(started is float) || (float)started <= 0f || float.IsInfinity((float)started) ||
                float.IsNaN((float)started)) return "world";
            seconds = Math.Max(seconds, (float)started);
            field.SetValue(game, seconds);
        }
        else if (command == 'a' || command == 'b')
        {
            seconds += command == 'a' ? 60f : 180f;
            field.SetValue(game, seconds);
        }
        // Hunt levels are those whose level data is not a cleanup. Off them assist is forced off,
        // and AssistState adds no suffix.
        object level = godHooksReady ? wereLevel.GetValue(game) : null;
        bool hunt = level != null && !(bool)wereCleanup.GetValue(level, null);
        if (!hunt) assistEnabled = false;
        Type playerType = Type.GetType("Player, Assembly-CSharp");
        UnityEngine.Object player = playerType?.GetField("instance", Members)?.GetValue(null) as UnityEngine.Object;
        FieldInfo speed = playerType?.GetField("maxSpeed", Members);
        // With no player, speed commands fail, but other commands still reply with the timer
        // alone.
        if (!player || speed == null)
        {
            if (command == 'f' || command == 'n') return "world";
            return "ready|" + Math.Ceiling(seconds).ToString(CultureInfo.InvariantCulture) + GodState(command) + AssistState(command, hunt);
        }
        // The base speed is captured once per player instance, so repeated 'f' does not compound.
        // Example: base 5, 'f' sets 10 and reports 2, 'n' sets 5 and reports 1.
        if (!ReferenceEquals(wereCleanerPlayer, player))
        {
            wereCleanerPlayer = player;
            wereCleanerSpeed = (float)speed.GetValue(player);
        }
        if (wereCleanerSpeed <= 0f) return "world";
        if (command == 'f' || command == 'n')
            speed.SetValue(player, wereCleanerSpeed * (command == 'f' ? 2f : 1f));
        return string.Format(CultureInfo.InvariantCulture, "ready|{0}|{1:0.##}", Math.Ceiling(seconds), (float)speed.GetValue(player) / wereCleanerSpeed) + GodState(command) + AssistState(command, hunt);
    }

    /// <summary>
    /// 'u' turns assist on and 'v' turns it off. When it is unavailable, the flag is left alone and
    /// the suffix is empty.
    /// </summary>
    private static string AssistState(char command, bool available = true)
    {
        if (!available) return "";
        if (command == 'u') assistEnabled = true; else if (command == 'v') assistEnabled = false;
        return assistEnabled ? "|assist:1" : "|assist:0";
    }

    /// <summary>
    /// True for single player. In multiplayer it is true only in a "Private" lobby where the local
    /// client is master and the Photon room exists and is not visible. Any missing game or method
    /// gives false.
    /// </summary>
    private static bool RepoAllowed(UnityEngine.Object game)
    {
        if (!game || repoMultiplayer == null) return false;
        if (!(bool)repoMultiplayer.Invoke(null, null)) return true;
        if (repoLobby?.GetValue(game)?.ToString() == "Private" &&
            repoHost?.Invoke(null, null) is bool host && host)
        {
            object room = repoRoom?.GetValue(null, null);
            return room != null && repoRoomVisible?.GetValue(room, null) is bool visible && !visible;
        }
        return false;
    }

    private static string Repo(char command)
    {
        Type semiFunc = Type.GetType("SemiFunc, Assembly-CSharp", true);
        Type avatarType = Type.GetType("PlayerAvatar, Assembly-CSharp", true);
        Type controllerType = Type.GetType("PlayerController, Assembly-CSharp", true);
        Type healthType = Type.GetType("PlayerHealth, Assembly-CSharp", true);
        UnityEngine.Object game = repoGame?.GetValue(null) as UnityEngine.Object;
        if (game == null || !game) return "world";
        // Outside an allowed session, any forced god field is restored before replying "solo".
        if (!RepoAllowed(game)) { ClearGodMode(); return "solo"; }
        UnityEngine.Object avatar = avatarType.GetField("instance", Members).GetValue(null) as UnityEngine.Object;
        UnityEngine.Object controller = controllerType.GetField("instance", Members).GetValue(null) as UnityEngine.Object;
        if (avatar == null || controller == null || !(bool)avatarType.GetField("isLocal", Members).GetValue(avatar) ||
            (bool)avatarType.GetField("deadSet", Members).GetValue(avatar) ||
            !((bool)semiFunc.GetMethod("RunIsLevel", Members, null, Type.EmptyTypes, null).Invoke(null, null)) ||
            !((bool)semiFunc.GetMethod("LevelGenDone", Members).Invoke(null, null))) return "world";
        UnityEngine.Object health = avatarType.GetField("playerHealth", Members).GetValue(avatar) as UnityEngine.Object;
        if (health == null || !health) return "world";
        FieldInfo currentHealth = healthType.GetField("health", Members);
        FieldInfo energy = controllerType.GetField("EnergyCurrent", Members);
        if (command == 'a' || command == 'j' || command == 'r')
        {
            // 'a', 'j' and 'r' heal by the gap to maxHealth; example: 60 of 100 calls Heal(40,
            // true).
            int missing = (int)healthType.GetField("maxHealth", Members).GetValue(health) - (int)currentHealth.GetValue(health);
            if (missing > 0) healthType.GetMethod("Heal", Members).Invoke(health, new object[] { missing, true });
        }
        // 'e', 'j' and 'r' set energy back to its EnergyStart value.
        if (command == 'e' || command == 'j' || command == 'r')
            energy.SetValue(controller, controllerType.GetField("EnergyStart", Members).GetValue(controller));
        FieldInfo invincibleTimer = healthType.GetField("invincibleTimer", Members);
        // 'i' gives 30 seconds of invincibility and 'j' gives 120, applied only when the current
        // timer is lower, so a longer one is kept.
        float target = command == 'j' ? 120f : 30f;
        if ((command == 'i' || command == 'j') && (float)invincibleTimer.GetValue(health) < target)
            healthType.GetMethod("InvincibleSet", Members).Invoke(health, new object[] { target });
        // The reply gives health, energy and the invincibility timer clamped at zero; god mode
        // forces the health component's godMode field.
        return string.Format(CultureInfo.InvariantCulture, "ready|{0}|{1:0.#}|{2:0.#}", currentHealth.GetValue(health), energy.GetValue(controller), Math.Max(0f, (float)invincibleTimer.GetValue(health))) + GodState(command, health, healthType.GetField("godMode", Members)) + AssistState(command);
    }

    /// <summary>
    /// Replies "solo" if any loaded plugin id contains "nitrox" or "multiplayer", or any loaded
    /// assembly name starts with "Nitrox". Otherwise it needs the player's health, oxygen and
    /// survival components and health above zero.
    /// </summary>
    private static string Subnautica(char command)
    {
        foreach (string id in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
        {
            if (id.IndexOf("nitrox", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("multiplayer", StringComparison.OrdinalIgnoreCase) >= 0)
            { ClearGodMode(); return "solo"; }
        }
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name.StartsWith("Nitrox", StringComparison.OrdinalIgnoreCase)) { ClearGodMode(); return "solo"; }
        }
        Type playerType = Type.GetType("Player, Assembly-CSharp", true);
        // Player.main is read as a field first and as a property if the field is absent.
        object playerValue = playerType.GetField("main", Members)?.GetValue(null) ??
            playerType.GetProperty("main", Members)?.GetValue(null, null);
        Component player = playerValue as Component;
        if (!player) return "world";
        Type healthType = Type.GetType("LiveMixin, Assembly-CSharp", true);
        Type oxygenType = Type.GetType("OxygenManager, Assembly-CSharp", true);
        Type survivalType = Type.GetType("Survival, Assembly-CSharp", true);
        Component health = player.GetComponent(healthType);
        Component oxygen = player.GetComponent(oxygenType);
        Component survival = player.GetComponent(survivalType);
        if (!health || !oxygen || !survival) return "world";
        FieldInfo current = healthType.GetField("health", Members);
        FieldInfo food = survivalType.GetField("food", Members);
        FieldInfo water = survivalType.GetField("water", Members);
        MethodInfo getOxygen = oxygenType.GetMethod("GetOxygenAvailable", Type.EmptyTypes);
        if (current == null || food == null || water == null || getOxygen == null) return "error";
        float healthValue = (float)current.GetValue(health);
        if (healthValue <= 0f) return "world";
        float healthMissing = 0f, oxygenMissing = 0f;
        MethodInfo addHealth = null, addOxygen = null;
        if (command == 'a' || command == 'r')
        {
            // maxHealth may be a property or a field, but it must be a float or the command fails.
            object maximum = healthType.GetProperty("maxHealth", Members)?.GetValue(health, null) ?? healthType.GetField("maxHealth", Members)?.GetValue(health);
            if (!(maximum is float)) return "error";
            healthMissing = (float)maximum - healthValue;
            addHealth = healthType.GetMethod("AddHealth", new[] { typeof(float) });
        }
        if (command == 'o' || command == 'r')
        {
            object capacity = oxygenType.GetMethod("GetOxygenCapacity", Type.EmptyTypes)?.Invoke(oxygen, null);
            if (!(capacity is float)) return "error";
            oxygenMissing = (float)capacity - (float)getOxygen.Invoke(oxygen, null);
            addOxygen = oxygenType.GetMethod("AddOxygen", new[] { typeof(float) });
        }
        // Both adder methods are checked before either refill runs, so a missing one changes
        // nothing.
        if ((healthMissing > 0f && addHealth == null) || (oxygenMissing > 0f && addOxygen == null)) return "error";
        if (healthMissing > 0f) addHealth.Invoke(health, new object[] { healthMissing });
        if (oxygenMissing > 0f) addOxygen.Invoke(oxygen, new object[] { oxygenMissing });
        // 'f', 'w' and 'r' raise food or water to 100 and never lower a higher value.
        if ((command == 'f' || command == 'r') && (float)food.GetValue(survival) < 100f) food.SetValue(survival, 100f);
        if ((command == 'r' || command == 'w') && (float)water.GetValue(survival) < 100f) water.SetValue(survival, 100f);
        // The reply gives health, oxygen, food and water, with food and water clamped at zero; god
        // mode forces LiveMixin's invincible field.
        return string.Format(CultureInfo.InvariantCulture, "ready|{0:0.#}|{1:0.#}|{2:0.#}|{3:0.#}",
            current.GetValue(health), getOxygen.Invoke(oxygen, null),
            Math.Max(0f, (float)food.GetValue(survival)), Math.Max(0f, (float)water.GetValue(survival))) + GodState(command, health, healthType.GetField("invincible", Members)) + AssistState(command);
    }
}
