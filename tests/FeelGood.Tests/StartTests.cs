/*
 * Checks the plugin's start in the host. Every declared Harmony patch is applied and removed again
 * with the plugin object. Config is written with numbered sections, read before pieces exist and
 * reapplied live. Texts come in English and German. The self test starts only with an environment
 * variable plus -savedir. Dispose shuts the host and clears that variable so later boots run
 * without the self test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FeelGood.Dev;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    // The start: the plugin loads in the host as BepInEx and the game load it.
    public class StartTests : IDisposable
    {
        /// <summary>
        /// Clears the self-test variable so a later test's boot does not attach the self test.
        /// </summary>
        public void Dispose()
        {
            Host.Shutdown();
            Environment.SetEnvironmentVariable("FEELGOOD_SELFTEST", null);
        }

        /// <summary>
        /// Collects every prefix, postfix, transpiler and finalizer owned by the plugin's GUID as
        /// Type.Method names, so the declared and applied sets can be compared.
        /// </summary>
        static HashSet<string> Applied() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == FeelGoodPlugin.PluginGuid)
            .Select(p => p.PatchMethod.DeclaringType.FullName + "." + p.PatchMethod.Name).ToHashSet();

        [Fact]
        public void EveryPatchAppliesAndLeavesWithThePlugin()
        {
            // Patch methods are found by name inside classes marked HarmonyPatch. A method with
            // any other name is not counted.
            var declared = typeof(FeelGoodPlugin).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(HarmonyPatch)))
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer")
                .Select(m => m.DeclaringType.FullName + "." + m.Name).ToList();
            var w = Host.Boot();

            // Requiring more than 100 makes an empty scan fail instead of letting the Except check
            // below pass with nothing to compare.
            Assert.True(declared.Count > 100);
            Assert.Empty(declared.Except(Applied()));

            // Destroying the plugin object and stepping one frame must leave no patch owned by the
            // plugin.
            UnityEngine.Object.Destroy(w.PluginObject);
            w.Step();
            Assert.Empty(Applied());
        }

        [Fact]
        public void ConfigIsWrittenWithEverySectionReadBeforeTheStartAndReappliedLive()
        {
            string dir = Directory.CreateTempSubdirectory("fg_start_").FullName;
            try
            {
                // The file written before boot sets one value, Radius0 in section 4, to 30.
                File.WriteAllText(Path.Combine(dir, FeelGoodPlugin.PluginGuid + ".cfg"), "[4 - Calm posts]\nRadius0 = 30\n");
                var w = Host.Boot(dir);

                var file = new Dictionary<(string, string), string>();
                string section = null;
                // Parses the written file into section and key: a line starting with [ opens a
                // section, and a line containing " = " is a setting.
                foreach (string line in File.ReadAllLines(w.ConfigPath))
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (line.Contains(" = ")) file[(section, line.Split(" = ")[0])] = line.Split(" = ")[1];
                // Section numbers must run from 1 to 14 with no gap or repeat.
                Assert.Equal(Enumerable.Range(1, 14), file.Keys.Select(k => int.Parse(k.Item1.Split(" - ")[0])).Distinct().Order());
                foreach (var e in w.Plugin.Config.Entries.Values)
                {
                    Assert.Equal(e.GetSerializedValue(), file[(e.Definition.Section, e.Definition.Key)]);
                    // Every entry keeps its default except the radius taken from the pre-written
                    // file.
                    if (e != Cfg.TotemRadius[0]) Assert.Equal(e.DefaultValue, e.BoxedValue);
                }

                w.Give("Wood", 10);
                w.Player.EquipItem(w.Give("Hammer"));
                w.Interact(w.Place("piece_workbench", new Vector3(0f, 0f, 6f)));
                GameObject post = w.Place("fg_totem_0", new Vector3(3f, 0f, 0f));
                var area = post.transform.Find(CalmPost.AreaName).GetComponent<CapsuleCollider>();
                // The placed post uses 30 from the file, and setting 12 later resizes the live
                // collider.
                Assert.Equal(30f, area.radius);

                Cfg.TotemRadius[0].Value = 12f;
                Assert.Equal(12f, area.radius);
            }
            finally
            {
                Host.Shutdown();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TextsComeInEnglishThenGermanAndABadFormatGivesTheRawText()
        {
            Host.Boot();
            Assert.Equal("Tailor's Dummy", Lang.T("fg_tm_station"));
            Assert.Equal("Fish Pond", Lang.T("fg_pond"));
            // The arguments fill the English text's placeholders in order.
            Assert.Equal("Radius: 12 m (75 %), next 50 %", Lang.T("fg_post_radius", 12, 75, 50));

            Localization.instance.SetLanguage("German");
            Assert.Equal("Schneiderpuppe", Lang.T("fg_tm_station"));
            Assert.Equal("Fischteich", Lang.T("fg_pond"));
            // With one argument for a text that has three placeholders, the raw German format
            // comes back unfilled.
            Assert.Equal("Radius: {0} m ({1} %), als Nächstes {2} %", Lang.T("fg_post_radius", 12));
        }

        [Fact]
        public void SelfTestStartsOnlyWhenAskedForWithASaveFolder()
        {
            var w = Host.Boot();
            // Without the environment variable, no self test is attached.
            Assert.Null(w.PluginObject.GetComponent<SelfTest>());

            string report = Path.Combine(Path.GetTempPath(), "fg_selftest_" + Guid.NewGuid().ToString("N"));
            string save = report + "_save";
            Environment.SetEnvironmentVariable("FEELGOOD_SELFTEST", report);
            TextWriter console = System.Console.Out;
            try
            {
                var log = new StringWriter();
                // Console output is captured during boot so the missing -savedir warning can be
                // read.
                System.Console.SetOut(log);
                w = Host.Boot(args: new[] { "-other" });
                System.Console.SetOut(console);
                Assert.Null(w.PluginObject.GetComponent<SelfTest>());
                Assert.Contains("Self test needs -savedir", log.ToString());

                // With -savedir, the self test attaches and the game's save path points at that
                // folder.
                w = Host.Boot(args: new[] { "-savedir", save });
                var test = w.PluginObject.GetComponent<SelfTest>();
                Assert.NotNull(test);
                Assert.Equal(save, Utils.m_saveDataPath);

                // After one frame, the report folder exists and the self test's coroutine is
                // running, not finished.
                w.Step();
                Assert.True(Directory.Exists(report));
                Assert.Contains(StandInLoop.s_coroutines, c => c.m_owner == test && !c.m_done);
            }
            finally
            {
                // Restoring the console again covers a boot that threw before the first restore.
                System.Console.SetOut(console);
                Host.Shutdown();
                foreach (string d in new[] { report, save }) if (Directory.Exists(d)) Directory.Delete(d, true);
            }
        }
    }
}
