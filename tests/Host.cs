using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Example;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Network;
using MelonLoader;
using Xunit;

// The mod's state is static, as in the game, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GorePlus.Tests;

/// <summary>The game as the tests join the mod: one start of the loader, a fresh scene per test.</summary>
public static class Host
{
    static Host()
    {
        string userData = Path.Combine(AppContext.BaseDirectory, "UserData");
        if (Directory.Exists(userData)) Directory.Delete(userData, true);
        Loader.Start(AppContext.BaseDirectory);
    }

    /// <summary>Every setting back at its default, no Fusion server, then the example's scene loaded.</summary>
    public static void NewScene()
    {
        foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.Public))
            (f.GetValue(null) as MelonPreferences_Entry)?.ResetToDefault();
        NetworkInfo.HasServer = false;
        MessageRelay.Outbox.Clear();
        Loader.LoadScene("Test", Game.Build);
    }

    public static void Hit(string muscle, AttackType type, float damage) => Game.Hit(muscle, type, damage);

    /// <summary>What the console shows while the action runs.</summary>
    public static string Log(Action action)
    {
        TextWriter old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    /// <summary>
    /// A start in a game folder of its own, as a player's: the example, with no hits, run from a copy of
    /// this folder with the given cfg (none for a first start), or without BoneLib in Mods.
    /// Gives the console output and the cfg afterwards.
    /// </summary>
    public static (string log, string cfg) StartCopy(string cfg = null, bool boneLib = true)
    {
        string dir = Directory.CreateTempSubdirectory("goreplus").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Mods"));
        Directory.CreateDirectory(Path.Combine(dir, "UserData"));
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Mods")))
            if (boneLib || Path.GetFileName(f) != "BoneLib.dll") File.Copy(f, Path.Combine(dir, "Mods", Path.GetFileName(f)));
        string cfgPath = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
        if (cfg != null) File.WriteAllText(cfgPath, cfg);

        var start = new ProcessStartInfo("dotnet", "Example.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
        using Process p = Process.Start(start);
        string log = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        string after = File.ReadAllText(cfgPath);
        Directory.Delete(dir, true);
        return (log, after);
    }
}
