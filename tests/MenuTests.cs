/*
 * The order menu and the orders over the wire, from the player's side: the host's commands open the
 * menu, stage an order through its pickers, hand a tool over and send the order; the owner's checks
 * refuse what breaks a rule, with the refusal shown to the player; the menu closes, lets go and
 * keeps its place as a player would expect.
 */
using System;
using System.IO;
using System.Linq;
using DvergrAllies.Jobs;
using UnityEngine;
using Xunit;

namespace DvergrAllies.Tests
{
    /// <summary>
    /// Each test builds its own World from host commands and disposes of it at the end, so no state
    /// carries from one test to the next.
    /// </summary>
    public class MenuTests
    {
        // A tamed Dvergr, a chest holding one stack, a beech, and an axe in the player's bag.
        private static readonly string[] Yard =
        {
            "spawn Dverger 2 0", "tame", "spawn piece_chest_wood 4 3", "spawn Beech1 10 6",
            "give AxeStone", "give Wood 7", "store Wood 7",
        };

        // The woodcutter's order staged through the menu's pickers, the axe handed over.
        private static readonly string[] Staged =
        {
            "alt-e", "click Woodcutter", "click Choose", "click Wood", "click Choose #2", "click Chest",
            "click Give a tool", "click Give Stone",
        };

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Looked up again on every use, so it reflects the Dvergr spawned at "2 0" as it is after
        /// the last command.
        /// </summary>
        private static DvergrJobs Dvergr => World.Nearest<DvergrJobs>(new Vector3(2f, 32f, 0f));
        private static ZDO Z(DvergrJobs j) => j.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// LastOrDefault gives null when the player has no messages yet, and GUIRecorder.Plain
        /// turns what remains into plain text for comparison.
        /// </summary>
        private static string LastMessage => GUIRecorder.Plain(Me.m_messages.LastOrDefault());

        // What `screen` printed, one entry a line.
        private static string[] Screen(World w)
        {
            // The result of this first Said is thrown away, and the lines returned are taken from
            // the Said that follows the screen command.
            w.Said();
            w.Run("screen");
            // Each line has a trailing carriage return cut off, so output with CRLF line ends
            // still compares equal to the expected strings.
            return w.Said().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        // Each line is shown, in this order (other lines may come between).
        private static void InOrder(string[] shown, params string[] lines)
        {
            // Every search starts just past the previous match, so a line that is expected twice,
            // such as the two "  Dvergr" lines, must really appear twice.
            int at = -1;
            foreach (var line in lines)
            {
                // IndexOf returns -1 for a line that is missing, which fails the check because at
                // is never below -1; for shown a, b, a, c and lines a, a, c the matches are 0, 2
                // and 3.
                int i = Array.IndexOf(shown, line, at + 1);
                Assert.True(i > at, $"'{line}' not shown after line {at} of:\n{string.Join("\n", shown)}");
                at = i;
            }
        }

        [Fact]
        public void WholeOrderFlowThroughTheHostStagesHandsOverAndStarts()
        {
            using (var w = new World())
            {
                w.Run(Yard);
                w.Run("alt-e");
                // The menu as it first opens: no job, Guard preselected in bold, and the cursor
                // and keys taken from the game while it is open.
                InOrder(Screen(w), "  Dvergr", "  Dvergr", "  Now: no job", "  [Stop (stay here)]", "  [Follow me]",
                    "  Job", "  [Guard] (bold)", "  [Woodcutter]", "  [Miner]", "  [Fisher]", "  [Hunter]",
                    "  Post: where you stand", "  [Post here]", "  Tool", "  [Give a tool]", "  Name", "  [Rename]",
                    "  [Start] (bold)", "  [Close]", "  Esc closes · drag by any empty part to move",
                    "cursor shown, keys held, game menu shut, wheel 0");

                w.Run("click Woodcutter");
                // With Woodcutter chosen, Start stays greyed and the hint names the first missing
                // piece, the wood to work.
                InOrder(Screen(w), "  [Guard]", "  [Woodcutter] (bold)", "  Which wood", "  Works: (not chosen)", "  [Choose...]",
                    "  Drop chest", "  (not chosen)", "  Pick what to work.", "  [Start] (bold) (greyed)");

                // The woods the game's own trees drop: Oak1's fine wood and Beech1's wood.
                w.Run("click Choose");
                InOrder(Screen(w), "  [Close]", "  Which wood", "  [Fine wood]", "  [Wood]", "  [Cancel]");
                w.Run("click Wood");
                // Once the wood is set, the hint moves on to the next missing piece, the drop
                // chest.
                InOrder(Screen(w), "  Works: Wood", "  Pick a drop chest.", "  [Start] (bold) (greyed)");

                // This is the second Choose button on screen, the one under Drop chest.
                w.Run("click Choose #2");
                InOrder(Screen(w), "  [Close]", "  Drop chest", "  [Chest, 5 m (1 stacks)]", "  [Cancel]");
                w.Run("click Chest");
                // With the chest chosen, only the missing axe keeps Start greyed.
                InOrder(Screen(w), "  Drop chest", "  Chest, 5 m (1 stacks)", "  Give it an axe first.", "  [Start] (bold) (greyed)");
                w.Said();
                w.Run("look");
                var look = w.Said();
                // The beam runs from the Dvergr to the chest at 4, 3, and the ring is centred on
                // the post where the player stands, with a radius equal to the configured
                // WorkRadius.
                Assert.Contains("chest beam from (2.0, 33.2, 0.0) to (4.0, 32.6, 3.0)", look);
                Assert.Contains("work ring at (0.0, 32.2, 0.0), radius 20.0", look);
                Assert.Equal(20f, ConfigManager.WorkRadius.Value);

                w.Run("click Give a tool");
                InOrder(Screen(w), "  [Close]", "  Give a tool", "  [Give Stone axe  100%]", "  [Cancel]");
                w.Run("click Give Stone");
                // Both steps ran: the axe left the bag, and the Dvergr holds it with nothing pending.
                Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "AxeStone");
                // An empty pending key means the hand-over has finished, not just started.
                Assert.Equal("", Z(Dvergr).GetString(JobKeys.ToolPending, ""));
                InOrder(Screen(w), "  Tool", "  Stone axe  100%", "  [Take back]", "  [Start] (bold)", "  Handing it over...");

                w.Run("type Brokk", "click Rename");
                var shown = Screen(w);
                // The first indented line is the window title, and it now shows the new name.
                Assert.Equal("  Brokk", shown.First(l => l.StartsWith("  ")));
                InOrder(shown, "  <Brokk>", "  Renamed.", "hover: Brokk ( Tame, Happy ) | [E] Follow");

                w.Run("click Start");
                shown = Screen(w);
                InOrder(shown, "  Woodcutter: order given.");
                // The middle of the hover line is not fixed, so only its start (job and wood) and
                // its end (the tool) are checked.
                Assert.Contains(shown, l => l.StartsWith("hover: Brokk ( Tame, Happy ) | [E] Follow | Woodcutter (Wood): ") && l.EndsWith("| Stone axe 100%"));

                // The order landed in the Dvergr's ZDO, where every peer reads it.
                var j = Dvergr;
                Assert.Equal(JobKind.Woodcutter, j.Kind);
                Assert.Equal("Wood", j.Arg);
                // The post is the player's own spot at the origin.
                Assert.True(Vector3.Distance(new Vector3(0f, 32f, 0f), j.Post) < 0.01f);
                Assert.True(j.Chest.Valid && j.Chest.Matches("piece_chest_wood".GetStableHashCode(), 4f, 32f, 3f));
                Assert.Equal("AxeStone", j.Tool.Prefab);
                Assert.Equal(50f, j.Tool.Durability);
                // The Tamer key records who gave the order; the owner's checks later compare the
                // sender against it.
                Assert.Equal(Me.GetPlayerID(), Z(j).GetLong(JobKeys.Tamer, 0L));

                // E on the worker, menu shut and standing beside it, calls it back.
                w.Run("key Escape", $"goto {j.transform.position.x - 1f:0.0} {j.transform.position.z:0.0}", "e", "screen");
                Assert.Contains("message: Brokk stops work and follows you", w.Said());
                Assert.Equal(JobKind.Follow, Dvergr.Kind);
            }
        }

        [Fact]
        public void TakeBackStopAndFollowActAtOnceAndHungerGreysStart()
        {
            // The extra lines passed to World set HungryWorkersStop for this test, so hunger can
            // grey Start.
            using (var w = new World("[General]", "HungryWorkersStop = true"))
            {
                w.Run(Yard);
                w.Run(Staged);
                w.Run("click Start", "click Take back");
                // Single also proves that the take-back dropped exactly one item into the world,
                // and that item is the axe.
                var axe = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
                Assert.Equal("AxeStone", Utils.GetPrefabName(axe.gameObject));
                Assert.True(Utils.DistanceXZ(axe.transform.position, Me.transform.position) < 1f);
                Assert.True(Dvergr.Tool.IsEmpty);
                // The bag now holds no tool, so the Tool section explains that instead of offering
                // a hand-over.
                InOrder(Screen(w), "  Tool", "  You carry no axe, pickaxe, fishing rod or bow to give.", "  It hands the tool back at your feet.");

                w.Run("click Stop");
                var stoppedAt = Dvergr.transform.position;
                Assert.Contains("  It stops and stays where it is.", Screen(w));
                Assert.Equal(JobKind.Stay, Dvergr.Kind);
                w.Run("wait 3");
                // Three seconds after Stop it has moved less than a metre.
                Assert.True(Vector3.Distance(stoppedAt, Dvergr.transform.position) < 1f);

                w.Run("click Follow me");
                Assert.Contains("  It follows you.", Screen(w));
                Assert.Equal(JobKind.Follow, Dvergr.Kind);
                w.Run("goto 6 -4", "wait 10");
                // Ten seconds after the player walks to 6, -4, the follower is within 4 m of that
                // point on the ground plane.
                Assert.True(Utils.DistanceXZ(Dvergr.transform.position, new Vector3(6f, 0f, -4f)) < 4f);

                // Armed again, only hunger holds the order back once the Dvergr has gone hungry.
                w.Run("give AxeStone", "click Give a tool", "click Give Stone");
                InOrder(Screen(w), "  Stone axe  100%", "  [Start] (bold)", "  [Close]");
                // The menu stays open through the long wait and updates in place, with no need to
                // reopen it.
                w.Run("wait 601");
                Assert.True(JobMenu.IsOpen);
                InOrder(Screen(w), "  It is hungry: feed it before it can work.", "  [Start] (bold) (greyed)");
            }
        }

        [Fact]
        public void OwnerRefusesOrdersThatBreakARuleAndSaysWhy()
        {
            // The workers-per-player limit is set to 1, so a second working Dvergr trips it.
            using (var w = new World("[General]", "MaxWorkersPerPlayer = 1"))
            {
                w.Run("spawn Dverger 2 0", "tame", "spawn Dverger -2 0", "tame", "spawn Dverger 0 3",
                    "spawn piece_chest_wood 4 3", "spawn piece_chest_wood 30 0", "spawn Beech1 10 6");
                var a = Dvergr;
                var b = World.Nearest<DvergrJobs>(new Vector3(-2f, 32f, 0f));
                var wild = World.Nearest<DvergrJobs>(new Vector3(0f, 32f, 3f));
                // Builds the same chest key text the menu would send, with every chest at height
                // 32 as spawned.
                string Chest(float x, float z) => new ChestKey { PrefabHash = "piece_chest_wood".GetStableHashCode(), X = x, Y = 32f, Z = z, Valid = true }.Format();
                string near = Chest(4f, 3f), far = Chest(30f, 0f);

                // Sends one order a second apart (past the rate limit's window) and returns what the player was shown.
                string Order(DvergrJobs j, JobKind k, string arg, Vector3 post, string chest)
                {
                    // Waiting 1.1 s first renews the owner's one-second rate-limit window, so each
                    // call here is judged on its rules alone.
                    w.Host.Wait(1.1f);
                    int n = Me.m_messages.Count;
                    JobNet.SendOrder(Z(j).m_uid, k, arg, post, chest);
                    // null means no new message came back, which is how an accepted order looks to
                    // the player.
                    return Me.m_messages.Count > n ? LastMessage : null;
                }
                var here = Me.transform.position;

                Assert.Equal("Unknown job.", Order(b, (JobKind)42, "", here, ""));
                Assert.Equal("Nothing called Mud to work here.", Order(b, JobKind.Woodcutter, "Mud", here, near));
                // A post 13 m from where the player stands is refused.
                Assert.Equal("Set the post where you stand.", Order(b, JobKind.Woodcutter, "Wood", here + new Vector3(13f, 0f, 0f), near));
                // The chest at 30, 0 is too far from a post at the origin, while the one at 4, 3
                // is close enough.
                Assert.Equal("The chest is too far from the post.", Order(b, JobKind.Woodcutter, "Wood", here, far));
                Assert.Null(Order(a, JobKind.Woodcutter, "Wood", here, near));
                Assert.Equal(JobKind.Woodcutter, a.Kind);
                // b is refused only because a already counts against the limit of 1.
                Assert.Equal("You already have 1 Dvergr at work (the limit is 1).", Order(b, JobKind.Woodcutter, "Wood", here, near));
                Assert.Equal(JobKind.None, b.Kind);
                Assert.Equal("Only a tamed Dvergr takes a job.", Order(wild, JobKind.Stay, "", here, ""));

                w.Run("goto -13 0");
                // Standing at -13, the player is 11 m from b at -2, which is past the 10 m
                // allowed.
                Assert.Equal("Stand within 10 m of it.", Order(b, JobKind.Stay, "", Me.transform.position, ""));
                w.Run("goto 0 0");

                ConfigManager.EnableJobs.Value = false;
                Assert.Equal("Jobs are switched off on this server.", Order(b, JobKind.Stay, "", here, ""));
                // Turned back on so the checks below are not masked by this refusal.
                ConfigManager.EnableJobs.Value = true;

                // A burst past ten requests a second is dropped without a word; the next second is heard.
                Assert.Null(Order(b, JobKind.Stay, "", here, ""));
                for (int i = 0; i < 9; i++) JobNet.SendOrder(Z(b).m_uid, JobKind.Stay, "", here, "");
                int said = Me.m_messages.Count;
                // The eleventh in the window is dropped: the kind stays Stay and no message is
                // added.
                JobNet.SendOrder(Z(b).m_uid, JobKind.Follow, "", here, "");
                Assert.Equal(JobKind.Stay, b.Kind);
                Assert.Equal(said, Me.m_messages.Count);
                // Order waits past the window first, so this same Follow now gets through.
                Assert.Null(Order(b, JobKind.Follow, "", here, ""));
                Assert.Equal(JobKind.Follow, b.Kind);

                // Given its job by another player, it takes orders from that player alone.
                Z(b).Set(JobKeys.Tamer, 4242L);
                Assert.Equal("It takes orders only from the one who gave it its job.", Order(b, JobKind.Stay, "", here, ""));
                Assert.Equal(JobKind.Follow, b.Kind);
            }
        }

        [Fact]
        public void HandOverRefusesNonToolsAndSecondToolsAndCancelsStaleOffers()
        {
            using (var w = new World())
            {
                // Wood is carried here to show a non-tool being refused, and the pickaxe to try a
                // second tool.
                w.Run("spawn Dverger 2 0", "tame", "give AxeStone", "give PickaxeAntler", "give Wood 3");
                var j = Dvergr;
                var id = Z(j).m_uid;
                ItemDrop.ItemData Mine(string prefab) => Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

                JobNet.GiveTool(id, Mine("Wood"));
                Assert.Equal("It only takes an axe, a pickaxe, a fishing rod or a bow.", LastMessage);
                // A refused item stays in the player's bag.
                Assert.NotNull(Mine("Wood"));

                JobNet.GiveTool(id, Mine("AxeStone"));
                Assert.Equal("AxeStone", j.Tool.Prefab);
                w.Run("wait 1");
                JobNet.GiveTool(id, Mine("PickaxeAntler"));
                Assert.Equal("It already holds a tool: take that back first.", LastMessage);
                // The pickaxe is refused while the axe is held, and it stays in the bag.
                Assert.NotNull(Mine("PickaxeAntler"));
                Assert.Equal("AxeStone", j.Tool.Prefab);
                JobNet.TakeToolBack(id);
                Assert.True(j.Tool.IsEmpty);

                // The tamer's word never reaches the owner: the offer stays pending and holds off a second one.
                ZRoutedRpc.instance.Register<ZPackage>(JobNet.RpcToolConfirm, (sender, pkg) => { });
                w.Run("wait 1");
                JobNet.GiveTool(id, Mine("PickaxeAntler"));
                string offer = Z(j).GetString(JobKeys.ToolPending, "");
                // The pending offer is a number, a bar, then the tool in JobTool's
                // prefab;quality;durability form.
                Assert.Matches(@"^\d+\|PickaxeAntler;1;", offer);
                Assert.True(j.Tool.IsEmpty);
                w.Run("give AxeStone", "wait 1");
                JobNet.GiveTool(id, Mine("AxeStone"));
                Assert.Equal("A hand-over is already under way.", LastMessage);
                // The second offer is refused and the axe is kept.
                Assert.NotNull(Mine("AxeStone"));

                // Counting the wait after the offer, 28 s have passed here and the offer still
                // stands; after the next 2 s, 30 s in all, it has been cleared without the tool
                // being handed over.
                w.Run("wait 27");
                Assert.Equal(offer, Z(j).GetString(JobKeys.ToolPending, ""));
                w.Run("wait 2");
                Assert.Equal("", Z(j).GetString(JobKeys.ToolPending, ""));
                Assert.True(j.Tool.IsEmpty);
            }
        }

        [Fact]
        public void MenuClosesByEveryRouteAndLetsGoOfCursorInputAndWheel()
        {
            using (var w = new World())
            {
                w.Run("spawn Dverger 2 0", "tame");
                // Sets a scroll value so the test can check that the menu zeroes the wheel while
                // open and gives it back when shut.
                ZInput.SetMouseScrollWheel(2f);
                Assert.Contains("cursor hidden, keys reach the game, game menu shut, wheel 2", Screen(w));

                // The four closing routes are Escape, Tab, walking 15 m away, and opening the
                // game's inventory.
                foreach (var route in new[] { "key Escape", "key Tab", "goto 15 0", "key I" })
                {
                    // Each round first returns to the Dvergr, because the walking-away route
                    // leaves the player 15 m off.
                    w.Run("goto 0 0", "alt-e");
                    var open = Screen(w);
                    Assert.Contains("  [Start] (bold)", open);
                    Assert.Contains("cursor shown, keys held, game menu shut, wheel 0", open);

                    w.Run(route);
                    var shut = Screen(w);
                    Assert.False(JobMenu.IsOpen, route);
                    Assert.DoesNotContain("  [Start] (bold)", shut);
                    // The game's inventory holds the keys itself until it is shut again.
                    if (route == "key I")
                    {
                        Assert.Contains("cursor hidden, keys held, game menu shut, wheel 2", shut);
                        w.Run("key I");
                        shut = Screen(w);
                    }
                    Assert.Contains("cursor hidden, keys reach the game, game menu shut, wheel 2", shut);
                }

                // Escape was spent on the job menu only: the next one opens the game's menu.
                w.Run("goto 0 0", "alt-e", "key Escape", "key Escape");
                Assert.True(Menu.IsVisible());
            }
        }

        [Fact]
        public void DraggedMenuSavesItsPlaceOnceTheMouseIsUpAndReopensThere()
        {
            using (var w = new World())
            {
                w.Run("spawn Dverger 2 0", "tame", "alt-e");
                // The menu opens at its default spot, 680, 210.
                Assert.Equal(new Vector2(680f, 210f), new Vector2(JobMenu.WindowRect.x, JobMenu.WindowRect.y));

                // The host's drag, one frame at a time: moved while the button is held, saved after.
                GUIRecorder.Drag(120f, 40f);
                w.Host.Frames(1);
                // A drag of 120, 40 moves it to 800, 250 in the same frame.
                Assert.Equal(800f, JobMenu.WindowRect.x);
                Assert.Equal(250f, JobMenu.WindowRect.y);
                // While the button is still held, nothing has been written to the config file yet.
                Assert.DoesNotContain("JobMenuX = 800", File.ReadAllText(w.ConfigFile));
                // On the frame after the mouse is up, both coordinates are saved.
                w.Host.Frames(1);
                var saved = File.ReadAllText(w.ConfigFile);
                Assert.Contains("JobMenuX = 800", saved);
                Assert.Contains("JobMenuY = 250", saved);

                w.Run("key Escape", "alt-e");
                Assert.True(JobMenu.IsOpen);
                // Reopened, the menu comes back at the saved place rather than the default.
                Assert.Equal(new Vector2(800f, 250f), new Vector2(JobMenu.WindowRect.x, JobMenu.WindowRect.y));
            }
        }
    }
}
