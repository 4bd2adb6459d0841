/*
 * Binds every settings group of the mod to a ConfigFile in a throwaway folder and checks what
 * lands in the file and in the static entries. One test starts with no file: it counts the entries
 * per section against a table whose sum must equal the whole file, then reads some defaults. The
 * other test first writes a few chosen values, then checks that they are read back while the other
 * keys keep their defaults. Binding fills static fields, so the assembly turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FeelGood.Fishing;
using FeelGood.Follow;
using FeelGood.Runes;
using Xunit;

// The mod keeps its settings (and the game its world) in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeelGood.Tests
{
    public class CfgTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder name, so every test binds against its own file;
        /// Dispose removes the folder if it was created.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fg_cfg_" + Guid.NewGuid().ToString("N"));
        string File_ => Path.Combine(dir, "feelgood.cfg");

        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        static ConfigFile BindAll(string path)
        {
            // The true argument saves on creation, so a fresh path is written out with the
            // defaults of the groups bound into it.
            var c = new ConfigFile(path, true);
            // All four groups bind into this one file.
            Cfg.Bind(c);
            FollowCfg.Bind(c);
            RuneCircleCfg.Bind(c);
            FishingCfg.Bind(c);
            return c;
        }

        [Fact]
        public void AFreshFileGetsEverySectionWithItsDefaults()
        {
            var c = BindAll(File_);
            string text = File.ReadAllText(File_);

            // every key is its own entry: a repeated key would fold two settings into one
            var perSection = new Dictionary<string, int>
            {
                ["1 - Crafting search"] = 1, ["2 - Equipment slots"] = 1, ["3 - Transmorph"] = 5, ["4 - Calm posts"] = 52,
                ["5 - Quivers"] = 30, ["6 - Camp"] = 15, ["7 - Diary"] = 7, ["8 - Following"] = 7, ["9 - Rune circles"] = 4,
                ["10 - Fishing"] = 8, ["11 - Dip net"] = 7, ["12 - Prime bait"] = 14, ["13 - Fish dishes"] = 19, ["14 - Fish pond"] = 9,
            };
            foreach (var s in perSection)
            {
                Assert.Contains("[" + s.Key + "]", text);
                // The message argument names the section whose count is wrong.
                Assert.True(s.Value == c.Entries.Keys.Count(k => k.Section == s.Key), s.Key);
            }
            // The section counts must add up to every entry in the file, so no key can sit in a
            // section missing from the table.
            Assert.Equal(perSection.Values.Sum(), c.Entries.Count);

            Assert.Equal(46f, Cfg.TotemRadius[3].Value);
            // Defaults are also checked as key = value text in the saved file.
            Assert.Contains("RecipeObelisk3 = Stone:12,BoneFragments:5", text);
            Assert.Contains("StationChest6 = blackforge", text);
            Assert.Equal(4, Cfg.QuiverCapacity[2].Value);
            Assert.Equal("forge", Cfg.QuiverStation[2].Value);
            Assert.Equal("Wood:10,DeerHide:6,LeatherScraps:6", Cfg.CampRecipe[3].Value);
            Assert.Equal("Cheerful", Cfg.DiaryTone.Value);
            Assert.Equal(14f, FollowCfg.MaxSpeed.Value);
            Assert.Equal(1f, RuneCircleCfg.StandSeconds.Value);
            // One bait entry and one dish recipe entry are bound for each FishTables row.
            Assert.Equal(FishTables.Baits.Length, FishingCfg.BaitRecipes.Count);
            Assert.Equal(FishTables.Dishes.Length, FishingCfg.DishRecipes.Count);
            Assert.Equal("FishRaw:2,Vineberry:2,Sap:2", FishingCfg.DishRecipes["vinebroth"].Value);
        }

        [Fact]
        public void AValueChangedInTheFileIsReadBack()
        {
            Directory.CreateDirectory(dir);
            // Only a few keys are written; every other key is created with its default when bound.
            File.WriteAllText(File_, "[8 - Following]\nMaxSpeed = 20\n\n[4 - Calm posts]\nRadius3 = 60\nRecipeChest2 = Wood:1\n\n"
                + "[7 - Diary]\nDefaultTone = Terse\n\n[13 - Fish dishes]\nRecipe_salmoncakes = Fish10:2\n");

            BindAll(File_);

            Assert.Equal(20f, FollowCfg.MaxSpeed.Value);
            Assert.Equal(60f, Cfg.TotemRadius[3].Value);
            // A value read back from the file leaves DefaultValue at 46.
            Assert.Equal(46f, Cfg.TotemRadius[3].DefaultValue);
            Assert.Equal("Wood:1", Cfg.PostRecipe[CalmTiers.Chest][2].Value);
            Assert.Equal("Terse", Cfg.DiaryTone.Value);
            Assert.Equal("Fish10:2", FishingCfg.DishRecipes["salmoncakes"].Value);
            // A dish that is missing from the file takes its recipe from its FishTables row.
            Assert.Equal(FishTables.Dishes.Single(d => d.Key == "pufferaspic").Recipe, FishingCfg.DishRecipes["pufferaspic"].Value);
        }
    }
}
