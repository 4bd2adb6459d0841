/*
 * Lets the killer's client record a PvP kill. When the game starts, a routed string RPC is
 * registered. The victim's client then sends the victim's name to the owner of the killer's ZDO,
 * and the handler there writes a "pvp" diary event.
 */
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Diary
{
    // Убийство игроком другого игрока: владельцу убийцы уходит RPC, и тот пишет событие в свой дневник
    static class DiaryNet
    {
        const string Rpc = "FG_DiaryPvp";

        public static void TellKiller( Player killer, string victim )
        {
            ZNetView nv = killer != null ? killer.m_nview : null;
            if ( nv == null || !nv.IsValid() || ZRoutedRpc.instance == null )
                return;
            // A null victim is sent as an empty string, which OnPvp ignores.
            ZRoutedRpc.instance.InvokeRoutedRPC( nv.GetZDO().GetOwner(), Rpc, victim ?? "" );
        }

        static void OnPvp( long sender, string victim )
        {
            if ( !string.IsNullOrEmpty( victim ) )
                DiaryLog.Event( "pvp", victim );
        }

        [HarmonyPatch( typeof( Game ), "Start" )]
        static class Register
        {
            static void Postfix()
            {
                if ( ZRoutedRpc.instance != null )
                    ZRoutedRpc.instance.Register< string >( Rpc, OnPvp );
            }
        }
    }
}
