/*
 * Builds static lookup tables from the game's prefab list: each wood or ore item name maps to the
 * stable name hashes of the prefabs whose drops include it, huntable animals are kept by name, and
 * each indexed prefab gets a minimum tool tier. EnsureBuilt clears every table, indexes each
 * prefab, then strips tree stump hashes from all wood and ore sets. It rebuilds only when
 * ZNetScene.instance differs from the scene it last built for. For turns a job kind and resource
 * name into a set of prefab hashes, building first if needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    /// JobTargets
    /// Resource names drawn from the game's own prefab list rather than a hand maintained list, so a mod pack
    /// that renames or adds trees is still searchable. Walked once per world.

    public static class JobTargets
    {
        private static ZNetScene builtFor;          /// remembered so a reloaded world rebuilds

        public static bool Ready                    /// worth rebuilding only when the world is new
        {
            // Only true when the recorded scene is the current one, so a null scene never counts
            // as ready.
            get { return builtFor != null && builtFor == ZNetScene.instance; }
        }

        /// <summary>
        /// The key sort runs on each enumeration, against Woods as it stands at that moment.
        /// </summary>
        public static IEnumerable<string> WoodKinds { get { return Woods.Keys.OrderBy(k => k); } }
        public static IEnumerable<string> OreKinds { get { return Ores.Keys.OrderBy(k => k); } }

        public static void EnsureBuilt()
        {
            // With no scene yet it returns untouched, leaving any tables from an earlier world in
            // place.
            if (Ready || ZNetScene.instance == null) { return; }
            // Clearing all five first means prefabs missing from a reloaded world leave no stale
            // entries behind.
            Woods.Clear(); Ores.Clear(); Animals.Clear(); MinTier.Clear(); Stumps.Clear();

            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) { continue; }
                // A prefab that throws is logged and skipped, so the rest still get indexed.
                try { Index(p); }
                catch (Exception ex) { ConfigManager.LogJobs("index " + p.name + ": " + ex.Message); }
            }
            // after the drops, so stumps indexed as drop sources are taken out of every set again
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                TreeBase t = p != null ? p.GetComponent<TreeBase>() : null;
                // Stumps are hashed the same way as in Index, so the ExceptWith below matches
                // them.
                if (t != null && t.m_stubPrefab != null) { Stumps.Add(t.m_stubPrefab.name.GetStableHashCode()); }
            }
            foreach (HashSet<int> set in Woods.Values.Concat(Ores.Values)) { set.ExceptWith(Stumps); }

            // Recorded last, so Ready only turns true once the tables are complete.
            builtFor = ZNetScene.instance;
            Jotunn.Logger.LogInfo($"[Jobs] target index: {Woods.Count} wood kinds, {Ores.Count} ore kinds, {Animals.Count} animals");
        }

        /// Indexing one prefab. Results accumulate; nothing here spawns or holds references to scene objects.

        private static void Index(GameObject g)
        {
            // This stable name hash is the key for MinTier and the value stored in every set that
            // For returns.
            int hash = g.name.GetStableHashCode();

            // Components are tried in order and the first match returns, so a prefab with both
            // TreeBase and Destructible counts only as a tree.
            TreeBase tree = g.GetComponent<TreeBase>();
            if (tree != null)
            {
                MinTier[hash] = tree.m_minToolTier;
                Add(Woods, tree.m_dropWhenDestroyed, hash, WoodLike);
                // The trunk and its sub-logs are credited to the standing tree's hash, so
                // searching for a log's wood also finds the tree.
                AddChain(tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>() : null, hash);
                return;
            }
            TreeLog log = g.GetComponent<TreeLog>();
            if (log != null)
            {
                MinTier[hash] = log.m_minToolTier;
                AddChain(log, hash);
                return;
            }
            MineRock rock = g.GetComponent<MineRock>();
            if (rock != null)
            {
                MinTier[hash] = rock.m_minToolTier;
                Add(Ores, rock.m_dropItems, hash, OreLike);
                return;
            }
            MineRock5 rock5 = g.GetComponent<MineRock5>();
            if (rock5 != null)
            {
                MinTier[hash] = rock5.m_minToolTier;
                Add(Ores, rock5.m_dropItems, hash, OreLike);
                return;
            }
            Destructible d = g.GetComponent<Destructible>();
            if (d != null)
            {   /// a plain Destructible counts by its own drops and by those of the rock it spawns
                bool any = Add(Ores, g.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, hash, OreLike);
                GameObject spawned = d.m_spawnWhenDestroyed;
                if (spawned != null)
                {
                    // MineRock5 drops are used first; MineRock is the fallback when that component
                    // or its drop table is absent.
                    any |= Add(Ores, spawned.GetComponent<MineRock5>()?.m_dropItems ?? spawned.GetComponent<MineRock>()?.m_dropItems, hash, OreLike);
                }
                // The tier is recorded only when some drop matched, so decorative destructibles
                // stay out of MinTier.
                if (any) { MinTier[hash] = d.m_minToolTier; }
                return;
            }
            Character c = g.GetComponent<Character>();
            // Humanoids, bosses, creatures without a CharacterDrop and names already listed are
            // skipped.
            if (c != null && !(c is Humanoid) && !c.IsBoss() && g.GetComponent<CharacterDrop>() != null && !Animals.Contains(g.name))
            {
                if (g.GetComponent<AnimalAI>() != null || c.m_faction == Character.Faction.AnimalsVeg || g.GetComponent<Tameable>() != null)
                {
                    Animals.Add(g.name);
                }
            }
        }

        /// Felled trunks drop the split logs: search closes over the family.

        private static void AddChain(TreeLog log, int hash)
        {
            // The cap stops a sub-log that leads back to itself from looping forever.
            for (int step = 0; log != null && step < 6; step++)   /// capped at six links
            {
                Add(Woods, log.m_dropWhenDestroyed, hash, WoodLike);
                log = log.m_subLogPrefab != null ? log.m_subLogPrefab.GetComponent<TreeLog>() : null;
            }
        }

        private static bool Add(Dictionary<string, HashSet<int>> map, DropTable t, int hash, Regex like)
        {
            // Returns whether at least one drop matched the pattern; items are keyed by the item
            // prefab's name.
            if (t?.m_drops == null) { return false; }
            bool any = false;
            foreach (DropTable.DropData d in t.m_drops)
            {
                // Case-insensitive substring test, so an item named RoundLog matches through
                // "Log".
                if (d.m_item == null || !like.IsMatch(d.m_item.name)) { continue; }
                if (!map.TryGetValue(d.m_item.name, out HashSet<int> set)) { map[d.m_item.name] = set = new HashSet<int>(); }
                set.Add(hash);
                any = true;
            }
            return any;
        }

        /// Lookup: the prefab hashes that yield the named resource for a job, or an empty set.

        public static HashSet<int> For(JobKind kind, string arg)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(arg)) { return new HashSet<int>(); }
            switch (kind)
            {
                // The stored set itself is returned, not a copy, so a caller that modifies it
                // changes the index.
                case JobKind.Woodcutter: return Woods.TryGetValue(arg, out HashSet<int> w) ? w : new HashSet<int>();
                case JobKind.Miner:      return Ores.TryGetValue(arg, out HashSet<int> o) ? o : new HashSet<int>();
                // Hunter returns a new one-element set holding the animal name's stable hash.
                case JobKind.Hunter:     return Animals.Contains(arg) ? new HashSet<int> { arg.GetStableHashCode() } : new HashSet<int>();
                default:                 return new HashSet<int>();
            }
        }

        private static readonly Regex WoodLike = new Regex("Wood|Log|Bark", RegexOptions.IgnoreCase);
        private static readonly Regex OreLike = new Regex("Ore|Scrap|Stone|Obsidian|Marble|Flint|Coal|Crystal|Copper|Tin|Silver|Iron|Grausten|Flametal", RegexOptions.IgnoreCase);

        public static readonly Dictionary<string, HashSet<int>> Woods = new Dictionary<string, HashSet<int>>();
        public static readonly Dictionary<string, HashSet<int>> Ores = new Dictionary<string, HashSet<int>>();
        public static readonly List<string> Animals = new List<string>();
        public static readonly Dictionary<int, int> MinTier = new Dictionary<int, int>();   /// lowest tool tier that can work the prefab
        public static readonly HashSet<int> Stumps = new HashSet<int>();                   /// what a felled trunk becomes, so nobody axes it twice
    }
}
