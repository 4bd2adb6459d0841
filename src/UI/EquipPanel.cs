/*
 * Moves the inventory grid's equipment row and quiver row into a separate panel beside the
 * player's inventory and lays them out there. A postfix on InventoryGrid.UpdateGui calls Apply
 * after every grid refresh. Apply ignores other grids and hides the panel when the inventory isn't
 * the one EquipSlots describes. Otherwise it builds the panel and its two titles on first use,
 * reparents and positions the row elements, shows only the cells in use, and sizes the backdrop to
 * fit. The panel, titles and per-slot placeholder sprites are kept in static fields and reused on
 * every later call; Build must run before Put, which parents to _panel.
 */
using System;
using FeelGood.Gameplay;
using FeelGood.Quiver;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeelGood.UI
{
    /// <summary>
    /// Shows the inventory's equipment and quiver rows in a side panel next to the player's grid. The grid's own
    /// elements for those rows are moved into the panel, so dragging, tooltips and equip state keep working as for
    /// any other cell.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class EquipPanel_Grid
    {
        /// <summary>
        /// Runs after the game's own UpdateGui, so the layout, tooltips and tints set in Apply are
        /// the last changes made in each refresh.
        /// </summary>
        private static void Postfix(InventoryGrid __instance) => EquipPanel.Apply(__instance);
    }

    internal static class EquipPanel
    {
        /// <summary>
        /// Panel position (column, row) for equipment-row columns 0 to 5: columns 0-2 go down the
        /// left column and 3-5 down the right. For columns 6 and 7 only the column is used; Apply
        /// chooses their row.
        /// </summary>
        private static readonly Vector2Int[] Cell =
        {
            new Vector2Int(0,0), new Vector2Int(0,1), new Vector2Int(0,2),
            new Vector2Int(1,0), new Vector2Int(1,1), new Vector2Int(1,2),
            new Vector2Int(0,3), new Vector2Int(1,3),
        };
        /// <summary>
        /// Localisation keys for the tooltip topic of an empty equipment cell, indexed by column.
        /// </summary>
        private static readonly string[] SlotToken =
        {
            "fg_slot_helmet", "fg_slot_chest", "fg_slot_legs", "fg_slot_cape",
            "fg_slot_utility", "fg_slot_trinket", "fg_slot_old", "fg_slot_old",
        };
        /// <summary>
        /// Items whose icons serve as faint placeholders in empty slots, tried in order. When none of them is in the
        /// object database, the first item of the matching type in <see cref="HintTypes"/> is used.
        /// </summary>
        private static readonly string[][] HintItems =
        {
            new [] { "HelmetLeather", "HelmetBronze" },
            new [] { "ArmorLeatherChest", "ArmorBronzeChest" },
            new [] { "ArmorLeatherLegs", "ArmorBronzeLegs" },
            new [] { "CapeDeerHide", "CapeLinen" },
            new [] { "BeltStrength", "Wishbone" },
            new [] { "TrinketBronzeHealth", "TrinketBronzeStamina" },
            new [] { "ArrowWood", "ArrowFlint" },
        };
        /// <summary>
        /// Parallel to HintItems: index s in both arrays describes the same slot, and index 6 is
        /// the quiver's.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] HintTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket,
            ItemDrop.ItemData.ItemType.Ammo,
        };

        /// <summary>
        /// Columns below this are the regular equipment slots; the same value indexes the quiver
        /// entry in both hint arrays.
        /// </summary>
        private const int QuiverHint = 6;
        /// <summary>
        /// Pad is the inner margin before the first column and after the last row; Header is the
        /// height reserved for a title; Gap is the space between the player panel's overhang and
        /// this panel.
        /// </summary>
        private const float Pad = 10f;
        private const float Header = 30f;
        private const float Gap = 14f;
        /// <summary>
        /// Child name used to find a cell's existing placeholder.
        /// </summary>
        private const string HintName = "fg_slot_hint";

        private static RectTransform _panel;
        private static TMP_Text _title;
        private static TMP_Text _quiverTitle;
        /// <summary>Placeholder sprite per slot, cached once found.</summary>
        private static Sprite[] _hints;

        internal static RectTransform Panel => _panel;

        internal static void Apply(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the player's own grid is handled; every other grid passes through untouched.
            if (gui == null || grid != gui.m_playerGrid) return;
            Inventory inv = grid.m_inventory;

            // The layout requires a grid exactly 8 wide and as tall as the inventory, since
            // Element finds cells at y * width + x.
            bool mine = (EquipSlots.Active && inv == EquipSlots.Inv && grid.m_height == inv.m_height && grid.m_width == EquipSlots.Cells);
            if (!mine)
            {
                if (_panel != null) _panel.gameObject.SetActive(false);
                return;
            }

            // Built lazily on the first qualifying update and reused afterwards.
            if (_panel == null) Build(gui, grid);

            // s is the cell pitch; rows row through qr of the inventory are the ones moved into
            // the panel.
            float s = grid.m_elementSpace;
            int row = EquipSlots.Row;
            int qr = EquipSlots.QuiverRow;

            // Shrink the grid to the player's own rows
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, row * s);

            _title.text = Lang.T("fg_equip_title");
            _quiverTitle.text = Lang.T("fg_quiver_title");

            bool slotsOn = EquipSlots.SlotsOn;
            // Columns 6 and 7 of the equipment row are shown only when they hold an item.
            bool hasSides = EquipSlots.At(6, row) != null || EquipSlots.At(7, row) != null;
            ItemDrop.ItemData qv = QuiverStore.Live(EquipSlots.Owner);
            int capacity = qv != null ? QuiverStore.Capacity(qv) : 0;
            // Cells that still hold something are shown even past the quiver's capacity
            for (int i = 0; i < EquipSlots.Cells; i++)
            {
                // Example: a quiver of capacity 3 with an item still in cell 5 gives a capacity of
                // 6, so the cells in between show as well.
                if (EquipSlots.At(i, qr) != null) capacity = Mathf.Max(capacity, i + 1);
            }

            // Equipment rows to reserve: 3 for the six regular slots, plus one when columns 6-7
            // hold anything. With slots off, only that extra row is reserved, or none.
            int sideRows = slotsOn ? (hasSides ? 4 : 3) : (hasSides ? 1 : 0);
            bool any = sideRows > 0 || capacity > 0;

            // Move any of the extra rows' elements not yet in the panel into it, hidden
            for (int y = row; y <= qr; y++)
            for (int x = 0; x < EquipSlots.Cells; x++)
            {
                var e = Element(grid, y, x);
                // Put with column 0 and top 0 only reparents the element the first time; the loops
                // below set its real position and whether it is shown.
                if (e != null && e.transform.parent != _panel) { Put(e, 0, 0f); e.gameObject.SetActive(false); }
            }

            // Flipped only on change; with nothing to show, the panel stays hidden and layout is
            // skipped.
            if (_panel.gameObject.activeSelf != any) _panel.gameObject.SetActive(any);
            if (!any) return;

            // --- Place: equipment rows first, quiver below them ---
            float top = 0f;
            _title.gameObject.SetActive(sideRows > 0);
            // The title sits 4 units below the panel's top, and the first cell row starts Header
            // (30) units down.
            if (sideRows > 0) { _title.rectTransform.anchoredPosition = new Vector2(0f, -4f); top = Header; }
            for (int x = 0; x < EquipSlots.Cells; x++)
            {
                var e = Element(grid, row, x);
                // Stops at the end of the element list if the grid has fewer cells than expected.
                if (e == null) break;
                bool on = x < QuiverHint ? slotsOn : EquipSlots.At(x, row) != null;
                e.gameObject.SetActive(on);
                if (!on) continue;
                // Example: column 4 maps to Cell (1,1), so it lands in the right column one pitch
                // below the first row. Columns 6 and 7 take row 3 under the regular slots, or row
                // 0 when those are hidden.
                int y = x < QuiverHint ? Cell[x].y : (slotsOn ? 3 : 0);
                Put(e, Cell[x].x, top + y * s);

                var it = EquipSlots.At(x, row);
                var hint = x < QuiverHint ? HintOf(e, x) : null;
                // The equipped marker can appear only in columns 6 and 7, and only for a worn
                // item; columns 0-5 never show it.
                e.m_equiped.enabled = x >= QuiverHint && it != null && it.m_equipped;
                // The placeholder shows only in empty cells.
                if (hint != null) hint.enabled = it == null;
                if (it == null)
                {
                    // An empty cell's tooltip names its slot and adds a general equip hint.
                    e.m_tooltip.m_topic = Lang.T(SlotToken[x]);
                    e.m_tooltip.m_text = Lang.T("fg_equip_hint");
                }
                else if (x >= QuiverHint || !it.m_equipped)
                {
                    // Items sitting here without being worn are dimmed
                    e.m_icon.color = new Color(1f, 1f, 1f, 0.55f);
                }
            }
            // top now points just below the equipment block.
            top += sideRows * s;

            _quiverTitle.gameObject.SetActive(capacity > 0);
            if (capacity > 0)
            {
                // When both sections are shown, an extra 4 units separate them, and the quiver
                // title sits a further 4 units below that.
                if (sideRows > 0) top += 4f;
                _quiverTitle.rectTransform.anchoredPosition = new Vector2(0f, -(top + 4f));
                top += Header;
            }
            for (int x = 0; x < EquipSlots.Cells; x++)
            {
                var e = Element(grid, qr, x);
                if (e == null) break;
                // Cells at or past capacity are hidden; with capacity 0 the whole row is hidden,
                // along with its title.
                bool on = x < capacity;
                e.gameObject.SetActive(on);
                if (!on) continue;

                // Two quiver cells per row: cell 5 goes to column 1 of the third row, at top + 2
                // pitches.
                Put(e, x % 2, top + (x / 2) * s);
                var it = EquipSlots.At(x, qr);
                // Every quiver cell uses the quiver placeholder, index 6.
                var hint = HintOf(e, QuiverHint);
                if (hint != null) hint.enabled = it == null;
                if (it == null)
                {
                    // Tooltip for an empty quiver cell.
                    e.m_tooltip.m_topic = Lang.T("fg_quiver_slot");
                    e.m_tooltip.m_text = Lang.T("fg_quiver_slot_hint");
                }
                else if (qv == null || x >= QuiverStore.Capacity(qv))
                {
                    // Beyond the live quiver's capacity
                    e.m_icon.color = new Color(1f, 1f, 1f, 0.55f);
                }
            }
            // Quiver rows round up: capacity 5 takes (5 + 1) / 2 = 3 rows.
            if (capacity > 0) top += ((capacity + 1) / 2) * s;

            // --- The panel itself ---
            // Right of anything else that reaches past the player panel's right edge
            _panel.anchoredPosition = new Vector2(RightOverhang(gui) + Gap, 0f);
            // backPad is twice Pad, which gives the right side the same margin that Put leaves on
            // the left.
            float backPad = 20f;
            // Width is two column pitches, minus the unused spacing after the last cell, plus
            // backPad: with a pitch of 70 and 64-wide cells, 20 + 140 - 6 = 154. Height is the
            // laid-out content plus Pad, less the same trailing spacing.
            _panel.sizeDelta = new Vector2(
                backPad + 2f * s - (s - ElementSize(grid).x),
                top + Pad - (s - ElementSize(grid).y));
        }

        private static InventoryElement Element(InventoryGrid grid, int y, int x)
        {
            // Elements are stored row by row; an index past the list's end gives null.
            int i = y * grid.m_width + x;
            return i < grid.m_elements.Count ? grid.m_elements[i] : null;
        }

        /// <summary>left = col * space; RectTransform.top = -top - (1 - pivot.y) * height.</summary>
        private static void Put(InventoryElement e, int col, float top)
        {
            var rt = (RectTransform)e.transform;
            // First move only: reparents without keeping world position, anchors the cell to the
            // panel's top-left and hides its binding child.
            if (rt.parent != _panel) { rt.SetParent(_panel, false); rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); var b = rt.Find("binding"); if (b != null) b.gameObject.SetActive(false); }
            var size = rt.rect.size;
            // Spacing is read from the player grid, the only grid Apply works on.
            float sp = InventoryGui.instance.m_playerGrid.m_elementSpace;
            // anchoredPosition places the pivot, so the pivot's share of the size is added back.
            // Example: pivot 0.5, a 64-unit cell, column 1 and pitch 70 give x = 10 + 70 + 32 =
            // 112; at top 30, y = -(30 + 32) = -62.
            rt.anchoredPosition = new Vector2(Pad + col * sp + rt.pivot.x * size.x, -(top + (1f - rt.pivot.y) * size.y));
        }

        /// <summary>How far the player panel's active children reach past its right edge, ignoring anything more than 200 units out.</summary>
        private static float RightOverhang(InventoryGui gui)
        {
            var player = gui.m_player;
            float backRight = player.rect.xMax;
            float right = backRight;
            var corners = new Vector3[4];
            foreach (Transform child in player)
            {
                // The panel itself is skipped; otherwise its own width would push it further right
                // on every update.
                if (child == _panel || !child.gameObject.activeSelf) continue;
                var childRect = child as RectTransform;
                if (childRect == null) continue;
                childRect.GetWorldCorners(corners);
                // Going through world space expresses each child's edge in the player panel's
                // local space, whatever that child's own anchors are.
                float x = player.InverseTransformPoint(corners[2]).x; // top-right, in the same space as the rects
                // Overhangs of 200 units or more are ignored, and the result is 0 when nothing
                // reaches past the edge.
                if (x > right && x < backRight + 200f) right = x;
            }
            return right - backRight;
        }

        private static Image Backdrop(InventoryGui gui)
        {
            // The largest visible wood panel sprite among the player column's children
            Image best = null;
            float bestArea = 0f;
            foreach (var img in gui.m_player.GetComponentsInChildren<Image>(false))
            {
                // Images inside the grid or inside this panel are skipped, so grid cells and a
                // copied backdrop never count.
                if (img.sprite == null
                    || img.transform.IsChildOf(gui.m_playerGrid.m_gridRoot)
                    || (_panel != null && img.transform.IsChildOf(_panel))) continue;
                string n = img.sprite.name;
                // Candidates must be enabled, have alpha of at least 0.5, and use a sprite whose
                // name starts with woodpanel and doesn't contain mask.
                if (!img.enabled || !n.StartsWith("woodpanel") || n.Contains("mask") || img.color.a < 0.5f) continue;
                var r = img.rectTransform.rect;
                float area = r.width * r.height;
                // Strict greater-than keeps the first of equally sized images; the result is null
                // when none qualify.
                if (area > bestArea) { bestArea = area; best = img; }
            }
            return best;
        }

        private static Vector2 ElementSize(InventoryGrid grid)
        {
            var es = grid.m_elements;
            // Falls back to a square one pitch wide when the grid has no elements, which makes the
            // trailing-space corrections in Apply zero.
            return es.Count > 0 ? ((RectTransform)es[0].transform).rect.size : new Vector2(grid.m_elementSpace, grid.m_elementSpace);
        }

        private static void Build(InventoryGui gui, InventoryGrid grid)
        {
            var go = new GameObject("FG_EquipPanel", typeof(RectTransform));
            _panel = (RectTransform)go.transform;
            _panel.SetParent(gui.m_player, false);
            // Anchored at the player panel's top-right with a top-left pivot, so the panel starts
            // at that edge; Apply overwrites this position on every update.
            _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 1f);
            _panel.pivot = new Vector2(0f, 1f);
            _panel.anchoredPosition = new Vector2(Gap, 0f);

            var img = go.AddComponent<Image>();
            var back = Backdrop(gui);
            FeelGoodPlugin.Log.LogInfo("Equipment panel backdrop: " + (back != null ? back.name + " / " + back.sprite?.name : "none"));
            if (back != null)
            {
                // Copies the found image's sprite and draw settings so the panel matches the
                // player panel's own backdrop.
                img.sprite = back.sprite;
                img.type = back.type;
                img.color = back.color;
                img.material = back.material;
                img.pixelsPerUnitMultiplier = back.pixelsPerUnitMultiplier;
            }
            else
            {
                // Plain tinted fill when no backdrop image qualifies.
                img.color = new Color(0.17f, 0.13f, 0.12f, 0.92f);
            }
            img.raycastTarget = true; // swallow clicks on the backdrop so they don't fall through to the world

            // The titles are created after _panel is set, since Title parents to it.
            _title = Title(gui, "title");
            _quiverTitle = Title(gui, "quiver_title");
        }

        private static TMP_Text Title(InventoryGui gui, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_panel, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -4f);
            // Stretches across the panel's top and is 26 units tall (Header - 4).
            rt.sizeDelta = new Vector2(0f, Header - 4f);

            var t = go.AddComponent<TextMeshProUGUI>();
            var src = gui.m_weight;
            // Font, material and colour follow the weight label when it exists; size and alignment
            // are fixed either way.
            if (src != null)
            {
                t.font = src.font;
                t.fontSharedMaterial = src.fontSharedMaterial;
                t.color = src.color;
            }
            t.fontSize = 18f;
            t.alignment = TextAlignmentOptions.Center;
            // The text doesn't take clicks.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Faint placeholder image on the cell's icon frame, created once per cell; aspect-preserved and slightly smaller than the icon.</summary>
        private static Image HintOf(InventoryElement e, int s)
        {
            var found = e.transform.Find(HintName);
            // An existing placeholder is reused, so a cell never gets a second one.
            if (found != null) return found.GetComponent<Image>();

            var sprite = HintSprite(s);
            // With no sprite or icon, nothing is created and null is returned, so the next call
            // tries again.
            if (sprite == null || e.m_icon == null) return null;

            var go = new GameObject(HintName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            var icon = (RectTransform)e.m_icon.transform;
            rt.SetParent(icon.parent, false);
            // Taking the icon's sibling index moves the icon one place later, so the placeholder
            // draws behind it.
            rt.SetSiblingIndex(icon.GetSiblingIndex());
            rt.anchorMin = icon.anchorMin; rt.anchorMax = icon.anchorMax;
            // Copies the icon's anchors, pivot and position so both share one centre.
            rt.pivot = icon.pivot; rt.anchoredPosition = icon.anchoredPosition;
            // Slightly smaller than the icon so it doesn't read as a real item
            rt.sizeDelta = icon.sizeDelta * 0.85f;

            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            // Faint enough to keep the slot's dark-empty tone, visible enough to say which piece goes here
            img.color = new Color(0.85f, 0.8f, 0.7f, 0.16f);
            return img;
        }

        private static Sprite HintSprite(int s)
        {
            // Returns null without caching while the object database is missing.
            if (ObjectDB.instance == null) return null;
            // The cache has one entry per hint slot (seven) and is created on first use; s must be
            // 0 to 6.
            if (_hints == null) _hints = new Sprite[HintItems.Length];
            if (_hints[s] != null) return _hints[s];

            // Named items first
            foreach (var item in HintItems[s])
            {
                // Named prefabs are tried in order; the first one with at least one icon supplies
                // icon 0, which is cached.
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    return _hints[s] = drop.m_itemData.m_shared.m_icons[0];
            }
            // Then any item of the slot's type
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                // Scans the whole object database in its stored order and takes the first item of
                // the slot's type that has an icon.
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_itemType == HintTypes[s]
                    && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    return _hints[s] = drop.m_itemData.m_shared.m_icons[0];
            }
            // Nothing found: no placeholder. Not cached, so a later call looks again
            return null;
        }
    }
}
