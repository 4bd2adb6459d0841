/*
 * Places rune circles in a booted host and checks their cost and switch-off, pairing by tag apart
 * from wooden portals, travel on standing still, the unpaired and braced cases, the glow as the
 * player comes near, and the hover text in two languages. Builder prepares a player who can place
 * pieces beside a used workbench. Circle places one circle and sets its tag. Stand moves the
 * player instantly, so all timing comes from w.Run.
 */
using System;
using System.Linq;
using FeelGood.Runes;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class RuneCircleTests : IDisposable
    {
        /// <summary>
        /// Shuts the host after each fact so every test starts from a fresh world.
        /// </summary>
        public void Dispose() => Host.Shutdown();

        /// <summary>
        /// Two spots 8 m apart on the x axis, one for each circle.
        /// </summary>
        static readonly Vector3 One = new Vector3(-4f, 0f, 0f), Two = new Vector3(4f, 0f, 0f);

        // A player with a hammer and the circle's materials who has used a workbench close by.
        static Host.World Builder()
        {
            // Wood and the hammer come first so the workbench can be placed and used.
            Host.World w = Host.Boot();
            w.Give("Wood", 10);
            w.Player.EquipItem(w.Give("Hammer"), true);
            GameObject bench = w.Place("piece_workbench", new Vector3(0f, 0f, 6f));
            w.Interact(bench);
            // The circle materials are given after the bench is placed, so the 40 stone are spent
            // only by circles.
            w.Give("Stone", 40);
            w.Give("GreydwarfEye", 20);
            w.Give("SurtlingCore", 4);
            return w;
        }

        static TeleportWorld Circle(Host.World w, Vector3 at, string tag)
        {
            // The tag is set through TeleportWorld.SetText, as on a portal.
            TeleportWorld circle = w.Place(RuneCirclePiece.Prefab, at).GetComponent<TeleportWorld>();
            circle.SetText(tag);
            return circle;
        }

        static void Stand(Host.World w, Vector3 at) => w.Player.transform.position = at;

        [Fact]
        public void TheCircleIsBuiltWithTheHammerAtItsConfiguredCost()
        {
            Host.World w = Builder();
            Piece piece = RuneCirclePiece.Registered.GetComponent<Piece>();
            Assert.Contains(RuneCirclePiece.Registered, w.Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);

            RuneCircleCfg.Recipe.Value = "Stone:3";
            // The recipe string applies live to the registered piece: one resource, three stone.
            Assert.Equal(("Stone", 3), (piece.m_resources.Single().m_resItem.name, piece.m_resources.Single().m_amount));
            GameObject built = w.Place(RuneCirclePiece.Prefab, One);
            Assert.NotNull(built.GetComponent<RuneCircle>());
            // Placing one circle spends 3 of the 40 stone.
            Assert.Equal(37, w.Player.GetInventory().CountItems("$item_stone"));

            // Switching off blocks new placement but leaves the built circle's component enabled.
            RuneCircleCfg.Enabled.Value = false;
            Assert.Null(w.Place(RuneCirclePiece.Prefab, Two));
            Assert.True(built.GetComponent<RuneCircle>().enabled);
        }

        [Fact]
        public void CirclesWithOneTagPairWithEachOtherAndNotWithAPortal()
        {
            Host.World w = Builder();
            TeleportWorld portal = w.Place("portal_wood", new Vector3(0f, 0f, -6f)).GetComponent<TeleportWorld>();
            portal.SetText("rt");
            TeleportWorld one = Circle(w, One, "rt");
            w.Run(0.5f);
            // A circle and a portal sharing a tag do not pair with each other.
            Assert.False(one.HaveTarget() || portal.HaveTarget());

            TeleportWorld two = Circle(w, Two, "rt");
            w.Run(0.5f);
            Assert.True(one.TargetFound() && two.TargetFound());
            Assert.False(portal.HaveTarget());

            TeleportWorld other = w.Place("portal_wood", new Vector3(0f, 0f, -12f)).GetComponent<TeleportWorld>();
            other.SetText("rt");
            w.Run(0.5f);
            // A second portal with the same tag pairs with the first portal and not with the
            // circles.
            Assert.True(portal.TargetFound() && other.TargetFound());

            // A new session counts the circle as a portal as soon as it wakes, before the world's objects are read.
            GameObject main = w.Game.gameObject;
            // Replacing the Game component on the same object gives a fresh one whose portal list
            // can be read straight after AddComponent.
            UnityEngine.Object.DestroyImmediate(w.Game);
            Assert.Contains(RuneCirclePiece.Hash, main.AddComponent<Game>().PortalPrefabHash);
        }

        [Fact]
        public void StandingOnACircleTakesThePlayerToItsPartnerAndNotBack()
        {
            Host.World w = Builder();
            Circle(w, One, "rt");
            Circle(w, Two, "rt");
            // Starting 5 m off puts the player outside the circle before stepping on.
            Stand(w, One + Vector3.back * 5f);
            w.Run(0.5f);

            // running across does nothing
            Stand(w, One);
            w.Run(0.5f);
            // Half a second on the circle and then moving off does not teleport: the player ends
            // more than 2 m from One.
            Stand(w, One + Vector3.forward * 3f);
            w.Run(1f);
            Assert.True(Vector3.Distance(w.Player.transform.position, One) > 2f);

            Stand(w, One);
            // Standing still for 1.2 s lands the player within 0.5 m of Two. Three more seconds on
            // Two do not send them back.
            w.Run(1.2f);
            Assert.True(Utils.DistanceXZ(w.Player.transform.position, Two) < 0.5f);
            w.Run(3f);
            Assert.True(Utils.DistanceXZ(w.Player.transform.position, Two) < 0.5f);
        }

        [Fact]
        public void AnUnpairedCircleAndABracedPlayerStayPut()
        {
            Host.World w = Builder();
            RuneCircle lone = Circle(w, One, "alone").GetComponent<RuneCircle>();
            Stand(w, One + Vector3.back * 5f);
            w.Run(0.5f);
            Stand(w, One);
            w.Run(2f);
            // With no partner, the player is still exactly on One after 2 s.
            Assert.Equal(One, w.Player.transform.position);

            Circle(w, Two, "alone");
            Stand(w, One + Vector3.back * 5f);
            w.Run(0.5f);
            // A second circle now pairs with the first, but an attached player is not moved, even
            // though the circle still reports itself armed.
            w.Player.m_attached = true;
            Stand(w, One);
            w.Run(2f);
            Assert.Equal(One, w.Player.transform.position);
            Assert.True(lone.Stand.Armed);
        }

        [Fact]
        public void ThePairedCircleGlowsBrighterAsThePlayerComesNearAndStands()
        {
            Host.World w = Builder();
            RuneCircle one = Circle(w, One, "rt").GetComponent<RuneCircle>();
            Circle(w, Two, "rt");
            // Brightness is sampled at 10 m, at 3 m and on the circle, and each sample must be
            // higher than the last.
            Stand(w, One + Vector3.back * 10f);
            w.Run(2f);
            float far = one.Brightness;
            Stand(w, One + Vector3.back * 3f);
            w.Run(1f);
            float near = one.Brightness;
            Stand(w, One);
            w.Run(0.5f);
            Assert.True(near > far && one.Brightness > near, $"{far} {near} {one.Brightness}");
        }

        [Fact]
        public void TheHoverNamesTheCircleAndItsTagAndTellsToStandOnIt()
        {
            Host.World w = Builder();
            TeleportWorld one = Circle(w, One, "rt");
            // With the hammer unequipped, looking at the circle must make it the hover object.
            w.Player.UnequipItem(w.Player.m_rightItem);
            w.Step();
            w.LookAt(One);
            Assert.Equal(one.gameObject, w.Player.GetHoverObject());
            string hover = one.GetHoverText();
            Assert.Contains("Rune Circle \"rt\"", hover);
            Assert.Contains("Stand on it to travel", hover);

            // Switching the language changes both the circle's name and the instruction.
            Localization.instance.SetLanguage("German");
            Assert.Contains("Draufstellen zum Reisen", one.GetHoverText());
            Assert.Contains("Runenkreis", one.GetHoverText());
        }
    }
}
