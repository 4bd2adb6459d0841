/*
 * Coroutines on the SelfTest component stage test scenes and write diagnostic notes. The scene
 * coroutines force clear weather at a fixed debug time, clear an area around a flat spot, move the
 * player back from it, spawn pieces, wait so the spawned objects exist for a while, and then take
 * screenshots from chosen poses. OptikStats walks an object's LOD0 mesh triangles and records
 * per-material texel density, stretch and facing. Pct reduces these to area-weighted percentiles,
 * and OptikRow formats them as one log line. Parts, Probe and Lineup log prefab, renderer,
 * crafting-station and menu details through Note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Tools;
using TMPro;
using UnityEngine;

namespace FeelGood.Dev;

public partial class SelfTest : MonoBehaviour
{
    private IEnumerator IconShotScene()
    {
        var player = Player.m_localPlayer;
        ClutterSystem.instance.m_quality = ClutterSystem.Quality.VeryLow;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.42f;
        EnvMan.instance.SetForceEnvironment("Clear");
        var center = FlatSpot(player.transform.position);
        ClearArea(center, 60f);
        Stand(player, center + new Vector3(0, 0, -20));
        player.m_maxAirAltitude = player.transform.position.y;
        // The first three entries of Pieces.Prefabs are placed side by side with the dummy, so the
        // list must hold at least three names; offsets and yaws pair with pieces by index.
        var pieces = new[] { Pieces.Prefabs[0], Pieces.Prefabs[1], Pieces.Prefabs[2], "fg_transmorph_dummy" };
        var offsets = new[] { -1.95f, -0.7f, 0.6f, 1.95f };
        var yaws = new[] { 20f, -10f, 12f, -25f };
        for (var k = 0; k < pieces.Length; k++)
        {
            var prefab = ZNetScene.instance.GetPrefab(pieces[k]);
            var go = UnityEngine.Object.Instantiate(prefab, Ground(center + new Vector3(offsets[k], 0, 0)), Quaternion.Euler(0, yaws[k], 0));
            // The player's ID is written both to the networked ZDO and to the Piece component, so
            // the spawned pieces count as built by this player.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, player.GetPlayerID());
            go.GetComponent<Piece>().m_creator = player.GetPlayerID();
        }
        // The wait gives the new objects time in the scene before the two shots are taken.
        yield return new WaitForSeconds(2f);
        var mid = Ground(center) + Vector3.up * 1f;
        yield return StartCoroutine(MainShot("icon_src", new Pose(mid + new Vector3(0, 0.35f, -6.6f), Quaternion.LookRotation(new Vector3(0, -0.07f, 1f))), 46f, false));
        yield return StartCoroutine(MainShot("icon_src2", new Pose(mid + new Vector3(-0.5f, 0.3f, -5.2f), Quaternion.LookRotation(new Vector3(0.05f, -0.06f, 1f))), 46f, false));
    }

    private IEnumerator Dummy6()
    {
        var player = Player.m_localPlayer;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        ClutterSystem.instance.m_quality = ClutterSystem.Quality.VeryLow;
        var center = FlatSpot(player.transform.position);
        ClearArea(center, 40f);
        Stand(player, center + new Vector3(0, 0, -14));
        player.m_maxAirAltitude = player.transform.position.y;
        player.m_godMode = true;
        yield return new WaitForSeconds(1f);
        var baseAt = Ground(center) + Vector3.up * 3.2f;
        // Our dummy and the ArmorStand are placed 1.8 m apart at the same height, so the
        // measurements and shots compare them under the same conditions.
        var ours = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fg_transmorph_dummy"), baseAt + new Vector3(-0.9f, 0, 0), Quaternion.identity);
        var van = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), baseAt + new Vector3(0.9f, 0, 0), Quaternion.identity);
        ours.GetComponent<WearNTear>().enabled = false;
        van.GetComponent<WearNTear>().enabled = false;
        yield return new WaitForSeconds(1.5f);
        // Each material of each object becomes one log row, labelled by which object it came from.
        foreach (var kv in OptikStats(ours))
        {
            Note(OptikRow("dummy", kv.Key, kv.Value));
        }
        foreach (var kv in OptikStats(van))
        {
            Note(OptikRow("ArmorStand", kv.Key, kv.Value));
        }
        var mid = baseAt + Vector3.up * 0.9f;
        // The shot names below carry the same dummy6/ prefix as this subfolder.
        Directory.CreateDirectory(Path.Combine(_out, "dummy6"));
        // Each entry holds a view name, the direction from the centre to the camera, and the
        // camera distance. The slight 0.05 tilts keep the side views off the exact horizontal.
        var vp = new (string, Vector3, float)[]
        {
            ("front", new Vector3(0, 0.05f, -1), 5f), ("back", new Vector3(0, 0.05f, 1), 5f),
            ("left", new Vector3(-1, 0.05f, 0), 5f), ("right", new Vector3(1, 0.05f, 0), 5f),
            ("top", new Vector3(0, 1, -0.05f), 5f), ("bottom", new Vector3(0, -1, -0.05f), 5f),
            ("near", new Vector3(-0.7f, 0.35f, -0.7f), 2.2f),
        };
        foreach (var (name, dir, dist) in vp)
        {
            // The camera sits at mid plus the direction times the distance and looks back along
            // the negated direction. Top and bottom views look almost straight down the Y axis,
            // where Vector3.up would be nearly parallel to the view, so Vector3.forward is used as
            // the up hint instead.
            yield return StartCoroutine(MainShot("dummy6/" + name, new Pose(mid + dir.normalized * dist, Quaternion.LookRotation(-dir.normalized, name == "top" || name == "bottom" ? Vector3.forward : Vector3.up)), 40f, false));
        }
        Remove(ours.transform);
        Remove(van.transform);
    }

    private IEnumerator Lineup()
    {
        var player = Player.m_localPlayer;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        var center = FlatSpot(player.transform.position);
        ClearArea(center, 25f);
        Stand(player, center + new Vector3(0, 0, -12));
        var names = new[] { "wood_pole", "wood_pole2", "wood_pole_log", "stone_pillar", "stave_pole_2m", "darkwood_pole", "piece_chest_wood", "stone_pile", "sign", "blackmarble_column_1", "piece_dvergr_pole", "ashwood_pole_1m", "Piece_grausten_pillarbase_small", "piece_brazierfloor01", "iron_grate", "wood_stool", "piece_stonecutter" };
        var i = 0;
        // Pieces are spaced 1.6 m apart starting 12 m left of centre. A missing prefab does not
        // advance i, so there are no gaps: with all 17 found, the last one stands at x = -12 +
        // 16·1.6 = 13.6.
        foreach (var n in names)
        {
            var pre = ZNetScene.instance.GetPrefab(n);
            if (pre == null) { Note("lineup: missing " + n); continue; }
            var x = center + new Vector3(-12 + i * 1.6f, 0, 0);
            var go = UnityEngine.Object.Instantiate(pre, Ground(x), Quaternion.identity);
            var rs = go.GetComponentsInChildren<Renderer>();
            // The bounds start from the first renderer rather than a default box, so the origin is
            // never pulled in. With no renderers, the size logs as 0.00x0.00x0.00.
            var b = rs.Length == 0 ? default : rs[0].bounds;
            foreach (var r in rs) { b.Encapsulate(r.bounds); }
            // The logged component list leaves out Transform, which every object has.
            Note($"{n}: size {b.size.x:0.00}x{b.size.y:0.00}x{b.size.z:0.00} mat {go.GetComponent<WearNTear>()?.m_materialType} comps {string.Join(",", go.GetComponents<Component>().Select(c => c.GetType().Name).Where(c => c != "Transform"))}");
            i++;
        }
        yield return new WaitForSeconds(2f);
        yield return StartCoroutine(MainShot("lineupA", Look(center + new Vector3(-8, 1, 0), 180, 8, 1.5f), 50f, false));
        yield return StartCoroutine(MainShot("lineupB", Look(center + new Vector3(4, 1, 0), 180, 8, 1.5f), 50f, false));
    }

    // The calm posts in rows, tier along x and form along z, with the size of each noted, and one
    // shot of them all.
    private IEnumerator Totems()
    {
        var player = Player.m_localPlayer;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        var center = FlatSpot(player.transform.position);
        ClearArea(center, 25f);
        Stand(player, center + new Vector3(0, 0, -12));
        foreach (var d in Pieces.Defs)
        {
            var pre = ZNetScene.instance.GetPrefab(d.Id);
            if (pre == null) { Note("totems: missing " + d.Id); continue; }
            var go = UnityEngine.Object.Instantiate(pre, Ground(center + new Vector3(-4.8f + d.Tier * 1.6f, 0, d.Form * 2f)), Quaternion.identity);
            var b = RenderBounds(go);
            Note($"{d.Id}: size {b.size.x:0.00}x{b.size.y:0.00}x{b.size.z:0.00}");
        }
        yield return new WaitForSeconds(2f);
        yield return StartCoroutine(MainShot("totems", Look(center + new Vector3(0, 1, 2), 180, 10, 2f), 50f, false));
    }

    private static Dictionary<string, OkStat> OptikStats(GameObject go)
    {
        var dict = new Dictionary<string, OkStat>();
        var lod = go.GetComponent<LODGroup>();
        // Holds the LOD0 renderers when a LODGroup exists. When it is null, every renderer is
        // measured.
        var l0 = lod != null && lod.lodCount > 0 ? new HashSet<Renderer>(lod.GetLODs()[0].renderers.Where(r => r != null)) : null;
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(false))
        {
            var mf = mr.GetComponent<MeshFilter>();
            // Skips disabled renderers, renderers without a readable mesh, and shadow-only
            // renderers. Vertex and UV arrays can only be read from readable meshes.
            if (!mr.enabled || mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || mr.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) { continue; }
            if (l0 != null && !l0.Contains(mr)) { continue; }
            if (TotemModel.LodName.IsMatch(mr.name)) { continue; }
            var mesh = mf.sharedMesh;
            var verts = mesh.vertices;
            var uvs = mesh.uv;
            // Triangles index UVs by vertex, so a mesh needs exactly one UV per vertex to be
            // measured.
            if (uvs == null || uvs.Length != verts.Length) { continue; }
            var l2w = mr.transform.localToWorldMatrix;
            var mats = mr.sharedMaterials;
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                var mat = mats[Mathf.Min(s, mats.Length - 1)];
                if (mat == null || mat.mainTexture == null || TotemModel.LodName.IsMatch(mat.name)) { continue; }
                var tex = mat.mainTexture;
                // The texture tiling scale multiplies the UVs, so a scale of 2 doubles the
                // measured density.
                var mts = mat.mainTextureScale;
                // Stats are keyed by material name, so the same material on several renderers or
                // submeshes merges into one entry; the texture size is taken from the first
                // occurrence.
                if (!dict.TryGetValue(mat.name, out var st)) { dict[mat.name] = st = new OkStat { Tex = tex.width + "x" + tex.height }; }
                var tris = mesh.GetTriangles(s);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var a = l2w.MultiplyPoint3x4(verts[tris[t]]);
                    var b = l2w.MultiplyPoint3x4(verts[tris[t + 1]]);
                    var c = l2w.MultiplyPoint3x4(verts[tris[t + 2]]);
                    var e1 = b - a;
                    var e2 = c - a;
                    var cross = Vector3.Cross(e1, e2);
                    var area = cross.magnitude * 0.5f;
                    // Near-zero-area triangles are dropped. This also guarantees l1 and r4 below
                    // are nonzero.
                    if (area < 1e-8f) { continue; }
                    var n = cross.normalized;
                    // Buckets the face by the dominant axis of its normal: 0/1 for +x/-x, 2/3 for
                    // +y/-y, 4/5 for +z/-z.
                    var dir = Mathf.Abs(n.x) > Mathf.Abs(n.y) && Mathf.Abs(n.x) > Mathf.Abs(n.z) ? (n.x > 0 ? 0 : 1) : Mathf.Abs(n.y) > Mathf.Abs(n.z) ? (n.y > 0 ? 2 : 3) : (n.z > 0 ? 4 : 5);
                    var u0 = Vector2.Scale(uvs[tris[t]], mts);
                    var u1 = Vector2.Scale(uvs[tris[t + 1]], mts);
                    var u2 = Vector2.Scale(uvs[tris[t + 2]], mts);
                    // UV deltas are converted to texel deltas.
                    var du1 = new Vector2((u1.x - u0.x) * tex.width, (u1.y - u0.y) * tex.height);
                    var du2 = new Vector2((u2.x - u0.x) * tex.width, (u2.y - u0.y) * tex.height);
                    // Builds an orthonormal 2D frame in the triangle's plane, with t1 along e1 and
                    // t2 perpendicular to it. In that frame e1 is (l1, 0) and e2 is (q2, r4),
                    // where r4 = 2·area/l1 > 0.
                    var t1 = e1.normalized;
                    var t2 = Vector3.Cross(n, t1);
                    var l1 = e1.magnitude;
                    var q2 = Vector3.Dot(e2, t1);
                    var r4 = Vector3.Dot(e2, t2);
                    // ja and jb are the columns of the Jacobian from metres on the surface to
                    // texels.
                    var ja = du1 / l1;
                    var jb = (du2 - du1 * q2 / l1) / r4;
                    // aE = s1² + s2² and det = s1·s2, which give the two singular values. Example:
                    // a 1 m square mapped to 1024×512 texels yields aE = 1310720 and det = 524288,
                    // so s1 = 1024 and s2 = 512.
                    var aE = ja.sqrMagnitude + jb.sqrMagnitude;
                    var det = Mathf.Abs(ja.x * jb.y - jb.x * ja.y);
                    var sqD = Mathf.Sqrt(Mathf.Max(0, aE * aE - 4 * det * det));
                    var s1 = Mathf.Sqrt((aE + sqD) * 0.5f);
                    var s2 = Mathf.Sqrt(Mathf.Max(1e-12f, (aE - sqD) * 0.5f));
                    // Each entry stores area, density as sqrt(s1·s2), stretch as s1/s2, a
                    // collapsed-UV flag (det tiny relative to aE), and the direction bucket. For
                    // the example above, density is about 724.1 and stretch is 2.
                    st.T.Add((area, Mathf.Sqrt(s1 * s2), s1 / s2, det < 1e-6f * Mathf.Max(1, aE), dir));
                    st.Tris++;
                }
            }
        }
        return dict;
    }

    /// <summary>
    /// Returns the area-weighted percentile of density over triangles with non-collapsed UVs, or 0
    /// if none remain. Example: areas 1, 1, 2 with densities 100, 200, 300 give 200 at 0.5
    /// (threshold 2) and 100 at 0.05 (threshold 0.2).
    /// </summary>
    private static float Pct(List<(float, float, float, bool, int)> t, float frac)
    {
        if (t.Count == 0) { return 0; }
        var s = t.Where(x => !x.Item4).OrderBy(x => x.Item2).ToList();
        if (s.Count == 0) { return 0; }
        var tot = s.Sum(x => x.Item1);
        var acc = 0f;
        foreach (var x in s)
        {
            acc += x.Item1;
            if (acc >= tot * frac) { return x.Item2; }
        }
        // Reached only if float rounding leaves acc just below the threshold, in which case the
        // densest triangle is used.
        return s[s.Count - 1].Item2;
    }

    private static string OptikRow(string label, string mat, OkStat st)
    {
        var tot = st.T.Sum(x => x.Item1);
        // The stretched share counts only non-collapsed triangles with stretch above 2, but
        // divides by total area including collapsed ones. Both percentages are 0 when the total
        // area is zero.
        var ste = tot > 0 ? st.T.Where(x => !x.Item4 && x.Item3 > 2).Sum(x => x.Item1) / tot * 100f : 0;
        var zero = tot > 0 ? st.T.Where(x => x.Item4).Sum(x => x.Item1) / tot * 100f : 0;
        // Gives the median density for each of the six direction buckets in +x, -x, +y, -y, +z, -z
        // order, or "-" for an empty bucket.
        var dirs = string.Join(" ", Enumerable.Range(0, 6).Select(k =>
        {
            var l = st.T.Where(x => x.Item5 == k).ToList();
            return l.Count == 0 ? "-" : Pct(l, 0.5f).ToString("0");
        }));
        return string.Format(CultureInfo.InvariantCulture,
            "{0,-12} {1,-22} tex {2,-8} tris {3,5} area {4,5:0.00} m2  px/m median {5,5:0.0} p5 {6,5:0.0}  stretched>2 {7,4:0.0}%  uv-zero {8,4:0.0}%  dir(+x -x +y -y +z -z) {9}",
            label, mat, st.Tex, st.Tris, tot, Pct(st.T, 0.5f), Pct(st.T, 0.05f), ste, zero, dirs);
    }

    private IEnumerator Parts()
    {
        var probe = new[] { "wood_pole2", "wood_pole_log", "stone_pillar", "stave_pole_2m", "stave_deco_pole_2m", "woodiron_pole", "darkwood_pole", "piece_maypole", "TrophyDeer", "TrophyBoar", "TrophyTheElder", "TrophyFenring", "TrophyHatchling", "TrophyGreydwarf", "TrophySkeleton", "TrophyLox", "TrophyEikthyr", "TrophyGoblin", "TrophyTroll", "TrophyWolf", "Runestone_meadows", "Runestone_boars", "Runestone_swamps", "Runestone_mountains", "Runestone", "guard_stone", "dverger_guardstone", "Placeable_Stone", "placeable_bigrock_01", "stone_pile", "piece_dvergr_lantern_pole", "Piece_grausten_pillarbase_small", "Piece_grausten_pillarbase_tapered", "iron_grate", "Piece_flametal_pillar", "stone_arch", "stone_wall_1x1", "SurtlingCore", "Hammer", "wood_beam_1", "wood_log_26", "piece_banner01", "piece_banner05" };
        foreach (var n in probe)
        {
            // A name not found among scene prefabs is looked up as an item prefab.
            var go = ZNetScene.instance.GetPrefab(n) ?? ObjectDB.instance.GetItemPrefab(n);
            if (go == null) { Note("PART missing " + n); continue; }
            var lg = go.GetComponent<LODGroup>();
            var l0 = lg != null ? lg.GetLODs()[0].renderers.Where(r => r != null).ToList() : null;
            Note($"PART {n}: lod={(lg != null ? lg.lodCount.ToString() : "-")} wnt={go.GetComponent<WearNTear>() != null} mat={go.GetComponent<WearNTear>()?.m_materialType}");
            // Inactive renderers are included; act= shows their own active flag.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = mr.GetComponent<MeshFilter>();
                var m = mf != null ? mf.sharedMesh : null;
                if (m == null) { continue; }
                var path = mr.transform.name;
                // Builds the renderer's path relative to the prefab root, excluding the root name.
                for (var p = mr.transform.parent; p != null && p != go.transform; p = p.parent) { path = p.name + "/" + path; }
                var lod = l0 == null ? "" : l0.Contains(mr) ? " L0" : " lod+";
                // The logged size is the mesh bounds scaled by lossyScale. The triangle count
                // covers submesh 0 only.
                var bs = Vector3.Scale(m.bounds.size, mr.transform.lossyScale);
                var shader = string.Join("|", mr.sharedMaterials.Select(x => x == null ? "null" : x.name + ":" + (x.shader != null ? x.shader.name : "?") + ":" + (x.mainTexture != null ? x.mainTexture.width + "x" + x.mainTexture.height : "notex")));
                Note($"    {path}{lod} mesh={m.name} v={m.vertexCount} t={m.GetIndexCount(0) / 3} read={m.isReadable} size={bs.x:0.00}x{bs.y:0.00}x{bs.z:0.00} lpos={mr.transform.localPosition.ToString("0.00")} lscale={mr.transform.localScale.ToString("0.00")} act={mr.gameObject.activeSelf} mats={shader}");
            }
        }
        Flush();
        yield return null;
    }

    private IEnumerator Probe()
    {
        foreach (var n in new[] { "piece_workbench", "forge", "piece_stonecutter" })
        {
            var go = ZNetScene.instance.GetPrefab(n);
            if (go == null) { Note("probe: no " + n); continue; }
            foreach (var ea in go.GetComponentsInChildren<EffectArea>(true))
            {
                var col = ea.GetComponent<Collider>();
                // Only sphere and capsule colliders get their dimensions logged; other colliders
                // log just their type name, and a missing collider prints nothing.
                var kind = col is SphereCollider sc ? "sphere r=" + sc.radius : col is CapsuleCollider cc ? $"capsule r={cc.radius} h={cc.height}" : col?.GetType().Name;
                Note($"{n}: EffectArea {ea.name} type={ea.m_type} layer={LayerMask.LayerToName(ea.gameObject.layer)} {kind} scale={ea.transform.lossyScale} localPos={ea.transform.localPosition}");
            }
            var cs = go.GetComponent<CraftingStation>();
            if (cs != null) { Note($"{n}: rangeBuild={cs.m_rangeBuild} name={cs.m_name}"); }
        }
        // Lists piece prefab names that match any of the keywords, case-insensitively, sorted
        // alphabetically.
        var names = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Piece>() != null).Select(p => p.name).Where(x => Regex.IsMatch(x, "pole|pillar|column|chest|totem|rune|obelisk|stone|brazier|sign|rock|trophy|shrine|crate|barrel|carved|dverger|totem", RegexOptions.IgnoreCase)).OrderBy(x => x);
        Note("pieces: " + string.Join(", ", names));
        var gui = InventoryGui.instance;
        // InventoryGui and Hud are checked for existence before their UI trees are dumped.
        if (gui != null)
        {
            Dump(gui.m_recipeListRoot, 5, "recipeListRoot");
            Dump(gui.m_crafting, 2, "crafting");
            Dump(gui.m_recipeEnsureVisible.transform, 1, "ensureVisible");
        }
        if (Hud.instance != null && Hud.instance.m_buildUi != null)
        {
            var sf = Hud.instance.m_buildUi.m_searchField;
            Note("buildui searchField: " + sf.name + " type " + sf.GetType().FullName);
            Dump(sf.transform, 3, "searchField");
            Dump(sf.transform.parent, 1, "searchParent");
        }
        yield return null;
    }

    /// <summary>
    /// Writes a header line, logs the hierarchy under t from level 0 to the given depth, then
    /// flushes the notes.
    /// </summary>
    private void Dump(Transform t, int depth, string label)
    {
        Note("--- " + label);
        DumpRec(t, depth, 0);
        Flush();
    }

    // One line per transform, indented two spaces a level, with its active flag and components
    // (Transform left out), then its children while level is below depth.
    private void DumpRec(Transform t, int depth, int level)
    {
        Note(new string(' ', level * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)") + " ["
             + string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name).Where(c => c != "Transform")) + "]");
        if (level >= depth) return;
        foreach (Transform c in t) DumpRec(c, depth, level + 1);
    }
}
