/*
 * Drives the BoneMenu pages: sub-page order, element presses writing their entries and saving the
 * cfg, the blood clean-up button, preset buttons refreshing menu values, and startup without
 * BoneLib.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using Xunit;

namespace GorePlus.Tests;

public class MenuTests
{
    /// <summary>
    /// Single throws if the root has no "Gore+" page or more than one.
    /// </summary>
    static Page Gore => (Page)Page.Root.Elements.Single(e => e.ElementName == "Gore+");
    /// <summary>
    /// A null page name means the top-level Gore+ page. Matching by both type and name lets two
    /// elements share a name if their types differ.
    /// </summary>
    static T El<T>(string page, string name) where T : Element =>
        (page == null ? Gore : (Page)Gore.Elements.Single(e => e.ElementName == page)).Elements.OfType<T>().First(e => e.ElementName == name);
    /// <summary>
    /// The cfg file is read again on every access, so each assert sees what was last saved.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UserData", "MelonPreferences.cfg"));

    [Fact]
    public void J3_PageHasItsSubPagesAndEachPressSetsItsEntryAndSaves()
    {
        Host.NewScene();
        var (toggle, slider, ints) = (El<BoolElement>(null, "Dismemberment"), El<FloatElement>("Dismember tuning", "Blade one-hit (x limb HP)"), El<IntElement>("Blood tuning", "Gib count"));
        (toggle.Value, slider.Value, ints.Value) = (true, 0.3f, 18);

        slider.Increment(); ints.Decrement(); toggle.Press();

        Assert.Equal(new[] { "Presets", "Extra gore", "NPC reactions", "Dismember tuning", "Blood tuning", "Performance", "Debug" },
            Gore.Elements.OfType<Page>().Select(p => p.ElementName));
        Assert.False(Settings.Dismemberment.Value);
        Assert.Equal(0.35f, Settings.BladeSeverFraction.Value, 4);
        Assert.Equal(17, Settings.GibCount.Value);
        Assert.Contains("Dismemberment = false", Cfg);
        Assert.Contains("BladeSeverFraction = 0.35", Cfg);
        Assert.Contains("GibCount = 17", Cfg);

        // A blade hit on the spine spreads splatters. These must then exist after 1 s.
        Body.Hits("Spine_M:Blade:1");
        Loader.Run(1f);
        Assert.NotEqual(0, Body.Count("GorePlus_Splatter"));
        El<FunctionElement>(null, "Clean up blood").Press();
        // After the clean-up press, 1.1 s is enough for every splatter to be gone.
        Loader.Run(1.1f);
        Assert.Equal(0, Body.Count("GorePlus_Splatter"));
    }

    [Fact]
    public void J3_WithoutBoneLibTheModSaysSoAndRunsOn()
    {
        // Without BoneLib the mod must still log the LabFusion check and the scene object listing,
        // proving it kept running past the missing menu.
        var (log, _) = Host.StartCopy(boneLib: false);
        Assert.Contains("[Gore+] BoneLib not found: no in-game menu, use MelonPreferences.cfg.", log);
        Assert.Contains("[Gore+] LabFusion found", log);
        Assert.Contains("GorePlus_ objects in the scene:", log);
    }

    [Fact]
    public void J4_PresetPressSetsItsValuesRecordsSavesAndRefreshesTheMenu()
    {
        Host.NewScene();

        El<FunctionElement>("Presets", "Mild (also performance mode)").Press();

        // These are the Mild values in the same order as the entries read below. Floats and ints
        // are boxed, so each type must match exactly.
        Assert.Equal(new object[] { 0.6f, 1.5f, 1.25f, 1.2f, 0.6f, 1f, 1.5f, 0.75f, 4f, 80, 6, 40, 15, 15, false, false },
            new object[] { Settings.BladeSeverFraction.Value, Settings.BluntSeverFraction.Value, Settings.CumulativeSeverFraction.Value,
                Settings.TorsoSeverFraction.Value, Settings.HeadExplodeFraction.Value, Settings.LimbExplodeFraction.Value,
                Settings.DeadDamageMultiplier.Value, Settings.BloodAmount.Value, Settings.StumpBleedSeconds.Value, Settings.MaxSplatters.Value,
                Settings.GibCount.Value, Settings.MaxGibs.Value, Settings.MaxBleeders.Value, Settings.MaxBurstsPerSecond.Value,
                Settings.WoundBleeding.Value, Settings.BloodPools.Value });
        Assert.Equal("Mild", Settings.Preset.Value);
        Assert.Contains("Preset = \"Mild\"", Cfg);
        // Max splatters appears on both the Blood tuning and the Performance pages. Both copies
        // must show the new value.
        Assert.Equal(80, El<IntElement>("Blood tuning", "Max splatters").Value);
        Assert.Equal(80, El<IntElement>("Performance", "Max splatters").Value);
        Assert.Equal(0.6f, El<FloatElement>("Dismember tuning", "Blade one-hit (x limb HP)").Value);
        Assert.False(El<BoolElement>(null, "Bleeding wounds").Value);
    }
}
