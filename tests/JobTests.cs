/*
 * The work jobs end to end through the example host: a tamed Dverger gets its order through the menu as a
 * player gives it, game time runs, and what it gathered lies in its chest. One test per job, then the branches
 * the jobs rest on: targets it may not work, the chest full or gone, a worn-out tool, bait and arrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DvergrAllies.Example;
using DvergrAllies.Jobs;
using UnityEngine;
using Xunit;

namespace DvergrAllies.Tests
{
    public class JobTests
    {
        // A tamed Dverger beside the player, a chest, and the tool in the player's bag.
        private static void Setup(World w, float x, string tool, params string[] more)
        {
            w.Run($"goto {x} 0", $"spawn Dverger {x + 2} 0", "tame", $"spawn piece_chest_wood {x - 2} 3", "give " + tool);
            w.Run(more);
        }

        private static DvergrJobs Worker() => World.Nearest<DvergrJobs>(Vector3.zero);

        private static string Hover() => Host.HoverText(Worker().gameObject);

        // Runs game time a frame at a time and keeps every hover text the worker showed.
        private static HashSet<string> Watch(World w, float seconds)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < Mathf.RoundToInt(seconds / Host.Frame); i++)
            {
                w.Host.Frames(1);
                seen.Add(Hover());
            }
            return seen;
        }

        private static int Count(string look, string item)
        {
            var line = look.Split('\n').First(l => l.StartsWith("chest at"));
            return Regex.Matches(line, item + @" x(\d+)").Cast<Match>().Sum(m => int.Parse(m.Groups[1].Value));
        }

        private static string Look(World w) { w.Said(); w.Run("look"); return w.Said(); }

        private static string Stats(string what, string item) => $"stats: tamer {Host.Player.GetPlayerID()} {what} {item}: ";

        [Fact]
        public void Woodcutter_FellsTheBeechesAndHaulsTheWoodToTheChest()
        {
            using (var w = new World())
            {
                Setup(w, 0, "AxeStone", "spawn Beech1 10 6", "spawn Beech1 8 -6");
                w.Order("Woodcutter", "Wood", "Stone axe");
                w.Run("screen");
                Assert.Contains("Now: Woodcutter (Wood): walking", w.Said());
                var seen = Watch(w, 90);
                foreach (var state in new[] { "walking", "working", "picking up", "hauling", "filling the chest", "nothing to work here" })
                    Assert.Contains(seen, h => h.Contains("Woodcutter (Wood): " + state));

                var look = Look(w);
                int wood = Count(look, "Wood");
                Assert.InRange(wood, 12, 14);   // two beeches: 2 from each tree, 4 or 5 from each log
                Assert.Contains("[swings swing_pickaxe]", look);   // the axe shows the pickaxe swing on the staff rig
                int worn = int.Parse(Regex.Match(look, @"Stone axe (\d+)%").Groups[1].Value);
                Assert.InRange(worn, 1, 99);
                Assert.Null(World.Nearest<TreeBase>(Vector3.zero));
                Assert.Contains(Stats("felled", "Wood") + "4", w.Log);
                Assert.Contains(Stats("deposited", "Wood") + wood, w.Log);
            }
        }

        [Fact]
        public void Miner_BreaksCopperRocksForTheChosenOre()
        {
            using (var w = new World())
            {
                Setup(w, 0, "PickaxeAntler", "spawn rock4_copper 10 6");
                w.Order("Miner", "Copper ore", "Antler pickaxe");
                w.Run("wait 40");
                var look = Look(w);
                Assert.Equal(3, Count(look, "CopperOre"));
                Assert.Equal(0, Count(look, "Stone"));
                Assert.Contains("on the ground: Stone x2", look);
                Assert.Contains("[swings swing_pickaxe]", look);
                Assert.Contains(Stats("mined", "CopperOre") + "1", w.Log);
                Assert.Contains(Stats("deposited", "CopperOre") + "3", w.Log);

                // Stone now: what the first rock left, then a second rock's.
                w.Run("spawn rock4_copper -10 6", "alt-e", "click Choose", "click Stone", "click Start", "wait 60");
                look = Look(w);
                Assert.Equal(4, Count(look, "Stone"));
                Assert.Equal(3, Count(look, "CopperOre"));
                Assert.Contains(Stats("mined", "Stone") + "1", w.Log);
            }
        }

        [Fact]
        public void Fisher_CatchesTheFishTheTableNamesForTheShoreAndCarriesItHome()
        {
            using (var w = new World("[Jobs]", "CarryLimit = 3", "[Fishing]", "FishInterval = 5", "FishTable = Meadows:Fish3;Ocean:Fish1"))
            {
                Setup(w, 48, "FishingRod");
                w.Order("Fisher", null, "Fishing rod");
                var seen = Watch(w, 25);
                Assert.Contains(seen, h => h.Contains("Fisher: walking"));
                Assert.Contains(seen, h => h.Contains("Fisher: working"));
                var at = Worker().transform.position;
                Assert.InRange(at.x, 49.8f, 52f);   // at the water's edge, the shore running along x = 52
                Assert.True(at.y > ZoneSystem.instance.m_waterLevel);

                var look = Look(w);
                Assert.Equal(3, Count(look, "Fish3"));
                Assert.Equal(0, Count(look, "Fish1"));
                Assert.DoesNotContain("[swings", look);
                Assert.Contains(Stats("fish", "Fish3") + "3", w.Log);
                Assert.Contains(Stats("deposited", "Fish3") + "3", w.Log);
            }
        }

        [Fact]
        public void Hunter_ShootsTheDeerAndBringsMeatAndHideHome()
        {
            using (var w = new World())
            {
                Setup(w, 0, "Bow", "spawn Deer 25 10", "give ArrowWood 50", "store ArrowWood");
                w.Order("Hunter", "Deer", "Crude bow");
                w.Run("wait 60");
                var look = Look(w);
                Assert.DoesNotContain("Deer at", look);
                Assert.Equal(1, Count(look, "RawMeat"));
                Assert.Equal(1, Count(look, "DeerHide"));
                Assert.Contains("[swings Bow]", look);
                Assert.Contains(Stats("kills", "Deer") + "1", w.Log);
                Assert.Contains(Stats("deposited", "RawMeat") + "1", w.Log);
                Assert.Contains(Stats("deposited", "DeerHide") + "1", w.Log);
            }
        }

        // A deer behind a rock stays out of sight where the hunter stops: after twelve stuck seconds it is skipped,
        // not counted as a kill, and the deer in the open is hunted instead.
        [Fact]
        public void Hunter_SkipsAPreyItCannotSeeAndHuntsTheNext()
        {
            using (var w = new World())
            {
                Setup(w, 0, "Bow", "spawn Deer 27 3", "spawn rock4_copper 24 3", "spawn Deer -2 36", "give ArrowWood 50", "store ArrowWood");
                w.Order("Hunter", "Deer", "Crude bow");
                w.Run("wait 40");
                Assert.Contains("its prey died at (-2.0, 32.0, 36.0)", w.Log);
                Assert.DoesNotContain("its prey died at (27.0", w.Log);
                Assert.Contains("Deer at (27.0, 32.0, 3.0)", Look(w));
            }
        }

        // What keeps a worker at its post: nothing of its kind in reach, a tool below the target's tier, a rock
        // above the health cap, a post with no water near.
        [Fact]
        public void IdleAtThePost_NothingToWorkToolTooWeakRockCapNoWater()
        {
            void Case(string[] settings, string tool, string[] things, string job, string target, string toolName, string reads)
            {
                using (var w = new World(settings))
                {
                    Setup(w, 0, tool, things);
                    w.Order(job, target, toolName);
                    w.Run("wait 15");
                    Assert.EndsWith(": " + reads, Regex.Replace(Hover(), "<[^>]+>", "").Split('\n')[2]);
                    Assert.True(Vector3.Distance(Worker().transform.position, new Vector3(2f, 32f, 0f)) < 1f);
                    Assert.Equal("nothing", Regex.Match(Look(w), "chest at [^:]+: (.*)").Groups[1].Value.Trim());
                }
            }
            var none = new string[0];
            Case(none, "AxeStone", new[] { "spawn Oak1 10 6" }, "Woodcutter", "Wood", "Stone axe", "nothing to work here");
            Case(none, "AxeStone", new[] { "spawn Oak1 10 6" }, "Woodcutter", "Fine wood", "Stone axe", "tool too weak");
            Case(none, "PickaxeAntler", new[] { "spawn silvervein 10 6" }, "Miner", "Silver ore", "Antler pickaxe", "tool too weak");
            Case(new[] { "[Jobs]", "RockHealthCap = 50" }, "PickaxeAntler", new[] { "spawn rock4_copper 10 6" }, "Miner", "Copper ore", "Antler pickaxe", "nothing to work here");
            Case(none, "FishingRod", none, "Fisher", null, "Fishing rod", "no water");
        }

        [Fact]
        public void Chest_FullKeepsTheLoadAndATakenChestIsMissed()
        {
            using (var w = new World("[Jobs]", "ChestRetry = 3"))
            {
                Setup(w, 0, "AxeStone", "spawn Beech1 10 6", "give Stone 500", "store Stone");
                w.Order("Woodcutter", "Wood", "Stone axe");
                w.Run("wait 40");
                Assert.Contains("Woodcutter (Wood): chest full", Hover());
                var look = Look(w);
                Assert.Equal(0, Count(look, "Wood"));
                var carried = Regex.Match(Hover(), @"Carrying Wood x(\d+)");
                Assert.True(carried.Success);

                var chest = World.Nearest<Container>(Vector3.zero);
                ZNetScene.instance.Destroy(chest.gameObject);
                var seen = Watch(w, 10);
                Assert.Contains(seen, h => h.Contains("Woodcutter (Wood): can't find my chest"));
                Assert.Contains("Carrying Wood x" + carried.Groups[1].Value, Hover());
                Assert.DoesNotContain("on the ground: Wood", Look(w));
            }
        }

        [Fact]
        public void WornOutAxe_ReadsToolBrokenAndTellsThePlayer()
        {
            using (var w = new World())
            {
                Setup(w, 0, "AxeStone", "spawn Beech1 10 6");
                Host.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "AxeStone").m_durability = 3f;
                w.Order("Woodcutter", "Wood", "Stone axe");
                w.Run("wait 20");
                Assert.Contains("Woodcutter (Wood): tool broken", Hover());
                Assert.Contains("Stone axe 0%", Hover());
                w.Run("screen");
                Assert.Contains("message: Dvergr: my tool is broken", w.Said());
                // Three hits of ten on a beech of forty: it still stands, and no more swings come.
                var tree = World.Nearest<TreeBase>(Vector3.zero).GetComponent<ZNetView>().GetZDO();
                uint hits = tree.DataRevision;
                w.Run("wait 20");
                Assert.Equal(hits, tree.DataRevision);
                Assert.NotNull(World.Nearest<TreeBase>(Vector3.zero));
            }
        }

        [Fact]
        public void Fisher_BaitFromTheChestHalvesTheWaitOneACatchAndStaysOut()
        {
            using (var w = new World("[Jobs]", "CarryLimit = 2", "[Fishing]", "FishInterval = 10"))
            {
                Setup(w, 48, "FishingRod", "give FishingBait 30", "store FishingBait");
                w.Order("Fisher", null, "Fishing rod");
                // The time of each catch, from the stats lines.
                var caught = new List<float>();
                for (int i = 0; i < 60 / Host.Frame && caught.Count < 4; i++)
                {
                    w.Host.Frames(1);
                    if (Regex.Matches(w.Log, @"fish Fish1: \d+").Count > caught.Count) caught.Add(Time.time);
                }
                Assert.Equal(4, caught.Count);
                Assert.InRange(caught[1] - caught[0], 9.5f, 10.5f);   // no bait on the first trip
                Assert.InRange(caught[3] - caught[2], 4.5f, 5.5f);    // baited after the first haul
                Assert.Contains("Carrying Fishing bait x8, Perch x2", Hover());   // 10 taken, one a catch
                var look = Look(w);
                Assert.Equal(20, Count(look, "FishingBait"));
                Assert.Equal(2, Count(look, "Fish1"));

                // The next haul tops the bait up to 10 again and puts only the fish in.
                w.Run("wait 8");
                look = Look(w);
                Assert.Equal(18, Count(look, "FishingBait"));
                Assert.Equal(4, Count(look, "Fish1"));
                Assert.DoesNotContain("deposited FishingBait", w.Log);
            }
        }

        [Fact]
        public void Hunter_ArrowsComeFromTheChestAreSpentAndNeverDeposited()
        {
            using (var w = new World("[Jobs]", "ChestRetry = 3"))
            {
                Setup(w, 0, "Bow", "spawn Deer 25 10", "give ArrowWood 51");
                w.Order("Hunter", "Deer", "Crude bow");
                w.Run("wait 5");
                Assert.Contains("Hunter (Deer): needs arrows in its chest", Hover());

                // One arrow: taken, shot, and the hunter is out again with the deer still up.
                w.Run("store ArrowWood 1", "wait 15");
                Assert.Contains("Hunter (Deer): needs arrows in its chest", Hover());
                var look = Look(w);
                Assert.Contains("Deer at", look);
                Assert.Equal(0, Count(look, "ArrowWood"));
                Assert.DoesNotContain("Wood arrow", Hover());

                // Fifty: it takes twenty, finishes the deer with one, and tops up again at the chest.
                w.Run("store ArrowWood 50", "wait 60");
                look = Look(w);
                Assert.DoesNotContain("Deer at", look);
                Assert.Equal(1, Count(look, "RawMeat"));
                Assert.Equal(29, Count(look, "ArrowWood"));
                Assert.Contains("Carrying Wood arrow x20", Hover());
                Assert.DoesNotContain("deposited ArrowWood", w.Log);
            }
        }
    }
}
