/*
 * Exercises the camp kit through the test host: bundle items crafted from configured recipes, the
 * pieces they open in the build menu, placement refusals, and tents that are claimed, slept in,
 * shared and packed up again. A bundle named X builds the piece X_pitched. The helpers repeat the
 * player's steps: Pitch equips and places, Aim selects the piece and looks at a point for one
 * frame, Night sets a debug night and lights a fire, LieDown uses the tent twice, and Sleeper
 * attaches another Player to a lie point. Hover texts are compared after Plain strips rich-text
 * tags, and the expected messages come from Lang.T.
 */
using System.Linq;
using FeelGood;
using FeelGood.Camp;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class CampTests
    {
        /// <summary>
        /// The tents with 1, 2 and 6 places come first, then the awning; the per-bundle arrays in
        /// the tests below follow this order.
        /// </summary>
        static readonly string[] Bundles = { "fg_tent_1", "fg_tent_2", "fg_tent_6", "fg_awning" };

        // Pitches a tent of the kind from a bundle in hand, as the player does.
        static GameObject Pitch(Host.World w, string item, Vector3 at)
        {
            w.Player.EquipItem(w.Give(item));
            // Place builds the piece named after the bundle, and a refused placement shows up here
            // as null.
            GameObject piece = w.Place(item + "_pitched", at);
            Assert.NotNull(piece);
            return piece;
        }

        // Night falls, and a fire burns before the tent's door.
        static void Night(Host.World w, Tent t)
        {
            // A debug EnvMan set to 0.9 of the day counts as night for sleeping.
            new GameObject("EnvMan").AddComponent<EnvMan>().m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.9f;
            // The fire pit stands one metre out from the door along the tent's facing, so the
            // bed's fire check can find it.
            Object.Instantiate(w.Prefab("fire_pit"), t.transform.Find("fg_door").position + t.transform.forward, Quaternion.identity);
        }

        // Claims a place (E) and lies down on it (E again).
        static int LieDown(Host.World w, Tent t)
        {
            // The first use claims a place and the second lies down on it; AttachedTo then reports
            // the tent and the place index.
            w.Interact(t.gameObject);
            w.Interact(t.gameObject);
            Assert.Same(t, Tent.AttachedTo(w.Player, out int spot));
            return spot;
        }

        // Another player lying on a place of the tent.
        static Player Sleeper(Tent t, int spot, long id, string name)
        {
            var other = new GameObject(name).AddComponent<Player>();
            other.SetPlayerID(id, name);
            // The other player is attached to that place's lie point with the bed animation, so it
            // counts as lying there for the occupancy and warmth checks.
            other.AttachStart(t.LiePoint(spot), t.gameObject, true, true, false, "attach_bed", Vector3.zero);
            return other;
        }

        // Chooses the piece of the bundle in hand and aims it at the point for a frame, as the player does before the click.
        static Piece Aim(Host.World w, Vector3 at, Vector3 eye)
        {
            // Refreshing the known recipes makes the equipped bundle's single piece available to
            // select.
            w.Player.UpdateKnownRecipesList();
            Piece piece = w.Player.m_buildPieces.m_availablePieces.Single();
            w.Player.SetSelectedPiece(piece);
            // The player is moved so that the eye, not the feet, sits at the given point, and is
            // then turned toward the target.
            w.Player.transform.position = eye - w.Player.m_eye.localPosition;
            w.Player.SetLookDir(at - eye);
            w.Player.UpdateEyeRotation();
            // One frame lets the placement ghost move to the aimed point and run its checks before
            // TryPlacePiece.
            w.Step();
            return piece;
        }

        // Uneven ground: a block of terrain.
        static void Ground(Vector3 centre, Vector3 size)
        {
            // A box collider on the terrain layer acts as raised ground for the placement checks.
            var rise = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
            rise.transform.position = centre;
            rise.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Removes every &lt;...&gt; tag, such as the colour and bold tags around key names,
        /// leaving only the text.
        /// </summary>
        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");

        [Fact]
        public void BundlesAreCraftedFromTheirConfiguredRecipes()
        {
            var w = Host.Boot();
            // Finds the single recipe whose item prefab has the given name; recipes with no item
            // are skipped.
            Recipe Of(string item) => w.Db.m_recipes.Single(r => r.m_item != null && r.m_item.name == item);

            Recipe hide = Of("fg_tent_1");
            Assert.Equal("Wood:6,DeerHide:8,LeatherScraps:6,Resin:4",
                string.Join(",", hide.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal("piece_workbench", hide.m_craftingStation.name);
            // Minimum workbench levels follow the Bundles order: the tents need 1, 2 and 3, and
            // the awning needs 1.
            Assert.Equal(new[] { 1, 2, 3, 1 }, Bundles.Select(b => Of(b).m_minStationLevel));
            Assert.All(Bundles, b => Assert.True(Of(b).m_enabled));

            // Config changes show up at once on the same Recipe objects; index 2 is the six-place
            // tent.
            Cfg.CampRecipe[0].Value = "Wood:2";
            Cfg.CampStationLevel[2].Value = 4;
            Assert.Equal("Wood:2", string.Join(",", hide.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal(4, Of("fg_tent_6").m_minStationLevel);

            // The camp switch disables all four recipes without removing them, since Of still
            // finds each one.
            Cfg.Camp.Value = false;
            Assert.All(Bundles, b => Assert.False(Of(b).m_enabled));
        }

        [Fact]
        public void EachBundleOpensItsOwnPieceReadyToPitch()
        {
            var w = Host.Boot();
            // Both arrays follow the Bundles order: places counts lie and stand point pairs, and
            // comfort is the piece's comfort value.
            int[] places = { 1, 2, 6, 0 }, comfort = { 1, 1, 2, 0 };
            for (int i = 0; i < Bundles.Length; i++)
            {
                w.Player.EquipItem(w.Give(Bundles[i]));
                GameObject piece = w.Player.m_buildPieces.m_pieces.Single();
                Transform tf = piece.transform;
                Assert.Equal(Bundles[i] + "_pitched", piece.name);
                // The model under fg_new must hold at least one mesh with vertices, so the
                // generated geometry is not empty.
                Assert.True(tf.Find("fg_new").GetComponentsInChildren<MeshFilter>(true).Any(m => m.sharedMesh.vertexCount > 0));
                Assert.NotEmpty(tf.Find("fg_col").GetComponentsInChildren<Collider>(true));
                // A place counts only when both fg_lie_n and fg_stand_n exist, checked for n from
                // 0 to 7.
                Assert.Equal(places[i], Enumerable.Range(0, 8).Count(n => tf.Find("fg_lie_" + n) != null && tf.Find("fg_stand_" + n) != null));
                Assert.Equal(6, tf.Cast<Transform>().Count(c => c.CompareTag("snappoint")));
                Assert.Equal(comfort[i], piece.GetComponent<Piece>().m_comfort);
                // The first three bundles are tents with a door, and only the last one is an
                // awning.
                Assert.Equal(i < 3, piece.GetComponent<Tent>() != null && tf.Find("fg_door") != null);
                Assert.Equal(i == 3, piece.GetComponent<Awning>() != null);
            }
        }

        [Fact]
        public void PitchingIsRefusedWithItsReasonAndAValidClickUsesUpTheBundle()
        {
            var w = Host.Boot();
            // A stone wall where the tent would stand makes the first try collide.
            Object.Instantiate(w.Prefab("stone_wall_1x1"), new Vector3(0f, 0f, 6f), Quaternion.identity);
            w.Player.EquipItem(w.Give("fg_tent_1"));
            // The aim point is half a metre up the wall, seen from 1.6 m high and two metres back.
            Piece piece = Aim(w, new Vector3(0f, 0.5f, 6f), new Vector3(0f, 1.6f, 4f));
            Assert.False(w.Player.TryPlacePiece(piece));
            Assert.Equal(Lang.T("fg_camp_blocked"), w.Messages.m_log.Last());

            // The ground rises a metre under half of it.
            Ground(new Vector3(11f, 0.5f, 6f), new Vector3(2f, 1f, 4f));
            // The tent is centred at x = 10, on the edge of the block. The block spans x = 10 to
            // 12 and rises one metre, so one side of the tent stands a metre higher than the
            // other.
            Aim(w, new Vector3(10f, 0f, 6f), new Vector3(10f, 1.6f, 4f));
            Assert.False(w.Player.TryPlacePiece(piece));
            Assert.Equal(Lang.T("fg_camp_steep"), w.Messages.m_log.Last());

            // On top of a rock spire, with nothing under the corners.
            Ground(new Vector3(20f, 3.5f, 6f), new Vector3(0.6f, 7f, 0.6f));
            Aim(w, new Vector3(20f, 7f, 6f), new Vector3(20f, 8.6f, 4.5f));
            Assert.False(w.Player.TryPlacePiece(piece));
            Assert.Equal(Lang.T("fg_camp_ground"), w.Messages.m_log.Last());
            // A refused try leaves only the ghost, so every Tent found is still a ghost.
            Assert.All(Object.FindObjectsByType<Tent>(FindObjectsSortMode.None), t => Assert.True(t.IsGhost));   // nothing built

            // The player goes back to the origin before the direct Place at x = 30, which is clear
            // of the earlier obstacles.
            w.Player.transform.position = Vector3.zero;
            GameObject tent = w.Place("fg_tent_1_pitched", new Vector3(30f, 0f, 6f));
            w.Step();
            Assert.NotNull(tent.GetComponent<Tent>());
            // A successful pitch uses up the bundle and leaves the right hand empty.
            Assert.Equal(0, w.Player.GetInventory().CountItems("$fg_tent_1"));
            Assert.Null(w.Player.GetRightItem());
        }

        [Fact]
        public void ATentIsClaimedSleptInAndLeftBesideTheBedroll()
        {
            var w = Host.Boot();
            Tent t = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f)).GetComponent<Tent>();
            Bed bed = t.GetComponent<Bed>();
            // Before any claim the hover shows 0 of 2 places taken, comfort 1 with the warmth
            // hint, and the claim action.
            string hover = Plain(bed.GetHoverText());
            Assert.Contains(Lang.T("fg_tent_places", 0, 2), hover);
            Assert.Contains(Lang.T("fg_tent_comfort", 1) + ", " + Lang.T("fg_tent_warm_hint", 1), hover);
            Assert.Contains(Lang.T("fg_tent_claim"), hover);

            // Claiming sets the profile's custom spawn point to the claimed place's stand point
            // and adds the player's name after the count, now 1 of 2.
            w.Interact(t.gameObject);
            int mine = t.MySpot();
            Assert.Equal(w.Game.GetPlayerProfile().GetCustomSpawnPoint(), t.StandPoint(mine).position);
            Assert.Contains(Lang.T("fg_tent_places", 1, 2) + ": Tester", Plain(bed.GetHoverText()));
            // The Bed component treats the claimed tent as the current bed, with its spawn point
            // at that stand point.
            Assert.True(bed.IsCurrent());
            Assert.Equal(t.StandPoint(mine).position, bed.GetSpawnPoint());

            new GameObject("EnvMan").AddComponent<EnvMan>().m_debugTimeOfDay = true;
            // Before m_debugTime is set, sleep is refused as if it were day.
            w.Interact(t.gameObject);                           // by day
            Assert.Equal(Localization.instance.Localize("$msg_cantsleep"), w.Messages.m_log.Last());
            EnvMan.instance.m_debugTime = 0.9f;
            w.Interact(t.gameObject);                           // at night, but no fire near
            Assert.Equal(Localization.instance.Localize("$msg_bednofire"), w.Messages.m_log.Last());
            // With the fire requirement off, the same night lets the player fall asleep after one
            // frame.
            Cfg.TentNeedsFire.Value = false;
            w.Interact(t.gameObject);
            w.Step();
            Assert.True(w.Player.InBed() && w.Player.m_sleeping);

            // Getting up puts the player beside the bedroll: within 0.1 m of the stand point
            // across, and at ground height.
            w.Player.AttachStop();
            Assert.False(w.Player.InBed());
            Vector3 at = w.Player.transform.position, stand = t.StandPoint(mine).position;
            Assert.True(new Vector2(at.x - stand.x, at.z - stand.z).magnitude < 0.1f && Mathf.Abs(at.y) < 0.1f);
        }

        [Fact]
        public void ShiftUsePacksTheTentBackIntoItsBundle()
        {
            var w = Host.Boot();
            GameObject tent = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f));
            // Shift use removes the tent after a frame and returns one bundle; the == null check
            // catches the destroyed Unity object.
            w.Interact(tent, alt: true);
            w.Step();
            Assert.True(tent == null);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$fg_tent_2"));

            // With no room left, it goes onto the ground.
            tent = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f));
            while (w.Player.GetInventory().HaveEmptySlot()) w.Give("Hammer");
            w.Interact(tent, alt: true);
            w.Step();
            Assert.True(tent == null);
            // The bundle then lies on the ground as an ItemDrop whose name starts with fg_tent_2.
            Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("fg_tent_2"));
        }

        [Fact]
        public void PackingIsRefusedWhileSomeoneSleepsInsideOrOthersHoldPlacesOfSomeoneElsesTent()
        {
            var w = Host.Boot();
            Tent t = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f)).GetComponent<Tent>();
            // Freya lies on place 1, so packing is refused as occupied, even for the player who
            // pitched the tent.
            Player other = Sleeper(t, 1, 2L, "Freya");
            w.Interact(t.gameObject, alt: true);
            w.Step();
            Assert.Equal(Lang.T("fg_tent_occupied"), w.Messages.m_log.Last());

            other.AttachStop();
            // After she gets up, the claim RPC records her on place 1. With the creator also set
            // to her id, the local player is facing someone else's tent where another player holds
            // a place.
            t.GetComponent<ZNetView>().InvokeRPC("FG_TentClaim", 1, 2L, "Freya");   // Freya takes the other place
            t.GetComponent<Piece>().m_creator = 2L;
            w.Interact(t.gameObject, alt: true);
            w.Step();
            Assert.Equal(Lang.T("fg_tent_claimed"), w.Messages.m_log.Last());
            Assert.True(t != null);

            // Once the local player is the creator, Freya's claim no longer blocks packing.
            t.GetComponent<Piece>().m_creator = w.Player.GetPlayerID();   // the one who pitched it may
            w.Interact(t.gameObject, alt: true);
            w.Step();
            Assert.True(t == null);
        }

        [Fact]
        public void TheAwningShowsItsHintAndPacksUp()
        {
            var w = Host.Boot();
            GameObject awning = Pitch(w, "fg_awning", new Vector3(0f, 0f, 6f));
            string hover = Plain(awning.GetComponent<Awning>().GetHoverText());
            Assert.Contains(Lang.T("fg_awning_hint"), hover);
            Assert.Contains(Lang.T("fg_camp_pack"), hover);
            // A plain use on the awning is not handled: it returns false and shows the hint.
            Assert.False(w.Interact(awning));
            Assert.Equal(Lang.T("fg_awning_hint"), w.Messages.m_log.Last());
            w.Interact(awning, alt: true);
            w.Step();
            Assert.True(awning == null);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$fg_awning"));
        }

        [Fact]
        public void GuyRopesAndPegsReachTheGround()
        {
            var w = Host.Boot();
            // The tent stands on flat ground at y = 0, so the height ranges below are measured
            // from the ground.
            GameObject tent = Pitch(w, "fg_tent_6", new Vector3(0f, 0f, 8f));
            w.Run(4f);
            Transform parts = tent.transform.Find("fg_new");
            float Lowest(string part)
            {
                MeshFilter f = parts.Find(part).GetComponent<MeshFilter>();
                // Returns the lowest world-space height among the part's vertices, taken through
                // the part's transform.
                return f.sharedMesh.vertices.Min(v => f.transform.TransformPoint(v).y);
            }
            Assert.InRange(Lowest("fg_ropes"), 0.03f, 0.08f);   // the knot, just above the peg
            Assert.InRange(Lowest("fg_pegs"), -0.25f, -0.05f);  // the peg, driven in
        }

        [Fact]
        public void WakingBesideAnotherSleeperRestsOneComfortLevelLonger()
        {
            var w = Host.Boot();
            Tent t = Pitch(w, "fg_tent_2", new Vector3(0f, 0f, 6f)).GetComponent<Tent>();
            Night(w, t);
            int mine = LieDown(w, t);
            // One frame after lying down, the player is asleep.
            w.Step();
            Assert.True(w.Player.m_sleeping);
            // Freya takes the other of the two places: 1 - mine is 1 when mine is 0, and 0 when
            // mine is 1.
            Sleeper(t, 1 - mine, 2L, "Freya");

            // Comfort is read while Freya lies beside the player. After waking, the rested time
            // equals the base TTL plus that level times the per-level time, and the level reads
            // the same as before.
            int comfort = w.Player.GetComfortLevel();
            w.Player.SetSleeping(false);
            var rested = (SE_Rested)w.Player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            // LastBonus reports the single level of warmth given on this wake.
            Assert.Equal(1, TentWarmth.LastBonus);
            Assert.Equal(rested.m_baseTTL + comfort * rested.m_TTLPerComfortLevel, rested.m_ttl);
            Assert.Equal(comfort, w.Player.GetComfortLevel());
            // The warmth message names the neighbour and the one level gained.
            Assert.Contains(Lang.T("fg_tent_warm", "Freya", 1), w.Messages.m_log);
        }

        [Fact]
        public void NoWarmthAloneOrSwitchedOffAndNeverMoreThanOneLevel()
        {
            var w = Host.Boot();
            Tent t = Pitch(w, "fg_tent_6", new Vector3(0f, 0f, 8f)).GetComponent<Tent>();
            Night(w, t);
            int mine = LieDown(w, t);
            // Wakes the player and returns the rested time. With fresh set, the old Rested effect
            // is removed first, so each measure starts from nothing.
            float Wake(bool fresh = true)
            {
                if (fresh) w.Player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);
                w.Player.SetSleeping(true);
                w.Player.SetSleeping(false);
                return w.Player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl;
            }
            float alone = Wake();
            Assert.Equal(0, TentWarmth.LastBonus);

            // Two others take the next places around the six, with the index wrapped by % 6.
            Sleeper(t, (mine + 1) % 6, 2L, "Freya");
            Sleeper(t, (mine + 2) % 6, 3L, "Bjorn");
            float together = Wake();
            Assert.Equal(1, TentWarmth.LastBonus);
            // Two neighbours still add exactly one level's worth of rest, using the per-level time
            // of the database's Rested effect.
            Assert.Equal(alone + ((SE_Rested)w.Db.GetStatusEffect(SEMan.s_statusEffectRested)).m_TTLPerComfortLevel, together);
            Assert.Equal(together, Wake(fresh: false));          // waking again rested gives no second level

            // With warmth switched off, waking gives the alone value with no bonus, and the hover
            // no longer shows the warm hint.
            Cfg.TentWarmTogether.Value = false;
            Assert.Equal(alone, Wake());
            Assert.Equal(0, TentWarmth.LastBonus);
            Assert.DoesNotContain(Lang.T("fg_tent_warm_hint", 1), Plain(t.HoverText()));
        }
    }
}
