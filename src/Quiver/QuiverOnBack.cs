/*
 * Places the quiver model on the player's back and patches the game so that a worn quiver works.
 * The patches return the materialized quiver's row to the item on unequip, sync the slots and
 * record the last ammo on equip, and serve ammo from the quiver first. They also add stored
 * contents to a loose quiver's weight, lighten arrows in the worn row, scale the draw stamina
 * drain and mark pickups that may go into the quiver. Quiver_Slots and QuiverPanelRules answer
 * stacking, free-slot and drop questions from that state. The shared state is in QuiverStore and
 * EquipSlots, and the inventory patches act only on EquipSlots.Owner or on inventories that
 * EquipSlots.IsOurs accepts.
 */
using FeelGood.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Quiver
{
    /// <summary>
    /// The quiver on the player's back. The model is attached to a bone and
    /// placed at run time relative to the character, with <c>Offset</c> and
    /// <c>Lean</c> setting where and how it hangs.
    /// </summary>
    public class QuiverOnBack : MonoBehaviour
    {
        /// <summary>
        /// AddOne names the back anchor "attach_" plus this bone name.
        /// </summary>
        public const string Bone = "Spine2";

        /// <summary>Where the quiver hangs on the back, in the character's own
        /// frame: to the left, down the spine and back off the torso.</summary>
        public static Vector3 Offset = new Vector3(-0.13f, -0.34f, -0.17f);

        /// <summary>The quiver's tilt on the back.</summary>
        public static Vector3 Lean = new Vector3(-8f, 0f, -28f);

        /// <summary>
        /// Placed once on Start; changes made to Offset or Lean later only show after Place is
        /// called again.
        /// </summary>
        private void Start() => Place();

        internal void Place()
        {
            // The anchor is the grandparent, which in AddOne's layout is the object above
            // "attach_"; without one nothing is moved.
            Transform anchor = transform.parent != null ? transform.parent.parent : null;
            if (anchor == null) return;

            // The VisEquipment holder's frame is used when there is one, otherwise the hierarchy
            // root, so the tilt follows the character and not the bone's own rotation.
            var vis = GetComponentInParent<VisEquipment>();
            Transform frame = vis != null ? vis.transform : anchor.root;

            transform.position = anchor.position + frame.TransformDirection(Offset);
            transform.rotation = frame.rotation * Quaternion.Euler(Lean);

            // Cancels the parent's scale: a parent lossyScale.x of 0.5 gives a local scale of 2,
            // which leaves the world size at 1. Only x is read, and the 0.0001 floor avoids
            // division by zero.
            float scale = Mathf.Max(0.0001f, transform.parent.lossyScale.x);
            transform.localScale = Vector3.one / scale;
        }
    }

    /// <summary>
    /// Taking the materialized quiver off puts whatever was in its row back
    /// into the quiver item.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class Quiver_Unequip
    {
        /// <summary>
        /// Acts only on the owner's materialized quiver, after the vanilla unequip has run.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || item != QuiverStore.Materialized
                || __instance != EquipSlots.Owner) return;
            QuiverStore.Dematerialize((Player)__instance, __instance.m_inventory, item);
        }
    }

    /// <summary>
    /// Putting a quiver on syncs the equipment slots, except while the player
    /// is loading; equipping ammunition remembers which one it was.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Quiver_Equip
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Failed equips, null items and other characters are ignored.
            if (!__result || item == null || __instance != EquipSlots.Owner) return;

            // Putting one on brings the quiver row into being.
            if (QuiverItems.IsQuiver(item))
            {
                var player = __instance as Player;
                // The sync is skipped while the player is loading.
                if (player == null || !player.m_isLoading) EquipSlots.Sync();
                return;
            }

            // Remember the last ammunition equipped.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && item.m_dropPrefab != null)
                QuiverStore.LastAmmo = item.m_dropPrefab.name;
        }
    }

    /// <summary>
    /// Quiver arrows first; when the quiver has none that match, the
    /// vanilla answer stands.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
    internal static class Quiver_Ammo
    {
        /// <summary>
        /// Returning true lets the vanilla lookup run; returning false with __result set skips it.
        /// </summary>
        private static bool Prefix(Inventory __instance, string ammoName,
                                   string matchPrefabName, ref ItemDrop.ItemData __result)
        {
            if (!EquipSlots.IsOurs(__instance)) return true;
            // When the quiver has no matching arrow this is null, and vanilla then searches the
            // whole inventory.
            ItemDrop.ItemData ammo = QuiverStore.NextAmmo(__instance, ammoName, matchPrefabName);
            if (ammo == null) return true;
            __result = ammo;
            return false;
        }
    }

    /// <summary>
    /// A quiver that is not worn carries the weight of the arrows stored in it.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    internal static class Quiver_Weight
    {
        /// <summary>
        /// The custom data key is checked first and then the tier, and the stored contents' weight
        /// is added to the vanilla result.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // Only items carrying stored quiver contents.
            if (__instance.m_customData == null
                || !__instance.m_customData.ContainsKey(QuiverStore.KeyContent)) return;
            if (!QuiverItems.IsQuiver(__instance)) return;
            __result = __result + QuiverStore.ContentWeight(__instance);
        }
    }

    /// <summary>
    /// Arrows in the worn quiver's row weigh less, by the tier's arrow
    /// weight reduction.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
    internal static class Quiver_TotalWeight
    {
        /// <summary>
        /// Example: factor 0.6 and an arrow stack weighing 5 in the quiver row removes 5 * 0.4 = 2.
        /// Only row items that pass Fits count, and Max keeps the total from going below zero.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            if (!EquipSlots.IsOurs(__instance)) return;
            ItemDrop.ItemData quiver = QuiverStore.Live(EquipSlots.Owner);
            if (quiver == null) return;
            float factor = QuiverItems.ArrowWeightFactor(QuiverItems.TierOf(quiver));
            if (factor >= 1f) return;

            int row = EquipSlots.QuiverRow;
            float removed = 0f;
            foreach (ItemDrop.ItemData other in __instance.m_inventory)
                if (other.m_gridPos.y == row && QuiverStore.Fits(other))
                    removed += other.GetWeight() * (1f - factor);
            __instance.m_totalWeight = Mathf.Max(0f, __instance.m_totalWeight - removed);
        }
    }

    /// <summary>
    /// Drawing a held weapon costs less stamina while a quiver is worn — the
    /// vanilla number, times the tier's factor.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
    internal static class Quiver_DrawStamina
    {
        /// <summary>
        /// Only for the local player and only for an item held in either hand; a drain of zero or
        /// less is returned unchanged.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null || __result <= 0f
                || (p.m_rightItem != __instance && p.m_leftItem != __instance)) return;
            ItemDrop.ItemData quiver = QuiverStore.Worn(p);
            if (quiver != null)
                __result *= QuiverItems.DrawStaminaFactor(QuiverItems.TierOf(quiver));
        }
    }

    /// <summary>
    /// Marks an item being added to the player's inventory as one that may go
    /// into the quiver.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
    internal static class Quiver_AddItem
    {
        /// <summary>
        /// One value per thread, holding the item of the AddItem call that is running.
        /// </summary>
        [System.ThreadStatic]
        internal static ItemDrop.ItemData Adding;

        /// <summary>
        /// The previous value is saved in __state and restored by Finalizer, even when AddItem
        /// throws, so nested calls get the outer value back.
        /// </summary>
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = Adding;
            // Set only when pickup into the quiver is on, the inventory is ours and the item fits;
            // otherwise null for this call.
            Adding = Cfg.QuiverPickup.Value
                     && EquipSlots.IsOurs(__instance)
                     && QuiverStore.Fits(item) ? item : null;
        }

        private static void Finalizer(ItemDrop.ItemData __state) => Adding = __state;
    }

    internal static class Quiver_Slots
    {
        /// <summary>
        /// An arrow being added joins the matching stack in the quiver.
        /// </summary>
        internal static ItemDrop.ItemData Stack(Inventory inv, string name, int quality, float worldLevel)
        {
            // Redirects stacking only for the item being added, and only when the asked-for name
            // is that item's.
            ItemDrop.ItemData adding = Quiver_AddItem.Adding;
            return adding != null && adding.m_shared.m_name == name
                ? QuiverStore.StackFor(inv, name, quality, worldLevel) : null;
        }

        /// <summary>
        /// A free slot in the quiver's row, only for an item that may go into
        /// the quiver; (-1, -1) otherwise.
        /// </summary>
        internal static Vector2i Empty(Inventory inv)
            => Quiver_AddItem.Adding != null ? QuiverStore.FreeSlot(inv) : new Vector2i(-1, -1);
    }

    /// <summary>
    /// A quiver's tooltip shows its capacity, bonuses and contents.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                  typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
                  typeof(int), typeof(bool))]
    internal static class Quiver_Tooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Non-quivers keep the vanilla tooltip; with quivers off only the off notice is added.
            int tier = QuiverItems.TierOf(item);
            if (tier < 0) return;

            var sb = new System.Text.StringBuilder(__result);
            sb.Append('\n');
            if (!Cfg.Quivers.Value)
            {
                sb.Append("\n<color=orange>").Append(Lang.T("fg_quiver_off")).Append("</color>");
                __result = sb.ToString();
                return;
            }

            sb.Append("\n").Append(Lang.T("fg_quiver_tip_cap",
                "<color=orange>" + QuiverItems.Capacity(tier) + "</color>"));

            // Each bonus line appears only when its setting is above zero, rounded to a whole
            // percent.
            float arrow = Cfg.QuiverArrowWeight[tier].Value;
            float draw = Cfg.QuiverDrawStamina[tier].Value;
            if (arrow > 0f)
                sb.Append("\n").Append(Lang.T("fg_quiver_tip_weight",
                    "<color=orange>" + arrow.ToString("0") + " %</color>"));
            if (draw > 0f)
                sb.Append("\n").Append(Lang.T("fg_quiver_tip_draw",
                    "<color=orange>" + draw.ToString("0") + " %</color>"));

            // The worn quiver lists its live row in the owner's inventory; any other quiver lists
            // the contents stored in the item.
            var rows = item == QuiverStore.Live(EquipSlots.Owner)
                ? QuiverStore.RowItems(EquipSlots.Inv)
                : QuiverStore.Peek(item);
            if (rows.Count == 0)
                sb.Append("\n").Append(Lang.T("fg_quiver_tip_empty"));
            else
            {
                sb.Append("\n").Append(Lang.T("fg_quiver_tip_holds"));
                foreach (ItemDrop.ItemData it in rows)
                    sb.Append("\n  ").Append(it.m_stack).Append(" × ")
                      .Append(Localization.instance.Localize(it.m_shared.m_name));
            }
            __result = sb.ToString();
        }
    }

    /// <summary>
    /// The quiver panel's own rules, kept apart from the screen code.
    /// </summary>
    internal static class QuiverPanelRules
    {
        /// <summary>Why <paramref name="drag"/> may not go into slot
        /// <paramref name="pos"/> of the worn quiver — <c>null</c> when it may.</summary>
        internal static string WhyNot(Player p, ItemDrop.ItemData drag, Vector2i pos)
        {
            // Checks in this order: a quiver must be worn, the column must be below its capacity,
            // and the item must fit; the result is a localization key or null.
            ItemDrop.ItemData quiver = QuiverStore.Live(p);
            if (quiver == null) return "fg_quiver_none";
            if (pos.x >= QuiverStore.Capacity(quiver)) return "fg_quiver_small";
            if (!QuiverStore.Fits(drag)) return "fg_quiver_only";
            return null;
        }
    }
}
