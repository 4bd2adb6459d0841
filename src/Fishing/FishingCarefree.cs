/*
 * Eases fishing through Harmony patches on FishingFloat and Fish, with per-float state kept in a
 * weak table beside the float. On each step of an owned float, the prefix restores the game's reel
 * and stamina values and scales them. It also hooks a nibble while the owner blocks, and may
 * switch to a guided reel; the postfix of the same step then pulls the fish. The nibble RPC
 * records when a bite began, and the hook patch reads that back. FishingRules holds the pure
 * arithmetic.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Fishing
{
    // What this mod keeps per float: the float's own values as the game had them, and the state of a bite
    // and of a guided reel.
    internal sealed class FloatState
    {
        /// <summary>
        /// A float's state lives only as long as the float itself, so nothing needs removing when a
        /// float goes away.
        /// </summary>
        static readonly ConditionalWeakTable<FishingFloat, FloatState> Table = new ConditionalWeakTable<FishingFloat, FloatState>();

        public float ReelSpeed;
        public float ReelSpeedSkill;
        public float PullStamina;
        public float HookedStamina;
        public float HookedStaminaSkill;
        public float SkillHooked;
        bool _have;

        /// <summary>
        /// Starts 100 seconds before time zero, so a float with no recorded bite has a bite age of
        /// Time.time plus 100.
        /// </summary>
        public float BiteAt = -100f;
        public float StartLength;
        public bool WasHooked;
        public bool Guided;
        public float RodSpeed;
        public Transform RodTop;

        public static FloatState Of(FishingFloat f)
        {
            // The originals are read only on the first call, before Apply has written anything.
            // Apply therefore always scales the game's values, and factors do not compound from
            // step to step.
            var st = Table.GetValue(f, _ => new FloatState());
            if (!st._have)
            {
                st.ReelSpeed = f.m_pullLineSpeed;
                st.ReelSpeedSkill = f.m_pullLineSpeedMaxSkill;
                st.PullStamina = f.m_pullStaminaUse;
                st.HookedStamina = f.m_hookedStaminaPerSec;
                st.HookedStaminaSkill = f.m_hookedStaminaPerSecMaxSkill;
                st.SkillHooked = f.m_fishingSkillImproveHookedMultiplier;
                st._have = true;
            }
            return st;
        }

        // Sets the float's values from the game's own and the configured factors.
        public void Apply(FishingFloat f)
        {
            bool on = FishingCfg.Comfort.Value;
            float reel = on ? FishingCfg.ReelSpeedFactor.Value : 1f;
            float pull = on ? FishingCfg.PullStaminaFactor.Value : 1f;
            float hooked = on ? FishingCfg.HookedStaminaFactor.Value : 1f;
            f.m_pullLineSpeed = ReelSpeed * reel;
            f.m_pullLineSpeedMaxSkill = ReelSpeedSkill * reel;
            f.m_pullStaminaUse = PullStamina * pull;
            f.m_hookedStaminaPerSec = HookedStamina * hooked;
            f.m_hookedStaminaPerSecMaxSkill = HookedStaminaSkill * hooked;
            f.m_fishingSkillImproveHookedMultiplier = SkillHooked * reel;
        }
    }

    // Fishing without the staring: fish come to the bait sooner, a bite stays open longer and is hooked
    // by blocking, and a hooked fish is reeled in faster and for less stamina.
    internal static class FishingComfort
    {
        // a fish further than this from the float it swims to goes there fast
        const float DartFrom = 1.5f;

        public static float Window
        {
            get { return FishingCfg.Comfort.Value ? FishingCfg.BiteWindow.Value : 0.5f; }
        }

        internal static bool QuickerBites
        {
            get { return FishingCfg.Comfort.Value && FishingCfg.BiteWaitFactor.Value < 1f; }
        }

        internal static float ComeChance(float chance)
        {
            if (!QuickerBites) return chance;
            return FishingRules.ThinkChance(chance, FishingCfg.BiteWaitFactor.Value);
        }

        [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
        private static class FloatStep
        {
            private static void Prefix(FishingFloat __instance)
            {
                // Only the owner of the float's network view changes its values.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

                var st = FloatState.Of(__instance);
                // Cleared at the start of every step, so the postfix only pulls on a step in which
                // Guide ran.
                st.Guided = false;
                // Applying on every step also undoes the line speed Guide wrote on the step
                // before.
                st.Apply(__instance);

                var fish = __instance.GetCatch();
                bool hooked = fish != null;
                // Recorded only on the step a catch first appears, so the start length is the line
                // at the moment of hooking.
                if (hooked && !st.WasHooked) st.StartLength = __instance.m_lineLength;
                st.WasHooked = hooked;

                if (!FishingCfg.Comfort.Value) return;

                var owner = __instance.GetOwner();
                bool blocking = owner != null && owner.IsBlocking() && owner.HaveStamina(0f);
                if (!hooked)
                {
                    // holding block sets the hook as soon as something nibbles
                    if (__instance.m_nibbler != null && blocking) __instance.TryToHook();
                    return;
                }

                // The guided reel runs only while the owner blocks and the reel factor is above 1;
                // otherwise the scaled values from Apply stand.
                if (blocking && FishingCfg.ReelSpeedFactor.Value > 1f) Guide(__instance, st, owner, fish);
            }

            // Reels in only as much line as keeps it from going taut, and remembers the pull the rod may
            // put on the fish afterwards.
            private static void Guide(FishingFloat f, FloatState s, Character owner, Fish fish)
            {
                var rodTop = f.GetRodTop(owner);
                if (rodTop == null) return;

                float dt = Time.fixedDeltaTime;
                float skill = owner.GetSkillFactor(Skills.SkillType.Fishing);
                bool escaping = fish.IsEscaping();
                // Blends the scaled line speed from no skill to full skill, halved while the fish
                // escapes.
                float lineSpeed = Mathf.Lerp(f.m_pullLineSpeed, f.m_pullLineSpeedMaxSkill, skill) * (escaping ? 0.5f : 1f);
                // A positive excess is how far the float lies beyond the line length from the rod
                // top.
                float excess = (rodTop.position - f.transform.position).magnitude - f.m_lineLength;
                // Example: lineSpeed 4, a 0.02 s step and excess 0 take min(0.08, 0.1) = 0.08 m,
                // which is 4 m/s; excess 0.1 takes 0.05 m, or 2.5 m/s; excess 0.2 or more takes
                // none. Writing this one value into both ends of the skill range below makes the
                // game's blend give it at any skill.
                float speed = FishingRules.GuidedReel(lineSpeed, excess, dt) / dt;
                // the game halves the reel while the fish escapes
                f.m_pullLineSpeed = f.m_pullLineSpeedMaxSkill = escaping ? speed * 2f : speed;

                s.Guided = true;
                s.RodTop = rodTop;
                s.RodSpeed = FishingRules.RodPullSpeed(f.m_moveForce, FishingCfg.ReelSpeedFactor.Value, skill);
            }

            // Pulls the fish towards the rod top where the line has gone past its length.
            private static void Postfix(FishingFloat __instance)
            {
                // No owner test is needed here, because only the owner's prefix ever sets Guided.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;

                var st = FloatState.Of(__instance);
                if (!st.Guided) return;
                st.Guided = false;
                if (st.RodTop == null || __instance.GetCatch() == null) return;

                Vector3 toRod = st.RodTop.position - __instance.m_body.position;
                float distance = toRod.magnitude;
                // Only the part of the rod speed above the game's move force is added, and nothing
                // while the line is within its length.
                float extra = st.RodSpeed - __instance.m_moveForce;
                if (distance < __instance.m_lineLength || distance < 0.001f || extra <= 0f) return;

                // The pull grows from none at the line's length to full at 0.3 m past it; 0.15 m
                // past gives half.
                float taut = Mathf.Clamp01((distance - __instance.m_lineLength) / 0.3f);
                // VelocityChange alters the body's velocity directly, regardless of mass. Example:
                // a rod speed of 6 over a move force of 2, at half taut, adds 2 m/s this step.
                __instance.m_body.AddForce(toRod / distance * (extra * taut), ForceMode.VelocityChange);
            }
        }

        // A bite stays open for the configured window rather than the game's own.
        [HarmonyPatch(typeof(FishingFloat), "TryToHook")]
        private static class HookWindow
        {
            private static void Prefix(FishingFloat __instance)
            {
                if (!FishingCfg.Comfort.Value || __instance.m_nibbler == null) return;
                // Within the window, m_nibbleTime is set to the current time before the game's
                // TryToHook runs, so the nibble it reads is zero seconds old.
                if (FishingRules.BiteOpen(Time.time - FloatState.Of(__instance).BiteAt, Window))
                    __instance.m_nibbleTime = Time.time;
            }
        }

        [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
        private static class RememberBite
        {
            private static void Prefix(FishingFloat __instance, out float __state)
            {
                __state = __instance.m_nibbleTime;
            }

            private static void Postfix(FishingFloat __instance, bool correctBait, float __state)
            {
                // A bite counts only with the right bait and when the RPC changed the nibble time,
                // so a call that leaves the time unchanged does not restart the window.
                if (!correctBait || __instance.m_nibbleTime == __state || __instance.m_nibbler == null) return;
                FloatState.Of(__instance).BiteAt = Time.time;
                Display.FishingDisplay.OnBite(__instance);
            }
        }

        [HarmonyPatch(typeof(Fish), "GetStaminaUse")]
        private static class LighterFish
        {
            /// <summary>
            /// The same PullStaminaFactor that Apply puts on the float also scales the stamina the
            /// fish costs.
            /// </summary>
            private static void Postfix(ref float __result)
            {
                if (FishingCfg.Comfort.Value) __result *= FishingCfg.PullStaminaFactor.Value;
            }
        }

        [HarmonyPatch(typeof(Fish), "SwimDirection")]
        private static class DartToBait
        {
            private static void Prefix(Fish __instance, ref bool fast)
            {
                // Applies only when bites are to come sooner, and only to a fish not already
                // swimming fast.
                if (fast || !QuickerBites) return;
                var bait = __instance.m_waypointFF;
                if (bait == null || __instance.IsHooked()) return;
                // Example: a fish 2 m from its float, measured flat, darts; one 1 m away keeps its
                // usual pace.
                if (Utils.DistanceXZ(bait.transform.position, __instance.transform.position) > DartFrom) fast = true;
            }
        }

        // A fish near a float in the water thinks about the bait more often.
        [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
        private static class ThinkAboutBait
        {
            private static void Prefix(Fish __instance, float fixedDeltaTime)
            {
                if (FishingFloat.m_allInstances.Count == 0 || !FishingCfg.Comfort.Value) return;

                float extra = FishingRules.ExtraThinking(fixedDeltaTime, FishingCfg.BiteWaitFactor.Value);
                // Only the owner of the fish changes its timer, and extra is above 0 only when the
                // wait factor is below 1.
                if (extra <= 0f || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                if (__instance.IsHooked() || __instance.m_waypointFF != null) return;

                Vector3 pos = __instance.transform.position;
                foreach (var ff in FishingFloat.m_allInstances)
                {
                    if (ff == null || ff.m_nview == null || !ff.m_nview.IsValid() || ff == __instance.m_failedBait) continue;
                    if ((ff.transform.position - pos).sqrMagnitude > ff.m_range * ff.m_range || !ff.IsInWater()) continue;
                    // One float in range and in water is enough; the timer is shortened once per
                    // step, however many floats are near.
                    __instance.m_swimTimer -= extra;
                    return;
                }
            }
        }
    }

    /// <summary>What the fishing panel tells the player to do.</summary>
    public enum Advice { Wait, Bite, Pull, LetGo, Tired, Reel }

    /// <summary>Why the dip net may not take a fish; a fish that fits is Ok.</summary>
    public enum NetVerdict { Ok, OnALine, TooBig, TooDeepWater, TooFarBelow, Fits = Ok }

    public static class FishingRules
    {
        public const float TiredShare = 0.18f;
        public const float TautSlack = 0.2f;

        public const float GuideGain = 0.5f;

        // What the player should do now.
        public static Advice Advise(bool bite, bool hooked, bool fighting, float staminaShare, bool pulling)
        {
            // A hooked fish outranks a bite, and low stamina outranks fighting.
            if (hooked)
            {
                if (staminaShare < TiredShare) return Advice.Tired;
                return fighting ? Advice.LetGo : Advice.Pull;
            }
            if (bite) return Advice.Bite;
            return pulling ? Advice.Reel : Advice.Wait;
        }

        /// <summary>
        /// The extra seconds taken off a fish's wait in a step of <paramref name="dt"/>, so that it waits
        /// <paramref name="waitFactor"/> times as long as in the game.
        /// </summary>
        public static float ExtraThinking(float dt, float waitFactor)
        {
            if (waitFactor >= 1f) return 0f;
            // Example: a 0.02 s step and factor 0.5 give 0.02 extra, so the wait runs down twice
            // as fast. Factors under 0.1 count as 0.1, which makes it at most ten times as fast.
            return dt * (1f / Math.Max(0.1f, waitFactor) - 1f);
        }

        /// <summary>
        /// The chance that at least one of 1/<paramref name="waitFactor"/> throws with the given
        /// <paramref name="chance"/> comes up.
        /// </summary>
        public static float ThinkChance(float chance, float waitFactor)
        {
            chance = Clamp01(chance);
            if (waitFactor >= 1f) return chance;
            // Example: chance 0.1 at factor 0.5 means two throws, 1 minus 0.9 squared = 0.19. A
            // factor of 0.3 gives a non-whole count of throws, still by the same formula.
            return 1f - (float)Math.Pow(1f - chance, 1f / Math.Max(0.1f, waitFactor));
        }

        // How much line to take in during one step: none while the line is taut by TautSlack or more,
        // otherwise at most the reel speed allows and no more than part of the slack left.
        public static float GuidedReel(float lineSpeed, float excess, float dt)
        {
            if (excess >= TautSlack) return 0f;
            return Math.Min(Math.Max(0f, lineSpeed) * dt, GuideGain * (TautSlack - excess));
        }

        // The pull the rod may put on a hooked fish while reeling faster, never more than three times
        // the game's.
        public static float RodPullSpeed(float gameSpeed, float reelFactor, float skill01)
        {
            if (reelFactor <= 1f) return gameSpeed;
            // Example: game speed 2, reel factor 3 and skill 0.5 give 2 × 2 × 1.9 = 7.6, cut to 6;
            // factor 1.5 at no skill gives 3.2.
            return Math.Min(gameSpeed * (reelFactor / 1.5f) * (1.6f + 0.6f * Clamp01(skill01)), 3f * gameSpeed);
        }

        // Whether a bite age seconds old is still within the window.
        public static bool BiteOpen(float age, float window)
        {
            // A negative age, from a bite time later than now, counts as closed.
            return age >= 0f && age < window;
        }

        public static NetVerdict Judge(float waterDepth, float belowSurface, int quality, bool onALine,
            float maxWaterDepth, float maxBelow, int maxQuality)
        {
            // The checks run in this order, so a fish on a line is reported as such even when it
            // is also too big or in too deep water.
            if (onALine) return NetVerdict.OnALine;
            if (quality > maxQuality) return NetVerdict.TooBig;
            if (waterDepth > maxWaterDepth) return NetVerdict.TooDeepWater;
            if (belowSurface > maxBelow) return NetVerdict.TooFarBelow;
            return NetVerdict.Fits;
        }

        // Lower for strong and high quality fish, higher with skill, and always between 15 and 95 percent.
        public static float CatchChance(float baseChance, float fishStrength, int quality, float skill01)
        {
            float chance = baseChance - Math.Max(0f, fishStrength - 3f) * 0.025f;
            if (quality > 1) chance *= (float)Math.Pow(0.7, quality - 1);
            chance += 0.2f * Clamp01(skill01);
            // Example: base 0.6, strength 5, quality 2, skill 0.5: 0.6 minus 0.05 = 0.55, × 0.7 =
            // 0.385, + 0.1 = 0.485.
            return Math.Min(0.95f, Math.Max(0.15f, chance));
        }

        // Whether a point, side metres to the side and ahead metres in front, is under a scoop that reaches
        // reach metres ahead with the given radius.
        public static bool UnderScoop(float side, float ahead, float reach, float radius)
        {
            float past = ahead - reach;
            if (side * side + past * past <= radius * radius) return true;
            // The scoop is a circle at its far end plus a strip from the player out to it, 0.6 of
            // the radius wide on each side. With reach 2 and radius 1, a point 0.5 to the side and
            // 1 ahead lies in the strip.
            return ahead >= 0f && ahead <= reach && Math.Abs(side) <= radius * 0.6f;
        }

        public static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        // How much of the line has been reeled in since the fish was hooked.
        public static float Progress(float startLength, float length)
        {
            // A start of 0.51 m or less counts as fully reeled, which also keeps the divisor away
            // from zero; line down to 0.5 m counts as done. Example: start 20.5 and length 10.5
            // give 0.5.
            if (startLength <= 0.51f) return 1f;
            return Clamp01((startLength - length) / (startLength - 0.5f));
        }
    }

    /// <summary>
    /// Prefab is built from Key on every read.
    /// </summary>
    public sealed class PrimeBait
    {
        public string Key;
        public string Vanilla;
        public string Recipe;
        public float R;
        public float G;
        public float B;

        public string Prefab
        {
            get { return "fg_bait_" + Key; }
        }
    }

    /// <summary>
    /// Amount starts at 1, and R, G and B start at 1.
    /// </summary>
    public sealed class FishDish
    {
        public string Key;
        public string Base;
        public int Tier;
        public FoodRole Role;
        public float Health;
        public float Stamina;
        public float Eitr;
        public float Regen;
        public float BurnTime;
        public string Recipe;
        public int Amount = 1;
        public float R = 1f;
        public float G = 1f;
        public float B = 1f;

        public string Prefab
        {
            get { return "fg_fish_" + Key; }
        }
    }
}
