/*
 * Warm together: a player lying in a tent while another player lies on another place of the same
 * tent gets one comfort level more for Rested on waking, never more than one, and only while the
 * WarmTogether option is on.
 */
using HarmonyLib;

namespace FeelGood.Camp
{
    public static class TentWarmth
    {
        /// <summary>The bonus given at the last wake: 1, or 0 when alone or switched off.</summary>
        public static int LastBonus;

        /// <summary>1 and the other sleeper when someone else lies on another place of the tent
        /// <paramref name="p"/> lies in, else 0.</summary>
        public static int BonusFor(Player p, out Player with)
        {
            with = null;
            if (!Cfg.TentWarmTogether.Value) return 0;
            Tent t = Tent.AttachedTo(p, out int spot);
            if (t == null) return 0;
            for (int i = 0; i < t.Count && with == null; i++)
            {
                Player o = i != spot ? t.Occupant(i) : null;
                if (o != null && o != p) with = o;
            }
            return with != null ? 1 : 0;
        }

        /// <summary>waking up: the bonus is read while still lying down, and
        /// Rested then lasts one comfort level longer than the level itself</summary>
        [HarmonyPatch(typeof(Player), "SetSleeping")]
        static class Wake
        {
            static void Prefix(Player __instance, bool sleep, out Player __state)
            {
                __state = null;
                if (!__instance.m_sleeping || sleep) return;
                LastBonus = BonusFor(__instance, out __state);
            }

            static void Postfix(Player __instance, Player __state)
            {
                if (__state == null) return;
                var rested = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
                if (rested == null) return;
                rested.m_ttl = rested.m_baseTTL + __instance.GetComfortLevel() * rested.m_TTLPerComfortLevel;
                __instance.Message(MessageHud.MessageType.Center, Lang.T("fg_tent_warm", __state.GetPlayerName(), 1));
            }
        }
    }
}
