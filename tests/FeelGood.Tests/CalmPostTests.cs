/*
 * Drives the calm posts end to end through the test host: every test boots a world with Host.Boot,
 * builds or looks up a post piece, and checks what a player sees and what the game state holds.
 * The helpers Hammer, Recipe, Radius and Zdo read the hammer's piece table, the resource list as
 * "Item:amount" text, the area collider's radius and the post's network record, so most asserts
 * compare plain strings and numbers. Several tests write Cfg entries mid-test and expect the
 * pieces to change at once. Dispose shuts the host down after every test, so the next boot starts
 * from nothing.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    // The calm posts as a player meets them: built with the hammer, used, hovered, configured.
    public class CalmPostTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the host is shut
        /// down after every test, failing ones included.
        /// </summary>
        public void Dispose() => Host.Shutdown();

        /// <summary>
        /// Every post is placed three metres along x, so the spawn checks below measure their
        /// distances from x = 3.
        /// </summary>
        static readonly Vector3 At = new Vector3(3f, 0f, 0f);

        /// <summary>
        /// The posts are looked up in this table by prefab name; it is read from the hammer
        /// prefab's shared item data.
        /// </summary>
        static PieceTable Hammer(Host.World w) => w.Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Renders the resources in the config's comma form, e.g. "Wood:5" for the default small
        /// totem, so recipes can be compared with Cfg values as text.
        /// </summary>
        static string Recipe(Piece piece) => string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        // A player with a hammer and wood who has used a workbench close by: a small calm post
        // (tier 0, 20 m) stands before them.
        static GameObject Post(Host.World w)
        {
            // Twenty wood covers the small totem's default Wood:5 recipe, the value
            // AChangeMadeBeforeTheWorldIsAppliedWhenTheGameStarts reads back.
            w.Give("Wood", 20);
            w.Player.EquipItem(w.Give("Hammer"), true);
            w.Interact(w.Place("piece_workbench", new Vector3(0f, 0f, 6f)));
            return w.Place("fg_totem_0", At);
        }

        /// <summary>
        /// The area is a child found by CalmPost.AreaName, and its capsule radius is the radius
        /// after stage scaling: 15 for stage 1 of a 20 m post.
        /// </summary>
        static float Radius(GameObject post) => post.transform.Find(CalmPost.AreaName).GetComponent<CapsuleCollider>().radius;

        /// <summary>
        /// The stage and the light switch live in this record, under CalmPost.KeyStage and
        /// CalmPost.KeyLight.
        /// </summary>
        static ZDO Zdo(GameObject post) => post.GetComponent<ZNetView>().GetZDO();

        // What the plugin logs while the action runs.
        static string Log(Action action)
        {
            // Console output goes to a StringWriter while the action runs. The finally restores
            // the old writer even if the action throws, so later tests log normally.
            TextWriter old = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return log.ToString();
        }

        [Fact]
        public void TheHammerOffersTwentyOnePostsAsConfigured()
        {
            Host.World w = Host.Boot();
            PieceTable table = Hammer(w);
            // Both the total and each form-and-tier id are checked, so the 21 must equal
            // CalmTiers.Count tiers times CalmTiers.Forms forms.
            Assert.Equal(21, table.m_pieces.Count(p => p.GetComponent<CalmPost>() != null));
            for (int tier = 0; tier < CalmTiers.Count; tier++)
                for (int form = 0; form < CalmTiers.Forms; form++)
                {
                    // Single fails on a missing or repeated id, so each form and tier pair has
                    // exactly one prefab.
                    GameObject post = table.m_pieces.Single(p => p.name == CalmTiers.Id(form, tier));
                    Piece piece = post.GetComponent<Piece>();
                    // Each post goes into the mod's own hammer category, which is resolved through
                    // Jotunn's category table.
                    Assert.Equal(PieceManager.Instance.PieceCategories[Pieces.CalmCategory], piece.m_category);
                    // Recipe and station must match the CalmTiers tables for this form and tier.
                    Assert.Equal(CalmTiers.Recipe[form][tier], Recipe(piece));
                    Assert.Equal(CalmTiers.Station[form][tier], piece.m_craftingStation.name);

                    // The rebuilt model with its colliders, six snap points and support.
                    WearNTear wear = post.GetComponent<WearNTear>();
                    // The replacement model's parts hang under the WearNTear new-state object and
                    // carry the fg_ prefix.
                    Assert.True(wear.m_new.transform.Cast<Transform>().Any(t => t.name.StartsWith("fg_")));
                    Assert.NotEmpty(post.transform.Find("FG_Col").GetComponentsInChildren<BoxCollider>(true));
                    // Exactly six snap points are expected, and all of them are inactive.
                    Assert.Equal(6, post.transform.Cast<Transform>().Count(t => t.CompareTag("snappoint") && !t.gameObject.activeSelf));
                    // The support reference point sits above the base.
                    Assert.True(wear.m_comOffset.y > 0f);

                    Transform area = post.transform.Find(CalmPost.AreaName);
                    // A new post starts at stage 0 (100 %), so the collider radius equals the
                    // tier's base radius.
                    Assert.Equal(CalmTiers.Radius[tier], area.GetComponent<CapsuleCollider>().radius);
                    Assert.True(area.GetComponent<CapsuleCollider>().isTrigger);
                    Assert.Equal(EffectArea.Type.PlayerBase, area.GetComponent<EffectArea>().m_type);
                    // The glow starts off until it is switched with Shift+use.
                    Assert.False(post.transform.Find(CalmPost.GlowName).GetComponent<Light>().enabled);
                    // The component records the tier and the form it was built for, in that tuple
                    // order.
                    Assert.Equal((tier, form), (post.GetComponent<CalmPost>().Tier, post.GetComponent<CalmPost>().Form));
                }
        }

        [Fact]
        public void WithThePostsSwitchedOffTheHammerHasNone()
        {
            // The config file sits in a private temp folder and exists before boot, so the plugin
            // reads Enabled = false on its first bind.
            string dir = Directory.CreateTempSubdirectory("fg_posts_").FullName;
            try
            {
                // The file is named after the plugin GUID, which is the name Host.Boot(dir) loads
                // the settings from.
                File.WriteAllText(Path.Combine(dir, FeelGoodPlugin.PluginGuid + ".cfg"), "[4 - Calm posts]\nEnabled = false\n");
                Host.World w = Host.Boot(dir);
                // Switching the posts off leaves no post in the hammer table and none among
                // Jotunn's registered pieces.
                Assert.DoesNotContain(Hammer(w).m_pieces, p => p.GetComponent<CalmPost>() != null);
                Assert.DoesNotContain(PieceManager.Instance.Pieces, p => p.PiecePrefab.name.StartsWith("fg_totem_"));
            }
            finally
            {
                // The host is shut down before the folder is deleted; Dispose calls Shutdown again
                // afterwards.
                Host.Shutdown();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void APlacedPostKeepsSpawnsAwayWithinItsTiersRadius()
        {
            Host.World w = Host.Boot();
            GameObject post = Post(w);
            // A bare SpawnSystem is enough to ask whether a point is fit for spawning.
            var spawner = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
            // Checks a point on the x axis at ground level; IsSpawnPointGood takes the point by
            // ref.
            bool Good(float x) { Vector3 p = new Vector3(x, 0f, 0f); return spawner.IsSpawnPointGood(new SpawnSystem.SpawnData(), ref p); }

            // With the post at x = 3 and a 20 m radius, x = 22 is 19 m away and refused, while x =
            // 24 is 21 m away and allowed.
            Assert.False(Good(At.x + 19f));
            Assert.True(Good(At.x + 21f));

            // Raising tier 0's radius to 30 takes effect without re-placing the post: 29 m is now
            // inside the area and 31 m is outside.
            Cfg.TotemRadius[0].Value = 30f;
            Assert.False(Good(At.x + 29f));
            Assert.True(Good(At.x + 31f));
        }

        [Fact]
        public void UseStepsTheRegulatorOnlyWhereThePlayerMayBuild()
        {
            Host.World w = Host.Boot();
            GameObject post = Post(w);

            // Each use moves to the next stage: 0 → 1 gives 20 × 75 % = 15 m, then stage 2 gives
            // 10 m, then back to 0 gives 20 m.
            foreach (var (stage, radius, message) in new[] { (1, 15f, "Calm radius: 15 m (75 %)"), (2, 10f, "Calm radius: 10 m (50 %)"), (0, 20f, "Calm radius: 20 m (100 %)") })
            {
                Assert.True(w.Interact(post));
                // The stage is read with -1 as the default, so a missing key fails the check.
                Assert.Equal(stage, Zdo(post).GetInt(CalmPost.KeyStage, -1));
                Assert.Equal(message, w.Messages.m_messageText.text);
                // The radius is read only after a frame step, because the collider follows the
                // stored stage on a later frame.
                w.Step();
                Assert.Equal(radius, Radius(post));
            }

            // Another player's ward over the post: the press is taken, nothing changes.
            var ward = new GameObject("guard_stone");
            ward.transform.position = At;
            ward.AddComponent<Piece>().SetCreator(2L);
            ward.AddComponent<PrivateArea>();
            Assert.True(w.Interact(post));
            // A step gives any resize the chance to happen before the stage and radius are
            // checked.
            w.Step();
            Assert.Equal(0, Zdo(post).GetInt(CalmPost.KeyStage, -1));
            Assert.Equal(20f, Radius(post));
        }

        [Fact]
        public void ShiftUseSwitchesTheGlow()
        {
            Host.World w = Host.Boot();
            GameObject post = Post(w);
            Light glow = post.transform.Find(CalmPost.GlowName).GetComponent<Light>();

            // Alt use writes the light flag into the network record at once; the Light component
            // follows only after a frame step.
            Assert.True(w.Interact(post, alt: true));
            Assert.True(Zdo(post).GetBool(CalmPost.KeyLight, false));
            w.Step();
            Assert.True(glow.enabled);

            // A second Shift use turns the glow back off.
            w.Interact(post, alt: true);
            w.Step();
            Assert.False(glow.enabled);
        }

        [Fact]
        public void HoverNamesThePostItsRadiusAndBothSwitches()
        {
            Host.World w = Host.Boot();
            GameObject post = Post(w);
            // One plain use comes first, so the hover shows stage 1: 15 m (75 %), with 50 % as the
            // next step.
            w.Interact(post);
            w.Step();

            // Looking one metre above the base makes the post the player's hover object.
            w.LookAt(post.transform.position + Vector3.up);
            Assert.Equal(post, w.Player.GetHoverObject());
            // Key names are wrapped in yellow bold tags. The light line names what the next Shift
            // use does, which is "on" here because the glow is off.
            Assert.Equal("Small Calm Post\nKeeps monsters from spawning within 15 m\n"
                + "[<color=yellow><b>E</b></color>] Radius: 15 m (75 %), next 50 %\n"
                + "[<color=yellow><b>Left Shift</b></color> + <color=yellow><b>E</b></color>] Light on",
                post.GetComponent<Hoverable>().GetHoverText());
        }

        [Fact]
        public void RecipeAndStationChangesReachTheHammerAtOnce()
        {
            Host.World w = Host.Boot();
            // The tier 3 obelisk is taken from the hammer's own table, so the changes below are
            // checked on the Piece a player would pick.
            Piece piece = Hammer(w).m_pieces.Single(p => p.name == "fg_obelisk_3").GetComponent<Piece>();

            // Setting the entry rewrites the piece's resources at once, with no reboot.
            Cfg.PostRecipe[CalmTiers.Obelisk][3].Value = "Stone:3,Flint:1";
            Assert.Equal("Stone:3,Flint:1", Recipe(piece));
            // An empty station name clears the station, and a known piece name restores it.
            Cfg.PostStation[CalmTiers.Obelisk][3].Value = "";
            Assert.Null(piece.m_craftingStation);
            Cfg.PostStation[CalmTiers.Obelisk][3].Value = "piece_workbench";
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);

            // A bad entry and an unknown item are skipped with a warning each; the rest stays.
            string log = Log(() => Cfg.PostRecipe[CalmTiers.Obelisk][3].Value = "Stone:2;Stone:x,Marble:1");
            Assert.Equal("Stone:2", Recipe(piece));
            Assert.Contains("Ignoring invalid recipe entry 'Stone:x' for fg_obelisk_3.", log);
            Assert.Contains("fg_obelisk_3 recipe: unknown item 'Marble'.", log);
        }

        [Fact]
        public void AChangeMadeBeforeTheWorldIsAppliedWhenTheGameStarts()
        {
            Host.World w = Host.Boot();
            GameObject post = Post(w);
            Piece piece = Hammer(w).m_pieces.Single(p => p.name == "fg_totem_0").GetComponent<Piece>();

            // Without an item database nothing can be resolved yet.
            ObjectDB.instance = null;
            Cfg.PostRecipe[CalmTiers.Totem][0].Value = "Stone:4";
            Assert.Equal("Wood:5", Recipe(piece));

            ObjectDB.instance = w.Db;
            // Starting the game with the database back applies the pending recipe, and the post's
            // radius stays at 20 m.
            w.Game.Start();
            Assert.Equal("Stone:4", Recipe(piece));
            Assert.Equal(20f, Radius(post));
        }
    }
}
