/*
 * Defines the small saved pieces of a worker's job state and the helpers around them. JobTool,
 * ChestKey and JobBag each become a semicolon-separated, invariant-culture string through Format
 * and come back through Parse. Parse never throws: bad input gives an empty or invalid value, or,
 * for the bag and the fish table, the bad token is dropped and counted. FishTable maps a biome
 * name to fish prefabs and picks one from a roll the caller supplies. RateLimiter caps requests
 * per sender per second, and SkipList lets a worker pass over a target for a while after failing
 * to reach it.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    /// <summary>
    /// A worker's own tool: a prefab, a quality and a durability, stored as a
    /// compact "prefab;quality;durability" string.
    /// </summary>
    public struct JobTool
    {
        public string Prefab;
        public int Quality;
        public float Durability;

        public bool IsEmpty => string.IsNullOrEmpty(Prefab);

        /// <summary>
        /// An empty tool formats to an empty string, which Parse reads back as empty. The "R"
        /// format keeps the float round-trippable, e.g. "prefab;2;87.5".
        /// </summary>
        public string Format() => IsEmpty ? ""
            : Prefab + ";" + Quality.ToString(CultureInfo.InvariantCulture) + ";" +
              Durability.ToString("R", CultureInfo.InvariantCulture);

        public static JobTool Parse(string s)
        {
            var none = default(JobTool);
            if (string.IsNullOrEmpty(s)) return none;
            string[] p = s.Split(';');
            // Exactly three fields are required, so a prefab name containing ';' cannot round-trip
            // and is read back as no tool.
            if (p.Length != 3 || p[0].Length == 0) return none;
            if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int q)) return none;
            if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float dur) || float.IsNaN(dur) || float.IsInfinity(dur)) return none;
            // Quality is raised to at least 1 and durability to at least 0. Example: "x;0;-3"
            // parses as quality 1, durability 0, which counts as broken.
            return new JobTool { Prefab = p[0], Quality = Math.Max(1, q),
                                 Durability = Math.Max(0f, dur) };
        }
    }

    /// <summary>
    /// Which chest a worker owns: its prefab hash and position, stored as a
    /// compact "hash;x;y;z" string.
    /// </summary>
    public struct ChestKey
    {
        public int PrefabHash;
        public float X, Y, Z;
        /// <summary>
        /// default(ChestKey) has Valid false, so an unset key never matches and formats as an empty
        /// string.
        /// </summary>
        public bool Valid;

        public string Format() => Valid
            ? string.Join(";", PrefabHash.ToString(CultureInfo.InvariantCulture),
                X.ToString("R", CultureInfo.InvariantCulture),
                Y.ToString("R", CultureInfo.InvariantCulture),
                Z.ToString("R", CultureInfo.InvariantCulture))
            : "";

        public static ChestKey Parse(string s)
        {
            var none = default(ChestKey);
            if (string.IsNullOrEmpty(s)) return none;
            string[] p = s.Split(';');
            if (p.Length != 4) return none;
            var k = new ChestKey();
            if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out k.PrefabHash)) return default(ChestKey);
            if (!F(p[1], out k.X) || !F(p[2], out k.Y) || !F(p[3], out k.Z))
                return default(ChestKey);
            k.Valid = true;
            return k;
        }

        /// <summary>
        /// Also rejects NaN and infinity, which TryParse itself accepts, so Matches never compares
        /// against them.
        /// </summary>
        private static bool F(string s, out float v) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
            !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Same prefab and within 1.5m: survives a restart or a saved
        /// position that has drifted a little.</summary>
        public bool Matches(int prefabHash, float x, float y, float z)
        {
            if (!Valid || prefabHash != PrefabHash) return false;
            float dx = x - X, dy = y - Y, dz = z - Z;
            // Compares squared distance to skip a square root. Example: a key at 0,0,0 matches a
            // chest at 1,1,0.5, since 1 + 1 + 0.25 = 2.25 is exactly the limit.
            return dx * dx + dy * dy + dz * dz <= 1.5f * 1.5f;
        }
    }

    /// <summary>
    /// The private bag a worker carries: quality-tier aware and hard-capped.
    /// </summary>
    public sealed class JobBag
    {
        public struct Entry
        {
            public string Prefab;
            public int Quality;
            public int Count;
        }

        /// <summary>
        /// One entry per prefab and quality pair. Add merges into an existing pair and Remove drops
        /// an entry once it reaches zero, so no stored entry has a count of 0.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => entries;
        /// <summary>
        /// Recomputed by summing on every read, not cached.
        /// </summary>
        public int Total => entries.Sum(e => e.Count);
        public bool IsEmpty => entries.Count == 0;

        /// <summary>Add up to the free space at once; returns how many went in.</summary>
        public int Add(string prefab, int quality, int count, int cap)
        {
            // ':' and ';' are the separators Format writes, so names holding them are refused to
            // keep the bag readable by Parse.
            if (string.IsNullOrEmpty(prefab) || prefab.IndexOfAny(new[] { ':', ';' }) >= 0 || count <= 0)
                return 0;
            // Example: cap 20 with 18 carried leaves space 2, so adding 5 puts in 2 and returns 2,
            // and the caller keeps the other 3. A cap at or below Total adds nothing.
            int space = Math.Max(0, cap - Total);
            int n = Math.Min(count, space);
            if (n <= 0) return 0;
            // Clamped before the lookup, so quality 0 and quality 1 merge into the same tier.
            quality = Math.Max(1, quality);
            int i = entries.FindIndex(e => e.Prefab == prefab && e.Quality == quality);
            if (i >= 0) { var e = entries[i]; e.Count += n; entries[i] = e; }
            else entries.Add(new Entry { Prefab = prefab, Quality = quality, Count = n });
            return n;
        }

        /// <summary>Remove up to <paramref name="count"/>; returns how many were removed.</summary>
        public int Remove(string prefab, int quality, int count)
        {
            // Quality is clamped the same way as in Add, so asking for quality 0 finds the tier-1
            // entry.
            int i = entries.FindIndex(e => e.Prefab == prefab && e.Quality == Math.Max(1, quality));
            if (i < 0 || count <= 0) return 0;
            var e = entries[i];
            int n = Math.Min(count, e.Count);
            e.Count -= n;
            // Entry is a struct, so the changed copy must be written back into the list.
            if (e.Count <= 0) entries.RemoveAt(i); else entries[i] = e;
            return n;
        }

        /// <summary>
        /// Counts one prefab across all its quality tiers.
        /// </summary>
        public int Count(string prefab) => entries.Where(e => e.Prefab == prefab).Sum(e => e.Count);

        public string Format()
        {
            var sb = new StringBuilder();
            foreach (var e in entries)
            {
                if (sb.Length > 0) sb.Append(';');
                // Each token is prefab:quality:count, and tokens are joined by ';'; an empty bag
                // gives an empty string.
                sb.Append(e.Prefab).Append(':')
                    .Append(e.Quality.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.Count.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static JobBag Parse(string s, out int skipped)
        {
            skipped = 0;
            var bag = new JobBag();
            if (string.IsNullOrEmpty(s)) return bag;
            foreach (string tok in s.Split(';'))
            {
                if (tok.Length == 0) continue;
                string[] p = tok.Split(':');
                // A token is skipped if it lacks three parts, has no prefab, or has a non-numeric
                // quality or a count of 0 or less. A quality of 0 or below is kept and raised to 1
                // by Add.
                if (p.Length != 3 || p[0].Length == 0 ||
                    !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int q) ||
                    !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c) || c <= 0)
                { skipped++; continue; }
                // int.MaxValue cap: never trim persisted data just for having been
                // written under a different config than this run uses.
                bag.Add(p[0], q, c, int.MaxValue);
            }
            return bag;
        }

        public static JobBag Parse(string s) => Parse(s, out _);

        /// <summary>A tooltip line: "Resin x4, Stone x3".</summary>
        public string Describe(Func<string, string> displayName = null)
        {
            if (IsEmpty) return "nothing";
            // Groups by prefab so the quality tiers of one item show as a single total, listed in
            // order of first appearance.
            return string.Join(", ", entries.GroupBy(e => e.Prefab).Select(g =>
            {
                string name = displayName != null ? displayName(g.Key) : g.Key;
                return $"{name} x{g.Sum(e => e.Count)}";
            }));
        }
    }

    /// <summary>
    /// Fish tables per biome. Malformed entries are dropped and counted, NEVER
    /// thrown on.
    /// </summary>
    public sealed class FishTable
    {
        private readonly Dictionary<string, string[]> byBiome =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public int Biomes => byBiome.Count;

        public static FishTable Parse(string s, out int skipped)
        {
            skipped = 0;
            var t = new FishTable();
            if (string.IsNullOrEmpty(s)) return t;
            // Groups are separated by ';' and look like biome:fish,fish; a later group for the
            // same biome replaces the earlier one.
            foreach (string group in s.Split(';'))
            {
                string g = group.Trim();
                if (g.Length == 0) continue;
                int colon = g.IndexOf(':');
                // colon <= 0 catches both a missing colon and a colon with no biome name before
                // it.
                if (colon <= 0) { skipped++; continue; }
                string biome = g.Substring(0, colon).Trim();
                string[] items = g.Substring(colon + 1).Split(',')
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (biome.Length == 0 || items.Length == 0) { skipped++; continue; }
                t.byBiome[biome] = items;
            }
            return t;
        }

        public string[] For(string biome)
        {
            // Lookups ignore case, and an unknown or null biome gives an empty array rather than
            // null.
            return biome != null && byBiome.TryGetValue(biome, out var v) ? v : Array.Empty<string>();
        }

        /// <summary>Deterministic pick from a [0,1) roll; null when the biome has none.</summary>
        public string Roll(string biome, double roll01)
        {
            string[] items = For(biome);
            if (items.Length == 0) return null;
            // The roll is clamped into [0, 0.999999], so out-of-range rolls land on the first or
            // last fish. Example: three fish and a roll of 0.5 give floor(1.5) = 1, the second
            // fish.
            int i = (int)Math.Floor(Math.Max(0, Math.Min(0.999999, roll01)) * items.Length);
            return items[i];
        }
    }

    /// <summary>
    /// Fixed-window rate limiter, kept per sender.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly int perSecond;
        private readonly Dictionary<long, (double t0, int n)> seen = new Dictionary<long, (double, int)>();

        /// <summary>
        /// A limit below 1 is raised to 1, so every sender gets at least one request per window.
        /// </summary>
        public RateLimiter(int perSecond) { this.perSecond = Math.Max(1, perSecond); }

        public bool Allow(long sender, double now)
        {
            // A new sender, or one whose window began at least one second ago, starts a fresh
            // window at now with no requests counted.
            if (!seen.TryGetValue(sender, out var w) || now - w.t0 >= 1.0) w = (now, 0);
            // Example: limit 3, requests at 0.0, 0.2, 0.4 and 0.6 give true, true, true, false; a
            // fifth at 1.0 opens a new window and is allowed.
            if (w.n >= perSecond) { seen[sender] = w; return false; }
            seen[sender] = (w.t0, w.n + 1);
            // Once more than 512 senders are tracked, any whose window began over 10 seconds ago
            // is forgotten. The keys are copied to a list first so the dictionary is not changed
            // while being enumerated.
            if (seen.Count > 512)
                foreach (long k in seen.Where(kv => now - kv.Value.t0 > 10).Select(kv => kv.Key).ToList())
                    seen.Remove(k);
            return true;
        }
    }

    /// <summary>
    /// Per-target skip-on-fail with a timeout, so a worker that could not reach a
    /// target moves on instead of stalling - and only retries the same target once
    /// the timeout has passed. Keys are opaque strings.
    /// </summary>
    public sealed class SkipList
    {
        /// <summary>
        /// Each skipped key's expiry time, in the same clock units the caller passes as now.
        /// </summary>
        private readonly Dictionary<string, double> until = new Dictionary<string, double>();

        public void Skip(string key, double now, double seconds)
        {
            // A negative duration counts as zero, and skipping a key again replaces its old
            // expiry.
            if (key != null) until[key] = now + Math.Max(0, seconds);
        }

        public bool IsSkipped(string key, double now)
        {
            if (key == null || !until.TryGetValue(key, out double t)) return false;
            // An expired entry is removed only when it is next checked, so Count can include keys
            // that have lapsed but not been asked about since.
            if (now < t) return true;
            until.Remove(key);
            return false;
        }

        public int Count => until.Count;
    }
}
