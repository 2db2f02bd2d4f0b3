/*
 * Tests dismemberment against the example NPC. Each test starts a fresh scene and sends hits
 * through Body.Hits, which runs them inside Host.Log and returns what was logged. It then reads
 * the result off the scene: a severed part by its muscle transform having no parent, an effect by
 * the names of the objects it leaves, such as GorePlus_Cap or GorePlus_Gib, and a death by
 * Game.Puppet.isDead. Theories change one Settings entry first, some through reflection on the
 * field name, so each case differs by one switch or threshold.
 */
using System;
using System.Globalization;
using System.Linq;
using Example;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace GorePlus.Tests;

/// <summary>The example NPC's parts, and hits written as the example takes them: Muscle:Type:damage[:times].</summary>
static class Body
{
    /// <summary>
    /// Single throws when no muscle, or more than one, has the name, so a misspelled name fails the
    /// test instead of picking some other part.
    /// </summary>
    public static Muscle M(string name) => Game.Puppet.muscles.Single(m => m.name == name);
    /// <summary>
    /// This reads true only once the part has been detached to the scene root.
    /// </summary>
    public static bool Cut(string name) => M(name).transform.parent == null;
    /// <summary>
    /// Lists direct children only, by name; caps, bones, bleeders and stains are looked for here as
    /// children of a muscle.
    /// </summary>
    public static string[] Kids(string name) => M(name).transform.Cast<Transform>().Select(t => t.name).ToArray();
    /// <summary>
    /// Passing true includes inactive objects, so parts that have been switched off are still found
    /// and counted.
    /// </summary>
    public static GameObject[] All(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == name).ToArray();
    public static int Count(string name) => All(name).Length;

    public static string Hits(string hits) => Host.Log(() =>
    {
        // "Elbow_L:Blade:1:3 Head_M:Piercing:0.5" splits into two hits. The first has a fourth
        // field and makes three Host.Hit calls of damage 1, while the second makes one. Invariant
        // culture keeps "1.2" reading as 1.2 whatever the machine's locale.
        foreach (string[] p in hits.Split(' ').Select(h => h.Split(':')))
            for (int i = 0; i < (p.Length > 3 ? int.Parse(p[3]) : 1); i++)
                Host.Hit(p[0], Enum.Parse<AttackType>(p[1]), float.Parse(p[2], CultureInfo.InvariantCulture));
    });
}

public class DismemberTests
{
    [Fact]
    public void J5_BladeHitSeversTheLimbWithSkinSplitCapsAndSound()
    {
        Host.NewScene();
        // The joint is read before the hit so its destruction can be checked afterwards; Unity's
        // == null is true for a destroyed object.
        ConfigurableJoint joint = Body.M("Elbow_L").marrowJoint._configurableJoint;

        string log = Body.Hits("Elbow_L:Blade:2");

        Assert.True(joint == null && Body.Cut("Elbow_L"));
        var skin = Game.Npc.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(s => s.name == "Body");
        // Bone 4 still names Shoulder_L while bones 5 and 6 name stump objects. Because bones
        // returns a fresh copy, this checks what was set back on the renderer.
        Assert.Equal(new[] { "Shoulder_L", "GorePlus_Stump", "GorePlus_Stump" }, new[] { 4, 5, 6 }.Select(i => skin.bones[i].name));
        Assert.Contains("GorePlus_Limb", Body.Kids("Elbow_L"));
        Assert.Contains("GorePlus_Cap", Body.Kids("Elbow_L"));
        Assert.Contains("GorePlus_Bone", Body.Kids("Elbow_L"));
        Assert.Contains("GorePlus_Cap", Body.Kids("Shoulder_L"));
        Assert.Contains("GorePlus_Bone", Body.Kids("Shoulder_L"));
        Mesh dome = Body.M("Shoulder_L").transform.Cast<Transform>().First(t => t.name == "GorePlus_Cap").GetComponent<MeshFilter>().sharedMesh;
        // The check takes each vertex position as the outward direction from the dome's origin.
        Assert.All(dome.vertices.Zip(dome.normals), v => Assert.True(Vector3.Dot(v.First, v.Second) >= 0f)); // faces outward
        Assert.Contains("GorePlus_Bleeder", Body.Kids("Shoulder_L"));
        Assert.Contains("GorePlus_Stain", Body.Kids("Elbow_L"));
        Assert.Contains("[Audio] GorePlus_Crack", log);
        Assert.Contains("[Audio] GorePlus_Squelch", log);
    }

    /// <summary>
    /// Elbow_L has limb HP 4, as the LogHits case shows. One blade blow needs 0.3 x 4 = 1.2, and
    /// banked blows need 0.75 x 4 = 3, so piercing 1.5 twice reaches 3 while blade 1 twice gives
    /// only 2.
    /// </summary>
    [Theory]
    [InlineData("Elbow_L:Blade:1.2", false, true)] // one blow: 0.3 x 4
    [InlineData("Elbow_L:Blade:1.1", false, false)]
    [InlineData("Elbow_L:Blunt:2.9", false, false)] // blunt and piercing against 1.0 x 4, not the blade's
    [InlineData("Elbow_L:Piercing:1.9", false, false)]
    [InlineData("Elbow_L:Piercing:1.5:2", false, true)] // bullets under the explode mark bank too
    [InlineData("Elbow_L:Blade:1:3", false, true)] // banked: 0.75 x 4
    [InlineData("Elbow_L:Blade:1:2", false, false)]
    [InlineData("Elbow_L:Blade:0.6", true, true)] // dead: x2
    public void SeverThresholds(string hits, bool dead, bool cut)
    {
        Host.NewScene();
        // The kill comes before the hits so the dead multiplier applies: 0.6 x 2 = 1.2 meets the
        // blade mark.
        if (dead) Game.Health.Kill();
        Body.Hits(hits);
        Assert.Equal(cut, Body.Cut("Elbow_L"));
    }

    [Theory]
    [InlineData(0.7f, AttackType.Blade, true, "Elbow_L")]
    [InlineData(0.6f, AttackType.Blade, true, "Shoulder_L")]
    [InlineData(0.7f, AttackType.Blade, false, "Shoulder_L")]
    [InlineData(0.7f, AttackType.Blunt, true, "Shoulder_L")]
    public void PreciseCutsMoveABladeCutPastTwoThirdsOfTheBoneToTheChildJoint(float along, AttackType type, bool precise, string cut)
    {
        Host.NewScene();
        Settings.PreciseCuts.Value = precise;
        // The hit point lies along the upper arm. At 0.7 it is past two thirds of the way from
        // shoulder to elbow and at 0.6 it is not, so only a precise blade cut at 0.7 moves the cut
        // to Elbow_L.
        Vector3 at = Vector3.Lerp(Body.M("Shoulder_L").transform.position, Body.M("Elbow_L").transform.position, along);

        // A single blow of 4, well over any sever mark, starts 0.2 behind the point and travels
        // forward into it, with the sword as the collider.
        Game.Health.TakeDamage(4, new Attack { damage = 4f, attackType = type, origin = at + Vector3.back * 0.2f, direction = Vector3.forward, normal = Vector3.back, collider = Game.Sword });

        Assert.True(Body.Cut(cut));
        // Exactly one of the two muscles is cut, so moving the cut never severs the shoulder as
        // well.
        Assert.Single(new[] { "Shoulder_L", "Elbow_L" }, Body.Cut);
    }

    [Fact]
    public void J6_HeadOverTheSeverThresholdComesOffAndTheNpcDies()
    {
        Host.NewScene();
        Body.Hits("Head_M:Blade:1.2");
        Assert.True(Body.Cut("Head_M"));
        Assert.True(Game.Puppet.isDead);
        Assert.Equal(1, Body.Count("GorePlus_BloodPool"));
    }

    [Fact]
    public void HeadWoundsStopAtThreePerHead()
    {
        Host.NewScene();
        Settings.MaxGibs.Value = 1000;
        // MaxGibs is raised so the gib cap does not limit the count. Four piercing hits of 0.5
        // leave three caps and nine gibs, so the fourth hit adds no cap and the head stays on.
        Body.Hits("Head_M:Piercing:0.5:4");
        Assert.False(Body.Cut("Head_M"));
        Assert.Equal(3, Body.Kids("Head_M").Count(n => n == "GorePlus_Cap"));
        Assert.Equal(9, Body.Count("GorePlus_Gib"));
    }

    [Fact]
    public void J7_BladeSpineHitCutsAtTheWaistKillsAndSpillsGuts()
    {
        Host.NewScene();
        Body.Hits("Spine_M:Blade:2.8");
        Assert.True(Body.Cut("Spine_M"));
        Assert.True(Game.Puppet.isDead);
        Assert.Equal(8, Body.Count("GorePlus_Gut"));
        Assert.Equal(3, Body.Count("GorePlus_Organ"));
    }

    /// <summary>
    /// At the waist, blade needs 2.8 and blunt or piercing need twice that, 5.6, so blunt 5.5 falls
    /// short. Banking across Root_M, Chest_M and Spine_M gives 2 + 2 + 2 = 6, over 5.6, while two
    /// blows of 2 on Spine_M give only 4.
    /// </summary>
    [Theory]
    [InlineData("Chest_M:Blade:2.8", true)] // any spine muscle cuts at the waist
    [InlineData("Spine_M:Blade:2.7", false)]
    [InlineData("Spine_M:Blunt:5.5", false)] // blunt and piercing need twice
    [InlineData("Spine_M:Piercing:5.6", true)]
    [InlineData("Root_M:Blade:2 Chest_M:Blade:2 Spine_M:Blade:2", true)] // banked at the waist to twice
    [InlineData("Spine_M:Blade:2 Spine_M:Blade:2", false)]
    public void TorsoPaths(string hits, bool cut)
    {
        Host.NewScene();
        Body.Hits(hits);
        Assert.Equal(cut, Body.Cut("Spine_M"));
        Assert.Equal(cut, Game.Puppet.isDead);
        // Whichever spine muscle is hit, the cut is made at Spine_M, and Chest_M and Root_M stay
        // attached.
        Assert.False(Body.Cut("Chest_M") || Body.Cut("Root_M"));
    }

    [Fact]
    public void J8_StrongBulletBlowsTheLimbApartWithinTheGibLimit()
    {
        Host.NewScene();
        Settings.GibCount.Value = 6;
        // Each burst makes 6 gibs, so two bursts would make 12, but the limit set here lets the
        // count reach only 10.
        Settings.MaxGibs.Value = Flesh.LiveGibs + 10;

        string log = Body.Hits("Elbow_L:Piercing:2 Elbow_R:Piercing:2");

        // An exploded limb is switched off instead of being detached with a GorePlus_Limb child.
        Assert.False(Body.M("Elbow_L").transform.gameObject.activeSelf);
        Assert.DoesNotContain("GorePlus_Limb", Body.Kids("Elbow_L"));
        Assert.Equal(10, Body.Count("GorePlus_Gib"));
        Assert.Contains("[Audio] GorePlus_Burst", log);
    }

    /// <summary>
    /// Piercing 4 on the elbow is over both the explode and the sever marks. With BulletGore on,
    /// the explosion wins; with it off, the same hit makes a plain cut. Either way the muscle ends
    /// up detached.
    /// </summary>
    [Theory]
    [InlineData("Elbow_L:Piercing:4", true, true)] // over both: explodes
    [InlineData("Elbow_L:Piercing:4", false, false)] // BulletGore off: a clean cut
    [InlineData("Head_M:Piercing:1.2", true, true)]
    public void ExplodeComesBeforeSever(string hits, bool bulletGore, bool exploded)
    {
        Host.NewScene();
        Settings.BulletGore.Value = bulletGore;
        string muscle = hits.Split(':')[0];
        Body.Hits(hits);
        Assert.True(Body.Cut(muscle));
        Assert.Equal(exploded, !Body.M(muscle).transform.gameObject.activeSelf);
    }

    [Fact]
    public void J9_BlowAtTwoThirdsOfTheSeverDamageLeavesTheLimbHangingEveryFrame()
    {
        Host.NewScene();
        // 0.8 is two thirds of the 1.2 blade sever mark, enough to hang the arm without cutting
        // it. Putting Wrist_L back to full weight and stepping one frame shows the limp weight is
        // applied again every frame.
        Body.Hits("Elbow_L:Blade:0.8");
        Body.M("Wrist_L").props.muscleWeight = 1f;
        Loader.Step();
        Assert.False(Body.Cut("Elbow_L"));
        // Adding props.muscleWeight and state.muscleWeightMlp checks both are zero, given neither
        // is negative. The shoulder above the hanging limb keeps full weight.
        Assert.All(new[] { "Elbow_L", "Wrist_L" }, n => Assert.Equal(0f, Body.M(n).props.muscleWeight + Body.M(n).state.muscleWeightMlp));
        Assert.Equal(1f, Body.M("Shoulder_L").props.muscleWeight);
    }

    /// <summary>
    /// A single blade blow must reach 0.8 to hang the arm, so 0.7 does not. Banked blows must reach
    /// 60% of 3, which is 1.8: three blows of 0.7 give 2.1, while two give only 1.4.
    /// </summary>
    [Theory]
    [InlineData("Elbow_L:Blade:0.7", false)]
    [InlineData("Elbow_L:Blade:0.7:3", true)] // banked 2.1 >= 60% of 3
    [InlineData("Elbow_L:Blade:0.7:2", false)]
    [InlineData("Elbow_L:Blunt:1.7", false)] // against the blunt 4, not the blade's
    [InlineData("Elbow_L:Piercing:1.9", false)]
    public void Hanging(string hits, bool limp)
    {
        Host.NewScene();
        Body.Hits(hits);
        Assert.False(Body.Cut("Elbow_L"));
        Assert.Equal(limp, Body.M("Elbow_L").props.muscleWeight == 0f);
    }

    [Fact]
    public void J10_LosingALegCripplesThenBleedsOut()
    {
        Host.NewScene();
        // Losing a leg drops the puppet's muscle weight to 0.28 or below and unpins it. Bleeding
        // out then kills after BleedOutSeconds.
        Body.Hits("Knee_L:Blade:2");
        Assert.True(Game.Puppet.muscleWeight <= 0.28f);
        Assert.Equal(BehaviourPuppet.State.Unpinned, Game.Puppet.GetComponent<BehaviourPuppet>().state);
        Loader.Run(Settings.BleedOutSeconds.Value + 0.5f);
        Assert.True(Game.Puppet.isDead);
        // One pool for the dead, however often it is hit after.
        Body.Hits("Chest_M:Blunt:0.5:2");
        Assert.Equal(1, Body.Count("GorePlus_BloodPool"));
    }

    [Theory]
    [InlineData("Elbow_L:Blade:2", 1f)]
    [InlineData("Elbow_L:Blade:0.8", 1.5f)] // a hanging limb
    public void BleedOutKillsAfterItsSeconds(string hits, float times)
    {
        Host.NewScene();
        Settings.BleedOutSeconds.Value = 4f;
        Body.Hits(hits);
        Loader.Run(4f * times - 0.3f);
        Assert.False(Game.Puppet.isDead);
        Loader.Run(0.6f);
        Assert.True(Game.Puppet.isDead);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J14_DespawnedDismemberedNpcIsDestroyedNextFrameAndAnIntactOneLeftToThePool(bool cut)
    {
        Host.NewScene();
        if (cut) Body.Hits("Elbow_L:Blade:2");
        // After Despawn the NPC still exists until the next Step; after it, only the dismembered
        // NPC has been destroyed.
        Game.Npc.GetComponent<Poolee>().Despawn();
        Assert.False(Game.Npc == null);
        Loader.Step();
        Assert.Equal(cut, Game.Npc == null);
    }

    [Fact]
    public void J15_SceneLoadStartsTheHitLogCountAgain()
    {
        Host.NewScene();
        Settings.LogHits.Value = true;
        // 401 zero-damage hits give 400 hit lines, so the hit log stops at 400 per scene, and
        // after LoadScene the next hit is logged again. Splitting on the text gives one more piece
        // than there are occurrences, hence the - 1.
        string before = Body.Hits("Elbow_L:Blade:0:401");
        Loader.LoadScene("Next", Game.Build);
        string after = Body.Hits("Elbow_L:Blade:0");
        Assert.Equal(400, before.Split("[Gore+] hit Elbow_L").Length - 1);
        Assert.Contains("[Gore+] hit Elbow_L", after);
    }

    /// <summary>
    /// Each case sets one switch by field name. With Enabled off there is no cut and no audio at
    /// all, and with Dismemberment off there is no cut or crack but the squelch still plays.
    /// LogHits writes the hit line with its limb and max HP, and DebugLog expects exactly five
    /// "[Gore+] [hit] " lines across its six hits.
    /// </summary>
    [Theory]
    [InlineData("Enabled", false, "Elbow_L:Blade:2", false, "", "[Audio]")]
    [InlineData("Dismemberment", false, "Elbow_L:Blade:2", false, "[Audio] GorePlus_Squelch", "Crack")]
    [InlineData("LogHits", true, "Elbow_L:Blade:2", true, "[Gore+] hit Elbow_L [Arm] type=Blade dmg=2 limbHP=4 maxHP=10 organic=True dead=False", "")]
    [InlineData("DebugLog", true, "Elbow_L:Blade:0:5 Elbow_L:Blade:2", true, "[Gore+] Severed Elbow_L", "")]
    public void J17_SwitchesAndLogs(string setting, bool value, string hits, bool cut, string shown, string hidden)
    {
        Host.NewScene();
        ((MelonPreferences_Entry<bool>)typeof(Settings).GetField(setting).GetValue(null)).Value = value;
        string log = Body.Hits(hits);
        Assert.Equal(cut, Body.Cut("Elbow_L"));
        Assert.Contains(shown, log);
        if (hidden != "") Assert.DoesNotContain(hidden, log);
        if (setting == "DebugLog") Assert.Equal(5, log.Split("[Gore+] [hit] ").Length - 1);
    }
}
