/*
 * Boots a simulated world through Host, builds tamed wolves that follow the player, steps time and
 * checks how FollowBrain and FollowSpeed move them around rocks, keep pace, catch up, back off and
 * leave others' creatures alone. Dispose puts the shared BetterRiding follow distance back to 3
 * and shuts Host down, so one test's settings do not reach the next. The small types at the end
 * carry other mods' type names for the follow code to find.
 */
using System;
using FeelGood.Follow;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class FollowTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after every test in the class; the reset matters because the
        /// ridden-wolf test raises FollowDistance to 6.
        /// </summary>
        public void Dispose()
        {
            BetterRiding.BetterRidingPlugin.FollowDistance.Value = 3f;
            Host.Shutdown();
        }

        // A tamed wolf, told to follow the player, with its legs' animator.
        static MonsterAI Wolf(Host.World w, Vector3 at, params Type[] more)
        {
            var go = new GameObject("Wolf") { layer = LayerMask.NameToLayer("character") };
            // The object stays inactive while components are added, so none of them wakes until
            // the full set is in place at SetActive(true).
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            // Moving the center up 1 m lifts the capsule so it stands on the ground instead of
            // half below it.
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            Character c = go.AddComponent<Character>();
            c.m_runSpeed = 5f;
            MonsterAI ai = go.AddComponent<MonsterAI>();
            Tameable tame = go.AddComponent<Tameable>();
            // Extra marker types go on before activation, so they are already there when the
            // follow code first looks at the wolf.
            foreach (Type t in more) go.AddComponent(t);
            // The Visual child holds the Animator whose playback speed the running test reads
            // through GetComponentInChildren.
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
            go.SetActive(true);
            // Taming comes first; Command then sets the player as the one to follow.
            tame.Tame();
            tame.Command(w.Player);
            return ai;
        }

        static GameObject Rock(Vector3 at, Vector3 size)
        {
            var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = at;
            rock.AddComponent<BoxCollider>().size = size;
            return rock;
        }

        /// <summary>
        /// Distance on the ground plane only, so height differences do not count toward the gap.
        /// </summary>
        static float Gap(Host.World w, MonsterAI ai) => Utils.DistanceXZ(ai.transform.position, w.Player.transform.position);

        /// <summary>
        /// Returns 0 both for a wolf with no FollowBrain state and for one that never repathed.
        /// </summary>
        static int Repaths(MonsterAI ai) => FollowBrain.TryGet(ai, out FollowBrain.State st) ? st.Repaths : 0;

        [Fact]
        public void AFollowerWalksRoundARockToThePlayerAndStopsShortOfHim()
        {
            Host.World w = Host.Boot();
            w.Player.transform.position = new Vector3(0f, 0f, 20f);
            MonsterAI wolf = Wolf(w, Vector3.zero);
            // A 3 m wide, 1 m deep box at z 9 sits between the wolf at the origin and the player
            // at z 20.
            Bounds rock = Rock(new Vector3(0f, 1f, 9f), new Vector3(3f, 2f, 1f)).GetComponent<BoxCollider>().bounds;
            for (int i = 0; i < 600; i++)
            {
                w.Step();
                // Each of the 600 steps checks that a point half a metre above the wolf stays more
                // than 0.3 m from the box.
                Assert.True(rock.SqrDistance(wolf.transform.position + Vector3.up * 0.5f) > 0.3f * 0.3f, "into the rock at " + wolf.transform.position);
            }
            Assert.InRange(Gap(w, wolf), 2f, 3f);
            Assert.Equal(Vector3.zero, wolf.m_character.m_moveDir);
            // It has stopped between 2 and 3 m away, with at least one detour taken and no longer
            // running.
            Assert.True(FollowBrain.TryGet(wolf, out FollowBrain.State st) && st.Detours > 0 && !st.Running);

            // With follow turned off a new wolf still closes to 2–3 m on the game's own AI and
            // gets no FollowBrain state.
            FollowCfg.Enabled.Value = false;
            MonsterAI other = Wolf(w, new Vector3(20f, 0f, 20f));
            w.Run(5f);
            Assert.InRange(Gap(w, other), 2f, 3f);
            Assert.False(FollowBrain.TryGet(other, out _));
        }

        [Fact]
        public void AFollowerKeepsUpWithARunningPlayerOnFasterLegs()
        {
            Host.World w = Host.Boot();
            MonsterAI wolf = Wolf(w, new Vector3(0f, 0f, -3f));
            w.Player.SetLookDir(Vector3.forward);
            w.Player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
            w.Run(2f);
            // The gap after 2 s is the baseline; after 3 more seconds it may differ by at most 1
            // m, so the wolf is keeping pace.
            float gap = Gap(w, wolf);
            w.Run(3f);
            Assert.True(w.Player.transform.position.z > 30f);
            Assert.InRange(Gap(w, wolf), 1f, 7f);
            Assert.InRange(Gap(w, wolf) - gap, -1f, 1f);
            Assert.True(FollowSpeed.Boosting(wolf.m_character));
            // An Animator speed of 1.2 to 2 shows the legs are played faster to match the boosted
            // pace.
            Assert.InRange(wolf.GetComponentInChildren<Animator>().speed, 1.2f, 2f);
        }

        [Fact]
        public void AFollowerStuckBehindACliffIsPutBehindThePlayerOutOfSight()
        {
            Host.World w = Host.Boot();
            FollowCfg.CatchUpDistance.Value = 15f;
            FollowCfg.CatchUpAfter.Value = 3f;
            w.Player.transform.position = new Vector3(0f, 0f, 30f);
            w.Player.SetLookDir(Vector3.forward);
            w.Player.UpdateEyeRotation();
            // A wall 400 m wide and 4 m high at z 8 leaves no way round to the player at z 30.
            Rock(new Vector3(0f, 2f, 8f), new Vector3(400f, 4f, 1f));
            MonsterAI wolf = Wolf(w, Vector3.zero);
            MonsterAI contender = Wolf(w, new Vector3(3f, 0f, 0f), typeof(BattleArena.Gameplay.Contender));
            while (wolf.transform.position.z < 9f && Time.time < 8f) w.Step();

            // Having passed z 9 it is 3.5–14 m behind the player, and its network position matches
            // the transform.
            Vector3 at = wolf.transform.position;
            Assert.InRange(30f - at.z, 3.5f, 14f);
            Assert.Equal(at, wolf.m_nview.GetZDO().GetPosition());
            w.Run(2f);
            // The wolf carrying Contender is not moved across and stays behind the wall.
            Assert.True(contender.transform.position.z < 8f);
        }

        [Fact]
        public void OtherModsFollowersAreLeftAloneAndTheirDistanceIsKept()
        {
            Host.World w = Host.Boot();
            w.Player.transform.position = new Vector3(0f, 0f, 20f);
            MonsterAI thrall = Wolf(w, Vector3.zero, typeof(Thrallhold.Thrall));
            MonsterAI leashed = Wolf(w, new Vector3(5f, 0f, 0f), typeof(AnimalLeash.Gameplay.Leash));
            BetterRiding.BetterRidingPlugin.FollowDistance.Value = 6f;
            MonsterAI ridden = Wolf(w, new Vector3(-5f, 0f, 0f));
            w.Run(1f);
            // Neither the Thrall nor the leashed wolf is repathed; once Wearing is false the
            // leashed wolf is.
            Assert.Equal(0, Repaths(thrall));
            Assert.Equal(0, Repaths(leashed));
            leashed.GetComponent<AnimalLeash.Gameplay.Leash>().Wearing = false;
            w.Run(5f);
            Assert.True(Repaths(leashed) > 0);
            // FollowDistance was set to 6 before this wolf was made, so it stops 5–6 m away.
            Assert.InRange(Gap(w, ridden), 5f, 6f);
        }

        [Theory]
        [InlineData("flying")]
        [InlineData("swimming")]
        [InlineData("attached")]
        [InlineData("indoors")]
        public void AFlyingSwimmingAttachedOrIndoorCreatureIsLeftToTheGame(string how)
        {
            Host.World w = Host.Boot();
            w.Player.transform.position = new Vector3(0f, 0f, 20f);
            // The indoor case places the wolf 5000 m up; the other cases set one movement flag
            // after creation.
            MonsterAI wolf = Wolf(w, how == "indoors" ? new Vector3(0f, 5000f, 0f) : Vector3.zero);
            Character c = wolf.m_character;
            c.m_flying = how == "flying";
            c.m_swimming = how == "swimming";
            c.m_attached = how == "attached";
            w.Run(1f);
            Assert.Equal(0, Repaths(wolf));
        }

        [Fact]
        public void AFollowerThatCannotGetAnywhereBacksOffToASide()
        {
            Host.World w = Host.Boot();
            w.Player.transform.position = new Vector3(0f, 0f, 20f);
            MonsterAI wolf = Wolf(w, Vector3.zero);
            SE_Stats tar = ScriptableObject.CreateInstance<SE_Stats>();
            tar.name = "Tared";
            // A speed modifier of −1 leaves the wolf unable to move toward the player.
            tar.m_speedModifier = -1f;
            wolf.m_character.GetSEMan().AddStatusEffect(tar);
            w.Run(1.6f);
            // After 1.6 s there is one stuck report, Raw is set and the back-off deadline is still
            // ahead.
            Assert.True(FollowBrain.TryGet(wolf, out FollowBrain.State st) && st.StuckCount == 1 && st.Raw);
            Assert.True(Time.time < st.BackOffUntil);
            // A negative forward component means it is stepping away from the player at z 20.
            Assert.True(Vector3.Dot(wolf.m_character.m_moveDir, Vector3.forward) < 0f);
        }
    }
}

// Followers of other mods, as the follow code knows them by name.
namespace Thrallhold
{
    public class Thrall : MonoBehaviour { }
}

namespace AnimalLeash.Gameplay
{
    public class Leash : MonoBehaviour
    {
        /// <summary>
        /// True by default; setting it to false lets the follow code take the wolf over.
        /// </summary>
        public bool Wearing { get; set; } = true;
    }
}

namespace BattleArena.Gameplay
{
    public class Contender : MonoBehaviour { }
}

namespace BetterRiding
{
    public class BetterRidingPlugin
    {
        public class Entry
        {
            /// <summary>
            /// The default 3 matches what Dispose restores.
            /// </summary>
            public float Value { get; set; } = 3f;
        }

        public static readonly Entry FollowDistance = new Entry();
    }
}
