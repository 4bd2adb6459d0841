/*
 * Keeps a quiver's arrows and bolts as a base64 inventory package in the quiver's customData, and
 * unpacks them into the player's quiver row while it is worn. Sync drives this on each inventory
 * change: it compares the worn utility item with Materialized, packs the old quiver through
 * Dematerialize, unpacks the new one through Materialize, then moves out anything misplaced in or
 * below the row. Read, Peek and Write encode and decode the package, and Peek caches decoded lists
 * by content string. StackFor, FreeSlot, Space and NextAmmo answer only while Live returns a
 * quiver. MarkLive and SpillPacked tag arrows "id:cell" and record a Spill, which Restore undoes
 * and from which Gather sends arrows home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Gameplay;
using UnityEngine;

namespace FeelGood.Quiver
{
    /// <summary>
    /// Putting arrows in a quiver: a quiver holds its arrows as a hidden nested
    /// inventory in customData.  While it is worn, its arrows are unpacked into
    /// the quiver row of the player's own inventory; taking it off packs them
    /// back into the quiver.
    /// <para>
    /// Materialize / dematerialize is lazy: <see cref="Sync"/> runs it on an
    /// inventory change, not the instant the quiver is worn or taken off.
    /// <see cref="MarkLive"/> and <see cref="SpillPacked"/> tag arrows with the
    /// id of their quiver and their cell, so <see cref="Gather"/> can send them
    /// home and <see cref="Restore"/> can undo the move.
    /// </para>
    /// </summary>
    public static class QuiverStore
    {
        /// <summary>
        /// Read and Peek treat an absent key or an empty string the same way, as an empty quiver.
        /// </summary>
        public const string KeyContent = "zap.feelgood.quiver";     // the packed sack: a B64 of an inventory package
        /// <summary>
        /// Gather matches arrows to quivers by this string alone.
        /// </summary>
        public const string KeyId      = "zap.feelgood.quiverid";   // a stable id shared by a quiver and every copy of it
        /// <summary>
        /// Gather splits at the last colon, so everything before it is the id. Write strips the
        /// mark from every packed copy.
        /// </summary>
        public const string KeyMark    = "zap.feelgood.inquiver";   // on an arrow: "<quiver id>:<cell>" while passing a boundary
        /// <summary>
        /// Write adds columns beyond this when more stacks need a cell than eight.
        /// </summary>
        private const int FillWidth = 8;                            // the sack's width

        /// <summary>The quiver stack whose contents are currently materialized into the player's inventory.</summary>
        internal static ItemDrop.ItemData Materialized;
        /// <summary>Arrows already warned about; cleared on <see cref="Reset"/>.</summary>
        private static readonly HashSet<ItemDrop.ItemData> Warned = new HashSet<ItemDrop.ItemData>();
        /// <summary>The prefab name of the arrow last sent, pinned for <see cref="NextAmmo"/>.</summary>
        internal static string LastAmmo;
        /// <summary>Decoded quivers by content string.</summary>
        private static readonly Dictionary<string, List<ItemDrop.ItemData>> Cache =
            new Dictionary<string, List<ItemDrop.ItemData>>();

        /// <summary>
        /// LastAmmo and Cache survive a Reset. Because Materialized goes null, the next Sync
        /// unpacks the worn quiver again.
        /// </summary>
        internal static void Reset()
        {
            Materialized = null;
            Warned.Clear();
        }

        /// <summary>Does this item belong in a quiver: arrows and bolts.</summary>
        public static bool Fits(ItemDrop.ItemData item)
        {
            // Null, non-Ammo items and any other ammo type are all rejected.
            return item != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && (item.m_shared.m_ammoType == "$ammo_arrows" || item.m_shared.m_ammoType == "$ammo_bolts");
        }

        /// <summary>The strapped-on quiver of <paramref name="p"/>, if its utility item is one.</summary>
        public static ItemDrop.ItemData Worn(Humanoid p)
        {
            // With the quivers option off, nobody wears a quiver, so Live and every row query
            // built on it return nothing.
            if (p == null || !Cfg.Quivers.Value) return null;
            if (QuiverItems.IsQuiver(p.m_utilityItem)) return p.m_utilityItem;
            return null;
        }

        /// <summary>
        /// The quiver whose arrows are really in those rows -- the worn one, but only once
        /// it has been materialized into the player's inventory.  Null for anyone else.
        /// </summary>
        public static ItemDrop.ItemData Live(Humanoid p)
        {
            // The worn quiver must be the same object as Materialized. A quiver that is worn but
            // not yet unpacked by Sync gives null.
            if (p == null || p != EquipSlots.Owner || !EquipSlots.Active || Materialized == null) return null;
            return Worn(p) == Materialized ? Materialized : null;
        }

        /// <summary>How many slots this quiver opens.</summary>
        public static int Capacity(ItemDrop.ItemData quiver)
        {
            return QuiverItems.Capacity(QuiverItems.TierOf(quiver));
        }

        private static Inventory NewBag()
        {
            // A fresh one-row bag FillWidth wide, used only to save and load the package.
            return new Inventory("fg_quiver", null, FillWidth, 1);
        }

        /// <summary>The packed sack of <paramref name="quiver"/>: its stacks and where each one sits.</summary>
        public static List<ItemDrop.ItemData> Read(ItemDrop.ItemData quiver)
        {
            var result = new List<ItemDrop.ItemData>();
            // A missing customData, a missing key and an empty value all give an empty list
            // instead of an error.
            if (quiver?.m_customData == null || !quiver.m_customData.TryGetValue(KeyContent, out var b64) || string.IsNullOrEmpty(b64))
                return result;
            try
            {
                var bag = NewBag();
                // Loading restores each stack's saved grid position, which Materialize and Write
                // use as its preferred column.
                bag.Load(new ZPackage(b64));
                // The stacks are new objects on every call, so callers may move them into another
                // inventory.
                result.AddRange(bag.m_inventory);
            }
            catch (Exception ex)
            {
                // If loading throws, nothing has been added yet, so the quiver reads as empty and
                // its customData is left as it was.
                FeelGoodPlugin.Log.LogWarning("Could not read a quiver's arrows: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// The quiver's stacks, decoded once per content string and cached, so
        /// repeated calls do not build a new Inventory each time.  Treat the
        /// result as read-only.
        /// </summary>
        public static List<ItemDrop.ItemData> Peek(ItemDrop.ItemData quiver)
        {
            if (quiver?.m_customData == null || !quiver.m_customData.TryGetValue(KeyContent, out var b64) || string.IsNullOrEmpty(b64))
                return new List<ItemDrop.ItemData>();
            // The same string always returns the same list instance, so changing it would alter
            // what every later caller sees.
            if (Cache.TryGetValue(b64, out var hit)) return hit;
            // Past 64 entries the whole cache is dropped at once, keeping its size bounded without
            // per-entry eviction.
            if (Cache.Count > 64) Cache.Clear();
            // Because Read returns an empty list on a failed decode, an unreadable package is
            // cached as empty.
            return Cache[b64] = Read(quiver);
        }

        /// <summary>Pack these stacks into <paramref name="quiver"/>.  Never overlapping: a stack already in its cell keeps it, the rest find a free one.</summary>
        public static void Write(ItemDrop.ItemData quiver, List<ItemDrop.ItemData> stacks)
        {
            // Writing nothing removes the key, which Read and Peek then report as an empty quiver.
            if (stacks == null || stacks.Count == 0) { quiver.m_customData.Remove(KeyContent); return; }

            var bag = NewBag();
            var used = new HashSet<int>();
            // Stacks claim cells in order of saved column. Example: columns 2, 2 and 9 become 2, 0
            // and 1, since the second 2 is taken and 9 is out of range.
            foreach (var s in stacks.OrderBy(s => s.m_gridPos.x))
            {
                // The edits below and the saving go to the clone, not to the stack in the caller's
                // list.
                var c = s.Clone();
                c.m_equipped = false;
                c.m_customData.Remove(KeyMark);          // a marker never belongs in the bag
                int x = c.m_gridPos.x;
                if (x < 0 || x >= FillWidth || used.Contains(x))
                {
                    // Finds the leftmost cell of the first eight not yet used.
                    for (x = 0; x < FillWidth && used.Contains(x); x++) { }
                    // When all eight are used, the bag widens by one and the stack takes the new
                    // last column, so no stack is dropped. Nine stacks give width 9.
                    if (x >= FillWidth) { bag.m_width += 1; x = bag.m_width - 1; }
                }
                used.Add(x);
                c.m_gridPos = new Vector2i(x, 0);
                bag.m_inventory.Add(c);
            }
            var pkg = new ZPackage();
            bag.Save(pkg);
            // The new string is also a new key for Peek, so the next Peek decodes it afresh.
            quiver.m_customData[KeyContent] = pkg.GetBase64();
        }

        /// <summary>Give the quiver an id so that marked arrows know which quiver they belong to.</summary>
        public static string IdOf(ItemDrop.ItemData quiver)
        {
            // A missing or empty id is replaced by the first 12 hex digits of a new GUID and
            // stored, so every later call returns the same id.
            if (!quiver.m_customData.TryGetValue(KeyId, out var id) || string.IsNullOrEmpty(id))
                quiver.m_customData[KeyId] = id = Guid.NewGuid().ToString("N").Substring(0, 12);
            return id;
        }

        /// <summary>What the arrows in it weigh, for the item's displayed weight.</summary>
        public static float ContentWeight(ItemDrop.ItemData quiver)
        {
            float w = 0f;
            // Uses Peek, so repeated weight queries decode the package only once per content
            // string. The tier factor scales the summed weight.
            foreach (var s in Peek(quiver)) w += s.GetWeight(-1);
            return w * QuiverItems.ArrowWeightFactor(QuiverItems.TierOf(quiver));
        }

        // ---- Taking the quiver's arrows into the bag ----

        /// <summary>Everything in the bottom row of <paramref name="inv"/>.</summary>
        internal static List<ItemDrop.ItemData> RowItems(Inventory inv)
        {
            // The bottom row of whatever inventory is passed, at index m_height - 1.
            int row = inv.m_height - 1;
            return inv.m_inventory.Where(i => i.m_gridPos.y == row).ToList();
        }

        /// <summary>Strap on: put the quiver's arrows into the quiver row of the player's own inventory.</summary>
        /// <param name="p">The wearer.</param>
        /// <param name="inv">The player's inventory.</param>
        /// <param name="quiver">The freshly worn quiver.</param>
        private static void Materialize(Player p, Inventory inv, ItemDrop.ItemData quiver)
        {
            int row = EquipSlots.QuiverRow;
            int cap = Capacity(quiver);
            // Gives the quiver an id before its arrows go loose, so MarkLive can later tag them
            // with it.
            IdOf(quiver);
            var stacks = Read(quiver);
            // Dropping the package before the arrows are placed means the sack and the row never
            // both hold the same arrows.
            quiver.m_customData.Remove(KeyContent);        // the sack is empty while its arrows are loose in the bag

            foreach (var s in stacks)
            {
                // A stack keeps its saved column if it lies within capacity and is empty.
                // Otherwise it takes the leftmost empty cell below cap. Example: cap 4, saved
                // column 6, cells 0 and 1 full, giving cell 2.
                int x = s.m_gridPos.x;
                if (x < 0 || x >= cap || inv.GetItemAt(x, row) != null)
                    for (x = 0; x < cap && inv.GetItemAt(x, row) != null; x++) { }
                // No cell left within the quiver's capacity: a free bag cell, then the rest of the row, then the row below.
                Vector2i at = x < cap ? new Vector2i(x, row) : EquipSlots.FindFree(inv, false);
                if (at.x < 0)
                    for (x = cap; x < inv.m_width; x++)
                        if (inv.GetItemAt(x, row) == null) { at = new Vector2i(x, row); break; }
                // The last resort is the first cell under the row, which Sync's pass over the rows
                // below treats as misplaced and moves.
                if (at.x < 0) at = new Vector2i(0, row + 1);
                s.m_gridPos = at;
                s.m_equipped = false;
                inv.m_inventory.Add(s);
            }
            // Set only after the arrows are placed, so Live reports this quiver only once its
            // arrows are really in the row.
            Materialized = quiver;
            FeelGoodPlugin.Log.LogInfo($"Quiver on: {stacks.Count} stacks into the quiver row.");
        }

        /// <summary>
        /// Take off: pack the arrows in the quiver row back into the quiver.
        /// </summary>
        internal static void Dematerialize(Player p, Inventory inv, ItemDrop.ItemData quiver)
        {
            // Only the materialized quiver is packed. Any other quiver leaves everything,
            // Materialized included, untouched.
            if (Materialized != quiver) return;
            // Cleared before the check below, so a quiver that has left the inventory is forgotten
            // and its row arrows stay loose.
            Materialized = null;
            if (inv == null || !inv.ContainsItem(quiver)) return;         // the quiver left the bag: nothing to read the row off

            // Only arrows in the row ride home in the sack; an equipped one is unequipped first.
            var riding = RowItems(inv).Where(Fits).ToList();
            // Equipped ammo is unequipped first, so the ammo slot does not point at a stack that
            // is about to leave the inventory.
            foreach (var r in riding)
                if (p.m_ammoItem == r) p.UnequipItem(r, false);

            // Merges with anything already in the sack. Usually that is nothing, because
            // Materialize removed the package.
            var stacks = Read(quiver);
            int cap = Capacity(quiver);
            foreach (var r in riding)
                if (stacks.Count < cap || r.m_gridPos.x < cap) { stacks.Add(r); inv.m_inventory.Remove(r); }
            Write(quiver, stacks);
            // Raised after the removals so listeners see the row already emptied.
            inv.Changed(false, false);
            FeelGoodPlugin.Log.LogInfo($"Quiver off: {stacks.Count} stacks packed into the quiver.");
        }

        /// <summary>
        /// Called on every inventory change.  Materialize / dematerialize follow
        /// m_utilityItem, then anything in the quiver row or below that does not
        /// belong there is moved to a free cell.
        /// </summary>
        internal static bool Sync(Player p, Inventory inv)
        {
            ItemDrop.ItemData worn = Worn(p);
            // A worn quiver counts only if it is in this very inventory.
            if (worn != null && !inv.ContainsItem(worn)) worn = null;

            bool moved = false;
            // The old quiver is packed before any new one is unpacked, so at most one quiver is
            // materialized at a time.
            if (Materialized != null && Materialized != worn)
            {
                Dematerialize(p, inv, Materialized);
                Materialized = null;
                moved = true;
            }
            // Because this follows the packing above, swapping quivers packs the old one and
            // unpacks the new one in a single call.
            if (worn != null && Materialized == null)
            {
                Materialize(p, inv, worn);
                moved = true;
            }

            // Arrows may only live ON a quiver in their row. Anything else that
            // lands here is moved out.
            int row = EquipSlots.QuiverRow;
            // With no quiver worn, want is 0, so every item in the row counts as invalid and is
            // moved out.
            int want = worn != null ? Capacity(worn) : 0;
            // The stack being dragged in the inventory UI is never moved while in hand.
            var dragging = InventoryGui.instance != null ? InventoryGui.instance.m_dragItem : null;
            foreach (var item in inv.m_inventory.ToList())
            {
                bool inRow = item.m_gridPos.y == row;
                bool below = item.m_gridPos.y > row;
                if (!inRow && !below) continue;
                // Invalid if: on the row but not an arrow, or on the row but
                // outside this quiver's capacity, or below the row.
                bool invalid = inRow ? (!Fits(item) || item.m_gridPos.x >= want) : true;
                if (!invalid) continue;
                if (item == dragging) continue;
                // A free cell elsewhere in the inventory is tried first.
                Vector2i target = EquipSlots.FindFree(inv, inv.TopFirst(item));
                // If nothing else is free, an arrow below the row may move up into an empty cell
                // of the quiver row within capacity.
                if (target.x < 0 && below && worn != null && Fits(item))
                    for (int x = 0; x < want; x++)
                        if (inv.GetItemAt(x, row) == null) { target = new Vector2i(x, row); break; }
                // The item stays where it is. Warned keeps the message to once per item until it
                // moves or Reset runs.
                if (target.x < 0)
                {
                    // A full inventory strands the item: warn once, and only
                    // for the local player about something in the quiver row.
                    if (Warned.Add(item) && p == Player.m_localPlayer && inRow)
                        p.Message(MessageHud.MessageType.Center,
                            Lang.T("fg_equip_full", Localization.instance.Localize(item.m_shared.m_name)));
                }
                else
                {
                    item.m_gridPos = target;
                    // Clearing the warning lets a later stranding of the same item warn again.
                    Warned.Remove(item);
                    moved = true;
                }
            }
            // True if a quiver was packed or unpacked or any item was moved.
            return moved;
        }

        /// <summary>The quiver-row stack an arrow of this kind would join.</summary>
        internal static ItemDrop.ItemData StackFor(Inventory inv, string name, int quality, float worldLevel)
        {
            // Answers only for the owner's own inventory while a quiver is live.
            var q = Live(EquipSlots.Owner);
            if (q == null || inv != EquipSlots.Inv) return null;
            int row = EquipSlots.QuiverRow;
            int cap = Capacity(q);
            // Returns the first matching, non-full stack in list order, not necessarily the
            // leftmost. Name, quality and world level must all match.
            foreach (var it in inv.m_inventory)
                if (it.m_gridPos.y == row && it.m_gridPos.x < cap && it.m_shared.m_name == name
                    && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize
                    && it.m_worldLevel == worldLevel)
                    return it;
            return null;
        }

        /// <summary>The first empty cell of the live quiver's row, or (-1, -1).</summary>
        internal static Vector2i FreeSlot(Inventory inv)
        {
            var q = Live(EquipSlots.Owner);
            if (q == null || inv != EquipSlots.Inv) return new Vector2i(-1, -1);
            int row = EquipSlots.QuiverRow;
            int cap = Capacity(q);
            // Scans left to right within capacity only, so cells past cap are never offered.
            for (int x = 0; x < cap; x++)
                if (inv.GetItemAt(x, row) == null) return new Vector2i(x, row);
            return new Vector2i(-1, -1);
        }

        /// <summary>How many more of this arrow fit in the quiver row.</summary>
        internal static int Space(Inventory inv, ItemDrop.ItemData item)
        {
            var q = Live(EquipSlots.Owner);
            // Anything that is not an arrow or bolt gets 0.
            if (q == null || inv != EquipSlots.Inv || !Fits(item)) return 0;
            int row = EquipSlots.QuiverRow;
            int cap = Capacity(q);
            // Example: cap 3, max stack 100, cells empty, same arrow at 40, other arrow: 100 + 60
            // + 0 = 160.
            int s = 0;
            for (int x = 0; x < cap; x++)
            {
                var it = inv.GetItemAt(x, row);
                if (it == null) s += item.m_shared.m_maxStackSize;
                else if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality && it.m_worldLevel == item.m_worldLevel)
                    s += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            }
            return s;
        }

        /// <summary>The arrow an ammo type is sending next out of the quiver: the player's PINNED arrow (LastAmmo) if one is loaded, else the leftmost.</summary>
        internal static ItemDrop.ItemData NextAmmo(Inventory inv, string ammoName, string matchPrefab)
        {
            var q = Live(EquipSlots.Owner);
            if (q == null || inv != EquipSlots.Inv) return null;
            int row = EquipSlots.QuiverRow;
            int cap = Capacity(q);
            ItemDrop.ItemData first = null, pinned = null;
            foreach (var it in inv.m_inventory)
            {
                if (it.m_gridPos.y != row || it.m_gridPos.x >= cap || it.m_shared.m_ammoType != ammoName
                    || it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                // With a prefab to match, only that arrow counts.
                if (matchPrefab != null && (it.m_dropPrefab == null || it.m_dropPrefab.name != matchPrefab)) continue;
                // first ends as the leftmost stack of the requested ammo type.
                if (first == null || it.m_gridPos.x < first.m_gridPos.x) first = it;
                // pinned is the leftmost stack whose prefab is LastAmmo. When present it wins,
                // even over an arrow further left.
                if (LastAmmo != null && it.m_dropPrefab != null && it.m_dropPrefab.name == LastAmmo
                    && (pinned == null || it.m_gridPos.x < pinned.m_gridPos.x)) pinned = it;
            }
            return pinned ?? first;
        }

        // ---- Arrows crossing the quiver boundary ----
        // Arrows about to leave the quiver row, or to be unpacked from a quiver,
        // are marked with their quiver's id and cell, so that they can be sent
        // home by Gather or the move undone by Restore.

        internal sealed class Spill
        {
            /// <summary>
            /// The inventory Restore removes Added arrows from.
            /// </summary>
            public Inventory Inv;
            /// <summary>
            /// Arrows tagged by MarkLive, whose marks Restore clears.
            /// </summary>
            public readonly List<ItemDrop.ItemData> Marked = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Loose arrows SpillPacked unpacked into Inv.
            /// </summary>
            public readonly List<ItemDrop.ItemData> Added  = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Each unpacked quiver paired with its exact former package string.
            /// </summary>
            public readonly List<KeyValuePair<ItemDrop.ItemData, string>> Content = new List<KeyValuePair<ItemDrop.ItemData, string>>();
        }

        /// <summary>
        /// Marks every arrow in the live quiver's row with the quiver's id and its cell.
        /// </summary>
        internal static Spill MarkLive(Player p)
        {
            // With no live quiver an empty Spill is returned, never null, so Restore and
            // SpillPacked still accept it.
            var s = new Spill { Inv = p.m_inventory };
            var q = Live(p);
            if (q == null) return s;
            string id = IdOf(q);
            foreach (var it in RowItems(p.m_inventory).Where(Fits))
            {
                // Only the column is stored, because Gather puts arrows back into the one-row
                // sack.
                it.m_customData[KeyMark] = id + ":" + it.m_gridPos.x;
                s.Marked.Add(it);
            }
            return s;
        }

        /// <summary>Unpacks every packed quiver in the inventory into loose, marked arrows, recording what was done in <paramref name="s"/>.</summary>
        internal static void SpillPacked(Player p, Spill s)
        {
            var inv = p.m_inventory;
            // In an inventory EquipSlots claims, the last two rows are left out of the search.
            // Example: height 6 searches rows 3 down to 0.
            int capZone = EquipSlots.IsOurs(inv) ? inv.m_height - 2 : inv.m_height;
            // Occupied cells, snapshot once; every placed arrow is added to it.
            var taken = new HashSet<Vector2i>(inv.m_inventory.Select(i => i.m_gridPos));
            // Overflow cells start on the first row past the grid and advance left to right,
            // wrapping to the next row.
            int cursorX = 0, cursorY = inv.m_height;
            // A snapshot, because arrows are added to m_inventory inside the loop.
            foreach (var q in inv.m_inventory.ToList())
            {
                // Only quivers with a non-empty package are unpacked.
                if (!QuiverItems.IsQuiver(q) || !q.m_customData.TryGetValue(KeyContent, out var b64) || string.IsNullOrEmpty(b64)) continue;
                string id = IdOf(q);
                foreach (var a in Read(q))
                {
                    // The mark takes the arrow's column in the sack, which Gather reuses as its
                    // home.
                    a.m_customData[KeyMark] = id + ":" + a.m_gridPos.x;
                    a.m_equipped = false;
                    var target = new Vector2i(-1, -1);
                    // Rows are searched from the bottom of the allowed zone upward, leftmost first
                    // within each row.
                    for (int y = capZone - 1; y >= 0 && target.x < 0; y--)
                        for (int x = 0; x < inv.m_width; x++)
                            if (!taken.Contains(new Vector2i(x, y))) { target = new Vector2i(x, y); break; }
                    if (target.x < 0)
                    {
                        while (taken.Contains(new Vector2i(cursorX, cursorY)))
                            if (++cursorX >= inv.m_width) { cursorX = 0; cursorY++; }
                        target = new Vector2i(cursorX, cursorY);
                    }
                    // Recording the cell keeps later arrows from landing on it.
                    taken.Add(target);
                    a.m_gridPos = target;
                    inv.m_inventory.Add(a);
                    s.Added.Add(a);
                }
                // The string is saved before the key is removed, so Restore can put it back
                // exactly.
                s.Content.Add(new KeyValuePair<ItemDrop.ItemData, string>(q, b64));
                // Once unpacked, the arrows exist only loose in the inventory.
                q.m_customData.Remove(KeyContent);
            }
        }

        /// <summary>Undo a spill: the added arrows leave the bag, the marks are cleared and the quivers get their packed content back.</summary>
        internal static void Restore(Spill s)
        {
            if (s == null) return;
            foreach (var a in s.Added) s.Inv.m_inventory.Remove(a);
            foreach (var m in s.Marked) m.m_customData.Remove(KeyMark);
            // Each quiver gets back its exact former string, so its arrows come back as they were.
            foreach (var kv in s.Content) kv.Key.m_customData[KeyContent] = kv.Value;
        }

        /// <summary>Sends every marked arrow back into the quiver whose id it carries; arrows whose quiver is gone stay in the bag.</summary>
        internal static void Gather(Player p)
        {
            // Reset first, so the next Sync unpacks the worn quiver again after the arrows are
            // home.
            Reset();
            var inv = p.m_inventory;
            // Items whose customData is null are skipped.
            var marked = inv.m_inventory.Where(i => i.m_customData != null && i.m_customData.ContainsKey(KeyMark)).ToList();
            if (marked.Count == 0) return;
            var quivers = inv.m_inventory.Where(QuiverItems.IsQuiver).ToList();
            var contents = new Dictionary<ItemDrop.ItemData, List<ItemDrop.ItemData>>();
            int routed = 0, orphaned = 0;
            foreach (var a in marked)
            {
                string mark = a.m_customData[KeyMark];
                // The mark is removed from every marked arrow, including those whose quiver is
                // gone.
                a.m_customData.Remove(KeyMark);
                int sep = mark.LastIndexOf(':');
                string id = sep > 0 ? mark.Substring(0, sep) : mark;
                // Example: "abc:3" gives id "abc" and home 3. A mark with no colon, or one only at
                // its start, is used whole as the id with home 0.
                int home = sep > 0 && int.TryParse(mark.Substring(sep + 1), out var hx) ? hx : 0;
                // Only quivers in this inventory are searched. Copies sharing an id send the arrow
                // to the first one in list order.
                var target = quivers.FirstOrDefault(q => q.m_customData.TryGetValue(KeyId, out var x) && x == id);
                if (target == null) { orphaned++; continue; }            // the quiver is gone: the arrow just stays put
                // Each quiver is read once and its list collects every arrow routed to it.
                if (!contents.TryGetValue(target, out var list)) contents[target] = list = Read(target);
                a.m_gridPos = new Vector2i(home, 0);                     // Write repacks the sack anyway
                list.Add(a);
                inv.m_inventory.Remove(a);
                routed++;
            }
            // One Write per quiver, after all routing. Write's cell handling separates arrows that
            // share a home column.
            foreach (var kv in contents) Write(kv.Key, kv.Value);
            // Raised whenever any marked arrow was found, even if every one was orphaned.
            inv.Changed(false, false);
            FeelGoodPlugin.Log.LogInfo($"Quivers loaded: {routed} stacks back into {contents.Count} quivers, {orphaned} without their quiver stay in the bag.");
        }
    }
}
