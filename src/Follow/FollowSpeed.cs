/*
 * Two Harmony patches read and write the per-creature state that FollowBrain keeps. When movement
 * is applied, the speed prefix raises the creature's speed and stores the ratio of new to old. On
 * the owner, the animation postfix eases the animator towards that ratio, and Boosting answers
 * from the same state.
 */
using FeelGood.Follow.Core;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Follow
{
    // A follower can keep the pace of the player it follows, and a little faster while it lags behind.
    //
    // Its movement speed is raised while it is boosted, up to the configured caps, and its legs are sped up
    // to match on the creature's owner. Other clients take the animation speed of a tamed creature from its ZDO.
    public static class FollowSpeed
    {
        // how fast the animation factor moves towards the one wanted, per second
        const float AnimRate = 2f;

        /// <summary>
        /// True only while the boost time has not passed and the last ratio the speed patch stored
        /// is above 1; a null character is never boosting.
        /// </summary>
        public static bool Boosting(Character c)
        {
            FollowBrain.State st;
            return c != null && FollowBrain.TryGet(c.m_baseAI, out st)
                && Time.time < st.BoostUntil && st.Ratio > 1.001f;
        }

        // Raises the speed the game is about to move the creature with, while its boost lasts.
        [HarmonyPatch(typeof(Character), "ApplyLiquidResistance")]
        private static class SpeedPatch
        {
            private static void Prefix(Character __instance, ref float speed)
            {
                if (FollowCfg.MatchSpeed == null || !FollowCfg.MatchSpeed.Value || !FollowCfg.Enabled.Value) return;
                if (__instance.IsPlayer() || __instance.HaveRider()) return;

                FollowBrain.State st;
                if (!FollowBrain.TryGet(__instance.m_baseAI, out st)) return;

                // Resetting Ratio to 1 tells the animation patch and Boosting that there is no
                // boost, and the speed floor keeps the division below from dividing by zero.
                if (Time.time >= st.BoostUntil || speed <= 0.01f) { st.Ratio = 1f; return; }

                var cap = FollowMath.Cap(speed, FollowCfg.MaxSpeedFactor.Value, FollowCfg.MaxSpeed.Value);
                // Example: own speed 5, factor 2 and MaxSpeed 14 give a cap of 10. A wanted 8 is
                // within it, but a ceiling of 7 cuts it to 7, so Ratio is 1.4.
                var want = Mathf.Min(FollowMath.Boost(speed, st.Wanted, cap), st.Ceiling);
                st.Ratio = want / speed;
                speed = want;
            }
        }

        // The legs: while a follower is boosted its animation runs faster by the same ratio.
        // Attacks, minor actions, emotes and a creature that cannot move keep the game's rate.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class AnimPatch
        {
            private static void Postfix(CharacterAnimEvent __instance, float fixedDeltaTime)
            {
                var c = __instance.m_character;
                var anim = __instance.m_animator;
                if (c == null || anim == null || c.IsPlayer() || __instance.m_pauseTimer > 0f) return;
                if (c.InAttack() || c.InMinorAction() || c.InEmote() || !c.CanMove()) return;

                var view = __instance.m_nview;
                if (view == null || !view.IsValid()) return;

                if (view.IsOwner())
                {
                    FollowBrain.State st;
                    if (!FollowBrain.TryGet(c.m_baseAI, out st)) return;
                    // The factor is 1 unless the boost is on, the creature is on the ground, has
                    // no rider and is steering; when those all hold, the ratio is kept between 1
                    // and 4.
                    var want = FollowCfg.MatchSpeed != null && FollowCfg.MatchSpeed.Value && FollowCfg.Enabled.Value
                        && Time.time < st.BoostUntil && c.IsOnGround() && !c.HaveRider()
                        && c.m_moveDir.sqrMagnitude > 0.01f
                        ? Mathf.Clamp(st.Ratio, 1f, 4f) : 1f;
                    // once the chase ends it turns back to the game's own rate, and from the level it had
                    // reached rather than at once
                    st.AnimFactor = Mathf.MoveTowards(st.AnimFactor, want, AnimRate * fixedDeltaTime);
                    // At AnimRate 2 and a 0.02 s step the factor moves 0.04 a step, so dropping
                    // from 1.4 back to 1 takes ten steps. At 1 the game's own speed is left in
                    // place.
                    if (st.AnimFactor > 1.001f) anim.speed = st.AnimFactor;
                    return;
                }

                // A client that does not own a tamed creature uses the animation speed its ZDO holds.
                var zdo = view.GetZDO();
                if (zdo == null || !c.IsTamed()) return;
                var rate = zdo.GetFloat(ZDOVars.s_animationSpeed, 1f);
                // Only values above 1 and up to 4 are applied, the same range the owner clamps to;
                // any other value leaves the game's rate.
                if (rate > 1.001f && rate <= 4f) anim.speed = rate;
            }
        }
    }
}
