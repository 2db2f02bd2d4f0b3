/*
 * Builds an optional in-game settings page with BoneLib's BoneMenu that mirrors the
 * MelonPreferences entries held in Settings. TryBuild first checks that an assembly named BoneLib
 * is loaded, then Build creates a root page with sub-pages. Their toggles and sliders start from
 * each entry's current value and, on every change, write the entry back and save. Each created
 * element is recorded with a getter for its entry, so picking a preset can push the new values
 * into the menu through reflection. Settings.Init must have run first, because every helper reads
 * entry.Value.
 */
using System;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;

namespace GorePlus;

/// <summary>
/// In-game gore settings as a BoneLib BoneMenu page. The page is optional - without BoneLib everything
/// stays editable in MelonPreferences.cfg.
/// </summary>
internal static class Menu
{
    /// <summary>
    /// Red marks the root page, the presets page, the master switch and the Insane preset, Flesh
    /// marks most gore options, and White marks actions, sliders and debug items.
    /// </summary>
    private static readonly Color Red = new Color(0.85f, 0.08f, 0.08f);
    private static readonly Color Flesh = new Color(1f, 0.55f, 0.5f);
    private static readonly Color White = Color.white;

    // Created elements with a getter for their entry's value, so applying a preset can refresh the menu.
    private static readonly System.Collections.Generic.List<(object element, Func<object> value)> _bound = new();

    /// <summary>
    /// NoInlining keeps every BoneLib reference inside Build, so TryBuild can be compiled and run
    /// its IsLoaded check even when BoneLib is absent; BoneLib types are only resolved once Build
    /// itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Build()
    {
        var page = BoneLib.BoneMenu.Page.Root.CreatePage("Gore+", Red);

        // Each preset button runs Apply, which rewrites the stored values and then refreshes every
        // element bound further down.
        var presets = page.CreatePage("Presets", Red);
        presets.CreateFunction("Mild (also performance mode)", White, () => Apply("Mild"));
        presets.CreateFunction("Default", White, () => Apply("Default"));
        presets.CreateFunction("Brutal", Flesh, () => Apply("Brutal"));
        presets.CreateFunction("Insane", Red, () => Apply("Insane"));

        Toggle(page, "Gore+ enabled", Settings.Enabled, Red);
        Toggle(page, "Dismemberment", Settings.Dismemberment, Flesh);
        Toggle(page, "Blood", Settings.Blood, Flesh);
        Toggle(page, "Blood splatters", Settings.BloodSplatters, Flesh);
        Toggle(page, "Heads can come off", Settings.AllowHeads, Flesh);
        Toggle(page, "Cut in half (waist)", Settings.TorsoCuts, Flesh);
        Toggle(page, "Bleeding wounds", Settings.WoundBleeding, Flesh);
        Toggle(page, "Blood pools", Settings.BloodPools, Flesh);
        Toggle(page, "Stump caps", Settings.StumpCaps, Flesh);
        Toggle(page, "Bullet gore", Settings.BulletGore, Flesh);
        Toggle(page, "Fusion sync", Settings.FusionSync, Flesh);
        // Blood.FadeAll is passed as a plain action, so this element is never added to _bound and
        // presets leave it alone.
        page.CreateFunction("Clean up blood", White, Blood.FadeAll);

        var extra = page.CreatePage("Extra gore", Flesh);
        Toggle(extra, "Gore sounds", Settings.GoreSounds, Flesh);
        // Slider arguments are step, min and max in that order: here the volume moves in 0.1 steps
        // between 0 and 1.
        Slider(extra, "Gore volume", Settings.GoreVolume, 0.1f, 0f, 1f);
        Toggle(extra, "Blood on NPC bodies", Settings.BodyBlood, Flesh);
        Toggle(extra, "Blood on weapons", Settings.WeaponBlood, Flesh);
        Slider(extra, "Weapon blood seconds", Settings.WeaponBloodSeconds, 10f, 10f, 300f);
        Toggle(extra, "Blood on your hands", Settings.HandBlood, Flesh);
        Toggle(extra, "Blood on your screen", Settings.ScreenBlood, Flesh);
        Toggle(extra, "Hanging limbs", Settings.HangingLimbs, Flesh);
        Toggle(extra, "Guts on waist cuts", Settings.Organs, Flesh);
        Toggle(extra, "Head wounds", Settings.HeadWounds, Flesh);
        Toggle(extra, "Precise blade cuts", Settings.PreciseCuts, Flesh);

        var reactions = page.CreatePage("NPC reactions", Flesh);
        Toggle(reactions, "Legless NPCs collapse", Settings.CrippledNpcs, Flesh);
        Toggle(reactions, "Bleed out", Settings.BleedOut, Flesh);
        Slider(reactions, "Bleed out seconds", Settings.BleedOutSeconds, 5f, 5f, 120f);

        var tuning = page.CreatePage("Dismember tuning", Flesh);
        Slider(tuning, "Blade one-hit (x limb HP)", Settings.BladeSeverFraction, 0.05f, 0.05f, 2f);
        Slider(tuning, "Blunt one-hit (x limb HP)", Settings.BluntSeverFraction, 0.1f, 0.1f, 5f);
        Slider(tuning, "Total damage (x limb HP)", Settings.CumulativeSeverFraction, 0.05f, 0.1f, 5f);
        Slider(tuning, "Waist cut (x limb HP)", Settings.TorsoSeverFraction, 0.05f, 0.1f, 3f);
        Slider(tuning, "Headshot explode (x limb HP)", Settings.HeadExplodeFraction, 0.05f, 0.05f, 3f);
        Slider(tuning, "Limb explode (x limb HP)", Settings.LimbExplodeFraction, 0.1f, 0.1f, 5f);
        Slider(tuning, "Dead body multiplier", Settings.DeadDamageMultiplier, 0.25f, 1f, 5f);

        var blood = page.CreatePage("Blood tuning", Flesh);
        Slider(blood, "Blood amount", Settings.BloodAmount, 0.25f, 0f, 4f);
        Slider(blood, "Stump bleed seconds", Settings.StumpBleedSeconds, 1f, 0f, 30f);
        Slider(blood, "Splatter lifetime (0 = forever)", Settings.SplatterLifetime, 15f, 0f, 600f);
        IntSlider(blood, "Max splatters", Settings.MaxSplatters, 10, 10, 500);
        IntSlider(blood, "Gib count", Settings.GibCount, 1, 0, 40);

        var perf = page.CreatePage("Performance", Flesh);
        IntSlider(perf, "Max flesh chunks", Settings.MaxGibs, 10, 0, 400);
        IntSlider(perf, "Max bleeding stumps", Settings.MaxBleeders, 5, 0, 150);
        IntSlider(perf, "Max blood bursts / sec", Settings.MaxBurstsPerSecond, 5, 5, 120);
        // MaxSplatters already has a slider on the Blood tuning page; both elements are bound to
        // the same entry, so a preset refreshes both.
        IntSlider(perf, "Max splatters", Settings.MaxSplatters, 10, 10, 500);

        var debug = page.CreatePage("Debug", White);
        Toggle(debug, "Log hits (console)", Settings.LogHits, White);
        Toggle(debug, "Debug log", Settings.DebugLog, White);
    }

    private static void Toggle(BoneLib.BoneMenu.Page page, string label, MelonPreferences_Entry<bool> entry, Color color)
    {
        // The element is stored beside a getter for the entry, not a copy of its value, so Apply
        // later reads whatever the preset wrote. Every menu change is saved at once.
        _bound.Add((page.CreateBool(label, color, entry.Value, v => { entry.Value = v; Settings.Save(); }), () => entry.Value));
    }

    private static void Slider(BoneLib.BoneMenu.Page page, string label, MelonPreferences_Entry<float> entry, float step, float min, float max)
    {
        _bound.Add((page.CreateFloat(label, White, entry.Value, step, min, max, v => { entry.Value = v; Settings.Save(); }), () => entry.Value));
    }

    private static void IntSlider(BoneLib.BoneMenu.Page page, string label, MelonPreferences_Entry<int> entry, int step, int min, int max)
    {
        _bound.Add((page.CreateInt(label, White, entry.Value, step, min, max, v => { entry.Value = v; Settings.Save(); }), () => entry.Value));
    }

    private static void Apply(string preset)
    {
        // The preset has to be applied before the loop, because each getter reads the entry's new
        // value. An element without a Value property is skipped, and an exception on one element
        // is swallowed so the rest still refresh.
        Settings.ApplyPreset(preset);
        // Refresh every element so the menu shows the preset values.
        foreach (var (element, value) in _bound)
            try { element?.GetType().GetProperty("Value")?.SetValue(element, value()); } catch { }
    }

    public static void TryBuild()
    {
        // Any exception from Build, including one from entries that are still null, is logged as a
        // warning instead of propagating; elements created before the failure stay on the page.
        try
        {
            // The assembly name is checked before any BoneLib type is touched; without it a hint
            // is logged and nothing is built.
            if (!IsLoaded("BoneLib")) { Core.Log.Msg("BoneLib not found: no in-game menu, use MelonPreferences.cfg."); return; }
            Build();
            Core.Log.Msg("BoneMenu page added: Gore+");
        }
        catch (Exception e) { Core.Log.Warning("Couldn't build the BoneMenu page: " + e.Message); }
    }

    internal static bool IsLoaded(string assemblyName)
    {
        // Compares the simple name exactly, case included, against each assembly already loaded in
        // the current AppDomain; one loaded later is not seen.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == assemblyName) return true;
        return false;
    }

}
