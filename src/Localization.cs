/*
 * Supplies all of the mod's on-screen text and keeps old items recognised after a rename.
 * DvergrText.L localizes a token at display time through the game and falls back to the built-in
 * English table when the game's system is not ready or throws. Packed and Unpack carry a token and
 * its words as one string, so a notice is localized where it is shown. At startup,
 * DvergrLocalization.Setup builds one table per language: first the English table, then the
 * embedded JSON resources, then the player's override files. It hands these tables to Jotunn and
 * writes an English template to translate from. A Harmony prefix on Player.AddKnownItem marks an
 * item's current name as known when the player knew it under its legacy name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DvergrAllies
{
    // Localization for Dvergr Allies.
    //
    // Mod text is written once, in code, as an English string, and asked for at display time through
    // DvergrText.L. L asks the game's own Localization system; when that is not up yet or fails, it falls back
    // to the English table below and fills in the $1, $2 ... placeholders itself.
    //
    // DvergrText.Packed and DvergrText.Unpack let a token and its words be sent as one string, so a notice can be
    // translated at the receiver rather than at the sender.
    //
    // The translations built into the mod are the embedded *.json resources, one per language (English
    // included). They can be overridden without a rebuild:
    //   create BepInEx\config\DvergrAllies\Translations\<Language>\anything.json
    //     { "dva_menu_carrying": "E: packing {0}" }
    // Setup writes TEMPLATE-English.json into BepInEx\config\DvergrAllies\Translations\ on every start with every
    // string this mod puts on screen. An unknown token is ignored and counted, and a bad file is skipped whole.
    // The language names are Valheim's own ("German", not "de"); a folder not starting with a capital letter is
    // skipped.
    public static class DvergrText
    {
        // Localizes a token (or plain text) through the game, filling in $1, $2 ... with the given words. Falls
        // back to the English table when the game's Localization is not available.
        public static string L(string text, params string[] words)
        {
            // The game's Localize is guarded because L can be called before the game has set up
            // localization, or while it is failing; either way the English fallback below still
            // produces readable text.
            try
            {
                // Testing the backing field rather than the instance property means the fallback
                // path is taken whenever the game has not yet created its Localization object.
                if (Localization.m_instance != null)
                {
                    return Localization.instance.Localize(text, words);
                }
            }
            catch (Exception ex)
            {
                // Logged only at debug level, because L runs on every displayed string and a
                // broken game localization would otherwise flood the log.
                Jotunn.Logger.LogDebug("[DvergrAllies] Localize('" + text + "') failed, using English: " + ex.Message);
            }

            string english;
            // Tokens usually arrive with a leading "$" (for example "$dva_hover_job"), so it is
            // trimmed before the lookup. Text that is not a known token is passed through
            // unchanged as its own template.
            string result = text != null && English.TryGetValue(text.TrimStart('$'), out english) ? english : text;
            // The fallback substitutes the words itself. Example: L("$dva_hover_job", "Miner",
            // "working") looks up "$1: $2" and yields "Miner: working".
            for (int i = 0; words != null && i < words.Length; i++)
            {
                // Word i fills placeholder $(i+1). A placeholder with no matching word stays
                // literally in the text, and extra words are ignored.
                result = result.Replace("$" + (i + 1).ToString(), words[i]);
            }
            return result;
        }

        // A token and its words as one tab-separated string, to be localized by the receiver through Unpack.
        public static string Packed(string token, params string[] words)
        {
            // With no words, the token is returned alone, so Unpack later sees a single part and
            // calls L with an empty word list.
            if (words != null && words.Length != 0)
            {
                // Example: Packed("dva_msg_stops_follows", "Brokk") gives
                // "dva_msg_stops_follows\tBrokk". A word must not contain a tab, because Unpack
                // splits on every tab and would see an extra word.
                return token + "\t" + String.Join("\t", words);
            }
            return token;
        }

        // Localizes a string built by Packed: each word is localized on its own, then the token with them.
        public static string Unpack(string packed)
        {
            // Null or empty input is returned as it is, so a missing notice stays missing instead
            // of throwing in Split.
            if (String.IsNullOrEmpty(packed))
            {
                return packed;
            }

            // The first part is the token and the rest are its words, in the order Packed joined
            // them.
            string[] parts = packed.Split('\t');
            string[] words = new string[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                // Each word goes through L on its own, so a word that is itself a token, such as
                // "$dva_job_miner", arrives already translated. In the English fallback, a plain
                // word such as a name comes back unchanged.
                words[i - 1] = L(parts[i]);
            }
            // The token is localized last, with the translated words filling its $1, $2 ...
            // placeholders.
            return L(parts[0], words);
        }

        // The English table the mod ships. L falls back to it, DvergrLocalization hands it over as the built-in
        // English set and writes it out as the template.
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            // The companion classes, shown after the name on the name tag.
            { "dva_class_rogue", "Dvergr Rogue" },
            { "dva_class_mage", "Dvergr Mage" },
            { "dva_class_magefire", "Dvergr Fire Mage" },
            { "dva_class_mageice", "Dvergr Ice Mage" },
            { "dva_class_magesupport", "Dvergr Support Mage" },
            { "dva_class_mageelemental", "Dvergr Elemental Mage" },
            { "dva_class_spellswordfire", "Dvergr Fire Spellsword" },
            { "dva_class_spellswordice", "Dvergr Ice Spellsword" },
            { "dva_class_cleric", "Dvergr Cleric" },
            { "dva_class_warrior", "Dvergr Warrior" },
            { "dva_class_berserker", "Dvergr Berserker" },

            // The items.
            { "dva_item_contract", "Dvergr Contract" },
            { "dva_item_contract_desc", "A binding contract. Use it to summon a loyal Dvergr ally of a random class." },
            { "dva_item_staff_earth", "Earth Staff" },
            { "dva_item_staff_spirit", "Spirit Staff" },

            // The status effects.
            { "dva_se_rage", "Rage" },
            { "dva_se_summoning", "Summoning" },

            // Notices.
            { "dva_msg_summoned", "Summoned an ally: $1!" },

            // The expanded hover texts.
            { "dva_gender_male", "Male" },
            { "dva_gender_female", "Female" },
            { "dva_hover_pregnant", "Pregnant: $1" },
            { "dva_hover_seconds", "$1 s" },
            { "dva_hover_imminent", "Imminent" },
            { "dva_hover_hungry", "Hungry" },
            { "dva_hover_jobs", "Jobs" },
            { "dva_hover_carrying", "Carrying $1" },
            { "dva_hover_job", "$1: $2" },
            // A job with a choice behind it shows what was chosen.
            { "dva_hover_job_arg", "$1 ($2): $3" },

            // The jobs.
            { "dva_job_none", "no job" },
            { "dva_job_follow", "Follow" },
            { "dva_job_stay", "Stay" },
            { "dva_job_guard", "Guard" },
            { "dva_job_woodcutter", "Woodcutter" },
            { "dva_job_miner", "Miner" },
            { "dva_job_fisher", "Fisher" },
            { "dva_job_hunter", "Hunter" },

            // The state line: what the worker is doing and why.
            { "dva_state_idle", "idle" },
            { "dva_state_walking", "walking" },
            { "dva_state_working", "working" },
            { "dva_state_hauling", "hauling" },
            { "dva_state_depositing", "filling the chest" },
            { "dva_state_chestfull", "chest full" },
            { "dva_state_chestmissing", "can't find my chest" },
            { "dva_state_chestbusy", "chest in use" },
            { "dva_state_hungry", "hungry, won't work" },
            { "dva_state_toolbroken", "tool broken" },
            { "dva_state_tooltooweak", "tool too weak" },
            { "dva_state_notargets", "nothing to work here" },
            { "dva_state_nowater", "no water" },
            { "dva_state_defending", "fighting" },
            { "dva_state_notool", "needs a tool" },
            { "dva_state_collecting", "picking up" },
            { "dva_state_cannotdojob", "can't do this job" },
            { "dva_state_noarrows", "needs arrows in its chest" },
            { "dva_tool_axe", "an axe" },
            { "dva_tool_pickaxe", "a pickaxe" },
            { "dva_tool_rod", "a fishing rod" },
            { "dva_tool_bow", "a bow" },
            { "dva_tool_any", "a tool" },

            // The order menu.
            { "dva_menu_now", "Now: $1" },
            { "dva_menu_carrying", "Carrying: $1" },
            { "dva_menu_job", "Job" },
            { "dva_menu_which_wood", "Which wood" },
            { "dva_menu_which_ore", "Which ore" },
            { "dva_menu_which_animal", "Which animal" },
            { "dva_menu_post_here_label", "Post: where you stand" },
            { "dva_menu_post_away", "Post: $1 m from you" },
            { "dva_menu_post_here", "Post here" },
            { "dva_menu_chest", "Drop chest" },
            { "dva_menu_no_chest", "No chest you can open within $1 m of the post." },
            { "dva_menu_chest_line", "$1, $2 m ($3 stacks)" },
            { "dva_menu_full", "full" },
            { "dva_menu_tool", "Tool" },
            { "dva_menu_take_back", "Take back" },
            { "dva_menu_took_back", "It hands the tool back at your feet." },
            { "dva_menu_no_tools", "You carry no axe, pickaxe, fishing rod or bow to give." },
            { "dva_menu_arrows_note", "A hunter takes up to 20 arrows from its drop chest." },
            { "dva_menu_give", "Give $1" },
            { "dva_menu_start", "Start" },
            { "dva_menu_stop", "Stop (stay here)" },
            { "dva_menu_follow", "Follow me" },
            { "dva_menu_name", "Name" },
            { "dva_menu_rename", "Rename" },
            { "dva_menu_renamed", "Renamed." },
            { "dva_menu_stopped", "It stops and stays where it is." },
            { "dva_menu_follows", "It follows you." },
            { "dva_menu_ordered", "$1: order given." },
            { "dva_menu_handing", "Handing it over..." },
            { "dva_menu_pick_target", "Pick what to work." },
            { "dva_menu_pick_chest", "Pick a drop chest." },
            { "dva_menu_give_first", "Give it $1 first." },
            { "dva_menu_wrong_tool", "It holds $1: take that back and give it $2." },
            { "dva_menu_broken", "Its tool is broken: take it back and repair it." },
            { "dva_menu_feed_first", "It is hungry: feed it before it can work." },
            { "dva_menu_footer", "Esc closes · drag by any empty part to move" },
            { "dva_menu_error", "The menu hit an error: $1" },
            { "dva_menu_choose", "Choose..." },
            { "dva_menu_not_chosen", "(not chosen)" },
            { "dva_menu_close", "Close" },
            { "dva_menu_cancel", "Cancel" },
            { "dva_menu_scroll_more", "$1 to choose from, scroll for more" },
            { "dva_menu_nothing_found", "(nothing found)" },
            { "dva_menu_give_title", "Give a tool" },
            { "dva_menu_what", "Works: $1" },

            // The tips under each line of the menu.
            { "dva_tip_guard", "Holds its post and fights what comes near. It leaves wild animals alone." },
            { "dva_tip_woodcutter", "Fells the trees near its post with the axe you give it, chops the logs and carries the wood to its chest." },
            { "dva_tip_miner", "Mines the rocks that hold the ore you pick, as far as its pickaxe's tier allows, and carries the ore to its chest." },
            { "dva_tip_fisher", "Fishes from the shore near its post with a fishing rod and fills its chest with that biome's fish." },
            { "dva_tip_hunter", "Hunts the animal you pick with a bow, using arrows from its chest, and brings back the meat and hide." },
            { "dva_tip_what", "What it works. The list comes from the game's own trees, rocks and animals; pick one that grows or lives near the post." },
            { "dva_tip_post", "Where it works from. Its reach is measured from here; the ring on the ground shows it." },
            { "dva_tip_chest", "Where it delivers. Only chests you can open, near the post. The beam shows which one." },
            { "dva_tip_tool", "The tool it works with. Its tier decides what it can cut or mine, and it wears with use. Take back returns it, worn." },
            { "dva_tip_start", "Gives the order. The Dvergr checks it again on its own side." },
            { "dva_tip_stop", "Ends the job; it stays where it stands." },
            { "dva_tip_follow", "Ends the job; it follows you. Plain E on a worker does the same." },
            { "dva_tip_rename", "Gives it a new name." },
            { "dva_tip_close", "Closes this panel. Esc or Tab closes it too. Drag the panel by any empty part to move it; it opens there next time." },

            // The refusals of an order.
            { "dva_net_jobs_off", "Jobs are switched off on this server." },
            { "dva_net_out_of_reach", "It is out of reach right now; try again." },
            { "dva_net_only_tamed", "Only a tamed Dvergr takes a job." },
            { "dva_net_nobody", "The order came from nobody this machine can see." },
            { "dva_net_stand_near", "Stand within 10 m of it." },
            { "dva_net_tamer_only", "It takes orders only from the one who gave it its job." },
            { "dva_net_unknown_job", "Unknown job." },
            { "dva_net_nothing_called", "Nothing called $1 to work here." },
            { "dva_net_post_here", "Set the post where you stand." },
            { "dva_net_chest_far", "The chest is too far from the post." },
            { "dva_net_worker_limit", "You already have $1 Dvergr at work (the limit is $2)." },
            { "dva_net_not_tool", "That is not a tool." },
            { "dva_net_tool_kinds", "It only takes an axe, a pickaxe, a fishing rod or a bow." },
            { "dva_net_has_tool", "It already holds a tool: take that back first." },
            { "dva_net_handover_busy", "A hand-over is already under way." },
            { "dva_net_handover_failed", "The hand-over failed." },
            { "dva_net_tool_gone", "The tool was no longer in your bag." },
            { "dva_net_no_tool", "It holds no tool." },
            { "dva_net_tool_stuck", "The tool could not be handed back." },

            // Notices about a worker.
            { "dva_msg_stops_follows", "$1 stops work and follows you" },
            { "dva_msg_tool_broken", "$1: my tool is broken" },
        };
    }

    /// <summary>
    /// Setup is the only entry point here and must run once at startup. It fills Loaded, registers
    /// every language table with Jotunn and refreshes the template file; the loaders and Merge are
    /// its private steps.
    /// </summary>
    public static class DvergrLocalization
    {
        // The mod's own files, one per language, embedded in the assembly.
        public const string ResourcePrefix = "DvergrAllies.Translations.";

        // The per-language tally Setup logs.
        public static readonly Dictionary<string, int> Loaded = new Dictionary<string, int>();

        // Seeded with every string this mod puts on screen, under BepInEx\config\DvergrAllies\Translations\.
        // Never read back, since only the language folders below it are read.
        public const string TemplateFile = "TEMPLATE-English.json";

        /// <summary>
        /// Recomputed on each access from BepInEx's config path, so it always points under the
        /// current config folder.
        /// </summary>
        public static string OverrideDir
        {
            get { return Path.Combine(Paths.ConfigPath, "DvergrAllies", "Translations"); }
        }

        // Builds the language tables and hands them to Jotunn.
        //
        // The built-in tables are every embedded *.json resource (English included, so a new language file needs
        // no code change), each merged over the same language's table; BepInEx\config\DvergrAllies\Translations\
        // merges over all of that by language name and wins.
        public static void Setup()
        {
            // Language name mapped to token-to-text table; a language only gets an entry once a
            // file for it parses.
            var merged = new Dictionary<string, Dictionary<string, string>>();

            // English is the mod's own table, so a language missing a line falls back to plain English text.
            merged["English"] = new Dictionary<string, string>(DvergrText.English);

            // Each loading stage has its own try, so a failure in the embedded resources neither
            // blocks the player's overrides nor loses the English base that is already seeded.
            try
            {
                LoadEmbedded(merged);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[DvergrAllies] Built-in translations not loaded (English stays): " + ex.Message);
            }

            // The overrides run after the embedded files, so a player's file for a language
            // overwrites that language's built-in lines key by key.
            try
            {
                LoadOverrides(merged);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[DvergrAllies] Translation overrides not loaded: " + ex.Message);
            }

            // The mod's own Jotunn localization object, which receives the merged tables below.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in merged)
            {
                try
                {
                    // AddTranslation answers to the exact language name Valheim uses ("English",
                    // "German", "Portuguese_Brazilian"). Each language is registered in its own
                    // try, so one rejected table does not stop the others.
                    loc.AddTranslation(kv.Key, kv.Value);
                    // Only languages that registered without an exception are tallied. Merge adds
                    // only keys that exist in the English table, so each count is at most the
                    // English token count and shows how much of the mod a language covers.
                    Loaded[kv.Key] = kv.Value.Count;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[DvergrAllies] Language '" + kv.Key + "' skipped: " + ex.Message);
                }
            }

            // Builds entries such as "German 150", one per registered language, for the single
            // summary line.
            var languageNames = new List<string>();
            foreach (KeyValuePair<string, int> kv in Loaded)
            {
                languageNames.Add(String.Format("{0} {1}", kv.Key, kv.Value));
            }
            Jotunn.Logger.LogInfo(String.Format("[DvergrAllies] Localization: {0} languages ({1}) of {2} tokens.",
                                                Loaded.Count,
                                                String.Join(", ", languageNames.ToArray()),
                                                DvergrText.English.Count));

            // The template is refreshed whatever happened above, because it depends only on the
            // English table in code.
            WriteTemplate();
        }

        // One embedded <Language>.json resource per language
        private static void LoadEmbedded(Dictionary<string, Dictionary<string, string>> merged)
        {
            // The resources are read from the assembly that contains this class, which is where
            // the build embeds the translation files.
            Assembly assembly = typeof(DvergrLocalization).Assembly;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                // Only resources named with the translations prefix and a .json ending are
                // language files; any other embedded resource is ignored.
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !resource.EndsWith(".json", StringComparison.Ordinal))
                {
                    continue;
                }

                // The language is the text between the prefix and ".json":
                // "DvergrAllies.Translations.Portuguese_Brazilian.json" becomes
                // "Portuguese_Brazilian".
                string language = resource.Substring(ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - ".json".Length);
                // A bad resource skips only that language's embedded file; the other resources
                // still load.
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // An embedded English.json merges over the seeded English table, so its
                        // lines replace the code's English for the keys it contains.
                        Merge(merged, language, reader.ReadToEnd(), "built-in " + language);
                    }
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[DvergrAllies] Built-in " + language + " translation skipped: " + ex.Message);
                }
            }
        }

        // Everything in BepInEx\config\DvergrAllies\Translations\: <Language>\*.json, merged over the built-ins by
        // language name. A language folder can hold any number of files, so a translator can start from
        // TEMPLATE-English.json and trim it down.
        private static void LoadOverrides(Dictionary<string, Dictionary<string, string>> merged)
        {
            string root = OverrideDir;
            // With no override folder there is nothing to override; the template is written later,
            // so this folder exists from the next start on.
            if (!Directory.Exists(root))
            {
                return;
            }

            // Only subfolders are read as languages. Files lying directly in the root, such as the
            // template, are never loaded.
            foreach (string folder in Directory.GetDirectories(root))
            {
                // The folder name is taken as the language name exactly as written, for example
                // "German"; Merge rejects it if it does not start with a capital letter.
                string language = Path.GetFileName(folder);
                // A folder may hold several files. When two of them set the same key, the file
                // merged last wins.
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        // Merge parses the JSON before it touches any table, so a malformed file
                        // throws here and leaves nothing behind. Only that file is skipped.
                        if (Merge(merged, language, File.ReadAllText(file, Encoding.UTF8), file))
                            Jotunn.Logger.LogInfo("[DvergrAllies] Translation override loaded: " + language + "/" + Path.GetFileName(file));
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogWarning("[DvergrAllies] Translation override " + file + " skipped: " + ex.Message);
                    }
                }
            }
        }

        // One JSON dictionary into the table for its language (created if that language had no table yet).
        // Keys come with or without a leading "$"; empty and non-string values are skipped, and keys the mod does
        // not know are counted and left out, so a typo shows in the log instead of in the game. False when the language
        // name is refused.
        private static bool Merge(Dictionary<string, Dictionary<string, string>> merged, string language, string json, string source)
        {
            // This check covers embedded resources and override folders alike. "German" passes,
            // while "de" or "german" is rejected before its JSON is even parsed.
            if (String.IsNullOrEmpty(language) || !Char.IsUpper(language[0]))
            {
                // Valheim's language names start with a capital letter, so a lower-case folder ("de") would never
                // be picked up by the game
                Jotunn.Logger.LogWarning("[DvergrAllies] " + source + ": '" + language + "' is not a Valheim language name (e.g. German, Portuguese_Brazilian); skipped.");
                return false;
            }

            // JObject.Parse throws on malformed JSON or on a top-level value that is not an
            // object. Because this happens before a table is created, a bad file cannot leave an
            // empty language table behind.
            JObject parsed = JObject.Parse(json);
            Dictionary<string, string> table;
            if (!merged.TryGetValue(language, out table))
            {
                // A language seen for the first time, for example a new embedded file or an
                // override folder, gets a fresh table. Tokens it lacks then fall back through the
                // game rather than through this table.
                merged[language] = table = new Dictionary<string, string>();
            }

            int unknown = 0;
            foreach (JProperty property in parsed.Properties())
            {
                // "$dva_job_miner" and "dva_job_miner" both land on the same key, matching the
                // form the English table uses.
                string name = property.Name.TrimStart('$');
                // Numbers, nulls, arrays and objects are skipped silently and are not counted as
                // unknown keys.
                if (property.Value.Type != JTokenType.String)
                {
                    continue;
                }
                string value = (string)property.Value;
                // An empty value is skipped, so blanking a line copied from the template keeps the
                // earlier text for that key instead of showing nothing.
                if (value.Length == 0)
                {
                    continue;
                }
                // Only keys present in the English table are accepted, so every table stays a
                // subset of the mod's tokens.
                if (!DvergrText.English.ContainsKey(name))
                {
                    unknown++;
                    continue;
                }
                // Later sources overwrite earlier ones for the same key, which gives the order
                // English table, then embedded files, then overrides.
                table[name] = value;
            }

            // One warning per file, with the count, rather than one warning per bad key.
            if (unknown > 0)
            {
                Jotunn.Logger.LogWarning(String.Format("[DvergrAllies] {0}: {1} unknown key(s) ignored.", source, unknown));
            }
            return true;
        }

        // The full English token set as a JSON file in the override folder, rewritten on every start (it only
        // touches the disk when its content changed). Write-only on purpose: if it were read back as an override,
        // tokens added by a later version of the mod would show up as the old version's English. Unwritable
        // folders are not an error worth reporting.
        private static void WriteTemplate()
        {
            try
            {
                // The JSON is written by hand, one key per line in the order the table enumerates,
                // so translators get a flat file that is easy to edit.
                var sb = new StringBuilder("{\n");
                int index = 0;
                foreach (KeyValuePair<string, string> kv in DvergrText.English)
                {
                    // Backslashes are escaped before quotes, so a quote's added backslash is not
                    // doubled. The ++index test puts a comma after every entry but the last: with
                    // three entries, the separators are ",", "," and none.
                    sb.Append("  \"").Append(kv.Key).Append("\": \"")
                      .Append(kv.Value.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append(++index < DvergrText.English.Count ? "\",\n" : "\"\n");
                }
                sb.Append("}\n");

                string path = Path.Combine(OverrideDir, TemplateFile);
                // If the file's text already matches, the method returns without writing, so an
                // unchanged template is never rewritten.
                if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == sb.ToString())
                {
                    return;
                }
                // Creates the override folder on first run, which is also where translators put
                // their language folders.
                Directory.CreateDirectory(OverrideDir);
                // The file is written as UTF-8 without a byte order mark, so the next start's
                // comparison, which reads it back as UTF-8, sees the same text.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // A read-only or missing config location only costs the template, so this is
                // logged at debug level and startup continues.
                Jotunn.Logger.LogDebug("[DvergrAllies] Translation template not written (non-fatal): " + ex.Message);
            }
        }

        // The names older saves know the mod's items by, keyed by prefab name.
        public static readonly Dictionary<string, string> LegacyNames = new Dictionary<string, string>
        {
            { "DvergrContract", "Dvergr Contract" },
            { "AllyDvergrStaffEarth", "Earth Staff" },
            { "AllyDvergrStaffSpirit", "Spirit Staff" },
        };
    }

    // When one of the mod's items is added to the known items and the player already knows it under its old
    // name (DvergrLocalization.LegacyNames), its current name is marked as known too.
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem), new[] { typeof(ItemDrop.ItemData) })]
    public static class DvergrKnownItemMigration
    {
        // Runs before AddKnownItem itself, so the current name is already marked known when the
        // original method runs.
        [HarmonyPrefix]
        public static void Prefix(Player __instance, ItemDrop.ItemData item)
        {
            try
            {
                // An item without a drop prefab or shared data has no prefab name or current name
                // to compare, so it is left alone.
                if (item == null || item.m_dropPrefab == null || item.m_shared == null)
                {
                    return;
                }
                string legacy;
                // Only the mod's own prefabs listed in LegacyNames take part; every other item
                // returns here.
                if (!DvergrLocalization.LegacyNames.TryGetValue(item.m_dropPrefab.name, out legacy))
                {
                    return;
                }
                // If the player knew the item by its old display name, its current m_shared.m_name
                // is added as well. A player who never knew the old name gains nothing from this.
                if (__instance.m_knownMaterial.Contains(legacy))
                {
                    __instance.m_knownMaterial.Add(item.m_shared.m_name);
                }
            }
            catch (Exception ex)
            {
                // Any failure only skips the migration and never blocks the game's own
                // AddKnownItem, which runs after this prefix.
                Jotunn.Logger.LogDebug("[DvergrAllies] known-item migration skipped: " + ex.Message);
            }
        }
    }
}
