/*
 * Warm together: a player lying in a tent while another player lies on another place of the same
 * tent gets one comfort level more for Rested on waking, never more than one, and only while the
 * WarmTogether option is on.
 */
namespace FeelGood.Camp
{
    internal static class TentWarmth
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
    }
}
