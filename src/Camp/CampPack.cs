using System;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Camp
{
    /// <summary>
    /// packs a placed tent back into the player's inventory, or onto the
    /// ground beside it when there is no room. only with access to the area
    /// </summary>
    static class CampPack
    {
        const string RpcPack = "FG_CampPack";
        const string RpcPacked = "FG_CampPacked";

        /// <summary>the owner removes the piece and tells the asking player,
        /// who plays the sound and gets the item</summary>
        public static void Register(ZNetView nview, string item, Func<bool> blockedOnOwner = null)
        {
            bool packing = false;
            nview.Register<long>(RpcPack, delegate(long sender, long playerId)
            {
                if (!nview.IsValid() || !nview.IsOwner() || packing) return;
                if (blockedOnOwner != null && blockedOnOwner()) return;

                packing = true;
                var t = nview.transform;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPacked, item ?? "", t.position, t.rotation);

                ZNetScene.instance.Destroy(nview.gameObject);
            });
        }

        /// <summary>asked by the player who wants to pack it; the owner
        /// does the removal</summary>
        public static void Request(Component piece, ZNetView nview, Player p, string blocked = null)
        {
            if (nview == null || !nview.IsValid()) return;
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                p.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }
            if (!string.IsNullOrEmpty(blocked))
            {
                p.Message(MessageHud.MessageType.Center, blocked);
                return;
            }
            (piece as Tent)?.ForgetLocalSpawn();
            nview.InvokeRPC(RpcPack, p.GetPlayerID()); //to the owner, who pulls the trigger
        }

        static void RPC_Packed(long sender, string item, Vector3 pos, Quaternion rot)
        {
            var p = Player.m_localPlayer;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (p == null || prefab == null) return;

            //a sound on the spot, from the item's kind
            TentKind kind = null;
            foreach (var k in TentKind.All) if (k.Item == item) kind = k;
            var piece = kind != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(kind.Piece)?.GetComponent<Piece>()
                : null;
            piece?.m_placeEffect.Create(pos, rot, null, 1f);

            string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            if (p.GetInventory().CanAddItem(prefab, 1) && p.GetInventory().AddItem(prefab, 1))
            {
                p.Message(MessageHud.MessageType.TopLeft, Lang.T("fg_camp_packed", Localization.instance.Localize(name)));
                LastPacked = item;
            }
            else
            {
                UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.4f, rot);
                p.Message(MessageHud.MessageType.Center, Lang.T("fg_camp_packed_ground", Localization.instance.Localize(name)));
                LastPacked = item + " (ground)"; //for the console
            }
        }

        internal static string LastPacked = "";

        [HarmonyPatch(typeof(Game), "Start")]
        static class RegisterRouted
        {
            static void Postfix()
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.Register<string, Vector3, Quaternion>(RpcPacked, RPC_Packed);
            }
        }
    }
}
