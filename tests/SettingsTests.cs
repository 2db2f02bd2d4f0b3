/*
 * Starts copies of the mod on an older, player-edited cfg and checks that migration keeps the
 * edits, resets the values each step above the stored version changes, and stamps version 4. A
 * last test checks that an unknown preset name falls back to Default, which puts every entry at
 * its default.
 */
using System.Reflection;
using MelonLoader;
using Xunit;

namespace GorePlus.Tests;

public class SettingsTests
{
    // An older cfg a player edited: a feature toggle off, a tuned threshold and old gore values.
    const string Cfg = "[GorePlus]\nConfigVersion = {0}\nDismemberment = false\nBladeSeverFraction = 0.5\n"
        + "HeadExplodeFraction = 0.9\nBloodAmount = 1.0\nGibCount = 10\nLogHits = true\n";

    [Fact]
    public void J2_OlderEditedCfgKeepsEditsAndTogglesAndIsLiftedToVersion4()
    {
        // From version 1, the player's edits to Dismemberment and BladeSeverFraction survive.
        // HeadExplodeFraction 0.9 becomes 0.3, BloodAmount 1.0 becomes 2, GibCount 10 becomes 18,
        // and LogHits true becomes false.
        var (_, cfg) = Host.StartCopy(string.Format(Cfg, 1));

        Assert.Contains("ConfigVersion = 4", cfg);
        Assert.Contains("Dismemberment = false", cfg);
        Assert.Contains("BladeSeverFraction = 0.5", cfg);
        Assert.Contains("HeadExplodeFraction = 0.3", cfg);
        Assert.Contains("BloodAmount = 2", cfg);
        Assert.Contains("GibCount = 18", cfg);
        Assert.Contains("LogHits = false", cfg);
    }

    /// <summary>
    /// The rows place one step per version. Version 2 keeps HeadExplodeFraction but still resets
    /// GibCount and LogHits. Version 3 also keeps GibCount. Version 4 keeps everything.
    /// </summary>
    [Theory]
    [InlineData(2, "HeadExplodeFraction = 0.9", "GibCount = 18", "LogHits = false")]
    [InlineData(3, "HeadExplodeFraction = 0.9", "GibCount = 10", "LogHits = false")]
    [InlineData(4, "HeadExplodeFraction = 0.9", "GibCount = 10", "LogHits = true")]
    public void MigrateRunsOnlyTheStepsAboveTheStoredVersion(int version, params string[] expected)
    {
        var (_, cfg) = Host.StartCopy(string.Format(Cfg, version));
        Assert.All(expected, e => Assert.Contains(e, cfg));
        Assert.Contains("ConfigVersion = 4", cfg);
    }

    [Fact]
    public void UnknownPresetFallsToDefaultWhichIsEveryEntrysDefault()
    {
        Host.NewScene();
        // Applying another preset first moves entries off their defaults, so the check below can
        // only pass if the fallback writes every entry back.
        Settings.ApplyPreset("Insane");

        Settings.ApplyPreset("Gory");

        Assert.Equal("Default", Settings.Preset.Value);
        // Entries are generic, so each entry's DefaultValue and Value are read by reflection and
        // compared.
        foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public))
            if (f.GetValue(null) is MelonPreferences_Entry e)
                Assert.Equal(e.GetType().GetProperty("DefaultValue").GetValue(e), e.GetType().GetProperty("Value").GetValue(e));
    }
}
