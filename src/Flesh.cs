/*
 * Builds and spawns the gore visuals: a flesh dome over a severed stump with a bone stub in it,
 * loose gibs, a chain of jointed gut links with organ lumps, and a blood material. They share
 * static assets that are made on first use: the flesh and bone materials and one hemisphere mesh.
 * EnsureSetup makes them from the first shader it finds, and TryUseNpcShader may later swap the
 * materials for copies of an NPC material. Every gib, gut link and organ goes through
 * DespawnLater, which counts it in LiveGibs until ShrinkAway scales it down and destroys it. Gibs
 * reads that count to cap how many new pieces it spawns.
 */
using System.Collections;
using MelonLoader;
using UnityEngine;

namespace GorePlus;

/// <summary>Look of the cuts: a flesh cap over the stump, a bone that sticks out of the end, and gibs.</summary>
internal static class Flesh
{
    /// <summary>
    /// Shared by every cap, gib and marrow dome. It is replaced, not edited, when an NPC material
    /// is adopted, so pieces spawned earlier keep the old one.
    /// </summary>
    private static Material _fleshMat;
    private static Material _boneMat;
    private static Mesh _dome;
    /// <summary>
    /// Marks that a setup attempt has run. It only stops further attempts together with a non-null
    /// _fleshMat.
    /// </summary>
    private static bool _setup;
    /// <summary>
    /// Set before the copy is tried, so a failed copy is not tried again for later NPCs.
    /// </summary>
    private static bool _triedTemplate;
    /// <summary>
    /// Set only after both NPC-based materials were built without an exception.
    /// </summary>
    private static bool _hasLit;

    /// <summary>Shaders tried in order for the fallback flesh and bone materials.</summary>
    internal static readonly string[] ShaderCandidates =
    {
        "Universal Render Pipeline/Lit",
        "Universal Render Pipeline/Simple Lit",
        "Universal Render Pipeline/Unlit",
        "Sprites/Default",
    };

    /// <summary>
    /// Builds the fallback materials and the dome mesh. Every public entry point calls it before
    /// touching _fleshMat, _boneMat or _dome.
    /// </summary>
    private static void EnsureSetup()
    {
        // If no shader was found, _fleshMat stays null, so each later call searches again and logs
        // the warning again.
        if (_setup && _fleshMat != null)
            return;
        _setup = true;
        Shader shader = null;
        foreach (string name in ShaderCandidates)
        {
            shader = Shader.Find(name);
            if (shader != null)
            {
                Core.Debug("Flesh shader: " + name);
                break;
            }
        }
        // With no shader, every spawner returns early because it checks _fleshMat for null.
        if (shader == null)
        {
            Core.Log.Warning("No flesh shader found; stump caps and gibs disabled.");
            return;
        }

        // The flesh tint is white so the noise texture's own reds show unchanged.
        _fleshMat = MakeMat(shader, MakeFleshTexture(64), Color.white, 0.7f);
        _boneMat = MakeMat(shader, MakeSolid(new Color(0.93f, 0.88f, 0.78f)), new Color(0.95f, 0.92f, 0.85f), 0.35f);
        // 7 rings by 14 segments gives 8 × 15 = 120 vertices and 7 × 14 × 2 = 196 triangles.
        _dome = MakeDome(7, 14);
    }

    /// <summary>True once the flesh uses a copy of an NPC's own material.</summary>
    public static bool HasLit => _hasLit && _fleshMat != null;

    /// <summary>The shared hemisphere mesh used for stump caps.</summary>
    public static Mesh Dome
    {
        get
        {
            EnsureSetup();
            return _dome;
        }
    }

    /// <summary>
    /// Gives the stump fill and bone the NPC's own shader by copying one of its materials and retexturing it,
    /// so they are lit like the rig. Only tried once.
    /// </summary>
    public static void TryUseNpcShader(Material npcMaterial)
    {
        // Only the first usable material counts, even if the copy below fails.
        if (_triedTemplate || npcMaterial == null || npcMaterial.shader == null)
            return;
        _triedTemplate = true;
        // Runs setup first so the dome mesh exists even though the materials are about to be
        // replaced.
        EnsureSetup();

        try
        {
            // Copying keeps the NPC's shader and its keywords. Retexture then removes the NPC's
            // own maps.
            Material fill = new Material(npcMaterial);
            fill.hideFlags = HideFlags.DontUnloadUnusedAsset;
            fill.name = "GorePlus_Flesh";
            Material bone = new Material(npcMaterial);
            bone.hideFlags = HideFlags.DontUnloadUnusedAsset;
            bone.name = "GorePlus_Bone";
            // Uses a larger 128-pixel texture here than the 64-pixel fallback.
            Retexture(fill, MakeFleshTexture(128), 0.75f);
            Retexture(bone, MakeSolid(new Color(0.93f, 0.88f, 0.78f)), 0.3f);
            _fleshMat = fill;
            _boneMat = bone;
            _hasLit = true;
            Core.Debug("Flesh now uses the NPC's lit shader: " + npcMaterial.shader.name);
        }
        catch (System.Exception e)
        {
            // keep the earlier materials
            Core.Log.Warning("Couldn't copy the NPC shader, keeping " + (_fleshMat != null ? _fleshMat.shader.name : "none") + ": " + e.Message);
        }
    }

    /// <summary>
    /// Puts the given texture into the material's colour texture slots, clears the other slots, resets the colour
    /// tint and turns off metallic, emission and normal mapping.
    /// </summary>
    private static void Retexture(Material m, Texture2D tex, float smoothness)
    {
        // Sorts each texture slot by name. For example, "_BaseMap" lowercases to "_basemap", which
        // contains "base" and gets the texture, while "_EmissionMap" matches nothing and is
        // cleared.
        foreach (string p in m.GetTexturePropertyNames())
        {
            string n = p.ToLowerInvariant();
            if (n.Contains("base") || n.Contains("main") || n.Contains("albedo") || n.Contains("color") || n.Contains("diffuse"))
                m.SetTexture(p, tex);
            else
                m.SetTexture(p, null);
        }
        // Only properties the shader declares are set, so the same routine works across different
        // shaders.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        // The keywords are turned off even after the maps are cleared, so the shader doesn't take
        // the emission or normal-map path with no texture in it.
        m.DisableKeyword("_EMISSION");
        m.DisableKeyword("_NORMALMAP");
    }

    /// <summary>
    /// Sets both the built-in property names and the URP names, so any shader in ShaderCandidates
    /// picks up the texture, tint and smoothness.
    /// </summary>
    private static Material MakeMat(Shader shader, Texture2D tex, Color color, float smoothness)
    {
        Material m = new Material(shader);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.mainTexture = tex;
        m.color = color;
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);       // URP Lit
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);   // URP Lit/Unlit
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        return m;
    }

    /// <summary>
    /// A 4×4 single-colour texture used as a flat bone or blood colour.
    /// </summary>
    private static Texture2D MakeSolid(Color c)
    {
        var t = new Texture2D(4, 4);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                t.SetPixel(x, y, c);
        t.Apply();
        return t;
    }

    /// <summary>Red/dark value noise standing in for a muscle texture; repeats when tiled.</summary>
    private static Texture2D MakeFleshTexture(int size)
    {
        // Repeat wrap makes the flesh tile across the dome's UVs instead of smearing its edges.
        var t = new Texture2D(size, size);
        t.wrapMode = TextureWrapMode.Repeat;
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Color dark = new Color(0.22f, 0.01f, 0.02f);
        Color mid = new Color(0.45f, 0.05f, 0.06f);
        Color vein = new Color(0.70f, 0.22f, 0.22f);
        Color fleck = new Color(0.85f, 0.70f, 0.55f);
        // Scales pixel positions into noise space. With size 64, x = 32 gives u = 32 / 64 × 14 =
        // 7, so the whole texture spans noise coordinates 0 to 14.
        const float period = 14f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size * period;
                float v = (float)y / size * period;
                // Two noise layers, weighted 0.65 and 0.35, blend mid red toward vein red. The
                // second layer is 3.1 times finer and offset so it doesn't line up with the first.
                float broad = Mathf.PerlinNoise(u, v) * 0.65f + Mathf.PerlinNoise(u * 3.1f + 7f, v * 3.1f + 3f) * 0.35f;
                // Sine bands along u, warped by noise. Wherever the band value falls under 0.12,
                // the pixel is darkened into a thin dark fibre line.
                float stripe = Mathf.Abs(Mathf.Sin((u + Mathf.PerlinNoise(v, u) * 2f) * 2.5f));
                Color col = Color.Lerp(mid, vein, broad);
                if (stripe < 0.12f) col = Color.Lerp(col, dark, 0.7f);
                // Only the highest peaks of a fine noise layer, above 0.78, become pale flecks.
                if (Mathf.PerlinNoise(u * 5f + 13f, v * 5f + 29f) > 0.78f) col = Color.Lerp(col, fleck, 0.65f);
                t.SetPixel(x, y, col);
            }
        }
        t.Apply();
        return t;
    }

    /// <summary>Unit hemisphere facing +Z with UVs projected from above.</summary>
    private static Mesh MakeDome(int rings, int segments)
    {
        // Builds the rings from the rim (r = 0, z = 0, radius 1) up to the pole (r = rings, z = 1,
        // radius 0). At the pole all segment vertices fall on one point.
        var verts = new System.Collections.Generic.List<Vector3>();
        var uvs = new System.Collections.Generic.List<Vector2>();
        var tris = new System.Collections.Generic.List<int>();
        for (int r = 0; r <= rings; r++)
        {
            float phi = Mathf.PI * 0.5f * r / rings;
            float z = Mathf.Sin(phi);
            float ring = Mathf.Cos(phi);
            // Runs to s = segments inclusive, so the last column repeats the first position and
            // closes the seam in the index math below.
            for (int s = 0; s <= segments; s++)
            {
                float th = 2f * Mathf.PI * s / segments;
                verts.Add(new Vector3(Mathf.Cos(th) * ring, Mathf.Sin(th) * ring, z));
                // The UVs are a top-down projection: the pole maps to (0.5, 0.5) and the rim to a
                // circle of radius 0.5 around it.
                uvs.Add(new Vector2(0.5f + Mathf.Cos(th) * ring * 0.5f, 0.5f + Mathf.Sin(th) * ring * 0.5f));
            }
        }
        int cols = segments + 1;
        for (int r = 0; r < rings; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                // a and b sit on one ring, c and d on the next. Each quad is split into two
                // triangles with the same winding.
                int a = r * cols + s, b = a + 1, c = a + cols, d = c + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(b); tris.Add(d); tris.Add(c);
            }
        }
        var mesh = new Mesh();
        mesh.name = "GorePlus_Dome";
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        mesh.vertices = verts.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = tris.ToArray();
        // Normals are computed from the triangles, so the duplicated seam vertices and the
        // collapsed pole can shade slightly unevenly.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A rough stump radius for a bone, judged by its name.</summary>
    public static float RadiusFor(string boneName)
    {
        // boneName must not be null. The checks run in order and the first match wins.
        string n = boneName.ToLowerInvariant();
        if (n.Contains("spine") || n.Contains("chest") || n.Contains("root") || n.Contains("pelvis")) return 0.12f;
        if (n.Contains("head") || n.Contains("neck")) return 0.06f;
        // Sits above the "leg" check so that, for example, "LeftUpLeg" gets 0.075 instead of the
        // 0.055 that its "leg" substring would give.
        if (n.Contains("hip") || n.Contains("thigh") || n.Contains("upleg")) return 0.075f;
        if (n.Contains("knee") || n.Contains("leg")) return 0.055f;
        if (n.Contains("shoulder") || n.Contains("arm")) return 0.05f;
        if (n.Contains("elbow")) return 0.04f;
        if (n.Contains("wrist") || n.Contains("hand") || n.Contains("ankle") || n.Contains("foot")) return 0.035f;
        return 0.045f;
    }

    /// <summary>A wound end plus a bone stub that sticks out of it.</summary>
    public static void Cap(Transform parent, Vector3 pos, Vector3 outward, float radius,
        float boneLength = 0.5f, bool splintered = false)
    {
        // Skips all work when stump caps are turned off in Settings, including the lazy setup.
        if (!Settings.StumpCaps.Value || parent == null)
            return;
        EnsureSetup();
        // A near-zero outward vector has no direction for LookRotation, so no cap is made.
        if (_fleshMat == null || outward.sqrMagnitude < 1e-4f)
            return;

        GameObject cap = new GameObject("GorePlus_Cap");
        cap.transform.SetParent(parent, true);
        cap.transform.position = pos;
        // The dome's +Z points along outward. A random roll about that axis keeps the texture from
        // looking the same on every stump.
        cap.transform.rotation = Quaternion.LookRotation(outward.normalized)
            * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
        Vector3 ls = parent.lossyScale;
        // Divides by the parent's average world scale so the cap keeps a world radius of about
        // radius. For example, a parent scale of (2, 2, 2) gives fix = 0.5. The Max guards against
        // a zero scale.
        float fix = 1f / Mathf.Max(1e-4f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);
        // Z is 0.45 of the radius, so the dome bulges less than half as far as it is wide.
        cap.transform.localScale = new Vector3(radius, radius, radius * 0.45f) * fix;
        var mf = cap.AddComponent<MeshFilter>();
        mf.sharedMesh = _dome;
        var mr = cap.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _fleshMat;

        AddBone(cap.transform, radius, boneLength, splintered);
    }

    /// <summary>
    /// lengthMul scales the stub length by the stump radius.
    /// </summary>
    private static void AddBone(Transform cap, float radius, float lengthMul, bool splintered)
    {
        if (lengthMul <= 0f)
            return;
        Transform bone = new GameObject("GorePlus_Bone").transform;
        // Parented beside the cap, not under it, so the bone doesn't inherit the cap's flattened Z
        // scale or its scale fix.
        bone.SetParent(cap.parent, false);
        bone.position = cap.position;
        bone.rotation = cap.rotation
            * Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-12f, 12f), 0f);
        Vector3 ls = cap.parent.lossyScale;
        // Applies the same scale fix as the cap, so thick and len are world sizes.
        bone.localScale = Vector3.one / Mathf.Max(1e-4f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);
        float thick = radius * 0.38f;
        // For example, radius 0.05 with the default lengthMul 0.5 gives len 0.025 and thick 0.019.
        float len = radius * lengthMul;

        var shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // The primitive's collider is removed so the bone can't push against the ragdoll it is
        // attached to.
        UnityEngine.Object.Destroy(shaft.GetComponent<Collider>());
        shaft.name = "GorePlus_BoneShaft";
        shaft.transform.SetParent(bone, false);
        // Unity's cylinder is 2 units tall along Y. Tilting it onto Z and scaling Y by len × 0.5
        // makes it exactly len long, and the offset makes it run from the stump out to len.
        shaft.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        shaft.transform.localPosition = new Vector3(0f, 0f, len * 0.5f);
        shaft.transform.localScale = new Vector3(thick, len * 0.5f, thick);
        shaft.GetComponent<MeshRenderer>().sharedMaterial = _boneMat;

        // a snapped bone leaves jagged shards instead of the smooth knob of a joint break
        if (splintered)
        {
            for (int i = 0; i < 2; i++)
            {
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(shard.GetComponent<Collider>());
                shard.name = "GorePlus_BoneShard";
                shard.transform.SetParent(bone, false);
                shard.transform.localPosition = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f) * thick,
                    UnityEngine.Random.Range(-0.3f, 0.3f) * thick, len + thick * 0.4f);
                shard.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f),
                    UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(0f, 90f));
                shard.transform.localScale = new Vector3(thick * 0.45f, thick * 0.3f, thick * UnityEngine.Random.Range(1.2f, 2.2f));
                shard.GetComponent<MeshRenderer>().sharedMaterial = _boneMat;
            }
        }
        else
        {
            GameObject knob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(knob.GetComponent<Collider>());
            knob.name = "GorePlus_BoneKnob";
            knob.transform.SetParent(bone, false);
            knob.transform.localPosition = new Vector3(0f, 0f, len);
            // A sphere 1.7 times the shaft thickness rounds off the tip like a joint head.
            knob.transform.localScale = Vector3.one * thick * 1.7f;
            knob.GetComponent<MeshRenderer>().sharedMaterial = _boneMat;
        }

        // a hint of marrow sunk down into the shaft
        GameObject marrow = new GameObject("GorePlus_Marrow");
        marrow.transform.SetParent(bone, false);
        // Placed a little way along the bone and drawn with the flesh material, so a red disc
        // shows inside the stub.
        marrow.transform.localPosition = new Vector3(0f, 0f, radius * 0.2f);
        marrow.transform.localScale = new Vector3(thick * 1.6f, thick * 1.6f, thick * 0.6f);
        var marrowMf = marrow.AddComponent<MeshFilter>();
        marrowMf.sharedMesh = _dome;
        var marrowMr = marrow.AddComponent<MeshRenderer>();
        marrowMr.sharedMaterial = _fleshMat;
    }

    /// <summary>Number of spawned gore pieces that have not been cleaned up yet.</summary>
    public static int LiveGibs;

    /// <summary>
    /// Scatters chunks of flesh and scraps of bone with colliders so they tumble and land. The count is held
    /// under the gib limit, and each gib shrinks away after a while.
    /// </summary>
    public static void Gibs(Vector3 pos, Vector3 dir, int count, float size)
    {
        // Lazy setup must run before the material check, or the first call would always find
        // _fleshMat null.
        EnsureSetup();
        if (_fleshMat == null)
            return;
        // A zero direction falls back to up, so normalizing it below stays meaningful.
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.up;
        // Caps the batch at the remaining room under MaxGibs. If LiveGibs is already at or past
        // the limit, count drops to zero or below and nothing spawns.
        count = Mathf.Min(count, Settings.MaxGibs.Value - LiveGibs);
        for (int i = 0; i < count; i++)
        {
            // Every third piece is a thin bone cube. With count 6, indices 2 and 5 are bone and
            // the rest are flesh spheres.
            bool bone = i % 3 == 2;
            GameObject g = GameObject.CreatePrimitive(bone ? PrimitiveType.Cube : PrimitiveType.Sphere);
            g.name = "GorePlus_Gib";
            g.transform.position = pos + UnityEngine.Random.insideUnitSphere * size * 0.5f;
            g.transform.rotation = UnityEngine.Random.rotation;
            float s = size * UnityEngine.Random.Range(0.25f, 0.6f);
            g.transform.localScale = bone
                ? new Vector3(s * 0.25f, s * 0.25f, s * UnityEngine.Random.Range(0.8f, 1.6f))
                : new Vector3(s * UnityEngine.Random.Range(0.6f, 1.2f), s * UnityEngine.Random.Range(0.5f, 1.0f), s * UnityEngine.Random.Range(0.6f, 1.2f));
            g.GetComponent<MeshRenderer>().sharedMaterial = bone ? _boneMat : _fleshMat;
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = 0.08f;
            rb.drag = 0.4f;
            rb.angularDrag = 0.4f;
            // The launch direction mixes the hit direction (weight 0.6), a random offset and a 0.4
            // upward lift, then is normalized so only the random speed sets how fast it goes.
            Vector3 vel = (dir.normalized * 0.6f + UnityEngine.Random.insideUnitSphere + Vector3.up * 0.4f).normalized;
            rb.velocity = vel * UnityEngine.Random.Range(2.5f, 6f);
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 15f;
            // Blood trails from indices 0, 3, 6 and so on, and flows back against the launch
            // direction.
            if (Settings.Blood.Value && i % 3 == 0)
                Blood.Stump(g.transform, g.transform.position, -vel, 0.25f, 1.5f);
            MelonCoroutines.Start(DespawnLater(g, UnityEngine.Random.Range(18f, 25f)));
        }
    }

    /// <summary>
    /// A tinted copy of the flesh material for organs: the same shader so they are lit alike, but not the
    /// flesh texture's colour.
    /// </summary>
    private static Material Tinted(Color c)
    {
        // Copies _fleshMat, so the caller must have checked it for null. The copy keeps whichever
        // shader the flesh had at that moment.
        Material m = new Material(_fleshMat);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        return m;
    }

    private static Material _bloodMat;
    private static Material _gutMat;
    private static Material _organMat;

    /// <summary>A dark red copy of the lit flesh material for blood blobs; null until the NPC shader is in use.</summary>
    public static Material BloodMat
    {
        get
        {
            // Stays null until an NPC material has been adopted, so blood blobs are only made lit.
            if (!HasLit) return null;
            // Built once and cached. Later calls return the same material.
            if (_bloodMat == null)
            {
                // tint a copy rather than touching the fill itself
                _bloodMat = new Material(_fleshMat);
                _bloodMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _bloodMat.name = "GorePlus_BloodBlob";
                Retexture(_bloodMat, MakeSolid(new Color(0.3f, 0.01f, 0.012f)), 0.95f);
            }
            return _bloodMat;
        }
    }

    /// <summary>
    /// Entrails and organs spilling out of a cut: a chain of gut links hanging from the wound, the first one
    /// jointed to the upper side and the last one to the lower side, plus a few solid lumps.
    /// </summary>
    public static void Organs(Transform upper, Transform lower, Vector3 pos, Vector3 outward)
    {
        // Runs setup first because the tinted materials are copied from _fleshMat.
        EnsureSetup();
        if (_fleshMat == null || upper == null)
            return;
        // Both organ materials are cached on first use. If TryUseNpcShader succeeds later, they
        // keep the shader from the time they were made.
        if (_gutMat == null) _gutMat = Tinted(new Color(0.95f, 0.62f, 0.6f));
        if (_organMat == null) _organMat = Tinted(new Color(0.45f, 0.07f, 0.09f));

        // Walks up from the given transforms to the ragdoll bodies that the chain attaches to.
        // lower may be null, and then the chain is tied at its top end only.
        Rigidbody upperRb = upper.GetComponentInParent<Rigidbody>();
        Rigidbody lowerRb = lower != null ? lower.GetComponentInParent<Rigidbody>() : null;

        // the links shouldn't smash into their own limb; ignore collisions with both sides of the cut
        var ownColliders = new System.Collections.Generic.List<Collider>();
        // Collects every collider under both cut bodies. The loops below make each new link and
        // lump ignore them.
        if (upperRb != null) ownColliders.AddRange(upperRb.GetComponentsInChildren<Collider>());
        if (lowerRb != null) ownColliders.AddRange(lowerRb.GetComponentsInChildren<Collider>());

        Rigidbody anchor = upperRb;
        // The chain starts 4 cm outside the wound and heads outward and mostly down.
        Vector3 at = pos + outward * 0.04f;
        Vector3 dir = (outward + Vector3.down * 1.5f).normalized;
        for (int i = 0; i < 8; i++)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            g.name = "GorePlus_Gut";
            // Each link is placed 9 cm further along the current heading.
            at += dir * 0.09f;
            // The heading then wanders by random noise, with a pull downward so the chain sags.
            dir = (dir + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.down * 0.3f).normalized;
            g.transform.position = at;
            g.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
            // Unity's capsule is 2 units tall along Y, so this makes each link about 4.5 cm thick
            // and about 10.8 cm long, aligned with dir.
            g.transform.localScale = new Vector3(0.045f, 0.045f * 1.2f, 0.045f);
            g.GetComponent<MeshRenderer>().sharedMaterial = _gutMat;
            Collider col = g.GetComponent<Collider>();
            foreach (Collider oc in ownColliders)
                if (oc != null && col != null)
                    Physics.IgnoreCollision(col, oc);
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = 0.04f;
            rb.drag = 1.5f;
            rb.angularDrag = 2f;
            // Joins each link to the one before it, and the first link to the upper body. If
            // upperRb is null, the first link hangs free and the rest still chain to it.
            if (anchor != null)
            {
                CharacterJoint j = g.AddComponent<CharacterJoint>();
                j.connectedBody = anchor;
                // In the capsule's local space, (0, -1, 0) is the bottom end of the link.
                j.anchor = new Vector3(0f, -1f, 0f);
                j.enableProjection = true;
                if (i == 0)
                    j.breakForce = 400f;    // the first link can tear off the wound
            }
            if (Settings.Blood.Value && i % 3 == 1)
                Blood.Stump(g.transform, g.transform.position, Vector3.down, 0.15f, 4f);
            MelonCoroutines.Start(DespawnLater(g, UnityEngine.Random.Range(35f, 45f)));
            // The next link's joint connects to this one, which builds the chain link by link.
            anchor = rb;
        }

        // tie the last link to the lower limb so the end of the string goes with it
        if (anchor != null && lowerRb != null)
        {
            // The tail joint sits on the last link, at its top end, and holds to the lower body
            // until a force of 120 tears it loose.
            CharacterJoint tail = anchor.gameObject.AddComponent<CharacterJoint>();
            tail.connectedBody = lowerRb;
            tail.anchor = new Vector3(0f, 1f, 0f);
            tail.autoConfigureConnectedAnchor = true;
            tail.breakForce = 120f;
        }

        // a few solid lumps dropped just outside the wound
        for (int i = 0; i < 3; i++)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = "GorePlus_Organ";
            // Lumps drop 8 cm outside the wound, each with a random offset of up to 5 cm.
            g.transform.position = pos + outward * 0.08f + UnityEngine.Random.insideUnitSphere * 0.05f;
            g.transform.rotation = UnityEngine.Random.rotation;
            g.transform.localScale = new Vector3(UnityEngine.Random.Range(0.06f, 0.1f),
                UnityEngine.Random.Range(0.04f, 0.07f), UnityEngine.Random.Range(0.05f, 0.09f));
            g.GetComponent<MeshRenderer>().sharedMaterial = _organMat;
            Collider col = g.GetComponent<Collider>();
            foreach (Collider oc in ownColliders)
                if (oc != null && col != null)
                    Physics.IgnoreCollision(col, oc);
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = 0.3f;
            // The lumps are pushed mostly outward at a modest random speed, heavier than the gibs
            // at mass 0.3.
            rb.velocity = (outward + UnityEngine.Random.insideUnitSphere * 0.5f) * UnityEngine.Random.Range(0.5f, 1.5f);
            MelonCoroutines.Start(DespawnLater(g, UnityEngine.Random.Range(30f, 40f)));
        }
    }

    /// <summary>
    /// Drives ShrinkAway by hand so that LiveGibs drops when it ends, whether it finished shrinking
    /// or stopped because the object was already gone.
    /// </summary>
    private static IEnumerator DespawnLater(GameObject go, float seconds)
    {
        LiveGibs++;
        IEnumerator inner = ShrinkAway(go, seconds);
        while (inner.MoveNext())
            yield return inner.Current;
        // Max keeps the counter from going below zero.
        LiveGibs = Mathf.Max(0, LiveGibs - 1);
    }

    /// <summary>
    /// Waits the given time, then shrinks the object linearly over about one second of frames
    /// before destroying it. For example, at t = 0.25 it is at 75% of its starting scale.
    /// </summary>
    private static IEnumerator ShrinkAway(GameObject go, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // The object may have been destroyed elsewhere during the wait. Each such check ends the
        // shrink without error.
        if (go == null)
            yield break;
        Vector3 start = go.transform.localScale;
        for (float t = 0f; t < 1f; t += Time.deltaTime)
        {
            if (go == null) yield break;
            go.transform.localScale = start * (1f - t);
            yield return null;
        }
        if (go != null)
            UnityEngine.Object.Destroy(go);
    }
}
