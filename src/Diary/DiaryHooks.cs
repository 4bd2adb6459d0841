/*
 * Turns game events into diary records for the local player. Harmony patches catch profile stat
 * increments, piece placement, kills, death, discoveries, achievements, skill gains, taming and
 * store trades, and forward them as DiaryLog.Count, Max or Event calls under short keys such as
 * "kill" or "buy". Where the original reports no success, a Prefix records the state before it
 * runs and the Postfix compares afterwards, as with taming and coin counts. Player.Update drives
 * DiaryLog.Tick, and profile saving triggers DiaryLog.Flush.
 */
using System;
using System.Collections.Generic;
using FeelGood.Diary.Core;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Diary
{
    // Дневник слушает инкременты статистики PlayerProfile и события игрока
    static class DiaryHooks
    {
        /// <summary>
        /// Gate for the profile-stat patches: the diary is on, a game is running, the profile is
        /// the one this game uses and a local player exists. Increments on any other profile are
        /// ignored.
        /// </summary>
        static bool Mine( PlayerProfile profile )
        {
            return DiaryLog.Enabled && Game.instance != null && profile == Game.instance.GetPlayerProfile() && Player.m_localPlayer != null;
        }

        /// <summary>
        /// Cache that maps an item's shared m_name token to its SharedData. Shared fills it on
        /// demand, and nothing here clears it.
        /// </summary>
        static readonly Dictionary< string, ItemDrop.ItemData.SharedData > _shared = new Dictionary< string, ItemDrop.ItemData.SharedData >();

        internal static ItemDrop.ItemData.SharedData Shared( string token )
        {
            if ( string.IsNullOrEmpty( token ) || ObjectDB.instance == null )
                return null;
            // A cached null is not returned early, so a token with no matching item is searched
            // again on every call.
            if ( _shared.TryGetValue( token, out ItemDrop.ItemData.SharedData cached ) && cached != null )
                return cached;
            // Linear scan of ObjectDB items; the first prefab whose ItemDrop has exactly this name
            // wins.
            foreach ( GameObject prefab in ObjectDB.instance.m_items )
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent< ItemDrop >() : null;
                if ( drop != null && drop.m_itemData.m_shared.m_name == token )
                {
                    _shared[ token ] = drop.m_itemData.m_shared;
                    return drop.m_itemData.m_shared;
                }
            }
            _shared[ token ] = null;
            return null;
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStat" )]
        static class StatPatch
        {
            static void Postfix( PlayerProfile __instance, PlayerStatType stat, float amount )
            {
                if ( !Mine( __instance ) )
                    return;
                // Every stat increment is counted under its enum name, and choosing a guardian
                // power also notifies DiaryLog.
                DiaryLog.Count( "stat", stat.ToString(), amount );
                if ( stat == PlayerStatType.SetGuardianPower )
                    DiaryLog.OnPowerChosen();
            }
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStatItemPickup" )]
        static class PickupPatch
        {
            static void Postfix( PlayerProfile __instance, string name, float amount )
            {
                if ( Mine( __instance ) )
                    DiaryLog.Count( "pick", name, amount );
            }
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStatItemCraft" )]
        static class CraftPatch
        {
            static void Postfix( PlayerProfile __instance, string name, float amount )
            {
                if ( !Mine( __instance ) )
                    return;
                ItemDrop.ItemData.SharedData sh = Shared( name );
                // An item with any food, stamina or eitr value counts as cooking, and anything
                // else as crafting. The amount is at least 1, so an increment of 0 is still logged
                // as one.
                DiaryLog.Count( sh != null && ( sh.m_food > 0 || sh.m_foodStamina > 0 || sh.m_foodEitr > 0 ) ? "cook" : "craft", name, Math.Max( 1, amount ) );
            }
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStatPickable" )]
        static class HarvestPatch
        {
            static void Postfix( PlayerProfile __instance, string name, float amount )
            {
                if ( !Mine( __instance ) || ObjectDB.instance == null )
                    return; // имя — префаб: переводим в item.m_itemData.m_shared.m_name
                GameObject prefab = ObjectDB.instance.GetItemPrefab( name );
                ItemDrop item = prefab != null ? prefab.GetComponent< ItemDrop >() : null;
                // Prefabs without an ItemDrop, or names ObjectDB doesn't know, are not recorded.
                if ( item != null )
                    DiaryLog.Count( "harv", item.m_itemData.m_shared.m_name, amount );
            }
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStatFoodEaten" )]
        static class EatPatch
        {
            static void Postfix( PlayerProfile __instance, string name, float amount )
            {
                if ( Mine( __instance ) )
                    DiaryLog.Count( "eat", name, amount );
            }
        }

        [HarmonyPatch( typeof( PlayerProfile ), "IncrementStatBuildPiecePlaced" )]
        static class BuildPatch
        {
            static void Postfix( PlayerProfile __instance, string name, float amount )
            {
                if ( Mine( __instance ) )
                    DiaryLog.Count( "build", name, amount );
            }
        }

        // веха по компоненту постройки, не по имени
        [HarmonyPatch( typeof( Player ), "PlacePiece" )]
        static class LandmarkPatch
        {
            static void Postfix( Player __instance, Piece piece )
            {
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || piece == null )
                    return;
                GameObject g = piece.gameObject;
                // Only pieces carrying one of these station, bed, portal, vehicle, production or
                // shield components count as a milestone; every placement is already counted
                // separately by BuildPatch.
                if ( g.GetComponent< CraftingStation >() || g.GetComponent< Bed >() || g.GetComponent< TeleportWorld >()
                    || g.GetComponent< Ship >() || g.GetComponent< Vagon >() || g.GetComponent< Smelter >() || g.GetComponent< Fermenter >()
                    || g.GetComponent< Beehive >() || g.GetComponent< ShieldGenerator >() )
                    DiaryLog.Count( "mark", piece.m_name, 1 );
            }
        }

        [HarmonyPatch( typeof( Game ), "RPC_RegisterKill" )]
        static class KillPatch
        {
            /// <summary>
            /// As a Prefix, this lookup sees the profile's enemy stats as they stand before the
            /// original handles this kill. Bosses are left to Postfix.
            /// </summary>
            static void Prefix( string enemyName, int bossNumber )
            {
                if ( !DiaryLog.Enabled || Player.m_localPlayer == null || bossNumber > 0 || string.IsNullOrEmpty( enemyName ) || Game.instance == null )
                    return;
                // первое убийство: в статистике профиля этого врага ещё нет
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                // Only the first entry of m_playerStats and its first enemy-stat dictionary are
                // consulted. A missing array, a missing entry or a value of 0 all count as a first
                // kill.
                Dictionary< string, float >[] stats = profile?.m_playerStats != null && profile.m_playerStats.Length > 0 ? profile.m_playerStats[ 0 ].m_enemyStats : null;
                if ( !( stats != null && stats.Length > 0 && stats[ 0 ] != null && stats[ 0 ].TryGetValue( enemyName, out float before ) && before > 0 ) )
                    DiaryLog.Count( "first", enemyName, 1 );
            }

            static void Postfix( string enemyName, int bossNumber, int attackers )
            {
                if ( !DiaryLog.Enabled || Player.m_localPlayer == null || string.IsNullOrEmpty( enemyName ) )
                    return;
                if ( bossNumber > 0 )
                {
                    // босс в одиночку: не больше одного атакующего и никого рядом
                    List< string > near = DiaryLog.PlayersNear( 80 );
                    // Example: attackers 1 with nobody returned by PlayersNear(80) gives "1";
                    // attackers 2, or one listed name, gives "0". The listed names are joined with
                    // "|" into the event.
                    bool solo = attackers <= 1 && near.Count == 0;
                    DiaryLog.Event( "boss", enemyName, solo ? "1" : "0", string.Join( "|", near ) );
                    return;
                }
                // Every non-boss kill counts under "kill", and a kill with more than one attacker
                // also counts under "gkill".
                DiaryLog.Count( "kill", enemyName, 1 );
                if ( attackers > 1 )
                    DiaryLog.Count( "gkill", enemyName, 1 );
            }
        }

        [HarmonyPatch( typeof( Player ), "OnDeath" )]
        static class DeathPatch
        {
            static void Prefix( Player __instance )
            {
                // Only the local player's own death is recorded, and only on the client that owns
                // its network view.
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsOwner() )
                    return;
                try
                {
                    HitData hit = __instance.m_lastHit;
                    string type = hit != null ? hit.m_hitType.ToString() : "Undefined";
                    Character atk = hit?.GetAttacker();
                    string who = "", kind = "";
                    // A kill by another player is marked with kind "p", any hit type other than
                    // PlayerHit is recorded as EnemyHit, and the killer is told over the network.
                    // A creature killer contributes only its m_name, and self-inflicted or
                    // attacker-less deaths leave who empty.
                    if ( atk is Player other && other != __instance )
                    {
                        who = other.GetPlayerName();
                        kind = "p";
                        if ( type != "PlayerHit" )
                            type = "EnemyHit";
                        DiaryNet.TellKiller( other, __instance.GetPlayerName() );
                    }
                    else if ( atk != null && atk != __instance )
                        who = atk.m_name;
                    // The biome becomes a localisation token, e.g. Meadows gives "$biome_meadows".
                    Heightmap.Biome biome = __instance.GetCurrentBiome();
                    // OnOwnDeath is called before the death event is written.
                    DiaryLog.OnOwnDeath();
                    DiaryLog.Event( "death", type, who, kind, "$biome_" + biome.ToString().ToLowerInvariant() );
                }
                catch ( Exception e )
                {
                    // Errors are logged as warnings and do not propagate out of the OnDeath
                    // prefix.
                    FeelGoodPlugin.Log.LogWarning( "Diary death: " + e.Message );
                }
            }
        }

        [HarmonyPatch( typeof( Player ), "AddKnownItem" )]
        static class NewItemPatch
        {
            static void Prefix( Player __instance, ItemDrop.ItemData item )
            {
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || item?.m_shared == null )
                    return;
                if ( __instance.m_knownMaterial.Contains( item.m_shared.m_name ) || DiaryItem.IsDiary( item ) )
                    return; // уже известный предмет или сам дневник — не «новый предмет»
                // As a Prefix, this checks the known-material list before the item is added. The
                // value passed is today's existing "newi" count plus one, e.g. two new items
                // already today makes this one 3. Nothing is logged if DiaryLog.Today returns
                // null.
                DiaryDay today = DiaryLog.Today();
                if ( today != null )
                    DiaryLog.Count( "newi", item.m_shared.m_name, today.Of( "newi" ).Count + 1 );
            }
        }

        [HarmonyPatch( typeof( Player ), "AddKnownBiome" )]
        static class NewBiomePatch
        {
            static void Prefix( Player __instance, BiomeSector biome )
            {
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || biome == null )
                    return;
                string name = biome.GetName( false );
                // Whether the biome is known is checked by the sector's GetName(false), but the
                // record uses BiomeSector.GetBiomeName. Biome.None is never logged.
                if ( !__instance.m_knownBiome.Contains( name ) && biome.Biome != Heightmap.Biome.None )
                    DiaryLog.Count( "newb", BiomeSector.GetBiomeName( biome.Biome ), 1 );
            }
        }

        [HarmonyPatch( typeof( Player ), "AddKnownLocationName" )]
        static class LocationPatch
        {
            static void Prefix( Player __instance, string label )
            {
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || string.IsNullOrEmpty( label ) )
                    return;
                // The label is logged only while it is absent from m_shownTutorials, checked
                // before the original runs.
                if ( !__instance.m_shownTutorials.Contains( label ) )
                    DiaryLog.Count( "loc", label, 1 );
            }
        }

        [HarmonyPatch( typeof( Achievements ), "AchievementEvent" )]
        static class AchievementPatch
        {
            static void Postfix( Achievement ach, bool showPopup )
            {
                // Only achievements that show a popup are counted, and only while a local player
                // exists.
                if ( showPopup && ach != null && !string.IsNullOrEmpty( ach.m_name ) && Player.m_localPlayer != null )
                    DiaryLog.Count( "ach", ach.m_name, 1 );
            }
        }

        [HarmonyPatch( typeof( Player ), "OnSkillLevelup" )]
        static class SkillPatch
        {
            static void Postfix( Player __instance, Skills.SkillType skill, float level )
            {
                if ( !DiaryLog.Enabled || __instance != Player.m_localPlayer || skill == Skills.SkillType.None )
                    return;
                // The level is floored before it goes to DiaryLog.Max, e.g. 14.7 becomes 14. It is
                // keyed by "$skill_" plus the lowercased skill name.
                DiaryLog.Max( "skill", "$skill_" + skill.ToString().ToLowerInvariant(), Mathf.Floor( level ) );
            }
        }

        [HarmonyPatch( typeof( Tameable ), "Tame" )]
        static class TamePatch
        {
            static void Prefix( Tameable __instance, out bool __state )
            {
                // Remembers whether the animal was already tamed, so Postfix counts only the
                // change from wild to tamed.
                __state = __instance.IsTamed();
            }

            static void Postfix( Tameable __instance, bool __state )
            {
                Player me = Player.m_localPlayer;
                // Besides the wild-to-tamed change, a local player and a Character component are
                // required.
                if ( !DiaryLog.Enabled || __state || me == null || !__instance.IsTamed() || __instance.m_character == null )
                    return;
                // приручение рядом со мной
                if ( Vector3.Distance( me.transform.position, __instance.transform.position ) <= 30 )
                    DiaryLog.Count( "tame", __instance.m_character.m_name, 1 );
            }
        }

        // монеты у игрока: по их изменению видно, прошла ли покупка/продажа
        static int Coins( StoreGui gui )
        {
            Player me = Player.m_localPlayer;
            // Returns 0 with no local player or no coin prefab; then the before and after counts
            // match, and no trade is recorded.
            return me == null || gui.m_coinPrefab == null ? 0 : me.GetInventory().CountItems( gui.m_coinPrefab.m_itemData.m_shared.m_name );
        }

        [HarmonyPatch( typeof( StoreGui ), "BuySelectedItem" )]
        static class BuyPatch
        {
            static void Prefix( StoreGui __instance, out (int coins, string name) __state )
            {
                // The coin count and the selected item's name are captured before the original
                // runs.
                __state = ( Coins( __instance ), __instance.m_selectedItem?.m_prefab?.m_itemData?.m_shared?.m_name );
            }

            static void Postfix( StoreGui __instance, (int coins, string name) __state )
            {
                // A purchase counts only if coins fell, e.g. 100 before and 80 after. The trader,
                // when present, is counted too.
                if ( !DiaryLog.Enabled || __state.name == null || Coins( __instance ) >= __state.coins )
                    return;
                DiaryLog.Count( "buy", __state.name, 1 );
                if ( __instance.m_trader != null )
                    DiaryLog.Count( "trader", __instance.m_trader.m_name, 1 );
            }
        }

        [HarmonyPatch( typeof( StoreGui ), "SellItem" )]
        static class SellPatch
        {
            static void Prefix( StoreGui __instance, out (int coins, string name) __state )
            {
                // The coin count and the sellable item's name are captured before the original
                // runs.
                __state = ( Coins( __instance ), __instance.GetSellableItem()?.m_shared?.m_name );
            }

            static void Postfix( StoreGui __instance, (int coins, string name) __state )
            {
                // A sale counts only if coins rose, e.g. 80 before and 95 after, and the trader is
                // counted as with purchases.
                if ( !DiaryLog.Enabled || __state.name == null || Coins( __instance ) <= __state.coins )
                    return;
                DiaryLog.Count( "sell", __state.name, 1 );
                if ( __instance.m_trader != null )
                    DiaryLog.Count( "trader", __instance.m_trader.m_name, 1 );
            }
        }

        [HarmonyPatch( typeof( Player ), "Update" )]
        static class TickPatch
        {
            /// <summary>
            /// Runs on every Player's Update, not only the local one, and hands the instance to
            /// DiaryLog.Tick.
            /// </summary>
            static void Postfix( Player __instance ) => DiaryLog.Tick( __instance );
        }

        [HarmonyPatch( typeof( PlayerProfile ), "SavePlayerData" )]
        static class SavePatch
        {
            /// <summary>
            /// Flushes the diary for the player being saved, before the profile data is written.
            /// </summary>
            static void Prefix( Player player ) => DiaryLog.Flush( player );
        }
    }
}
