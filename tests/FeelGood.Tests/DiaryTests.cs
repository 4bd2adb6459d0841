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
        const string KeyDays = "zap.feelgood.diary.days";

        // A game of its own: the tests share one process, so the diary's log starts as in a fresh
        // one. The world has its day cycle and the meadows.
        static Host.World Boot()
        {
            Type log = typeof(DiaryItem).Assembly.GetType("FeelGood.Diary.DiaryLog");
            foreach (var (field, value) in new (string, object)[] { ("_days", null), ("_player", null), ("_nextSample", 0f), ("_nextFlush", 0f) })
                log.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            var w = Host.Boot();
            new GameObject("EnvMan").AddComponent<EnvMan>();
            new WorldGenerator();
            return w;
        }

        public void Dispose() => WorldGenerator.instance = null;

        // A diary the player made, as the workbench hands it over.
        static ItemDrop.ItemData OwnBook(Host.World w)
            => w.Player.GetInventory().AddItem("fg_diary", 1, 1, 0, w.Player.GetPlayerID(), w.Player.GetPlayerName());

        static DiaryDay[] Saved(Host.World w)
        {
            w.Game.GetPlayerProfile().SavePlayerData(w.Player);
            return DiaryStore.ReadDays(w.Player.m_customData[KeyDays]).ToArray();
        }

        // The book's window, over the inventory screen.
        static GameObject Panel(Host.World w) => w.Gui.transform.Find("FG_DiaryPanel").gameObject;
        static Button Button(GameObject panel, string name) => panel.GetComponentsInChildren<Button>(true).First(b => b.name == name);

        [Fact]
        public void ACraftedDiaryIsItsCraftersAndItsTooltipShowsPagesAndWaitingDays()
        {
            var w = Boot();
            foreach (var (item, n) in new[] { ("DeerHide", 2), ("LeatherScraps", 4), ("Resin", 2), ("Feathers", 1) }) w.Give(item, n);
            var bench = UnityEngine.Object.Instantiate(w.Prefab("piece_workbench"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            w.Interact(bench);
            w.Gui.m_availableRecipes.Single(p => p.Recipe.m_item.name == "fg_diary").InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            w.Run(3f);
            Assert.Fail($"{w.Gui.m_craftTimer} {InventoryGui.IsVisible()} {string.Join(",", w.Player.GetInventory().GetAllItems().Select(i=>i.m_shared.m_name))} {string.Join("|", w.Messages.m_log)} {ObjectDB.instance.GetItemPrefab("fg_diary")}");

            var book = w.Player.GetInventory().GetAllItems().Single(DiaryItem.IsDiary);
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_deerhide"));
            w.Net.SetNetTime(EnvMan.instance.m_dayLengthSec + 10);   // the day just lived waits
            w.Run(3f);
            string tip = book.GetTooltip();
            Assert.Contains(Lang.T("fg_diary_tip_owner", "Tester"), tip);
            Assert.Contains(Lang.T("fg_diary_tip_pages", 0), tip);
            Assert.Contains(Lang.T("fg_diary_tip_drafts", 1), tip);

            Cfg.Diary.Value = false;
            w.Gui.UpdateCraftingPanel();
            Assert.DoesNotContain(w.Gui.m_availableRecipes, p => p.Recipe.m_item.name == "fg_diary");
        }

        [Fact]
        public void ThePlayersDayIsLoggedAndSavedWithThePlayer()
        {
            var w = Boot();
            w.Run(5f);                                                        // out in the meadows, clear skies
            var food = w.Give("CarrotSoup");                                  // a new item
            w.Player.UseItem(null, food, true);                               // eaten
            w.Game.RPC_RegisterKill(0L, "$enemy_boar", 0, 1, 2, true);        // a boar brought down together

            var day = Saved(w).Single();
            Assert.Equal((0, false), (day.Day, day.Closed));
            Assert.Equal(4, day.Get("biome", "$biome_meadows"));
            Assert.Equal(4, day.Get("wx", "Clear"));
            Assert.Equal(1, day.Get("newi", "$item_carrotsoup"));
            Assert.Equal(1, day.Get("eat", "$item_carrotsoup"));
            Assert.Equal((1, 1, 1), (day.Get("first", "$enemy_boar"), day.Get("kill", "$enemy_boar"), day.Get("gkill", "$enemy_boar")));
        }

        [Fact]
        public void ANewDayRemindsTheOwnerCarryingTheirDiary()
        {
            var w = Boot();
            OwnBook(w);
            w.Run(3f);
            w.Net.SetNetTime(EnvMan.instance.m_dayLengthSec + 10);
            w.Run(3f);
            Assert.Contains(Lang.T("fg_diary_reminder", 0), w.Messages.m_log);
        }

        [Fact]
        public void UsingTheDiaryOpensTheDayAsADraftToWriteIn()
        {
            var w = Boot();
            new GameObject("Popup").AddComponent<UnifiedPopup>();
            var book = OwnBook(w);
            w.Run(5f);
            w.Player.UseItem(null, book, true);

            var panel = Panel(w);
            Assert.True(panel.activeSelf);
            Assert.True(TextInput.IsVisible());                               // the game takes no input
            var field = panel.GetComponentInChildren<GuiInputField>();
            string cheerful = field.text;
            Assert.False(string.IsNullOrEmpty(cheerful));
            Button(panel, "toneRight").onClick.Invoke();
            Assert.NotEqual(cheerful, field.text);

            Button(panel, "confirm").onClick.Invoke();                                // asks first
            Assert.Empty(DiaryItem.Pages(book));
            UnifiedPopup.instance.buttonRight.onClick.Invoke();               // yes
            var page = Assert.Single(DiaryItem.Pages(book));
            Assert.Equal((0, 1, field.text), (page.Day, page.Tone, page.Text));
            Assert.True(Saved(w).Single(d => d.Part == 0).Closed);           // the day is closed, a later part opens

            ZInput.m_keysDown.Add(KeyCode.Escape);
            w.Step();
            ZInput.m_keysDown.Clear();
            Assert.False(panel.activeSelf);
            Assert.False(TextInput.IsVisible());
        }
    }
}
