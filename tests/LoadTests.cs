/*
 * Starts a copy of the mod with no existing cfg and checks the load message, sample defaults and
 * the total number of written entries.
 */
using Xunit;

namespace GorePlus.Tests;

public class LoadTests
{
    [Fact]
    public void J1_FirstStartWritesEveryEntryAtItsDefaultAndLogsLoaded()
    {
        var (log, cfg) = Host.StartCopy();

        Assert.Contains("[Gore+] Gore+ loaded: NPC dismemberment and blood.", log);
        Assert.Contains("[GorePlus]", cfg);
        Assert.Contains("ConfigVersion = 4", cfg);
        Assert.Contains("GibCount = 18", cfg);
        Assert.Contains("BladeSeverFraction = 0.3", cfg);
        Assert.Contains("LogHits = false", cfg);
        Assert.Contains("Preset = \"Default\"", cfg);
        // The 43 settings and the version.
        Assert.Equal(44, System.Text.RegularExpressions.Regex.Matches(cfg, @"(?m)^\w+ = ").Count);
    }
}
