/*
 * Lets the local player stage a job order for one tamed Dvergr in a draggable IMGUI window, then
 * send it in one go. Open copies the Dvergr's current job, target, chest and post into static
 * fields; the window edits only those copies, and every button queues its work through Later so it
 * runs at the start of the next OnGUI call, outside the window's layout. Update checks each frame
 * that the menu should stay open, claims the cursor and game input, and drives the work ring and
 * chest beam. With the menu closed, Update instead beams the chest of whichever working Dvergr the
 * cursor rests on. Chests near the post are rescanned at most once a second, and all pickers draw
 * through JobPicker after the window so they sit on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SharedUI;

namespace DvergrAllies.Jobs
{
    // The workplace menu for a tamed Dvergr.
    //
    // Choosing changes nothing until Start is pressed. Every press sends one ordering RPC to
    // whoever owns the Dvergr.
    public class JobMenu : MonoBehaviour
    {
        /// <summary>
        /// Key under which this menu claims the cursor and blocks game input with UIFocus; the same
        /// key releases both claims.
        /// </summary>
        private const string WindowId = "DvergrAllies_Jobs";
        private const float DesignWidth = 560f;
        private const float DesignHeight = 660f;
        private static JobMenu self;
        /// <summary>
        /// Id handed to GUI.Window each frame so IMGUI keeps treating this as the same window.
        /// </summary>
        private static readonly int WindowHash = "DvergrAllies_JobMenu".GetHashCode();

        /// <summary>
        /// Only one Dvergr is edited at a time; IsOpen needs both this and open to be set.
        /// </summary>
        private static DvergrJobs target;
        private static bool open;
        private static Rect rect;
        /// <summary>
        /// Set by Open so the next OnGUI sizes the window and restores the saved position once,
        /// instead of on every frame.
        /// </summary>
        private static bool needsPlacing;
        /// <summary>
        /// Raised when the window is dragged; the position is written to config once the mouse
        /// button is up, or on Close.
        /// </summary>
        private static bool positionDirty;
        private static Vector2 scroll;
        /// <summary>
        /// Actions queued by Later, run and cleared at the start of the next OnGUI call.
        /// </summary>
        private static Action after;
        // The frame on which Escape closed this menu, so other handlers reading the same
        // press can tell it was already used.
        public static int ClosedByEscFrame = -1;
        /// <summary>
        /// The staged order: kind, target, chest key and post stay local until Start sends them.
        /// </summary>
        private static JobKind kind;
        private static string arg = "";
        private static string chestKey = "";
        private static Vector3 post;
        private static string rename = "";
        private static string status = "";
        /// <summary>
        /// Unscaled time after which the footer goes back from the last status message to its
        /// default text.
        /// </summary>
        private static float statusUntil;
        /// <summary>
        /// Unscaled time of the next allowed chest scan; setting it to 0 makes the next ScanChests
        /// run at once.
        /// </summary>
        private static float nextChestScan;
        // The chest found by key when it is not in the scanned list.
        private static Container beamChest;
        private static string beamChestKey;
        // The chest of the Dvergr the cursor last rested on.
        private static DvergrJobs hoverJobs;
        private static Container hoverChest;
        private static float nextHoverScan;
        // Filled anew each time the chests are scanned.
        private static readonly List<(Container container, string key, string label, bool full)> chests =
            new List<(Container, string, string, bool)>();

        // ------------------------------------------------------------------ open / close

        public static void Install(GameObject host)
        {
            // A second call keeps the component already added rather than adding another.
            if (self == null) self = host.AddComponent<JobMenu>();
        }

        public static void Open(DvergrJobs jobs)
        {
            // Without a Dvergr or a local player there is nothing to order, so the menu stays as
            // it was.
            if (jobs == null || Player.m_localPlayer == null) return;
            target = jobs;
            open = true;
            // Target lists and network handlers are made ready before any picker or order can use
            // them.
            JobTargets.EnsureBuilt();
            JobNet.EnsureRegistered();
            // Whatever was working is what reopens armed; a Dvergr standing about opens on Guard.
            kind = JobRules.IsWork(jobs.Kind) ? jobs.Kind : JobKind.Guard;
            arg = jobs.Arg;
            // The post defaults to where the player is standing, unless a post is already
            // in force, in which case that stays.
            post = JobRules.IsWork(jobs.Kind) ? jobs.Post : Player.m_localPlayer.transform.position;
            // The chest key comes from the Dvergr's stored data; with no data it starts unset and
            // Start stays gray for chest jobs.
            chestKey = jobs.Z != null ? jobs.Z.GetString(JobKeys.Chest, "") : "";
            // The name field starts with the Dvergr's current name text.
            rename = target.m_tame != null ? target.m_tame.GetText() : "";
            scroll = Vector2.zero;
            nextChestScan = 0f;
            status = "";
            after = null;
            // Placement waits for OnGUI, since screen size and theme scale are read there.
            needsPlacing = true;
            // A picker left open for a previous Dvergr would otherwise write into this one's
            // fields.
            JobPicker.Close();
        }

        public static void Close()
        {
            // Saved first, while the rect still holds the last dragged position.
            SavePositionIfMoved();
            open = false;
            target = null;
            // Clearing the queue only drops actions queued after the current batch was taken out,
            // since OnGUI detaches the batch before running it.
            after = null;
            JobPicker.Close();
            // The ring is hidden here because Update only tracks it while the menu is valid.
            WorkRing.Hide();
        }

        public static bool IsOpen => open && target != null;
        public static Rect WindowRect => rect;
        public static JobKind SelectedKind => kind;
        public static string SelectedArg => arg;
        public static string SelectedChest => chestKey;

        // Test hooks. Not in any player's path.
        public static void TestSetKind(JobKind k)
        {
            // Mirrors the kind buttons: a new kind drops the old target.
            if (k != kind) { kind = k; arg = ""; }
        }

        public static void TestSetChest(string key) => chestKey = key ?? "";

        // Decides whether Start would be allowed, by the same test that grays the button.
        public static string TestMissing()
        {
            if (!IsOpen || target == null) return "closed";
            // The Dvergr's hunger counts only when it has a tame component.
            return Missing(target.Tool, JobRules.ToolSkill(kind),
                target.m_tame != null && target.m_tame.IsHungry());
        }

        // For the tests only: put the window somewhere specific.
        public static void TestMoveTo(float x, float y)
        {
            rect.x = x;
            rect.y = y;
            positionDirty = true;
        }

        // Opens the named picker and reports whether it opened. The chest picker gets a
        // fresh scan first rather than waiting for the next timed one.
        public static bool TestOpenPicker(string which)
        {
            if (!IsOpen) return false;
            if (which == "what")
            {
                OpenTargetPicker();
            }
            else if (which == "chest")
            {
                nextChestScan = 0f;
                // ScanChests returns at once when there is no local player, leaving the list as it
                // was.
                ScanChests(Player.m_localPlayer);
                OpenChestPicker();
            }
            else if (which == "tool")
            {
                OpenToolPicker(Player.m_localPlayer);
            }
            // For Guard and Fisher the target picker opens nothing, so this reports false for
            // them.
            return JobPicker.IsOpen;
        }

        // Whether the inventory, the pause menu or the map is up; asked every frame.
        private static bool VanillaPanelOpen() =>
            (InventoryGui.instance != null && InventoryGui.IsVisible()) ||
            Menu.IsVisible() ||
            (Minimap.instance != null && Minimap.IsOpen());

        // ------------------------------------------------------------------ per frame

        private void Update()
        {
            // The Dvergr's network view must still be valid; once it goes away the staged order
            // has nothing to go to.
            var valid = open && target != null && target.m_nview != null && target.m_nview.IsValid()
                && Player.m_localPlayer != null;
            // Closing here also clears target, so every later check in this frame sees the menu as
            // shut.
            if (open && !valid) Close();

            // Read once so the close test and ClosedByEscFrame agree on the same press.
            var esc = Input.GetKeyDown(KeyCode.Escape);
            if (valid)
            {
                // Closes when the player walks away from the Dvergr, presses Escape or Tab,
                // dies, or opens one of the game's own panels.
                if (Vector3.Distance(Player.m_localPlayer.transform.position,
                        target.transform.position) > 12f ||
                    esc || Input.GetKeyDown(KeyCode.Tab) || Player.m_localPlayer.IsDead() ||
                    VanillaPanelOpen())
                {
                    if (esc) ClosedByEscFrame = Time.frameCount;
                    Close();
                    // Marked invalid so the cursor and input claims below are dropped in this same
                    // frame and the hover beam takes over.
                    valid = false;
                }
            }

            // Claimed every frame for as long as the menu is open, and dropped the moment
            // it closes so nothing stays blocked by an empty one.
            SharedUI.UIFocus.SetWantsCursor(WindowId, valid);
            SharedUI.UIFocus.SetBlocksGameInput(WindowId, valid);

            if (valid)
            {
                // Asked every frame while open, so the order handlers are in place before any
                // button press is sent.
                JobNet.EnsureRegistered();
                // The ring at the post spans the range of the chosen job.
                WorkRing.Track(post, RingRadius(kind));
                // While ordering, the beam marks the chest the Dvergr will be sent to.
                var c = ChosenChest();
                // The beam shows only for jobs that use a chest and only once the chosen key
                // resolves to a container.
                if (c != null && JobRules.NeedsChest(kind)) ChestBeam.Pulse(target, c);
            }
            else HoverBeam();
        }

        // Some exit routes destroy the component without Close; let go of the cursor and
        // input claims here too.
        private void OnDestroy()
        {
            SharedUI.UIFocus.SetWantsCursor(WindowId, false);
            SharedUI.UIFocus.SetBlocksGameInput(WindowId, false);
            WorkRing.Hide();
        }

        // How far out a Dvergr on a given job works, for the ring under the menu. These are
        // just the configured ranges the jobs work within.
        public static float RingRadius(JobKind k)
        {
            // Each kind reads its own configured range; Fisher has a fixed 8, and kinds without a
            // work area get 0.
            switch (k)
            {
                case JobKind.Guard: return ConfigManager.GuardRadius.Value;
                case JobKind.Woodcutter: return ConfigManager.WorkRadius.Value;
                case JobKind.Miner: return ConfigManager.OreSearchRadius.Value;
                case JobKind.Hunter: return ConfigManager.HuntRadius.Value;
                case JobKind.Fisher: return 8f;
                default: return 0f;
            }
        }

        private static Container ChosenChest()
        {
            // With no chest chosen there is nothing to beam.
            if (string.IsNullOrEmpty(chestKey)) return null;
            // The scanned list is tried first because it already holds live containers.
            foreach (var ch in chests)
                if (ch.key == chestKey && ch.container != null)
                    return ch.container;

            // Not in the scanned list: look the chest up by its key, and cache it so the
            // lookup is not repeated.
            if (beamChestKey != chestKey || beamChest == null)
            {
                beamChestKey = chestKey;
                var key = ChestKey.Parse(chestKey);
                // A key that does not parse leaves the cache empty, so no beam is drawn.
                beamChest = key.Valid ? DvergrJobs.FindChest(key) : null;
            }
            return beamChest;
        }

        // With the menu closed, hovering a working Dvergr shows the beam on its chest.
        private static void HoverBeam()
        {
            var p = Player.m_localPlayer;
            // Both the beam setting and the jobs feature must be on.
            if (p == null || !ConfigManager.ShowChestBeam.Value || !ConfigManager.EnableJobs.Value) return;

            // GetHoverObject is looked up four times a second rather than every frame.
            if (Time.unscaledTime >= nextHoverScan)
            {
                nextHoverScan = Time.unscaledTime + 0.25f;
                var hover = p.GetHoverObject();
                var j = hover != null ? hover.GetComponentInParent<DvergrJobs>() : null;
                // Cleared before each scan so a beam never lingers after the cursor moves off the
                // Dvergr.
                hoverJobs = null;
                hoverChest = null;

                // Only jobs that use a chest have one to show.
                if (j != null && j.m_nview != null && j.m_nview.IsValid() && JobRules.NeedsChest(j.Kind))
                {
                    // Chest is the working Dvergr's own stored key, not the menu's staged one.
                    var k = j.Chest;
                    if (k.Valid)
                    {
                        hoverJobs = j;
                        hoverChest = DvergrJobs.FindChest(k);
                    }
                }
            }

            // The cached pair is pulsed every frame, so the beam stays steady between the
            // quarter-second lookups.
            if (hoverJobs != null && hoverChest != null)
                ChestBeam.Pulse(hoverJobs, hoverChest);
        }

        // ------------------------------------------------------------------ drawing

        private void OnGUI()
        {
            // Deferred actions run before any layout this pass. The queue is detached first, so an
            // action that calls Later lands in the next pass instead of this one.
            if (after != null) { var a = after; after = null; a(); }
            // Checked after the queue runs because a queued Close may have just shut the menu.
            if (!IsOpen || Player.m_localPlayer == null) return;

            SharedUI.GiltFrameTheme.EnsureBuilt(SharedUI.GiltFrameTheme.Gold, 1f);
            // Place runs once per Open; FitToScreen runs every pass so a resized screen never
            // leaves the window outside it.
            if (needsPlacing) Place();
            FitToScreen();

            var before = rect;
            // GUI.Window returns the rect as moved by GUI.DragWindow inside DrawWindow, which is
            // how a drag is noticed.
            rect = GUI.Window(WindowHash, rect, DrawWindow, GUIContent.none, GUIStyle.none);
            if (rect.x != before.x || rect.y != before.y)
            {
                FitToScreen();
                positionDirty = true;
            }

            // Waiting for the left button to come up writes the position once per drag, not on
            // every step.
            if (positionDirty && !Input.GetMouseButton(0)) SavePositionIfMoved();
            if (!IsOpen) return;

            // Outside the window's clip, and after it, so the window cannot cover the list.
            JobPicker.FollowAnchor(rect);
            JobPicker.Draw();
        }

        private static void Place()
        {
            needsPlacing = false;
            // The theme's scaled design size, capped at the screen, so a small screen gets a
            // window no larger than itself.
            rect.width = Mathf.Min(GiltFrameTheme.S(DesignWidth), Screen.width);
            rect.height = Mathf.Min(GiltFrameTheme.S(DesignHeight), Screen.height);

            var savedX = ConfigManager.JobMenuX.Value;
            var savedY = ConfigManager.JobMenuY.Value;
            // A negative saved value means no position was stored, so the window is centered: a
            // 1920-wide screen and a 560-wide window give x = 680.
            rect.x = savedX >= 0f ? savedX : (Screen.width - rect.width) * 0.5f;
            rect.y = savedY >= 0f ? savedY : (Screen.height - rect.height) * 0.5f;
        }

        private static void FitToScreen()
        {
            rect.width = Mathf.Min(GiltFrameTheme.S(DesignWidth), Screen.width);
            // Height is capped by the screen but never below 200 when reading the screen size.
            rect.height = Mathf.Min(GiltFrameTheme.S(DesignHeight), Mathf.Max(200f, Screen.height));
            // Max(0, ...) keeps the clamp range valid when the window is as wide as or wider than
            // the screen, pinning it to 0.
            rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
            rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
        }

        private static void SavePositionIfMoved()
        {
            if (!positionDirty) return;
            positionDirty = false;
            // Rounded to whole pixels, and config is written only for a coordinate that actually
            // changed.
            var x = Mathf.Round(rect.x);
            var y = Mathf.Round(rect.y);
            if (ConfigManager.JobMenuX.Value != x) ConfigManager.JobMenuX.Value = x;
            if (ConfigManager.JobMenuY.Value != y) ConfigManager.JobMenuY.Value = y;
        }

        internal static void Later(Action a)
        {
            // Null is ignored; queued actions run in the order they were added.
            if (a != null) after += a;
        }

        private static void DrawWindow(int id)
        {
            // Inside GUI.Window, coordinates are local to the window, so the frame starts at 0,0.
            var win = new Rect(0f, 0f, rect.width, rect.height);
            var j = target;
            // Falls back to a plain title when the Dvergr has no tame component.
            var title = j != null && j.m_tame != null ? j.m_tame.GetHoverName() : "Dvergr";
            GiltFrameTheme.DrawWindow(win, title);
            // The empty frame is still drawn so the window does not vanish while the Dvergr or
            // player goes away.
            if (j == null || Player.m_localPlayer == null) return;

            var body = GiltFrameTheme.Body(win);
            var tool = j.Tool;
            var hungry = j.m_tame != null && j.m_tame.IsHungry();
            // Computed once per pass; the same result sizes the warning line, shows it and grays
            // Start.
            var missing = Missing(tool, JobRules.ToolSkill(kind), hungry);
            // Room for the warning line is set aside only when there is a warning.
            var footer = missing != null ? GiltFrameTheme.Value.CalcHeight(new GUIContent(missing), body.width) + GiltFrameTheme.S(4f) : 0f;
            // Height of the button row plus a small gap, taken off the scroll area below.
            var buttonRow = GiltFrameTheme.Button.CalcHeight(new GUIContent("Start"), body.width) + GiltFrameTheme.S(8f);

            GUILayout.BeginArea(body);
            GUILayout.BeginVertical();

            // Scrolls, because on a small screen the rows would otherwise run off the bottom.
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none,
                GUILayout.Height(Mathf.Max(40f, body.height - buttonRow - footer)));
            // A failure while drawing the body is shown in the window rather than blanking it.
            try
            {
                DrawBody(j, tool, hungry);
            }
            catch (Exception e)
            {
                GUILayout.Label(DvergrText.L("$dva_menu_error", e.Message), GiltFrameTheme.Value);
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();

            if (missing != null)
                GUILayout.Label(Tint(missing, "#E0C060"), GiltFrameTheme.Value);

            GUILayout.BeginHorizontal();
            GUI.enabled = missing == null; // an order cannot start work broken as it stands
            if (GUILayout.Button(new GUIContent(DvergrText.L("$dva_menu_start"), DvergrText.L("$dva_tip_start")),
                                 GiltFrameTheme.Primary ?? GiltFrameTheme.Button))
            {
                // Captured now, sent after the frame: the window is laid out as this runs.
                var k = kind;
                // A target or chest left over from another kind is blanked when the chosen kind
                // does not use it.
                var a = JobRules.NeedsArg(k) ? arg : "";
                var ck = JobRules.NeedsChest(k) ? chestKey : "";
                var p = post;
                Later(() =>
                {
                    // The Dvergr captured when the button was drawn is the one that receives the
                    // order.
                    JobNet.SendOrder(j.m_nview.GetZDO().m_uid, k, a, p, ck);
                    Say(DvergrText.L("$dva_menu_ordered", JobWords.Kind(k)));
                });
            }
            GUI.enabled = true;
            if (GUILayout.Button(new GUIContent(DvergrText.L("$dva_menu_close"), DvergrText.L("$dva_tip_close")), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                Later(Close);
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndArea();

            // A status message stays for five seconds of unscaled time, then the default footer
            // text returns.
            var line = Time.unscaledTime < statusUntil ? status : DvergrText.L("$dva_menu_footer");
            GUI.Label(GiltFrameTheme.FooterLine(win), line, GiltFrameTheme.Footer);

            // Drawn after every control so it sits above them and uses the tooltip those controls
            // set this pass.
            DrawFloatingTooltip(win);
            // The whole window is a drag handle; it comes last so buttons drawn before it get
            // their clicks first.
            GUI.DragWindow(new Rect(0f, 0f, win.width, win.height));
        }

        private static void Say(string text) { status = text; statusUntil = Time.unscaledTime + 5f; }

        /// <summary>
        /// Wraps text in rich-text color tags; the styles that show it must have rich text on.
        /// </summary>
        private static string Tint(string text, string hex) => "<color=" + hex + ">" + text + "</color>";

        // Every button on the frame carries a tooltip saying what it does.
        private static GUIContent C(string text, string tipToken) =>
            new GUIContent(text, DvergrText.L(tipToken));

        /// <summary>
        /// Returns a text token, not text; C turns it into the localized tooltip, and kinds without
        /// a button get an empty one.
        /// </summary>
        private static string KindTip(JobKind k)
        {
            switch (k)
            {
                case JobKind.Guard: return "$dva_tip_guard";
                case JobKind.Woodcutter: return "$dva_tip_woodcutter";
                case JobKind.Miner: return "$dva_tip_miner";
                case JobKind.Fisher: return "$dva_tip_fisher";
                case JobKind.Hunter: return "$dva_tip_hunter";
                default: return "";
            }
        }

        private static void DrawBody(DvergrJobs j, JobTool t, bool hungry)
        {
            var me = Player.m_localPlayer;
            // The Dvergr's name, with a star for each level above the first.
            var ch = j.GetComponent<Character>();
            var who = ch != null ? DvergrText.L(ch.m_name) : "";
            // Level 1 shows no stars and level 3 shows two; GetLevel under 1 is floored to none.
            var badge = ch != null ? Mathf.Max(0, ch.GetLevel() - 1) : 0;
            GUILayout.Label(who + (badge > 0 ? " " + new string('*', badge) : "") +
                            (hungry ? "  " + Tint(DvergrText.L("$dva_hover_hungry"), "#E07050") : ""), GiltFrameTheme.SubTitle);
            // Work kinds show their target when one is set, plus their state; Stay, Follow and the
            // rest show only the kind.
            var now = JobRules.IsWork(j.Kind)
                ? (j.Arg.Length > 0
                    ? DvergrText.L("$dva_hover_job_arg", JobWords.Kind(j.Kind),
                        DvergrJobs.Pretty(j.Arg), JobWords.State(j.State))
                    : DvergrText.L("$dva_hover_job", JobWords.Kind(j.Kind), JobWords.State(j.State)))
                : JobWords.Kind(j.Kind);
            GUILayout.Label(DvergrText.L("$dva_menu_now", now), GiltFrameTheme.Value);

            // What the Dvergr is carrying.
            var bag = j.Bag;
            // The carried load line is left out when the bag is empty.
            if (!bag.IsEmpty)
                GUILayout.Label(DvergrText.L("$dva_menu_carrying", bag.Describe(DvergrJobs.Pretty)), GiltFrameTheme.Value);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(C(DvergrText.L("$dva_menu_stop"), "$dva_tip_stop"), GiltFrameTheme.Button))
                Later(() =>
                {
                    // Stop is sent straight away rather than staged, holding the Dvergr at its own
                    // position.
                    JobNet.SendOrder(j.m_nview.GetZDO().m_uid, JobKind.Stay, "", j.transform.position, "");
                    Say(DvergrText.L("$dva_menu_stopped"));
                });
            if (GUILayout.Button(C(DvergrText.L("$dva_menu_follow"), "$dva_tip_follow"), GiltFrameTheme.Button))
                Later(() =>
                {
                    // Follow is sent with the player's position as the post.
                    JobNet.SendOrder(j.m_nview.GetZDO().m_uid, JobKind.Follow, "", me.transform.position, "");
                    Say(DvergrText.L("$dva_menu_follows"));
                });
            GUILayout.EndHorizontal();

            GUILayout.Space(GiltFrameTheme.S(8f));
            GUILayout.Label(DvergrText.L("$dva_menu_job"), GiltFrameTheme.Header);
            GUILayout.BeginHorizontal();
            // Only the five work kinds are offered as jobs; Stay and Follow come from the buttons
            // above.
            foreach (var k in new[] { JobKind.Guard, JobKind.Woodcutter, JobKind.Miner,
                                      JobKind.Fisher, JobKind.Hunter })
            {
                // Copied so each deferred action keeps the kind of its own button.
                var pick = k;
                var label = C(JobWords.Kind(k), KindTip(k));
                var style = k == kind ? (GiltFrameTheme.Primary ?? GiltFrameTheme.Button) : GiltFrameTheme.Button;
                if (GUILayout.Button(label, style))
                    Later(() =>
                    {
                        // Compared when the action runs, so clicking the kind already chosen keeps
                        // its target.
                        if (pick != kind)
                        {
                            kind = pick;
                            // What the old kind was up to is not what the new one means.
                            arg = "";
                            // An open picker lists choices for the old kind, so it is shut.
                            JobPicker.Close();
                        }
                    });
            }
            GUILayout.EndHorizontal();

            if (JobRules.NeedsArg(kind))
            {
                GUILayout.Space(GiltFrameTheme.S(4f));
                // Woodcutter and Miner have their own headings; any other kind that needs a target
                // gets the animal heading.
                GUILayout.Label(DvergrText.L(kind == JobKind.Woodcutter ? "$dva_menu_which_wood" :
                                       kind == JobKind.Miner ? "$dva_menu_which_ore" : "$dva_menu_which_animal"), GiltFrameTheme.Header);
                GUILayout.BeginHorizontal();
                var have = string.IsNullOrEmpty(arg) ? Tint(DvergrText.L("$dva_menu_not_chosen"), "#E0C060") : DvergrJobs.Pretty(arg);
                GUILayout.Label(C(DvergrText.L("$dva_menu_what", have), "$dva_tip_what"), GiltFrameTheme.Value);
                if (GUILayout.Button(C(DvergrText.L("$dva_menu_choose"), "$dva_tip_what"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                    Later(OpenTargetPicker);
                GUILayout.EndHorizontal();
            }

            // Where the Dvergr works from, with one click to move it to you.
            GUILayout.Space(GiltFrameTheme.S(6f));
            GUILayout.BeginHorizontal();
            // Distance from the player to the staged post; under 2 units it reads as here,
            // otherwise as a whole number of units away.
            var away = Vector3.Distance(me.transform.position, post);
            GUILayout.Label(C(away < 2f ? DvergrText.L("$dva_menu_post_here_label")
                                        : DvergrText.L("$dva_menu_post_away", away.ToString("0")),
                "$dva_tip_post"), GiltFrameTheme.Value);
            if (GUILayout.Button(C(DvergrText.L("$dva_menu_post_here"), "$dva_tip_post"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                Later(() => { post = me.transform.position; nextChestScan = 0f; });
            GUILayout.EndHorizontal();

            // ---------------------------------------------------------------- chest

            if (JobRules.NeedsChest(kind))
            {
                GUILayout.Label(DvergrText.L("$dva_menu_chest"), GiltFrameTheme.Header);
                // Called on every pass but throttled inside to once a second.
                ScanChests(me);

                if (chests.Count == 0)
                {
                    // The radius shown is WorkRadius, the same radius ScanChests searches.
                    GUILayout.Label(C(Tint(DvergrText.L("$dva_menu_no_chest", ConfigManager.WorkRadius.Value.ToString("0")), "#E0C060"), "$dva_tip_chest"), GiltFrameTheme.Value);
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    // A key not in the scanned list yields the default tuple with a null key, so a
                    // chest out of range reads as not chosen here.
                    var pick = chests.FirstOrDefault(c => c.key == chestKey);
                    GUILayout.Label(C(pick.key != null ? pick.label + (pick.full ? "  " + Tint(DvergrText.L("$dva_menu_full"), "#E07050") : "") : Tint(DvergrText.L("$dva_menu_not_chosen"), "#E0C060"), "$dva_tip_chest"), GiltFrameTheme.Value);
                    if (GUILayout.Button(C(DvergrText.L("$dva_menu_choose"), "$dva_tip_chest"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                        Later(OpenChestPicker);
                    GUILayout.EndHorizontal();
                }
            }

            // ---------------------------------------------------------------- tool

            GUILayout.Label(DvergrText.L("$dva_menu_tool"), GiltFrameTheme.Header);
            // A tool the Dvergr already holds can only be taken back; giving another waits until
            // it is empty.
            if (!t.IsEmpty)
            {
                var go = ObjectDB.instance.GetItemPrefab(t.Prefab);
                // Max durability at the held tool's quality; an unknown prefab gives 0 and the
                // percentage is left out. Durability 150 of 200 shows 75%.
                var max = go != null ? go.GetComponent<ItemDrop>().m_itemData.GetMaxDurability(t.Quality) : 0f;
                GUILayout.BeginHorizontal();
                GUILayout.Label(C(
                    DvergrJobs.Pretty(t.Prefab) + (max > 0f ? string.Format("  {0}%", Mathf.RoundToInt(100f * t.Durability / max)) : ""),
                    "$dva_tip_tool"), GiltFrameTheme.Value);
                if (GUILayout.Button(C(DvergrText.L("$dva_menu_take_back"), "$dva_tip_tool"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                    Later(() =>
                    {
                        JobNet.TakeToolBack(j.m_nview.GetZDO().m_uid);
                        Say(DvergrText.L("$dva_menu_took_back"));
                    });
                GUILayout.EndHorizontal();
            }
            else
            {
                // The note on arrows is shown only while the hunter has no tool.
                if (kind == JobKind.Hunter)
                    GUILayout.Label(DvergrText.L("$dva_menu_arrows_note"), GiltFrameTheme.Value);
                var mine = MyTools(me);
                // The give button appears only when the inventory holds at least one usable tool.
                if (mine.Count == 0)
                {
                    GUILayout.Label(C(Tint(DvergrText.L("$dva_menu_no_tools"), "#E0C060"), "$dva_tip_tool"), GiltFrameTheme.Value);
                }
                else if (GUILayout.Button(C(DvergrText.L("$dva_menu_give_title"), "$dva_tip_tool"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)))
                    Later(() => OpenToolPicker(me));
            }

            // ---------------------------------------------------------------- name

            GUILayout.Space(GiltFrameTheme.S(8f));
            GUILayout.Label(DvergrText.L("$dva_menu_name"), GiltFrameTheme.Header);
            GUILayout.BeginHorizontal();
            // Input is cut at 32 characters; a null name is shown as empty.
            rename = GUILayout.TextField(rename ?? "", 32, GiltFrameTheme.Field ?? GUI.skin.textField);
            // Button is evaluated first, so the button is always drawn; a click without a tame
            // component does nothing.
            if (GUILayout.Button(C(DvergrText.L("$dva_menu_rename"), "$dva_tip_rename"), GiltFrameTheme.Button, GUILayout.ExpandWidth(false)) && j.m_tame != null)
            {
                // The name is copied now, since later typing would change rename before the action
                // runs.
                var n = rename;
                Later(() =>
                {
                    j.m_tame.SetText(n);
                    Say(DvergrText.L("$dva_menu_renamed"));
                });
            }
            GUILayout.EndHorizontal();

        }

        // ------------------------------------------------------------------ pickers

        // Lists the targets for the chosen kind; kinds without a target open nothing.
        private static void OpenTargetPicker()
        {
            IEnumerable<string> options;
            switch (kind)
            {
                case JobKind.Woodcutter: options = JobTargets.WoodKinds; break;
                case JobKind.Miner: options = JobTargets.OreKinds; break;
                // Animals are sorted by display name; wood and ore keep their list order.
                case JobKind.Hunter: options = JobTargets.Animals.OrderBy(a => DvergrJobs.Pretty(a)); break;
                default: return;
            }
            // Nothing opens if the chosen kind's list is missing.
            if (options == null) return;
            // Each entry carries its raw name as the value; the current target is marked with ">
            // ".
            var list = options.Select(o => (o == arg ? "> " + DvergrJobs.Pretty(o) : DvergrJobs.Pretty(o), (object)o)).ToList();
            JobPicker.Open(DvergrText.L(kind == JobKind.Woodcutter ? "$dva_menu_which_wood" :
                                  kind == JobKind.Miner ? "$dva_menu_which_ore" : "$dva_menu_which_animal"),
                list, rect, v =>
                {
                    // Choosing only stages the target; nothing is sent until Start.
                    arg = (string)v;
                });
        }

        private static void OpenChestPicker()
        {
            // Built from the last scan, nearest first, with the current chest marked and full ones
            // tagged.
            var list = chests.Select(c => ((c.key == chestKey ? "> " : "") + c.label +
                (c.full ? "  " + Tint(DvergrText.L("$dva_menu_full"), "#E07050") : ""),
                (object)c.key)).ToList();
            JobPicker.Open(DvergrText.L("$dva_menu_chest"), list, rect, v =>
            {
                // The chosen key is staged and becomes the beam target on the next Update.
                chestKey = (string)v;
            });
        }

        // Every tool a Dvergr can work with, anywhere in the local inventory.
        private static List<ItemDrop.ItemData> MyTools(Player me) =>
            me.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null &&
                    (DvergrJobs.SkillOf(i) == "Axes" || DvergrJobs.SkillOf(i) == "Pickaxes" ||
                     DvergrJobs.SkillOf(i) == "Fishing" || DvergrJobs.SkillOf(i) == "Bows"))
                .ToList();

        private static void OpenToolPicker(Player me)
        {
            // With no player or Dvergr there is nothing to give from or to.
            if (me == null || target == null) return;
            // The Dvergr the picker was opened for, checked again when a tool is chosen.
            var j = target;
            var list = MyTools(me).Select(it =>
            {
                var max = it.GetMaxDurability();
                // The percentage is left out for items without durability; quality above 1 adds a
                // suffix such as " q2".
                var d = max > 0f ? string.Format("  {0}%", Mathf.RoundToInt(100f * it.m_durability / max)) : "";
                return (DvergrText.L("$dva_menu_give", Localization.instance.Localize(it.m_shared.m_name) +
                    (it.m_quality > 1 ? " q" + it.m_quality : "")) + d, (object)it);
            }).ToList();
            JobPicker.Open(DvergrText.L("$dva_menu_give_title"), list, rect, v =>
            {
                var it = (ItemDrop.ItemData)v;
                // Checked at pick time, since the Dvergr may have gone away while the list was
                // open.
                if (j == null || j.m_nview == null || !j.m_nview.IsValid()) return;
                // The item may have left the inventory after the list was built, so it is
                // confirmed again before giving.
                if (!me.GetInventory().ContainsItem(it)) return;
                JobNet.GiveTool(j.m_nview.GetZDO().m_uid, it);
                Say(DvergrText.L("$dva_menu_handing"));
            });
        }

        // ------------------------------------------------------------------ floating tooltip

        private static GUIStyle tooltipStyle;

        // Draws the current tooltip next to the pointer, kept inside the window.
        private static void DrawFloatingTooltip(Rect win)
        {
            // Empty when no control under the pointer set a tooltip this pass.
            if (string.IsNullOrEmpty(GUI.tooltip)) return;
            // Built once on first use; the 1x1 texture stretches to fill the background.
            if (tooltipStyle == null)
            {
                var bg = new Texture2D(1, 1);
                bg.SetPixel(0, 0, new Color(0.10f, 0.08f, 0.05f, 0.97f));
                bg.Apply();
                tooltipStyle = new GUIStyle(GiltFrameTheme.Note)
                {
                    wordWrap = true, richText = true,
                    padding = new RectOffset(9, 9, 7, 7),
                    normal = { background = bg, textColor = new Color(0.92f, 0.87f, 0.74f, 1f) }
                };
            }
            var content = new GUIContent(GUI.tooltip);
            // Width is the scaled 300, but never wider than the window less 24.
            var width = Mathf.Min(GiltFrameTheme.S(300f), win.width - 24f);
            var height = tooltipStyle.CalcHeight(content, width);
            var mouse = Event.current.mousePosition;
            // Placed below and right of the pointer so it does not hide what it describes.
            var tip = new Rect(mouse.x + 16f, mouse.y + 24f, width, height);
            // Pushed left to stay 8 inside the right edge, but never past 8 from the left.
            if (tip.xMax > win.width - 8f) tip.x = Mathf.Max(8f, win.width - 8f - width);
            // Flipped above the pointer when it would run past the bottom edge.
            if (tip.yMax > win.height - 8f) tip.y = mouse.y - height - 10f;
            GUI.Label(tip, content, tooltipStyle);
        }

        // ------------------------------------------------------------------ gates

        // Why an order cannot start work right now, or null when it can.
        private static string Missing(JobTool t, string skill, bool hungry)
        {
            // Checks run in order and the first failure is the message shown. Hunger blocks only
            // work kinds, and only when the setting is on.
            if (hungry && JobRules.IsWork(kind) && ConfigManager.HungryWorkersStop.Value)
                return DvergrText.L("$dva_menu_feed_first");
            if (JobRules.NeedsArg(kind) && string.IsNullOrEmpty(arg))
                return DvergrText.L("$dva_menu_pick_target");
            // Only the key's format is checked here, not whether the chest still stands.
            if (JobRules.NeedsChest(kind) && !ChestKey.Parse(chestKey).Valid)
                return DvergrText.L("$dva_menu_pick_chest");
            // A null skill means the chosen kind needs no tool, and the tool checks are skipped.
            if (skill != null)
            {
                if (t.IsEmpty) return DvergrText.L("$dva_menu_give_first", JobWords.Tool(skill));
                var go = ObjectDB.instance.GetItemPrefab(t.Prefab);
                // The skill comes from the tool's prefab; an unknown prefab gives an empty skill
                // and counts as the wrong tool.
                if ((go != null ? DvergrJobs.SkillOf(go.GetComponent<ItemDrop>().m_itemData) : "") != skill)
                    return DvergrText.L("$dva_menu_wrong_tool", DvergrJobs.Pretty(t.Prefab), JobWords.Tool(skill));
                if (JobRules.Broken(t.Durability)) return DvergrText.L("$dva_menu_broken");
            }
            return null;
        }

        // ------------------------------------------------------------------ chests

        // Storage near the post, nearest first, that the player has access to.
        // Rebuilt once a second rather than per frame - OverlapSphere is not free.
        // Containers on a ship are left out.
        private static void ScanChests(Player me)
        {
            // Throttled by unscaled time; setting nextChestScan to 0 forces a scan.
            if (me == null || Time.unscaledTime < nextChestScan) return;
            nextChestScan = Time.unscaledTime + 1f;
            chests.Clear();

            // A chest with several colliders is counted once.
            var seen = new HashSet<Container>();
            var radius = ConfigManager.WorkRadius.Value;
            // All layers are searched around the staged post; trigger colliders are ignored.
            foreach (var c in Physics.OverlapSphere(post, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                var container = c != null ? c.GetComponentInParent<Container>() : null;
                if (container == null || !seen.Add(container)) continue;
                // Containers without a live network view are skipped because their key needs the
                // stored prefab.
                if (container.m_nview == null || !container.m_nview.IsValid()) continue;

                // Only built chests the player may open.
                if (container.GetComponent<Piece>() == null) continue;
                if (container.GetComponentInParent<Ship>() != null) continue;
                // Both the chest's own access and the ward at its position must allow the player.
                if (!container.CheckAccess(me.GetPlayerID()) ||
                    !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) continue;

                // The chest is identified by its prefab and position.
                var pos = container.transform.position;
                // The key is the formatted string that ChestKey.Parse reads back in ChosenChest
                // and Missing.
                var key = new ChestKey
                {
                    PrefabHash = container.m_nview.GetZDO().GetPrefab(),
                    X = pos.x,
                    Y = pos.y,
                    Z = pos.z,
                    Valid = true
                }.Format();
                var inv = container.GetInventory();
                // Each line names the chest, its distance from the post in whole units and how
                // many items it holds.
                var label = DvergrText.L("$dva_menu_chest_line", Localization.instance.Localize(container.m_name),
                    Vector3.Distance(pos, post).ToString("0"), inv.NrOfItems().ToString());
                // A chest counts as full when it has no empty slot.
                chests.Add((container, key, label, inv.GetEmptySlots() == 0));
            }
            // Sorted by distance to the post, so the nearest chest comes first in the picker.
            chests.Sort((a, b) => Vector3.Distance(a.container.transform.position, post)
                .CompareTo(Vector3.Distance(b.container.transform.position, post)));
        }
    }
}
