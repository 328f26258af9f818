/*
 * The example host: does the host's part for the mod and no more. It plays BepInEx (finds the BepInPlugin class
 * in DvergrAllies.dll and creates it on a GameObject, with its config under BepInEx/config unless told otherwise),
 * the game (a world holding the stand-in content catalogue, started so Game.Start runs, with the local player)
 * and its frame loop, and the player's hands, read as typed commands, one a line. Everything runs on the
 * stand-ins in stubs/.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DvergrAllies.Example
{
    /// <summary>
    /// Owns the command loop: Start builds the world, Run reads one command and advances game time,
    /// and Dispose takes the plug-in's patches off again. Start must come before any command,
    /// because commands read the local player.
    /// </summary>
    public sealed class Host : IDisposable
    {
        // One frame of game time; every command is followed by a few frames, so what it set off shows.
        public const float Frame = 0.05f;
        /// <summary>
        /// These frames run after each command that changes the world: 4 x 0.05 gives 0.2 s of game
        /// time.
        /// </summary>
        private const int Settle = 4;

        private readonly TextWriter output;
        /// <summary>
        /// The GUID of the plug-in LoadPlugins found, which its Awake also uses as its Harmony id;
        /// it is null when no plug-in was found, and Dispose then unpatches nothing.
        /// </summary>
        private string pluginGuid;
        /// <summary>
        /// How many of the player's messages ShowScreen has already printed, so that each screen
        /// shows only the new ones.
        /// </summary>
        private int shownMessages;

        public Host(TextWriter output, string configPath = null)
        {
            this.output = output;
            // This is set before Start, because BaseUnityPlugin's constructor reads
            // Paths.ConfigPath when LoadPlugins creates the plug-in; a null path falls back to
            // BepInEx/config under the working folder.
            Paths.ConfigPath = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        }

        public static Player Player => Player.m_localPlayer;

        // BepInEx's part first (the plug-in loads before the world exists), then the game's.
        public void Start()
        {
            // The plug-in's Awake applies its Harmony patches, among them the postfix on
            // ZNetScene.Awake. They must be in place before ZNetScene is added below, or the
            // Dvergr prefabs would miss their tameable and job components.
            LoadPlugins();
            // These two are built only for their constructors; the host keeps no reference to
            // them.
            new ZDOMan(1L);
            new ZRoutedRpc(1L);
            var main = new GameObject("_GameMain");
            main.AddComponent<ZoneSystem>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<Menu>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<Minimap>();
            main.AddComponent<Game>();
            Frames(1);
        }

        private void LoadPlugins()
        {
            // The mod's DLL is looked for next to the host's own binaries.
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DvergrAllies.dll"));
            // Each type carrying BepInPlugin gets its own GameObject; if there are several,
            // pluginGuid keeps the GUID of the last one found.
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                pluginGuid = info.GUID;
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                manager.AddComponent(type);
            }
        }

        // The game quits: the world goes, and the plug-in's patches with it.
        public void Dispose()
        {
            EngineLoop.Reset();
            Localization.m_instance = null;
            if (pluginGuid != null) new Harmony(pluginGuid).UnpatchAll(pluginGuid);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Step(Frame);
        }

        /// <summary>
        /// Time is rounded to whole frames, with at least one: wait 1 gives 20 frames, and wait
        /// 0.01 rounds 0.2 down to 0 but still runs 1.
        /// </summary>
        public void Wait(float seconds) { Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / Frame))); }

        public void RunAll(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null) Run(line);
        }

        // One command, echoed first.
        public void Run(string line)
        {
            line = line.Trim();
            // Blank lines and # lines are skipped without an echo and without advancing time.
            if (line.Length == 0 || line.StartsWith("#")) return;
            output.WriteLine("> " + line);
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // rest keeps everything after the command word, inner spaces included, for click, type
            // and key, whose argument may hold spaces.
            string rest = line.Substring(w[0].Length).Trim();
            try
            {
                switch (w[0].ToLowerInvariant())
                {
                    // Coordinates count only when both x and z are given: spawn Dverger 5 ignores
                    // the 5 and places it 2 m along x from the player, at the player's z.
                    case "spawn": Spawn(w[1], w.Length > 3 ? F(w[2]) : Player.transform.position.x + 2f, w.Length > 3 ? F(w[3]) : Player.transform.position.z); break;
                    case "tame": Tame(); break;
                    case "give": Give(w[1], w.Length > 2 ? int.Parse(w[2]) : 1, w.Length > 3 ? int.Parse(w[3]) : 1); break;
                    // Without a count, int.MaxValue lets Store move every matching stack.
                    case "store": Store(w[1], w.Length > 2 ? int.Parse(w[2]) : int.MaxValue); break;
                    case "goto": Player.transform.position = OnGround(F(w[1]), F(w[2])); break;
                    case "e": Interact(false); break;
                    case "alt-e": Interact(true); break;
                    case "click": Click(rest); break;
                    case "type": GUIRecorder.Type(rest); break;
                    case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
                    case "drag": GUIRecorder.Drag(F(w[1]), F(w[2])); break;
                    // wait, screen, look and unknown words return before the settle frames; wait
                    // advances time itself.
                    case "wait": Wait(F(w[1])); return;
                    case "screen": ShowScreen(); return;
                    case "look": Look(); return;
                    case "kill": Kill(w[1]); break;
                    default: output.WriteLine("unknown command: " + w[0]); return;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
            {
                output.WriteLine("bad command: " + ex.Message);
                return;
            }
            Frames(Settle);
        }

        /// <summary>
        /// Invariant culture makes 1.5 read the same whatever the machine's culture is.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Puts the point on the ground: y is the zone system's ground height at that x and z.
        /// </summary>
        private static Vector3 OnGround(float x, float z) { return new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z); }

        public GameObject Spawn(string prefab, float x, float z)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { output.WriteLine("no prefab " + prefab); return null; }
            var go = UnityEngine.Object.Instantiate(pf, OnGround(x, z), Quaternion.identity);
            output.WriteLine($"{prefab} at {go.transform.position}");
            return go;
        }

        private void Tame()
        {
            // Tamed creatures are left out, so repeating tame works through nearby creatures one
            // by one, nearest first; a DvergrTameable counts, being a Tameable.
            var t = Nearest(UnityEngine.Object.FindObjectsByType<Tameable>(FindObjectsSortMode.None).Where(x => !x.IsTamed()), 10f);
            if (t == null) { output.WriteLine("nothing near you can be tamed"); return; }
            t.Tame();
            output.WriteLine(t.GetHoverName() + " is tamed");
        }

        private void Give(string item, int count, int quality)
        {
            var it = Player.GetInventory().AddItem(item, count, quality, 0, 0L, "", false, false);
            output.WriteLine(it != null ? $"you have {item} x{count}" : $"no room for {item}, or no such item");
        }

        private void Store(string item, int count)
        {
            // The 10 m is measured across the ground, as Nearest ignores height.
            var chest = Nearest(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None), 10f);
            if (chest == null) { output.WriteLine("no chest within 10 m"); return; }
            int moved = 0;
            // Items are matched by drop prefab name, the same name Contents prints, so items with
            // no drop prefab never match. ToList takes a copy, so RemoveItem inside the loop does
            // not change what is being enumerated.
            foreach (var it in Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).ToList())
            {
                // Example: store Wood 25 with two stacks of 20 moves 20, then 5; n then reaches 0
                // and the loop stops with 25 stored.
                int n = Math.Min(count - moved, it.m_stack);
                var part = it.Clone();
                part.m_stack = n;
                // The player loses the items only after the chest has accepted the clone; a
                // refused clone ends the loop and keeps the earlier moves.
                if (n <= 0 || !chest.GetInventory().AddItem(part)) break;
                Player.GetInventory().RemoveItem(it, n);
                moved += n;
            }
            output.WriteLine($"stored {item} x{moved}");
        }

        private void Interact(bool alt)
        {
            // TakeInput also answers false while a SharedUI panel blocks game input through
            // UIFocus's postfix, so e and alt-e meet the same gate real keys would.
            if (!Player.TakeInput()) { output.WriteLine("your keys do not reach the game right now"); return; }
            var hover = Player.GetHoverObject();
            if (hover == null) { output.WriteLine("you point at nothing"); return; }
            // alt is what tells Alt+E from E; the result only picks the message.
            output.WriteLine(Player.Interact(hover, false, alt) ? "you use " + Utils.GetPrefabName(hover) : "nothing happens");
        }

        // "click Choose #2" clicks the second button reading Choose.
        private void Click(string text)
        {
            int nth = 1;
            int hash = text.LastIndexOf(" #", StringComparison.Ordinal);
            // TryParse sets nth to 0 when it fails, hence the reset to 1. hash > 0 keeps a bare
            // "#2" as the text. Example: "Choose #2" gives text Choose and nth 2.
            if (hash > 0 && int.TryParse(text.Substring(hash + 2), out nth)) text = text.Substring(0, hash);
            else nth = 1;
            if (!GUIRecorder.Click(text, nth)) output.WriteLine("no button reads " + text);
        }

        private void Kill(string prefab)
        {
            // float.MaxValue puts no distance limit on the search; the nearest character with that
            // prefab name dies.
            var c = Nearest(Character.GetAllCharacters().Where(x => Utils.GetPrefabName(x.gameObject) == prefab), float.MaxValue);
            if (c == null) { output.WriteLine("no " + prefab + " here"); return; }
            c.SetHealth(0f);
            output.WriteLine(prefab + " dies");
        }

        private static T Nearest<T>(IEnumerable<T> all, float within) where T : Component
        {
            // Distance is measured across the ground on x and z, and null entries, destroyed Unity
            // objects included, are dropped. No match in range gives null; on a tie, the first in
            // input order wins.
            return all.Where(x => x != null && Utils.DistanceXZ(x.transform.position, Player.transform.position) <= within)
                .OrderBy(x => Utils.DistanceXZ(x.transform.position, Player.transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// Prefers a Tameable's own hover text, then the character's localised name, then the
        /// prefab name. GetComponentInParent lets a child object resolve to the creature it belongs
        /// to.
        /// </summary>
        public static string HoverText(GameObject go)
        {
            var t = go.GetComponentInParent<Tameable>();
            if (t != null) return t.GetHoverText();
            var c = go.GetComponentInParent<Character>();
            return c != null ? Localization.instance.Localize(c.m_name) : Utils.GetPrefabName(go);
        }

        // What the player sees: the menu's and picker's text, the tooltip, new messages, the hover text.
        private void ShowScreen()
        {
            foreach (var c in GUIRecorder.LastPass)
            {
                string text = GUIRecorder.Plain(c.Text);
                // Controls with no plain text are left out.
                if (text.Length == 0) continue;
                switch (c.Kind)
                {
                    case "window": output.WriteLine("== " + text + " =="); break;
                    case "button": output.WriteLine("  [" + text + "]" + (c.Bold ? " (bold)" : "") + (c.Enabled ? "" : " (greyed)")); break;
                    case "field": output.WriteLine("  <" + text + ">"); break;
                    default: output.WriteLine("  " + text); break;
                }
            }
            if (GUIRecorder.LastTooltip.Length > 0) output.WriteLine("tooltip: " + GUIRecorder.Plain(GUIRecorder.LastTooltip));
            // Only messages added since the last screen are printed, and the count then moves to
            // the end.
            foreach (var m in Player.m_messages.Skip(shownMessages)) output.WriteLine("message: " + GUIRecorder.Plain(m));
            shownMessages = Player.m_messages.Count;
            var hover = Player.GetHoverObject();
            if (hover != null) output.WriteLine("hover: " + GUIRecorder.Plain(HoverText(hover)).Replace("\n", " | "));
            // The last line sums up the state that UI focus claims change: whether the cursor
            // shows, whether game input is held, the menu and the scroll wheel.
            output.WriteLine($"cursor {(Cursor.visible ? "shown" : "hidden")}, keys {(Player.TakeInput() ? "reach the game" : "held")}, " +
                $"game menu {(Menu.IsVisible() ? "open" : "shut")}, wheel {ZInput.Internal_GetMouseScrollWheel()}");
        }

        // The world around: creatures, loose items, chests, the player's bag and the drawn effects.
        private void Look()
        {
            foreach (var c in Character.GetAllCharacters().Where(x => !x.IsPlayer()))
            {
                var anim = c.GetComponent<Animator>();
                // Reports the first clip in the creature's controller that bears one of these
                // three names.
                var swing = anim != null ? anim.runtimeAnimatorController.animationClips.FirstOrDefault(a => a.name == "axe_swing" || a.name == "swing_pickaxe" || a.name == "Bow") : null;
                output.WriteLine($"{Utils.GetPrefabName(c.gameObject)} at {c.transform.position}: {GUIRecorder.Plain(HoverText(c.gameObject)).Replace("\n", " | ")}" +
                    (swing != null ? " [swings " + swing.name + "]" : ""));
            }
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                output.WriteLine($"on the ground: {Utils.GetPrefabName(d.gameObject)} x{d.m_itemData.m_stack} at {d.transform.position}");
            foreach (var ch in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                output.WriteLine($"chest at {ch.transform.position}: {Contents(ch.GetInventory())}");
            output.WriteLine("you carry: " + Contents(Player.GetInventory()));
            // Walks every GameObject for the mod's drawn effects. A chest beam's end is its
            // position plus its forward direction times its z scale, so that scale is read as the
            // beam's length.
            foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                var line = go.GetComponent<LineRenderer>();
                // The ring is recognised by its object name. Its centre is the mean of its points,
                // and its radius is the ground distance from the first point to that centre, so
                // points on a 20 m circle give radius 20.0.
                if (go.name == "DvergrAllies_WorkRing" && line != null && line.positionCount > 0)
                {
                    var pts = Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToList();
                    var centre = new Vector3(pts.Average(p => p.x), pts.Average(p => p.y), pts.Average(p => p.z));
                    output.WriteLine($"work ring at {centre}, radius {Utils.DistanceXZ(pts[0], centre):0.0}");
                }
                else if (go.name.StartsWith("vfx_ExtensionConnection", StringComparison.Ordinal))
                    output.WriteLine($"chest beam from {go.transform.position} to {go.transform.position + go.transform.forward * go.transform.localScale.z}");
            }
        }

        private static string Contents(Inventory inv)
        {
            // An item is named by its drop prefab, or else by its shared name. Durability shows,
            // rounded, only when the item has a maximum above 0, as in x1 (37/50).
            var items = inv.GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack +
                (i.GetMaxDurability() > 0f ? $" ({i.m_durability:0}/{i.GetMaxDurability():0})" : "")).ToList();
            return items.Count > 0 ? string.Join(", ", items) : "nothing";
        }
    }

    public static class Program
    {
        // Reads commands from standard input; an argument points the config folder elsewhere.
        public static void Main(string[] args)
        {
            // The first argument, if given, becomes the config folder. Leaving the using block at
            // the end of input calls Dispose, which takes the patches off.
            using (var host = new Host(Console.Out, args.Length > 0 ? args[0] : null))
            {
                host.Start();
                host.RunAll(Console.In);
            }
        }
    }
}
