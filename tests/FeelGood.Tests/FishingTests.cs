using System.Linq;
using FeelGood.Fishing;
using TMPro;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class FishingTests
    {
        // The sea comes up to the player's feet; the player takes a rod and bait and casts, the float
        // lands 8 m out (the stand-in does not fly it there) and a perch swims 2 m beyond it.
        internal static (FishingFloat bobber, Fish fish) CastAndWait(Host.World w, string baitName = "FishingBait")
        {
            w.Zone.m_waterLevel = 0f;
            var rod = w.Give("FishingRod");
            var bait = w.Give(baitName, 20);
            w.Player.EquipItem(rod);
            w.Player.EquipItem(bait);
            Assert.True(w.Player.StartAttack(null, false));
            FishingFloat bobber = FishingFloat.GetAllInstances().Single();
            bobber.transform.position = new Vector3(0f, 0f, 8f);
            Fish fish = Object.Instantiate(w.Prefab("Fish1"), new Vector3(0f, -0.5f, 10f), Quaternion.identity).GetComponent<Fish>();
            return (bobber, fish);
        }

        internal static void Block(Player p, bool hold) =>
            p.SetControls(Vector3.zero, false, false, false, false, hold, hold, false, false, false, false, false);

        internal static void RunUntilNibble(Host.World w, FishingFloat bobber)
        {
            for (int i = 0; i < 600 && bobber.m_nibbler == null; i++) w.Step();
            Assert.NotNull(bobber.m_nibbler);
        }

        [Fact]
        public void WithComfortALateBiteHeldIsHookedAndReeledInForLessStamina()
        {
            Host.World w = Host.Boot();
            var game = w.Prefab("FishingRodFloat").GetComponent<FishingFloat>();
            var (bobber, fish) = CastAndWait(w);
            w.Step(3);
            // the game's own values scaled, step after step
            Assert.Equal(game.m_pullLineSpeed * 1.5f, bobber.m_pullLineSpeed, 4);
            Assert.Equal(game.m_hookedStaminaPerSec * 0.5f, bobber.m_hookedStaminaPerSec, 4);
            w.Step(3);
            Assert.Equal(game.m_pullLineSpeed * 1.5f, bobber.m_pullLineSpeed, 4);

            RunUntilNibble(w, bobber);
            // 0.8 s after the nibble, past the game's half second, the player holds block
            w.Run(0.8f);
            Assert.Null(bobber.GetCatch());
            Block(w.Player, true);
            w.Step(2);
            Assert.Same(fish, bobber.GetCatch());

            // reeling in a resting fish: the line comes in; the hook costs half, the pull and the fish three quarters
            float perSecond = game.m_hookedStaminaPerSec * 0.5f + (game.m_pullStaminaUse + fish.m_staminaUse) * 0.75f;
            float line = bobber.m_lineLength, stamina = w.Player.GetStamina();
            int steps = StandInLoop.FixedSteps;
            w.Run(0.5f);
            float seconds = (StandInLoop.FixedSteps - steps) * Time.fixedDeltaTime;
            Assert.True(bobber.m_lineLength < line - 0.5f);
            Assert.Equal(perSecond * seconds, stamina - w.Player.GetStamina(), 2);

            // a fish that fights pulls the line past its length; the rod pulls the float back toward its tip
            for (int i = 0; i < 400 && !fish.IsEscaping(); i++) w.Step();
            w.Step(5);
            Vector3 toRod = Utils.FindChild(w.Player.transform, "_RodTop").position - bobber.transform.position;
            Assert.True(Vector3.Dot(bobber.m_body.linearVelocity, toRod) > 0f);
        }

        [Fact]
        public void WithoutComfortTheGameValuesAndItsHalfSecondBiteStand()
        {
            Host.World w = Host.Boot();
            FishingCfg.Comfort.Value = false;
            var game = w.Prefab("FishingRodFloat").GetComponent<FishingFloat>();
            var (bobber, fish) = CastAndWait(w);
            w.Step(3);
            Assert.Equal(game.m_pullLineSpeed, bobber.m_pullLineSpeed);
            Assert.Equal(game.m_hookedStaminaPerSec, bobber.m_hookedStaminaPerSec);
            Assert.Equal(fish.m_staminaUse, fish.GetStaminaUse());

            RunUntilNibble(w, bobber);
            w.Run(0.8f);
            Block(w.Player, true);
            w.Step(2);
            Assert.Null(bobber.GetCatch());
        }

        [Fact]
        public void WithComfortFishNearAFloatThinkTwiceAsOftenAndDartToIt()
        {
            Host.World w = Host.Boot();
            var (bobber, fish) = CastAndWait(w);
            w.Step(3);
            // a fish near the float that is not swimming to it yet runs its wait down twice as fast
            fish.m_waypointFF = null;
            fish.m_swimTimer = 1f;
            int steps = StandInLoop.FixedSteps;
            w.Step(6);
            Assert.Equal(1f - 2f * (StandInLoop.FixedSteps - steps) * Time.fixedDeltaTime, fish.m_swimTimer, 3);

            // one more than 1.5 m from the float it swims to goes there at the fast pace
            fish.m_waypointFF = bobber;
            Vector3 from = fish.transform.position;
            steps = StandInLoop.FixedSteps;
            w.Step(3);
            Assert.True(StandInLoop.FixedSteps > steps);
            float moved = Vector3.Distance(from, fish.transform.position);
            Assert.Equal(2f * fish.m_speed * (StandInLoop.FixedSteps - steps) * Time.fixedDeltaTime, moved, 3);
        }

        static Transform Panel(Host.World w) => w.Hud.m_rootObject.transform.Find("fg_fishing");
        static Transform Mark(Host.World w) => w.Hud.m_rootObject.transform.Find("fg_bitemark");
        static string Advice(Host.World w) => Panel(w).Find("advice").GetComponent<TMP_Text>().text;

        [Fact]
        public void ThePanelFollowsTheOwnFloatAndABiteChimesOnce()
        {
            Host.World w = Host.Boot();
            var (bobber, fish) = CastAndWait(w);
            w.Step(2);
            Assert.True(Panel(w).gameObject.activeSelf);
            Assert.False(Mark(w).gameObject.activeSelf);
            Assert.Equal("Waiting for a bite…", Advice(w));
            Assert.Contains("20", Panel(w).Find("bait").GetComponent<TMP_Text>().text);

            RunUntilNibble(w, bobber);
            w.Step();
            AudioSource audio = w.Hud.GetComponent<AudioSource>();
            Assert.Single(audio.m_oneShots);
            Assert.Equal("fg_bite", audio.m_oneShots[0].clip.name);
            Assert.True(Mark(w).gameObject.activeSelf);
            Assert.StartsWith("Bite!", Advice(w));

            // hooked and reeling: the fish, its size and the line; the game's "7m" stays quiet
            Block(w.Player, true);
            w.Run(0.5f);
            Assert.Same(fish, bobber.GetCatch());
            Assert.False(Mark(w).gameObject.activeSelf);
            Assert.True(Panel(w).Find("fish").gameObject.activeSelf);
            Assert.DoesNotContain(w.Messages.m_log, m => m.EndsWith("m") && char.IsDigit(m[0]));

            FishingCfg.Display.Value = false;
            w.Step();
            Assert.False(Panel(w).gameObject.activeSelf);
            FishingCfg.Display.Value = true;
            w.Step();
            Assert.True(Panel(w).gameObject.activeSelf);

            ZNetScene.instance.Destroy(bobber.gameObject);
            w.Step(2);
            Assert.False(Panel(w).gameObject.activeSelf);
        }
    }
}
