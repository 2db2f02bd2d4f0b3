using System.Collections.Generic;
using UnityEngine;

namespace GorePlus;

/// <summary>
/// Blood: bursts of drops on hits, bleeding wounds and stumps, splatters where drops meet walls and floors,
/// and pools under the dead. Drops are flown here each frame (no physics bodies, no custom behaviour).
/// </summary>
internal static class Blood
{
    /// <summary>A drop in flight.</summary>
    private sealed class Drop
    {
        public GameObject Go;
        public Vector3 Vel;
        public float DieAt;
    }

    /// <summary>A wound or stump: an object on its parent that emits drops along its forward.</summary>
    private sealed class Bleeder
    {
        public GameObject Go;
        public float Strength, Start, Seconds, Carry;
    }

    /// <summary>A splatter or pool: a flat disc on a surface, full size Size across.</summary>
    private sealed class Mark
    {
        public GameObject Go;
        public float Size, Born, FadeAt;
        public bool Grows;
    }

    private static readonly List<Drop> _drops = new();
    private static readonly List<Bleeder> _bleeders = new();
    private static readonly List<Mark> _splats = new();
    private static readonly List<Mark> _pools = new();
    /// <summary>Times of the bursts in the last second, oldest first.</summary>
    private static readonly Queue<float> _bursts = new();
    private static Material _fallback;

    /// <summary>Beyond this many drops in flight new ones are skipped, so a heavy fight can't flood the scene.</summary>
    private const int MaxDrops = 250;
    private const int MaxDropsPerBurst = 40;
    // Long enough to fall from head height and a little more; a drop that lands on nothing goes then.
    private const float DropSeconds = 2.5f;
    private const float FadeSeconds = 1f;
    private const float PoolGrowSeconds = 8f;
    // The unit cylinder is 2 tall, so 0.001 makes a 2 mm thick disc; it sits 3 mm off the surface.
    private const float Thin = 0.001f;
    private const float Lift = 0.003f;
    private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
    private static readonly Color Dark = new Color(0.3f, 0.01f, 0.012f);

    /// <summary>
    /// Flesh's lit blood once the NPC shader is in use, else a plain dark red one made from Flesh's shaders;
    /// null with no shader. Stains' marks and drips use it too.
    /// </summary>
    internal static Material Mat
    {
        get
        {
            Material lit = Flesh.BloodMat;
            if (lit != null) return lit;
            if (_fallback != null) return _fallback;
            foreach (string name in Flesh.ShaderCandidates)
            {
                Shader shader = Shader.Find(name);
                if (shader == null) continue;
                Material m = new Material(shader);
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                m.name = "GorePlus_Blood";
                m.color = Dark;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Dark);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
                _fallback = m;
                break;
            }
            return _fallback;
        }
    }

    /// <summary>A burst of drops thrown along the blow and back out of the surface; more for more damage.</summary>
    public static void Hit(Vector3 pos, Vector3 dir, Vector3 normal, float damage)
    {
        if (!Settings.Blood.Value) return;
        // 4 drops per point of damage at BloodAmount 1: a 1.2 blade cut at the default 2 throws 9.
        int count = Mathf.Min(MaxDropsPerBurst, (int)(damage * Settings.BloodAmount.Value * 4f));
        if (count <= 0) return;
        float now = Time.time;
        while (_bursts.Count > 0 && now - _bursts.Peek() >= 1f) _bursts.Dequeue();
        if (_bursts.Count >= Settings.MaxBurstsPerSecond.Value) return;
        _bursts.Enqueue(now);

        Vector3 d = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
        Vector3 n = normal.sqrMagnitude > 1e-4f ? normal.normalized : -d;
        for (int i = 0; i < count; i++)
        {
            // Half go on through with the blow, half spray back out of the wound.
            Vector3 v = ((i % 2 == 0 ? d : n) + UnityEngine.Random.insideUnitSphere * 0.5f).normalized;
            SpawnDrop(pos, v * UnityEngine.Random.Range(1.2f, 3.5f));
        }
    }

    /// <summary>A mark of about size across where the cast from origin along dir meets a wall or floor.</summary>
    public static void Splatter(Vector3 origin, Vector3 dir, float size)
    {
        if (!Settings.Blood.Value || !Settings.BloodSplatters.Value) return;
        // 5 m covers a room; blood doesn't carry further.
        if (CastStatic(origin, dir, 5f, out RaycastHit hit)) AddSplat(hit.point, hit.normal, size);
    }

    /// <summary>A wound that rides the bone and drips: 4 s per point of damage, 2 to 15 s.</summary>
    public static void Wound(Transform bone, Vector3 pos, Vector3 dir, float damage)
    {
        if (!Settings.Blood.Value || !Settings.WoundBleeding.Value) return;
        AddBleeder(bone, pos, dir, 0.2f, Mathf.Clamp(damage * 4f, 2f, 15f));
    }

    /// <summary>A spurting bleeder on parent; seconds below 0 means StumpBleedSeconds.</summary>
    public static void Stump(Transform parent, Vector3 pos, Vector3 dir, float strength, float seconds)
    {
        if (!Settings.Blood.Value) return;
        AddBleeder(parent, pos, dir, strength, seconds < 0f ? Settings.StumpBleedSeconds.Value : seconds);
    }

    /// <summary>A pool on the floor under the body that grows to about size across.</summary>
    public static void Pool(Transform body, float size)
    {
        if (!Settings.Blood.Value || !Settings.BloodPools.Value || body == null) return;
        // Cast from a little above, since a body lying on the floor has its root almost on it.
        if (!CastStatic(body.position + Vector3.up * 0.3f, Vector3.down, 5f, out RaycastHit hit)) return;
        GameObject go = MakeDisc("GorePlus_BloodPool", hit.point, hit.normal, size * 0.15f);
        if (go != null) _pools.Add(new Mark { Go = go, Size = size, Born = Time.time, FadeAt = float.PositiveInfinity, Grows = true });
    }

    /// <summary>The menu's clean-up: every splatter and pool fades, bleeding stops and drops in flight go.</summary>
    public static void FadeAll()
    {
        float now = Time.time;
        foreach (Mark m in _splats) m.FadeAt = Mathf.Min(m.FadeAt, now);
        foreach (Mark m in _pools) m.FadeAt = Mathf.Min(m.FadeAt, now);
        foreach (Bleeder b in _bleeders) UnityEngine.Object.Destroy(b.Go);
        foreach (Drop d in _drops) UnityEngine.Object.Destroy(d.Go);
        _bleeders.Clear();
        _drops.Clear();
    }

    /// <summary>The scene's objects are gone with it; only the records are dropped.</summary>
    public static void OnSceneChanged()
    {
        _drops.Clear();
        _bleeders.Clear();
        _splats.Clear();
        _pools.Clear();
        _bursts.Clear();
    }

    public static void Update()
    {
        float now = Time.time, dt = Time.deltaTime;
        for (int i = _bleeders.Count - 1; i >= 0; i--)
        {
            Bleeder b = _bleeders[i];
            float age = now - b.Start;
            // A destroyed or hidden parent takes its bleeder with it.
            if (b.Go == null || !b.Go.activeInHierarchy || age >= b.Seconds)
            {
                UnityEngine.Object.Destroy(b.Go);
                _bleeders.RemoveAt(i);
                continue;
            }
            if (Settings.Blood.Value) Bleed(b, age, dt);
        }

        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            Drop d = _drops[i];
            if (d.Go == null) { _drops.RemoveAt(i); continue; }
            d.Vel += Gravity * dt;
            Vector3 from = d.Go.transform.position, step = d.Vel * dt;
            bool landed = CastStatic(from, step, step.magnitude, out RaycastHit hit);
            // A landing drop leaves a mark about four times its own width.
            if (landed && Settings.BloodSplatters.Value) AddSplat(hit.point, hit.normal, d.Go.transform.localScale.x * 4f);
            if (landed || now >= d.DieAt)
            {
                UnityEngine.Object.Destroy(d.Go);
                _drops.RemoveAt(i);
            }
            else d.Go.transform.position = from + step;
        }

        UpdateMarks(_splats, now);
        UpdateMarks(_pools, now);
    }

    /// <summary>Emits the bleeder's drops for this frame: pulsing with a heartbeat, weakening to its end.</summary>
    private static void Bleed(Bleeder b, float age, float dt)
    {
        float life = 1f - age / b.Seconds;
        // 1.2 beats a second (72 a minute); the flow never quite stops between beats.
        float pulse = 0.2f + 0.8f * (0.5f + 0.5f * Mathf.Sin(age * 2f * Mathf.PI * 1.2f));
        // Strength 1 at BloodAmount 2 gives up to 16 drops a second at the start.
        b.Carry += b.Strength * Settings.BloodAmount.Value * 8f * life * pulse * dt;
        Transform t = b.Go.transform;
        while (b.Carry >= 1f)
        {
            b.Carry -= 1f;
            // A strong stump spurts up to about 3 m/s; a weak wound only dribbles.
            float speed = 0.3f + b.Strength * 3f * life * pulse;
            Vector3 v = (t.forward + UnityEngine.Random.insideUnitSphere * 0.25f).normalized * speed;
            SpawnDrop(t.position, v);
        }
    }

    private static void UpdateMarks(List<Mark> marks, float now)
    {
        for (int i = marks.Count - 1; i >= 0; i--)
        {
            Mark m = marks[i];
            if (m.Go == null) { marks.RemoveAt(i); continue; }
            if (!m.Grows && now < m.FadeAt) continue;
            // A pool eases out: it starts at 15% and spreads fast at first, slowing to its full size.
            float g = Mathf.Clamp01((now - m.Born) / PoolGrowSeconds);
            float size = m.Grows ? m.Size * (0.15f + 0.85f * (1f - (1f - g) * (1f - g))) : m.Size;
            // Fading shrinks the disc to nothing in FadeSeconds; an opaque material shows no alpha.
            float left = now < m.FadeAt ? 1f : 1f - (now - m.FadeAt) / FadeSeconds;
            if (left <= 0f)
            {
                UnityEngine.Object.Destroy(m.Go);
                marks.RemoveAt(i);
                continue;
            }
            m.Go.transform.localScale = new Vector3(size * left, Thin, size * left);
        }
    }

    private static void AddBleeder(Transform parent, Vector3 pos, Vector3 dir, float strength, float seconds)
    {
        if (parent == null || seconds <= 0f || _bleeders.Count >= Settings.MaxBleeders.Value) return;
        GameObject go = new GameObject("GorePlus_Bleeder");
        go.transform.SetParent(parent, true);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.down);
        _bleeders.Add(new Bleeder { Go = go, Strength = strength, Start = Time.time, Seconds = seconds });
    }

    private static void SpawnDrop(Vector3 pos, Vector3 vel)
    {
        Material mat = Mat;
        if (mat == null || _drops.Count >= MaxDrops) return;
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Drops are flown here, so they need no collider.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.name = "GorePlus_BloodDrop";
        go.transform.position = pos;
        go.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.012f, 0.025f);
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        _drops.Add(new Drop { Go = go, Vel = vel, DieAt = Time.time + DropSeconds });
    }

    private static void AddSplat(Vector3 point, Vector3 normal, float size)
    {
        GameObject go = MakeDisc("GorePlus_Splatter", point, normal, size);
        if (go == null) return;
        float now = Time.time;
        float life = Settings.SplatterLifetime.Value;
        _splats.Add(new Mark { Go = go, Size = size, Born = now, FadeAt = life > 0f ? now + life : float.PositiveInfinity });
        // Past the limit the oldest that aren't fading yet start to.
        int live = 0;
        foreach (Mark m in _splats) if (m.FadeAt > now) live++;
        for (int i = 0; live > Settings.MaxSplatters.Value && i < _splats.Count; i++)
        {
            if (_splats[i].FadeAt <= now) continue;
            _splats[i].FadeAt = now;
            live--;
        }
    }

    /// <summary>A flat disc lying on the surface, its face along the normal, turned at random.</summary>
    private static GameObject MakeDisc(string name, Vector3 point, Vector3 normal, float size)
    {
        Material mat = Mat;
        if (mat == null) return null;
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.name = name;
        go.transform.position = point + normal * Lift;
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal)
            * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        go.transform.localScale = new Vector3(size, Thin, size);
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>The nearest hit on a static collider (walls, floors): bodies, limbs and weapons are passed through.</summary>
    private static bool CastStatic(Vector3 origin, Vector3 dir, float distance, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        // The engine gives RaycastAll's hits in no set order, so the nearest is picked here.
        foreach (RaycastHit h in Physics.RaycastAll(origin, dir, distance))
        {
            if (h.collider.attachedRigidbody != null || (found && h.distance >= hit.distance)) continue;
            hit = h;
            found = true;
        }
        return found;
    }
}
