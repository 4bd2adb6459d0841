/*
 * Declares the admin-only settings that steer following and binds them all in one call under one
 * section. Bind has to run before any Value is read. The follow code tests MatchSpeed for null as
 * its sign that binding has happened, then reads the other entries without further checks, so all
 * entries must be bound together.
 */
using BepInEx.Configuration;

namespace FeelGood.Follow
{
    public static class FollowCfg
    {
        /// <summary>
        /// Section name shared by every entry below; BepInEx keys each entry by section and name,
        /// so changing it moves all of them.
        /// </summary>
        public const string Section = "8 - Following";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> MatchSpeed;
        public static ConfigEntry<float> MaxSpeedFactor;
        public static ConfigEntry<float> MaxSpeed;
        public static ConfigEntry<bool> CatchUp;
        public static ConfigEntry<float> CatchUpDistance;
        public static ConfigEntry<float> CatchUpAfter;

        public static void Bind(ConfigFile c)
        {
            // One attributes object is passed to every entry, marking each as admin only.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Enabled = c.Bind(Section, "Enabled", true,
                new ConfigDescription("Creatures that follow a player " +
                    "(tamed animals, summons, creatures of other mods that use the game's following) " +
                    "walk around fallen trees, rocks, fence ends and cliffs close by instead of standing in front of " +
                    "them, and keep looking for a way instead of waiting for good. " +
                    "Combat, the stay command, swimming, flying and riding stay as in the game.", null, admin));
            MatchSpeed = c.Bind(Section, "MatchSpeed", true,
                new ConfigDescription("A follower can always keep the pace of the player it follows " +
                    "(walking, running or sprinting), and a little faster while it lags behind. " +
                    "Slowing effects on the creature (tar, frost, slowness and the like) still slow it down.", null, admin));
            // FollowMath.Cap uses this and never lets it count as below 1. With an own speed of 5
            // and the default 2, the limit is 10 m/s unless MaxSpeed is lower.
            MaxSpeedFactor = c.Bind(Section, "MaxSpeedFactor", 2.0f,
                new ConfigDescription("A follower is never made faster than its own speed times this factor " +
                    "(its legs move faster to match).", new AcceptableValueRange<float>(1f, 4f), admin));
            // Works together with MaxSpeedFactor: an own speed of 8 at factor 2 gives 16, which
            // this cuts to 14 by default. An own speed already above this value is kept, not
            // lowered.
            MaxSpeed = c.Bind(Section, "MaxSpeed", 14f,
                new ConfigDescription("A follower is never made faster than this, in metres per second " +
                    "(a sprinting player makes about 7).", new AcceptableValueRange<float>(4f, 30f), admin));
            CatchUp = c.Bind(Section, "CatchUp", true,
                new ConfigDescription("Last resort: a follower that is hopelessly stuck far behind " +
                    "(no way found and no headway for a while) is put down a few metres behind its player, " +
                    "only where the player cannot see it happen.", null, admin));
            CatchUpDistance = c.Bind(Section, "CatchUpDistance", 30f,
                new ConfigDescription("A stuck follower catches up only when it is at least this far from its player, in metres.",
                    new AcceptableValueRange<float>(15f, 200f), admin));
            CatchUpAfter = c.Bind(Section, "CatchUpAfter", 10f,
                new ConfigDescription("Seconds without headway before a stuck follower catches up.",
                    new AcceptableValueRange<float>(3f, 120f), admin));
        }
    }
}
