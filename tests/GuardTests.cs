/*
 * Guard, defending, the leash, hunger, death and the hover text, each through the host: orders are
 * given in the menu as a player would, and game time runs.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DvergrAllies.Jobs;
using UnityEngine;
using Xunit;

namespace DvergrAllies.Tests
{
    public class GuardTests
    {
        // A tamed Dvergr at (2, 0) beside the player.
        private static DvergrJobs TamedDvergr(World w)
        {
            // The worker is found as the DvergrJobs nearest the origin, so this relies on the
            // Dvergr spawned at (2, 0) being the closest one.
            w.Run("spawn Dverger 2 0", "tame");
            return World.Nearest<DvergrJobs>(Vector3.zero);
        }

        // A woodcutter with a stone axe, its chest at (4, 3) and nothing of its wood in reach.
        private static DvergrJobs Woodcutter(World w)
        {
            var jobs = TamedDvergr(w);
            w.Run("spawn piece_chest_wood 4 3", "give AxeStone");
            w.Order("Woodcutter", "Wood", "Stone axe");
            w.Run("key Escape");
            // Confirms that the menu order took effect before any test builds on this worker.
            Assert.Equal(JobKind.Woodcutter, jobs.Kind);
            return jobs;
        }

        // The woodcutter once it has picked up the first wood of a beech.
        private static DvergrJobs CarryingWoodcutter(World w)
        {
            var jobs = Woodcutter(w);
            w.Run("spawn Beech1 10 6");
            // Runs the game one frame at a time for at most 2000 frames, stopping once the bag
            // holds anything; the assert below fails if the beech yielded nothing in that time.
            for (int i = 0; i < 2000 && jobs.Bag.Total == 0; i++) w.Host.Frames(1);
            Assert.True(jobs.Bag.Total > 0);
            return jobs;
        }

        /// <summary>
        /// Hover text comes from the Tameable and goes through GUIRecorder.Plain, so the asserts
        /// compare against that result.
        /// </summary>
        private static string Hover(DvergrJobs jobs) => GUIRecorder.Plain(jobs.GetComponent<Tameable>().GetHoverText());

        [Fact]
        public void GuardFightsWhatComesAndLeavesAnimalsAlone()
        {
            using (var w = new World())
            {
                var guard = TamedDvergr(w);
                // The player walks to (-40, 0) after starting Guard, so the guard works from its
                // post rather than following; the Greydwarf at (8, 10) is the foe and the Deer is
                // the animal it must ignore.
                w.Run("alt-e", "click Start", "key Escape", "goto -40 0", "spawn Greydwarf 8 10", "spawn Deer -6 6", "wait 3");
                Assert.Equal(JobKind.Guard, guard.Kind);
                Assert.Contains("Guard: fighting", Hover(guard));
                w.Run("wait 40");
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Greydwarf"));
                Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("Deer") && !c.IsDead());
                Assert.Contains("Guard: idle", Hover(guard));
                // Once the fight is over the guard has to be back within GuardRadius of its Post.
                Assert.True(Utils.DistanceXZ(guard.transform.position, guard.Post) <= ConfigManager.GuardRadius.Value);
            }
        }

        /// <summary>
        /// Returns every number captured by group 1, parsed with the invariant culture so "15.3"
        /// reads the same in any locale; no match gives an empty array.
        /// </summary>
        private static float[] Distances(string log, string pattern) =>
            Regex.Matches(log, pattern).Cast<Match>().Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

        // It turns away only past the leash and is let go only under 60 % of it: the guard radius on
        // Guard, the follow leash while following, and no leash at all at 0.
        [Fact]
        public void LeashTurnsAwayPastItsLengthAndReleasesUnderSixtyPercent()
        {
            using (var w = new World())
            {
                TamedDvergr(w);
                // With the player at (28, 0), chasing the Greydwarf at (20, 0) pulls the guard
                // past the 15 m radius around its post.
                w.Run("alt-e", "click Start", "key Escape", "goto 28 0", "spawn Greydwarf 20 0", "wait 8");
                string log = w.Said();
                Assert.All(Distances(log, @"is ([\d.]+) m from its post \(leash 15 m\)"), d => Assert.True(d > 15f));
                // The release point is 15 × 0.6 = 9 m, so every "is back" distance must be below
                // that.
                Assert.All(Distances(log, @"is back \(([\d.]+) m\)"), d => Assert.True(d < 15f * 0.6f));
                // Assert.All passes on an empty array, so this checks that a release was actually
                // logged.
                Assert.NotEmpty(Distances(log, @"is back \(([\d.]+) m\)"));
            }
            using (var w = new World())
            {
                TamedDvergr(w);
                // Pressing "e" makes it follow; once it has engaged the foe, the player moves far
                // enough off for the 30 m follow leash to apply.
                w.Run("e", "spawn Greydwarf 10 10", "wait 3", "goto -40 0", "wait 9");
                string log = w.Said();
                Assert.All(Distances(log, @"is ([\d.]+) m from its leader \(leash 30 m\)"), d => Assert.True(d > 30f));
                Assert.Contains("from its leader (leash 30 m)", log);
                // The follow leash is 30 m, so releases must come under 30 × 0.6 = 18 m.
                Assert.All(Distances(log, @"is back \(([\d.]+) m\)"), d => Assert.True(d < 30f * 0.6f));
            }
            using (var w = new World("[Leash]", "MaxFollowLeash = 0"))
            {
                TamedDvergr(w);
                w.Run("e", "spawn Greydwarf 10 10", "wait 3", "goto -40 0", "wait 9");
                // A MaxFollowLeash of 0 means no leash, so no "[Leash]" line is written at all.
                Assert.DoesNotContain("[Leash]", w.Said());
            }
        }

        [Fact]
        public void FleeFlagFollowsTheSettingForTamedOnly()
        {
            using (var w = new World("[Leash]", "FleeWhenHurtAndStuck = false"))
            {
                w.Run("spawn Dverger 2 0", "spawn Dverger -2 0");
                // The two Dvergr are told apart by their spawn spots, and only the one at (2, 0)
                // is tamed.
                var tamed = World.Nearest<MonsterAI>(new Vector3(2f, 0f, 0f));
                var wild = World.Nearest<MonsterAI>(new Vector3(-2f, 0f, 0f));
                tamed.GetComponent<Tameable>().Tame();
                // Two frames pass so the tame can apply the setting before the flags are read.
                w.Host.Frames(2);
                Assert.False(tamed.m_fleeIfHurtWhenTargetCantBeReached);
                Assert.True(wild.m_fleeIfHurtWhenTargetCantBeReached);
            }
        }

        [Fact]
        public void AttackedWorkerFightsFirstThenGoesBackToWork()
        {
            using (var w = new World())
            {
                var jobs = Woodcutter(w);
                w.Run("goto -40 0", "spawn Greydwarf 6 6", "wait 3");
                // Three seconds after the Greydwarf appears, the woodcutter has dropped its job
                // and is defending.
                Assert.Equal(JobState.Defending, jobs.State);
                w.Run("wait 40");
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Greydwarf"));
                // With no wood in reach, the state it returns to after the fight is NoTargets.
                Assert.Equal(JobState.NoTargets, jobs.State);
            }
        }

        // A foe that has not hurt it for ten seconds is let go when it is an animal or beyond the
        // defend range; a monster within range is fought.
        [Fact]
        public void DefendRuleLetsGoOfAnimalsAndFarFoes()
        {
            using (var w = new World())
            {
                var jobs = Woodcutter(w);
                var ai = jobs.GetComponent<MonsterAI>();
                w.Run("goto -60 0", "spawn Greydwarf 14 2", "spawn Greydwarf 30 2", "spawn Deer 4 -3");
                // Three cases: a Greydwarf 14 m away is kept, one 30 m away is dropped as too far,
                // and the Deer is dropped as an animal.
                foreach (var (at, kept) in new[] { (new Vector3(14f, 0f, 2f), true), (new Vector3(30f, 0f, 2f), false), (new Vector3(4f, 0f, -3f), false) })
                {
                    var foe = World.Nearest<Character>(at);
                    ai.m_targetCreature = foe;
                    ai.m_updateTargetTimer = 5f;
                    // Eleven seconds since being hurt is past the ten-second mark, so the let-go
                    // rule decides the case within one frame.
                    ai.m_timeSinceHurt = 11f;
                    w.Host.Frames(1);
                    Assert.Equal(kept, ai.m_targetCreature == foe);
                    // Only a kept foe is checked for the Defending state.
                    if (kept) Assert.Equal(JobState.Defending, jobs.State);
                }
            }
        }

        [Fact]
        public void HungryWorkerStops()
        {
            using (var w = new World("[General]", "HungryWorkersStop = true"))
            {
                var jobs = Woodcutter(w);
                // Runs 601 seconds of game time with HungryWorkersStop turned on.
                w.Run("wait 601");
                Assert.Equal(JobState.Hungry, jobs.State);
                Assert.Contains("Woodcutter (Wood): hungry, won't work", Hover(jobs));
            }
        }

        [Fact]
        public void DyingWorkerDropsItsBagAndToolWhereItFell()
        {
            using (var w = new World())
            {
                var jobs = CarryingWoodcutter(w);
                // The spot is saved before the kill, since the drops are searched for within 1 m
                // of where it fell.
                var fell = jobs.transform.position;
                w.Run("kill Dverger");
                var loose = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => Utils.DistanceXZ(d.transform.position, fell) < 1f).Select(d => d.name).ToList();
                // Instantiated prefabs carry Unity's "(Clone)" suffix, so these are the dropped
                // wood and axe.
                Assert.Contains("Wood(Clone)", loose);
                Assert.Contains("AxeStone(Clone)", loose);
            }
        }

        [Fact]
        public void HoverShowsJobLoadAndToolOnlyForWorkers()
        {
            using (var w = new World())
            {
                var jobs = CarryingWoodcutter(w);
                string hover = Hover(jobs);
                Assert.Contains("Woodcutter (Wood): ", hover);
                Assert.Matches(@"Carrying Wood x\d+", hover);
                Assert.Matches(@"Stone axe \d+%", hover);
                // Moves the player 2 m from the worker, using invariant decimals in the command,
                // then presses "e" to switch it to Follow.
                w.Run("goto " + jobs.transform.position.x.ToString(CultureInfo.InvariantCulture) + " " +
                    (jobs.transform.position.z - 2f).ToString(CultureInfo.InvariantCulture), "e");
                Assert.Equal(JobKind.Follow, jobs.Kind);
                // Once it is following, neither the job line nor the tool line is shown.
                Assert.DoesNotContain("Woodcutter", Hover(jobs));
                Assert.DoesNotContain("Stone axe", Hover(jobs));
            }
        }
    }
}
