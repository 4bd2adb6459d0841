/*
 * Integration tests of the diary in a booted game. They cover crafting the book and its tooltip,
 * the day log sampled while the game runs and saved in the player's custom data, the book's panel
 * driven by buttons, popup and gamepad, pruning, the recipe rebuilt from config, and logged
 * deaths, boss kills and raids. The log and the panel keep private static state, so Boot resets it
 * through reflection before Host.Boot, and Dispose closes the panel after each test. Saved forces
 * a profile save and decodes the stored days, which is how most tests inspect the log.
 */
using System;
using System.Linq;
using System.Reflection;
using FeelGood;
using FeelGood.Diary;
using FeelGood.Diary.Core;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    public class DiaryTests : IDisposable
    {
        /// <summary>
        /// The custom-data key under which the day log is saved on the player; Saved reads it and
        /// the pruning test writes it directly.
        /// </summary>
        const string KeyDays = "zap.feelgood.diary.days";

        // A game of its own: the tests share one process, so the diary's log starts as in a fresh
        // one.
        static Host.World Boot()
        {
            // Each tuple names a private static field and its starting value: the day list and
            // player go to null, the sample and flush timers to 0, and the panel's two frame
            // markers to -10. These must be set before Host.Boot so the new game's log starts from
            // them.
            foreach (var (type, field, value) in new (string, string, object)[] {
                ("DiaryLog", "_days", null), ("DiaryLog", "_player", null), ("DiaryLog", "_nextSample", 0f), ("DiaryLog", "_nextFlush", 0f),
                ("DiaryPanel", "_focusFrame", -10), ("DiaryPanel", "_popupFrame", -10) })
                typeof(DiaryItem).Assembly.GetType("FeelGood.Diary." + type).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            return Host.Boot();
        }

        // The book is shut before the next test's game.
        public void Dispose()
            => typeof(DiaryItem).Assembly.GetType("FeelGood.Diary.DiaryPanel").GetMethod("Close").Invoke(null, null);

        // A diary the player made, as the workbench hands it over.
        static ItemDrop.ItemData OwnBook(Host.World w)
            => w.Player.GetInventory().AddItem("fg_diary", 1, 1, 0, w.Player.GetPlayerID(), w.Player.GetPlayerName());

        static DiaryDay[] Saved(Host.World w)
        {
            // The log reaches the custom data only when the profile is saved, so the save must
            // come before the read.
            w.Game.GetPlayerProfile().SavePlayerData(w.Player);
            return DiaryStore.ReadDays(w.Player.m_customData[KeyDays]).ToArray();
        }

        // The book's window, over the inventory screen.
        static GameObject Panel(Host.World w) => w.Gui.transform.Find("FG_DiaryPanel").gameObject;
        /// <summary>
        /// The search includes inactive buttons, so hidden ones such as confirm and newOwn in
        /// read-only mode can still be found.
        /// </summary>
        static Button Button(GameObject panel, string name) => panel.GetComponentsInChildren<Button>(true).First(b => b.name == name);

        [Fact]
        public void ACraftedDiaryIsItsCraftersAndItsTooltipShowsPagesAndWaitingDays()
        {
            var w = Boot();
            // Only the diary's materials are given; the later count of 0 deer hide shows that
            // crafting used them up.
            foreach (var (item, n) in new[] { ("DeerHide", 2), ("LeatherScraps", 4), ("Resin", 2), ("Feathers", 1) }) w.Give(item, n);
            var bench = UnityEngine.Object.Instantiate(w.Prefab("piece_workbench"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            w.Interact(bench);
            // Clicking the row selects the diary recipe, and the craft button then makes it; the 3
            // seconds give crafting time to finish.
            w.Gui.m_availableRecipes.Single(p => p.Recipe.m_item.name == "fg_diary").InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            w.Run(3f);

            // Exactly one diary must end up in the inventory.
            var book = w.Player.GetInventory().GetAllItems().Single(DiaryItem.IsDiary);
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_deerhide"));
            w.Net.SetNetTime(EnvMan.instance.m_dayLengthSec + 10);   // the day just lived waits
            w.Run(3f);
            string tip = book.GetTooltip();
            // The tooltip names the crafter, Tester, and shows 0 pages and 1 day waiting to be
            // written.
            Assert.Contains(Lang.T("fg_diary_tip_owner", "Tester"), tip);
            Assert.Contains(Lang.T("fg_diary_tip_pages", 0), tip);
            Assert.Contains(Lang.T("fg_diary_tip_drafts", 1), tip);

            // After the setting is turned off, refreshing the panel drops the diary recipe.
            Cfg.Diary.Value = false;
            w.Gui.UpdateCraftingPanel();
            Assert.DoesNotContain(w.Gui.m_availableRecipes, p => p.Recipe.m_item.name == "fg_diary");
        }

        [Fact]
        public void ThePlayersDayIsLoggedAndSavedWithThePlayer()
        {
            var w = Boot();
            w.Run(5f);                                                        // out in the meadows, clear skies
            w.Player.Pickup(UnityEngine.Object.Instantiate(w.Prefab("Wood"), new Vector3(0f, 0f, 1f), Quaternion.identity));
            var food = w.Give("CarrotSoup");
            w.Player.UseItem(null, food, true);                               // eaten
            w.Game.RPC_RegisterKill(0L, "$enemy_boar", 0, 1, 2, true);        // a boar brought down together

            // Only one day exists, day 0, still open.
            var day = Saved(w).Single();
            Assert.Equal((0, false), (day.Day, day.Closed));
            // Five seconds in the meadows under clear skies give 4 samples each of biome and
            // weather.
            Assert.Equal(4, day.Get("biome", "$biome_meadows"));
            Assert.Equal(4, day.Get("wx", "Clear"));
            // Picking up wood counts both as a pickup and as a new item of the day.
            Assert.Equal((1, 1), (day.Get("pick", "$item_wood"), day.Get("newi", "$item_wood")));
            Assert.Equal(2, day.Get("newi", "$item_carrotsoup"));             // the second new item of the day
            Assert.Equal(1, day.Get("eat", "$item_carrotsoup"));
            // The one kill shows up as a first kill, a kill and a group kill.
            Assert.Equal((1, 1, 1), (day.Get("first", "$enemy_boar"), day.Get("kill", "$enemy_boar"), day.Get("gkill", "$enemy_boar")));
        }

        [Fact]
        public void ANewDayRemindsTheOwnerCarryingTheirDiary()
        {
            var w = Boot();
            // The book must be the player's own and in the inventory for the new day to prompt a
            // reminder.
            OwnBook(w);
            w.Run(3f);
            // Net time jumps past one day length, and running lets the log notice the change of
            // day.
            w.Net.SetNetTime(EnvMan.instance.m_dayLengthSec + 10);
            w.Run(3f);
            Assert.Contains(Lang.T("fg_diary_reminder", 0), w.Messages.m_log);
        }

        [Fact]
        public void UsingTheDiaryOpensTheDayAsADraftToWriteIn()
        {
            var w = Boot();
            // The confirm dialog needs a UnifiedPopup in the scene; the test presses its right
            // button as "yes".
            new GameObject("Popup").AddComponent<UnifiedPopup>();
            var book = OwnBook(w);
            w.Run(5f);
            w.Player.UseItem(null, book, true);

            var panel = Panel(w);
            Assert.True(panel.activeSelf);
            Assert.True(TextInput.IsVisible());                               // the game takes no input
            var field = panel.GetComponentInChildren<GuiInputField>();
            // The draft is prefilled from the day's log in tone 0.
            string cheerful = field.text;
            Assert.False(string.IsNullOrEmpty(cheerful));
            // Moving the tone right to 1 rewrites the draft; the saved page later records Tone 1.
            Button(panel, "toneRight").onClick.Invoke();
            Assert.NotEqual(cheerful, field.text);

            Button(panel, "confirm").onClick.Invoke();                        // asks first
            Assert.Empty(DiaryItem.Pages(book));
            UnifiedPopup.instance.buttonRight.onClick.Invoke();               // yes
            var page = Assert.Single(DiaryItem.Pages(book));
            // The page stores day 0, tone 1 and exactly the text shown in the field.
            Assert.Equal((0, 1, field.text), (page.Day, page.Tone, page.Text));
            Assert.True(Saved(w).Single(d => d.Part == 0).Closed);            // the day is closed, a later part opens

            w.Step(3);                                                        // Esc a moment after the popup
            ZInput.m_keysDown.Add(KeyCode.Escape);
            w.Step();
            ZInput.m_keysDown.Clear();
            // Escape closes the panel and releases text input again.
            Assert.False(panel.activeSelf);
            Assert.False(TextInput.IsVisible());
        }

        [Fact]
        public void PruningKeepsTodaysPageOverOlderWorldsLaterDays()
        {
            var w = Boot();
            // A character who lived days 100 to 129 in another world, none written in, comes here.
            w.Player.m_customData[KeyDays] = DiaryStore.WriteDays(Enumerable.Range(100, 30).Select(d => new DiaryDay("Elsewhere", 99L, d)).ToList());
            w.Player.SetPlayerID(2L, "Tester");
            // 12 seconds let the log sample today and prune.
            w.Run(12f);

            var days = Saved(w);
            // 30 stored days plus today would be 31, yet 30 are saved: today's day is kept and day
            // 100, the lowest, is gone.
            Assert.Equal(30, days.Length);
            Assert.Contains(days, d => d.WorldUid == 0L && d.Day == 0 && d.Get("biome", "$biome_meadows") > 0);
            Assert.DoesNotContain(days, d => d.Day == 100);
        }

        [Fact]
        public void TheRecipeFollowsTheConfig()
        {
            var w = Boot();
            var recipe = w.Db.m_recipes.Single(r => r.m_item != null && r.m_item.name == "fg_diary");
            Cfg.DiaryRecipe.Value = "Wood:3,NoSuchThing:2";                   // an unknown item is left out
            Cfg.DiaryStation.Value = "forge";
            Cfg.DiaryStationLevel.Value = 0;                                  // raised to 1
            // Setting the config rebuilds the recipe at once with no frame step: only Wood x3, the
            // forge as station, and level 1.
            Assert.Equal(("Wood", 3), (recipe.m_resources.Single().m_resItem.name, recipe.m_resources.Single().m_amount));
            Assert.Equal(("$piece_forge", 1), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));

            Cfg.DiaryRecipe.Value = "NoSuchThing:2";                          // nothing known: the last recipe stays
            Cfg.DiaryStation.Value = " ";                                     // blank: made by hand
            // With no known item, the previous resources stay; a blank station leaves the recipe
            // with no station.
            Assert.Equal("Wood", recipe.m_resources.Single().m_resItem.name);
            Assert.Null(recipe.m_craftingStation);
        }

        // Another player of the world, in the game with a network view of her own.
        static Player Freya(Vector3 at)
        {
            var go = new GameObject("Freya");
            // Components are added while the object is inactive, so Unity delays Awake until
            // SetActive(true), when the ZNetView is already present.
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var freya = go.AddComponent<Player>();
            go.SetActive(true);
            freya.SetPlayerID(2L, "Freya");
            return freya;
        }

        // A deadly hit, from the attacker when there is one.
        static HitData Blow(Character attacker)
        {
            // 500 damage marked as a player hit; a null attacker gives a death with no killer, as
            // used for Freya's own death.
            var hit = new HitData { m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_damage = 500f;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void DyingToAnotherPlayerLogsTheDeathAndTellsTheKiller()
        {
            var w = Boot();
            w.Run(3f);
            // Freya stands 2 units away when she deals the blow.
            w.Player.Damage(Blow(Freya(new Vector3(0f, 0f, 2f))));

            var day = Saved(w).Single();
            // The fields are the hit type, the killer's name, "p" (the same marker
            // DiaryWriterTests uses to get "Bob killed me.") and the biome.
            Assert.Equal(new[] { "PlayerHit", "Freya", "p", "$biome_meadows" }, day.Events.Single(e => e.Cat == "death").Fields);
            Assert.Equal(new[] { "Tester" }, day.Events.Single(e => e.Cat == "pvp").Fields);   // the killer's client, this one peer
        }

        // The writer's view of the game's language, as the game gives it.
        sealed class GameWords : IDiaryLang
        {
            /// <summary>
            /// The player name matches the booted player, Tester. German is set by the test instead
            /// of being read from the game, so both languages can be compared.
            /// </summary>
            public bool German { get; set; }
            public string PlayerName => "Tester";
            public string Localize(string token) => Localization.instance.Localize(token);
        }

        [Fact]
        public void TheDraftIsWrittenInTheDefaultToneAndTheGamesLanguage()
        {
            var w = Boot();
            // The default tone and the game's language are set before the book is opened, so the
            // first draft uses them.
            Cfg.DiaryTone.Value = "Gloomy";
            Localization.instance.SetLanguage("German");
            var book = OwnBook(w);
            w.Run(5f);
            w.Player.UseItem(null, book, true);

            var day = Saved(w).Single();
            string text = Panel(w).GetComponentInChildren<GuiInputField>().text;
            // The draft equals Write with the Gloomy tone, the day's own seed and German; the
            // English version differs, so the language really comes from the game.
            Assert.Equal(DiaryWriter.Write(day, (int)DiaryTone.Gloomy, day.Seed, new GameWords { German = true }), text);
            Assert.NotEqual(DiaryWriter.Write(day, (int)DiaryTone.Gloomy, day.Seed, new GameWords()), text);
        }

        [Fact]
        public void AnotherPlayersDiaryStaysShutUnlessOthersMayRead()
        {
            var w = Boot();
            // The book is added with crafter ID 2 and name Freya, so it belongs to someone else.
            var book = w.Player.GetInventory().AddItem("fg_diary", 1, 1, 0, 2L, "Freya");
            Cfg.DiaryOthersRead.Value = false;
            w.Player.UseItem(null, book, true);
            // With reading by others off, no panel is ever created and a private notice is shown
            // instead.
            Assert.Null(w.Gui.transform.Find("FG_DiaryPanel"));
            Assert.Contains(Lang.T("fg_diary_private", "Freya"), w.Messages.m_log);

            Cfg.DiaryOthersRead.Value = true;
            w.Player.UseItem(null, book, true);
            var panel = Panel(w);
            Assert.True(panel.activeSelf);
            Assert.Contains(Lang.T("fg_diary_not_yours", "Freya"), w.Messages.m_log);
            // With reading allowed, the panel opens read-only, shows a not-yours notice and hides
            // the confirm and new-entry buttons.
            Assert.True(panel.GetComponentInChildren<GuiInputField>().readOnly); // read, never written in
            Assert.False(Button(panel, "confirm").gameObject.activeSelf);
            Assert.False(Button(panel, "newOwn").gameObject.activeSelf);
        }

        // One press of a gamepad button, then a moment.
        static void Pad(Host.World w, string button)
        {
            // The button is held for one frame, then 15 empty frames follow, so the next press
            // counts as new.
            ZInput.m_buttonsDown.Add(button);
            w.Step();
            ZInput.m_buttonsDown.Clear();
            w.Step(15);
        }

        [Fact]
        public void TheGamepadRewordsDiscardsStartsAnOwnPageAndCloses()
        {
            var w = Boot();
            var book = OwnBook(w);
            w.Run(3f);
            w.Player.UseItem(null, book, true);
            var panel = Panel(w);
            var field = panel.GetComponentInChildren<GuiInputField>();
            var heading = panel.GetComponentsInChildren<TMPro.TMP_Text>(true).First(t => t.name == "heading");
            // When it opens, the panel chooses today's draft for day 0.
            Assert.Equal(Lang.T("fg_diary_day", 0), heading.text);            // today's draft is chosen
            int seed = Saved(w).Single().Seed;

            ZInput.m_gamepadActive = true;
            Pad(w, "JoyButtonX");                                             // reword
            var day = Saved(w).Single();
            // Rewording replaces the seed with seed % 999983 + 7919 and rewrites the draft from
            // the new seed.
            Assert.Equal(seed % 999983 + 7919, day.Seed);
            Assert.Equal(DiaryWriter.Write(day, 0, day.Seed, new GameWords()), field.text);
            Pad(w, "JoyLTrigger");                                            // discard: the day closes unwritten
            Assert.Empty(DiaryItem.Pages(book));
            Assert.True(Saved(w).Single(d => d.Part == 0).Closed);
            Assert.Equal(Lang.T("fg_diary_day_later", 0), heading.text);      // the day's later part is chosen
            Pad(w, "JoyDPadUp");                                              // up to "new own entry"
            Assert.Equal("", heading.text);
            Pad(w, "JoyButtonA");                                             // starts an own page for today
            // The new page takes the day's later part, and the field is writable and empty.
            Assert.Equal((Lang.T("fg_diary_day_later", 0), false, ""), (heading.text, field.readOnly, field.text));
            // The open day stores an empty own text for that page.
            Assert.Equal("", Saved(w).Single(d => !d.Closed).OwnText);
            Pad(w, "JoyButtonB");
            Assert.False(panel.activeSelf);
        }

        [Fact]
        public void ABossKilledWithAFriendHerDeathNearbyAndARaidLivedThroughAreLogged()
        {
            var w = Boot();
            // A raid system holding one event, army_eikthyr, is added to the scene for this test.
            var raids = new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
            raids.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "$event_eikthyr_start" });
            // Freya is 10 units away, near enough to be logged as being with the player.
            var freya = Freya(new Vector3(0f, 0f, 10f));
            w.Run(3f);
            w.Game.RPC_RegisterKill(0L, "$enemy_eikthyr", 1, 1, 1, true);
            raids.SetRandomEventByName("army_eikthyr", Vector3.zero);
            w.Run(3f);
            // Freya dies with no attacker while the raid runs; ending the raid and running on lets
            // the log record it.
            freya.Damage(Blow(null));
            w.Run(3f);
            raids.ResetRandomEvent();
            w.Run(3f);

            var day = Saved(w).Single();
            Assert.Equal(4, day.Get("with", "Freya"));                        // alive beside the player for two samples
            // The boss event carries the boss token, "0" and Freya as the one who was there.
            Assert.Equal(new[] { "$enemy_eikthyr", "0", "Freya" }, day.Events.Single(e => e.Cat == "boss").Fields);
            Assert.Equal(new[] { "Freya" }, day.Events.Single(e => e.Cat == "fdeath").Fields);
            // The raid event stores the event's name, its start message and "1".
            Assert.Equal(new[] { "army_eikthyr", "$event_eikthyr_start", "1" }, day.Events.Single(e => e.Cat == "raid").Fields);
        }
    }
}
