/*
 * Plays the diary feature through inside a running world as one long coroutine, stage by stage,
 * and reports each outcome through Check and Note and each picture through Shot. The stages build
 * on each other. The diary item made at the start is carried through every step. The DiaryDay
 * returned by DiaryLog.Today collects the kills, stats, building, taming, discoveries and the raid
 * that the writer and panel then use. The page count taken before the chest step is the yardstick
 * for the chest, ground, relog and DiaryDeath checks. Waits use WaitForSecondsRealtime, so they
 * run on unscaled time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FeelGood.Diary;
using FeelGood.Diary.Core;
using UnityEngine;

namespace FeelGood.Dev
{
    // Scripted test run of the diary: unlocking the recipe, the daily log, the writer in every
    // tone and language, the panel, the controller, a diary of another owner, a chest, the
    // ground and a relog. Results go through Check, screenshots through Shot.
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs every diary stage in order and stops early only if the item or today's record is
        /// missing. State changed on the player, such as the recipe, biomes, language and config,
        /// is set up here and partly restored on the way.
        /// </summary>
        private IEnumerator DiaryTest()
        {
            // God mode keeps the player alive through the killing, taming and raid stages that
            // follow.
            Player p = Player.m_localPlayer;
            p.SetGodMode(true);
            // Setting the highest airborne height to the current height before and after Stand
            // keeps the move to the flat spot from being read as a fall.
            p.m_maxAirAltitude = p.transform.position.y;
            Inventory inv = p.GetInventory();
            Vector3 spot = FlatSpot(p.transform.position);
            Stand(p, spot);
            p.m_maxAirAltitude = p.transform.position.y;

            // The world around the spot gets time to settle before ClearArea removes objects
            // within 25 m.
            yield return new WaitForSecondsRealtime(4f);
            ClearArea(spot, 25f);        // nothing there by accident
            yield return new WaitForSecondsRealtime(1f);

            // -- unlock ---------------------------------------------------------------------
            ItemDrop drop = ObjectDB.instance.GetItemPrefab("fg_diary") is GameObject od ? od.GetComponent<ItemDrop>() : null;
            // Every later step needs this prefab, so a missing registration ends the run right
            // after the failed check.
            Check(drop != null, "diary: item fg_diary registered");
            if (drop == null) yield break;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The weight is only printed in the message; the condition checks the item type, the
            // stack size of 1, teleporting, no durability, no auto-despawn and a present first
            // icon.
            Check(shared.m_itemType == ItemDrop.ItemData.ItemType.Misc && shared.m_maxStackSize == 1
                  && shared.m_teleportable && !shared.m_useDurability && !drop.m_autoDestroy
                  && shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null,
                $"diary: misc item, stack 1, teleportable, no durability, never despawns on the ground, icon ({shared.m_weight} kg)");
            // The recipe is found by the prefab name of its result, and rec is built only for the
            // message. It lists each resource as name:amount, comma-joined, then "@" with the
            // station name and the minimum station level, or "none" when no recipe exists.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == "fg_diary");
            string rec = recipe == null ? "none"
                : string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))
                  + " @" + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "-")
                  + " " + recipe.m_minStationLevel;
            // Exactly four resources are required because the unlock stage below adds all but the
            // last one and expects the recipe to stay hidden until the fourth arrives.
            Check(recipe != null && recipe.m_enabled && recipe.m_craftingStation != null
                  && recipe.m_craftingStation.name == "piece_workbench" && recipe.m_resources.Length == 4,
                  "diary: recipe " + rec);

            // progressive disclosure: fresh knowledge hides it, the materials reveal it
            foreach (Piece.Requirement req in recipe.m_resources)
                p.m_knownMaterial.Remove(req.m_resItem.m_itemData.m_shared.m_name);
            // Forgetting the recipe and its materials, while marking the workbench as known at
            // level 1, leaves the materials as the only thing that can reveal the recipe.
            p.m_knownRecipes.Remove("$fg_diary");
            p.m_knownStations["$piece_workbench"] = 1;
            p.UpdateKnownRecipesList();
            bool knownBefore = p.IsRecipeKnown("$fg_diary");
            // Adds one of each of the first three materials; with four resources that means
            // indices 0 to 2.
            for (int i = 0; i < recipe.m_resources.Length - 1; i++)
                inv.AddItem(recipe.m_resources[i].m_resItem.gameObject.name, 1, 1, 0, 0, "");
            // A frame passes before each UpdateKnownRecipesList so the inventory change is in
            // place when known recipes are recomputed.
            yield return null;
            p.UpdateKnownRecipesList();
            bool knownWithThree = p.IsRecipeKnown("$fg_diary");
            inv.AddItem(recipe.m_resources[recipe.m_resources.Length - 1].m_resItem.gameObject.name, 1, 1, 0, 0, "");
            yield return null;
            p.UpdateKnownRecipesList();
            // Passes only if the recipe was hidden with none and with three materials, and became
            // known once the fourth was added.
            Check(!knownBefore && !knownWithThree && p.IsRecipeKnown("$fg_diary"),
                  $"A1: diary recipe unknown before ({knownBefore}), with 3 of 4 materials ({knownWithThree}), known with all four");

            // Emptying the inventory leaves the new diary as the only item that DiaryItem.IsDiary
            // can match in later lookups.
            inv.RemoveAll();
            // The player ID and name passed as crafter data are what IsOwner and OwnerName are
            // then expected to read back.
            ItemDrop.ItemData diary = inv.AddItem("fg_diary", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            Check(diary != null && DiaryItem.IsOwner(diary, p) && DiaryItem.OwnerName(diary) == p.GetPlayerName(),
                  "diary: belongs to the player who made it");
            Note("tooltip: " + Plain(diary.GetTooltip()));

            // Today's record must match the world's current day number; without it the log stages
            // cannot run.
            Diary.Core.DiaryDay day = DiaryLog.Today();
            Check(day != null && day.Day == EnvMan.instance.GetDay(), $"log: today's record exists (day {day?.Day}, world {day?.World})");
            if (day == null) yield break;
            PlayerProfile profile = Game.instance.GetPlayerProfile();

            // -- log: a kill ------------------------------------------------------------------
            GameObject deerPrefab = ZNetScene.instance.GetPrefab("Deer");
            // The deer is placed 4 m east and 2 m north of the spot, raised 0.3 m so it does not
            // start inside the ground.
            Character deer = UnityEngine.Object.Instantiate(deerPrefab, Ground(spot + new Vector3(4f, 0f, 2f)) + Vector3.up * 0.3f,
                Quaternion.identity).GetComponent<Character>();
            yield return new WaitForSecondsRealtime(0.5f);
            // A player hit of 100000 damage with the player set as attacker kills in one blow and
            // credits the kill to the player.
            HitData hit = new HitData { m_point = deer.transform.position, m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_damage = 100000f;
            hit.SetAttacker(p);
            deer.Damage(hit);
            // EqWait polls the log for up to 8 s until the deer appears. The record is then
            // fetched again, and the check also expects a "first" entry for the same creature.
            yield return EqWait(() => DiaryLog.Today().Get("kill", "$enemy_deer") > 0, 8f);
            day = DiaryLog.Today();
            Check(day.Get("kill", "$enemy_deer") >= 1 && day.Get("first", "$enemy_deer") >= 1,
                  "log: a deer killed by the player counts (and is its first deer ever)");

            // several kills at once, a kill together with others, a boss
            for (int i = 0; i < 3; i++) Game.instance.RPC_RegisterKill(0, "$enemy_greydwarf", 0, 1, 1, true);
            Game.instance.RPC_RegisterKill(0, "$enemy_troll", 0, 1, 2, true);
            Game.instance.RPC_RegisterKill(0, "$enemy_eikthyr", 1, 1, 1, true);
            Check(day.Get("kill", "$enemy_greydwarf") == 3 && day.Get("gkill", "$enemy_troll") == 1
                  && day.Events.Any(e => e.Cat == "boss" && e.F(0) == "$enemy_eikthyr" && e.F(1) == "1"),
                  "log: kills per creature, a kill together with others, Eikthyr as a boss fought alone");

            // -- log: crafting, cooking, harvesting, food -------------------------------------
            inv.AddItem("Wood", 30, 1, 0, 0, "");
            inv.AddItem("Stone", 20, 1, 0, 0, "");
            inv.AddItem("Resin", 10, 1, 0, 0, "");
            yield return null;
            string axeName = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            string meatName = ObjectDB.instance.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Craft stats feed the log. The bronze axe counts under "craft", but three cooked meat
            // are expected under "cook" instead.
            profile.IncrementStatItemCraft(axeName, 1);
            profile.IncrementStatItemCraft(meatName, 3);
            // Five single raspberry harvests must sum to 5 across "harv". Three different foods
            // eaten must give three distinct "eat" keys.
            for (int i = 0; i < 5; i++) profile.IncrementStatPickable("Raspberry", 1);
            foreach (string food in new[] { "CookedMeat", "Raspberry", "Honey" })
                profile.IncrementStatFoodEaten(ObjectDB.instance.GetItemPrefab(food).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
            Check(day.Get("pick", "$item_wood") >= 30 && day.Get("craft", axeName) == 1
                  && day.Get("cook", meatName) == 3 && day.Of("harv").Values.Sum() == 5 && day.Of("eat").Count == 3,
                  $"log: pickups (wood {day.Get("pick", "$item_wood")}), crafted axe, cooked meat (as food), harvest {day.Of("harv").Values.Sum()}, three foods eaten");

            // -- log: building ----------------------------------------------------------------
            int builtBefore = (int)day.Sum("build");
            Piece bench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
            Piece wall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            profile.IncrementStatBuildPiecePlaced(bench.m_name, 1);
            p.PlacePiece(bench, Ground(spot + new Vector3(-4f, 0f, 3f)), Quaternion.identity, false, false);
            for (int i = 0; i < 4; i++)
            {
                profile.IncrementStatBuildPiecePlaced(wall.m_name, 1);
                // Walls go 2 m apart along x, at offsets -8, -6, -4 and -2, all 8 m north of the
                // spot.
                p.PlacePiece(wall, Ground(spot + new Vector3(-8f + i * 2f, 0f, 8f)), Quaternion.identity, false, false);
            }
            yield return null;
            Check(day.Sum("build") - builtBefore >= 5 && day.Get("mark", bench.m_name) >= 1,
                  $"log: building counted ({day.Sum("build") - builtBefore} pieces), the workbench as a landmark");

            // -- log: taming ------------------------------------------------------------------
            GameObject wolfPrefab = ZNetScene.instance.GetPrefab("Wolf");
            Tameable wolf = UnityEngine.Object.Instantiate(wolfPrefab, Ground(spot + new Vector3(6f, 0f, -3f)) + Vector3.up * 0.3f,
                Quaternion.identity).GetComponent<Tameable>();
            yield return new WaitForSecondsRealtime(0.5f);
            // Tame runs only if the wolf prefab carries a Tameable; the check then expects a wolf
            // under "tame".
            if (wolf != null) wolf.Tame();
            yield return null;
            Check(day.Get("tame", "$enemy_wolf") >= 1, "log: a wolf tamed nearby");

            // -- log: first time in a biome and on a land, the weather and the biome ----------
            p.m_knownBiome.Remove("$biome_swamp");
            p.AddKnownBiome(new BiomeSector((AltBiomeWorldData)null, Heightmap.Biome.Swamp));
            string land = "$location_forestcrypt";
            // Clearing the shown tutorial for the location name lets AddKnownLocationName treat it
            // as new and log it under "loc".
            p.m_shownTutorials.Remove(land);
            p.AddKnownLocationName(land);
            p.OnSkillLevelup(Skills.SkillType.Axes, 20);
            p.SetGuardianPower("GP_Eikthyr");
            Game.instance.IncrementPlayerStat((PlayerStatType)87, 1);
            // The 4.5 s wait gives the log time to register the skill level, guardian power and
            // stat, and to take at least one weather and biome sample.
            yield return new WaitForSecondsRealtime(4.5f);
            Check(day.Get("newb", "$biome_swamp") > 0 && day.Get("loc", land) > 0 && day.Get("skill", "$skill_axes") == 20
                  && day.Of("power").Count > 0,
                  $"log: new land (swamp), a place ({Localization.instance.Localize(land)}), axes 20, power {string.Join(",", day.Of("power").Keys)}");
            Check(day.Of("wx").Count > 0 && day.Of("biome").Count > 0,
                  $"log: weather and biome sampled ({string.Join(",", day.Of("wx").Select(kv => kv.Key + " " + kv.Value.ToString("0")))}; {string.Join(",", day.Of("biome").Select(kv => kv.Key + " " + kv.Value.ToString("0")))})");

            // -- log: a raid around the player -------------------------------------------------
            RandomEvent raid = RandEventSystem.instance.m_events.FirstOrDefault(e => e.m_name == "army_eikthyr")
                               ?? RandEventSystem.instance.m_events.FirstOrDefault(e => e.m_enabled);
            if (raid != null)
            {
                // The raid is started at the player, runs for 6 s, is reset, and then gets 4.5 s
                // to be logged. The event must name the raid and the current world.
                RandEventSystem.instance.SetRandomEventByName(raid.m_name, p.transform.position);
                yield return new WaitForSecondsRealtime(6f);
                RandEventSystem.instance.ResetRandomEvent();
                yield return new WaitForSecondsRealtime(4.5f);
                Check(day.Events.Any(e => e.Cat == "raid" && e.F(0) == raid.m_name && e.F(1) == DiaryLog.WorldName),
                      $"log: raid {raid.m_name} around the player, survived");
                // The wider 60 m clear removes whatever the raid spawned before later stages place
                // objects.
                ClearArea(spot, 60f);
            }

            // -- writer: five tones in English and German --------------------------------------
            day.Add("with", "Bjarne", 400);
            StringBuilder texts = new StringBuilder();
            bool complete = true;
            foreach (string lang in new[] { "English", "German" })
            {
                Localization.instance.SetLanguage(lang);
                for (int tone = 0; tone < 5; tone++)
                {
                    // Each tone from 0 to 4 is written in both languages from the same seed. An
                    // entry counts as complete only if it is longer than 80 characters and holds
                    // no "{", "$" or "["; a leftover token such as "$item_wood" fails it.
                    string text = DiaryWriter.Write(day, tone, day.Seed, new DiaryPanel.GameLang());
                    complete &= text.Length > 80 && !text.Contains("{") && !text.Contains("$") && !text.Contains("[");
                    texts.Append("=== ").Append(lang).Append(' ').Append((DiaryTone)tone).Append('\n').Append(text).Append("\n\n");
                }
            }
            // Language goes back to English for the panel checks. The texts are saved as UTF-8
            // without a byte-order mark so German letters stay readable.
            Localization.instance.SetLanguage("English");
            File.WriteAllText(Path.Combine(_out, "diary_texts.txt"), texts.ToString(), new UTF8Encoding(false));
            Check(complete, "writer: entries in five tones, English and German, complete (diary_texts.txt)");
            Stand(p, spot);
            // The inventory is opened first so the next check can see that using the diary closes
            // it.
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.8f);

            // -- panel: open ------------------------------------------------------------------
            p.UseItem(inv, diary, true);
            yield return new WaitForSecondsRealtime(0.8f);
            // Besides the panel being open, the check requires the inventory to be hidden, text
            // input to be visible and the player to take no input.
            Check(DiaryPanel.IsOpen && !InventoryGui.IsVisible() && TextInput.IsVisible() && !p.TakeInput(),
                  $"panel: using the diary opens it ({DiaryPanel.IsOpen}), the inventory closes ({!InventoryGui.IsVisible()}), the game takes no input (text input {TextInput.IsVisible()}, take input {p.TakeInput()})");
            Check(DiaryPanel.RowKind(DiaryPanel.SelectedIndex) == "Draft" && DiaryPanel.Heading.Contains(day.Day.ToString())
                  && DiaryPanel.Field.text.Length > 50,
                $"panel: today's draft selected, heading '{DiaryPanel.Heading}', text {DiaryPanel.Field.text.Length} chars");
            yield return Shot("diary_en");

            // -- panel: an edit of the automatic text kept at once ---------------------------
            DiaryPanel.Field.text += "\nAnd then I sat by the fire.";
            yield return null;
            Check(day.AutoText != null && day.AutoText.EndsWith("by the fire."), "panel: an edit of the automatic text is kept at once");

            // -- panel: changing the tone asks first -------------------------------------------
            int toneBefore = day.Tone;
            DiaryPanel.PressTone(1);
            yield return new WaitForSecondsRealtime(0.5f);
            bool asked = UnifiedPopup.IsVisible();
            yield return PopupAnswer(true);
            Check(asked && day.AutoText == null && day.Tone != toneBefore && !DiaryPanel.Field.text.Contains("by the fire"),
                  $"panel: tone change asks (edits would go), then writes anew (tone {toneBefore} -> {day.Tone})");

            // -- panel: reword gives the next variant -------------------------------------------
            string before = DiaryPanel.Field.text;
            DiaryPanel.PressReroll();
            yield return null;
            Check(DiaryPanel.Field.text != before && DiaryPanel.Field.text.Length > 50, "panel: reword gives another text");
            yield return Shot("diary_tone");

            // -- panel: write in asks, then moves the entry into the story --------------------
            string wording = DiaryPanel.Field.text;
            int pagesBefore = DiaryItem.PageCount(diary);
            DiaryPanel.PressConfirm();
            yield return new WaitForSecondsRealtime(0.6f);
            bool asked2 = UnifiedPopup.IsVisible();
            yield return Shot("diary_confirm");
            // The first confirm is refused and must leave the page count unchanged; only the
            // second, answered yes, writes the page.
            yield return PopupAnswer(false);         // no: nothing happens, the draft stays
            Check(asked2 && DiaryItem.PageCount(diary) == pagesBefore, "panel: 'write in' asks 'are you sure?'; no keeps the draft");
            DiaryPanel.PressConfirm();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return PopupAnswer(true);
            List<DiaryEntry> story = DiaryItem.Pages(diary);
            // Writing in must add exactly one page, with the cleaned text and today's day number,
            // and must close the day's record.
            Check(story.Count == pagesBefore + 1 && story.Last().Text == DiaryStore.Clean(wording, 2000)
                  && story.Last().Day == day.Day && day.Closed,
                  $"panel: yes writes the page into the book (day {story.LastOrDefault()?.Day}, {story.LastOrDefault()?.Text.Length} chars), the day's record is closed");
            Check(DiaryPanel.RowKind(DiaryPanel.SelectedIndex) == "Page" && DiaryPanel.Field.readOnly && !DiaryPanel.Field.interactable && !DiaryPanel.ConfirmButton.gameObject.activeSelf,
                  "panel: the written page is shown fixed (read-only, no write-in button)");
            yield return Shot("diary_page");

            // -- panel: events after writing in open the next part of the day -------------------
            Game.instance.RPC_RegisterKill(0, "$enemy_boar", 0, 1, 1, true);
            Diary.Core.DiaryDay day2 = DiaryLog.Today();
            Check(!ReferenceEquals(day2, day) && day2.Day == day.Day && day2.Part == day.Part + 1 && day2.Get("kill", "$enemy_boar") == 1,
                  "log: events after writing in start the next part of the same day");

            // -- panel: write your own entry ------------------------------------------------------
            DiaryPanel.PressNewOwn();
            yield return null;
            Check(DiaryPanel.RowKind(DiaryPanel.SelectedIndex) == "OwnDraft" && !DiaryPanel.Field.readOnly,
                  "panel: 'write your own entry' opens an empty own page for today");
            // Umlauts and ß test that the stored page keeps non-ASCII text; "Übermut" is searched
            // for afterwards.
            DiaryPanel.Field.text = "Heute habe ich über Odin nachgedacht. Äpfel, Öl, Übermut, Straße.";
            yield return null;
            DiaryPanel.PressConfirm();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return PopupAnswer(true);
            List<DiaryEntry> pages2 = DiaryItem.Pages(diary);
            // Own pages have Kind "o". After writing one in, no day may keep an OwnText draft.
            Check(pages2.Count == pagesBefore + 2 && pages2.Any(e => e.Kind == "o" && e.Text.Contains("Übermut"))
                  && DiaryLog.Days.All(d => d.OwnText == null),
                  "panel: own entry written in (umlauts kept), no draft of it left behind");

            // A second own draft is filled and then discarded through its popup, which again must
            // leave no OwnText anywhere.
            DiaryPanel.PressNewOwn();
            yield return null;
            DiaryPanel.Field.text = "to be thrown away";
            DiaryPanel.PressDiscard();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return PopupAnswer(true);
            Check(DiaryLog.Days.All(d => d.OwnText == null), "panel: discard asks, then the own draft is gone");

            // -- pad: controller navigates, B closes, game again ---------------------------------
            if (DiaryPanel.Field.isFocused) DiaryPanel.Field.DeactivateInputField();
            yield return new WaitForSecondsRealtime(0.2f);
            // ForcePad and the PadPressed hook stand in for the controller: the hook reports a
            // button as pressed only while pressed holds its name. Each press is held for two
            // frames and then released.
            DiaryPanel.ForcePad = true;
            string pressed = null;
            DiaryPanel.PadPressed = name => name == pressed;
            int at = DiaryPanel.SelectedIndex;
            pressed = "JoyDPadUp";
            yield return null;
            yield return null;
            pressed = null;
            yield return new WaitForSecondsRealtime(0.3f);
            int up = DiaryPanel.SelectedIndex;
            pressed = "JoyDPadDown";
            yield return null;
            yield return null;
            pressed = null;
            yield return new WaitForSecondsRealtime(0.3f);
            // Up then down must leave the starting row and return to it, for example 3 -> 2 -> 3.
            Check(up != at && DiaryPanel.SelectedIndex == at, $"pad: D-pad walks the list ({at} -> {up} -> {DiaryPanel.SelectedIndex})");
            yield return Shot("diary_pad");
            pressed = "JoyButtonB";
            yield return null;
            yield return null;
            pressed = null;
            Check(!DiaryPanel.IsOpen && !TextInput.IsVisible(), "pad: B closes the diary, the game takes input again");
            // Both hooks are reset so later stages read the real controller again.
            DiaryPanel.ForcePad = false;
            DiaryPanel.PadPressed = null;

            // -- German, and the entry without English words -------------------------------------
            Localization loc = Localization.instance;
            loc.SetLanguage("German");
            p.UseItem(inv, diary, true);
            yield return new WaitForSecondsRealtime(0.6f);
            // Selects the first "Draft" row; when there is none, FirstOrDefault gives index 0.
            DiaryPanel.SelectRow(Enumerable.Range(0, DiaryPanel.RowCount).FirstOrDefault(i => DiaryPanel.RowKind(i) == "Draft"));
            yield return null;
            // The German check looks for a "Tag " heading and no English " the " in the draft.
            Check(DiaryPanel.IsOpen && DiaryPanel.Heading.StartsWith("Tag ") && !DiaryPanel.Field.text.Contains(" the "),
                  $"German: heading '{DiaryPanel.Heading}', the draft told in German: {Flat(DiaryPanel.Field.text).Substring(0, Math.Min(80, DiaryPanel.Field.text.Length))}");
            yield return Shot("diary_de");
            DiaryPanel.Close();
            loc.SetLanguage("English");

            // -- another player's diary: written pages only, nothing else -------------------------
            string id = diary.m_customData["zap.feelgood.diary.owner"];
            diary.m_customData["zap.feelgood.diary.owner"] = "123456789";
            diary.m_customData["zap.feelgood.diary.ownername"] = "Sigrun";
            p.UseItem(inv, diary, true);
            yield return null;
            // Another owner's book must show only "Page" rows and no button for an own entry.
            bool others = DiaryPanel.IsOpen
                && Enumerable.Range(0, DiaryPanel.RowCount).All(i => DiaryPanel.RowKind(i) == "Page")
                && !DiaryPanel.NewOwnButton.gameObject.activeSelf;
            yield return Shot("diary_other");
            DiaryPanel.Close();
            // With DiaryOthersRead off, using the foreign book must leave the panel shut; the
            // option is set back to true right after.
            Cfg.DiaryOthersRead.Value = false;
            p.UseItem(inv, diary, true);
            yield return null;
            bool shut = !DiaryPanel.IsOpen;
            Cfg.DiaryOthersRead.Value = true;
            diary.m_customData["zap.feelgood.diary.owner"] = id;
            diary.m_customData["zap.feelgood.diary.ownername"] = p.GetPlayerName();
            Check(others && shut, "another player's diary: written pages readable, no drafts, no writing; with OthersMayRead off it stays shut");

            // -- chest: in and out keeps everything ------------------------------------------------
            int pages = DiaryItem.PageCount(diary);
            string pagesData = diary.m_customData["zap.feelgood.diary.pages"];
            GameObject chestObj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                Ground(spot + new Vector3(2f, 0f, -4f)), Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.5f);
            Inventory chest = chestObj.GetComponent<Container>().GetInventory();
            // The diary goes into the chest and is taken back out. The inventory is then searched
            // again rather than reusing the old reference.
            chest.MoveItemToThis(inv, diary);
            yield return new WaitForSecondsRealtime(0.5f);
            ItemDrop.ItemData fromChest = chest.GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            inv.MoveItemToThis(chest, fromChest);
            yield return null;
            diary = inv.GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            Check(fromChest != null && diary != null && DiaryItem.PageCount(diary) == pages
                  && diary.m_customData["zap.feelgood.diary.pages"] == pagesData && DiaryItem.IsOwner(diary, p),
                  $"chest: in and out, {pages} pages and owner kept");

            // -- ground: dropped and picked up, one with pages never despawns ----------------------
            p.DropItem(inv, diary, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            // The dropped book is found among all ItemDrops by its shared item name.
            ItemDrop dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(d => d.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name);
            // On the ground it must keep its pages and its auto-despawn flag must stay off;
            // BookShots photographs it before it is picked up.
            bool held = dropped != null && !dropped.m_autoDestroy && DiaryItem.PageCount(dropped.m_itemData) == pages;
            yield return BookShots(dropped);
            if (dropped != null) p.Pickup(dropped.gameObject, false, false);
            yield return new WaitForSecondsRealtime(0.5f);
            diary = inv.GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            Check(held && diary != null && DiaryItem.PageCount(diary) == pages,
                "ground: dropped and picked up again, pages kept, no despawn");

            // -- relog: everything survives, also an own page not yet written and today's events --
            DiaryLog.Today().OwnText = "Draft before the relog.";
            DiaryLog.MarkDirty();
            yield return StartCoroutine(Safe(EquipRelog()));
            // Player and inventory are read again after the relog; with no player the run records
            // a failure and ends.
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog: player back"); yield break; }
            inv = p.GetInventory();
            p.SetGodMode(true);
            diary = inv.GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            Check(diary != null && DiaryItem.PageCount(diary) == pages && DiaryItem.IsOwner(diary, p),
                  $"relog: the diary with its {pages} pages is back");
            Check(DiaryLog.Days.Any(d => d.OwnText == "Draft before the relog.") && DiaryLog.Days.Any(d => d.Get("kill", "$enemy_boar") == 1),
                "relog: the own draft and the logged events of the day are back (character data)");

            // The death stage gets the page count that all the earlier stages have kept stable.
            yield return StartCoroutine(Safe(DiaryDeath(pages)));
        }
    }
}
