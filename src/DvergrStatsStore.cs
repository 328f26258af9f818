/*
 * Keeps what the workers did, as running totals per tamer, per kind of work and per item, and logs
 * each new total as it is reported.
 */
using System.Collections.Generic;

namespace DvergrAllies
{
    // What a job did, credited to the player who tamed the worker. Held for the session only.
    public static class DvergrStatsStore
    {
        private static readonly Dictionary<(long Tamer, string What, string Item), int> Totals =
            new Dictionary<(long, string, string), int>();

        // Example: ReportJob("felled", "Wood", 1, 42) three times logs "stats: tamer 42 felled Wood: 3".
        public static void ReportJob(string what, string item, int n, long tamer)
        {
            var key = (tamer, what ?? "", item ?? "");
            Totals.TryGetValue(key, out int total);
            total += n;
            Totals[key] = total;
            ConfigManager.LogJobs($"stats: tamer {tamer} {key.Item2} {key.Item3}: {total}");
        }
    }
}
