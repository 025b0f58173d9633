using Il2CppInterop.Runtime.InteropTypes.Arrays; // Il2CppStructArray<T> (the texture's pixel data comes back to C# this way)
using UnityEngine;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;

namespace ElleFen;

/// <summary>
/// Clears the trees off a lot. The foliage instancer keeps each tree type's positions in a
/// readable float texture (x, z = where the tree stands; w = a value that is zeroed for
/// each tree standing on a cleared lot). The texture is written back after each sweep.
/// Tree rustle sounds inside a clearing are switched off too, and put back on when the
/// clearing goes.
/// </summary>
internal static class TreeCut
{
    private static readonly Dictionary<string, (Vector3 centre, float radius)> Clearings = new(); // key: centre and radius in metres
    /// <summary>
    /// Keyed by the texture's instance ID. The clean bytes are the data as first seen, and every
    /// sweep starts again from them.
    /// </summary>
    private static readonly Dictionary<int, (Texture2D tex, byte[] clean, int count)> Textures = new(); // tex, a managed copy of its pixels, how many trees it lists
    private static readonly List<GameObject> Trunks = new(); // rustle objects we've switched off, for Reset
    private static bool _dirty;

    /// <summary>Mark a lot, by its key, as a circle of cleared trees.</summary>
    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) return;
        // A key that is already present gets its circle replaced, not added a second time.
        Clearings[key] = (centre, radius);
        _dirty = true;
    }

    /// <summary>Take a lot's clearing off the record.</summary>
    public static void Remove(string key)
    {
        if (key == null) return;
        // Only a key that was actually present causes a re-sweep.
        if (Clearings.Remove(key)) _dirty = true;
    }

    /// <summary>Once a frame: if the record changed, sweep the world again.</summary>
    public static void Update()
    {
        // Apply catches its own errors, so a failed sweep is not retried until the record changes
        // again.
        if (_dirty) { _dirty = false; Apply(); }
    }

    /// <summary>
    /// The pad widens every circle: radius 10 with pad 2.5 clears points under 12.5 m away. A point
    /// exactly on the edge stays.
    /// </summary>
    private static bool Cleared(float x, float z, float pad)
    {
        foreach (var (c, r) in Clearings.Values)
        {
            float dx = x - c.x, dz = z - c.z, rr = r + pad;
            if (dx * dx + dz * dz < rr * rr) return true;
        }
        return false;
    }

    /// <summary>The whole sweep: find the trees, zero the w value of each one on a cleared lot, then redo the trunks.</summary>
    private static void Apply()
    {
        int trees = 0, trunks = 0;
        try
        {
            Find();
            foreach (var e in Textures.Values)
            {
                if (e.tex == null) continue; // a texture the scene unloaded
                // RGBAFloat is 16 bytes per pixel, so each tree is four floats: x, y, z, w.
                var floats = new float[e.clean.Length / 4];
                // Copying from the clean data, not the live texture, brings back trees whose
                // clearing was removed.
                Buffer.BlockCopy(e.clean, 0, floats, 0, e.clean.Length);
                for (int i = 0; i < e.count; i++) // x, z = where the tree stands; w = its value
                {
                    int o = i * 4;
                    // Trees already at zero in the clean data are neither touched nor counted.
                    if (floats[o + 3] <= 0f) continue;
                    if (!Cleared(floats[o + 0], floats[o + 2], 2.5f)) continue;
                    floats[o + 3] = 0f;
                    trees++;
                }
                // The texture is written back even when nothing changed this sweep, which undoes
                // earlier clearings.
                var bytes = new byte[e.clean.Length];
                Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
                e.tex.LoadRawTextureData(new Il2CppStructArray<byte>(bytes));
                e.tex.Apply(false, false);
            }

            // Put back the trunks we switched off, then switch off the tree rustle sounds that stand on a cleared lot.
            foreach (var t in Trunks) if (t != null) t.SetActive(true);
            Trunks.Clear();
            if (Clearings.Count > 0)
            {
                foreach (var r in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                {
                    // Only rustle objects whose name starts with "Tree", in any case, are
                    // considered.
                    if (r == null || !r.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    var p = r.transform.position;
                    if (!Cleared(p.x, p.z, 2.5f)) continue;
                    r.gameObject.SetActive(false);
                    Trunks.Add(r.gameObject);
                    trunks++;
                }
            }
        }
        catch (Exception e)
        {
            FortifyApi.Log("Trees: couldn't clear the lot (" + e.Message + ").");
            return;
        }
        if (Clearings.Count > 0) FortifyApi.Log($"Trees: {trees} tree(s) cleared off the lot ({trunks} trunk(s)).");
    }

    /// <summary>The trees: the position textures of the instancer's tree types, skipped where they're already listed.</summary>
    private static void Find()
    {
        var instances = new List<InstanceObjectData>();
        try
        {
            var im = UnityEngine.Object.FindObjectOfType<InstancingManager>();
            var list = im != null ? im.BackedInstanceObjects : null;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null) instances.Add(list[i]);
        }
        catch { }

        foreach (var inst in instances)
        {
            try
            {
                // A null ID counts as empty and is skipped.
                if ((inst.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var tex = inst.PositionData;
                // The raw copy and the four-float layout depend on a readable RGBAFloat texture.
                if (tex == null || !tex.isReadable || tex.format != TextureFormat.RGBAFloat) continue;
                int id = tex.GetInstanceID();
                // A texture already listed keeps its first copy, so zeroed data is never taken as
                // clean.
                if (Textures.ContainsKey(id)) continue;
                var src = tex.GetRawTextureData(); // copied into a managed array
                var clean = new byte[src.Length];
                for (int i = 0; i < clean.Length; i++) clean[i] = src[i];
                // Capped at the pixels present: 1600 bytes hold at most 100 trees, whatever
                // InstanceCount says.
                Textures[id] = (tex, clean, Math.Min(inst.InstanceCount, clean.Length / 16));
            }
            catch { }
        }
    }

    /// <summary>Put the trees back as they were: original texture data restored, trunks back on, and the record emptied.</summary>
    public static void Reset()
    {
        try
        {
            foreach (var e in Textures.Values)
            {
                if (e.tex == null) continue;
                e.tex.LoadRawTextureData(new Il2CppStructArray<byte>(e.clean));
                e.tex.Apply(false, false);
            }
        }
        catch { }
        foreach (var t in Trunks) if (t != null) t.SetActive(true);
        Trunks.Clear();
        // Emptied, so the next sweep copies the textures afresh.
        Textures.Clear();
        Clearings.Clear();
        _dirty = false;
    }
}
