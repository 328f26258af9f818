/*
 * Holds the job rules as stateless functions over JobKind and JobState. They decide which jobs
 * need a tool, a chest or an argument, which tool skill each job uses, and when a worker should
 * carry its load back. They also turn a state into status text, lower tool durability per hit, and
 * set how long a fishing cycle lasts.
 */
#nullable disable
using System;

namespace DvergrAllies.Jobs
{
    // The pure rules, free of Unity types so they are unit-testable.

    public static class JobRules
    {
        public static bool NeedsTool(JobKind k) =>
            k == JobKind.Woodcutter || k == JobKind.Miner || k == JobKind.Fisher || k == JobKind.Hunter;

        public static bool NeedsChest(JobKind k) =>
            k == JobKind.Woodcutter || k == JobKind.Miner || k == JobKind.Fisher || k == JobKind.Hunter;

        /// <summary>
        /// Fisher needs a tool and a chest but no argument, unlike the other three work jobs.
        /// </summary>
        public static bool NeedsArg(JobKind k) =>
            k == JobKind.Woodcutter || k == JobKind.Miner || k == JobKind.Hunter;

        /// <summary>
        /// Relies on JobKind's declared order: Guard and every kind declared after it count as
        /// work.
        /// </summary>
        public static bool IsWork(JobKind k) => k >= JobKind.Guard;

        public static string ToolSkill(JobKind k)
        {
            switch (k)
            {
                case JobKind.Woodcutter: return "Axes";
                case JobKind.Miner:      return "Pickaxes";
                case JobKind.Fisher:     return "Fishing";
                case JobKind.Hunter:     return "Bows";
                // Kinds that are not work have no skill; passing that null to ToolWord falls to
                // its default, "a tool".
                default:                 return null;
            }
        }

        public static string ToolWord(string skill)
        {
            switch (skill)
            {
                case "Axes":      return "an axe";
                case "Pickaxes":  return "a pickaxe";
                case "Fishing":   return "a fishing rod";
                case "Bows":      return "a bow";
                default:          return "a tool";
            }
        }

        /// <summary>Carry back, when carrying anything at all, once the pack is
        /// full enough OR the job has nothing left to get.</summary>
        public static bool ShouldHaul(int carried, int cap, bool noTargets)
        {
            // cap is raised to at least 1, so a cap of 0 or less hauls after any single item.
            // Example: carried 3, cap 10 with targets left gives false; with noTargets it gives
            // true; carried 0 is always false.
            return carried > 0 && (carried >= Math.Max(1, cap) || noTargets);
        }

        public static string StateText(JobState s)
        {
            switch (s)
            {
                case JobState.Idle:        return "idle";
                case JobState.Walking:     return "walking";
                case JobState.Working:     return "working";
                case JobState.Hauling:     return "hauling";
                case JobState.Depositing:  return "filling the chest";
                case JobState.ChestFull:   return "chest full";
                case JobState.ChestMissing: return "can't find my chest";
                case JobState.ChestBusy:   return "chest in use";
                case JobState.Hungry:      return "hungry - won't work";
                case JobState.ToolBroken:  return "tool broken";
                case JobState.ToolTooWeak: return "tool too weak";
                case JobState.NoTargets:   return "nothing to work here";
                case JobState.NoWater:     return "no water";
                case JobState.Defending:   return "fighting";
                case JobState.NoTool:      return "needs a tool";
                case JobState.Collecting:  return "picking up";
                case JobState.CannotDoJob: return "can't do this job";
                case JobState.NoArrows:    return "needs arrows in its chest";
                // Any state not listed shows "?" instead of throwing.
                default:                   return "?";
            }
        }

        // --- tool wear ----------------------------------------------------------
        // `drain` per hit; the tool breaks at 0 durability.

        public static float AfterHit(float durability, float drain)
        {
            // A negative drain counts as zero, so a hit never repairs the tool, and durability
            // never goes below 0. Example: durability 3 with drain 5 gives 0, which Broken reports
            // as broken.
            return Math.Max(0f, durability - Math.Max(0f, drain));
        }

        public static bool Broken(float durability) => durability <= 0f;

        // --- fishing tempo ----------------------------------------------------

        public static float FishSeconds(float interval, bool bait)
        {
            // The interval is floored at 5 seconds before bait halves it, so the shortest cycle is
            // 2.5 seconds. Example: interval 3 with bait gives 2.5, and interval 20 without bait
            // gives 20.
            return Math.Max(5f, interval) * (bait ? 0.5f : 1f);
        }
    }
}
