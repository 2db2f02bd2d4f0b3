// The start: plays the loader's and the game's part. The loader starts the mods in this folder's Mods
// (the mod, BoneLib and LabFusion), a scene is loaded with a floor, a wall, the player (a main camera,
// two hands, a sword held in the right one) and one NPC in front of the player, the hits given as
// arguments (Muscle:AttackType:damage, for example Elbow_L:Blade:2) go in through the NPC's TakeDamage,
// a few seconds of frames run, and the mod's GorePlus_ objects in the scene are counted by name, and the
// scene's own objects that wear the mod's materials are named.
using System;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace Example;

public static class Game
{
    public static GameObject Npc;
    public static PuppetMaster Puppet;
    public static SubBehaviourHealth Health;
    public static Camera Camera;
    public static Collider LeftHand, RightHand, Sword;

    public static void Main(string[] args)
    {
        Loader.Start(AppContext.BaseDirectory);
        Loader.LoadScene("Example", Build);
        foreach (string hit in args)
        {
            string[] p = hit.Split(':');
            Console.WriteLine($"> {p[1]} hit on {p[0]}, damage {p[2]}");
            Hit(p[0], Enum.Parse<AttackType>(p[1], true), float.Parse(p[2], CultureInfo.InvariantCulture));
            Loader.Run(0.5f);
        }
        Loader.Run(3f);
        Console.WriteLine("GorePlus_ objects in the scene:");
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.StartsWith("GorePlus_"))
                     .GroupBy(g => g.name).OrderBy(g => g.Key))
            Console.WriteLine($"  {g.Key}: {g.Count()}");
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>(true).Where(r => !r.name.StartsWith("GorePlus_")))
            foreach (Material m in r.sharedMaterials.Where(m => m != null && m.name.StartsWith("GorePlus_")))
                Console.WriteLine($"  {r.name} wears {m.name}");
    }

    /// <summary>The scene: floor, wall, the player at the origin looking along +Z, the NPC facing them 1 m away.</summary>
    public static void Build()
    {
        Block("Floor", new Vector3(0f, -0.05f, 0f), new Vector3(20f, 0.1f, 20f));
        Block("Wall", new Vector3(0f, 2f, 2.5f), new Vector3(20f, 4f, 0.2f));

        var player = new GameObject("Player");
        var head = new GameObject("Head");
        head.transform.SetParent(player.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        head.tag = "MainCamera";
        Camera = head.AddComponent<Camera>();
        LeftHand = Block("Hand_L", new Vector3(-0.25f, 1.2f, 0.35f), new Vector3(0.08f, 0.04f, 0.1f), player.transform);
        RightHand = Block("Hand_R", new Vector3(0.25f, 1.2f, 0.35f), new Vector3(0.08f, 0.04f, 0.1f), player.transform);

        // Held, not parented: a weapon is its own body, jointed to the hand that grips it.
        Sword = Block("Sword", new Vector3(0.25f, 1.6f, 0.4f), new Vector3(0.04f, 0.9f, 0.02f));
        Sword.gameObject.AddComponent<ConfigurableJoint>().connectedBody = RightHand.GetComponent<Rigidbody>();

        Npc = Il2CppSLZ.Marrow.Npc.Spawn("NPC", new Vector3(0f, 0f, 1f), Quaternion.Euler(0f, 180f, 0f));
        Puppet = Npc.GetComponentInChildren<PuppetMaster>();
        Health = Npc.GetComponentInChildren<SubBehaviourHealth>();
    }

    private static Collider Block(string name, Vector3 pos, Vector3 size, Transform parent = null)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        go.transform.localScale = size;
        if (name != "Floor" && name != "Wall") go.AddComponent<Rigidbody>();
        return go.GetComponent<Collider>();
    }

    /// <summary>A hit from the player's side on the named muscle: the sword for melee, nothing for a bullet.</summary>
    public static void Hit(string muscle, AttackType type, float damage)
    {
        int index = Array.FindIndex(Puppet.muscles, m => m.name == muscle);
        Vector3 bone = Puppet.muscles[index].transform.position;
        Vector3 dir = (bone - Camera.transform.position).normalized;
        Health.TakeDamage(index, new Attack
        {
            damage = damage,
            attackType = type,
            origin = bone - dir * 0.25f,
            direction = dir,
            normal = -dir,
            collider = type == AttackType.Piercing ? null : Sword,
        });
    }
}
