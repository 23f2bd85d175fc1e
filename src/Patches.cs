using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace JalmeNex;

// ======================================================================
//  Harmony patches.
// ======================================================================

[HarmonyPatch]
internal static class Patches
{
    static bool prefabRegistered;

    // Register the network prefab AFTER the AssetBundle has been built.
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    static void GameNetworkManagerStart(GameNetworkManager __instance)
    {
        try
        {
            // Registration needs the built prefab; if the bundle could not be built, nothing is
            // registered and nothing is logged here.
            if (!MJAssets.EnsureBuilt())
            {
                return; // stays silent
            }
            NetworkManager nm = __instance.GetComponent<NetworkManager>();
            if (nm == null)
            {
                nm = NetworkManager.Singleton;
            }
            if (nm == null)
            {
                Plugin.Log.LogError("No NetworkManager found; the enemy cannot be registered.");
                return;
            }
            // Checked only after the NetworkManager lookup, so a missing manager is logged on
            // every Start; once the prefabs are added, later Starts return here and never add them
            // twice.
            if (prefabRegistered)
            {
                return;
            }
            nm.AddNetworkPrefab(MJAssets.Prefab);
            if (MJAssets.ScPrefab != null)
            {
                nm.AddNetworkPrefab(MJAssets.ScPrefab);
            }
            // Set only after both adds succeed; if AddNetworkPrefab throws, the flag stays false
            // and the next Start retries.
            prefabRegistered = true;
            Plugin.Log.LogInfo("Network prefabs registered"
                + (MJAssets.ScPrefab != null ? " (both Michaels)." : " (Smooth Criminal unavailable)."));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not register the network prefab: " + e);
        }
    }

    // StartOfRound.Awake runs once when the game scene loads (StartOfRound
    // is a persistent network object).
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    static void StartOfRoundAwake(StartOfRound __instance)
    {
        try
        {
            // Show state is cleared before anything else, so no player stays marked as taken when
            // a new game scene loads.
            MJShow.ResetAll();
            Plugin.RegisterLevels(__instance, true);
            MJNet.Register();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Level registration failed: " + e);
        }
    }

    // ---- One show at a time --------------------------------------------

    // EnemyAI.PlayerIsTargetable is the gate every outside system uses to
    // decide who else an enemy may lock onto.  A player already taken by a
    // show is hidden from everyone else.
    [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
    [HarmonyPostfix]
    static void PlayerIsTargetable(PlayerControllerB playerScript, ref bool __result)
    {
        // Runs after the game's own check and only ever turns a true into false; a player the game
        // already rejects is left alone.
        if (__result && MJShow.IsTaken(playerScript))
        {
            __result = false;
        }
    }

    // ---- Spawn weights --------------------------------------------------

    // Other mods add their enemies while the scene loads, normally in their
    // own hook on LoadNewLevel.  Re-reading the weight table just before the
    // round is planned makes the chance independent of which mod loaded
    // first.
    [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
    [HarmonyPrefix]
    static void BeforeLoadNewLevel()
    {
        try
        {
            // The false argument separates this refresh from the scene-load registrations, which
            // pass true.
            Plugin.RegisterLevels(StartOfRound.Instance, false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Spawn weight refresh failed: " + e);
        }
    }

    // A second registration point in case Awake already ran without the
    // scene being ready (editor-style reloads).
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    static void StartOfRoundStart(StartOfRound __instance)
    {
        try
        {
            // Same calls as in Awake; RegisterLevels and MJNet.Register are run twice per scene
            // load when both hooks fire.
            Plugin.RegisterLevels(__instance, true);
            MJNet.Register();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Level registration failed: " + e);
        }
    }
}
