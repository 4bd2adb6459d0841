using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FeelGood.Camp
{
    /// <summary>
    /// where a tent takes over from the bed it is built on: hover text, use,
    /// current spawn and spawn point, plus the placement checks for its ghost
    /// </summary>
    static class CampPatches
    {
        internal static string GhostReason;

        static Tent Of(Bed bed) => bed == null ? null : bed.GetComponent<Tent>();

        //------------------------------------------------------

        [HarmonyPatch(typeof(Bed), "GetHoverText")]
        static class HoverText
        {
            static bool Prefix(Bed __instance, ref string __result)
            {
                var t = Of(__instance);
                if (t == null) return true;
                try { __result = t.HoverText(); }
                catch (System.Exception e)
                {
                    FeelGoodPlugin.Log.LogWarning("Tent hover: " + e.Message);
                    __result = t.HoverName();
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Bed), "GetHoverName")]
        static class HoverName
        {
            static bool Prefix(Bed __instance, ref string __result)
            {
                var t = Of(__instance);
                if (t == null) return true;
                __result = t.HoverName();
                return false;
            }
        }

        [HarmonyPatch(typeof(Bed), "Interact")]
        static class Use
        {
            static bool Prefix(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
            {
                var t = Of(__instance);
                if (t == null) return true;
                try { __result = t.Interact(human, repeat, alt); }
                catch (System.Exception e)
                {
                    FeelGoodPlugin.Log.LogWarning("Using the tent failed: " + e); //the bed's own E, so it's never left broken
                    __result = false;
                }
                return false;
            }
        }

        //whether this is the player's current spawn is the tent's to say
        [HarmonyPatch(typeof(Bed), "IsCurrent")]
        static class Current
        {
            static bool Prefix(Bed __instance, ref bool __result)
            {
                var t = Of(__instance);
                if (t == null) return true;
                __result = t.IsCurrent();
                return false;
            }
        }

        //------------------------------------------------------

        [HarmonyPatch(typeof(Bed), "GetSpawnPoint")]
        static class SpawnPoint
        {
            static bool Prefix(Bed __instance, ref Vector3 __result)
            {
                var t = Of(__instance);
                if (t == null) return true;
                __result = t.SpawnPointForLocal();
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "AttachStop")]
        static class StandUp
        {
            static void Prefix(Player __instance, out bool __state)
            {
                int idx;
                __state = Tent.AttachedTo(__instance, out idx) != null;
            }

            //ZSyncTransform can carry you a stride or two at the tent
            static void Postfix(Player __instance, bool __state)
            {
                if (!__state || __instance.m_body == null) return;
                __instance.m_body.position = __instance.transform.position;
                __instance.m_body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// a camp item that is no longer in the inventory but still held in
        /// the right hand gets unequipped
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static class PutAwayUsedItem
        {
            static void Postfix(Player __instance)
            {
                var item = __instance.m_rightItem;
                if (item == null || !CampItems.IsCampItem(item)) return;
                if (__instance.m_inventory.ContainsItem(item)) return;
                __instance.UnequipItem(item, false);
            }
        }

        /// <summary>
        /// last word on placement for the tent and the awning: the ghost is
        /// marked invalid when the ground under it is missing, too steep, or
        /// something stands in the way
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class GhostGround
        {
            static void Postfix(Player __instance)
            {
                var g = __instance.m_placementGhost;
                GhostReason = null;
                if (g == null || !g.activeSelf) return;
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid) return;

                var kind = KindOfGhost(g);
                if (kind == null) return;
                GhostReason = Check(g, kind);
                if (GhostReason == null) return;

                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static class GhostMessage
        {
            static bool Prefix(Player __instance, ref bool __result)
            {
                var g = __instance.m_placementGhost;
                if (g == null || KindOfGhost(g) == null) return true;

                //the check is run again right before placing, and the reason shown
                __instance.UpdatePlacementGhost(true);
                if (GhostReason == null) return true;

                __instance.Message(MessageHud.MessageType.Center, Lang.T(GhostReason));
                __result = false;
                return false;
            }
        }

        internal static TentKind KindOfGhost(GameObject ghost)
        {
            var t = ghost.GetComponent<Tent>();
            if (t != null) return t.Kind;
            var a = ghost.GetComponent<Awning>();
            return a != null ? TentKind.All[a.KindIndex] : null;
        }

        /// <summary>null when the ghost may be placed, otherwise the text key
        /// of the reason it may not</summary>
        internal static string Check(GameObject ghost, TentKind k)
        {
            if (_groundMask == 0) //the masks are made once
            {
                _groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "vehicle");
                _solidMask = LayerMask.GetMask("static_solid", "Default", "piece", "vehicle");
            }
            var t = ghost.transform;
            string blocked = Blocked(ghost, k);
            if (blocked != null) return blocked;

            var fp = TentModel.Footprint(k);
            float maxRise = k.Awning ? 0.45f : 0.3f; //an awning allows a little more slope
            float dip = k.Awning ? 0.7f : 0.5f;
            int n = k.Awning ? 1 : (k.W > 3f ? 3 : 2);
            for (int ix = -n; ix <= n; ix++)
                for (int iz = -n; iz <= n; iz++)
                {
                    if (k.Awning && (ix == 0 || iz == 0)) continue; //an awning only stands on its corner legs
                    var p = new Vector3(fp.x * ix / n, 0f, fp.y * iz / n);
                    var w = t.TransformPoint(p);
                    float ground;
                    if (!GroundAt(w, out ground)) return "fg_camp_ground";
                    float d = ground - w.y;
                    if (d > maxRise || d < -dip) return "fg_camp_steep";
                }
            return null;
        }

        static int _groundMask, _solidMask;

        static readonly Collider[] Near = new Collider[8 * 32];

        internal static string LastBlocker = "";

        /// <summary>anything solid inside the space the piece would take, and
        /// anything its own colliders would cut into</summary>
        static string Blocked(GameObject ghost, TentKind k)
        {
            var t = ghost.transform;
            var fp = TentModel.Footprint(k);
            float height = k.Awning ? 2.2f : Mathf.Max(0.8f, k.Hw > 0 ? k.Hw : k.Hr * 0.5f);
            foreach (var c in Physics.OverlapBox(t.TransformPoint(new Vector3(0f, (0.3f + height) * 0.5f, 0f)),
                new Vector3(Mathf.Max(0.1f, fp.x - 0.2f), (height - 0.3f) * 0.5f, Mathf.Max(0.1f, fp.y - 0.2f)),
                t.rotation, _solidMask, QueryTriggerInteraction.Ignore))
            {
                if (c.transform.IsChildOf(t)) continue;
                if (c.GetComponent<Heightmap>() != null) continue; //the terrain runs between the legs
                if (c.attachedRigidbody != null && c.attachedRigidbody.GetComponent<Character>() != null) continue;
                LastBlocker = c.name;
                return "fg_camp_blocked";
            }

            //then the ghost's own solid colliders against what is near
            float radius = Mathf.Max(k.W, k.L) + 1f;
            int n = Physics.OverlapSphereNonAlloc(t.position, radius, Near, _solidMask, QueryTriggerInteraction.Ignore);
            foreach (var c in ghost.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.CompareTag("leaky")) continue;
                var mc = c as MeshCollider;
                if (mc != null && !mc.convex) continue; //penetration is only computed for convex meshes
                for (int i = 0; i < n; i++)
                {
                    var o = Near[i];
                    if (o == null || o.transform.IsChildOf(t)) continue;
                    if (o.GetComponent<Heightmap>() != null) continue;
                    if (o.attachedRigidbody != null && o.attachedRigidbody.GetComponent<Character>() != null) continue;
                    if (!Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                        o, o.transform.position, o.transform.rotation, out _, out float dist)) continue;
                    if (dist <= 0.12f) continue; //a little overlap is allowed
                    LastBlocker = o.name;
                    return "fg_camp_blocked";
                }
            }
            return null;
        }

        /// <summary>the nearest surface below a point, searched from above,
        /// leaving out anything on the ghost layer</summary>
        static bool GroundAt(Vector3 w, out float y)
        {
            y = 0f;
            float best = float.MaxValue;
            var hits = Physics.RaycastAll(w + Vector3.up * 2f, Vector3.down, 4.5f, _groundMask, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.distance < best && h.collider != null && h.collider.gameObject.layer != LayerMask.NameToLayer("ghost"))
                {
                    best = h.distance;
                    y = h.point.y;
                }
            }
            return best < float.MaxValue;
        }
    }

    /// <summary>
    /// the tent's ropes and pegs, each running down to the ground found
    /// below its natural spot. a ghost keeps rebuilding them, a placed tent
    /// stops after two builds
    /// </summary>
    public class CampRopes : MonoBehaviour
    {
        ZNetView _nview;
        public int KindIndex = -1;
        MeshFilter _filter, _woodFilter;
        float _next;
        int _builds;

        void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            if (_mask == 0)
                _mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "Default_small");
        }

        bool Ghost => _nview == null || _nview.GetZDO() == null;

        void OnEnable() => _next = 0f;

        void Update()
        {
            if (Time.time < _next) return;
            if (!Ghost && _builds >= 2) { enabled = false; return; }
            _next = Time.time + (Ghost ? 0.25f : 1.5f); //not every frame
            Rebuild();
        }

        void Rebuild()
        {
            if (KindIndex < 0 || KindIndex >= TentKind.All.Length || CampMats.Rope == null) return;
            var k = TentKind.All[KindIndex];
            var root = _nview != null ? _nview.transform : transform.parent;

            var ropes = new MeshBuild();
            var pegs = new MeshBuild();
            foreach (var (anchor, natural) in TentModel.Ropes(k))
            {
                var ground = Ground(root, natural);
                var a = transform.InverseTransformPoint(root.TransformPoint(anchor));
                var b = transform.InverseTransformPoint(ground);
                TentModel.RopeAndPeg(ropes, pegs, a, b);
            }

            if (_filter == null)
            {
                _filter = MakePart("fg_ropes", CampMats.Rope);
                _woodFilter = MakePart("fg_pegs", CampMats.Pine);
            }
            Replace(_filter, ropes.ToMesh("fg_ropes"));
            Replace(_woodFilter, pegs.ToMesh("fg_pegs"));
            _builds++;
        }

        MeshFilter MakePart(string name, Material mat)
        {
            var go = new GameObject(name) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var mf = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return mf;
        }

        static void Replace(MeshFilter mf, Mesh mesh)
        {
            if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
            mf.sharedMesh = mesh;
        }

        /// <summary>the nearest surface below the given spot, searched from
        /// above, leaving out the tent itself</summary>
        Vector3 Ground(Transform root, Vector3 local)
        {
            var w = root.TransformPoint(local);
            var from = w + Vector3.up * 2.5f;
            float best = float.MaxValue;
            var at = w;
            var hits = Physics.RaycastAll(from, Vector3.down, 5f, _mask, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(root)) continue;
                if (h.distance < best) { best = h.distance; at = h.point; }
            }
            return best < float.MaxValue ? at : w;
        }

        static int _mask;

        /// <summary>where the pegs go, in world space</summary>
        internal System.Collections.Generic.List<Vector3> PegsWorld()
        {
            var list = new System.Collections.Generic.List<Vector3>();
            if (KindIndex < 0) return list;
            var root = _nview != null ? _nview.transform : transform.parent;
            foreach (var (_, natural) in TentModel.Ropes(TentKind.All[KindIndex])) list.Add(Ground(root, natural));
            return list;
        }
    }
}
