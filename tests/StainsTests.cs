/*
 * Checks blood stains from hits. A blade cut bloodies the weapon and makes it drip, and it also
 * stains the NPC and puts blood on the view. Only a weapon or the player's hand gets bloody, and
 * only a weapon drips. Weapon blood clears a set time after the last hit. Screen blood appears
 * only for close gore in front of the camera and fades. Each stain toggle stops only its own
 * stain. Melee supplies a light blunt blow with a chosen attacker collider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GorePlus.Tests;

public class StainsTests
{
    /// <summary>
    /// A collider counts as bloody when its renderer's shared material is the mod's bloody
    /// material.
    /// </summary>
    static bool Bloody(Collider c) => c.GetComponent<Renderer>().sharedMaterial.name == "GorePlus_Bloody";

    /// <summary>A light blow on the chest struck with the given collider: it marks, but cuts nothing.</summary>
    static void Melee(Collider c)
    {
        int i = Array.FindIndex(Game.Puppet.muscles, m => m.name == "Chest_M");
        Vector3 bone = Game.Puppet.muscles[i].transform.position;
        // The blow starts 0.3 behind the chest and points forward. At 0.5 damage it marks the body
        // without cutting anything.
        Game.Health.TakeDamage(i, new Attack
        {
            damage = 0.5f, attackType = AttackType.Blunt, origin = bone + Vector3.back * 0.3f,
            direction = Vector3.forward, normal = Vector3.back, collider = c,
        });
    }

    [Fact]
    public void J12_BladeCutBloodiesTheSwordMarksTheNpcAndTheView()
    {
        Host.NewScene();
        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        Loader.Run(1.5f);

        Assert.True(Bloody(Game.Sword));
        Assert.True(Body.Count("GorePlus_Drip") > 0);
        Assert.Contains(Game.Npc.GetComponentsInChildren<Transform>(true), t => t.name == "GorePlus_Stain");
        Assert.Contains(Game.Camera.GetComponentsInChildren<Transform>(true), t => t.name == "GorePlus_ScreenBlood");
    }

    /// <summary>
    /// A sword bloodies and drips, the player's hand only bloodies, and the NPC's own chest or a
    /// null collider leaves no blood.
    /// </summary>
    [Theory]
    [InlineData("Sword", true, true)]
    [InlineData("Hand_R", true, false)]
    [InlineData("Chest_M", false, false)]
    [InlineData(null, false, false)]
    public void OnlyAWeaponOrThePlayersHandGetsBloodyAndOnlyAWeaponDrips(string attacker, bool bloody, bool drips)
    {
        Host.NewScene();
        Collider c = attacker == null ? null : Object.FindObjectsOfType<Collider>().First(x => x.name == attacker);
        Melee(c);
        Loader.Run(1.5f);

        // Inactive renderers are included, and the null-conditional skips renderers without a
        // material.
        var bloodied = Object.FindObjectsOfType<Renderer>(true).Where(r => r.sharedMaterial?.name == "GorePlus_Bloody");
        // The bloodied renderer must carry the attacker's own name and be the only one.
        Assert.Equal(bloody ? new[] { attacker } : new string[0], bloodied.Select(r => r.name));
        Assert.Equal(drips, Body.Count("GorePlus_Drip") > 0);
    }

    [Fact]
    public void AWeaponIsCleanAsBeforeWeaponBloodSecondsAfterItsLastHit()
    {
        Host.NewScene();
        // Hits land at 0 s and 3 s. At 6 s only 3 s have passed since the last hit, so the sword
        // is still bloody.
        Settings.WeaponBloodSeconds.Value = 4f;
        Material clean = Game.Sword.GetComponent<Renderer>().sharedMaterial;
        Color colour = clean.color;

        Melee(Game.Sword);
        Loader.Run(3f);
        Melee(Game.Sword);
        Loader.Run(3f);
        // 6 s after the first hit, but only 3 after the second.
        Assert.True(Bloody(Game.Sword));

        Loader.Run(1.5f);
        // At 7.5 s the original material instance is back and its colour untouched, so the clean
        // material was never tinted in place.
        Assert.Same(clean, Game.Sword.GetComponent<Renderer>().sharedMaterial);
        Assert.Equal(colour, clean.color);
        Loader.Run(1f);
        // One more second lets any drips left behind finish.
        Assert.Equal(0, Body.Count("GorePlus_Drip"));
    }

    /// <summary>
    /// Rows cover gore right in front of the camera, the camera turned away, and the camera placed
    /// 2 units back.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, true)]
    [InlineData(0f, 180f, false)]
    [InlineData(-2f, 0f, false)]
    public void ScreenBloodOnlyForGoreCloseInFrontAndItFades(float z, float yaw, bool expected)
    {
        Host.NewScene();
        Transform rig = Game.Camera.transform.root;
        rig.position = new Vector3(0f, 0f, z);
        rig.rotation = Quaternion.Euler(0f, yaw, 0f);

        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        Loader.Run(2f);
        Assert.Equal(expected, Body.Count("GorePlus_ScreenBlood") > 0);
        // At 2 s every camera overlay is partly see-through, with alpha between 0.3 and 0.9. By 6
        // s all of them are gone.
        Assert.All(Game.Camera.GetComponentsInChildren<Renderer>(true), r => Assert.InRange(r.sharedMaterial.color.a, 0.3f, 0.9f));
        Loader.Run(4f);
        Assert.Equal(0, Body.Count("GorePlus_ScreenBlood"));
    }

    [Theory]
    [InlineData("BodyBlood")]
    [InlineData("WeaponBlood")]
    [InlineData("HandBlood")]
    [InlineData("ScreenBlood")]
    public void EachToggleOffStopsItsOwnStainOnly(string off)
    {
        Host.NewScene();
        ((MelonPreferences_Entry<bool>)typeof(Settings).GetField(off).GetValue(null)).Value = false;
        Host.Hit("Elbow_L", AttackType.Blade, 2f);
        // The hand blow is added because the blade hit alone tests the sword but not the hand.
        Melee(Game.RightHand);
        Loader.Run(0.5f);

        var made = new Dictionary<string, bool>
        {
            ["BodyBlood"] = Body.Count("GorePlus_Stain") > 0,
            ["WeaponBlood"] = Bloody(Game.Sword) || Body.Count("GorePlus_Drip") > 0,
            ["HandBlood"] = Bloody(Game.RightHand),
            ["ScreenBlood"] = Body.Count("GorePlus_ScreenBlood") > 0,
        };
        // Each stain must appear exactly when its own toggle is still on.
        foreach (var kv in made) Assert.Equal(kv.Key != off, kv.Value);
    }
}
