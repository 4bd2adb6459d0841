/*
 * Checks how a quiver's tier is read from its item name and how the arrow-weight and draw-stamina
 * factors follow from that tier and the on/off switch. Config is bound to a throwaway file, and no
 * host is booted.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using FeelGood.Quiver;
using Jotunn.Managers;
using Xunit;

namespace FeelGood.Tests
{
    public class QuiverTierTests
    {
        static ItemDrop.ItemData Named(string name)
            => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name } };

        [Fact]
        public void TierComesFromTheQuiverTokenAndSetsTheFactors()
        {
            // A unique temp path gives each run its own config file.
            string path = Path.Combine(Path.GetTempPath(), "fg_quiver_" + Guid.NewGuid().ToString("N") + ".cfg");
            Cfg.Bind(new ConfigFile(path, false));
            QuiverItems.Init();
            // no items are registered here: keep the registration away from the game's start
            PrefabManager.OnVanillaPrefabsAvailable -= (Action)Delegate.CreateDelegate(typeof(Action),
                typeof(QuiverItems).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static));

            // Only the token with its leading $ maps to a tier, with $fg_quiver_2 giving index 1.
            // The bare prefab name, a null name and a null item all give -1.
            Assert.Equal(1, QuiverItems.TierOf(Named("$fg_quiver_2")));
            Assert.Equal(-1, QuiverItems.TierOf(Named("fg_quiver_2")));
            Assert.Equal(-1, QuiverItems.TierOf(Named(null)));
            Assert.Equal(-1, QuiverItems.TierOf(null));

            Assert.Equal(0.6f, QuiverItems.ArrowWeightFactor(1), 5);   // 40 % lighter
            // Tier 2 draws at 0.85 of the stamina, and an unknown tier keeps the weight factor at
            // 1.
            Assert.Equal(0.85f, QuiverItems.DrawStaminaFactor(2), 5);
            Assert.Equal(1f, QuiverItems.ArrowWeightFactor(-1));
            // With quivers off, both factors return to 1 even for real tiers.
            Cfg.Quivers.Value = false;
            Assert.Equal(1f, QuiverItems.ArrowWeightFactor(1));
            Assert.Equal(1f, QuiverItems.DrawStaminaFactor(2));
        }
    }
}
