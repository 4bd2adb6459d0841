using System.Linq;
using FeelGood;
using FeelGood.Camp;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class CampTests
    {
        // Pitches a tent of the kind from a bundle in hand, as the player does.
        static Tent Pitch(Host.World w, string item, Vector3 at)
        {
            w.Player.EquipItem(w.Give(item));
            GameObject piece = w.Place(item + "_pitched", at);
            Assert.NotNull(piece);
            return piece.GetComponent<Tent>();
        }

        // Night falls and the tent gets its fire.
        static void Night(Host.World w, Tent t)
        {
            new GameObject("EnvMan").AddComponent<EnvMan>().m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.9f;
            Object.Instantiate(w.Prefab("fire_pit"), t.transform.position + new Vector3(0f, 0f, 3.5f), Quaternion.identity);
        }

        [Fact]
        public void WakingBesideAnotherSleeperRestsOneComfortLevelLonger()
        {
            var w = Host.Boot();
            Tent t = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f));
            Night(w, t);
            w.Interact(t.gameObject);                    // take a place, the spawn beside it
            w.Interact(t.gameObject);                    // and lie down on it
            w.Step();
            Assert.True(w.Player.m_sleeping);

            // A second player lies on the other bedroll.
            var other = new GameObject("Freya").AddComponent<Player>();
            other.SetPlayerID(2L, "Freya");
            Tent.AttachedTo(w.Player, out int mine);
            other.AttachStart(t.LiePoint(1 - mine), t.gameObject, true, true, false, "attach_bed", Vector3.zero);

            int comfort = w.Player.GetComfortLevel();
            w.Player.SetSleeping(false);
            var rested = (SE_Rested)w.Player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            Assert.Equal(1, TentWarmth.LastBonus);
            Assert.Equal(rested.m_baseTTL + comfort * rested.m_TTLPerComfortLevel, rested.m_ttl);
            Assert.Equal(comfort, w.Player.GetComfortLevel());
            Assert.Contains(Lang.T("fg_tent_warm", "Freya", 1), w.Messages.m_log);
        }
    }
}
