/*
 * Harmony patches that change fishing when the float carries a prime bait, one that FishTables
 * maps to a vanilla counterpart. Effective finds that counterpart and whether prime effects apply,
 * and TakeChance turns this into a bite chance. The TestBate, FindFloat, OnHooked and Catch
 * patches use both to decide bites, approach, a quality raise and an extra rare-loot roll. The
 * quality and loot rolls both go through Roll, so one ForceRoll value makes both repeatable.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Fishing.Bait
{
    // ForceRoll >= 0 подменяет случайный бросок шанса
    static class BaitPatches
    {
        /// <summary>
        /// Running count of fish whose quality BiggerOnPrime raised.
        /// </summary>
        internal static int Bigger;
        /// <summary>
        /// Running count of extra rare-loot rolls granted by ExtraFind, counted before the drop
        /// table is rolled.
        /// </summary>
        internal static int ExtraRolls;
        /// <summary>
        /// ZDO flag on a hooked fish that limits the quality roll to once per fish, even if
        /// OnHooked runs again.
        /// </summary>
        internal const string BiggerKey = "fg_primebig";

        internal static float ForceRoll = -1f;

        // прайм-наживка: Vanilla — её ванильный аналог
        internal static string Effective( string bait, out bool prime )
        {
            // A non-prime bait comes back unchanged with prime false. A prime bait always comes
            // back as its vanilla name, but prime is true only while the Baits setting is on.
            PrimeBait pb = FishTables.PrimeOf( bait );
            prime = pb != null && FishingCfg.Baits.Value;
            return pb != null ? pb.Vanilla : bait;
        }

        // шанс клёва именно этой наживки на конкретную рыбу по её ванильному уровню Fish.m_baits
        internal static float TakeChance( Fish fish, string bait )
        {
            // An entry for the exact bait wins with its own chance. With prime active, an entry
            // for the vanilla counterpart is also accepted, and its chance goes through
            // BaitRules.BiteChance with the bite factor. The first matching entry in m_baits
            // decides, so list order matters when both are present.
            string vanilla = Effective( bait, out bool prime );
            foreach ( Fish.BaitSetting bs in fish.m_baits )
            {
                if ( bs.m_bait == null )
                    continue;
                if ( bs.m_bait.name == bait || ( prime && bs.m_bait.name == vanilla ) )
                    return bs.m_bait.name == bait ? bs.m_chance : BaitRules.BiteChance( bs.m_chance, FishingCfg.BaitBiteFactor.Value );
            }
            // This handles a prime bait with the setting off, which falls back to the
            // counterpart's plain chance. For an ordinary bait vanilla equals bait, so this pass
            // is skipped and a bait with no entry yields 0.
            if ( !prime && vanilla != bait )
                foreach ( Fish.BaitSetting bs in fish.m_baits )
                    if ( bs.m_bait != null && bs.m_bait.name == vanilla )
                        return bs.m_chance;
            return 0f;
        }

        // на прайм-наживке рыба клюёт с шансом TakeChance
        [HarmonyPatch( typeof( Fish ), "TestBate" )]
        static class TakesPrime
        {
            static bool Prefix( Fish __instance, FishingFloat ff, ref bool __result )
            {
                string bait = ff != null ? ff.GetBait() : null;
                // Only prime baits are intercepted, whatever the Baits setting is; other baits run
                // vanilla TestBate.
                if ( bait == null || FishTables.PrimeOf( bait ) == null )
                    return true;

                __result = UnityEngine.Random.value < TakeChance( __instance, bait );
                // Returning false skips the original, so this roll alone decides the bite.
                return false;
            }
        }

        // на прайм-наживке рыба охотнее подплывает к поплавку
        [HarmonyPatch( typeof( Fish ), "FindFloat" )]
        static class ComesToPrime
        {
            static bool Prefix( Fish __instance, ref FishingFloat __result )
            {
                if ( !FishingCfg.Baits.Value && !FishingComfort.QuickerBites )
                    return true; // целиком ваниль

                // This replaces FindFloat. Each float that is in water, within its m_range and
                // without a catch gets its own independent roll, and the first success is
                // returned, so floats earlier in GetAllInstances have priority.
                foreach ( FishingFloat floatBuoy in FishingFloat.GetAllInstances() )
                {
                    if ( floatBuoy == null || !floatBuoy.IsInWater() )
                        continue;
                    if ( Vector3.Distance( __instance.transform.position, floatBuoy.transform.position ) > floatBuoy.m_range )
                        continue;
                    if ( floatBuoy.GetCatch() != null )
                        continue;

                    string bait = floatBuoy.GetBait();
                    float baseChance = __instance.m_baseHookChance;
                    // The approach boost applies only when the prime bait would actually bite this
                    // fish (TakeChance above 0). FishingComfort then adjusts the chance for every
                    // float.
                    if ( FishingCfg.Baits.Value && FishTables.PrimeOf( bait ) != null && TakeChance( __instance, bait ) > 0f )
                        baseChance = BaitRules.ComeChance( baseChance, FishingCfg.BaitComeFactor.Value );
                    baseChance = FishingComfort.ComeChance( baseChance );

                    if ( Random.value < baseChance )
                    {
                        __result = floatBuoy;
                        return false;
                    }
                }

                // No roll succeeded, so no float is chosen this time.
                __result = null;
                return false;
            }
        }

        // на прайм-наживке рыба может подняться в качестве
        [HarmonyPatch( typeof( Fish ), "OnHooked" )]
        static class BiggerOnPrime
        {
            static void Postfix( Fish __instance, FishingFloat ff )
            {
                // Only the owner of the fish's network object rolls, so a single client decides
                // and writes the result.
                if ( ff == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() )
                    return;
                bool prime;
                BaitPatches.Effective( ff.GetBait(), out prime );
                if ( !prime )
                    return;
                ZDO z = __instance.m_nview.GetZDO();
                if ( z.GetBool( BiggerKey ) )
                    return; // не больше одного броска на рыбу
                // The flag is set before the roll, so a failed roll still uses up the fish's
                // single chance.
                z.Set( BiggerKey, true );

                ItemDrop drop = __instance.GetComponent<ItemDrop>();
                if ( drop == null )
                    return;
                int q = drop.m_itemData.m_quality;
                // BaitRules.Bigger gets the current quality, the maximum quality, a roll and the
                // configured chance. A result equal to the current quality means no raise, and
                // nothing is saved.
                int got = BaitRules.Bigger( q, drop.m_itemData.m_shared.m_maxQuality, BaitPatches.Roll(), FishingCfg.BaitBiggerChance.Value );
                if ( got == q )
                    return;
                drop.SetQuality( got );
                drop.Save();
                Bigger++;
            }
        }

        static float Roll()
        {
            // Any negative ForceRoll, -1 by default, means a real random value.
            return ForceRoll < 0f ? Random.value : ForceRoll;
        }

        // на прайм-наживке — дополнительный бросок редкой добычи рыбы
        [HarmonyPatch( typeof( FishingFloat ), "Catch" )]
        static class ExtraFind
        {
            static void Prefix( Fish fish, out bool __state )
            {
                // The prime flag is worked out before the original Catch runs and reaches Postfix
                // through __state. It stays false when the setting is off or no float holds this
                // fish.
                __state = false;
                if ( fish == null || !FishingCfg.Baits.Value )
                    return;
                foreach ( FishingFloat f in FishingFloat.GetAllInstances() )
                    if ( f != null && f.GetCatch() == fish )
                    {
                        BaitPatches.Effective( f.GetBait(), out __state ); // prime
                        break;
                    }
            }

            static void Postfix( Fish fish, Character owner, bool __state )
            {
                if ( !__state || fish == null || fish.m_extraDrops == null || fish.m_extraDrops.IsEmpty() )
                    return;
                // Example: with BaitRareChance 0.1, a roll of 0.05 grants the extra find and 0.3
                // does not; setting ForceRoll to 0.05 forces the grant.
                if ( Roll() >= FishingCfg.BaitRareChance.Value )
                    return;                   // не повезло
                Humanoid human = owner as Humanoid;
                if ( human == null )
                    return;
                ExtraRolls++;

                // временно dropChance = 1, чтобы таблица точно выпала
                float prev = fish.m_extraDrops.m_dropChance;
                List< ItemDrop.ItemData > items;
                // The finally block restores the table's own chance even if GetDropListItems
                // throws, so the fish's table is never left at 1.
                try
                {
                    fish.m_extraDrops.m_dropChance = 1f;
                    items = fish.m_extraDrops.GetDropListItems();
                }
                finally
                {
                    fish.m_extraDrops.m_dropChance = prev;
                }

                foreach ( ItemDrop.ItemData item in items )
                {
                    // An item goes into the inventory if the whole stack fits; otherwise it is
                    // spawned at the fish with the same stack size. Either way the player gets a
                    // top-left message naming it.
                    if ( human.GetInventory().CanAddItem( item.m_dropPrefab, item.m_stack ) )
                        human.GetInventory().AddItem( item.m_dropPrefab, item.m_stack );
                    else
                        Object.Instantiate( item.m_dropPrefab, fish.transform.position, Quaternion.identity ).GetComponent< ItemDrop >()?.SetStack( item.m_stack );
                    human.Message( MessageHud.MessageType.TopLeft, Lang.T( "fg_bait_find", Localization.instance.Localize( item.m_shared.m_name ) ) );
                }
            }
        }
    }
}
