/*
 * Lets a player give an owned armour piece or weapon the model, icon and tooltip of another item
 * of the same kind. Kind sorts items into matching groups, Refusal and TryApply validate a choice,
 * and TryApply checks ownership through Sources, charges the configured cost and lets SetLook
 * write the look's prefab name and variant into the item's m_customData. VisualPrefab and
 * VisualVariant read that data back with fallbacks, and the Harmony patches route
 * Humanoid.SetupVisEquipment, GetIcon and GetTooltip through them. A prefix and postfix around
 * InventoryGui.DoCrafting move a look from the upgraded item onto the crafted one. Each item's
 * custom data holds all look state, and a static cache holds kind matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Gameplay
{
    // Validation, ownership, the cost and an explicit, optional change of appearance
    // for one of your own equipment pieces.
    public static class Transmorph
    {
        public const string KeyLook    = "zap.feelgood.look";     // look prefab name
        /// <summary>
        /// The variant is stored as a decimal string and parsed back by VisualVariant.
        /// </summary>
        public const string KeyVariant = "zap.feelgood.lookvariant";

        /// <summary>
        /// When off, VisualPrefab ignores stored looks and items show their own model, but SetLook
        /// and upgrades keep the stored data in place.
        /// </summary>
        public static bool Enabled => Cfg.Transmorph != null && Cfg.Transmorph.Value;

        // Skills whose weapons may take another look of the same kind.
        private static readonly HashSet<Skills.SkillType> WeaponSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Blocking,
            Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic, Skills.SkillType.Unarmed, Skills.SkillType.Crossbows,
        };

        public static string Kind(ItemDrop.ItemData item) => item == null ? null : Kind(item.m_shared);

        /// <summary>
        /// Two items may share a look only when these strings are equal. Armour matches by slot
        /// alone, as "armor:Helmet". Weapons match by item type and skill, so a one-handed sword
        /// gives "weapon:OneHandedWeapon:Swords" and never matches a one-handed club. Quest items,
        /// items with a build-piece table and all other types give null and take no part.
        /// </summary>
        public static string Kind(ItemDrop.ItemData.SharedData s)
        {
            if (s == null || s.m_questItem || s.m_buildPieces != null) return null;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "armor:" + s.m_itemType;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    if (!WeaponSkills.Contains(s.m_skillType)) return null;
                    return "weapon:" + s.m_itemType + ":" + s.m_skillType;
                default: return null;
            }
        }

        // One answer for every caller: null when the look may be applied, else the
        // reason key.
        public static string Refusal(ItemDrop.ItemData target, GameObject lookPrefab, int lookVariant)
        {
            // Checks run in order and the first failure decides the returned key.
            if (target == null) return "fg_tm_no_target";
            string kind = Kind(target);
            if (kind == null) return "fg_tm_not_kind";
            var look = lookPrefab != null ? lookPrefab.GetComponent<ItemDrop>() : null;
            if (look == null) return "fg_tm_no_look";
            // The target's kind is known to be non-null here, so a look of no supported kind
            // always fails this test.
            if (Kind(look.m_itemData.m_shared) != kind) return "fg_tm_other_kind";
            if (!HasModel(lookPrefab)) return "fg_tm_no_model";
            return null;
        }

        /// <summary>
        /// Uses what the source currently shows, so a source that already wears another look passes
        /// that look on rather than its own model.
        /// </summary>
        public static string Refusal(ItemDrop.ItemData target, ItemDrop.ItemData source)
        {
            if (source == null) return "fg_tm_no_look";
            if (source == target) return "fg_tm_same";
            return Refusal(target, VisualPrefab(source), VisualVariant(source));
        }

        // A look needs a model to wear: an "attach" or "attach_skin" child.
        public static bool HasModel(GameObject prefab)
        {
            if (prefab == null) return false;
            // Only direct children are examined; deeper descendants named "attach" do not count.
            for (int k = 0; k < prefab.transform.childCount; k++)
            {
                string n = prefab.transform.GetChild(k).name;
                if (n == "attach" || n == "attach_skin") return true;
            }
            return false;
        }

        /// <summary>
        /// Only checks that the key is present, not that it still resolves, so the icon and tooltip
        /// patches also ask VisualPrefab.
        /// </summary>
        public static bool HasLook(ItemDrop.ItemData item)
            => item != null && item.m_customData != null && item.m_customData.ContainsKey(KeyLook);

        // The prefab whose model is shown for the item: its look when one is set and
        // still fits, else its own.
        public static GameObject VisualPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // Most items have no custom data, so this exit avoids any ObjectDB lookup for them.
            if (!Enabled || item.m_customData == null || item.m_customData.Count == 0) return item.m_dropPrefab;
            if (!item.m_customData.TryGetValue(KeyLook, out string name) || string.IsNullOrEmpty(name)) return item.m_dropPrefab;
            GameObject look = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // Back to the item's own model when the stored look no longer resolves or no
            // longer fits.
            if (look == null || item.m_dropPrefab == null || !SameKindCached(item, look)) return item.m_dropPrefab;
            return look;
        }

        // Keyed by (item prefab, look prefab); the cache has no size ceiling.
        private static readonly Dictionary<long, bool> KindCache = new Dictionary<long, bool>();

        /// <summary>
        /// The key puts the item prefab's instance id in the high 32 bits and XORs in the look's id
        /// as an unsigned value, so a negative look id cannot spread sign bits into the high half.
        /// A pair is judged once and the stored answer is reused without another check.
        /// </summary>
        private static bool SameKindCached(ItemDrop.ItemData item, GameObject look)
        {
            long key = ((long)item.m_dropPrefab.GetInstanceID() << 32) ^ (uint)look.GetInstanceID();
            if (KindCache.TryGetValue(key, out bool same)) return same;
            var lk = look.GetComponent<ItemDrop>();
            same = lk != null && Kind(item) != null && Kind(item) == Kind(lk.m_itemData.m_shared) && HasModel(look);
            KindCache[key] = same;
            return same;
        }

        /// <summary>
        /// When VisualPrefab falls back to the item's own prefab, the item's own variant is
        /// returned and any stored variant is ignored; a stored look of the item's own prefab
        /// keeps its stored variant. Otherwise the stored string is parsed: "2" gives 2, "-1"
        /// gives 0 and text that is not a number gives 0.
        /// </summary>
        public static int VisualVariant(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            if (!Enabled || !HasLook(item) || VisualPrefab(item)?.name != item.m_customData[KeyLook]) return item.m_variant;
            return item.m_customData.TryGetValue(KeyVariant, out string v) && int.TryParse(v, out int n) ? Mathf.Max(0, n) : 0;
        }

        // The look's icon for the variant, falling back to the first icon.
        public static Sprite LookIcon(GameObject prefab, int variant)
        {
            var look = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var icons = look != null ? look.m_itemData.m_shared.m_icons : null;
            if (icons == null || icons.Length == 0) return null;
            // An out-of-range variant falls back to the first icon: with 3 icons, variant 5 uses
            // index 0.
            return icons[variant >= 0 && variant < icons.Length ? variant : 0];
        }

        public static string LookName(GameObject prefab)
        {
            var look = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Gives "?" when the prefab is missing or has no ItemDrop.
            return look != null ? Localization.instance.Localize(look.m_itemData.m_shared.m_name) : "?";
        }

        /// <summary>
        /// Writes without validation or payment; TryApply does both first. Picking the item's own
        /// prefab and variant, or a null prefab, removes both keys rather than storing them, so
        /// HasLook turns false again. The owner is redrawn either way.
        /// </summary>
        public static void SetLook(Humanoid owner, ItemDrop.ItemData target, GameObject lookPrefab, int lookVariant)
        {
            if (target == null) return;
            if (lookPrefab == null || (lookPrefab == target.m_dropPrefab && lookVariant == target.m_variant))
            {
                target.m_customData.Remove(KeyLook);
                target.m_customData.Remove(KeyVariant);
            }
            else
            {
                target.m_customData[KeyLook] = lookPrefab.name;
                target.m_customData[KeyVariant] = lookVariant.ToString();
            }
            Refresh(owner);
        }

        public static void ClearLook(Humanoid owner, ItemDrop.ItemData target) => SetLook(owner, target, null, 0);

        // Redraws the worn equipment and notifies the inventory.
        public static void Refresh(Humanoid owner)
        {
            // Rerunning SetupVisEquipment, which the transpiler routes through the look accessors,
            // rebuilds the worn model; Changed lets inventory views redraw icons.
            if (owner == null) return;
            if (owner.m_visEquipment != null) owner.SetupVisEquipment(owner.m_visEquipment, false);
            owner.GetInventory()?.Changed(false, false);
        }

        // The configured cost, resolved against ObjectDB.
        public static List<Piece.Requirement> Cost()
        {
            var reqs = new List<Piece.Requirement>();
            if (ObjectDB.instance == null) return reqs;
            foreach (var r in Pieces.ParseRecipe(Cfg.TransmorphCost.Value, "the transmorph cost"))
            {
                var item = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                if (item == null) { FeelGoodPlugin.Log.LogWarning("Transmorph cost: unknown item '" + r.Item + "'."); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount });
            }
            return reqs;
        }

        /// <summary>
        /// Items are counted by their shared name token. An empty cost passes because All is true
        /// on an empty list.
        /// </summary>
        public static bool CanPay(Player p, List<Piece.Requirement> cost)
            => p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)
                || cost.All(r => p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

        // Nothing is taken with the no-cost cheat or the no-craft-cost world key.
        private static void Pay(Player p, List<Piece.Requirement> cost)
        {
            // Runs only after CanPay has passed in TryApply, so each RemoveItem finds enough
            // items.
            if (p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
            Inventory inv = p.GetInventory();
            foreach (var r in cost) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }

        // Returns null on success, else the reason key. The free path (choosing the
        // item's own look back) costs nothing.
        public static string TryApply(Player p, ItemDrop.ItemData target, GameObject lookPrefab, int lookVariant)
        {
            if (!Enabled) return "fg_tm_off";
            if (p == null || target == null || !p.GetInventory().ContainsItem(target)) return "fg_tm_no_target";
            string refusal = Refusal(target, lookPrefab, lookVariant);
            if (refusal != null) return refusal;
            // Compared with what the item shows now, so choosing the current look again returns a
            // refusal instead of taking the cost a second time.
            if (lookPrefab == VisualPrefab(target) && lookVariant == VisualVariant(target)) return "fg_tm_already";

            bool free = lookPrefab == target.m_dropPrefab && lookVariant == target.m_variant;
            // Sources leaves out the target's current look, and this check runs after the
            // "already" test, so the two refusals never overlap.
            if (!free && !Sources(p, target).Any(s => s.Prefab == lookPrefab && s.Variant == lookVariant)) return "fg_tm_not_owned";
            var cost = free ? new List<Piece.Requirement>() : Cost();
            if (!CanPay(p, cost)) return "fg_tm_cost_missing";
            Pay(p, cost);
            SetLook(p, target, lookPrefab, lookVariant);
            return null;
        }

        // Every item of a supported kind in the inventory: what is worn first, then by
        // grid row and column.
        public static List<ItemDrop.ItemData> Targets(Player p)
        {
            var list = new List<ItemDrop.ItemData>();
            if (p == null) return list;
            foreach (var i in p.GetInventory().GetAllItems()) if (Kind(i) != null && i.m_dropPrefab != null) list.Add(i);
            // OrderByDescending on the bool puts equipped items first; the ordering is stable, so
            // ties keep grid order.
            return list.OrderByDescending(i => i.m_equipped).ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        }

        /// <summary>
        /// Item stays null for looks that come from a known recipe or material rather than from a
        /// carried item.
        /// </summary>
        public struct Source { public GameObject Prefab; public int Variant; public ItemDrop.ItemData Item; }

        // Every equipment piece of the same kind in the inventory (by the look it shows)
        // and, when configured, every equipment prefab whose material or recipe the
        // player knows. Deduplicated by prefab and variant; the target's current look
        // is left out.
        public static List<Source> Sources(Player p, ItemDrop.ItemData target)
        {
            // Entries are deduplicated by "prefab name#variant". The target's current look is
            // added to the key set first so it is never offered. Carried items are scanned before
            // known prefabs, so a look that is both carried and known is listed once, with its
            // Item set.
            var list = new List<Source>();
            string kind = Kind(target);
            if (p == null || kind == null) return list;
            var keys = new HashSet<string> { $"{VisualPrefab(target)?.name}#{VisualVariant(target)}" };
            foreach (var i in p.GetInventory().GetAllItems())
            {
                // ReferenceEquals skips the target itself even when another carried copy is the
                // same kind of item.
                if (ReferenceEquals(i, target) || Kind(i) != kind) continue;
                var prefab = VisualPrefab(i);
                int variant = VisualVariant(i);
                if (prefab == null || !HasModel(prefab) || !keys.Add(prefab.name + "#" + variant)) continue;
                list.Add(new Source { Prefab = prefab, Variant = variant, Item = i });
            }
            if (Cfg.TransmorphKnownSources.Value && ObjectDB.instance != null)
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var item = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (item == null || Kind(item.m_itemData.m_shared) != kind || !HasModel(go)) continue;
                    string rawName = item.m_itemData.m_shared.m_name;
                    // Matched on the raw, unlocalized name token of the item.
                    if (!p.IsMaterialKnown(rawName) && !p.IsRecipeKnown(rawName)) continue;
                    // One entry per icon: a known prefab with 3 icons offers variants 0, 1 and 2,
                    // and one with no icons offers only variant 0.
                    int variants = Mathf.Max(1, item.m_itemData.m_shared.m_icons?.Length ?? 1);
                    for (int v = 0; v < variants; v++)
                        if (keys.Add(go.name + "#" + v)) list.Add(new Source { Prefab = go, Variant = v });
                }
            return list;
        }

        // The kind as shown in menus: the slot, or the skill and the weapon hold.
        public static string KindLabel(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            var s = item.m_shared;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return Lang.T("fg_slot_helmet");
                case ItemDrop.ItemData.ItemType.Chest: return Lang.T("fg_slot_chest");
                case ItemDrop.ItemData.ItemType.Legs: return Lang.T("fg_slot_legs");
                case ItemDrop.ItemData.ItemType.Shoulder: return Lang.T("fg_slot_cape");
                case ItemDrop.ItemData.ItemType.Shield: return Lang.T("fg_tm_kind_shield");
                default:
                    string way = s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? Lang.T("fg_tm_kind_one")
                               : s.m_itemType == ItemDrop.ItemData.ItemType.Bow ? Lang.T("fg_tm_kind_bow") : Lang.T("fg_tm_kind_two");
                    return Localization.instance.Localize("$skill_" + s.m_skillType.ToString().ToLowerInvariant()) + ", " + way;
            }
        }

        // Upgrading replaces the item: the look of the consumed item is remembered
        // before crafting and given to the crafted one afterwards.
        internal struct Carry { public ItemDrop.ItemData Old; public string Look, Variant; public Vector2i Pos; public GameObject Prefab; }

        /// <summary>
        /// Must run before DoCrafting consumes the item. Returns null when nothing is being
        /// upgraded or the item has no look. A missing variant is stored as "0". The prefab and
        /// grid position are kept to find the replacement afterwards.
        /// </summary>
        internal static System.Nullable<Carry> BeforeUpgrade(InventoryGui gui)
        {
            ItemDrop.ItemData old = gui.m_craftUpgradeItem;
            if (old == null || !Transmorph.HasLook(old)) return null;
            old.m_customData.TryGetValue(Transmorph.KeyVariant, out string v);
            return new Carry { Old = old, Look = old.m_customData[Transmorph.KeyLook], Variant = v ?? "0", Pos = old.m_gridPos, Prefab = old.m_dropPrefab };
        }

        internal static void AfterUpgrade(System.Nullable<Carry> carry)
        {
            Player p = Player.m_localPlayer;
            if (!carry.HasValue || p == null) return;
            var c = carry.Value;
            Inventory inv = p.GetInventory();
            if (inv.ContainsItem(c.Old)) return;                                            // cancelled
            // The crafted item is first sought at the old grid cell with the same prefab and no
            // look; if none is found there, any look-free copy of the prefab with a higher quality
            // is used. Example: old quality 2 at (3,1) finds the new quality 3 item at (3,1), or a
            // quality 3 copy placed elsewhere.
            ItemDrop.ItemData made = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab == c.Prefab && i.m_gridPos.x == c.Pos.x && i.m_gridPos.y == c.Pos.y && !Transmorph.HasLook(i))
                                    ?? inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab == c.Prefab && !Transmorph.HasLook(i) && i.m_quality > c.Old.m_quality);
            if (made == null) return;
            // The strings are copied without revalidation; VisualPrefab checks whether the look
            // still fits each time it is read.
            made.m_customData[Transmorph.KeyLook] = c.Look;
            made.m_customData[Transmorph.KeyVariant] = c.Variant;
            Transmorph.Refresh(p);
        }
    }

    // Shows the look in the worn model, the icon and the tooltip, and carries it
    // through an upgrade.
    static class TransmorphPatches
    {
        /// <summary>
        /// Handles used by the transpiler to recognise the field loads and emit the replacement
        /// calls.
        /// </summary>
        static readonly System.Reflection.FieldInfo DropPrefab = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData), "m_dropPrefab");
        static readonly System.Reflection.FieldInfo Variant = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData), "m_variant");
        static readonly System.Reflection.MethodInfo VisualPrefab = HarmonyLib.AccessTools.Method(typeof(Transmorph), nameof(Transmorph.VisualPrefab));
        static readonly System.Reflection.MethodInfo VisualVariant = HarmonyLib.AccessTools.Method(typeof(Transmorph), nameof(Transmorph.VisualVariant));

        /// <summary>
        /// Zero after patching means no field load in SetupVisEquipment was redirected.
        /// </summary>
        internal static int ReplacedReads => SetupVis.Replaced;

        // Every read of m_dropPrefab and m_variant in Humanoid.SetupVisEquipment is
        // replaced with a call to the matching look accessor.
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        static class SetupVis
        {
            /// <summary>
            /// Static, so the count accumulates if the transpiler runs more than once.
            /// </summary>
            internal static int Replaced;

            /// <summary>
            /// An ldfld pops an ItemData reference and pushes the field value. A call to the static
            /// VisualPrefab(ItemData) or VisualVariant(ItemData) pops the same reference and pushes
            /// a GameObject or an int, so the stack stays the same shape. Labels and exception
            /// blocks move to the call, so branches that targeted the old load now land on it.
            /// </summary>
            static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
            {
                foreach (var c in instructions)
                {
                    if (c.opcode == System.Reflection.Emit.OpCodes.Ldfld && c.operand is System.Reflection.FieldInfo f)
                    {
                        if (f == DropPrefab) { Replaced++; yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, VisualPrefab).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                        if (f == Variant) { Replaced++; yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, VisualVariant).MoveLabelsFrom(c).MoveBlocksFrom(c); continue; }
                    }
                    yield return c;
                }
                // Logged only after Harmony has read every instruction from this iterator.
                FeelGoodPlugin.Log.LogInfo($"Transmorph: {Replaced} item reads in Humanoid.SetupVisEquipment go through the look.");
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        static class Icon
        {
            /// <summary>
            /// The game's icon is replaced only when a stored look resolves to a different prefab
            /// or variant that has an icon; the early checks skip all of this for plain items.
            /// </summary>
            static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                if (__instance.m_customData == null || __instance.m_customData.Count == 0 || !Transmorph.HasLook(__instance)) return;
                var look = Transmorph.VisualPrefab(__instance);
                int variant = Transmorph.VisualVariant(__instance);
                if (look == null || (look == __instance.m_dropPrefab && variant == __instance.m_variant)) return;
                var icon = Transmorph.LookIcon(look, variant);
                if (icon != null) __result = icon;
            }
        }

        /// <summary>
        /// This overload is chosen by its parameter list; the Postfix parameter named item binds to
        /// the argument of that name.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class Tooltip
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (item == null || !Transmorph.HasLook(item)) return;
                var look = Transmorph.VisualPrefab(item);
                if (look == null || (look == item.m_dropPrefab && Transmorph.VisualVariant(item) == item.m_variant)) return;
                __result += "\n" + Lang.T("fg_tm_tooltip", Transmorph.LookName(look));
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        static class Upgrade
        {
            /// <summary>
            /// Harmony hands the prefix's out __state to the postfix of the same call, so the look
            /// captured before crafting reaches AfterUpgrade once crafting has run.
            /// </summary>
            static void Prefix(InventoryGui __instance, out System.Nullable<Transmorph.Carry> __state) => __state = Transmorph.BeforeUpgrade(__instance);
            static void Postfix(System.Nullable<Transmorph.Carry> __state) => Transmorph.AfterUpgrade(__state);
        }
    }
}
