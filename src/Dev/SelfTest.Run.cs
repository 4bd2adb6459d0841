/*
 * Drives a self test inside the running game: TryStart attaches the component only when the test
 * directory variable and a -savedir argument are both given, Start hooks the log and starts Run,
 * and Run waits for the start screen, loads one test world and then runs each scenario whose
 * FEELGOOD_SELFTEST_ flag is "1" in a fixed order. The camp coroutines share the player, _campAt,
 * _campFires and the camp pieces, photograph them through MainShot, and record pass or fail with
 * Check and Note. All results collect in _report, which Flush writes to report.txt once before the
 * game quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeelGood.Camp;
using UnityEngine;

namespace FeelGood.Dev
{
    /// <summary>
    /// The self test, run in the shipped build. One switch, FEELGOOD_SELFTEST=<directory>;
    /// each check writes its evidence there (captures, report.txt) and the process quits when it is done.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        IEnumerator CampPictures(Player p)
        {
            // Averages every recorded camp position into one centre, so two camps at (0,0,0) and
            // (10,0,0) give (5,0,0); with none recorded there is nothing to photograph and the
            // coroutine ends.
            Vector3 mid = Vector3.zero;
            int n = 0;
            foreach (Vector3 v in _campAt.Values) { mid += v; n++; }
            if (n == 0) yield break;
            mid /= n;
            Stand(p, mid + new Vector3(0f, 0f, -25f));
            // The camera sits at mid + (4,9,-19) and looks along (-4,-8,19), which points it at
            // mid + (0,1,0), a metre above the camp centre.
            yield return StartCoroutine(MainShot("camp_overview", new Pose(mid + new Vector3(4f, 9f, -19f),
                Quaternion.LookRotation(new Vector3(-4f, -8f, 19f))), 60f, false));
            // The same view at dusk.
            EnvMan.instance.m_debugTime = 0.76f;
            // One second lets the lighting follow the new time of day before the dusk shot.
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(MainShot("camp_overview_dusk", new Pose(mid + new Vector3(4f, 9f, -19f),
                Quaternion.LookRotation(new Vector3(-4f, -8f, 19f))), 60f, false));
            // Back to 0.50, the time the other shots are taken at.
            EnvMan.instance.m_debugTime = 0.50f;
            for (int i = 0; i < 4; i++)
            {
                Piece piece = CampPiece(i);
                if (piece == null) continue;
                // Instantiated objects carry Unity's "(Clone)" suffix, which has to go before the
                // name can be matched to its TentKind.
                TentKind k = TentKind.ByPiece(piece.name.Replace("(Clone)", ""));
                Transform tr = piece.transform;
                // Awnings are aimed at a fixed 1.6 m, other tents at 45 % of Hr; with Hr 2.4 the
                // aim is 1.08 m above the piece.
                Vector3 center = tr.position + Vector3.up * (k.Awning ? 1.6f : k.Hr * 0.45f);
                // The camera distance grows with the larger footprint side: W 3 and L 4 give 4 ×
                // 1.35 + 2 = 7.4 m.
                float d = Mathf.Max(k.W, k.L) * 1.35f + 2f;
                // Angles below are added to the piece's own yaw, so front, back and side stay the
                // same for a rotated tent.
                float yaw = tr.eulerAngles.y;
                yield return StartCoroutine(MainShot("camp_" + k.Item + "_front", Look(center, yaw + 30f, d, d * 0.3f), 50f, false));
                yield return StartCoroutine(MainShot("camp_" + k.Item + "_back", Look(center, yaw + 200f, d, d * 0.25f), 50f, false));
                yield return StartCoroutine(MainShot("camp_" + k.Item + "_side", Look(center, yaw + 90f, d, d * 0.15f), 50f, false));
                yield return StartCoroutine(MainShot("camp_" + k.Item + "_near", Look(center + Vector3.up * 0.3f,
                        yaw + 15f, d * 0.55f, 0.6f), 55f, false));
            }
            // The item in the hand and on the ground.
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = Give(inv, TentKind.All[1].Item);
            Stand(p, mid + new Vector3(0f, 0f, -16f));
            p.EquipItem(item);
            // Waits before the shot so the equipped item is shown in the hand.
            yield return new WaitForSeconds(1.2f);
            Vector3 center2 = p.transform.position + Vector3.up * 1.1f;
            yield return StartCoroutine(MainShot("camp_item_hand", Look(center2, p.transform.eulerAngles.y + 50f, 2.4f, .3f), 45f, true));
            // Unequips before dropping so the item is not still held when it goes to the ground.
            p.UnequipItem(item, true);
            ItemDrop dropped = ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward * 1.5f
                + Vector3.up * 0.3f, Quaternion.Euler(0f, 30f, 0f));
            // Takes the dropped stack out of the inventory, so the ground copy is the only one
            // left.
            inv.RemoveItem(item);
            yield return new WaitForSeconds(2f);
            if (dropped != null)
                yield return StartCoroutine(MainShot("camp_item_ground", Look(dropped.transform.position + Vector3.up * .2f,
                        20f, 2.2f, .9f), 45f, false));
            // Despawns the dropped item through its ZNetView, so the networked object is removed
            // as well.
            if (dropped != null) dropped.GetComponent<ZNetView>().Destroy();
        }

        /// <summary>
        /// Mesh and UV statistics of each tent and of a few vanilla pieces, and shots of each tent
        /// from every side beside a vanilla bed, wall and roof.
        /// </summary>
        IEnumerator CampOptik(Player p, Vector3 c)
        {
            // Shots named "optik/..." land in this subfolder of the output directory.
            Directory.CreateDirectory(Path.Combine(_out, "optik"));
            // Vanilla pieces give reference rows to compare the tent statistics against.
            foreach (string vanillaName in new[] { "bed", "rug_deer", "woodwall" })
            {
                GameObject pf = ZNetScene.instance.GetPrefab(vanillaName);
                if (pf == null) continue;
                var g = Instantiate(pf, c + new Vector3(40f, 30f, 40f), Quaternion.identity);
                g.GetComponent<WearNTear>().enabled = false;
                // One frame lets the new instance finish setting up before its meshes are
                // measured.
                yield return null;
                foreach (var e in OptikStats(g))
                    Note(OptikRow(vanillaName, e.Key, e.Value));
                Destroy(g);
            }
            for (int k = 0; k < TentKind.All.Length; k++)
            {
                TentKind t = TentKind.All[k];
                // Each tent floats 3.4 m above the ground 32 m south of c, and the player stands
                // on the ground 12 m further south.
                Vector3 at = Ground(c + new Vector3(0f, 0f, -32f)) + Vector3.up * 3.4f;
                Stand(p, at + Vector3.down * 3.4f + new Vector3(0f, 0f, -12f));
                var g = Instantiate(ZNetScene.instance.GetPrefab(t.Piece), at, Quaternion.identity);
                g.GetComponent<WearNTear>().enabled = false;
                // DestroyImmediate takes the ropes out in this same frame, so they are left out of
                // the statistics and the shots.
                foreach (var rp in g.GetComponentsInChildren<CampRopes>(true)) DestroyImmediate(rp);
                // A vanilla bed, wall and roof beside it for scale.
                var bed = Instantiate(ZNetScene.instance.GetPrefab("bed"),
                    at + new Vector3(t.W * .5f + 1.6f, 0f, 0f), Quaternion.identity);
                bed.GetComponent<WearNTear>().enabled = false;
                var vanilla = new List<GameObject>();
                // Wall 1.8 m behind the bed and 1 m up, roof 1.6 m above it, both placed relative
                // to the bed.
                foreach (var (n, off) in new[] {
                    ("woodwall", new Vector3(0f, 1f, -1.8f)), ("wood_roof", new Vector3(0f, 1.6f, 0f)) })
                {
                    var w = Instantiate(ZNetScene.instance.GetPrefab(n),
                        bed.transform.position + off, Quaternion.identity);
                    w.GetComponent<WearNTear>().enabled = false;
                    vanilla.Add(w);
                }
                yield return null;
                // Counts vertices of the mod's own fg_ meshes whose normal is shorter than about
                // 0.71 (squared length under 0.5), i.e. zero or missing normals.
                int noNormal = g.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh != null && f.sharedMesh.name.StartsWith("fg_"))
                    .Sum(f => f.sharedMesh.normals.Count(n => n.sqrMagnitude < 0.5f));
                Check(noNormal == 0, t.Item + ": every vertex of its cloth and frame has a normal ("
                    + noNormal + " without)");
                // Sums every material's triangles into one "all" row for the tent.
                var all = new OkStat { Tex = "all" };
                foreach (var e in OptikStats(g))
                {
                    Note(OptikRow(t.Item, e.Key, e.Value));
                    all.T.AddRange(e.Value.T);
                    all.Tris += e.Value.Tris;
                    float tot = e.Value.T.Sum(x => x.a);
                    if (tot < 0.05f) continue;          // a frame rail or a leg has almost none
                    // Share of the area stretched more than twice, and of the area without uv extent.
                    float over = e.Value.T.Where(x => !x.wide && x.tex > 2f).Sum(x => x.a) / tot * 100f;
                    float zero = e.Value.T.Where(x => x.wide).Sum(x => x.a) / tot * 100f;
                    Check(over < 5f && zero < 2f, $"A12 {t.Item} {e.Key.Replace("(Instance)", "").Trim()}:"
                        + $" stretched>2 {over:0.0} %, uv-zero {zero:0.0} %,"
                        + $" density median {Pct(e.Value.T, .5f):0} px/m");
                }
                Note(OptikRow(t.Item, "ALL", all));
                // The piece in one frame, from every side.
                var b = new Bounds(at + Vector3.up, Vector3.zero);
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>()) if (r.enabled) b.Encapsulate(r.bounds);
                // Camera distance is 2.1 times the half diagonal of the bounds: extents of length
                // 2 give 4.2 m.
                Vector3 mid = b.center; float d = b.extents.magnitude * 2.1f;
                string name = Path.Combine("optik", t.Item);
                yield return StartCoroutine(MainShot(name + "_front", Look(mid, 0f, d, .2f), 45f, false));
                yield return StartCoroutine(MainShot(name + "_back", Look(mid, 180f, d, .2f), 45f, false));
                yield return StartCoroutine(MainShot(name + "_left", Look(mid, 270f, d, .2f), 45f, false));
                yield return StartCoroutine(MainShot(name + "_right", Look(mid, 90f, d, .2f), 45f, false));
                yield return StartCoroutine(MainShot(name + "_top", new Pose(mid + new Vector3(.001f, d, 0f),
                    Quaternion.Euler(90f, 0f, 0f)), 45f, false));
                // The piece hangs 3.4 m up, so a camera 0.2 m above the ground looking up with a
                // wide 70° view sees its underside.
                yield return StartCoroutine(MainShot(name + "_bottom", new Pose(at + new Vector3(0f, -3.2f, -.001f),
                    Quaternion.Euler(-90f, 0f, 0f)), 70f, false));
                yield return StartCoroutine(MainShot(name + "_near", Look(mid + Vector3.up * .2f, 40f, 2.2f, .4f), 50f, false));
                // The same at dusk.
                EnvMan.instance.m_debugTime = 0.78f;
                yield return new WaitForSeconds(.5f);
                yield return StartCoroutine(MainShot(name + "_dusk", Look(mid, 30f, d, .3f), 45f, false));
                EnvMan.instance.m_debugTime = 0.50f;
                Destroy(g); Destroy(bed);
                foreach (var w in vanilla) Destroy(w);
                // Destroy is deferred, so this frame lets the objects go before the next tent is
                // placed at the same spot.
                yield return null;
            }
        }

        /// <summary>Packing the tents up again, and the hammer removing one.</summary>
        IEnumerator CampPack(Player p, Inventory inv)
        {
            // Fire entries that are already null are skipped.
            foreach (var f in _campFires) if (f != null) f.GetComponent<ZNetView>()?.Destroy();
            // Only camp pieces 2 and 3 are packed up here; piece 1 is taken apart with the hammer
            // below.
            for (int i = 2; i <= 3; i++)
            {
                Piece piece = CampPiece(i);
                if (piece == null) continue;
                TentKind k = TentKind.ByPiece(piece.name.Replace("(Clone)", ""));
                Vector3 at = piece.transform.position;
                // Stands the player in front of the tent along its local z axis, L/2 + 1.8 m out:
                // L 4 gives 3.8 m.
                Stand(p, piece.transform.TransformPoint(new Vector3(0f, 0f, k.L * 0.5f + 1.8f)));
                // Resets the highest airborne height to the current one, so the move made by Stand
                // is not counted as a fall.
                p.m_maxAirAltitude = p.transform.position.y;
                // Aim at the tent itself.
                Vector3 aim = k.Awning
                    ? piece.transform.TransformPoint(new Vector3(k.W * .5f - 0.25f, 1.3f, k.L * .5f - 0.25f))
                    : at + Vector3.up * 0.6f;
                yield return StartCoroutine(HudShot("camp_hover_" + k.Item, p, aim, 1f));
                GameObject h = p.GetHoverObject();
                // The hovered object counts only if its parent Piece is this tent, not another
                // piece nearby.
                bool hovered = h != null && h.GetComponentInParent<Piece>() == piece;
                if (h == null) { Check(false, k.Item + ": nothing under the crosshair to pack up"); continue; }
                // Drops within 6 m are counted before and after, so the check can tell whether
                // packing put anything on the ground.
                int dropsBefore = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => Vector3.Distance(d.transform.position, at) < 6f);
                // This is the interaction the check message names as AltPlace plus Use.
                p.Interact(h, false, true);
                yield return new WaitForSeconds(1f);
                bool gone = CampPiece(i) == null;
                // Exactly one tent item with the name "$" + Item must be in the inventory
                // afterwards.
                int mine = inv.GetAllItems().Count(x => x.m_shared.m_name == "$" + k.Item);
                int dropsAfter = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => Vector3.Distance(d.transform.position, at) < 6f);
                Check(hovered && gone && mine == 1 && dropsAfter == dropsBefore,
                    $"{k.Item}: {Localization.instance.Localize("$KEY_AltPlace + $KEY_Use")} packs it up: gone {gone}, the item back in the inventory ({mine}), nothing dropped ({dropsAfter - dropsBefore})");
                // Takes those items out again so the next tent's count starts from zero.
                foreach (var m in inv.GetAllItems().Where(x => x.m_shared.m_name == $"${k.Item}").ToList())
                    inv.RemoveItem(m);
            }
            // The couple's tent: the hammer takes it apart, back to the one item it is made of.
            Piece coupleTent = CampPiece(1);
            if (coupleTent != null)
            {
                Vector3 at = coupleTent.transform.position;
                // Snapshot of existing drops, so only drops that appear after the removal are
                // counted.
                var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                coupleTent.GetComponent<WearNTear>().Remove(false);
                yield return new WaitForSeconds(1.5f);
                var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => !before.Contains(d) && Vector3.Distance(d.transform.position, at) < 6f).ToList();
                // Passes only if the piece is gone and exactly one new drop within 6 m is the
                // "$fg_tent_2" item.
                Check(CampPiece(1) == null && drops.Count == 1 && drops[0].m_itemData.m_shared.m_name == "$fg_tent_2",
                    "hammer removal of the couple's tent drops exactly its item (" + string.Join(",",
                        drops.Select(d => d.m_itemData.m_shared.m_name)) + ")");
                foreach (var d in drops) d.GetComponent<ZNetView>()?.Destroy();
            }
            // The three strings must match exactly once German is active; the language is set back
            // to English afterwards.
            Localization.instance.SetLanguage("German");
            string de = Localization.instance.Localize("$fg_tent_6") + " / "
                + Localization.instance.Localize("$fg_awning") + " / " + Lang.T("fg_camp_pack");
            Note("German: " + de);
            Check(de == "Gruppenzelt / Beizelt / Abbauen", "German names (A4)");
            Localization.instance.SetLanguage("English");
        }

        /// <summary>Entry point: adds the test to a host object when FEELGOOD_SELFTEST is set.</summary>
        public static void TryStart(GameObject host)
        {
            string dir = Environment.GetEnvironmentVariable("FEELGOOD_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;
            Application.runInBackground = true;
            // Runs that write into the same save directory would race; a per-run -savedir keeps
            // each scenario its own profile and world.
            string[] a = Environment.GetCommandLineArgs();
            bool sep = false;
            // Stops one short of the end so a[i + 1] always exists; if -savedir appears more than
            // once, the last one wins.
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == "-savedir" && !string.IsNullOrEmpty(a[i + 1]))
                {
                    Directory.CreateDirectory(a[i + 1]);
                    Utils.SetSaveDataPath(a[i + 1]);
                    sep = true;
                }
            // Without a separate save directory the test does not start at all and only logs an
            // error.
            if (!sep)
            {
                FeelGoodPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }
            host.AddComponent<SelfTest>()._out = dir;
        }

        static bool Flag(string name)
        {
            // A missing variable becomes "", so a flag is on only when it is exactly "1".
            return (Environment.GetEnvironmentVariable("FEELGOOD_SELFTEST_" + name) ?? "") == "1";
        }

        // Every test writes into memory and the writer is flushed before the process quits.
        void Start()
        {
            Directory.CreateDirectory(_out);
            // Subscribed before Run starts, so errors raised during any scenario reach the report.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only errors and exceptions are kept, each with its stack trace; they are written
            // into the report but do not change the pass or fail counts.
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        // Waits for the start screen and the item database, then runs each scenario that is switched on.
        IEnumerator Run()
        {
            // Waits up to 600 s of real time; after that it carries on even if the start screen or
            // item database never appeared.
            float deadline = Time.realtimeSinceStartup + 600f;
            while ((FejdStartup.instance == null || ObjectDB.instance == null)
                && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(4f);
            // The world is loaded once and shared by the scenarios that need it.
            if (Flag("WORLD"))
            {
                // EnterWorld is wrapped in Safe like each scenario; if no local player exists
                // afterwards, every scenario is skipped.
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                {
                    if (Flag("SEARCH")) yield return StartCoroutine(Safe(Search()));
                    if (Flag("LINEUP")) yield return StartCoroutine(Safe(Lineup()));
                    if (Flag("TOTEMS")) yield return StartCoroutine(Safe(Totems()));
                    if (Flag("BSTAB")) yield return StartCoroutine(Safe(BsTab()));
                    if (Flag("PROBE")) yield return StartCoroutine(Safe(Probe()));
                    if (Flag("PARTS")) yield return StartCoroutine(Safe(Parts()));
                    if (Flag("OPTIK")) yield return StartCoroutine(Safe(Optik()));
                    yield return null;
                    if (Flag("ICON")) yield return StartCoroutine(Safe(IconShotScene()));
                    if (Flag("DUMMY6")) yield return StartCoroutine(Safe(Dummy6()));
                    if (Flag("HAMMER")) yield return StartCoroutine(Safe(HammerTest()));
                    if (Flag("EQUIP")) yield return StartCoroutine(Safe(EquipTest()));
                    if (Flag("TRANSMORPH")) yield return StartCoroutine(Safe(TransmorphTest()));
                    if (Flag("QUIVER")) yield return StartCoroutine(Safe(QuiverTest()));
                    if (Flag("CAMP")) yield return StartCoroutine(Safe(CampTest()));
                    if (Flag("DIARYDUMP")) yield return StartCoroutine(Safe(DiaryDump()));
                    if (Flag("DIARY")) yield return StartCoroutine(Safe(DiaryTest()));
                    if (Flag("FOLLOW")) yield return StartCoroutine(Safe(FollowTest()));
                    if (Flag("RUNE")) yield return StartCoroutine(Safe(RuneTest()));
                    if (Flag("FISH")) yield return StartCoroutine(Safe(FishTest()));
                    if (Flag("FARM")) yield return StartCoroutine(Safe(FarmTest()));
                }
            }
            // The result line is always last, since the process quits right after writing it.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            // Unsubscribed after the final flush, since later log lines would no longer be written
            // out.
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        void Flush()
        {
            // Overwrites report.txt with every line collected so far in one write.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        IEnumerator EnterWorld()
        {
            FejdStartup f = FejdStartup.instance;
            if (f == null) { _report.Add("world: no FejdStartup"); yield break; }
            // A fixed profile is saved with the first spawn switched off, then made the active
            // profile for the game.
            PlayerProfile profile = new PlayerProfile("feelgoodtester", FileHelpers.FileSource.Legacy);
            profile.SetName("Tester");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("feelgoodtester", FileHelpers.FileSource.Legacy);
            var w = new World("FeelGoodTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            w.SaveWorldFWLData(System.DateTime.Now);
            f.m_world = w;
            f.m_startingWorld = true;
            // Sets this process up as the server for the new world before switching to the main
            // scene.
            ZNet.SetServer(true, false, false, w.m_name, "", w);
            ZNet.ResetServerHost();
            f.TransitionToMainScene();
            _report.Add("world: loading " + w.m_name + " seed " + w.m_seedName);
            float deadline = Time.realtimeSinceStartup + 300f;
            // Waits up to 300 s for a player that exists and is not teleporting, and for the
            // network scene.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                && Time.realtimeSinceStartup < deadline) yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            // Six more seconds of real time before the spawn position is written to the report.
            yield return new WaitForSecondsRealtime(6f);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
            yield return StartCoroutine(EndCutsceneWait(Player.m_localPlayer));
            _report.Add("world: cutscene ended: " + _cutsceneResult);
        }
    }
}
