/*
 * Draws the fish stored in a pond as moving, stripped-down copies of their prefabs. Show builds a
 * key from the pond's kinds and sizes and rebuilds only when it differs from the last key. Rebuild
 * destroys the old copies and takes up to MaxShown fish in turn from each kind, largest first. It
 * gives each fish orbit values from a generator seeded by its index, so the same contents give the
 * same layout. Copy strips each instance of scripts, physics, particles and audio and scales it to
 * fit. Update calls Place each frame while the camera is within DrawRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeelGood.Fishing.Farm;

/// <summary>
///     Swims the fish the pond actually holds around the water.
///     At most <see cref="MaxShown"/> of them at once, taken in turn from each kind,
///     largest size first.
/// </summary>
/// <remarks>
///     Each fish circles the centre on its own radius, speed, direction and depth.
/// </remarks>
internal sealed class PondFishLook : MonoBehaviour
{
    /// <summary>The most fish a pond shows at once.</summary>
    public const int MaxShown = 8;

    /// <summary>Beyond this distance from the camera the fish are not moved.</summary>
    private const float DrawRange = 45f;

    /// <summary>
    /// Each swimmer's transform is a child of this object and is destroyed on the next rebuild.
    /// </summary>
    private readonly List<Swimmer> _swimmers = [];

    /// <summary>
    /// Starts empty, so the first Show of a pond with fish always rebuilds.
    /// </summary>
    private string _shown = "";

    private sealed class Swimmer
    {
        public Transform T;
        /// <summary>
        /// Radius is the orbit radius, Speed is signed for direction, Phase is the start angle,
        /// Depth is below the water line, and Bob offsets the wobble.
        /// </summary>
        public float Radius, Speed, Phase, Depth, Bob;
    }

    /// <summary>How many are on the water right now.</summary>
    public int Shown => _swimmers.Count;

    /// <summary>Shows the pond's fish, rebuilding only when what is to be shown changes.</summary>
    public void Show(PondState s)
    {
        var key = Signature(s);
        if (key == _shown) return;
        _shown = key;
        Rebuild(s);
    }

    /// <summary>
    /// Example: kind "A" with sizes [1,3] and kind "B" with [2] give "A3,A1,B2". The key holds every
    /// fish, since Rebuild takes them in turn from each kind.
    /// </summary>
    private static string Signature(PondState s)
    {
        var parts = new List<string>();
        foreach (var k in s.Kinds)
            foreach (var sz in k.Sizes.OrderByDescending(x => x)) parts.Add(k.Prefab + sz);
        return string.Join(",", parts);
    }

    private void Rebuild(PondState s)
    {
        foreach (var sw in _swimmers)
            if (sw.T != null) Destroy(sw.T.gameObject);
        _swimmers.Clear();
        // Old swimmers are cleared first, so headless servers hold no copies.
        if (GUIManager.IsHeadless()) return;
        // One queue per kind, largest size first. Queue i matches s.Kinds[i].
        var queues = s.Kinds
            .Select(k => new Queue<int>(k.Sizes.OrderByDescending(x => x)))
            .ToList();
        var placed = 0;
        // Each pass takes one fish from every kind that has some left. Example: A [3,1] and B [2]
        // are placed as A3, B2, A1.
        while (_swimmers.Count < MaxShown && queues.Any(q => q.Count > 0))
        {
            for (var i = 0; i < queues.Count && _swimmers.Count < MaxShown; i++)
            {
                if (queues[i].Count == 0) continue;
                var t = Copy(s.Kinds[i].Prefab, queues[i].Dequeue());
                // A failed copy still consumed its queue entry, so the loop always ends.
                if (t == null) continue;
                var rnd = new System.Random(_swimmers.Count * 7919 + 13);
                _swimmers.Add(new Swimmer
                {
                    T = t,
                    Radius = 0.30f + 0.55f * (float)rnd.NextDouble(),
                    Speed = (0.25f + 0.25f * (float)rnd.NextDouble()) * (placed % 2 == 0 ? 1f : -1f),
                    Phase = (float)rnd.NextDouble() * Mathf.PI * 2f,
                    Depth = 0.10f + 0.10f * (float)rnd.NextDouble(),
                    Bob = (float)rnd.NextDouble() * 6f
                });
                placed++;
            }
        }
        // Positions are set at once, so new copies do not sit at the pond centre until the next
        // Update.
        Place(Time.time);
    }

    /// <summary>A non-collidable copy of a fish prefab, scaled down to fit the pond.</summary>
    private Transform Copy(string prefab, int size)
    {
        // Without ZNetScene, or for an unknown prefab, the fish is skipped.
        var source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (source == null) return null;
        // Instantiated under an inactive holder so none of the copy's scripts wake up
        // before they are stripped.
        var holder = new GameObject("fg_pondfish_hold");
        holder.SetActive(false);
        GameObject go = null;
        // The holder is destroyed in every path. On success the copy has already been moved out of
        // it.
        try
        {
            go = Instantiate(source, holder.transform, false);
            go.name = "fg_pondfish_" + prefab;
            // Several passes, since a component another one requires can only go after it.
            for (var pass = 0; pass < 3; pass++)
                foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    try { DestroyImmediate(m); } catch (Exception) { /* another component is clinging to it; the next pass gets it */ }
                }
            // Colliders and rigidbodies are removed so the fish neither block nor fall. Particle
            // systems take their whole GameObject with them.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) DestroyImmediate(ps.gameObject);
            foreach (var au in go.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(au);
            // The growth per quality level comes from the fish's own item; 0.1 stands in
            // for items that have none.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Measured at unit scale. Example: longest 1.1 gives scale 0.5, and size 3 with per
            // 0.1 multiplies that by 1.2, giving 0.6.
            float longest = Longest(go);
            var per = source.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_scaleByQuality ?? 0.1f;
            var scale = longest > 0.55f ? 0.55f / longest : 1f;
            // Sizes below 1 count as 1, and the growth per level is at least 0.05.
            go.transform.localScale = Vector3.one * scale * (1f + (Mathf.Max(1, size) - 1) * Mathf.Max(0.05f, per));
            go.transform.SetParent(transform, false);
            // Only the root takes the pond's layer. Children keep their own.
            go.layer = gameObject.layer;
            return go.transform;
        }
        catch (Exception e)
        {
            FeelGoodPlugin.Log.LogWarning($"[pond] could not draw {prefab}: {e.Message}");
            if (go != null) DestroyImmediate(go);
            return null;
        }
        finally { UnityEngine.Object.Destroy(holder); }
    }

    /// <summary>The longest side of the bounds of all the subtree's meshes, in the root's space. 0 if it has none.</summary>
    private static float Longest(GameObject go)
    {
        // any keeps the default zero-size Bounds at the origin out of the result.
        var any = false;
        var bounds = new Bounds();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            // Mesh bounds are in the mesh’s own space, so go through world space on the way to the copy’s.
            var toRoot = go.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var b = mesh.bounds;
            // The bits of k pick minus or plus per axis, giving all eight corners. Each corner is
            // transformed on its own because rotation can enlarge the box.
            for (var k = 0; k < 8; k++)
            {
                var p = b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                var q = toRoot.MultiplyPoint3x4(p);
                if (!any) { bounds = new Bounds(q, Vector3.zero); any = true; }
                else bounds.Encapsulate(q);
            }
        }
        return any ? Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) : 0f;
    }

    private void Update()
    {
        if (_swimmers.Count == 0) return;
        var cam = Utils.GetMainCamera();
        // Past 45 m the fish freeze in place. With no camera they keep moving.
        if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > DrawRange * DrawRange) return;
        Place(Time.time);
    }

    private void Place(float t)
    {
        foreach (var sw in _swimmers)
        {
            if (sw.T == null) continue;
            // The angle advances by Speed over the radius (at least 0.2), so the speed along the
            // circle stays close to Speed whatever the radius.
            var a = sw.Phase + t * sw.Speed / Mathf.Max(0.2f, sw.Radius);
            // The orbit radius slowly swells and shrinks by up to 12%.
            var run = sw.Radius * (1f + 0.12f * Mathf.Sin(t * 0.3f + sw.Bob));
            // Below the water line at its depth, with a slight bob.
            var pos = new Vector3(Mathf.Cos(a) * run, PondModel.WaterY - sw.Depth + 0.015f * Mathf.Sin(t * 1.7f + sw.Bob), Mathf.Sin(a) * run);
            // Tangent to the circle, flipped for negative speed, so each fish faces the way it
            // travels.
            var dir = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * Mathf.Sign(sw.Speed);
            sw.T.localPosition = pos;
            sw.T.localRotation = Quaternion.LookRotation(dir, Vector3.up);
        }
    }
}
