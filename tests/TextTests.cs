/*
 * Settings and the mod's text: the plug-in's config file written at the first start and read at the
 * next, DvergrText before and after the game's localization, refusals spoken in the receiver's
 * language, translation override files and the template, and the known-item migration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DvergrAllies.Example;
using DvergrAllies.Jobs;
using UnityEngine;
using Xunit;

namespace DvergrAllies.Tests
{
    public class TextTests
    {
        private static readonly string[] Entries =
        {
            "EnableJobs", "OnlyTamerCanAssign", "MaxWorkersPerPlayer", "HungryWorkersStop", "MaxFollowLeash", "GuardRadius",
            "FleeWhenHurtAndStuck", "DefendRange", "WorkRadius", "OreSearchRadius", "HuntRadius", "CarryLimit", "SkipTime",
            "RockHealthCap", "ChestRetry", "FishInterval", "FishTable", "ShowWorkRing", "ShowChestBeam", "JobMenuX", "JobMenuY",
        };

        private static string Translations(World w) => Path.Combine(w.ConfigDir, "DvergrAllies", "Translations");

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // A woodcutter at work as a saved world holds it: post at the origin, the chest beside it, a stone axe,
        // a beech near the post and one 16 m out. Returns the worker.
        private static DvergrJobs SavedWoodcutter(World w)
        {
            w.Run("spawn Dverger 2 0", "tame", "spawn piece_chest_wood 4 3", "spawn Beech1 6 4", "spawn Beech1 15 5");
            var jobs = World.Nearest<DvergrJobs>(Vector3.zero);
            var chest = World.Nearest<Container>(Vector3.zero);
            var axe = ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData;
            var z = jobs.GetComponent<ZNetView>().GetZDO();
            z.Set(JobKeys.Job, (int)JobKind.Woodcutter);
            z.Set(JobKeys.Arg, "Wood");
            z.Set(JobKeys.Post, new Vector3(0f, 32f, 0f));
            z.Set(JobKeys.Chest, new ChestKey { PrefabHash = chest.m_nview.GetZDO().GetPrefab(), X = 4f, Y = 32f, Z = 3f, Valid = true }.Format());
            z.Set(JobKeys.Tool, new JobTool { Prefab = "AxeStone", Quality = 1, Durability = axe.GetMaxDurability(1) }.Format());
            z.Set(JobKeys.Tamer, Host.Player.GetPlayerID());
            return jobs;
        }

        private static int WoodIn(Container chest) => chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack);

        private static bool TreeAt(float x, float z) =>
            UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Any(t => Utils.DistanceXZ(t.transform.position, new Vector3(x, 0f, z)) < 1f);

        [Fact]
        public void ConfigFileIsWrittenAtTheFirstStartAndAnEditedValueTakesEffectAtTheNext()
        {
            using (var w = new World())
            {
                // Every entry with a description, its type, its default, and the default as its value.
                string cfg = File.ReadAllText(w.ConfigFile).Replace("\r\n", "\n");
                foreach (var key in Entries)
                    Assert.Matches(new Regex($@"\n## \S.*\n# Setting type: \w+\n# Default value: (.*)\n{key} = \1\n"), cfg);
                foreach (var (key, value) in new[] { ("EnableJobs", "true"), ("MaxFollowLeash", "30"), ("DefendRange", "20"),
                    ("CarryLimit", "30"), ("FishInterval", "20"), ("JobMenuX", "-1"), ("JobMenuY", "-1") })
                    Assert.Contains($"\n{key} = {value}\n", cfg);

                // Edited by hand: a worker hauls every 2 items and leaves the beech 16 m from its post alone.
                File.WriteAllText(w.ConfigFile, cfg.Replace("\nCarryLimit = 30\n", "\nCarryLimit = 2\n").Replace("\nWorkRadius = 20\n", "\nWorkRadius = 12\n"));
                w.Restart();
                var jobs = SavedWoodcutter(w);
                int most = 0;
                for (int f = 0; f < 1200; f++)
                {
                    w.Host.Frames(1);
                    var m = Regex.Match(Host.HoverText(jobs.gameObject), @"Carrying Wood x(\d+)");
                    if (m.Success) most = Math.Max(most, int.Parse(m.Groups[1].Value));
                }
                Assert.True(most == 2, $"carried at most {most}\n" + w.Said());
                Assert.True(WoodIn(World.Nearest<Container>(Vector3.zero)) >= 4, w.Said());
                Assert.False(TreeAt(6f, 4f));
                Assert.True(TreeAt(15f, 5f));

                // Jobs switched off: Alt+E does the game's own thing (nothing), E the game's follow, and a worker
                // from the save does no work.
                File.WriteAllText(w.ConfigFile, File.ReadAllText(w.ConfigFile).Replace("EnableJobs = true", "EnableJobs = false"));
                w.Restart();
                jobs = SavedWoodcutter(w);
                w.Said();
                w.Run("alt-e", "wait 60", "e", "screen");
                string said = w.Said();
                Assert.Contains("> alt-e\nnothing happens", said.Replace("\r\n", "\n"));
                Assert.Contains("message: Dvergr follows", said);
                Assert.DoesNotContain("Woodcutter", Host.HoverText(jobs.gameObject));
                Assert.Equal(0, WoodIn(World.Nearest<Container>(Vector3.zero)));
                Assert.True(TreeAt(6f, 4f));
                Assert.Contains("EnableJobs = false", File.ReadAllText(w.ConfigFile));
            }
        }

        [Fact]
        public void TextIsEnglishBeforeTheGameLocalizationThenTheGamesAndRefusalsAreTranslatedAtTheReceiver()
        {
            // The game has not made its Localization yet: the English table, with the words filled in.
            Assert.Equal("Carrying: Wood x2", DvergrText.L("$dva_menu_carrying", "Wood x2"));
            Assert.Equal("Miner (Copper ore): working", DvergrText.L("$dva_hover_job_arg", "Miner", "Copper ore", "working"));
            Assert.Null(Localization.m_instance);

            using (var w = new World("[General]", "MaxWorkersPerPlayer = 1"))
            {
                WriteFile(Path.Combine(Translations(w), "German", "de.json"), "{\"dva_menu_carrying\": \"Trägt: $1\", " +
                    "\"dva_job_miner\": \"Bergmann\", \"dva_state_working\": \"arbeitet\", " +
                    "\"dva_net_worker_limit\": \"Du hast schon $1 Dvergr bei der Arbeit (höchstens $2).\"}");
                w.Restart();
                Localization.instance.SetLanguage("German");

                // Now the game's Localization speaks: German where the table has it, else its English.
                Assert.Equal("Trägt: Holz", DvergrText.L("$dva_menu_carrying", "Holz"));
                Assert.Equal("Stop (stay here)", DvergrText.L("$dva_menu_stop"));

                // A refusal travels packed and is spoken in the receiver's language, its words translated too.
                w.Run("spawn Dverger 2 0", "tame", "alt-e", "click Guard", "click Start", "key Escape",
                    "goto 20 0", "spawn Dverger 22 0", "tame", "alt-e", "click Guard", "click Start", "screen");
                Assert.Contains("message: Du hast schon 1 Dvergr bei der Arbeit (höchstens 1).", w.Said());
                Assert.Equal("Bergmann: arbeitet", DvergrText.Unpack(DvergrText.Packed("$dva_hover_job", "$dva_job_miner", "$dva_state_working")));
            }
        }

        [Fact]
        public void OverrideFilesAndTheTemplate()
        {
            using (var w = new World())
            {
                // The template holds every token with its English text.
                string dir = Translations(w), template = Path.Combine(dir, "TEMPLATE-English.json");
                using (var doc = JsonDocument.Parse(File.ReadAllText(template)))
                {
                    var tokens = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
                    Assert.Equal(DvergrText.English.OrderBy(kv => kv.Key), tokens.OrderBy(kv => kv.Key));
                }
                var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(template, old);

                WriteFile(Path.Combine(dir, "English", "mine.json"), "{\"dva_menu_carrying\": \"Packing: $1\"}");
                WriteFile(Path.Combine(dir, "German", "de.json"),
                    "{\"dva_menu_carrying\": \"Trägt: $1\", \"$dva_job_miner\": \"Bergmann\", \"dva_no_such\": \"x\", \"dva_menu_carying\": \"y\"}");
                WriteFile(Path.Combine(dir, "German", "broken.json"), "{\"dva_menu_now\": \"Jetzt: $1\",");
                WriteFile(Path.Combine(dir, "german", "klein.json"), "{\"dva_menu_stop\": \"Halt\"}");
                w.Said();
                w.Restart();
                string said = w.Said();

                Assert.Equal(old, File.GetLastWriteTimeUtc(template));
                Assert.Equal("Packing: Wood", DvergrText.L("$dva_menu_carrying", "Wood"));
                Localization.instance.SetLanguage("German");
                Assert.Equal("Trägt: Holz", DvergrText.L("$dva_menu_carrying", "Holz"));
                Assert.Equal("Bergmann", DvergrText.L("$dva_job_miner"));
                Assert.Equal("Stop (stay here)", DvergrText.L("$dva_menu_stop"));
                Assert.Matches(@"\[Warning\] .*broken\.json skipped", said);
                Assert.Single(Regex.Matches(said, "unknown key"));
                Assert.Contains("de.json: 2 unknown key(s) ignored.", said);
                Assert.Contains("[Warning] [DvergrAllies] " + Path.Combine(dir, "german", "klein.json") + ": 'german' is not a Valheim language name", said);
                int n = DvergrText.English.Count;
                Assert.Contains($"Localization: 2 languages (English {n}, German 2) of {n} tokens.", said);

                // A changed template is written again whole.
                File.WriteAllText(template, "{}");
                w.Restart();
                Assert.Equal(n, JsonDocument.Parse(File.ReadAllText(template)).RootElement.EnumerateObject().Count());

                // The refused folder's file is not reported as loaded.
                Assert.DoesNotContain("loaded: german/klein.json", said);
            }
        }

        // An item of the mod, as the larger program makes it.
        private static ItemDrop.ItemData Contract()
        {
            var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject("DvergrContract") };
            item.m_shared.m_name = "$dva_item_contract";
            return item;
        }

        [Fact]
        public void KnownItemMigration()
        {
            using (var w = new World())
            {
                // A player whose save knew the contract by its legacy name: its current name is known before the
                // game looks, so the game does not announce it as new.
                var player = Host.Player;
                player.m_knownMaterial.Add("Dvergr Contract");
                int shown = player.m_messages.Count;
                player.GetInventory().AddItem(Contract());
                Assert.Equal(new[] { "$dva_item_contract", "Dvergr Contract" }, player.m_knownMaterial.OrderBy(s => s, StringComparer.Ordinal));
                Assert.Equal(shown, player.m_messages.Count);

                // A player who never knew it: only what the game gives, the current name, announced as new.
                w.Restart();
                player = Host.Player;
                shown = player.m_messages.Count;
                player.GetInventory().AddItem(Contract());
                Assert.Equal(new[] { "$dva_item_contract" }, player.m_knownMaterial);
                Assert.Equal(shown + 1, player.m_messages.Count);
            }
        }
    }
}
