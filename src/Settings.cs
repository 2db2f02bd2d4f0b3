/*
 * Declares every Gore+ option as a MelonPreferences entry in one category and keeps the three ways
 * of changing them consistent. Init creates the category and entries, each taking a stored value
 * or its default. It then calls Migrate, which raises older configs to newer defaults and stamps
 * the config version. ApplyPreset overwrites a fixed group of thresholds, caps and two toggles in
 * one step, while the menu writes single entries; both finish with Save. All entry fields stay
 * null until Init runs, so it must come before any reader.
 */
using MelonLoader;
using UnityEngine;

namespace GorePlus;

/// <summary>
/// Persisted in UserData/MelonPreferences.cfg under [GorePlus] so sever thresholds and toggles are
/// tunable without recompiling.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// The named presets a player can pick, ordered from the gentlest to the most brutal.
    /// </summary>
    public static readonly string[] Presets = { "Mild", "Default", "Brutal", "Insane" };

    /// <summary>
    /// The GorePlus category; Init creates it and every entry below in it, and all of them are null
    /// before that.
    /// </summary>
    private static MelonPreferences_Category _cat;
    public static MelonPreferences_Entry<bool> Enabled, Dismemberment, Blood, BloodSplatters, AllowHeads, StumpCaps, BulletGore, FusionSync;
    public static MelonPreferences_Entry<bool> TorsoCuts, WoundBleeding, BloodPools;
    public static MelonPreferences_Entry<float> TorsoSeverFraction;
    public static MelonPreferences_Entry<bool> LogHits, DebugLog;
    public static MelonPreferences_Entry<string> Preset;
    public static MelonPreferences_Entry<bool> GoreSounds;
    public static MelonPreferences_Entry<float> GoreVolume;
    public static MelonPreferences_Entry<bool> BodyBlood;
    public static MelonPreferences_Entry<bool> WeaponBlood;
    public static MelonPreferences_Entry<float> WeaponBloodSeconds;
    public static MelonPreferences_Entry<bool> HandBlood;
    public static MelonPreferences_Entry<bool> ScreenBlood;
    public static MelonPreferences_Entry<bool> HangingLimbs;
    public static MelonPreferences_Entry<bool> Organs;
    public static MelonPreferences_Entry<bool> HeadWounds;
    public static MelonPreferences_Entry<bool> CrippledNpcs;
    public static MelonPreferences_Entry<bool> BleedOut;
    public static MelonPreferences_Entry<float> BleedOutSeconds;
    public static MelonPreferences_Entry<bool> PreciseCuts;
    public static MelonPreferences_Entry<int> MaxGibs;
    public static MelonPreferences_Entry<int> MaxBleeders;
    public static MelonPreferences_Entry<int> MaxBurstsPerSecond;
    public static MelonPreferences_Entry<float> BladeSeverFraction, BluntSeverFraction, CumulativeSeverFraction;
    public static MelonPreferences_Entry<float> HeadExplodeFraction, LimbExplodeFraction;
    public static MelonPreferences_Entry<float> DeadDamageMultiplier;
    public static MelonPreferences_Entry<float> BloodAmount;
    public static MelonPreferences_Entry<float> StumpBleedSeconds;
    public static MelonPreferences_Entry<int> MaxSplatters;
    public static MelonPreferences_Entry<float> SplatterLifetime;
    public static MelonPreferences_Entry<int> GibCount;

    /// <summary>
    /// Bump when defaults change so existing configs get the new values instead of keeping the old ones.
    /// </summary>
    private const int CurrentConfigVersion = 4;
    /// <summary>
    /// Records which migration steps a config already has; it is created in Migrate rather than
    /// with the other entries and rewritten on every start.
    /// </summary>
    private static MelonPreferences_Entry<int> _configVersion;

    public static void Init()
    {
        // CreateEntry takes the stored value for a key already in the file, else the default given
        // here, so changed defaults only reach existing configs through Migrate.
        _cat = MelonPreferences.CreateCategory("GorePlus", "Gore+");
        Enabled = _cat.CreateEntry("Enabled", true, "Master switch");
        Dismemberment = _cat.CreateEntry("Dismemberment", true, "NPC limbs can be severed");
        Blood = _cat.CreateEntry("Blood", true, "Blood bursts on hits and bleeding stumps");
        BloodSplatters = _cat.CreateEntry("BloodSplatters", true, "Blood splats on walls and floors");
        AllowHeads = _cat.CreateEntry("AllowHeads", true, "Heads can be severed");
        StumpCaps = _cat.CreateEntry("StumpCaps", true, "Meaty caps with bone on stumps and cut ends");
        BulletGore = _cat.CreateEntry("BulletGore", true, "Strong bullet hits blow heads and limbs apart");
        FusionSync = _cat.CreateEntry("FusionSync", true, "Sync severed limbs to other players in LabFusion");
        LogHits = _cat.CreateEntry("LogHits", false, "Log every NPC hit to the console (for tuning)");
        DebugLog = _cat.CreateEntry("DebugLog", false, "Extra diagnostics in the console (blood, mesh splitting)");
        Preset = _cat.CreateEntry("Preset", "Default", "Last preset applied: Mild, Default, Brutal or Insane (informational)");
        TorsoCuts = _cat.CreateEntry("TorsoCuts", true, "NPCs can be cut in half at the waist");
        WoundBleeding = _cat.CreateEntry("WoundBleeding", true, "Stabs and bullet holes keep bleeding for a while");
        BloodPools = _cat.CreateEntry("BloodPools", true, "Dead NPCs bleed out into a growing pool");
        TorsoSeverFraction = _cat.CreateEntry("TorsoSeverFraction", 0.7f,
            "Waist cut: one hit >= this x limb HP (0.7 x 4 = 2.8) with a blade, 2x that blunt; or total torso damage >= 2x this");

        BladeSeverFraction = _cat.CreateEntry("BladeSeverFraction", 0.3f, "One blade hit (slice/stab) severs when damage >= this x limb HP (0.3 x 4 = 1.2)");
        BluntSeverFraction = _cat.CreateEntry("BluntSeverFraction", 1f, "One blunt hit severs when damage >= this x limb HP (1.0 x 4 = 4)");
        CumulativeSeverFraction = _cat.CreateEntry("CumulativeSeverFraction", 0.75f, "A limb also comes off once its total damage reaches this x limb HP (0.75 x 4 = 3)");
        HeadExplodeFraction = _cat.CreateEntry("HeadExplodeFraction", 0.3f, "A bullet to the head explodes it when damage >= this x limb HP (0.3 x 4 = 1.2; pistols do up to 1.5)");
        LimbExplodeFraction = _cat.CreateEntry("LimbExplodeFraction", 0.5f, "A bullet to a limb blows it apart when damage >= this x limb HP (0.5 x 4 = 2; pistols do it on dead NPCs)");
        DeadDamageMultiplier = _cat.CreateEntry("DeadDamageMultiplier", 2f, "Damage counts this much more toward severing on dead NPCs");
        BloodAmount = _cat.CreateEntry("BloodAmount", 2f, "Blood particle multiplier");
        StumpBleedSeconds = _cat.CreateEntry("StumpBleedSeconds", 10f, "How long stumps spurt blood");
        MaxSplatters = _cat.CreateEntry("MaxSplatters", 300, "Oldest splatters fade out past this count");
        SplatterLifetime = _cat.CreateEntry("SplatterLifetime", 0f, "Seconds before a splatter starts fading (0 = stays until the limit)");
        GibCount = _cat.CreateEntry("GibCount", 18, "Flesh chunks when a head or limb is blown apart");
        GoreSounds = _cat.CreateEntry("GoreSounds", true, "Squelches, bone cracks and wet bursts");
        GoreVolume = _cat.CreateEntry("GoreVolume", 0.8f, "Gore sound volume (0-1)");
        BodyBlood = _cat.CreateEntry("BodyBlood", true, "Hits leave blood marks on the NPC's body and clothes");
        WeaponBlood = _cat.CreateEntry("WeaponBlood", true, "Weapons that hit flesh get bloody and drip");
        WeaponBloodSeconds = _cat.CreateEntry("WeaponBloodSeconds", 60f, "How long weapons stay bloody");
        HandBlood = _cat.CreateEntry("HandBlood", true, "Your hands get bloody from punching or grabbing gore");
        ScreenBlood = _cat.CreateEntry("ScreenBlood", true, "Blood splashes onto your view when gore happens right in front of you");
        HangingLimbs = _cat.CreateEntry("HangingLimbs", true, "Badly hurt limbs go limp and hang before they come off");
        Organs = _cat.CreateEntry("Organs", true, "Cutting an NPC in half spills guts and organs");
        HeadWounds = _cat.CreateEntry("HeadWounds", true, "Headshots that don't blow the head off leave a bloody hole");

        CrippledNpcs = _cat.CreateEntry("CrippledNpcs", true, "NPCs that lose a leg collapse and flail on the ground");
        BleedOut = _cat.CreateEntry("BleedOut", true, "NPCs that lose a limb weaken and die from blood loss");
        BleedOutSeconds = _cat.CreateEntry("BleedOutSeconds", 20f, "Seconds until a maimed NPC bleeds out");

        PreciseCuts = _cat.CreateEntry("PreciseCuts", true, "Blade hits near a joint cut at that joint (e.g. upper arm near the elbow cuts at the elbow)");
        MaxGibs = _cat.CreateEntry("MaxGibs", 120, "Most flesh chunks alive at once; extra chunks are skipped");
        MaxBleeders = _cat.CreateEntry("MaxBleeders", 60, "Most bleeding stumps and wounds at once");
        MaxBurstsPerSecond = _cat.CreateEntry("MaxBurstsPerSecond", 40, "Most blood bursts per second (shotguns and explosions)");
        // Migrate edits entries created above, so it has to stay after all of them.
        Migrate();
    }

    /// <summary>
    /// Lifts older configs to the current defaults once per version bump. Feature toggles the player chose
    /// (dismemberment off, splatters off) are untouched; only gore tuning values and hit logging are changed.
    /// </summary>
    private static void Migrate()
    {
        // The version defaults to 0, so a config without this key runs every step. On a fresh
        // config that changes nothing: 0.3, 0.5 and 0 equal the defaults, Max(300, 200) = 300,
        // Max(18, 14) = 18, Max(2, 2) = 2, Max(10, 10) = 10, and LogHits is already false.
        _configVersion = _cat.CreateEntry("ConfigVersion", 0, "Internal, don't change");

        // Steps are cumulative and run in order: a version-1 config with MaxSplatters 150 and
        // GibCount 10 becomes 200 and 14 here, then 300 and 18 in the next block.
        if (_configVersion.Value < 2)
        {
            // Generation 2 defaults: lower bullet-gore thresholds, splatters that stay, more splatters and flesh.
            HeadExplodeFraction.Value = 0.3f;
            LimbExplodeFraction.Value = 0.5f;
            SplatterLifetime.Value = 0f;
            // Counts go through Mathf.Max, so they only rise and a larger count the player set is
            // kept, unlike the three values above, which are overwritten outright.
            MaxSplatters.Value = Mathf.Max(MaxSplatters.Value, 200);
            GibCount.Value = Mathf.Max(GibCount.Value, 14);
        }

        if (_configVersion.Value < 3)
        {
            // Generation 3 defaults: denser blood, longer bleeds, more flesh.
            BloodAmount.Value = Mathf.Max(BloodAmount.Value, 2f);
            // As above, Mathf.Max keeps any higher value the player chose: a StumpBleedSeconds of
            // 20 stays 20, while 5 becomes 10.
            StumpBleedSeconds.Value = Mathf.Max(StumpBleedSeconds.Value, 10f);
            GibCount.Value = Mathf.Max(GibCount.Value, 18);
            MaxSplatters.Value = Mathf.Max(MaxSplatters.Value, 300);
        }

        // Generation 4: hit logging is switched off.
        if (_configVersion.Value < 4)
        {
            // LogHits is forced off even if the player had turned it on, but only once, since the
            // version is stamped right after.
            LogHits.Value = false;
        }

        // Stamped and saved on every start, so each block runs once per config.
        _configVersion.Value = CurrentConfigVersion;
        Save();
    }

    /// <summary>
    /// Writes the preferences to file; the menu calls it after every single change, and ApplyPreset
    /// calls it once after a whole set.
    /// </summary>
    public static void Save() => MelonPreferences.Save();

    /// <summary>
    /// Applies one of the named presets, tuning the core damage thresholds and effect caps as a set.
    /// Only the named thresholds plus gore amount, caps and the blood limits are overwritten; feature
    /// toggles (blood pools, wound bleeding) are switched too so each preset feels distinct.
    /// Names match the <see cref="Presets"/> array.
    /// </summary>
    public static void ApplyPreset(string name)
    {
        // An unknown or null name falls into the default branch and is renamed, so Preset always
        // ends up holding one of the four names.
        switch (name)
        {
            case "Mild":
                // Arguments follow Set's order: Mild passes blade 0.6, blunt 1.5, total 1.25,
                // torso 1.2, head 0.6, limb 1.0, dead 1.5, amount 0.75, bleed 4, splats 80, gibs
                // 6, maxGibs 40, bleeders 15, bursts 15, so its thresholds are higher and its caps
                // lower than Default's.
                Set(0.6f, 1.5f, 1.25f, 1.2f, 0.6f, 1.0f, 1.5f, 0.75f, 4f, 80, 6, 40, 15, 15, wounds: false, pools: false);
                break;
            case "Brutal":
                Set(0.2f, 0.75f, 0.5f, 0.5f, 0.2f, 0.35f, 2.5f, 3f, 15f, 400, 26, 200, 90, 60, wounds: true, pools: true);
                break;
            case "Insane":
                Set(0.1f, 0.4f, 0.3f, 0.3f, 0.1f, 0.2f, 3f, 4f, 25f, 500, 40, 300, 120, 80, wounds: true, pools: true);
                break;
            default: // Default
                name = "Default";
                // Every value Default sets equals the default given in Init, e.g. blade 0.3,
                // maxGibs 120 and bursts 40, so it restores the shipped tuning.
                Set(0.3f, 1f, 0.75f, 0.7f, 0.3f, 0.5f, 2f, 2f, 10f, 300, 18, 120, 60, 40, wounds: true, pools: true);
                break;
        }
        // Recorded only after Set has run, and saved together with the new values in a single
        // Save.
        Preset.Value = name;
        Save();
        Core.Log.Msg("Preset applied: " + name);
    }

    /// <summary>
    /// Only assigns values, without clamping or saving, so ApplyPreset has to save afterwards.
    /// Entries outside its parameter list, such as Enabled, SplatterLifetime or BleedOutSeconds,
    /// keep their current values.
    /// </summary>
    private static void Set(float blade, float blunt, float total, float torso, float head, float limb, float dead,
        float amount, float bleed, int splats, int gibs, int maxGibs, int bleeders, int bursts,
        bool wounds, bool pools)
    {
        BladeSeverFraction.Value = blade;
        BluntSeverFraction.Value = blunt;
        CumulativeSeverFraction.Value = total;
        TorsoSeverFraction.Value = torso;
        HeadExplodeFraction.Value = head;
        LimbExplodeFraction.Value = limb;
        DeadDamageMultiplier.Value = dead;
        BloodAmount.Value = amount;
        StumpBleedSeconds.Value = bleed;
        MaxSplatters.Value = splats;
        GibCount.Value = gibs;
        MaxGibs.Value = maxGibs;
        MaxBleeders.Value = bleeders;
        MaxBurstsPerSecond.Value = bursts;
        WoundBleeding.Value = wounds;
        BloodPools.Value = pools;
    }
}
