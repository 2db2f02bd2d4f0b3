/*
 * Checks the gore sounds. A sever plays a crack and a squelch at the joint, the crack clip holds
 * real audio, the GoreSounds switch silences everything, and squelch volume scales with hit
 * intensity, capped at the GoreVolume setting.
 */
using System.Linq;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace GorePlus.Tests;

public class SfxTests
{
    private static AudioSource[] Playing() => Object.FindObjectsOfType<AudioSource>();

    [Fact]
    public void J13_SeverPlaysCrackAndSquelchAtTheJoint()
    {
        Host.NewScene();
        // The joint position is taken from muscle 5 before the hit, while the arm is still
        // attached.
        Vector3 joint = Example.Game.Puppet.muscles[5].transform.position;

        Host.Hit("Elbow_L", AttackType.Blade, 2f);

        AudioSource crack = Playing().Single(s => s.clip.name == "GorePlus_Crack");
        Assert.Equal(joint, crack.transform.position);
        Assert.Contains(Playing(), s => s.clip.name == "GorePlus_Squelch" && s.transform.position == joint);
        // A clip made in code, not silence.
        var samples = new float[crack.clip.samples];
        crack.clip.GetData(samples, 0);
        // At least one sample above 0.1 in size rules out a silent clip.
        Assert.Contains(samples, v => Mathf.Abs(v) > 0.1f);
    }

    [Fact]
    public void GoreSoundsOffPlaysNone()
    {
        Host.NewScene();
        Settings.GoreSounds.Value = false;

        Host.Hit("Head_M", AttackType.Piercing, 2f);

        Assert.Empty(Playing());
    }

    [Fact]
    public void SquelchVolumeFollowsIntensityUpToFullGoreVolume()
    {
        Host.NewScene();
        Settings.GoreVolume.Value = 0.5f;

        // A blunt hit of 1 squelches at intensity 0.5; one of 2.5 would be 1.25 and stays at full.
        Host.Hit("Knee_L", AttackType.Blunt, 1f);
        Host.Hit("Elbow_R", AttackType.Blunt, 2.5f);

        // With GoreVolume at 0.5, the first squelch plays at 0.5 × 0.5 = 0.25. The second, at
        // intensity 1.25, caps at 1 and plays at 0.5. The expected order assumes FindObjectsOfType
        // returns them in play order.
        float[] volumes = Playing().Where(s => s.clip.name == "GorePlus_Squelch").Select(s => s.volume).ToArray();
        Assert.Equal(new[] { 0.25f, 0.5f }, volumes);
    }
}
