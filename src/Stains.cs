using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace GorePlus;

// SKELETON (to be replaced by the Stains helper)
internal static class Stains
{
    public static void Update() { }
    public static void OnSceneChanged() { }
    public static void OnBodyHit(Transform bone, Vector3 pos, Vector3 outward, float damage) { }
    public static void OnMeleeHit(Vector3 pos, Collider attacker, PuppetMaster pm) { }
    public static void MarkBloody(Transform part) { }
    public static void NearPlayer(Vector3 pos, float amount) { }
}
