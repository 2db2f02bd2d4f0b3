using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace GorePlus;

/// <summary>
/// Blood that stays on things: marks on the NPC's body, bloody weapons and hands that drip and later come
/// clean, and blood on the player's view when gore happens close in front of it.
/// </summary>
internal static class Stains
{
    /// <summary>Dark, slightly brown red; wet blood reads darker than the bursts.</summary>
    private static readonly Color BloodColor = new Color(0.32f, 0.01f, 0.015f);

    // 24 marks per body keeps a long fight readable without piling objects on one NPC.
    private const int MaxMarksPerBody = 24;
    // Screen blood only for gore within 1.8 m, inside a cone of about 50° round the view (cos 50° = 0.64).
    private const float ScreenRange = 1.8f;
    private const float ScreenCone = 0.64f;
    private const float ScreenFadeSeconds = 5f;
    private const float DropSeconds = 1f;

    /// <summary>A weapon or hand made bloody: its renderers with their own materials from before the blood.</summary>
    private sealed class Bloodied
    {
        public Collider Source;
        // Where drops leave from, in the source's space: the point of the weapon nearest the hit.
        public Vector3 DripPoint;
        public Renderer[] Renderers;
        public Material[][] Clean;
        public float Until, NextDrip;
        public bool Drips;
    }

    private static readonly Dictionary<IntPtr, Bloodied> _bloodied = new Dictionary<IntPtr, Bloodied>();
    private static readonly Dictionary<IntPtr, Queue<GameObject>> _marks = new Dictionary<IntPtr, Queue<GameObject>>();
    private static readonly List<(GameObject go, float born)> _drops = new List<(GameObject, float)>();
    private static readonly List<(GameObject go, Material mat, float born)> _screen = new List<(GameObject, Material, float)>();
    private static Material _screenMat;

    /// <summary>A blood mark on the body where it was hit, riding the bone; bigger for harder hits.</summary>
    public static void OnBodyHit(Transform bone, Vector3 pos, Vector3 outward, float damage)
    {
        if (!Settings.BodyBlood.Value || bone == null)
            return;
        // 3 cm for a scratch, 2.5 cm more per point of damage, 12 cm at most: damage 2 gives 8 cm.
        Mark(bone, pos, outward, Mathf.Clamp(0.03f + damage * 0.025f, 0.03f, 0.12f));
    }

    /// <summary>
    /// Bloodies what struck the NPC: the player's hand (anything under the main camera's rig) with HandBlood,
    /// otherwise a weapon with WeaponBlood, which also drips. Both come clean after WeaponBloodSeconds.
    /// </summary>
    public static void OnMeleeHit(Vector3 pos, Collider attacker, PuppetMaster pm)
    {
        if (attacker == null || IsPartOf(attacker.transform, pm))
            return;
        Camera cam = Camera.main;
        bool hand = cam != null && attacker.transform.root == cam.transform.root;
        if (!(hand ? Settings.HandBlood.Value : Settings.WeaponBlood.Value))
            return;

        // The whole body the collider belongs to, so a blade's handle and guard turn with it.
        GameObject body = attacker.attachedRigidbody != null ? attacker.attachedRigidbody.gameObject : attacker.gameObject;
        if (!_bloodied.TryGetValue(body.Pointer, out Bloodied b))
        {
            b = new Bloodied { Renderers = body.GetComponentsInChildren<Renderer>(true) };
            b.Clean = new Material[b.Renderers.Length][];
            for (int i = 0; i < b.Renderers.Length; i++)
            {
                Renderer r = b.Renderers[i];
                b.Clean[i] = r.sharedMaterials;
                Material[] bloody = r.sharedMaterials;
                for (int j = 0; j < bloody.Length; j++)
                {
                    if (bloody[j] == null) continue;
                    Material m = new Material(bloody[j]);
                    m.name = "GorePlus_Bloody";
                    // 60% of the way to blood: the weapon's own colour still shows through.
                    m.color = Color.Lerp(m.color, BloodColor, 0.6f);
                    bloody[j] = m;
                }
                r.sharedMaterials = bloody;
            }
            _bloodied[body.Pointer] = b;
            Core.Trace("stains", $"{body.name} bloody ({(hand ? "hand" : "weapon")}, {b.Renderers.Length} renderers)");
        }
        // A fresh hit starts the time again and moves the drip point to where this one landed.
        b.Source = attacker;
        b.DripPoint = attacker.transform.InverseTransformPoint(attacker.ClosestPoint(pos));
        b.Until = Time.time + Settings.WeaponBloodSeconds.Value;
        b.Drips = !hand;
    }

    /// <summary>A few blood marks over a severed part or the stump it left; part may be null.</summary>
    public static void MarkBloody(Transform part)
    {
        if (!Settings.BodyBlood.Value || part == null)
            return;
        Collider col = part.GetComponent<Collider>();
        Vector3 center = col != null ? col.bounds.center : part.position;
        for (int i = 0; i < 3; i++)
        {
            Vector3 dir = UnityEngine.Random.rotation * Vector3.forward;
            // From 1 m out the nearest point of the collider is on its surface; without one, 3 cm out.
            Vector3 p = col != null ? col.ClosestPoint(center + dir) : center + dir * 0.03f;
            Mark(part, p, dir, UnityEngine.Random.Range(0.04f, 0.08f));
        }
    }

    /// <summary>Blood on the player's view for gore close in front of the main camera, more for a larger amount.</summary>
    public static void NearPlayer(Vector3 pos, float amount)
    {
        if (!Settings.ScreenBlood.Value)
            return;
        Camera cam = Camera.main;
        if (cam == null)
            return;
        Transform view = cam.transform;
        Vector3 to = pos - view.position;
        if (to.magnitude > ScreenRange || Vector3.Dot(view.forward, to.normalized) < ScreenCone)
            return;
        if (_screenMat == null)
            _screenMat = MakeMat("GorePlus_ScreenBlood", "Sprites/Default", "Universal Render Pipeline/Unlit");
        if (_screenMat == null)
            return;

        // amount 1 (a burst) gives 6 splashes, 0.5 (a head wound) 3.
        int count = Mathf.Clamp(Mathf.RoundToInt(amount * 6f), 1, 8);
        for (int i = 0; i < count; i++)
        {
            GameObject s = Blob("GorePlus_ScreenBlood", null);
            // Each splash fades on its own, so it gets its own copy of the material.
            Material m = new Material(_screenMat);
            s.GetComponent<MeshRenderer>().sharedMaterial = m;
            s.transform.SetParent(view, false);
            // 8 cm ahead, just past a headset's near plane, spread over the middle of the view.
            s.transform.localPosition = new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f), UnityEngine.Random.Range(-0.04f, 0.04f), 0.08f);
            s.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            float size = UnityEngine.Random.Range(0.008f, 0.02f) * (0.5f + amount);
            s.transform.localScale = new Vector3(size, size * UnityEngine.Random.Range(0.5f, 1f), 0.001f);
            _screen.Add((s, m, Time.time));
        }
    }

    /// <summary>Drips from bloody weapons, falling drops, fading screen blood, and cleaning what has expired.</summary>
    public static void Update()
    {
        float now = Time.time;
        foreach (var kv in new List<KeyValuePair<IntPtr, Bloodied>>(_bloodied))
        {
            Bloodied b = kv.Value;
            if (b.Source == null || now >= b.Until)
            {
                Clean(b);
                _bloodied.Remove(kv.Key);
            }
            else if (b.Drips && now >= b.NextDrip)
            {
                // A drop every 0.3 to 1 s, so the drips don't fall in step.
                b.NextDrip = now + UnityEngine.Random.Range(0.3f, 1f);
                GameObject d = Blob("GorePlus_Drip", Blood.Mat);
                d.transform.position = b.Source.transform.TransformPoint(b.DripPoint);
                d.transform.localScale = Vector3.one * 0.008f;
                _drops.Add((d, now));
            }
        }

        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            var (d, born) = _drops[i];
            float age = now - born;
            if (d == null || age >= DropSeconds)
            {
                if (d != null) UnityEngine.Object.Destroy(d);
                _drops.RemoveAt(i);
                continue;
            }
            // Falls as if from rest: speed g × age.
            d.transform.position += Vector3.down * (9.81f * age * Time.deltaTime);
        }

        for (int i = _screen.Count - 1; i >= 0; i--)
        {
            var (s, m, born) = _screen[i];
            float alpha = 1f - (now - born) / ScreenFadeSeconds;
            if (s == null || alpha <= 0f)
            {
                if (s != null) UnityEngine.Object.Destroy(s);
                UnityEngine.Object.Destroy(m);
                _screen.RemoveAt(i);
                continue;
            }
            Color c = m.color;
            c.a = alpha;
            m.color = c;
        }
    }

    /// <summary>A new scene's objects are all new, so every record is dropped.</summary>
    public static void OnSceneChanged()
    {
        _bloodied.Clear();
        _marks.Clear();
        _drops.Clear();
        _screen.Clear();
    }

    /// <summary>Puts each renderer's own materials back, so the weapon is exactly as clean as before.</summary>
    private static void Clean(Bloodied b)
    {
        for (int i = 0; i < b.Renderers.Length; i++)
        {
            Renderer r = b.Renderers[i];
            if (r == null) continue;
            foreach (Material m in r.sharedMaterials)
                if (m != null && m.name == "GorePlus_Bloody") UnityEngine.Object.Destroy(m);
            r.sharedMaterials = b.Clean[i];
        }
    }

    /// <summary>True for a collider of the NPC itself, under its PuppetMaster.</summary>
    private static bool IsPartOf(Transform t, PuppetMaster pm) => pm != null && t.IsChildOf(pm.transform);

    /// <summary>A flattened blood disc on the parent, facing along normal; the body's oldest mark goes past the cap.</summary>
    private static void Mark(Transform parent, Vector3 pos, Vector3 normal, float size)
    {
        if (normal.sqrMagnitude < 1e-4f) normal = Vector3.up;
        GameObject m = Blob("GorePlus_Stain", Blood.Mat);
        m.transform.SetParent(parent, false);
        // 2 mm off the surface so the mark doesn't sink into the skin.
        m.transform.position = pos + normal.normalized * 0.002f;
        m.transform.rotation = Quaternion.LookRotation(normal.normalized) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
        Vector3 ls = parent.lossyScale;
        // The same average-scale correction as Flesh.Cap, so size is a world size; z 0.08 makes a thin disc.
        float fix = 1f / Mathf.Max(1e-4f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);
        m.transform.localScale = new Vector3(size, size * UnityEngine.Random.Range(0.6f, 1f), size * 0.08f) * fix;

        IntPtr body = parent.root.Pointer;
        if (!_marks.TryGetValue(body, out Queue<GameObject> marks))
            _marks[body] = marks = new Queue<GameObject>();
        marks.Enqueue(m);
        while (marks.Count > MaxMarksPerBody)
        {
            GameObject old = marks.Dequeue();
            if (old != null) UnityEngine.Object.Destroy(old);
        }
    }

    /// <summary>A sphere without a collider, so nothing the mod adds gets in the way of hits.</summary>
    private static GameObject Blob(string name, Material mat)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.name = name;
        if (mat != null) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>A plain blood material from the first of the shaders found; null with none.</summary>
    private static Material MakeMat(string name, params string[] shaders)
    {
        foreach (string s in shaders)
        {
            Shader shader = Shader.Find(s);
            if (shader == null) continue;
            Material m = new Material(shader);
            m.name = name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.color = BloodColor;
            return m;
        }
        return null;
    }
}
