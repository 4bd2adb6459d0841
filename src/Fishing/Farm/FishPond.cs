/*
 * A placed pond keeps its fish and food as one serialized PondState string on its ZDO under Key.
 * The ZDO owner ticks it every two seconds, advancing breeding and growth with config-derived
 * settings. The owner also handles add, feed and take requests: each re-parses the stored text,
 * changes it, writes it back and answers the asker with a routed reply. Clients take the item out
 * of their own inventory before asking, and the reply handler gives back refused or taken items,
 * or drops them if the inventory is full. Hover text and visuals read a cached parse. Two Harmony
 * patches register the reply handler at game start and spill the contents when the piece is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using FeelGood.Fishing.Bait;

namespace FeelGood.Fishing.Farm
{
    /// <summary>
    /// One pen with its fish in it. Tapping takes ONE FISH out at a time.
    ///
    /// The outcome is decided on the owner of the pond and the clients ask it, so nobody dupes
    /// anything from a laggy interface. The reply is routed back to the asking player.
    /// </summary>
    public class FishPond : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Also serves as the localisation key for the hover name.
        /// </summary>
        public const string Key = "fg_pond";
        const string RpcAdd = "FG_PondAdd", RpcFeed = "FG_PondFeed", RpcTake = "FG_PondTake",
                      RpcReply = "FG_PondReply";
        /// <summary>
        /// Every pond joins in Awake, even one without a ZDO, and leaves in OnDestroy; Under scans
        /// this list and skips invalid entries.
        /// </summary>
        public static readonly List<FishPond> All = new List<FishPond>();

        internal ZNetView m_nview;
        /// <summary>
        /// Starts at zero, so the first owner Update ticks at once.
        /// </summary>
        float _nextTick;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            All.Add(this);
            // Without a ZDO no handlers or look component are set up, but the pond stays in All.
            if (m_nview == null || m_nview.GetZDO() == null) return;
            m_nview.Register<string, int>(RpcAdd, RPC_Add);
            m_nview.Register<string, int, float>(RpcFeed, RPC_Feed);
            m_nview.Register<bool, bool>(RpcTake, RPC_Take);
            _look = gameObject.AddComponent<PondFishLook>();
        }

        void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Travels over the network as an int and is cast back in RPC_Reply, so both ends must keep
        /// this order.
        /// </summary>
        public enum Reply { Added, Full, Fed, Took, Nothing, Off, TookByNet }
        /// <summary>
        /// Static and shared by all ponds: holds whatever reply this client received last, from any
        /// pond.
        /// </summary>
        internal static Reply? LastReply;
        internal static string LastReplyItem;

        /// <summary>The settings come from the config, not from placement, which is what lets you
        /// change the rules on a live pond.</summary>
        public static PondSettings Settings() => new PondSettings
        {
            Capacity = FishingCfg.PondCapacity.Value,
            BreedSeconds = FishingCfg.PondBreedDays.Value * 1800d,
            GrowSeconds = FishingCfg.PondGrowDays.Value * 1800d,
            MaxSize = FishingCfg.PondMaxSize.Value,
            FoodCap = FishingCfg.PondFoodCap.Value
        };

        /// <summary>
        /// Without ZNet the time is zero.
        /// </summary>
        static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

        PondState _cache = new PondState();
        public PondState State
        {
            get
            {
                // An invalid view reads as empty text.
                string t = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(Key, "") : "";
                // The cache is keyed on the exact stored text. _cacheText starts null, so the
                // first read always parses, even when the text is empty; later reads re-parse only
                // when the ZDO string changes.
                if (t != _cacheText) { _cacheText = t; _cache = PondState.Parse(t); }
                return _cache;
            }
        }
        string _cacheText;

        /// <summary>The owner's own copy, for writing: <see cref="State"/> is a cache, and a
        /// cache-based read-modify-write on the server loses catches.</summary>
        PondState Fresh() => PondState.Parse(m_nview.GetZDO().GetString(Key, ""));

        PondFishLook _look;

        void Write(PondState s)
        {
            string t = s.Serialize();
            // Ticks that change nothing leave the ZDO value untouched.
            if (t != m_nview.GetZDO().GetString(Key, "")) m_nview.GetZDO().Set(Key, t);
        }

        void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // Only the owner advances the pond; other peers just render what the owner writes.
            if (m_nview.IsOwner() && Time.time >= _nextTick)
            {
                _nextTick = Time.time + 2f;
                Tick();
            }
            // Visuals use the cached State on every peer, not a fresh parse.
            _look?.Show(State);
        }

        internal PondEvents Tick()
        {
            var s = Fresh();
            // With the switch off, Hold only stamps the time and returns no events.
            var ev = FishingCfg.Pond.Value ? s.Advance(Now(), Settings()) : Hold(s);
            Write(s);
            // Logs only when at least one fish was born or grew.
            if (ev.Born + ev.Grown > 0) FeelGoodPlugin.Log.LogInfo(
                $"[pond] {transform.position:F0}: {ev.Born} born, {ev.Grown} grown, {s.Total} fish, food {s.Food:0.#}");
            return ev;
        }

        /// <summary>With the switch off the clock still moves on, or every pond in the world rolls
        /// a decade of breeding into the minute it comes back on.</summary>
        static PondEvents Hold(PondState s)
        {
            s.Time = Now();
            // Zero born and zero grown, so Tick logs nothing.
            return default;
        }

        // ------------------------------------------------------------------ server

        void RPC_Add(long sender, string prefab, int size)
        {
            // A peer that is not the owner drops the request without replying.
            if (!m_nview.IsOwner()) return;
            var s = Fresh();
            // Advancing first means the capacity check counts fish born since the last tick.
            if (FishingCfg.Pond.Value) s.Advance(Now(), Settings());
            // With the pond switched off, say no and send the fish back: eating it would lose it.
            // The sender removed it already; this gives back, and the reason says why, instead of
            // an opaque "full".
            var r = !FishingCfg.Pond.Value ? Reply.Off
                : s.Add(prefab, size, Settings()) ? Reply.Added : Reply.Full;
            // Written even on Off or Full, because Advance may already have changed the state.
            Write(s);
            // The fish's size rides in amount, so a refused fish comes back at the same quality.
            Answer(sender, r, prefab, size);
        }

        void RPC_Feed(long sender, string bait, int units, float each)
        {
            if (!m_nview.IsOwner()) return;
            var s = Fresh();
            // Stays zero when the pond is off, so all units go back.
            int used = 0;
            if (FishingCfg.Pond.Value)
            {
                s.Advance(Now(), Settings());
                // Feed reports how many units were eaten: sending 10 with 7 eaten returns 3 with a
                // Fed reply.
                used = s.Feed(units, each, Settings());
            }
            Write(s);
            Answer(sender, FishingCfg.Pond.Value ? Reply.Fed : Reply.Off, bait, units - used);
        }

        void RPC_Take(long sender, bool keepPair, bool byNet)
        {
            if (!m_nview.IsOwner()) return;
            var s = Fresh();
            if (FishingCfg.Pond.Value) s.Advance(Now(), Settings());
            // keepPair comes from the asker: plain Use sends true, alt plus Use sends false.
            var taken = s.Take(keepPair, null);
            Write(s);
            // Nothing taken gives an empty item name and zero amount.
            if (taken == null) { Answer(sender, Reply.Nothing, "", 0); return; }
            Answer(sender, byNet ? Reply.TookByNet : Reply.Took, taken.Value.prefab, taken.Value.size);
        }

        /// <summary>
        /// The pond position goes along so the asker can splash and drop at the pond, not at their
        /// feet.
        /// </summary>
        void Answer(long sender, Reply r, string item, int amount)
        {
            // The reply is to ONE player's action, so it goes to that player.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply,
                new object[] { (int)r, item ?? "", amount, transform.position + Vector3.up * 0.64f });
        }

        /// <summary>The pond is being taken down. Everything that is in it lands on the ground
        /// instead of vanishing with it.</summary>
        internal void SpillAll()
        {
            // Only the owner spills, so a destroy seen by several peers drops the contents once.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            var s = Fresh();
            if (FishingCfg.Pond.Value) s.Advance(Now(), Settings());
            var at = transform.position + Vector3.up * 0.6f;
            // Each fish drops as its own stack of one, with its size as quality.
            foreach (var k in s.Kinds)
                foreach (int z in k.Sizes) Drop(k.Prefab, 1, z, at);
            // The tiny slack keeps float error from losing a unit: 2.9995 floors to 3, but 2.5
            // still gives 2.
            int bait = Mathf.FloorToInt(s.Food + 0.001f);
            if (bait > 0) Drop("FishingBait", bait, 1, at);
            // Cleared after dropping, so a second call finds nothing to spill.
            m_nview.GetZDO().Set(Key, "");
            FeelGoodPlugin.Log.LogInfo($"[pond] taken down: {s.Total} fish and {bait} bait spilled.");
        }

        internal static void Drop(string prefab, int stack, int quality, Vector3 at)
        {
            var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // An unknown prefab or a drop without ItemDrop produces nothing.
            if (pre == null) return;
            // Scatters the drop up to 0.6 m around the point on the ground plane.
            var off = UnityEngine.Random.insideUnitCircle * 0.6f;
            var d = UnityEngine.Object.Instantiate(pre, at + new Vector3(off.x, 0, off.y),
                                                   Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
            var it = d.GetComponent<ItemDrop>();
            if (it == null) return;
            it.SetStack(Mathf.Max(1, stack));
            // Quality is set and saved only above 1; at 1 the prefab default stands.
            if (quality > 1) { it.SetQuality(quality); it.Save(); }
        }

        // ------------------------------------------------------------------ player side

        public string GetHoverName() => Lang.T(Key);
        public float GetHoverOffset() => 0.0f;

        public string GetHoverText()
        {
            if (m_nview == null || !m_nview.IsValid()) return "";
            var sb = new StringBuilder(GetHoverName());
            if (!FishingCfg.Pond.Value)
            { sb.Append("\n").Append(Lang.T("fg_pond_off")); return Localization.instance.Localize(sb.ToString()); }
            // Without access the hover shows only the name and the no-access line.
            if (!PrivateArea.CheckAccess(transform.position, 0, false, false))
                return Localization.instance.Localize(sb.Append("\n$piece_noaccess").ToString());

            var s = State;
            var set = Settings();
            sb.Append($"\n[<color=yellow><b>$KEY_Use</b></color>] {Lang.T("fg_pond_take")}");
            sb.Append($"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] {Lang.T("fg_pond_takepair")}");
            sb.Append($"\n{Lang.T("fg_pond_hint")}");
            sb.Append($"\n{Lang.T("fg_pond_count", s.Total, set.Capacity)}");
            foreach (var k in s.Kinds)
            {
                string name = FishName(k.Prefab);
                // One size shows alone; a spread shows as lowest to highest.
                int lo = k.Sizes.Min(), hi = k.Sizes.Max();
                string sizes = lo == hi ? Lang.T("fg_pond_size1", lo) : Lang.T("fg_pond_sizes", lo, hi);
                sb.Append($"\n  {name} ×{k.Count}  {sizes}");
                double soon = s.NextBirthIn(k, set);
                // Fewer than two of a kind is marked lonely; otherwise the next birth shows only
                // when NextBirthIn is non-negative.
                if (k.Count < 2) sb.Append($"  {Lang.T("fg_pond_lonely")}");
                else if (soon >= 0) sb.Append($"  {Lang.T("fg_pond_next", Clock(soon))}");
            }
            // && binds before ||, so this reads as: some kind has a pair and there is room, or
            // some fish is below MaxSize.
            bool growable = s.Kinds.Any(k => k.Count >= 2) && s.Total < set.Capacity
                         || s.Kinds.Any(k => k.Sizes.Any(z => z < set.MaxSize));
            // Food is floored with the same slack used when spilling, and the cap is rounded.
            string food = Lang.T("fg_pond_food", Mathf.FloorToInt(s.Food + 0.001f), Mathf.RoundToInt(set.FoodCap));
            // The hungry warning needs less than one unit of food, something able to breed or
            // grow, and at least one fish.
            if (s.Food < 1f && growable && s.Total > 0)
                food = $"<color=#ff8040>{food}  {Lang.T("fg_pond_hungry")}</color>";
            sb.Append("\n").Append(food);
            if (s.Total >= set.Capacity) sb.Append($"\n{Lang.T("fg_pond_full")}");
            return Localization.instance.Localize(sb.ToString());
        }

        static string Clock(double seconds)
        {
            // Under 90 s shows "soon". Under two hours it shows minutes rounded up, so 125 s gives
            // 3. Otherwise it shows hours to one decimal, so 9000 s gives 2.5.
            if (seconds < 90) return Lang.T("fg_pond_soon");
            if (seconds < 7200) return Lang.T("fg_pond_min", Mathf.CeilToInt((float)(seconds / 60)));
            return Lang.T("fg_pond_hours", (seconds / 3600).ToString("0.#"));
        }

        internal static string FishName(string prefab)
        {
            var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var fish = pre != null ? pre.GetComponent<Fish>() : null;
            // Prefers the Fish name, then the ItemDrop shared name; with neither, the raw prefab
            // name is returned.
            string n = fish != null ? fish.m_name : pre?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            return n == null ? prefab : Localization.instance.Localize(n);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's single press counts; held repeats are ignored.
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            if (!FishingCfg.Pond.Value)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_off")); return false;
            }
            // Outside an allowed area nothing is requested.
            if (!PrivateArea.CheckAccess(transform.position, 0, true, false)) return false;
            AskTake(keepPair: !alt, byNet: false);
            return true;
        }

        /// <summary>The question on its own. The reply is routed, so it finds the asker wherever
        /// they are.</summary>
        internal void AskTake(bool keepPair, bool byNet)
        {
            // Nothing changes locally; the result arrives later in RPC_Reply.
            m_nview.InvokeRPC(RpcTake, keepPair, byNet);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player p) || p != Player.m_localPlayer || item?.m_dropPrefab == null) return false;
            if (!FishingCfg.Pond.Value)
            {
                p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_off")); return true;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0, true, false)) return true;
            var s = State;
            var set = Settings();

            if (item.m_dropPrefab.GetComponent<Fish>() != null)
            {
                // This is a client-side pre-check against the cached state; the owner checks again
                // in Add and answers Full, which returns the fish.
                if (s.Total >= set.Capacity)
                { p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_full")); return true; }
                string prefab = item.m_dropPrefab.name;
                int q = item.m_quality;
                // The fish leaves the inventory before the request; if removal fails, nothing is
                // sent.
                if (!p.GetInventory().RemoveOneItem(item)) return true;
                m_nview.InvokeRPC(RpcAdd, prefab, q);
                return true;
            }

            float each = BaitItems.FoodValue(item);
            if (each > 0)
            {
                // For example, with FoodCap 20, Food 14.5 and each 2: floor(5.501 / 2) = 2 units
                // fit.
                int room = Mathf.FloorToInt((set.FoodCap - s.Food + 0.001f) / each);
                if (room <= 0) { p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_fedfull")); return true; }
                // At most ten units per use, and never more than the stack holds.
                int n = Mathf.Min(room, item.m_stack, 10);
                string prefab = item.m_dropPrefab.name;
                // Removed before the request; whatever the owner does not eat comes back in the
                // Fed reply.
                p.GetInventory().RemoveItem(item, n);
                m_nview.InvokeRPC(RpcFeed, prefab, n, each);
                return true;
            }
            p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_what"));
            return true;
        }

        /// <summary>
        /// Runs on the asking client; sender is the owner's peer.
        /// </summary>
        static void RPC_Reply(long sender, int code, string item, int amount, Vector3 at)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Recorded before the switch, for any reply code.
            LastReply = (Reply)code; LastReplyItem = item;
            switch ((Reply)code)
            {
                case Reply.Added:
                    p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_added", FishName(item)));
                    Splash(at);
                    break;
                case Reply.Full:
                case Reply.Off:
                    // A fish comes back as one of its size; bait (feeding an off pond) as its count.
                    if ((ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item) : null)?.GetComponent<Fish>() != null) Give(p, item, 1, amount, at);
                    else Give(p, item, amount, 1, at);
                    p.Message(MessageHud.MessageType.Center,
                        code == (int)Reply.Full ? Lang.T("fg_pond_full") : Lang.T("fg_pond_off"));
                    break;
                case Reply.Fed:
                    if (amount > 0) Give(p, item, amount, 1, at);   // could not all be eaten
                    p.Message(MessageHud.MessageType.Center,
                        amount > 0 ? Lang.T("fg_pond_fedfull") : Lang.T("fg_pond_fed"));
                    Splash(at);
                    break;
                case Reply.Took:
                case Reply.TookByNet:
                    // The taken fish arrives as one item with its pond size as quality.
                    Give(p, item, 1, amount, at);
                    Splash(at);
                    // The same greeting the rod gives, for the same haul. The skill moves with a
                    // net catch too — a net does use fishing.
                    if ((Reply)code == Reply.TookByNet) p.RaiseSkill(Skills.SkillType.Fishing);
                    p.Message(MessageHud.MessageType.Center,
                              Localization.instance.Localize("$msg_fishing_catched " + FishName(item)));
                    break;
                case Reply.Nothing:
                    p.Message(MessageHud.MessageType.Center, Lang.T("fg_pond_none"));
                    break;
            }
        }

        static void Give(Player p, string prefab, int stack, int quality, Vector3 at)
        {
            // An unknown prefab or a stack of zero or less gives nothing.
            if ((ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null) == null || stack <= 0) return;
            // The item's quality is the fish's SIZE, so it has to arrive with the value it had in
            // the pond — left at 1 an old fish is the same item as a young one.
            if (p.GetInventory().AddItem(prefab, stack, Mathf.Max(1, quality), 0, 0L, "") == null)
            {
                // Network items the server already removed: dropping beats losing them.
                Drop(prefab, stack, quality, at + Vector3.up * 0.3f);
                // A message still tells the player the inventory was full.
                p.Message(MessageHud.MessageType.TopLeft, "$inventory_full");
            }
        }

        static void Splash(Vector3 at)
        {
            // Borrows the jump effect from the Fish1 prefab; if that prefab or component is
            // absent, there is no splash.
            var fish = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Fish1")?.GetComponent<Fish>() : null;
            fish?.m_jumpEffects.Create(at - Vector3.up * 0.3f, Quaternion.identity, null, 1f, -1);
        }

        /// <summary>The nearest pond whose pen holds a point, with some slack.</summary>
        public static FishPond Under(Vector3 point, float slack)
        {
            FishPond best = null;
            float bestD = float.MaxValue;
            foreach (var pond in All)
            {
                // Skips destroyed entries and ponds without a valid view.
                if (pond == null || pond.m_nview == null || !pond.m_nview.IsValid()) continue;
                float d = Utils.DistanceXZ(point, pond.transform.position);
                // Uses horizontal distance within WaterRadius plus slack, plus a 3 m vertical
                // window; the closest match wins.
                if (d > PondModel.WaterRadius + slack) continue;
                if (Mathf.Abs(point.y - pond.transform.position.y) > 3f) continue;
                if (d < bestD) { best = pond; bestD = d; }
            }
            return best;
        }

        /// <summary>The reply is routed to players, so it is registered once when the game starts.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        static class RegisterRouted
        {
            static void Postfix()
            {
                // Registered only when the routed RPC system exists at game start.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.Register<int, string, int, Vector3>(RpcReply, RPC_Reply);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        static class SpillOnDestroy
        {
            static void Prefix(WearNTear __instance)
            {
                // As a prefix it runs before the piece goes away, while the ZDO still holds the
                // contents.
                var pond = __instance != null ? __instance.GetComponent<FishPond>() : null;
                if (pond != null) pond.SpillAll();
            }
        }
    }
}
