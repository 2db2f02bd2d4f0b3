using UnityEngine;

namespace GorePlus;

// SKELETON (to be replaced by the Blood helper)
internal static class Blood
{
    public static void Update() { }
    public static void OnSceneChanged() { }
    public static void FadeAll() { }
    public static void Hit(Vector3 pos, Vector3 dir, Vector3 normal, float damage) { }
    public static void Wound(Transform bone, Vector3 pos, Vector3 dir, float damage) { }
    public static void Stump(Transform parent, Vector3 pos, Vector3 dir, float strength, float seconds) { }
    public static void Pool(Transform body, float size) { }
    public static void Splatter(Vector3 origin, Vector3 dir, float size) { }
}
