/*
 * Checks the blood effects from start to finish. Each test starts a fresh scene with
 * Host.NewScene, then either drives hits through Host.Hit or calls Blood directly. It advances
 * time with Loader.Step and Loader.Run, then counts the named objects the effects leave, using the
 * Body helpers from the dismemberment tests. Settings entries are changed in place before the
 * calls they should affect, so the order of setting and calling matters within each test.
 */
using Example;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace GorePlus.Tests;

public class BloodTests
{
    [Fact]
    public void J11_CutAndKillingBlowBleedSplatterTheFloorAndPoolUnderTheBody()
    {
        // Blade 2 severs the elbow, and that hit alone already drops blood and leaves at least two
        // bleeders. The blade 3 spine hit is the killing blow, and one Step later there is a
        // single pool whose early scale is kept for the growth check.
        Host.NewScene();
        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        Assert.True(Body.Count("GorePlus_BloodDrop") > 0);
        Assert.True(Body.Count("GorePlus_Bleeder") >= 2);
        Host.Hit("Spine_M", AttackType.Blade, 3f);
        Loader.Step();
        GameObject pool = Assert.Single(Body.All("GorePlus_BloodPool"));
        float early = pool.transform.localScale.x;
        Loader.Run(3f);

        // After 3 s, a splatter lies on the floor at height 0 facing straight up. The pool sits at
        // (0, 0, 1), and its scale has grown past twice the early value but stays under 2.2.
        Assert.Contains(Body.All("GorePlus_Splatter"), s => Mathf.Abs(s.transform.position.y) < 0.01f && s.transform.up == Vector3.up);
        Assert.True(Vector3.Distance(pool.transform.position, new Vector3(0f, 0f, 1f)) < 0.01f);
        Assert.True(pool.transform.localScale.x > early * 2f && pool.transform.localScale.x < 2.2f);
    }

    [Fact]
    public void BurstsAreCappedInAnySecondAndScaleWithDamageTimesAmount()
    {
        Host.NewScene();
        Settings.MaxBurstsPerSecond.Value = 2;
        var pos = new Vector3(0f, 1.4f, 0.9f);
        // Counts only the drops this one Blood.Hit adds, so drops already in the scene do not skew
        // the result.
        int Burst(float damage)
        {
            int before = Body.Count("GorePlus_BloodDrop");
            Blood.Hit(pos, Vector3.forward, Vector3.back, damage);
            return Body.Count("GorePlus_BloodDrop") - before;
        }
        // 4 drops per point of damage x BloodAmount 2.
        Assert.Equal(8, Burst(1f));
        Assert.Equal(16, Burst(2f));
        // The cap of two bursts is reached, so a third burst in the same second gives 0, and it
        // still gives 0 after 0.5 s. After 1.05 s in all, bursts are allowed again, and
        // BloodAmount 0.5 gives 4 x 1 x 0.5 = 2 drops.
        Assert.Equal(0, Burst(1f));
        Loader.Run(0.5f);
        Assert.Equal(0, Burst(1f));
        Loader.Run(0.55f);
        Settings.BloodAmount.Value = 0.5f;
        Assert.Equal(2, Burst(1f));
    }

    [Fact]
    public void SplattersLieOnWhatTheCastMeetsAndFadePastTheCapOrTheirLifetime()
    {
        Host.NewScene();
        Settings.MaxSplatters.Value = 3;
        var at = new Vector3(0f, 1f, 0f);
        // Cast upward from at, the cast meets nothing and no splatter is made. Cast forward, it
        // meets a wall at z 2.4, so the splatter lies there facing back at the given size of 0.3.
        Blood.Splatter(at, Vector3.up, 0.3f);
        Assert.Equal(0, Body.Count("GorePlus_Splatter"));
        Blood.Splatter(at, Vector3.forward, 0.3f);
        GameObject wall = Assert.Single(Body.All("GorePlus_Splatter"));
        Assert.True(wall.transform.up == Vector3.back && Mathf.Abs(wall.transform.position.z - 2.4f) < 0.01f);
        Assert.Equal(0.3f, wall.transform.localScale.x, 3);
        // Four downward casts make five splatters, two over the cap of 3. After 1.1 s those two
        // have faded away, and the wall splatter is one of them.
        for (int i = 0; i < 4; i++) Blood.Splatter(at, Vector3.down, 0.3f);
        Assert.Equal(5, Body.Count("GorePlus_Splatter"));
        Loader.Run(1.1f);
        Assert.Equal(3, Body.Count("GorePlus_Splatter"));
        Assert.True(wall == null);

        Settings.MaxSplatters.Value = 4;
        // With the lifetime cut to 1 s, one new splatter makes 4, within the new cap. At 0.9 s all
        // four remain, and by 2.1 s exactly one has gone, not all four.
        Settings.SplatterLifetime.Value = 1f;
        Blood.Splatter(at, Vector3.down, 0.3f);
        Loader.Run(0.9f);
        Assert.Equal(4, Body.Count("GorePlus_Splatter"));
        Loader.Run(1.2f);
        Assert.Equal(3, Body.Count("GorePlus_Splatter"));

        // With splatters switched off, a cast that would meet the floor adds nothing.
        Settings.BloodSplatters.Value = false;
        Blood.Splatter(at, Vector3.down, 0.3f);
        Assert.Equal(3, Body.Count("GorePlus_Splatter"));
    }

    [Fact]
    public void BleedersAreCappedEndAfterTheirSecondsAndGoWithTheirParent()
    {
        Host.NewScene();
        Settings.MaxBleeders.Value = 2;
        Settings.StumpBleedSeconds.Value = 0.5f;
        Transform bone = Game.Puppet.muscles[5].transform;
        // The first stump (last argument -1) bleeds for StumpBleedSeconds, 0.5 s. The wound then
        // fills the cap of 2, so the second stump adds no bleeder.
        Blood.Stump(bone, bone.position, Vector3.right, 1f, -1f);
        Blood.Wound(bone, bone.position, Vector3.back, 1f);
        Blood.Stump(bone, bone.position, Vector3.right, 1f, 5f);
        Assert.Equal(2, Body.Count("GorePlus_Bleeder"));
        // At 0.45 s both bleeders still run and drops have fallen. By 0.55 s the stump's time is
        // over.
        Loader.Run(0.45f);
        Assert.True(Body.Count("GorePlus_BloodDrop") > 0);
        Assert.Equal(2, Body.Count("GorePlus_Bleeder"));
        Loader.Run(0.1f);
        // The stump took StumpBleedSeconds; the wound of damage 1 drips on.
        Assert.Equal(1, Body.Count("GorePlus_Bleeder"));

        // A bleeder on the gib goes when the gib is destroyed, so after one Step the count is back
        // to 1. A new stump on the bone therefore makes 2 again instead of being refused by the
        // cap.
        var gib = new GameObject("Gib");
        Blood.Stump(gib.transform, Vector3.one, Vector3.up, 1f, 5f);
        Object.Destroy(gib);
        Loader.Step();
        Blood.Stump(bone, bone.position, Vector3.right, 1f, 5f);
        Assert.Equal(2, Body.Count("GorePlus_Bleeder"));
    }

    [Theory]
    [InlineData("Blood")]
    [InlineData("BloodSplatters")]
    [InlineData("BloodPools")]
    [InlineData("WoundBleeding")]
    public void EachSwitchTurnsItsPartOff(string setting)
    {
        Host.NewScene();
        ((MelonPreferences_Entry<bool>)typeof(Settings).GetField(setting).GetValue(null)).Value = false;
        // Too light to sever or hang the arm: a wound only.
        Host.Hit("Elbow_L", AttackType.Blade, 0.5f);
        int wounds = Body.Count("GorePlus_Bleeder");
        Host.Hit("Spine_M", AttackType.Blade, 3f);
        Loader.Run(2f);

        // A part is off only when the master Blood switch or that part's own switch is off: wounds
        // go with Blood or WoundBleeding, splatters with Blood or BloodSplatters, and pools with
        // Blood or BloodPools. No bleeder or drop at all remains only when Blood is off.
        Assert.Equal(setting is "Blood" or "WoundBleeding", wounds == 0);
        Assert.Equal(setting is "Blood" or "BloodSplatters", Body.Count("GorePlus_Splatter") == 0);
        Assert.Equal(setting is "Blood" or "BloodPools", Body.Count("GorePlus_BloodPool") == 0);
        Assert.Equal(setting == "Blood", Body.Count("GorePlus_Bleeder") + Body.Count("GorePlus_BloodDrop") == 0);
    }

    [Fact]
    public void FadeAllStopsBleedingAndFadesEverySplatterAndPool()
    {
        Host.NewScene();
        Host.Hit("Spine_M", AttackType.Blade, 3f);
        Loader.Run(1f);
        Assert.True(Body.Count("GorePlus_Splatter") > 0 && Body.Count("GorePlus_Bleeder") > 0);

        // FadeAll removes bleeders and drops at once but leaves the pool in place to fade. Two
        // seconds later no splatter, pool or drop is left.
        Blood.FadeAll();
        Assert.Equal(0, Body.Count("GorePlus_Bleeder") + Body.Count("GorePlus_BloodDrop"));
        Assert.Single(Body.All("GorePlus_BloodPool"));
        Loader.Run(2f);
        Assert.Equal(0, Body.Count("GorePlus_Splatter") + Body.Count("GorePlus_BloodPool") + Body.Count("GorePlus_BloodDrop"));
    }
}
