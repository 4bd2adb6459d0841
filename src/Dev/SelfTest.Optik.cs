/*
 * Runs as a coroutine that stages a cleared patch of ground in clear weather, then, for each
 * custom piece that passes the environment filters, spawns it beside its listed stock pieces. It
 * compares texture density per material against those stock pieces and records the results through
 * Note and Check, then Flush. It then measures the piece and renders views at two times of day and
 * in each damage state. Every spawned object is destroyed before the next piece, so all pieces
 * reuse the same spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FeelGood.Dev;

public partial class SelfTest : MonoBehaviour
{
    private IEnumerator Optik()
    {
        Player player = Player.m_localPlayer;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        // Resets clutter quality to the enum's default value.
        ClutterSystem.instance.m_quality = default(ClutterSystem.Quality);
        Vector3 at = FlatSpot(player.transform.position);
        ClearArea(at, 40f);
        Stand(player, at + new Vector3(0, 0, -14f));
        player.m_maxAirAltitude = player.transform.position.y;
        player.m_godMode = true;
        yield return new WaitForSeconds(1f);

        string only = Environment.GetEnvironmentVariable("FEELGOOD_OPTIK_FORM");
        string onlyTier = Environment.GetEnvironmentVariable("FEELGOOD_OPTIK_TIER");
        // FEELGOOD_OPTIK_FORM matches either the whole Id or the Id without its first three
        // characters, so "fg_wall" and "wall" both select "fg_wall".
        List<Pieces.Def> todo = (from d in Pieces.Defs
                                 where only == null || d.Id == only || d.Id.Substring(3) == only
                                 where onlyTier == null || d.Tier.ToString() == onlyTier
                                 select d).ToList();
        Directory.CreateDirectory(Path.Combine(_out, "optik"));
        foreach (var def in todo)
        {
            string[] slugs = def.Compare;
            GameObject prefab = ZNetScene.instance.GetPrefab(def.Id);
            // A piece with no registered prefab is skipped without any log entry.
            if (prefab == null) continue;
            // Every piece spawns at the same point, 3.2 m above the ground under the staging spot.
            Vector3 baseAt = Ground(at + new Vector3(0, 0, 0)) + Vector3.up * 3.2f;
            GameObject mine = UnityEngine.Object.Instantiate(prefab, baseAt, Quaternion.identity);
            mine.GetComponent<WearNTear>().enabled = false;
            // Holds one entry per slug at the same index, which may be null; rows for stock pieces
            // are labelled with slugs[v] by that index.
            List<GameObject> vanilla = (from s in slugs
                                        select VanillaPiece(s, baseAt + new Vector3(1.6f, 0, 0))).ToList();
            yield return null;

            // ---- texture density per material, against the vanilla pieces
            Dictionary<string, OkStat> me = OptikStats(mine);
            // Merges every material of the custom piece into one combined row logged as ALL.
            OkStat mineAll = new OkStat();
            foreach (KeyValuePair<string, OkStat> byTex in me)
            {
                Note(OptikRow(def.Id, byTex.Key, byTex.Value));
                mineAll.T.AddRange(byTex.Value.T);
                mineAll.Tris += byTex.Value.Tris;
                mineAll.Tex = "all";
            }
            Note(OptikRow(def.Id, "ALL", mineAll));
            Dictionary<string, OkStat> vAll = new Dictionary<string, OkStat>();
            // Keeps one tuple per stock piece for each material key: median density, 5% density,
            // and the percentage of triangle weight stretched more than twice. A material with zero weight gets
            // 0% stretched.
            Dictionary<string, List<(float med, float min, float stretched)>> pool = new Dictionary<string, List<(float, float, float)>>();
            for (int v = 0; v < vanilla.Count; v++)
            {
                if (vanilla[v] == null) continue;
                foreach (KeyValuePair<string, OkStat> byTex in OptikStats(vanilla[v]))
                {
                    Note(OptikRow(slugs[v], byTex.Key, byTex.Value));
                    if (!vAll.ContainsKey(byTex.Key)) vAll[byTex.Key] = new OkStat { Tex = byTex.Value.Tex };
                    vAll[byTex.Key].T.AddRange(byTex.Value.T);
                    vAll[byTex.Key].Tris += byTex.Value.Tris;
                    float den = byTex.Value.T.Sum(x => x.a);
                    if (!pool.TryGetValue(byTex.Key, out List<(float, float, float)> pl))
                        pool[byTex.Key] = pl = new List<(float, float, float)>();
                    pl.Add((Pct(byTex.Value.T, 0.5f), Pct(byTex.Value.T, 0.05f),
                        den > 0 ? byTex.Value.T.Where(x => !x.wide && x.tex > 2f).Sum(x => x.a) / den * 100 : 0));
                }
            }
            foreach (KeyValuePair<string, OkStat> byTex in me)
            {
                // Skips materials whose total triangle weight is under 0.02.
                if (byTex.Value.T.Sum(x => x.a) < 0.02f) continue; // wafer chips, not readable detail
                float median = Pct(byTex.Value.T, 0.5f), dmin = Pct(byTex.Value.T, 0.05f);
                float stretched = byTex.Value.T.Where(x => !x.wide && x.tex > 2f).Sum(x => x.a) / byTex.Value.T.Sum(x => x.a) * 100;
                float zero = byTex.Value.T.Where(x => x.wide).Sum(x => x.a) / byTex.Value.T.Sum(x => x.a) * 100;
                string name = byTex.Key.Replace("(Instance)", "").Trim();
                // Pairs the custom material with the first stock material whose Baseline name
                // matches, after "(Instance)" is stripped from the custom material's name.
                OkStat vs = vAll.FirstOrDefault(x => Baseline(x.Key) == Baseline(name)).Value;
                string tag = $"A12 {def.Id} {name}";
                if (vs != null && vs.T.Count > 0)
                {
                    // Finds the pool entry again through reference equality with the matched stat.
                    List<(float med, float min, float stretched)> vp = pool[vAll.First(x => x.Value == vs).Key];
                    float lo = vp.Min(x => x.med), hi = vp.Max(x => x.med);
                    float vmin = vp.Min(x => x.min), vanillaStretchedMax = vp.Max(x => x.stretched);
                    // With stock medians of 100 and 160 px/m, the accepted median is 75 to 240
                    // px/m.
                    Check(median >= 0.75f * lo && median <= 1.5f * hi,
                        $"{tag}: density median {median:0.0} px/m, vanilla {lo:0.0}..{hi:0.0} (band {0.75f * lo:0.0}..{1.5f * hi:0.0})");
                    // With a lowest stock 5% value of 40 px/m, the custom 5% value must be at
                    // least 20.
                    Check(dmin >= 0.5f * vmin, $"{tag}: density 5% {dmin:0.0} px/m, vanilla lowest {vmin:0.0} (limit {0.5f * vmin:0.0})");
                    // The stretched share may reach the stock maximum plus 2 points, but never
                    // less than 5%: a stock maximum of 1% gives 5%, and 6% gives 8%.
                    Check(stretched <= Math.Max(5f, vanillaStretchedMax + 2), $"{tag}: stretched>2 {stretched:0.0}% (vanilla up to {vanillaStretchedMax:0.0}%)");
                }
                else Note($"{tag}: no vanilla piece with this material to compare ({median:0.0} px/m median, stretched {stretched:0.0}%)");
                // The zero-UV check runs whether or not a matching stock material was found.
                Check(zero < 2, $"{tag}: uv-zero {zero:0.0}%");
            }
            Flush();

            // ---- bounds
            Bounds bb = new Bounds(mine.transform.position + Vector3.up * 0.8f, Vector3.zero);
            foreach (Renderer r in mine.GetComponentsInChildren<Renderer>()) if (r.enabled) bb.Encapsulate(r.bounds);
            Vector3 center = bb.center;
            Note($"{def.Id} size {bb.size.x:0.00} x {bb.size.y:0.00} x {bb.size.z:0.00} m");
            // Only the first stock piece is put back at its spawn position before rendering.
            if (vanilla[0] != null)
                vanilla[0].transform.position = baseAt + new Vector3(1.6f, 0, 0);

            // ---- renders: the full set by day, the front again at dusk
            yield return null;
            string slug = def.Id.Replace("fg_", "");
            // Pass 0 renders the full set at 0.5. Pass 1 sets the time to 0.78, renders only the
            // front with a "d" suffix, and then skips the rest.
            for (int i = 0; i < 2; i++)
            {
                EnvMan.instance.m_debugTime = i > 0 ? 0.78f : 0.5f;
                string dtag = i > 0 ? "d" : "";
                // Aims 0.8 m along x, half of the 1.6 m offset to the stock pieces.
                Vector3 t = center + new Vector3(0.8f, 0, 0);
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_front" + dtag), Look(t, 0, 4.8f, 0.4f), 38f, false));
                if (i > 0) continue;
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_back"), Look(t, 180, 4.8f, 0.4f), 38f, false));
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_left"), Look(center, 270, 3.4f, 0.2f), 38f, false));
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_right"), Look(center, 90, 3.4f, 0.2f), 38f, false));
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_top"), new Pose(center + new Vector3(0.001f, 3.2f, 0), Quaternion.Euler(90, 0, 0)), 38f, false));
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_bottom"), new Pose(mine.transform.position + new Vector3(0, -2.6f, -0.001f), Quaternion.Euler(-90, 0, 0)), 45f, false));
                yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_near"), Look(center + Vector3.up * 0.3f, 40, 2f, 0.5f), 45f, false));
                // worn and broken states from the prefab's own children
                WearNTear wear = mine.GetComponent<WearNTear>();
                // Damage states with no child object are skipped. Each shot first hides all three
                // states, then shows only the one being rendered.
                foreach (var cond in new[] { ("worn", wear.m_worn), ("broken", wear.m_broken) })
                {
                    if (cond.Item2 == null) continue;
                    wear.m_new.SetActive(false);
                    if (wear.m_worn != null) wear.m_worn.SetActive(false);
                    if (wear.m_broken != null) wear.m_broken.SetActive(false);
                    cond.Item2.SetActive(true);
                    yield return StartCoroutine(MainShot(Path.Combine("optik", slug + "_" + cond.Item1), Look(center - Vector3.up * 0.4f, 20, 2.8f, 0.8f), 45f, false));
                }
                // Puts the piece back into its new state before the next pass.
                if (wear.m_worn != null) wear.m_worn.SetActive(false);
                if (wear.m_broken != null) wear.m_broken.SetActive(false);
                wear.m_new.SetActive(true);
            }
            EnvMan.instance.m_debugTime = 0.5f;

            // Removes the custom piece and the stock pieces before the next piece spawns at the
            // same place.
            Remove(mine.transform);
            foreach (GameObject v in vanilla) if (v != null) Remove(v.transform);
            yield return null;
        }
    }

    /// <summary>
    /// A stock piece to compare against, spawned at the point with its wear switched off; null when
    /// the game has no prefab of that name.
    /// </summary>
    private static GameObject VanillaPiece(string prefab, Vector3 at)
    {
        GameObject pf = ZNetScene.instance.GetPrefab(prefab);
        if (pf == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.enabled = false;
        return go;
    }

    // A material name without the "(Instance)" that copies of it carry, so a piece's material and
    // the stock one it was taken from compare equal.
    private static string Baseline(string name) => name.Replace("(Instance)", "").Trim();
}
