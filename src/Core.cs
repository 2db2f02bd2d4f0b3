/*
 * Hooks the mod into MelonLoader's lifecycle: on init it stores the logger and loads settings,
 * after late init it builds the menu and the Fusion bridge, each frame it updates blood, stains
 * and dismemberment, and on every scene load it resets those three. Two Harmony postfixes pass NPC
 * damage and pool despawns to Dismember. Errors are logged, not rethrown.
 */
using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

[assembly: MelonInfo(typeof(GorePlus.Core), "Gore+", "1.1.0", "Alex Marlow")]

namespace GorePlus;

public class Core : MelonMod
{
    internal static MelonLogger.Instance Log = null!;

    // Feature-scoped logger: gated on the localDebugLog setting, and per-feature-capped
    // so permanent diagnostics never spam the log. Any feature can add one-off tracing
    // by calling Core.Trace("name", "msg").
    private static readonly System.Collections.Generic.Dictionary<string, int> _traceCounts = new();
    internal static void Trace(string feature, string msg)
    {
        // The null check lets Trace run before Settings.Init has created the setting.
        if (Settings.DebugLog == null || !Settings.DebugLog.Value) return;
        _traceCounts.TryGetValue(feature, out int n);
        // Each feature gets at most five lines per session, so a sixth call sees n=5 and returns;
        // counts are never reset.
        if (n >= 5) return;
        _traceCounts[feature] = n + 1;
        Log.Msg($"[{feature}] {msg}");
    }

    internal static void Debug(string msg)
    {
        if (Settings.DebugLog != null && Settings.DebugLog.Value) Log.Msg(msg);
    }

    public override void OnInitializeMelon()
    {
        // Log is assigned first because Trace, Debug and the patches all write through it.
        Log = LoggerInstance;
        Settings.Init();
        Log.Msg("Gore+ loaded: NPC dismemberment and blood. Settings: BoneMenu > Gore+ "
            + "or UserData/MelonPreferences.cfg [GorePlus]");
    }

    public override void OnLateInitializeMelon()
    {
        Menu.TryBuild();
        FusionBridge.Init();
    }

    public override void OnUpdate()
    {
        // One try wraps all three updates, so an exception in Blood.Update also skips Stains and
        // Dismember for that frame.
        try { Blood.Update(); Stains.Update(); Dismember.Update(); }
        catch (System.Exception e) { Log.Error($"Blood.Update failed: {e.Message}"); }
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        Dismember.OnSceneChanged();
        Blood.OnSceneChanged();
        Stains.OnSceneChanged();
    }
}

[HarmonyPatch(typeof(SubBehaviourHealth), "TakeDamage")]
static class TakeDamagePatch
{
    static void Postfix(SubBehaviourHealth __instance, int m, Attack attack)
    {
        // The catch keeps a failure here from escaping into the game's TakeDamage call.
        try { Dismember.OnNpcHit(__instance, m, attack); }
        catch (System.Exception e) { Core.Log.Error($"OnNpcHit failed: {e}"); }
    }
}

[HarmonyPatch(typeof(Il2CppSLZ.Marrow.Pool.Poolee), "OnDespawnEvent")]
static class PooleeDespawnPatch
{
    static void Postfix(Il2CppSLZ.Marrow.Pool.Poolee __instance)
    {
        try { Dismember.OnPooleeDespawn(__instance); }
        catch (System.Exception e) { Core.Log.Error($"OnPooleeDespawn failed: {e}"); }
    }
}
